/*
 * Hosts a WebView2 browser inside a WinForms parent, keeps it on the portal's own origin, and
 * relays JSON calls from the desktop program through the loaded portal page. Start creates the
 * control and its environment, applies settings and handlers in Setup, and registers a script that
 * defines window.__bnCall in every new portal document. Only after that does it mark the host
 * ready and navigate to Home. Api stores a Pending entry under a new id and runs a script that
 * calls __bnCall; the page's fetch result comes back by postMessage to OnMessage, which matches
 * the id and completes the callback. Every path removes an entry from pend before completing it
 * (reply, bridge refusal, Expire, FailAll), so each call's callback runs at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObraNor
{
    /// <summary>Het enige programmadeel dat een browser bevat: een WebView2 (de browser van Windows).</summary>
    internal class WebHost
    {
        /// <summary>Klaar om te gebruiken.</summary>
        public event Action Initialized;
        /// <summary>Klaar, maar niet gelukt (bv. WebView2 nog niet geïnstalleerd).</summary>
        public event Action<string> InitFailed;
        /// <summary>Een pagina is geladen (argument: gelukt).</summary>
        public event Action<bool> NavDone;
        /// <summary>De webpagina is weggevallen (true = opnieuw nodig).</summary>
        public event Action<bool> Crashed;

        public readonly string Home;
        private readonly Uri baseUri;
        private readonly string origin;

        /// <summary>Kenmerk dat in de naam van de browser achter de programmaversie komt.</summary>
        private string marker = "";

        private WebView2 view;
        /// <summary>Lopende browser-aanroepen (van het portaal), per nummer.</summary>
        private readonly Dictionary<int, Pending> pend = new Dictionary<int, Pending>();
        /// <summary>
        /// Pre-incremented, so the first id is 1; ids never repeat, so a late reply for a removed
        /// call finds nothing in pend.
        /// </summary>
        private int nextId;

        /// <summary>
        /// ready becomes true only after the page script is registered. disposed is checked after
        /// each await in Start, so a Dispose during startup stops it.
        /// </summary>
        private bool ready, disposed;
        /// <summary>
        /// The agent string as read before any change; ApplyUa always prefixes this unmodified
        /// value, so changing the marker does not stack prefixes.
        /// </summary>
        private string baseUa;

        public WebHost()
        {
            Home = Cfg.PortalUrl;
            baseUri = new Uri(Home);
            origin = baseUri.GetLeftPart(UriPartial.Authority);
        }

        public bool IsReady { get { return ready && !disposed; } }

        /// <summary>Het adres waar de pagina nu op staat ("" als er niets is).</summary>
        public string Source
        {
            // Returns "" instead of throwing when not ready or when the core object throws.
            get { try { return IsReady ? view.CoreWebView2.Source : ""; } catch { return ""; } }
        }

        /// <summary>Of het deel nu niet hoorbaar is.</summary>
        public bool Muted
        {
            get { try { return IsReady && view.CoreWebView2.IsMuted; } catch { return false; } }
        }

        /// <summary>
        /// Builds a self-invoking script with the portal origin as argument; on any other origin it
        /// does nothing. On the portal it writes geluid='uit' and autoprint='nooit' into
        /// localStorage 'bn-pref', but only when one differs. It then defines window.__bnCall once.
        /// The call fetches with same-origin credentials and a JSON accept header; POST adds a JSON
        /// content type, an x-jalsator header and the body. It posts {id,status,body}, or
        /// {id,status:0,error} on a network failure, back to the host. The __bnCall guard makes
        /// running it twice harmless.
        /// </summary>
        private static string DocStartJs(string origin)
        {
            // Eerst: in de voorkeuren van de pagina geluid uit en automatisch afdrukken nooit.
            // alleen op de eigen web-pagina, anders zou het op elke pagina draaien
            return "(function(O){try{if(location.origin!==O)return;"
                + "try{var p=JSON.parse(localStorage.getItem('bn-pref')||'{}');"
                + "if(p.geluid!=='uit'||p.autoprint!=='nooit'){p.geluid='uit';p.autoprint='nooit';"
                + "localStorage.setItem('bn-pref',JSON.stringify(p));}}catch(e){}"
                + "if(window.__bnCall||!window.chrome||!window.chrome.webview||!window.fetch)return;"
                + "window.__bnCall=function(id,m,u,b){"
                + "var o={method:m,credentials:'same-origin',headers:{accept:'application/json'}};"
                + "if(m==='POST'){o.headers['content-type']='application/json';o.headers['x-jalsator']='1';"
                + "o.body=b;}"
                + "fetch(u,o).then(function(r){return r.text().then(function(t){"
                + "window.chrome.webview.postMessage(JSON.stringify({id:id,status:r.status,body:t}));});})"
                + ".catch(function(e){window.chrome.webview.postMessage("
                + "JSON.stringify({id:id,status:0,error:String(e&&e.message||e)}));});};"
                + "}catch(e){}})(" + Ext.JsStr(origin) + ");";
        }

        /// <summary>Is dit adres een eigen pagina (zelfde schema, host en poort als het portaal)?</summary>
        public bool IsOwn(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            return string.Equals(u.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(u.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   u.Port == baseUri.Port;
        }

        /// <summary>
        /// Null means no subscribers. A subscriber's exception is logged, not thrown, so it cannot
        /// break the WebView event or async flow that raised it.
        /// </summary>
        private static void Fire(Action a, string what)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e)
            {
                Log.W("Fout in " + what + " (doorgegaan): " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Fire<T>(Action<T> a, T v, string what)
        {
            if (a == null) return;
            try { a(v); }
            catch (Exception e)
            {
                Log.W("Fout in " + what + " (doorgegaan): " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// async void: no exception reaches the caller, so every startup failure is reported
        /// through InitFailed with only the exception type name. Subscribe to the events before
        /// calling.
        /// </summary>
        public async void Start(Control parent)
        {
            try
            {
                view = new WebView2();
                view.Name = "webPortaal";
                view.Dock = DockStyle.Fill;
                parent.Controls.Add(view);
                Directory.CreateDirectory(Cfg.WebDataDir);

                var opts = new CoreWebView2EnvironmentOptions();
                opts.Language = "nl-NL";
                // A null browser folder lets WebView2 look for an installed runtime; browser data
                // lives in Cfg.WebDataDir, created just above.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Cfg.WebDataDir, opts);
                await view.EnsureCoreWebView2Async(env);
                // Dispose may have run while awaiting; return without raising Initialized or
                // InitFailed.
                if (disposed) return;
                var core = view.CoreWebView2;

                Setup(core);
                // voorkeuren en de brug in elke nieuwe pagina van het portaal
                await core.AddScriptToExecuteOnDocumentCreatedAsync(DocStartJs(origin));
                if (disposed) return;

                // Initialized fires before the first navigation, so an Api call made right away
                // finds no __bnCall yet and completes with the bridge error.
                ready = true;
                Fire(Initialized, "Initialized");
                core.Navigate(Home);
            }
            catch (Exception ex)
            {
                Log.W("WebView2 starten mislukt: " + ex.GetType().Name + ": " + ex.Message);
                Fire(InitFailed, ex.GetType().Name, "InitFailed");
            }
        }

        private void Setup(CoreWebView2 core)
        {
            var st = core.Settings;
            // Each setting goes through Opt, so one unsupported setting is logged and the rest are
            // still applied.
            Opt("geluid uit", () => { core.IsMuted = true; });
            Opt("ontwikkelaarsgereedschap uit", () => { st.AreDevToolsEnabled = Cfg.TestMode; });  // alleen in de testomgeving aan
            Opt("sneltoetsen van de browser uit", () => { st.AreBrowserAcceleratorKeysEnabled = false; });
            Opt("statusbalk uit", () => { st.IsStatusBarEnabled = false; });
            Opt("zoomen uit", () => { st.IsZoomControlEnabled = false; });
            Opt("wachtwoorden bewaren uit", () => { st.IsPasswordAutosaveEnabled = false; });
            Opt("automatisch invullen uit", () => { st.IsGeneralAutofillEnabled = false; });
            Opt("eigen foutpagina", () => { st.IsBuiltInErrorPageEnabled = false; });  // geen browser-foutpagina
            Opt("geen hostobjecten", () => { st.AreHostObjectsAllowed = false; });
            Opt("naam van de browser", () =>
            {
                // Captured inside Opt: if reading fails, baseUa stays null and ApplyUa leaves the
                // default agent.
                baseUa = st.UserAgent;
                ApplyUa();
            });

            core.NavigationStarting += OnNavStarting;
            core.NavigationCompleted += OnNavCompleted;
            core.NewWindowRequested += OnNewWindow;
            core.WebMessageReceived += OnMessage;
            core.ProcessFailed += OnProcessFailed;
            // Every permission request is denied, with no exception wrapper.
            core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };  // camera, opslag...: standaard nee
        }

        private static void Opt(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { Log.W("WebView-instelling niet gelukt (" + what + "): " + ex.GetType().Name); }
        }

        /// <summary>Naam van de browser: programma en versie, het kenmerk, en de gewone naam van de browser.</summary>
        private void ApplyUa()
        {
            // Until Setup has captured baseUa this returns silently. A marker set before Start is
            // only stored, and applied when Setup calls ApplyUa.
            if (view == null || view.CoreWebView2 == null || string.IsNullOrEmpty(baseUa)) return;
            // With an empty marker the agent becomes "JalsatorWindows/1.0.2 " followed by the
            // original; marker "-t" gives "JalsatorWindows/1.0.2-t " followed by the original.
            view.CoreWebView2.Settings.UserAgent = "JalsatorWindows/" + Cfg.Version + marker + " " + baseUa;
        }

        public void SetMarker(string m)
        {
            // An unchanged marker causes no agent change and no reload.
            if (m == marker) return;
            marker = m;
            Opt("naam van de browser", () => ApplyUa());
            // nieuwe pagina's wéten het al wel, bestaande pagina's niet
            try
            {
                // Reload only when a page is loaded; failures here are ignored.
                if (IsReady && !string.IsNullOrEmpty(Source)) view.CoreWebView2.Reload();
            }
            catch { }
        }

        /* ---- Navigatie: alleen de eigen website in dit venster, de rest als normale browser-tab ---- */

        private void OnNavStarting(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // about:blank and own-origin addresses load here; any other navigation is
                // cancelled and handed to Ext.Open.
                if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase)) return;
                if (IsOwn(e.Uri)) return;
                e.Cancel = true;
                Ext.Open(e.Uri);
            }
            catch (Exception ex) { Log.W("Fout bij navigatie (doorgegaan): " + ex.GetType().Name); }
        }

        private void OnNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                // Handled = true means WebView2 never opens its own popup; own pages replace the
                // current page instead.
                e.Handled = true;
                if (IsOwn(e.Uri)) view.CoreWebView2.Navigate(e.Uri);   // een eigen pagina openen in een nieuw venster -> hier
                else Ext.Open(e.Uri);                                   // alles anders -> normale browser
            }
            catch (Exception ex) { Log.W("Fout bij nieuw venster (doorgegaan): " + ex.GetType().Name); }
        }

        private void OnNavCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess)
                {
                    // Cancelled navigations, including those OnNavStarting cancels for foreign
                    // links, raise no NavDone(false).
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;   // bijv. adres verlaten
                    Log.W("Portaal laden mislukt: " + e.WebErrorStatus);
                    Fire(NavDone, false, "NavDone");
                    return;
                }
                // Mute is set again after every successful load.
                view.CoreWebView2.IsMuted = true;
                Fire(NavDone, true, "NavDone");
                // Runs the page script on the finished page as well; the __bnCall guard prevents a
                // second definition, and the result is ignored.
                if (IsOwn(view.CoreWebView2.Source)) RunJs(DocStartJs(origin), null);
            }
            catch (Exception ex) { Log.W("Fout na laden (doorgegaan): " + ex.GetType().Name); }
        }

        /* ---- Brug naar het portaal: aanroepen worden per nummer afgewerkt (cookies/csrf zitten aan de browser-kant) ---- */

        private void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Both the sender and the current page must be own-origin, so messages from
                // foreign frames or after leaving the portal are dropped.
                if (!IsOwn(e.Source) || !IsOwn(view.CoreWebView2.Source))
                {
                    Log.W("Bericht van een ander adres genegeerd.");
                    return;
                }
                Dictionary<string, object> d = J.Parse(e.TryGetWebMessageAsString());
                if (d == null || !d.ContainsKey("id")) return;
                int id = (int)J.Long(d["id"]);
                Pending p;
                // Unknown ids are ignored: already expired, failed or completed.
                if (!pend.TryGetValue(id, out p)) return;   // te laat of al afgehandeld (bijv. venster sloot)
                pend.Remove(id);
                int status = (int)J.Long(J.Get(d, "status"));
                string b = J.Str(d, "body");
                string err = J.Str(d, "error");
                Complete(p, status, b, err);
            }
            catch (Exception ex) { Log.W("Bericht van de pagina genegeerd: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Wraps the caller's callback so its exception is logged and does not reach the WebView
        /// event.
        /// </summary>
        private static void Complete(Pending p, int status, string body, string error)
        {
            try { p.Done(status, body, error); }
            catch (Exception e) { Log.W("Fout bij verwerken antwoord (doorgegaan): " + e.GetType().Name + ": " + e.Message); }
        }

        private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
                Log.W("WebView-proces weg (" + kind + ", reden " + e.Reason + ", exitcode " + e.ExitCode + ").");
                // Open calls fail before Crashed fires. Crashed(true) means the browser process
                // exited; renderer exits or hangs give false, and other kinds are only logged.
                FailAll("pagina weggevallen");
                if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Fire(Crashed, true, "Crashed");
                else if (kind == CoreWebView2ProcessFailedKind.RenderProcessExited
                    || kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                    || kind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited) Fire(Crashed, false, "Crashed");
            }
            catch (Exception ex) { Log.W("Fout bij procesmelding (doorgegaan): " + ex.GetType().Name); }
        }

        /* ---- Portaal-aanroepen ---- */

        /// <summary>GET/POST naar de eigen website via de pagina (die heeft zelf de cookies, csrf en inlog); done krijgt status, antwoord en fout.</summary>
        public void Api(string method, string path, string body, ApiDone done)
        {
            // Early failures call done synchronously with status 0, so done can run before Api
            // returns.
            if (!IsReady) { Complete(new Pending { Done = done }, 0, null, "venster is nog niet klaar"); return; }
            // The path must start with "/api/portaal/" and the method must be exactly "GET" or
            // "POST"; "get" is rejected.
            if (path == null || !path.StartsWith("/api/portaal/") || (method != "GET" && method != "POST"))
            {
                Complete(new Pending { Done = done }, 0, null, "ongeldige aanroep");
                return;
            }
            int id = ++nextId;
            // The 20-second deadline is enforced only when Expire is called.
            pend[id] = new Pending { Done = done, Deadline = DateTime.Now.AddSeconds(20) };
            string s = "(function(){if(typeof window.__bnCall!=='function')return 'geen brug';"
                + "window.__bnCall(" + id + "," + Ext.JsStr(method) + "," + Ext.JsStr(path) + "," + Ext.JsStr(body ?? "") + ");return 'ok';})()";
            RunJs(s, (r) =>
            {
                // ExecuteScriptAsync returns JSON, so success is the quoted string "\"ok\"".
                // Anything else ("\"geen brug\"", or null when not ready or the script failed)
                // completes the call with status 0, unless it is already gone from pend.
                if (r == "\"ok\"") return;
                Pending p;
                if (pend.TryGetValue(id, out p)) { pend.Remove(id); Complete(p, 0, null, "pagina is nog niet geladen of niet van het portaal (" + (r ?? "geen antwoord") + ")"); }
            });
        }

        /// <summary>Aanroepen waarvan de termijn verstreken is zonder antwoord afsluiten.</summary>
        public void Expire()
        {
            // Meant to be polled. Keys are collected first because removing from a Dictionary
            // while enumerating it throws.
            if (pend.Count == 0) return;
            DateTime now = DateTime.Now;
            List<int> old = new List<int>();
            foreach (KeyValuePair<int, Pending> kv in pend) if (kv.Value.Deadline < now) old.Add(kv.Key);
            foreach (int id in old)
            {
                Pending p = pend[id]; pend.Remove(id);
                Complete(p, 0, null, "geen antwoord van het portaal (tijd om)");
            }
        }

        private void FailAll(string why)
        {
            // Copy and clear before the callbacks run, so a callback that calls Api adds to an
            // empty table and is not failed in this pass.
            List<Pending> left = new List<Pending>(pend.Values);
            pend.Clear();
            foreach (Pending p in left) Complete(p, 0, null, why);
        }

        /// <summary>Navigeren (elk webadres): de nieuwe pagina laadt zonder het venster te vernieuwen of te sluiten.</summary>
        public void Navigate(string url)
        {
            try { if (IsReady) view.CoreWebView2.Navigate(url); }
            catch (Exception e) { Log.W("Navigeren mislukt: " + e.GetType().Name); }
        }

        /// <summary>De pagina opnieuw laden.</summary>
        public void Reload()
        {
            // Unlike Navigate, this rethrows after logging.
            try { if (IsReady) view.CoreWebView2.Reload(); }
            catch (Exception e) { Log.W("Herladen mislukt: " + e.GetType().Name); throw;  }
        }

        /// <summary>
        /// done always runs: null when not ready or the script failed, otherwise the script's
        /// JSON-encoded result.
        /// </summary>
        public async void RunJs(string js, Action<string> done)
        {
            string result = null;
            try
            {
                if (IsReady) result = await view.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch (Exception e) { Log.W("Script in het portaal mislukt: " + e.GetType().Name); }
            if (done != null) Fire(done, result, "script-uitslag");
        }

        /// <summary>Legt de zichtbare pagina vast als PNG-bestand; done krijgt of het gelukt is.</summary>
        public async void CapturePng(string path, Action<bool> done)
        {
            bool ok = false;
            try
            {
                if (IsReady)
                {
                    // FileMode.Create overwrites an existing file; ok is set only after the
                    // capture finished and the stream closed.
                    using (FileStream fs = new FileStream(path, FileMode.Create))
                        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                    ok = true;
                }
            }
            catch (Exception e) { Log.W("Pagina vastleggen mislukt: " + e.GetType().Name); }
            Fire(done, ok, "vastleggen");
        }

        public void Dispose()
        {
            // Set first so a pending Start returns after its await and IsReady is false at once;
            // FailAll then completes open calls with "venster gesloten".
            disposed = true;
            ready = false;
            try { FailAll("venster gesloten"); } catch { }
            try
            {
                if (view != null)
                {
                    if (view.Parent != null) view.Parent.Controls.Remove(view);
                    view.Dispose();
                }
            }
            catch (Exception e) { Log.W("WebView opruimen: " + e.GetType().Name); }
            view = null;
        }

        /// <summary>
        /// One open portal call: its callback and the time after which Expire fails it. Entries for
        /// early failures are never stored, so their Deadline is unused.
        /// </summary>
        private class Pending
        {
            public ApiDone Done;
            public DateTime Deadline;
        }
    }
}
