// Part of the WebView2 stand-in: HTTP requests (redirects followed) with the profile's cookies,
// kept in curl's cookie-jar format and read and written at each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    static class Net
    {
        internal sealed class Reply
        {
            public Uri Url;
            public int Status;
            public string Body;
            public string Error;
            public CoreWebView2WebErrorStatus ErrorStatus;
        }

        static readonly object JarLock = new object();

        public static Reply Send(CoreWebView2 core, string method, Uri url, Dictionary<string, string> headers, string body)
        {
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) })
                {
                    // At most ten hops are followed, then the reply fails with Unknown. Chromium,
                    // which WebView2 runs on, follows up to twenty redirects.
                    for (int hop = 0; hop < 10; hop++)
                    {
                        var req = new HttpRequestMessage(new HttpMethod(method), url);
                        req.Headers.TryAddWithoutValidation("User-Agent", core.Settings.UserAgent);
                        string cookies;
                        lock (JarLock) cookies = Jar.Header(core.Env.CookieFile, url);
                        if (cookies.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", cookies);
                        string type = "text/plain;charset=UTF-8";
                        if (headers != null)
                            foreach (var h in headers)
                            {
                                if (string.Equals(h.Key, "content-type", StringComparison.OrdinalIgnoreCase)) type = h.Value;
                                else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                            }
                        if (body != null && method != "GET")
                        {
                            req.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
                            req.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                        }
                        using (var resp = client.SendAsync(req).Result)
                        {
                            IEnumerable<string> set;
                            if (resp.Headers.TryGetValues("Set-Cookie", out set)) lock (JarLock) Jar.Store(core.Env.CookieFile, url, set);
                            int status = (int)resp.StatusCode;
                            if (status >= 300 && status < 400 && resp.Headers.Location != null)
                            {
                                url = new Uri(url, resp.Headers.Location);
                                if (status == 303 || method == "POST" && status < 307) { method = "GET"; body = null; }
                                continue;
                            }
                            return new Reply { Url = url, Status = status, Body = resp.Content.ReadAsStringAsync().Result };
                        }
                    }
                }
                return Failed(url, CoreWebView2WebErrorStatus.Unknown);
            }
            catch (Exception ex)
            {
                var status = CoreWebView2WebErrorStatus.ConnectionAborted;
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    if (e is System.Threading.Tasks.TaskCanceledException || e is TimeoutException) status = CoreWebView2WebErrorStatus.Timeout;
                    var we = e as WebException;
                    var se = e as SocketException;
                    if (we != null && we.Status == WebExceptionStatus.ConnectFailure || se != null && se.SocketErrorCode == SocketError.ConnectionRefused)
                        status = CoreWebView2WebErrorStatus.CannotConnect;
                    else if (we != null && we.Status == WebExceptionStatus.NameResolutionFailure || se != null && se.SocketErrorCode == SocketError.HostNotFound)
                        status = CoreWebView2WebErrorStatus.HostNameNotResolved;
                    else if (we != null && we.Status == WebExceptionStatus.Timeout || se != null && se.SocketErrorCode == SocketError.TimedOut)
                        status = CoreWebView2WebErrorStatus.Timeout;
                }
                return Failed(url, status);
            }
        }

        static Reply Failed(Uri url, CoreWebView2WebErrorStatus status)
        {
            return new Reply { Url = url, Error = "Failed to fetch", ErrorStatus = status };
        }

    }

    // curl's cookie jar: domain, subdomains, path, secure, expiry (0 = session), name, value;
    // "#HttpOnly_" before the domain marks an HttpOnly cookie.
    static class Jar
    {
        sealed class Cookie
        {
            public string Domain, Path, Name, Value;
            public bool Sub, Secure, HttpOnly;
            public long Expires;
        }

        static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        static List<Cookie> Load(string file)
        {
            var list = new List<Cookie>();
            if (!File.Exists(file)) return list;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw;
                bool httpOnly = line.StartsWith("#HttpOnly_");
                if (httpOnly) line = line.Substring(10);
                else if (line.StartsWith("#")) continue;
                string[] f = line.Split('\t');
                if (f.Length < 7) continue;
                long exp;
                long.TryParse(f[4], out exp);
                list.Add(new Cookie { Domain = f[0], Sub = f[1] == "TRUE", Path = f[2], Secure = f[3] == "TRUE", Expires = exp, Name = f[5], Value = f[6], HttpOnly = httpOnly });
            }
            return list;
        }

        static bool Matches(Cookie c, Uri u)
        {
            string d = c.Domain.TrimStart('.');
            bool host = string.Equals(u.Host, d, StringComparison.OrdinalIgnoreCase)
                || c.Sub && u.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase);
            // The path test is a plain prefix test, so a cookie for /ab is also sent to /abc.
            // Browsers match paths only at a slash boundary.
            return host && u.AbsolutePath.StartsWith(c.Path) && (!c.Secure || u.Scheme == Uri.UriSchemeHttps)
                && (c.Expires == 0 || c.Expires > Now);
        }

        public static string Header(string file, Uri u)
        {
            var parts = new List<string>();
            foreach (var c in Load(file)) if (Matches(c, u)) parts.Add(c.Name + "=" + c.Value);
            return string.Join("; ", parts.ToArray());
        }

        public static void Store(string file, Uri u, IEnumerable<string> setCookies)
        {
            var list = Load(file);
            foreach (string sc in setCookies)
            {
                string[] parts = sc.Split(';');
                int eq = parts[0].IndexOf('=');
                if (eq <= 0) continue;
                string dir = u.AbsolutePath.Substring(0, u.AbsolutePath.LastIndexOf('/') + 1).TrimEnd('/');
                var c = new Cookie { Name = parts[0].Substring(0, eq).Trim(), Value = parts[0].Substring(eq + 1).Trim(), Domain = u.Host, Path = dir.Length == 0 ? "/" : dir };
                bool gone = false;
                for (int i = 1; i < parts.Length; i++)
                {
                    string a = parts[i].Trim(), key = a, val = "";
                    int e = a.IndexOf('=');
                    if (e >= 0) { key = a.Substring(0, e).Trim(); val = a.Substring(e + 1).Trim(); }
                    key = key.ToLowerInvariant();
                    DateTime when;
                    long secs;
                    if (key == "path" && val.StartsWith("/")) c.Path = val;
                    else if (key == "domain" && val.Length > 0) { c.Domain = "." + val.TrimStart('.'); c.Sub = true; }
                    else if (key == "secure") c.Secure = true;
                    else if (key == "httponly") c.HttpOnly = true;
                    else if (key == "max-age" && long.TryParse(val, out secs)) { c.Expires = Now + secs; gone = secs <= 0; }
                    else if (key == "expires" && DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                    {
                        c.Expires = (long)(when - new DateTime(1970, 1, 1)).TotalSeconds;
                        gone = c.Expires <= Now;
                    }
                }
                list.RemoveAll(o => o.Name == c.Name && o.Path == c.Path && string.Equals(o.Domain.TrimStart('.'), c.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
                if (!gone) list.Add(c);
            }
            var sb = new StringBuilder("# Netscape HTTP Cookie File\n");
            foreach (var c in list)
                sb.Append((c.HttpOnly ? "#HttpOnly_" : "") + c.Domain + "\t" + (c.Sub ? "TRUE" : "FALSE") + "\t" + c.Path + "\t"
                    + (c.Secure ? "TRUE" : "FALSE") + "\t" + c.Expires + "\t" + c.Name + "\t" + c.Value + "\n");
            File.WriteAllText(file, sb.ToString());
        }
    }
}
