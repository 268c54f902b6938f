using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal static class RedactFind
    {
        public static string[] Names { get { throw new NotImplementedException("Redaction"); } }
        public class Hit { public int Page; public List<RectangleF> Rects = new List<RectangleF>(); }
        public static List<Hit> Find(PdfDoc doc, bool[] kinds, string word, Func<int, int, bool> step) { throw new NotImplementedException("Redaction"); }
    }

    internal static class PdfToWord
    {
        public static WordResult Convert(PdfDoc doc, string file, WordOptions o, Func<int, int, bool> step) { throw new NotImplementedException("Export"); }
    }

    internal static class PdfToExcel
    {
        public static int Convert(PdfDoc doc, string file, bool sheetPerPage, string book, Func<int, int, bool> step) { throw new NotImplementedException("Export"); }
    }
}
