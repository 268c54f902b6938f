using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        public RedactResult RedactChecked(Dictionary<int, List<RectangleF>> byPage, Color fill) { throw new NotImplementedException("Redaction"); }

        public class RedactResult { public List<int> AsImage = new List<int>(), FailPages = new List<int>(); public string Left, Why; }
    }
}
