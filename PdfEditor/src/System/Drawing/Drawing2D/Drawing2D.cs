using SkiaSharp;

namespace System.Drawing.Drawing2D
{
    /// <summary>Матрица преобразований; значения хранятся во внутреннем SKMatrix.</summary>
    public sealed class Matrix : IDisposable
    {
        internal SKMatrix Sk;

        public Matrix() { Sk = SKMatrix.CreateIdentity(); }
        /// <summary>
        /// Parameters land in the affine slots in the same order Elements returns them. The
        /// perspective row is fixed to 0, 0, 1 so the matrix stays affine.
        /// </summary>
        public Matrix(float m11, float m12, float m21, float m22, float dx, float dy)
            => Sk = new SKMatrix { ScaleX = m11, SkewY = m12, SkewX = m21, ScaleY = m22,
                TransX = dx, TransY = dy, Persp0 = 0, Persp1 = 0, Persp2 = 1 };

        public float[] Elements => new[] { Sk.ScaleX, Sk.SkewY, Sk.SkewX, Sk.ScaleY, Sk.TransX, Sk.TransY };
        public float OffsetX => Sk.TransX;
        public float OffsetY => Sk.TransY;

        /// <summary>
        /// Concat(Sk, T) yields Sk·T, so each new step acts on points before the existing
        /// transform. Translate(5,0) followed by Scale(2,2) maps (1,0) first to (2,0) and then to
        /// (7,0).
        /// </summary>
        public void Translate(float dx, float dy) => Sk = SKMatrix.Concat(Sk, SKMatrix.CreateTranslation(dx, dy));
        public void Scale(float sx, float sy) => Sk = SKMatrix.Concat(Sk, SKMatrix.CreateScale(sx, sy));
        public void Rotate(float deg) => Sk = SKMatrix.Concat(Sk, SKMatrix.CreateRotationDegrees(deg));
        public void Multiply(Matrix m) => Sk = SKMatrix.Concat(Sk, m.Sk);

        public void TransformPoints(PointF[] pts)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                var p = Sk.MapPoint(pts[i].X, pts[i].Y);
                pts[i] = new PointF(p.X, p.Y);
            }
        }
        /// <summary>
        /// SKMatrix is a struct, so the clone holds its own copy, and later Translate, Scale or
        /// Rotate calls on either object leave the other unchanged.
        /// </summary>
        public Matrix Clone() => new Matrix { Sk = Sk };
        public void Dispose() { }
    }
}

namespace System.Drawing.Drawing2D
{
    public sealed class GraphicsPath : IDisposable
    {
        internal SKPath Sk = new SKPath();

        /// <summary>
        /// ArcTo with forceMoveTo false joins the arc to the current contour with a straight line
        /// from the last point, when one exists.
        /// </summary>
        public void AddArc(float x, float y, float w, float h, float start, float sweep)
            => Sk.ArcTo(SKRect.Create(x, y, w, h), start, sweep, false);
        public void AddArc(RectangleF r, float start, float sweep) => AddArc(r.X, r.Y, r.Width, r.Height, start, sweep);

        // AddLine продолжает текущий контур от его последней точки.
        public void AddLine(float x1, float y1, float x2, float y2)
        {
            // A connecting segment is added only when the new start differs from the last point.
            // After AddLine(0,0,10,0), AddLine(10,0,10,5) adds a single LineTo, while
            // AddLine(20,0,20,5) first draws a line to (20,0).
            if (Sk.PointCount == 0 || Sk.LastPoint != new SKPoint(x1, y1))
            {
                if (Sk.PointCount == 0) Sk.MoveTo(x1, y1);
                else Sk.LineTo(x1, y1);
            }
            Sk.LineTo(x2, y2);
        }
        /// <summary>
        /// AddRect starts its own closed contour instead of joining the current one.
        /// </summary>
        public void AddRectangle(RectangleF r) => Sk.AddRect(SKRect.Create(r.X, r.Y, r.Width, r.Height));
        public void AddRectangle(Rectangle r) => AddRectangle((RectangleF)r);
        public void CloseFigure() => Sk.Close();
        public void StartFigure() { }

        // Начало — верх строки, базовая линия ниже на ascent шрифта; без Typographic
        // текст сдвигается вправо на size/6.
        public void AddString(string s, FontFamily fam, int style, float emSize, PointF origin, StringFormat sf)
        {
            using var tf = fam.Face((System.Drawing.FontStyle)style);
            using var font = new SKFont(tf, emSize, 1, 0);
            using var paint = new SKPaint { Typeface = tf, TextSize = emSize };
            // Skia reports ascent as a negative offset above the baseline, so negating it gives
            // the distance from the top origin down to the baseline.
            float asc = -font.Metrics.Ascent;
            float edge = sf != null && sf.Typographic ? 0 : emSize / 6;
            using var tp = paint.GetTextPath(s, origin.X + edge, origin.Y + asc);
            Sk.AddPath(tp);
        }

        /// <summary>
        /// An empty path returns RectangleF.Empty instead of Skia's bounds.
        /// </summary>
        public RectangleF GetBounds() => Sk.PointCount == 0 ? RectangleF.Empty
            : new RectangleF(Sk.Bounds.Left, Sk.Bounds.Top, Sk.Bounds.Width, Sk.Bounds.Height);

        public void Reset() => Sk.Reset();
        public void Dispose() => Sk.Dispose();
    }
}
