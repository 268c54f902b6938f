/*
 * Tests page operations. Rotate, delete and insert-blank run through the window, with the
 * selection in w.Cur.Sel and with undo and redo. Insert, Extract and Move run directly on PdfDoc.
 * Pages are identified by their text ("page1"…"page5") in the current order and by their size in
 * points.
 */
using System.Drawing;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

/// <summary>Страницы: повернуть, удалить, вставить, извлечь, переставить; отмена и повтор.</summary>
public class PagesTests
{
    static Pg[] Five() => Enumerable.Range(1, 5).Select(i => new Pg(595, 842, 0, "page" + i)).ToArray();

    /// <summary>
    /// Reads each page's trimmed text, so the array shows the current page order.
    /// </summary>
    static string[] Order(PdfDoc d) => Enumerable.Range(0, d.Count).Select(i => TestPdf.PageText(d, i).Trim()).ToArray();

    static Task<Win> Open(string name) => Win.Opened(TestPdf.Save(name, Five()));

    [AvaloniaFact]
    public async Task RotateSelectedThenUndoAndRedo()
    {
        var w = await Open("rot.pdf");
        // The selected indexes decide which pages RotatePages turns.
        w.Cur!.Sel.Add(0); w.Cur.Sel.Add(2);
        await w.Run("RotatePages", 90);
        await w.Settle();
        // A rotated page reports a swapped size, so 842×595 means it was turned.
        Assert.Equal(new SizeF(842, 595), w.Doc.Pages[0]);
        Assert.Equal(new SizeF(595, 842), w.Doc.Pages[1]);
        // Reopening from ToFileBytes shows the rotation is written into the file, not held only in
        // memory.
        using (var saved = new PdfDoc("x.pdf", w.Doc.ToFileBytes()))
            Assert.Equal(new SizeF(842, 595), saved.Pages[2]);

        // true undoes and false redoes.
        await w.Run("UndoRedo", true);
        Assert.Equal(new SizeF(595, 842), w.Doc.Pages[0]);
        await w.Run("UndoRedo", false);
        Assert.Equal(new SizeF(842, 595), w.Doc.Pages[2]);
        w.Cur.Sel.Add(2);
        await w.Run("RotatePages", 270);                 // 90 + 270 — снова стоит прямо
        await w.Settle();
        Assert.Equal(new SizeF(595, 842), w.Doc.Pages[2]);
    }

    [AvaloniaFact]
    public async Task DeleteAsksForSeveralAndRefusesAll()
    {
        var w = await Open("del.pdf");
        w.Cur!.Sel.Add(1); w.Cur.Sel.Add(3);
        // Deleting several pages opens a confirmation dialog, so the task is started before the
        // button is pressed.
        var t = w.Run("DeletePages");
        await Win.Press(await w.Dialog(), "Удалить");
        await t; await w.Settle();
        Assert.Equal(new[] { "page1", "page3", "page5" }, Order(w.Doc));

        foreach (var i in new[] { 0, 1, 2 }) w.Cur.Sel.Add(i);
        t = w.Run("DeletePages");
        var dlg = await w.Dialog();
        Assert.Contains("Нельзя удалить все страницы", Win.Texts(dlg));
        await Win.Press(dlg, "Понятно");
        await t;
        Assert.Equal(3, w.Doc.Count);

        // One undo brings back all 5 pages: the two-page delete was a single step, and the refused
        // delete added none.
        await w.Run("UndoRedo", true);
        await w.Settle();
        Assert.Equal(5, w.Doc.Count);
    }

    [AvaloniaFact]
    public async Task InsertBlankAfterSelectedTakesItsSize()
    {
        var w = await Win.Opened(TestPdf.Save("blank.pdf", new Pg(595, 842, 0, "a"), new Pg(400, 300, 0, "b"), new Pg(595, 842, 0, "c")));
        w.Cur!.Sel.Add(1);
        await w.Run("InsertBlank");
        await w.Settle();
        // The blank page goes right after the selected page 1, takes that page's 400×300 size, and
        // becomes the selection.
        Assert.Equal(new[] { "a", "b", "", "c" }, Order(w.Doc));
        Assert.Equal(new SizeF(400, 300), w.Doc.Pages[2]);
        Assert.Equal(new[] { 2 }, w.Cur.Sel.ToArray());
    }

    [Fact]
    public void InsertFromFileAndExtract()
    {
        using var d = new PdfDoc(TestPdf.Save("ins.pdf", Five()));
        string other = TestPdf.Save("other.pdf", new Pg(300, 300, 90, "x1"), new Pg(300, 300, 0, "x2"));
        // Insert returns the number of pages added; they go in at index 1, in the source file's
        // order.
        Assert.Equal(2, d.Insert(other, 1));
        Assert.Equal(new[] { "page1", "x1", "x2", "page2", "page3", "page4", "page5" }, Order(d));
        Assert.Equal(new SizeF(300, 300), d.Pages[1]);

        string ex = Path.Combine(TestPdf.Dir, "extract.pdf");
        // Extract writes pages 1, 4 and 6 to a new file and leaves d at 7 pages.
        d.Extract(new[] { 1, 4, 6 }, ex);
        Assert.Equal(7, d.Count);
        using var e = new PdfDoc(ex);
        Assert.Equal(new[] { "x1", "page3", "page5" }, Order(e));
    }

    [Fact]
    public void MovePutsPagesAtDestInTheirOrder()
    {
        using var d = new PdfDoc(TestPdf.Save("move.pdf", Five()));
        // как ThumbReleased: листы 1 и 3 брошены перед листом 5 (слот 4) → dest = 4 − 2
        Assert.True(d.Move(new[] { 0, 2 }, 2));
        // dest indexes the pages left after the moved ones are taken out (page2, page4, page5);
        // inserting at 2 gives page2, page4, page1, page3, page5.
        Assert.Equal(new[] { "page2", "page4", "page1", "page3", "page5" }, Order(d));
        // Indexes 3 and 4 hold page3 and page5; they go to the front in their order.
        Assert.True(d.Move(new[] { 3, 4 }, 0));
        Assert.Equal(new[] { "page3", "page5", "page2", "page4", "page1" }, Order(d));
        // Only three pages remain after removing two, so dest 4 is refused and the document is
        // left unchanged.
        Assert.False(d.Move(new[] { 0, 1 }, 4));         // за конец документа не ставится
        Assert.Equal(5, d.Count);
    }
}
