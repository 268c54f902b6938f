/*
 * Builds the office stamp layouts and draws a chosen one as a bitmap. StampLib.Load fills the
 * shared Office list with three fixed layouts. Make converts their sizes from millimetres to
 * points and marks starred lines as bold; the lines carry {…} placeholders. Current reads and
 * writes the chosen layout's name through Cfg under «ШтампМакет». StampLayouts.Render takes a
 * layout and a StampData, scales points to the bitmap's width, draws a frame and one centred line
 * per equal slot, and substitutes the placeholders through Fill. Load must run before Current can
 * return anything but null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PdfEditor
{
    /// <summary>Макеты штампов канцелярии: встроенные, выбранный запоминается в настройках («ШтампМакет»).</summary>
    internal class StampLib
    {
        public static StampLib Office { get; } = new StampLib();
        public List<StampLayout> All = new List<StampLayout>();

        /// <summary>Последний выбранный макет; без запомненного — первый.</summary>
        public StampLayout Current
        {
            // An unknown or empty stored name falls back to the first layout; while the list is
            // empty, for example before Load, the result is null.
            get { string n = Cfg.Get("ШтампМакет", ""); return All.Find(l => l.Name == n) ?? (All.Count > 0 ? All[0] : null); }
            // Assigning null stores an empty name, which the getter then resolves to the first
            // layout.
            set { Cfg.Set("ШтампМакет", value?.Name ?? ""); }
        }

        public void Load()
        {
            // Clearing first lets Load run again without duplicating the layouts.
            All.Clear();
            All.Add(Make("Копия верна", 62, 28, "*КОПИЯ ВЕРНА", "{Должность}", "____________ {ФИО}", "{Дата}"));
            All.Add(Make("Получено", 58, 28, "*ПОЛУЧЕНО", "{Организация}", "{Дата}", "{ФИО}"));
            All.Add(Make("Входящий №", 60, 28, "{Организация}", "*Вх. № {Номер}", "от {Дата}", "{ФИО}"));
        }

        // Размер — в миллиметрах; строка со звёздочкой — заголовок, жирным.
        static StampLayout Make(string name, float wMm, float hMm, params string[] lines)
        {
            // 72 points per inch over 25.4 mm per inch: 62 mm gives 62 × 72 / 25.4 ≈ 175.7 pt.
            var l = new StampLayout { Name = name, WidthPt = wMm * 72f / 25.4f, HeightPt = hMm * 72f / 25.4f };
            // TrimStart drops every leading asterisk, while Bold checks only the first character.
            foreach (var s in lines) l.Lines.Add(new StampLine { Text = s.TrimStart('*'), Bold = s.StartsWith("*") });
            return l;
        }
    }

    internal class StampLayout { public string Name; public float WidthPt, HeightPt; public List<StampLine> Lines = new List<StampLine>(); }
    internal class StampLine { public string Text; public bool Bold; }
    internal class StampData { public DateTime Date; public string Number, Owner, Title, Org; }

    internal static class StampLayouts
    {
        /// <summary>Пустое поле — черта, чтобы вписать от руки.</summary>
        const string Blank = "____________";
        static readonly Color Ink = Color.FromArgb(255, 0x1F, 0x3A, 0xA8);

        /// <summary>Штамп картинкой w×h точек на прозрачном фоне: рамка и строки макета по центру, поля подставлены.</summary>
        public static Bitmap Render(StampLayout l, StampData d, int w, int h)
        {
            var bmp = new Bitmap(w, h);
            // The scale comes from the width alone, so the pen and padding follow w and not h. For
            // example, w = 351 for a 175.7 pt layout gives k ≈ 2. Max keeps a zero layout width
            // from dividing by zero.
            float k = w / Math.Max(1f, l.WidthPt);          // точек на пункт
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float pw = 1.4f * k;
                using (var path = new GraphicsPath())
                {
                    // The rectangle is inset by the pen width so the stroke, centred on the path,
                    // stays inside the bitmap.
                    path.AddRectangle(new RectangleF(pw, pw, w - 2 * pw, h - 2 * pw));
                    g.DrawPath(new Pen(Ink, pw), path);
                }
                // At least one slot, so a layout with no lines does not divide by zero.
                int n = Math.Max(1, l.Lines.Count);
                // Lines share the height between two 4 pt paddings in equal bands. For example, h
                // = 160, k = 2 and four lines give pad 8 and slot (160 − 16) / 4 = 36 px.
                float pad = 4 * k, slot = (h - 2 * pad) / n, maxW = w - 2 * pad;
                var brush = new SolidBrush(Ink);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip };
                for (int i = 0; i < l.Lines.Count; i++)
                {
                    string s = Fill(l.Lines[i].Text ?? "", d);
                    // A line that is blank after substitution is skipped but keeps its slot, so
                    // the other lines stay in place.
                    if (s.Trim().Length == 0) continue;
                    var st = l.Lines[i].Bold ? FontStyle.Bold : FontStyle.Regular;
                    // The font height is a share of the slot: 62 % for bold headers and 52 %
                    // otherwise; a 36 px slot gives about 22.3 and 18.7 px.
                    float size = slot * (l.Lines[i].Bold ? 0.62f : 0.52f);
                    using (var f = new Font(FontFamily.GenericSansSerif, size, st, GraphicsUnit.Pixel))
                    {
                        // Длинная строка уменьшается до ширины штампа.
                        float tw = g.MeasureString(s, f).Width;
                        // This first font only measures. Text measured at 400 px against a maxW of
                        // 335 scales the size by 0.84.
                        if (tw > maxW) size *= maxW / tw;
                    }
                    // Max keeps the drawn font at least one pixel high for very small slots.
                    using (var f = new Font(FontFamily.GenericSansSerif, Math.Max(1f, size), st, GraphicsUnit.Pixel))
                        g.DrawString(s, f, brush, new RectangleF(pad, pad + i * slot, maxW, slot), sf);
                }
            }
            return bmp;
        }

        static string Fill(string s, StampData d)
        {
            // Empty or whitespace values become the underscore line to write in by hand; other
            // values are trimmed.
            string V(string v) => string.IsNullOrWhiteSpace(v) ? Blank : v.Trim();
            // The date is always printed as dd.MM.yyyy. Placeholders not listed here stay in the
            // text as they are.
            return s.Replace("{Номер}", V(d.Number)).Replace("{Дата}", d.Date.ToString("dd.MM.yyyy"))
                .Replace("{ФИО}", V(d.Owner)).Replace("{Должность}", V(d.Title)).Replace("{Организация}", V(d.Org));
        }
    }
}
