using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public string FilePassword { get { throw new NotImplementedException("Protection"); } }
        public bool Restricted { get { throw new NotImplementedException("Protection"); } }
        public byte[] ToBytesNoSecurity() { throw new NotImplementedException("Protection"); }
    }
}
