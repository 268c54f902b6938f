namespace PdfEditor;
internal static class PdfSplit {
	/// Режет на части не больше limit байт (по размеру страниц в исходном файле).
	/// Страница больше лимита идёт в одиночку, и это считается.
	public static List<int[]> BySize(PdfDoc doc, long limit, out int big, Func<int, int, bool> step) {
		big = 0;
		int n = doc.Count;
		var sz = new long[n];
		// Per-page sizes are measured up front. A step callback returning false cancels with
		// OperationCanceledException.
		for (int i = 0; i < n; i++) { if (step != null && !step(i, n)) throw new OperationCanceledException(); sz[i] = doc.PagesSize(new[] { i }); }
		var parts = new List<int[]>(); var cur = new List<int>(); long acc = 0;
		for (int i = 0; i < n; i++) {
			if (step != null && !step(i, n)) throw new OperationCanceledException();
			if (sz[i] > limit) big++;
			// Summed single-page sizes can overcount shared resources, hence the real check below.
			if (cur.Count > 0 && acc + sz[i] > limit) {
				// сумма может быть больше настоящего размера — проверяем размер части по списку страниц
				var test = new List<int>(cur); test.Add(i);
				// acc is reset to the measured size so later sums start from a real value.
				if (doc.PagesSize(test.ToArray()) <= limit) { cur.Add(i); acc = doc.PagesSize(cur.ToArray()); continue; }
				parts.Add(cur.ToArray()); cur = new List<int>(); acc = 0;
			}
			// A page over the limit still starts a part. The next page then closes it, so the page
			// stays alone. With limit ≤ 0 every page is alone.
			cur.Add(i); acc += sz[i];
		}
		if (cur.Count > 0) parts.Add(cur.ToArray());
		return parts;
	}
	/// Диапазоны частей «1–3; 4–7; 8–12»: части через точку с запятой; null и err — если написано не так.
	public static List<(int, int)> ParseGroups(string text, int count, out string err) {
		err = null;
		var res = new List<(int, int)>();
		foreach (var part in text.Split(';')) {
			var t = part.Trim();
			if (t.Length == 0) continue;
			// номера страниц — с 1, как их пишет человек; тире и дефис равны
			var ends = t.Replace('–', '-').Split('-');
			int a, b;
			if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), out a) || !int.TryParse(ends[ends.Length - 1].Trim(), out b)) { err = $"«{t}» — не диапазон: пишите «1–3» или «5»"; return null; }
			if (a < 1 || b > count) { err = $"«{t}» — в документе страницы с 1 по {count}"; return null; }
			if (a > b) { err = $"«{t}» — первая страница больше последней"; return null; }
			res.Add((a, b));
		}
		if (res.Count == 0) { err = "Укажите диапазоны частей, например «1–3; 4–7»"; return null; }
		return res;
	}
}
