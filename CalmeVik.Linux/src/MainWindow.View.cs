/*
 * Lays out the current tab's pages as slots and thumbnails scaled by zoom, and draws only the
 * bitmaps near the viewport. Relayout rebuilds the slots and their top offsets. RequestVisible and
 * RequestThumbs then send renders to the pdf worker and handle the finished bitmaps on the UI
 * thread. State shared between them: cache, keyed by a zoom key; pending and thumbPending, for
 * renders in flight; layoutGen, which lets late results be thrown away; and stale, for pages
 * edited while they were being drawn. Small form builders, tool panel items and the window's
 * keyboard shortcuts live here too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace CalmeVik.Linux;

// Просмотр: листы по масштабу, ленивая отрисовка видимых листов в потоке PDF, миниатюры,
// панель инструментов, мелкие помощники форм и клавиши окна.
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// All zoom changes, both fit-to-width and manual, are clamped to this range.
    /// </summary>
    const double MinZoom = 0.1, MaxZoom = 8;
    /// <summary>
    /// A page is added when a render is requested while its cache entry is already marked -1. When
    /// the render finishes, the page is stored as -1 again and drawn once more.
    /// </summary>
    readonly HashSet<int> stale = new();   // лист перерисовать ещё раз: правка пришла, пока он рисовался
    PdfEditor.PdfDoc? shownDoc;            // чей лист в кэше: другая вкладка — кэш не годится

    /// <summary>Разложить листы текущей вкладки заново: размеры по масштабу, миниатюры.</summary>
    void Relayout()
    {
        // With no tab open, the view is emptied but the zoom and page captions are still updated.
        if (cur == null) { ClearView(); UpdateZoomText(); UpdatePageText(); return; }
        var pages = doc.Pages;
        // Fit mode picks the zoom that makes the widest page fill the viewport less the margins.
        // For example, 956 units of room for a page 478 units wide at zoom 1 gives zoom 2, which
        // is then clamped to MinZoom..MaxZoom.
        if (cur.Fit && pages.Count > 0)
        {
            // Before the first layout the viewport width is 0, so the control's bounds are used
            // instead.
            double avail = scroll.Viewport.Width > 0 ? scroll.Viewport.Width : scroll.Bounds.Width;
            double widest = pages.Max(p => p.Width) * PtToDip;
            if (avail > 0 && widest > 0) cur.Zoom = Math.Clamp((avail - 2 * Pad - 4) / widest, MinZoom, MaxZoom);
        }
        // A different document means the cached bitmaps belong to other pages, so everything is
        // cleared instead of reused.
        if (!ReferenceEquals(shownDoc, doc)) { ClearView(); shownDoc = doc; }
        // Raising layoutGen makes every render still in flight discard its result, because its
        // captured gen no longer matches.
        layoutGen++;
        pending.Clear(); thumbPending.Clear(); stale.Clear();
        // Старые картинки остаются до перерисовки: помечены устаревшими
        foreach (int k in cache.Keys.ToList())
            if (k >= pages.Count) { cache[k].bmp.Dispose(); cache.Remove(k); }
            else cache[k] = (-1, cache[k].bmp);
        // Thumbnails are always dropped, because their pixel size does not depend on zoom but
        // their pages may have moved.
        foreach (int k in thumbCache.Keys.ToList()) { thumbCache[k].Dispose(); thumbCache.Remove(k); }

        pagesPanel.Children.Clear(); slots.Clear(); tops.Clear();
        // tops[i] is the top edge of page i inside the panel; each page adds its height plus Gap.
        double y = Pad;
        for (int i = 0; i < pages.Count; i++)
        {
            var slot = new Border
            {
                Width = Math.Max(1, pages[i].Width * K), Height = Math.Max(1, pages[i].Height * K),
                Background = Brushes.White, BorderBrush = Pal.B(Pal.Line), BorderThickness = new Thickness(0),
                BoxShadow = BoxShadows.Parse("0 1 4 0 #40000000"), Child = MakeSlotChild(),
            };
            HookSlot(slot, i);
            // A reused bitmap is stretched into the new slot size, so a zoom change shows a scaled
            // picture until the sharp one arrives.
            if (cache.TryGetValue(i, out var c)) ((Image)((Grid)slot.Child).Children[0]).Source = c.bmp;
            slots.Add(slot); tops.Add(y);
            pagesPanel.Children.Add(slot);
            y += slot.Height + Gap;
        }

        thumbPanel.Children.Clear(); thumbSlots.Clear(); thumbTops.Clear();
        double ty = 0;
        for (int i = 0; i < pages.Count; i++)
        {
            int page = i;
            // The height follows the page's aspect ratio at the fixed thumbnail width; Math.Max
            // guards against division by zero.
            double h = ThumbW * pages[i].Height / Math.Max(1, pages[i].Width);
            var box = new StackPanel { Spacing = 3 };
            box.Children.Add(new Border
            {
                Width = ThumbW, Height = h, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 1 3 0 #40000000"), Child = new Image { Stretch = Stretch.Fill },
            });
            box.Children.Add(new TextBlock { Text = (i + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center, Foreground = Pal.B(Pal.TextDim), FontSize = 11 });
            var t = new Border { Child = box, Padding = new Thickness(4), CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, ContextMenu = PageMenu() };
            t.PointerPressed += (s, e) => ThumbPressed(page, e);
            t.PointerMoved += OnThumbPointerMoved;
            t.PointerReleased += (s, e) => ThumbReleased(page, e);
            thumbSlots.Add(t); thumbTops.Add(ty);
            thumbPanel.Children.Add(t);
            // This is an estimated top: the image, 8 of padding, 3 of spacing, about 15 for the
            // number label, and the gap. RequestThumbs replaces it with the measured bounds later.
            ty += h + 8 + 3 + 15 + ThumbGap;
        }
        UpdateZoomText();
        UpdatePageText();
        PaintOverlays();
        PaintAllThumbs();
        // The render request is posted at Loaded priority so it runs after the new slots are
        // measured and the viewport is known.
        Dispatcher.UIThread.Post(RequestVisibleAndThumbs, DispatcherPriority.Loaded);
    }

    /// <summary>Точек экрана на единицу раскладки: масштаб экрана и размер интерфейса (всё окно увеличено на UiK).</summary>
    double RenderScale => (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1) * Pal.UiK;

    /// <summary>Отрисовать видимые листы (и по экрану сверху и снизу), которых нет в кэше при этом масштабе.</summary>
    void RequestVisible()
    {
        if (cur == null || slots.Count == 0) return;
        // The window runs from one screen above the viewport to two screens below it, and a screen
        // is counted as at least 600 units.
        double top = scroll.Offset.Y, h = Math.Max(scroll.Viewport.Height, 600);
        // The key folds zoom and screen scaling into one integer: K = 1.333 with a scale of 1.5
        // gives about 2.0, so the key is 2000. Since -1 never equals a real key, stale entries
        // always render again.
        int key = (int)Math.Round(K * RenderScale * 1000);
        for (int i = 0; i < slots.Count; i++)
        {
            if (tops[i] + slots[i].Height < top - h || tops[i] > top + 2 * h) continue;
            bool have = cache.TryGetValue(i, out var c);
            if (have && c.zoom == key) { if (SlotImage(i).Source != c.bmp) SlotImage(i).Source = c.bmp; continue; }
            // A page already being drawn is not requested twice. If its entry was marked stale
            // meanwhile, stale makes the finished result count as out of date.
            if (pending.Contains(i)) { if (have && c.zoom == -1) stale.Add(i); continue; }
            pending.Add(i);
            int page = i, gen = layoutGen;
            var d = doc;
            var size = d.Pages[page];
            // Pixel sizes are clamped to 1..6000 per side, so extreme zoom cannot request a huge
            // bitmap.
            int pw = Math.Clamp((int)Math.Round(size.Width * K * RenderScale), 1, 6000);
            int ph = Math.Clamp((int)Math.Round(size.Height * K * RenderScale), 1, 6000);
            // The continuation runs on the UI thread's context, so the cache, pending and the
            // slots are touched from one thread only.
            pdf.Run(() => d.Render(page, pw, ph)).ContinueWith(task =>
            {
                // The layout generation or the document changed while drawing, so the result no
                // longer fits and is disposed. pending was already cleared by Relayout.
                if (gen != layoutGen || !ReferenceEquals(d, doc)) { if (!task.IsFaulted) task.Result.Dispose(); return; }   // листы уже другие
                if (task.IsFaulted) { pending.Remove(page); PdfEditor.Log.Error("рисунок листа " + (page + 1), task.Exception?.InnerException); return; }
                pending.Remove(page);
                using var sb = task.Result;
                var wb = ToAvalonia(sb);
                // The old bitmap is detached from the Image before it is disposed, so the control
                // never draws a disposed bitmap.
                if (cache.TryGetValue(page, out var old) && old.bmp != wb) { SlotImage(page).Source = null; old.bmp.Dispose(); }
                cache[page] = (stale.Remove(page) ? -1 : key, wb);
                if (page < slots.Count) SlotImage(page).Source = wb;
                if (cache[page].zoom == -1) RequestVisible();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>Отрисовать видимые миниатюры.</summary>
    void RequestThumbs()
    {
        // Nothing is drawn while the thumbnail pane is hidden; ToggleThumbs calls this again when
        // the pane is shown.
        if (cur == null || !thumbPane.IsVisible || thumbSlots.Count == 0) return;
        double top = thumbScroll.Offset.Y, h = Math.Max(thumbScroll.Viewport.Height, 600);
        for (int i = 0; i < thumbSlots.Count; i++)
        {
            // Once a thumbnail has been measured, its real Y replaces the estimate made in
            // Relayout.
            if (thumbSlots[i].Bounds.Height > 0) thumbTops[i] = thumbSlots[i].Bounds.Y;   // по настоящей раскладке

            // 250 is a rough upper bound on a thumbnail's height, used only to decide whether it
            // is near the visible window.
            if (thumbTops[i] + 250 < top - h || thumbTops[i] > top + 2 * h) continue;
            var img = ThumbImage(i);
            if (thumbCache.TryGetValue(i, out var c)) { if (img.Source != c) img.Source = c; continue; }
            // HashSet.Add returns false when the page is already being drawn, so each thumbnail is
            // requested only once at a time.
            if (!thumbPending.Add(i)) continue;
            int page = i, gen = layoutGen;
            var d = doc;
            var size = d.Pages[page];
            // Thumbnails are drawn at the fixed width times the screen scale, and their height
            // follows the page's aspect ratio.
            int pw = (int)Math.Round(ThumbW * RenderScale);
            int ph = Math.Max(1, (int)Math.Round(pw * size.Height / Math.Max(1, size.Width)));
            pdf.Run(() => d.Render(page, pw, ph)).ContinueWith(task =>
            {
                // The fault check must come first, because reading Result on a faulted task
                // throws. Failed thumbnails are not logged, and another request will retry them.
                if (task.IsFaulted) { thumbPending.Remove(page); return; }
                if (gen != layoutGen || !ReferenceEquals(d, doc)) { task.Result.Dispose(); return; }
                thumbPending.Remove(page);
                using var sb = task.Result;
                var wb = ToAvalonia(sb);
                thumbCache[page] = wb;
                if (page < thumbSlots.Count) ThumbImage(page).Source = wb;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// This follows the box built in Relayout: a StackPanel whose first child is the bordered
    /// Image.
    /// </summary>
    Image ThumbImage(int i) => (Image)((Border)((StackPanel)thumbSlots[i].Child).Children[0]).Child;

    void UpdatePageText()
    {
        if (pageText == null) return;
        // lastPage is reset to -1, so the first page shown later counts as a change.
        if (cur == null || doc.Count == 0) { pageText.Text = ""; lastPage = -1; return; }
        int p = CurrentPage();
        pageText.Text = "стр. " + (p + 1) + " из " + doc.Count;
        // Both the previous and the new current thumbnail are repainted; was can be -1 on the
        // first call.
        if (p != lastPage)
        {
            int was = lastPage;
            lastPage = p;
            PaintThumb(was);
            PaintThumb(p);
        }
    }

    void UpdateZoomText()
    {
        // The zoom is shown as a rounded percent, for example 1.255 becomes "126 %".
        if (zoomText != null) zoomText.Text = cur == null ? "—" : Math.Round(Z * 100) + " %";
    }

    /// <summary>Масштаб просмотра; лист, который был перед глазами, остаётся на месте.</summary>
    void Zoom(double z)
    {
        if (cur == null) return;
        int p = CurrentPage();
        // into is the scrolled fraction of the current page: offset 1300, page top 1000 and height
        // 600 give 0.5.
        double into = tops.Count > p ? (scroll.Offset.Y - tops[p]) / Math.Max(1, slots[p].Height) : 0;
        // A manual zoom turns fit-to-width off, so Relayout keeps the chosen value.
        cur.Fit = false;
        cur.Zoom = Math.Clamp(z, MinZoom, MaxZoom);
        Relayout();
        if (p < tops.Count)
        {
            double y = tops[p] + into * slots[p].Height;
            // The scroll is posted until after layout, so the panel extent already covers the new
            // position.
            Dispatcher.UIThread.Post(() => scroll.Offset = new Vector(scroll.Offset.X, y), DispatcherPriority.Loaded);
        }
    }

    /// <summary>Прокрутить к листу.</summary>
    void GoTo(int page)
    {
        if (cur == null || tops.Count == 0) return;
        // Out-of-range page numbers go to the first or last page.
        page = Math.Clamp(page, 0, tops.Count - 1);
        // The page's top edge lands Gap below the top of the viewport, and never above 0.
        scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, tops[page] - Gap));
        UpdatePageText();
        RequestVisible();
    }

    /// <summary>Лист в верхней трети окна просмотра.</summary>
    int CurrentPage()
    {
        if (cur == null || doc.Count == 0) return 0;
        // Before any layout exists, the remembered page is used, clamped to the document.
        if (tops.Count == 0) return Math.Clamp(lastPage, 0, doc.Count - 1);
        // The current page is the last one whose top is at or above the line one third down the
        // viewport.
        double line = scroll.Offset.Y + scroll.Viewport.Height / 3;
        int p = 0;
        for (int i = 0; i < tops.Count; i++) if (tops[i] <= line) p = i;
        return p;
    }

    void ToggleThumbs()
    {
        thumbPane.IsVisible = !thumbPane.IsVisible;
        // The visibility is saved as "1" or "0", so the pane state carries over to the next run.
        PdfEditor.Cfg.Set("ЛинуксМиниатюры", thumbPane.IsVisible ? "1" : "0");
        RequestThumbs();
    }

    /// <summary>Целое число из настроек; не число — значение по умолчанию.</summary>
    static int CI(string key, int def) => int.TryParse(PdfEditor.Cfg.Get(key, def.ToString()), out int v) ? v : def;

    /// <summary>
    /// A width of 0 leaves the box to size itself.
    /// </summary>
    static TextBox Box(string text, double width = 0)
    {
        var b = new TextBox { Text = text, Background = Pal.B(Pal.Input), Foreground = Pal.B(Pal.Text), BorderBrush = Pal.B(Pal.Line) };
        if (width > 0) b.Width = width;
        return b;
    }

    /// <summary>
    /// The selected index is clamped into the item range; an empty array gives 0.
    /// </summary>
    static ComboBox Combo(string[] items, int selected) => new ComboBox
    {
        ItemsSource = items, SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, items.Length - 1)), MinWidth = 120,
    };

    /// <summary>Второстепенная кнопка: без заливки, с рамкой.</summary>
    static Button Ghost(string text) => new Button
    {
        Content = text, Padding = new Thickness(12, 5), CornerRadius = new CornerRadius(6),
        Background = Brushes.Transparent, BorderBrush = Pal.B(Pal.Line), BorderThickness = new Thickness(1), Foreground = Pal.B(Pal.Text),
    };

    /// <summary>Картинка System.Drawing (BGRA) — в картинку Avalonia.</summary>
    static WriteableBitmap ToAvalonia(System.Drawing.Bitmap b)
    {
        // The Avalonia bitmap has the same pixel size at 96 dpi and takes the bytes
        // unpremultiplied, matching GDI+ 32-bit ARGB.
        var wb = new WriteableBitmap(new PixelSize(b.Width, b.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        // Locking as Format32bppArgb gives bytes in BGRA order in memory, which is the Bgra8888
        // layout of the target bitmap.
        var bd = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            using var fb = wb.Lock();
            // Copying through one managed row buffer copes with the source stride and the target
            // RowBytes being different; each row copies width × 4 bytes.
            var row = new byte[b.Width * 4];
            for (int y = 0; y < b.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, row.Length);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, row.Length);
            }
        }
        finally { b.UnlockBits(bd); }
        return wb;
    }

    // --- панель инструментов ---

    ToolGroup AddToolGroup(StackPanel col, List<ToolGroup> groups, string title)
    {
        var g = new ToolGroup { Name = title };
        g.Chevron = new TextBlock { Text = "▾", Width = 14, Foreground = Pal.B(Pal.TextDim), VerticalAlignment = VerticalAlignment.Center };
        g.Count = new TextBlock { Foreground = Pal.B(Pal.TextDim), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Foreground = Pal.B(Pal.Text), VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel();
        DockPanel.SetDock(g.Chevron, Dock.Left);
        DockPanel.SetDock(g.Count, Dock.Right);
        row.Children.Add(g.Chevron); row.Children.Add(g.Count); row.Children.Add(name);
        g.Header = new Button
        {
            Content = row, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(4, 6), Margin = new Thickness(0, 6, 0, 0),
        };
        // The header flips Open and repaints the group; Paint decides what the group shows.
        g.Header.Click += (_, _) => { g.Open = !g.Open; g.Paint(); };
        g.Body = new StackPanel { Spacing = 2 };
        col.Children.Add(g.Header);
        col.Children.Add(g.Body);
        groups.Add(g);
        return g;
    }

    void AddTool(ToolGroup g, string title, string hint, string glyph, Func<Task> run, bool gapAfter)
    {
        var icon = new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = 18, Width = 26, Foreground = Pal.B(ToolC(title)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
        };
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, Foreground = Pal.B(Pal.Text), FontWeight = FontWeight.SemiBold });
        text.Children.Add(new TextBlock { Text = hint, Foreground = Pal.B(Pal.TextDim), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon); row.Children.Add(text);
        var b = new Button
        {
            Content = row, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(6, 5), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, gapAfter ? ThumbGap : 0),
        };
        ToolTip.SetTip(b, hint);
        // Tools need an open document. Any exception from the action is logged and shown under the
        // tool's title instead of leaving the handler.
        b.Click += async (_, _) =>
        {
            if (cur == null) { Flash("Сначала откройте PDF"); return; }
            try { await run(); }
            catch (Exception ex)
            {
                PdfEditor.Log.Error(title, ex);
                await Dialogs.Message(this, title, "Действие не выполнено: " + ex.Message);
            }
        };
        g.Body.Children.Add(b);
        // Each button is stored with its title and hint in lower case, which is the text the
        // search filter matches against.
        g.Items.Add(new KeyValuePair<Button, string>(b, (title + " " + hint).ToLowerInvariant()));
    }

    /// <summary>Поиск по панели: названия и подсказки без учёта регистра.</summary>
    static void FindTools(List<ToolGroup> groups, TextBlock none, string text)
    {
        // Paint returns how many items each group shows, and the "nothing found" text appears only
        // for a non-empty filter with zero matches.
        string f = text.Trim().ToLowerInvariant();
        int shown = 0;
        foreach (var g in groups) { g.Filter = f; shown += g.Paint(); }
        none.IsVisible = f.Length > 0 && shown == 0;
    }

    // --- клавиши окна ---

    void InitEdit()
    {
        // Tunnel routing lets the window see keys before the focused control, so its shortcuts
        // work even over text boxes.
        AddHandler(KeyDownEvent, OnWindowKey, RoutingStrategies.Tunnel);
    }

    async void OnWindowKey(object? sender, KeyEventArgs e)
    {
        // An open form's key handling goes first; a key it handles reaches none of the shortcuts
        // below.
        if (FormKeyDown(e)) { e.Handled = true; return; }
        bool ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0, shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        // Inside a text box, undo, redo and Delete are left to the box, while Ctrl+O and Ctrl+S
        // still work. Delete removes pages only when no tool is active.
        bool inBox = e.Source is TextBox;
        if (ctrl && e.Key == Key.O) { e.Handled = true; await PickAndOpen(); }
        else if (ctrl && e.Key == Key.S) { e.Handled = true; await Save(shift); }
        else if (ctrl && e.Key == Key.Z && !inBox) { e.Handled = true; await Undo(); }
        else if (ctrl && e.Key == Key.Y && !inBox) { e.Handled = true; await Redo(); }
        else if (e.Key == Key.Escape && tool != ETool.None) { e.Handled = true; SetTool(ETool.None); }
        else if (e.Key == Key.Delete && !inBox && cur != null && tool == ETool.None) { e.Handled = true; await DeletePages(); }
    }
}
