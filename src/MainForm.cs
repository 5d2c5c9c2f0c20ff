/*
 * Shows a status bar across the top and hosts a web portal in a panel below it. StartWeb runs on
 * first show or when called directly. It checks the WebView2 runtime, creates a WebHost, wires its
 * events and arms a 30-second start watchdog. Navigation results set pageOk, show or hide the info
 * overlay and drive a 10-second retry. Process crashes are counted over two minutes and recovered
 * after a short pause, by reloading or by rebuilding the host. A fourth crash within that window,
 * a missing runtime or a failed start ends in GiveUp. Closing by the user only hides the window;
 * CloseForReal is what really closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObraNor
{
    /// <summary>Het hoofdvenster: boven een duidelijke toestandsbalk, daaronder het portaal in de WebView2.</summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// The first two are raised by the quiet and settings buttons, HiddenByUser when a close is
        /// turned into a hide, and PageLoaded after every successful navigation, not only the
        /// first.
        /// </summary>
        public event Action QuietClicked, SettingsClicked, HiddenByUser, PageLoaded;
        /// <summary>
        /// Carries the reason text and fires at most once, because GiveUp returns early once gaveUp
        /// is set.
        /// </summary>
        public event Action<string> WebGaveUp;

        private readonly Panel bar = new Panel();
        private readonly Label lblStatus = Brand.Lbl();
        private readonly Label lblSub = Brand.Lbl();
        private readonly Button btnQuiet = Brand.Btn("Even stil", false);
        private readonly Button btnSettings = Brand.Btn("Instellingen", false);
        private readonly Button btnReload = Brand.Btn("Herladen", false);
        private readonly Panel pnlWeb = new Panel();
        private readonly Label lblInfo = Brand.Lbl();
        /// <summary>
        /// Null before StartWeb, and set back to null when recovery disposes it or CloseForReal
        /// runs; every use checks for null first.
        /// </summary>
        public WebHost Host;
        private readonly Timer retry = new Timer();        // herlaadpoging bij een mislukt laden
        private readonly Timer recover = new Timer();      // korte pauze na een weggevallen proces
        private readonly Timer initWatch = new Timer();    // start WebView helemaal niet?
        /// <summary>
        /// Timestamps of recent process crashes; OnCrashed prunes entries older than 120 seconds
        /// before adding the new one.
        /// </summary>
        private readonly List<DateTime> crashes = new List<DateTime>();
        /// <summary>
        /// allowClose is only set by CloseForReal, and gaveUp is never cleared here, so once set it
        /// blocks every later StartWeb. recoverBrowser collects whether any crash since the last
        /// recovery involved the browser process.
        /// </summary>
        private bool allowClose, pageOk, recoverBrowser, gaveUp;
        /// <summary>
        /// Handed to the WebHost in StartWeb, so it must be set before the web view is started or
        /// rebuilt to take effect.
        /// </summary>
        public string Marker = "";
        /// <summary>
        /// The last non-minimized window state, used to restore the window from hidden or
        /// minimized.
        /// </summary>
        private FormWindowState lastState = FormWindowState.Maximized;

        private const int BarHeight = 74, ButtonHeight = 44;

        public MainForm()
        {
            // Sizes are scaled explicitly through Brand.S, so automatic form scaling is turned off
            // to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            Text = "Jalsator";
            Name = "JalsatorHoofdvenster";
            BackColor = Color.White;
            ForeColor = Brand.Ink;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Brand.S(1100), Brand.S(720));
            MinimumSize = new Size(Brand.S(720), Brand.S(460));
            WindowState = FormWindowState.Maximized;
            try
            {
                // If the icon resource cannot be loaded, the exception is swallowed and the
                // default form icon stays.
                using (Bitmap ic = Brand.Res("icon64.png"))
                    Icon = Icon.FromHandle(ic.GetHicon());
            }
            catch { }

            lblInfo.Name = "lblInfo";
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.BackColor = Brand.Soft;
            lblInfo.ForeColor = Brand.Ink;
            lblInfo.Font = Brand.F(15, true);
            lblInfo.TextAlign = ContentAlignment.MiddleCenter;

            pnlWeb.Name = "pnlPortaal";
            pnlWeb.Dock = DockStyle.Fill;
            // The info label fills the web panel as an overlay; SetInfo brings it in front of the
            // web view or hides it.
            pnlWeb.Controls.Add(lblInfo);

            bar.Name = "balk";
            bar.BackColor = Brand.Ink;
            bar.Dock = DockStyle.Top;
            bar.Height = Brand.S(BarHeight);
            lblStatus.Name = "lblStatus";
            lblStatus.ForeColor = Color.White;
            lblStatus.Font = Brand.F(14, true);
            lblStatus.TextAlign = ContentAlignment.BottomLeft;
            lblStatus.AutoEllipsis = true;
            lblSub.Name = "lblSub";
            lblSub.ForeColor = Color.White;
            lblSub.Font = Brand.F(10.5f, false);
            lblSub.TextAlign = ContentAlignment.TopLeft;
            lblSub.AutoEllipsis = true;
            btnQuiet.Name = "btnEvenStil";
            btnQuiet.Visible = false;
            btnQuiet.Click += delegate { var q = QuietClicked; if (q != null) q(); };
            btnSettings.Name = "btnInstellingen";
            btnSettings.Click += delegate { var s = SettingsClicked; if (s != null) s(); };
            btnReload.Name = "btnHerladen";
            btnReload.Click += delegate { Log.W("Herladen gekozen."); LoadHome(); };
            bar.Controls.Add(lblStatus); bar.Controls.Add(lblSub);
            bar.Controls.Add(btnQuiet); bar.Controls.Add(btnSettings); bar.Controls.Add(btnReload);
            bar.Resize += delegate { LayoutBar(); };

            Controls.Add(pnlWeb);
            // WinForms docks the last added control first, so adding the bar after the panel lets
            // it claim the top strip and the Fill panel takes the rest.
            Controls.Add(bar);
            LayoutBar();

            retry.Interval = 10000;
            // One-shot timer: it stops itself and reloads only if no navigation has succeeded in
            // the meantime.
            retry.Tick += delegate { retry.Stop(); if (!pageOk) { Log.W("Portaal opnieuw proberen."); LoadHome(); } };
            recover.Interval = 800;
            recover.Tick += delegate { recover.Stop(); DoRecover(); };
            initWatch.Interval = 30000;
            // If neither Initialized nor InitFailed arrives within 30 seconds, the web view is
            // given up.
            initWatch.Tick += delegate { initWatch.Stop(); GiveUp("WebView startte niet binnen 30 s"); };

            lastState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Lays the buttons out from the right edge, with labels using the space left of them. If
        /// Brand.S returns its argument, a width of 1000 puts Reload at 868, Settings at 708 and
        /// Quiet at 568. With Quiet visible, the labels get 568-10-16 = 542 pixels.
        /// </summary>
        private void LayoutBar()
        {
            int w = bar.ClientSize.Width, h = bar.ClientSize.Height;
            int bs = Brand.S(ButtonHeight), top = (h - bs) / 2, gap = Brand.S(10);
            btnReload.SetBounds(w - Brand.S(12) - Brand.S(120), top, Brand.S(120), bs);
            btnSettings.SetBounds(btnReload.Left - gap - Brand.S(150), top, Brand.S(150), bs);
            btnQuiet.SetBounds(btnSettings.Left - gap - Brand.S(130), top, Brand.S(130), bs);
            // A hidden quiet button still gets bounds, but the labels then stretch up to the
            // settings button.
            int left = btnQuiet.Visible ? btnQuiet.Left : btnSettings.Left;
            int tw = Math.Max(Brand.S(50), left - gap - Brand.S(16));
            lblStatus.SetBounds(Brand.S(16), Brand.S(4), tw, Brand.S(36));
            // The sub-label's height is the bar height minus the button height, for example 74-44
            // = 30.
            lblSub.SetBounds(Brand.S(16), Brand.S(40), tw, h - Brand.S(ButtonHeight));
        }

        public bool WasHidden { get { return !Visible || WindowState == FormWindowState.Minimized; } }
        /// <summary>
        /// True only when the host exists, reports ready and the last navigation succeeded; any
        /// reload or crash makes it false until the next successful load.
        /// </summary>
        public bool Ready { get { return Host != null && Host.IsReady && pageOk; } }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimized is never stored, so a restore returns to normal or maximized.
            if (WindowState != FormWindowState.Minimized) lastState = WindowState;
        }

        public void ShowWindow()
        {
            // A hidden window is restored to its last state before Show; a visible but minimized
            // one is only un-minimized.
            if (!Visible) { WindowState = lastState; Show(); }
            else if (WindowState == FormWindowState.Minimized) WindowState = lastState;
            Activate();
            BringToFront();
        }

        public void HideWindow()
        {
            // TopMost is cleared before hiding, so showing the window again does not bring it back
            // pinned on top.
            TopMost = false;
            if (Visible) Hide();
        }

        public void SetTop(bool on)
        {
            try
            {
                // Any exception from switching top-most on or off is swallowed.
                if (on) Brand.KeepOnTop(this);
                else if (TopMost) TopMost = false;
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close other than CloseForReal, a Windows shutdown or Application.Exit is
            // cancelled and becomes a hide, so the app keeps running.
            if (!allowClose && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                HideWindow();
                Log.W("Venster verborgen naar het systeemvak; de app blijft draaien.");
                var h = HiddenByUser;
                if (h != null) h();
                return;
            }
            base.OnFormClosing(e);
        }

        public void CloseForReal()
        {
            allowClose = true;
            // The timers are stopped first so none of them ticks into a disposed host or form.
            retry.Stop(); recover.Stop(); initWatch.Stop();
            try { if (Host != null) Host.Dispose(); } catch { }
            Host = null;
            try { Close(); Dispose(); } catch { }
        }

        public void SetStatus(string text, string sub, Color back, bool subRed, bool quietVisible)
        {
            // Each property is only written when it changes, to avoid needless repaints.
            if (bar.BackColor != back) bar.BackColor = back;
            if (lblStatus.Text != text) lblStatus.Text = text;
            if ((sub ?? "") != lblSub.Text) lblSub.Text = sub ?? "";
            // The warning style is light orange bold text, not red.
            Color col = subRed ? Color.FromArgb(255, 214, 140) : Color.White;
            if (lblSub.ForeColor != col) lblSub.ForeColor = col;
            lblSub.Font = subRed ? Brand.F(10.5f, true) : Brand.F(10.5f, false);
            // The layout is redone only on a visibility change, because the label width depends on
            // whether the quiet button is shown.
            if (btnQuiet.Visible != quietVisible)
            {
                btnQuiet.Visible = quietVisible;
                LayoutBar();
            }
        }

        public void SetTitle(string t) { if (Text != t) Text = t; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starts the web view automatically the first time the window is shown.
            if (Host == null && !gaveUp) StartWeb();
        }

        public void StartWeb()
        {
            // The guard makes repeated calls harmless: nothing happens while a host exists or
            // after giving up.
            if (Host != null || gaveUp) return;
            // Reading Handle forces the window handle to exist, even when StartWeb runs before the
            // form is shown.
            if (!IsHandleCreated) { CreateControl(); var handle = Handle; }
            try
            {
                // The checks run in order: the native parts, then the runtime version. A null
                // result, an empty version or any exception each ends in GiveUp without creating a
                // host.
                string native = WebLoader.PrepareNative();
                if (native == null) { GiveUp("onderdelen van WebView2 ontbreken"); return; }
                string v = WebProbe.RuntimeVersion(native);
                if (string.IsNullOrEmpty(v)) { GiveUp("WebView2-runtime niet gevonden"); return; }
                Log.W("WebView2-runtime " + v + " gevonden (SDK " + WebLoader.SdkVersion + ").");
            }
            catch (Exception ex) { GiveUp("WebView2-runtime niet beschikbaar (" + ex.GetType().Name + ")"); return; }

            WebHost h = new WebHost();
            Host = h;
            h.SetMarker(Marker);
            // Both outcomes of initialization stop the 30-second watchdog.
            h.Initialized += delegate { initWatch.Stop(); Log.W("WebView2 gestart; portaal wordt geladen."); };
            h.InitFailed += delegate(string why) { initWatch.Stop(); GiveUp("starten mislukt (" + why + ")"); };
            h.NavDone += OnNavDone;
            h.Crashed += OnCrashed;
            pageOk = false;
            SetInfo("Het portaal wordt geladen...");
            // Stopping before starting resets the countdown to a full 30 seconds on every rebuild.
            initWatch.Stop(); initWatch.Start();
            h.Start(pnlWeb);
        }

        private void SetInfo(string text)
        {
            // Null or empty text hides the overlay so the web view shows through.
            if (string.IsNullOrEmpty(text)) { lblInfo.Visible = false; return; }
            lblInfo.Text = text;
            lblInfo.Visible = true;
            lblInfo.BringToFront();
        }

        private void OnNavDone(bool ok)
        {
            if (ok)
            {
                // Only the change from not loaded to loaded is logged, but PageLoaded is raised on
                // every success.
                bool first = !pageOk;
                pageOk = true;
                retry.Stop();
                SetInfo(null);
                if (first) Log.W("Portaal geladen.");
                var lh = PageLoaded;
                if (lh != null) lh();
            }
            else
            {
                pageOk = false;
                SetInfo("Het portaal kan nu niet laden.\r\n\r\nControleer het internet. De app probeert het vanzelf opnieuw.");
                retry.Stop();
                // Every failed navigation restarts the 10-second retry from zero.
                retry.Start();
            }
        }

        public void LoadHome()
        {
            // Does nothing until the host is ready, so the reload button has no effect during
            // startup.
            if (Host == null || !Host.IsReady) return;
            pageOk = false;
            Host.Navigate(Host.Home);
        }

        private void OnCrashed(bool browser)
        {
            DateTime now = DateTime.Now;
            // With crashes at 0, 30 and 60 seconds, a crash at 100 makes four, and the app gives
            // up. At 130 instead, the entry at 0 is older than 120 seconds and is dropped, leaving
            // three.
            crashes.RemoveAll(delegate(DateTime t) { return (now - t).TotalSeconds > 120; });
            crashes.Add(now);
            if (crashes.Count >= 4)
            {
                GiveUp("het WebView-proces valt steeds weg");
                return;
            }
            pageOk = false;
            SetInfo("Het portaal wordt hersteld...");
            // Combined with OR, so a browser crash is not forgotten if a render crash follows
            // before the recovery tick.
            recoverBrowser = recoverBrowser || browser;
            recover.Stop();
            // Restarting the 800 ms timer folds a burst of crashes into a single recovery.
            recover.Start();
        }

        private void DoRecover()
        {
            try
            {
                // A browser crash, or a missing host, needs a full rebuild; otherwise a reload of
                // the existing host is tried.
                if (recoverBrowser || Host == null)
                {
                    recoverBrowser = false;
                    Log.W("WebView opnieuw opgebouwd na een weggevallen browserproces.");
                    try { if (Host != null) Host.Dispose(); } catch { }
                    Host = null;
                    StartWeb();
                }
                else
                {
                    Host.Reload();
                    Log.W("Portaal herladen na een weggevallen renderproces.");
                }
            }
            catch (Exception ex)
            {
                // If the reload or rebuild throws, the fallback is to dispose the host and rebuild
                // from scratch.
                Log.W("Herstel met herladen mislukt (" + ex.GetType().Name + "): WebView opnieuw opgebouwd.");
                try { if (Host != null) Host.Dispose(); } catch { }
                Host = null;
                StartWeb();
            }
        }

        private void GiveUp(string why)
        {
            // Runs only once; after this, StartWeb refuses to create a new host.
            if (gaveUp) return;
            gaveUp = true;
            Log.W("WebView opgegeven: " + why + ".");
            SetInfo("Het portaalvenster kan niet starten (" + why + ").\r\n\r\n" +
                    "Installeer de Microsoft Edge WebView2-runtime, of open het portaal in je browser.\r\n" +
                    "De app kan zonder dit venster geen bestellingen ophalen.");
            var h = WebGaveUp;
            if (h != null) h(why);
        }

        // ---------- zelftests ----------

        /// <summary>Maakt een foto van het hele venster.</summary>
        public void TestShot(string path)
        {
            // Merges a snapshot of the status bar with a capture of the page into one PNG.
            if (Host == null) { Log.W("[test] foto: geen WebView"); return; }
            string tmp = path + ".web.png";
            // The page is captured to a temporary file; the callback reads it and always tries to
            // delete it at the end.
            Host.CapturePng(tmp, delegate(bool ok)
            {
                try
                {
                    using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        using (Bitmap barBmp = new Bitmap(bar.Width, bar.Height))
                        {
                            bar.DrawToBitmap(barBmp, new Rectangle(0, 0, bar.Width, bar.Height));
                            g.DrawImage(barBmp, 0, 0);
                        }
                        if (ok)
                        {
                            using (Image page = Image.FromFile(tmp))
                                g.DrawImage(page, new Rectangle(0, bar.Height, pnlWeb.Width, pnlWeb.Height));
                        }
                        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Log.W("[test] foto gemaakt: " + (ok ? "balk en pagina" : "alleen de balk"));
                }
                catch (Exception ex) { Log.W("[test] foto mislukt: " + ex.GetType().Name); }
                finally { try { System.IO.File.Delete(tmp); } catch { } }
            });
        }

        /// <summary>Geeft de hoofdtoestand terug.</summary>
        public string TestState()
        {
            // Returns a single line of key=value pairs; when there is no host, readiness and
            // muting read False and the source is empty.
            return "klaar=" + (Host != null && Host.IsReady) + "; pagina=" + pageOk + "; bron=" +
                   (Host != null ? Host.Source : "") + "; gedempt=" + (Host != null && Host.Muted) +
                   "; zichtbaar=" + Visible + "; toestand=" + WindowState + "; titel=" + Text;
        }
    }
}
