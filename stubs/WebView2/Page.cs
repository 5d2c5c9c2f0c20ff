// Part of the WebView2 stand-in: one page's script context in Jint, with window, location,
// localStorage (per origin), fetch (a real HTTP request with the profile's cookies),
// chrome.webview.postMessage, window.open and navigation by location.href. No DOM.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core
{
    sealed class Page
    {
        /// <summary>
        /// Setting any location part other than href is ignored in this stub, unlike a browser,
        /// where setting hash, pathname or search also navigates. The fetch response here has only
        /// status, ok and text(), with no json() or headers. localStorage lacks clear, key and
        /// length.
        /// </summary>
        const string Prelude = @"(function(g, h){
  g.window = g;
  var loc = {};
  ['href','origin','protocol','host','hostname','port','pathname','search','hash'].forEach(function(k){
    Object.defineProperty(loc, k, { enumerable: true, get: function(){ return h.Loc(k); },
      set: function(v){ if (k === 'href') h.Go(String(v)); } });
  });
  Object.defineProperty(g, 'location', { get: function(){ return loc; }, set: function(v){ h.Go(String(v)); } });
  g.localStorage = {
    getItem: function(k){ return h.GetItem(String(k)); },
    setItem: function(k, v){ h.SetItem(String(k), String(v)); },
    removeItem: function(k){ h.SetItem(String(k), null); } };
  g.chrome = { webview: { postMessage: function(m){ h.PostMessage(typeof m === 'string' ? m : null); } } };
  g.open = function(u){ h.Open(String(u)); return null; };
  g.fetch = function(u, o){
    o = o || {};
    return new Promise(function(resolve, reject){
      h.Fetch(String(u), String(o.method || 'GET'), JSON.stringify(o.headers || {}), o.body == null ? null : String(o.body),
        function(err, status, text){
          if (err !== null) { reject(new TypeError(err)); return; }
          resolve({ status: status, ok: status >= 200 && status < 300,
            text: function(){ return Promise.resolve(text); } });
        });
    });
  };
  g.__json = function(v){ return JSON.stringify(v); };
})(this, __host);";

        readonly CoreWebView2 core;
        readonly Engine js = new Engine();
        public readonly Uri Url;

        public Page(CoreWebView2 core, Uri url)
        {
            this.core = core;
            Url = url;
            js.SetValue("__host", new Host(this));
            js.Execute(Prelude);
        }

        string Origin { get { return Url.IsAbsoluteUri && Url.Scheme.StartsWith("http") ? Url.GetLeftPart(UriPartial.Authority) : "null"; } }

        public string Evaluate(string script)
        {
            try
            {
                JsValue v = js.Evaluate(script);
                js.Advanced.ProcessTasks();
                JsValue s = js.Invoke("__json", v);
                return s.IsString() ? s.AsString() : "null";
            }
            catch (Exception) { return "null"; }
        }

        Uri Resolve(string url) { return new Uri(Url, url); }

        // What the page's scripts reach of the browser.
        public sealed class Host
        {
            readonly Page p;
            internal Host(Page p) { this.p = p; }

            public string Loc(string part)
            {
                Uri u = p.Url;
                switch (part)
                {
                    case "origin": return p.Origin;
                    case "protocol": return u.Scheme + ":";
                    case "host": return u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port;
                    case "hostname": return u.Host;
                    case "port": return u.IsDefaultPort ? "" : u.Port.ToString();
                    case "pathname": return u.AbsolutePath;
                    case "search": return u.Query;
                    case "hash": return u.Fragment;
                    default: return u.AbsoluteUri;
                }
            }

            // A navigation goes through NavigationStarting, after the running script.
            public void Go(string url)
            {
                string target = p.Resolve(url).AbsoluteUri;
                p.core.Post(() => { if (p.core.Current == p) p.core.Navigate(target); });
            }

            Dictionary<string, string> Store
            {
                get
                {
                    Dictionary<string, string> d;
                    if (!p.core.Env.Storage.TryGetValue(p.Origin, out d)) p.core.Env.Storage[p.Origin] = d = new Dictionary<string, string>();
                    return d;
                }
            }

            public string GetItem(string key) { string v; return Store.TryGetValue(key, out v) ? v : null; }
            public void SetItem(string key, string value) { if (value == null) Store.Remove(key); else Store[key] = value; }

            /// <summary>
            /// A message that is not a string reaches the host as null text here, whereas WebView2
            /// delivers any JSON-serializable value, readable through WebMessageAsJson.
            /// </summary>
            public void PostMessage(string text)
            {
                string source = p.Url.AbsoluteUri;
                p.core.Post(() => p.core.Message(source, text));
            }

            public void Open(string url)
            {
                string target = p.Resolve(url).AbsoluteUri;
                p.core.Post(() => p.core.NewWindow(target));
            }

            public void Fetch(string url, string method, string headersJson, string body, JsValue callback)
            {
                Uri target = p.Resolve(url);
                var headers = new Dictionary<string, string>();
                foreach (var kv in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(headersJson))
                    headers[kv.Key] = Convert.ToString(kv.Value);
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    var r = Net.Send(p.core, method.ToUpperInvariant(), target, headers, body);
                    p.core.Post(() =>
                    {
                        if (p.core.Current != p) return;   // the page is gone
                        if (r.Error != null) p.js.Invoke(callback, r.Error, 0, null);
                        else p.js.Invoke(callback, null, r.Status, r.Body);
                        p.js.Advanced.ProcessTasks();
                    });
                });
            }
        }
    }
}
