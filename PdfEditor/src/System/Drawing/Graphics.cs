/*
 * A drawing context renders through SkiaSharp onto a working copy of an Image's pixels and writes
 * the result back into the image only in Dispose. Each drawing call first rebuilds the canvas
 * matrix from the page unit and the accumulated world transform. It then hands Skia a paint built
 * from the current smoothing and compositing settings. Text goes through TextRuns, which splits a
 * string into runs by typeface so characters missing from the main font use a fallback face.
 * Measuring and drawing share that run logic, so measured widths match drawn ones. The required
 * order is FromImage, then drawing calls, then Dispose to publish the pixels.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using SkiaSharp;

namespace System.Drawing
{
    /// <summary>Контекст рисования поверх растровой поверхности (фасад над SkiaSharp).</summary>
    public sealed class Graphics : IDisposable
    {
        /// <summary>
        /// The image whose bitmap receives the finished pixels in Dispose; its Dpi drives DpiX,
        /// DpiY and the unit scale.
        /// </summary>
        private readonly Image target;
        /// <summary>
        /// Premultiplied BGRA scratch bitmap that every drawing call writes into; it is null after
        /// Dispose.
        /// </summary>
        private SKBitmap? work;
        private SKCanvas? canvas;
        // Мировая матрица: то, что наложила страница (Translate/Rotate/Scale).
        private Matrix user = new Matrix();

        private Graphics(Image img)
        {
            target = img;
            // It has the same width and height as the target, so the copy back in Dispose lines up
            // pixel for pixel.
            work = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            // Доводим цели до премультиплицированного формата.
            using (var p = img.Bmp.PeekPixels())
                p.ReadPixels(work.Info, work.GetPixels(), work.RowBytes);
            canvas = new SKCanvas(work);
            // Display units give a unit scale of 1 until PageUnit changes; Bilinear maps to medium
            // filter quality.
            PageUnit = GraphicsUnit.Display;
            InterpolationMode = InterpolationMode.Bilinear;
        }

        public static Graphics FromImage(Image img)
        {
            if (img == null) throw new ArgumentNullException(nameof(img));
            return new Graphics(img);
        }

        public static Graphics FromHdc(IntPtr hdc)
            => throw new PlatformNotSupportedException("Печать через контекст Windows (HDC) в Linux не используется.");

        public GraphicsUnit PageUnit { get; set; }
        public InterpolationMode InterpolationMode { get; set; }
        public SmoothingMode SmoothingMode { get; set; }
        public PixelOffsetMode PixelOffsetMode { get; set; }
        public CompositingMode CompositingMode { get; set; }
        public CompositingQuality CompositingQuality { get; set; }
        public TextRenderingHint TextRenderingHint { get; set; }

        public float DpiX => target.Dpi;
        public float DpiY => target.Dpi;

        public Matrix Transform
        {
            // Both the getter and the setter clone, so changes a caller makes to the returned or
            // assigned Matrix do not reach this context; assigning null resets to identity.
            get => user.Clone();
            set => user = value == null ? new Matrix() : value.Clone();
        }
        /// <summary>
        /// These go through Matrix, so each new step is applied to coordinates before earlier ones.
        /// TranslateTransform(10,0) followed by ScaleTransform(2,2) puts user point (1,0) at
        /// (12,0).
        /// </summary>
        public void TranslateTransform(float dx, float dy) => user.Translate(dx, dy);
        public void RotateTransform(float deg) => user.Rotate(deg);
        public void ScaleTransform(float sx, float sy) => user.Scale(sx, sy);
        public void ResetTransform() => user = new Matrix();

        // Коэффициент единиц (Display и Pixel — пиксели).
        private float UnitK => PageUnit switch
        {
            GraphicsUnit.Point => target.Dpi / 72f,
            GraphicsUnit.Inch => target.Dpi,
            GraphicsUnit.Document => target.Dpi / 300f,
            GraphicsUnit.Millimeter => target.Dpi / 25.4f,
            _ => 1f, // Pixel/Display
        };

        private void Apply()
        {
            // UnitK gives target pixels per page unit. At 96 dpi, Point yields 96/72 ≈ 1.333 and
            // Millimeter yields 96/25.4 ≈ 3.78.
            float k = UnitK;
            // Страничная матрица .NET применяется последней, поверх единиц измерения.
            SKMatrix unit = SKMatrix.CreateScale(k, k);
            SKMatrix u = user.Sk;
            // Concat(unit, u) applies the world matrix first and the unit scale last. With Point
            // units at 144 dpi (k = 2) and a world translate of (10,0), user point (0,0) ends at
            // pixel (20,0). Each draw call runs this because Clear resets the canvas matrix.
            canvas!.SetMatrix(SKMatrix.Concat(unit, u));
        }

        private SKPaint Paint(Color c, bool fill)
        {
            // Antialiasing is on only for the AntiAlias and HighQuality smoothing modes;
            // FillRectangle and DrawString override it afterwards.
            var p = new SKPaint
            {
                Color = new SKColor(c.R, c.G, c.B, c.A),
                IsAntialias = SmoothingMode == SmoothingMode.AntiAlias || SmoothingMode == SmoothingMode.HighQuality,
                Style = fill ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            };
            // Src makes drawn pixels, alpha included, replace the destination instead of blending
            // over it.
            if (CompositingMode == CompositingMode.SourceCopy) p.BlendMode = SKBlendMode.Src;
            return p;
        }

        /// <summary>
        /// NearestNeighbor turns filtering off, the bicubic and high-quality modes select High, and
        /// any other mode, Bilinear included, falls to Medium.
        /// </summary>
        private SKFilterQuality Quality => InterpolationMode switch
        {
            InterpolationMode.NearestNeighbor => SKFilterQuality.None,
            InterpolationMode.High or InterpolationMode.Bicubic
                or InterpolationMode.HighQualityBilinear or InterpolationMode.HighQualityBicubic => SKFilterQuality.High,
            _ => SKFilterQuality.Medium,
        };

        public void Clear(Color c)
        {
            // Clearing ignores the world transform and fills the whole working bitmap; the next
            // draw call restores the matrix through Apply.
            canvas!.ResetMatrix();
            canvas.Clear(new SKColor(c.R, c.G, c.B, c.A));
        }

        public void FillRectangle(Brush b, float x, float y, float w, float h) => FillRectangle(b, new RectangleF(x, y, w, h));
        public void FillRectangle(Brush b, int x, int y, int w, int h) => FillRectangle(b, new RectangleF(x, y, w, h));
        public void FillRectangle(Brush b, Rectangle r) => FillRectangle(b, (RectangleF)r);
        public void FillRectangle(Brush b, RectangleF r)
        {
            if (r.Width <= 0 || r.Height <= 0) return; // .NET не рисует вырожденный прямоугольник
            Apply();
            using var p = Paint(b.C, true);
            p.IsAntialias = false; // .NET заливает прямоугольники без сглаживания
            canvas!.DrawRect(SKRect.Create(r.X, r.Y, r.Width, r.Height), p);
        }

        public void FillPath(Brush b, GraphicsPath path)
        {
            Apply();
            using var p = Paint(b.C, true);
            canvas!.DrawPath(path.Sk, p);
        }

        public void DrawPath(Pen pen, GraphicsPath path)
        {
            Apply();
            using var p = Paint(pen.Color, false);
            // The pen width is given in user units and is scaled together with the path by the
            // canvas matrix.
            p.StrokeWidth = pen.Width;
            canvas!.DrawPath(path.Sk, p);
        }

        /// <summary>
        /// Draws at the image's natural width and height in user units, so the current transform
        /// and page unit still apply.
        /// </summary>
        public void DrawImageUnscaled(Image img, int x, int y) => DrawImage(img, x, y, img.Width, img.Height);
        public void DrawImage(Image img, int x, int y) => DrawImage(img, x, y, img.Width, img.Height);
        public void DrawImage(Image img, float x, float y, float w, float h) => DrawImage(img, new RectangleF(x, y, w, h));
        public void DrawImage(Image img, Rectangle dest) => DrawImage(img, (RectangleF)dest);
        public void DrawImage(Image img, RectangleF dest)
            => Draw(img, new RectangleF(0, 0, img.Width, img.Height), dest, null);
        public void DrawImage(Image img, Rectangle dest, Rectangle src, GraphicsUnit unit)
            => Draw(img, src, dest, null);
        public void DrawImage(Image img, RectangleF dest, RectangleF src, GraphicsUnit unit)
            => Draw(img, src, dest, null);
        public void DrawImage(Image img, Rectangle dest, int sx, int sy, int sw, int sh,
            GraphicsUnit unit, ImageAttributes? ia)
            => Draw(img, new RectangleF(sx, sy, sw, sh), dest, ia);
        public void DrawImage(Image img, Rectangle dest, float sx, float sy, float sw, float sh,
            GraphicsUnit unit, ImageAttributes? ia)
            => Draw(img, new RectangleF(sx, sy, sw, sh), dest, ia);

        private void Draw(Image img, RectangleF src, RectangleF dest, ImageAttributes? ia)
        {
            // src is measured in source-image pixels and dest in user units; a zero or negative
            // destination size draws nothing.
            if (dest.Width <= 0 || dest.Height <= 0) return;
            Apply();
            using var pix = img.Bmp.PeekPixels();
            // Непрозрачный источник: .NET считает такой буфер XRGB — байты непрозрачными независимо от значения.
            using SKPixmap? opaque = img.Opaque
                ? new SKPixmap(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Opaque),
                               pix.GetPixels(), pix.RowBytes)
                : null;
            // Either pixmap addresses the same pixel memory; the two differ only in the alpha type
            // Skia reads.
            using var wrap = SKImage.FromPixels(opaque ?? pix);
            using var paint = new SKPaint { FilterQuality = Quality, IsAntialias = false };
            if (CompositingMode == CompositingMode.SourceCopy) paint.BlendMode = SKBlendMode.Src;
            // ToSkia converts the GDI-style matrix into Skia's 4×5 layout; the color filter
            // affects this draw only.
            if (ia?.Cm != null) paint.ColorFilter = SKColorFilter.CreateColorMatrix(ia.Cm.ToSkia());
            canvas!.DrawImage(wrap, SKRect.Create(src.X, src.Y, src.Width, src.Height),
                SKRect.Create(dest.X, dest.Y, dest.Width, dest.Height), paint);
        }

        // Размер шрифта в пикселях цели пересчитывается по её разрешению.
        internal static float Px(Font f, float dpi) => f.ToPixels(dpi);

        public SizeF MeasureString(string? text, Font font) => MeasureString(text, font, PointF.Empty, null);
        public SizeF MeasureString(string? text, Font font, int width) => MeasureString(text, font, PointF.Empty, null);
        public SizeF MeasureString(string? text, Font font, PointF origin, StringFormat? sf)
        {
            float k = UnitK;
            // Sizes are in page units because the pixel size is divided by the unit scale. If Px
            // returns 16 under Point units at 96 dpi, the size becomes 12, comparable with the
            // coordinates passed to drawing calls.
            float sz = Px(font, target.Dpi) / k;
            using var skf = new SKFont(font.Face, sz);
            // Трейлинг-пробелы учитываются только с MeasureTrailingSpaces.
            string clean = sf != null && (sf.FormatFlags & StringFormatFlags.MeasureTrailingSpaces) != 0
                ? (text ?? "") : (text ?? "").TrimEnd(' ');
            float w = 0;
            int lines = 0;
            // TrimEnd runs on the whole text, so it drops only spaces at the very end, while
            // spaces before an inner line break are still measured. Width is the widest line, and
            // an empty line still counts toward the height.
            foreach (var ln in clean.Split('\n'))
            {
                w = Math.Max(w, TextRuns.Width(skf, font, ln.TrimEnd('\r')));
                lines++;
            }
            float edge = sf != null && sf.Typographic ? 0 : sz / 6;
            var m = skf.Metrics;
            // Height is one line's descent minus ascent plus leading, multiplied by the line count
            // with a floor of one.
            float h = (m.Descent - m.Ascent + m.Leading) * Math.Max(1, lines);
            // The margin is added on both sides. An empty string therefore measures 0 wide only
            // with Typographic format, and 2·edge wide otherwise.
            return new SizeF(w > 0 || edge > 0 ? w + 2 * edge : 0, h);
        }

        /// <summary>
        /// Point overloads pass a zero-size rectangle, which DrawString treats as an anchor. The
        /// text starts at its top-left plus the side margin, with no vertical alignment, clipping
        /// or ellipsis trimming.
        /// </summary>
        public void DrawString(string text, Font font, Brush b, float x, float y)
            => DrawString(text, font, b, new RectangleF(x, y, 0, 0), null);
        public void DrawString(string text, Font font, Brush b, PointF p)
            => DrawString(text, font, b, new RectangleF(p.X, p.Y, 0, 0), null);
        public void DrawString(string text, Font font, Brush b, RectangleF r, StringFormat? sf)
        {
            // Null or empty text draws nothing and returns before the canvas matrix is set.
            if (string.IsNullOrEmpty(text)) return;
            Apply();
            float k = UnitK;
            float sz = Px(font, target.Dpi) / k;
            sf ??= new StringFormat();
            using var skf = new SKFont(font.Face, sz)
            {
                Edging = TextRenderingHint == TextRenderingHint.SingleBitPerPixel ? SKFontEdging.Alias : SKFontEdging.Antialias,
                // Дробные смещения глифов, без округления до целого пикселя.
                Subpixel = true,
            };
            using var p = Paint(b.C, true);
            // Text is antialiased at paint level regardless of SmoothingMode. TextRuns.Draw sets
            // it again from the font edging, so SingleBitPerPixel still draws aliased glyphs.
            p.IsAntialias = true;
            var m = skf.Metrics;
            float lineH = m.Descent - m.Ascent + m.Leading;
            // Без Typographic .NET оставляет по краям строки поля в 1/6 кегля, без вертикального запаса.
            float edge = sf.Typographic ? 0 : sz / 6;
            // Carriage returns are removed before splitting, so both \n and \r\n break lines and a
            // lone \r is dropped.
            string[] lines = text.Replace("\r", "").Split('\n');
            float total = lineH * lines.Length;
            // With a box 100 high and 2 lines of 20, total is 40: Center starts at r.Y + 30 and
            // Far at r.Bottom − 40. Text taller than the box gets a negative offset and rises
            // above its top.
            float yTop = r.Height <= 0 ? r.Y
                : sf.LineAlignment == StringAlignment.Center ? r.Y + (r.Height - total) / 2
                : sf.LineAlignment == StringAlignment.Far ? r.Bottom - total : r.Y;
            // Clipping applies only to a box with a real size and without NoClip; this Save pairs
            // with the Restore after the loop so the clip ends with this call.
            bool clip = r.Width > 0 && r.Height > 0 && (sf.FormatFlags & StringFormatFlags.NoClip) == 0;
            if (clip)
            {
                canvas!.Save();
                canvas.ClipRect(SKRect.Create(r.X, r.Y, r.Width, r.Height));
            }
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i];
                // Не влезающая строка обрезается с троеточием; ширина берётся фактическая.
                float maxW = r.Width > 0 ? r.Width - 2 * edge : float.MaxValue;
                float lineW = TextRuns.Width(skf, font, l);
                if (lineW > maxW && (sf.Trimming == StringTrimming.EllipsisCharacter
                                     || sf.Trimming == StringTrimming.EllipsisWord))
                {
                    // Characters are dropped from the end until the line plus the ellipsis fits.
                    // If nothing fits, the line becomes the ellipsis alone, which may still be
                    // wider than the box.
                    while (l.Length > 0 && TextRuns.Width(skf, font, l + "…") > maxW)
                        l = l[..^1];
                    l = l.TrimEnd() + "…";
                    lineW = TextRuns.Width(skf, font, l);
                }
                // Center uses the full width because the equal margins cancel, while Far keeps the
                // right margin. In a box at x 0, 200 wide, with size 12 (edge 2) and a 50-wide
                // line, Center gives x 75 and Far gives 148.
                float x = r.Width <= 0 ? r.X + edge
                    : sf.Alignment == StringAlignment.Center ? r.X + (r.Width - lineW) / 2
                    : sf.Alignment == StringAlignment.Far ? r.Right - edge - lineW
                    : r.X + edge;
                // yTop + i·lineH is the top of line i; subtracting the negative ascent moves down
                // to its baseline.
                TextRuns.Draw(canvas!, skf, font, p, l, x, yTop + i * lineH - m.Ascent);
            }
            if (clip) canvas!.Restore();
        }

        public void Flush() { } // SKCanvas пишет сразу; результат переносится в Dispose

        public unsafe void Dispose()
        {
            // A second Dispose returns here because canvas is set to null below.
            if (canvas == null) return;
            canvas.Flush();
            canvas.Dispose();
            canvas = null;
            // ReadPixels converts the premultiplied working copy into the target bitmap's own
            // layout; no drawing reaches the target image before this point.
            using (var p = work!.PeekPixels())
                p.ReadPixels(target.Bmp.Info, target.Bmp.GetPixels(), target.Bmp.RowBytes);
            if (target.Opaque)
            {
                // XRGB: альфа не учитывается — фиксируем 255 во всех пикселях
                // (иначе PNG писал бы полупрозрачную картинку).
                byte* basep = (byte*)target.Bmp.GetPixels();
                // Rows are stepped by RowBytes so any row padding is skipped, and byte 3 of each
                // 4-byte pixel is set.
                int stride = target.Bmp.RowBytes;
                for (int y = 0; y < target.Height; y++)
                {
                    byte* row = basep + y * stride;
                    for (int x = 0; x < target.Width; x++) row[x * 4 + 3] = 255;
                }
            }
            work.Dispose();
            work = null;
        }
    }

    /// <summary>Разбиение строки на прогоны по шрифту с подстановкой запасного шрифта
    /// для символов, которых нет в основном.</summary>
    internal static class TextRuns
    {
        /// <summary>
        /// Walks the string by code point. A character above space whose glyph the main typeface
        /// lacks gets a face from the default font manager matching the main family and style, or
        /// main when none is found. Consecutive characters needing the same face form one run,
        /// yielded when the face changes and once more at the end.
        /// </summary>
        private static IEnumerable<KeyValuePair<SKTypeface, string>> Runs(Font font, string s)
        {
            SKTypeface main = font.Face;
            var sb = new System.Text.StringBuilder();
            SKTypeface? cur = null;
            for (int i = 0; i < s.Length; i++)
            {
                int cp = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i) : s[i];
                // A surrogate pair is taken as two chars, and i is incremented so the loop skips
                // the low surrogate.
                string ch = cp <= 0xFFFF ? s[i].ToString() : s.Substring(i++, 2);
                // Пробелы и управляющие символы остаются в основном шрифте.
                SKTypeface need = main;
                if (cp > 32 && main.GetGlyph(cp) == 0)
                    need = SKFontManager.Default.MatchCharacter(main.FamilyName, main.FontStyle, null, cp) ?? main;
                if (cur != null && need != cur) { yield return new(cur, sb.ToString()); sb.Clear(); }
                cur = need;
                sb.Append(ch);
            }
            if (cur != null && sb.Length > 0) yield return new(cur, sb.ToString());
        }

        public static float Width(SKFont sk, Font font, string s)
        {
            // Empty text is 0. Otherwise each run's advance is measured at the font size with that
            // run's own typeface, so fallback characters are measured with the face that draws
            // them.
            if (string.IsNullOrEmpty(s)) return 0;
            float w = 0;
            foreach (var r in Runs(font, s))
            {
                using var p = new SKPaint { Typeface = r.Key, TextSize = sk.Size };
                w += p.MeasureText(r.Value);
            }
            return w;
        }

        public static void Draw(SKCanvas c, SKFont sk, Font font, SKPaint p, string s, float x, float y)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (var r in Runs(font, s))
            {
                // Each run gets a clone of the caller's paint, so color and blend carry over while
                // typeface and size change per run, and the caller's paint stays as it was.
                using var pp = p.Clone();
                pp.Typeface = r.Key;
                pp.TextSize = sk.Size;
                pp.SubpixelText = sk.Subpixel;
                pp.IsAntialias = sk.Edging != SKFontEdging.Alias;
                float w = pp.MeasureText(r.Value);
                c.DrawText(r.Value, x, y, pp);
                if ((font.Style & FontStyle.Underline) != 0)
                {
                    // The underline is a filled bar per run, starting 0.12 of the size below the
                    // baseline and at least 1 unit thick; size 16 gives an offset of 1.92 and a
                    // thickness of 1.
                    float uy = y + sk.Size * 0.12f;
                    c.DrawRect(x, uy, w, Math.Max(1, sk.Size / 16), pp);
                }
                // Runs are laid out left to right by advancing x by each run's measured width.
                x += w;
            }
        }
    }
}
