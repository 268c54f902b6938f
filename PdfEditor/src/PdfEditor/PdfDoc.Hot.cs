using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>Листы без текста (сканы): ни одной буквы или цифры в тексте листа.</summary>
        public List<int> PagesWithoutText()
        {
            var res = new List<int>();
            for (int i = 0; i < Count; i++)
            {
                bool any = false;
                foreach (char c in GetText(i).Text) if (char.IsLetterOrDigit(c)) { any = true; break; }
                if (!any) res.Add(i);
            }
            return res;
        }


        /// <summary>
        /// PDF из JPEG: по листу на картинку, байты JPEG вкладываются как есть, поворот Rot (по часовой)
        /// применяется при рисовании. Размер листа — по плотности из JPEG (нет её — 96 точек на дюйм);
        /// a4 — лист A4 той же ориентации, крупная картинка уменьшается до него, по центру.
        /// </summary>
        public static byte[] ImagesPdf(List<Jpeg> pages, bool a4)
        {
            Pdfium.Init();
            lock (Pdfium.Sync)
            {
                IntPtr doc = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    for (int i = 0; i < pages.Count; i++)
                    {
                        var j = pages[i];
                        int rot = ((j.Rot % 360) + 360) % 360;
                        bool turn = rot == 90 || rot == 270;
                        float k = 72f / Dpi(j.Data);
                        float iw = (turn ? j.H : j.W) * k, ih = (turn ? j.W : j.H) * k;   // картинка на листе, пункты
                        float pw = iw, ph = ih;
                        if (a4)
                        {
                            pw = iw > ih ? 841.89f : 595.28f; ph = iw > ih ? 595.28f : 841.89f;
                            float s = Math.Min(1f, Math.Min(pw / iw, ph / ih));
                            iw *= s; ih *= s;
                        }
                        float x = (pw - iw) / 2, y = (ph - ih) / 2;
                        IntPtr page = Pdfium.FPDFPage_New(doc, i, pw, ph);
                        IntPtr img = Pdfium.FPDFPageObj_NewImageObj(doc);
                        LoadJpeg(page, img, j.Data);
                        // Единичный квадрат картинки — в рамку на листе, с поворотом по часовой.
                        switch (rot)
                        {
                            case 90: Pdfium.FPDFImageObj_SetMatrix(img, 0, -ih, iw, 0, x, y + ih); break;
                            case 180: Pdfium.FPDFImageObj_SetMatrix(img, -iw, 0, 0, -ih, x + iw, y + ih); break;
                            case 270: Pdfium.FPDFImageObj_SetMatrix(img, 0, ih, -iw, 0, x + iw, y); break;
                            default: Pdfium.FPDFImageObj_SetMatrix(img, iw, 0, 0, ih, x, y); break;
                        }
                        Pdfium.FPDFPage_InsertObject(page, img);
                        Pdfium.FPDFPage_GenerateContent(page);
                        Pdfium.FPDF_ClosePage(page);
                    }
                    return SaveBytes(doc);
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
        }

        // JPEG — в объект картинки как есть (без перекодирования).
        static void LoadJpeg(IntPtr page, IntPtr img, byte[] data)
        {
            Pdfium.GetBlockFn rd = (param, pos, buf, size) =>
            {
                if ((long)pos + size > data.Length) return 0;
                Marshal.Copy(data, (int)pos, buf, (int)size);
                return 1;
            };
            var fa = new Pdfium.FileAccess { FileLen = (uint)data.Length, GetBlock = rd, Param = IntPtr.Zero };
            if (Pdfium.FPDFImageObj_LoadJpegFileInline(new[] { page }, 1, img, ref fa) == 0) throw new Exception("картинка JPEG не читается");
            GC.KeepAlive(rd);
        }

        // Плотность из заголовка JFIF (APP0): точки на дюйм или на сантиметр; нет — 96.
        static float Dpi(byte[] j)
        {
            if (j.Length > 18 && j[0] == 0xFF && j[1] == 0xD8 && j[2] == 0xFF && j[3] == 0xE0 && j[6] == 'J' && j[7] == 'F' && j[8] == 'I' && j[9] == 'F')
            {
                int units = j[13], d = j[14] << 8 | j[15];
                if (d > 0 && units == 1) return d;
                if (d > 0 && units == 2) return d * 2.54f;
            }
            return 96;
        }

        public class Jpeg { public byte[] Data; public int W, H, Rot; }
    }
}
