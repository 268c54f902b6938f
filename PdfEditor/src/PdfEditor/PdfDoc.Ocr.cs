using System;
using System.Collections.Generic;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>
        /// Невидимый слой текста (режим отрисовки 3) по словам распознавания: каждое слово растянуто на свою
        /// рамку (экранные пункты), так что выделение и поиск попадают в картинку скана.
        /// </summary>
        public void AddOcrLayer(int page, List<OcrWord> words)
        {
            IntPtr font = LoadSystemFont("Arial", false, false, out _);
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            try
            {
                if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                var map = Map(pg);
                foreach (var wd in words)
                {
                    string s = (wd.Text ?? "").Trim();
                    if (s.Length == 0 || wd.Box.Width <= 0 || wd.Box.Height <= 0) continue;
                    float w;
                    IntPtr t = NewText(font, s, wd.Box.Height, out w);
                    PutText(t, map, wd.Box.Left, wd.Box.Bottom - wd.Box.Height * Descent, w > 0 ? wd.Box.Width / w : 1);
                    Pf.FPDFTextObj_SetTextRenderMode(t, 3);   // FPDF_TEXTRENDERMODE_INVISIBLE
                    Pdfium.FPDFPage_InsertObject(pg, t);
                }
                Pdfium.FPDFPage_GenerateContent(pg);
            }
            finally
            {
                if (pg != IntPtr.Zero) Pdfium.FPDF_ClosePage(pg);
                Pf.FPDFFont_Close(font);
            }
        }
    }
}
