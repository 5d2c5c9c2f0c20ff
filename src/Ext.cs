/*
 * Opens http and https links in the default browser and turns a string into a double-quoted script
 * literal that can be embedded in an HTML page.
 */
using System;
using System.Text;

namespace ObraNor
{
    internal static class Ext
    {
        public static void Open(string url)
        {
            try
            {
                Uri u;
                if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                { Log.W("Link met een ander soort adres genegeerd."); return; }
                if (Cfg.TestMode) { Log.W("[test] extern adres zou openen in de standaardbrowser: " + u.Host); return; }
                // UseShellExecute lets the shell pass the address to the registered browser
                // instead of running it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                Log.W("Extern adres geopend in de standaardbrowser: " + u.Host);
            }
            catch (Exception ex) { Log.W("Extern adres openen mislukt: " + ex.GetType().Name); }
        }

        public static string JsStr(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c < 0x20 || c == 0x7f || c == '<' || c == '>' || c == '&' || c == '\'' || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
