using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ObraNor.Tests
{
    public class CoreTests
    {
        // The program as its own build lays it out (the WebView2 stand-in embedded, not beside it).
        internal static string Exe { get { return Built("src", "Jalsator.exe"); } }

        internal static string Built(string project, string file)
        {
            // Goes five folders up from the test output folder and then into the project's Debug
            // net48 output.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..", project, "bin/Debug/net48", file));
        }

        internal static string TempDir(string name)
        {
            // A random eight-character suffix keeps runs and tests from sharing a folder.
            string d = Path.Combine(Path.GetTempPath(), "jalsator-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void SelfTestPassesAsProcess()
        {
            string d = TempDir("zelftest");
            Directory.CreateDirectory(Path.Combine(d, "printers", "Bon"));
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" --zelftest \"" + Path.Combine(d, "uit.txt") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["WINSPOOL_DIR"] = Path.Combine(d, "printers");
            using (var p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000));
                string report = File.ReadAllText(Path.Combine(d, "uit.txt"));
                // The report is the failure message, so a failing self-test shows its own output.
                Assert.True(p.ExitCode == 0, report);
                Assert.DoesNotContain("FOUT", report);
                Assert.Contains("printers op deze pc (via EnumPrinters): Bon", report);
            }
        }

        /// <summary>
        /// ZaakNaam repeats the slug. Both times are in milliseconds.
        /// </summary>
        static Order Mk(string slug, long id, string status, long betaald, long bijgewerkt)
        {
            return new Order { Id = id, Slug = slug, ZaakNaam = slug, Status = status, BetaaldOp = betaald, Bijgewerkt = bijgewerkt };
        }

        [Fact]
        public void EngineKeepsOrdersOpenBeforeAutoAcceptSinceAndTellsZakenApart()
        {
            long now = 1764000000000;
            // Order 1 was paid 120000 ms before now, earlier than AutoAcceptSince at now minus
            // 60000, so it is left open. Order 2, paid 30000 ms before now, is accepted. Both
            // still count as waiting, so Waiting is 2.
            var st = new Settings { AutoAccept = true, AutoAcceptSince = now - 60000 };
            var eng = new OrderEngine(st, new PrintedStore(Path.Combine(TempDir("engine"), "afgedrukt.txt")));
            var r = eng.Evaluate(new List<Order> { Mk("a", 1, "betaald", now - 120000, now - 120000), Mk("a", 2, "betaald", now - 30000, now - 30000) }, now, DateTime.Now);
            Assert.Equal(2, r.Waiting);
            Assert.Equal(new long[] { 2 }, r.ToAccept.ConvertAll(o => o.Id).ToArray());
            // Same number in another zaak: a new order, accepted on its own.
            eng.AcceptStarted(r.ToAccept[0]); eng.AcceptSucceeded(r.ToAccept[0]);
            // Slug b with id 2 must count as new even though order a:2 was just accepted.
            r = eng.Evaluate(new List<Order> { Mk("b", 2, "betaald", now - 1000, now - 1000) }, now, DateTime.Now);
            Assert.Single(r.NewOrders);
            Assert.Single(r.ToAccept);
        }

        [Fact]
        public void EnginePrintQueueWaitsBehindFailedReceipt()
        {
            long now = 1764000000000;
            var t0 = new DateTime(2026, 11, 24, 12, 0, 0);
            string af = Path.Combine(TempDir("queue"), "afgedrukt.txt");
            var eng = new OrderEngine(new Settings(), new PrintedStore(af));
            eng.Evaluate(new List<Order> { Mk("a", 1, "geaccepteerd", now, now - 2000), Mk("b", 1, "geaccepteerd", now, now - 1000) }, now, t0);
            // Both orders are due at once, a before b.
            var due = eng.TakePrintDue(t0);
            Assert.Equal(new[] { "a", "b" }, due.ConvertAll(o => o.Slug).ToArray());
            eng.PrintFailed(due[0], t0);
            // After a failure, nothing is due 14 s later. At 15 s both are due again, so b stayed
            // queued behind a.
            Assert.Empty(eng.TakePrintDue(t0.AddSeconds(14)));
            due = eng.TakePrintDue(t0.AddSeconds(15));
            Assert.Equal(new[] { "a", "b" }, due.ConvertAll(o => o.Slug).ToArray());
            eng.PrintDone(due[0]);
            Assert.Equal(new[] { "b" }, eng.TakePrintDue(t0.AddSeconds(15)).ConvertAll(o => o.Slug).ToArray());
            // The printed store records the finished receipt under its slug and id.
            Assert.Contains("a:1|", File.ReadAllText(af));
        }

        [Fact]
        public void ParseGivesDefaultsForMissingFields()
        {
            Assert.Null(Order.Parse(null, "a", "A"));
            // The id arrives as the string "12", and klant is null. Within the regels, the bare
            // number 5 and the option without naam are expected to be dropped, leaving one line
            // with only mayo.
            var o = Order.Parse(J.Parse("{\"id\":\"12\",\"klant\":null,\"regels\":[{\"naam\":\"Friet\",\"opties\":[{\"naam\":\"mayo\"},{}]},5]}"), "a", "A");
            Assert.Equal(12, o.Id);
            Assert.Equal("a", o.Slug);
            Assert.Equal("A", o.ZaakNaam);
            Assert.Null(o.Status);
            Assert.Null(o.KlantNaam);
            Assert.Equal(0, o.Totaal);
            Assert.Equal(0, o.BetaaldOp);
            Assert.False(o.Test);
            Assert.Single(o.Regels);
            Assert.Equal(0, o.Regels[0].Aantal);
            Assert.Equal(new[] { "mayo" }, o.Regels[0].Opties.ToArray());
        }
    }
}
