/*
 * Stores signature images as PNG files in a «Подписи» folder under the app data directory. It also
 * turns scanned signatures into transparent, cropped images. FromScan estimates paper brightness
 * from sampled pixels and turns how much darker a pixel is into alpha. It strengthens the colour
 * so faint ink keeps its hue, then crops to the inked area plus a small margin.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace PdfEditor;
internal static class SigStore {
		/// <summary>
		/// The folder is created on every access. A failure is ignored and the path is still
		/// returned.
		/// </summary>
		public static string Dir { get { var d = Path.Combine(App.DataDir, "Подписи"); try { Directory.CreateDirectory(d); } catch { } return d; } }
		/// <summary>
		/// Newest files come first by write time; any error gives an empty list.
		/// </summary>
		public static List<string> All() { try { return Directory.GetFiles(Dir, "*.png").OrderByDescending(f => File.GetLastWriteTime(f)).ToList(); } catch { return new List<string>(); } }
		public static string Save(Bitmap b, string name) {
			string safe = string.Join("_", (name ?? "Подпись").Split(Path.GetInvalidFileNameChars())).Trim(); if (safe.Length == 0) safe = "Подпись";
			// A taken name gets a number starting at 2, so «Подпись.png» is followed by «Подпись
			// 2.png».
			string f = Path.Combine(Dir, safe + ".png"); for (int i = 2; File.Exists(f); i++) f = Path.Combine(Dir, safe + " " + i + ".png");
			b.Save(f, ImageFormat.Png); return f;
		}
		/// <summary>
		/// The whole file is read into memory before decoding, so the file itself is not held open
		/// by the bitmap.
		/// </summary>
		public static Bitmap Load(string f) { using (var ms = new MemoryStream(File.ReadAllBytes(f))) return new Bitmap(ms); }
		/// скан подписи/печати на бумаге → картинка с прозрачностью, обрезанная по содержимому.
		public static Bitmap FromScan(Bitmap src) {
			int w = src.Width, h = src.Height;
			var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
			// Drawing onto white flattens any transparency in the source, so transparent areas
			// become paper.
			using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImage(src, new Rectangle(0, 0, w, h)); }
			var data = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			int l = w, t = h, r = -1, bo = -1;
			try {
				var p = new byte[data.Stride * h]; System.Runtime.InteropServices.Marshal.Copy(data.Scan0, p, 0, p.Length);
				var g = new List<int>();
				// Samples about 20000 evenly spaced pixels and computes luminance with 30/59/11
				// weights.
				for (int i = 0; i < w * h; i += Math.Max(1, w * h / 20000)) { int q = i / w * data.Stride + (i % w) * 4; g.Add((p[q + 2] * 30 + p[q + 1] * 59 + p[q] * 11) / 100); }
				// The 90th-percentile luminance is taken as the paper brightness, but never below
				// 120.
				g.Sort(); int bg = Math.Max(120, g[(int)(g.Count * 0.9)]);
				for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
					int i = y * data.Stride + x * 4;
					if (p[i + 3] < 10) { p[i + 3] = 0; continue; }
					int lum = (p[i + 2] * 30 + p[i + 1] * 59 + p[i] * 11) / 100;
					// Coverage goes from 0 at bg−18 up to 1 at max(30, bg−60) darker than that.
					// With bg 230 it is (212−lum)/170, so a luminance of 127 gives 0.5.
					float cov = Math.Max(0f, Math.Min(1f, (bg - 18 - lum) / (float)Math.Max(30, bg - 60)));
					// Pixels under 4% coverage become fully transparent and do not widen the crop
					// box.
					if (cov < 0.04f) { p[i + 3] = 0; continue; }
					// Each channel is un-blended from the paper by dividing by coverage, floored
					// at 0.25. Drawing the result over bg at that alpha reproduces the scanned
					// colour.
					for (int c = 0; c < 3; c++) p[i + c] = (byte)Math.Max(0f, Math.Min(255f, bg + (p[i + c] - bg) / Math.Max(0.25f, cov)));
					p[i + 3] = (byte)(cov * 255f); l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); bo = Math.Max(bo, y);
				}
				System.Runtime.InteropServices.Marshal.Copy(p, 0, data.Scan0, p.Length);
			} finally { bmp.UnlockBits(data); }
			// If no pixel was inked, the full uncropped bitmap is returned.
			if (r < 0) return bmp;
			int pad = 4; var crop = Rectangle.FromLTRB(Math.Max(0, l - pad), Math.Max(0, t - pad), Math.Min(w, r + pad + 1), Math.Min(h, bo + pad + 1));
			// The uncropped bitmap is disposed here, and the caller owns the returned clone.
			var outImg = bmp.Clone(crop, PixelFormat.Format32bppArgb); bmp.Dispose(); return outImg;
		}
}
