using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public void PasteObj(int page, ObjClip clip, RectangleF r) { throw new NotImplementedException("Pictures"); }
    }
}
