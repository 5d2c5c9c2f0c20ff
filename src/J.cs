/*
 * Wraps one shared JavaScriptSerializer to read and write JSON as nested Dictionary<string,
 * object> values. Parse returns null for empty, invalid or non-object text. Get walks a chain of
 * keys, and Str, Long, Bool and List turn the loosely typed values the serializer produces into
 * plain types. When a value does not fit, they return null, 0, false or an empty list instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ObraNor
{
    static class J
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large documents are not rejected by the
        /// serializer's default size limit.
        /// </summary>
        static readonly JavaScriptSerializer ser = MakeSer();

        static JavaScriptSerializer MakeSer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static Dictionary<string, object> Parse(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                // A top-level JSON array or scalar parses successfully but is not a dictionary, so
                // "as" turns it into null.
                return ser.DeserializeObject(s) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        public static string Ser(object o)
        {
            return ser.Serialize(o);
        }

        public static object Get(Dictionary<string, object> d, params string[] path)
        {
            object cur = d;
            foreach (string p in path)
            {
                Dictionary<string, object> m = cur as Dictionary<string, object>;
                // For example, Get(d, "a", "b") on {"a":5} returns null, because 5 is not a
                // dictionary that can hold "b".
                if (m == null || !m.ContainsKey(p)) return null;
                cur = m[p];
            }
            return cur;
        }

        public static string Str(Dictionary<string, object> d, params string[] path)
        {
            object v = Get(d, path);
            return v == null ? null : Convert.ToString(v);
        }

        public static long Long(object o)
        {
            if (o == null) return 0;
            try
            {
                if (o is string) { long v; return long.TryParse((string)o, out v) ? v : 0; }
                // Doubles are rounded, not truncated: 2.6 gives 3.
                if (o is double) return (long)Math.Round((double)o);
                if (o is decimal) return (long)Math.Round((decimal)o);
                // Other numeric types are converted directly; an overflow or an unconvertible type
                // throws and ends up as 0.
                return Convert.ToInt64(o);
            }
            catch { return 0; }
        }

        public static bool Bool(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            // Only the exact lowercase "true" or "1" count as true, so "True" or "yes" give false.
            if (o is string) return (string)o == "true" || (string)o == "1";
            return Long(o) != 0;
        }

        public static List<object> List(object o)
        {
            var r = new List<object>();
            IEnumerable e = o as IEnumerable;
            // Strings are excluded because a string is itself IEnumerable of chars and would
            // otherwise become a list of characters.
            if (e == null || o is string) return r;
            foreach (object x in e) r.Add(x);
            return r;
        }
    }
}
