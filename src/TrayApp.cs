/*
 * Keeps a tray application running off one UI-thread timer: every second OnTick advances the
 * connection checks, the alarm bell, login warnings, the one-time Uitleg video and receipt
 * printing. A poll round runs StartPoll, then OnIk (refreshes the cached Zaak list at most every
 * ten minutes), then PollZaken (one order request per Zaak), then OnOrders; the last answer picks
 * Failure or OnPollOk, and EndPoll schedules the next round. Connection state (conn), the waiting
 * count and the alarm flags are shared fields that decide the tray icon, the status bar in
 * MainForm and the menu text. Work from the thread pool and the system power events comes back to
 * the UI thread through PostUI. That only works once the constructor has created the hidden
 * control's handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ObraNor
{
    // ================================================================== het systeemvak
    internal class TrayApp : ApplicationContext
    {
        // Hoeveel herinneringen aan de rode waarschuwing (zonder verbinding of inlog).
        // Daarna zwijgt het geluid, maar het pictogram blijft rood. Bij weer verbinding
        // begint het tellen opnieuw.
        private const int WarnRemindMinutes = 15;
        /// <summary>
        /// With 15 minutes and 4, a warning sounds at entry, then reminders follow at +15, +30, +45
        /// and +60 minutes. At +75 WarnReminders sees 4 &gt;= 4 and stops scheduling.
        /// </summary>
        private const int WarnMaxReminders = 4;

        // Hoe lang er na het inloggen gewacht wordt vóór de uitleg-video vanzelf opent
        // (eerste keer inloggen).
        private const int UitlegWachtSeconden = 4;

        /// <summary>
        /// The same instance is passed to OrderEngine. Because the field is readonly, OpenSettings
        /// and the test reload change it with CopyFrom instead of replacing it.
        /// </summary>
        private readonly Settings st;
        private readonly PrintedStore printed;
        private readonly OrderEngine engine;
        private readonly bool startHidden;
        /// <summary>
        /// ExitNow sets this to null, which is why most uses check it for null or IsDisposed first.
        /// </summary>
        private MainForm main;

        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem miStatus = new ToolStripMenuItem();
        private readonly ToolStripMenuItem miOpen = new ToolStripMenuItem("Venster openen");
        private readonly ToolStripMenuItem miSettings = new ToolStripMenuItem("Instellingen...");
        private readonly ToolStripMenuItem miBell = new ToolStripMenuItem("Test de bel");
        private readonly ToolStripMenuItem miTestBon = new ToolStripMenuItem("Testbon afdrukken");
        private readonly ToolStripMenuItem miUitleg = new ToolStripMenuItem("Uitleg bekijken (video)");
        private readonly ToolStripMenuItem miExit = new ToolStripMenuItem("Afsluiten");
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so OnTick and the fields it changes
        /// need no locking against each other.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// BeginInvoke on this hidden control needs a created handle. The constructor forces that,
        /// and PostUI checks IsHandleCreated before using it.
        /// </summary>
        private readonly Control ui = new Control();          // om werk naar de UI-thread te sturen
        private readonly Awake awake = new Awake();
        private readonly DateTime startedAt = DateTime.Now;

        private Icon icoNormal;
        private Icon icoAlarm;
        private Icon icoError;

        /// <summary>
        /// Failure moves to Failing unless conn is already Down or NeedLogin. EnterDown sets Down,
        /// NeedLogin sets NeedLogin, and a good OnIk after login goes back to Starting. OnPollOk
        /// ends in Ok.
        /// </summary>
        private Conn conn = Conn.Starting;
        /// <summary>
        /// Null means the list must be fetched again. It starts null and is reset to null on any
        /// 401 answer.
        /// </summary>
        private List<Zaak> zaken;
        private DateTime zakenAt = DateTime.MinValue;
        /// <summary>
        /// Set by StartPoll and cleared only by EndPoll, so every path of a poll round has to reach
        /// EndPoll or polling stops.
        /// </summary>
        private bool inFlight;
        private DateTime nextPoll = DateTime.Now;
        /// <summary>
        /// DateTime.MinValue here means no contact has succeeded yet. Hms and RefreshBar show that
        /// as "nog niet" or "nog geen contact".
        /// </summary>
        private DateTime lastSuccess = DateTime.MinValue;
        /// <summary>
        /// MinValue means not failing. Otherwise it holds the backdated start of the current
        /// failure streak, which Failure sets.
        /// </summary>
        private DateTime failingSince = DateTime.MinValue;
        private string lastError = "";
        private DateTime resumedAt = DateTime.MinValue;
        /// <summary>
        /// alarmOn means orders are waiting. soundOn means the loop is actually playing.
        /// silencedUntil, when not MinValue, is the end of a GoQuiet pause.
        /// </summary>
        private bool alarmOn;
        private bool soundOn;
        private DateTime silencedUntil = DateTime.MinValue;
        private bool exiting;
        private bool settingsOpen;

        /// <summary>
        /// Reset to MinValue by StartAlarmSound, so the next tick with sound on checks the audio
        /// again right away.
        /// </summary>
        private DateTime lastAudioCheck = DateTime.MinValue;
        private string lastAudioText = "";
        /// <summary>
        /// The end of a three-second test bell. MinValue means no test bell is running.
        /// </summary>
        private DateTime testSoundEnd = DateTime.MinValue;

        private AudioStatus audio;

        // Lopende controle: open verzoeken, mislukte verzoeken en het aantal wachtende bestellingen.
        private int outstanding;
        private int failures;
        private int count;

        // Bonnen
        private bool printBusy;
        private DateTime nextPrintTry = DateTime.MinValue;
        /// <summary>
        /// Not empty while the last print failed. RefreshBar then shows it instead of the printer
        /// line, and ApplySettings clears it.
        /// </summary>
        private string printError = "";
        private DateTime lastPrintErrLog = DateTime.MinValue;

        // Auto-accepteren: wat misging en of we in het portaal zijn ingelogd geweest.
        private string acceptNote = "";
        private string pollError = "";
        /// <summary>
        /// Set by NeedLogin. The Uitleg video is only armed when a login follows a NeedLogin state.
        /// </summary>
        private bool loginSeen;

        // Uitleg (eerste keer inloggen): opent eenmalig vanzelf, pas als de
        // verbinding in orde is en er niets aan de hand is.
        private bool uitlegPending;
        private DateTime uitlegAfter = DateTime.MinValue;
        private DateTime lastNewOrderAt = DateTime.MinValue;

        // Herinneringen bij geen verbinding of niet ingelogd.
        private DateTime nextWarn = DateTime.MaxValue;
        private int warnReminders = 0;

        /// <summary>
        /// Outside test mode this is fixed at 60 seconds. In test mode the environment variable can
        /// override it.
        /// </summary>
        private readonly int uitlegRustSeconds = Cfg.TestMode ? EnvSeconds("JALSATOR_UITLEG_RUST_SECONDS", 60) : 60;

        /// <summary>
        /// Returns the variable as whole seconds, or def when it is unset, not a number or
        /// negative. For example "30" gives 30 and "-5" gives def.
        /// </summary>
        private static int EnvSeconds(string n, int def)
        {
            int v;
            return int.TryParse(Environment.GetEnvironmentVariable(n), out v) && v >= 0 ? v : def;
        }

        /// <summary>
        /// The order of steps matters here. The UI control handle must exist before any PostUI, the
        /// icons before the tray is shown, and the timer and SystemEvents handlers are attached
        /// before MainForm exists. MainForm is null until then, so early ticks skip anything that
        /// needs it.
        /// </summary>
        public TrayApp(bool startHidden)
        {
            this.startHidden = startHidden;
            st = Settings.Load();
            printed = new PrintedStore(Path.Combine(Cfg.DataDir, "afgedrukt.txt"));
            engine = new OrderEngine(st, printed);
            ui.CreateControl();
            // Reading Handle forces the handle to be created; the value itself is not used.
            var h = ui.Handle;

            icoNormal = Brand.MakeIcon(Brand.IconKind.Normal);
            icoAlarm = Brand.MakeIcon(Brand.IconKind.Alarm);
            icoError = Brand.MakeIcon(Brand.IconKind.Error);

            // Disabled, so it works as a status label. RefreshMenu rewrites its text each time the
            // menu opens.
            miStatus.Enabled = false;
            miOpen.Click += (s, e) => OpenMain();
            miSettings.Click += (s, e) => Safe(OpenSettings);
            miBell.Click += (s, e) => TestSound();
            miUitleg.Click += (s, e) => Safe(() => Cfg.OpenUitleg());
            // TestPrint returns null on success or the error message, which picks the balloon text
            // and icon.
            miTestBon.Click += (s, e) => Safe(() =>
            {
                var err = TestPrint(st.Printer, st.PaperMm);
                ShowBalloon(err == null ? "Testbon is naar de printer gestuurd."
                                        : "Testbon mislukt: " + err,
                            err == null ? ToolTipIcon.Info : ToolTipIcon.Warning);
            });
            miExit.Click += (s, e) => AskExit();
            menu.Items.AddRange(new ToolStripItem[] {
                miStatus, new ToolStripSeparator(),
                miOpen, miSettings, miBell, miTestBon, miUitleg, new ToolStripSeparator(), miExit });
            // Builds the status text fresh on opening, so it never goes stale between ticks.
            menu.Opening += (s, e) => RefreshMenu();

            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => OpenMain();
            tray.Icon = icoNormal;
            tray.Text = "Jalsator";
            tray.Visible = true;

            // One second, matching the seconds-based deadlines and the blinking of the alarm bar
            // in RefreshBar.
            tick.Interval = 1000;
            tick.Tick += (s, e) => Safe(OnTick);
            tick.Start();

            // Both handlers are removed again in ExitNow.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPower;
            Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
            Log.W("Jalsator voor Windows " + Cfg.Version + " gestart. Portaal: " + Cfg.PortalUrl
                + (Cfg.CustomBase ? " (AANGEPAST)" : "")
                + "; controle elke " + Cfg.PollSeconds + " s."
                + (Cfg.Stil ? " STIL-MODUS." : "")
                + " Instellingen: printer='" + st.Printer + "', papier=" + st.PaperMm + " mm, bon automatisch="
                + (st.AutoPrint ? "aan" : "uit") + ", automatisch accepteren=" + (st.AutoAccept ? "AAN" : "uit") + ".");

            // Eerste start: automatisch starten met Windows aanzetten.
            if (!st.Initialized)
            {
                st.AutoStart = true;
                st.Save();
                AutoRun.Set(true);
                Log.W("Eerste start: automatisch starten met Windows aangezet.");
            }
            else
            {
                AutoRun.Refresh();
            }

            // The display hold for alarms is separate: ApplyCount and StopAlarm switch it with
            // HoldDisplay.
            if (st.KeepAwake) awake.Enable();

            main = new MainForm();
            main.Marker = Marker();
            main.QuietClicked += () => Safe(GoQuiet);
            main.SettingsClicked += () => Safe(OpenSettings);
            main.HiddenByUser += () => Safe(HiddenHint);
            // Routed through PostUI, so the balloon is shown from the UI thread's queue whichever
            // thread raises WebGaveUp.
            main.WebGaveUp += why => PostUI(() => ShowBalloon(
                "Het portaalvenster kan niet starten (" + why + "). Zonder dit venster kan de app " +
                "geen bestellingen ophalen.", ToolTipIcon.Error));

            if (startHidden)
            {
                // With the window hidden the web host is still started, because polling needs
                // main.Ready and main.Host.
                Safe(main.StartWeb);          // laat het vak toch data halen, ook toen het venster dicht was
                Log.W("Gestart in het systeemvak (--verborgen).");
            }
            else
            {
                // Posted rather than called, so the window opens once the message loop runs.
                // OpenMain also starts the web host because Host is still null.
                PostUI(() => OpenMain());     // start het web daarbij
            }

            Safe(UpdateIcon);
            if (st.AutoAccept)
            {
                PostUI(() => ShowBalloon(
                    "Let op: AUTOMATISCH ACCEPTEREN staat aan. Elke betaalde bestelling wordt meteen geaccepteerd.",
                    ToolTipIcon.Warning));
            }
        }

        /// <summary>
        /// Gives " AUTO" with a leading space when auto-accept is on, otherwise an empty string.
        /// MainForm and the Host receive it as their marker.
        /// </summary>
        private string Marker() { return st.AutoAccept ? " AUTO" : ""; }

        /// <summary>
        /// Catches every exception from the action, logs its type name and message, and lets the
        /// caller carry on. Nearly all UI handlers and callbacks go through it.
        /// </summary>
        private void Safe(Action a) { try { a(); } catch (Exception ex) { Log.W("Fout (doorgegaan): " + ex.GetType().Name + ": " + ex.Message); } }

        /// <summary>
        /// Queues the action on the UI thread without waiting, wrapped in Safe. After ExitNow, or
        /// without a handle, the action is silently dropped, and errors from BeginInvoke itself are
        /// swallowed.
        /// </summary>
        public void PostUI(Action a)
        {
            try { if (!exiting && ui.IsHandleCreated) ui.BeginInvoke(new Action(() => Safe(a))); }
            catch { }
        }

        /// <summary>
        /// Ten-second balloon. Any failure to show it is ignored so it cannot break the caller.
        /// </summary>
        private void ShowBalloon(string text, ToolTipIcon icon)
        {
            try { tray.ShowBalloonTip(10000, "Jalsator", text, icon); } catch { }
        }

        /// <summary>
        /// MinValue gives "nog niet". Any other time is shown as, for example, 14:03:09.
        /// </summary>
        private string Hms(DateTime t) { return t == DateTime.MinValue ? "nog niet" : t.ToString("HH:mm:ss"); }

        /// <summary>
        /// Does nothing once MainForm is gone. It starts the web host only if there is none yet.
        /// </summary>
        private void OpenMain()
        {
            if (main == null || main.IsDisposed) return;
            main.ShowWindow();
            if (main.Host == null) main.StartWeb();
        }

        private void HiddenHint()
        {
            ShowBalloon("Jalsator blijft op de achtergrond draaien en laat nieuwe bestellingen horen. " +
                        "Dubbelklik op het pictogram om het venster weer te tonen.", ToolTipIcon.Info);
        }

        // ---------------------------------------------------- de 1-per-seconde-klok
        private void OnTick()
        {
            // One timestamp is taken for the whole tick, so every deadline below is compared
            // against the same moment.
            var now = DateTime.Now;

            if (Cfg.TestMode) TestCommands();

            // Lets the Host expire its own pending work once a second. Its rules are inside Host.
            if (main != null && main.Host != null) main.Host.Expire();

            RefreshBar(now);

            // Proefgeluid gaat vanzelf uit
            if (testSoundEnd != DateTime.MinValue && now >= testSoundEnd)
            {
                testSoundEnd = DateTime.MinValue;
                // The test bell and the alarm use the same Snd loop, so stopping here while a real
                // alarm rings would silence it.
                if (!alarmOn) Snd.Stop();
                Log.W("Proefgeluid gestopt.");
            }

            // Geen verbinding of niet ingelogd: elke WarnRemindMinutes een herinnering,
            // max WarnMaxReminders. Daarna zwijgt het geluid; het pictogram blijft rood.
            if (conn == Conn.NeedLogin || conn == Conn.Down) WarnReminders(now);

            // Eerste inloggen: uitleg openen zodra rustig, zie CheckUitleg.
            if (uitlegPending) CheckUitleg(now);

            // Even stil
            if (alarmOn)
            {
                // When a GoQuiet pause runs out with orders still waiting, the bell and the window
                // on top come back.
                if (silencedUntil != DateTime.MinValue && now >= silencedUntil)
                {
                    silencedUntil = DateTime.MinValue;
                    Log.W("Even stil is voorbij en er wachten nog " + count + " bestelling(en): bel klinkt weer.");
                    StartAlarmSound();
                    AlarmToMain();
                }
                // While the bell plays, the audio state is checked every 15 seconds. A changed
                // result is logged, and RefreshBar shows it when it is not audible.
                if (soundOn && now >= lastAudioCheck.AddSeconds(15)) CheckAudio(false);
            }

            // Verbinding wegvallend melden
            if (failingSince != DateTime.MinValue && conn == Conn.Failing)
            {
                // Failure only runs when an answer arrives, so a streak with no further answers is
                // turned into Down here once it reaches Cfg.OfflineAfterSeconds.
                if ((now - failingSince).TotalSeconds >= Cfg.OfflineAfterSeconds) EnterDown(lastError);
            }

            // De controle zelf
            if (!inFlight && now >= nextPoll)
            {
                // Without a ready portal window no request can be made. The round is skipped and
                // retried after Cfg.PollSeconds.
                if (main != null && main.Ready) StartPoll();
                else
                {
                    nextPoll = now.AddSeconds(Cfg.PollSeconds);
                    // Once 45 seconds have passed since start, each skipped round counts as a
                    // failure. For example, not Ready at 50 s calls Failure and starts the offline
                    // clock.
                    if ((now - startedAt).TotalSeconds > 45) Failure("het portaal is niet geladen");
                }
            }

            // Bonnen: hoogstens één poging per 2 s
            if (!printBusy && now >= nextPrintTry) { nextPrintTry = now.AddSeconds(2); Safe(DoPrints); }
        }

        // ---------------------------------------------------- controle (vanuit de klok)
        private void StartPoll()
        {
            // failures and pollError start fresh each round, so an earlier round's errors cannot
            // decide this one.
            inFlight = true;
            failures = 0;
            pollError = "";
            var now = DateTime.Now;
            // Refetches the Zaak list when none is cached or after ten minutes. Otherwise it uses
            // the cached list.
            if (zaken == null || now >= zakenAt) main.Host.Api("GET", "/api/portaal/ik", null, OnIk);
            // A cached empty list sends no request, so no answer would end the round: as in OnIk,
            // it counts as a good contact with zero orders.
            else if (zaken.Count == 0) { OnPollOk(); EndPoll(); }
            else PollZaken();
        }

        /// <summary>
        /// While the alarm is on, rounds follow every Cfg.AlarmPollSeconds instead of
        /// Cfg.PollSeconds.
        /// </summary>
        private void EndPoll()
        {
            inFlight = false;
            nextPoll = DateTime.Now.AddSeconds(alarmOn ? Cfg.AlarmPollSeconds : Cfg.PollSeconds);
        }

        private void OnIk(int status, string body, string err)
        {
            // Error paths all end with EndPoll, because inFlight would otherwise stay true. A 401
            // also clears the cache so the next round asks again.
            if (err != null) { pollError = err; Failure(err); EndPoll(); return; }
            if (status == 401) { zaken = null; NeedLogin(); EndPoll(); return; }
            var doc = J.Parse(body);
            if (status != 200 || doc == null) { Failure("onverwacht antwoord van het portaal (" + status + ")"); EndPoll(); return; }

            // Entries that are not objects or have no slug are skipped. A missing naam falls back
            // to the slug.
            var list = new List<Zaak>();
            foreach (var it in J.List(J.Get(doc, "zaken")))
            {
                var o = it as Dictionary<string, object>;
                if (o == null) continue;
                var slug = J.Str(o, "slug");
                if (string.IsNullOrEmpty(slug)) continue;
                list.Add(new Zaak { Slug = slug, Naam = J.Str(o, "naam") ?? slug });
            }
            // A good answer while NeedLogin means the user has just logged in. The state goes back
            // to Starting, and the first good round makes it Ok. Reminders are cancelled.
            if (conn == Conn.NeedLogin)
            {
                Log.W("Ingelogd in het portaal (" + list.Count + " zaak/zaken).");
                conn = Conn.Starting;
                nextWarn = DateTime.MaxValue;
                warnReminders = 0;
                // Eerste keer (na installatie) nog niet gezien: klaarzetten om rustig
                // de uitleg te laten zien; CheckUitleg wacht tot de verbinding in orde is.
                if (loginSeen && !st.UitlegGezien)
                {
                    uitlegPending = true;
                    // The earliest moment is UitlegWachtSeconden after login, and CheckUitleg adds
                    // its own calm conditions.
                    uitlegAfter = DateTime.Now.AddSeconds(UitlegWachtSeconden);
                    Log.W("Eerste keer ingelogd: de uitleg-video wordt getoond zodra het rustig is "
                        + "(geen bel, geen nieuwe bestelling).");
                }
            }
            zaken = list;
            // The list is cached for ten minutes. During that time StartPoll goes straight to the
            // order requests.
            zakenAt = DateTime.Now.AddMinutes(10);
            // With no Zaak there are no order requests, so no answer would ever close the round.
            // It ends here as a good contact with zero orders.
            if (list.Count == 0) { OnPollOk(); EndPoll(); return; }
            PollZaken();
        }

        private void PollZaken()
        {
            // Set to the full count before any request is sent, so an early answer cannot bring it
            // to zero and close the round too soon.
            outstanding = zaken.Count;
            // Loops over a copy, because OnOrders sets zaken to null on a 401.
            foreach (var z in new List<Zaak>(zaken))
            {
                main.Host.Api("GET", "/api/portaal/z/" + z.Slug + "/bestellingen", null,
                    (status, body, err) => Safe(() => OnOrders(z, status, body, err)));
            }
        }

        private void OnOrders(Zaak z, int status, string body, string err)
        {
            // Each answer is sorted into one case. A transport error, a 401 or another non-200
            // status counts as a failure. A 403 with fout "onboarding" marks the Zaak as gated,
            // with no waiting orders and no failure.
            if (err != null) { failures++; pollError = err; }
            else if (status == 401) { zaken = null; failures++; pollError = "uitgelogd"; NeedLogin(); }
            else if (status == 403 && (J.Str(J.Parse(body), "fout") ?? "") == "onboarding") { z.Gate = true; z.Waiting = 0; }
            else if (status != 200) { failures++; pollError = "serverfout " + status; }
            else
            {
                var doc = J.Parse(body);
                if (doc == null) { failures++; pollError = "onverwacht antwoord (geen JSON)"; }
                else
                {
                    z.Gate = false;
                    var orders = new List<Order>();
                    foreach (var it in J.List(J.Get(doc, "bestellingen")))
                    {
                        var o = Order.Parse(it as Dictionary<string, object>, z.Slug, z.Naam);
                        if (o != null) orders.Add(o);
                    }
                    // The server's "nu" value is the reference time for the engine. If it is
                    // missing or not positive, the local clock converted by Bon.ToEpoch is used.
                    long nowE = J.Long(J.Get(doc, "nu"));
                    if (nowE <= 0) nowE = Bon.ToEpoch(DateTime.Now);
                    var res = engine.Evaluate(orders, nowE, DateTime.Now);
                    // The Zaak's Waiting takes the engine's result. OnPollOk later adds these up
                    // into count.
                    z.Waiting = res.Waiting;
                    foreach (var o in res.NewOrders)
                    {
                        // De uitleg mag nooit midden in een bestelling openen.
                        lastNewOrderAt = DateTime.Now;
                        Uitleg.PauseForAlarm();
                        Log.W("Nieuwe bestelling #" + o.Id + " (" + z.Naam + ", " + o.Modus + ", " + Bon.Eur(o.Totaal) + (o.Test ? ", TESTBESTELLING" : "") + ").");
                        ShowBalloon("Nieuwe bestelling #" + o.Id + " - " + (o.Modus == "bezorgen" ? "bezorgen" : "afhalen") +
                                    " - " + Bon.Eur(o.Totaal) + (st.AutoAccept ? " (wordt automatisch geaccepteerd)" : ""), ToolTipIcon.Info);
                    }
                    // DoAccept sends one request per order the engine returns here.
                    foreach (var o in res.ToAccept) DoAccept(o);
                }
            }

            // Only the last answer of the round goes past this line. For example, with 3 Zaak, 2
            // failures still count as a good round, and 3 failures call Failure with the last
            // pollError.
            if (--outstanding > 0) return;
            // A 401 during the round set zaken to null and already called NeedLogin, so only the
            // round is closed.
            if (zaken == null) { EndPoll(); return; }
            if (failures >= zaken.Count && zaken.Count > 0 && conn != Conn.NeedLogin) Failure(pollError);
            else if (conn != Conn.NeedLogin) OnPollOk();
            EndPoll();
        }

        private void OnPollOk()
        {
            // Down gets its own recovery message. Leaving Starting or Failing only logs "in orde".
            bool wasDown = conn == Conn.Down;
            if (conn != Conn.Ok && !wasDown) Log.W("Verbinding in orde.");
            lastSuccess = DateTime.Now;
            failingSince = DateTime.MinValue;
            lastError = "";
            if (wasDown) Recovered();
            conn = Conn.Ok;

            int waitingTotal = 0;
            // Gated Zaak report Waiting 0, so they never start the bell.
            if (zaken != null) foreach (var zz in zaken) waitingTotal += zz.Waiting;
            ApplyCount(waitingTotal);
            UpdateIcon();
        }

        private void DoAccept(Order o)
        {
            // The order's own minutes win when positive. Otherwise st.DefaultMinutes is used.
            int minutes = o.Minuten > 0 ? o.Minuten : st.DefaultMinutes;
            // Tells the engine before the request goes out. AcceptTriesOf, logged on the next line
            // and checked against MaxTries below, comes from the engine.
            engine.AcceptStarted(o);
            Log.W("AUTO-ACCEPTEREN: bestelling #" + o.Id + " (" + o.ZaakNaam + ") wordt geaccepteerd, klaar over "
                  + minutes + " min" + (o.Test ? " [TESTBESTELLING]" : "") + " (poging " + engine.AcceptTriesOf(o) + ").");
            var cmd = new Dictionary<string, object>();
            // The POST body asks for status "geaccepteerd" with the ready time in minutes.
            cmd["id"] = o.Id; cmd["actie"] = "status"; cmd["status"] = "geaccepteerd"; cmd["minuten"] = minutes;
            main.Host.Api("POST", "/api/portaal/z/" + o.Slug + "/bestelling", J.Ser(cmd),
                (status, body, err) => Safe(() =>
                {
                    var d = J.Parse(body);
                    var fout = J.Str(d, "fout");
                    // Success needs no transport error, status 200, a parsed body and a true "ok".
                    // The optional "al" only changes the log text.
                    if (err == null && status == 200 && d != null && J.Bool(J.Get(d, "ok")))
                    {
                        engine.AcceptSucceeded(o);
                        acceptNote = "";
                        Log.W("AUTO-ACCEPTEREN: #" + o.Id + " geaccepteerd" + (J.Bool(J.Get(d, "al")) ? " (stond al op geaccepteerd)" : "") + ".");
                        // Asks for a round on the next tick, unless one is already running, so the
                        // waiting count and the bell follow the acceptance quickly.
                        if (!inFlight) nextPoll = DateTime.Now; // nu controleren, anders pas na een tijdje
                        return;
                    }
                    // A 409 is treated as accepted by someone else. The engine marks it done, so
                    // this order is not tried again.
                    if (status == 409)
                    {
                        // Iemand was sneller (bv. het portaalvenster). Niet opnieuw proberen.
                        engine.AcceptSucceeded(o);
                        Log.W("AUTO-ACCEPTEREN: #" + o.Id + " niet geaccepteerd: " + (fout ?? "409") + " (iemand was waarschijnlijk sneller).");
                        if (!inFlight) nextPoll = DateTime.Now;
                    }
                    else
                    {
                        // No retry is started in this callback. It records the note for the status
                        // bar and shows the balloon once AcceptTriesOf reaches
                        // OrderEngine.MaxTries.
                        acceptNote = "Automatisch accepteren van #" + o.Id + " mislukt: " + (err ?? fout ?? ("serverfout " + status)) + " (nieuwe poging volgt, daarna handmatig).";
                        Log.W("AUTO-ACCEPTEREN: #" + o.Id + " mislukt: " + (err ?? fout ?? ("serverfout " + status)));
                        if (engine.AcceptTriesOf(o) >= OrderEngine.MaxTries)
                            ShowBalloon("Bestelling #" + o.Id + " kon niet automatisch worden geaccepteerd. Accepteer hem zelf in het venster.", ToolTipIcon.Error);
                    }
                }));
        }

        // ---------------------------------------------------- verbinding
        private void Failure(string msg)
        {
            var now = DateTime.Now;
            // The same error text is logged only once per streak.
            if (msg != lastError) Log.W("Contact mislukt: " + msg);
            lastError = msg;
            // The streak is backdated to the latest of the last success, the program start and the
            // last resume. For example, a success at 10:00:00, a resume at 10:00:40 and a failure
            // at 10:01:00 give 10:00:40.
            if (failingSince == DateTime.MinValue)
            {
                DateTime from = lastSuccess;
                if (startedAt > from) from = startedAt;
                if (resumedAt > from) from = resumedAt;
                failingSince = from;
            }
            // Down and NeedLogin are stronger states and are not lowered to Failing.
            if (conn != Conn.Down && conn != Conn.NeedLogin) conn = Conn.Failing;
            if ((now - failingSince).TotalSeconds >= Cfg.OfflineAfterSeconds && conn != Conn.Down
                && conn != Conn.NeedLogin) EnterDown(msg);
            UpdateIcon();
        }

        private void EnterDown(string msg)
        {
            conn = Conn.Down;
            Log.W("GEEN VERBINDING langer dan " + Cfg.OfflineAfterSeconds + " s (" + msg + "): pictogram rood, waarschuwing.");
            // Zonder verbinding is de stand onbekend: de bel stopt.
            if (alarmOn) StopAlarm("verbinding weg, stand onbekend");
            UpdateIcon();
            ShowBalloon("Jalsator krijgt geen verbinding - je hoort nu geen bestellingen. (" + msg + ")", ToolTipIcon.Error);
            Snd.PlayWarning(true);
            // Starts the reminder schedule that WarnReminders runs from OnTick.
            warnReminders = 0;
            nextWarn = DateTime.Now.AddMinutes(WarnRemindMinutes);
        }

        private void Recovered()
        {
            Log.W("Verbinding hersteld.");
            // Cancels the reminders that EnterDown scheduled.
            nextWarn = DateTime.MaxValue;
            warnReminders = 0;
            ShowBalloon("Jalsator heeft weer verbinding.", ToolTipIcon.Info);
        }

        private void NeedLogin()
        {
            // Returns at once when already in this state, so repeated 401 answers in one round
            // warn only once.
            if (conn == Conn.NeedLogin) return;
            loginSeen = true;
            // Coming from Starting means not logged in at startup. The window opens, but there is
            // no balloon or warning sound.
            bool first = conn == Conn.Starting;
            conn = Conn.NeedLogin;
            if (alarmOn) StopAlarm("niet ingelogd, stand onbekend");
            UpdateIcon();
            Log.W("Niet ingelogd in het portaal: inloggen in het venster nodig.");
            OpenMain();
            if (!first)
            {
                ShowBalloon("Je bent uitgelogd - log opnieuw in, anders hoor je geen bestellingen.", ToolTipIcon.Error);
                Snd.PlayWarning(true);
            }
            nextWarn = DateTime.Now.AddMinutes(WarnRemindMinutes);
            warnReminders = 0;
        }

        // Eerste keer inloggen na installatie: uitleg eenmalig openen als het
        // vanzelf rustig is geworden.
        private void CheckUitleg(DateTime now)
        {
            // Drops the pending flag for good once the video has been seen or the program is
            // exiting.
            if (st.UitlegGezien || exiting) { uitlegPending = false; return; }
            if (now < uitlegAfter || conn != Conn.Ok) return;
            if (alarmOn || count > 0) return;
            if (soundOn || silencedUntil != DateTime.MinValue || testSoundEnd != DateTime.MinValue) return;
            if (settingsOpen) return;
            if (lastNewOrderAt != DateTime.MinValue
                && (now - lastNewOrderAt).TotalSeconds < uitlegRustSeconds) return;
            uitlegPending = false;
            // Vastleggen vóórdat het venster opent: ook als het sluiten mislukt,
            // opent hij nooit tweemaal.
            st.UitlegGezien = true;
            // UitlegGezien is saved before the video opens. Even if saving fails, the flag cleared
            // above keeps it from opening twice in this run.
            var ok = st.Save();
            Log.W("Uitleg-video wordt nu automatisch getoond (eerste keer inloggen); "
                + "uitleg_gezien=true " + (ok ? "bewaard" : "NIET kunnen bewaren") + ".");
            Cfg.OpenUitlegAuto();
        }

        /// <summary>
        /// Runs each tick in Down or NeedLogin. It plays at most WarnMaxReminders reminders, each
        /// WarnRemindMinutes apart, then sets nextWarn to MaxValue and stays quiet.
        /// </summary>
        private void WarnReminders(DateTime now)
        {
            if (nextWarn == DateTime.MaxValue || now < nextWarn) return;
            if (warnReminders >= WarnMaxReminders)
            {
                nextWarn = DateTime.MaxValue;
                Log.W("Waarschuwingsgeluid stopt nu; het pictogram blijft rood.");
                return;
            }
            warnReminders++;
            nextWarn = now.AddMinutes(WarnRemindMinutes);
            Log.W("Herinnering " + warnReminders + "/" + WarnMaxReminders + ": nog steeds geen werkende verbinding of inlog.");
            Snd.PlayWarning(false);
        }

        /// <summary>
        /// Drives the bell from the waiting total. For example, 0 to 2 starts the alarm, 2 to 3
        /// ends a GoQuiet pause and rings again, 3 to 2 changes nothing, and any value to 0 stops
        /// it.
        /// </summary>
        private void ApplyCount(int n)
        {
            int oldCount = count;
            count = n;
            if (n != oldCount)
                Log.W("Bestellingen te accepteren: " + oldCount + " -> " + n);
            if (n > 0)
            {
                if (!alarmOn)
                {
                    alarmOn = true;
                    silencedUntil = DateTime.MinValue;
                    Uitleg.PauseForAlarm();
                    Log.W("BEL gestart: " + n + " bestelling(en) wachten.");
                    AlarmToMain();
                    // The display is held on while the alarm lasts. StopAlarm releases it.
                    awake.HoldDisplay(true);           // bij bestelling: scherm aan
                    StartAlarmSound();
                }
                else if (n > oldCount)
                {
                    silencedUntil = DateTime.MinValue;
                    Uitleg.PauseForAlarm();
                    Log.W("Nieuwe bestelling erbij: bel klinkt weer.");
                    AlarmToMain();
                    StartAlarmSound();
                }
            }
            else if (alarmOn)
            {
                StopAlarm("alle bestellingen geaccepteerd");
            }
            UpdateIcon();
        }

        // Bij nieuwe bestelling: venster naar voren en bovenop (TopMost) tot acceptatie.
        // Als het alarm stopt (geaccepteerd/auto-accept), gaat TopMost weer uit.
        private void AlarmToMain()
        {
            if (main == null || main.IsDisposed) return;
            if (st.AutoAccept) return;
            main.ShowWindow();       // venster tonen
            main.SetTop(true);       // bovenop tot acceptatie
            Log.W("Venster getoond voor de bel (bovenop alles).");
        }

        private void StartAlarmSound()
        {
            // With the bell turned off in settings, the alarm state and the icon still change, but
            // soundOn stays false.
            if (!st.Sound)
            {
                soundOn = false;
                Log.W("Bel staat uit in de instellingen: geen geluid.");
                return;
            }
            // soundOn takes PlayAlarmLoop's result, so a failed start does not count as sound
            // playing.
            soundOn = Snd.PlayAlarmLoop();
            Log.W(soundOn ? "Belgeluid gestart (herhalend)." : "Belgeluid kon NIET starten.");
            lastAudioCheck = DateTime.MinValue;
            // After half a second the audio is checked and logged on the UI thread, but only if
            // the sound is still on by then.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(500); PostUI(() => { if (soundOn) CheckAudio(true); }); });
        }

        /// <summary>
        /// Ignored without an alarm or while a pause is already running, so repeated clicks do not
        /// extend it. OnTick restarts the bell when silencedUntil passes.
        /// </summary>
        private void GoQuiet()
        {
            if (!alarmOn || silencedUntil != DateTime.MinValue) return;
            silencedUntil = DateTime.Now.AddSeconds(Cfg.SilenceSeconds);
            Snd.Stop();
            soundOn = false;
            if (main != null) main.SetTop(false);   // venster mag naar achteren
            Log.W("Even stil gekozen: geluid uit tot " + Hms(silencedUntil) + " (" + Cfg.SilenceSeconds + " s).");
        }

        /// <summary>
        /// Resets every alarm flag together, releases the display hold and the window's on-top
        /// state, then updates the icon.
        /// </summary>
        private void StopAlarm(string reason)
        {
            Snd.Stop();
            soundOn = false;
            alarmOn = false;
            silencedUntil = DateTime.MinValue;
            awake.HoldDisplay(false);
            if (main != null) main.SetTop(false);   // niet meer bovenop
            Log.W("Bel gestopt: " + reason + ".");
            UpdateIcon();
        }

        /// <summary>
        /// The result is kept in audio for RefreshBar and TestSound. It is logged only when forced
        /// or when its text changed since the last check.
        /// </summary>
        private void CheckAudio(bool force)
        {
            lastAudioCheck = DateTime.Now;
            audio = AudioCtl.Ensure(st.RaiseVolume);
            string text = audio.ToString();
            if (force || text != lastAudioText)
                Log.W("Geluid: " + text + (audio.Audible ? " (hoorbaar)" : " (NIET hoorbaar)"));
            lastAudioText = text;
        }

        /// <summary>
        /// Refused while an alarm rings. Otherwise the loop plays until OnTick reaches
        /// testSoundEnd, three seconds later.
        /// </summary>
        private void TestSound()
        {
            if (alarmOn) { Log.W("Test de bel: er klinkt al een bel."); return; }
            Log.W("Test de bel gestart (3 s).");
            var ok = Snd.PlayAlarmLoop();
            // When PlayAlarmLoop fails, no end time is set, so OnTick has nothing to stop.
            if (!ok) { ShowBalloon("De bel kon niet starten (geen geluidsapparaat?).", ToolTipIcon.Warning); return; }
            testSoundEnd = DateTime.Now.AddSeconds(3);
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(500); PostUI(() =>
            {
                CheckAudio(true);
                if (audio != null && !audio.Audible) ShowBalloon(audio.UserText(), ToolTipIcon.Warning);
            }); });
        }

        // ---------------------------------------------------- afdrukken + lokale test
        private void DoPrints()
        {
            var now = DateTime.Now;
            var due = engine.TakePrintDue(now);
            if (due.Count == 0) return;
            printBusy = true;
            try
            {
                foreach (var o in due)
                {
                    try
                    {
                        byte[] data = Bon.Build(o, st.PaperMm);
                        RawPrinter.Send(st.Printer, data, "Jalsator bon #" + o.Id, st.IgnorePrinterStatus);
                        engine.PrintDone(o);
                        Log.W("BON afgedrukt: #" + o.Id + " (" + o.ZaakNaam + ") op '" + st.Printer + "' (" + data.Length + " bytes).");
                        // The first success after a failure clears printError, which ends the
                        // warning in the status bar.
                        if (printError != "") { Log.W("Printer werkt weer."); printError = ""; }
                    }
                    catch (Exception ex)
                    {
                        engine.PrintFailed(o, DateTime.Now);
                        PrintProblem(ex.Message, o.Id);
                        break;
                    }
                }
            }
            finally { printBusy = false; }
        }

        /// <summary>
        /// A new message is logged and also shown as a balloon with a warning sound. The same
        /// message repeating on each retry is logged at most once a minute and makes no sound.
        /// </summary>
        private void PrintProblem(string msg, long id)
        {
            var now = DateTime.Now;
            bool changed = msg != printError;
            if (changed || (now - lastPrintErrLog).TotalSeconds > 60)
            {
                Log.W("BON NIET AFGEDRUKT #" + id + ": " + msg + " (volgende poging over " + OrderEngine.PrintRetrySeconds + " s).");
                lastPrintErrLog = now;
            }
            if (changed)
            {
                ShowBalloon("Bon van bestelling #" + id + " niet afgedrukt: " + msg, ToolTipIcon.Error);
                Snd.PlayWarning(false);
            }
            printError = msg;
        }

        /// <summary>
        /// Builds a test receipt and sends it. It returns null on success, or the exception
        /// message, which the menu, the settings form and the test commands all show.
        /// </summary>
        public string TestPrint(string printer, int mm)
        {
            try
            {
                byte[] data = Bon.BuildTest(printer, mm);
                RawPrinter.Send(printer, data, "Jalsator testbon", st.IgnorePrinterStatus);
                Log.W("Testbon afgedrukt op '" + printer + "' (" + mm + " mm, " + data.Length + " bytes).");
                return null;
            }
            catch (Exception ex)
            {
                Log.W("Testbon mislukt op '" + printer + "': " + ex.Message);
                return ex.Message;
            }
        }

        // ---------------------------------------------------- de instellingen
        private void OpenSettings()
        {
            if (settingsOpen) return;
            settingsOpen = true;
            try
            {
                bool wasAccept = st.AutoAccept;
                var edit = new Settings(); edit.CopyFrom(st);
                using (var f = new SettingsForm(edit))
                {
                    f.TestPrint = (p, mm) => TestPrint(p, mm);
                    f.TestBell = () => TestSound();
                    var owner = main != null && main.Visible ? (IWin32Window)main : null;
                    var r = owner != null ? f.ShowDialog(owner) : f.ShowDialog();
                    if (r != DialogResult.OK) { Log.W("Instellingen: niet gewijzigd (geannuleerd)."); return; }
                }
                // st is updated in place before ApplySettings runs, because ApplySettings reads
                // and saves st itself.
                st.CopyFrom(edit);
                ApplySettings(wasAccept);
            }
            finally { settingsOpen = false; }
        }

        /// <summary>
        /// Saves and applies autostart and keep-awake. wasAccept decides whether the AUTO marker
        /// and the warning balloon must change. An old print error is cleared so the bar waits for
        /// the next real failure.
        /// </summary>
        private void ApplySettings(bool wasAccept)
        {
            st.Save();
            AutoRun.Set(st.AutoStart);
            if (st.KeepAwake) awake.Enable(); else awake.Disable();
            Log.W("Instellingen opgeslagen: printer='" + st.Printer + "', papier=" + st.PaperMm + " mm, bon automatisch="
                  + (st.AutoPrint ? "aan" : "uit") + ", automatisch accepteren=" + (st.AutoAccept ? "AAN" : "uit")
                  + ", standaard minuten=" + st.DefaultMinutes + ", bel=" + (st.Sound ? "aan" : "uit")
                  + ", autostart=" + (st.AutoStart ? "aan" : "uit") + ".");
            if (st.AutoAccept != wasAccept)
            {
                Log.W(st.AutoAccept ? "AUTOMATISCH ACCEPTEREN IS AANGEZET." : "Automatisch accepteren is uitgezet.");
                if (main != null) main.Marker = Marker();
                if (main != null && main.Host != null) main.Host.SetMarker(Marker());
                if (st.AutoAccept)
                    ShowBalloon("AUTOMATISCH ACCEPTEREN staat aan. Elke betaalde bestelling wordt meteen geaccepteerd.", ToolTipIcon.Warning);
            }
            // If the bell was turned off while it played, it stops now, but the alarm stays on.
            if (!st.Sound && soundOn) { Snd.Stop(); soundOn = false; }
            printError = "";
            UpdateIcon();
        }

        // ---------------------------------------------------- meldingen
        private void UpdateIcon()
        {
            Icon ic; string tip;
            string suffix = st.AutoAccept ? " - AUTO-ACCEPT AAN" : "";
            if (conn == Conn.Down) { ic = icoError; tip = "Jalsator - GEEN VERBINDING"; }
            else if (conn == Conn.NeedLogin) { ic = icoError; tip = "Jalsator - niet ingelogd"; }
            else if (alarmOn) { ic = icoAlarm; tip = "Jalsator - " + count + " bestelling(en) wachten" + suffix; }
            else { ic = icoNormal; tip = "Jalsator - luistert" + suffix; }

            if (!ReferenceEquals(tray.Icon, ic))
            {
                tray.Icon = ic;
                Log.W("Pictogram: " + (ReferenceEquals(ic, icoError) ? "ROOD" : ReferenceEquals(ic, icoAlarm) ? "oranje (bestelling)" : "normaal"));
            }
            // NotifyIcon.Text rejects longer text, so the tip is cut to 63 characters.
            var short64 = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            if (tray.Text != short64) tray.Text = short64;
            if (main != null && !main.IsDisposed)
                main.SetTitle(st.AutoAccept ? "Jalsator - AUTOMATISCH ACCEPTEREN AAN" : "Jalsator");
        }

        // de compacte streep boven het portaal
        private void RefreshBar(DateTime now)
        {
            if (main == null || main.IsDisposed) return;
            string line1, line2;
            Color bg;
            bool pulse = false, warn = false;
            string prefix = st.AutoAccept ? "AUTOMATISCH ACCEPTEREN AAN  -  " : "";
            // By default line two describes the printer. A print error takes precedence over an
            // auto-accept note, and the NeedLogin and audio cases below can override both.
            line2 = "Printer: " + (string.IsNullOrEmpty(st.Printer) ? "nog niet gekozen (Instellingen)" : st.Printer)
                    + "  -  bon na acceptatie: " + (st.AutoPrint ? "aan" : "uit");
            if (printError != "") { line2 = "BON NIET AFGEDRUKT: " + printError + "  (nieuwe poging elke " + OrderEngine.PrintRetrySeconds + " s)"; warn = true; }
            else if (acceptNote != "") { line2 = acceptNote; warn = true; }

            if (conn == Conn.NeedLogin)
            {
                bg = Brand.Red;
                line1 = "Niet ingelogd - log hieronder in; je hoort nu geen bestellingen";
                line2 = "Gebruik je e-mailadres en wachtwoord van het portaal. Daarna blijft de app ingelogd.";
                warn = false;
            }
            else if (conn == Conn.Down)
            {
                bg = Brand.Red;
                line1 = "GEEN VERBINDING - je hoort nu geen bestellingen";
            }
            else if (alarmOn && silencedUntil == DateTime.MinValue)
            {
                // The color alternates on even and odd seconds, so the once-a-second tick makes
                // the bar blink.
                bg = now.Second % 2 == 0 ? Brand.Orange : ColorTranslator.FromHtml("#C2410C");
                line1 = prefix + (count == 1 ? "1 bestelling wacht op acceptatie" : (count + " bestellingen wachten op acceptatie"));
                pulse = true;
            }
            else
            {
                if (alarmOn)
                {
                    // Rounded up and never below zero. For example, 124.2 s left gives 125, shown
                    // as "2:05".
                    int rest = (int)Math.Ceiling((silencedUntil - now).TotalSeconds); if (rest < 0) rest = 0;
                    bg = ColorTranslator.FromHtml("#B45309");
                    line1 = prefix + count + " wachten - bel even stil: nog " + (rest / 60) + ":" + (rest % 60).ToString("00");
                }
                else
                {
                    bg = st.AutoAccept ? ColorTranslator.FromHtml("#7F1D1D") : Brand.Ink;
                    string gates = "";
                    // The loop overwrites gates, so only the last gated Zaak in the list appears.
                    if (zaken != null) foreach (var zz in zaken) if (zz.Gate) gates = "  -  " + zz.Naam + ": rond eerst de onboarding af in het portaal";
                    line1 = prefix + (lastSuccess == DateTime.MinValue
                                         ? "Jalsator luistert mee - nog geen contact"
                                         : "Jalsator luistert mee - laatst contact " + (int)(now - lastSuccess).TotalSeconds + " s geleden" + gates);
                }
            }

            // An inaudible playing bell replaces line two in every connection state, because
            // ringing that cannot be heard matters most.
            if (alarmOn && soundOn && audio != null && !audio.Audible)
            {
                line2 = audio.UserText();
                warn = true;
            }

            main.SetStatus(line1, line2, bg, warn, pulse);
        }

        private void RefreshMenu()
        {
            string s;
            if (conn == Conn.NeedLogin) s = "Niet ingelogd - je hoort geen bestellingen";
            else if (conn == Conn.Down) s = "GEEN VERBINDING (laatst gelukt: " + Hms(lastSuccess) + ")";
            else if (lastSuccess == DateTime.MinValue) s = "Nog geen contact met het portaal";
            else s = "Laatst gelukte contact: " + Hms(lastSuccess) + " (" + count + " wachtend)";
            // The AUTO-ACCEPT prefix is added to whichever status line was chosen.
            if (st.AutoAccept) s = "AUTO-ACCEPT AAN  |  " + s;
            miStatus.Text = s;
        }

        private void AskExit()
        {
            // Exit needs an explicit yes. Brand.Ask returns the answer.
            bool ok = Brand.Ask("Je hoort dan geen bestellingen meer en er worden geen bonnen afgedrukt.\r\n\r\n" +
                                "Weet je zeker dat je Jalsator wilt afsluiten?", "Jalsator afsluiten", null);
            if (ok) { Log.W("Afgesloten via het menu (bevestigd)."); ExitNow(); }
            else Log.W("Afsluiten geannuleerd.");
        }

        /// <summary>
        /// Only the first call has any effect. The timer stops first so OnTick no longer runs, and
        /// exiting makes PostUI drop queued work. ExitThread ends the message loop that this
        /// context keeps running.
        /// </summary>
        public void ExitNow()
        {
            if (exiting) return;
            exiting = true;
            try { tick.Stop(); } catch { }
            try
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPower;
                Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
            }
            catch { }
            Snd.Stop();
            Uitleg.CloseAll();
            try { awake.HoldDisplay(false); awake.Disable(); } catch { }
            try { if (main != null) main.CloseForReal(); } catch { }
            main = null;
            try { tray.Visible = false; tray.Dispose(); } catch { }
            Log.W("Jalsator gestopt.");
            ExitThread();
        }

        /// <summary>
        /// Ends cleanly when Windows shuts down or the user signs out.
        /// </summary>
        private void OnSessionEnding(object s, Microsoft.Win32.SessionEndingEventArgs e)
        {
            Log.W("Windows wordt afgesloten of de gebruiker meldt af.");
            ExitNow();
        }

        /// <summary>
        /// On suspend the sound is stopped through the UI queue. On resume the time asleep must not
        /// count toward going offline, and a round is due in three seconds.
        /// </summary>
        private void OnPower(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                Log.W("Windows gaat in slaapstand.");
                PostUI(() => { Snd.Stop(); soundOn = false; });   // "ding" mag niet door de slaapstand heen
            }
            else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                Log.W("Windows is wakker geworden: meteen controleren.");
                PostUI(() =>
                {
                    resumedAt = DateTime.Now;
                    // A Failing streak restarts from the next failure, so the network has time to
                    // come back after waking.
                    if (conn == Conn.Failing) failingSince = DateTime.MinValue;   // Wi-Fi kan nog wegzijn
                    awake.Reassert();
                    nextPoll = DateTime.Now.AddSeconds(3);
                    // An alarm that was not paused rings again, since suspend stopped the sound.
                    if (alarmOn && silencedUntil == DateTime.MinValue) StartAlarmSound();
                });
            }
        }

        /// <summary>
        /// Called when a second copy is refused; it brings the existing window forward.
        /// </summary>
        public void ShowAlreadyRunning()
        {
            Log.W("Tweede exemplaar gestart en afgewezen: Jalsator draait al.");
            OpenMain();
        }

        // ---------------------------------------------------- testfuncties (testmodus)
        private void TestCommands()
        {
            try
            {
                var path = Path.Combine(Cfg.DataDir, "testcmd.txt");
                if (!File.Exists(path)) return;
                var lines = File.ReadAllLines(path);
                File.Delete(path);
                foreach (var ln in lines)
                {
                    var cmd = ln.Trim();
                    Log.W("[test] commando: " + cmd);
                    if (cmd == "afsluiten") ExitNow();
                    else if (cmd == "bel") TestSound();
                    else if (cmd == "testbon") { var err = TestPrint(st.Printer, st.PaperMm); Log.W("[test] testbon uitslag: " + (err == null ? "gelukt" : err)); }
                    else if (cmd == "venster") OpenMain();
                    else if (cmd == "kruisje" && main != null) main.Close();
                    else if (cmd == "webstatus") Log.W("[test] web: " + (main != null ? main.TestState() : "geen venster"));
                    else if (cmd.StartsWith("js ") && main != null && main.Host != null)
                        main.Host.RunJs(cmd.Substring(3), r => Log.W("[test] js-uitslag: " + (r ?? "(geen)")));
                    else if (cmd.StartsWith("foto ") && main != null)
                        main.TestShot(cmd.Substring(5));
                    else if (cmd.StartsWith("instellingen-foto "))
                    {
                        using (var f = new SettingsForm(st)) { f.Show(); f.Refresh(); f.TestShot(cmd.Substring(18)); f.Close(); }
                        Log.W("[test] instellingen-foto gemaakt");
                    }
                    else if (cmd == "instellingen-herladen")
                    {
                        // Zelfde pad als het venster zelf bij OK: maakt toestandsfouten zichtbaar
                        bool was = st.AutoAccept;
                        // Reloads from disk and runs the same ApplySettings path as the dialog's
                        // OK.
                        st.CopyFrom(Settings.Load()); ApplySettings(was);
                        Log.W("[test] instellingen opnieuw gelezen");
                    }
                    else if (cmd == "instellingen-dialoog")
                    {
                        // Het venster echt opbouwen, één vinkje zetten en meteen sluiten,
                        // zodat de aansluiting wordt beproefd zonder het te bevestigen.
                        using (var f = new SettingsForm(st))
                        {
                            f.Show();
                            var c = f.Controls.Find("chkAutoAccepteren", true);
                            // Checks the box only in the form's copy of the state. Closing without
                            // OK does not copy anything back into st.
                            if (c.Length > 0) ((CheckBox)c[0]).Checked = true;
                            Log.W("[test] chkAutoAccepteren nu: " + (c.Length > 0 ? ((CheckBox)c[0]).Checked.ToString() : "(niet gevonden)"));
                            f.Close();
                        }
                    }
                    else if (cmd == "stil") GoQuiet();
                    else if (cmd == "menu-items")
                    {
                        string all = "";
                        foreach (ToolStripItem mi in menu.Items) all += (mi is ToolStripSeparator ? "|" : mi.Text) + ";";
                        Log.W("[test] menu: " + all);
                    }
                    else if (cmd == "menu-uitleg") miUitleg.PerformClick();
                    else if (cmd == "uitleg-status") Uitleg.TestStatus();
                    else if (cmd == "uitleg-sluiten") Uitleg.TestClose();
                    else if (cmd.StartsWith("uitleg-foto ")) Uitleg.TestShot(cmd.Substring(12));
                    else if (cmd == "instellingen-uitleg")
                    {
                        // Het instellingenvenster opbouwen (dus ook de knop "Uitleg bekijken"
                        // aanmaken) en op de knop klikken - zo zie je of hij er is.
                        using (var f = new SettingsForm(st))
                        {
                            f.Show();
                            var c = f.Controls.Find("btnUitleg", true);
                            Log.W("[test] knop uitleg aanwezig: " + (c.Length > 0 ? "ja, tekst=" + ((Button)c[0]).Text : "nee"));
                            // Clicking the button runs its own handler, so this also exercises
                            // what it opens.
                            if (c.Length > 0) ((Button)c[0]).PerformClick();
                            f.Close();
                        }
                    }
                }
            }
            catch (Exception ex) { Log.W("[test] fout: " + ex.Message); }
        }
    }
}
