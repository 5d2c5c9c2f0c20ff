/*
 * Loads the saved keys into a set for fast lookup and a list that keeps insertion order, and the
 * two always hold the same keys. Add appends one line per new key. Once the count passes the cap,
 * Add drops the oldest keys and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObraNor
{
    // Wat deze computer al geprint heeft. Bewaart de laatste 2000 sleutels om bonnen
    // na een herstart niet dubbel af te drukken. Formaat: één regel per sleutel,
    // "<sleutel>|<wanneer>", oudste eerst bewaard.
    class PrintedStore
    {
        const int Max = 2000;
        readonly string path;
        readonly HashSet<string> set = new HashSet<string>();
        readonly List<string> order = new List<string>();

        public PrintedStore(string path)
        {
            this.path = path;
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int p = line.IndexOf('|');
                        // The text before the first '|' is the key, and a line without '|' is used
                        // whole. Blank and duplicate keys are skipped so the set and the list stay
                        // in step.
                        string key = (p > 0 ? line.Substring(0, p) : line).Trim();
                        if (key.Length > 0 && set.Add(key)) order.Add(key);
                    }
                }
            }
            catch (Exception ex) { Log.W("afgedrukt.txt lezen mislukt (" + ex.GetType().Name + ")."); }
        }

        public bool Has(string key) { return set.Contains(key); }
        public int Count { get { return set.Count; } }

        public void Add(string key)
        {
            // A key already present returns at once and writes nothing.
            if (!set.Add(key)) return;
            order.Add(key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // For example, adding the 2001st key removes the single oldest key, rebuilds the
                // set from the remaining 2000 and rewrites the file. The rewrite stores bare keys
                // without timestamps, which the constructor also accepts. Memory is updated even
                // when the file write then fails.
                if (order.Count > Max)
                {
                    order.RemoveRange(0, order.Count - Max);
                    set.Clear();
                    foreach (string k in order) set.Add(k);
                    File.WriteAllLines(path, order.ToArray(), Encoding.UTF8);
                }
                else File.AppendAllText(path, key + "|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex) { Log.W("afgedrukt.txt bijwerken mislukt (" + ex.GetType().Name + ")."); }
        }
    }
}
