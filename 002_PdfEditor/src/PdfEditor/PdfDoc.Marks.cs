using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public void AddHighlight(int page, List<RectangleF> rects, Color c, int kind) { throw new NotImplementedException("Marks and notes"); }
        public void AddNote(int page, PointF pt, string text) { throw new NotImplementedException("Marks and notes"); }
        public int NoteAt(int page, PointF pt) { throw new NotImplementedException("Marks and notes"); }
        public void DeleteNote(int page, int index) { throw new NotImplementedException("Marks and notes"); }
        public bool RemoveMarkAt(int page, PointF pt) { throw new NotImplementedException("Marks and notes"); }
    }
}
