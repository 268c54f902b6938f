/*
 * Runs the editing tools on the page view. The current tool decides what a press, drag and release
 * on a page slot do. SetTool switches the tool state and rebuilds the option strip. PagePressed
 * either starts a rubber-band frame for marks and redaction, or passes the click, converted by
 * ToDisp into document coordinates, to a dialog for that tool; PageMoved and PageReleased then
 * grow and finish the frame. Every change to the document goes through Edit with a lambda that
 * returns the page to show, and the lambda throws NoChange when it found nothing to change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

namespace CalmeVik.Linux;

sealed partial class MainWindow : Window
{
    // ---- правка --------------------------------------------------------------------
    async void SetTool(ETool t, string? hint = null)
    {
        // Form mode is left through FormExit, and that finishes before the tool changes, so form
        // state is closed while tool still says Form.
        if (tool == ETool.Form && t != ETool.Form) await FormExit();
        tool = t;
        // A new tool drops any half-drawn frame and any image preview that follows the pointer.
        dragPage = -1; dragBox = null; HideGhost();
        // The image waiting to be placed belongs to the Place tool only, so any other tool
        // discards it.
        if (t != ETool.Place) { placeBmp = null; placeView = null; }
        foreach (var c in slots) c.Cursor = ToolCursor();
        // Before the window's bars are built editBar is still null. Only the tool state and
        // cursors are set then.
        if (editBar == null) return;
        editBar.IsVisible = t != ETool.None;
        if (hint != null) editTitle.Text = hint;
        UpdateEditOpts();
        PaintOverlays();
    }

    /// <summary>
    /// Rebuilds the option buttons from scratch on every call. Each option handler calls this
    /// method again, so the checked state always matches markKind, markColor or the redaction frame
    /// count.
    /// </summary>
    void UpdateEditOpts()
    {
        editOpts.Children.Clear();
        if (tool == ETool.Mark)
        {
            foreach (var (name, i) in PdfEditor.Marks.KindNames.Select((n, i) => (n, i)).ToList())
            {
                // kk copies the index so that each button's handler keeps its own value.
                int kk = i;
                editOpts.Children.Add(OptBtn(name, markKind == i, () =>
                {
                    markKind = kk; PdfEditor.Cfg.Set("ЛинуксМаркерВид", kk.ToString()); UpdateEditOpts();
                }));
            }
            editOpts.Children.Add(new Border { Width = 10 });
            // Kind 0 uses the highlighter palette and every other kind uses the line palette.
            // markColor therefore indexes whichever array matches markKind.
            var colors = markKind == 0 ? PdfEditor.Marks.Colors : PdfEditor.Marks.LineColors;
            var names = markKind == 0 ? PdfEditor.Marks.Names : PdfEditor.Marks.LineNames;
            for (int i = 0; i < colors.Length; i++)
            {
                int kk = i;
                editOpts.Children.Add(OptBtn(names[i], markColor == i, () =>
                {
                    markColor = kk; PdfEditor.Cfg.Set("ЛинуксМаркерЦвет", kk.ToString()); UpdateEditOpts();
                }, Pal.B(ToAv(colors[i]))));
            }
        }
        else if (tool == ETool.Redact)
        {
            // Counts frames on all pages together: for example, two frames on page 0 and one on
            // page 3 give 3, shown on the apply button.
            int total = redact.Values.Sum(l => l.Count);
            editOpts.Children.Add(OptBtn("Найти данные…", false, async () => await RedactFindDialog()));
            editOpts.Children.Add(OptBtn(total > 0 ? $"Закрасить и удалить ({total})" : "Закрасить и удалить",
                total > 0, async () => await ApplyRedact()));
            if (total > 0)
                editOpts.Children.Add(OptBtn("Сбросить рамки", false, () => { redact.Clear(); PaintOverlays(); UpdateEditOpts(); }));
        }
    }

    /// <summary>
    /// Converts Avalonia modifiers into the editor's own flag set. Only Control, Shift and Alt are
    /// carried over; any other modifier is dropped.
    /// </summary>
    static PdfEditor.Keys ModsOf(KeyModifiers m)
    {
        var k = PdfEditor.Keys.None;
        if (m.HasFlag(KeyModifiers.Control)) k |= PdfEditor.Keys.Control;
        if (m.HasFlag(KeyModifiers.Shift)) k |= PdfEditor.Keys.Shift;
        if (m.HasFlag(KeyModifiers.Alt)) k |= PdfEditor.Keys.Alt;
        return k;
    }

    async void PagePressed(int i, PointerPressedEventArgs e)
    {
        // Only a left press on a known slot, with a tool active and a document open, is handled;
        // anything else keeps its normal behaviour.
        if (tool == ETool.None || cur == null || i >= slots.Count) return;
        var pt = e.GetCurrentPoint(slots[i]);
        if (!pt.Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        var p = pt.Position;
        // p stays in slot pixels for drawing the frame, while d is the same point in document
        // coordinates for the editing calls.
        var d = ToDisp(p);
        switch (tool)
        {
            case ETool.Mark:
            case ETool.Redact:
                // frameFrom and dragPage are the fixed corner and the page for PageMoved and
                // PageReleased; a move on any other slot is ignored.
                frameFrom = p; dragPage = i;
                dragBox = new Avalonia.Controls.Shapes.Rectangle
                {
                    Stroke = new SolidColorBrush(tool == ETool.Redact ? Avalonia.Media.Color.FromRgb(200, 32, 42) : ToAv(MarkColor()), 1),
                    StrokeThickness = 1.5,
                    Fill = new SolidColorBrush(tool == ETool.Redact ? Avalonia.Media.Color.FromArgb(90, 20, 20, 20) : Avalonia.Media.Color.FromArgb(70, ToAv(MarkColor()).R, ToAv(MarkColor()).G, ToAv(MarkColor()).B), 1),
                };
                Canvas.SetLeft(dragBox, p.X); Canvas.SetTop(dragBox, p.Y);
                SlotLayer(i).Children.Add(dragBox);
                // Capturing the pointer keeps move and release events on this slot even when the
                // pointer leaves it mid-drag.
                e.Pointer.Capture(slots[i]);
                break;
            case ETool.Form:
                scroll.Focus();
                // The click code is 3 for a double click and 1 otherwise; PageReleased sends 2 on
                // the release.
                await FormMouse(i, d, e.ClickCount >= 2 ? 3 : 1, ModsOf(e.KeyModifiers));
                break;
            case ETool.Text: await AddTextAt(i, d); break;
            case ETool.Line: await EditLineAt(i, d); break;
            case ETool.Note: await NoteAt(i, d); break;
            case ETool.Erase: await EraseAt(i, d); break;
            case ETool.Place: await PlaceAt(i, d); break;
        }
    }

    void PageMoved(int i, PointerEventArgs e)
    {
        // While placing an image, a translucent copy follows the pointer. It is created again only
        // when the pointer moves to another page.
        if (tool == ETool.Place && placeView != null && i < slots.Count)
        {
            var gp = e.GetPosition(slots[i]);
            if (ghostPage != i)
            {
                HideGhost();
                ghost = new Avalonia.Controls.Image { Source = placeView, Opacity = 0.65, Stretch = Stretch.Fill };
                SlotLayer(i).Children.Add(ghost);
                ghostPage = i;
            }
            // The ghost is placeSize scaled by K and centred on the pointer: a 100×50 size with K
            // = 2 gives 200×100, with its left edge at x − 100.
            ghost!.Width = placeSize.Width * K;
            ghost.Height = placeSize.Height * K;
            Canvas.SetLeft(ghost, gp.X - ghost.Width / 2);
            Canvas.SetTop(ghost, gp.Y - ghost.Height / 2);
            return;
        }
        if (dragBox == null || dragPage != i) return;
        var p = e.GetPosition(slots[i]);
        // The frame is normalised from both corners, so dragging up or left still gives a positive
        // width and height.
        Canvas.SetLeft(dragBox, Math.Min(p.X, frameFrom.X));
        Canvas.SetTop(dragBox, Math.Min(p.Y, frameFrom.Y));
        dragBox.Width = Math.Abs(p.X - frameFrom.X);
        dragBox.Height = Math.Abs(p.Y - frameFrom.Y);
    }

    async void PageReleased(int i, PointerReleasedEventArgs e)
    {
        // In form mode a release on the page that holds the form reports code 2 to FormMouse and
        // goes no further.
        if (tool == ETool.Form && formPage == i)
        {
            await FormMouse(i, ToDisp(e.GetPosition(slots[i])), 2, ModsOf(e.KeyModifiers));
            return;
        }
        if (dragBox == null || dragPage != i) return;
        e.Pointer.Capture(null);
        var p = e.GetPosition(slots[i]);
        // The temporary rectangle is removed before the edit, so only the drawn overlays or the
        // edit itself remain.
        SlotLayer(i).Children.Remove(dragBox);
        dragBox = null; dragPage = -1;
        // Both corners are converted to document coordinates first and then normalised, so r
        // matches the page whichever direction was dragged.
        var a = ToDisp(frameFrom);
        var b = ToDisp(p);
        var r = new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
            Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        if (tool == ETool.Mark) await AddMarks(i, r);
        else if (tool == ETool.Redact)
        {
            // A frame smaller than 3×3 document units is treated as a slip of the mouse and is not
            // stored.
            if (r.Width < 3 || r.Height < 3) { Flash("Обведите рамкой то, что скрыть"); return; }
            // Frames are kept per page index until applied or reset; the first frame on a page
            // creates its list.
            if (!redact.TryGetValue(i, out var list)) redact[i] = list = new List<RectangleF>();
            list.Add(r);
            PaintOverlays();
            UpdateEditOpts();
        }
    }

    /// <summary>
    /// Removes the placement preview from its page layer if that page still exists, then marks that
    /// no preview is shown.
    /// </summary>
    void HideGhost()
    {
        if (ghost != null && ghostPage >= 0 && ghostPage < slots.Count)
            SlotLayer(ghostPage).Children.Remove(ghost);
        ghost = null; ghostPage = -1;
    }

    /// <summary>
    /// Returns a completed task so it fits the Func&lt;Task&gt; shape that the tool buttons expect.
    /// The tool switch itself runs inside SetTool.
    /// </summary>
    Task StartTool(ETool t)
    {
        string? hint = t switch
        {
            ETool.Text => "Добавить текст: щёлкните по листу там, где начать строку",
            ETool.Line => "Править текст: щёлкните по строке — она откроется для правки тем же шрифтом",
            ETool.Mark => "Пометки: обведите текст рамкой",
            ETool.Note => "Заметка: щёлкните по листу там, где поставить стикер",
            ETool.Erase => "Убрать пометку: щёлкните по выделению, подчёркиванию или заметке",
            ETool.Redact => "Скрыть данные: обведите рамками, что убрать, или нажмите «Найти данные…»",
            _ => null,
        };
        SetTool(t, hint);
        return Task.CompletedTask;
    }

    async Task AddTextAt(int i, PointF pt)
    {
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MinWidth = 420,
            Watermark = "Текст — можно в несколько строк" };
        var sizes = new[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "36" };
        // A stored size missing from the list makes IndexOf return −1, and Math.Max turns that
        // into the first entry.
        var size = Combo(sizes, Math.Max(0, Array.IndexOf(sizes, PdfEditor.Cfg.Get("ЛинуксТекстРазмер", "12"))));
        var colors = new[] { "Чёрный", "Синий", "Красный" };
        var cols = new[] { System.Drawing.Color.Black, System.Drawing.Color.FromArgb(20, 60, 160), System.Drawing.Color.FromArgb(200, 32, 42) };
        // The stored index is clamped to 0..2 because there are three colours and three fonts.
        var color = Combo(colors, Math.Max(0, Math.Min(2, CI("ЛинуксТекстЦвет", 0))));
        var fonts = new[] { "Как Arial (без засечек)", "Как Times New Roman (с засечками)", "Как Courier New (моноширинный)" };
        var fams = new[] { "Arial", "Times New Roman", "Courier New" };
        var font = Combo(fonts, Math.Max(0, Math.Min(2, CI("ЛинуксТекстШрифт", 0))));
        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(box);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Dialogs.Caption("Размер"));
        row.Children.Add(size);
        row.Children.Add(Dialogs.Caption("Цвет"));
        row.Children.Add(color);
        form.Children.Add(row);
        form.Children.Add(font);
        // The validator keeps the dialog open while the text is blank, so text is non-null after
        // this line.
        if (!await Dialogs.Form(this, "Добавить текст", form, "Добавить", () =>
            string.IsNullOrWhiteSpace(box.Text) ? "Напишите текст" : null)) return;
        string text = box.Text!;
        // SelectedIndex can be −1 when nothing is picked; every lookup clamps it to 0.
        float sz = float.Parse(sizes[Math.Max(0, size.SelectedIndex)]);
        var c = cols[Math.Max(0, color.SelectedIndex)];
        string fam = fams[Math.Max(0, font.SelectedIndex)];
        PdfEditor.Cfg.Set("ЛинуксТекстРазмер", sizes[Math.Max(0, size.SelectedIndex)]);
        PdfEditor.Cfg.Set("ЛинуксТекстЦвет", Math.Max(0, color.SelectedIndex).ToString());
        PdfEditor.Cfg.Set("ЛинуксТекстШрифт", Math.Max(0, font.SelectedIndex).ToString());
        string? used = null;
        // AddText returns the font actually used, and it is shown only when the edit succeeded.
        if (await Edit(d => { used = d.AddText(i, pt, text, sz, c, fam); return i; }, "Текст добавлен") && used != null)
            Flash($"Текст добавлен (шрифт {used}) · Ctrl+Z — отменить");
    }

    async Task EditLineAt(int i, PointF pt)
    {
        var d = doc;
        List<PdfEditor.PObj>? line = null;
        string? txt = null;
        // The hit test is a 2×2 square around the click and runs through pdf.Run. line and txt are
        // read only after it finishes.
        await pdf.Run(() =>
        {
            line = d.LineAt(i, new RectangleF(pt.X - 1, pt.Y - 1, 2, 2));
            if (line != null) txt = d.LineText(i, line);
            return 0;
        });
        if (line == null || txt == null)
        {
            await Dialogs.Message(this, "Править текст",
                "Здесь нет обычного текста. Щёлкните точно по строке.\n\nЕсли документ — скан (картинка), его текст правится после распознавания: эта функция появится в следующем обновлении Linux-версии.");
            return;
        }
        var box = new TextBox { Text = txt, MinWidth = 480 };
        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(box);
        form.Children.Add(Dialogs.Caption("Строка заменится тем же шрифтом. Если в шрифте файла нет нужных букв — похожим шрифтом системы.", true));
        if (!await Dialogs.Form(this, "Править строку", form, "Заменить", null)) return;
        string neu = box.Text ?? "";
        // Unchanged text makes no edit and leaves no undo step.
        if (neu == txt) return;
        await Edit(dd =>
        {
            // TryReplaceLine is tried first. If it refuses, ReplaceTextLine runs with false, and
            // only if that throws is it run again with true.
            if (!dd.TryReplaceLine(i, line!, neu))
            {
                try { dd.ReplaceTextLine(i, line!, neu, false); }
                catch { dd.ReplaceTextLine(i, line!, neu, true); }
            }
            return i;
        }, "Строка исправлена");
    }

    async Task FindReplace()
    {
        var q = new TextBox { Watermark = "Что найти", MinWidth = 420 };
        var r = new TextBox { Watermark = "Чем заменить (пусто — удалить)" };
        var form = new StackPanel { Spacing = 6 };
        form.Children.Add(Dialogs.Caption("Найти"));
        form.Children.Add(q);
        form.Children.Add(Dialogs.Caption("Заменить на"));
        form.Children.Add(r);
        form.Children.Add(Dialogs.Caption("Меняется обычный текст во всём документе, тем же шрифтом. Регистр букв не важен. Сканы не меняются.", true));
        if (!await Dialogs.Form(this, "Найти и заменить", form, "Заменить все", () =>
            string.IsNullOrWhiteSpace(q.Text) ? "Напишите, что найти" : null)) return;
        // The query is normalised the same way ReplaceAll compares page text. repl is used as
        // typed, and an empty repl deletes the match.
        string find = PdfEditor.PageText.Norm(q.Text!).Trim();
        string repl = r.Text ?? "";
        // n[0] counts replaced lines and n[1] counts skipped matches; the lambda fills both for
        // the messages below.
        int[] n = new[] { 0, 0 };
        int cp = CurrentPage();
        // With no replaced lines the lambda throws NoChange, so the edit fails. cp keeps the view
        // on the page the user was reading.
        var ok = await Edit(d => { ReplaceAll(d, find, repl, n); if (n[0] == 0) throw new NoChange(); return cp; }, "Текст заменён");
        string note = n[1] > 0 ? $"\n\nПропущено: {n[1]} — скан или строка, которую нельзя безопасно заменить." : "";
        // A failed edit with nothing replaced gets one of two messages: "not replaced" if matches
        // were skipped, or "not found".
        if (!ok && n[0] == 0)
            await Dialogs.Message(this, "Найти и заменить", (n[1] > 0 ? "Не заменено." : $"«{q.Text!.Trim()}» в обычном тексте не найдено.") + note);
        else if (ok)
            await Dialogs.Message(this, "Найти и заменить", $"Заменено строк: {n[0]}." + note + "\n\nОтменить — Ctrl+Z.");
    }

    /// <summary>Заменить каждое вхождение внутри каждой строки, где встретилось слово</summary>
    static void ReplaceAll(PdfEditor.PdfDoc d, string q, string repl, int[] n)
    {
        // Every page is searched, from the last page to the first.
        for (int i = d.Count - 1; i >= 0; i--)
        {
            var page = d.GetText(i);
            string low = page.Low;
            var done = new Dictionary<int, List<PdfEditor.PObj>>();
            var order = new List<int>();
            int from = 0;
            // Search positions come from the lowercased page text, and Rects turns a character
            // span into on-page boxes. Their union locates the line that holds the match.
            while (from <= low.Length - q.Length)
            {
                int at = low.IndexOf(q, from, StringComparison.Ordinal);
                if (at < 0) break;
                var rects = page.Rects(at, at + q.Length);
                from = at + q.Length;
                // A match with no boxes or no line found counts as skipped; the search goes on
                // after it.
                if (rects.Count == 0) { n[1]++; continue; }
                var box = rects[0];
                for (int j = 1; j < rects.Count; j++) box = RectangleF.Union(box, rects[j]);
                var line = d.LineAt(i, box);
                if (line == null) { n[1]++; continue; }
                // A line is keyed by the index of its first object. Later matches in the same line
                // are left to ReplaceEvery, which replaces all of them at once.
                int key = line[0].Index;
                if (done.ContainsKey(key)) continue;              // в одной строке два совпадения
                done[key] = line;
                order.Add(key);
            }
            // Lines are rewritten in descending key order, from the end of the page.
            order.Sort();
            order.Reverse();                                      // с конца листа
            foreach (int key in order)
            {
                var line = done[key];
                string old = d.LineText(i, line);
                string? neu = ReplaceEvery(old, q, repl);
                // A line whose text cannot be rebuilt, or that TryReplaceLine refuses, counts as
                // skipped rather than failing the whole run.
                if (neu == null || !d.TryReplaceLine(i, line, neu)) { n[1]++; continue; }
                n[0]++;
            }
        }
    }

    /// <summary>
    /// Builds the new line text, or returns null when there is nothing to do or when positions
    /// would not line up.
    /// </summary>
    static string? ReplaceEvery(string line, string q, string repl)
    {
        if (line == null || q.Length == 0) return null;
        var n = PdfEditor.PageText.Norm(line);
        // Matches are found in the normalised copy but copied from the original, so both must have
        // the same length for the indices to agree.
        if (n.Length != line.Length) return null;
        var sb = new System.Text.StringBuilder();
        int from = 0, cnt = 0;
        while (true)
        {
            int at = n.IndexOf(q, from, StringComparison.Ordinal);
            if (at < 0) break;
            // Text between matches comes from the original line, so it keeps its own letters: "ab
            // AB" with q "ab" matched twice in the normalised copy and repl "x" gives "x x".
            sb.Append(line, from, at - from).Append(repl);
            from = at + q.Length;
            cnt++;
        }
        if (cnt == 0) return null;
        sb.Append(line, from, line.Length - from);
        return sb.ToString();
    }

    System.Drawing.Color MarkColor()
        => markKind == 0 ? PdfEditor.Marks.Colors[markColor] : PdfEditor.Marks.LineColors[markColor];

    async Task AddMarks(int i, RectangleF r)
    {
        var c = MarkColor();
        // Kinds maps the chosen option to the kind code passed to AddHighlight, and KindNames
        // gives its label.
        int kind = PdfEditor.Marks.Kinds[markKind];
        await Edit(d =>
        {
            var rects = TextRects(d, i, r);
            // A frame that covers no text and is too small for the fallback throws NoChange, so
            // nothing is recorded.
            if (rects.Count == 0) throw new NoChange();
            d.AddHighlight(i, rects, c, kind);
            return i;
        }, PdfEditor.Marks.KindNames[markKind] == "Выделить" ? "Выделено маркером"
            : markKind == 1 ? "Подчёркнуто" : "Зачёркнуто");
    }

    /// <summary>
    /// Turns a frame into one rectangle per run of text inside it, so marks follow the lines rather
    /// than the whole frame.
    /// </summary>
    static List<RectangleF> TextRects(PdfEditor.PdfDoc d, int i, RectangleF r)
    {
        var text = d.GetText(i);
        // строки листа, повёрнутого набок, идут по экрану сверху вниз: собираем их, положив лист на бок
        bool side = d.Sideways(i, r);
        // For a sideways page, X and Y are swapped for every box and for the frame. The grouping
        // below always works along lines, and the results are swapped back at the end.
        Func<RectangleF, RectangleF> turn = b => side ? new RectangleF(b.Y, b.X, b.Height, b.Width) : b;
        r = turn(r);
        var list = new List<RectangleF>();
        for (int k = 0; k < text.Box.Length; k++)
        {
            var box = turn(text.Box[k]);
            if (box.Width <= 0 || box.Height <= 0) continue;
            float cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
            // A glyph box is included only when its centre lies inside the frame.
            if (cx < r.Left || cx > r.Right || cy < r.Top || cy > r.Bottom) continue;
            // A box joins a run when their vertical centres differ by less than half the taller
            // height, and the gap is under three box heights. With height 10 and a run ending at x
            // = 100, a box starting at 125 joins it.
            int into = list.FindIndex(L => Math.Abs(L.Y + L.Height / 2 - cy) < Math.Max(L.Height, box.Height) * 0.5f
                && box.X - L.Right < box.Height * 3 && L.X - box.Right < box.Height * 3);
            if (into < 0) list.Add(box);
            else list[into] = RectangleF.Union(list[into], box);
        }
        // When the frame holds no text but is larger than 4×3, the frame itself is marked.
        if (list.Count == 0 && r.Width > 4 && r.Height > 3) list.Add(r);
        return list.Select(turn).ToList();
    }

    async Task NoteAt(int i, PointF pt)
    {
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MinWidth = 400,
            Watermark = "Текст заметки" };
        if (!await Dialogs.Form(this, "Заметка", box, "Поставить",
            () => string.IsNullOrWhiteSpace(box.Text) ? "Напишите текст заметки" : null)) return;
        string text = box.Text!;
        await Edit(d => { d.AddNote(i, pt, text); return i; }, "Заметка поставлена");
    }

    async Task EraseAt(int i, PointF pt)
    {
        bool done = await Edit(d =>
        {
            // A note under the click takes priority; a highlight or line mark is removed only when
            // there is no note there.
            int n = d.NoteAt(i, pt);
            if (n >= 0) { d.DeleteNote(i, n); return i; }
            if (!d.RemoveMarkAt(i, pt)) throw new NoChange();
            return i;
        }, "Пометка убрана");
        // false from Edit covers the NoChange case here, when nothing was under the click.
        if (!done) Flash("Здесь нет пометки или заметки");
    }
}
