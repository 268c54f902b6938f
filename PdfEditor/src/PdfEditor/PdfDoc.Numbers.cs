/*
 * Writes a caption, such as a page number, on each listed page in the embedded Arial font, at one
 * of six spots chosen by place. The font is loaded once and closed after all pages are done. Each
 * page is loaded, gets one black text object, has its content rebuilt and is closed again.
 */
using System;
using System.Drawing;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>
        /// Номера страниц: text(i) — надпись листа i, place — номер места в PageNumbers.Places, size — кегль,
        /// margin — отступ от края листа в пунктах. Шрифт системы встраивается, кириллица в надписях — тоже.
        /// </summary>
        public void AddPageNumbers(int[] pages, Func<int, string> text, int place, float size, float margin)
        {
            IntPtr font = LoadSystemFont("Arial", false, false, out _);
            try
            {
                foreach (int i in pages)
                {
                    string s = text(i);
                    // Pages whose caption is null or empty are left untouched.
                    if (string.IsNullOrEmpty(s)) continue;
                    IntPtr pg = Pdfium.FPDF_LoadPage(Doc, i);
                    if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                    try
                    {
                        var map = Map(pg);
                        SizeF ps = Pages[i];
                        float w;
                        IntPtr t = NewText(font, s, size, out w);
                        // place % 3 picks the column and place < 3 picks the edge. Example: place
                        // 4 centres the text at x = (Width - w) / 2 and sets y = Height - margin -
                        // size * Descent.
                        int col = place % 3;
                        float x = col == 0 ? margin : col == 1 ? (ps.Width - w) / 2 : ps.Width - margin - w;
                        float y = place < 3 ? margin + size * Ascent : ps.Height - margin - size * Descent;
                        PutText(t, map, x, y, 1);
                        Pf.FPDFPageObj_SetFillColor(t, 0, 0, 0, 255);
                        Pdfium.FPDFPage_InsertObject(pg, t);
                        Pdfium.FPDFPage_GenerateContent(pg);
                    }
                    finally { Pdfium.FPDF_ClosePage(pg); }
                }
            }
            finally { Pf.FPDFFont_Close(font); }
        }
    }
}
