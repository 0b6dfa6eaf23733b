// A plain stand-in for the Edge WebView2 runtime (a browser renderer, Windows only), not a rebuild of it:
// the members that src/ uses. A page is shown as text in a read-only box; addresses are fetched for real;
// no script runs. The page's own actions are raised by the public methods under "What the page does".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The controller owns one text box and one CoreWebView2; every navigation passes through
    /// Start, which raises NavigationStarting and, unless it is cancelled, sets Source and stores a
    /// replay action that Reload reruns.
    /// </summary>
    public enum CoreWebView2PermissionKind { UnknownPermission, Camera, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2KeyEventKind { KeyDown, KeyUp, SystemKeyDown, SystemKeyUp }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

    public sealed class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The argument is dropped here, whereas WebView2 keeps it in AdditionalBrowserArguments
        /// and passes it to the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public sealed class CoreWebView2Environment
    {
        private static string loaderDir;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderDir = folderPath; }

        // As the real one: nothing works without WebView2Loader.dll in the loader's folder.
        private static void Loader()
        {
            if (!File.Exists(Path.Combine(loaderDir ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll'");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
        {
            Loader();
            // Gives this assembly's version, whereas WebView2 reports the version of the installed
            // browser runtime.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Loader();
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
        {
            return Task.FromResult(new CoreWebView2Controller(Control.FromHandle(parentWindow)));
        }
    }

    public sealed class CoreWebView2Controller
    {
        internal readonly TextBox Box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, ForeColor = Color.White };

        internal CoreWebView2Controller(Control parent)
        {
            CoreWebView2 = new CoreWebView2(this);
            // Only key-down is forwarded, as the KeyDown kind with the Keys code as VirtualKey;
            // WebView2 also raises key-up and system-key events.
            Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                var a = new CoreWebView2AcceleratorKeyPressedEventArgs { KeyEventKind = CoreWebView2KeyEventKind.KeyDown, VirtualKey = (uint)e.KeyCode };
                if (AcceleratorKeyPressed != null) AcceleratorKeyPressed(this, a);
                e.Handled = e.SuppressKeyPress = a.Handled;
            };
            parent.Controls.Add(Box);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Rectangle Bounds { get { return Box.Bounds; } set { Box.Bounds = value; } }
        public Color DefaultBackgroundColor { get { return Box.BackColor; } set { Box.BackColor = value; } }
        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;

        public void Close()
        {
            if (Box.Parent != null) Box.Parent.Controls.Remove(Box);
            Box.Dispose();
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// Every setting here starts false and none changes behaviour, whereas in WebView2 several,
        /// such as context menus, dev tools and web messages, start true and take effect.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly CoreWebView2Controller ctl;
        private Action current;

        internal CoreWebView2(CoreWebView2Controller ctl)
        {
            this.ctl = ctl;
            Settings = new CoreWebView2Settings();
            Scripts = new List<string>();
            Executed = new List<string>();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public bool IsMuted { get; set; }
        public bool ContainsFullScreenElement { get; private set; }

        // Kept for a test to read: the stand-in runs no script.
        public List<string> Scripts { get; private set; }
        public List<string> Executed { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        private static void Raise<T>(EventHandler<T> h, object s, T a) { if (h != null) h(s, a); }

        private bool Start(string uri, Action again)
        {
            var a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            Raise(NavigationStarting, this, a);
            if (a.Cancel)
            {
                Done(false, CoreWebView2WebErrorStatus.OperationCanceled);
                return false;
            }
            Source = uri;
            current = again;
            return true;
        }

        private void Done(bool ok, CoreWebView2WebErrorStatus status)
        {
            Raise(NavigationCompleted, this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = status });
        }

        public void Navigate(string uri)
        {
            if (!Start(uri, delegate { Navigate(uri); })) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string body;
                var status = CoreWebView2WebErrorStatus.Unknown;
                var ok = false;
                try
                {
                    using (var c = new WebClient { Encoding = System.Text.Encoding.UTF8 }) body = c.DownloadString(uri);
                    ok = true;
                }
                catch (WebException e)
                {
                    body = e.Message;
                    switch (e.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: status = CoreWebView2WebErrorStatus.HostNameNotResolved; break;
                        case WebExceptionStatus.ConnectFailure: status = CoreWebView2WebErrorStatus.CannotConnect; break;
                        case WebExceptionStatus.Timeout: status = CoreWebView2WebErrorStatus.Timeout; break;
                        case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: status = CoreWebView2WebErrorStatus.CertificateIsInvalid; break;
                    }
                }
                catch (Exception e) { body = e.Message; }
                try
                {
                    ctl.Box.BeginInvoke((MethodInvoker)delegate
                    {
                        if (Source != uri) return;
                        ctl.Box.Text = uri + Environment.NewLine + Environment.NewLine + body;
                        Done(ok, status);
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        public void NavigateToString(string htmlContent)
        {
            if (!Start("data:text/html,", delegate { NavigateToString(htmlContent); })) return;
            ctl.Box.Text = htmlContent;
            // Completion is raised before NavigateToString returns, whereas WebView2 raises it
            // later, from its message loop.
            Done(true, CoreWebView2WebErrorStatus.Unknown);
        }

        public void Reload() { if (current != null) current(); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            // The returned id is just the list's new count, and the script never runs.
            return Task.FromResult(Scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Executed.Add(javaScript);
            // Always gives the text null, whereas WebView2 gives the script's result as JSON.
            return Task.FromResult("null");
        }

        // What the page does, raised by a test in the page's place. A link followed is Navigate.
        public bool OpenWindow(string uri)
        {
            var a = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            Raise(NewWindowRequested, this, a);
            return a.Handled;
        }

        public CoreWebView2PermissionState AskPermission(CoreWebView2PermissionKind kind)
        {
            var a = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind };
            Raise(PermissionRequested, this, a);
            return a.State;
        }

        public bool StartDownload(string uri)
        {
            var a = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = uri } };
            Raise(DownloadStarting, this, a);
            return !a.Cancel;
        }

        public void SetFullScreenElement(bool on)
        {
            ContainsFullScreenElement = on;
            Raise(ContainsFullScreenElementChanged, this, null);
        }

        public void PostWebMessage(string message)
        {
            Raise(WebMessageReceived, this, new CoreWebView2WebMessageReceivedEventArgs { message = message });
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string message;
        /// <summary>
        /// Returns any message as is, whereas WebView2 throws ArgumentException when the message is
        /// not a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return message; }
    }

    public sealed class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        public CoreWebView2KeyEventKind KeyEventKind { get; internal set; }
        public uint VirtualKey { get; internal set; }
        public bool Handled { get; set; }
    }
}
