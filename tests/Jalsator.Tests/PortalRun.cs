/*
 * Starts the Portaal stub under mono as a child process on a free loopback port, then drives it
 * over HTTP as staff and customers would. Start blocks until the process prints that it is
 * listening. Every request goes through Request, which gets a fresh cookie jar holding only the
 * given session cookie. Call then reads status and body even for error statuses. Login, Place,
 * SetStatus and Order use the fixed Slug, and SetStatus and Order log in again on every call. The
 * portal keeps its state in a temp directory that Dispose deletes after killing the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace ObraNor.Tests
{
    // The portal stand-in (stubs/Portaal) on a free port of 127.0.0.1, and its other users:
    // staff logging in and out and changing a status, customers placing orders.
    sealed class PortalRun : IDisposable
    {
        public const string Slug = "kebab-demo";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly int Port;
        /// <summary>
        /// Holds toestand.json, which is passed to the portal as its state file, so every PortalRun
        /// starts from its own empty state.
        /// </summary>
        readonly string dir = CoreTests.TempDir("portaal");
        /// <summary>
        /// Appended on the process's output event thread and read by Output on the test thread,
        /// hence the lock on both sides.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        Process proc;

        public PortalRun()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
            // portal can bind that same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Start();
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string Output { get { lock (output) return output.ToString(); } }

        public void Start()
        {
            // Arguments are the executable path, host, port and state file, with both paths quoted
            // so spaces survive.
            var psi = new ProcessStartInfo("mono", "\"" + CoreTests.Built("stubs/Portaal", "Portaal.exe") + "\" 127.0.0.1 " + Port + " \"" + Path.Combine(dir, "toestand.json") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            proc = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine so no line is missed; a null Data
            // marks the end of the stream.
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            if (!AppRun.Until(() => Output.Contains("luistert op"), 20)) throw new Exception("portal did not start");
        }

        /// <summary>
        /// All exceptions are swallowed, so stopping an exited process or stopping twice never
        /// breaks Dispose.
        /// </summary>
        public void Stop() { try { proc.Kill(); proc.WaitForExit(5000); } catch { } }

        HttpWebRequest Request(string method, string path, object body, string session)
        {
            var req = (HttpWebRequest)WebRequest.Create(Url + path);
            req.Method = method;
            req.UserAgent = "portaal-test";
            // A new container per request keeps cookies from leaking between calls, and it also
            // makes resp.Cookies readable in Login.
            req.CookieContainer = new CookieContainer();
            if (session != null) req.CookieContainer.Add(new Cookie("sessie", session, "/", "127.0.0.1"));
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(body));
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            return req;
        }

        public int Call(string method, string path, object body, string session, out string answer)
        {
            var req = Request(method, path, body, session);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream()))
            {
                answer = r.ReadToEnd();
                return (int)resp.StatusCode;
            }
        }

        public string Login()
        {
            var req = Request("POST", "/api/login", new Dictionary<string, object> { { "email", "eigenaar@kebab-demo.test" }, { "wachtwoord", "demo1234" } }, null);
            // There is no catch here, so a rejected login throws, and a missing sessie cookie
            // fails on .Value.
            using (var resp = (HttpWebResponse)req.GetResponse()) return resp.Cookies["sessie"].Value;
        }

        // Logs the program's browser profile in, as curl would with its cookie jar.
        public string LoginProfile(AppRun app)
        {
            string session = Login();
            string web = Path.Combine(app.Data, "WebView2Data");
            Directory.CreateDirectory(web);
            // Netscape cookie-jar line, tab-separated: domain marked #HttpOnly_, no subdomains,
            // path /, not secure, expiry 0, name, value.
            File.WriteAllText(Path.Combine(web, "cookies.txt"), "#HttpOnly_127.0.0.1\tFALSE\t/\tFALSE\t0\tsessie\t" + session + "\n");
            return session;
        }

        public void Logout(string session) { string a; Call("POST", "/api/logout", null, session, out a); }

        public long Place()
        {
            string a;
            Call("POST", "/api/z/" + Slug + "/bestellen", new Dictionary<string, object> {
                { "klant", new Dictionary<string, object> { { "naam", "Test Klant" }, { "tel", "0612345678" } } },
                { "regels", new object[] { new Dictionary<string, object> { { "aantal", 2 }, { "naam", "Durum" }, { "totaal", 1500 } } } } }, null, out a);
            // Convert.ToInt64 accepts whichever integer type the serializer produced for the id.
            return Convert.ToInt64(Json.Deserialize<Dictionary<string, object>>(a)["id"]);
        }

        public int SetStatus(long id, string status)
        {
            string a;
            // Returns the HTTP status, so tests can check a rejected status change as well as an
            // accepted one.
            return Call("POST", "/api/portaal/z/" + Slug + "/bestelling", new Dictionary<string, object> { { "id", id }, { "actie", "status" }, { "status", status }, { "minuten", 20 } }, Login(), out a);
        }

        public Dictionary<string, object> Order(long id)
        {
            string a;
            Call("GET", "/api/portaal/z/" + Slug + "/bestellingen", null, Login(), out a);
            // JavaScriptSerializer yields an ArrayList for JSON arrays and a Dictionary for
            // objects. Returns the first order with a matching id, or null if none matches.
            foreach (Dictionary<string, object> o in (System.Collections.ArrayList)Json.Deserialize<Dictionary<string, object>>(a)["bestellingen"])
                if (Convert.ToInt64(o["id"]) == id) return o;
            return null;
        }

        public void Dispose() { Stop(); try { Directory.Delete(dir, true); } catch { } }
    }
}
