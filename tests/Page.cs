using System;
using System.Windows.Browser;
using NationalInstruments.Config.MAX;
using Stubs;

namespace Security.Tests
{
    /// <summary>
    /// Plays the host's part for the tests: the target web server and the page address are set up
    /// once a process, before ExternalHostApp.Current is first touched through App.
    /// </summary>
    internal static class Page
    {
        public const string MacAddress = "00-80-2F-11-22-33";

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
        }

        /// <summary>
        /// Gets the page's application, loaded from the test page address.
        /// </summary>
        public static ExternalHostApp App
        {
            get { return ExternalHostApp.Current; }
        }
    }
}
