using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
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

    internal static class PdfToWord
    {
        public static WordResult Convert(PdfDoc doc, string file, WordOptions o, Func<int, int, bool> step) { throw new NotImplementedException("Export"); }
    }

    internal static class PdfToExcel
    {
        public static int Convert(PdfDoc doc, string file, bool sheetPerPage, string book, Func<int, int, bool> step) { throw new NotImplementedException("Export"); }
    }
}
