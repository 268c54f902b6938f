/*
 * Creates and removes text markups and sticky notes on pages through PDFium. Each public method
 * loads the page and builds a PageMap with Map to convert between screen points and the page's
 * user space. It then works on annotation handles and closes every handle in finally. AddHighlight
 * and Sideways use Along to find the reading direction from the characters under a box, so markups
 * follow rotated text. NoteAt and RemoveMarkAt locate annotations with HitAnnot, topmost first,
 * and deletion goes through RemoveAnnot, which also drops a linked popup. Appearance streams are
 * built as PDF operator text with F, Pt and Rgb and passed through Wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        const int NoteSubtype = 1;            // FPDF_ANNOT_TEXT — стикер
        const float NoteSize = 20;            // сторона значка заметки, пт

        /// <summary>
        /// Пометка текста: одна аннотация вида kind (9 выделение, 10 подчёркивание, 12 зачёркивание)
        /// на все рамки (экранные пункты), с QuadPoints и своим видом (AP) — его показывают и другие программы.
        /// </summary>
        public void AddHighlight(int page, List<RectangleF> rects, Color c, int kind)
        {
            // An empty or null list creates nothing and does not load the page.
            if (rects == null || rects.Count == 0) return;
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            // The text page may be zero; Along then falls back to the screen direction.
            IntPtr a = IntPtr.Zero, tp = Pf.FPDFText_LoadPage(pg);
            try
            {
                var map = Map(pg);
                a = Pf.FPDFPage_CreateAnnot(pg, kind);
                if (a == IntPtr.Zero) throw new Exception("пометка не добавилась");
                // Only highlight (9) is a filled area; the other kinds draw a stroked line, using
                // RG instead of rg.
                bool fill = kind == 9;
                var ap = new StringBuilder();
                if (fill) ap.Append("/GS gs ").Append(Rgb(c)).Append(" rg\n");
                else ap.Append(Rgb(c)).Append(" RG\n");
                double[] box = null;
                foreach (var r in rects)
                {
                    // Углы в порядке чтения строки: верх-лево, верх-право, низ-лево, низ-право. Строка идёт по листу
                    // вдоль e, верх букв — вдоль n: так и на листе, повёрнутом на 90°, 180° или 270°.
                    var u = map.UserBox(r);
                    // n is e turned 90° counterclockwise: e = (1, 0) gives n = (0, 1), towards the
                    // top of the letters.
                    var e = Along(tp, u, map); var n = new PointD(-e.Y, e.X);
                    // hw is the half-extent of the box along e and hh the half-extent along n. For
                    // text running up the page, e = (0, 1), so hw is half the box height and hh
                    // half its width.
                    double hw = (Math.Abs(e.X) * (u[2] - u[0]) + Math.Abs(e.Y) * (u[3] - u[1])) / 2, hh = (Math.Abs(n.X) * (u[2] - u[0]) + Math.Abs(n.Y) * (u[3] - u[1])) / 2;
                    // Maps a local offset (along the line, across it) from the box center to user
                    // space.
                    Func<double, double, PointD> at = (x, y) => new PointD((u[0] + u[2]) / 2 + x * e.X + y * n.X, (u[1] + u[3]) / 2 + x * e.Y + y * n.Y);
                    // With e = (1, 0) this gives the corners top-left, top-right, bottom-left,
                    // bottom-right in plain page coordinates.
                    var p1 = at(-hw, hh); var p2 = at(hw, hh); var p3 = at(-hw, -hh); var p4 = at(hw, -hh);
                    var q = new Pf.FS_QUADPOINTSF
                    {
                        X1 = (float)p1.X, Y1 = (float)p1.Y, X2 = (float)p2.X, Y2 = (float)p2.Y,
                        X3 = (float)p3.X, Y3 = (float)p3.Y, X4 = (float)p4.X, Y4 = (float)p4.Y
                    };
                    Pf.FPDFAnnot_AppendAttachmentPoints(a, ref q);
                    // Running union of all boxes in user space, later used for the annotation's
                    // Rect.
                    box = box == null ? u : new[] { Math.Min(box[0], u[0]), Math.Min(box[1], u[1]), Math.Max(box[2], u[2]), Math.Max(box[3], u[3]) };
                    // The path visits p1, p2, p4, p3, so it goes around the rectangle instead of
                    // crossing it.
                    if (fill) ap.Append(Pt(p1)).Append(" m ").Append(Pt(p2)).Append(" l ").Append(Pt(p4)).Append(" l ").Append(Pt(p3)).Append(" l h f\n");
                    else
                    {
                        // Черта по строке: подчёркивание — чуть ниже рамки, зачёркивание — по середине.
                        double lw = Math.Max(0.8, hh / 7);
                        // For hh = 5 the width is max(0.8, 0.71) = 0.8, so an underline sits at
                        // −5.8 and a strike at −0.5 from the center.
                        double y = kind == 10 ? -hh - lw : -0.1 * hh;
                        ap.Append(F(lw)).Append(" w ").Append(Pt(at(-hw, y))).Append(" m ").Append(Pt(at(hw, y))).Append(" l S\n");
                    }
                }
                // The Rect is the union of all boxes, grown by 2 pt on each side.
                var rect = new Pf.FS_RECTF { Left = (float)box[0] - 2, Bottom = (float)box[1] - 2, Right = (float)box[2] + 2, Top = (float)box[3] + 2 };
                Pf.FPDFAnnot_SetRect(a, ref rect);
                // Выделение полупрозрачное (CA), чтобы текст под ним читался; черты — сплошные.
                Pf.FPDFAnnot_SetColor(a, 0, c.R, c.G, c.B, fill ? 110u : 255u);
                Pf.FPDFAnnot_SetFlags(a, 4);                                     // печатать
                // Mode 0 sets the normal appearance. A failure throws, and finally still closes
                // the handles.
                if (Pf.FPDFAnnot_SetAP(a, 0, Wide(ap.ToString())) == 0) throw new Exception("пометка не добавилась");
            }
            finally
            {
                if (a != IntPtr.Zero) Pf.FPDFPage_CloseAnnot(a);
                if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>Идут ли строки под рамкой r (экранные пункты) по экрану сверху вниз или снизу вверх — лист повёрнут набок.</summary>
        public bool Sideways(int page, RectangleF r)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr tp = Pf.FPDFText_LoadPage(pg);
            try
            {
                var map = Map(pg);
                var e = Along(tp, map.UserBox(r), map);
                // The user-space direction is turned into a screen vector; a mostly vertical
                // vector means the text runs sideways on screen.
                var s = map.ToDispVec(e.X, e.Y);
                return Math.Abs(s.Y) > Math.Abs(s.X);
            }
            finally
            {
                if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>
        /// Куда идёт строка в рамке u (user space): по повороту первой буквы в ней, с шагом 90°
        /// (PDFium отсчитывает угол по часовой стрелке: у матрицы [0 1 -1 0] он 3π/2).
        /// Букв нет — вправо по экрану, как рамку и провели.
        /// </summary>
        static PointD Along(IntPtr tp, double[] u, PageMap map)
        {
            // The first character whose box center lies inside u decides the direction.
            for (int i = 0, n = tp == IntPtr.Zero ? 0 : Pf.FPDFText_CountChars(tp); i < n; i++)
            {
                double l, r, b, t;
                if (Pf.FPDFText_GetCharBox(tp, i, out l, out r, out b, out t) == 0
                    || (l + r) / 2 < u[0] || (l + r) / 2 > u[2] || (b + t) / 2 < u[1] || (b + t) / 2 > u[3]) continue;
                double ang = Pf.FPDFText_GetCharAngle(tp, i);
                // A negative angle is an error result, so the loop stops and the fallback below is
                // used.
                if (ang < 0) break;
                // The angle is measured clockwise, so the sine is negated. Angle 0 gives (1, 0)
                // and 3π/2 gives (0, 1); Axis snaps to the nearest axis.
                return Axis(Math.Cos(ang), -Math.Sin(ang));
            }
            // The difference of two mapped points gives the direction of the screen x-axis in user
            // space, independent of offset.
            PointD o = map.ToUser(0, 0), x = map.ToUser(1, 0);
            return Axis(x.X - o.X, x.Y - o.Y);
        }

        /// <summary>
        /// Snaps to the dominant axis: (0.9, −0.3) gives (1, 0). A tie goes to x.
        /// </summary>
        static PointD Axis(double x, double y) { return Math.Abs(x) >= Math.Abs(y) ? new PointD(Math.Sign(x), 0) : new PointD(0, Math.Sign(y)); }

        /// <summary>Заметка-стикер: значок с левым верхним углом в точке pt (экранные пункты), текст — в Contents.</summary>
        public void AddNote(int page, PointF pt, string text)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr a = IntPtr.Zero;
            try
            {
                var map = Map(pg);
                var s = Pages[page];
                // Значок целиком на листе.
                float x = Math.Max(0, Math.Min(pt.X, s.Width - NoteSize)), y = Math.Max(0, Math.Min(pt.Y, s.Height - NoteSize));
                // Example: with pt.X = 590 on a 595-pt-wide page, x becomes 575, so the icon stays
                // whole.
                var r = new RectangleF(x, y, NoteSize, NoteSize);
                a = Pf.FPDFPage_CreateAnnot(pg, NoteSubtype);
                if (a == IntPtr.Zero) throw new Exception("заметка не добавилась");
                var u = map.UserBox(r);
                var rect = new Pf.FS_RECTF { Left = (float)u[0], Bottom = (float)u[1], Right = (float)u[2], Top = (float)u[3] };
                Pf.FPDFAnnot_SetRect(a, ref rect);
                // The note text goes into Contents as UTF-16 with a terminating zero.
                Pf.FPDFAnnot_SetStringValue(a, "Contents", Wide(text));
                Pf.FPDFAnnot_SetColor(a, 0, 255, 209, 0, 255);
                Pf.FPDFAnnot_SetFlags(a, 4);                                     // печатать
                // Вид: жёлтый листок с тремя строками. Рисуем прямо в пространстве листа: стикер по правилам PDF
                // не поворачивается с листом (NoRotate), другие программы сами ставят его прямо.
                var ap = new StringBuilder("0.4 0.3 0 RG 1 0.82 0 rg 0.8 w\n");
                // The square is inset by 1 pt inside the Rect and both filled and stroked (re b).
                ap.Append(F(u[0] + 1)).Append(' ').Append(F(u[1] + 1)).Append(' ').Append(F(NoteSize - 2)).Append(' ').Append(F(NoteSize - 2)).Append(" re b\n");
                for (int k = 0; k < 3; k++)
                {
                    // The three lines sit 6, 10 and 14 pt below the top edge, with 5 pt inset from
                    // the sides.
                    double ly = u[3] - 6 - k * 4;
                    ap.Append(F(u[0] + 5)).Append(' ').Append(F(ly)).Append(" m ").Append(F(u[2] - 5)).Append(' ').Append(F(ly)).Append(" l S\n");
                }
                Pf.FPDFAnnot_SetAP(a, 0, Wide(ap.ToString()));
            }
            finally
            {
                if (a != IntPtr.Zero) Pf.FPDFPage_CloseAnnot(a);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>Номер заметки (аннотации листа) под точкой или -1; верхняя — первой.</summary>
        public int NoteAt(int page, PointF pt)
        {
            // Matches only text annotations (subtype 1).
            return HitAnnot(page, pt, st => st == NoteSubtype);
        }

        /// <summary>Убрать заметку с номером index (из NoteAt) вместе с её всплывающим окном.</summary>
        public void DeleteNote(int page, int index)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try { RemoveAnnot(pg, index); }
            finally { Pdfium.FPDF_ClosePage(pg); }
        }

        /// <summary>Убрать выделение, подчёркивание или зачёркивание под точкой; false — там ничего нет.</summary>
        public bool RemoveMarkAt(int page, PointF pt)
        {
            int i = HitAnnot(page, pt, st => Array.IndexOf(Marks.Kinds, st) >= 0);
            if (i < 0) return false;
            // Uses the same removal path as notes, so a linked popup goes too.
            DeleteNote(page, i);
            return true;
        }

        /// <summary>
        /// Аннотация нужного вида, под точкой (экранные пункты): у пометок — по их QuadPoints, у прочих — по Rect.
        /// Смотрим с конца: позже добавленная лежит сверху.
        /// </summary>
        int HitAnnot(int page, PointF pt, Func<int, bool> kind)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try
            {
                var map = Map(pg);
                // Starts from the last index, so the annotation added latest is found first.
                for (int i = Pf.FPDFPage_GetAnnotCount(pg) - 1; i >= 0; i--)
                {
                    IntPtr a = Pf.FPDFPage_GetAnnot(pg, i);
                    if (a == IntPtr.Zero) continue;
                    try
                    {
                        if (!kind(Pf.FPDFAnnot_GetSubtype(a))) continue;
                        // Markups are hit-tested by the screen bounding box of each quad, other
                        // annotations by their Rect.
                        int nq = (int)Pf.FPDFAnnot_CountAttachmentPoints(a);
                        if (nq > 0)
                        {
                            for (int k = 0; k < nq; k++)
                            {
                                Pf.FS_QUADPOINTSF q;
                                if (Pf.FPDFAnnot_GetAttachmentPoints(a, (UIntPtr)k, out q) == 0) continue;
                                var d = map.DispRect(Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4)), Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4)),
                                    Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4)), Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4)));
                                // Grown by 1 pt on each side, so a point on the edge of a thin
                                // line still counts.
                                d.Inflate(1, 1);
                                if (d.Contains(pt)) return i;
                            }
                            // An annotation that has quads is never tested by its Rect.
                            continue;
                        }
                        Pf.FS_RECTF r;
                        if (Pf.FPDFAnnot_GetRect(a, out r) == 0) continue;
                        if (map.DispRect(r.Left, r.Bottom, r.Right, r.Top).Contains(pt)) return i;
                    }
                    finally { Pf.FPDFPage_CloseAnnot(a); }
                }
                return -1;
            }
            finally { Pdfium.FPDF_ClosePage(pg); }
        }

        static void RemoveAnnot(IntPtr pg, int index)
        {
            // The popup index is read before removal, because removal shifts the indices that
            // follow.
            int popup = -1;
            IntPtr a = Pf.FPDFPage_GetAnnot(pg, index);
            if (a != IntPtr.Zero)
            {
                IntPtr p = Pf.FPDFAnnot_GetLinkedAnnot(a, "Popup");
                if (p != IntPtr.Zero) { popup = Pf.FPDFPage_GetAnnotIndex(pg, p); Pf.FPDFPage_CloseAnnot(p); }
                // Объект аннотации PDFium пишет в файл и без ссылки на него: текст заметки не оставляем.
                Pf.FPDFAnnot_SetStringValue(a, "Contents", Wide(""));
                Pf.FPDFPage_CloseAnnot(a);
            }
            if (Pf.FPDFPage_RemoveAnnot(pg, index) == 0) throw new Exception("аннотация не удалилась");
            // A popup after the removed annotation has moved down by one: with index 2 and popup
            // 3, index 2 is removed again.
            if (popup >= 0) Pf.FPDFPage_RemoveAnnot(pg, popup > index ? popup - 1 : popup);
        }

        /// <summary>
        /// Invariant culture with at most three decimals: 1.23456 gives "1.235" and 2.0 gives "2".
        /// </summary>
        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static string Pt(PointD p) { return F(p.X) + " " + F(p.Y); }
        /// <summary>
        /// Components are scaled to 0–1: 255 gives 1 and 128 gives 0.502.
        /// </summary>
        static string Rgb(Color c) { return F(c.R / 255.0) + " " + F(c.G / 255.0) + " " + F(c.B / 255.0); }
        /// <summary>Строка для PDFium: UTF-16LE с нулём в конце.</summary>
        static byte[] Wide(string s) { return Encoding.Unicode.GetBytes((s ?? "") + "\0"); }
    }

    internal static partial class Pf
    {
        /// <summary>
        /// Sequential layout keeps the eight floats in the same order as the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_QUADPOINTSF { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }
        [DllImport(L)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(L)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(L)] public static extern int FPDFPage_GetAnnotIndex(IntPtr page, IntPtr annot);
        [DllImport(L)] public static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(L)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(L)] public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(L)] public static extern float FPDFText_GetCharAngle(IntPtr tp, int index);
        [DllImport(L)] public static extern int FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        [DllImport(L)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, ref FS_QUADPOINTSF quad);
        [DllImport(L)] public static extern UIntPtr FPDFAnnot_CountAttachmentPoints(IntPtr annot);
        [DllImport(L)] public static extern int FPDFAnnot_GetAttachmentPoints(IntPtr annot, UIntPtr index, out FS_QUADPOINTSF quad);
        [DllImport(L)] public static extern int FPDFAnnot_SetRect(IntPtr annot, ref FS_RECTF rect);
        [DllImport(L)] public static extern int FPDFAnnot_GetRect(IntPtr annot, out FS_RECTF rect);
        [DllImport(L)] public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
        /// <summary>
        /// value must be UTF-16LE with a terminating zero, as produced by Wide.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_SetAP(IntPtr annot, int mode, byte[] value);
        [DllImport(L)] public static extern int FPDFAnnot_SetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, byte[] value);
        [DllImport(L)] public static extern IntPtr FPDFAnnot_GetLinkedAnnot(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key);
    }
}
