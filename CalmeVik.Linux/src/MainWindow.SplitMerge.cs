/*
 * Holds the window's split, shrink and merge commands and the helpers that build page slots,
 * redaction overlays and the tool option bar. Each command builds its form from a StackPanel and
 * shows it with Dialogs.Form. A validator closure either keeps the form open with an error text or
 * fills locals that the later steps read. The heavy work then runs through Busy.Run on the pdf
 * worker. The result is reported with Flash or Dialogs.Message. The slot helpers rely on one fixed
 * layout, made by MakeSlotChild and read back by SlotImage and SlotLayer: a Grid whose child 0 is
 * the page Image and whose child 1 is the overlay Canvas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CalmeVik.Linux;

/// <summary>Визуальный редактор PDF.</summary>
internal sealed partial class MainWindow : Window
{
    // === Разделить и сжать ====================================================

    /// <summary>Разделить PDF на части. По страницам, по диапазонам или по размеру.</summary>
    private async Task SplitPdf()
    {
        // A single page cannot be split, so the dialog is not shown at all; this also keeps the
        // default ranges below from becoming an empty first part.
        int count = doc.Count;
        if (count < 2) { Flash("В документе одна страница — делить нечего"); return; }
        var byN = new RadioButton { Content = "Каждые N страниц", IsChecked = true, GroupName = "split" };
        // The last accepted N comes back from settings under the same key that the validator
        // writes, so the box remembers the previous choice.
        var n = Box(PdfEditor.Cfg.Get("РазделитьN", "1"), 100);
        var byR = new RadioButton { Content = "По диапазонам — части через точку с запятой", GroupName = "split" };
        // The default ranges cut the document into two halves using integer division: with 7
        // pages, count / 2 is 3, so the text reads "1–3; 4–7".
        var ranges = Box($"1–{count / 2}; {count / 2 + 1}–{count}", 0);
        var byS = new RadioButton { Content = "По размеру — каждая часть не больше, МБ", GroupName = "split" };
        var mb = Box(PdfEditor.Cfg.Get("РазделитьМБ", "10"), 100);
        // Only a box that has focus, meaning the user is typing in it, switches the radio, so
        // prefilled text never changes the chosen mode.
        n.TextChanged += (s, e) => { if (n.IsFocused) byN.IsChecked = true; };   // TextChanged приходит и при показе окна
        ranges.TextChanged += (s, e) => { if (ranges.IsFocused) byR.IsChecked = true; };
        mb.TextChanged += (s, e) => { if (mb.IsFocused) byS.IsChecked = true; };
        var pnl = new StackPanel { Spacing = 4 };
        pnl.Children.Add(Dialogs.Caption($"Всего: {count} стр. Каждая часть — отдельный файл PDF.", false));
        pnl.Children.Add(byN); pnl.Children.Add(n);
        pnl.Children.Add(byR); pnl.Children.Add(ranges);
        pnl.Children.Add(Dialogs.Caption($"Например: 1–3; 4–7; 8–{count}", true));
        pnl.Children.Add(byS); pnl.Children.Add(mb);
        pnl.Children.Add(Dialogs.Caption("Для порталов с ограничением размера файла (Мой арбитр — 30 МБ, ЕИС — 50 МБ и т. п.).", true));
        // The validator fills these two only for their own mode. In range mode, groups comes from
        // ParseGroups checked against count, and null means the text was rejected, with its
        // message returned in err. In size mode, limit is in bytes: "2,5" becomes 2.5 and then 2.5
        // × 1024 × 1024 = 2621440. Text that cannot be parsed gives 0, and anything under 0.05 MB
        // also stays 0. In the other modes, groups stays null and limit stays 0.
        List<(int, int)> groups = null;
        long limit = 0;
        // Returning a string keeps the dialog open and shows it as the error; returning null
        // accepts. If the form is cancelled, nothing after it runs.
        if (!await Dialogs.Form(this, "Разделить PDF", pnl, "Разделить…", () =>
            {
                // N must parse as a whole number of at least 1. When it fails, focus returns to
                // the box. The trimmed text is saved only after it passes.
                if (byN.IsChecked == true) { if (!int.TryParse(n.Text, out int v) || v < 1) { n.Focus(); return "Укажите число страниц в части"; } PdfEditor.Cfg.Set("РазделитьN", n.Text.Trim()); }
                else if (byR.IsChecked == true) { groups = PdfEditor.PdfSplit.ParseGroups(ranges.Text ?? "", count, out var err); if (groups == null) { ranges.Focus(); return err; } }
                else { double.TryParse((mb.Text ?? "").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double m); limit = m < 0.05 ? 0 : (long)(m * 1024 * 1024); PdfEditor.Cfg.Set("РазделитьМБ", mb.Text.Trim()); }
                return null;
            }))
            return;
        // The user picks a folder and a file name in one step; null means cancelled, and then
        // nothing is written.
        string target = await AskFolderFile("Разделить PDF — папка и начало имени частей", Path.GetFileName(cur.Path));
        if (target == null) return;
        // The extension is dropped so the part names can be built from the stem: "/home/u/Act.pdf"
        // gives "/home/u/Act".
        string baseName = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target));
        // Copying into locals fixes the document, groups and limit the background lambda works on,
        // even if the window fields change while it runs.
        var d = doc; var grp = groups; var lim = limit;
        // Busy.Run returns the result, an error, or a stopped flag. The progress callback reports
        // each finished part as "i of cnt".
        var (r, err2, stopped) = await Busy.Run(this, pdf, "Разделить PDF", "Делю документ…", b => d.SplitToFiles(baseName, true, grp, lim, (i, cnt) => b.Step(i, cnt, $"Часть {i + 1} из {cnt}…")));
        if (stopped) { Flash("Разделение остановлено"); return; }
        if (err2 != null) { PdfEditor.Log.Error("разделить", err2); await Dialogs.Message(this, "Не удалось разделить", err2.Message); return; }
        // r[0] is the number of files written and picks the plural form. r[1] counts pages that
        // alone exceed the size limit; it is mentioned only when it is above zero.
        await Dialogs.Message(this, "Разделить PDF",
            $"Готово: {r[0]} {PdfEditor.Txt.Plural(r[0], "часть", "части", "частей")} — «{Path.GetFileName(baseName)} — часть N (стр. …).pdf» в папке\n{Path.GetDirectoryName(baseName)}" +
            (r[1] > 0 ? $"\n\nСтраниц больше лимита сами по себе: {r[1]}" : ""));
    }

    /// <summary>Уменьшить размер PDF. Картинки и сканы пережимаются; результат — новый файл.</summary>
    private async Task ShrinkPdf()
    {
        // One local document is used for both the byte copy and the final write, so both steps
        // work on the same tab even if the user switches tabs during the awaits.
        var d = doc;
        // These bytes serve both as the size shown in the dialog and as the input to Shrink.Run,
        // so they are produced before the dialog opens.
        var data = await pdf.Run(() => d.ToBytesNoSecurity());   // сжатие открывает копию без пароля; защита — при записи
        var modes = new RadioButton[3];
        var pnl = new StackPanel { Spacing = 6 };
        pnl.Children.Add(Dialogs.Caption($"«{cur.Name}» — сейчас {PdfEditor.Shrink.Size(data.Length)}. Сжимаются картинки и сканы внутри PDF — на них приходится почти весь вес. Текстовый PDF сильно меньше не станет.", false));
        // The saved level is clamped to 0..2 because it indexes the three modes: a stored 5
        // becomes 2, and text that is not a number falls back to 1.
        int stage = Math.Max(0, Math.Min(2, CI("СжатиеСтупень", 1)));
        for (int m = 0; m < 3; m++)
        {
            // Mode index m matches Shrink.Names and Shrink.Notes and is later passed to Shrink.Run
            // as the level.
            modes[m] = new RadioButton { Content = PdfEditor.Shrink.Names[m], GroupName = "shrink", IsChecked = m == stage, FontWeight = FontWeight.SemiBold };
            pnl.Children.Add(modes[m]);
            // The negative top margin pulls each note up under its radio button, and the 28 left
            // margin lines it up with the label text.
            var note = Dialogs.Caption(PdfEditor.Shrink.Notes[m], true); note.Margin = new Thickness(28, -4, 0, 4);
            pnl.Children.Add(note);
        }
        if (!await Dialogs.Form(this, "Уменьшить размер файла", pnl, "Сжать…")) return;
        // The index of the checked radio is both the saved level and the mode for Shrink.Run.
        int mode = Array.FindIndex(modes, m => m.IsChecked == true);
        PdfEditor.Cfg.Set("СжатиеСтупень", mode.ToString());
        var (res, err, stopped) = await Busy.Run(this, pdf, "Уменьшить размер", "Сжимаю картинки…", b => PdfEditor.Shrink.Run(data, mode, (i, n) => b.Step(i, n, $"Страница {i + 1} из {n}…")));
        // A null result with no error is also treated as a stop, so the code below may assume res
        // is not null.
        if (stopped || (res == null && err == null)) { Flash("Сжатие остановлено"); return; }
        if (err != null) { PdfEditor.Log.Error("сжатие", err); await Dialogs.Message(this, "Не удалось сжать", err.Message); return; }
        // When the output is not smaller, no file is offered for saving; the message quotes the
        // original size.
        if (res.After >= res.Before) { await Dialogs.Message(this, "Уменьшить размер", $"Меньше не получилось: {PdfEditor.Shrink.Size(res.Before)}. Картинок в файле почти нет или они уже сжаты."); return; }
        string path = await AskFolderFile("Сохранить сжатый PDF", Path.GetFileNameWithoutExtension(cur.Path) + " (сжатый).pdf");
        if (path == null) return;
        try
        {
            // The shrunk bytes are turned into final file bytes by the original document on the
            // pdf worker, then written with WriteFileSafe. An exception from either step reaches
            // the catch below.
            PdfEditor.PdfDoc.WriteFileSafe(path, await pdf.Run(() => d.ToFileBytes(res.Data)));
            PdfEditor.RecentFiles.Add(path);
            // Only after a successful write is the path added to recent files and the before/after
            // sizes shown; answer 1 opens the new file in the editor.
            int ans = await Dialogs.Ask3(this, "Уменьшить размер",
                $"Было {PdfEditor.Shrink.Size(res.Before)} → стало {PdfEditor.Shrink.Size(res.After)} (картинок пережато: {res.Changed} из {res.Images}).\n\nСохранено: {Path.GetFileName(path)}",
                "Открыть сжатый", "Готово");
            if (ans == 1) await OpenFile(path);
        }
        catch (Exception ex) { PdfEditor.Log.Error("сжатие: запись", ex); await Dialogs.Message(this, "Не удалось сохранить", ex.Message); }
    }

    // === Объединить ===========================================================

    /// <summary>Объединить PDF (список, порядок, добавить/убрать).</summary>
    private async Task MergePdf()
    {
        // The current tab's file is the first item only if it exists on disk; a tab that was never
        // saved adds nothing.
        var list = new ObservableCollection<string>();
        if (cur != null && File.Exists(cur.Path)) list.Add(cur.Path);

        // Binding to an ObservableCollection makes Move, Add and RemoveAt show up in the list at
        // once.
        var box = new ListBox { ItemsSource = list, Height = 260, MinWidth = 460 };
        // Each row shows the file name followed by its folder; the CharacterEllipsis trimming cuts
        // long paths.
        box.ItemTemplate = new FuncDataTemplate<string>((p, _) => new TextBlock
        { Text = $"{Path.GetFileName(p)}   —   {Path.GetDirectoryName(p)}", TextTrimming = TextTrimming.CharacterEllipsis });
        var bAdd = Ghost("Добавить файлы…"); var bUp = Ghost("Выше"); var bDn = Ghost("Ниже"); var bDel = Ghost("Убрать");
        // Chosen files are appended at the end in the picker's order. Entries without a local path
        // are dropped. Duplicates are kept, so one file can be merged twice.
        bAdd.Click += async (s, e) =>
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Добавить PDF", AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("Документы PDF") { Patterns = new[] { "*.pdf", "*.PDF" } } } });
            foreach (var f in picked.Select(x => x.TryGetLocalPath()).Where(x => x != null)) list.Add(f);
        };
        // The selection follows the moved item, so repeated clicks keep moving the same file. The
        // first row, or no selection (index -1), does nothing.
        bUp.Click += (s, e) => { int i = box.SelectedIndex; if (i > 0) { list.Move(i, i - 1); box.SelectedIndex = i - 1; } };
        // Mirrors the move up; the last row, or no selection, does nothing.
        bDn.Click += (s, e) => { int i = box.SelectedIndex; if (i >= 0 && i < list.Count - 1) { list.Move(i, i + 1); box.SelectedIndex = i + 1; } };
        // After a removal the selection is left to the ListBox.
        bDel.Click += (s, e) => { int i = box.SelectedIndex; if (i >= 0) list.RemoveAt(i); };
        var upDown = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        upDown.Children.Add(bAdd); upDown.Children.Add(bUp); upDown.Children.Add(bDn); upDown.Children.Add(bDel);
        var pnl = new StackPanel { Spacing = 8 };
        pnl.Children.Add(Dialogs.Caption("Файлы по порядку — сверху вниз. Результат откроется новой вкладкой: там можно переставить, повернуть и удалить страницы, затем «Сохранить».", false));
        pnl.Children.Add(upDown); pnl.Children.Add(box);
        // The validator keeps the dialog open until at least two files are listed.
        if (!await Dialogs.Form(this, "Объединить PDF", pnl, "Объединить", () => list.Count < 2 ? "Добавьте хотя бы два файла" : null))
            return;
        // The background work gets a snapshot, so the merge order is fixed when the dialog closes.
        var files = list.ToList();
        var (merged, err, stopped) = await Busy.Run(this, pdf, "Объединить PDF", "Объединяю…", b =>
        {
            // The first file is the base document. Its suggested path, in the first file's folder,
            // is only a name for the new tab.
            var m = new PdfEditor.PdfDoc(Path.Combine(Path.GetDirectoryName(files[0]), "Объединённый.pdf"), File.ReadAllBytes(files[0]));
            try
            {
                for (int i = 1; i < files.Count; i++)
                {
                    // A false from Step means stop was pressed. The exception leaves the loop, and
                    // the catch below disposes the partly merged document.
                    if (!b.Step(i, files.Count, $"Файл {i + 1} из {files.Count}: {Path.GetFileName(files[i])}")) throw new OperationCanceledException();
                    // Inserting at m.Count appends each file after all pages so far. Any failure
                    // is rethrown with the offending file name in front.
                    try { m.InsertBytes(File.ReadAllBytes(files[i]), m.Count); }
                    catch (Exception ex) { throw new Exception($"«{Path.GetFileName(files[i])}»: {ex.Message}", ex); }
                }
                // On success the caller owns the document; it is only disposed on the failure
                // path.
                return m;
            }
            catch { m.Dispose(); throw; }
        });
        if (stopped) { Flash("Объединение остановлено"); return; }
        if (err != null) { PdfEditor.Log.Error("объединить", err); await Dialogs.Message(this, "Не удалось объединить", err.Message); return; }
        // The merged document opens as a new, modified tab, so it exists only in memory until the
        // user saves it.
        var tab = new Tab { Doc = merged, Path = merged.Path, IsNew = true };
        tab.Doc.Modified = true;
        tabs.Add(tab);
        Switch(tab);
        Flash($"Объединено: {files.Count} {PdfEditor.Txt.Plural(files.Count, "файл", "файла", "файлов")}, {PagesWord(merged.Count)} · сохраните — Ctrl+S");
    }

    /// <summary>Масштаб экрана относительно PDF-пунктов (точек).</summary>
    private double K => PtToDip * Z;

    /// <summary>
    /// Divides a screen point by K to get PDF points: with K = 2, the point (100, 50) becomes (50,
    /// 25).
    /// </summary>
    private System.Drawing.PointF ToDisp(Point p) => new((float)(p.X / K), (float)(p.Y / K));

    /// <summary>Ячейка страницы: изображение + слой наложений сверху (Canvas).</summary>
    private static Control MakeSlotChild()
    {
        // The Image must be child 0 and the Canvas child 1, because SlotImage and SlotLayer read
        // them by index. The Canvas ignores hit testing, so pointer events pass through to the
        // slot's handlers.
        var g = new Grid();
        g.Children.Add(new Image { Stretch = Avalonia.Media.Stretch.Fill });
        g.Children.Add(new Canvas { IsHitTestVisible = false });
        return g;
    }

    /// <summary>
    /// These casts hold only for slots whose child was made by MakeSlotChild.
    /// </summary>
    private Image SlotImage(int i) => (Image)((Grid)slots[i].Child).Children[0];
    private Canvas SlotLayer(int i) => (Canvas)((Grid)slots[i].Child).Children[1];

    private void HookSlot(Border slot, int page)
    {
        // Each handler captures its own page index, so the slot reports the page number fixed when
        // it was hooked.
        slot.PointerPressed += (s, e) => PagePressed(page, e);
        slot.PointerMoved += (s, e) => PageMoved(page, e);
        slot.PointerReleased += (s, e) => PageReleased(page, e);
        // Leaving a slot hides the ghost only if the ghost belongs to that page; otherwise a ghost
        // shown on another page would vanish.
        slot.PointerExited += (s, e) => { if (ghostPage == page) HideGhost(); };
        // The cursor is fixed when the slot is hooked, from the tool active at that moment.
        slot.Cursor = ToolCursor();
    }

    /// <summary>Курсор зависит от текущего инструмента.</summary>
    private Cursor ToolCursor() => tool switch
    {
        ETool.None => Cursor.Default,
        ETool.Text or ETool.Line => new Cursor(StandardCursorType.Ibeam),
        ETool.Note or ETool.Erase or ETool.Form => new Cursor(StandardCursorType.Hand), // рука — нужен щелчок
        _ => new Cursor(StandardCursorType.Cross),
    };

    /// <summary>Перерисовать страницу, не дожидаясь прокрутки: бейджи и вставленные страницы меняют картинку.</summary>
    private void RerenderPage(int i)
    {
        // Setting the zoom key to -1 keeps the old bitmap on screen but no longer matches any real
        // key, so RequestVisible draws the page again. A page with no cache entry is drawn anyway.
        if (cache.TryGetValue(i, out var v)) cache[i] = (-1, v.bmp);
        RequestVisible();
    }

    // === Наложения: вырезанные фрагменты, заметки =============================

    /// <summary>Перестроить слои наложений: вырезанные фрагменты как тёмные прямоугольники.</summary>
    private void PaintOverlays()
    {
        // Every slot's layer is cleared and rebuilt from redact, so areas removed from the
        // dictionary disappear on the next call.
        for (int i = 0; i < slots.Count; i++)
        {
            var layer = SlotLayer(i); layer.Children.Clear();
            // redact is keyed by page index; a page with no entry keeps an empty layer.
            if (!redact.TryGetValue(i, out var rs)) continue;
            foreach (var r in rs)
            {
                // Sizes are in points multiplied by K, with at least 2 units so a very thin area
                // stays visible: 10 × 0.5 pt at K = 1.5 becomes 15 × 2.
                var rect = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = Math.Max(2, r.Width * K), Height = Math.Max(2, r.Height * K),
                    Fill = new SolidColorBrush(Color.FromArgb(150, 20, 20, 20)),
                    Stroke = new SolidColorBrush(Color.FromRgb(200, 32, 42)), StrokeThickness = 1.5,
                };
                Canvas.SetLeft(rect, r.X * K); Canvas.SetTop(rect, r.Y * K);
                layer.Children.Add(rect);
            }
        }
    }

    // === Панель инструментов ==================================================

    /// <summary>Панель активного инструмента. Варианты с правкой открываются в окне.</summary>
    private Border BuildEditBar()
    {
        editTitle = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Pal.B(Pal.Text), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        editOpts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        var done = new Button { Content = "Готово · Esc", Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(6),
            Background = Pal.B(Pal.Accent), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        done.Click += (s, e) => SetTool(ETool.None);
        var row = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(editTitle); row.Children.Add(editOpts);
        var dock = new DockPanel();            // встык: кнопка прижата РОВНО к правому краю — без отступа выглядит случайной
        DockPanel.SetDock(done, Dock.Right);
        dock.Children.Add(done); dock.Children.Add(row);
        // The bar starts hidden; editTitle and editOpts are kept in fields so other code can fill
        // them later.
        return editBar = new Border
        {
            Background = Pal.B(Mix(Pal.Accent, Pal.Panel, 0.86)), BorderBrush = Pal.B(Pal.Line),
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(Gap, 7), Child = dock, IsVisible = false,
        };
    }

    /// <summary>Кнопка-вариант панели. Активная подсвечена фоном и рамкой акцента.</summary>
    private Button OptBtn(string text, bool on, Action click, IBrush swatch = null)
    {
        // Without a swatch the button shows plain text; with one, a 14×14 colour circle goes in
        // front of the label.
        object content = text;
        if (swatch != null)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = swatch, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            content = sp;
        }
        // The active option is marked by the pressed background, the accent border and a 1.5
        // border width.
        var b = new Button { Content = content, Padding = new Thickness(ThumbGap, 5), CornerRadius = new CornerRadius(6),
            Background = on ? Pal.B(Pal.Pressed) : Pal.B(Pal.Input), BorderBrush = on ? Pal.B(Pal.Accent) : Pal.B(Pal.Line),
            BorderThickness = new Thickness(on ? 1.5 : 1), Foreground = Pal.B(Pal.Text) };
        b.Click += (s, e) => click();
        return b;
    }

    /// <summary>
    /// Only red, green and blue are carried over; the colour's alpha is dropped, so the result is
    /// always opaque.
    /// </summary>
    private static Avalonia.Media.Color ToAv(System.Drawing.Color c) => Avalonia.Media.Color.FromRgb(c.R, c.G, c.B);
}
