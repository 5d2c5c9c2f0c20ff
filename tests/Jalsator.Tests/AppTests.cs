using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace ObraNor.Tests
{
    // One test a job of the running program (the job numbers of PROJECT.md).
    public class AppTests
    {
        /// <summary>
        /// Settings that select the Bonprinter folder AppRun creates and set uitleg_gezien to true.
        /// </summary>
        const string Printer = "{\"printer\":\"Bonprinter\",\"uitleg_gezien\":true}";

        // Started with the browser profile logged in to the portal.
        static AppRun LoggedIn(PortalRun portal, string settings = Printer)
        {
            // The portal is passed so that JALSATOR_BASE points at it. The login has to happen
            // before Start so the very first poll already has a session.
            var app = new AppRun(settings, portal: portal);
            portal.LoginProfile(app);
            return app.Start();
        }

        static string Job(AppRun app, int n) { return Path.Combine(app.Printers, "Bonprinter", "job-" + n + ".bin"); }

        /// <summary>
        /// The job bytes are decoded with code page 858 so that receipt text can be searched as a
        /// string.
        /// </summary>
        static string Receipt(AppRun app, int n) { return Encoding.GetEncoding(858).GetString(File.ReadAllBytes(Job(app, n))); }

        [Fact] // 2
        public void StartsWithMenuAndEndsOnCommand()
        {
            using (var app = new AppRun().Start())
            {
                app.Cmd("menu-items");
                // The .* covers whatever menu items come before the fixed part, which must appear
                // in exactly this order.
                Assert.True(app.WaitLog(@"\[test\] menu: .*;\|;Venster openen;Instellingen\.\.\.;Test de bel;Testbon afdrukken;Uitleg bekijken \(video\);\|;Afsluiten;"), app.Log);
                Assert.True(File.Exists(Path.Combine(app.Data, "instellingen.json")));
                Assert.Contains("[test] automatisch starten wordt in testmodus niet in het register gezet (aan).", app.Log);
                Assert.Contains("Eerste start: automatisch starten met Windows aangezet.", app.Log);
                Assert.True(app.Exit());
                Assert.Contains("Jalsator gestopt.", app.Log);
                // This second start runs with --verborgen. Because the log spans both runs,
                // Assert.Single on the first-start line proves that the first-start step ran only
                // once.
                app.Start("--verborgen");
                Assert.True(app.WaitLog("Gestart in het systeemvak"), app.Log);
                Assert.Single(Regex(app.Log, "Eerste start"));
            }
        }

        /// <summary>
        /// Returns every matched text. Because this helper is named Regex, the class itself has to
        /// be reached by its full name here.
        /// </summary>
        static string[] Regex(string text, string pattern)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, pattern).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();
        }

        [Fact] // 3
        public void PortalWindowLoadsHidesAndRetries()
        {
            using (var portal = new PortalRun())
            {
                // The portal is stopped before the program starts so that the first page load
                // fails. Starting it again then checks the retry and the later load.
                portal.Stop();
                using (var app = new AppRun(Printer, portal: portal).Start())
                {
                    Assert.True(app.WaitLog("Portaal laden mislukt: CannotConnect"), app.Log);
                    portal.Start();
                    Assert.True(app.WaitLog("Portaal opnieuw proberen."), app.Log);
                    Assert.True(app.WaitLog("Portaal geladen."), app.Log);
                    app.Cmd("kruisje");
                    Assert.True(app.WaitLog("Venster verborgen naar het systeemvak"), app.Log);
                    app.Cmd("venster", "webstatus");
                    Assert.True(app.WaitLog(@"\[test\] web: klaar=True; pagina=True; bron=" + portal.Url + "/portaal; gedempt=True; zichtbaar=True"), app.Log);
                }
            }
        }

        [Fact] // 4
        public void NewOrderRingsUntilAccepted()
        {
            using (var portal = new PortalRun())
            using (var app = LoggedIn(portal))
            {
                Assert.True(app.WaitLog("Verbinding in orde."), app.Log);
                // Place returns the new order's id. The name, kind and amount expected in the log
                // come from the order PortalRun places.
                long id = portal.Place();
                Assert.True(app.WaitLog(@"Nieuwe bestelling #" + id + @" \(Kebab Demo, afhalen, € 15,00\)"), app.Log);
                Assert.True(app.WaitLog(@"BEL gestart: 1 bestelling\(en\) wachten."), app.Log);
                Assert.Contains("Pictogram: oranje (bestelling)", app.Log);
                // SetStatus returns the HTTP status of the portal's answer.
                Assert.Equal(200, portal.SetStatus(id, "geaccepteerd"));
                Assert.True(app.WaitLog("Bel gestopt: alle bestellingen geaccepteerd."), app.Log);
            }
        }

        [Fact] // 5
        public void QuietSilencesTheBellForAWhile()
        {
            using (var portal = new PortalRun())
            using (var app = LoggedIn(portal))
            {
                portal.Place();
                Assert.True(app.WaitLog("BEL gestart"), app.Log);
                app.Cmd("stil");
                // The 3 s comes from JALSATOR_SILENCE_SECONDS set by AppRun.
                Assert.True(app.WaitLog(@"Even stil gekozen: geluid uit tot .* \(3 s\)"), app.Log);
                Assert.True(app.WaitLog(@"Even stil is voorbij en er wachten nog 1 bestelling\(en\): bel klinkt weer."), app.Log);
                // A count of 2 means the alarm started once before the quiet period and once again
                // after it.
                Assert.True(app.WaitLog("ALARMGELUID START", 2), app.Log);
            }
        }

        [Fact] // 6
        public void AcceptsAutomaticallyAndStopsWhenSomeoneElseWasFirst()
        {
            using (var portal = new PortalRun())
            using (var app = LoggedIn(portal, "{\"automatisch_accepteren\":true,\"standaard_minuten\":25,\"uitleg_gezien\":true}"))
            {
                long id = portal.Place();
                Assert.True(app.WaitLog("AUTO-ACCEPTEREN: #" + id + " geaccepteerd."), app.Log);
                Assert.Contains("klaar over 25 min", app.Log);
                var o = portal.Order(id);
                Assert.Equal("geaccepteerd", o["status"]);
                // The 25 minutes come from standaard_minuten in this test's settings.
                Assert.Equal(25, Convert.ToInt32(o["minuten"]));
                Assert.True(AppRun.Until(() => portal.Output.Contains("betaald -> geaccepteerd (25 min)  (apparaat: JalsatorWindows/1.0.2 AUTO ")), portal.Output);

                // The page marks the next order klaar just before the program's own accept arrives.
                app.Cmd("js (function(f){window.fetch=function(u,o){if(o&&o.method==='POST'){var b=JSON.parse(o.body);b.status='klaar';"
                    + "return f(u,{method:'POST',headers:o.headers,body:JSON.stringify(b)}).then(function(){return f(u,o);});}return f(u,o);};return 'ok';})(window.fetch)");
                // The wrapper keeps the original fetch as f. For a POST it first sends a copy of
                // the body with status set to klaar, and only then the real request, so the real
                // request meets a finished order. The script's value is logged as JSON, hence the
                // quoted ok.
                Assert.True(app.WaitLog("js-uitslag: \"ok\""), app.Log);
                long id2 = portal.Place();
                Assert.True(app.WaitLog("AUTO-ACCEPTEREN: #" + id2 + @" niet geaccepteerd: bestelling is al klaar \(iemand was waarschijnlijk sneller\)."), app.Log);
                // Three seconds are about three poll periods at 1 s, enough for a retry to show.
                // Exactly one accept attempt for id2 must be logged.
                Thread.Sleep(3000);
                Assert.Single(Regex(app.Log, "bestelling #" + id2 + " .* wordt geaccepteerd"));
            }
        }

        [Fact] // 7
        public void PrintsEachReceiptOnceAndRetriesAPrinterProblem()
        {
            using (var portal = new PortalRun())
            using (var app = LoggedIn(portal))
            {
                long id = portal.Place();
                Assert.True(app.WaitLog("BEL gestart"), app.Log);
                portal.SetStatus(id, "geaccepteerd");
                Assert.True(app.WaitLog("BON afgedrukt: #" + id + @" \(Kebab Demo\) op 'Bonprinter'"), app.Log);
                Assert.Contains("#" + id, Receipt(app, 1));

                File.WriteAllText(Path.Combine(app.Printers, "Bonprinter", "status"), "paper-out");
                long id2 = portal.Place();
                Assert.True(app.WaitLog("Nieuwe bestelling #" + id2), app.Log);
                portal.SetStatus(id2, "geaccepteerd");
                Assert.True(app.WaitLog("BON NIET AFGEDRUKT #" + id2 + ": printer 'Bonprinter': het papier is op"), app.Log);
                File.Delete(Path.Combine(app.Printers, "Bonprinter", "status"));
                Assert.True(app.WaitLog("BON afgedrukt: #" + id2), app.Log);
                Assert.Contains("#" + id2, Receipt(app, 2));

                Assert.True(app.Exit());
                app.Start();
                // The count is 2 because the first run's line is still in the log.
                Assert.True(app.WaitLog("Verbinding in orde.", 2), app.Log);
                Thread.Sleep(3000);
                // After the restart no third job may appear, so receipts already printed are
                // remembered across runs.
                Assert.False(File.Exists(Job(app, 3)));
            }
        }

        [Fact] // 8
        public void TestReceiptGoesToTheChosenPrinter()
        {
            using (var app = new AppRun().Start())
            {
                app.Cmd("testbon");
                Assert.True(app.WaitLog(@"\[test\] testbon uitslag: er is nog geen printer gekozen"), app.Log);
                File.WriteAllText(Path.Combine(app.Data, "instellingen.json"), Printer);
                // The settings are reloaded before the test receipt is asked for, and the command
                // lines run in that order.
                app.Cmd("instellingen-herladen", "testbon");
                Assert.True(app.WaitLog(@"\[test\] testbon uitslag: gelukt"), app.Log);
                Assert.Contains("TESTBON Jalsator", Receipt(app, 1));
            }
        }

        [Fact] // 9
        public void WatchesTheConnectionAndTheLogin()
        {
            using (var portal = new PortalRun())
            using (var app = new AppRun(Printer, portal: portal))
            {
                // LoginProfile returns the session that Logout later needs.
                string session = portal.LoginProfile(app);
                app.Start();
                Assert.True(app.WaitLog("Verbinding in orde."), app.Log);
                portal.Stop();
                // The 5 s comes from JALSATOR_OFFLINE_AFTER_SECONDS.
                Assert.True(app.WaitLog("GEEN VERBINDING langer dan 5 s"), app.Log);
                portal.Start();
                Assert.True(app.WaitLog("Verbinding hersteld."), app.Log);
                portal.Logout(session);
                Assert.True(app.WaitLog("Niet ingelogd in het portaal"), app.Log);
                session = portal.LoginProfile(app);
                // The count of two comes from the account PortalRun logs in with.
                Assert.True(app.WaitLog(@"Ingelogd in het portaal \(2 zaak/zaken\)."), app.Log);

                // An account without zaken: the page answers the zaak list as the portal would.
                portal.Logout(session);
                Assert.True(app.WaitLog("Niet ingelogd in het portaal", 2), app.Log);
                // The override answers requests to /api/portaal/ik with an empty zaken list and
                // passes every other request on to the original fetch.
                app.Cmd("js (function(f){window.fetch=function(u,o){if(String(u).indexOf('/api/portaal/ik')>=0)return Promise.resolve("
                    + "{status:200,text:function(){return Promise.resolve('{\"zaken\":[]}');}});return f(u,o);};return 'ok';})(window.fetch)");
                Assert.True(app.WaitLog(@"Ingelogd in het portaal \(0 zaak/zaken\)."), app.Log);
                // It is still watched: a portal that can no longer be loaded is reported.
                portal.Stop();
                // Setting href to itself reloads the page while the portal is down. The second
                // offline line may take longer, so the wait is 60 s.
                app.Cmd("js location.href=location.href");
                Assert.True(app.WaitLog("GEEN VERBINDING langer dan 5 s", 2, 60), app.Log);
            }
        }

        [Fact] // 10
        public void SettingsDialogAsksAndReloadApplies()
        {
            foreach (var answer in new[] { "ja", "nee" })
                using (var app = new AppRun())
                {
                    // The answer has to be set before Start, because Env is copied into the
                    // process only then.
                    app.Env["JALSATOR_TEST_ANTWOORD"] = answer;
                    app.Start();
                    app.Cmd("instellingen-dialoog");
                    Assert.True(app.WaitLog("automatisch beantwoord met " + answer), app.Log);
                    Assert.True(app.WaitLog(@"\[test\] chkAutoAccepteren nu: " + (answer == "ja" ? "True" : "False")), app.Log);
                }
            using (var app = new AppRun().Start())
            {
                // The settings file is rewritten while the program runs, and only the reload
                // command makes it take effect.
                File.WriteAllText(Path.Combine(app.Data, "instellingen.json"), "{\"printer\":\"Bonprinter\",\"automatisch_accepteren\":true,\"standaard_minuten\":15}");
                string shot = Path.Combine(app.Dir, "instellingen.png");
                app.Cmd("instellingen-herladen", "instellingen-foto " + shot);
                Assert.True(app.WaitLog("Instellingen opgeslagen: printer='Bonprinter', .* automatisch accepteren=AAN, standaard minuten=15"), app.Log);
                Assert.True(app.WaitLog("AUTOMATISCH ACCEPTEREN IS AANGEZET."), app.Log);
                Assert.True(app.WaitLog(@"\[test\] instellingen-foto gemaakt"), app.Log);
                // 0x89 is the first byte of the PNG signature, so the screenshot was written as a
                // PNG.
                Assert.Equal(0x89, File.ReadAllBytes(shot)[0]);
            }
        }

        [Fact] // 13
        public void KeepsAwakeAndTheScreenOnWhileRinging()
        {
            using (var portal = new PortalRun())
            using (var app = LoggedIn(portal))
            {
                Assert.True(app.WaitLog("Slaapstand voorkomen: aan."), app.Log);
                long id = portal.Place();
                Assert.True(app.WaitLog("Scherm blijft aan zolang de bel klinkt."), app.Log);
                portal.SetStatus(id, "geaccepteerd");
                Assert.True(app.WaitLog("Scherm mag weer uit."), app.Log);
                // The rewritten file holds only slaapstand_voorkomen, set to false.
                File.WriteAllText(Path.Combine(app.Data, "instellingen.json"), "{\"slaapstand_voorkomen\":false}");
                app.Cmd("instellingen-herladen");
                Assert.True(app.WaitLog("Slaapstand voorkomen: uit."), app.Log);
            }
        }

        [Fact] // 14
        public void ExplainerOpensPausesForAnOrderAndCloses()
        {
            using (var portal = new PortalRun())
            using (var app = new AppRun(Printer, portal: portal))
            {
                // The explainer address is set before Start, for the same reason as in test 10.
                app.Env["JALSATOR_UITLEG_URL"] = portal.Url + "/uitleg";
                portal.LoginProfile(app);
                app.Start();
                app.Cmd("menu-uitleg");
                Assert.True(app.WaitLog("Uitleg-video geopend in een eigen venster."), app.Log);
                Assert.True(app.WaitLog("Uitleg-pagina geladen."), app.Log);
                portal.Place();
                Assert.True(app.WaitLog("Uitleg-video gepauzeerd en venster naar de taakbalk"), app.Log);
                app.Cmd("uitleg-sluiten");
                Assert.True(app.WaitLog("Uitleg-venster gesloten."), app.Log);
            }
        }

        [Fact] // 16
        public void LogMovesAsideAboveOneMebibyte()
        {
            using (var app = new AppRun())
            {
                // 1048577 bytes is one byte over 1 MiB. At start the old log must be moved to
                // logboek.oud.txt intact, and the new log must not contain any of the x's.
                File.WriteAllText(Path.Combine(app.Data, "logboek.txt"), new string('x', 1048577));
                app.Start();
                Assert.Equal(1048577, new FileInfo(Path.Combine(app.Data, "logboek.oud.txt")).Length);
                Assert.DoesNotContain("xx", app.Log);
            }
        }

        [Fact] // 17
        public void ForeignLinksGoToTheDefaultBrowser()
        {
            using (var portal = new PortalRun())
            using (var app = new AppRun(Printer, portal: portal).Start())
            {
                Assert.True(app.WaitLog("Portaal geladen."), app.Log);
                // Both adresses point to foreign hosts. The log names only the host, and the page
                // must stay on /portaal.
                app.Cmd("js window.open('https://voorbeeld.example/route?x=1')", "js location.href='https://ander.example/'");
                Assert.True(app.WaitLog(@"\[test\] extern adres zou openen in de standaardbrowser: voorbeeld.example"), app.Log);
                Assert.True(app.WaitLog(@"\[test\] extern adres zou openen in de standaardbrowser: ander.example"), app.Log);
                app.Cmd("webstatus");
                Assert.True(app.WaitLog("bron=" + portal.Url + "/portaal;"), app.Log);
            }
        }
    }
}
