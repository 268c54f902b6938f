using System;
using System.Collections.Generic;

namespace PdfEditor;

/// <summary>
/// Общие правила для имён файлов документов при сдаче.
/// </summary>
internal static class SubmitRun
{
    /// <summary>Убирают из названия документа всё, что не годится для имени файла.
    /// Подряд идущие пробелы сводятся к одному, точки в конце отбрасываются.</summary>
    public static string Clean(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Null becomes empty. Invalid characters turn into spaces rather than vanishing, so the
        // words on either side stay apart.
        foreach (char ch in (s ?? "").Trim())
        {
            bool bad = Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), ch) >= 0;
            sb.Append(bad ? ' ' : ch);
        }
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ")
                                                   .Trim().TrimEnd('.');
    }

    /// <summary>Обрезать до n символов так, чтобы осталось что-то понятное.</summary>
    public static string Trim(string s, int n)
    {
        if (s.Length > n)
        {
            s = s.Substring(0, n);
            int p = s.LastIndexOf(' ');
            // Cut back to the last space only if that keeps more than 60% of n. With n = 74, a
            // space at 50 is used, but a space at 40 leaves the mid-word cut.
            if (p > n * 0.6) s = s.Substring(0, p);
            // Висящие в конце предлоги и союзы ничего не значат
            bool drop = true;
            // Repeats because dropping one trailing word can expose punctuation or another listed
            // word. "… от №" loses both.
            while (drop)
            {
                drop = false;
                s = s.TrimEnd(' ', '.', ',', '—', '-', ':', ';', '(');
                int sp = s.LastIndexOf(' ');
                if (sp > 0 && Array.IndexOf(new[] { "от", "№", "и", "с", "на", "по", "о", "об",
                    "к", "в", "для", "из", "при", "за" },
                        s.Substring(sp + 1).ToLowerInvariant()) >= 0)
                { s = s.Substring(0, sp); drop = true; }
            }
        }
        // Cyrillic takes two UTF-8 bytes, so the 2n cap fits n such letters, never exceeding 160
        // bytes.
        while (s.Length > 1 &&
               System.Text.Encoding.UTF8.GetByteCount(s) > Math.Min(160, n * 2))
            s = s.Substring(0, s.Length - 1);
        return s;
    }

    /// <summary>Имя файла при сдаче: «КЛАПАН ручной · № Т-31 от 28.07.26 на 2 л.pdf».</summary>
    public static string FileName(string title, int pages, bool sheets)
    {
        string pg = sheets ? " на " + pages + " л" : "";
        // With pages = 2, pg is " на 2 л" (7 chars), so the stem gets 85 − 4 − 7 = 74.
        int stemMax = 85 - ".pdf".Length - pg.Length;
        if (stemMax < 8) stemMax = 8;
        string stem = Trim(Clean(title), stemMax);

        string name = stem + pg + ".pdf";
        // The page suffix and extension also count toward 85 chars and 160 bytes, and punctuation
        // left at the cut is trimmed again.
        while (stem.Length > 1 && (name.Length > 85
            || System.Text.Encoding.UTF8.GetByteCount(name) > 160))
        { stem = stem.Substring(0, stem.Length - 1).TrimEnd(' ', '.', ',', '—', '-', ':', ';', '('); name = stem + pg + ".pdf"; }
        return name;
    }

    /// <summary>Имя файла, которого ещё нет среди уже выбранных, — иначе два вложения
    /// на папку с одинаковыми названиями перезаписали бы друг друга.</summary>
    public static string Unique(string folder, string fileName, List<string> used)
    {
        string path = System.IO.Path.Combine(folder, fileName);
        if (!Used(path, used)) return path;

        string stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        string ext  = System.IO.Path.GetExtension(fileName);
        // The first duplicate becomes "name (2).pdf". The stem shrinks so the suffix fits the same
        // limits.
        for (int n = 2; n < 1000; n++)
        {
            string suffix = " (" + n + ")";
            string s = stem;
            while (s.Length > 1 && ((s + suffix + ext).Length > 85
                || System.Text.Encoding.UTF8.GetByteCount(s + suffix + ext) > 160))
                s = s.Substring(0, s.Length - 1).TrimEnd();
            path = System.IO.Path.Combine(folder, s + suffix + ext);
            if (!Used(path, used)) return path;
        }
        return path;
    }

    private static bool Used(string path, List<string> used)
    {
        // Only paths in the list count. The folder on disk is not checked, and case is ignored.
        foreach (var u in used) if (string.Equals(u, path, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Низкое ли разрешение: число в начале строки уровня — dpi,
    /// меньше 200 считается низким.</summary>
    public static bool LowDpi(string level)
    {
        if (string.IsNullOrEmpty(level)) return false;
        int i = 0;
        while (i < level.Length && char.IsDigit(level[i])) i++;
        // "150 dpi" gives true and "300dpi" false. No leading digit, or digits too long for int,
        // gives false.
        return i > 0 && int.TryParse(level.Substring(0, i), out int v) && v < 200;
    }
}
