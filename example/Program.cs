// Plays the desktop host of a configuration page, and no more: the target web server stand-in, the
// user's login, the page address and the external host object. The page's part goes through the
// library, as a page would.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Browser;
using NationalInstruments.Config.MAX;
using ni.auth.client;
using Stubs;

namespace Example
{
    internal static class Program
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static int Main()
        {
            TargetWebServer server = new TargetWebServer();
            server.AddUser("operator", "s3cret", "GetSystemConfiguration", "ViewSystem");
            server.AddExpert("Network");
            server.AddExpert("Time");
            server.AddExpert("Software");
            server.Start();
            try
            {
                ManualResetEventSlim relayed = new ManualResetEventSlim();
                if (!LoadPage(server, relayed))
                    return 1;
                return RunPage(relayed) ? 0 : 1;
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// The host's part: logs the user in, sets the page address and the external host object.
        /// </summary>
        private static bool LoadPage(TargetWebServer server, ManualResetEventSlim relayed)
        {
            NIAuthenticator session = new NIAuthenticator(server.Uri);
            ManualResetEventSlim loggedIn = new ManualResetEventSlim();
            session.LoginCompleted += (sender, args) =>
            {
                Console.WriteLine("host: login as operator: {0}", args.Code);
                loggedIn.Set();
            };
            session.Login("operator", "s3cret");
            if (!loggedIn.Wait(Timeout) || session.SessionCookie == null)
                return false;

            HtmlPage.Document.DocumentUri = new Uri(string.Format(
                "http://localhost/config.html?RedirectTarget={0}&TargetPort={1}&TargetMacAddress=00-80-2F-0A-0B-0C&UseProxy=yes",
                server.Uri.Host, server.Uri.Port));

            ScriptObject external = new ScriptObject();
            external.SetProperty("ConnectSilverlight", new Func<bool>(() => true));
            external.SetProperty("NIAuthSessionUsername", session.Username);
            external.SetProperty("NIAuthSessionPassword", session.Password);
            external.SetProperty("NIAuthSessionCookie", session.SessionCookie + "; path=/");
            external.SetProperty("NIAuthSessionSalt", Convert.ToBase64String(session.Salt));
            external.SetProperty("NIAuthSessionKey", Convert.ToBase64String(session.Key));
            external.SetProperty("RunProxy", new Func<string, int, string>((postData, requestToken) =>
            {
                WebRequest request = session.CreateWebRequest(new Uri(server.Uri, "nisyscfg"));
                request.Method = "POST";
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(postData);
                }
                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    string reply = reader.ReadToEnd();
                    Console.WriteLine("host: RunProxy({0}) relayed to the target: {1}", postData, reply);
                    relayed.Set();
                    return reply;
                }
            }));
            external.SetProperty("ShowMessageBox", new Func<string, string, int, int, int>((message, caption, button, icon) =>
            {
                Console.WriteLine("host: ShowMessageBox({0}, {1}, button {2}, icon {3}) answers {4}", message, caption, button, icon, (int)MaxMessageBoxResult.Yes);
                return (int)MaxMessageBoxResult.Yes;
            }));
            external.SetProperty("NotifyApplyComplete", new Action<int, string>((hr, message) =>
                Console.WriteLine("host: NotifyApplyComplete({0}, \"{1}\")", hr, message)));
            HtmlPage.Window.SetProperty("external", external);
            return true;
        }

        /// <summary>
        /// The page's part, through ExternalHostApp.Current.
        /// </summary>
        private static bool RunPage(ManualResetEventSlim relayed)
        {
            ExternalHostApp app = ExternalHostApp.Current;
            Console.WriteLine("page: target {0}, MAC address {1}", app.TargetHostUri, app.TargetMacAddress);
            Console.WriteLine("page: StartExternalCommunication: {0}", app.StartExternalCommunication());

            MaxAuthenticator authenticator = app.Authenticator;
            ManualResetEventSlim permissionsKnown = new ManualResetEventSlim();
            authenticator.PermissionsChanged += (sender, args) =>
            {
                Console.WriteLine("page: PermissionsChanged: [{0}] -> [{1}]",
                    string.Join(", ", args.OldPermissions.Select(p => p.Name)), string.Join(", ", args.NewPermissions.Select(p => p.Name)));
                permissionsKnown.Set();
            };

            ExternalHostApp.ScriptableObject defaultScs = (ExternalHostApp.ScriptableObject)HtmlPage.Window.GetProperty("DefaultSCS");
            defaultScs.IsSysWebServerRunning = true;
            defaultScs.IsSysWebServerKnown = true;
            if (!permissionsKnown.Wait(Timeout) || !relayed.Wait(Timeout))
            {
                Console.WriteLine("page: no answer from the target");
                return false;
            }

            Console.WriteLine("page: session of {0} on {1}", authenticator.Username, authenticator.HostUri);
            foreach (string permission in new[] { "ViewSystem", "SetSystemConfiguration", "GetSystemConfiguration" })
                Console.WriteLine("page: HasPermission({0}): {1}", permission, authenticator.HasPermission(permission));

            WebRequest request = authenticator.CreateWebRequest("login");
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                Console.WriteLine("page: GET {0} answers: {1}", request.RequestUri, reader.ReadToEnd().Replace("\n", ", "));
            }

            MaxMessageBoxResult answer = app.ShowMessageBox("Apply the changes?", "Example", MaxMessageBoxButton.YesNo, MaxMessageBoxIcon.Question);
            Console.WriteLine("page: ShowMessageBox: {0}", answer);
            defaultScs.BeginApply();
            return true;
        }
    }
}
