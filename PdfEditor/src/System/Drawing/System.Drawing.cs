/*
 * Supplies image, brush, pen, font and string-format types with a System.Drawing-style surface.
 * They are backed by SkiaSharp, with LibTiff used for TIFF input. Image keeps its pixels in a
 * SKBitmap laid out as 4-byte BGRA, unpremultiplied. Bitmap decodes streams into that layout,
 * edits pixels through raw pointers, lends them out via LockBits/UnlockBits, and encodes them back
 * to JPEG or PNG. The shared Opaque flag marks formats whose fourth byte is only a placeholder, so
 * reads and writes force it to 255. FontFamily maps requested names onto installed SkiaSharp
 * families, and Font turns the result into a typeface.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace System.Drawing
{
    /// <summary>
    /// For a multi-page TIFF, Bmp points at one element of Frames, so code that swaps the bitmap
    /// must go through Replace to keep both in step.
    /// </summary>
    public class Image : IDisposable
    {
        /// <summary>
        /// Every bitmap created here uses the Info layout, which is what the pointer code relies on
        /// when it steps 4 bytes per pixel in B, G, R, A order.
        /// </summary>
        internal SKBitmap Bmp;
        internal PixelFormat Format = PixelFormat.Format32bppArgb;
        /// <summary>
        /// SetFormat turns this on for Format24bppRgb and Format32bppRgb. GetPixel, SetPixel,
        /// Clone, Convert and Encode then treat alpha as 255 whatever the byte holds.
        /// </summary>
        internal bool Opaque;          // точки непрозрачные, альфа - заглушка
        /// <summary>
        /// EXIF orientation code from 1 to 8, filled by Decode from the codec origin; the pixels
        /// themselves are not turned to match it.
        /// </summary>
        internal int Orient = 1;
        /// <summary>
        /// One value serves both axes; SetResolution keeps only its x argument.
        /// </summary>
        internal float Dpi = 96;
        // кадры TIFF; SelectActiveFrame переключает
        internal List<SKBitmap> Frames;

        /// <summary>
        /// The single pixel layout for all bitmaps in this code: Bgra8888 with unpremultiplied
        /// alpha.
        /// </summary>
        internal static SKImageInfo Info(int w, int h)
        {
            return new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        }

        public int Width
        {
            get { return Bmp.Width; }
        }

        public int Height
        {
            get { return Bmp.Height; }
        }

        public Size Size
        {
            get { return new Size(Bmp.Width, Bmp.Height); }
        }

        public PixelFormat PixelFormat
        {
            get { return Format; }
        }

        public float HorizontalResolution
        {
            get { return Dpi; }
        }

        public float VerticalResolution
        {
            get { return Dpi; }
        }

        /// <summary>
        /// Returns an empty array for the default orientation 1. Otherwise it returns one item:
        /// EXIF tag 274 (Orientation), type 3 (SHORT), two bytes in the machine's byte order.
        /// </summary>
        public PropertyItem[] PropertyItems
        {
            get
            {
                if (Orient == 1) { return new PropertyItem[0]; }
                return new[] { new PropertyItem {
                    Id = 274, Type = 3,
                    Len = 2, Value = BitConverter.GetBytes((ushort)Orient) } };
            }
        }

        /// <summary>
        /// The dimension argument is ignored; images that are not TIFF always report one frame.
        /// </summary>
        public int GetFrameCount(FrameDimension d)
        {
            return Frames == null ? 1 : Frames.Count;
        }

        /// <summary>
        /// With frames, an index outside the list throws from the List indexer. Later edits reach
        /// the selected frame because Replace writes the new bitmap back into Frames.
        /// </summary>
        public int SelectActiveFrame(FrameDimension d, int index)
        {
            if (Frames == null)
            {
                if (index != 0) { throw new ArgumentException("кадр"); }
                return 0;
            }
            Bmp = Frames[index];
            return 0;
        }

        public static Image FromStream(Stream s)
        {
            return Bitmap.Decode(s);
        }

        public static Image FromFile(string f)
        {
            using (var s = File.OpenRead(f)) { return Bitmap.Decode(s); }
        }

        // размер точки в битах: 24/32/16/48, как у GDI+
        public static int GetPixelFormatSize(PixelFormat f)
        {
            // Bits 8 to 15 of a PixelFormat value hold the bit depth. For example, Format24bppRgb
            // is 0x21808, and shifting it and masking gives 0x18, which is 24.
            return (int)f >> 8 & 0xff;
        }

        public static bool IsAlphaPixelFormat(PixelFormat f)
        {
            // Tests the Alpha flag bit, so both premultiplied and straight alpha formats count.
            return (f & PixelFormat.Alpha) != 0;
        }

        public void Save(string file, ImageFormat fmt)
        {
            using (var s = File.Create(file)) { Save(s, fmt); }
        }

        public void Save(Stream s, ImageFormat fmt)
        {
            // The quality of 92 only matters when fmt selects JPEG.
            Encode(s, fmt, 92);
        }

        // качество - Quality-параметр, по умолчанию 92
        public void Save(Stream s, ImageCodecInfo codec, EncoderParameters ps)
        {
            // The last Quality parameter in the list wins. The value is clamped to 0..100 before
            // encoding, so 150 becomes 100 and -5 becomes 0, and a null codec means JPEG.
            long q = 92;
            if (ps != null)
            {
                foreach (EncoderParameter p in ps.Param)
                {
                    if (p != null && p.Encoder == Imaging.Encoder.Quality) { q = p.Value; }
                }
            }
            Encode(s, codec == null ? ImageFormat.Jpeg : codec.Format, (int)Math.Max(0, Math.Min(100, q)));
        }

        void Encode(Stream s, ImageFormat fmt, int q)
        {
            // Only a JPEG Guid selects JPEG; every other ImageFormat, such as BMP or GIF, is
            // written as PNG.
            var format = fmt.Guid == ImageFormat.Jpeg.Guid ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
            // у JPEG нет альфы
            bool opaque = Opaque || format == SKEncodedImageFormat.Jpeg;
            // A temporary SKBitmap is installed over the pixel memory of Bmp with the same row
            // stride. This lets the alpha type be switched to Opaque for JPEG or opaque images
            // without touching Bmp.
            using (var bmp = new SKBitmap())
            {
                var info = new SKImageInfo(Bmp.Width, Bmp.Height, SKColorType.Bgra8888,
                    opaque ? SKAlphaType.Opaque : SKAlphaType.Unpremul);
                // точки копируются как есть, без премасштаба
                if (!bmp.InstallPixels(info, Bmp.GetPixels(), Bmp.RowBytes))
                {
                    throw new ExternalException("картинку не удалось подготовить");
                }
                using (var img = SKImage.FromBitmap(bmp))
                using (var data = img.Encode(format, q))
                {
                    // Encode returns null when SkiaSharp cannot encode; that failure is reported
                    // as ExternalException.
                    if (data == null) { throw new ExternalException("картинку не удалось сохранить"); }
                    data.SaveTo(s);
                }
            }
        }

        /// <summary>
        /// With frames, Bmp is one of the list's bitmaps, so disposing the list releases it too.
        /// Both fields are nulled, so a second Dispose does nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (Frames != null)
            {
                foreach (SKBitmap b in Frames) { b.Dispose(); }
                Frames = null;
                Bmp = null;
            }
            else if (Bmp != null)
            {
                Bmp.Dispose();
                Bmp = null;
            }
        }
    }

    public sealed class Bitmap : Image
    {
        public Bitmap(int w, int h) : this(w, h, PixelFormat.Format32bppArgb) { }

        /// <summary>
        /// A zero pixel pointer is treated as a failed allocation. The bitmap is first cleared to
        /// transparent, and once SetFormat has decided Opaque, opaque formats are cleared again to
        /// black, which gives every placeholder alpha byte the value 255.
        /// </summary>
        public Bitmap(int w, int h, PixelFormat f)
        {
            if (w <= 0 || h <= 0) { throw new ArgumentException("размер картинки"); }
            Bmp = new SKBitmap(Info(w, h));
            if (Bmp.GetPixels() == IntPtr.Zero) { throw new ArgumentException("слишком большая картинка"); }
            Bmp.Erase(SKColors.Transparent);
            SetFormat(f);
            if (Opaque) { Bmp.Erase(SKColors.Black); }
        }

        /// <summary>
        /// Copies only the current frame of src. Format, Opaque and Orient keep their defaults, so
        /// the copy is Format32bppArgb with the alpha bytes as stored; only Dpi is carried over.
        /// </summary>
        public Bitmap(Image src)
        {
            Bmp = new SKBitmap(Info(src.Width, src.Height));
            Copy(src.Bmp, Bmp);
            Dpi = src.Dpi;
        }

        /// <summary>
        /// Decode builds a temporary Bitmap, and Take moves its bitmaps here; Dpi stays at 96.
        /// </summary>
        public Bitmap(Stream s)
        {
            Take(Decode(s));
        }

        public Bitmap(string file)
        {
            using (var s = File.OpenRead(file)) { Take(Decode(s)); }
        }

        Bitmap() { }

        /// <summary>
        /// Nulling the donor's fields ensures that its Dispose could not free bitmaps now owned by
        /// this instance.
        /// </summary>
        void Take(Bitmap b)
        {
            Bmp = b.Bmp;
            Frames = b.Frames;
            Opaque = b.Opaque;
            Format = b.Format;
            Orient = b.Orient;
            b.Bmp = null;
            b.Frames = null;
        }

        internal void SetFormat(PixelFormat f)
        {
            Format = f;
            Opaque = f == PixelFormat.Format24bppRgb || f == PixelFormat.Format32bppRgb;
        }

        /// <summary>
        /// Both bitmaps must have the same size; the pixels are converted into the target's Info as
        /// they are copied.
        /// </summary>
        static void Copy(SKBitmap from, SKBitmap to)
        {
            using (var SrcPix = from.PeekPixels()) { SrcPix.ReadPixels(to.Info, to.GetPixels(), to.RowBytes); }
        }

        /// <summary>
        /// The whole stream is read into memory first. The TIFF header check follows the format:
        /// "II" (little-endian) puts 42 in byte 2, while "MM" (big-endian) puts it in byte 3.
        /// </summary>
        internal static Bitmap Decode(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            byte[] raw = ms.ToArray();
            if (raw.Length >= 4 && ((raw[0] == 'I' && raw[1] == 'I' && raw[2] == 42)
                || (raw[0] == 'M' && raw[1] == 'M' && raw[3] == 42)))
            {
                return TiffDecode(raw);
            }
            using (var data = SKData.CreateCopy(raw))
            using (var codec = SKCodec.Create(data))
            {
                // SKCodec.Create yields null for data it cannot recognise.
                if (codec == null) { throw new ArgumentException("Недопустимый параметр: формат картинки не поддерживается"); }
                var bmp = new Bitmap();
                bmp.Bmp = new SKBitmap(Info(codec.Info.Width, codec.Info.Height));
                SKCodecResult r = codec.GetPixels(bmp.Bmp.Info, bmp.Bmp.GetPixels());
                // IncompleteInput is accepted, so a truncated file gives a partly decoded image
                // instead of an error.
                if (r != SKCodecResult.Success && r != SKCodecResult.IncompleteInput)
                {
                    bmp.Dispose();
                    throw new ArgumentException("картинка повреждена");
                }
                // Codecs that report opaque alpha produce a Format24bppRgb bitmap, which turns
                // Opaque on.
                bmp.SetFormat(codec.Info.AlphaType == SKAlphaType.Opaque
                    ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
                bmp.Orient = OriginToExif(codec.EncodedOrigin);
                return bmp;
            }
        }

        /// <summary>
        /// Maps the codec origin onto the EXIF orientation numbering; an unknown origin falls back
        /// to 1.
        /// </summary>
        static int OriginToExif(SKEncodedOrigin o)
        {
            switch (o)
            {
                case SKEncodedOrigin.TopLeft: return 1;
                case SKEncodedOrigin.TopRight: return 2;
                case SKEncodedOrigin.BottomRight: return 3;
                case SKEncodedOrigin.BottomLeft: return 4;
                case SKEncodedOrigin.LeftTop: return 5;
                case SKEncodedOrigin.RightTop: return 6;
                case SKEncodedOrigin.RightBottom: return 7;
                case SKEncodedOrigin.LeftBottom: return 8;
                default: return 1;
            }
        }

        /// <summary>
        /// Each TIFF directory becomes one frame. A directory whose RGBA read fails is skipped,
        /// while bad sizes or failed allocation dispose the frames gathered so far before throwing.
        /// </summary>
        static unsafe Bitmap TiffDecode(byte[] raw)
        {
            var frames = new List<SKBitmap>();
            // LibTiff reads from a MemoryStream over the raw bytes through its default TiffStream
            // handler; "r" opens it for reading.
            using (Tiff t = Tiff.ClientOpen("in", "r", new MemoryStream(raw), new TiffStream()))
            {
                if (t == null) { throw new ArgumentException("TIFF повреждён"); }
                short n = t.NumberOfDirectories();
                for (short i = 0; i < n; i++)
                {
                    if (!t.SetDirectory(i)) { break; }
                    int w = t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    int h = t.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    // The product is checked in long arithmetic so that new int[w * h] cannot
                    // overflow. For example, 50000 × 50000 is 2.5e9, which exceeds Array.MaxLength
                    // and is rejected.
                    if (w <= 0 || h <= 0 || (long)w * h > Array.MaxLength)
                    {
                        foreach (var f in frames) { f.Dispose(); }
                        throw new ArgumentException("TIFF повреждён");
                    }
                    var buf = new int[w * h];
                    // TOPLEFT asks LibTiff to hand back rows top-down, which matches the SKBitmap
                    // row order.
                    if (t.ReadRGBAImageOriented(w, h, buf, Orientation.TOPLEFT))
                    {
                        var b = new SKBitmap(Info(w, h));
                        if (b.GetPixels() == IntPtr.Zero)
                        {
                            b.Dispose();
                            foreach (var f in frames) { f.Dispose(); }
                            throw new ArgumentException("слишком большая картинка");
                        }
                        byte* p = (byte*)b.GetPixels();
                        int rowBytes = b.RowBytes;
                        for (int y = 0; y < h; y++)
                        {
                            byte* r = p + y * rowBytes;
                            for (int x = 0; x < w; x++)
                            {
                                // Each int packs R in the low byte, then G and B, with A in the
                                // high byte. For example, 0x80FF0000 unpacks to B=255, G=0, R=0,
                                // A=128.
                                int v = buf[y * w + x];
                                r[x * 4] = (byte)(v >> 16);          // B
                                r[x * 4 + 1] = (byte)(v >> 8);
                                r[x * 4 + 2] = (byte)v;
                                r[x * 4 + 3] = (byte)(v >> 24);      // libtiff отдаёт непремасштабную RGBA
                            }
                        }
                        frames.Add(b);
                    }
                }
            }
            // Reached when no directory could be read, including a file with zero directories.
            if (frames.Count == 0) { throw new ArgumentException("TIFF без страниц"); }
            var bmp = new Bitmap();
            bmp.Frames = frames;
            // The first page starts as the active frame.
            bmp.Bmp = frames[0];
            bmp.SetFormat(PixelFormat.Format32bppArgb);
            return bmp;
        }

        /// <summary>Картинка в PNG — поток с начала, для показа в окне.</summary>
        public Stream ToPngStream()
        {
            // The caller owns the returned stream and should dispose it.
            var ms = new MemoryStream();
            Save(ms, ImageFormat.Png);
            ms.Position = 0;
            return ms;
        }

        public void SetResolution(float x, float y)
        {
            // The y argument is ignored, because one Dpi value serves both axes.
            Dpi = x;
        }

        public unsafe Color GetPixel(int x, int y)
        {
            // Casting to uint makes negative coordinates huge, so -1 fails the same test as Width.
            // Both axes report the parameter name "x".
            if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            {
                throw new ArgumentOutOfRangeException("x");
            }
            byte* p = (byte*)Bmp.GetPixels() + y * Bmp.RowBytes + x * 4;
            // Opaque bitmaps report alpha 255 even if the stored byte differs.
            int a = Opaque ? 255 : p[3];
            return Color.FromArgb(a, p[2], p[1], p[0]);
        }

        public unsafe void SetPixel(int x, int y, Color c)
        {
            if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            {
                throw new ArgumentOutOfRangeException("x");
            }
            byte* p = (byte*)Bmp.GetPixels() + y * Bmp.RowBytes + x * 4;
            p[0] = c.B;
            p[1] = c.G;
            p[2] = c.R;
            // On opaque bitmaps the alpha of c is dropped and 255 is written.
            p[3] = Opaque ? (byte)255 : c.A;
        }

        /// <summary>
        /// Matches on RGB only, and only pixels whose alpha is exactly 255; the alpha of c is
        /// ignored. Each match is zeroed in all four bytes. The bitmap becomes Format32bppArgb with
        /// real alpha from then on.
        /// </summary>
        public unsafe void MakeTransparent(Color c)
        {
            Opaque = false;
            Format = PixelFormat.Format32bppArgb;
            byte* p = (byte*)Bmp.GetPixels();
            int rowBytes = Bmp.RowBytes;
            for (int y = 0; y < Height; y++)
            {
                byte* row = p + y * rowBytes;
                for (int x = 0; x < Width; x++, row += 4)
                {
                    if (row[0] == c.B && row[1] == c.G && row[2] == c.R && row[3] == 255)
                    {
                        row[3] = 0;
                        row[0] = row[1] = row[2] = 0;
                    }
                }
            }
        }

        public void MakeTransparent()
        {
            // The bottom-left pixel supplies the key colour.
            MakeTransparent(GetPixel(0, Height - 1));
        }

        public unsafe Bitmap Clone(Rectangle r, PixelFormat f)
        {
            // The rectangle must lie fully inside the image with positive size; otherwise
            // OutOfMemoryException is thrown.
            if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 || r.Right > Width || r.Bottom > Height)
            {
                throw new OutOfMemoryException("область вне картинки");
            }
            // The target PixelFormat only sets Format and Opaque; storage is still 4 bytes per
            // pixel, so rows copy as r.Width * 4 bytes. Dpi is copied, Orient is not.
            var res = new Bitmap(r.Width, r.Height, f);
            byte* src = (byte*)Bmp.GetPixels();
            byte* dst = (byte*)res.Bmp.GetPixels();
            int sStr = Bmp.RowBytes;
            int dStr = res.Bmp.RowBytes;
            for (int y = 0; y < r.Height; y++)
            {
                Buffer.MemoryCopy(src + (r.Y + y) * sStr + r.X * 4, dst + y * dStr, dStr, r.Width * 4);
                // в формат без альфы четвёртый байт - заглушка, а не прозрачность
                if (res.Opaque)
                {
                    byte* row = dst + y * dStr;
                    for (int x = 0; x < r.Width; x++) { row[x * 4 + 3] = 255; }
                }
            }
            res.Dpi = Dpi;
            return res;
        }

        public Bitmap Clone(RectangleF r, PixelFormat f)
        {
            // Rectangle.Round rounds X, Y, Width and Height separately, so the result can differ
            // by a pixel from the float edges.
            return Clone(Rectangle.Round(r), f);
        }

        /// <summary>
        /// turn is set only for the 90 and 270 cases, which swap the width and height of the new
        /// bitmap. Strides are counted in uint units, which works because Bgra8888 rows are whole
        /// pixels.
        /// </summary>
        public unsafe void RotateFlip(RotateFlipType t)
        {
            if (t == RotateFlipType.RotateNoneFlipNone) { return; }
            int w = Width;
            int h = Height;
            bool turn = t == RotateFlipType.Rotate90FlipNone || t == RotateFlipType.Rotate270FlipNone;
            var b = new SKBitmap(Info(turn ? h : w, turn ? w : h));
            uint* src = (uint*)Bmp.GetPixels();
            uint* dst = (uint*)b.GetPixels();
            int sStr = Bmp.RowBytes / 4;
            int dStr = b.RowBytes / 4;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    uint v = src[y * sStr + x];
                    switch (t)
                    {
                        case RotateFlipType.Rotate90FlipNone:
                            // Source (x, y) goes to row x, column h-1-y, which is a clockwise
                            // quarter turn. In a 3×2 image, pixel (0,0) lands at row 0, column 1
                            // of the 2×3 result.
                            dst[x * dStr + (h - 1 - y)] = v; break;
                        case RotateFlipType.Rotate180FlipNone:
                            dst[(h - 1 - y) * dStr + (w - 1 - x)] = v; break;
                        default:
                            // Source (x, y) goes to row w-1-x, column y, which is a
                            // counter-clockwise quarter turn.
                            dst[(w - 1 - x) * dStr + y] = v; break;
                    }
                }
            }
            Replace(b);
        }

        /// <summary>
        /// Frames is searched by reference, so the new bitmap takes the old one's slot and
        /// SelectActiveFrame and Dispose see it. The old bitmap is disposed.
        /// </summary>
        internal void Replace(SKBitmap b)
        {
            if (Frames != null)
            {
                int i = Frames.IndexOf(Bmp);
                if (i >= 0) { Frames[i] = b; }
            }
            Bmp.Dispose();
            Bmp = b;
        }

        /// <summary>
        /// Only Format32bppArgb on a non-opaque image exposes the live pixel memory, with no copy;
        /// UnlockBits then has nothing to do because Own stays zero. Other formats get a separate
        /// buffer.
        /// </summary>
        public BitmapData LockBits(Rectangle r, ImageLockMode mode, PixelFormat f)
        {
            if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 || r.Right > Width || r.Bottom > Height)
            {
                throw new ArgumentException("область вне картинки");
            }
            var bd = new BitmapData { Width = r.Width, Height = r.Height, PixelFormat = f, Rect = r, Mode = mode };
            // Only 3- or 4-byte formats pass, so 16bpp (2 bytes) and 48bpp (6 bytes) throw.
            int bytes = GetPixelFormatSize(f) / 8;
            if (bytes != 3 && bytes != 4)
            {
                throw new ArgumentException("формат точки не поддержан: " + f);
            }
            if (f == PixelFormat.Format32bppArgb && !Opaque)
            {
                bd.Scan0 = Bmp.GetPixels() + r.Y * Bmp.RowBytes + r.X * 4;
                bd.Stride = Bmp.RowBytes;
                return bd;
            }
            // Buffer rows are rounded up to a multiple of 4 bytes. For example, 24bpp at width 5
            // needs 15 bytes, which becomes 16.
            bd.Stride = (r.Width * bytes + 3) & ~3;
            bd.Own = Marshal.AllocHGlobal(bd.Stride * r.Height);
            bd.Scan0 = bd.Own;
            // A WriteOnly buffer is not filled, so unmanaged memory from AllocHGlobal keeps
            // whatever it held until the caller writes it.
            if (mode != ImageLockMode.WriteOnly) { Convert(bd, true); }
            return bd;
        }

        /// <summary>
        /// The buffer is copied back unless the lock was ReadOnly. It is freed even if that copy
        /// throws, and resetting Own makes a second call do nothing.
        /// </summary>
        public void UnlockBits(BitmapData bd)
        {
            if (bd == null || bd.Own == IntPtr.Zero) { return; }
            try
            {
                if (bd.Mode != ImageLockMode.ReadOnly) { Convert(bd, false); }
            }
            finally
            {
                Marshal.FreeHGlobal(bd.Own);
                bd.Own = IntPtr.Zero;
            }
        }

        /// <summary>
        /// With read true it fills the buffer from the image; with read false it writes the buffer
        /// back. Image pixels always step 4 bytes, while buffer pixels step 3 or 4 bytes depending
        /// on the format.
        /// </summary>
        unsafe void Convert(BitmapData bd, bool read)
        {
            byte* src = (byte*)Bmp.GetPixels();
            byte* buf = (byte*)bd.Own;
            int sStr = Bmp.RowBytes;
            int x0 = bd.Rect.X;
            int y0 = bd.Rect.Y;
            int w = bd.Width;
            PixelFormat f = bd.PixelFormat;
            for (int y = 0; y < bd.Height; y++)
            {
                byte* s = src + (y0 + y) * sStr + x0 * 4;
                byte* b = buf + y * bd.Stride;
                for (int x = 0; x < w; x++)
                {
                    if (f == PixelFormat.Format24bppRgb)
                    {
                        // Writing 24bpp data back forces the image alpha to 255, because the
                        // buffer has no alpha.
                        if (read) { b[0] = s[0]; b[1] = s[1]; b[2] = s[2]; }
                        else { s[0] = b[0]; s[1] = b[1]; s[2] = b[2]; s[3] = 255; }
                        b += 3;
                    }
                    else
                    {
                        bool pre = (f == PixelFormat.Format32bppPArgb);
                        if (read)
                        {
                            // Format32bppRgb and opaque images report alpha 255.
                            byte a = Opaque || f == PixelFormat.Format32bppRgb ? (byte)255 : s[3];
                            // Premultiplies with integer arithmetic. For example, B=200 with a=128
                            // gives 200*128/255 = 100.
                            if (pre && a != 255)
                            {
                                b[0] = (byte)(s[0] * a / 255);
                                b[1] = (byte)(s[1] * a / 255);
                                b[2] = (byte)(s[2] * a / 255);
                            }
                            else { b[0] = s[0]; b[1] = s[1]; b[2] = s[2]; }
                            b[3] = a;
                        }
                        else
                        {
                            // Opaque images ignore the buffer's alpha. Un-premultiplying loses
                            // precision: stored 100 with a=128 comes back as 100*255/128 = 199,
                            // not 200.
                            byte a = Opaque ? (byte)255 : b[3];
                            if (pre && a != 255 && a != 0)
                            {
                                s[0] = (byte)Math.Min(255, b[0] * 255 / a);
                                s[1] = (byte)Math.Min(255, b[1] * 255 / a);
                                s[2] = (byte)Math.Min(255, b[2] * 255 / a);
                            }
                            else if (pre && a == 0) { s[0] = s[1] = s[2] = 0; }
                            else { s[0] = b[0]; s[1] = b[1]; s[2] = b[2]; }
                            s[3] = a;
                        }
                        b += 4;
                    }
                    s += 4;
                }
            }
        }
    }

    /// <summary>
    /// Brushes carry only a colour, exposed to drawing code through C; Dispose releases nothing.
    /// </summary>
    public abstract class Brush : IDisposable
    {
        internal abstract Color C { get; }
        public void Dispose() { }
    }

    public sealed class SolidBrush : Brush
    {
        public SolidBrush(Color c) { Color = c; }
        public Color Color { get; set; }
        internal override Color C { get { return Color; } }
    }

    /// <summary>
    /// Each property access builds a new brush.
    /// </summary>
    public static class Brushes
    {
        public static Brush White { get { return new SolidBrush(Color.White); } }
        public static Brush Black { get { return new SolidBrush(Color.Black); } }
        public static Brush Transparent { get { return new SolidBrush(Color.Transparent); } }
    }

    /// <summary>
    /// Holds only colour and width; Dispose releases nothing.
    /// </summary>
    public sealed class Pen : IDisposable
    {
        public Pen(Color c) : this(c, 1) { }
        public Pen(Color c, float w) { Color = c; Width = w; }
        public Color Color { get; set; }
        public float Width { get; set; }
        public void Dispose() { }
    }

    /// <summary>
    /// Name keeps the requested name, while Real holds the installed family that Find resolved,
    /// which is what typeface lookups use.
    /// </summary>
    public sealed class FontFamily
    {
        internal readonly string Real;
        public string Name { get; private set; }

        public FontFamily(string name)
        {
            Name = name;
            Real = Find(name);
            if (Real == null) { throw new ArgumentException("Шрифт '" + name + "' не найден."); }
        }

        // внутренний конструктор без проверки
        internal FontFamily(string name, string real) { Name = name; Real = real; }

        /// <summary>
        /// An installed name (matched case-insensitively) is returned as given. Otherwise, if the
        /// name belongs to a Twins group, the first installed member in listed order is returned.
        /// Failing that, the three generic names are returned even when not installed, and any
        /// other name gives null.
        /// </summary>
        internal static string Find(string name)
        {
            HashSet<string> have = Installed;
            if (have.Contains(name)) { return name; }
            foreach (string[] pair in Twins)
            {
                if (Array.Exists(pair, delegate(string x) { return string.Equals(x, name, StringComparison.OrdinalIgnoreCase); }))
                {
                    foreach (string alt in pair) { if (have.Contains(alt)) { return alt; } }
                }
            }
            return (name == "serif" || name == "sans-serif" || name == "monospace") ? name : null;
        }

        static readonly object gate = new object();
        static HashSet<string> installed;
        /// <summary>
        /// Built once under the lock and cached for the process lifetime, so families installed
        /// later are not seen. Lookups ignore case.
        /// </summary>
        internal static HashSet<string> Installed
        {
            get
            {
                lock (gate)
                {
                    if (installed == null)
                    {
                        installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string name in SKFontManager.Default.FontFamilies) { installed.Add(name); }
                    }
                    return installed;
                }
            }
        }

        /// <summary>
        /// Groups of names treated as interchangeable by Find, tried in the order listed.
        /// </summary>
        static readonly string[][] Twins =
        {
            new[] { "Arial", "Liberation Sans", "Arimo", "Helvetica" },
            new[] { "Times New Roman", "Liberation Serif", "Tinos", "Times" },
            new[] { "Courier New", "Liberation Mono", "Cousine", "Courier" },
            new[] { "PT Astra Serif", "PT Serif" },
            new[] { "PT Astra Sans", "PT Sans" }
        };

        public static FontFamily GenericSerif
        {
            // The resolved family keeps the group's first name as Name even when Real is another
            // member or "serif".
            get { return new FontFamily("Times New Roman", Find("Times New Roman") ?? Find("serif") ?? "serif"); }
        }

        public static FontFamily GenericSansSerif
        {
            get { return new FontFamily("Arial", Find("Arial") ?? Find("sans-serif") ?? "sans-serif"); }
        }

        /// <summary>
        /// Only Bold and Italic affect the lookup, so Underline and Strikeout are ignored. When no
        /// typeface comes back, SkiaSharp's default typeface is used.
        /// </summary>
        internal SKTypeface Face(FontStyle st)
        {
            var weight = (st & FontStyle.Bold) != 0 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            var slant = (st & FontStyle.Italic) != 0 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            return SKTypeface.FromFamilyName(Real, new SKFontStyle(weight, SKFontStyleWidth.Normal, slant))
                ?? SKTypeface.Default;
        }

        public bool IsStyleAvailable(FontStyle st)
        {
            // A generic name that is not installed reports every style as available.
            if (!Installed.Contains(Real))
            {
                return Real == "serif" || Real == "sans-serif" || Real == "monospace";
            }
            if (st == FontStyle.Regular) { return true; }
            using (SKTypeface face = Face(st))
            {
                return face != null
                    && string.Equals(face.FamilyName, Real, StringComparison.OrdinalIgnoreCase)
                    && (((st & FontStyle.Bold) == 0) || face.FontWeight >= 600)
                    && (((st & FontStyle.Italic) == 0) || face.FontSlant != SKFontStyleSlant.Upright);
            }
        }

        public int GetEmHeight(FontStyle st)
        {
            // The result is in the font's design units.
            using (SKTypeface face = Face(st)) { return face.UnitsPerEm; }
        }

        public int GetCellAscent(FontStyle st)
        {
            using (SKTypeface face = Face(st))
            using (var f = new SKFont(face, face.UnitsPerEm))
            {
                SKFontMetrics m = f.Metrics;
                return (int)Math.Round(-m.Ascent);
            }
        }

        public int GetCellDescent(FontStyle st)
        {
            using (SKTypeface face = Face(st))
            using (var f = new SKFont(face, face.UnitsPerEm))
            {
                SKFontMetrics m = f.Metrics;
                return (int)Math.Round(m.Descent);
            }
        }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// The typeface is resolved once at construction; Dispose does not release it.
    /// </summary>
    public sealed class Font : IDisposable
    {
        public Font(string family, float size) : this(family, size, FontStyle.Regular, GraphicsUnit.Point) { }
        public Font(string family, float size, FontStyle st)
            : this(family, size, st, GraphicsUnit.Point) { }

        /// <summary>
        /// Unlike FontFamily(string), an unknown name never throws here; it falls back to
        /// sans-serif.
        /// </summary>
        public Font(string family, float size, FontStyle st, GraphicsUnit unit)
            : this(new FontFamily(family, FontFamily.Find(family) ?? FontFamily.Find("sans-serif") ?? "sans-serif"),
                size, st, unit)
        { }

        public Font(FontFamily fam, float size, GraphicsUnit unit) : this(fam, size, FontStyle.Regular, unit) { }
        public Font(FontFamily fam, float size, FontStyle st) : this(fam, size, st, GraphicsUnit.Point) { }

        public Font(FontFamily fam, float size, FontStyle st, GraphicsUnit unit)
        {
            // Rejects zero, negative, NaN and infinite sizes.
            if (size <= 0 || float.IsNaN(size) || float.IsInfinity(size)) { throw new ArgumentException("размер шрифта"); }
            FontFamily = fam;
            Size = size;
            Style = st;
            Unit = unit;
            Face = fam.Face(st);
        }
        internal readonly SKTypeface Face;

        public FontFamily FontFamily { get; private set; }
        public string Name { get { return FontFamily.Name; } }
        public float Size { get; private set; }
        public FontStyle Style { get; private set; }
        public GraphicsUnit Unit { get; private set; }

        public bool Bold { get { return (Style & FontStyle.Bold) != 0; } }
        public bool Italic { get { return (Style & FontStyle.Italic) != 0; } }

        public float SizeInPoints
        {
            get
            {
                switch (Unit)
                {
                    case GraphicsUnit.Point: return Size;
                    // Non-point units are converted through 96 dpi pixels. For example, Pixel 16
                    // gives 16*72/96 = 12 points, and Millimeter 10 gives about 37.8 px, which is
                    // about 28.35 points.
                    default: return ToPixels(96) * 72 / 96;
                }
            }
        }

        internal float ToPixels(float dpi)
        {
            // Document units are 1/300 inch. Pixel and any other unit fall to the default, which
            // treats Size as pixels; for example, Point 12 at 96 dpi gives 16 px.
            switch (Unit)
            {
                case GraphicsUnit.Point: return Size * dpi / 72;
                case GraphicsUnit.Inch: return Size * dpi;
                case GraphicsUnit.Document: return Size * dpi / 300;
                case GraphicsUnit.Millimeter: return Size * dpi / 25.4f;
                default: return Size;
            }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Holds layout options for text drawing code; Typographic is set only by GenericTypographic
    /// and by the copy constructor.
    /// </summary>
    public sealed class StringFormat : IDisposable
    {
        public StringAlignment Alignment { get; set; }
        public StringAlignment LineAlignment { get; set; }
        public StringFormatFlags FormatFlags { get; set; }
        public StringTrimming Trimming { get; set; } = StringTrimming.Character;
        internal bool Typographic;

        public StringFormat() { }
        public StringFormat(StringFormat f)
        {
            Alignment = f.Alignment;
            LineAlignment = f.LineAlignment;
            FormatFlags = f.FormatFlags;
            Trimming = f.Trimming;
            Typographic = f.Typographic;
        }

        public static StringFormat GenericTypographic
        {
            get
            {
                // A new instance is built on each access, so changes made by a caller are not
                // shared.
                return new StringFormat
                {
                    Typographic = true,
                    Trimming = StringTrimming.None,
                    FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.LineLimit | StringFormatFlags.NoClip,
                };
            }
        }

        public static StringFormat GenericDefault { get { return new StringFormat(); } }
        public void Dispose() { }
    }
}
