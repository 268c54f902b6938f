/*
 * Loads a PDF into PDFium from an unmanaged copy of its bytes and keeps that copy alive until the
 * document is closed. It caches page sizes, saves the whole document back to bytes, and writes
 * files through a temporary file so the target is replaced in one move. It also renders pages to
 * GDI+ bitmaps, extracts per-character text with boxes, and builds the page-to-screen mapping.
 * Partial hooks let other parts of the class react to opening, closing and saving, draw form
 * fields, and protect output bytes. The Pf class declares the extra PDFium entry points these
 * methods use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    /// <summary>
    /// Открытый документ PDF. Все вызовы PDFium — в одном потоке (PdfThread окна или поток горячей папки).
    /// Координаты для окна — «экранные пункты»: от левого верхнего угла листа, с учётом поворота (PageMap).
    /// </summary>
    internal partial class PdfDoc : IDisposable
    {
        /// <summary>
        /// Zero means no document is open; Close checks it before closing.
        /// </summary>
        internal IntPtr Doc;                 // FPDF_DOCUMENT
        /// <summary>
        /// Freed only in Close, after FPDF_CloseDocument, because the open document still reads
        /// from this memory.
        /// </summary>
        IntPtr buf;                          // байты файла: PDFium читает их всё время жизни документа
        public string Path;
        public long FileSize;
        public bool Modified;
        /// <summary>Пароль, с которым открыт файл, или null.</summary>
        public string Password;
        /// <summary>Размеры листов на экране в пунктах, поворот учтён.</summary>
        public readonly List<SizeF> Pages = new List<SizeF>();
        public int Count { get { return Pages.Count; } }

        /// <summary>
        /// Password is set only after Open succeeds; Load later reopens with this same password.
        /// </summary>
        public PdfDoc(string path, string password = null)
        {
            Path = path;
            byte[] data = File.ReadAllBytes(path);
            FileSize = data.Length;
            Open(data, password);
            Password = password;
        }

        /// <summary>
        /// Opens bytes that are already in memory; Password stays null, so a later Load also opens
        /// without a password.
        /// </summary>
        public PdfDoc(string path, byte[] data)
        {
            Path = path;
            FileSize = data.Length;
            Open(data, null);
        }

        /// <summary>
        /// Allocates at least one byte so empty data still gets a valid pointer. The old document
        /// is closed only after the new one has loaded, so a failed Load leaves the current
        /// document and its buffer untouched. On failure the new buffer is freed at once, error
        /// code 4 becomes a PasswordException (its flag says whether a password was given), and any
        /// other code becomes a generic exception with PDFium's error text.
        /// </summary>
        void Open(byte[] data, string password)
        {
            Pdfium.Init();
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, p, data.Length);
            IntPtr d;
            uint err;
            lock (Pdfium.Sync)
            {
                d = password == null ? Pdfium.FPDF_LoadMemDocument64(p, (UIntPtr)data.Length, null)
                    : Pdfium.LoadMemPw(p, (UIntPtr)data.Length, Utf8z(password));
                err = d == IntPtr.Zero ? Pdfium.FPDF_GetLastError() : 0;
            }
            if (d == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(p);
                if (err == 4) throw new PasswordException(password != null);
                throw new Exception(Pdfium.ErrorText(err));
            }
            Close();
            Doc = d; buf = p;
            OnOpened();
            ReadPages();
        }

        /// <summary>
        /// Array.Resize fills the added byte with zero, giving the NUL-terminated UTF-8 string that
        /// the native loader expects.
        /// </summary>
        static byte[] Utf8z(string s)
        {
            var b = System.Text.Encoding.UTF8.GetBytes(s);
            Array.Resize(ref b, b.Length + 1);
            return b;
        }

        /// <summary>Заново прочитать размеры листов — после любой правки состава или поворота.</summary>
        internal void ReadPages()
        {
            // The list is rebuilt from scratch, so Count always equals the page count PDFium
            // reports right now.
            Pages.Clear();
            int n = Pdfium.FPDF_GetPageCount(Doc);
            for (int i = 0; i < n; i++)
            {
                Pdfium.SizeF2 s;
                Pdfium.FPDF_GetPageSizeByIndexF(Doc, i, out s);
                Pages.Add(new SizeF(s.W, s.H));
            }
        }

        /// <summary>Снимок документа для отмены: байты, как их сохраняет PDFium.</summary>
        public byte[] ToBytes()
        {
            // The BeforeSave hook runs first so that its changes are part of the saved bytes.
            BeforeSave();
            return SaveBytes(Doc);
        }

        /// <summary>Вернуть документ к снимку ToBytes.</summary>
        public void Load(byte[] data)
        {
            // Goes through Open, so the previous document is closed and its buffer freed only once
            // these bytes load successfully.
            Open(data, Password);
        }

        /// <summary>Байты для записи в файл.</summary>
        public byte[] ToFileBytes()
        {
            return ToFileBytes(ToBytes());
        }

        /// <summary>Запись через временный файл рядом: файл назначения не остаётся наполовину записанным.</summary>
        public static void WriteFileSafe(string path, byte[] data)
        {
            WriteFileSafe(path, fs => fs.Write(data, 0, data.Length));
        }

        /// <summary>То же, но пишет сам write — большой файл (docx, xlsx) не собирается в памяти целиком.</summary>
        internal static void WriteFileSafe(string path, Action<Stream> write)
        {
            string full = System.IO.Path.GetFullPath(path);
            // The temporary file sits in the target's folder, so the final move stays on one
            // volume; for example report.pdf gets a hidden-style name such as
            // .report.pdf.1a2b3c4d.tmp.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(full), "." + System.IO.Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                // CreateNew fails instead of overwriting if a file with the temporary name already
                // exists.
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                {
                    write(fs);
                    // Flush(true) pushes the data to disk before the move, so the target is never
                    // replaced by a file that is only partly written.
                    fs.Flush(true);
                }
                File.Move(tmp, full, true);
            }
            catch
            {
                // Any failure removes the temporary file; an error during that cleanup is ignored
                // so that the original exception is rethrown.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>Сохранить документ PDFium в байты целиком (не приращением).</summary>
        public static byte[] SaveBytes(IntPtr doc)
        {
            return SaveBytes(doc, 0);
        }

        internal static byte[] SaveBytes(IntPtr doc, uint flags)
        {
            var ms = new MemoryStream();
            // PDFium calls this once per block; each block is copied out of native memory into the
            // stream, and returning 1 tells PDFium the write succeeded.
            Pdfium.WriteBlockFn wr = (self, data, size) =>
            {
                var b = new byte[size];
                Marshal.Copy(data, b, 0, (int)size);
                ms.Write(b, 0, b.Length);
                return 1;
            };
            var fw = new Pdfium.FileWrite { Version = 1, WriteBlock = wr };
            if (Pdfium.FPDF_SaveAsCopy(doc, ref fw, flags) == 0) throw new Exception("документ не сохранился");
            // Keeps the delegate reachable until FPDF_SaveAsCopy has returned, because native code
            // calls it through the struct.
            GC.KeepAlive(wr);
            return ms.ToArray();
        }

        /// <summary>Картинка PDFium (FPDF_BITMAP) — в Bitmap; destroy — сразу освободить картинку PDFium.</summary>
        public static Bitmap FromFpdf(IntPtr bmp, bool destroy)
        {
            // Rows are read at the bitmap's own stride, which can be larger than the width times
            // the bytes per pixel.
            int w = Pf.FPDFBitmap_GetWidth(bmp), h = Pf.FPDFBitmap_GetHeight(bmp), stride = Pf.FPDFBitmap_GetStride(bmp);
            int fmt = Pf.FPDFBitmap_GetFormat(bmp);
            IntPtr src = Pf.FPDFBitmap_GetBuffer(bmp);
            // GDI+ cannot create a zero-sized bitmap, so an empty source yields a 1×1 bitmap that
            // is left unfilled.
            var res = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
            if (w > 0 && h > 0)
            {
                var bd = res.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var row = new byte[stride];
                var outRow = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(src + y * stride, row, 0, stride);
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * 4;
                        switch (fmt)
                        {
                            // Each source pixel is widened to four bytes with full opacity where
                            // the source has no alpha; for example a gray value of 128 becomes
                            // B=G=R=128, A=255.
                            case 1: outRow[o] = outRow[o + 1] = outRow[o + 2] = row[x]; outRow[o + 3] = 255; break;          // серый
                            case 2: outRow[o] = row[x * 3]; outRow[o + 1] = row[x * 3 + 1]; outRow[o + 2] = row[x * 3 + 2]; outRow[o + 3] = 255; break; // BGR
                            case 3: Buffer.BlockCopy(row, o, outRow, o, 3); outRow[o + 3] = 255; break;                       // BGRx
                            default: Buffer.BlockCopy(row, o, outRow, o, 4); break;                                           // BGRA
                        }
                    }
                    // Each row is written at the destination's stride, which may differ from w*4.
                    Marshal.Copy(outRow, 0, bd.Scan0 + y * bd.Stride, outRow.Length);
                }
                res.UnlockBits(bd);
            }
            // With destroy false the caller still owns the PDFium bitmap, as Render does.
            if (destroy) Pdfium.FPDFBitmap_Destroy(bmp);
            return res;
        }

        /// <summary>
        /// Картинка листа w×h точек — для просмотра, миниатюр и «Сохранить картинками»: белый фон,
        /// пометки и заметки нарисованы, поля формы — со своими значениями.
        /// </summary>
        public Bitmap Render(int page, int w, int h)
        {
            // Page and bitmap are released in finally even if rendering throws; FromFpdf is called
            // with false because finally destroys the bitmap.
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(w, h, 4, IntPtr.Zero, 0);
            try
            {
                // The white fill comes first, because the page is rendered on top of whatever the
                // bitmap already holds.
                Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                Pdfium.FPDF_RenderPageBitmap(bmp, pg, 0, 0, w, h, 0, 0x01);   // FPDF_ANNOT
                // Form fields are drawn by the DrawForm hook after the page content, so they
                // appear on top of it.
                DrawForm(bmp, pg, w, h);
                return FromFpdf(bmp, false);
            }
            finally
            {
                Pdfium.FPDFBitmap_Destroy(bmp);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>Текст листа: по символу, у каждого рамка в экранных пунктах (у вставленных PDFium пробелов и переводов строки — пустая).</summary>
        public PageText GetText(int page)
        {
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            // A failed text load gives a zero handle; the static overload then returns empty text
            // instead of throwing.
            IntPtr tp = Pf.FPDFText_LoadPage(pg);
            try { return GetText(pg, tp); }
            finally
            {
                if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                Pdfium.FPDF_ClosePage(pg);
            }
        }

        /// <summary>То же для уже открытых листа и его текста (tp может быть пустым — текста нет).</summary>
        internal static PageText GetText(IntPtr pg, IntPtr tp)
        {
            var map = Map(pg);
            int n = tp == IntPtr.Zero ? 0 : Pf.FPDFText_CountChars(tp);
            var chars = new char[Math.Max(0, n)];
            var boxes = new RectangleF[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                uint u = Pf.FPDFText_GetUnicode(tp, i);
                // Code points above U+FFFF become U+FFFD, so each text index keeps matching
                // exactly one char and one box.
                chars[i] = u <= 0xFFFF ? (char)u : '\uFFFD';
                double l, r, b, t;
                // у пробела PDFium бывает плоская рамка (ширина без высоты) — такой рамки не берём
                if (Pf.FPDFText_GetCharBox(tp, i, out l, out r, out b, out t) != 0 && (r > l || t > b) && Pf.FPDFText_IsGenerated(tp, i) != 1
                    && (!char.IsWhiteSpace(chars[i]) || Math.Min(r - l, t - b) > 0.1))
                    boxes[i] = map.DispRect(l, b, r, t);
            }
            var text = new string(chars);
            return new PageText { Text = text, Box = boxes, Low = PageText.Norm(text) };
        }

        /// <summary>Соответствие экранных пунктов листа и его пространства PDF (CropBox и поворот).</summary>
        internal PageMap Map(int page)
        {
            // The page is closed in finally whether or not building the map succeeds.
            IntPtr pg = Pdfium.FPDF_LoadPage(Doc, page);
            try { return Map(pg); }
            finally { Pdfium.FPDF_ClosePage(pg); }
        }

        internal static PageMap Map(IntPtr pg)
        {
            Pf.FS_RECTF r;
            // If PDFium gives no bounding box, the full page from 0,0 to its width and height is
            // used instead.
            if (Pf.FPDF_GetPageBoundingBox(pg, out r) == 0) r = new Pf.FS_RECTF { Left = 0, Bottom = 0, Right = Pf.FPDF_GetPageWidthF(pg), Top = Pf.FPDF_GetPageHeightF(pg) };
            // The double modulo maps any rotation into 0..3, including negative values: -1 gives
            // ((-1 % 4) + 4) % 4 = 3. Each case passes a different corner of the box and a
            // different set of unit coefficients to PageMap.
            switch (((Pdfium.FPDFPage_GetRotation(pg) % 4) + 4) % 4)
            {
                case 1: return new PageMap(r.Left, r.Bottom, 0, 1, 1, 0);
                case 2: return new PageMap(r.Right, r.Bottom, -1, 0, 0, 1);
                case 3: return new PageMap(r.Right, r.Top, 0, -1, -1, 0);
                default: return new PageMap(r.Left, r.Top, 1, 0, 0, -1);
            }
        }

        void Close()
        {
            if (Doc != IntPtr.Zero)
            {
                // OnClosing runs while the handle is still valid; the document is closed before
                // its buffer is freed, and both fields are zeroed so that repeated calls do
                // nothing.
                OnClosing();
                lock (Pdfium.Sync) Pdfium.FPDF_CloseDocument(Doc);
                Doc = IntPtr.Zero;
            }
            if (buf != IntPtr.Zero) { Marshal.FreeHGlobal(buf); buf = IntPtr.Zero; }
        }

        public void Dispose()
        {
            Close();
            // Clearing Pages makes Count 0 after disposal.
            Pages.Clear();
        }

        /// <summary>Защита документа — на эти байты (без защиты байты те же).</summary>
        public byte[] ToFileBytes(byte[] pdf)
        {
            // Protect may replace the array through ref; when it has no body the same bytes are
            // returned unchanged.
            Protect(ref pdf);
            return pdf;
        }

        /// <summary>
        /// Partial hooks with no body anywhere in the class are removed by the compiler, along with
        /// every call to them.
        /// </summary>
        partial void OnOpened();
        partial void OnClosing();
        partial void BeforeSave();
        partial void DrawForm(IntPtr bmp, IntPtr page, int w, int h);
        partial void Protect(ref byte[] pdf);
    }

    /// <summary>Функции PDFium, которых нет в классе Pdfium.</summary>
    internal static partial class Pf
    {
        /// <summary>
        /// Library name shared by every import in this class.
        /// </summary>
        const string L = "pdfium";
        /// <summary>
        /// The field order Left, Top, Right, Bottom must match the native struct layout, because it
        /// is filled through an out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_RECTF { public float Left, Top, Right, Bottom; }
        [DllImport(L)] public static extern int FPDFBitmap_GetWidth(IntPtr bmp);
        [DllImport(L)] public static extern int FPDFBitmap_GetHeight(IntPtr bmp);
        [DllImport(L)] public static extern int FPDFBitmap_GetStride(IntPtr bmp);
        [DllImport(L)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bmp);
        [DllImport(L)] public static extern int FPDFBitmap_GetFormat(IntPtr bmp);
        [DllImport(L)] public static extern int FPDF_GetPageBoundingBox(IntPtr page, out FS_RECTF rect);
        [DllImport(L)] public static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(L)] public static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(L)] public static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(L)] public static extern int FPDFText_CountChars(IntPtr tp);
        [DllImport(L)] public static extern uint FPDFText_GetUnicode(IntPtr tp, int index);
        [DllImport(L)] public static extern int FPDFText_IsGenerated(IntPtr tp, int index);
        [DllImport(L)] public static extern int FPDFText_GetCharBox(IntPtr tp, int index, out double left, out double right, out double bottom, out double top);

        // для Shrink: картинки на листе
        public const int IMAGE = 3;                       // FPDF_PAGEOBJ_IMAGE
        [StructLayout(LayoutKind.Sequential)]
        public struct ImgMeta { public uint Width, Height; public float HDpi, VDpi; public uint Bpp; public int ColorSpace, MarkedContentId; }
        /// <summary>
        /// The six coefficients of a page object's transform matrix, filled by
        /// FPDFPageObj_GetMatrix.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Mx { public float A, B, C, D, E, F; }
        [DllImport(L)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(L)] public static extern int FPDFPageObj_GetType(IntPtr obj);
        [DllImport(L)] public static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [DllImport(L)] public static extern int FPDFPageObj_HasTransparency(IntPtr obj);
        [DllImport(L)] public static extern int FPDFImageObj_GetImageMetadata(IntPtr obj, IntPtr page, out ImgMeta meta);
        [DllImport(L)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr obj, out uint w, out uint h);
        [DllImport(L)] public static extern int FPDFPageObj_GetMatrix(IntPtr obj, out Mx m);
        [DllImport(L)] public static extern uint FPDFImageObj_GetImageDataRaw(IntPtr obj, byte[] buf, uint len);
        [DllImport(L)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr obj);
        [DllImport(L)] public static extern int FPDFImageObj_GetImageFilterCount(IntPtr obj);
        [DllImport(L)] public static extern uint FPDFImageObj_GetImageFilter(IntPtr obj, int index, byte[] buf, uint len);
    }
}
