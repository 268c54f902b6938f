/*
 * Loads a Russian word list once, on first demand, from a gzip-compressed UTF-8 file named
 * «Словарь.gz» in the executable's folder, and caches it for the rest of the run. It also offers
 * the normalisation callers apply to a word before looking it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PdfEditor
{
    /// <summary>
    /// Словарь русского языка из файла «Словарь.gz» рядом с программой.
    /// </summary>
    internal static class RuDict
    {
        /// <summary>
        /// Cached word set; stays null when the file is missing or unreadable.
        /// </summary>
        static HashSet<string> set;
        /// <summary>
        /// Set on the first access whatever the outcome, so a missing or broken file is never
        /// retried; later calls return the cached null.
        /// </summary>
        static bool tried = false;
        static readonly object gate = new object();

        /// <summary>Приведение слова к словарному виду: нижний регистр, ё=е.</summary>
        public static string Norm(string w)
        {
            // Lowers case first so that 'Ё' becomes 'ё' and is then replaced, e.g. "Ёлка" becomes
            // "елка".
            return w.ToLowerInvariant().Replace('ё', 'е');
        }

        /// <summary>Набор слов: загружается при первом обращении; если файла нет — null.</summary>
        public static HashSet<string> Words
        {
            get
            {
                // The lock makes concurrent first calls load the file only once.
                lock (gate)
                {
                    if (tried) return set;
                    tried = true;
                    try
                    {
                        string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Словарь.gz");
                        if (!File.Exists(path)) return null;
                        // Ordinal comparison means lookups match exactly, and file lines are
                        // stored unchanged, so only words in the file's own form are found.
                        HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
                        using (FileStream fs = File.OpenRead(path))
                        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                        using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                                if (line.Length > 0) s.Add(line);
                        }
                        set = s;
                    }
                    catch { set = null; }
                    return set;
                }
            }
        }
    }
}
