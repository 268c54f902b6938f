/*
 * Tests text marks (highlight, underline, strike-out) and notes, both through the headless Win
 * window and directly on PdfDoc. Saved files are checked by structure through qpdf: the file is
 * first rewritten so that only objects reachable from the root remain, then dumped as JSON.
 * Counting substrings such as "/Subtype" then counts the annotations. Rendered pixels confirm that
 * the marks also draw in the right place. Rotated and turned pages test the mapping from screen
 * rectangles to PDF space.
 */
using System.Drawing;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

public class MarksTests
{
    /// <summary>Объекты файла, до которых можно дойти от его корня, как их видит qpdf --json (строки Юникода — «u:…»).</summary>
    static string Json(string pdf)
    {
        // Rewriting through qpdf drops objects that are still in the file but no longer
        // referenced, so an annotation removed by Undo or erase is not counted.
        string live = pdf + ".qpdf";
        TestPdf.Sh("qpdf", pdf, live);
        return TestPdf.Sh("qpdf", "--json", live).text;
    }

    /// <summary>
    /// Splitting on a substring gives one more piece than there are non-overlapping matches:
    /// "a/Xb/X" split on "/X" gives 3 pieces, so the count is 2.
    /// </summary>
    static int Count(string s, string what) => s.Split(what).Length - 1;

    static async Task<string> Saved(Win w)
    {
        // The file on disk is read only after Save and Settle, so qpdf sees the saved state.
        await w.Run("Save", false);
        await w.Settle();
        return Json(w.Doc.Path);
    }

    /// <summary>Точек, близких к цвету c, в полосе листа (картинка poppler).</summary>
    static int Near(byte[] rgb, int width, Rectangle r, Color c)
    {
        int n = 0;
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
            {
                // The RGB buffer has three bytes per pixel, row-major, with no row padding; with
                // width 600, pixel (10,2) starts at (2*600+10)*3 = 3630.
                int o = (y * width + x) * 3;
                // A pixel is close when the summed absolute channel differences are under 60.
                if (Math.Abs(rgb[o] - c.R) + Math.Abs(rgb[o + 1] - c.G) + Math.Abs(rgb[o + 2] - c.B) < 60) n++;
            }
        return n;
    }

    [AvaloniaTheory]
    [InlineData(0, false)]
    [InlineData(90, false)]                            // лист повёрнут: строки идут по экрану сверху вниз
    [InlineData(0, true)]                              // строки повёрнуты содержимым: идут снизу вверх
    public async Task MarksOfEachKindAreSavedAsAnnotationsOthersDraw(int rot, bool turned)
    {
        string[] lines = { "Первая строка текста", "Вторая строка текста", "Третья строка текста" };
        // The turned case is a 400×600 page whose content is turned; the others are a 600×400 page
        // with page rotation rot.
        var f = TestPdf.Save($"marks{rot}{turned}.pdf", turned ? new Pg(400, 600, 0, lines) { Turned = true } : new Pg(600, 400, rot, lines));
        // экран неповёрнутого листа → этого листа
        Rectangle T(Rectangle a) => turned ? new Rectangle(a.Y, 600 - a.Right, a.Height, a.Width) : rot == 0 ? a : new Rectangle(400 - a.Bottom, a.X, a.Height, a.Width);
        // (1,0) when only the page carries a rotation, because the text still runs along PDF x;
        // (0,1) when the content itself is turned.
        double ex = turned ? 0 : 1, ey = turned ? 1 : 0;                                                 // ход строки в пространстве PDF
        var w = await Win.Opened(f);
        w.Call("Mark");
        for (int k = 0; k < 3; k++)
        {
            // Kind k goes on line k: the band at y 70+30k covers one text line, so kinds 0, 1 and
            // 2 land on the first, second and third lines, as the pixel checks below confirm.
            w.Set("markKind", k);
            w.Set("markColor", 1);
            await w.Run("AddMarks", 0, (RectangleF)T(new Rectangle(60, 70 + k * 30, 300, 20)));
        }
        var j = await Saved(w);
        Assert.Equal(1, Count(j, "\"/Subtype\": \"/Highlight\""));
        Assert.Equal(1, Count(j, "\"/Subtype\": \"/Underline\""));
        Assert.Equal(1, Count(j, "\"/Subtype\": \"/StrikeOut\""));
        Assert.Equal(3, Count(j, "\"/QuadPoints\""));
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(j, "\"/QuadPoints\": \\[([^\\]]*)\\]"))
        {
            // Parsed with the invariant culture because qpdf writes dot decimals.
            var v = m.Groups[1].Value.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(8, v.Length);                                                                   // одна рамка на строку
            // The first two corners, projected onto the line direction, must be over 100 pt apart,
            // so the quad's first edge runs along the text.
            Assert.True((v[2] - v[0]) * ex + (v[3] - v[1]) * ey > 100, m.Value);                        // углы по ходу строки
            // Corner 2, measured from corner 0 across the line direction, must lie more than 10 pt
            // to the lower side, so the first pair is the top edge and the quad has height.
            Assert.True((v[4] - v[0]) * ey - (v[5] - v[1]) * ex > 10, m.Value);                         // верх — над низом, не плоская
        }
        var png = FormTests.Ppm(f, out int pw, out _);
        // Rows 74–86 fall inside the first line's band (70–90), where kind 0 should paint its
        // green fill.
        Assert.True(Near(png, pw, T(new Rectangle(75, 74, 150, 12)), Color.FromArgb(190, 240, 180)) > 300);   // зелёное выделение
        // Rows 116–122 sit at the bottom of the second band (100–120), where an underline draws.
        Assert.True(Near(png, pw, T(new Rectangle(75, 116, 150, 6)), Marks.LineColors[1]) > 100);           // синяя черта под строкой
        // Rows 138–146 cross the middle of the third band (130–150), where a strike-out draws.
        Assert.True(Near(png, pw, T(new Rectangle(75, 138, 150, 8)), Marks.LineColors[1]) > 100);           // синяя черта по строке
        // Undo removes the last mark added, the strike-out; the resave must no longer reach it.
        await w.Run("Undo");
        await w.Settle();
        Assert.Equal(0, Count(await Saved(w), "\"/Subtype\": \"/StrikeOut\""));
    }

    [AvaloniaFact]
    public async Task NoteIsSavedWithItsTextAndEraseRemovesIt()
    {
        var f = TestPdf.Save("note.pdf", new Pg(600, 400, 0, "Строка"));
        var w = await Win.Opened(f);
        w.Call("Note");
        // Left unawaited because NoteAt waits on its text dialog, which the test fills and closes
        // first.
        var t = w.Run("NoteAt", 0, new PointF(400, 200));
        var dlg = await w.Dialog();
        Win.All<TextBox>(dlg).First().Text = "Проверить сумму";
        await Win.Press(dlg, "Поставить");
        await t;
        var j = await Saved(w);
        Assert.Equal(1, Count(j, "\"/Subtype\": \"/Text\""));
        // qpdf's JSON marks Unicode strings with the "u:" prefix.
        Assert.Contains("\"/Contents\": \"u:Проверить сумму\"", j);

        w.Call("RemoveHit");
        // (300,300) is far from the note at (400,200), so nothing is erased and the status text
        // says so.
        await w.Run("EraseAt", 0, new PointF(300, 300));
        Assert.Equal("Здесь нет пометки или заметки", w.Get<TextBlock>("fileText").Text);
        // 10 pt right of and below the note's anchor point, which hits its icon.
        await w.Run("EraseAt", 0, new PointF(410, 210));
        Assert.Equal(0, Count(await Saved(w), "\"/Subtype\": \"/Text\""));
    }

    [Fact]
    public void NoteAtAndRemoveMarkAtHitOnlyWhatIsUnderThePoint()
    {
        // Лист повёрнут: экранные пункты не совпадают с пространством PDF.
        var f = TestPdf.Save("hits.pdf", new Pg(600, 400, 90, "Один", "Два", "Три"));
        using var d = new PdfDoc(f);
        var t = d.GetText(0);
        RectangleF Line(int k)
        {
            string word = new[] { "Один", "Два", "Три" }[k];
            // t.Box holds one rectangle per character of t.Text; the word's box is the union of
            // the rectangles from its first index over its length.
            return t.Box.Skip(t.Text.IndexOf(word)).Take(word.Length).Aggregate(RectangleF.Union);
        }
        RectangleF a = Line(0), c = Line(2);
        d.AddHighlight(0, new List<RectangleF> { a, c }, Color.Yellow, 9);       // одна пометка на строках 1 и 3
        d.AddNote(0, new PointF(50, 500), "заметка");
        // 400×600 is the on-screen size of the 600×400 page turned 90°, so render pixels match
        // screen points.
        var img = d.Render(0, 400, 600);
        int yellow = 0;
        for (int x = (int)a.Left; x < a.Right; x++)
            for (int y = (int)a.Top; y < a.Bottom; y++)
                if (img.GetPixel(x, y) is var px && px.R > 200 && px.G > 200 && px.B < 220) yellow++;
        Assert.True(yellow > a.Width * a.Height / 3, yellow.ToString());          // жёлтое — там, где текст на экране

        PointF Mid(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
        Assert.Equal(-1, d.NoteAt(0, Mid(a)));                                     // пометка — не заметка
        // (80,530) is 30 pt from the note's anchor (50,500), too far to count as a hit; (60,510)
        // is 10 pt away and hits.
        Assert.Equal(-1, d.NoteAt(0, new PointF(80, 530)));                       // рядом со значком
        int n = d.NoteAt(0, new PointF(60, 510));
        Assert.True(n >= 0);
        Assert.False(d.RemoveMarkAt(0, new PointF(60, 510)));                      // заметка — не пометка
        Assert.False(d.RemoveMarkAt(0, Mid(Line(1))));                             // между строками пометки, внутри её Rect
        // A hit on either quad removes the whole annotation, so the first line's quad is gone too.
        Assert.True(d.RemoveMarkAt(0, Mid(c)));
        Assert.False(d.RemoveMarkAt(0, Mid(a)));                                  // вся пометка ушла
        // Deletes by the index NoteAt returns; afterwards the same point finds nothing.
        d.DeleteNote(0, d.NoteAt(0, new PointF(60, 510)));
        Assert.Equal(-1, d.NoteAt(0, new PointF(60, 510)));
    }
}
