using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        const float Ascent = 0.8f;     // от верха строки до базовой линии, доля кегля
        const float Descent = 0.2f;    // от базовой линии до низа строки
        const float Leading = 1.2f;    // шаг строк, доля кегля

        // ---- шрифт системы, встроенный в документ (текст, номера страниц, слой OCR) -----------------

        /// <summary>
        /// TrueType системы (LinuxFonts.Find), встроенный в документ целиком как CID-шрифт: кириллица
        /// рисуется, текст извлекается. Закрыть FPDFFont_Close, когда объекты вставлены.
        /// </summary>
        IntPtr LoadSystemFont(string family, bool bold, bool italic, out string used)
        {
            return LoadFont(LinuxFonts.Find(family, bold, italic, out used), used);
        }

        IntPtr LoadFont(string file, string used)
        {
            byte[] data = File.ReadAllBytes(file);
            IntPtr f = Pf.FPDFText_LoadFont(Doc, data, (uint)data.Length, 2, 1);   // FPDF_FONT_TRUETYPE, CID
            if (f == IntPtr.Zero) throw new Exception("шрифт «" + used + "» не удалось встроить в PDF");
            return f;
        }

        int textPage = -1;   // лист, куда AddText вставил текст последним: его шрифт берётся снова

        /// <summary>
        /// Шрифт из файла file, уже встроенный в лист (PDFium называет его по имени PostScript — обычно имя
        /// файла без «-Regular»), если в нём есть все буквы text; иначе IntPtr.Zero. Живёт, пока лист открыт.
        /// </summary>
        static IntPtr SameFont(IntPtr pg, string file, string text)
        {
            string ps = System.IO.Path.GetFileNameWithoutExtension(file);
            if (ps.EndsWith("-Regular", StringComparison.Ordinal)) ps = ps.Substring(0, ps.Length - 8);
            int n = Pf.FPDFPage_CountObjects(pg);
            for (int i = 0; i < n; i++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(pg, i);
                if (Pf.FPDFPageObj_GetType(o) != Pf.TEXT) continue;
                IntPtr f = Pf.FPDFTextObj_GetFont(o);
                if (f != IntPtr.Zero && Pf.FPDFFont_GetIsEmbedded(f) == 1 && FontName(f) == ps && HasGlyphs(f, text)) return f;
            }
            return IntPtr.Zero;
        }

        /// <summary>Текстовый объект со строкой s; ширина строки в пунктах — в width.</summary>
        IntPtr NewText(IntPtr font, string s, float size, out float width)
        {
            IntPtr t = Pf.FPDFPageObj_CreateTextObj(Doc, font, size);
            if (t == IntPtr.Zero) throw new Exception("не удалось создать текст");
            Pf.FPDFText_SetText(t, Wide(s));
            float l, b, r, top;
            width = Pf.FPDFPageObj_GetBounds(t, out l, out b, out r, out top) != 0 ? r - l : 0;
            return t;
        }

        /// <summary>Поставить строку: базовая линия от экранной точки (x, y) вправо по экрану; sx — растяжение по ширине.</summary>
        static void PutText(IntPtr t, PageMap map, double x, double y, double sx)
        {
            var o = map.ToUser(x, y);
            var m = new Pf.Mx { A = (float)(map.Ux * sx), B = (float)(map.Uy * sx), C = (float)-map.Vx, D = (float)-map.Vy, E = (float)o.X, F = (float)o.Y };
            Pf.FPDFPageObj_SetMatrix(t, ref m);
        }

        /// <summary>Текст объекта, как его прочтёт извлечение текста (tp — текст этого листа).</summary>
        static string ObjText(IntPtr obj, IntPtr tp)
        {
            ulong n = Pf.FPDFTextObj_GetText(obj, tp, null, 0);
            if (n <= 2) return "";
            var buf = new byte[n];
            Pf.FPDFTextObj_GetText(obj, tp, buf, n);
            return System.Text.Encoding.Unicode.GetString(buf, 0, (int)n - 2);
        }

        /// <summary>Все ли буквы s прочтутся из объекта obj: для букв, которых нет в шрифте, PDFium пишет код 0.</summary>
        static bool Reads(IntPtr page, IntPtr obj, string s)
        {
            IntPtr tp = Pf.FPDFText_LoadPage(page);
            if (tp == IntPtr.Zero) return false;
            try { return PageText.Norm(ObjText(obj, tp)) == PageText.Norm(s); }
            finally { Pf.FPDFText_ClosePage(tp); }
        }

        // ---- добавить текст ---------------------------------------------------------------------

        /// <summary>
        /// Строки текста (каждая '\n' — новая строка) от экранной точки pt — верхнего левого угла первой строки.
        /// Возвращает семейство шрифта, которым текст написан на деле.
        /// </summary>
        public string AddText(int page, PointF pt, string text, float size, Color c, string family)
        {
            string used;
            string file = LinuxFonts.Find(family, false, false, out used);
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n');
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page), other = IntPtr.Zero, font = IntPtr.Zero;
            bool own = false;
            try
            {
                if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
                // этот шрифт уже встроен в лист или в лист прошлой вставки — вторая копия файлу не нужна
                font = SameFont(pg, file, string.Concat(lines));
                if (font == IntPtr.Zero && textPage >= 0 && textPage != page && textPage < Count)
                {
                    other = Pdfium.FPDF_LoadPage(Doc, textPage);
                    if (other != IntPtr.Zero) font = SameFont(other, file, string.Concat(lines));
                }
                if (font == IntPtr.Zero) { font = LoadFont(file, used); own = true; }
                var map = Map(pg);
                for (int k = 0; k < lines.Length; k++)
                {
                    if (lines[k].Length == 0) continue;
                    float w;
                    IntPtr t = NewText(font, lines[k], size, out w);
                    PutText(t, map, pt.X, pt.Y + size * Ascent + k * size * Leading, 1);
                    Pf.FPDFPageObj_SetFillColor(t, c.R, c.G, c.B, 255);
                    Pdfium.FPDFPage_InsertObject(pg, t);
                }
                Pdfium.FPDFPage_GenerateContent(pg);
                textPage = page;
            }
            finally
            {
                if (pg != IntPtr.Zero) Pdfium.FPDF_ClosePage(pg);
                if (other != IntPtr.Zero) Pdfium.FPDF_ClosePage(other);
                if (own) Pf.FPDFFont_Close(font);
            }
            return used;
        }

        // ---- строка под точкой ------------------------------------------------------------------

        /// <summary>Текстовый объект листа и его место на строке (в пространстве листа, вдоль строки).</summary>
        sealed class TObj
        {
            public int Index;
            public IntPtr H;
            public double Dx, Dy;      // направление строки
            public double Base;        // положение базовой линии поперёк строки
            public double S0, S1;      // от и до вдоль строки
            public double Em;          // кегль с учётом масштаба
            public RectangleF Box;     // экранные пункты
        }

        static TObj Read(IntPtr obj, int index, PageMap map)
        {
            Pf.Mx m;
            float l, b, r, t, size;
            if (Pf.FPDFPageObj_GetMatrix(obj, out m) == 0 || Pf.FPDFPageObj_GetBounds(obj, out l, out b, out r, out t) == 0) return null;
            if (Pf.FPDFTextObj_GetFontSize(obj, out size) == 0) size = 0;
            double len = Math.Sqrt(m.A * m.A + m.B * m.B);
            if (len < 1e-9) return null;
            var o = new TObj { Index = index, H = obj, Dx = m.A / len, Dy = m.B / len, Box = map.DispRect(l, b, r, t) };
            o.Base = o.Dx * m.F - o.Dy * m.E;
            o.Em = Math.Abs(size * (m.A * m.D - m.B * m.C) / len);
            if (o.Em < 0.1) o.Em = Math.Max(1, Math.Min(o.Box.Width, o.Box.Height));
            double s0 = double.MaxValue, s1 = double.MinValue;
            foreach (var p in new[] { new PointD(l, b), new PointD(l, t), new PointD(r, b), new PointD(r, t) })
            {
                double s = p.X * o.Dx + p.Y * o.Dy;
                s0 = Math.Min(s0, s); s1 = Math.Max(s1, s);
            }
            o.S0 = s0; o.S1 = s1;
            return o;
        }

        /// <summary>Видимые текстовые объекты листа (невидимый слой OCR — не строки для правки).</summary>
        static List<TObj> TextObjs(IntPtr pg, PageMap map)
        {
            var res = new List<TObj>();
            int n = Pf.FPDFPage_CountObjects(pg);
            for (int i = 0; i < n; i++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(pg, i);
                if (Pf.FPDFPageObj_GetType(o) != Pf.TEXT || Pf.FPDFTextObj_GetTextRenderMode(o) == 3) continue;
                var t = Read(o, i, map);
                if (t != null) res.Add(t);
            }
            return res;
        }

        /// <summary>На той же ли строке: то же направление и та же базовая линия.</summary>
        static bool SameLine(TObj a, TObj o)
        {
            return a.Dx * o.Dx + a.Dy * o.Dy > 0.99 && Math.Abs(o.Base - a.Base) < a.Em * 0.35;
        }

        /// <summary>Текстовые объекты строки под прямоугольником r (экранные пункты) по порядку в листе; null — текста нет.</summary>
        public List<PObj> LineAt(int page, RectangleF r)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try
            {
                var map = Map(pg);
                var all = TextObjs(pg, map);
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                TObj hit = null;
                double best = double.MaxValue;
                foreach (var o in all)
                {
                    var box = RectangleF.Inflate(o.Box, 1, 1);
                    if (!box.IntersectsWith(r)) continue;
                    double dx = cx < box.Left ? box.Left - cx : cx > box.Right ? cx - box.Right : 0;
                    double dy = cy < box.Top ? box.Top - cy : cy > box.Bottom ? cy - box.Bottom : 0;
                    double d = dx + dy * 4 + (o.Box.Width * o.Box.Height) * 1e-6;
                    if (d < best) { best = d; hit = o; }
                }
                if (hit == null) return null;
                // строка растёт в обе стороны, пока рядом есть объекты на той же базовой линии
                var line = new List<TObj> { hit };
                double u0 = hit.S0, u1 = hit.S1, gap = hit.Em * 1.2;
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    foreach (var o in all)
                    {
                        if (line.Contains(o) || !SameLine(hit, o) || o.S0 > u1 + gap || o.S1 < u0 - gap) continue;
                        line.Add(o);
                        u0 = Math.Min(u0, o.S0); u1 = Math.Max(u1, o.S1);
                        grew = true;
                    }
                }
                var res = new List<PObj>();
                foreach (var o in line.OrderBy(x => x.Index))
                {
                    uint cr, cg, cb, ca;
                    var col = Pf.FPDFPageObj_GetFillColor(o.H, out cr, out cg, out cb, out ca) != 0 ? Color.FromArgb((int)ca, (int)cr, (int)cg, (int)cb) : Color.Black;
                    res.Add(new PObj { Index = o.Index, Type = 1, Box = o.Box, Size = (float)o.Em, Color = col });
                }
                return res;
            }
            finally { Pdfium.FPDF_ClosePage(pg); }
        }

        static string FontName(IntPtr f)
        {
            if (f == IntPtr.Zero) return "";
            var n = Pf.FPDFFont_GetBaseFontName(f, null, UIntPtr.Zero).ToUInt64();
            if (n <= 1) return "";
            var b = new byte[n];
            Pf.FPDFFont_GetBaseFontName(f, b, (UIntPtr)n);
            return System.Text.Encoding.UTF8.GetString(b, 0, (int)n - 1);
        }

        static bool IsBold(IntPtr f, string name)
        {
            string s = name.ToLowerInvariant();
            return (f != IntPtr.Zero && Pf.FPDFFont_GetWeight(f) >= 600) || s.Contains("bold") || s.Contains("black") || s.Contains("heavy");
        }

        static bool IsItalic(IntPtr f, string name)
        {
            string s = name.ToLowerInvariant();
            int angle;
            return (f != IntPtr.Zero && ((Pf.FPDFFont_GetFlags(f) & 64) != 0 || (Pf.FPDFFont_GetItalicAngle(f, out angle) != 0 && angle != 0)))
                || s.Contains("italic") || s.Contains("oblique");
        }

        /// <summary>Объекты строки на загруженном листе — по ходу строки; null, если лист уже не тот.</summary>
        static List<TObj> Resolve(IntPtr pg, List<PObj> line)
        {
            if (line == null || line.Count == 0) return null;
            var map = Map(pg);
            int n = Pf.FPDFPage_CountObjects(pg);
            var res = new List<TObj>();
            foreach (var p in line)
            {
                if (p.Index < 0 || p.Index >= n) return null;
                IntPtr o = Pf.FPDFPage_GetObject(pg, p.Index);
                if (Pf.FPDFPageObj_GetType(o) != Pf.TEXT) return null;
                var t = Read(o, p.Index, map);
                if (t == null) return null;
                res.Add(t);
            }
            return res.OrderBy(t => t.S0).ToList();
        }

        /// <summary>Текст строки: объекты по ходу строки, между далёкими — пробел.</summary>
        public string LineText(int page, List<PObj> line)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr tp = IntPtr.Zero;
            try
            {
                var objs = Resolve(pg, line);
                if (objs == null) return null;
                tp = Pf.FPDFText_LoadPage(pg);
                if (tp == IntPtr.Zero) return null;
                var sb = new System.Text.StringBuilder();
                TObj prev = null;
                foreach (var o in objs)
                {
                    string s = ObjText(o.H, tp).Replace("\r", "").Replace("\n", "");
                    if (sb.Length > 0 && sb[sb.Length - 1] == ' ') s = s.TrimStart(' ');   // пробел на стыке — один
                    if (prev != null && o.S0 - prev.S1 > prev.Em * 0.15 && sb.Length > 0 && sb[sb.Length - 1] != ' ' && !s.StartsWith(" "))
                        sb.Append(' ');
                    sb.Append(s);
                    prev = o;
                }
                return sb.ToString().TrimEnd();
            }
            finally
            {
                if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>
        /// Заменить строку тем же шрифтом с того же места (первый объект строки получает весь текст, прочие
        /// уходят). false — в шрифте документа нет нужных букв или строка уже не та; лист тогда не меняется.
        /// </summary>
        public bool TryReplaceLine(int page, List<PObj> line, string text)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try
            {
                var objs = Resolve(pg, line);
                if (objs == null) return false;
                IntPtr first = objs[0].H;
                if (!HasGlyphs(Pf.FPDFTextObj_GetFont(first), text)) return false;
                Pf.FPDFText_SetText(first, Wide(text));
                foreach (var o in objs.Skip(1).OrderByDescending(x => x.Index)) Remove(pg, o.H);
                // лист закрывается без GenerateContent — правка пропадает
                if (!Reads(pg, first, text)) return false;
                Pdfium.FPDFPage_GenerateContent(pg);
                return true;
            }
            finally
            {
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>
        /// Есть ли в шрифте знаки всех букв text. В подмножестве шрифта, встроенном в файл, лишь напечатанные
        /// буквы: у прочих ширина 0 или вместо знака — пустой .notdef (знак кода 0), хотя код прочтётся верно.
        /// </summary>
        static bool HasGlyphs(IntPtr font, string text)
        {
            if (font == IntPtr.Zero) return false;
            IntPtr notdef = Pf.FPDFFont_GetGlyphPath(font, 0, 1000);
            foreach (char ch in text.Distinct())
            {
                float w;
                if (Pf.FPDFFont_GetGlyphWidth(font, ch, 1000, out w) == 0 || w <= 0) return false;
                if (char.IsWhiteSpace(ch)) continue;
                IntPtr p = Pf.FPDFFont_GetGlyphPath(font, ch, 1000);
                if (p == IntPtr.Zero || Pf.FPDFGlyphPath_CountGlyphSegments(p) <= 0 || SamePath(p, notdef)) return false;
            }
            return true;
        }

        static bool SamePath(IntPtr a, IntPtr b)
        {
            if (b == IntPtr.Zero) return false;
            int n = Pf.FPDFGlyphPath_CountGlyphSegments(a);
            if (n != Pf.FPDFGlyphPath_CountGlyphSegments(b)) return false;
            for (int i = 0; i < n; i++)
            {
                float ax, ay, bx, by;
                IntPtr sa = Pf.FPDFGlyphPath_GetGlyphPathSegment(a, i), sb = Pf.FPDFGlyphPath_GetGlyphPathSegment(b, i);
                Pf.FPDFPathSegment_GetPoint(sa, out ax, out ay);
                Pf.FPDFPathSegment_GetPoint(sb, out bx, out by);
                if (ax != bx || ay != by) return false;
            }
            return true;
        }

        static void Remove(IntPtr pg, IntPtr obj)
        {
            if (Pf.FPDFPage_RemoveObject(pg, obj) != 0) Pf.FPDFPageObj_Destroy(obj);
        }

        /// <summary>
        /// Заменить строку шрифтом системы с того же места, тем же кеглем и цветом. systemFont=false — шрифт
        /// с названием шрифта документа (исключение, если в нём нет нужных букв), true — обычный шрифт
        /// системы того же рода: с засечками, моноширинный или без засечек.
        /// </summary>
        public void ReplaceTextLine(int page, List<PObj> line, string text, bool systemFont)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr font = IntPtr.Zero, same = IntPtr.Zero;
            try
            {
                var objs = Resolve(pg, line);
                if (objs == null) throw new Exception("строка изменилась — щёлкните по ней ещё раз");
                IntPtr first = objs[0].H;
                IntPtr f0 = Pf.FPDFTextObj_GetFont(first);
                string name = FontName(f0);
                string used;
                string file = LinuxFonts.Find(systemFont ? Generic(name) : PdfLayout.Family(name ?? ""), IsBold(f0, name), IsItalic(f0, name), out used);
                same = SameFont(pg, file, text);
                font = same != IntPtr.Zero ? same : LoadFont(file, used);
                float size;
                if (Pf.FPDFTextObj_GetFontSize(first, out size) == 0 || size <= 0) size = 12;
                IntPtr t = Pf.FPDFPageObj_CreateTextObj(Doc, font, size);
                Pf.FPDFText_SetText(t, Wide(text));
                Pf.Mx m;
                Pf.FPDFPageObj_GetMatrix(first, out m);
                Pf.FPDFPageObj_SetMatrix(t, ref m);
                uint r, g, b, a;
                if (Pf.FPDFPageObj_GetFillColor(first, out r, out g, out b, out a) != 0) Pf.FPDFPageObj_SetFillColor(t, r, g, b, a);
                foreach (var o in objs.OrderByDescending(x => x.Index)) Remove(pg, o.H);
                Pdfium.FPDFPage_InsertObject(pg, t);
                // лист закрывается без GenerateContent — правка пропадает
                if (!Reads(pg, t, text)) throw new Exception("в шрифте «" + used + "» нет нужных букв");
                Pdfium.FPDFPage_GenerateContent(pg);
            }
            finally
            {
                Pdfium.FPDF_ClosePage(pg);
                if (font != IntPtr.Zero && font != same) Pf.FPDFFont_Close(font);
            }
        }

        /// <summary>Род шрифта для fontconfig: serif, monospace или sans-serif.</summary>
        static string Generic(string name)
        {
            string f = (PdfLayout.Family(name ?? "") ?? "").ToLowerInvariant();
            if (f.Contains("courier") || f.Contains("mono") || f.Contains("consolas")) return "monospace";
            if (f.Contains("times") || f.Contains("roman") || (f.Contains("serif") && !f.Contains("sans")) || f.Contains("georgia") || f.Contains("cambria") || f.Contains("garamond") || f.Contains("bookman")) return "serif";
            return "sans-serif";
        }
    }

    /// <summary>Функции PDFium для текста: шрифты, текстовые объекты.</summary>
    internal static partial class Pf
    {
        [DllImport(L)] public static extern IntPtr FPDFText_LoadFont(IntPtr doc, byte[] data, uint size, int fontType, int cid);
        [DllImport(L)] public static extern void FPDFFont_Close(IntPtr font);
        [DllImport(L)] public static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float size);
        [DllImport(L)] public static extern int FPDFText_SetText(IntPtr obj, byte[] text);
        [DllImport(L)] public static extern ulong FPDFTextObj_GetText(IntPtr obj, IntPtr textPage, byte[] buf, ulong len);
        [DllImport(L)] public static extern int FPDFTextObj_GetFontSize(IntPtr obj, out float size);
        [DllImport(L)] public static extern IntPtr FPDFTextObj_GetFont(IntPtr obj);
        [DllImport(L)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr obj);
        [DllImport(L)] public static extern int FPDFTextObj_SetTextRenderMode(IntPtr obj, int mode);
        [DllImport(L)] public static extern UIntPtr FPDFFont_GetBaseFontName(IntPtr font, byte[] buf, UIntPtr len);
        [DllImport(L)] public static extern int FPDFFont_GetIsEmbedded(IntPtr font);
        [DllImport(L)] public static extern int FPDFFont_GetWeight(IntPtr font);
        [DllImport(L)] public static extern int FPDFFont_GetFlags(IntPtr font);
        [DllImport(L)] public static extern int FPDFFont_GetItalicAngle(IntPtr font, out int angle);
        [DllImport(L)] public static extern int FPDFPageObj_GetBounds(IntPtr obj, out float left, out float bottom, out float right, out float top);
        [DllImport(L)] public static extern int FPDFPageObj_SetMatrix(IntPtr obj, ref Mx m);
        [DllImport(L)] public static extern int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(L)] public static extern int FPDFPageObj_GetFillColor(IntPtr obj, out uint r, out uint g, out uint b, out uint a);
        [DllImport(L)] public static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr obj);
        [DllImport(L)] public static extern void FPDFPageObj_Destroy(IntPtr obj);
        [DllImport(L)] public static extern int FPDFFont_GetGlyphWidth(IntPtr font, uint glyph, float size, out float width);
        [DllImport(L)] public static extern IntPtr FPDFFont_GetGlyphPath(IntPtr font, uint glyph, float size);
        [DllImport(L)] public static extern int FPDFGlyphPath_CountGlyphSegments(IntPtr path);
        [DllImport(L)] public static extern IntPtr FPDFGlyphPath_GetGlyphPathSegment(IntPtr path, int index);
        [DllImport(L)] public static extern int FPDFPathSegment_GetPoint(IntPtr segment, out float x, out float y);
    }
}
