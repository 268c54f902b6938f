/*
 * Builds page-number labels from saved settings and stamps them on every page of a document.
 * ReadStyle reads format, position, size and margin from Cfg, clamping indices and keeping
 * defaults for bad or out-of-range values. Stamp passes all page indices and a label callback to
 * the document.
 */
namespace PdfEditor;
internal static class PageNumbers {
		public static readonly string[] Formats = { "1", "стр. 1", "Страница 1 из 9", "1 / 9", "– 1 –" };
		public static readonly string[] Places = { "Вверху слева", "Вверху по центру", "Вверху справа", "Внизу слева", "Внизу по центру", "Внизу справа" };
		public static string NumText(int fmt, int k, int total) {
			switch (fmt) {
				case 1: return "стр. " + k;
				case 2: return "Страница " + k + " из " + total;
				case 3: return k + " / " + total;
				case 4: return "– " + k + " –";
				default: return "" + k;
			}
		}
		public static void ReadStyle(out int fmt, out int pos, out float size, out float margin) {
			// The default margin is 10 mm converted to points at 72 per 25.4 mm, about 28.35.
			fmt = 0; pos = 1; size = 12f; margin = 10f * 72f / 25.4f;
			int n; if (int.TryParse(Cfg.Get("НумерацияВид", "0"), out n)) fmt = Math.Max(0, Math.Min(Formats.Length - 1, n));
			if (int.TryParse(Cfg.Get("НумерацияМесто", "1"), out n)) pos = Math.Max(0, Math.Min(Places.Length - 1, n));
			var sr = Cfg.Get("НумерацияРазмер", "12"); float v;
			// The text is tried with dots turned into commas first, then as written, under the
			// current culture. A size outside 6–36 keeps the default.
			if ((float.TryParse(sr.Replace('.', ','), out v) || float.TryParse(sr, out v)) && v >= 6 && v <= 36) size = v;
			var sm = Cfg.Get("НумерацияОтступ", "10");
			if ((float.TryParse(sm.Replace('.', ','), out v) || float.TryParse(sm, out v)) && v >= 0 && v <= 100) margin = v * 72f / 25.4f;
		}
		/// Нумерует все страницы документа по сохранённым настройкам.
		public static void Stamp(PdfDoc d) {
			if (d == null || d.Count == 0) return;
			int fmt, pos; float size, margin; ReadStyle(out fmt, out pos, out size, out margin);
			int n = d.Count; var pages = new int[n]; for (int i = 0; i < n; i++) pages[i] = i;
			// The callback gets a zero-based index. Format 2 on index 0 of a 5-page document gives
			// «Страница 1 из 5».
			d.AddPageNumbers(pages, i => NumText(fmt, i + 1, n), pos, size, margin);
		}
}
