using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>Нарисовать подпись мышью или загрузить её фото и поставить на лист. Синяя линия 2.8,
    /// ширина на листе запоминается.</summary>
    private async Task SignatureTool()
    {
        var pad = new Canvas { Width = 460, Height = 170, Background = Brushes.White, Cursor = new Cursor(StandardCursorType.Cross) };
        var strokes = new List<List<Point>>();
        Avalonia.Controls.Shapes.Polyline? curLine = null;
        List<Point>? curPts = null;
        var ink = new SolidColorBrush(Color.FromRgb(0x14, 0x2D, 0x8C), 1);
        pad.PointerPressed += (_, e) =>
        {
            curPts = new List<Point> { e.GetPosition(pad) };
            curLine = new Avalonia.Controls.Shapes.Polyline { Stroke = ink, StrokeThickness = 2.8, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Points = curPts.ToList() };
            pad.Children.Add(curLine);
            strokes.Add(curPts);
            e.Pointer.Capture(pad);
            e.Handled = true;
        };
        pad.PointerMoved += (_, e) =>
        {
            if (curLine is null) return;
            curPts!.Add(e.GetPosition(pad));
            curLine.Points = curPts.ToList();
        };
        pad.PointerReleased += (_, e) => { curLine = null; e.Pointer.Capture(null); };
        var clear = new Button { Content = "Очистить", Padding = new(12, 5), CornerRadius = new(6) };
        clear.Click += (_, _) => { pad.Children.Clear(); strokes.Clear(); };
        string? fileChosen = null;
        var pick = new Button { Content = "Загрузить фото подписи…", Padding = new(12, 5), CornerRadius = new(6) };
        var loaded = new TextBlock { Foreground = Pal.B(Pal.TextDim), VerticalAlignment = VerticalAlignment.Center, FontSize = Gap };
        pick.Click += async (_, _) => { var p = await PickImage("Фото или скан подписи"); if (p is not null) { fileChosen = p; loaded.Text = Path.GetFileName(p); } };
        var saved = PdfEditor.SigStore.All().Take(4).ToList();
        var thumbs = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var f in saved)
        {
            Bitmap? bmp = null;
            try { bmp = new Bitmap(f); } catch { }
            if (bmp is null) continue;
            var thumb = new Button { Content = new Image { Source = bmp, Height = 44, MaxWidth = ThumbW }, Padding = new(6), Margin = new(0, 0, 6, 6), Background = Brushes.White };
            thumb.Click += (_, _) => { fileChosen = f; loaded.Text = "Сохранённая подпись"; };
            thumbs.Children.Add(thumb);
        }
        var width = new NumericUpDown { Minimum = 15, Maximum = 160, Value = CI("ЛинуксПодписьШирина", 45), Increment = 5, Width = 140, FormatString = "0" };
        var keep = new CheckBox { Content = "Запомнить подпись для следующих документов", IsChecked = saved.Count == 0 };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Dialogs.Caption("Нарисуйте подпись мышью или пальцем:"));
        stack.Children.Add(new Border { Child = pad, BorderBrush = Pal.B(Pal.Line), BorderThickness = new(1), CornerRadius = new(6), ClipToBounds = true });
        var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pickRow.Children.Add(clear);
        pickRow.Children.Add(pick);
        pickRow.Children.Add(loaded);
        stack.Children.Add(pickRow);
        if (thumbs.Children.Count > 0)
        {
            stack.Children.Add(Dialogs.Caption("Или выберите сохранённую:"));
            stack.Children.Add(thumbs);
        }
        var sizeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sizeRow.Children.Add(Dialogs.Caption("Ширина на листе, мм"));
        sizeRow.Children.Add(width);
        stack.Children.Add(sizeRow);
        stack.Children.Add(keep);
        byte[]? drawn = null;
        if (!await Dialogs.Form(this, "Подпись картинкой", stack, "Поставить на лист", () =>
        {
            if (fileChosen is not null) return null;
            if (strokes.Count == 0) return "Нарисуйте подпись или загрузите её фото";
            try
            {
                using var rtb = new RenderTargetBitmap(new PixelSize((int)pad.Width * 3, (int)pad.Height * 3), new Vector(288, 288));
                rtb.Render(pad);
                using var ms = new MemoryStream();
                rtb.Save(ms);
                drawn = ms.ToArray();
            }
            catch (Exception e) { return "Не удалось сохранить рисунок: " + e.Message; }
            return null;
        })) return;
        System.Drawing.Bitmap? sig;
        try
        {
            using var raw = drawn != null ? new System.Drawing.Bitmap(new MemoryStream(drawn)) : PdfEditor.SigStore.Load(fileChosen!);
            sig = fileChosen != null && saved.Contains(fileChosen) ? new System.Drawing.Bitmap(raw) : PdfEditor.SigStore.FromScan(raw);
        }
        catch (Exception e) { PdfEditor.Log.Error("подпись картинкой", e); await Dialogs.Message(this, "Подпись не получилась", e.Message); return; }
        if (sig is null || sig.Width < 2) { await Dialogs.Message(this, "Подпись не получилась", "На картинке не найдено подписи."); return; }
        if (keep.IsChecked == true && (fileChosen is null || !saved.Contains(fileChosen)))
            try { PdfEditor.SigStore.Save(sig, "Подпись"); } catch (Exception e) { PdfEditor.Log.Error("сохранить подпись", e); }
        var widthMm = (int)(width.Value ?? 45);
        PdfEditor.Cfg.Set("ЛинуксПодписьШирина", widthMm.ToString());
        var w = widthMm * 72f / 25.4f;
        var h = w * sig.Height / Math.Max(1, sig.Width);
        // Подпись ставится кликом по листу.
        BeginPlace(sig, new System.Drawing.SizeF(w, h), "Подпись поставлена", false, "Подпись: щёлкните по листу там, где она должна стоять · Esc — отмена");
    }

    private async Task<string?> PickImage(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Картинки") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp" } } }
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>Вставить на лист любую картинку — удобно, когда штамп уже отсканирован или нарисован
    /// в другой программе. Прозрачный фон у PNG и GIF сохраняется.</summary>
    private async Task InsertPicture()
    {
        var f = await PickImage("Вставить картинку");
        if (f is null) return;
        System.Drawing.Bitmap img;
        try
        {
            using var raw = PdfEditor.SigStore.Load(f);
            var k = Math.Min(1f, 2400f / Math.Max(raw.Width, raw.Height));
            var cw = Math.Max(1, (int)(raw.Width * k));
            var ch = Math.Max(1, (int)(raw.Height * k));
            img = new System.Drawing.Bitmap(cw, ch);
            using var gg = System.Drawing.Graphics.FromImage(img);
            gg.DrawImage(raw, 0f, 0f, cw, ch);
        }
        catch (Exception e) { PdfEditor.Log.Error("вставить картинку", e); await Dialogs.Message(this, "Картинка не открылась", e.Message); return; }
        var p = doc.Pages[CurrentPage()];
        var w = Math.Min(p.Width * 0.5f, img.Width * 72f / 150f);
        var h = w * img.Height / Math.Max(1, img.Width);
        if (h > p.Height * 0.6f) { h = p.Height * 0.6f; w = h * img.Width / Math.Max(1, img.Height); }
        BeginPlace(img, new System.Drawing.SizeF(w, h), "Картинка вставлена", false, "Картинка: щёлкните по листу там, где её поставить · Esc — отмена");
    }

    /// <summary>Следующий номер для штампа по запомненному «ШтампНомер»: начальные цифры
    /// увеличиваются на единицу, остальное остаётся. «12-А» → «13-А»; без запомненного — «1».</summary>
    private static string NextStampNumber()
    {
        var last = PdfEditor.Cfg.Get("ШтампНомер", "");
        if (last.Length == 0) return "1";
        var d = 0;
        while (d < last.Length && char.IsDigit(last[d])) d++;
        return d > 0 && int.TryParse(last[..d], out var n) ? (n + 1) + last[d..] : last;
    }

    /// <summary>«Поставить штамп»: макет, дата и реквизиты — в отдельном окне с предпросмотром;
    /// место на листе выбирается потом щелчком.</summary>
    private async Task StampTool()
    {
        System.Drawing.Bitmap img;
        PdfEditor.StampLib.Office.Load();
        var all = PdfEditor.StampLib.Office.All;
        if (all.Count == 0) { await Dialogs.Message(this, "Штамп", "Нет ни одного макета штампа."); return; }
        var curName = PdfEditor.StampLib.Office.Current?.Name;
        ListBox list = null!;
        list = new ListBox { ItemsSource = all.Select(l => l.Name).ToList(), Width = 230, Height = 250 };
        list.SelectedIndex = Math.Max(0, all.FindIndex(l => l.Name == curName));
        var date = new CalendarDatePicker { SelectedDate = DateTime.Today, Width = 200 };
        var num = Box(NextStampNumber()); var fio = Box(PdfEditor.Cfg.Get("ШтампФИО", "")); var pos = Box(PdfEditor.Cfg.Get("ШтампДолжность", "")); var org = Box(PdfEditor.Cfg.Get("ШтампОрганизация", ""));
        var allPages = new CheckBox { Content = $"На всех страницах ({doc.Count}) — в том же месте" };
        var prev = new Image { Height = ThumbW, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        PdfEditor.StampLayout Picked() => all[Math.Max(0, list.SelectedIndex)];
        PdfEditor.StampData Data() => new PdfEditor.StampData { Date = date.SelectedDate is { } d ? new DateTime(d.Year, d.Month, d.Day, 9, 0, 0) : DateTime.Today, Number = num.Text?.Trim() ?? "", Owner = fio.Text?.Trim() ?? "", Title = pos.Text?.Trim() ?? "", Org = org.Text?.Trim() ?? "" };
        void Show()
        {
            var p = Picked();
            var data = Data();
            var w = Math.Max(40, (int)(p.WidthPt * 300 / 72f)); var h = Math.Max(16, (int)(p.HeightPt * 300 / 72f));
            using var small = PdfEditor.StampLayouts.Render(p, data, w, h);
            prev.Source = new Avalonia.Media.Imaging.Bitmap(small.ToPngStream());
            prev.Width = Math.Min(320, ThumbW * w / Math.Max(1, h));
        }
        list.SelectionChanged += (_, _) => Show();
        date.SelectedDateChanged += (_, _) => Show();
        foreach (var tb in new[] { num, fio, pos, org }) tb.TextChanged += (_, _) => Show();
        var fields = new StackPanel { Spacing = 4, Width = 300 };
        void Fld(string cap, Control c) { fields.Children.Add(Dialogs.Caption(cap)); fields.Children.Add(c); }
        Fld("Дата", date); Fld("Входящий №", num); Fld("ФИО", fio); Fld("Должность", pos); Fld("Организация", org);
        fields.Children.Add(Dialogs.Caption("Пустые поля останутся пустыми — их можно вписать от руки.", true));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(list);
        row.Children.Add(fields);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(row);
        stack.Children.Add(allPages);
        stack.Children.Add(new Border { Child = prev, Background = Brushes.White, Padding = new(8), CornerRadius = new(6), BorderBrush = Pal.B(Pal.Line), BorderThickness = new(1) });
        Show();
        if (!await Dialogs.Form(this, "Поставить штамп", stack, "Выбрать место на листе", () => null)) return;
        var picked = Picked();
        var info = Data();
        // Выбранный макет становится текущим.
        PdfEditor.StampLib.Office.Current = picked;
        // Номер запоминается, только если макет его печатает.
        if (info.Number.Length > 0 && picked.Lines.Any(l => l.Text.Contains("{Номер}")))
            PdfEditor.Cfg.Set("ШтампНомер", info.Number);
        PdfEditor.Cfg.Set("ШтампФИО", info.Owner);
        PdfEditor.Cfg.Set("ШтампДолжность", info.Title);
        PdfEditor.Cfg.Set("ШтампОрганизация", info.Org);
        try { img = PdfEditor.StampLayouts.Render(picked, info, Math.Max(40, (int)(picked.WidthPt * 300 / 72f)), Math.Max(16, (int)(picked.HeightPt * 300 / 72f))); }
        catch (Exception e) { PdfEditor.Log.Error("штамп", e); await Dialogs.Message(this, "Штамп не получился", e.Message); return; }
        BeginPlace(img, new System.Drawing.SizeF(picked.WidthPt, picked.HeightPt), "Штамп «" + picked.Name + "» поставлен", allPages.IsChecked == true, "Штамп «" + picked.Name + "»: щёлкните по листу там, где его поставить · Esc — отмена");
    }

    /// <summary>Страницы по выбору: все, выбранные миниатюры (если не выбраны — текущая)
    /// или только текущая.</summary>
    private List<int> PagesScope(int scope) => scope == 2 ? new() { CurrentPage() }
        : scope == 1 ? (cur!.Sel.Count > 0 ? cur.Sel.ToList() : new() { CurrentPage() })
        : Enumerable.Range(0, doc.Count).ToList();

    private ComboBox ScopeCombo() => Combo(new[] { "Все страницы (" + doc.Count + ")", cur!.Sel.Count > 0 ? "Выбранные миниатюры (" + cur.Sel.Count + ")" : "Выбранные (не выбраны — текущая)", "Только текущая" }, cur!.Sel.Count > 0 ? 1 : 0);

    /// <summary>Привести к A4: все страницы или выбранные миниатюры, при необходимости — мелкие листы
    /// увеличить и поля.</summary>
    private async Task ToA4Tool()
    {
        var scope = ScopeCombo();
        var enlarge = new CheckBox { Content = "Маленькие листы (чеки, квитанции) увеличивать до A4", IsChecked = false };
        var margin = Combo(new[] { "Без полей", "Поля 5 мм", "Поля 10 мм" }, 0);
        var stack = new StackPanel { Spacing = 6, MinWidth = 400 };
        stack.Children.Add(Dialogs.Caption("Лист любого размера вписывается в A4 той же ориентации, по центру."));
        stack.Children.Add(scope);
        stack.Children.Add(enlarge);
        stack.Children.Add(margin);
        if (!await Dialogs.Form(this, "Привести к A4", stack, "Привести", null)) return;
        var pages = PagesScope(scope.SelectedIndex);
        var en = enlarge.IsChecked == true;
        var mm = new[] { 0f, 5f, 10f }[Math.Max(0, margin.SelectedIndex)];
        var n = 0;
        if (await Edit(doc => { n = doc.ToA4(pages, en, mm); return n != 0 ? pages[0] : throw new NoChange(); }, "Приведено к A4", false))
            Flash("Приведено к A4: " + n + " " + PdfEditor.Txt.Plural(n, "лист", "листа", "листов") + " · Ctrl+Z — отменить");
        else Flash("Все выбранные листы уже A4");
    }
}
