using System;
using System.Windows;
using System.Windows.Browser;
using NationalInstruments.SystemApi;
using System.Text;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Provides access to the functionality exposed by a host external to
    /// Silverlight. The primary difference from Windows Internet Framework
    /// is hosting: the host external to Silverlight is a standard Win32
    /// application with a COM interface, while WIF is written in managed code
    /// with VSTA. This also provides simplified access for interacting with
    /// the target, such as obtaining an <see cref="NationalInstruments.SystemApi.IAuthenticator"/>,
    /// an <see cref="NationalInstruments.SystemApi.mxSysFramework"/>,
    /// and the target host URI.
    /// </summary>
    public sealed class ExternalHostApp
    {
        /// <summary>
        /// Result code indicating success.
        /// </summary>
        public const int S_OK = 0;

        /// <summary>
        /// Result code indicating success but of no consequence.
        /// </summary>
        public const int S_FALSE = 1;

        /// <summary>
        /// Result code indicating failure.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// Result code indicating that the method is not implemented.
        /// </summary>
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Contains the currently running external host application.
        /// Use this object to interact with the external host and the target.
        /// </summary>
        public static readonly ExternalHostApp Current = new ExternalHostApp();

        /// <summary>
        /// Contains the external host object, typically a browser, the app has
        /// been hosted in.
        /// </summary>
        private ScriptObject _external;

        /// <summary>
        /// Contains the COM object that is called from the host.
        /// </summary>
        private ScriptableObject _scriptableObject;

        /// <summary>
        /// Contains the authentication information centrally used by all secure
        /// APIs in the app.
        /// </summary>
        private mxSysFramework _sysFramework;

        /// <summary>
        /// Contains the host uri for the target.
        /// </summary>
        private Uri _targetUri;

        /// <summary>
        /// Contains a collection of alternate uris to the target.
        /// </summary>
        private Uri[] _altTargetUris;

        /// <summary>
        /// Contains the last working target uri.
        /// </summary>
        private Uri _lastWorkingTargetUri;

        /// <summary>
        /// The mac address of the target.
        /// </summary>
        private string _targetMacAddress;

        /// <summary>
        /// Contains the currently active NIAuthenticator.
        /// </summary>
        private MaxAuthenticator _maxAuthenticator;

        /// <summary>
        /// Determines whether the external host handles connection target failover or
        /// whether Silverlight decides to bail out.
        /// </summary>
        private bool _externalHostHandlesFailover;

        /// <summary>
        /// Creates the singleton instance of the external host application object.
        /// </summary>
        private ExternalHostApp()
        {
            // This runs from the static Current initializer and reads HtmlPage.Document, so the
            // page must be reachable when the class is first used.
            _external = null;
            _scriptableObject = null;
            _sysFramework = new mxSysFramework();
            _maxAuthenticator = new MaxAuthenticator();
            // The authenticator exposed by Authenticator is the same instance the framework uses,
            // so credential changes apply to both.
            _sysFramework.Authenticator = _maxAuthenticator;

            string paramVal = null;

            // We'll assume http if the app is inside a browser.
            string scheme = HtmlPage.Document.DocumentUri.Scheme;
            // The target is reached over HTTP, so a page loaded from a file, or one with no
            // scheme, falls back to http.
            if (string.IsNullOrEmpty(scheme) || scheme == Uri.UriSchemeFile)
                scheme = Uri.UriSchemeHttp;

            // Obtain the mac address of the target.
            if (HtmlPage.Document.QueryString.TryGetValue("TargetMacAddress", out paramVal)
                && !string.IsNullOrEmpty(paramVal))
            {
                _targetMacAddress = paramVal;
                _sysFramework.TargetMacAddress = _targetMacAddress;
            }

            // We'll assume localhost when debugging.
            string host = HtmlPage.Document.DocumentUri.Host;
            // RedirectTarget in the query string overrides the page's own host.
            if (HtmlPage.Document.QueryString.TryGetValue("RedirectTarget", out paramVal)
                && !string.IsNullOrEmpty(paramVal))
                host = paramVal;
            // A page with no host, such as one opened from a file, targets the local machine.
            if (string.IsNullOrEmpty(host))
                host = "127.0.0.1";

            UriBuilder ub = new UriBuilder(scheme, host);
            // The page's port is the default. A TargetPort query value replaces it below.
            ub.Port = HtmlPage.Document.DocumentUri.Port;

            // We need to know the target's port since access to the webservice may be
            // through a port other than 80.
            if (HtmlPage.Document.QueryString.TryGetValue("TargetPort", out paramVal)
                && !string.IsNullOrEmpty(paramVal))
            {
                int targetPort = 0;
                // A TargetPort that does not parse as an integer is ignored, and the page's port
                // is kept.
                if (int.TryParse(paramVal, out targetPort))
                    ub.Port = targetPort;
            }

            // The field is set directly rather than through TargetHostUri, so no change event is
            // raised and the failover update is skipped. That failover update would throw here,
            // because no external host is connected yet.
            _targetUri = ub.Uri;
            // The last working URI defaults to rediect target.
            _lastWorkingTargetUri = _targetUri;

            // Load all alternate redirect targets (semi-colon delimited).
            if (HtmlPage.Document.QueryString.TryGetValue("AlternateRedirectTargets", out paramVal)
                && !string.IsNullOrEmpty(paramVal))
            {
                string[] hosts = paramVal.Split(new char[] { ';' });
                _altTargetUris = new Uri[hosts.Length];
                for (int i = 0; i < hosts.Length; i++)
                {
                    // We use the same scheme and port for now.
                    ub.Host = hosts[i];
                    _altTargetUris[i] = ub.Uri;
                }
            }
            else
            {
                // An empty array rather than null lets the getters and the port update loop
                // iterate without a null check.
                _altTargetUris = new Uri[0];
            }

            // Determine whether an alternat domain is used to access the target system. If so, the host
            // MUST handle the httpproxy.aspx requests to relay the request to the specified target system.
            if (HtmlPage.Document.QueryString.TryGetValue("UseProxy", out paramVal) && paramVal == "yes")
            {
                _sysFramework.UseProxy = true;
                _sysFramework.RequestFactory = new ProxyRequestFactory(_sysFramework);
            }

            // This must come after the final target URI is built, so that a TargetPort override
            // reaches the framework.
            _sysFramework.ServerPort = _targetUri.Port;
        }

        /// <summary>
        /// Gets the authenticator for performing secure tasks with the celement.
        /// </summary>
        public MaxAuthenticator Authenticator
        {
            get { return _maxAuthenticator; }
        }

        /// <summary>
        /// Gets or sets a value indicating that the external host, such as a hosting browser, will handle
        /// the failover when one of the targets does not respond. If set to false, the MaxControl will take
        /// care of the failover. Typically, you will want to set this to true when hosting in such a
        /// browser.
        /// </summary>
        public bool ExternalHostHandlesFailover
        {
            get { return _externalHostHandlesFailover; }
            set { _externalHostHandlesFailover = value; }
        }

        /// <summary>
        /// Gets or sets the currently selected domain or host to host to use for constructing HTTP requests. This can
        /// be used to force a particular domain or host such as localhost when the external host is
        /// Measurement & Automation Explorer.
        /// </summary>
        public Uri TargetHostUri
        {
            get { return _targetUri; }

            private set
            {
                // Null and equal values are ignored, so no event is raised for an assignment that
                // changes nothing.
                if (value != null && !value.Equals(_targetUri))
                {
                    _targetUri = value;
                    OnTargetHostUriChanged();

                    if (ExternalHostHandlesFailover)
                    {
                        // This is assigned after TargetHostUriChanged has been raised, so its
                        // handlers still see the previous LastWorkingTargetHostUri. The public
                        // setter used here throws unless an external host is connected.
                        LastWorkingTargetHostUri = _targetUri;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the alternate target host uris.
        /// </summary>
        public Uri[] AlternateTargetHostUris
        {
            get { return _altTargetUris; }
        }

        /// <summary>
        /// Gets or sets the last working target host URI.
        /// This is used to try and keep connection with a target if there is a network error.
        /// </summary>
        public Uri LastWorkingTargetHostUri
        {
            get { return _lastWorkingTargetUri; }

            set
            {
                // An equal value returns here before the hosting check, so reassigning the current
                // URI never throws.
                if (value != null && !value.Equals(_lastWorkingTargetUri))
                {
                    if (!IsHostedOutsideWIF)
                    {
                        // Silverlight control hosted in WIF has no need to maintain that last working URL.
                        // This code was tripping when ConfigurationHostWrapper::InitializeTargetFailoverInformation
                        // was being called.
                        throw new InvalidOperationException("Cannot change the LastWorkingTargetHostUri when configuring the target from the browser.");
                    }

                    // Note MaxAuthenticator effectively doesn't handle a change to the LastWorkingTargetHostUri,
                    // but we should still call it so that any cached values are reset.
                    _lastWorkingTargetUri = value;
                    // The authenticator is refreshed only once it is ready, and before the change
                    // event, so handlers see the updated authenticator.
                    if (_maxAuthenticator.IsReadyForUse)
                        _maxAuthenticator.UpdateHostUri();

                    OnLastWorkingTargetHostUriChanged();
                }
            }
        }

        /// <summary>
        /// Gets the mac address of the target the controls are being configured
        /// for.
        /// </summary>
        public string TargetMacAddress
        {
            get { return _targetMacAddress; }
        }

        /// <summary>
        /// Establish the information needed to start communication with an
        /// external host.
        /// </summary>
        /// <returns>True if communication could be established with a host or
        /// false if the app is being hosted in a web page with no host.</returns>
        public bool StartExternalCommunication()
        {
            // This is null when the page has no window.external object, or when it is not a
            // ScriptObject.
            _external = HtmlPage.Window.GetProperty("external") as ScriptObject;
            if (_external != null)
            {
                _scriptableObject = new ScriptableObject();
                _scriptableObject.Owner = this;

                // The object is registered before ConnectSilverlight is invoked, so its scriptable
                // members are already reachable under this name if the host calls back during that
                // call.
                HtmlPage.RegisterScriptableObject("DefaultSCS", _scriptableObject);

                // Call will throw if the target interface doesn't exist.
                bool? result = false;
                try
                {
                    // A return value that is not a boolean becomes null through the as cast and is
                    // treated like false below.
                    result = _external.Invoke("ConnectSilverlight") as bool?;
                }
                catch (InvalidOperationException)
                {
                }

                if (!(result ?? false))
                {
                    // Something went wrong trying to connect to the external
                    // host. Don't use external because method calls will
                    // fail.
                    _external = null;
                    // The object stays registered under DefaultSCS. Clearing Owner makes its
                    // owner-guarded setters and methods do nothing.
                    _scriptableObject.Owner = null;
                    _scriptableObject = null;
                }
                else
                {
                    // Found the host scriptable object. Load along with all the system state from the host object.
                    UpdateAuthCredentials();
                }
            }

            // This is true only when ConnectSilverlight returned true.
            return IsHostedOutsideWIF;
        }

        /// <summary>
        /// Gets the system framework to be used for calls to external apps.
        /// </summary>
        public mxSysFramework SysApiFramework
        {
            get { return _sysFramework; }
        }

        /// <summary>
        /// Gets a value indicating whether the app is hosted in an external app.
        /// </summary>
        public bool IsHostedOutsideWIF
        {
            get { return _external != null; }
        }

        /// <summary>
        /// Sets the state to true when there are operations that can be applied,
        /// false otherwise.
        /// </summary>
        public bool IsDirty
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        // A host that does not expose this property makes SetProperty throw, and
                        // that failure is ignored. The same applies to RequiresReboot and IsValid.
                        External.SetProperty("IsDirty", value);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sets the state to true when a reboot needs to occur.
        /// </summary>
        public bool RequiresReboot
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        External.SetProperty("RequiresReboot", value);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sets the state to true when the configuration is valid, false otherwise.
        /// </summary>
        public bool IsValid
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        External.SetProperty("IsValid", value);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets the external host object the app has been hosted into.
        /// </summary>
        public ScriptObject External
        {
            get { return _external; }
        }

        /// <summary>
        /// Gets called when a Refresh event has been requested.
        /// </summary>
        public event EventHandler RefreshRequested;

        /// <summary>
        /// Gets called when an Apply event has been requested.
        /// </summary>
        public event EventHandler ApplyRequested;

        /// <summary>
        /// Gets called when a Revert event has been requested.
        /// </summary>
        public event EventHandler RevertRequested;

        /// <summary>
        /// Gets called when a reboot has started.
        /// </summary>
        public event EventHandler RebootStarted;

        /// <summary>
        /// Gets called when a reboot has completed.
        /// </summary>
        public event EventHandler RebootCompleted;

        /// <summary>
        /// Gets called when a request to rename the item has been invoked.
        /// </summary>
        public event EventHandler FocusRenameRequested;

        /// <summary>
        /// Gets called when a warning message has been sent from the host.
        /// </summary>
        public event EventHandler<MessageEventArgs> WarningMessageRequested;

        /// <summary>
        /// Gets called when the NIAuthenticator is going to be recreated.
        /// </summary>
        [Obsolete("Use ExternalHostApp.Current.Authenticator instead of NIAuthenticator.Instance")]
        public event EventHandler NIAuthRecreating;

        /// <summary>
        /// Gets called when the NIAuthenticator has just been recreated.
        /// </summary>
        [Obsolete("Use ExternalHostApp.Current.Authenticator instead of NIAuthenticator.Instance")]
        public event EventHandler NIAuthRecreated;

        /// <summary>
        /// Gets called when the IsConnected property has changed,
        /// that is, communication has been established with a target.
        /// </summary>
        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// Gets called when the IsSysWebServerRunning property has changed,
        /// that is, communication has been established with a target.
        /// </summary>
        public event EventHandler IsSysWebServerRunningChanged;

        /// <summary>
        /// Gets called when the IsSysWebServerKnown property has changed,
        /// that is, the remote web service is known.
        /// </summary>
        public event EventHandler IsSysWebServerKnownChanged;

        /// <summary>
        /// Gets called when the TargetHostUri property has changed.
        /// </summary>
        public event EventHandler TargetHostUriChanged;

        /// <summary>
        /// Gets called when the LastWorkingTargetHostUri property has changed.
        /// </summary>
        public event EventHandler LastWorkingTargetHostUriChanged;

        /// <summary>
        /// Gets called when new IView data is avalialble from target.
        /// </summary>
        internal event EventHandler NewViewDataAvailable;

        /// <summary>
        /// Raises the warning message notification with the given message.
        /// </summary>
        /// <param name="message">The warning message to display.</param>
        public void DisplayWarningMessage(string message)
        {
            OnWarningMessageRequested(message);
        }

        /// <summary>
        /// Shows a message box through the host if available, otherwise through
        /// the Silverlight message box.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <param name="caption">The caption of the message box.</param>
        /// <param name="button">The buttons to show.</param>
        /// <param name="icon">The icon to show.</param>
        /// <returns>The button the user chose.</returns>
        public MaxMessageBoxResult ShowMessageBox(string message, string caption, MaxMessageBoxButton button, MaxMessageBoxIcon icon)
        {
            bool shownByHost = false;
            // The initial value is always overwritten on both paths. It matters only if the host
            // result path is skipped and the fallback is not taken, which the code never allows.
            MaxMessageBoxResult result = MaxMessageBoxResult.OK;

            if (IsHostedOutsideWIF)
            {
                try
                {
                    object hostResult = External.Invoke("ShowMessageBox", new object[] { message, caption, (int)button, (int)icon });
                    // A null host result converts to 0. Only InvalidOperationException is caught,
                    // so a result that cannot be converted escapes this method.
                    int resultValue = Convert.ToInt32(hostResult);
                    // This is set only after both the invoke and the conversion succeed. Otherwise
                    // the Silverlight message box is shown instead.
                    shownByHost = true;
                    result = (MaxMessageBoxResult)resultValue;
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (!shownByHost)
            {
                MessageBoxButton silverlightButton;
                // The Silverlight message box offers only OK and OKCancel. YesNo and RetryCancel
                // are shown as OKCancel, and the result is translated back below. Other buttons
                // throw, but only when the host did not show the box.
                switch (button)
                {
                    case MaxMessageBoxButton.OK:
                        silverlightButton = MessageBoxButton.OK;
                        break;
                    case MaxMessageBoxButton.OKCancel:
                    case MaxMessageBoxButton.YesNo:
                    case MaxMessageBoxButton.RetryCancel:
                        silverlightButton = MessageBoxButton.OKCancel;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("button", "The given MessageBoxButton is not supported by the Silverlight MessageBox.");
                }

                MessageBoxResult silverlightResult = MessageBox.Show(message, caption, silverlightButton);
                // The answer is mapped back to the requested button set. OKCancel yields No for
                // YesNo, and OK yields Yes or Retry. Every other case casts the numeric
                // MessageBoxResult value directly.
                if (silverlightResult == MessageBoxResult.Cancel && button == MaxMessageBoxButton.YesNo)
                    result = MaxMessageBoxResult.No;
                else if (silverlightResult == MessageBoxResult.OK && button == MaxMessageBoxButton.YesNo)
                    result = MaxMessageBoxResult.Yes;
                else if (silverlightResult == MessageBoxResult.OK && button == MaxMessageBoxButton.RetryCancel)
                    result = MaxMessageBoxResult.Retry;
                else
                    result = (MaxMessageBoxResult)silverlightResult;
            }

            return result;
        }

        /// <summary>
        /// Calls the host to notify it that the apply has completed with the given
        /// information.
        /// </summary>
        /// <param name="hr">An hr indicating the success or failure of the apply.</param>
        /// <param name="message">A message indicating more information about the apply.</param>
        public void NotifyApplyComplete(int hr, string message)
        {
            if (IsHostedOutsideWIF)
            {
                try
                {
                    // The host always receives a string, with null replaced by an empty one.
                    if (message == null)
                        message = string.Empty;

                    this.External.Invoke("NotifyApplyComplete", new object[] { hr, message });
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Calls the host to notify it that the apply has completed with a
        /// generic success message.
        /// </summary>
        public void NotifyApplyComplete()
        {
            NotifyApplyComplete(S_OK, null);
        }

        /// <summary>
        /// Calls the host to notify it that the revert has completed with the given
        /// information.
        /// </summary>
        /// <param name="hr">An hr indicating the success or failure of the revert.</param>
        /// <param name="message">A message indicating more information about the revert.</param>
        public void NotifyRevertComplete(int hr, string message)
        {
            if (IsHostedOutsideWIF)
            {
                try
                {
                    if (message == null)
                        message = string.Empty;

                    this.External.Invoke("NotifyRevertComplete", new object[] { hr, message });
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Calls the host to notify it that the revert has completed with a
        /// generic success message.
        /// </summary>
        public void NotifyRevertComplete()
        {
            NotifyRevertComplete(S_OK, null);
        }

        /// <summary>
        /// Calls the host to notify it that the cursor is hovering over
        /// a control with the given name.
        /// </summary>
        /// <param name="controlName">The name of the control.</param>
        public void NotifyHoverOverControl(string controlName)
        {
            if (IsHostedOutsideWIF)
            {
                try
                {
                    string str = controlName == null ? string.Empty : controlName;
                    External.Invoke("NotifyHoverOverControl", new object[] { str });
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Calls the host to notify it that the reboot has started.
        /// </summary>
        public void NotifyRebootStarted()
        {
            // Do not conditinally call this only if IsHostedOutsideWIF is true.
            // The M&A UI needs this message as well to remove the target from it's tree.

            if (RebootStarted != null)
                RebootStarted(this, new EventArgs());
        }

        /// <summary>
        /// Calls the host to notify it that the reboot has completed.
        /// </summary>
        public void NotifyRebootCompleted()
        {
            // Do not conditinally call this only if IsHostedOutsideWIF is true.
            // The M&A UI needs this message as well to cause the tree item to enter the correct state.

            if (RebootCompleted != null)
                RebootCompleted(this, new EventArgs());
        }

        /// <summary>
        /// Tries to get a new target host string from the host. This causes a property
        /// change for the TargetHostUri and triggers a notification.
        /// </summary>
        /// <returns>True if the target host uri has changed.</returns>
        public bool UpdateTargetHostUri()
        {
            if (IsHostedOutsideWIF)
            {
                try
                {
                    string str = External.Invoke("UpdateTargetHost") as string;
                    // An empty reply or an unchanged host returns false without touching the
                    // target.
                    if (!string.IsNullOrEmpty(str) && str != TargetHostUri.Host)
                    {
                        UriBuilder ub = new UriBuilder(TargetHostUri);
                        ub.Host = str;
                        // The private setter raises TargetHostUriChanged and may update the last
                        // working URI.
                        TargetHostUri = ub.Uri;

                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Gets or sets the session cookie used to create the present NIAuthenticator.
        /// </summary>
        private string LastSessionCookieString { get; set; }

        /// <summary>
        /// Sets the username, password, and cookie from the host app's external
        /// session is available.
        /// </summary>
        private void UpdateAuthCredentials()
        {
            // This does nothing until the web server is known. The IsSysWebServerKnown setter
            // calls it again when that becomes true.
            if (IsHostedOutsideWIF && _sysFramework.IsWebServerKnown)
            {
                string username = null;
                string authCookie = null;
                string password = null;
                string salt = null;
                string key = null;
                try
                {
                    username = External.GetProperty("NIAuthSessionUsername") as string;
                    authCookie = External.GetProperty("NIAuthSessionCookie") as string;
                    // Password, salt and key are read only when both username and cookie are
                    // present. Otherwise they stay null.
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(authCookie))
                    {
                        // Password only used to obtain secure connection with target.
                        password = External.GetProperty("NIAuthSessionPassword") as string;
                        salt = External.GetProperty("NIAuthSessionSalt") as string;
                        key = External.GetProperty("NIAuthSessionKey") as string;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                // This is called even when the reads failed or were skipped, so any value that
                // could not be read is passed as null.
                _maxAuthenticator.ChangeCredentials(username, password, authCookie, salt, key);
            }
        }

        /// <summary>Raises the RefreshRequested event.</summary>
        private void OnRefreshRequested()
        {
            if (RefreshRequested != null)
                RefreshRequested(this, new EventArgs());
        }

        /// <summary>Raises the ApplyRequested event.</summary>
        private void OnApplyRequested()
        {
            if (ApplyRequested != null)
            {
                ApplyRequested(this, new EventArgs());
            }
            else
            {
                // No one handled it, so complete automatically.
                NotifyApplyComplete(S_FALSE, string.Empty);
            }
        }

        /// <summary>Raises the RevertRequested event.</summary>
        private void OnRevertRequested()
        {
            if (RevertRequested != null)
            {
                RevertRequested(this, new EventArgs());
            }
            else
            {
                // No one handled it, so complete automatically.
                NotifyRevertComplete(S_FALSE, string.Empty);
            }
        }

        /// <summary>Raises the FocusRenameRequested event.</summary>
        private void OnFocusRenameRequested()
        {
            if (FocusRenameRequested != null)
                FocusRenameRequested(this, new EventArgs());
        }

        /// <summary>Raises the WarningMessageRequested event.</summary>
        private void OnWarningMessageRequested(string message)
        {
            if (WarningMessageRequested != null)
                WarningMessageRequested(this, new MessageEventArgs(message));
        }

        /// <summary>Raises the NIAuthRecreated event.</summary>
        internal void OnNIAuthRecreated()
        {
            if (NIAuthRecreated != null)
                NIAuthRecreated(this, new EventArgs());
        }

        /// <summary>Raises the NIAuthRecreating event.</summary>
        internal void OnNIAuthRecreating()
        {
            if (NIAuthRecreating != null)
                NIAuthRecreating(this, new EventArgs());
        }

        /// <summary>Raises the IsConnectedChanged event.</summary>
        private void OnIsConnectedChanged()
        {
            if (IsConnectedChanged != null)
                IsConnectedChanged(this, new EventArgs());
        }

        /// <summary>Raises the IsSysWebServerRunningChanged event.</summary>
        private void OnIsSysWebServerRunningChanged()
        {
            if (IsSysWebServerRunningChanged != null)
                IsSysWebServerRunningChanged(this, new EventArgs());
        }

        /// <summary>Raises the IsSysWebServerKnownChanged event.</summary>
        private void OnIsSysWebServerKnownChanged()
        {
            if (IsSysWebServerKnownChanged != null)
                IsSysWebServerKnownChanged(this, new EventArgs());
        }

        /// <summary>Raises the TargetHostUriChanged event.</summary>
        private void OnTargetHostUriChanged()
        {
            if (TargetHostUriChanged != null)
                TargetHostUriChanged(this, new EventArgs());
        }

        /// <summary>Raises the LastWorkingTargetHostUriChanged event.</summary>
        private void OnLastWorkingTargetHostUriChanged()
        {
            if (LastWorkingTargetHostUriChanged != null)
                LastWorkingTargetHostUriChanged(this, new EventArgs());
        }

        private void OnNewViewDataAvailable()
        {
            if (this.NewViewDataAvailable != null)
                NewViewDataAvailable(this, new EventArgs());
        }

        /// <summary>
        /// Outlines the object used for obtaining notifications from the host.
        /// </summary>
        public class ScriptableObject
        {
            #region Member Fields

            /// <summary>
            /// Contains the owner of this scriptable object.
            /// </summary>
            private ExternalHostApp _owner;

            #endregion

            #region Constructor

            /// <summary>
            /// Creates a new instance of the class.
            /// </summary>
            internal ScriptableObject()
            {                
            }

            #endregion

            #region Public methods

            /// <summary>
            /// Gets or sets the currently selected host to use for constructing HTTP requests. This can
            /// be used to force a particular host such as localhost when the external host is
            /// Measurement & Automation Explorer.
            /// </summary>
            [ScriptableMember]
            public string RedirectTarget
            {
                get
                {
                    return _owner.TargetHostUri.Host;
                }

                set
                {
                    if (_owner != null)
                    {
                        // Only the host changes, keeping the current scheme and port. The
                        // alternates are not touched.
                        UriBuilder ub = new UriBuilder(_owner.TargetHostUri);
                        ub.Host = value;
                        _owner.TargetHostUri = ub.Uri;
                    }
                }
            }

            /// <summary>
            /// Gets or sets the alternate target hosts to use for constructing HTTP requests
            /// when the main target host cannot be reached.
            /// </summary>
            [ScriptableMember]
            public string AlternateRedirectTargets
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Uri uri in _owner._altTargetUris)
                    {
                        if (sb.Length > 0)
                            sb.Append(";");

                        sb.Append(uri.Host);
                    }
                    return sb.ToString();
                }
                set
                {
                    if (_owner != null)
                    {
                        // A null or empty string clears the alternates to an empty array, never to
                        // null.
                        if (string.IsNullOrEmpty(value))
                        {
                            _owner._altTargetUris = new Uri[0];
                        }
                        else
                        {
                            string[] hosts = value.Split(new char[] { ';' });
                            _owner._altTargetUris = new Uri[hosts.Length];
                            // Unlike the constructor, the current target URI is used as the
                            // template, so alternates get its current scheme and port.
                            UriBuilder ub = new UriBuilder(_owner.TargetHostUri);
                            for (int i = 0; i < hosts.Length; i++)
                            {
                                ub.Host = hosts[i];
                                _owner._altTargetUris[i] = ub.Uri;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Gets or sets the target port number to use for constructing HTTP requests.
            /// This is required when the target port number is not 80.
            /// </summary>
            [ScriptableMember]
            public string TargetPort
            {
                get
                {
                    return _owner.TargetHostUri.Port.ToString();
                }
                set
                {
                    int port = int.Parse(value);
                    // A port of 0 is ignored and leaves every URI unchanged.
                    if (_owner != null && port != 0)
                    {
                        UriBuilder ub = new UriBuilder(_owner.TargetHostUri);
                        ub.Port = port;
                        // ServerPort is updated before TargetHostUri is assigned, so handlers of
                        // TargetHostUriChanged already see the new port in the framework.
                        _owner._sysFramework.ServerPort = port;
                        _owner.TargetHostUri = ub.Uri;

                        // Update alternate target URI's
                        for (int i = 0; i < _owner._altTargetUris.Length; i++)
                        {
                            // Each alternate keeps its own host and takes only the new port.
                            ub = new UriBuilder(_owner._altTargetUris[i]);
                            ub.Port = port;
                            _owner._altTargetUris[i] = ub.Uri;
                        }

                        // Update last working target
                        ub = new UriBuilder(_owner.LastWorkingTargetHostUri);
                        ub.Port = port;
                        // This goes through the public setter, which does nothing when the value
                        // is unchanged and otherwise throws InvalidOperationException unless an
                        // external host is connected. When ExternalHostHandlesFailover is true,
                        // the TargetHostUri assignment above has already moved the last working
                        // URI to the new target, so this is a no-op. With it false, a target of
                        // a:80 and a last working URI of b:80 become a:8080 and b:8080 after a
                        // port of 8080.
                        _owner.LastWorkingTargetHostUri = ub.Uri;
                    }
                }
            }

            /// <summary>
            /// Gets or sets a value indicating that the host is connected to the remote
            /// target.
            /// </summary>
            [ScriptableMember]
            public bool IsConnected
            {
                get { return _owner.SysApiFramework.IsTargetConnected; }

                set
                {
                    if (_owner != null)
                    {
                        _owner.SysApiFramework.IsTargetConnected = value;
                        // The event is raised on every assignment from the host, even when the
                        // value is unchanged. The same holds for IsSysWebServerRunning.
                        _owner.OnIsConnectedChanged();
                    }
                }
            }

            /// <summary>
            /// Gets or sets a value indicating that the sysWebServer in the remote
            /// target is running.
            /// </summary>
            [ScriptableMember]
            public bool IsSysWebServerRunning
            {
                get { return _owner.SysApiFramework.IsWebServerRunning; }

                set
                {
                    if (_owner != null)
                    {
                        _owner.SysApiFramework.IsWebServerRunning = value;
                        _owner.OnIsSysWebServerRunningChanged();
                    }
                }
            }

            /// <summary>
            /// Gets or sets a value indicating that the sysWebServer in the remote
            /// target is known, i.e. the port is fixed or was set.
            /// </summary>
            [ScriptableMember]
            public bool IsSysWebServerKnown
            {
                get { return _owner.SysApiFramework.IsWebServerKnown; }

                set
                {
                    if (_owner != null)
                    {
                        bool originalValue = _owner.SysApiFramework.IsWebServerKnown;
                        _owner.SysApiFramework.IsWebServerKnown = value;
                        // Credentials are loaded only on a false-to-true change, because
                        // UpdateAuthCredentials does nothing while the web server is unknown. They
                        // are loaded before the event is raised so its handlers see them.
                        if (value && !originalValue)
                        {
                            _owner.UpdateAuthCredentials();
                        }
                        _owner.OnIsSysWebServerKnownChanged();
                    }
                }
            }

            /// <summary>
            /// Called from browser when NIAuthenticator session cookie is available.
            /// </summary>
            [ScriptableMember]
            public void CreateNIAuthSession(string sessionCookie, string username, string password, string salt, string key)
            {
                if (_owner != null)
                {
                    // The script-facing signature takes the session cookie first, but
                    // ChangeCredentials takes it third, after username and password. Keep this
                    // mapping in step if either argument order changes.
                    _owner._maxAuthenticator.ChangeCredentials(username, password, sessionCookie, salt, key);
                }
            }

            /// <summary>
            /// Called from browser when the refresh is to be performed.
            /// </summary>
            [ScriptableMember]
            public void Refresh()
            {
                // _owner is null after a failed connect, which makes calls from the host do
                // nothing.
                if (_owner != null)
                    _owner.OnRefreshRequested();
            }

            /// <summary>
            /// Called from browser when the apply is to be performed.
            /// </summary>
            [ScriptableMember]
            public void BeginApply()
            {
                if (_owner != null)
                    _owner.OnApplyRequested();
            }

            /// <summary>
            /// Called from browser when the revert is to be performed.
            /// </summary>
            [ScriptableMember]
            public void BeginRevert()
            {
                if (_owner != null)
                    _owner.OnRevertRequested();
            }

            /// <summary>
            /// Called from browser to focus the rename box.
            /// </summary>
            [ScriptableMember]
            public void FocusRename()
            {
                if (_owner != null)
                    _owner.OnFocusRenameRequested();
            }

            /// <summary>
            /// Provides notification from the browser that new IView data is available.
            /// </summary>
            [ScriptableMember]
            public void NotifyNewViewDataAvailable()
            {
                if (_owner != null)
                    _owner.OnNewViewDataAvailable();
            }

            #endregion

            #region Properties

            /// <summary>
            /// Gets or sets the owner of this scriptable object. There can be only one.
            /// </summary>
            internal ExternalHostApp Owner
            {
                get { return _owner; }
                set { _owner = value; }
            }

            #endregion
        }
    }
}
