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

    internal class StampLib
    {
        public static StampLib Office { get { throw new NotImplementedException("Pictures"); } }
        public List<StampLayout> All = new List<StampLayout>();
        public StampLayout Current { get; set; }
        public void Load() { throw new NotImplementedException("Pictures"); }
    }

    internal class StampLayout { public string Name; public float WidthPt, HeightPt; public List<StampLine> Lines = new List<StampLine>(); }
    internal class StampLine { public string Text; }
    internal class StampData { public DateTime Date; public string Number, Owner, Title, Org; }
    internal static class StampLayouts
    {
        public static Bitmap Render(StampLayout l, StampData d, int w, int h) { throw new NotImplementedException("Pictures"); }
    }
}
