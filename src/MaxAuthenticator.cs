using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using ni.auth.client;
using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// This class extends the NIAuthenticator into a more convenient and full featured version that 
    /// also supports password encryption that may or may not be available in any particular build
    /// of the current NIAuthenticator plugin. In particular the System API framework requires that
    /// any request with a password parameter is encrypted, so this class wraps all the necessary
    /// password encryption operations that are available in the current NIAuthenticator so that
    /// client code can still compile against this class. However, the encryption members throw
    /// a NotSupportedException when the current NIAuthenticator does not support password
    /// encryption.
    /// </summary>

    public class MaxAuthenticator : IAuthenticator2
    {

        #region encryption
        /// <summary>
        /// Presents the plug-in's async result to callers, but returns the caller's own state from
        /// AsyncState instead of the internal EncryptKeyState.
        /// </summary>
        private class AsyncResultWrapper : IAsyncResult
        {
            private IAsyncResult _niAuthResult;
            private EncryptKeyState _internalState;

            public AsyncResultWrapper(IAsyncResult niAuthResult, EncryptKeyState internalState)
            {
                _niAuthResult = niAuthResult;
                _internalState = internalState;
            }

            public object AsyncState
            {
                get { return _internalState.State; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return _niAuthResult.AsyncWaitHandle; }
            }

            public bool CompletedSynchronously
            {
                get { return _niAuthResult.CompletedSynchronously; }
            }

            public bool IsCompleted
            {
                get { return _niAuthResult.IsCompleted; }
            }

            internal EncryptKeyState InternalState
            {
                get { return _internalState; }
            }

            internal IAsyncResult NIAuthResult
            {
                get { return _niAuthResult; }
            }

        }

        /// <summary>
        /// Records the authenticator that started the operation, so the End call goes to the same
        /// instance even if the current one has been replaced in the meantime.
        /// </summary>
        private class EncryptKeyState
        {
            public NIAuthenticator OriginalAuthenticator { get; set; }
            public AsyncCallback Callback { get; set; }
            public object State { get; set; }

            public void DoWrappedCallback(IAsyncResult niAuthResult)
            {
                if (Callback != null)
                {
                    IAsyncResult wrapperResult = new AsyncResultWrapper(niAuthResult, this);
                    Callback(wrapperResult);
                }
            }
        }
        #endregion

        /// <summary>
        /// These hold members found by reflection on NIAuthenticator. They are looked up once per
        /// process, and stay null when the loaded plug-in has no EncryptKey property.
        /// </summary>
        private static bool _encryptionMembersInitialized;
        private static PropertyInfo _encryptKeyInfo;
        private static MethodInfo _encryptInfo;
        private static MethodInfo _decryptInfo;
        private static MethodInfo _beginOpenInfo;
        private static MethodInfo _endOpenInfo;
        private static MethodInfo _beginCloseInfo;
        private static MethodInfo _endCloseInfo;

        private NIAuthenticator _currentNIAuthenticator;
        private string _currentCookieString;
        private List<Permission> _permissions;
        private bool _permissionsAreKnown;
        private bool _sysapiReadInProgress;
        /// <summary>
        /// Null until the first test read finishes. After that it overrides the permission list for
        /// SysApiReadPermissionString.
        /// </summary>
        private bool? _sysapiReadSucceeded;
        private const string SysApiReadPermissionString = "GetSystemConfiguration";

        internal MaxAuthenticator()
        {
        }

        public Uri HostUri
        {
            get { return CurrentAuthenticator.Host; }
        }

        public Uri RequiredBaseUri
        {
            get { return HostUri; }
        }

        /// <summary>
        /// Recreates the authenticator against the last working host, carrying over the username,
        /// password, cookie, salt and key. The cookie is passed in Netscape format
        /// (isNetscapeFormat false is only used here).
        /// </summary>
        internal void UpdateHostUri()
        {
            if (CurrentAuthenticator.Host != ExternalHostApp.Current.LastWorkingTargetHostUri)
            {
                string username = CurrentAuthenticator.Username;
                string password = CurrentAuthenticator.Password;
                string netscapeCookieString = CurrentAuthenticator.SessionCookie == null ? string.Empty : CurrentAuthenticator.SessionCookie.ToString();
                string base64Salt = CurrentAuthenticator.Salt == null ? null : Convert.ToBase64String(CurrentAuthenticator.Salt);
                string base64Key = CurrentAuthenticator.Key == null ? null : Convert.ToBase64String(CurrentAuthenticator.Key);

                CreateNIAuth(username, password, netscapeCookieString, false, base64Salt, base64Key);
            }
        }

        public string Username { get { return CurrentAuthenticator.Username; } }

        public string Password { get { return CurrentAuthenticator.Password; } }

        public bool IsReadyForUse
        {
            get
            {
                EnsureInitialized();

                return _currentNIAuthenticator != null;
            }
        }

        internal void ChangeCredentials(string username, string password, string netscapeCookieString, string base64Salt, string base64Key)
        {
            // The password must match exactly; the username and cookie match regardless of case.
            // Permissions are refreshed in either case.
            if (!CredentialsMatchCurrent(username, password, netscapeCookieString))
            {
                // If there is already a CurrentAuthenticator then its credentials are stale and we don't want to use
                // them as a backup anymore. However, the affected credentials are the device credentials, not the
                // Pocket CAR credentials, so it is probably reasonable to use them there.
                CreateNIAuth(username, password, netscapeCookieString, true, base64Salt, base64Key);
                _currentCookieString = netscapeCookieString;
            }
            BeginUpdatePermissions();
        }

        private bool CredentialsMatchCurrent(string username, string password, string netscapeCookie)
        {
            return _currentNIAuthenticator != null &&
                string.Equals(_currentNIAuthenticator.Username, username, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(_currentNIAuthenticator.Password, password, StringComparison.Ordinal) &&
                string.Equals(_currentCookieString, netscapeCookie, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <remarks>
        /// Because of the way NIAuthenticator is supposed to be used, the setter subscribes to the events of
        /// the new authenticator.
        /// </remarks>
        private NIAuthenticator CurrentAuthenticator
        {
            get
            {
                EnsureInitialized();

                return _currentNIAuthenticator;
            }
            // Handlers are attached without being removed from the previous authenticator, so a
            // replaced instance can still raise events into this object.
            set
            {
                value.PermissionsChanged += Authenticator_PermissionsChanged;
                value.LoginCompleted += Authenticator_LoginCompleted;
                value.LogoutCompleted += Authenticator_LogoutCompleted;

                _currentNIAuthenticator = value;
            }
        }

        private void EnsureInitialized()
        {
            // Adopts the shared plug-in instance only once, only when hosted inside WIF, and only
            // while no authenticator exists. Its permissions count as known from that point.
            if ((_currentNIAuthenticator == null) && !ExternalHostApp.Current.IsHostedOutsideWIF && (NIAuthenticator.Instance != null))
            {
                _permissions = new List<Permission>(NIAuthenticator.Instance.Permissions);
                PermissionsAreKnown = true;
                CurrentAuthenticator = NIAuthenticator.Instance;
            }
        }

        private void CreateNIAuth(string username, string password, string cookieString, bool isNetscapeFormat, string base64Salt, string base64Key)
        {
            // This is just to release current socket connections before an old authenticator is replaced
            ExternalHostApp.Current.OnNIAuthRecreating();

            NIAuthenticator authenticator = null;

            // A session is restored only when both a username and a cookie are present. If
            // construction throws, it falls back to an anonymous authenticator for the same host.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(cookieString))
            {
                try
                {
                    authenticator = new NIAuthenticator(ExternalHostApp.Current.LastWorkingTargetHostUri, cookieString, isNetscapeFormat, username, password, base64Salt, base64Key);
                }
                catch (Exception)
                {
                }
            }
            
            if (authenticator == null)
            {
                authenticator = new NIAuthenticator(ExternalHostApp.Current.LastWorkingTargetHostUri);
            }
            
            CurrentAuthenticator = authenticator;

            ExternalHostApp.Current.OnNIAuthRecreated();
        }

        public bool PermissionsAreKnown
        {
            get
            {
                EnsureInitialized();

                return _permissionsAreKnown;
            }
            private set { _permissionsAreKnown = value; }
        }

        public bool HasPermission(string permissionString)
        {
            if (permissionString == null)
                throw new ArgumentNullException("permissionString");

            // The result of the actual test read wins over the permission list for this one
            // permission.
            if ((permissionString == SysApiReadPermissionString) && _sysapiReadSucceeded.HasValue)
                return _sysapiReadSucceeded.Value;

            if (PermissionsAreKnown && ContainsPermission(_permissions, permissionString))
                return true;

            return false;
        }

        public void BeginUpdatePermissions()
        {
            // Nothing happens until the framework reports a known, running web server.
            if (!ExternalHostApp.Current.SysApiFramework.IsWebServerKnown || !ExternalHostApp.Current.SysApiFramework.IsWebServerRunning)
            {
                // We don't know whether there is a web server that even supports authenticator so don't bother trying to talk to it
                return;
            }

            try
            {
                CurrentAuthenticator.UpdatePermissions();

                // We still need to check whether we can read the system configuration.
                SysApiTestConnection();
            }
            catch (NIAuthenticator.OperationInProgressException)
            {
                // This just means a request is already in progress on the NIAuthenticator plugin so this new call is redundant
            }
            catch (CookieException)
            {
                // this happens when the newly created NIWebServer.exe dies. CreateNIAuth will get called afterwards.
            }
        }

        private void SysApiTestConnection()
        {
            if (!_sysapiReadInProgress)
            {
                _sysapiReadInProgress = true;
                // Only one test read is in flight at a time, guarded by _sysapiReadInProgress. Its
                // outcome is recorded in SysApiTestConnectionCallback.
                ExternalHostApp.Current.SysApiFramework.EnumSystemExperts("//" + HostUri.Host + "/nisyscfg", SysApiTestConnectionCallback, null);
            }
        }

        private void SysApiTestConnectionCallback(IEnumerable<mxSysExpertInfo> experts, mxSysErrorCode result, object userData)
        {
            _sysapiReadInProgress = false;

            bool? previousSysApiReadSucceeded = _sysapiReadSucceeded;
            // Only an access-denied result counts as a failed read; other errors do not deny it.
            _sysapiReadSucceeded = (result >= 0) || (result != mxSysErrorCode.mxErrorSecurityAccessDenied);

            // Reports the change using the same list as both old and new, so subscribers
            // re-evaluate HasPermission.
            if (PermissionsAreKnown)
            {
                if (_sysapiReadSucceeded != previousSysApiReadSucceeded)
                {
                    OnPermissionsChanged(_permissions, _permissions);
                }
            }
        }

        public event MaxPermissionsChangedEventHandler PermissionsChanged;

        protected void OnPermissionsChanged(List<Permission> oldPermissions, List<Permission> newPermissions)
        {
            bool isSysApiReadOn = ContainsPermission(newPermissions, SysApiReadPermissionString);
            // When the permission list mentions the read permission, either now or before, the
            // list overrides the earlier test-read result.
            if (isSysApiReadOn || ContainsPermission(oldPermissions, SysApiReadPermissionString))
            {
                _sysapiReadSucceeded = isSysApiReadOn;
            }

            MaxPermissionsChangedEventHandler copyOfPermissionsChanged = PermissionsChanged;
            if (copyOfPermissionsChanged != null)
            {
                MaxPermissionsChangedEventArgs args = new MaxPermissionsChangedEventArgs(oldPermissions.ToArray(), newPermissions.ToArray());
                copyOfPermissionsChanged(this, args);
            }
        }

        private static bool ContainsPermission(List<Permission> permissions, string permissionName)
        {
            foreach (Permission p in permissions)
            {
                if (permissionName == p.Name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the two lists as sets, using Contains in both directions. A change in order
        /// alone does not raise the event. The first notification always raises it, with an
        /// empty old list.
        /// </summary>
        private void Authenticator_PermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            bool permissionSetChanged = false;

            List<Permission> newPermissions = new List<Permission>(args.Permissions);

            if (PermissionsAreKnown)
            {
                foreach (Permission p in newPermissions)
                {
                    if (!_permissions.Contains(p))
                    {
                        permissionSetChanged = true;
                        break;
                    }
                }

                if (!permissionSetChanged)
                {
                    foreach (Permission p in _permissions)
                    {
                        if (!newPermissions.Contains(p))
                        {
                            permissionSetChanged = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                permissionSetChanged = true;
                PermissionsAreKnown = true;
            }

            if (permissionSetChanged)
            {
                List<Permission> previousPermissions = _permissions == null ? new List<Permission>() : _permissions;
                _permissions = newPermissions;
                OnPermissionsChanged(previousPermissions, newPermissions);
            }
        }

        public event MaxLoginLogoutEventHandler LoginCompleted;

        private void Authenticator_LoginCompleted(object sender, LoginCompletedEventArgs args)
        {
            MaxLoginLogoutEventHandler copyOfLoginCompleted = LoginCompleted;
            if (copyOfLoginCompleted != null)
            {
                MaxLoginLogoutEventArgs maxArgs = new MaxLoginLogoutEventArgs(args);

                copyOfLoginCompleted(this, maxArgs);
            }

            // Login and logout both re-run the test read, because they can change whether system
            // reads are allowed.
            SysApiTestConnection();
        }

        public event MaxLoginLogoutEventHandler LogoutCompleted;

        private void Authenticator_LogoutCompleted(object sender, LogoutCompletedEventArgs args)
        {
            MaxLoginLogoutEventHandler copyOfLogoutCompleted = LogoutCompleted;
            if (copyOfLogoutCompleted != null)
            {
                MaxLoginLogoutEventArgs maxArgs = new MaxLoginLogoutEventArgs(args);

                copyOfLogoutCompleted(this, maxArgs);
            }
            
            SysApiTestConnection();
        }

        public WebRequest CreateWebRequest(Uri uri)
        {
            // NOTE: We are specifically forcing clients to ONLY use paths so that we don't have to worry about the
            // authentication being useless when the server changes (say from IP Address to Mac Address or vice versa).
            const UriComponents requiredParts = UriComponents.SchemeAndServer;
            const UriFormat uriEscape = UriFormat.Unescaped;
            Uri requiredBaseUri = HostUri;
            // Only the scheme, host and port are compared, case-insensitively. Paths may differ.
            if (Uri.Compare(uri, requiredBaseUri, requiredParts, uriEscape, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                throw new InvalidOperationException("Cannot create the authenticated web request. The scheme, server, and port must match the authenticator's HostUri");
            }

            return CurrentAuthenticator.CreateWebRequest(uri);
        }

        public WebRequest CreateWebRequest(string resourcePath)
        {
            UriBuilder builder = new UriBuilder(HostUri);
            // The resource path replaces the host URI's path. The host URI's scheme, host and port
            // are kept.
            builder.Path = resourcePath;

            return CurrentAuthenticator.CreateWebRequest(builder.Uri);
        }

        #region encryption

        public byte[] EncryptKey
        {
            get
            {
                LoadEncryptionMembers();
                return (byte[])_encryptKeyInfo.GetValue(_currentNIAuthenticator, null);
            }
        }

        public byte[] Decrypt(byte[] key, byte[] cipherText)
        {
            LoadEncryptionMembers();
            // The third element receives the out parameter from the reflected call.
            object[] args = { key, cipherText, null };
            _decryptInfo.Invoke(null, args);
            return (byte[])args[2];
        }

        public byte[] Encrypt(byte[] key, byte[] data)
        {
            LoadEncryptionMembers();
            object[] args = { key, data, null };
            _encryptInfo.Invoke(null, args);
            return (byte[])args[2];
        }

        public void BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            LoadEncryptionMembers();
            EncryptKeyState internalState = new EncryptKeyState { OriginalAuthenticator = _currentNIAuthenticator, Callback = callback, State = state };
            AsyncCallback niAuthCallback = internalState.DoWrappedCallback;

            // The callback goes through DoWrappedCallback, so callers receive an
            // AsyncResultWrapper. EndOpenEncryptKey requires that wrapper.
            _beginOpenInfo.Invoke(_currentNIAuthenticator, new object[] { niAuthCallback, internalState });
        }

        public byte[] EndOpenEncryptKey(IAsyncResult result)
        {
            LoadEncryptionMembers();

            AsyncResultWrapper resultWrapper = result as AsyncResultWrapper;
            if (resultWrapper == null)
                throw new ArgumentException("EndOpenEncryptKey was called with the wrong IAsyncResult", "result");
            try
            {
                return (byte[])_endOpenInfo.Invoke(resultWrapper.InternalState.OriginalAuthenticator, new object[] { resultWrapper.NIAuthResult });
            }
            catch (Exception e)
            {
                // A failed reflected call is turned into a WebException when the exception it threw
                // has a Code property. Otherwise the reflection exception is rethrown.
                ThrowWebExceptionIfOperationFailed(e);
                throw;
            }
        }

        public void BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            LoadEncryptionMembers();

            EncryptKeyState internalState = new EncryptKeyState { OriginalAuthenticator = _currentNIAuthenticator, Callback = callback, State = state };
            AsyncCallback niAuthCallback = internalState.DoWrappedCallback;

            _beginCloseInfo.Invoke(_currentNIAuthenticator, new object[] { niAuthCallback, internalState });
        }

        public void EndCloseEncryptKey(IAsyncResult result)
        {
            LoadEncryptionMembers();

            AsyncResultWrapper resultWrapper = result as AsyncResultWrapper;
            if (resultWrapper == null)
                throw new ArgumentException("EndCloseEncryptKey was called with the wrong IAsyncResult", "result");
            try
            {
                _endCloseInfo.Invoke(resultWrapper.InternalState.OriginalAuthenticator, new object[] { resultWrapper.NIAuthResult });
            }
            catch (Exception e)
            {
                ThrowWebExceptionIfOperationFailed(e);
                throw;
            }
        }

        private static void LoadEncryptionMembers()
        {
            if (!_encryptionMembersInitialized)
            {
                // The flag is set before the lookup, so a failed lookup is not retried. Every
                // later call then throws NotSupportedException.
                _encryptionMembersInitialized = true;

                Type t = typeof(NIAuthenticator);
                
                // note the "if" statements inside the "if" statement below are so that client
                // code (which ideally would never even call this) doesn't throw InvalidCastNullReference
                // exceptions (which are hidden and really hard to track down)
                _encryptKeyInfo = t.GetProperty("EncryptKey", typeof(byte[]));

                if (_encryptKeyInfo != null)
                {
                    _decryptInfo = t.GetMethod("Decrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new Type[] { typeof(byte[]), typeof(byte[]), typeof(byte[]).MakeByRefType() }, null);
                    _encryptInfo = t.GetMethod("Encrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new Type[] { typeof(byte[]), typeof(byte[]), typeof(byte[]).MakeByRefType() }, null);

                    _beginOpenInfo = t.GetMethod("BeginOpenEncryptKey", new Type[] { typeof(AsyncCallback), typeof(object) });
                    _endOpenInfo = t.GetMethod("EndOpenEncryptKey", new Type[] { typeof(IAsyncResult) });

                    _beginCloseInfo = t.GetMethod("BeginCloseEncryptKey", new Type[] { typeof(AsyncCallback), typeof(object) });
                    _endCloseInfo = t.GetMethod("EndCloseEncryptKey", new Type[] { typeof(IAsyncResult) });
                }
            }

            if (_encryptKeyInfo == null)
            {
                throw new NotSupportedException("The currently loaded version of NIAuthenticator does not support encryption.");
            }
        }

        // convert exceptions that carry an HTTP status Code into WebExceptions; a NotFound code
        // becomes Status ConnectFailure, any other code Status UnknownError.

        private void ThrowWebExceptionIfOperationFailed(Exception e)
        {
            // Looks for a Code property of type HttpStatusCode on the exception that the reflected
            // call threw, inside the TargetInvocationException that wraps it.
            if (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            PropertyInfo info = e.GetType().GetProperty("Code", typeof(HttpStatusCode));
            if (info != null)
            {
                HttpStatusCode code = (HttpStatusCode)info.GetValue(e, null);
                throw new WebException(e.Message, code == HttpStatusCode.NotFound ? WebExceptionStatus.ConnectFailure : WebExceptionStatus.UnknownError);
            }
        }

        #endregion

    }

    public class MaxLoginLogoutEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// The error is always null and cancelled is always false. The outcome travels in Code.
        /// </summary>
        public MaxLoginLogoutEventArgs(OpCompletedEventArgs<object> args)
            : base(null, false, args.UserState)
        {
            Code = args.Code;
            Data = args.Data;
        }

        public System.Net.HttpStatusCode Code { get; protected set; }

        public object Data { get; protected set; }

    }

    public delegate void MaxLoginLogoutEventHandler(object sender, MaxLoginLogoutEventArgs args);
    public delegate void MaxPermissionsChangedEventHandler(object sender, MaxPermissionsChangedEventArgs args);

    public class MaxPermissionsChangedEventArgs : EventArgs
    {
        Permission[] _oldPermissions;
        Permission[] _newPermissions;

        internal MaxPermissionsChangedEventArgs(Permission[] oldPermissions, Permission[] newPermissions)
        {
            _oldPermissions = oldPermissions;
            _newPermissions = newPermissions;
        }

        public Permission[] OldPermissions
        {
            get { return _oldPermissions; }
        }

        public Permission[] NewPermissions
        {
            get { return _newPermissions; }
        }
    }
}
