using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public void InsertBytes(byte[] pdf, int at) { throw new NotImplementedException("Document tools"); }
        public int[] SplitToFiles(string baseName, bool pagesInName, List<(int, int)> groups, long limit, Func<int, int, bool> step) { throw new NotImplementedException("Document tools"); }
        public long PagesSize(int[] pages) { throw new NotImplementedException("Document tools"); }
        public int ToA4(List<int> pages, bool enlarge, float marginMm) { throw new NotImplementedException("Document tools"); }
    }
}
