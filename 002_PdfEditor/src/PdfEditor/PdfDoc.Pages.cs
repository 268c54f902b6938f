using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public void Rotate(int[] pages, int delta) { throw new NotImplementedException("Page tools"); }
        public void Delete(int[] pages) { throw new NotImplementedException("Page tools"); }
        public bool Move(int[] pages, int dest) { throw new NotImplementedException("Page tools"); }
        public void InsertBlank(int at, float w, float h) { throw new NotImplementedException("Page tools"); }
        public int Insert(string path, int at) { throw new NotImplementedException("Page tools"); }
        public void Extract(int[] pages, string path) { throw new NotImplementedException("Page tools"); }
    }
}
