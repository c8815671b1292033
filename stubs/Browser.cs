// Stand-in for the browser plug-in runtime and the page it runs in (System.Windows, System.Windows.Browser):
// only the members that src/ uses, plus what the host needs to set the page up. Not the real runtime.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows
{
    /// <summary>
    /// Button sets of the page's own message box.
    /// </summary>
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
    }

    /// <summary>
    /// Results of the page's own message box.
    /// </summary>
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }

    /// <summary>
    /// The page's own message box, shown on the console.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Writes the caption and message. With OKCancel a line is read from standard input: empty or
        /// "ok" gives OK, anything else or the end of input gives Cancel.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("[{0}] {1}", caption, messageBoxText);
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;

            string answer = Console.In.ReadLine();
            if (answer != null && (answer.Trim().Length == 0 || answer.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase)))
                return MessageBoxResult.OK;

            return MessageBoxResult.Cancel;
        }
    }

    /// <summary>
    /// The running plug-in application.
    /// </summary>
    public class Deployment
    {
        private static readonly Deployment _current = new Deployment();
        private readonly Dispatcher _dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return _current; }
        }

        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }
    }

    /// <summary>
    /// Runs actions later, off the caller's stack.
    /// </summary>
    public class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }
    }
}

namespace System.Windows.Browser
{
    /// <summary>
    /// Marks a member that the host may reach through a registered scriptable object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class ScriptableMemberAttribute : Attribute
    {
    }

    /// <summary>
    /// A script object as the page sees it: named properties, and methods that are properties
    /// holding a delegate.
    /// </summary>
    public class ScriptObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object GetProperty(string name)
        {
            lock (_properties)
            {
                object value;
                return _properties.TryGetValue(name, out value) ? value : null;
            }
        }

        public void SetProperty(string name, object value)
        {
            lock (_properties)
            {
                _properties[name] = value;
            }
        }

        /// <summary>
        /// Calls the delegate held by the property name. Throws InvalidOperationException when the
        /// name holds no delegate or the call fails.
        /// </summary>
        public object Invoke(string name, params object[] args)
        {
            Delegate method = GetProperty(name) as Delegate;
            if (method == null)
                throw new InvalidOperationException("The script object has no method " + name + ".");

            try
            {
                return method.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("The call to " + name + " failed.", e);
            }
        }
    }

    /// <summary>
    /// The browser window of the page; its property "external" is the external host.
    /// </summary>
    public class HtmlWindow : ScriptObject
    {
    }

    /// <summary>
    /// The page's document.
    /// </summary>
    public class HtmlDocument
    {
        /// <summary>
        /// Gets or sets the address the page was loaded from.
        /// </summary>
        public Uri DocumentUri { get; set; }

        /// <summary>
        /// Gets the unescaped fields of the address's query.
        /// </summary>
        public IDictionary<string, string> QueryString
        {
            get
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string pair in DocumentUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split('=', 2);
                    fields[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                }
                return fields;
            }
        }
    }

    /// <summary>
    /// The page that the plug-in runs in.
    /// </summary>
    public static class HtmlPage
    {
        private static readonly HtmlDocument _document = new HtmlDocument();
        private static readonly HtmlWindow _window = new HtmlWindow();

        public static HtmlDocument Document
        {
            get { return _document; }
        }

        public static HtmlWindow Window
        {
            get { return _window; }
        }

        /// <summary>
        /// Makes the object the window's property of that name, where the host reaches it.
        /// </summary>
        public static void RegisterScriptableObject(string scriptKey, object instance)
        {
            _window.SetProperty(scriptKey, instance);
        }
    }
}
