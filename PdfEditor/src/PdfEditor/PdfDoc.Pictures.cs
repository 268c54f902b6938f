/*
 * Pastes a bitmap onto a page as a PDF image object that fills rectangle r. The GDI+ bitmap is
 * read row by row into a packed 32-bit buffer and scanned for any non-opaque pixel, which decides
 * between PDFium's BGRA and BGRx formats. The buffer is then copied into a PDFium bitmap, attached
 * to a new image object and placed by a matrix from the page map. The PDFium bitmap and the page
 * are released in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>
        /// Поставить на лист картинку clip.Bmp (подпись, штамп, вставленная картинка): объект-изображение
        /// заполняет r — экранные пункты листа, поворот учтён. Прозрачность картинки сохраняется (SMask).
        /// </summary>
        public void PasteObj(int page, ObjClip clip, RectangleF r)
        {
            var b = clip.Bmp;
            if (clip.Type != 3 || b == null) LinuxTodo.Fail("вставка скопированного объекта");
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr fb = IntPtr.Zero;
            try
            {
                int w = b.Width, h = b.Height;
                var bd = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var px = new byte[w * 4 * h];
                // Rows are copied one at a time because Stride can be wider than w * 4, so px ends
                // up packed with no padding.
                try { for (int y = 0; y < h; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, px, y * w * 4, w * 4); }
                finally { b.UnlockBits(bd); }
                // Непрозрачная картинка (фото, скан) идёт без маски: BGRx; с прозрачностью — BGRA, PDFium делает SMask.
                bool alpha = false;
                // In Format32bppArgb memory order every fourth byte is alpha; the scan stops at
                // the first value below 255.
                for (int i = 3; i < px.Length && !alpha; i += 4) alpha = px[i] != 255;
                fb = Pdfium.FPDFBitmap_CreateEx(w, h, alpha ? 4 : 3, IntPtr.Zero, 0);
                if (fb == IntPtr.Zero) throw new Exception("слишком большая картинка");
                IntPtr dst = Pf.FPDFBitmap_GetBuffer(fb);
                int stride = Pf.FPDFBitmap_GetStride(fb);
                // Both formats use 4 bytes per pixel, so the same w * 4 bytes per row are copied,
                // now placed at the PDFium bitmap's own stride.
                for (int y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, dst + y * stride, w * 4);
                IntPtr img = Pdfium.FPDFPageObj_NewImageObj(Doc);
                // If the bitmap cannot be attached, the image object is destroyed here because it
                // is not yet on any page.
                if (Pf.FPDFImageObj_SetBitmap(new[] { pg }, 1, img, fb) == 0)
                {
                    Pf.FPDFPageObj_Destroy(img);
                    throw new Exception("картинка не вставилась");
                }
                // Единичный квадрат картинки → участок r листа (верх картинки — к верху листа на экране).
                var m = Map(pg).UnitTo(r);
                Pdfium.FPDFImageObj_SetMatrix(img, m[0], m[1], m[2], m[3], m[4], m[5]);
                Pdfium.FPDFPage_InsertObject(pg, img);
                if (Pdfium.FPDFPage_GenerateContent(pg) == 0) throw new Exception("лист не записался");
            }
            finally
            {
                // The PDFium bitmap is released whether or not the paste succeeded; the image
                // object keeps its own data once SetBitmap has succeeded.
                if (fb != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(fb);
                Pdfium.FPDF_ClosePage(pg);
            }
        }
    }

    internal static partial class Pf
    {
        /// <summary>
        /// Takes the pages array with its count, the image object and the PDFium bitmap; a zero
        /// result means failure.
        /// </summary>
        [DllImport(L)] public static extern int FPDFImageObj_SetBitmap(IntPtr[] pages, int count, IntPtr img, IntPtr bmp);
    }
}
