/*
 * Holds a page's text with an array of character boxes whose indices serve as text positions, and
 * answers caret, hit-test, word and highlight queries. CaretAt maps a point to the nearest box and
 * then picks the side of it. WordAt grows a position to the word around it. Rects merges the boxes
 * of a range into one rectangle per line for highlighting.
 */
using System.Drawing;

namespace PdfEditor;
internal class PageText {
		public string Text = "";
		public RectangleF[] Box = new RectangleF[0];
		public string Low = "";
		public int Length { get { return Text.Length; } }
		/// Позиция каретки между символами под точкой: до или после ближайшего символа.
		public int CaretAt(PointF p) {
			int best = -1; float bestD = float.MaxValue;
			for (int i = 0; i < Box.Length; i++) {
				// Only boxes with neither width nor height are skipped; a box with one positive
				// dimension still competes.
				var r = Box[i]; if (r.Width <= 0 && r.Height <= 0) continue;
				float dy = p.Y < r.Top ? r.Top - p.Y : p.Y > r.Bottom ? p.Y - r.Bottom : 0;
				float dx = p.X < r.Left ? r.Left - p.X : p.X > r.Right ? p.X - r.Right : 0;
				// Vertical distance weighs four times the horizontal distance. This way a point
				// prefers a character on its own line over a horizontally closer one on another
				// line.
				float d = dy * 4 + dx;
				if (d < bestD) { bestD = d; best = i; }
			}
			// With no usable box the caret goes to position 0.
			if (best < 0) return 0;
			var rr = Box[best];
			return p.X > rr.X + rr.Width / 2 ? best + 1 : best;
		}
		public bool Over(PointF p) {
			// Each box is grown by one unit on every side, so clicks on glyph edges still count.
			foreach (var r in Box) if (r.Width > 0 && RectangleF.Inflate(r, 1, 1).Contains(p)) return true;
			return false;
		}
		public void WordAt(int k, out int a, out int b) {
			a = b = Math.Max(0, Math.Min(Text.Length, k));
			// точка между цифрами, дефис и подчёркивание считаются частью слова
			Func<int, bool> isW = i => i >= 0 && i < Text.Length && (char.IsLetterOrDigit(Text[i]) || (Text[i] == '.' && i > 0 && i + 1 < Text.Length && char.IsDigit(Text[i - 1]) && char.IsDigit(Text[i + 1])) || Text[i] == '-' || Text[i] == '_');
			// A caret just after a word is moved back onto its last character. If it is still not
			// on a word character, a range of at most one character is returned, which is empty at
			// the end of the text.
			if (!isW(a) && isW(a - 1)) a = a - 1;
			if (!isW(a)) { b = Math.Min(Text.Length, a + 1); return; }
			while (a > 0 && isW(a - 1)) a = a - 1;
			b = a; while (b < Text.Length && isW(b)) b++;
		}
		public List<RectangleF> Rects(int a, int b) { // объединение в строки
			var pieces = new List<RectangleF>(); var run = RectangleF.Empty; bool have = false;
			for (int i = Math.Max(0, a); i < Math.Min(b, Box.Length); i++) {
				var r = Box[i]; if (r.Width <= 0 || r.Height <= 0) continue;
				if (have) {
					float cy = r.Y + r.Height / 2, cy0 = run.Y + run.Height / 2;
					// A box joins the run when its vertical centre is within half the taller
					// height and it starts no more than one box height left of the run. Otherwise
					// the run closes, so a wrap to the next line starts a new rectangle.
					if (Math.Abs(cy - cy0) < Math.Max(r.Height, run.Height) * 0.5f && r.X > run.X - r.Height) { run = RectangleF.Union(run, r); continue; }
					pieces.Add(run);
				}
				run = r; have = true;
			}
			if (have) pieces.Add(run);
			return pieces;
		}
		public string Range(int a, int b) {
			a = Math.Max(0, Math.Min(Text.Length, a)); b = Math.Max(a, Math.Min(Text.Length, b));
			return Text.Substring(a, b - a);
		}
		/// <summary>
		/// Each replacement is char-for-char and invariant lowercasing keeps the length, so
		/// positions in the normalised text line up with the original.
		/// </summary>
		public static string Norm(string s) { return s.ToLowerInvariant().Replace('ё', 'е').Replace('\u00A0', ' ').Replace('\r', ' ').Replace('\n', ' '); }
}
