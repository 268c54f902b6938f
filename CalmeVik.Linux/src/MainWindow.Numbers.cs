using Avalonia.Controls;
using Avalonia.Layout;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Нумерация страниц: вид, место, размер и отступ — запоминаются под ключами «Нумерация…»
    /// (их же читает горячая папка), номера ставятся на все листы.
    /// </summary>
    async Task NumberPages()
    {
        if (cur == null) return;
        PdfEditor.PageNumbers.ReadStyle(out int fmt, out int pos, out _, out _);
        var kind = Combo(PdfEditor.PageNumbers.Formats, fmt);
        var place = Combo(PdfEditor.PageNumbers.Places, pos);
        var size = Box(PdfEditor.Cfg.Get("НумерацияРазмер", "12"), 80);
        var margin = Box(PdfEditor.Cfg.Get("НумерацияОтступ", "10"), 80);
        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(Dialogs.Caption("Вид номера"));
        form.Children.Add(kind);
        form.Children.Add(Dialogs.Caption("Место на листе"));
        form.Children.Add(place);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Dialogs.Caption("Размер, пт"));
        row.Children.Add(size);
        row.Children.Add(Dialogs.Caption("Отступ от края, мм"));
        row.Children.Add(margin);
        form.Children.Add(row);
        form.Children.Add(Dialogs.Caption($"Номера встанут на все листы ({PagesWord(doc.Count)}).", true));
        if (!await Dialogs.Form(this, "Нумерация страниц", form, "Пронумеровать", () =>
            {
                // то же чтение числа, что и в PageNumbers.ReadStyle: что принято здесь, то и встанет
                string s = (size.Text ?? "").Trim(), m = (margin.Text ?? "").Trim(); float v;
                if (!((float.TryParse(s.Replace('.', ','), out v) || float.TryParse(s, out v)) && v >= 6 && v <= 36)) { size.Focus(); return "Размер — от 6 до 36 пт"; }
                if (!((float.TryParse(m.Replace('.', ','), out v) || float.TryParse(m, out v)) && v >= 0 && v <= 100)) { margin.Focus(); return "Отступ — от 0 до 100 мм"; }
                return null;
            }))
            return;
        PdfEditor.Cfg.Set("НумерацияВид", Math.Max(0, kind.SelectedIndex).ToString());
        PdfEditor.Cfg.Set("НумерацияМесто", Math.Max(0, place.SelectedIndex).ToString());
        PdfEditor.Cfg.Set("НумерацияРазмер", (size.Text ?? "").Trim());
        PdfEditor.Cfg.Set("НумерацияОтступ", (margin.Text ?? "").Trim());
        int cp = CurrentPage();
        await Edit(d => { PdfEditor.PageNumbers.Stamp(d); return cp; }, "Страницы пронумерованы", keepView: true);
    }
}
