/*
 * Keeps recent and pinned file paths as '|'-joined lists in two Cfg entries, rereading and
 * rewriting them on every call. Paths compare ordinally, so a difference in case makes a separate
 * entry. List shows pins first, then the recent paths that are not pinned, capped at 30. Add moves
 * a path to the front of the recent list and drops unpinned entries from the tail.
 */
namespace PdfEditor;
internal static class RecentFiles {
		const StringComparison Cmp = StringComparison.Ordinal;
		const int RecentMax = 30;
		static List<string> BarList(string key) {
			var list = new List<string>();
			// Empty segments and repeats are dropped on read, so a stored string with «||» or
			// duplicates still yields a clean list.
			foreach (var p in Cfg.Get(key, "").Split('|')) { if (p.Length > 0 && !list.Exists(x => string.Equals(x, p, StringComparison.Ordinal))) list.Add(p); }
			return list;
		}
		static void SaveBar(string key, List<string> l) => Cfg.Set(key, string.Join("|", l.ToArray()));
		static List<string> Pins() => BarList("Закреплённые");
		public static bool IsPinned(string path) { foreach (var p in Pins()) if (string.Equals(p, path, StringComparison.Ordinal)) return true; return false; }
		/// закреплённые вначале, остальное — по порядку последнего открытия
		public static List<string> List() {
			var list = new List<string>();
			foreach (var p in Pins()) list.Add(p);
			foreach (var r in BarList("Недавние")) if (!list.Exists(x => string.Equals(x, r, StringComparison.Ordinal))) list.Add(r);
			// The cap of 30 covers pins and recent paths together, so many pins crowd out recent
			// entries.
			if (list.Count > RecentMax) list.RemoveRange(RecentMax, list.Count - RecentMax);
			return list;
		}
		public static void Add(string path) {
			if (string.IsNullOrEmpty(path)) return;
			var l = BarList("Недавние");
			l.RemoveAll(x => string.Equals(x, path, StringComparison.Ordinal));
			l.Insert(0, path);
			// вытесняем с хвоста, не трогая закреплённые
			var pins = Pins();
			while (l.Count > RecentMax) {
				int drop = -1;
				// Scans from the tail for the oldest unpinned path. If every entry is pinned, the
				// loop stops and the list can stay above 30.
				for (int i = l.Count - 1; i >= 0; i--) if (!pins.Exists(p => string.Equals(p, l[i], StringComparison.Ordinal))) { drop = i; break; }
				if (drop < 0) break;
				l.RemoveAt(drop);
			}
			SaveBar("Недавние", l);
		}
		public static void TogglePin(string path) {
			if (string.IsNullOrEmpty(path)) return;
			var pins = Pins();
			int i = pins.FindIndex(x => string.Equals(x, path, StringComparison.Ordinal));
			// A new pin goes to the front, so the newest pin is listed first.
			if (i >= 0) pins.RemoveAt(i); else pins.Insert(0, path);
			if (pins.Count > RecentMax) pins.RemoveRange(RecentMax, pins.Count - RecentMax);
			SaveBar("Закреплённые", pins);
		}
		public static void Remove(string path) {
			var l = BarList("Недавние");
			l.RemoveAll(x => string.Equals(x, path, StringComparison.Ordinal));
			SaveBar("Недавние", l);
			var pins = Pins();
			pins.RemoveAll(x => string.Equals(x, path, StringComparison.Ordinal));
			SaveBar("Закреплённые", pins);
		}
		public static int UnpinnedCount() {
			var pins = Pins();
			int n = 0;
			foreach (var r in BarList("Недавние")) if (!pins.Exists(p => string.Equals(p, r, StringComparison.Ordinal))) n++;
			return n;
		}
		public static void ClearUnpinned() {
			var l = BarList("Недавние");
			var pins = Pins();
			// Pinned paths stay in the recent list too, so after unpinning a path it keeps its
			// recent position.
			l.RemoveAll(x => !pins.Exists(p => string.Equals(p, x, StringComparison.Ordinal)));
			SaveBar("Недавние", l);
		}
}
