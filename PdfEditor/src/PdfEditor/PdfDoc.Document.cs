/*
 * Page-level operations on the document: inserting pages from bytes, splitting into files and
 * fitting pages to A4. SplitToFiles builds lists of zero-based page indices in one of three ways
 * and writes each list through PagesBytes and WriteFileSafe. ToA4 changes PDFium pages in place
 * (content transform, annotation geometry, page boxes) and then rereads the cached page list with
 * ReadPages. The Pf part declares the PDFium exports these steps call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>Все листы PDF из байтов — в документ под номером at (Объединить).</summary>
        public void InsertBytes(byte[] pdf, int at) { Import(pdf, at); }

        /// <summary>
        /// Разделить на файлы «baseName — часть N (стр. …).pdf»: по диапазонам groups (номера с 1), если они есть,
        /// иначе по размеру (limit байт), иначе каждые N страниц («РазделитьN»). Ответ: {частей, страниц больше лимита}.
        /// </summary>
        public int[] SplitToFiles(string baseName, bool pagesInName, List<(int, int)> groups, long limit, Func<int, int, bool> step)
        {
            // Each part is an array of zero-based page indices in output order.
            var parts = new List<int[]>();
            int big = 0;
            if (groups != null && groups.Count > 0)
                foreach (var (a, b) in groups)
                {
                    var p = new int[b - a + 1];
                    // Ranges are one-based and inclusive: (3, 5) gives indices 2, 3, 4.
                    for (int i = 0; i < p.Length; i++) p[i] = a - 1 + i;
                    parts.Add(p);
                }
            else if (limit > 0) parts = PdfSplit.BySize(this, limit, out big, step);
            else
            {
                int n;
                // The setting is read as text. If it is missing, not a number or below 1, each
                // file gets one page.
                if (!int.TryParse(Cfg.Get("РазделитьN", "1").Trim(), out n) || n < 1) n = 1;
                for (int s = 0; s < Count; s += n)
                {
                    // The last part may be shorter: with 7 pages and n = 3 the parts are [0,1,2],
                    // [3,4,5], [6].
                    var p = new int[Math.Min(n, Count - s)];
                    for (int i = 0; i < p.Length; i++) p[i] = s + i;
                    parts.Add(p);
                }
            }
            for (int k = 0; k < parts.Count; k++)
            {
                // step gets the part index and the total. Returning false cancels with
                // OperationCanceledException, and the files already written stay.
                if (step != null && !step(k, parts.Count)) throw new OperationCanceledException();
                string name = baseName + " — часть " + (k + 1) + (pagesInName ? " (стр. " + PageRange.Format(parts[k]) + ")" : "") + ".pdf";
                WriteFileSafe(name, PagesBytes(parts[k]));
            }
            return new[] { parts.Count, big };
        }

        /// <summary>Размер в байтах отдельного PDF из этих листов.</summary>
        public long PagesSize(int[] pages) { return PagesBytes(pages).Length; }

        /// <summary>
        /// Листы — в A4 той же ориентации: содержимое вписывается с полями marginMm и ставится по центру;
        /// меньшие листы увеличиваются, только если enlarge. Ответ — сколько листов изменено (уже A4 не трогаются).
        /// </summary>
        public int ToA4(List<int> pages, bool enlarge, float marginMm)
        {
            // A4 in points: 210 × 297 mm at 72 points per inch.
            const float A4W = 595.276f, A4H = 841.89f;
            // Millimetres to points: 10 mm gives about 28.35 pt.
            float m = marginMm * 72f / 25.4f;
            int changed = 0;
            foreach (int i in pages)
            {
                var s = Pages[i];
                // The A4 test ignores orientation and allows 1 pt of tolerance on each side.
                if (Math.Abs(Math.Min(s.Width, s.Height) - A4W) < 1 && Math.Abs(Math.Max(s.Width, s.Height) - A4H) < 1) continue;
                IntPtr pg = Pdfium.FPDF_LoadPage(Doc, i);
                if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                try
                {
                    Pf.FS_RECTF r;
                    // Without a bounding box, the full page from the origin is used.
                    if (Pf.FPDF_GetPageBoundingBox(pg, out r) == 0) r = new Pf.FS_RECTF { Left = 0, Bottom = 0, Right = Pf.FPDF_GetPageWidthF(pg), Top = Pf.FPDF_GetPageHeightF(pg) };
                    float w = r.Right - r.Left, h = r.Top - r.Bottom;
                    if (w <= 0 || h <= 0) continue;
                    // поворот листа остаётся: ориентация A4 — по самому листу без поворота
                    float tw = w > h ? A4H : A4W, th = w > h ? A4W : A4H;
                    // Scale that fits both sides inside the margins. For a 612 × 792 page with 10
                    // mm margins: (595.28 − 56.69) / 612 ≈ 0.880 and (841.89 − 56.69) / 792 ≈
                    // 0.991, so k ≈ 0.880.
                    float k = Math.Min((tw - 2 * m) / w, (th - 2 * m) / h);
                    if (k > 1 && !enlarge) k = 1;
                    // Centers the scaled box. In the same example x ≈ (595.28 − 538.6) / 2 ≈ 28.35
                    // and y ≈ (841.89 − 697.0) / 2 ≈ 72.4.
                    float x = (tw - w * k) / 2, y = (th - h * k) / 2;
                    // Scales by k and moves the box's lower-left corner (Left, Bottom) to (x, y).
                    var mx = new Pf.Mx { A = k, B = 0, C = 0, D = k, E = x - r.Left * k, F = y - r.Bottom * k };
                    // Content is clipped to the scaled box, so anything outside the original
                    // bounding box is cut off.
                    var clip = new Pf.FS_RECTF { Left = x, Bottom = y, Right = x + w * k, Top = y + h * k };
                    if (Pf.FPDFPage_TransFormWithClip(pg, ref mx, ref clip) == 0) throw new Exception("лист " + (i + 1) + " не преобразовался");
                    // пометки, заметки и поля — вместе с содержимым: рамка и точки пометки
                    Pf.FPDFPage_TransformAnnots(pg, k, 0, 0, k, mx.E, mx.F);
                    for (int a = 0; a < Pf.FPDFPage_GetAnnotCount(pg); a++)
                    {
                        IntPtr an = Pf.FPDFPage_GetAnnot(pg, a);
                        // Each quad point is mapped as p·k + (E, F), the same mapping as mx.
                        for (int n = 0; n < (int)Pf.FPDFAnnot_CountAttachmentPoints(an); n++)
                            if (Pf.FPDFAnnot_GetAttachmentPoints(an, (UIntPtr)n, out var q) != 0)
                            {
                                q = new Pf.FS_QUADPOINTSF { X1 = q.X1 * k + mx.E, Y1 = q.Y1 * k + mx.F, X2 = q.X2 * k + mx.E, Y2 = q.Y2 * k + mx.F,
                                    X3 = q.X3 * k + mx.E, Y3 = q.Y3 * k + mx.F, X4 = q.X4 * k + mx.E, Y4 = q.Y4 * k + mx.F };
                                Pf.FPDFAnnot_SetAttachmentPoints(an, (UIntPtr)n, ref q);
                            }
                        Pf.FPDFPage_CloseAnnot(an);
                    }
                    // Media and crop boxes run from the origin to the A4 size, matching where the
                    // content was placed.
                    Pf.FPDFPage_SetMediaBox(pg, 0, 0, tw, th);
                    Pf.FPDFPage_SetCropBox(pg, 0, 0, tw, th);
                    changed++;
                }
                finally { Pdfium.FPDF_ClosePage(pg); }
            }
            // Refreshes Pages so later size checks, including the A4 test above, see the new
            // dimensions.
            ReadPages();
            return changed;
        }

    }

    internal static partial class Pf
    {
        /// <summary>
        /// Returns 0 on failure, which ToA4 turns into an exception.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_TransFormWithClip(IntPtr page, ref Mx matrix, ref FS_RECTF clip);
        [DllImport(L)] public static extern void FPDFPage_SetMediaBox(IntPtr page, float left, float bottom, float right, float top);
        [DllImport(L)] public static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);
        [DllImport(L)] public static extern void FPDFPage_TransformAnnots(IntPtr page, double a, double b, double c, double d, double e, double f);
        [DllImport(L)] public static extern int FPDFAnnot_SetAttachmentPoints(IntPtr annot, UIntPtr index, ref FS_QUADPOINTSF quad);
    }
}
