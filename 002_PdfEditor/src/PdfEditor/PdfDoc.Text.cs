using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public string AddText(int page, PointF pt, string text, float size, Color c, string family) { throw new NotImplementedException("Text"); }
        public List<PObj> LineAt(int page, RectangleF r) { throw new NotImplementedException("Text"); }
        public string LineText(int page, List<PObj> line) { throw new NotImplementedException("Text"); }
        public bool TryReplaceLine(int page, List<PObj> line, string text) { throw new NotImplementedException("Text"); }
        public void ReplaceTextLine(int page, List<PObj> line, string text, bool systemFont) { throw new NotImplementedException("Text"); }
    }
}
