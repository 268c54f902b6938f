/*
 * Chooses the interface language once, from the saved setting or the system UI culture, and maps
 * Russian interface strings to English through a lookup table. It also declares PDFium imports for
 * page-object marks and a helper that finds a mark by name, plus the SegObj data holder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    // Строки интерфейса зашиты по-русски; на английском строка ищется в таблице,
    // неизвестная строка выходит как есть.
    static class Lng
    {
        public static bool En;

        public static void Init()
        {
            var c = Cfg.Get("Язык", "");
            // An empty setting falls back to the OS UI language: Russian only for "ru", English
            // for anything else.
            if (c == "") c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
            En = c == "en";
        }

        public static string Code { get { return En ? "en" : "ru"; } }

        static Dictionary<string, string> map;

        /// <summary>
        /// In Russian mode, or for null input, the string is returned unchanged.
        /// </summary>
        public static string T(string ru)
        {
            if (!En || ru == null) return ru;
            // The table is created lazily, with ordinal keys, on the first English lookup.
            if (map == null) map = new Dictionary<string, string>(4096, StringComparer.Ordinal);
            string v;
            if (map.TryGetValue(ru, out v)) return v;
            // Строка с пробелами по краям ищется без них, края сохраняются.
            var trim = ru.Trim();
            if (trim.Length > 0 && trim.Length < ru.Length && map.TryGetValue(trim, out v))
            {
                // For example, "  Открыть " with a match for "Открыть" returns the translation
                // with the two leading spaces and one trailing space kept.
                int i = ru.IndexOf(trim, StringComparison.Ordinal);
                return ru.Substring(0, i) + v + ru.Substring(i + trim.Length);
            }
            return ru;
        }
    }

    // Метки объектов страницы в PDFium.
    static class PfMarks
    {
        const string L = "pdfium";
        public const string Under = "CPUnder";

        [DllImport(L, EntryPoint = "FPDFPageObj_AddMark")]
        public static extern nint FPDFPageObj_AddMark(nint o, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(L, EntryPoint = "FPDFPageObj_CountMarks")]
        public static extern int FPDFPageObj_CountMarks(nint o);

        [DllImport(L, EntryPoint = "FPDFPageObj_GetMark")]
        public static extern nint FPDFPageObj_GetMark(nint o, uint index);

        [DllImport(L, EntryPoint = "FPDFPageObjMark_GetName")]
        public static extern int FPDFPageObjMark_GetName(nint mark, byte[] buf, uint len, out uint outLen);

        [DllImport(L, EntryPoint = "FPDFPageObj_RemoveMark")]
        public static extern int FPDFPageObj_RemoveMark(nint o, nint mark);

        // Метка с данным именем или ноль, если её нет. Имя приходит в UTF-16 с нулём в конце.
        public static nint FindMark(nint o, string name)
        {
            // Returns the first mark whose name matches exactly; null mark handles are skipped.
            int count = FPDFPageObj_CountMarks(o);
            for (int i = 0; i < count; i++)
            {
                nint mark = FPDFPageObj_GetMark(o, (uint)i);
                if (mark == IntPtr.Zero) continue;
                var buf = new byte[256];
                uint len;
                // len counts bytes including the terminator. Decoding is capped at the 256-byte
                // buffer, and TrimEnd removes the trailing zero before the comparison.
                if (FPDFPageObjMark_GetName(mark, buf, (uint)buf.Length, out len) != 0 && len >= 2
                    && System.Text.Encoding.Unicode.GetString(buf, 0, (int)Math.Min(len, 256u)).TrimEnd('\0') == name)
                    return mark;
            }
            return IntPtr.Zero;
        }
    }

    class SegObj
    {
        public int Id;
        public bool Stamp;
        public double Cy;
        public double Cx;
        public double R;
        public double Mu;
        public double Sd;
        public double Ml;
        public double Sl;
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;
        public string Label;
        public List<int> Px;
    }
}
