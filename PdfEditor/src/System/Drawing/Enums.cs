// Перечисления System.Drawing со значениями GDI+: только то, что читают файлы проекта.
namespace System.Drawing
{
    /// <summary>
    /// Styles combine bitwise, so Bold | Italic is 3.
    /// </summary>
    [Flags]
    public enum FontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum GraphicsUnit { Display = 1, Pixel = 2, Point = 3, Inch = 4, Document = 5, Millimeter = 6 }

    public enum StringAlignment { Near = 0, Center = 1, Far = 2 }

    public enum StringTrimming { None = 0, Character = 1, EllipsisCharacter = 3, EllipsisWord = 4 }

    /// <summary>
    /// Each flag is a separate bit, so several can be set in one FormatFlags value.
    /// </summary>
    [Flags]
    public enum StringFormatFlags { FitBlackBox = 0x4, MeasureTrailingSpaces = 0x800, LineLimit = 0x2000, NoClip = 0x4000 }

    public enum RotateFlipType { RotateNoneFlipNone = 0, Rotate90FlipNone = 1, Rotate180FlipNone = 2, Rotate270FlipNone = 3 }
}

namespace System.Drawing.Imaging
{
    /// <summary>Биты 8–15 — размер точки в битах, 0x40000 — есть альфа.</summary>
    public enum PixelFormat
    {
        Alpha = 0x40000,
        /// <summary>
        /// Bits 8–15 hold 0x18 = 24 and the 0x40000 bit is clear: 24 bits per pixel, no alpha.
        /// </summary>
        Format24bppRgb = 0x21808,
        /// <summary>
        /// Bits 8–15 hold 0x20 = 32, but the 0x40000 bit is clear, so this format counts as having
        /// no alpha.
        /// </summary>
        Format32bppRgb = 0x22009,
        /// <summary>
        /// Bits 8–15 hold 0x20 = 32 and the 0x40000 bit is set, which is what the pixel-format test
        /// checks.
        /// </summary>
        Format32bppArgb = 0x26200A,
        Format32bppPArgb = 0xE200B,
    }

    public enum ImageLockMode { ReadOnly = 1, WriteOnly = 2, ReadWrite = 3 }
}

namespace System.Drawing.Drawing2D
{
    public enum WrapMode { TileFlipXY = 3 }

    public enum SmoothingMode { HighQuality = 2, AntiAlias = 4 }

    public enum PixelOffsetMode { HighQuality = 2 }

    public enum InterpolationMode
    {
        High = 2, Bilinear = 3, Bicubic = 4, NearestNeighbor = 5, HighQualityBilinear = 6, HighQualityBicubic = 7,
    }

    public enum CompositingQuality { Default = 0 }

    public enum CompositingMode { SourceOver = 0, SourceCopy = 1 }
}

namespace System.Drawing.Text
{
    public enum TextRenderingHint { SingleBitPerPixel = 2 }
}
