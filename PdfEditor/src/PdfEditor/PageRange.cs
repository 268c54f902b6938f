/*
 * Converts between typed page lists and zero-based index arrays. Parse splits on commas or
 * semicolons and accepts numbers or ranges with a hyphen, en dash or em dash. It keeps first-seen
 * order and drops repeated pages. Format sorts the indices and folds consecutive runs back into
 * one-based text.
 */
namespace PdfEditor;
internal static class PageRange {
		/// «1-3, 5, 8-10» → индексы страниц (с нуля). Ошибка — пустой ввод, непонятный диапазон или нет такой страницы.
		public static int[] Parse(string s, int count, out string err) {
			err = null;
			var pages = new List<int>();
			foreach (var tok in (s ?? "").Split(new[] { ',', ';' })) {
				var t = tok.Trim().Replace('–', '-').Replace('—', '-').Replace(" ", "");
				if (t.Length == 0) continue;
				int a, b;
				if (t.Contains("-")) {
					// Extra hyphens or an empty end fail here, so «-3» and «1-2-3» are both
					// rejected.
					var ends = t.Split('-');
					if (ends.Length != 2 || !int.TryParse(ends[0], out a) || !int.TryParse(ends[1], out b)) {
						err = "Не понял диапазон страниц"; return null;
					}
				} else if (int.TryParse(t, out a)) {
					b = a;
				} else {
					err = "Не понял диапазон страниц"; return null;
				}
				// Checked before swapping. The message names the end that is out of range.
				if (a < 1 || b < 1 || a > count || b > count) {
					err = "в документе " + count + " стр. — нет страницы " + (a < 1 || a > count ? a : b); return null;
				}
				if (b < a) { var tmp = a; a = b; b = tmp; }
				// A reversed range is swapped first, so «5-3» adds indices 2, 3 and 4. Contains
				// keeps each page once, in the order it first appeared.
				for (int p = a; p <= b; p++) if (!pages.Contains(p - 1)) pages.Add(p - 1);
			}
			if (pages.Count == 0) { err = "не указаны страницы"; return null; }
			return pages.ToArray();
		}

		/// индексы → «1, 3, 5–9»
		public static string Format(int[] pages) {
			var list = pages.OrderBy(x => x).ToList();
			var parts = new List<string>();
			for (int i = 0; i < list.Count; ) {
				int j = i;
				while (j + 1 < list.Count && list[j + 1] == list[j] + 1) j++;
				parts.Add(j > i ? (list[i] + 1) + "–" + (list[j] + 1) : (list[i] + 1).ToString());
				i = j + 1;
			}
			return string.Join(", ", parts);
		}
}
