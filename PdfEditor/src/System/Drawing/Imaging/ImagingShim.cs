using System.Drawing.Imaging;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace System.Drawing.Imaging
{
    public sealed class BitmapData
    {
        internal Rectangle Rect;
        internal ImageLockMode Mode;
        internal IntPtr Own;
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public IntPtr Scan0 { get; set; }
        public PixelFormat PixelFormat { get; set; }
    }

    public sealed class ImageFormat
    {
        public Guid Guid { get; private set; }
        private ImageFormat(Guid g) => Guid = g;
        public static ImageFormat Png { get; } = new ImageFormat(new Guid("b96b3caf-0728-11d3-9d7b-0000f81ef32e"));
        public static ImageFormat Jpeg { get; } = new ImageFormat(new Guid("b96b3cae-0728-11d3-9d7b-0000f81ef32e"));
        public static ImageFormat Tiff { get; } = new ImageFormat(new Guid("b96b3cb1-0728-11d3-9d7b-0000f81ef32e"));
        public static ImageFormat Bmp { get; } = new ImageFormat(new Guid("b96b3cab-0728-11d3-9d7b-0000f81ef32e"));
    }

    public sealed class ImageCodecInfo
    {
        public Guid FormatID { get; private set; }
        public string MimeType { get; private set; }
        internal ImageFormat Format;

        /// <summary>
        /// Builds a new array on each call listing JPEG and PNG, each linked back to its
        /// ImageFormat instance through Format.
        /// </summary>
        public static ImageCodecInfo[] GetImageEncoders() => new[]
        {
            new ImageCodecInfo { FormatID = ImageFormat.Jpeg.Guid, MimeType = "image/jpeg", Format = ImageFormat.Jpeg },
            new ImageCodecInfo { FormatID = ImageFormat.Png.Guid, MimeType = "image/png", Format = ImageFormat.Png },
        };
    }

    public sealed class Encoder
    {
        public Guid Guid { get; private set; }
        public Encoder(Guid g) => Guid = g;
        public static readonly Encoder Quality = new Encoder(new Guid("1d5be4b5-fa4a-452d-9cdd-5db35105e7eb"));
    }

    public sealed class EncoderParameter : IDisposable
    {
        public Encoder Encoder { get; private set; }
        internal long Value;
        public EncoderParameter(Encoder e, long v) { Encoder = e; Value = v; }
        public void Dispose() { }
    }

    public sealed class EncoderParameters : IDisposable
    {
        public EncoderParameter[] Param { get; set; }
        /// <summary>
        /// Every slot starts null until the caller assigns a parameter; the parameterless form
        /// gives one slot.
        /// </summary>
        public EncoderParameters(int n) => Param = new EncoderParameter[n];
        public EncoderParameters() : this(1) { }
        public void Dispose() { }
    }

    public sealed class PropertyItem
    {
        public int Id { get; set; }
        public int Len { get; set; }
        public short Type { get; set; }
        public byte[] Value { get; set; }
    }

    public sealed class FrameDimension
    {
        public Guid Guid { get; private set; }
        public FrameDimension(Guid g) => Guid = g;
        public static FrameDimension Page { get; } = new FrameDimension(new Guid("7462dc86-6180-4c7e-8e3f-ee7333a7a483"));
    }

    public sealed class ColorMatrix
    {
        private readonly float[][] m;
        public ColorMatrix(float[][] v)
        {
            // Copies into a new 5×5 array and fills any row or cell the input lacks from the
            // identity matrix. A null input gives identity, and three supplied rows leave rows 3
            // and 4 as identity rows.
            m = new float[5][];
            for (int r = 0; r < 5; r++)
            {
                m[r] = new float[5];
                for (int c = 0; c < 5; c++)
                    m[r][c] = v != null && r < v.Length && v[r] != null && c < v[r].Length ? v[r][c] : (r == c ? 1 : 0);
            }
        }
        public ColorMatrix() : this(null) { }
        /// <summary>
        /// Indices outside 0 to 4 throw IndexOutOfRangeException from the stored arrays.
        /// </summary>
        public float this[int row, int col] { get => m[row][col]; set => m[row][col] = value; }
        // GDI: Result[row] = Σ CMatrix[column][row]·Source[column] (вектор-строка).
        internal float[] ToSkia()
        {
            // Skia expects 4 rows of 5, one per output R, G, B, A, so the GDI matrix is transposed
            // and its row 4 becomes the constant fifth column; GDI column 4 is not read. Setting
            // GDI [3][3] to 0.5 puts 0.5 at f[18], scaling alpha, and [4][0] = 0.2 lands at f[4]
            // as the red offset.
            var f = new float[20];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++) f[row * 5 + col] = m[col][row];
                f[row * 5 + 4] = m[4][row];
            }
            return f;
        }
    }

    public sealed class ImageAttributes : IDisposable
    {
        internal ColorMatrix? Cm;
        internal System.Drawing.Drawing2D.WrapMode Wrap;
        /// <summary>
        /// Only the reference is stored, so edits to that ColorMatrix afterwards affect later draws
        /// using these attributes.
        /// </summary>
        public void SetColorMatrix(ColorMatrix cm) => Cm = cm;
        public void ClearColorMatrix() => Cm = null;
        public void SetWrapMode(System.Drawing.Drawing2D.WrapMode m) => Wrap = m;
        public void SetWrapMode(System.Drawing.Drawing2D.WrapMode m, Color c) => Wrap = m;
        public void Dispose() { }
    }
}
