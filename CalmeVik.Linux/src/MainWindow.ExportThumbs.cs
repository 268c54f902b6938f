/*
 * Holds the tool side panel, export to Word and Excel, and the thumbnail strip with its selection
 * and page dragging. The Word and Excel exports first collect options in a dialog and store them
 * in PdfEditor.Cfg for next time. They then ask for a file name and run the conversion under
 * Busy.Run with page-by-page progress, handling a stop and an error on separate paths. In the
 * thumbnail strip, ThumbPressed, ThumbMoved and ThumbReleased share dragFrom, dragging, dragStart
 * and dropSlot. A press updates the selection and captures the pointer, a move past a small
 * threshold becomes a drag with a drop marker, and the release moves the selected pages through
 * Edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace CalmeVik.Linux;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// 400 MiB, i.e. 419,430,400 bytes.
    /// </summary>
    static long UndoByteMax => 400L * 1024 * 1024;

    /// <summary>
    /// Blends linearly from a (k = 0) to b (k = 1) for each channel. R 0 and R 200 with k = 0.25
    /// give 50.
    /// </summary>
    static Color Mix(Color a, Color b, double k) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * k), (byte)(a.G + (b.G - a.G) * k), (byte)(a.B + (b.B - a.B) * k));

    // Цвет действия в палитре темы (Themes.ToolColorFor); если цвета нет, кнопка
    // рисуется тем же, что текст программы.
    static Color ToolC(string name)
    {
        var c = PdfEditor.Themes.ToolColorFor(name, PdfEditor.App.DarkTheme);
        return c.IsEmpty ? Pal.Text : Color.FromRgb(c.R, c.G, c.B);
    }

    async Task SaveWord()
    {
        PdfEditor.PdfDoc d = doc;
        int count = d.Count;
        // The three radio buttons share one group, so exactly one range choice is active; All is
        // the default.
        var all = new RadioButton { Content = "Все (" + count + ")", GroupName = "word", IsChecked = true };
        var one = new RadioButton { Content = "Текущая (" + (Math.Max(0, lastPage) + 1) + ")", GroupName = "word" };
        var some = new RadioButton { Content = "Страницы:", GroupName = "word" };
        var range = Box("1–" + count, 0);
        // Editing the range selects the Pages option, but only while the box has focus.
        range.TextChanged += (_, _) => { if (range.IsFocused) some.IsChecked = true; };   // TextChanged приходит и при показе окна
        var layout = Combo(new[]
        {
            "Сама решит по листу (рекомендуется)",
            "Текстом — абзацы перетекают (договоры, письма)",
            "Как на листе — каждая строка на своём месте",
        }, Math.Max(0, Math.Min(2, CI("WordРаскладка", 0))));
        var tables = new CheckBox { Content = "Таблицы — таблицами Word", IsChecked = PdfEditor.Cfg.Get("WordТаблицы", "1") == "1" };
        var images = new CheckBox { Content = "Картинки, печати, подписи — на своих местах", IsChecked = PdfEditor.Cfg.Get("WordКартинки", "1") == "1" };
        var breaks = new CheckBox { Content = "Каждая страница PDF — с новой страницы", IsChecked = PdfEditor.Cfg.Get("WordРазрывы", "1") == "1" };

        var c = new StackPanel { Spacing = 4, MinWidth = 440 };
        c.Children.Add(Dialogs.Caption("Страницы", false));
        c.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pad, Children = { all, one } });
        c.Children.Add(some);
        c.Children.Add(range);
        c.Children.Add(Dialogs.Caption("Раскладка", false));
        c.Children.Add(layout);
        c.Children.Add(tables);
        c.Children.Add(images);
        c.Children.Add(breaks);
        c.Children.Add(Dialogs.Caption("Сканы (страницы без текста) попадут в Word картинкой листа — распознавание в Linux-версии будет следующим шагом.", true));

        List<int>? pages = null;
        // The validator also stores the result: pages stays null for all pages, holds one index
        // for the current page, or holds the parsed range sorted ascending. An invalid range keeps
        // the dialog open with the reason.
        if (!await Dialogs.Form(this, "Сохранить в Word", c, "Сохранить…", () =>
        {
            if (all.IsChecked == true)
                pages = null;
            else if (one.IsChecked == true)
                pages = new List<int> { Math.Max(0, lastPage) };
            else
            {
                var picked = PdfEditor.PageRange.Parse(range.Text ?? "", count, out var why);
                if (picked == null) return "Страницы: " + why;
                pages = picked.OrderBy(x => x).ToList();
            }
            return null;
        }))
            return;

        // Options are saved as soon as the dialog is accepted, even if the save dialog is then
        // cancelled.
        PdfEditor.Cfg.Set("WordРаскладка", layout.SelectedIndex.ToString());
        PdfEditor.Cfg.Set("WordТаблицы", tables.IsChecked == true ? "1" : "0");
        PdfEditor.Cfg.Set("WordКартинки", images.IsChecked == true ? "1" : "0");
        PdfEditor.Cfg.Set("WordРазрывы", breaks.IsChecked == true ? "1" : "0");
        var o = new PdfEditor.WordOptions
        {
            Tables = tables.IsChecked == true,
            Images = images.IsChecked == true,
            PageBreaks = breaks.IsChecked == true,
            Layout = Math.Max(0, layout.SelectedIndex),
            Pages = pages,
        };

        string? outF = await AskSaveAs("Сохранить в Word", Path.GetFileNameWithoutExtension(cur.Path) + ".docx", "docx", "Документ Word");
        if (outF == null) return;

        // The conversion runs in Busy.Run on document d, captured before the dialogs. Progress is
        // zero-based, so n = 0 of 5 is shown as page 1 of 5.
        var (res, err, stopped) = await Busy.Run<PdfEditor.WordResult>(this, pdf, "Сохранить в Word", "Готовлю документ Word…",
            b => PdfEditor.PdfToWord.Convert(d, outF, o, (n, total) => b.Step(n, total, $"Страница {n + 1} из {total}…")));
        // A stop is checked before the error, so stopping never shows an error dialog.
        if (stopped)
        {
            Flash("Сохранение в Word остановлено");
            return;
        }
        if (err != null)
        {
            PdfEditor.Log.Error("в Word", err);
            await Dialogs.Message(this, "Не удалось сохранить в Word", err.Message);
            return;
        }
        // Table, image and scan counts are added only when they are non-zero.
        string msg = "Сохранено в Word: " + Path.GetFileName(outF) + " — " + PagesWord(res.Pages)
            + (res.Tables > 0 ? ", таблиц " + res.Tables : "")
            + (res.Images > 0 ? ", картинок " + res.Images : "")
            + (res.ScanPages > 0 ? ", сканов картинкой " + res.ScanPages : "");
        Flash(msg);
        // Answer 1 is the first button, which opens the file in an outside program.
        if (await Dialogs.Ask3(this, "Сохранить в Word", msg, "Открыть документ", "Готово") == 1)
            await OpenOutside(outF, "Word");
    }

    async Task SaveExcel()
    {
        PdfEditor.PdfDoc d = doc;
        int count = d.Count;
        // A one-page document always defaults to a single sheet. Otherwise the stored setting
        // chooses between the two buttons.
        var perPage = new RadioButton
        {
            Content = "Каждая страница — отдельный лист",
            GroupName = "xls",
            IsChecked = count > 1 && PdfEditor.Cfg.Get("ExcelЛистНаСтраницу", "0") == "1",
        };
        var single = new RadioButton
        {
            Content = "Всё подряд на одном листе",
            GroupName = "xls",
            IsChecked = count <= 1 || PdfEditor.Cfg.Get("ExcelЛистНаСтраницу", "0") != "1",
        };
        var c = new StackPanel { Spacing = 4, MinWidth = 420 };
        c.Children.Add(Dialogs.Caption("Таблицы и строки текста из PDF — в книгу Excel (.xlsx). Числа, проценты и суммы становятся числами.", false));
        // The choice of layout is offered only when there is more than one page.
        if (count > 1)
        {
            c.Children.Add(perPage);
            c.Children.Add(single);
        }
        c.Children.Add(Dialogs.Caption("Со сканов (страниц без текста) таблицы попадут только после распознавания — оно в Linux-версии будет следующим шагом.", true));
        if (!await Dialogs.Form(this, "Сохранить в Excel", c, "Сохранить…", null))
            return;

        // A one-page document is never split, and the stored setting is rewritten to match.
        bool split = count > 1 && perPage.IsChecked == true;
        PdfEditor.Cfg.Set("ExcelЛистНаСтраницу", split ? "1" : "0");

        string? outF = await AskSaveAs("Сохранить в Excel", Path.GetFileNameWithoutExtension(cur.Path) + ".xlsx", "xlsx", "Книга Excel");
        if (outF == null) return;
        // The source file name without its extension goes to the converter as book.
        string book = Path.GetFileNameWithoutExtension(cur.Path);

        var (found, err, stopped) = await Busy.Run<int>(this, pdf, "Сохранить в Excel", "Готовлю таблицу…",
            b => PdfEditor.PdfToExcel.Convert(d, outF, split, book, (n, total) => b.Step(n, total, $"Страница {n + 1} из {total}…")));
        if (stopped)
        {
            Flash("Сохранение в Excel остановлено");
            return;
        }
        if (err != null)
        {
            PdfEditor.Log.Error("в Excel", err);
            await Dialogs.Message(this, "Не удалось сохранить в Excel", err.Message);
            return;
        }
        string msg = "Сохранено в Excel: " + Path.GetFileName(outF) + (found > 0 ? " — таблиц " + found : "");
        Flash(msg);
        if (await Dialogs.Ask3(this, "Сохранить в Excel", msg, "Открыть книгу", "Готово") == 1)
            await OpenOutside(outF, "Excel");
    }

    /// <summary>
    /// Builds the tool panel: a filter box above a scrolling column of grouped tool buttons, with
    /// an empty-result label and a help note.
    /// </summary>
    Border BuildTools()
    {
        var col = new StackPanel { Spacing = 6, Margin = new Thickness(Gap, 6, 22, Gap) };
        var groups = new List<ToolGroup>();
        ToolGroup? g = null;

        // Group replaces g, so every Tool call goes into the most recent group; a Tool before the
        // first Group would have no group.
        void Group(string title) => g = AddToolGroup(col, groups, title);
        void Tool(string title, string hint, string glyph, Func<Task> run, bool gapAfter) => AddTool(g!, title, hint, glyph, run, gapAfter);
        // Wraps a synchronous action as a task that is already complete, so it fits the Func<Task>
        // buttons use.
        static Func<Task> Now(Action act) => () => { act(); return Task.CompletedTask; };

        Group("Правка");
        Tool("Добавить текст", "Щёлкните по листу и напишите — размер, цвет, шрифт", "\uE8D2", Now(AddTextBox), false);
        Tool("Править текст", "Щёлкните по строке — исправьте её тем же шрифтом", "\uE70F", Now(EditText), false);
        Tool("Найти и заменить", "Слово или фраза — во всём документе", "\uE721", FindReplace, false);
        Tool("Пометки", "Маркер, подчеркнуть, зачеркнуть — обведите текст рамкой", "\uE7E6", Now(Mark), false);
        Tool("Заметка", "Стикер с текстом в нужном месте листа", "\uE70B", Now(Note), false);
        Tool("Убрать пометку", "Щёлкните по выделению или заметке", "\uE75C", Now(RemoveHit), false);
        Tool("Скрыть данные", "Закрасить и удалить из файла: паспорт, СНИЛС, телефон, своё", "\uED1A", Now(RedactManual), false);
        Tool("Заполнить форму", "Поля готовой формы PDF: текст, галочки, списки", "\uE762", StartForm, false);

        Group("Подпись и штампы");
        Tool("Подпись картинкой", "Нарисовать мышью или пальцем, загрузить фото подписи", "\uEE56", SignatureTool, false);
        Tool("Штамп", "«Копия верна», «Получено», «Входящий №», дата", "\uE8EC", StampTool, false);
        Tool("Вставить картинку", "Фото, логотип, схема — щелчком на лист", "\uEB9F", InsertPicture, false);

        Group("Страницы");
        Tool("Повернуть вправо", "По часовой стрелке — выбранные страницы или текущую", "\uE7AD", () => RotatePages(90), false);
        Tool("Повернуть влево", "Против часовой стрелки", "\uE7AD", () => RotatePages(270), true);
        Tool("Удалить страницы", "Выбранные миниатюры (клавиша Delete)", "\uE74D", DeletePages, false);
        Tool("Вставить пустую страницу", "После текущей, того же размера", "\uE710", InsertBlank, false);
        Tool("Вставить страницы из файла", "Все страницы другого PDF — после текущей", "\uE8B5", InsertFromFile, false);
        Tool("Извлечь страницы", "Выбранные — в новый PDF; исходный не меняется", "\uE8E5", ExtractPages, false);

        Group("Документ");
        Tool("Объединить", "Несколько PDF — в один, по порядку", "\uEA3C", MergePdf, false);
        Tool("Разделить PDF", "Каждые N страниц, по диапазонам или по размеру", "\uE8C6", SplitPdf, false);
        Tool("Нумерация страниц", "Номера на листах: вид, место, размер", "\uE8FD", NumberPages, false);
        Tool("Сжать", "Уменьшить размер: картинки и сканы внутри PDF", "\uE73F", ShrinkPdf, false);
        Tool("Привести к A4", "Листы разного размера — в A4, по центру", "\uE9A6", ToA4Tool, false);
        Tool("Свойства документа", "Название, автор, тема, ключевые слова", "\uE946", PropsTool, false);
        Tool("Сохранить картинками", "Страницы — в PNG или JPEG", "\uEB9F", ImagesTool, false);
        Tool("Печать", "На принтер системы (CUPS): копии, две стороны", "\uE749", PrintTool, false);

        Group("Защита");
        Tool("Защитить паролем", "Файл открывается только по паролю (AES-256); можно запретить печать, копирование и правку", "\uE72E", ProtectPdf, false);
        Tool("Снять защиту PDF", "Копия без пароля и без запретов. Пароль нужно знать", "\uE785", UnlockPdf, false);

        Group("Экспорт");
        Tool("Сохранить в Word", "Текст, таблицы, картинки, печати — в .docx", "\uE8A5", SaveWord, false);
        Tool("Сохранить в Excel", "Таблицы из PDF — в книгу .xlsx", "\uE8A9", SaveExcel, false);

        // Hidden at first; FindTools receives it together with the groups for the filter.
        var none = new TextBlock
        {
            Text = "Ничего не найдено",
            FontSize = 13,
            Foreground = Pal.B(Pal.TextDim),
            Margin = new Thickness(4, ThumbGap, 4, 0),
            IsVisible = false,
        };
        col.Children.Add(none);
        col.Children.Add(new TextBlock
        {
            Text = "Порядок страниц — перетащите миниатюру. Выбор: щелчок, Ctrl — добавить, Shift — подряд. Отменить — Ctrl+Z, выйти из инструмента — Esc.",
            FontSize = Gap,
            Foreground = Pal.B(Pal.TextDim),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, ThumbGap, 4, 0),
        });
        // Groups are painted only after all tools have been added.
        foreach (var grp in groups)
            grp.Paint();

        var find = new TextBox
        {
            Watermark = "Найти инструмент…",
            Margin = new Thickness(Gap, Gap, 22, 4),
            Padding = new Thickness(ThumbGap, 7),
            Background = Pal.B(Pal.Input),
            BorderBrush = Pal.B(Pal.Line),
            Foreground = Pal.B(Pal.Text),
            CornerRadius = new CornerRadius(8),
        };
        // Each keystroke in the filter runs FindTools again over all groups.
        find.TextChanged += (_, _) => FindTools(groups, none, find.Text ?? "");
        // Escape clears the filter, which runs FindTools again with an empty text, and moves focus
        // back to the window.
        find.KeyDown += (_, e) => { if (e.Key == Key.Escape) { find.Text = ""; Focus(); } };

        var dock = new DockPanel();
        DockPanel.SetDock(find, Dock.Top);
        dock.Children.Add(find);
        dock.Children.Add(new ScrollViewer { Content = col });
        return new Border
        {
            Width = 270,
            Background = Pal.B(Pal.Panel),
            BorderBrush = Pal.B(Pal.Line),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = dock,
            IsVisible = PdfEditor.Cfg.Get("ЛинуксИнструменты", "1") == "1",
        };
    }

    void ToggleTools()
    {
        toolPane.IsVisible = !toolPane.IsVisible;
        PdfEditor.Cfg.Set("ЛинуксИнструменты", toolPane.IsVisible ? "1" : "0");
    }

    /// <summary>
    /// Selected thumbnails get the pressed background and a 2-pixel border; the current page, if
    /// not selected, gets the hover background.
    /// </summary>
    void PaintThumb(int i)
    {
        if (cur == null || i < 0 || i >= thumbSlots.Count) return;
        bool sel = cur.Sel.Contains(i);
        bool current = i == lastPage;
        var slot = thumbSlots[i];
        slot.Background = sel ? Pal.B(Pal.Pressed) : current ? Pal.B(Pal.Hover) : Brushes.Transparent;
        slot.BorderBrush = Pal.B(Pal.AccentOn);
        slot.BorderThickness = new Thickness(sel ? 2 : 0);
    }

    void PaintAllThumbs()
    {
        for (int i = 0; i < thumbSlots.Count; i++)
            PaintThumb(i);
    }

    /// <summary>
    /// Returns the selection, or only the current page when nothing is selected, and an empty array
    /// when no document is open.
    /// </summary>
    int[] TargetPages() => cur != null ? (cur.Sel.Count > 0 ? cur.Sel.ToArray() : [CurrentPage()]) : [];

    // --- Перетаскивание плиток: тянем за страницу в другое место ---
    // Тянуть нужно нажав и не отпуская: щелчок так и остаётся выбором страницы.
    // Перемещение уходит в PdfDoc.Move.

    void ThumbPressed(int page, PointerPressedEventArgs e)
    {
        if (cur == null) return;
        var pt = e.GetCurrentPoint(thumbPanel);
        if (!pt.Properties.IsLeftButtonPressed)
        {
            // A right press on an unselected thumbnail selects only that page, so actions from the
            // page menu apply to it; a right press inside the selection keeps the selection.
            if (pt.Properties.IsRightButtonPressed && !cur.Sel.Contains(page))
            {
                cur.Sel.Clear();
                cur.Sel.Add(page);
                cur.Anchor = page;
                PaintAllThumbs();
            }
            return;
        }
        bool ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
        // Shift selects every page between the anchor and this page, inclusive. The anchor stays
        // the same, so further Shift clicks extend from the same point.
        if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && cur.Anchor >= 0)
        {
            cur.Sel.Clear();
            for (int i = Math.Min(cur.Anchor, page); i <= Math.Max(cur.Anchor, page); i++)
                cur.Sel.Add(i);
        }
        else if (ctrl)
        {
            // Ctrl toggles the page: Remove returns false when the page was not selected, and the
            // page is then added.
            if (!cur.Sel.Remove(page)) cur.Sel.Add(page);
            cur.Anchor = page;
        }
        else
        {
            // A plain press keeps an existing multi-selection so the whole group can be dragged;
            // ThumbReleased narrows it to one page if no drag took place.
            if (!cur.Sel.Contains(page))
            {
                cur.Sel.Clear();
                cur.Sel.Add(page);
            }
            cur.Anchor = page;
            GoTo(page);
        }
        PaintAllThumbs();
        // Records where the drag starts; dragging becomes true only after the pointer moves enough
        // in ThumbMoved.
        dragStart = pt.Position;
        dragFrom = page;
        dragging = false;
        e.Pointer.Capture(thumbSlots[page]);
    }

    void ThumbMoved(PointerEventArgs e)
    {
        if (dragFrom < 0 || cur == null) return;
        var p = e.GetPosition(thumbPanel);
        // The drag starts once the pointer has moved 8 or more pixels, counting the X and Y
        // distances together. Smaller movements stay a click.
        if (!dragging && Math.Abs(p.Y - dragStart.Y) + Math.Abs(p.X - dragStart.X) < 8) return;
        dragging = true;

        // The drop slot is the first thumbnail whose vertical midpoint is below the pointer, or
        // Count when the pointer is past the last one.
        int slot = thumbSlots.Count;
        for (int i = 0; i < thumbSlots.Count; i++)
        {
            double mid = thumbTops[i] + thumbSlots[i].Bounds.Height / 2;
            if (p.Y < mid) { slot = i; break; }
        }
        if (slot != dropSlot)
        {
            dropSlot = slot;
            PaintAllThumbs();
            // The marker is a top border on the slot being dropped before, or a bottom border on
            // the last thumbnail for a drop at the end.
            if (slot < thumbSlots.Count)
            {
                thumbSlots[slot].BorderBrush = Pal.B(Pal.AccentOn);
                thumbSlots[slot].BorderThickness = new Thickness(0, 3, 0, 0);
            }
            else
            {
                var last = thumbSlots[^1];
                last.BorderBrush = Pal.B(Pal.AccentOn);
                last.BorderThickness = new Thickness(0, 0, 0, 3);
            }
        }

        // Near the top or bottom 30 pixels of the strip, the strip scrolls by 20 pixels on each
        // move; the top is clamped at 0.
        double y = e.GetPosition(thumbScroll).Y;
        if (y < 30)
            thumbScroll.Offset = new Vector(0, Math.Max(0, thumbScroll.Offset.Y - 20));
        else if (y > thumbScroll.Bounds.Height - 30)
            thumbScroll.Offset = new Vector(0, thumbScroll.Offset.Y + 20);
    }

    async void ThumbReleased(int page, PointerReleasedEventArgs e)
    {
        // All drag state is reset before any await, so a new press starts clean.
        e.Pointer.Capture(null);
        bool moved = dragging;
        int slot = dropSlot;
        dragFrom = -1;
        dragging = false;
        dropSlot = -1;
        if (cur == null) return;
        if (!moved)
        {
            // A plain left click inside a multi-selection, without dragging, narrows the selection
            // to that page.
            if (e.KeyModifiers == KeyModifiers.None && e.InitialPressMouseButton == MouseButton.Left
                && cur.Sel.Count > 1 && cur.Sel.Contains(page))
            {
                cur.Sel.Clear();
                cur.Sel.Add(page);
                PaintAllThumbs();
            }
            return;
        }
        PaintAllThumbs();

        int[] pages = cur.Sel.Count > 0 ? cur.Sel.ToArray() : [page];
        // The slot counts the pages as they are now. Taking out the selected pages above it gives
        // the target index. Moving pages 1 and 2 to slot 5 gives dest 3.
        int dest = slot - pages.Count(x => x < slot);
        // The drop is ignored when the pages already sit in order at dest, dest+1 and so on.
        if (pages.Select((x, k) => x == dest + k).All(b => b)) return;

        int n = pages.Length;
        if (await Edit((PdfEditor.PdfDoc d) =>
        {
            // A false result from Move is raised as an exception inside Edit, so the edit fails.
            if (!d.Move(pages, dest))
                throw new Exception("PDFium не переставил страницы");
            return dest;
        }, n == 1 ? "Страница перенесена" : "Перенесено: " + PagesWord(n), false))
        {
            // After a successful move, the moved pages are selected at their new positions, dest
            // to dest + n − 1.
            cur.Sel.Clear();
            for (int i = 0; i < n; i++)
                cur.Sel.Add(dest + i);
            PaintAllThumbs();
        }
    }

    /// <summary>
    /// Builds the right-click menu for thumbnails. Each item runs its action asynchronously on the
    /// pages that TargetPages or the action itself chooses.
    /// </summary>
    ContextMenu PageMenu()
    {
        var m = new ContextMenu();

        void Item(string header, Func<Task> run)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += async (_, _) => await run();
            m.Items.Add(mi);
        }

        Item("Повернуть вправо", () => RotatePages(90));
        Item("Повернуть влево", () => RotatePages(270));
        m.Items.Add(new Separator());
        Item("Извлечь в новый PDF…", ExtractPages);
        Item("Вставить пустую страницу после", InsertBlank);
        Item("Вставить страницы из файла…", InsertFromFile);
        m.Items.Add(new Separator());
        Item("Удалить", DeletePages);
        return m;
    }
}
