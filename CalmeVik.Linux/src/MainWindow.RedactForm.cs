/*
 * Implements four window editing modes: finding personal data and turning it into redaction
 * frames, permanently redacting framed areas, filling PDF form fields, and stamping a bitmap on
 * one or all pages. Search hits and hand-drawn frames share the per-page redact dictionary, which
 * ApplyRedact passes to the document through Edit and then clears. Form mode starts with
 * StartForm, which snapshots the document for undo; mouse, key and text handlers then forward
 * input to the PDF thread through pdf.Run and re-render formPage, and FormExit commits the field.
 * BeginPlace stores the bitmap in place* fields that PlaceAt reads on the next click.
 */
using System;
using System.Collections.Concurrent;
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
using Avalonia.Threading;
using PdfEditor;

namespace CalmeVik.Linux
{
    internal sealed partial class MainWindow : Window
    {
        /* --- Найти данные --- */
        private async Task RedactFindDialog()
        {
            // One checkbox per entry of RedactFind.Names, in the same order, so the boolean array
            // built from them later lines up index by index with those names.
            var checks = Enumerable.ToList(Enumerable.Select(RedactFind.Names, n =>
                new CheckBox { Content = n, IsChecked = true }));
            var own = new TextBox { Watermark = "Своё слово или фраза — например, фамилия (можно не писать)" };
            var panel = new StackPanel { Spacing = 4, MinWidth = 420 };
            panel.Children.Add(Dialogs.Caption("Что искать в тексте документа:", false));
            foreach (var c in checks) panel.Children.Add(c);
            panel.Children.Add(own);
            panel.Children.Add(Dialogs.Caption(
                "Сканы без распознанного текста не просматриваются — на них обведите данные рамкой вручную.", true));
            if (!await Dialogs.Form(this, "Найти данные", panel, "Найти")) return;

            var kinds = checks.Select(c => c.IsChecked == true).ToArray();
            // An empty box gives a null or empty Text; it is normalised to "" so Find always
            // receives a string.
            var word = own.Text ?? "";
            // The current document is captured once so the background search works on the document
            // that was open when the search started.
            var d = doc;
            var (hits, fail, cancelled) = await Busy.Run(this, pdf, "Найти данные", "Ищу…",
                b => RedactFind.Find(d, kinds, word, (a, t) => b.Step(a, t)));
            if (cancelled) return;
            if (fail != null)
            {
                Log.Error("поиск данных", fail);
                await Dialogs.Message(this, "Поиск не выполнен", fail.Message);
                return;
            }
            // A null result is treated as zero hits, so the "nothing found" message also covers
            // it.
            hits = hits ?? new List<RedactFind.Hit>();
            if (hits.Count == 0) { await Dialogs.Message(this, "Найти данные", "Ничего не найдено."); return; }

            // The hb list is parallel to hits: hb[i] decides whether hits[i] becomes frames.
            var hb = hits.Select(h => new CheckBox { Content = h.ToString(), IsChecked = true }).ToList();
            var list = new StackPanel { Spacing = 2 };
            foreach (var h in hb) list.Children.Add(h);
            var p2 = new StackPanel { Spacing = 6, MinWidth = 480 };
            p2.Children.Add(Dialogs.Caption("Найдено: " + hits.Count +
                ". Снимите галочки с того, что оставить.", false));
            p2.Children.Add(new ScrollViewer { Content = list, MaxHeight = 380 });
            if (!await Dialogs.Form(this, "Найти данные", p2, "Обвести рамками")) return;

            // n counts checked hits; first tracks the lowest page among them and stays -1 if every
            // box was unchecked.
            int n = 0, first = -1;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hb[i].IsChecked != true) continue;
                var h = hits[i];
                List<RectangleF> ls;
                // Frames are appended to any already on that page, so earlier hand-drawn frames
                // are kept.
                if (!redact.TryGetValue(h.Page, out ls)) redact[h.Page] = ls = new List<RectangleF>();
                ls.AddRange(h.Rects);
                n++;
                if (first < 0 || h.Page < first) first = h.Page;
            }
            if (tool != ETool.Redact) SetTool(ETool.Redact,
                "Скрыть данные: проверьте рамки и нажмите «Закрасить и удалить»");
            PaintOverlays();
            UpdateEditOpts();
            // Jumps to the earliest page with new frames, e.g. checked hits on pages 4 and 2 lead
            // to page 2; nothing moves when none were checked.
            if (first >= 0) GoTo(first);
            Flash("Обведено: " + n + ". Проверьте и нажмите «Закрасить и удалить»");
        }

        private async Task ApplyRedact()
        {
            // Counts frames across all pages; this total appears in the confirmation text.
            int n = Enumerable.Sum(redact.Values, l => l.Count);
            if (n == 0) { Flash("Сначала обведите рамкой, что скрыть"); return; }
            // Any answer other than the first button, "Закрасить и удалить", cancels without
            // changing anything.
            if (await Dialogs.Ask3(this, "Скрыть данные",
                    "Текст, картинки и сканы под рамками (" + n + ") будут удалены из файла "
                    + "навсегда — не просто закрыты плашкой.\n\nДо сохранения можно отменить: Ctrl+Z.",
                    "Закрасить и удалить", "Не сейчас") != 1) return;

            // A copy of every page's frame list is handed to the document, so clearing redact
            // afterwards cannot touch the data being redacted.
            var by = Enumerable.ToDictionary(redact, kv => kv.Key, kv => Enumerable.ToList(kv.Value));
            PdfDoc.RedactResult res = null;
            // The lambda returns the lowest page that holds frames. The keys cannot be empty here
            // because n > 0 means at least one list has entries.
            if (!await Edit(d => { res = d.RedactChecked(by, System.Drawing.Color.Black); return Enumerable.Min(by.Keys); },
                "Данные скрыты", true)) return;

            // Frames are cleared only after Edit succeeds; a failed or cancelled edit leaves them
            // in place for another try.
            redact.Clear();
            PaintOverlays();
            UpdateEditOpts();
            /* Честно и подробно: что картинкой, что не проверилось, что осталось. */
            var lines = new List<string>();
            if (res != null)
            {
                // Page indexes are zero-based internally, so one is added before showing them;
                // index 0 is shown as page 1.
                if (res.AsImage.Count > 0)
                    lines.Add("Страницы " + string.Join(", ",
                        Enumerable.Select(res.AsImage, p => (p + 1).ToString())) +
                        " сохранены картинкой — иначе данные не удалялись надёжно.");
                if (res.FailPages.Count > 0)
                    lines.Add("Не удалось проверить страницы " + string.Join(", ",
                        Enumerable.Select(res.FailPages, p => (p + 1).ToString())) +
                        ". Посмотрите их глазами.");
                if (!string.IsNullOrEmpty(res.Left))
                    lines.Add("Под рамками осталось: " + res.Left +
                        (string.IsNullOrEmpty(res.Why) ? "" : " (" + res.Why + ")"));
            }
            if (lines.Count > 0)
                await Dialogs.Message(this, "Скрыть данные", string.Join("\n\n", lines));
            else
                Flash("Данные удалены из файла и проверены · сохраните документ");
        }
        /* --- Заполнить форму --- */
        private async Task StartForm()
        {
            var d = doc;
            // Without form fields the mode is not entered, and the user is pointed to the plain
            // text tool.
            if (!await pdf.Run(() => d.HasForm))
            { await Dialogs.Message(this, "Заполнить форму",
                 "В этом PDF нет полей формы.\n\n" +
                 "Чтобы вписать текст в обычный бланк, используйте «Добавить текст»."); return; }
            // The whole document is saved as bytes before any field changes, so one undo step
            // restores the state from before form filling, and the redo history no longer applies.
            var was = await pdf.Run(() => d.ToBytes());
            cur.Undo.Add(was); cur.Redo.Clear(); TrimUndo(cur);
            // -1 means no field page is active yet, so the key and text handlers ignore input
            // until a field is clicked.
            formPage = -1;
            SetTool(ETool.Form, "Заполнить форму: щёлкните по полю и печатайте; Tab — следующее поле");
        }
        private async Task FormMouse(int i, PointF pt, int kind, Keys mods)
        {
            var d = doc;
            formPage = i;                  // до ожидания: отпускание кнопки приходит, пока нажатие ещё в потоке PDF
            await pdf.Run(() => d.FormMouse(i, pt, kind, mods));
            d.Modified = true;
            RerenderPage(i);
        }
        /// Служебные клавиши при заполнении формы.
        /// Возвращает true — клавиша обработана здесь.
        private bool FormKeyDown(KeyEventArgs e)
        {
            // Returning false lets the key reach normal window handling whenever form filling is
            // not active on a page.
            if (tool != ETool.Form || formPage < 0 || doc == null) return false;
            if (e.Source is TextBox) return false;            // идёт правка подписи — не жуём
            var d = doc;
            var mods = ModsOf(e.KeyModifiers);
            bool ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
            // These tasks are started but not awaited, so the key is reported as handled at once
            // while the clipboard work continues.
            if (ctrl && e.Key == Key.V) { FormPasteAsync(d); return true; }
            if (ctrl && e.Key == Key.A) { FormRun(() => d.FormSelectAll()); return true; }
            if (ctrl && e.Key == Key.C) { FormCopyAsync(d); return true; }
            // Other Ctrl combinations are left to the window's shortcuts.
            if (ctrl) return false;
            // Only editing and navigation keys are turned into numeric codes for FormKey; any
            // other key yields 0 and is not consumed, so printable characters arrive through
            // OnFormText.
            int vk = e.Key == Key.Back ? 8 : e.Key == Key.Tab ? 9 : e.Key == Key.Enter ? 13
                : e.Key == Key.End ? 35 : e.Key == Key.Home ? 36 : e.Key == Key.Left ? 37
                : e.Key == Key.Up ? 38 : e.Key == Key.Right ? 39 : e.Key == Key.Down ? 40
                : e.Key == Key.Delete ? 46 : 0;
            if (vk == 0) return false;
            FormRun(() => d.FormKey(vk, mods));
            return true;
        }
        private async Task FormRun(Action a) { await pdf.Run(a); Rendered(); }
        private async Task FormPasteAsync(PdfDoc d)
        {
            string t = Clipboard != null ? await Clipboard.GetTextAsync() : null;
            if (!string.IsNullOrEmpty(t)) await FormRun(() => d.FormPaste(t));
        }
        private async Task FormCopyAsync(PdfDoc d)
        {
            string t = await pdf.Run(() => d.FormSelected());
            if (!string.IsNullOrEmpty(t) && Clipboard != null) await Clipboard.SetTextAsync(t);
        }
        private bool Rendered()
        {
            // Marks the document changed and redraws only the active form page; nothing happens
            // when no field page is active.
            if (formPage >= 0) { doc.Modified = true; RerenderPage(formPage); ShowState(); }
            return true;
        }
        /// Печать в поле формы.
        private async void OnFormText(object sender, TextInputEventArgs e)
        {
            if (tool != ETool.Form || formPage < 0 || doc == null
                || string.IsNullOrEmpty(e.Text) || e.Source is TextBox) return;
            // Marked handled before the await so the same text input is not processed again
            // elsewhere.
            e.Handled = true;
            var d = doc;
            string t = e.Text;
            await pdf.Run(() =>
            {
                foreach (char c in t)
                    if (!char.IsControl(c)) d.FormChar(c, Keys.None);
                return 0;
            });
            Rendered();
        }

        /* Закончить заполнение формы: зафиксировать введённое в поле. */
        private async Task FormExit()
        {
            var d = doc;
            // Commits the field being edited on the PDF thread before form mode is left; with no
            // document open, only the state is reset.
            if (d != null) await pdf.Run(() => { d.FormCommit(); return 0; });
            formPage = -1;
            if (cur != null) Refresh(-1);
        }
        /* --- вставить картинку / подпись --- */
        private void BeginPlace(System.Drawing.Bitmap bmp, SizeF size, string done, bool all, string hint)
        {
            SetTool(ETool.Place, hint);
            placeBmp = bmp; placeSize = size; placeDone = done; placeAll = all;
            // If conversion to an Avalonia bitmap fails, placeView becomes null and placement
            // continues with the original bitmap.
            try { placeView = ToAvalonia(bmp); } catch { placeView = null; }
        }
        private async Task PlaceAt(int i, PointF pt)
        {
            var bmp = placeBmp;
            if (bmp == null || doc == null) return;
            var size = placeSize; bool all = placeAll; var done = placeDone;
            // With all set, every page gets the bitmap; otherwise only the clicked page does.
            var pages = all ? Enumerable.ToList(Enumerable.Range(0, doc.Count)) : new List<int> { i };
            var s0 = doc.Pages[i];                 // отступ от ближнего угла считаем по этой странице
            // The rectangle is centred on the click point in page coordinates.
            var r = new RectangleF(pt.X - size.Width / 2f, pt.Y - size.Height / 2f,
                                   size.Width, size.Height);
            await Edit(d =>
            {
                foreach (var p in pages)
                {
                    var s = d.Pages[p]; float x = r.X, y = r.Y;
                    // If the rectangle's centre lies in the right half of the clicked page, its
                    // distance from the right edge is kept instead. Example: clicked page width
                    // 600, X 500, width 80 gives centre 540 > 300; on an 800-wide page x = 800 -
                    // (600 - 500) = 700.
                    if (r.X + r.Width / 2f > s0.Width / 2f) x = s.Width - (s0.Width - r.X);
                    if (r.Y + r.Height / 2f > s0.Height / 2f) y = s.Height - (s0.Height - r.Y);
                    // Clamps the position so the image stays on the page; if the image is wider
                    // than the page, Max brings x to 0.
                    x = Math.Max(0f, Math.Min(s.Width - r.Width, x));
                    y = Math.Max(0f, Math.Min(s.Height - r.Height, y));
                    d.PasteObj(p, new ObjClip { Type = 3, Bmp = bmp, Size = r.Size },
                               new RectangleF(x, y, r.Width, r.Height));
                }
                return i;
            }, pages.Count > 1 ? done + " на " + pages.Count + " стр." : done, true);
            SetTool(ETool.None, null);
        }

    }
}
