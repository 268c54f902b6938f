/*
 * Removes the content under screen-space frames instead of only covering it. RedactChecked
 * snapshots the document and runs CutPage over each page. Whenever a page cannot be cut cleanly,
 * it reloads the snapshot, marks that page to be rasterized by PageAsImage and starts over;
 * afterwards it rereads the text under the frames to report what survived. CutPage empties and
 * removes annotations under the frames, removes or trims top-level objects (SplitText for text,
 * PaintImage for images), lays fill rectangles on top, and verifies the page by comparing its
 * readable characters before and after. The Pf block declares the extra PDFium entry points these
 * steps call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>
        /// Скрыть данные под рамками (экранные пункты) по-настоящему: текст, картинки и пути под рамкой
        /// удаляются из файла, сверху — закрашенный прямоугольник. Лист, который не режется чисто,
        /// заменяется своей картинкой с закрашенными рамками. Потом текст под рамками читается заново.
        /// </summary>
        public RedactResult RedactChecked(Dictionary<int, List<RectangleF>> byPage, Color fill)
        {
            var res = new RedactResult();
            // Only pages inside 0..Count-1 that have at least one frame are processed, in
            // ascending order; if none are left, an empty result returns before any snapshot is
            // taken.
            var pages = byPage.Where(kv => kv.Key >= 0 && kv.Key < Count && kv.Value != null && kv.Value.Count > 0)
                .Select(kv => kv.Key).OrderBy(p => p).ToList();
            if (pages.Count == 0) return res;
            // The snapshot holds the document before any cut, so a failed page can be undone:
            // CutPage has already edited the page by the time it returns false.
            var snap = ToBytes();
            var image = new HashSet<int>();
            // Лист не вырезался чисто — он идёт картинкой, и всё заново со снимка.
            while (true)
            {
                // Each pass stops at the first failing page, adds it to image, reloads the
                // snapshot and redoes all pages. A page in image always goes through PageAsImage,
                // which returns true or throws, so there are at most pages.Count + 1 passes.
                // Example: with pages 2 and 5 and page 5 failing, the second pass cuts page 2
                // again and rasterizes page 5.
                int bad = -1;
                foreach (int p in pages)
                    if (!CutPage(p, byPage[p], fill, image.Contains(p))) { bad = p; break; }
                if (bad < 0) break;
                image.Add(bad);
                Load(snap);
            }
            res.AsImage.AddRange(image.OrderBy(p => p));

            // Проверка: что читается под рамками после удаления.
            var left = new List<string>();
            // The check works in screen points like the frames. A non-whitespace glyph with
            // positive width counts as left over when its box centre lies in one of its page's
            // frames; it is reported with a one-based page number.
            foreach (int p in pages)
            {
                // An exception while reading one page's text only puts that page in FailPages; the
                // other pages are still checked.
                try
                {
                    var t = GetText(p);
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < t.Length; i++)
                    {
                        var b = t.Box[i];
                        if (b.Width <= 0 || char.IsWhiteSpace(t.Text[i])) continue;
                        var c = new PointF(b.X + b.Width / 2, b.Y + b.Height / 2);
                        if (byPage[p].Any(r => r.Contains(c))) sb.Append(t.Text[i]);
                    }
                    if (sb.Length > 0) left.Add("стр. " + (p + 1) + ": «" + sb + "»");
                }
                catch { res.FailPages.Add(p); }
            }
            // Why is set only together with Left, so both stay null when nothing readable remains
            // under the frames.
            if (left.Count > 0)
            {
                res.Left = string.Join("; ", left);
                res.Why = "этот текст не удалось вырезать — он только закрыт плашкой";
            }
            return res;
        }

        /// <summary>
        /// AsImage and FailPages hold zero-based page numbers; Left and Why are null unless text
        /// was found under the frames.
        /// </summary>
        public class RedactResult { public List<int> AsImage = new List<int>(), FailPages = new List<int>(); public string Left, Why; }

        /// Символ листа: буква, начало и рамка (user space), лежит ли под рамкой.
        class RCh { public char U; public double Ox, Oy, L, B, R, T; public bool Under; }

        /// <summary>
        /// Стереть значение поля так, как его стёр бы человек: тогда PDFium пишет и пустой вид поля в тот же поток
        /// /AP /N. Иначе старый вид со значением уходил в файл и без ссылки на него. Поле «только чтение» и список
        /// без своего ввода на это время принимают ввод.
        /// </summary>
        void EmptyField(IntPtr pg, IntPtr an)
        {
            // The steps run in a fixed order: the flags are loosened, the page is attached to the
            // form, the field is focused, all its text is selected and deleted, focus is dropped,
            // the page is detached, and finally the original flags ff are put back.
            ClosePageOfForm();
            int ff = Pf.FPDFAnnot_GetFormFieldFlags(form, an);
            // & binds tighter than |, so this is (ff & ~1) | (1 << 18): bit 1 is cleared, bit 19
            // is set and all other flags keep their values.
            Pf.FPDFAnnot_SetFormFieldFlags(form, an, ff & ~1 | 1 << 18);       // ReadOnly снят, Edit (у списка) поставлен
            Pdfium.FORM_OnAfterLoadPage(pg, form);
            Pf.FORM_SetFocusedAnnot(form, an);
            Pf.FORM_SelectAllText(form, pg);
            Pf.FORM_OnChar(form, pg, 8, 0);                                  // Backspace по выделенному
            Pf.FORM_ForceToKillFocus(form);
            Pdfium.FORM_OnBeforeClosePage(pg, form);
            Pf.FPDFAnnot_SetFormFieldFlags(form, an, ff);
        }

        /// <summary>Вырезать данные одного листа. false — чисто не вышло (лист нужно делать картинкой).</summary>
        bool CutPage(int p, List<RectangleF> frames, Color fill, bool asImage)
        {
            // A false return leaves the page partly edited; RedactChecked reloads its snapshot
            // before trying again.
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, p);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try
            {
                var map = Map(pg);
                // Frames become user-space boxes as double[4] {l, b, r, t}, the layout that
                // Inside, Cross and PaintImage read.
                var boxes = frames.Select(r => map.UserBox(r)).ToList();   // l, b, r, t
                // Пометки и поля под рамками — тоже данные: убираем.
                for (int i = Pf.FPDFPage_GetAnnotCount(pg) - 1; i >= 0; i--)
                {
                    // Annotations are walked from the last index down, because removing the one at
                    // index i shifts only those after it, which were already handled.
                    IntPtr an = Pf.FPDFPage_GetAnnot(pg, i);
                    if (an == IntPtr.Zero) continue;
                    Pf.FS_RECTF ar;
                    // An annotation whose rect cannot be read is never a hit; Cross needs a real
                    // overlap, so a widget that only touches a frame edge stays.
                    bool hit = Pf.FPDFAnnot_GetRect(an, out ar) != 0 && boxes.Any(b => Cross(b, ar.Left, ar.Bottom, ar.Right, ar.Top));
                    // значение поля остаётся в форме документа, даже когда виджет убран
                    if (hit && form != IntPtr.Zero && Pf.FPDFAnnot_GetFormFieldType(form, an) is 4 or 6) EmptyField(pg, an);   // список, текст
                    else if (hit && Pf.FPDFAnnot_GetValueType(an, "V") == 3) Pf.FPDFAnnot_SetStringValue(an, "V", Wide(""));
                    // и значение по умолчанию: «сбросить форму» вернуло бы его
                    if (hit && Pf.FPDFAnnot_GetValueType(an, "DV") == 3) Pf.FPDFAnnot_SetStringValue(an, "DV", Wide(""));
                    // Every handle is closed, hit or not, and the annotation is then removed by
                    // its index.
                    Pf.FPDFPage_CloseAnnot(an);
                    if (hit) Pf.FPDFPage_RemoveAnnot(pg, i);
                }
                // Annotations under the frames are already gone when the page is rasterized. This
                // path skips every object-level step below and always reports success.
                if (asImage) { PageAsImage(pg, p, frames, fill, map); return true; }

                // top keeps the top-level objects in drawing order; topSet tells whether the text
                // object behind a character is one of them or sits inside a nested object.
                int n = Pf.FPDFPage_CountObjects(pg);
                var top = new List<IntPtr>();
                for (int i = 0; i < n; i++) top.Add(Pf.FPDFPage_GetObject(pg, i));
                var topSet = new HashSet<IntPtr>(top);
                var byObj = new Dictionary<IntPtr, List<RCh>>();
                var keep = new List<char>();             // что должно читаться после удаления
                IntPtr tp = Pf.FPDFText_LoadPage(pg);
                // Without a text page nothing can be checked, so the page goes the image way.
                if (tp == IntPtr.Zero) return false;
                try
                {
                    int cn = Pf.FPDFText_CountChars(tp);
                    for (int i = 0; i < cn; i++)
                    {
                        // Generated characters are skipped here and in the final check alike, so
                        // keep and got count the same kind of characters.
                        if (Pf.FPDFText_IsGenerated(tp, i) == 1) continue;
                        // Code points above U+FFFD are clamped to U+FFFD, which Real rejects, so
                        // such characters count in neither keep nor got.
                        var ch = new RCh { U = (char)Math.Min(0xFFFD, Pf.FPDFText_GetUnicode(tp, i)) };
                        // A character is under a frame when the centre of its box lies inside one,
                        // edges included; if its box cannot be read, it stays not-under.
                        if (Pf.FPDFText_GetCharBox(tp, i, out ch.L, out ch.R, out ch.B, out ch.T) != 0)
                            ch.Under = boxes.Any(x => Inside(x, (ch.L + ch.R) / 2, (ch.B + ch.T) / 2));
                        Pf.FPDFText_GetCharOrigin(tp, i, out ch.Ox, out ch.Oy);
                        IntPtr o = Pf.FPDFText_GetTextObject(tp, i);
                        // keep is filled before the nesting check, so real text outside the frames
                        // in nested objects must still be readable after the cut.
                        if (!ch.Under && Real(ch.U)) keep.Add(ch.U);
                        if (o == IntPtr.Zero || !topSet.Contains(o))
                        {
                            if (ch.Under) return false;       // текст внутри вложенного объекта — не вырезать
                            continue;
                        }
                        List<RCh> ls;
                        // byObj groups each top-level text object's characters in text-page order,
                        // which SplitText relies on to form runs.
                        if (!byObj.TryGetValue(o, out ls)) byObj[o] = ls = new List<RCh>();
                        ls.Add(ch);
                    }
                }
                finally { Pf.FPDFText_ClosePage(tp); }

                // С конца: вставка на место объекта не сдвигает ещё не пройденные.
                for (int i = n - 1; i >= 0; i--)
                {
                    IntPtr o = top[i];
                    float l, b, r, t;
                    // Objects without bounds, and objects that overlap no box, are left alone.
                    if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
                    if (!boxes.Any(x => Cross(x, l, b, r, t))) continue;
                    // inside allows half a point of slack on each side: an object whose bounds
                    // reach 0.3 pt past the frame still counts as fully covered and is removed
                    // whole.
                    bool inside = boxes.Any(x => l >= x[0] - 0.5 && b >= x[1] - 0.5 && r <= x[2] + 0.5 && t <= x[3] + 0.5);
                    int type = Pf.FPDFPageObj_GetType(o);
                    List<RCh> chs;
                    byObj.TryGetValue(o, out chs);
                    if (type == Pf.TEXT)       // текст
                    {
                        // A text object is dropped whole when it lies inside a frame, has no
                        // characters in byObj, or has only characters that are under a frame or
                        // not Real. A text object that crosses a frame with no character under it
                        // stays as it is.
                        if (inside || chs == null || chs.All(c => c.Under || !Real(c.U))) Remove(pg, o);
                        else if (chs.Any(c => c.Under) && !SplitText(pg, o, i, chs)) return false;
                    }
                    else if (type == Pf.IMAGE)
                    {
                        // A partly covered image is painted over in its own pixels; if that fails,
                        // the page goes the image way.
                        if (inside) Remove(pg, o);
                        else if (!PaintImage(pg, o, boxes, fill)) return false;
                    }
                    else if (inside) Remove(pg, o);
                    else if (type == Pf.FORM) return false;    // форма: внутрь неё не режем
                    // путь или заливка частью под рамкой остаются — их закрывает плашка
                }

                foreach (var x in boxes)
                {
                    // CreateNewRect takes the lower-left corner plus width and height, so each box
                    // is turned into a size. Each rectangle is appended after all other content,
                    // so it lies on top.
                    IntPtr rc = Pf.FPDFPageObj_CreateNewRect((float)x[0], (float)x[1], (float)(x[2] - x[0]), (float)(x[3] - x[1]));
                    Pf.FPDFPageObj_SetFillColor(rc, fill.R, fill.G, fill.B, 255);
                    // The rectangle is filled and has no outline.
                    Pf.FPDFPath_SetDrawMode(rc, 1, 0);
                    Pdfium.FPDFPage_InsertObject(pg, rc);
                }
                if (Pdfium.FPDFPage_GenerateContent(pg) == 0) return false;

                // Сверка: под рамками ничего, остальной текст на месте (разрезанные строки — те же буквы).
                tp = Pf.FPDFText_LoadPage(pg);
                if (tp == IntPtr.Zero) return false;
                try
                {
                    var got = new List<char>();
                    int cn = Pf.FPDFText_CountChars(tp);
                    for (int i = 0; i < cn; i++)
                    {
                        if (Pf.FPDFText_IsGenerated(tp, i) == 1) continue;
                        char u = (char)Math.Min(0xFFFD, Pf.FPDFText_GetUnicode(tp, i));
                        if (!Real(u)) continue;
                        double l, r, b, t;
                        // Any Real character whose box centre lies in a frame means the cut missed
                        // something, and the page is redone as an image.
                        if (Pf.FPDFText_GetCharBox(tp, i, out l, out r, out b, out t) != 0 && boxes.Any(x => Inside(x, (l + r) / 2, (b + t) / 2))) return false;
                        got.Add(u);
                    }
                    // Sorting both lists compares them as multisets, so pieces that now read in
                    // another order still match. Example: 'Hello' with 'll' under a frame gives
                    // keep {H, e, o}; after the split into 'He' and 'o', got must hold the same
                    // three letters, and one lost or extra letter fails the page.
                    keep.Sort(); got.Sort();
                    return keep.SequenceEqual(got);
                }
                finally { Pf.FPDFText_ClosePage(tp); }
            }
            finally { Pdfium.FPDF_ClosePage(pg); }
        }

        /// <summary>
        /// Only characters that must survive count: no whitespace, no control characters, and
        /// neither U+FFFE nor U+FFFD, the value unreadable code points were clamped to.
        /// </summary>
        static bool Real(char c) { return !char.IsWhiteSpace(c) && !char.IsControl(c) && c != '\uFFFE' && c != '\uFFFD'; }
        /// <summary>
        /// The edges of box {l, b, r, t} count as inside.
        /// </summary>
        static bool Inside(double[] x, double px, double py) { return px >= x[0] && px <= x[2] && py >= x[1] && py <= x[3]; }
        /// <summary>
        /// Both axes need a positive overlap: box {0, 0, 10, 10} and an object spanning 10..20 on x
        /// share only an edge, so the result is false.
        /// </summary>
        static bool Cross(double[] x, double l, double b, double r, double t) { return l < x[2] && r > x[0] && b < x[3] && t > x[1]; }

        /// <summary>
        /// Строка частью под рамкой: вместо неё — куски с тем же шрифтом, размером, матрицей и цветом
        /// из букв вне рамок, каждый с начала своей первой буквы. Кусок не лёг на место — по букве.
        /// </summary>
        bool SplitText(IntPtr pg, IntPtr o, int at, List<RCh> chs)
        {
            IntPtr font = Pf.FPDFTextObj_GetFont(o);
            float size;
            Pf.Mx m;
            // Without the font, size or matrix the caller gets false and the page is rasterized.
            if (font == IntPtr.Zero || Pf.FPDFTextObj_GetFontSize(o, out size) == 0 || Pf.FPDFPageObj_GetMatrix(o, out m) == 0) return false;
            uint fr, fg, fb, fa, sr, sg, sb, sa;
            bool hasFill = Pf.FPDFPageObj_GetFillColor(o, out fr, out fg, out fb, out fa) != 0;
            bool hasStroke = Pf.FPDFPageObj_GetStrokeColor(o, out sr, out sg, out sb, out sa) != 0;
            int mode = Pf.FPDFTextObj_GetTextRenderMode(o);
            // sqrt|det| is the matrix's linear scale, so tol is a fifth of the drawn font size but
            // at least 1 pt. Example: size 10 with an identity matrix gives tol 2; size 3 gives
            // 0.6, which is raised to 1.
            double tol = Math.Max(1, 0.2 * size * Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C)));

            var runs = new List<List<RCh>>();
            List<RCh> run = null;
            foreach (var c in chs)
            {
                // Each character under a frame ends the current run: 'ABxxCD' with 'xx' under a
                // frame gives the runs 'AB' and 'CD', so no run spans a hidden character.
                if (c.Under) { run = null; continue; }
                if (run == null) runs.Add(run = new List<RCh>());
                run.Add(c);
            }
            var made = new List<IntPtr>();
            Func<List<RCh>, IntPtr> make = part =>
            {
                // Each piece reuses the source's font, size, scale and rotation, and is moved so
                // its origin is the first character's origin.
                IntPtr t = Pf.FPDFPageObj_CreateTextObj(Doc, font, size);
                if (t == IntPtr.Zero) return IntPtr.Zero;
                var s = new string(part.Select(c => c.U).ToArray());
                var mx = new Pf.Mx { A = m.A, B = m.B, C = m.C, D = m.D, E = (float)part[0].Ox, F = (float)part[0].Oy };
                // новый кусок должен лечь туда же, где были его буквы
                var real = part.Where(c => Real(c.U)).ToList();
                float l, b, r, tt;
                // The text goes in as UTF-16LE with a terminating null. A piece is accepted only
                // if all four of its bounds lie within tol of the union of its Real characters'
                // boxes. real is never empty, since parts are trimmed to Real characters at both
                // ends and single letters are Real.
                if (Pf.FPDFText_SetText(t, System.Text.Encoding.Unicode.GetBytes(s + "\0")) == 0 || Pf.FPDFPageObj_SetMatrix(t, ref mx) == 0
                    || Pf.FPDFPageObj_GetBounds(t, out l, out b, out r, out tt) == 0
                    || Math.Abs(l - real.Min(c => c.L)) > tol || Math.Abs(r - real.Max(c => c.R)) > tol
                    || Math.Abs(b - real.Min(c => c.B)) > tol || Math.Abs(tt - real.Max(c => c.T)) > tol)
                { Pf.FPDFPageObj_Destroy(t); return IntPtr.Zero; }
                // Colours and render mode are copied only where the source reported them.
                if (hasFill) Pf.FPDFPageObj_SetFillColor(t, fr, fg, fb, fa);
                if (hasStroke) Pf.FPDFPageObj_SetStrokeColor(t, sr, sg, sb, sa);
                Pf.FPDFTextObj_SetTextRenderMode(t, mode);
                return t;
            };
            foreach (var r0 in runs)
            {
                // пробелы по краям куска не нужны: начало — с первой буквы
                var part = r0.SkipWhile(c => !Real(c.U)).Reverse().SkipWhile(c => !Real(c.U)).Reverse().ToList();
                // A run made only of spaces or other non-Real characters yields no piece.
                if (part.Count == 0) continue;
                IntPtr t = make(part);
                if (t != IntPtr.Zero) { made.Add(t); continue; }
                // The letter-by-letter fallback drops non-Real characters, which keep ignores too.
                // One failing letter destroys every piece made so far, and the source object stays
                // on the page.
                foreach (var c in part)
                {
                    if (!Real(c.U)) continue;
                    t = make(new List<RCh> { c });
                    if (t == IntPtr.Zero) { foreach (var x in made) Pf.FPDFPageObj_Destroy(x); return false; }
                    made.Add(t);
                }
            }
            // The source is taken off the page first and is destroyed only once its removal has
            // succeeded.
            if (Pf.FPDFPage_RemoveObject(pg, o) == 0) { foreach (var x in made) Pf.FPDFPageObj_Destroy(x); return false; }
            Pf.FPDFPageObj_Destroy(o);
            // Pieces go in at indexes at, at+1, and so on, keeping the source's place in drawing
            // order; a piece whose index insert fails is appended on top instead.
            for (int k = 0; k < made.Count; k++)
                if (Pf.FPDFPage_InsertObjectAtIndex(pg, made[k], (UIntPtr)(at + k)) == 0) Pdfium.FPDFPage_InsertObject(pg, made[k]);
            return true;
        }

        /// <summary>Картинка частью под рамкой: точки под рамкой закрашиваются в самой картинке.</summary>
        static bool PaintImage(IntPtr pg, IntPtr o, List<double[]> boxes, Color fill)
        {
            Pf.Mx m;
            // Images with transparency are refused, and so are matrices with a near-zero
            // determinant, which cannot be inverted; both lead to rasterizing the page.
            if (Pf.FPDFPageObj_HasTransparency(o) != 0 || Pf.FPDFPageObj_GetMatrix(o, out m) == 0) return false;
            double det = (double)m.A * m.D - (double)m.B * m.C;
            if (Math.Abs(det) < 1e-9) return false;
            // The bitmap read out of the image is edited and written back; it is destroyed in
            // finally either way.
            IntPtr bmp = Pf.FPDFImageObj_GetBitmap(o);
            if (bmp == IntPtr.Zero) return false;
            try
            {
                int w = Pf.FPDFBitmap_GetWidth(bmp), h = Pf.FPDFBitmap_GetHeight(bmp), fmt = Pf.FPDFBitmap_GetFormat(bmp);
                // Only bitmap formats 1 to 4 with a non-empty size are accepted.
                if (fmt < 1 || fmt > 4 || w <= 0 || h <= 0) return false;
                uint argb = 0xFF000000u | ((uint)fill.R << 16) | ((uint)fill.G << 8) | fill.B;
                foreach (var x in boxes)
                {
                    // углы рамки — в единичный квадрат картинки (обратная матрица), затем в точки картинки
                    var px = new List<double>(); var py = new List<double>();
                    foreach (var c in new[] { new[] { x[0], x[1] }, new[] { x[2], x[1] }, new[] { x[0], x[3] }, new[] { x[2], x[3] } })
                    {
                        // This applies the inverse of the image matrix: u and v give the corner's
                        // place in the unit square, with v running upward, so the pixel row is (1
                        // - v) * h. Example: with A=200, D=100, B=C=0, E=50, F=100 on a 400x200
                        // bitmap, corner (150, 150) gives dx 100, dy 50, det 20000, u 0.5 and v
                        // 0.5, which is pixel (200, 100).
                        double dx = c[0] - m.E, dy = c[1] - m.F;
                        double u = (m.D * dx - m.C * dy) / det, v = (-m.B * dx + m.A * dy) / det;
                        px.Add(u * w); py.Add((1 - v) * h);
                    }
                    // The bounding rectangle of the four mapped corners is clamped to the bitmap;
                    // a box that lies wholly off the image leaves nothing to paint and is skipped.
                    int x0 = Math.Max(0, (int)Math.Floor(px.Min())), x1 = Math.Min(w, (int)Math.Ceiling(px.Max()));
                    int y0 = Math.Max(0, (int)Math.Floor(py.Min())), y1 = Math.Min(h, (int)Math.Ceiling(py.Max()));
                    if (x1 <= x0 || y1 <= y0) continue;
                    // argb is the fill colour, fully opaque; a failed fill fails the page.
                    if (Pdfium.FPDFBitmap_FillRect(bmp, x0, y0, x1 - x0, y1 - y0, argb) == 0) return false;
                }
                // The painted copy is put back into the same image object.
                return Pf.FPDFImageObj_SetBitmap(new[] { pg }, 1, o, bmp) != 0;
            }
            finally { Pdfium.FPDFBitmap_Destroy(bmp); }
        }

        /// <summary>Лист заменяется своей картинкой (200 точек на дюйм) с закрашенными рамками.</summary>
        void PageAsImage(IntPtr pg, int p, List<RectangleF> frames, Color fill, PageMap map)
        {
            // k converts points to 200-dpi pixels: a 595 x 842 pt sheet becomes ceil(1652.8) x
            // ceil(2338.9) = 1653 x 2339 pixels.
            const float k = 200f / 72f;
            var size = Pages[p];
            int w = Math.Max(1, (int)Math.Ceiling(size.Width * k)), h = Math.Max(1, (int)Math.Ceiling(size.Height * k));
            IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(w, h, 4, IntPtr.Zero, 0);
            if (bmp == IntPtr.Zero) throw new Exception("не хватило памяти для картинки листа");
            Bitmap pic;
            try
            {
                // White is painted first, so areas the page leaves unpainted come out white in the
                // JPEG, which has no alpha.
                Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                Pdfium.FPDF_RenderPageBitmap(bmp, pg, 0, 0, w, h, 0, 0);
                uint argb = 0xFF000000u | ((uint)fill.R << 16) | ((uint)fill.G << 8) | fill.B;
                foreach (var r in frames)
                {
                    // Frames are in screen points, with Top mapping to the upper pixel row; floor
                    // and ceil widen them to whole pixels. Example: Left 72, Top 144, Right 144,
                    // Bottom 150 covers columns 200..400 and rows 400..417.
                    int x0 = Math.Max(0, (int)Math.Floor(r.Left * k)), y0 = Math.Max(0, (int)Math.Floor(r.Top * k));
                    int x1 = Math.Min(w, (int)Math.Ceiling(r.Right * k)), y1 = Math.Min(h, (int)Math.Ceiling(r.Bottom * k));
                    if (x1 > x0 && y1 > y0) Pdfium.FPDFBitmap_FillRect(bmp, x0, y0, x1 - x0, y1 - y0, argb);
                }
                pic = FromFpdf(bmp, false);
            }
            finally { Pdfium.FPDFBitmap_Destroy(bmp); }
            byte[] jpg;
            // The picture is encoded as JPEG at quality 90 and disposed of.
            using (pic) jpg = Conv.Jpeg(pic, 90);

            // Every object is removed, last index first, so the indexes still to visit stay valid;
            // the new image will be the only content.
            for (int i = Pf.FPDFPage_CountObjects(pg) - 1; i >= 0; i--) Remove(pg, Pf.FPDFPage_GetObject(pg, i));
            IntPtr img = Pdfium.FPDFPageObj_NewImageObj(Doc);
            // If loading the JPEG fails, the unattached image object is destroyed before the error
            // is raised.
            try { LoadJpeg(pg, img, jpg); }
            catch { Pf.FPDFPageObj_Destroy(img); throw new Exception("картинка листа не встала"); }
            // The unit square is stretched over the whole sheet through map, the same way PasteObj
            // places a pasted picture.
            var u = map.UnitTo(new RectangleF(0, 0, size.Width, size.Height));
            Pdfium.FPDFImageObj_SetMatrix(img, u[0], u[1], u[2], u[3], u[4], u[5]);
            Pdfium.FPDFPage_InsertObject(pg, img);
            if (Pdfium.FPDFPage_GenerateContent(pg) == 0) throw new Exception("лист не пересобрался");
        }
    }

    internal static partial class Pf
    {
        // для «Скрыть данные»
        [DllImport(L)] public static extern int FPDFAnnot_GetValueType(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key);
        /// <summary>
        /// CutPage treats results 4 and 6 as fields to be emptied through EmptyField.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_GetFormFieldType(IntPtr form, IntPtr annot);
        [DllImport(L)] public static extern int FPDFAnnot_GetFormFieldFlags(IntPtr form, IntPtr annot);
        /// <summary>
        /// EmptyField uses this to loosen the field's flags and then restore them.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_SetFormFieldFlags(IntPtr form, IntPtr annot, int flags);
        [DllImport(L)] public static extern int FORM_SetFocusedAnnot(IntPtr form, IntPtr annot);
        /// <summary>
        /// index is a size_t on the native side, hence UIntPtr.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_InsertObjectAtIndex(IntPtr page, IntPtr obj, UIntPtr index);
        /// <summary>
        /// x and y give the lower-left corner in user space, followed by width and height.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        [DllImport(L)] public static extern int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(L)] public static extern int FPDFPageObj_GetStrokeColor(IntPtr obj, out uint r, out uint g, out uint b, out uint a);
        /// <summary>
        /// fillMode chooses the fill rule, and stroke is a boolean passed as an int.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);
        [DllImport(L)] public static extern IntPtr FPDFText_GetTextObject(IntPtr tp, int index);
        /// <summary>
        /// Gives the origin of character index in page user space; SplitText places each piece at
        /// its first character's origin.
        /// </summary>
        [DllImport(L)] public static extern int FPDFText_GetCharOrigin(IntPtr tp, int index, out double x, out double y);
    }
}
