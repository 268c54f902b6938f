/*
 * Page-level commands for the main window: rotating, deleting, inserting blank pages or pages from
 * a file, extracting pages, and undo/redo. Every change to the document goes through Edit, which
 * runs in a single pdf.Run task: it takes a byte snapshot, applies the operation, and restores the
 * snapshot if the operation fails. A successful snapshot is pushed onto the tab's Undo list and
 * the Redo list is cleared. UndoRedo moves snapshots between the two lists, and TrimUndo limits
 * their size. Refresh redraws the pages afterwards, keeping the scroll position or jumping to a
 * changed page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalmeVik;
using PdfEditor;

namespace CalmeVik.Linux
{
    internal sealed partial class MainWindow : Window
    {
        private static readonly Avalonia.Media.FontFamily IconFont =
            new Avalonia.Media.FontFamily("avares://calmevik/Assets#Construct Icons");

        // ------------------------------------------------------------------ действия страниц

        private static string PagesWord(int n) => n + " " + Txt.Plural(n, "страница", "страницы", "страниц");

        /// <summary>
        /// Единственный способ вносить правку. Записывает снимок в журнал отмены, сообщает
        /// понятную причину и умеет не трогать интерфейс (поворот и другие точные операции:
        /// экран просто догоняет документ).
        /// </summary>
        private async Task<bool> Edit(Func<PdfEditor.PdfDoc, int> op, string done, bool keepView = false)
        {
            // With no open tab nothing is edited and the caller gets false.
            if (cur == null) return false;
            // The tab and document are captured before the await. If the user switches tabs
            // meanwhile, the snapshot still goes to the edited tab, and the later t == cur checks
            // decide whether the screen is redrawn.
            var t = cur; var d = t.Doc;
            // go stays -1, meaning no page to jump to, unless op returns an index.
            byte[] snap = null; int go = -1; Exception err = null;
            // Снимок и правка — одна заметная задача (в документе могут быть сотни МБ),
            // в движок не заходит никто другой.
            await pdf.Run(() =>
            {
                // The snapshot is taken in the same engine task as the operation, so nothing can
                // change the document between the two.
                snap = d.ToBytes();
                // op returns the page to show. If it throws anything other than NoChange, the
                // document is reloaded from the snapshot; a failure of that reload is swallowed.
                try { go = op(d); }
                catch (Exception ex) { err = ex; try { if (!(ex is NoChange)) d.Load(snap); } catch { } }
                return 0;
            });

            if (err is NoChange) return false;        // такая правка не нужна — историю не трогаем
            if (err != null)
            {
                Log.Error("правка: " + done, err);
                // The document may have been rolled back, so the pages are laid out again, but
                // only if this tab is still on screen.
                if (t == cur) Relayout();
                await Dialogs.Message(this, "Действие не выполнено", err.Message);
                return false;
            }
            d.Modified = true;

            // The snapshot holds the state before the edit, and a new edit makes the old redo
            // history meaningless.
            t.Undo.Add(snap); t.Redo.Clear();
            TrimUndo(t);

            // With keepView the index -1 is passed, so Refresh restores the scroll position
            // instead of jumping.
            if (t == cur) Refresh(keepView ? -1 : go);
            Flash(done + " · Ctrl+Z — отменить");
            return true;
        }

        // Журнал отмены живёт на вкладке — закрыл документ, память освободилась.
        private static void TrimUndo(Tab t)
        {
            while (t.Undo.Count > UndoMax) t.Undo.RemoveAt(0);
            // по числу шагов одна картинка в тысячу вытесняла сотню мелочей — считаем и объём
            long bytes = t.Undo.Sum(x => (long)x.Length) + t.Redo.Sum(x => (long)x.Length);
            // At least three undo steps always survive, even over the byte limit, and Redo bytes
            // count towards the total but are never removed here. Example with a 120 MB limit and
            // four 50 MB snapshots: 200 → remove one → 150 with three left, so the loop stops
            // above the limit.
            while (t.Undo.Count > 3 && bytes > UndoByteMax)
            { bytes -= t.Undo[0].Length; t.Undo.RemoveAt(0); }
        }

        /// <summary>Обновление показа после правки без потери ни прокрутки, ни журнала.</summary>
        private void Refresh(int go)
        {
            var off = scroll.Offset;                    // Relayout сбрасывает прокрутку наверх
            // Selected indices past the new page count, for example after a deletion, are dropped.
            // ToList copies them first so Sel is not changed while it is being enumerated.
            if (cur.Sel.Count > 0)
                foreach (var i in cur.Sel.Where(i => i >= doc.Count).ToList()) cur.Sel.Remove(i);
            Relayout();
            ShowState();
            // Прокрутка из Loaded: иначе не догнать размеры страниц после правки.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () =>
                {
                    // The view jumps only when go is a valid index whose top lies outside the
                    // viewport. Example: viewport 0–800 and tops[go] = 1200 → GoTo; otherwise the
                    // offset saved before Relayout comes back.
                    if (go >= 0 && go < tops.Count && (tops[go] < scroll.Offset.Y || tops[go] > scroll.Offset.Y + scroll.Viewport.Height))
                        GoTo(go);
                    else scroll.Offset = off;
                    // Runs after the scroll position is settled, so the thumbnails are painted
                    // once for the final state.
                    PaintAllThumbs();               // миниатюры перерисуются один раз, сами
                }, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        // ------------------------------------------------------------------ журнал отмены

        private Task Undo() => UndoRedo(true);
        private Task Redo() => UndoRedo(false);

        /// <summary>
        /// Undo takes from Undo and gives to Redo; redo does the reverse, so repeated calls walk
        /// back and forth through the same snapshots.
        /// </summary>
        private async Task UndoRedo(bool undo)
        {
            if (cur == null) return;
            var t = cur;
            var from = undo ? t.Undo : t.Redo;
            var to = undo ? t.Redo : t.Undo;
            if (from.Count == 0) { Flash(undo ? "Отменять нечего" : "Повторять нечего"); return; }

            var d = t.Doc;
            // The newest snapshot is the last one added.
            var snap = from[from.Count - 1];
            try
            {
                // The current state goes onto the opposite list once the snapshot has loaded,
                // inside one engine task.
                await pdf.Run(() => { var now = d.ToBytes(); d.Load(snap); to.Add(now); return 0; });
                // The snapshot leaves its list only after Load succeeded, so a failed undo keeps
                // it available.
                from.RemoveAt(from.Count - 1);
                TrimUndo(t);                // журнал противоположной стороны мог вырасти
                d.Modified = true;          // после отмены документ всё равно отличается от файла
                // The restored document may have different pages, so the old selection indices are
                // discarded.
                t.Sel.Clear();
                Refresh(-1);
                Flash(undo ? "Отменено" : "Повторено");
            }
            catch (Exception ex)
            {
                Log.Error(undo ? "отмена" : "повтор", ex);
                await Dialogs.Message(this, undo ? "Не удалось отменить" : "Не удалось повторить", ex.Message);
            }
        }

        private async Task RotatePages(int delta)
        {
            // If there are no target pages, nothing happens and no history entry is made.
            int[] pages = TargetPages();
            if (pages.Length == 0) return;
            await Edit(d => { d.Rotate(pages, delta); return pages[0]; },
                pages.Length == 1 ? "Страница повёрнута" : "Повёрнуто: " + PagesWord(pages.Length), keepView: true);
        }

        private async Task DeletePages()
        {
            int[] pages = TargetPages();
            if (pages.Length == 0) return;
            // Deleting every page is refused before any dialog or edit.
            if (pages.Length >= doc.Count)
            { await Dialogs.Message(this, "Удалить страницы", "Нельзя удалить все страницы документа — должна остаться хотя бы одна."); return; }

            // Only multi-page deletions ask for confirmation, and they continue only when Ask3
            // returns 1.
            if (pages.Length > 1 && await Dialogs.Ask3(this, "Удалить страницы",
                    "Удалить " + PagesWord(pages.Length) + "? Отменить можно Ctrl+Z.", "Удалить", "Нет") != 1) return;

            // The view goes to the page before the first target, e.g. pages [4,5] → 3, and is
            // clamped inside op to the new last page.
            int go = Math.Max(0, pages[0] - 1);
            if (await Edit(d => { d.Delete(pages); return Math.Min(go, d.Count - 1); },
                pages.Length == 1 ? "Страница удалена" : "Удалено: " + PagesWord(pages.Length)))
            { cur.Sel.Clear(); PaintAllThumbs(); }
        }

        private async Task InsertBlank()
        {
            // New content goes after the highest selected page, or after the current page when
            // nothing is selected.
            int at = cur.Sel.Count > 0 ? cur.Sel.Max + 1 : CurrentPage() + 1;
            // The blank page copies the size of the page just before the insertion point (at = 3 →
            // doc.Pages[2]); an empty document falls back to a fixed default size.
            var sz = doc.Count > 0 ? doc.Pages[Math.Min(at - 1, doc.Count - 1)] : new System.Drawing.SizeF(595.3f, 841.9f);
            if (await Edit(d => { d.InsertBlank(at, sz.Width, sz.Height); return at; }, "Вставлена пустая страница " + (at + 1)))
            { cur.Sel.Clear(); cur.Sel.Add(at); PaintAllThumbs(); }
        }

        private async Task InsertFromFile()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Вставить страницы из файла", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Документы PDF") { Patterns = new[] { "*.pdf", "*.PDF" } } }
            });
            // A cancelled picker or a file without a local path ends the command.
            string path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (path == null) return;
            // n is filled in inside op on the engine task and read only after Edit has finished.
            int at = cur.Sel.Count > 0 ? cur.Sel.Max + 1 : CurrentPage() + 1, n = 0;
            if (await Edit(d => { n = d.Insert(path, at); return at; }, "Вставлено из «" + System.IO.Path.GetFileName(path) + "»"))
            {
                cur.Sel.Clear();
                // The inserted range at … at+n-1 becomes the selection.
                for (int i = 0; i < n; i++) cur.Sel.Add(at + i);
                PaintAllThumbs();
                // Replaces Edit's generic message with the number of pages inserted.
                Flash("Вставлено: " + PagesWord(n) + " · Ctrl+Z — отменить");
            }
        }

        private async Task ExtractPages()
        {
            int[] pages = TargetPages();
            if (pages.Length == 0) return;
            IStorageFolder start = null;
            // If the document's folder cannot be resolved, the error is ignored and the picker
            // opens at its default place.
            try { start = await StorageProvider.TryGetFolderFromPathAsync(System.IO.Path.GetDirectoryName(cur.Path)); }
            catch { }
            string baseName = System.IO.Path.GetFileNameWithoutExtension(cur.Path);
            // Example: "report.pdf" with page index 2 suggests "report — стр. 3.pdf".
            string name = baseName + (pages.Length == 1 ? " — стр. " + (pages[0] + 1) : " — " + PagesWord(pages.Length)) + ".pdf";

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Извлечь страницы", SuggestedFileName = name, DefaultExtension = "pdf", SuggestedStartLocation = start,
                ShowOverwritePrompt = true,
                FileTypeChoices = new[] { new FilePickerFileType("Документ PDF") { Patterns = new[] { "*.pdf" } } }
            });
            string path = file?.TryGetLocalPath();
            if (path == null) return;
            // The picker may return a name without the extension, so ".pdf" is appended.
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";

            var d = this.doc;                               // сам doc мог замениться, пока идёт извлечение
            try
            {
                // Extraction writes a new file and leaves this document unchanged, so it bypasses
                // Edit and adds no undo entry.
                await pdf.Run(() => { d.Extract(pages, path); return 0; });
                RecentFiles.Add(path);
                Flash("Извлечено: " + PagesWord(pages.Length) + " → " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex) { Log.Error("извлечь", ex); await Dialogs.Message(this, "Не удалось извлечь страницы", ex.Message); }
        }

        private void OnThumbPointerMoved(object s, Avalonia.Input.PointerEventArgs e) => ThumbMoved(e);

        private void RequestVisibleAndThumbs()
        {
            RequestVisible();
            RequestThumbs();
        }

        internal static Avalonia.Controls.Button ToolBtn(string text) => new Avalonia.Controls.Button
        {
            Content = text,
            Padding = new Avalonia.Thickness(10, 4),
            CornerRadius = new Avalonia.CornerRadius(6)
        };

        internal static Avalonia.Controls.TextBox PasswordBox(string hint) =>
            new Avalonia.Controls.TextBox { PasswordChar = '•', Watermark = hint };

        // Группа кнопок панели действий: фильтр поиска и свёрнутое состояние
        private sealed class ToolGroup
        {
            public string Name;
            public Avalonia.Controls.Button Header;
            public Avalonia.Controls.TextBlock Chevron;
            public Avalonia.Controls.TextBlock Count;
            public Avalonia.Controls.StackPanel Body;
            public List<KeyValuePair<Avalonia.Controls.Button, string>> Items = new List<KeyValuePair<Avalonia.Controls.Button, string>>();
            public string Filter = "";
            public bool Open = true;
            /// <summary>
            /// Items match by a case-sensitive ordinal substring test on their search text; an
            /// empty filter shows every item.
            /// </summary>
            public int Paint()
            {
                int shown = 0;
                foreach (var it in Items)
                {
                    bool on = Filter.Length == 0 || it.Value.Contains(Filter);
                    it.Key.IsVisible = on;
                    if (on) shown++;
                }
                bool searching = Filter.Length > 0;
                // While searching, a group with no matches hides its header, and a group with
                // matches shows its body whether or not it was collapsed. Example: filter matching
                // 2 of 5 buttons → "2 из 5".
                Header.IsVisible = !searching || shown > 0;
                Body.IsVisible = searching ? shown > 0 : Open;
                Chevron.Text = searching || Open ? "▾" : "▸";
                Count.Text = searching ? shown + " из " + Items.Count : Items.Count.ToString();
                // Returns the number of visible items so the caller can sum matches across groups.
                return shown;
            }
        }

        /// <summary>
        /// Thrown by an operation to say there is nothing to change: Edit then returns false
        /// without reloading, recording history or showing an error.
        /// </summary>
        private sealed class NoChange : Exception   // правку посчитали незначительной
        { public NoChange() { } }
    }
}
