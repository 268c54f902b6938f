using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PdfEditor
{
    /// <summary>Всё, что Windows-проект берёт у операционной системы, — здесь своими руками.</summary>
    internal static class Application
    {
        /// <summary>
        /// When Environment.ProcessPath is null it falls back to a fixed name in
        /// AppContext.BaseDirectory, so callers that take its directory still get the program
        /// folder.
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                string p = Environment.ProcessPath;
                return p != null ? p : Path.Combine(AppContext.BaseDirectory, "calmevik");
            }
        }
    }

    /// <summary>Размер экрана; под Linux неизвестен.</summary>
    internal static class LinuxInfo
    {
        public static string Screen = "?";
    }

    /// <summary>Функции, которым под Linux нечего подставить, падают PlatformNotSupportedException.</summary>
    internal static class LinuxTodo
    {
        public static void Fail(string what)
        {
            throw new PlatformNotSupportedException("CalmeVik для Linux: ещё не перенесено — " + what);
        }
        /// <summary>
        /// Lets a call stand where a value is expected, e.g. return
        /// LinuxTodo.Fail&lt;int&gt;("..."); the non-generic Fail always throws, so the default(T)
        /// return is never reached.
        /// </summary>
        public static T Fail<T>(string what)
        {
            Fail(what);
            return default(T);
        }
    }

    /// <summary>Сопоставление экранных названий начертаний шрифтам TrueType системы (fontconfig).</summary>
    internal static class LinuxFonts
    {
        /// <summary>
        /// Maps the key "lowercased family|class|bold|italic" to the font file path (Key) and the
        /// family reported back (Value); locked on itself.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, string>> cache = new Dictionary<string, KeyValuePair<string, string>>();
        /// <summary>
        /// Set when starting fc-match throws Win32Exception, e.g. because the program cannot be
        /// found; from then on FcMatch returns null at once and Find skips to the folder scan.
        /// </summary>
        private static bool noFc;

        /// <summary>
        /// Returns a .ttf path and sets used to its family, or to the file name without extension
        /// when none is reported; throws if the system has no .ttf at all.
        /// </summary>
        public static string Find(string family, bool bold, bool italic, out string used)
        {
            string f = (family ?? "").ToLowerInvariant();
            // Classified by substrings: "Courier New" gives mono, "Georgia" gives serif, "Sans
            // Serif" gives sans because it also contains "sans", and an empty or unknown name
            // gives sans.
            string cls = f.Contains("courier") || f.Contains("mono") || f.Contains("consolas") ? "mono"
                       : f.Contains("times") || f.Contains("roman") || (f.Contains("serif") && !f.Contains("sans")) || f.Contains("georgia") || f.Contains("cambria") || f.Contains("garamond") || f.Contains("bookman") ? "serif" : "sans";
            // Example: bold Courier New gives "courier new|mono|True|False".
            string key = f + "|" + cls + "|" + bold + "|" + italic;
            KeyValuePair<string, string> hit;
            lock (cache) if (cache.TryGetValue(key, out hit)) { used = hit.Value; return hit.Key; }

            // Семейства Microsoft Core Fonts в системе может не быть — за ними совместимые замены.
            var wants = new List<string>();
            if (f.Length > 0) wants.Add(family);
            if (cls == "serif") wants.AddRange(new[] { "Times New Roman", "PT Astra Serif", "Liberation Serif", "DejaVu Serif", "serif" });
            else if (cls == "mono") wants.AddRange(new[] { "Courier New", "Liberation Mono", "DejaVu Sans Mono", "monospace" });
            else wants.AddRange(new[] { "Arial", "PT Astra Sans", "Liberation Sans", "PT Sans", "DejaVu Sans", "sans-serif" });

            string style = (bold ? ":bold" : "") + (italic ? ":italic" : "");
            foreach (string w in wants)
            {
                string file = FcMatch(w + style, out used);
                // The styled pattern is asked for first; for a regular request style is empty, so
                // no second call is made.
                if (file == null && style.Length > 0) file = FcMatch(w, out used);   // начертание могло не найтись среди начертаний семейства — вместо него любое из семейства
                // The first hit is cached, so later calls with the same key skip fc-match and the
                // folder scan.
                if (file != null) { if (used == null) used = Path.GetFileNameWithoutExtension(file); Remember(key, file, used); return file; }
                if (noFc) break;   // fontconfig отсутствует — дальше спрашивать бессмысленно
            }

            // fontconfig не помог — ищем файлы шрифтов сами по известным именам.
            string[] known = cls == "serif" ? new[] { "liberationserif", "ptastraserif", "dejavuserif" }
                           : cls == "mono"  ? new[] { "liberationmono", "dejavusansmono" }
                           :                  new[] { "liberationsans", "ptastrasans", "ptsans", "dejavusans" };
            var pool = new List<string>();
            // Searched recursively, including a fonts folder beside the program; a missing HOME
            // becomes "/", and unreadable folders are skipped by the empty catch.
            string[] fontDirs = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/", ".local/share/fonts"), Path.Combine(AppContext.BaseDirectory, "fonts") };
            foreach (string dir in fontDirs)
                try { if (Directory.Exists(dir)) pool.AddRange(Directory.GetFiles(dir, "*.ttf", SearchOption.AllDirectories)); } catch { }
            string want = (bold ? "bold" : "") + (italic ? "italic" : "");
            foreach (string prefer in known)
            {
                // Matches simplified names by prefix: "LiberationSans-BoldItalic.ttf" becomes
                // "liberationsansbolditalic", which starts with "liberationsans".
                var cand = pool.Where(delegate(string x)
                {
                    string b = Path.GetFileNameWithoutExtension(x).ToLowerInvariant().Replace("-", "").Replace("_", "");
                    return b.StartsWith(prefer);
                }).ToList();
                if (cand.Count == 0) continue;
                // Exact style by suffix: for bold only, "liberationsansbold" ends with "bold" but
                // "liberationsansbolditalic" does not; with no style, "regular" is sought.
                string pick = cand.FirstOrDefault(delegate(string x) { return Simple(x).EndsWith(want.Length == 0 ? "regular" : want); });
                if (pick == null) pick = cand.OrderBy(delegate(string x) { return x.Length; }).First();   // короче — базовое начертание: Regular вместо Condensed и Narrow
                used = Path.GetFileNameWithoutExtension(pick);
                Remember(key, pick, used);
                return pick;
            }
            // Last resort: the first .ttf in enumeration order, whatever its class or style.
            if (pool.Count > 0) { used = Path.GetFileNameWithoutExtension(pool[0]); Remember(key, pool[0], used); return pool[0]; }
            throw new Exception("в системе нет шрифтов TrueType (.ttf) — установите пакет fonts-liberation (в РЕД ОС и Альт — liberation-fonts)");
        }

        private static string Simple(string path)
        {
            return Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Replace("-", "").Replace("_", "");
        }

        private static void Remember(string key, string file, string fam)
        {
            lock (cache) cache[key] = new KeyValuePair<string, string>(file, fam);
        }

        /// <summary>fc-match «шаблон» с указанием, что годится только TrueType; вернёт путь к файлу и его семейство (или null).</summary>
        private static string FcMatch(string pattern, out string family)
        {
            family = null;
            if (noFc) return null;
            try
            {
                // Prints the file path, a newline and the first family name; the
                // :fontformat=TrueType suffix limits the match to TrueType.
                using (Process p = Process.Start(new ProcessStartInfo("fc-match") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                    ArgumentList = { "-f", "%{file}\\n%{family[0]}", pattern + ":fontformat=TrueType" } }))
                {
                    string outp = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so the child cannot stall on a
                    // full pipe; the wait is then capped at three seconds.
                    p.WaitForExit(3000);
                    string[] ln = outp.Split('\n');
                    string file = ln.Length > 0 ? ln[0].Trim() : "";
                    // Empty output, a missing file or any extension other than .ttf returns null,
                    // so Find moves to the next name.
                    if (file.Length == 0 || !File.Exists(file) || !file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) return null;
                    family = ln.Length > 1 && ln[1].Trim().Length > 0 ? ln[1].Trim() : null;
                    return file;
                }
            }
            catch (System.ComponentModel.Win32Exception) { noFc = true; return null; }
            catch { return null; }
        }
    }

    /// <summary>Результат распознавания текста в сканах.</summary>
    internal static class WinOcr
    {
        public class Result
        {
            public string Error, Have = "";
            public bool NoLang, NoWinRT, NoEnglish;
            public string Missed;
            public List<string> TimedOut = new List<string>();
        }
    }

    /// <summary>Клавиши-модификаторы, как в Windows.</summary>
    [Flags]
    internal enum Keys { None = 0, Shift = 65536, Control = 131072, Alt = 262144 }
}
