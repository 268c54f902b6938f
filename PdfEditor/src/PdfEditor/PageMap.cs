/*
 * Converts between display points (y down) and PDF user space through an affine frame. (Ox,Oy) is
 * the user-space origin, and (Ux,Uy) and (Vx,Vy) are the user-space images of the display x and y
 * unit vectors. ToUser applies the frame directly; ToDisp and ToDispVec invert it with the cached
 * determinant. The rectangle and matrix helpers are built from these two directions.
 */
using System.Drawing;

namespace PdfEditor;
internal struct PointD { public double X, Y; public PointD(double x, double y) { X = x; Y = y; } }
internal class PageMap {
		public readonly double Ox, Oy, Ux, Uy, Vx, Vy;
		readonly double det;
		public PageMap(double ox, double oy, double ux, double uy, double vx, double vy) {
			Ox = ox; Oy = oy; Ux = ux; Uy = uy; Vx = vx; Vy = vy;
			// A near-zero determinant is replaced by 1 so the inverse never divides by zero. For
			// such a degenerate frame the result is not a true inverse.
			det = ux * vy - uy * vx; if (Math.Abs(det) < 1e-12) det = 1;
		}
		public PointD ToUser(double x, double y) { return new PointD(Ox + x * Ux + y * Vx, Oy + x * Uy + y * Vy); }
		public PointD ToDisp(double ux, double uy) { // экранные пункты (y вниз) из user space
			double dx = ux - Ox, dy = uy - Oy;
			double x = (dx * Vy - dy * Vx) / det, y = (Ux * dy - Uy * dx) / det;
			return new PointD(x, y);
		}
		public PointD ToDispVec(double vx, double vy) { double x = (vx * Vy - vy * Vx) / det, y = (Ux * vy - Uy * vx) / det; return new PointD(x, y); }
		public RectangleF DispRect(double l, double b, double r, double t) {
			// All four corners are mapped because rotation can put any of them at an extreme. The
			// result is their axis-aligned hull.
			var p = new[] { ToDisp(l, b), ToDisp(r, t), ToDisp(l, t), ToDisp(r, b) };
			double x0 = p.Min(q => q.X), x1 = p.Max(q => q.X), y0 = p.Min(q => q.Y), y1 = p.Max(q => q.Y);
			return new RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
		}
		public double[] UserBox(RectangleF r) { // экранный прямоугольник → оболочка в user space
			var p = new[] { ToUser(r.Left, r.Top), ToUser(r.Right, r.Bottom), ToUser(r.Left, r.Bottom), ToUser(r.Right, r.Top) };
			return new[] { p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y) };
		}
		public double[] UnitTo(RectangleF r) { // матрица: единичный квадрат [0,1]² → участок страницы в user space
			var a = ToUser(r.Left, r.Bottom); var b = ToUser(r.Right, r.Bottom); var c = ToUser(r.Left, r.Top);
			// Returns [a b c d e f] in PDF matrix order. The first two columns are the bottom and
			// left edge vectors, and the translation is the bottom-left corner in user space.
			return new[] { b.X - a.X, b.Y - a.Y, c.X - a.X, c.Y - a.Y, a.X, a.Y };
		}
		public double[] Conjugate(double[] t) { // экранное преобразование → то же в user space
			// Three user points 1000 apart are mapped to display, transformed by t, and mapped
			// back. Differences divided by 1000 then give the linear part, exact for affine maps
			// apart from rounding.
			var q = new[] { new PointD(0, 0), new PointD(1000, 0), new PointD(0, 1000) };
			var u = new PointD[3];
			for (int k = 0; k < 3; k++) {
				var d = ToDisp(q[k].X, q[k].Y);
				double dx = t[0] * d.X + t[2] * d.Y + t[4], dy = t[1] * d.X + t[3] * d.Y + t[5];
				u[k] = ToUser(dx, dy);
			}
			return new[] { (u[1].X - u[0].X) / 1000, (u[1].Y - u[0].Y) / 1000, (u[2].X - u[0].X) / 1000, (u[2].Y - u[0].Y) / 1000, u[0].X, u[0].Y };
		}
}
