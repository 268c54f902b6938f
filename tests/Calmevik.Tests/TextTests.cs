/*
 * Tests text editing. The cases are adding text from a dialog, replacing a line in place, find and
 * replace across pages, page numbering, an invisible OCR text layer, finding the line under a
 * point, glyph checks when reusing a page's own font, and adding text on rotated pages. Window
 * tests drive dialogs and save through the Save command, while the other tests call PdfDoc
 * directly. Results are read back through GetText boxes in screen points, with text normalised as
 * the program searches it, and through pdftotext on the saved file. Raw writes tiny hand-made PDFs
 * when a test needs exact content operators or font widths.
 */
using System.Drawing;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

public class TextTests
{
    /// <summary>Текст сохранённого файла, как его читает pdftotext (poppler-utils).</summary>
    static string PdfToText(string path, int page = 0)
    {
        // pdftotext counts pages from 1, the -f and -l options select one page, and "-" sends the
        // text to standard output.
        return TestPdf.Sh("pdftotext", "-f", (page + 1).ToString(), "-l", (page + 1).ToString(), path, "-").text;
    }

    /// <summary>
    /// Saves and waits for the window to settle before anything reads the file.
    /// </summary>
    static async Task Save(Win w) { await w.Run("Save", false); await w.Settle(); }

    /// <summary>Следующий диалог окна после prev.</summary>
    static async Task<Window> Next(Win w, Window prev)
    {
        await Win.Until(() => w.W.OwnedWindows.Any(x => x != prev && x.IsVisible));
        // Returns the last owned window other than prev, after first waiting for one to be
        // visible.
        return w.W.OwnedWindows.Last(x => x != prev);
    }

    /// <summary>Рамка первого символа строки s на листе; текст сравнивается, как его ищет программа (PageText.Norm).</summary>
    static RectangleF BoxOf(PdfDoc d, int page, string s)
    {
        var t = d.GetText(page);
        int at = PageText.Norm(t.Text).IndexOf(PageText.Norm(s), StringComparison.Ordinal);
        Assert.True(at >= 0, "нет «" + s + "» в «" + t.Text + "»");
        return t.Box[at];
    }

    [AvaloniaFact]
    public async Task AddTextThroughDialogIsExtractableAndUndoes()
    {
        var f = TestPdf.Save("add.pdf", new Pg(595, 842, 0, "Исходная строка"));
        var w = await Win.Opened(f);
        // Expects the text to start near the click point (100, 300) in screen points.
        var run = w.Run("AddTextAt", 0, new PointF(100, 300));
        var dlg = await w.Dialog();
        Win.All<TextBox>(dlg).First().Text = "Привет, мир\nВторая строка";
        // Index 2 of the second combo box is the red entry; its red component is checked below as
        // 200.
        Win.All<ComboBox>(dlg).ElementAt(1).SelectedIndex = 2;              // красный
        await Win.Press(dlg, "Добавить");
        await run;
        await w.Settle();
        var b = BoxOf(w.Doc, 0, "Привет");
        Assert.InRange(b.X, 99, 104);
        Assert.InRange(b.Y, 299, 306);
        // A tiny rectangle just inside the first glyph picks the line object there.
        var o = w.Doc.LineAt(0, new RectangleF(b.X + 1, b.Y + 2, 2, 2))[0];
        Assert.Equal((200, 12f), (o.Color.R, o.Size));                      // цвет и размер из диалога
        Assert.True(BoxOf(w.Doc, 0, "Вторая").Y > b.Bottom);               // вторая строка ниже первой
        await Save(w);
        Assert.Contains("Привет, мир\nВторая строка", PdfToText(f));
        await w.Run("Undo");
        await w.Settle();
        Assert.DoesNotContain("Привет", w.Doc.GetText(0).Text);
    }

    [AvaloniaFact]
    public async Task EditLineReplacesInPlace()
    {
        var f = TestPdf.Save("edit.pdf", new Pg(595, 842, 0, "Первая строка", "Вторая строка", "Третья строка"));
        var w = await Win.Opened(f);
        var before = BoxOf(w.Doc, 0, "Вторая");
        // Clicking mid-height, 20 pt right of the line's start, selects that line, and the dialog
        // opens prefilled with its text.
        var run = w.Run("EditLineAt", 0, new PointF(before.X + 20, before.Y + before.Height / 2));
        var dlg = await w.Dialog();
        var box = Win.All<TextBox>(dlg).First();
        Assert.Equal("Вторая строка", box.Text);
        box.Text = "Вторая исправлена";
        await Win.Press(dlg, "Заменить");
        await run;
        await w.Settle();
        var after = BoxOf(w.Doc, 0, "Вторая исправлена");
        // The replacement must keep the line's start within half a point of the old one.
        Assert.True(Math.Abs(after.X - before.X) < 0.5 && Math.Abs(after.Y - before.Y) < 0.5, before + " → " + after);
        await Save(w);
        // The whole page text must be the three lines in order, so nothing of the old line is
        // left.
        Assert.Matches("^Первая строка\\s+Вторая исправлена\\s+Третья строка\\s*$", PdfToText(f));
    }

    [AvaloniaFact]
    public async Task FindReplaceCountsAndSaysNotFound()
    {
        var f = TestPdf.Save("find.pdf", new Pg(595, 842, 0, "Кот и кот", "Пёс"), new Pg(595, 842, 0, "Мой КОТ"));
        var w = await Win.Opened(f);
        var run = w.Run("FindReplace");
        var dlg = await w.Dialog();
        var boxes = Win.All<TextBox>(dlg).ToList();
        boxes[0].Text = "кот";
        boxes[1].Text = "лис";
        await Win.Press(dlg, "Заменить все");
        var msg = await Next(w, dlg);
        // Lines are counted, not matches: "Кот и кот" is one line with two matches and "Мой КОТ"
        // is the other. Matching ignores case, and the replacement is written exactly as typed.
        Assert.Contains("Заменено строк: 2.", Win.Texts(msg));
        await Win.Press(msg, "Понятно");
        await run;
        await Save(w);
        Assert.Contains("лис и лис", PdfToText(f, 0));
        Assert.Contains("Мой лис", PdfToText(f, 1));

        run = w.Run("FindReplace");
        dlg = await w.Dialog();
        Win.All<TextBox>(dlg).First().Text = "жираф";
        await Win.Press(dlg, "Заменить все");
        msg = await Next(w, dlg);
        Assert.Contains("«жираф» в обычном тексте не найдено.", Win.Texts(msg));
        await Win.Press(msg, "Понятно");
        await run;
    }

    [AvaloniaFact]
    public async Task NumberPagesDrawsChosenFormatAndPlace()
    {
        var f = TestPdf.Save("num.pdf", new Pg(595, 842, 0, "Один"), new Pg(842, 595, 90, "Два"));
        var w = await Win.Opened(f);
        var run = w.Run("NumberPages");
        var dlg = await w.Dialog();
        var combos = Win.All<ComboBox>(dlg).ToList();
        combos[0].SelectedIndex = 2;                                         // «Страница 1 из 9»
        combos[1].SelectedIndex = 4;                                         // внизу по центру
        var boxes = Win.All<TextBox>(dlg).ToList();
        boxes[0].Text = "40";
        await Win.Press(dlg, "Пронумеровать");
        // 40 is outside 6 to 36, so the press keeps the dialog open with the message, and the same
        // box is then corrected.
        Assert.Contains("Размер — от 6 до 36 пт", Win.Texts(dlg));           // проверка поля держит диалог
        boxes[0].Text = "12";
        await Win.Press(dlg, "Пронумеровать");
        await run;
        await w.Settle();
        // The chosen format and position are stored in Cfg as combo-box indices.
        Assert.Equal("2", Cfg.Get("НумерацияВид", ""));
        Assert.Equal("4", Cfg.Get("НумерацияМесто", ""));
        for (int i = 0; i < 2; i++)
        {
            var size = w.Doc.Pages[i];
            var b = BoxOf(w.Doc, i, "Страница " + (i + 1) + " из 2");
            // The bottom margin is 10 mm: 10 × 72 / 25.4 ≈ 28.3 pt. The number's bottom must lie
            // within 12 pt above size.Height − 28.3.
            Assert.InRange(b.Bottom, size.Height - 10 * 72 / 25.4f - 12, size.Height - 10 * 72 / 25.4f);
            Assert.InRange(b.X, size.Width / 2 - 60, size.Width / 2 - 30);   // по центру: «Страница 1 из 2» ≈ 90 пт
        }
        await Save(w);
        Assert.Contains("Страница 1 из 2", PdfToText(f, 0));
        Assert.Contains("Страница 2 из 2", PdfToText(f, 1));
    }

    [Fact]
    public void OcrLayerIsInvisibleExtractableTextAtTheBoxes()
    {
        var f = TestPdf.Save("ocr.pdf", new Pg(600, 800, 0));
        using (var d = new PdfDoc(f))
        {
            // The OCR words come with boxes in screen points.
            d.AddOcrLayer(0, new List<OcrWord>
            {
                new OcrWord { Text = "Договор", Box = new RectangleF(100, 200, 80, 16) },
                new OcrWord { Text = "поставки", Box = new RectangleF(190, 200, 90, 16) },
            });
            var b = BoxOf(d, 0, "Договор");
            Assert.InRange(b.X, 98, 104);
            Assert.InRange(b.Y + b.Height / 2, 200, 216);
            var t = d.GetText(0);
            int k = t.Text.IndexOf("поставки");
            // k + 7 is the last of the eight letters in "поставки". Its right edge must come near
            // 280, the box's right edge (190 + 90).
            Assert.InRange(t.Box[k + 7].Right, 270, 283);                   // слово растянуто на свою рамку
            // Every other pixel of a small render must be pure white in green, which shows the
            // layer draws nothing visible.
            using var bmp = d.Render(0, 120, 160);
            for (int y = 0; y < 160; y += 2)
                for (int x = 0; x < 120; x += 2)
                    Assert.Equal(255, bmp.GetPixel(x, y).G);                 // ничего не нарисовано
            // The two words must come out of pdftotext joined by a space.
            PdfDoc.WriteFileSafe(f, d.ToFileBytes());
        }
        Assert.Contains("Договор поставки", PdfToText(f));
    }

    [Fact]
    public void LineAtPicksOnlyTheLineUnderThePoint()
    {
        // в одной строке два объекта (Tj, Td, Tj), над и под ней — другие строки
        var f = Raw("line.pdf", "BT /F1 14 Tf 40 160 Td (Top line) Tj ET BT /F1 14 Tf 40 130 Td (Left) Tj 30 0 Td (right) Tj ET BT /F1 14 Tf 40 100 Td (Bottom) Tj ET");
        using var d = new PdfDoc(f);
        var mid = BoxOf(d, 0, "Left");
        var line = d.LineAt(0, new RectangleF(mid.X + 2, mid.Y + 2, 2, 2));
        Assert.Equal(2, line.Count);
        Assert.Equal("Left right", d.LineText(0, line));
        // The whole new line goes into the first object and the second object is removed, so the
        // next lookup finds one object.
        Assert.True(d.TryReplaceLine(0, line, "Left word"));               // вся строка — в первый объект
        line = d.LineAt(0, new RectangleF(mid.X + 2, mid.Y + 2, 2, 2));
        Assert.Equal((1, "Left word"), (line.Count, d.LineText(0, line)));
        // 6 pt below the middle line falls in the gap before the bottom line, which is 30 pt
        // lower, and there no line is found.
        Assert.Null(d.LineAt(0, new RectangleF(mid.X, mid.Bottom + 6, 2, 2))); // между строками — ничего
        var other = d.LineAt(0, new RectangleF(mid.X + 2, BoxOf(d, 0, "Bottom").Y + 3, 2, 2));
        Assert.Equal("Bottom", d.LineText(0, other));
    }

    [Fact]
    public void FontWithoutLettersRefusesAndSystemFontReplaces()
    {
        // как подмножество шрифта: ширины есть только у напечатанных букв
        string widths = string.Join(" ", Enumerable.Range(32, 88).Select(c => "Helo wrd".Contains((char)c) ? "556" : "0"));
        var f = Raw("glyphs.pdf", "BT /F1 14 Tf 40 100 Td (Hello world) Tj ET", "/FirstChar 32/LastChar 119/Widths[" + widths + "]");
        using var d = new PdfDoc(f);
        var at = BoxOf(d, 0, "Hello");
        var line = d.LineAt(0, new RectangleF(at.X + 2, at.Y + 2, 2, 2));
        // A refusal must leave the page unchanged, as the StartsWith check below shows.
        Assert.False(d.TryReplaceLine(0, line, "Привет"));                 // кириллицы в шрифте нет
        Assert.False(d.TryReplaceLine(0, line, "Hello Zed"));              // Z в файле не напечатана
        Assert.StartsWith("Hello world", d.GetText(0).Text);              // лист не тронут
        Assert.True(d.TryReplaceLine(0, line, "Hello word"));
        Assert.StartsWith("Hello word", d.GetText(0).Text);
        line = d.LineAt(0, new RectangleF(at.X + 2, at.Y + 2, 2, 2));
        // With false, ReplaceTextLine replaces the line even though the page's font lacks the
        // letters. The new text must land at the old line's start and baseline.
        d.ReplaceTextLine(0, line, "Привет", false);
        var now = BoxOf(d, 0, "Привет");
        Assert.True(Math.Abs(now.X - at.X) < 1.5 && Math.Abs(now.Bottom - at.Bottom) < 2, at + " → " + now);
        Assert.DoesNotContain("Hello", d.GetText(0).Text);
    }

    [Fact]
    public void TextOnRotatedPageLandsWhereClickedAndSharesTheFont()
    {
        // A landscape page rotated 90 and a portrait page rotated 270; on both, the text must
        // appear at the same screen point.
        var f = TestPdf.Save("rot.pdf", new Pg(842, 595, 90), new Pg(595, 842, 270));
        using var d = new PdfDoc(f);
        var size = new int[2];
        for (int i = 0; i < 2; i++)
        {
            d.AddText(i, new PointF(150, 120), "Поворот", 20, Color.Blue, "Times New Roman");
            var t = d.GetText(i);
            Assert.InRange(t.Box[0].X, 149, 156);
            Assert.InRange(t.Box[0].Y, 119, 130);
            // Character 1 must lie to the right of character 0 on the same baseline.
            Assert.True(t.Box[1].X > t.Box[0].Right - 1 && Math.Abs(t.Box[1].Bottom - t.Box[0].Bottom) < 1, "строка идёт вправо по экрану");
            // Records the byte size after each addition. The second page must reuse the font
            // embedded for the first, so the size grows by less than 20000 bytes.
            size[i] = d.ToBytes().Length;
        }
        Assert.True(size[1] - size[0] < 20000, "шрифт встроен второй раз: " + size[0] + " → " + size[1]);
    }

    /// <summary>PDF из одного листа 300×200 с этим содержимым; /F1 — Helvetica без встраивания (кириллицы нет).</summary>
    static string Raw(string name, string content, string font = "")
    {
        // The file has no xref section, so a reader must find its objects without one.
        string pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 200]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>endobj\n" +
            "4 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding" + font + ">>endobj\n" +
            $"5 0 obj<</Length {content.Length}>>stream\n{content}\nendstream endobj\ntrailer<</Root 1 0 R/Size 6>>\n%%EOF\n";
        Directory.CreateDirectory(TestPdf.Dir);
        string path = Path.Combine(TestPdf.Dir, name);
        File.WriteAllText(path, pdf);
        return path;
    }
}
