using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Browser;
using NationalInstruments.Config.MAX;
using ni.auth.client;
using Stubs;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Security.Tests
{
    /// <summary>
    /// Plays the host's part for the tests: the target web server, the page address and the shared
    /// authenticator are set up once a process, before ExternalHostApp.Current is first touched
    /// through App.
    /// </summary>
    internal static class Page
    {
        public const string MacAddress = "00-80-2F-11-22-33";

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static readonly TargetWebServer Server = new TargetWebServer();

        static Page()
        {
            Server.AddUser("admin", "secret", "GetSystemConfiguration", "SetSystemConfiguration");
            Server.AddUser("guest", "guest", "ViewSystem");
            Server.AddExpert("Network");
            Server.AddExpert("Time");
            Server.Start();

            HtmlPage.Document.DocumentUri = new Uri(string.Format(
                "http://localhost:8080/page.html?RedirectTarget={0}&TargetPort={1}&TargetMacAddress={2}&AlternateRedirectTargets=backup1;backup2&UseProxy=yes",
                Server.Uri.Host, Server.Uri.Port, MacAddress));
            NIAuthenticator.Instance = new NIAuthenticator(Server.Uri);
        }

        /// <summary>
        /// Gets the page's application, loaded from the test page address.
        /// </summary>
        public static ExternalHostApp App
        {
            get { return ExternalHostApp.Current; }
        }

        /// <summary>
        /// Gets the scriptable object that the page registered for the host.
        /// </summary>
        public static ExternalHostApp.ScriptableObject DefaultScs
        {
            get { return (ExternalHostApp.ScriptableObject)HtmlPage.Window.GetProperty("DefaultSCS"); }
        }

        /// <summary>
        /// Makes the host the page's external host and lets the page connect to it. A host that connects
        /// anew has not yet told the page that the web server is known, unless the test says so.
        /// </summary>
        public static bool Connect(ScriptObject host, bool webServerKnown = false)
        {
            App.SysApiFramework.IsWebServerKnown = webServerKnown;
            HtmlPage.Window.SetProperty("external", host);
            return App.StartExternalCommunication();
        }

        /// <summary>
        /// Logs the user in on the target with an authenticator of the host's own.
        /// </summary>
        public static NIAuthenticator LogIn(string username, string password)
        {
            NIAuthenticator session = new NIAuthenticator(Server.Uri);
            bool completed = false;
            session.LoginCompleted += (sender, args) => completed = true;
            session.Login(username, password);
            Assert.True(WaitUntil(() => completed));
            return session;
        }

        /// <summary>
        /// Lets the host hold the session and tell the page that the web server is running and known,
        /// so the page loads the session from the host.
        /// </summary>
        public static void HandOver(TestHost host, NIAuthenticator session)
        {
            host.HoldSession(session);
            DefaultScs.IsSysWebServerRunning = true;
            DefaultScs.IsSysWebServerKnown = false;
            DefaultScs.IsSysWebServerKnown = true;
        }

        /// <summary>
        /// Connects a new host that hands the page a session of the user.
        /// </summary>
        public static TestHost ConnectWithSession(string username, string password)
        {
            TestHost host = new TestHost(true);
            Assert.True(Connect(host));
            HandOver(host, LogIn(username, password));
            return host;
        }

        /// <summary>
        /// Checks the condition until it holds or the timeout passes.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Posts the body to the target's nisyscfg with the session's cookie and returns the reply.
        /// </summary>
        public static string Relay(NIAuthenticator session, string postData)
        {
            WebRequest request = (session ?? new NIAuthenticator(Server.Uri)).CreateWebRequest(new Uri(Server.Uri, "nisyscfg"));
            request.Method = "POST";
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(postData);
            }
            return ReadAnswer(request);
        }

        public static string ReadAnswer(WebRequest request)
        {
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// The external host as a test plays it: answers ConnectSilverlight, records the calls it receives
    /// and relays RunProxy bodies to the target with the cookie of the session it holds.
    /// </summary>
    internal sealed class TestHost : ScriptObject
    {
        private readonly List<string> _calls = new List<string>();

        public TestHost(bool connects)
        {
            SetProperty("ConnectSilverlight", new Func<bool>(() => connects));
            SetProperty("NotifyApplyComplete", new Action<int, string>((hr, message) => Record("NotifyApplyComplete", hr, message)));
            SetProperty("NotifyRevertComplete", new Action<int, string>((hr, message) => Record("NotifyRevertComplete", hr, message)));
            SetProperty("NotifyHoverOverControl", new Action<string>(name => Record("NotifyHoverOverControl", name)));
            SetProperty("ShowMessageBox", new Func<string, string, int, int, int>((message, caption, button, icon) =>
            {
                Record("ShowMessageBox", message, caption, button, icon);
                return (int)MaxMessageBoxResult.No;
            }));
            SetProperty("UpdateTargetHost", new Func<string>(() => "backup1"));
            SetProperty("RunProxy", new Func<string, int, string>((postData, requestToken) =>
            {
                Record("RunProxy", postData, requestToken);
                return Page.Relay(Session, postData);
            }));
        }

        /// <summary>
        /// Gets or sets the session whose cookie the relayed requests carry.
        /// </summary>
        public NIAuthenticator Session { get; set; }

        /// <summary>
        /// Makes the session the one the host holds and offers to the page.
        /// </summary>
        public void HoldSession(NIAuthenticator session)
        {
            Session = session;
            SetProperty("NIAuthSessionUsername", session.Username);
            SetProperty("NIAuthSessionPassword", session.Password);
            SetProperty("NIAuthSessionCookie", session.SessionCookie + "; path=/");
            SetProperty("NIAuthSessionSalt", Convert.ToBase64String(session.Salt));
            SetProperty("NIAuthSessionKey", Convert.ToBase64String(session.Key));
        }

        public bool Received(string call)
        {
            lock (_calls)
            {
                return _calls.Contains(call);
            }
        }

        public int Count(string name)
        {
            lock (_calls)
            {
                return _calls.Count(call => call.StartsWith(name + "("));
            }
        }

        private void Record(string name, params object[] args)
        {
            lock (_calls)
            {
                _calls.Add(name + "(" + string.Join(", ", args) + ")");
            }
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are declared: they share ExternalHostApp.Current.
    /// </summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
