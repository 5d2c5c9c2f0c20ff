/*
 * Appends timestamped lines to logboek.txt in the data folder. Past 1 MiB the file is rotated to
 * logboek.oud.txt, so at most two log files exist. A lock serialises writers within the process,
 * and every error is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace ObraNor
{
    static class Log
    {
        static readonly object L = new object();

        public static void W(string msg)
        {
            try
            {
                lock (L)
                {
                    Directory.CreateDirectory(Cfg.DataDir);
                    string path = Path.Combine(Cfg.DataDir, "logboek.txt");
                    var fi = new FileInfo(path);
                    // 1048576 bytes is 1 MiB. Any earlier old file is deleted first, because
                    // File.Move does not overwrite.
                    if (fi.Exists && fi.Length > 1048576)
                    {
                        string oud = Path.Combine(Cfg.DataDir, "logboek.oud.txt");
                        if (File.Exists(oud)) File.Delete(oud);
                        File.Move(path, oud);
                    }
                    // Test mode adds milliseconds to the timestamp.
                    File.AppendAllText(path,
                        DateTime.Now.ToString(Cfg.TestMode ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { /* logfout mag de app nooit laten crashen */ }
        }
    }
}
