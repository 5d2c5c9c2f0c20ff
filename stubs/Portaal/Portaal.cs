// Stand-in for the restaurant portal, for running Jalsator on a machine without it: a small HTTP
// server on the address and port of its command line, with the account and zaken of portaal.json
// beside it. It answers what Jalsator calls, and what the portal's other users do so that those
// calls have something to answer:
//   GET  /portaal                              the portal's page (plain HTML)
//   GET  /uitleg                               a plain page with a video (the explainer site)
//   POST /api/login {email,wachtwoord}         staff log in: a session cookie
//   POST /api/logout                           staff log out
//   POST /api/z/{slug}/bestellen {...}         a customer places a paid order
//   GET  /api/portaal/ik                       the logged-in account's zaken
//   GET  /api/portaal/z/{slug}/bestellingen    a zaak's orders
//   POST /api/portaal/z/{slug}/bestelling {id,actie:"status",status,minuten}   a status change
// Each change is printed on the console with the device from the request's User-Agent. With a
// third argument, the orders and sessions are kept in that file across restarts.
//   mono Portaal.exe 127.0.0.1 8470 [state.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Portaal
{
    /// <summary>
    /// Requests are handled one at a time: the listener loop takes each context and runs Handle
    /// under a single lock. Handle routes by method and path segments, checks the session cookie
    /// against the stored session list on the portal routes, and answers through Send. Sessions and
    /// orders sit in one dictionary, which is written to the state file after a successful login,
    /// the logout of a known session, a new order or a real status change. The account and zaken
    /// are read from portaal.json at start and do not change.
    /// </summary>
    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly object Lock = new object();
        static Dictionary<string, object> account;
        static readonly List<Dictionary<string, object>> zaken = new List<Dictionary<string, object>>();
        static Dictionary<string, object> state;
        static string stateFile;

        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("gebruik: Portaal.exe ADRES POORT [toestand.json]"); return 2; }
            var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portaal.json")));
            account = (Dictionary<string, object>)data["account"];
            foreach (var z in (System.Collections.ArrayList)data["zaken"]) zaken.Add((Dictionary<string, object>)z);
            stateFile = args.Length > 2 ? args[2] : null;
            state = stateFile != null && File.Exists(stateFile)
                ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile)) : null;
            if (state == null)
                state = new Dictionary<string, object> { { "sessies", new System.Collections.ArrayList() }, { "bestellingen", new System.Collections.ArrayList() } };

            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + args[0] + ":" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Portaal luistert op http://" + args[0] + ":" + args[1] + "/");
            while (true)
            {
                var ctx = listener.GetContext();
                try { lock (Lock) Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("fout: " + ex.Message); Send(ctx, 500, "{\"fout\":\"serverfout\"}"); }
            }
        }

        static System.Collections.ArrayList Sessions { get { return (System.Collections.ArrayList)state["sessies"]; } }
        static System.Collections.ArrayList Orders { get { return (System.Collections.ArrayList)state["bestellingen"]; } }

        static IEnumerable<Dictionary<string, object>> OrdersOf(Dictionary<string, object> zaak)
        {
            foreach (Dictionary<string, object> o in Orders) if ((string)o["zaak"] == (string)zaak["slug"]) yield return o;
        }

        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        static void Save() { if (stateFile != null) File.WriteAllText(stateFile, Json.Serialize(state)); }

        static void Change(HttpListenerRequest req, string what)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + what + "  (apparaat: " + (req.UserAgent ?? "onbekend") + ")");
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string[] p = path.Split('/');
            string body = "";
            if (req.HasEntityBody) using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();

            if (req.HttpMethod == "GET" && path == "/portaal")
            { SendHtml(ctx, "<h1>Restaurantportaal</h1><p>Log in met je e-mailadres en wachtwoord.</p>"); return; }
            if (req.HttpMethod == "GET" && path == "/uitleg")
            { SendHtml(ctx, "<h1>Zo werk je met Jalsator</h1><video src=\"uitleg.mp4\" controls></video>"); return; }
            if (req.HttpMethod == "POST" && path == "/api/login") { Login(ctx, Parse(body)); return; }
            if (req.HttpMethod == "POST" && path == "/api/logout")
            {
                string s = Session(req);
                if (s != null) { Sessions.Remove(s); Save(); Change(req, "uitgelogd"); }
                ctx.Response.AppendHeader("Set-Cookie", "sessie=; Path=/; Max-Age=0");
                Send(ctx, 200, "{\"ok\":true}");
                return;
            }
            // /api/z/{slug}/bestellen: een klant bestelt en betaalt.
            if (req.HttpMethod == "POST" && p.Length == 5 && p[1] == "api" && p[2] == "z" && p[4] == "bestellen")
            { Place(ctx, Zaak(p[3]), Parse(body)); return; }

            if (p.Length < 4 || p[1] != "api" || p[2] != "portaal") { Send(ctx, 404, "{\"fout\":\"niet gevonden\"}"); return; }
            if (Session(req) == null) { Send(ctx, 401, "{\"fout\":\"niet ingelogd\"}"); return; }
            if (req.HttpMethod == "GET" && path == "/api/portaal/ik")
            {
                var list = new List<object>();
                foreach (var z in zaken) list.Add(new Dictionary<string, object> { { "slug", z["slug"] }, { "naam", z["naam"] } });
                Send(ctx, 200, Json.Serialize(new Dictionary<string, object> { { "zaken", list } }));
                return;
            }
            var zaak = p.Length == 6 && p[3] == "z" ? Zaak(p[4]) : null;
            if (zaak == null) { Send(ctx, 404, "{\"fout\":\"niet gevonden\"}"); return; }
            if ((bool)zaak["onboarding"]) { Send(ctx, 403, "{\"fout\":\"onboarding\"}"); return; }
            if (req.HttpMethod == "GET" && p[5] == "bestellingen")
            {
                var list = new List<object>();
                foreach (var o in OrdersOf(zaak)) list.Add(o);
                Send(ctx, 200, Json.Serialize(new Dictionary<string, object> { { "bestellingen", list }, { "nu", Now() } }));
                return;
            }
            if (req.HttpMethod == "POST" && p[5] == "bestelling") { SetStatus(ctx, zaak, Parse(body)); return; }
            Send(ctx, 404, "{\"fout\":\"niet gevonden\"}");
        }

        static Dictionary<string, object> Parse(string body)
        {
            try { return Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null; }

        static Dictionary<string, object> Zaak(string slug)
        {
            foreach (var z in zaken) if ((string)z["slug"] == slug) return z;
            return null;
        }

        static string Session(HttpListenerRequest req)
        {
            var c = req.Cookies["sessie"];
            return c != null && Sessions.Contains(c.Value) ? c.Value : null;
        }

        static void Login(HttpListenerContext ctx, Dictionary<string, object> d)
        {
            if (Str(d, "email") != (string)account["email"] || Str(d, "wachtwoord") != (string)account["wachtwoord"])
            { Send(ctx, 401, "{\"fout\":\"e-mailadres of wachtwoord klopt niet\"}"); return; }
            string s = Guid.NewGuid().ToString("N");
            Sessions.Add(s);
            Save();
            Change(ctx.Request, "ingelogd: " + account["email"]);
            ctx.Response.AppendHeader("Set-Cookie", "sessie=" + s + "; Path=/; HttpOnly");
            Send(ctx, 200, "{\"ok\":true}");
        }

        static void Place(HttpListenerContext ctx, Dictionary<string, object> zaak, Dictionary<string, object> d)
        {
            if (zaak == null) { Send(ctx, 404, "{\"fout\":\"niet gevonden\"}"); return; }
            if ((bool)zaak["onboarding"]) { Send(ctx, 403, "{\"fout\":\"onboarding\"}"); return; }
            long id = 1, totaal = 0, now = Now();
            foreach (var o in OrdersOf(zaak)) id = Math.Max(id, Convert.ToInt64(o["id"]) + 1);
            var regels = d.ContainsKey("regels") ? d["regels"] as System.Collections.ArrayList : null;
            if (regels == null || regels.Count == 0) { Send(ctx, 400, "{\"fout\":\"geen regels\"}"); return; }
            foreach (Dictionary<string, object> r in regels) totaal += Convert.ToInt64(r["totaal"]);
            string modus = Str(d, "modus") == "bezorgen" ? "bezorgen" : "afhalen";
            var order = new Dictionary<string, object> {
                { "id", id }, { "zaak", zaak["slug"] }, { "status", "betaald" }, { "modus", modus },
                { "totaal", totaal }, { "bezorgkosten", 0 }, { "servicekosten", 0 }, { "code", null },
                { "betaald_op", now }, { "bijgewerkt", now }, { "klaar_om", null }, { "minuten", null },
                { "tijd", Str(d, "tijd") ?? "Zo snel mogelijk" }, { "opmerking", Str(d, "opmerking") },
                { "adres", modus == "bezorgen" ? Str(d, "adres") : null }, { "test", d.ContainsKey("test") && Convert.ToBoolean(d["test"]) },
                { "klant", d.ContainsKey("klant") ? d["klant"] : null }, { "regels", regels } };
            Orders.Add(order);
            Save();
            Change(ctx.Request, zaak["slug"] + " #" + id + ": besteld en betaald (" + totaal + " cent)");
            Send(ctx, 200, Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "id", id } }));
        }

        static void SetStatus(HttpListenerContext ctx, Dictionary<string, object> zaak, Dictionary<string, object> d)
        {
            string status = Str(d, "status");
            if (Str(d, "actie") != "status" || (status != "geaccepteerd" && status != "klaar" && status != "geweigerd"))
            { Send(ctx, 400, "{\"fout\":\"onbekende actie\"}"); return; }
            long id = d.ContainsKey("id") ? Convert.ToInt64(d["id"]) : 0;
            Dictionary<string, object> order = null;
            foreach (var o in OrdersOf(zaak)) if (Convert.ToInt64(o["id"]) == id) order = o;
            if (order == null) { Send(ctx, 404, "{\"fout\":\"bestelling niet gevonden\"}"); return; }
            string was = (string)order["status"];
            if (was == status) { Send(ctx, 200, "{\"ok\":true,\"al\":true}"); return; }
            if (was == "klaar" || was == "geweigerd")
            { Send(ctx, 409, Json.Serialize(new Dictionary<string, object> { { "fout", "bestelling is al " + was } })); return; }
            long now = Now();
            order["status"] = status;
            order["bijgewerkt"] = now;
            string extra = "";
            if (status == "geaccepteerd")
            {
                long min = d.ContainsKey("minuten") ? Convert.ToInt64(d["minuten"]) : 0;
                if (min <= 0) min = 30;
                order["minuten"] = min;
                order["klaar_om"] = now + min * 60000;
                extra = " (" + min + " min)";
            }
            Save();
            Change(ctx.Request, zaak["slug"] + " #" + id + ": " + was + " -> " + status + extra);
            Send(ctx, 200, "{\"ok\":true}");
        }

        static void SendHtml(HttpListenerContext ctx, string inner)
        {
            Send(ctx, 200, "<!doctype html><html lang=\"nl\"><head><meta charset=\"utf-8\"><title>Portaal</title></head><body>" + inner + "</body></html>", "text/html; charset=utf-8");
        }

        static void Send(HttpListenerContext ctx, int status, string text, string type = "application/json; charset=utf-8")
        {
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
            catch { }
        }
    }
}
