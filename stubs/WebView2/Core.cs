// Stand-in for the Edge WebView2 browser and its .NET package (Microsoft.Web.WebView2.Core), for
// builds that are not on Windows: only the members that Jalsator calls. A page is an HTTP request
// of its address with the profile's cookies (cookies.txt in the user data folder, curl's cookie-jar
// format); its scripts context is Jint (Page.cs). The page's own HTML and scripts are not run: there
// is no renderer. Events are raised on the UI thread, as WebView2 does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved, OperationCanceled }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions() { }
        /// <summary>
        /// The browser version and single sign-on arguments are dropped here, while WebView2 keeps
        /// them as properties of the options.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
        }
        public string Language { get; set; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        const string Version = "1.0 (stand-in)";
        internal readonly string CookieFile;
        // localStorage per origin, in memory.
        internal readonly Dictionary<string, Dictionary<string, string>> Storage = new Dictionary<string, Dictionary<string, string>>();

        CoreWebView2Environment(string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            CookieFile = Path.Combine(userDataFolder, "cookies.txt");
        }

        // There is no loader DLL to load.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// This always returns the fixed Version, whatever folders are passed, while WebView2
        /// reports the version of the runtime it finds installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, string userDataFolder) { return Version; }

        /// <summary>
        /// The browser folder and options are ignored here. A null userDataFolder makes
        /// Directory.CreateDirectory throw, while WebView2 then uses a default folder beside the
        /// executable.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string text) { Source = source; this.text = text; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString()
        {
            if (text == null) throw new ArgumentException("The message is not a string.");
            return text;
        }
    }

    // Never raised: there are no browser processes.
    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        public CoreWebView2ProcessFailedReason Reason { get; private set; }
        public int ExitCode { get; private set; }
    }

    // Never raised: there are no prompts.
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        internal readonly CoreWebView2Environment Env;
        readonly Control view;
        readonly SynchronizationContext ui;
        readonly List<string> docScripts = new List<string>();
        internal Page Current;
        int navigation;
        bool closed;

        internal CoreWebView2(CoreWebView2Environment env, Control view)
        {
            Env = env;
            this.view = view;
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Current = new Page(this, new Uri("about:blank"));
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// The value is only stored and no sound is played anywhere, while WebView2 mutes the
        /// page's audio.
        /// </summary>
        public bool IsMuted { get; set; }
        public string Source { get { return Current.Url.AbsoluteUri; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67 // never raised: no processes, no prompts
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67

        internal void Close() { closed = true; navigation++; }

        // Runs on the UI thread, after what is running there now.
        internal void Post(Action a) { ui.Post(_ => { if (!closed) a(); }, null); }

        internal void Raise<T>(EventHandler<T> handler, T args) { if (handler != null && !closed) handler(this, args); }

        public void Navigate(string uri)
        {
            var target = new Uri(uri);
            int id = ++navigation;
            var start = new CoreWebView2NavigationStartingEventArgs(target.AbsoluteUri);
            Raise(NavigationStarting, start);
            if (start.Cancel)
            {
                Post(() => Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled }));
                return;
            }
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            {
                Post(() => Loaded(id, new Net.Reply { Url = target, Status = 200 }));
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var r = Net.Send(this, "GET", target, null, null);
                Post(() => Loaded(id, r));
            });
        }

        void Loaded(int id, Net.Reply r)
        {
            if (id != navigation) return;   // a later navigation took over
            var args = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = r.Error == null, HttpStatusCode = r.Status, WebErrorStatus = r.ErrorStatus };
            Current = new Page(this, r.Url);
            if (r.Error == null) foreach (string s in docScripts) Current.Evaluate(s);
            view.Invalidate();
            Raise(NavigationCompleted, args);
        }

        public void Reload() { Navigate(Source); }

        // The page's answer as JSON; "null" for undefined or when the script throws.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var done = new TaskCompletionSource<string>();
            var page = Current;
            ui.Post(_ => done.SetResult(page.Evaluate(javaScript)), null);
            return done.Task;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            docScripts.Add(javaScript);
            return Task.FromResult("script-" + docScripts.Count);
        }

        // There is no renderer: a blank image of the control's size.
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bmp = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }

        internal void Message(string source, string text) { Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(source, text)); }
        internal void NewWindow(string uri) { Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs(uri)); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // The control shows nothing but the address it holds.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
