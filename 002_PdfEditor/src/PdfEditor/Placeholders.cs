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
}
