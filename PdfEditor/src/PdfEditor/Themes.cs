/*
 * Holds the program's colour palettes and the per-button icon colours for the toolbar. Apply
 * writes one palette into the shared App colour fields and sets App.ThemeName, App.DarkTheme and
 * BarDark. ToolColorFor maps a button caption to a colour, with separate shades for dark and light
 * bars; which variant to ask for can follow BarDark.
 */
using System;
using System.Drawing;

namespace PdfEditor
{
    /// <summary>
    /// Палитры программы — и для тёмных тем, и для светлых.
    /// </summary>
    internal static class Themes
    {
        /// <summary>Имена палитр, как они показаны пользователю (по-русски).</summary>
        public static readonly string[] Names = new string[] {
            "Песочная", "Фирменная", "Светлая", "Серая", "Графитовая", "Кремовая", "Тёмная" };

        /// <summary>Тёмная полоса — только у «Фирменной».</summary>
        public static bool BarDark = false;

        /// <summary>
        /// Splits a packed 0xRRGGBB value into an opaque colour, e.g. H(0x8E1F3C) gives red 142,
        /// green 31, blue 60.
        /// </summary>
        private static Color H(int rgb) { return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF); }

        /// <summary>
        /// Цвет иконки инструмента с полосы ПО НАЗВАНИЮ кнопки (без учёта регистра).
        /// Тёмная полоса и светлая — раздельно.
        /// </summary>
        public static Color ToolColorFor(string name, bool dark)
        {
            // A null name becomes an empty string, which matches no prefix and falls through to
            // Color.Empty.
            string n = (name ?? "").ToLowerInvariant();
            // Takes the dark-bar triple first, then the light-bar triple, and returns whichever
            // matches the requested bar.
            Func<int, int, int, int, int, int, Color> C = (dr, dg, db, lr, lg, lb) =>
                dark ? Color.FromArgb(dr, dg, db) : Color.FromArgb(lr, lg, lb);
            // Checks run top to bottom and the first matching prefix wins, so longer captions must
            // come before their shorter prefixes: "сохранить в word" and "сохранить выбранные как
            // картин" are tested before the generic "сохранить" at the end. A reordering would
            // recolour those buttons.
            if (n.StartsWith("удалить страниц")) return C(255, 161, 168, 203,  68,  87); // красный
            if (n.StartsWith("сохранить в word")) return C(140, 201, 255,  10, 123, 218); // синий
            if (n.StartsWith("сохранить как картин") || n.StartsWith("сохранить картинками") || n.StartsWith("сохранить выбранные как картин")) return C(255, 154, 220, 187,  72, 147); // розовый
            if (n.StartsWith("подготов") || n.StartsWith("для суда") || n.StartsWith("сохранить для подачи")) return C(228, 155,  94, 158,  77,   0); // оранжевый
            if (n.StartsWith("проверить подпис")) return C(116, 219, 182,   0, 148, 106); // зелёный
            if (n.StartsWith("электронная подпись")) return C(163, 159, 255,  94,  81, 194); // фиолетовый
            if (n.StartsWith("картинка, печать") || n.StartsWith("вставить картин") || n.StartsWith("подпись картинкой") || n.StartsWith("добавить подпись") || n.StartsWith("подпис")) return C(167, 153, 255,  83,  57, 168); // сливовый
            if (n.StartsWith("вставить страниц")) return C( 97, 175, 255,   0,  80, 171); // синий
            if (n.StartsWith("привести к a4")) return C(119, 214, 223,   0, 141, 154); // бирюзовый
            if (n.StartsWith("выровнять скан")) return C(105, 194, 162,   0, 124,  88); // мятный
            if (n.StartsWith("вырезать область")) return C(213, 137, 230, 121,  38, 139); // лиловый
            if (n.StartsWith("добавить текст")) return C(242, 127, 181, 145,  18,  92); // малиновый
            if (n.StartsWith("поставить штамп") || n.StartsWith("макеты штампа")) return C(192, 184, 255, 120, 100, 215); // индиго
            if (n.StartsWith("скрыть данные") || n.StartsWith("закрасить")) return C(169, 171, 175,  44,  46,  49); // графит
            if (n.StartsWith("распознать")) return C(130, 222, 130,  36, 146,  45); // зелёный лес
            if (n.StartsWith("снять защиту") || n.StartsWith("разблокир")) return C(192, 174, 102, 123, 100,   0); // латунный
            if (n.StartsWith("защитить")) return C(255, 140, 120, 176,  32,  24); // кирпичный
            if (n.StartsWith("в excel") || n.StartsWith("сохранить в excel")) return C(110, 214, 140,  16, 124,  65); // зелёный
            if (n.StartsWith("горячая папка")) return C(255, 178, 102, 196,  92,   0); // янтарный
            if (n.StartsWith("поля формы") || n.StartsWith("найти поля")) return C(120, 200, 255,   0, 105, 160); // голубой
            if (n.StartsWith("pdf-принтер") || n.StartsWith("принтер construct")) return C(150, 190, 255,  40,  90, 190); // синий
            if (n.StartsWith("сравнить")) return C(115, 188, 164,   0, 101,  76); // зелёный
            if (n.StartsWith("свойства докум") || n.StartsWith("презентац")) return C(192, 211, 232, 101, 118, 137); // стальной
            if (n.StartsWith("редактир")) return C(252, 129, 163, 175,  44,  91); // розовый
            if (n.StartsWith("инструмент")) return C(252, 127, 130, 155,  12,  40); // пурпурный
            if (n.StartsWith("маркер") || n.StartsWith("ластик")) return C(247, 214,  72, 184, 140,   0); // жёлтый
            if (n.StartsWith("сканир")) return C(123, 191, 108,   0, 102,   0); // хвойный
            if (n.StartsWith("объединить") || n.StartsWith("добавить pdf")) return C(206, 143, 243, 134,  65, 171); // фиолетовый
            if (n.StartsWith("сжать") || n.StartsWith("уменьшить")) return C(107, 188, 204,   0, 117, 138); // бирюзовый
            if (n.StartsWith("извлечь") || n.StartsWith("сохранить выбранные")) return C(110, 182, 213,   0,  92, 129); // голубой
            if (n.StartsWith("разделить")) return C(228, 149, 100, 138,  53,   0); // коричневый
            // "страниц" only catches captions that begin with it; "удалить страниц" and "вставить
            // страниц" already matched above.
            if (n.StartsWith("нумерац") || n.StartsWith("поверн") || n.StartsWith("страниц")) return C(142, 191,  99,  63, 120,   0); // оливковый
            if (n.StartsWith("открыть")) return C(234, 188, 109, 165, 110,   0); // золотой
            if (n.StartsWith("печать")) return C(186, 179, 173,  96,  89,  84); // графит
            // Catch-all for every remaining "сохранить…" caption, so it must stay after the more
            // specific save variants.
            if (n.StartsWith("сохранить")) return C( 97, 178, 255,   0, 101, 195); // синий
            // Color.Empty means there is no colour for this caption.
            return Color.Empty; // для этого названия цвета нет
        }

        /// <summary>
        /// Выбор палитры. Неизвестное имя падает на «Песочная».
        /// </summary>
        public static void Apply(string name, Color sysAccent)
        {
            // Array.IndexOf returns -1 for any name not in Names, including null, so the switch
            // below always hits one of the seven cases.
            if (Array.IndexOf(Names, name) < 0) name = "Песочная";
            App.ThemeName = name;
            // Reset before the switch so that only the two dark palettes, Графитовая and Тёмная,
            // turn it back on; a switch to a light palette clears a previous dark setting.
            App.DarkTheme = false;
            BarDark = (name == "Фирменная");
            // У «Песочной» и «Фирменной» — свой бордовый акцент,
            // у остальных схем — системный цвет.
            App.Accent = (name == "Песочная" || name == "Фирменная") ? H(0x8E1F3C) : sysAccent;
            switch (name)
            {
                case "Песочная": // светлая тёплая схема
                    // Here the bar matches the panel colour, while Pages gets its own sandy shade
                    // rather than the panel colour.
                    App.Panel = H(0xFBF5EA); App.Bar = H(0xFBF5EA); App.Back = H(0xEFE7DB);
                    App.Pages = H(0xE9DCC7); App.Line = H(0xE2D0B7);
                    App.Hover = H(0xF1E4D2); App.Pressed = H(0xE9D6C3);
                    App.Text = H(0x2A1D19); App.TextDim = H(0x66544B); App.Input = H(0xFFFCF6);
                    break;
                case "Фирменная": // как «Песочная», но с тёмной бордовой полосой
                    // Same as Песочная except the bar is red; Hover and Pressed are darker reds so
                    // feedback stays visible on that bar rather than matching the light panel.
                    App.Panel = H(0xFBF5EA); App.Bar = H(0xC8202A); App.Back = H(0xEFE7DB);
                    App.Pages = H(0xE9DCC7); App.Line = H(0xE2D0B7);
                    App.Hover = H(0xB01C25); App.Pressed = H(0x8F1219);
                    App.Text = H(0x2A1D19); App.TextDim = H(0x66544B); App.Input = H(0xFFFCF6);
                    break;
                case "Светлая":
                    App.Panel = H(0xF3F3F3); App.Bar = H(0xF9F9F9); App.Back = H(0xE6E6E6);
                    // From this palette on, Pages reuses the Panel colour, e.g. Серая gives Pages
                    // 0xDCDDE0.
                    App.Pages = App.Panel; App.Line = H(0xE0E0E0);
                    App.Hover = H(0xE8E8E8); App.Pressed = H(0xDFDFDF);
                    App.Text = H(0x1B1B1B); App.TextDim = H(0x5F5F5F); App.Input = H(0xFFFFFF);
                    break;
                case "Серая":
                    App.Panel = H(0xDCDDE0); App.Bar = H(0xE4E5E8); App.Back = H(0xB8BBC1);
                    App.Pages = App.Panel; App.Line = H(0xC9CBCF);
                    App.Hover = H(0xD2D4D8); App.Pressed = H(0xC6C8CD);
                    App.Text = H(0x1B1C1E); App.TextDim = H(0x4B4D52); App.Input = H(0xF4F5F6);
                    break;
                case "Графитовая": // тёмные серые
                    // Dark palettes invert the scheme: light text on dark panels, and Hover and
                    // Pressed are lighter than Panel instead of darker.
                    App.DarkTheme = true;
                    App.Panel = H(0x4D4D4D); App.Bar = H(0x424242); App.Back = H(0x282828);
                    App.Pages = App.Panel; App.Line = H(0x2E2E2E);
                    App.Hover = H(0x5A5A5A); App.Pressed = H(0x666666);
                    App.Text = H(0xEDEDED); App.TextDim = H(0xB4B4B4); App.Input = H(0x474747);
                    break;
                case "Кремовая": // светлая кремовая схема
                    App.Panel = H(0xF2ECDF); App.Bar = H(0xF8F3E8); App.Back = H(0xE1D8C6);
                    App.Pages = App.Panel; App.Line = H(0xE0D6C3);
                    App.Hover = H(0xEAE2D2); App.Pressed = H(0xE2D9C6);
                    App.Text = H(0x2B261F); App.TextDim = H(0x6E6556); App.Input = H(0xFFFCF5);
                    break;
                case "Тёмная":
                    App.DarkTheme = true;
                    // The input field is darker than the panel, while Графитовая keeps it slightly
                    // darker than its panel as well.
                    App.Panel = H(0x202020); App.Bar = H(0x2B2B2B); App.Back = H(0x161616);
                    App.Pages = App.Panel; App.Line = H(0x3A3A3A);
                    App.Hover = H(0x3A3A3A); App.Pressed = H(0x323232);
                    App.Text = H(0xF2F2F2); App.TextDim = H(0xA9A9A9); App.Input = H(0x1E1E1E);
                    break;
            }
        }
    }
}
