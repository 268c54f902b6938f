using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public bool HasForm { get { throw new NotImplementedException("Forms"); } }
        public void FormMouse(int page, PointF pt, int kind, Keys mods) { throw new NotImplementedException("Forms"); }
        public void FormKey(int vk, Keys mods) { throw new NotImplementedException("Forms"); }
        public void FormChar(char c, Keys mods) { throw new NotImplementedException("Forms"); }
        public void FormPaste(string text) { throw new NotImplementedException("Forms"); }
        public string FormSelected() { throw new NotImplementedException("Forms"); }
        public void FormSelectAll() { throw new NotImplementedException("Forms"); }
        public void FormCommit() { throw new NotImplementedException("Forms"); }
    }
}
