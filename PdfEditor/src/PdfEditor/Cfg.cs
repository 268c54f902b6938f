/*
 * Keeps key=value settings in one process-wide dictionary, read lazily from a text file in the
 * data folder. Every Get and Set takes the shared lock and goes through Map(), which rereads the
 * file when the data-folder path changes. Set changes the dictionary and then rewrites the whole
 * file, escaping backslashes and line breaks in a way that Unescape reverses on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PdfEditor
{
    /// <summary>
    /// Настройки — простой текстовый файл «Настройки.ini» в папке данных: строка «ключ=значение».
    /// Перевод строки и обратная косая черта в значении записываются как \n и \\.
    /// </summary>
    internal static class Cfg
    {
        static readonly object gate = new object();
        /// <summary>
        /// Null until the first Get or Set; loadedFrom holds the path it was read from, so Map can
        /// tell when the file must be read again.
        /// </summary>
        static Dictionary<string, string> map;
        static string loadedFrom;

        /// <summary>
        /// Built on every call from App.DataDir, so Map sees a change of data folder at once.
        /// </summary>
        public static string FilePath { get { return Path.Combine(App.DataDir, "Настройки.ini"); } }

        public static string Get(string key, string def)
        {
            lock (gate) { string v; return Map().TryGetValue(key, out v) ? v : def; }
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                // Null is stored as an empty string, so the escaping below never meets null.
                Map()[key] = value ?? "";
                var sb = new StringBuilder();
                foreach (var kv in map)
                    sb.Append(kv.Key).Append('=').Append(kv.Value.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n")).Append('\n');
                try
                {
                    Directory.CreateDirectory(App.DataDir);
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    // The text is written to a .tmp file first and then moved over the target. A
                    // write that fails part way leaves the previous settings file untouched.
                    File.Move(tmp, FilePath, true);
                }
                catch (Exception e) { Log.Write("настройки: " + e.Message); }
            }
        }

        // Файл читается один раз; если папка данных сменилась (тесты), — заново.
        static Dictionary<string, string> Map()
        {
            string path = FilePath;
            if (map != null && loadedFrom == path) return map;
            map = new Dictionary<string, string>();
            loadedFrom = path;
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        // Lines with no '=' or with an empty key are skipped. A key that appears
                        // twice keeps its later value.
                        if (i <= 0) continue;
                        map[line.Substring(0, i)] = Unescape(line.Substring(i + 1));
                    }
            }
            catch (Exception e) { Log.Write("настройки: " + e.Message); }
            return map;
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash takes the next character literally, except that n becomes a line
                // break; a lone backslash at the end is kept. For example the stored x\\n (x, two
                // backslashes, n) gives x\n, a backslash followed by n, not a line break.
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? '\n' : s[i]); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
