/*
 * Shows a help video page in its own WinForms window backed by WebView2, and falls back to the
 * default browser when the runtime is missing or the window cannot start. The static class keeps
 * at most one live window in a shared field and caches the runtime check. It routes open,
 * pause-on-alarm, shutdown and test calls to that window. The form starts WebView2 only after it
 * is shown, guarded by a watchdog timer. Timeouts, failed navigations and a crashed browser
 * process all go through Fail, which shows a message and a browser button. A failure to create the
 * WebView2 environment instead raises InitFailed, so the static class closes the window and opens
 * the browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ObraNor
{
    // Toont de uitleg-video in een eigen venster (WebView2). Lukt dat niet, dan opent
    // hij in de standaardbrowser. Komt er een bestelling binnen, dan wordt de video
    // gepauzeerd en het venster geminimaliseerd.
    internal static class Uitleg
    {
        /// <summary>
        /// The one window that is currently tracked. It is assigned before Show, and cleared by
        /// FormClosed only if it still points at that same instance.
        /// </summary>
        static UitlegForm form;
        /// <summary>
        /// Stays null until the first runtime check, then holds the result for the rest of the
        /// process, including a false result.
        /// </summary>
        static bool? webOk;

        /// <summary>
        /// A disposed form counts as closed even while the field still refers to it.
        /// </summary>
        public static bool IsOpen { get { return form != null && !form.IsDisposed; } }

        static string TestUrl
        {
            get
            {
                // Outside test mode the environment variable is never read, so the fixed address
                // is always used.
                if (!Cfg.TestMode) return null;
                return Environment.GetEnvironmentVariable("JALSATOR_UITLEG_URL");
            }
        }

        static string PlainUrl
        {
            get
            {
                var t = TestUrl;
                // An empty variable is treated the same as an unset one.
                return string.IsNullOrEmpty(t) ? "https://uitleg-video.example/uitleg" : t;
            }
        }

        // Toont de uitleg in een eigen venster (of brengt 'm naar voren als hij al open
        // staat); valt dat niet te openen, dan opent hij in de standaardbrowser.
        public static void Open(bool auto)
        {
            var url = PlainUrl;
            if (Cfg.TestMode) Log.W("[test] Uitleg bekijken: " + url + (auto ? " (automatisch na eerste login)" : ""));

            // In de testmodus zonder JALSATOR_UITLEG_URL wordt niets geopend.
            if (Cfg.TestMode && string.IsNullOrEmpty(TestUrl)) return;

            // A second call reuses the existing window instead of opening another one.
            if (IsOpen)
            {
                form.Restore();
                Log.W("Uitleg-venster stond al open: naar voren gehaald.");
                return;
            }

            // The browser fallback is used when the cached runtime check says WebView2 cannot be
            // loaded.
            if (!WebAvailable()) { OpenBrowser(url, "WebView2 niet beschikbaar"); return; }

            // The UitlegForm constructor parses the address with new Uri, so an address that is
            // not absolute throws here, before any window is shown.
            var f = new UitlegForm(url);
            // Assigned before Show, so a nested Open call during showing finds this window through
            // IsOpen.
            form = f;
            // Lukt het starten van WebView2 niet, dan alsnog in de browser openen.
            f.InitFailed += delegate(string why)
            {
                // Closing runs the FormClosed handler, which clears the field. Any exception is
                // swallowed so that the browser fallback below still runs.
                try { f.Close(); } catch { }
                OpenBrowser(url, "venster kon niet starten (" + why + ")");
            };
            // The reference check stops a late close of an old window from clearing a newer one.
            f.FormClosed += delegate { Log.W("Uitleg-venster gesloten."); if (ReferenceEquals(form, f)) form = null; };
            f.Show();
            Log.W("Uitleg-video geopend in een eigen venster" + (auto ? " (automatisch, eerste keer inloggen)." : "."));
        }

        static void OpenBrowser(string url, string why)
        {
            try
            {
                // In test mode the browser is only logged, never launched.
                if (Cfg.TestMode) { Log.W("[test] Uitleg in de standaardbrowser (" + why + "): " + url); return; }
                // UseShellExecute lets the shell hand the URL to the default browser, instead of
                // treating it as a program to run.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log.W("Uitleg-video geopend in de standaardbrowser (" + why + ").");
            }
            catch (Exception ex) { Log.W("Uitleg in de browser openen mislukt: " + ex.GetType().Name); }
        }

        // Is WebView2 (dezelfde runtime als de paginaweergave) op deze pc beschikbaar?
        // De uitkomst wordt onthouden.
        static bool WebAvailable()
        {
            // After the first call the answer comes from the cache, so the loader and probe run at
            // most once.
            if (webOk.HasValue) return webOk.Value;
            bool ok = false;
            try
            {
                if (Cfg.TestMode && Environment.GetEnvironmentVariable("JALSATOR_UITLEG_ZONDER_WEBVIEW") == "1")
                    Log.W("[test] WebView2 voor de uitleg als 'niet beschikbaar' behandeld.");
                else
                {
                    // A null path from PrepareNative leaves ok false. Otherwise the runtime counts
                    // as available only when a non-empty version string comes back.
                    string dll = WebLoader.PrepareNative();
                    if (dll != null) ok = !string.IsNullOrEmpty(WebProbe.RuntimeVersion(dll));
                }
            }
            catch (Exception ex) { Log.W("WebView2 voor de uitleg niet beschikbaar (" + ex.GetType().Name + ")."); }
            // A failure caused by an exception is also cached as false, so it is not retried
            // later.
            webOk = ok;
            return ok;
        }

        // Er komt een bestelling binnen: pauzeer de uitleg-video en minimaliseer het
        // venster, zodat de bel voorgaat.
        public static void PauseForAlarm()
        {
            // Errors are logged and never reach the caller handling the incoming order.
            try { if (IsOpen) form.PauseAndMinimize(); } catch (Exception ex) { Log.W("Uitleg pauzeren mislukt: " + ex.GetType().Name); }
        }

        // Het programma gaat uit: het venster gaat mee, en een nagekomen navigatie
        // opent de browser niet meer.
        public static void CloseAll() { try { if (IsOpen) form.Close(); } catch { } form = null; }

        /// <summary>
        /// Test hooks do nothing but log when no window is open.
        /// </summary>
        public static void TestShot(string path) { if (IsOpen) form.TestShot(path); else Log.W("[test] uitleg-foto: geen venster"); }
        public static void TestStatus() { if (IsOpen) form.TestStatus(); else Log.W("[test] uitleg: geen venster open"); }
        public static void TestClose() { if (IsOpen) form.Close(); else Log.W("[test] uitleg: geen venster open"); }
    }

    // Venster met de uitleg-pagina in WebView2. Lukt het laden niet, dan een melding
    // en een knop om de pagina in de browser te openen.
    internal class UitlegForm : Form
    {
        /// <summary>
        /// The plain address is used for the browser button. The WebView gets startUrl, which adds
        /// the app parameter.
        /// </summary>
        readonly string plainUrl;
        readonly string startUrl;
        /// <summary>
        /// Parsed from the plain address. It serves as the scheme, host and port reference for the
        /// navigation filter.
        /// </summary>
        readonly Uri startUri;
        readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        readonly Label lblInfo;
        readonly Button btnBrowser;
        readonly Timer watch;
        /// <summary>
        /// loaded becomes true on the first successful navigation. closing is set in OnFormClosed
        /// so that late callbacks do nothing.
        /// </summary>
        bool loaded, closing;
        /// <summary>
        /// Raised only when creating the environment or the controller throws, not on a failed page
        /// load.
        /// </summary>
        public event Action<string> InitFailed;

        public UitlegForm(string plainUrl)
        {
            this.plainUrl = plainUrl;
            // Het startadres vraagt de app-weergave van de pagina (app=1).
            startUrl = plainUrl + (plainUrl.IndexOf('?') >= 0 ? "&" : "?") + "app=1";
            startUri = new Uri(plainUrl);

            Text = "Zo werk je met Jalsator";
            Name = "JalsatorUitleg";
            BackColor = Brand.Ink;
            ForeColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            var work = Screen.PrimaryScreen.WorkingArea;
            // Groot, maar niet groter dan bijna het hele scherm: een kleine laptop blijft
            // in beeld.
            ClientSize = new Size(Math.Min(Brand.S(960), work.Width * 9 / 10), Math.Min(Brand.S(600), work.Height * 8 / 10));
            // The minimum size never exceeds half the working area in either direction.
            MinimumSize = new Size(Math.Min(Brand.S(480), work.Width / 2), Math.Min(Brand.S(320), work.Height / 2));
            ShowInTaskbar = true;
            KeyPreview = true;
            // Icon.FromHandle does not own the handle: the window gets a copy, then the handle goes.
            try { using (var ic = Brand.Res("icon64.png")) { IntPtr h = ic.GetHicon(); using (var tmp = Icon.FromHandle(h)) Icon = (Icon)tmp.Clone(); Brand.DestroyIcon(h); } } catch { }
            // Escape reaches this handler because KeyPreview lets the form see key presses before
            // its child controls.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            view = new Microsoft.Web.WebView2.WinForms.WebView2 { Name = "webUitleg", Dock = DockStyle.Fill };
            lblInfo = Brand.Lbl();
            lblInfo.Name = "lblUitlegInfo";
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.BackColor = Brand.Ink;
            lblInfo.ForeColor = Color.White;
            lblInfo.Font = Brand.F(14, true);
            lblInfo.TextAlign = ContentAlignment.MiddleCenter;
            lblInfo.Text = "De uitleg wordt geladen...";
            btnBrowser = Brand.Btn("Openen in de browser", true);
            btnBrowser.Name = "btnUitlegBrowser";
            btnBrowser.Dock = DockStyle.Bottom;
            btnBrowser.Height = Brand.S(48);
            btnBrowser.Visible = false;
            // The browser button opens the plain address, without the app parameter.
            btnBrowser.Click += delegate { Ext.Open(plainUrl); };
            Controls.Add(view);
            Controls.Add(lblInfo);
            Controls.Add(btnBrowser);
            // A 25-second watchdog, started in OnShown.
            watch = new Timer { Interval = 25000 };
            // The timer is stopped first so it fires only once. It reports a timeout only if no
            // navigation has succeeded by then.
            watch.Tick += delegate { watch.Stop(); if (!loaded) Fail("laden duurt te lang"); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Whatever state the window was shown in, it is put back to normal size before loading
            // starts.
            if (WindowState != FormWindowState.Normal)
            {
                Log.W("Uitleg-venster stond op " + WindowState + ": teruggezet naar normaal formaat.");
                WindowState = FormWindowState.Normal;
            }
            // The timer starts before StartWeb, so the 25 seconds also cover creating the
            // environment.
            watch.Start();
            StartWeb();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The flag is set before the view is disposed, so callbacks fired during disposal skip
            // their work.
            closing = true;
            try { watch.Stop(); } catch { }
            try { view.Dispose(); } catch { }
            base.OnFormClosed(e);
        }

        public void Restore()
        {
            // A maximized window stays maximized; only a minimized one is restored.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        async void StartWeb()
        {
            try
            {
                // A separate user data folder named UitlegData sits in the parent directory of
                // Cfg.WebDataDir. For example, if that is C:\x\Web, the folder is C:\x\UitlegData.
                string prof = Path.Combine(Path.GetDirectoryName(Cfg.WebDataDir), "UitlegData");
                Directory.CreateDirectory(prof);
                // Video's mogen zonder klik automatisch afspelen.
                var opts = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(null, null, null, false)
                {
                    Language = "nl-NL",
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
                };
                // Because this async void runs on the UI thread, the code after each await
                // continues there. Its exceptions end up in the catch below.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, prof, opts);
                await view.EnsureCoreWebView2Async(env);
                // The window may have been closed while the awaits were pending. In that case
                // nothing more is set up.
                if (closing || IsDisposed) return;
                var wv = view.CoreWebView2;
                try
                {
                    var s = wv.Settings;
                    // Developer tools are enabled only in test mode.
                    s.AreDevToolsEnabled = Cfg.TestMode;
                    // A failing setting is logged, and loading continues with the rest.
                    s.AreBrowserAcceleratorKeysEnabled = false;
                    s.IsStatusBarEnabled = false;
                    s.IsZoomControlEnabled = false;
                    s.IsPasswordAutosaveEnabled = false;
                    s.IsGeneralAutofillEnabled = false;
                    s.IsBuiltInErrorPageEnabled = false;
                    s.AreHostObjectsAllowed = false;
                }
                catch (Exception ex) { Log.W("Uitleg-venster: een WebView-instelling lukte niet (" + ex.GetType().Name + ")."); }
                wv.NavigationStarting += OnNavStarting;
                wv.NavigationCompleted += OnNavCompleted;
                // Nieuwe vensters en rechtenverzoeken (geo, bestanden) worden geweigerd.
                wv.NewWindowRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                wv.PermissionRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e) { e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; };
                // A crash after the page has loaded is ignored, so the page area stays as it is.
                wv.ProcessFailed += delegate { if (!closing && !loaded) Fail("browseronderdeel viel weg"); };
                wv.Navigate(startUrl);
            }
            catch (Exception ex)
            {
                Log.W("Uitleg-venster: WebView2 starten mislukt: " + ex.GetType().Name + ": " + ex.Message);
                // The handler is copied to a local before the null check, and it receives only the
                // exception type name.
                var evt = InitFailed;
                if (!closing && evt != null) evt(ex.GetType().Name);
            }
        }

        // Alleen navigatie binnen de eigen site is toegestaan.
        void OnNavStarting(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // about:blank is always allowed.
                if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
                Uri u;
                // Scheme, host (ignoring case) and port must all match the start address, while
                // the path may differ. A switch from https to http, or to another port, is
                // cancelled.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == startUri.Scheme
                    && string.Equals(u.Host, startUri.Host, StringComparison.OrdinalIgnoreCase) && u.Port == startUri.Port) return;
                // Een link naar een ander adres wordt niet in dit venster geopend.
                e.Cancel = true;
                Log.W("Uitleg-venster: link naar een ander adres genegeerd.");
            }
            catch { }
        }

        void OnNavCompleted(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (closing) return;
                if (!e.IsSuccess)
                {
                    // Een afgebroken navigatie is geen fout.
                    if (e.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
                        Fail("geen verbinding (" + e.WebErrorStatus + ")");
                    return;
                }
                // A completed response with an HTTP status of 400 or higher counts as a failure.
                // For example, 404 gives "serverfout 404".
                if (e.HttpStatusCode >= 400) { Fail("serverfout " + e.HttpStatusCode); return; }
                // Fail does not check this flag, so a later failed navigation shows the message
                // again.
                loaded = true;
                watch.Stop();
                lblInfo.Visible = false;
                btnBrowser.Visible = false;
                Log.W("Uitleg-pagina geladen.");
                // De video starten; een geweigerde autoplay wordt genegeerd.
                view.CoreWebView2.ExecuteScriptAsync("(function(){var v=document.querySelector('video');if(v){var p=v.play();if(p&&p.catch)p.catch(function(){});}})()");
            }
            catch (Exception ex) { Log.W("Uitleg-venster: fout na laden (doorgegaan): " + ex.GetType().Name); }
        }

        void Fail(string why)
        {
            // Fail may run several times; each call only replaces the message text.
            if (closing) return;
            Log.W("Uitleg-video kon niet laden: " + why + ".");
            lblInfo.Text = "De uitleg-video kan nu niet laden (" + why + ").\r\n\r\nControleer het internet of open de video in je browser.";
            lblInfo.Visible = true;
            // The label is brought in front of the web view so the message covers the page.
            lblInfo.BringToFront();
            btnBrowser.Visible = true;
        }

        // Bij een binnenkomende bestelling: de video pauzeren en het venster
        // minimaliseren. Vanzelf weer spelen doen we niet.
        public void PauseAndMinimize()
        {
            if (closing) return;
            // The state is captured before the script runs. An already minimized window is not
            // minimized again, and no log line is written for it.
            bool hide = WindowState != FormWindowState.Minimized;
            try
            {
                // Ook als het venster al geminimaliseerd is, wordt de video gepauzeerd.
                if (view.CoreWebView2 != null)
                    view.CoreWebView2.ExecuteScriptAsync("(function(){var v=document.querySelector('video');if(v)v.pause();})()");
            }
            catch { }
            if (hide)
            {
                WindowState = FormWindowState.Minimized;
                Log.W("Uitleg-video gepauzeerd en venster naar de taakbalk: er komt een bestelling binnen (bel gaat voor).");
            }
        }

        // Test: venstertoestand, grootte en positie op het scherm, en of er een video
        // echt loopt (spelen, tijd, voortgang).
        public void TestStatus()
        {
            // The working area of the primary screen is reported beside the window's centre, to
            // compare positions.
            string scherm = Screen.PrimaryScreen.WorkingArea.ToString();
            string basis = "titel=" + Text + "; toestand=" + WindowState + "; zichtbaar=" + Visible
                + "; grootte=" + ClientSize.Width + "x" + ClientSize.Height
                + "; midden=" + (Bounds.Left + Bounds.Width / 2) + "," + (Bounds.Top + Bounds.Height / 2)
                + " (scherm midden " + (Screen.PrimaryScreen.WorkingArea.Left + Screen.PrimaryScreen.WorkingArea.Width / 2)
                + "," + (Screen.PrimaryScreen.WorkingArea.Top + Screen.PrimaryScreen.WorkingArea.Height / 2) + "); topmost=" + TopMost
                + "; geladen=" + loaded + "; werkgebied=" + scherm;
            // Before WebView2 is ready only the window facts are logged.
            if (view.CoreWebView2 == null) { Log.W("[test] uitleg: " + basis + "; web=nog niet klaar"); return; }
            const string js = "(function(){var v=document.querySelector('video');return v?JSON.stringify("
                + "{t:Math.round(v.currentTime*10)/10,paused:v.paused,rs:v.readyState,d:Math.round(v.duration||0),"
                + "m:v.muted,vol:v.volume,err:v.error?v.error.code:0,w:v.videoWidth,h:v.videoHeight,ended:v.ended,"
                + "header:getComputedStyle(document.querySelector('header')).display}"
                + "):'geen video'})()";
            // ExecuteScriptAsync returns the result as JSON, so the stringified object arrives as
            // a quoted string with escaped quotes. The Replace call unescapes those quotes for the
            // log.
            view.CoreWebView2.ExecuteScriptAsync(js).ContinueWith(delegate(System.Threading.Tasks.Task<string> t)
            {
                // A faulted or cancelled script call logs "(mislukt)" instead of a result.
                string r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : "(mislukt)";
                Log.W("[test] uitleg: " + basis + "; video=" + r.Replace("\\\"", "\""));
            });
        }

        // Test: twee losse PNG-bestanden: een schermafbeelding van het venster en de
        // paginainhoud zoals WebView2 die vastlegt.
        public async void TestShot(string path)
        {
            // 1) Schermafbeelding van het venster.
            try
            {
                // Bounds includes the window frame, and CopyFromScreen copies whatever is visible
                // there, including overlapping windows.
                var r = Bounds;
                using (var bmp = new Bitmap(r.Width, r.Height))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(path, ImageFormat.Png);
                }
                Log.W("[test] uitleg-foto (schermafbeelding van het venster) gemaakt");
            }
            catch (Exception ex) { Log.W("[test] uitleg-foto (scherm) mislukt: " + ex.GetType().Name); }

            // 2) De paginainhoud via WebView2.
            try
            {
                // The page image is written only when WebView2 is ready.
                if (view.CoreWebView2 == null) return;
                // FileMode.Create overwrites an existing file. A path "a.png" gives
                // "a.png.web.png".
                using (var fs = new FileStream(path + ".web.png", FileMode.Create))
                    await view.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, fs);
                Log.W("[test] uitleg-foto (paginainhoud) gemaakt");
            }
            catch (Exception ex) { Log.W("[test] uitleg-foto (pagina) mislukt: " + ex.GetType().Name); }
        }
    }
}
