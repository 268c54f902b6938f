/*
 * Drives the main window headlessly, as a user would, and reaches its private members by name
 * through Get, Call and Run, waiting on background work with Until and Settle. Calls that raise a
 * dialog are started with Run and left pending. The test then finds the owned dialog and presses a
 * button, and only afterwards awaits the call. The tests share settings and the recent-files list,
 * and the theme test restores its settings at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using CalmeVik.Linux;
using PdfEditor;

namespace Calmevik.Tests;

/// <summary>Окно как у пользователя: начальный экран, открытие, вкладки, масштаб, панели, вид, сохранение, недавние.</summary>
public class WindowTests
{
    /// <summary>
    /// Every test that needs a document uses this three-page file, saved under a name of its own,
    /// so no two tests write the same file.
    /// </summary>
    static string Three(string name) => TestPdf.Save(name, new Pg(595, 842, 0, "один"), new Pg(595, 842, 0, "два"), new Pg(595, 842, 0, "три"));

    [AvaloniaFact]
    public void StartScreenShowsRecentAndSystemLine()
    {
        var f = Three("recent.pdf");
        RecentFiles.Add(f);
        var w = new Win();
        Assert.True(w.Get<Control>("startScreen").IsVisible);
        var start = (Control)w.Get<Control>("startScreen");
        var texts = start.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The system line is matched by its prefix only, because the rest of it varies with the
        // machine.
        Assert.Contains(texts, t => t != null && t.StartsWith("Работает в "));
        // The entry is accepted with or without the leading star.
        Assert.Contains(texts, t => t == "recent.pdf" || t == "★ recent.pdf");
    }

    [AvaloniaFact]
    public async Task DamagedFileSaysItCannotOpen()
    {
        var bad = Path.Combine(TestPdf.Dir, "bad.pdf");
        // The file starts like a PDF but has no valid body after the header, so opening it fails.
        File.WriteAllText(bad, "%PDF-1.7 это не PDF");
        var w = new Win();
        // OpenFile is started without awaiting, and its task is awaited only after the error
        // dialog has been found and dismissed.
        var t = w.Run("OpenFile", bad, null!);
        var dlg = await w.Dialog();
        Assert.Equal("Не удалось открыть файл", dlg.Title);
        await Win.Press(dlg, "Понятно");
        await t;
        Assert.Null(w.Cur);
    }

    [AvaloniaFact]
    public async Task DropAndRecentOpenTabsThatSwitchAndClose()
    {
        var a = Three("a.pdf"); var b = Three("b.pdf");
        var w = new Win();
        var data = new DataObject();
        var file = await w.W.StorageProvider.TryGetFileFromPathAsync(a);
        Assert.NotNull(file);
        data.Set(DataFormats.Files, new IStorageItem[] { file! });
        // The three raw drag events are replayed in the order a real drag produces them.
        foreach (var k in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            w.W.DragDrop(new Point(300, 300), k, data, DragDropEffects.Copy);
        await Win.Until(() => w.Cur != null);
        RecentFiles.Add(b);
        // FillRecent is called by hand because b.pdf joined the list after the window built its
        // recent panel.
        w.Call("FillRecent");
        var recent = w.Get<StackPanel>("recentPanel").Children.OfType<Button>()
            .First(x => ((StackPanel)x.Content!).Children.OfType<TextBlock>().Any(t => t.Text!.EndsWith("b.pdf")));
        recent.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The wait also ends when an owned window appears, so an unexpected error dialog fails the
        // test with its text instead of timing out.
        await Win.Until(() => w.Get<List<Tab>>("tabs").Count == 2 || w.W.OwnedWindows.Count > 0);
        if (w.W.OwnedWindows.Count > 0) Assert.Fail(Win.Texts(w.W.OwnedWindows[0]));
        Assert.Equal("b.pdf", w.Cur!.Name);
        var strip = w.Get<StackPanel>("tabStrip");
        ((Button)strip.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("a.pdf", w.Cur!.Name);
        // щелчок по текущей вкладке и повторное открытие её файла оставляют прокрутку на месте
        var sc = w.Get<ScrollViewer>("scroll");
        await w.Settle();
        // The offset is set only after the layout has settled. Clicking the current tab and
        // reopening its file must both keep it at 900.
        sc.Offset = new Vector(0, 900);
        ((Button)strip.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await w.Open(a);
        Assert.Equal(900, sc.Offset.Y);
        // изменённая вкладка спрашивает; «Отмена» оставляет её
        w.Cur.Doc.Modified = true;
        var close = w.Run("CloseTab", w.Cur);
        var ask = await w.Dialog();
        Assert.Contains("Сохранить изменения в «a.pdf»?", Win.Texts(ask));
        await Win.Press(ask, "Отмена");
        await close;
        Assert.Equal(2, w.Get<List<Tab>>("tabs").Count);
        // The flag is cleared after Cancel, so the closes below do not ask again.
        w.Cur.Doc.Modified = false;
        // × закрывает, средняя кнопка тоже
        var row = (StackPanel)((Button)strip.Children[0]).Content!;
        // The first button inside the tab's row is its close button.
        row.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Win.Until(() => w.Get<List<Tab>>("tabs").Count == 1);
        var tb = (Button)w.Get<StackPanel>("tabStrip").Children[0];
        // The middle click goes to the point 5,5 inside the tab button, mapped to window
        // coordinates. Closing the last tab brings the start screen back.
        var p = tb.TranslatePoint(new Point(5, 5), w.W)!.Value;
        w.W.MouseDown(p, MouseButton.Middle);
        w.W.MouseUp(p, MouseButton.Middle);
        await Win.Until(() => w.Cur == null);
        Assert.True(w.Get<Control>("startScreen").IsVisible);
    }

    [AvaloniaFact]
    public async Task ZoomButtonsWheelAndFitChangeScale()
    {
        var w = await Win.Opened(Three("zoom.pdf"));
        var fit = w.Cur!.Zoom;
        // Zooming to 120 % of the fit scale turns fit mode off. The label is the scale times 100,
        // rounded: a fit of 0.9 gives 1.08 and "108 %".
        w.Call("Zoom", fit * 1.2);
        Assert.False(w.Cur.Fit);
        Assert.Equal(Math.Round(fit * 120) + " %", w.Get<TextBlock>("zoomText").Text);
        // One Ctrl+wheel step up multiplies the zoom by 1.1, so 1.08 becomes 1.188.
        w.W.MouseWheel(new Point(500, 400), new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(fit * 1.2 * 1.1, w.Cur.Zoom, 3);
        var slot = w.Get<List<Border>>("slots")[0];
        // The slot width converts 595 points to pixels at 96 per 72 and scales that by the zoom:
        // 793.33 × 1.188 ≈ 942.5.
        Assert.Equal(595 * 96.0 / 72 * w.Cur.Zoom, slot.Width, 1);
        w.Cur.Fit = true;
        // Turning Fit back on and relaying out restores the first fit value, since the window size
        // has not changed.
        w.Call("Relayout");
        Assert.Equal(fit, w.Cur.Zoom, 3);
    }

    [AvaloniaFact]
    public async Task ThumbnailsToggleRememberedClickGoesSelectWithCtrlShift()
    {
        var w = await Win.Opened(Three("thumbs.pdf"));
        var thumbs = w.Get<List<Border>>("thumbSlots");
        // The point 20,20 inside each thumbnail, mapped to window coordinates, serves as a click
        // on that thumbnail.
        Point At(int i) => thumbs[i].TranslatePoint(new Point(20, 20), w.W)!.Value;
        w.W.MouseDown(At(2), MouseButton.Left); w.W.MouseUp(At(2), MouseButton.Left);
        await w.Settle();
        // A plain click on the third thumbnail moves to the zero-based page 2.
        Assert.Equal(2, (int)w.Call("CurrentPage")!);
        w.W.MouseDown(At(0), MouseButton.Left, RawInputModifiers.Control); w.W.MouseUp(At(0), MouseButton.Left, RawInputModifiers.Control);
        // Ctrl adds page 0 to the page 2 selected by the plain click. A Shift-click on page 2 then
        // fills the range from 0 to 2.
        Assert.Equal(new[] { 0, 2 }, w.Cur!.Sel.ToArray());
        w.W.MouseDown(At(2), MouseButton.Left, RawInputModifiers.Shift); w.W.MouseUp(At(2), MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(new[] { 0, 1, 2 }, w.Cur.Sel.ToArray());
        w.Call("ToggleThumbs");
        Assert.False(w.Get<Border>("thumbPane").IsVisible);
        // Each toggle stores its state in the settings. Reading it back with the opposite default
        // proves the value was really written.
        Assert.Equal("0", Cfg.Get("ЛинуксМиниатюры", "1"));
        w.Call("ToggleThumbs");
        Assert.Equal("1", Cfg.Get("ЛинуксМиниатюры", "0"));
    }

    [AvaloniaFact]
    public async Task ToolsPanelTogglesAndSearchFilters()
    {
        var w = new Win(Three("tools.pdf"));
        await Win.Until(() => w.Cur != null);
        var pane = w.Get<Border>("toolPane");
        w.Call("ToggleTools");
        Assert.False(pane.IsVisible);
        w.Call("ToggleTools");
        Assert.True(pane.IsVisible);
        var find = pane.GetLogicalDescendants().OfType<TextBox>().First();
        var buttons = pane.GetLogicalDescendants().OfType<Button>().ToList();
        // The upper-case query checks that filtering ignores case, so only the stamp tool remains.
        find.Text = "ШТАМП";
        await w.Settle();
        // Tool buttons are those whose content is a DockPanel holding a StackPanel, and the first
        // TextBlock in that StackPanel is the tool's title.
        var shown = buttons.Where(b => b.IsVisible && b.IsEffectivelyVisible).Select(b => b.Content).OfType<DockPanel>().Where(d => d.Children.OfType<StackPanel>().Any())
            .Select(d => d.Children.OfType<StackPanel>().First().Children.OfType<TextBlock>().First().Text).ToList();
        Assert.Equal(new[] { "Штамп" }, shown);
        find.Text = "нет такого";
        await w.Settle();
        // A query with no match must show the empty-result text.
        Assert.True(pane.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "Ничего не найдено").IsVisible);
    }

    [AvaloniaFact]
    public async Task ThemesAndSizeAreRemembered()
    {
        var w = new Win(Three("theme.pdf"));
        await Win.Until(() => w.Cur != null);
        foreach (var name in Themes.Names)
        {
            // Each name in Themes.Names must become the current theme as soon as it is set.
            w.Call("SetTheme", name);
            Assert.Equal(name, App.ThemeName);
        }
        Cfg.Set("РазмерИнтерфейса", "150");
        // The setting 150 becomes a factor of 1.5 once ApplyUiScale runs.
        w.Call("ApplyUiScale");
        Assert.Equal(1.5, App.UiK);
        var slot = w.Get<List<Border>>("slots")[0];                           // лист рисуется на все точки, что занимает при 150 %
        // The cached bitmap for page 0 must come within 2 pixels of 1.5 times the slot width, so a
        // 794-wide slot needs about 1191 pixels. This wait is given a longer limit.
        await Win.Until(() => w.Get<Dictionary<int, (int, Avalonia.Media.Imaging.WriteableBitmap bmp)>>("cache").TryGetValue(0, out var c)
            && Math.Abs(c.bmp.PixelSize.Width - slot.Width * 1.5) < 2, 3000);
        // A new window must read back the last theme and the scale. The assertion expects the last
        // name in Themes.Names to be the dark theme.
        var again = new Win();
        Assert.Equal("Тёмная", App.ThemeName);
        Assert.Equal(1.5, Pal.UiK);
        // These values are restored so that other tests start from the usual theme and size.
        Cfg.Set("Тема", "Песочная"); Cfg.Set("РазмерИнтерфейса", "авто");
    }

    [AvaloniaFact]
    public async Task SaveWritesOrSaysNothingChangedAndKeysReachTheDocument()
    {
        var f = Three("save.pdf");
        var w = await Win.Opened(f);
        // Saving an unchanged document leaves the file alone and says so. Ctrl+Z with nothing to
        // undo then reports that, which shows that keys reach the document.
        await w.Run("Save", false);
        Assert.Equal("Изменений нет — файл не переписывался", w.Get<TextBlock>("fileText").Text);
        w.W.KeyPress(Key.Z, RawInputModifiers.Control);
        Assert.Equal("Отменять нечего", w.Get<TextBlock>("fileText").Text);
        w.Doc.Modified = true;
        // Page 1 is rotated a quarter turn through the window's PdfThread, and the page is closed
        // after the change.
        await w.Get<PdfThread>("pdf").Run(() => { var pg = Pdfium.FPDF_LoadPage(w.Doc.Doc, 1); Pdfium.FPDFPage_SetRotation(pg, 1); Pdfium.FPDF_ClosePage(pg); });
        w.W.KeyPress(Key.S, RawInputModifiers.Control);
        // The wait ends when saving clears the Modified flag.
        await Win.Until(() => !w.Doc.Modified);
        // Reopened from disk, the rotated page reports its width and height swapped, as 842 by
        // 595.
        using (var d = new PdfDoc(f)) Assert.Equal(new System.Drawing.SizeF(842, 595), d.Pages[1]);
    }

    [AvaloniaFact]
    public void RecentListPinRemoveClear()
    {
        var a = Three("r1.pdf"); var b = Three("r2.pdf");
        RecentFiles.Add(a); RecentFiles.Add(b);
        var w = new Win();
        // Finds the menu item with the given header in the context menu of the recent button whose
        // text ends with the file name.
        MenuItem Item(string file, string header) => w.Get<StackPanel>("recentPanel").Children.OfType<Button>()
            .First(x => x.ContextMenu != null && ((StackPanel)x.Content!).Children.OfType<TextBlock>().Any(t => t.Text!.EndsWith(file)))
            .ContextMenu!.Items.OfType<MenuItem>().First(m => (string)m.Header! == header);
        Item("r1.pdf", "Закрепить").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(RecentFiles.IsPinned(a));
        Item("r2.pdf", "Убрать из списка").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.DoesNotContain(b, RecentFiles.List());
        RecentFiles.Add(b);
        w.Call("FillRecent");
        // The last button in the panel is pressed as the clear action. The pinned a.pdf must stay
        // and the unpinned b.pdf must go.
        w.Get<StackPanel>("recentPanel").Children.OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(a, RecentFiles.List());
        Assert.DoesNotContain(b, RecentFiles.List());
    }
}
