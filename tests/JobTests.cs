/*
 * Drives the page's ExternalHostApp.Current through its host interface and checks what the app,
 * its SysApiFramework, its MaxAuthenticator and the TestHost's recorded calls show. Each test
 * connects a host with Page.Connect or Page.ConnectWithSession, then acts through the DefaultSCS
 * scriptable object or the app's own members. The tests share one app and the shared
 * NIAuthenticator, so the host, the authenticator's user and attached handlers carry over between
 * tests. DeclarationOrderer fixes the run order, and several tests depend on state left by earlier
 * ones. Login, permission updates and proxied requests finish later, so results are awaited by
 * polling with Page.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Browser;
using NationalInstruments.Config.MAX;
using NationalInstruments.SystemApi;
using ni.auth.client;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of the library, through ExternalHostApp.Current as a page reaches them. The tests share
    /// that one instance, so they run in the order they are declared and each sets the state it needs.
    /// </summary>
    [TestCaseOrderer("Security.Tests.DeclarationOrderer", "Security.Tests")]
    public class JobTests
    {
        /// <summary>
        /// RunProxy reply that the test-read test uses to make the read permission come out
        /// granted; Denied below makes it come out refused, as ReadAgain checks.
        /// </summary>
        private const string Allowed = "<?xml version=\"1.0\"?><Experts status=\"0\"/>";
        private const string Denied = "<?xml version=\"1.0\"?><Experts status=\"-2\"/>";

        /// <summary>
        /// Must run first, before later tests change the alternates and the port. Checks what the
        /// app takes from the page address built in Page's static constructor: RedirectTarget gives
        /// both target URIs, backup1;backup2 give the alternate URIs, TargetMacAddress reaches the
        /// app and SysApiFramework, and UseProxy=yes selects ProxyRequestFactory.
        /// </summary>
        [Fact]
        public void PageAddressGivesTargetUrisMacAddressPortAndProxy()
        {
            ExternalHostApp app = Page.App;
            Uri target = Page.Server.Uri;

            Assert.Equal(target, app.TargetHostUri);
            Assert.Equal(target, app.LastWorkingTargetHostUri);
            // Only the hosts are compared here, because the alternates take the target's port
            // rather than one of their own, which the next line checks.
            Assert.Equal(new[] { "backup1", "backup2" }, app.AlternateTargetHostUris.Select(uri => uri.Host));
            Assert.All(app.AlternateTargetHostUris, uri => Assert.Equal(target.Port, uri.Port));
            Assert.Equal(Page.MacAddress, app.TargetMacAddress);
            Assert.Equal(Page.MacAddress, app.SysApiFramework.TargetMacAddress);
            Assert.Equal(target.Port, app.SysApiFramework.ServerPort);
            Assert.True(app.SysApiFramework.UseProxy);
            Assert.IsType<ProxyRequestFactory>(app.SysApiFramework.RequestFactory);
        }

        /// <summary>
        /// Runs before any test gives the page a session: the shared authenticator is adopted only
        /// while none exists, and its handlers stay attached for the login and logout test.
        /// </summary>
        [Fact]
        public void NotHostedAdoptsSharedAuthenticator()
        {
            MaxAuthenticator authenticator = Page.App.Authenticator;

            // Nothing has been connected yet, so the app is not hosted and its authenticator wraps
            // NIAuthenticator.Instance, which Page's static constructor points at the test server.
            Assert.False(Page.App.IsHostedOutsideWIF);
            Assert.True(authenticator.IsReadyForUse);
            Assert.Equal(NIAuthenticator.Instance.Host, authenticator.HostUri);
            Assert.True(authenticator.PermissionsAreKnown);
        }

        /// <summary>
        /// Passing true makes Connect mark the web server as already known before connecting; the
        /// test expects the session the host holds to be loaded during the connect itself.
        /// </summary>
        [Fact]
        public void HostAnsweringConnectSilverlightIsKeptAndItsSessionLoaded()
        {
            TestHost host = new TestHost(true);
            // The session is held before Connect because the test expects it to be read while
            // connecting, not later.
            host.HoldSession(Page.LogIn("guest", "guest"));

            Assert.True(Page.Connect(host, true));
            Assert.True(Page.App.IsHostedOutsideWIF);
            Assert.Same(host, Page.App.External);
            // After connecting, the scriptable object reports the redirect target taken from the
            // page address.
            Assert.Equal(Page.Server.Uri.Host, Page.DefaultScs.RedirectTarget);
            Assert.Equal("guest", Page.App.Authenticator.Username);
        }

        [Fact]
        public void HostWithoutConnectSilverlightOrAnsweringFalseOrNoHostIsNotKept()
        {
            // The three rejected cases are a script object without ConnectSilverlight, a host
            // whose ConnectSilverlight returns false, and no host at all.
            foreach (ScriptObject host in new[] { new ScriptObject(), new TestHost(false), null })
            {
                // A good host is connected first each time, so the failed Connect is shown to
                // clear an existing host rather than merely leave nothing to clear.
                Assert.True(Page.Connect(new TestHost(true)));
                Assert.False(Page.Connect(host));
                Assert.False(Page.App.IsHostedOutsideWIF);
                Assert.Null(Page.App.External);
            }
        }

        [Fact]
        public void HostChangesPageStateAndRaisesEvents()
        {
            Assert.True(Page.Connect(new TestHost(true)));
            ExternalHostApp app = Page.App;
            ExternalHostApp.ScriptableObject defaultScs = Page.DefaultScs;
            List<string> raised = new List<string>();
            app.TargetHostUriChanged += (sender, args) => raised.Add("TargetHostUriChanged");
            app.IsConnectedChanged += (sender, args) => raised.Add("IsConnectedChanged");
            app.IsSysWebServerRunningChanged += (sender, args) => raised.Add("IsSysWebServerRunningChanged");
            app.RefreshRequested += (sender, args) => raised.Add("RefreshRequested");
            app.FocusRenameRequested += (sender, args) => raised.Add("FocusRenameRequested");
            // Apply and revert handlers are named so the finally block can remove them; the next
            // test needs BeginApply and BeginRevert to run with no subscriber. The other lambdas
            // stay attached to the shared app.
            EventHandler apply = (sender, args) => raised.Add("ApplyRequested");
            EventHandler revert = (sender, args) => raised.Add("RevertRequested");
            app.ApplyRequested += apply;
            app.RevertRequested += revert;
            try
            {
                defaultScs.RedirectTarget = "backup2";
                Assert.Equal(new UriBuilder(Page.Server.Uri) { Host = "backup2" }.Uri, app.TargetHostUri);
                // Restored so later tests keep reaching the real server; this raises the second
                // TargetHostUriChanged in the expected list.
                defaultScs.RedirectTarget = Page.Server.Uri.Host;
                defaultScs.AlternateRedirectTargets = "backup3;backup4";
                defaultScs.IsConnected = true;
                defaultScs.IsSysWebServerRunning = false;
                defaultScs.Refresh();
                defaultScs.BeginApply();
                defaultScs.BeginRevert();
                defaultScs.FocusRename();
            }
            finally
            {
                app.ApplyRequested -= apply;
                app.RevertRequested -= revert;
            }

            Assert.Equal(Page.Server.Uri, app.TargetHostUri);
            Assert.Equal(new[] { "backup3", "backup4" }, app.AlternateTargetHostUris.Select(uri => uri.Host));
            // Assigning the property its own value must give the same two alternates, so the
            // getter returns the list in the backup3;backup4 form the setter accepts.
            defaultScs.AlternateRedirectTargets = defaultScs.AlternateRedirectTargets;
            Assert.Equal(new[] { "backup3", "backup4" }, app.AlternateTargetHostUris.Select(uri => uri.Host));
            Assert.True(app.SysApiFramework.IsTargetConnected);
            Assert.False(app.SysApiFramework.IsWebServerRunning);
            // The expected order follows the calls in the try block one for one. Setting
            // AlternateRedirectTargets raises none of the subscribed events, so it has no entry.
            Assert.Equal(new[] { "TargetHostUriChanged", "TargetHostUriChanged", "IsConnectedChanged", "IsSysWebServerRunningChanged",
                "RefreshRequested", "ApplyRequested", "RevertRequested", "FocusRenameRequested" }, raised);
        }

        [Fact]
        public void ApplyAndRevertWithoutSubscriberCompleteWithSFalse()
        {
            // With no ApplyRequested or RevertRequested subscriber, the app completes each request
            // itself and tells the host hr 1 (S_FALSE, as the test name says) with an empty
            // message.
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));

            Page.DefaultScs.BeginApply();
            Page.DefaultScs.BeginRevert();

            // TestHost records a call as name(hr, message), so an empty message leaves the
            // trailing ", " inside the parentheses.
            Assert.True(host.Received("NotifyApplyComplete(1, )"));
            Assert.True(host.Received("NotifyRevertComplete(1, )"));
        }

        [Fact]
        public void SysWebServerKnownLoadsHostSessionOnlyOnChangeToTrue()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));
            // HandOver sets IsSysWebServerKnown false and then true, so the guest session is
            // loaded on a real change.
            Page.HandOver(host, Page.LogIn("guest", "guest"));
            Assert.Equal("guest", Page.App.Authenticator.Username);

            host.HoldSession(Page.LogIn("admin", "secret"));
            // The property is already true, so this is no change; the user staying guest shows
            // that only a false-to-true change loads the host's newly held admin session.
            Page.DefaultScs.IsSysWebServerKnown = true;

            Assert.Equal("guest", Page.App.Authenticator.Username);
        }

        [Fact]
        public void PageTellsHostAndRaisesWarningAndRebootEvents()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));
            ExternalHostApp app = Page.App;
            List<string> raised = new List<string>();
            app.WarningMessageRequested += (sender, args) => raised.Add(args.Message);
            app.RebootStarted += (sender, args) => raised.Add("RebootStarted");
            app.RebootCompleted += (sender, args) => raised.Add("RebootCompleted");

            // Setting IsDirty, RequiresReboot and IsValid on the app is expected to reach the
            // host's properties of the same names, as checked below.
            app.IsDirty = true;
            app.RequiresReboot = true;
            app.IsValid = false;
            app.NotifyApplyComplete(ExternalHostApp.E_FAIL, "failed");
            // Called with no arguments, this is expected to reach the host as hr 0 with an empty
            // message.
            app.NotifyRevertComplete();
            // string.Join writes a null element as empty, so the call is recorded as
            // "NotifyHoverOverControl()".
            app.NotifyHoverOverControl(null);
            app.DisplayWarningMessage("low disk space");
            app.NotifyRebootStarted();
            app.NotifyRebootCompleted();
            // The app asks the host's UpdateTargetHost, which TestHost answers with backup1. The
            // test expects true and backup1 as the new target host.
            Assert.True(app.UpdateTargetHostUri());
            Assert.Equal("backup1", app.TargetHostUri.Host);
            // Undoes the move to backup1 so that later tests reach the test server again.
            Page.DefaultScs.RedirectTarget = Page.Server.Uri.Host;

            Assert.Equal(true, host.GetProperty("IsDirty"));
            Assert.Equal(true, host.GetProperty("RequiresReboot"));
            Assert.Equal(false, host.GetProperty("IsValid"));
            // The expected text is built from the constant itself, so the check holds whatever
            // value E_FAIL has.
            Assert.True(host.Received("NotifyApplyComplete(" + ExternalHostApp.E_FAIL + ", failed)"));
            Assert.True(host.Received("NotifyRevertComplete(0, )"));
            Assert.True(host.Received("NotifyHoverOverControl()"));
            Assert.Equal(new[] { "low disk space", "RebootStarted", "RebootCompleted" }, raised);
        }

        [Fact]
        public void HostLackingAMemberIsIgnored()
        {
            // A plain script object whose only member is ConnectSilverlight still counts as a
            // host. Calls to members it lacks must not throw.
            ScriptObject host = new ScriptObject();
            host.SetProperty("ConnectSilverlight", new Func<bool>(() => true));
            Assert.True(Page.Connect(host));

            Page.App.NotifyApplyComplete();
            Page.App.NotifyRevertComplete();
            Page.App.NotifyHoverOverControl("Name");
            // With no UpdateTargetHost member to ask, the test expects false.
            Assert.False(Page.App.UpdateTargetHostUri());
        }

        [Fact]
        public void HostedMessageBoxGoesThroughHost()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));

            // TestHost's ShowMessageBox always answers No, so the result comes from the host and
            // not from a local dialog.
            MaxMessageBoxResult result = Page.App.ShowMessageBox("Apply?", "Settings", MaxMessageBoxButton.YesNoCancel, MaxMessageBoxIcon.Question);

            Assert.Equal(MaxMessageBoxResult.No, result);
            // The host receives the button set and the icon as ints; 3 and 32 are what the app
            // passes for YesNoCancel and Question.
            Assert.True(host.Received("ShowMessageBox(Apply?, Settings, 3, 32)"));
        }

        [Fact]
        public void NotHostedUsesPageMessageBoxWithMappedButtons()
        {
            Assert.False(Page.Connect(null));
            ExternalHostApp app = Page.App;
            // Console input is replaced so that the page's own message box, used when there is no
            // host, gets its answers from these lines in turn.
            Console.SetIn(new StringReader("ok\nno\n\n"));

            // The expected results show the mapping: YesNo gives Yes or No, RetryCancel gives
            // Retry or Cancel, OK gives OK, and AbortRetryIgnore has no mapping and throws
            // ArgumentOutOfRangeException.
            Assert.Equal(MaxMessageBoxResult.Yes, app.ShowMessageBox("m", "c", MaxMessageBoxButton.YesNo, MaxMessageBoxIcon.Question));
            Assert.Equal(MaxMessageBoxResult.No, app.ShowMessageBox("m", "c", MaxMessageBoxButton.YesNo, MaxMessageBoxIcon.Question));
            Assert.Equal(MaxMessageBoxResult.Retry, app.ShowMessageBox("m", "c", MaxMessageBoxButton.RetryCancel, MaxMessageBoxIcon.Warning));
            Assert.Equal(MaxMessageBoxResult.Cancel, app.ShowMessageBox("m", "c", MaxMessageBoxButton.RetryCancel, MaxMessageBoxIcon.Warning));
            Assert.Equal(MaxMessageBoxResult.OK, app.ShowMessageBox("m", "c", MaxMessageBoxButton.OK, MaxMessageBoxIcon.Information));
            Assert.Throws<ArgumentOutOfRangeException>(() => app.ShowMessageBox("m", "c", MaxMessageBoxButton.AbortRetryIgnore, MaxMessageBoxIcon.Error));
        }

        [Fact]
        public void FailoverRebuildsAuthenticatorAgainstNewTargetWithSameUser()
        {
            Page.ConnectWithSession("admin", "secret");
            ExternalHostApp app = Page.App;
            int port = Page.Server.Uri.Port;
            int changes = 0;
            app.LastWorkingTargetHostUriChanged += (sender, args) => changes++;

            // A new TargetPort is treated as failover. The test expects the last working target,
            // the authenticator's host and the SysApi port all to move to port+1, the admin user
            // to be kept, and exactly one change event.
            Page.DefaultScs.TargetPort = (port + 1).ToString();
            Uri failover = new UriBuilder(Page.Server.Uri) { Port = port + 1 }.Uri;
            Assert.Equal(failover, app.LastWorkingTargetHostUri);
            Assert.Equal(failover, app.Authenticator.HostUri);
            Assert.Equal("admin", app.Authenticator.Username);
            Assert.Equal(port + 1, app.SysApiFramework.ServerPort);
            Assert.Equal(1, changes);

            // Moving back to the original port points the authenticator at the test server again,
            // as later tests need.
            Page.DefaultScs.TargetPort = port.ToString();
            Assert.Equal(Page.Server.Uri, app.Authenticator.HostUri);
        }

        [Fact]
        public void LastWorkingTargetCannotChangeWhenNotHosted()
        {
            // Connecting null leaves the app not hosted, and in that state the test expects
            // assigning LastWorkingTargetHostUri to throw InvalidOperationException.
            Assert.False(Page.Connect(null));

            Assert.Throws<InvalidOperationException>(() => Page.App.LastWorkingTargetHostUri = new Uri("http://backup1/"));
        }

        [Fact]
        public void HostSessionGivesAuthenticatorOfThatUser()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));
            List<string> raised = new List<string>();
#pragma warning disable CS0618
            Page.App.NIAuthRecreating += (sender, args) => raised.Add("NIAuthRecreating");
            Page.App.NIAuthRecreated += (sender, args) => raised.Add("NIAuthRecreated");
#pragma warning restore CS0618
            // The authenticator is taken before the handover; the asserts below show that the same
            // object takes on the new user.
            MaxAuthenticator authenticator = Page.App.Authenticator;

            Page.HandOver(host, Page.LogIn("guest", "guest"));

            Assert.Equal(new[] { "NIAuthRecreating", "NIAuthRecreated" }, raised);
            Assert.True(authenticator.IsReadyForUse);
            Assert.Equal("guest", authenticator.Username);
            Assert.Equal("guest", authenticator.Password);
            Assert.Equal(Page.Server.Uri, authenticator.HostUri);
            Assert.True(Page.WaitUntil(() => authenticator.HasPermission("ViewSystem")));

            // Reuses the host's cookie, which carries the "; path=/" suffix that HoldSession adds,
            // with password Guest. The password is then taken from this call as given.
            Page.DefaultScs.CreateNIAuthSession((string)host.GetProperty("NIAuthSessionCookie"), "guest", "Guest",
                (string)host.GetProperty("NIAuthSessionSalt"), (string)host.GetProperty("NIAuthSessionKey"));
            Assert.Equal("Guest", authenticator.Password);
        }

        [Fact]
        public void UnparsableCookieOrSaltGivesAnonymousAuthenticator()
        {
            Assert.True(Page.Connect(new TestHost(true)));
            NIAuthenticator session = Page.LogIn("admin", "secret");
            string salt = Convert.ToBase64String(session.Salt);
            string key = Convert.ToBase64String(session.Key);

            // A cookie with no name=value pair gives an authenticator with no user instead of an
            // exception.
            Page.DefaultScs.CreateNIAuthSession("no-name-value", "admin", "secret", salt, key);
            Assert.Null(Page.App.Authenticator.Username);

            // The cookie is valid here, without the path suffix; only the salt fails to parse as
            // base64, and the outcome is again no user.
            Page.DefaultScs.CreateNIAuthSession(session.SessionCookie.ToString(), "admin", "secret", "not base64!", key);
            Assert.Null(Page.App.Authenticator.Username);
        }

        [Fact]
        public void PermissionsComeFromTargetWithOldAndNewLists()
        {
            TestHost host = Page.ConnectWithSession("guest", "guest");
            MaxAuthenticator authenticator = Page.App.Authenticator;
            Assert.True(Page.WaitUntil(() => authenticator.HasPermission("ViewSystem")));
            MaxPermissionsChangedEventArgs change = null;
            authenticator.PermissionsChanged += (sender, args) =>
            {
                // Only the change that brings SetSystemConfiguration is kept, so any earlier
                // PermissionsChanged for the guest list is skipped.
                if (args.NewPermissions.Contains(new Permission("SetSystemConfiguration")))
                    change = args;
            };

            Page.HandOver(host, Page.LogIn("admin", "secret"));

            Assert.True(Page.WaitUntil(() => change != null));
            // From Page's user table: guest's list is ViewSystem, and admin's is
            // GetSystemConfiguration and SetSystemConfiguration.
            Assert.Equal(new[] { "ViewSystem" }, change.OldPermissions.Select(permission => permission.Name));
            Assert.Equal(new[] { "GetSystemConfiguration", "SetSystemConfiguration" }, change.NewPermissions.Select(permission => permission.Name));
            Assert.True(authenticator.HasPermission("SetSystemConfiguration"));
            Assert.False(authenticator.HasPermission("ViewSystem"));
        }

        [Fact]
        public void TestReadDecidesReadPermissionUntilListNamesItAndSameListRaisesNoEvent()
        {
            MaxAuthenticator authenticator = Page.App.Authenticator;
            // A null name is refused before any lookup is made.
            Assert.Throws<ArgumentNullException>(() => authenticator.HasPermission(null));

            string reply = Denied;
            TestHost host = new TestHost(true);
            // Every RunProxy now gets the chosen reply. Guest's list does not name
            // GetSystemConfiguration, so the test read decides that permission: Allowed grants it
            // and Denied refuses it.
            host.SetProperty("RunProxy", new Func<string, int, string>((postData, requestToken) => reply));
            Assert.True(Page.Connect(host));
            Page.HandOver(host, Page.LogIn("guest", "guest"));
            Assert.True(Page.WaitUntil(() => authenticator.HasPermission("ViewSystem")));

            reply = Allowed;
            // Each poll starts a fresh update through ReadAgain until the result reflects the
            // reply that was just set.
            Assert.True(Page.WaitUntil(() => ReadAgain(authenticator, true)));
            reply = Denied;
            Assert.True(Page.WaitUntil(() => ReadAgain(authenticator, false)));

            // The same list again, from the shared authenticator whose handlers the page keeps.
            NIAuthenticator shared = NIAuthenticator.Instance;
            bool loggedIn = false;
            bool updated = false;
            bool changed = false;
            shared.LoginCompleted += (sender, args) => loggedIn = true;
            shared.Login("guest", "guest");
            Assert.True(Page.WaitUntil(() => loggedIn));
            // changed becomes true only if the page's authenticator raises PermissionsChanged
            // before the shared handler below sets updated. Handlers the page attached to the
            // shared authenticator earlier would forward such an event first.
            authenticator.PermissionsChanged += (sender, args) => changed = !updated;
            shared.PermissionsChanged += (sender, args) => updated = true;
            shared.UpdatePermissions();
            Assert.True(Page.WaitUntil(() => updated));
            Assert.False(changed);

            // Admin's list names GetSystemConfiguration, so the list decides it even though the
            // Denied reply is still set.
            Page.HandOver(host, Page.LogIn("admin", "secret"));
            Assert.True(Page.WaitUntil(() => authenticator.HasPermission("SetSystemConfiguration")));
            Assert.True(authenticator.HasPermission("GetSystemConfiguration"));
        }

        [Fact]
        public void LoginAndLogoutReachSubscribersAndRunTestReadAgain()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));
            MaxAuthenticator authenticator = Page.App.Authenticator;
            List<string> notices = new List<string>();
            authenticator.LoginCompleted += (sender, args) => notices.Add("Login " + args.Code);
            authenticator.LogoutCompleted += (sender, args) => notices.Add("Logout " + args.Code);

            NIAuthenticator.Instance.Login("admin", "secret");
            // Each login and logout on the shared authenticator is expected to reach the page's
            // subscribers with code OK and to set off one more test read through RunProxy. The
            // counts are lower bounds.
            Assert.True(Page.WaitUntil(() => notices.Count == 1 && host.Count("RunProxy") >= 1));
            NIAuthenticator.Instance.Logout();
            Assert.True(Page.WaitUntil(() => notices.Count == 2 && host.Count("RunProxy") >= 2));

            Assert.Equal(new[] { "Login OK", "Logout OK" }, notices);
        }

        [Fact]
        public void WebRequestCarriesSessionToTarget()
        {
            Page.ConnectWithSession("admin", "secret");
            MaxAuthenticator authenticator = Page.App.Authenticator;

            // A relative path is resolved against RequiredBaseUri, and an absolute URI under it is
            // also accepted. The expected body, admin's two permission names, shows that the admin
            // session reached the server.
            Assert.Equal(Page.Server.Uri, authenticator.RequiredBaseUri);
            Assert.Equal("GetSystemConfiguration\nSetSystemConfiguration", Page.ReadAnswer(authenticator.CreateWebRequest("login")));
            Assert.Equal("GetSystemConfiguration\nSetSystemConfiguration", Page.ReadAnswer(authenticator.CreateWebRequest(new Uri(Page.Server.Uri, "login"))));
        }

        [Fact]
        public void WebRequestToAnotherServerOrPortThrows()
        {
            MaxAuthenticator authenticator = Page.App.Authenticator;
            // Relies on the authenticator left by the previous test. Each URI differs from the
            // host in one part only, the port or the host, and either one is refused.
            Uri otherPort = new UriBuilder(authenticator.HostUri) { Port = authenticator.HostUri.Port + 1, Path = "login" }.Uri;
            Uri otherServer = new UriBuilder(authenticator.HostUri) { Host = "backup1", Path = "login" }.Uri;

            Assert.Throws<InvalidOperationException>(() => authenticator.CreateWebRequest(otherPort));
            Assert.Throws<InvalidOperationException>(() => authenticator.CreateWebRequest(otherServer));
        }

        [Fact]
        public void EncryptKeyOpensEncryptsDecryptsAndCloses()
        {
            Page.ConnectWithSession("admin", "secret");
            MaxAuthenticator authenticator = Page.App.Authenticator;
            object state = new object();
            object receivedState = null;
            byte[] key = null;
            bool closed = false;

            // Asynchronous begin/end pair: the state object comes back as AsyncState, and the
            // opened key is also kept as EncryptKey until it is closed.
            authenticator.BeginOpenEncryptKey(result =>
            {
                receivedState = result.AsyncState;
                key = authenticator.EndOpenEncryptKey(result);
            }, state);
            Assert.True(Page.WaitUntil(() => key != null));
            Assert.Same(state, receivedState);
            Assert.Equal(key, authenticator.EncryptKey);
            byte[] data = Encoding.UTF8.GetBytes("device password");
            // Encrypt and Decrypt must round-trip the data with the same key, and the cipher text
            // must differ from the plain data.
            byte[] cipherText = authenticator.Encrypt(key, data);
            Assert.NotEqual(data, cipherText);
            Assert.Equal(data, authenticator.Decrypt(key, cipherText));

            authenticator.BeginCloseEncryptKey(result =>
            {
                authenticator.EndCloseEncryptKey(result);
                closed = true;
            }, null);
            Assert.True(Page.WaitUntil(() => closed));
            Assert.Null(authenticator.EncryptKey);
        }

        [Fact]
        public void ForeignAsyncResultOrNoSessionKeyFails()
        {
            Assert.True(Page.Connect(new TestHost(true)));
            MaxAuthenticator authenticator = Page.App.Authenticator;
            // An IAsyncResult that the authenticator did not produce, here a completed Task, is
            // refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => authenticator.EndOpenEncryptKey(Task.CompletedTask));
            Assert.Throws<ArgumentException>(() => authenticator.EndCloseEncryptKey(Task.CompletedTask));

            // All-null arguments leave the authenticator with no session. Opening the key then
            // fails in EndOpenEncryptKey with a WebException, which is caught inside the callback
            // so the test can inspect it.
            Page.DefaultScs.CreateNIAuthSession(null, null, null, null, null);
            Exception error = null;
            authenticator.BeginOpenEncryptKey(result =>
            {
                try
                {
                    authenticator.EndOpenEncryptKey(result);
                }
                catch (Exception e)
                {
                    error = e;
                }
            }, null);

            Assert.True(Page.WaitUntil(() => error != null));
            Assert.IsType<WebException>(error);
        }

        [Fact]
        public void ProxiedRequestAsksHostAgainOnNewViewDataUntilXmlReply()
        {
            TestHost host = new TestHost(true);
            Assert.True(Page.Connect(host));
            NIAuthenticator session = Page.LogIn("admin", "secret");
            List<string> calls = new List<string>();
            host.SetProperty("RunProxy", new Func<string, int, string>((postData, requestToken) =>
            {
                calls.Add(requestToken + " " + postData);
                // The first call, with token 0, gets a reply that is not XML. The page is expected
                // to keep that reply as a token and pass it back on the next RunProxy, whose
                // relayed XML reply finishes the request.
                return requestToken == 0 ? "42" : Page.Relay(session, postData);
            }));
            string[] experts = null;
            mxSysErrorCode result = mxSysErrorCode.mxErrorRequestFailed;

            Page.App.SysApiFramework.EnumSystemExperts("//" + Page.Server.Uri.Host + "/nisyscfg", (list, code, userData) =>
            {
                result = code;
                experts = list.Select(expert => expert.Name).ToArray();
            }, null);
            Assert.True(Page.WaitUntil(() => calls.Count == 1));
            Assert.Null(experts);
            Assert.True(Page.WaitUntil(() =>
            {
                // The notice is sent on every poll until the experts arrive. The recorded list
                // must still hold exactly two calls, so extra notices cause no further RunProxy.
                Page.DefaultScs.NotifyNewViewDataAvailable();
                return experts != null;
            }));

            Assert.Equal(new[] { "0 RequireEncryption=0&Function=EnumSystemExperts", "42 RequireEncryption=0&Function=EnumSystemExperts" }, calls);
            Assert.Equal(0, (int)result);
            // The result is code 0 and the two experts added in Page's static constructor.
            Assert.Equal(new[] { "Network", "Time" }, experts);
        }

        [Fact]
        public void EmptyReplyEndsRequestWithErrorAndEncryptedRequestIsMarked()
        {
            TestHost host = new TestHost(true);
            // An empty reply is expected to end the request with mxErrorRequestFailed rather than
            // wait for new view data.
            host.SetProperty("RunProxy", new Func<string, int, string>((postData, requestToken) => string.Empty));
            Assert.True(Page.Connect(host));
            mxSysErrorCode? result = null;

            Page.App.SysApiFramework.EnumSystemExperts("//" + Page.Server.Uri.Host + "/nisyscfg", (list, code, userData) => result = code, null);

            Assert.True(Page.WaitUntil(() => result != null));
            Assert.Equal(mxSysErrorCode.mxErrorRequestFailed, result);
            IRequest encrypted = Page.App.SysApiFramework.RequestFactory.CreateEncryptedRequest(Page.Server.Uri.Host);
            // Encrypted requests prefix the post data with RequireEncryption=1, while ordinary
            // ones carry 0, as the previous test's recorded calls show.
            Assert.Equal("RequireEncryption=1&Function=EnumSystemExperts", encrypted.TransformPostData("Function=EnumSystemExperts"));
        }

        /// <summary>
        /// Asks for the permissions and the test read again, and tells whether the read permission
        /// now has the expected value.
        /// </summary>
        private static bool ReadAgain(MaxAuthenticator authenticator, bool expected)
        {
            // The update is only started, and the check reads whatever answer is current, so
            // callers poll through WaitUntil until an update has taken effect.
            authenticator.BeginUpdatePermissions();
            return authenticator.HasPermission("GetSystemConfiguration") == expected;
        }
    }
}
