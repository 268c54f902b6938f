using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    /// <summary>
    /// «Найти данные»: паспорт, СНИЛС, телефон и своё слово в тексте листов. Находка — рамки
    /// в экранных пунктах по буквам (PageText.Rects), для списка — страница, вид и найденный текст.
    /// </summary>
    internal static class RedactFind
    {
        /// Виды по порядку флажков окна (kinds в Find — в том же порядке).
        public static string[] Names { get { return new[] { "Паспорт (серия и номер)", "СНИЛС", "Телефон" }; } }

        public class Hit
        {
            public int Page; public List<RectangleF> Rects = new List<RectangleF>();
            public string Kind, Text;
            public override string ToString() { return "стр. " + (Page + 1) + " · " + Kind + " · " + Text; }
        }

        // Паспорт: «45 10 123456» — где угодно; «4510 123456», «4510123456» — только рядом со словом «паспорт» или «серия».
        static readonly Regex PassSpaced = new Regex(@"(?<!\d)\d\d \d\d (?:№ ?)?\d{6}(?!\d)");
        static readonly Regex PassNear = new Regex(@"(?<!\d)\d{4} ?(?:№ ?)?\d{6}(?!\d)");
        // СНИЛС: «123-456-789 01», «123 456 789 01»; одиннадцать цифр подряд — при верной контрольной сумме или рядом со словом «снилс».
        static readonly Regex Snils = new Regex(@"(?<!\d)\d{3}([- ])\d{3}\1\d{3}[- ]\d{2}(?!\d)");
        static readonly Regex Digits11 = new Regex(@"(?<!\d)\d{11}(?!\d)");
        // Телефон: +7 или 8, затем код (можно в скобках) и семь цифр, разделители — пробел или дефис.
        static readonly Regex Phone = new Regex(@"(?<![\d+])(?:\+7|8)[ -]?(?:\(\d{3}\)|\d{3})[ -]?\d{3}[ -]?\d{2}[ -]?\d{2}(?!\d)");

        /// <summary>Поиск по всем листам. step(i, n) вернул false — отмена (OperationCanceledException).</summary>
        public static List<Hit> Find(PdfDoc doc, bool[] kinds, string word, Func<int, int, bool> step)
        {
            var res = new List<Hit>();
            string own = PageText.Norm((word ?? "").Trim());
            Func<int, bool> on = k => kinds != null && k < kinds.Length && kinds[k];
            var names = Names;
            for (int p = 0; p < doc.Count; p++)
            {
                if (step != null && !step(p, doc.Count)) throw new OperationCanceledException();
                var t = doc.GetText(p);
                var low = t.Low;
                var taken = new List<(int a, int b)>();
                Action<int, int, string> add = (a, b, kind) =>
                {
                    // одно место — одна находка, даже если подошло под два вида
                    if (taken.Any(x => a < x.b && b > x.a)) return;
                    var rs = new List<RectangleF>();
                    var bx = Enumerable.Range(a, b - a).Where(i => i < t.Box.Length && t.Box[i].Width > 0).Select(i => t.Box[i]).Take(2).ToList();
                    bool down = bx.Count == 2 && Math.Abs(bx[1].Y - bx[0].Y) > Math.Abs(bx[1].X - bx[0].X);
                    foreach (var r0 in t.Rects(a, b))
                    {
                        // строка идёт сверху вниз (лист повёрнут): Rects дают по букве — сливаем в одну рамку (через пробел тоже)
                        var r = RectangleF.Inflate(r0, 1, 1); int k = rs.Count - 1;
                        if (down && k >= 0 && RectangleF.Inflate(rs[k], 3, Math.Max(3, rs[k].Width / 2)).IntersectsWith(r)
                            && Math.Min(rs[k].Right, r.Right) - Math.Max(rs[k].Left, r.Left) > Math.Min(rs[k].Width, r.Width) / 2)
                            rs[k] = RectangleF.Union(rs[k], r);
                        else rs.Add(r);
                    }
                    if (rs.Count == 0) return;
                    taken.Add((a, b));
                    res.Add(new Hit { Page = p, Rects = rs, Kind = kind, Text = t.Range(a, b) });
                };
                if (on(0))
                {
                    foreach (Match m in PassSpaced.Matches(low)) add(m.Index, m.Index + m.Length, names[0]);
                    foreach (Match m in PassNear.Matches(low))
                        if (Near(low, m.Index, 60, "паспорт", "серия")) add(m.Index, m.Index + m.Length, names[0]);
                }
                if (on(1))
                {
                    foreach (Match m in Snils.Matches(low)) add(m.Index, m.Index + m.Length, names[1]);
                    foreach (Match m in Digits11.Matches(low))
                        if (SnilsSum(m.Value) || Near(low, m.Index, 40, "снилс")) add(m.Index, m.Index + m.Length, names[1]);
                }
                if (on(2))
                    foreach (Match m in Phone.Matches(low)) add(m.Index, m.Index + m.Length, names[2]);
                if (own.Length > 0)
                    for (int i = low.IndexOf(own, StringComparison.Ordinal); i >= 0; i = low.IndexOf(own, i + own.Length, StringComparison.Ordinal))
                        add(i, i + own.Length, "Своё");
            }
            if (step != null) step(doc.Count, doc.Count);
            return res;
        }

        /// Есть ли одно из слов в пределах span знаков перед находкой.
        static bool Near(string low, int at, int span, params string[] words)
        {
            int a = Math.Max(0, at - span);
            var before = low.Substring(a, at - a);
            return words.Any(w => before.Contains(w));
        }

        /// Контрольное число СНИЛС: цифры номера с весами 9…1; сумма до 99 — она сама, 100 и 101 — 00,
        /// больше — остаток от деления на 101 (100 → 00).
        static bool SnilsSum(string d)
        {
            int s = 0;
            for (int i = 0; i < 9; i++) s += (d[i] - '0') * (9 - i);
            int c = s < 100 ? s : s < 102 ? 0 : s % 101 % 100;
            return c == (d[9] - '0') * 10 + (d[10] - '0');
        }
    }
}
