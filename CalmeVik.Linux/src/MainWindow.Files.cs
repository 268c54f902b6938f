/*
 * Builds the start screen's recent-files list, small toolbar control factories, the interface
 * scale and theme menu, and the open, switch, close and save flow for document tabs. Opening runs
 * PickAndOpen into OpenFile, which loads a PdfDoc through pdf.Run, asks for a password and retries
 * when needed, then adds a Tab and calls Switch. Switch stores the outgoing tab's scroll offset in
 * its Offset and restores the incoming tab's offset after layout. Closing goes through ConfirmTab,
 * which may call Save. ShowState redraws the title, tab strip and start screen from tabs and cur
 * after most state changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfEditor;

namespace CalmeVik.Linux
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds recentPanel from scratch; the pin, forget and clear handlers call it again so
        /// the list shows their change at once.
        /// </summary>
        private void FillRecent()
        {
            recentPanel.Children.Clear();
            var list = RecentFiles.List();
            // An empty list gets only the placeholder text and no clear button.
            if (list.Count == 0)
            {
                recentPanel.Children.Add(new TextBlock { Text = "Пока пусто.", Foreground = Pal.B(Pal.TextDim) });
                return;
            }
            foreach (var f in list)
            {
                // Existence is checked when the list is built; missing files stay listed, dimmed,
                // with a "not found" prefix on the folder line.
                bool exists = File.Exists(f);
                bool pinned = RecentFiles.IsPinned(f);
                var name = new TextBlock
                {
                    Text = (pinned ? "★ " : "") + Path.GetFileName(f),
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Pal.B(exists ? Pal.Text : Pal.TextDim),
                };
                var dir = new TextBlock
                {
                    Text = exists ? Path.GetDirectoryName(f) : "файл не найден — " + Path.GetDirectoryName(f),
                    Foreground = Pal.B(Pal.TextDim), FontSize = Gap, TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var inner = new StackPanel { Spacing = 1 };
                inner.Children.Add(name);
                inner.Children.Add(dir);
                var b = new Button
                {
                    Content = inner, Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(ThumbGap, 6), CornerRadius = new CornerRadius(6), IsEnabled = true,
                };
                // Each handler below captures path for its own entry.
                string path = f;
                b.Click += async (_, _) =>
                {
                    // Existence is checked again on click, since the file may have gone away after
                    // the list was drawn.
                    if (File.Exists(path)) await OpenFile(path);
                    else await Dialogs.Message(this, "Файл не найден", path);
                };
                var kebab = new ContextMenu();
                var pin = new MenuItem { Header = pinned ? "Открепить" : "Закрепить" };
                pin.Click += (_, _) => { RecentFiles.TogglePin(path); FillRecent(); };
                var forget = new MenuItem { Header = "Убрать из списка" };
                forget.Click += (_, _) => { RecentFiles.Remove(path); FillRecent(); };
                kebab.Items.Add(pin);
                kebab.Items.Add(forget);
                b.ContextMenu = kebab;
                recentPanel.Children.Add(b);
            }
            var clear = new Button
            {
                Content = "Очистить недавние (закреплённые останутся)",
                Background = Brushes.Transparent, Foreground = Pal.B(Pal.TextDim),
                Padding = new Thickness(ThumbGap, 4), Margin = new Thickness(0, 6, 0, 0),
            };
            clear.Click += (_, _) => { RecentFiles.ClearUnpinned(); FillRecent(); };
            recentPanel.Children.Add(clear);
        }

        /// <summary>
        /// main=true gives the filled accent button with wider padding; otherwise the button is
        /// transparent and at least 34 wide.
        /// </summary>
        private static Button Btn(string text, bool main = false)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(main ? 16 : 10, 5),
                MinWidth = main ? 0 : 34,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = main ? Pal.B(Pal.Accent) : Brushes.Transparent,
                Foreground = main ? Brushes.White : Pal.B(Pal.BarText),
                FontWeight = main ? FontWeight.SemiBold : FontWeight.Normal,
            };
        }

        /// <summary>
        /// A width of zero or less leaves the width automatic.
        /// </summary>
        private static TextBlock Label(string t, double w = 0)
        {
            var l = new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Foreground = Pal.B(Pal.BarText) };
            if (w > 0) l.Width = w;
            return l;
        }

        private static Control Sep() => new Border
        {
            Width = 1, Height = 22, Background = Pal.B(Pal.Line), Margin = new Thickness(6, 0),
        };

        // --- тема оформления ---

        /// <summary>Размер интерфейса по высоте рабочей области основного экрана (шаг 5 %)</summary>
        private double AutoUiK()
        {
            var scr = Screens.Primary;
            if (scr == null) return 1.1;
            // Height in DIPs: working-area pixels divided by scaling, where a scaling below 1 is
            // treated as 1.
            double h = scr.WorkingArea.Height / Math.Max(1, scr.Scaling);
            // Example: a 1080-pixel working area at scaling 1 gives 1080/850 ≈ 1.27, which is
            // inside the 1.1–1.8 clamp; ×20 = 25.4, rounded to 25, /20 = 1.25.
            return Math.Round(Math.Max(1.1, Math.Min(1.8, h / 850)) * 20) / 20;
        }

        private void ApplyUiScale()
        {
            // Only integer percents from 80 to 250 are used, so "125" gives 1.25; "авто" or any
            // other text falls back to AutoUiK. The same factor goes to both Pal.UiK and App.UiK.
            Pal.UiK = PdfEditor.App.UiK = int.TryParse(PdfEditor.Cfg.Get("РазмерИнтерфейса", "авто"), out int pct) && pct >= 80 && pct <= 250
                ? pct / 100.0 : AutoUiK();
            // The layout transform scales everything inside scaled, so layout is measured at the
            // scaled size.
            scaled.LayoutTransform = new ScaleTransform(Pal.UiK, Pal.UiK);
            // Relayout only runs when a document is open.
            if (cur != null) Relayout();
        }

        private void SetTheme(string name)
        {
            // Build recreates the window's controls, so the scroll offset is saved into the
            // current tab first.
            if (cur != null) cur.Offset = scroll.Offset;
            PdfEditor.Cfg.Set("Тема", name);
            Pal.ApplyTheme();
            Background = Pal.B(Pal.Back);
            Build();
            // ApplyUiScale runs after Build so the scale applies to the controls as they stand
            // after the rebuild.
            ApplyUiScale();
            ShowState();
            // The offset is restored at Loaded priority, after the rebuilt layout has run, so the
            // view returns to the same place.
            if (cur != null) { var off = cur.Offset; Dispatcher.UIThread.Post(() => { scroll.Offset = off; }, DispatcherPriority.Loaded); }
        }

        /// <summary>Меню размера интерфейса и темы</summary>
        private ContextMenu SizeMenu()
        {
            var m = new ContextMenu();
            // The check mark compares against the raw stored string, so a stored value that is not
            // offered, such as "90", shows no mark.
            string sel = PdfEditor.Cfg.Get("РазмерИнтерфейса", "авто");
            // Disabled items act as section headings.
            m.Items.Add(new MenuItem { Header = "Размер интерфейса", IsEnabled = false });
            // Clicking stores the value and applies it; the marks in this menu do not change until
            // the menu is built again.
            void Add(string head, string val)
            {
                var it = new MenuItem { Header = (sel == val ? "✓ " : "    ") + head };
                it.Click += (_, _) => { PdfEditor.Cfg.Set("РазмерИнтерфейса", val); ApplyUiScale(); };
                m.Items.Add(it);
            }
            // The auto entry shows the factor it would give now, for example "(125 %)".
            Add("Авто — по размеру экрана (" + Math.Round(AutoUiK() * 100) + " %)", "авто");
            foreach (int p in new[] { 100, 110, 125, 150, 175, 200 }) Add(p + " %", p.ToString());
            m.Items.Add(new Separator());
            m.Items.Add(new MenuItem { Header = "Тема", IsEnabled = false });
            string curTheme = PdfEditor.App.ThemeName;
            foreach (string tn in PdfEditor.Themes.Names)
            {
                // Each click handler captures its own theme name.
                string name = tn;
                var it = new MenuItem { Header = (curTheme == name ? "✓ " : "    ") + name };
                it.Click += (_, _) => SetTheme(name);
                m.Items.Add(it);
            }
            return m;
        }

        // --- вход и сохранение ---

        private async Task PickAndOpen()
        {
            // Начинаем с той же папки, где открыт текущий файл — из неё же обычно
            // и открывают следующий, а StorageProvider по умолчанию берёт домашнюю
            IStorageFolder start = null;
            try { if (cur != null) start = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(cur.Path)); }
            catch { /* нелокальная папка — обойдёмся без неё */ }
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Открыть PDF", AllowMultiple = true, SuggestedStartLocation = start,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Документы PDF") { Patterns = new[] { "*.pdf", "*.PDF" } },
                    FilePickerFileTypes.All,
                },
            });
            // Only picker results that have a local path are opened; the rest are dropped. Files
            // open one after another, each awaited.
            var local = from x in files select x.TryGetLocalPath() into p where p != null select p;
            foreach (string f in local) await OpenFile(f);
        }

        private async Task OpenFile(string f, string password = null)
        {
            PdfDoc nd = null;
            Exception err = null;
            int code = 0;   // 1 — спросить пароль, 2 — показать ошибку
            // The path is made absolute so the same file reached by a relative path matches an
            // existing tab; a duplicate just switches to that tab.
            f = Path.GetFullPath(f);
            var existing = tabs.FirstOrDefault(t => t.Path == f);
            if (existing != null) { Switch(existing); return; }
            // Failures only set code here; the dialogs below are awaited after the catch blocks.
            try { nd = await pdf.Run(() => new PdfDoc(f, password)); }
            catch (PasswordException) { code = 1; }
            catch (Exception e) { err = e; code = 2; }
            switch (code)
            {
                case 1:
                    // The third argument is true when a password was already tried. A null answer
                    // ends the attempt; any other answer recurses until the file opens or the user
                    // cancels.
                    string pw = await Dialogs.AskPassword(this, Path.GetFileName(f), password != null);
                    if (pw != null) await OpenFile(f, pw);
                    return;
                case 2:
                    Log.Error("открытие " + Path.GetFileName(f), err);
                    await Dialogs.Message(this, "Не удалось открыть файл", Path.GetFileName(f) + "\n\n" + err.Message);
                    return;
            }
            // Only a successful load reaches the recent list and the tabs.
            RecentFiles.Add(f);
            var t = new Tab { Doc = nd, Path = f };
            tabs.Add(t);
            Switch(t);
        }

        private void Switch(Tab t)
        {
            // Moving to another document clears redact and drops the active tool; selecting the
            // already current tab keeps both.
            if (!ReferenceEquals(cur, t))
            {
                // Выделение и поиск рассчитаны на страницы текущего документа
                redact.Clear();
                if (tool != ETool.None) SetTool(ETool.None, null);
            }
            // The current tab keeps its own scroll position, and it comes back when that tab is
            // selected again (at once, if it is the tab selected now).
            if (cur != null) cur.Offset = scroll.Offset;
            cur = t;
            ShowState();
            Relayout();
            var off = t.Offset;
            // Posted at Loaded priority so the offset is set after the new layout pass; tabs in
            // Fit mode lay out again once that pass is done.
            Dispatcher.UIThread.Post(() =>
            {
                scroll.Offset = off;
                if (cur != null && cur.Fit) Relayout();
            }, DispatcherPriority.Loaded);
        }

        private async Task CloseTab(Tab t)
        {
            if (!await ConfirmTab(t)) return;
            // The index is taken before removal, so the tab now at that index is selected next.
            // For example, closing index 1 of 4 selects the old index 2; closing the last tab
            // clamps to the one before it.
            int idx = tabs.IndexOf(t);
            tabs.Remove(t);
            var d = t.Doc;
            // The document is captured first and its disposal is queued through pdf.Run without
            // awaiting.
            pdf.Run(() => d.Dispose());
            if (ReferenceEquals(cur, t))
            {
                // cur is cleared first so Switch does not store an offset for the closed tab.
                cur = null;
                if (tabs.Count > 0) { Switch(tabs[Math.Min(idx, tabs.Count - 1)]); return; }
                // With no tabs left, caches and panels are emptied, and ShowState then shows the
                // start screen.
                ClearView();
            }
            ShowState();
        }

        /// <summary>true — можно закрывать без сохранения (сохранено или отказались)</summary>
        private async Task<bool> ConfirmTab(Tab t)
        {
            // A null tab or an unchanged document may close at once.
            if (t == null || !t.Doc.Modified) return true;
            // Save acts on cur, so the tab is made current before asking.
            if (!ReferenceEquals(t, cur)) Switch(t);
            int r = await Dialogs.Ask3(this, "CalmeVik", $"Сохранить изменения в «{t.Name}»?", "Сохранить", "Не сохранять");
            // 0 cancels, 1 saves and returns Save's result, any other answer closes without
            // saving.
            if (r == 0) return false;
            return r != 1 || await Save(asNew: false);
        }

        private void ShowState()
        {
            bool open = cur != null;
            startScreen.IsVisible = !open;
            // The recent list is rebuilt only while the start screen is visible.
            if (!open) FillRecent();
            saveBtn.IsEnabled = open;
            // For example, "• report.pdf — CalmeVik" while report.pdf has unsaved changes.
            Title = open ? (cur.Doc.Modified ? "• " : "") + cur.Name + " — CalmeVik" : "CalmeVik";
            fileText.Text = open ? cur.Path : "";
            tabBar.IsVisible = tabs.Count > 0;
            // The strip is rebuilt entirely each call; each tab's handlers capture tt.
            tabStrip.Children.Clear();
            foreach (var t in tabs)
            {
                var tt = t;
                var label = new TextBlock
                {
                    Text = (t.Doc.Modified ? "• " : "") + t.Name,
                    VerticalAlignment = VerticalAlignment.Center, MaxWidth = 240,
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Pal.B(Pal.Text),
                    FontWeight = ReferenceEquals(t, cur) ? FontWeight.SemiBold : FontWeight.Normal,
                };
                var x = new Button
                {
                    Content = "×", Padding = new Thickness(6, 0), Background = Brushes.Transparent,
                    Foreground = Pal.B(Pal.TextDim), VerticalAlignment = VerticalAlignment.Center,
                };
                ToolTip.SetTip(x, "Закрыть");
                // Marking the click handled keeps it from also reaching the enclosing tab button,
                // which would switch to the tab being closed.
                x.Click += async (_, e) => { e.Handled = true; await CloseTab(tt); };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(label);
                row.Children.Add(x);
                var b = new Button
                {
                    Content = row, Padding = new Thickness(Gap, 4, 4, 4),
                    CornerRadius = new CornerRadius(6, 6, 0, 0),
                    Background = ReferenceEquals(t, cur) ? Pal.B(Pal.Panel) : Brushes.Transparent,
                    BorderBrush = Pal.B(Pal.Line),
                    BorderThickness = ReferenceEquals(t, cur) ? new Thickness(1, 1, 1, 0) : new Thickness(0),
                };
                ToolTip.SetTip(b, t.Path);
                b.Click += (_, _) => Switch(tt);
                // Средняя кнопка мыши закрывает вкладку
                b.PointerReleased += async (_, e) =>
                {
                    // InitialPressMouseButton is the button that began the press, so a middle
                    // click closes the tab.
                    if (e.InitialPressMouseButton == MouseButton.Middle) await CloseTab(tt);
                };
                tabStrip.Children.Add(b);
            }
            UpdateZoomText();
            UpdatePageText();
        }

        private void ClearView()
        {
            // layoutGen is advanced before caches and slots are dropped.
            layoutGen++;
            // Bitmaps are disposed before the dictionaries are cleared; cache values are pairs
            // whose second item is the bitmap.
            foreach (var (_, bmp) in cache.Values) bmp.Dispose();
            foreach (var bmp in thumbCache.Values) bmp.Dispose();
            cache.Clear();
            thumbCache.Clear();
            pending.Clear();
            thumbPending.Clear();
            pagesPanel.Children.Clear();
            slots.Clear();
            tops.Clear();
            thumbPanel.Children.Clear();
            thumbSlots.Clear();
            thumbTops.Clear();
        }

        // --- сохранение ---

        private async Task<bool> Save(bool asNew)
        {
            if (cur == null) return false;
            // With the form tool active, pending form input is committed to the document before it
            // is serialized.
            if (tool == ETool.Form) { var fd = cur.Doc; await pdf.Run(() => { fd.FormCommit(); return 0; }); }
            // The tab is captured so the awaited steps below keep working on this tab even if cur
            // changes.
            var t = cur;
            var path = t.Path;
            // A new document always goes through Save As.
            if (t.IsNew) asNew = true;
            // Nothing to write: this still counts as success, so ConfirmTab lets the tab close.
            if (!asNew && !t.Doc.Modified && File.Exists(path))
            {
                Flash("Изменений нет — файл не переписывался");
                return true;
            }
            if (asNew)
            {
                IStorageFolder start = null;
                try { start = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(t.Path)); }
                catch { }
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Сохранить как", SuggestedFileName = t.Name, DefaultExtension = "pdf",
                    SuggestedStartLocation = start, ShowOverwritePrompt = true,
                    FileTypeChoices = new[] { new FilePickerFileType("Документ PDF") { Patterns = new[] { "*.pdf" } } },
                });
                path = file?.TryGetLocalPath();
                if (path == null) return false;
                // The extension is appended when missing, so "scan" becomes "scan.pdf"; "a.PDF" is
                // kept as is.
                if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";
            }
            try
            {
                var d = t.Doc;
                // The bytes come from pdf.Run, and the file write then runs on the thread pool.
                byte[] bytes = await pdf.Run(() => d.ToFileBytes());
                // Запись на сетевом диске или в облачной папке может занимать секунды
                await System.Threading.Tasks.Task.Run(() => PdfDoc.WriteFileSafe(path, bytes));
                // Document and tab state change only after a successful write; on failure the
                // document stays modified with its old path.
                d.Path = path;
                d.FileSize = bytes.Length;
                d.Modified = false;
                t.Path = path;
                t.IsNew = false;
                RecentFiles.Add(path);
                ShowState();
                Flash("Сохранено");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("сохранение", ex);
                // Самая частая причина — защита папки от записи
                if (!asNew && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    // Answer 1 is the "Сохранить как…" button.
                    bool again = await Dialogs.Ask3(this, "CalmeVik",
                        "Не удалось записать файл — возможно, папка защищена от записи.\n\n" + ex.Message +
                        "\n\nСохранить под другим именем?", "Сохранить как…", "Нет") == 1;
                    return again && await Save(asNew: true);
                }
                await Dialogs.Message(this, "Не удалось сохранить", ex.Message);
                return false;
            }
        }

        private void Flash(string text)
        {
            // After 2.5 seconds the path of whatever tab is current by then comes back; each call
            // schedules its own restore.
            fileText.Text = text;
            DispatcherTimer.RunOnce(() => { if (cur != null) fileText.Text = cur.Path; },
                TimeSpan.FromSeconds(2.5));
        }

        /// <summary>
        /// PDF points are 1/72 inch and DIPs 1/96 inch, so 612 pt becomes 816 DIPs.
        /// </summary>
        private double PtToDip => 96.0 / 72.0;
        /// <summary>
        /// The zoom of the current tab, or 1 when no document is open.
        /// </summary>
        private double Z => cur?.Zoom ?? 1;
    }
}
