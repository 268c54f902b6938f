/*
 * Shrinks a PDF by re-encoding its images as JPEG through PDFium and then drops objects that
 * nothing references, with a small startup timer beside it. ToSize walks a ladder of settings and
 * calls Run for each one until the output fits the limit. Run opens the bytes, sends every image
 * object on every page to Recompress, and rebuilds page content where images changed. It then
 * saves the document and passes the result to PdfGc.Compact, which rewrites the xref table. Every
 * PDFium call runs under the Pdfium.Sync lock. Prof gathers timing marks in memory and writes them
 * once to a log of recent runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;


namespace PdfEditor {
    /// <summary>
    /// Holds one copied page object of one of the kinds listed at Type, together with its text,
    /// font, image or vector data.
    /// </summary>
    internal class ObjClip {
        public int Type;                      // 1 текст, 2 растр, 3 вектор
        public Color Color = Color.Black;
        public byte[] Jpeg;
        public Bitmap Bmp;
        public SizeF Size;
        public int Count = 1;                 // сколько таких объектов скопировано подряд
        public string Text;
        public string Font;                   // имя гарнитуры из документа
        public float FontSize;                // высота букв в точках
        public bool Bold, Italic;            // жирность и курсив
        public IntPtr Vec;                    // векторный объект
        public PageMap SrcMap;
        public RectangleF SrcBox;
        public bool HasPos;
    }

    // Уменьшение размера PDF — как в «ПДФ24»: картинки ниже выбранного разрешения
    // перекодируются в JPEG, весь файл переписывается в сжатом виде.
    internal static class Shrink {
        // [разрешение, качество JPEG, порог «много битов на точку картинки — перекодировать»]
        public static readonly string[] Names = { "Слабое", "Среднее", "Сильное" };
        public static readonly string[] Notes = {
            "Картинки крупнее 300 точек на дюйм — до 300, качество JPEG высокое. На глаз и при печати разницы нет.",
            "Картинки до 150 точек на дюйм — для почты, СБИС, ЕИС. Текст сканов читается свободно.",
            "Картинки до 100 точек на дюйм и сильнее JPEG — для тяжёлых сканов, когда важен размер."
        };
        /// <summary>
        /// Dpi, Q and Bpp are parallel arrays indexed by mode 0–2, matching Names, and Lv reads all
        /// three at one index, so a mode outside 0–2 throws.
        /// </summary>
        static readonly int[] Dpi = { 300, 150, 100 };
        static readonly int[] Q   = { 85, 68, 50 };
        /// <summary>
        /// Bpp is compared in Recompress against raw JPEG stream bytes per pixel; the value 99 for
        /// the first level means existing JPEGs are in practice redone there only when their
        /// resolution is too high.
        /// </summary>
        static readonly double[] Bpp = { 99, 0.30, 0.18 };

        public static Level Lv(int mode) {
            return new Level { Dpi = Dpi[mode], Q = Q[mode], Bpp = Bpp[mode], Name = Names[mode] };
        }

        /// <summary>
        /// Images counts image objects seen and Changed counts those replaced; Before and After are
        /// byte lengths, and ToSize sets Fits and Level.
        /// </summary>
        public class Result {
            public byte[] Data;
            public int Images, Changed;
            public long Before, After;
            public string Level;
            public bool Fits = true;
        }
        public class Level {
            public int Dpi, Q;
            public double Bpp;
            public bool Gray;
            public string Name;
        }

        public static Result Run(byte[] src, int mode, Func<int, int, bool> progress) {
            return Run(src, Lv(mode), progress);
        }

        // Ступеньки от лёгкой к сильной: берём первую, что уложилась в предел,
        // а если ни одна не уложилась — самый маленький результат.
        public static Result ToSize(byte[] src, long max, bool gray, Func<int, int, bool> progress) {
            Level[] ladder = {
                new Level { Dpi = 300, Q = 85, Bpp = 99, Name = "300 точек" },
                new Level { Dpi = 200, Q = 75, Bpp = 0.40, Name = "200 точек" },
                new Level { Dpi = 150, Q = 68, Bpp = 0.30, Name = "150 точек" },
                new Level { Dpi = 150, Q = 55, Bpp = 0.22, Name = "150 точек, JPEG 55" },
                new Level { Dpi = 120, Q = 50, Bpp = 0.18, Name = "120 точек" },
                new Level { Dpi = 100, Q = 42, Bpp = 0.14, Name = "100 точек" },
                new Level { Dpi = 85, Q = 35, Bpp = 0.10, Name = "85 точек" },
                new Level { Dpi = 72, Q = 30, Bpp = 0.08, Name = "72 точки" },
            };
            // A file already under the limit is returned untouched unless grey was requested,
            // because grey conversion has to rewrite the images anyway.
            if (src.Length <= max && !gray) return new Result { Data = src, Before = src.Length, After = src.Length, Fits = true, Level = "без сжатия" };
            Result best = null;
            for (int i = 0; i < ladder.Length; i++) {
                // Gray is set on each step so the whole ladder converts the same way.
                Level lv = ladder[i]; lv.Gray = gray;
                int step = i;
                // Maps page j of n in step i onto one overall scale: with 8 steps, step 2, page 3
                // of 10 reports 23 of 80.
                Result r = Run(src, lv, progress == null ? null : new Func<int, int, bool>((j, n) => progress(step * n + j, ladder.Length * n)));
                // A null result means the callback asked to stop.
                if (r == null) return null;
                r.Level = lv.Name + (gray ? ", серый" : "");
                if (best == null || r.After < best.After) best = r;
                if (r.After <= max) { r.Fits = true; return r; }
            }
            // best is not null here, because the loop either returned or assigned it on its first
            // pass.
            best.Fits = best.After <= max; return best;
        }

        public static Result Run(byte[] src, Level lv, Func<int, int, bool> progress) {
            Result res = new Result { Before = src.Length };
            // PDFium reads from this unmanaged buffer for as long as the document is open, so it
            // is freed only in the finally after closing; Math.Max avoids a zero-byte allocation.
            IntPtr dp = Marshal.AllocHGlobal(Math.Max(1, src.Length));
            Marshal.Copy(src, 0, dp, src.Length);
            IntPtr doc;
            lock (Pdfium.Sync) doc = Pdfium.FPDF_LoadMemDocument64(dp, (uint)src.Length, null);
            if (doc == IntPtr.Zero) { Marshal.FreeHGlobal(dp); throw new Exception("файл не открылся для сжатия"); }
            try {
                int n; lock (Pdfium.Sync) n = Pdfium.FPDF_GetPageCount(doc);
                for (int p = 0; p < n; p++) {
                    // Stopping here still runs the outer finally, which closes the document and
                    // frees the buffer.
                    if (progress != null && !progress(p, n)) return null;
                    lock (Pdfium.Sync) {
                        IntPtr page = Pdfium.FPDF_LoadPage(doc, p);
                        if (page == IntPtr.Zero) continue;
                        try {
                            int cnt = Pf.FPDFPage_CountObjects(page);
                            bool changed = false;
                            bool touched = false;
                            for (int i = 0; i < cnt; i++) {
                                IntPtr o = Pf.FPDFPage_GetObject(page, i);
                                if (Pf.FPDFPageObj_GetType(o) != Pf.IMAGE) continue;
                                res.Images++;
                                touched = true;
                                // A failure on one image is only printed when CPDF_DEBUG is set;
                                // the remaining images on the page are still processed.
                                try { if (Recompress(page, o, lv)) { changed = true; res.Changed++; } }
                                catch (Exception ex) { if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("page " + p + ": " + ex); }
                            }
                            // картинки заменены: единичным преобразованием объекты помечаются
                            // изменёнными, и содержимое страницы собирается заново
                            if (changed || res.Changed > 0 && touched) {
                                // The page is regenerated when it had its own replacement, or when
                                // it holds images and an earlier page already had one.
                                for (int i = 0; i < cnt; i++) {
                                    IntPtr o = Pf.FPDFPage_GetObject(page, i);
                                    if (Pf.FPDFPageObj_GetType(o) == Pf.IMAGE) Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, 0, 0);
                                }
                                Pdfium.FPDFPage_GenerateContent(page);
                            }
                        } finally { Pdfium.FPDF_ClosePage(page); }
                    }
                }
                lock (Pdfium.Sync) res.Data = PdfDoc.SaveBytes(doc);
                // сохранённый файл может держать объекты, на которые никто не ссылается, — их выкидываем
                try { res.Data = PdfGc.Compact(res.Data); } catch { }
            } finally { lock (Pdfium.Sync) Pdfium.FPDF_CloseDocument(doc); Marshal.FreeHGlobal(dp); }
            // The source bytes are returned when the result is not smaller, unless a grey
            // conversion actually replaced images; CPDF_DEBUG keeps the result so it can be
            // inspected.
            if ((res.Data.Length >= src.Length) && (!lv.Gray || res.Changed <= 0)) { if (Environment.GetEnvironmentVariable("CPDF_DEBUG") == null) res.Data = src; }
            res.After = res.Data.Length;
            return res;
        }

        /// <summary>
        /// Returns true only when the image was replaced. It skips transparent, 1-bit, tiny and
        /// already compact images, and replacements that do not pay off.
        /// </summary>
        static bool Recompress(IntPtr p, IntPtr o, Level lv) {
            if (Pf.FPDFPageObj_HasTransparency(o) != 0) return false;   // у картинки есть прозрачные точки
            string filter = " " + ImageFilters(o);
            // Эти кодировки для сканов обычно мельче JPEG — не трогаем.
            if (filter.Contains("JBIG2") || filter.Contains("CCITT") || filter.Contains("JPX")) return false;
            Pf.ImgMeta m;
            if (Pf.FPDFImageObj_GetImageMetadata(o, p, out m) != 0 && m.Bpp <= 1) return false;   // скан 1-битный
            uint pw, ph;
            if (Pf.FPDFImageObj_GetImagePixelSize(o, out pw, out ph) == 0) return false;
            if (pw < 16 || ph < 16) return false;
            Pf.Mx mx; Pf.FPDFPageObj_GetMatrix(o, out mx);
            // The lengths of the matrix columns give the drawn size in points, so A=595, B=0 means
            // 595 pt wide.
            double wPt = Math.Sqrt(mx.A * mx.A + mx.B * mx.B), hPt = Math.Sqrt(mx.C * mx.C + mx.D * mx.D);
            if (wPt < 1 || hPt < 1) return false;
            // A 2480×3508 pixel scan drawn at 595×842 pt gives 2480/(595/72) ≈ 300 dpi; the larger
            // of the two axes is used.
            double dpi = Math.Max(pw / (wPt / 72.0), ph / (hPt / 72.0));
            // A null buffer only asks for the length of the stream as stored.
            uint rawLen = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
            bool alreadyJpeg = filter.Contains("DCTDecode");
            // The 10% margin spares images near the target: at level 150, up to 165 dpi is left
            // alone.
            bool tooBig = dpi > lv.Dpi * 1.1;                                            // на бумаге пикселей больше нужного
            // JPEG перекодируем, если битов на его точку больше порога ступеньки;
            // прочие — на всех ступеньках, кроме «слабой».
            bool worth = tooBig || (alreadyJpeg ? rawLen / (double)(pw * ph) > lv.Bpp : lv.Dpi < 300);
            bool recol = lv.Gray && m.ColorSpace != 1;                   // 1 — DeviceGray
            if (!worth && !recol) return false;
            // In the example above at level 150, f = 150/300 = 0.5, which gives 1240×1754 pixels.
            double f = tooBig ? lv.Dpi / dpi : 1;
            int w = Math.Max(1, (int)Math.Round(pw * f)), h = Math.Max(1, (int)Math.Round(ph * f));
            IntPtr bmp = Pf.FPDFImageObj_GetBitmap(o);
            if (bmp == IntPtr.Zero) return false;
            // карта уже серая (FPDFBitmap_Gray = 1) — перекрашивать не нужно
            bool isGray = Pf.FPDFBitmap_GetFormat(bmp) == 1;
            byte[] jpg;
            using (Bitmap src = PdfDoc.FromFpdf(bmp, false)) {
                Pdfium.FPDFBitmap_Destroy(bmp);
                using (Bitmap re = new Bitmap(w, h, PixelFormat.Format24bppRgb)) {
                    using (Graphics g = Graphics.FromImage(re)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (ImageAttributes a = new ImageAttributes()) {
                            // Mirrored tiling stops the bicubic filter from sampling empty space
                            // beyond the edges, which would darken the border.
                            a.SetWrapMode(WrapMode.TileFlipXY);
                            // в серый: R=G=B по яркости Y
                            if (lv.Gray && !isGray) a.SetColorMatrix(new ColorMatrix(new[] { new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f }, new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } }));
                            g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, a);
                        }
                    }
                    jpg = (isGray || lv.Gray) ? GrayJpeg(re, lv.Q) : Conv.Jpeg(re, lv.Q);
                }
            }
            if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("img " + pw + "x" + ph + " dpi " + (int)dpi + " raw " + rawLen + " -> " + jpg.Length);
            // новый JPEG не меньше прежнего хотя бы на десятую — оставляем прежний;
            // при переводе цветной картинки в серый допускаем рост до 30%
            if (jpg.Length >= rawLen * 0.9 && (!lv.Gray || isGray || jpg.Length >= rawLen * 1.3)) return false;
            LoadJpeg(p, o, jpg);
            return true;
        }

        // Серый JPEG
        static byte[] GrayJpeg(Bitmap b, int q) { return Conv.Jpeg(b, q); }

        // Кодировки потока картинки, по порядку; последняя — кодировка самих пикселей.
        static string ImageFilters(IntPtr o) {
            // Each filter name is followed by a space, and the caller adds a leading one, so
            // Contains checks see whole names; an image with no filters gives an empty string.
            StringBuilder sb = new StringBuilder();
            int n = Pf.FPDFImageObj_GetImageFilterCount(o);
            for (int i = 0; i < n; i++) {
                byte[] b = new byte[64];
                uint got = Pf.FPDFImageObj_GetImageFilter(o, i, b, (uint)b.Length);
                // Names are read into a 64-byte buffer and trailing NULs are trimmed.
                if (got > 0) sb.Append(Encoding.ASCII.GetString(b, 0, (int)Math.Min(got, 64)).TrimEnd('\0')).Append(' ');
            }
            return sb.ToString();
        }

        // JPEG-поток — в картинку как есть, без перекрашивания
        static void LoadJpeg(IntPtr p, IntPtr o, byte[] data) {
            // PDFium pulls the JPEG in blocks through this callback; a read past the end returns 0
            // as a failure.
            Pdfium.GetBlockFn rd = delegate(IntPtr param, uint pos, IntPtr buf, uint size) {
                if (pos + size > data.Length) return 0;
                Marshal.Copy(data, (int)pos, buf, (int)size);
                return 1;
            };
            Pdfium.FileAccess fa = new Pdfium.FileAccess { FileLen = (uint)data.Length, GetBlock = rd, Param = IntPtr.Zero };
            if (Pdfium.FPDFImageObj_LoadJpegFileInline(new[] { p }, 1, o, ref fa) == 0) throw new Exception("картинка не заменилась");
            // The native side holds a function pointer made from rd, so the delegate must stay
            // alive until the call has returned.
            GC.KeepAlive(rd);
        }
        /// <summary>
        /// 1536 gives "1.5 КБ", 20480 gives "20 КБ", and 5 MiB gives "5.00 МБ".
        /// </summary>
        public static string Size(long b) {
            if (b < 1024) return b + " Б";
            if (b < 1024 * 1024) return (b / 1024.0).ToString(b < 10 * 1024 ? "0.0" : "0") + " КБ";
            return (b / 1048576.0).ToString(b < 10 * 1048576 ? "0.00" : "0.0") + " МБ";
        }
    }

    // Сохранённый pdfium документ может держать объекты, на которые никто не ссылается.
    // Здесь они выкидываются: уцелевшие объекты и трейлер переносятся байт в байт,
    // таблица xref строится заново.
    internal static class PdfGc {
        /// <summary>
        /// Matches indirect references such as "12 0 R" and captures the object number. The
        /// lookarounds stop it from starting inside a longer number or ending inside a longer word.
        /// </summary>
        static readonly Regex RefRx = new Regex(@"(?<![0-9])(\d+)\s+(\d+)\s+R(?![A-Za-z0-9])");

        /// <summary>
        /// A plain byte search, so binary stream data is never decoded as text.
        /// </summary>
        static int IndexOf(byte[] f, string what, int from) {
            byte[] w = Encoding.ASCII.GetBytes(what);
            for (int i = Math.Max(0, from), e = f.Length - w.Length; i <= e; i++) {
                if (f[i] != w[0]) continue;
                int k = 1; while (k < w.Length && f[i + k] == w[k]) k++;
                if (k == w.Length) return i;
            }
            return -1;
        }

        public static byte[] Compact(byte[] f) {
            // startxref and its offset must lie within the last 64 bytes, or the file is returned
            // unchanged.
            string tail = Encoding.ASCII.GetString(f, Math.Max(0, f.Length - 64), Math.Min(64, f.Length));
            int sx = tail.LastIndexOf("startxref"); if (sx < 0) return f;
            long xo = long.Parse(Regex.Match(tail.Substring(sx + 9), @"\d+").Value);
            // Only a classic xref table at the stated offset is handled; anything else there, such
            // as a cross-reference stream, leaves the file as it is.
            if (xo <= 0 || xo >= f.Length || Encoding.ASCII.GetString(f, (int)xo, 4) != "xref") return f;
            int tr = (int)xo + 4;
            Dictionary<int, int> offs = new Dictionary<int, int>();                  // номер → смещение
            string x = Encoding.ASCII.GetString(f, tr, f.Length - tr);
            int te = x.IndexOf("trailer"); if (te < 0) return f;
            int start = 0;
            // A line with two numbers starts a subsection at that object number. A line with three
            // fields is one entry, and only in-use ("n") entries get an offset.
            foreach (string dr in x.Substring(0, te).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] q = dr.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (q.Length == 2) start = int.Parse(q[0]);
                else if (q.Length == 3) { if (q[2] == "n") offs[start] = int.Parse(q[0]); start++; }
            }
            if (x.IndexOf("trailer", te + 7) >= 0) return f;                        // таблиц несколько — не трогаем
            string trailer = x.Substring(te + 7);
            int su = trailer.IndexOf("startxref");
            if (su > 0) trailer = trailer.Substring(0, su);
            // Incremental updates, encryption and hybrid xref streams all make offsets or
            // references unreliable to rewrite, so such files are kept whole.
            if (trailer.Contains("/Prev") || trailer.Contains("/Encrypt") || trailer.Contains("/XRefStm")) return f;
            // ссылки ищутся до начала потока или до endobj, что раньше
            Dictionary<int, int[]> span = new Dictionary<int, int[]>();
            Dictionary<int, List<int>> refs = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<int,int> kv in offs) {
                // An object's span runs from its offset to just past its endobj; if any endobj is
                // missing, nothing is changed.
                int o = kv.Value, e = IndexOf(f, "endobj", o); if (e < 0) return f;
                e += 6; span[kv.Key] = new[] { o, e };
                int s0 = IndexOf(f, "stream", o), c = (s0 >= 0 && s0 < e) ? s0 : e;
                List<int> rs = new List<int>();
                // Only the part before the stream keyword is searched, so compressed stream bytes
                // never yield false references; self-references are ignored.
                foreach (Match m in RefRx.Matches(Encoding.ASCII.GetString(f, o, c - o))) { int num = int.Parse(m.Groups[1].Value); if (num != kv.Key) rs.Add(num); }
                refs[kv.Key] = rs;
            }
            HashSet<int> keep = new HashSet<int>(); Stack<int> todo = new Stack<int>();
            // Roots are every reference in the trailer, such as /Root and /Info.
            foreach (Match m in RefRx.Matches(trailer)) todo.Push(int.Parse(m.Groups[1].Value));
            // Depth-first walk: numbers without a span, or already kept, are skipped, which also
            // ends cycles.
            while (todo.Count > 0) { int o = todo.Pop(); if (!span.ContainsKey(o) || !keep.Add(o)) continue; foreach (int r in refs[o]) todo.Push(r); }
            if (keep.Count == span.Count) return f;                                 // брошенного нет
            // заголовок %PDF и бинарная метка
            MemoryStream ms = new MemoryStream();
            int pdfStart = IndexOf(f, "\n", IndexOf(f, "%PDF", 0)) + 1;
            ms.Write(f, 0, pdfStart);
            byte[] bin = { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }; ms.Write(bin, 0, bin.Length);
            // maxn covers every in-use number, including dropped ones, so the table keeps its size
            // and dropped numbers become free entries.
            int maxn = 0; foreach (int n in offs.Keys) maxn = Math.Max(maxn, n);
            Dictionary<int, long> newpos = new Dictionary<int, long>();
            List<int> order = new List<int>(keep); order.Sort();
            // Kept objects are copied byte for byte in number order, each followed by a newline,
            // and their new offsets are recorded.
            foreach (int o in order) { newpos[o] = ms.Position; int[] s = span[o]; ms.Write(f, s[0], s[1] - s[0]); ms.WriteByte(0x0A); }
            long nxref = ms.Position;
            StringBuilder xb = new StringBuilder(); xb.Append("xref\n0 ").Append(maxn + 1).Append("\n");
            for (int i = 0; i <= maxn; i++) {
                // Each entry is ten digits of offset, a five-digit generation and a type letter,
                // 20 bytes with CRLF, as the PDF format requires.
                long p; if (newpos.TryGetValue(i, out p)) xb.Append(p.ToString("0000000000")).Append(" 00000 n\r\n");
                else xb.Append("0000000000 65535 f\r\n");
            }
            // The old trailer text is reused as it is, so its /Size and references stay valid
            // against the rebuilt numbering.
            xb.Append("trailer\n").Append(trailer.Trim()).Append("\nstartxref\n").Append(nxref).Append("\n%%EOF\n");
            byte[] xs = Encoding.ASCII.GetBytes(xb.ToString()); ms.Write(xs, 0, xs.Length);
            return ms.ToArray();
        }
    }

    // Замер времени запуска: отметки копятся в памяти и дописываются в журнал,
    // где хранятся последние двадцать запусков.
    internal static class Prof {
        static readonly System.Collections.Generic.List<string> marks = new System.Collections.Generic.List<string>(); // основной и фоновый поток
        static readonly Stopwatch sw = Stopwatch.StartNew(); // одни часы на всех, а не по потоку
        static long last;                                    // время последней отметки
        static bool done;                                    // Finish вызывается дважды: Shown и выход — писать один раз
        /// <summary>
        /// Milliseconds since the process started; 0 if the start time cannot be read.
        /// </summary>
        static double Since() { try { return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; } catch { return 0; } }
        static readonly double pre = Since();                // до Main: загрузка CLR и JIT
        public static void Mark(string what) {
            if (done) return;
            lock (marks) {
                long now = sw.ElapsedMilliseconds;
                // With pre 180, now 250 and last 200, the line shows 430 мс since process start
                // and +50 since the previous mark.
                marks.Add(string.Format("{0,7} мс  (+{1,5})  {2}", now + (long)pre, now - last, what));
                last = now;
            }
        }
        public static void Finish(string what) {
            if (done) return;
            // Mark runs before done is set, so the final mark is still recorded.
            Mark(what); done = true;
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalmeVik");
                Directory.CreateDirectory(dir);
                string log = Path.Combine(dir, "Запуск.log");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " · CalmeVik 1.7 · до Main (загрузка .NET): " + (long)pre + " мс");
                lock (marks) foreach (string m in marks) sb.AppendLine(m);
                // в истории — не больше двадцати замеров: это диагностика, а не журнал
                string[] old = File.Exists(log) ? File.ReadAllText(log, Encoding.UTF8).Split(new[] { "=== " }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                StringBuilder head = new StringBuilder();
                for (int i = Math.Max(0, old.Length - 19); i < old.Length; i++) head.Append("=== ").Append(old[i]);
                File.WriteAllText(log, head + sb.ToString(), Encoding.UTF8);
            } catch { }
        }
    }
}
