using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public List<int> PagesWithoutText() { throw new NotImplementedException("Hot folder"); }
        public static byte[] ImagesPdf(List<Jpeg> pages, bool a4) { throw new NotImplementedException("Hot folder"); }

        public class Jpeg { public byte[] Data; public int W, H, Rot; }
    }
}
