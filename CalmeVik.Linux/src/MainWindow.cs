// Окно просмотрщика на Avalonia под Linux.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Concurrent;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    const double Gap = 12, Pad = 16, ThumbW = 120, ThumbGap = 10;

    /// <summary>
    /// Document disposal in DisposeAll is handed to this object's Run rather than done on the UI
    /// thread directly.
    /// </summary>
    readonly PdfThread pdf = new();
    readonly List<Tab> tabs = new();
    Tab? cur;
    /// <summary>
    /// Null whenever no tab is current, so every use of doc or cur must handle the no-document
    /// case.
    /// </summary>
    PdfEditor.PdfDoc? doc => cur?.Doc;
    /// <summary>
    /// Set by Build; like the other null! fields it is null until the constructor has called Build.
    /// </summary>
    LayoutTransformControl scaled = null!; // масштаб интерфейса (вид-Аа)
    ScrollViewer scroll = null!, thumbScroll = null!;
    StackPanel pagesPanel = null!, thumbPanel = null!, tabStrip = null!, recentPanel = null!;
    Border thumbPane = null!, tabBar = null!;
    Control startScreen = null!;
    TextBlock zoomText = null!, pageText = null!, fileText = null!;
    Button saveBtn = null!, thumbsBtn = null!;
    readonly List<Border> slots = new();
    readonly List<double> tops = new();
    readonly List<Border> thumbSlots = new();
    readonly List<double> thumbTops = new();
    int layoutGen;
    readonly Dictionary<int, (int zoom, WriteableBitmap bmp)> cache = new();
    readonly Dictionary<int, WriteableBitmap> thumbCache = new();
    readonly HashSet<int> pending = new(), thumbPending = new();
    int lastPage = -1;
    /// <summary>
    /// Set only after every modified tab has been confirmed, so the Close() call made from the
    /// Closing handler passes straight through instead of asking again.
    /// </summary>
    bool closingOk;

    ETool tool;
    Border editBar = null!;
    TextBlock editTitle = null!;
    StackPanel editOpts = null!;
    int markKind;
    int markColor;
    Point frameFrom;
    int dragPage = -1;
    Rectangle? dragBox;
    System.Drawing.Bitmap? placeBmp;
    WriteableBitmap? placeView;
    System.Drawing.SizeF placeSize;
    string? placeDone;
    bool placeAll;
    Image? ghost;
    int ghostPage = -1;
    readonly Dictionary<int, List<System.Drawing.RectangleF>> redact = new();
    int formPage = -1;
    Border toolPane = null!;
    const int UndoMax = 20;
    Point dragStart;
    int dragFrom = -1;
    bool dragging;
    int dropSlot = -1;

    public MainWindow(string[] args)
    {
        // The stored marker kind and colour are clamped to 0..2, so a stored 5 becomes 2 and -1
        // becomes 0.
        markKind = Math.Max(0, Math.Min(2, CI("ЛинуксМаркерВид", 0)));
        markColor = Math.Max(0, Math.Min(2, CI("ЛинуксМаркерЦвет", 0)));
        // The theme is applied before Background and Build read palette brushes, so the controls
        // pick up the chosen theme's colours.
        Pal.ApplyTheme();
        Title = "CalmeVik";
        Width = 1100; Height = 800; MinWidth = 640; MinHeight = 420;
        Background = Pal.B(Pal.Back);
        // Any failure loading the icon is swallowed and the window keeps the default icon.
        try
        {
            string icon = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(icon)) Icon = new WindowIcon(icon);
        }
        catch { }

        // Builds all controls; the handlers, InitEdit, InitForm and ShowState below rely on the
        // fields it assigns.
        Build();

        DragDrop.SetAllowDrop(this, true);
        // The drop cursor shows Copy only when the drag carries files; anything else is refused.
        AddHandler(DragDrop.DragOverEvent, (s, e) =>
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, async (s, e) =>
        {
            // Only local paths ending in .pdf (any case) are kept, and they are opened one after
            // another, each awaited before the next.
            var paths = e.Data.GetFiles()?.Select(x => x.TryGetLocalPath())
                .Where(x => x != null && x.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            if (paths != null) foreach (string p in paths!) await OpenFile(p);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        Opened += async (s, e) =>
        {
            // окно — чуть меньше рабочей области монитора, по центру; размеры Avalonia
            // в логических пикселях, WorkingArea в физических — делим на масштаб
            var scr = Screens.Primary;
            if (scr != null)
            {
                PdfEditor.LinuxInfo.Screen = scr.Bounds.Width + "×" + scr.Bounds.Height;
                // WorkingArea is in physical pixels; with WorkingArea 2560 wide and scaling 2 the
                // width is 2560 / 2 × 0.8 = 1024 logical, and X becomes WorkingArea.X + (2560 −
                // 1024 × 2) / 2 = WorkingArea.X + 256. The Max keeps the divisor at least 1.
                double sc = Math.Max(1, scr.Scaling);
                Width = Math.Max(MinWidth, scr.WorkingArea.Width / sc * 0.8);
                Height = Math.Max(MinHeight, scr.WorkingArea.Height / sc * 0.85);
                Position = new PixelPoint(
                    scr.WorkingArea.X + (int)(scr.WorkingArea.Width - Width * sc) / 2,
                    scr.WorkingArea.Y + (int)(scr.WorkingArea.Height - Height * sc) / 2);
            }
            // UI scale is applied after the window size is set and before any file opens.
            ApplyUiScale();
            // Arguments starting with "-" are treated as options and skipped; the rest open in
            // command-line order, but only if the file exists.
            foreach (string a in args.Where(a => !a.StartsWith("-") && File.Exists(a))) await OpenFile(a);
            Updates.CheckSoon();
        };

        Closing += async (s, e) =>
        {
            if (closingOk) return;
            // With nothing modified the documents are disposed and closing continues normally.
            if (!tabs.Any(t => t.Doc.Modified)) { DisposeAll(); return; }
            // Closing is cancelled first because ConfirmTab is awaited; if any tab's confirmation
            // returns false the loop stops and the window stays open.
            e.Cancel = true;
            // Iterates over a copy, so changes to tabs during confirmation do not disturb the
            // loop.
            foreach (Tab t in tabs.ToList())
                if (!await ConfirmTab(t)) return;
            closingOk = true; // не спрашивать повторно при повторном закрытии окна
            DisposeAll();
            // Re-raises Closing, which now returns at once because closingOk is set.
            Close();
        };

        // Ctrl+колесо мыши — масштаб просмотра; обычное колесо прокручивает страницы
        AddHandler(InputElement.PointerWheelChangedEvent, (s, e) =>
        {
            // Tunnel routing lets the window see the wheel before the ScrollViewer; marking it
            // handled stops the scroll. Each notch multiplies the zoom by 1.1 or divides by it,
            // e.g. 1.0 → 1.1 up or ≈0.909 down.
            if ((e.KeyModifiers & KeyModifiers.Control) != 0 && cur != null)
            {
                e.Handled = true;
                Zoom(Z * (e.Delta.Y > 0 ? 1.1 : 1.0 / 1.1));
            }
        }, RoutingStrategies.Tunnel);
        // Editing and form setup run after Build, since they work with controls Build created.
        InitEdit();
        InitForm();
        // ввод текста поля формы перехватываем у окна
        AddHandler(InputElement.TextInputEvent, OnFormText, RoutingStrategies.Tunnel);

        // Runs last, once every control exists.
        ShowState();
    }

    void DisposeAll()
    {
        // The document is copied to a local before the lambda captures it; each disposal goes
        // through pdf.Run, then the tab list is emptied.
        foreach (Tab t in tabs) { var d = t.Doc; pdf.Run(() => d.Dispose()); }
        tabs.Clear();
    }

    void Build()
    {
        var openBtn = Btn("Открыть", true);
        openBtn.Click += async (s, e) => await PickAndOpen();
        saveBtn = Btn("Сохранить");
        saveBtn.Click += async (s, e) => await Save(false);
        ToolTip.SetTip(saveBtn, "Сохранить (Ctrl+S). Сохранить как — Ctrl+Shift+S");
        thumbsBtn = Btn("Страницы");
        thumbsBtn.Click += (s, e) => ToggleThumbs();
        var toolsBtn = Btn("Инструменты");
        toolsBtn.Click += (s, e) => ToggleTools();
        // On a dark bar the button uses the bar text colour, otherwise its own tool colour.
        toolsBtn.Foreground = Pal.B(PdfEditor.Themes.BarDark ? Pal.BarText : ToolC("инструменты"));
        ToolTip.SetTip(toolsBtn, "Панель инструментов");
        ToolTip.SetTip(thumbsBtn, "Панель миниатюр страниц");
        var minus = Btn("−");
        // The buttons step zoom by 1.2, coarser than the 1.1 wheel step.
        minus.Click += (s, e) => Zoom(Z / 1.2);
        var plus = Btn("+");
        plus.Click += (s, e) => Zoom(Z * 1.2);
        var fit = Btn("По ширине");
        // Turns fit-to-width back on for the current tab and relays out; does nothing without a
        // document.
        fit.Click += (s, e) => { if (cur != null) { cur.Fit = true; Relayout(); } };
        zoomText = Label("—", 64);
        zoomText.TextAlignment = TextAlignment.Center;
        pageText = Label("");
        fileText = Label("");
        fileText.Foreground = Pal.B(PdfEditor.Themes.BarDark ? Pal.BarText : Pal.TextDim);
        fileText.TextTrimming = TextTrimming.CharacterEllipsis;

        // управление: DockPanel, кнопка «Аа» справа
        var bar = new DockPanel { LastChildFill = true, Margin = new Thickness(ThumbGap, 6) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(openBtn);
        left.Children.Add(saveBtn);
        left.Children.Add(toolsBtn);
        left.Children.Add(Sep());
        left.Children.Add(thumbsBtn);
        left.Children.Add(minus);
        left.Children.Add(zoomText);
        left.Children.Add(plus);
        left.Children.Add(fit);
        left.Children.Add(Sep());
        left.Children.Add(pageText);
        DockPanel.SetDock(left, Dock.Left);
        bar.Children.Add(left);
        Button sizeBtn = Btn("Аа");
        ToolTip.SetTip(sizeBtn, "Вид: тема и размер интерфейса");
        sizeBtn.Click += (s, e) => SizeMenu().Open(sizeBtn);
        DockPanel.SetDock(sizeBtn, Dock.Right);
        bar.Children.Add(sizeBtn);
        fileText.Margin = new Thickness(Pad, 0, 4, 0);
        fileText.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Children.Add(fileText);
        var barBox = new Border { Background = Pal.B(Pal.Bar), BorderBrush = Pal.B(Pal.Line), BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };

        // вкладки документов — полоса над полем просмотра
        tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(8, 4, 8, 0) };
        // The tab strip scrolls horizontally when tabs overflow; vertical scrolling is disabled.
        tabBar = new Border
        {
            Background = Pal.B(Pal.Back), BorderBrush = Pal.B(Pal.Line), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new ScrollViewer { Content = tabStrip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled },
        };

        // панель миниатюр слева: страницы грузятся при прокрутке
        thumbPanel = new StackPanel { Spacing = ThumbGap, Margin = new Thickness(Gap) };
        thumbScroll = new ScrollViewer { Content = thumbPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Every thumbnail scroll asks for the thumbnails now in view.
        thumbScroll.ScrollChanged += (s, e) => RequestThumbs();
        thumbPane = new Border
        {
            Width = 164, Background = Pal.B(Pal.Panel), BorderBrush = Pal.B(Pal.Line), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = thumbScroll, IsVisible = PdfEditor.Cfg.Get("ЛинуксМиниатюры", "1") == "1",
        };

        pagesPanel = new StackPanel { Spacing = Gap, Margin = new Thickness(Pad), HorizontalAlignment = HorizontalAlignment.Center };
        scroll = new ScrollViewer { Content = pagesPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Each scroll refreshes the page label and requests the pages that are now visible.
        scroll.ScrollChanged += (s, e) => { UpdatePageText(); RequestVisible(); };
        // подгоняем по ширине ТОЛЬКО при реальном изменении ширины
        scroll.SizeChanged += (s, e) =>
        {
            // Only a width change larger than 0.5 triggers a relayout in fit mode; a height-only
            // resize, or any resize outside fit mode, just requests the newly visible pages.
            if (cur != null && cur.Fit && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5) Relayout();
            else RequestVisible();
        };

        // Dock order matters: tab bar on top, thumbnails left and tools right; viewWrap, added
        // last, fills the rest.
        var v = new DockPanel();
        DockPanel.SetDock(tabBar, Dock.Top);
        v.Children.Add(tabBar);
        DockPanel.SetDock(thumbPane, Dock.Left);
        v.Children.Add(thumbPane);
        toolPane = BuildTools();
        DockPanel.SetDock(toolPane, Dock.Right);
        v.Children.Add(toolPane);
        var viewWrap = new DockPanel();
        var editBox = BuildEditBar();
        DockPanel.SetDock(editBox, Dock.Top);
        viewWrap.Children.Add(editBox);
        viewWrap.Children.Add(scroll);
        // Lets the page view take keyboard focus.
        scroll.Focusable = true;
        v.Children.Add(viewWrap);

        startScreen = BuildStart();
        var root = new Grid();
        root.Children.Add(v);
        // Added after v, so the start screen is drawn above the main view in the same Grid cell.
        root.Children.Add(startScreen); // поверх основного экрана

        // шапка над основным экраном и начальным
        var all = new DockPanel();
        DockPanel.SetDock(barBox, Dock.Top);
        all.Children.Add(barBox);
        all.Children.Add(root);

        // масштаб интерфейса (Аа → Размер): LayoutTransform масштабирует всё окно
        scaled = new LayoutTransformControl { Child = all };
        Content = scaled;
    }

    Control BuildStart()
    {
        // MaxWidth with centring keeps the start text in a readable column on wide windows.
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(40, 36), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "CalmeVik", FontSize = 28, FontWeight = FontWeight.SemiBold, Foreground = Pal.B(Pal.AccentOn) });
        panel.Children.Add(new TextBlock
        {
            Text = "Откройте PDF: кнопка «Открыть», Ctrl+O или перетащите файл в окно.",
            Foreground = Pal.B(Pal.TextDim), TextWrapping = TextWrapping.Wrap,
        });
        var b = Btn("Открыть файл…", true);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Click += async (s, e) => await PickAndOpen();
        panel.Children.Add(b);
        panel.Children.Add(new TextBlock { Text = "Недавние файлы", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Pal.B(Pal.Text), Margin = new Thickness(0, Gap, 0, 0) });
        // Kept as a field so the recent-file list can be filled after the start screen is built.
        recentPanel = new StackPanel { Spacing = 2 };
        panel.Children.Add(recentPanel);
        var deco = new StackPanel { Orientation = Orientation.Horizontal, Spacing = ThumbGap, Margin = new Thickness(0, 24, 0, 0) };
        // The logo is added only when a logo file is known, and a failure to load it is ignored.
        if (OsInfo.LogoFile != null)
            try { deco.Children.Add(new Image { Source = new Bitmap(OsInfo.LogoFile), Width = 32, Height = 32 }); } catch { }
        deco.Children.Add(new TextBlock { Text = "Работает в " + OsInfo.Pretty + " · CalmeVik " + Updates.Version, Foreground = Pal.B(Pal.TextDim), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(deco);
        // The opaque Back-coloured background hides the main view underneath, and the ScrollViewer
        // lets the content scroll in small windows.
        return new Border { Background = Pal.B(Pal.Back), Child = new ScrollViewer { Content = panel } };
    }
}
