/*
 * Tests for document-level operations: merging by appending bytes, parsing and applying split
 * ranges, splitting by groups, every N pages and size, shrinking image-heavy files, and fitting
 * pages to A4. ImagePdf builds an uncompressed, noisy, full-page image through direct pdfium
 * calls, giving the size-based code something large to work on. Order reads each page's trimmed
 * text so page order can be checked after a round trip. The Avalonia tests drive the main window
 * through Win: they run a command, answer its dialog and then await the command's task.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

/// <summary>Документ: объединить, разделить, сжать, привести к A4.</summary>
public class DocumentTests
{

    /// <summary>Лист A4 с картинкой w×h точек во весь лист (плавные переливы и шум — как у скана), без сжатия.</summary>
    static byte[] ImagePdf(int w, int h, params Pg[] before)
    {
        // The image page goes in at index 1. Source pages t1, t2 and t3 therefore become t1,
        // image, t2, t3, as the size split test expects.
        var src = TestPdf.Bytes(before.Length > 0 ? before : new[] { new Pg(595, 842, 0) });
        // Every native pdfium call here stays inside the shared Pdfium.Sync lock.
        lock (Pdfium.Sync)
        {
            // The loaded document reads from this native buffer, so the buffer is freed only after
            // the document is closed.
            var buf = Marshal.AllocHGlobal(src.Length);
            Marshal.Copy(src, 0, buf, src.Length);
            IntPtr doc = Pdfium.FPDF_LoadMemDocument64(buf, (UIntPtr)src.Length, null);
            IntPtr page = Pdfium.FPDFPage_New(doc, 1, 595, 842);
            // Format 2 is pdfium's 24-bit BGR bitmap, three bytes per pixel, which the x * 3
            // offset below relies on.
            IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(w, h, 2, IntPtr.Zero, 0);
            // Rows may be padded, so offsets use the reported stride rather than w * 3.
            int stride = Pf.FPDFBitmap_GetStride(bmp);
            var px = new byte[stride * h];
            var rnd = new Random(1);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = y * stride + x * 3;
                    // Blue rises from left to right and green from top to bottom. Red is 128 plus
                    // noise up to 15, and the seeded Random repeats the same noise on every run.
                    // At x = w / 2, blue is about 127.
                    px[o] = (byte)(x * 255 / w); px[o + 1] = (byte)(y * 255 / h); px[o + 2] = (byte)(128 + rnd.Next(16));
                }
            Marshal.Copy(px, 0, Pf.FPDFBitmap_GetBuffer(bmp), px.Length);
            IntPtr img = Pdfium.FPDFPageObj_NewImageObj(doc);
            Pf.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp);
            // The matrix stretches the unit image square over the whole 595 × 842 page.
            Pdfium.FPDFImageObj_SetMatrix(img, 595, 0, 0, 842, 0, 0);
            Pdfium.FPDFPage_InsertObject(page, img);
            Pdfium.FPDFPage_GenerateContent(page);
            Pdfium.FPDF_ClosePage(page);
            Pdfium.FPDFBitmap_Destroy(bmp);
            var data = PdfDoc.SaveBytes(doc);
            Pdfium.FPDF_CloseDocument(doc);
            Marshal.FreeHGlobal(buf);
            return data;
        }
    }

    static string[] Order(PdfDoc d) => Enumerable.Range(0, d.Count).Select(i => TestPdf.PageText(d, i).Trim()).ToArray();

    [Fact]
    public void MergeAppendsFilesInOrder()
    {
        // как MergePdf: первый файл — новый документ из байтов, остальные — в конец
        using var m = new PdfDoc("Объединённый.pdf", TestPdf.Bytes(new Pg(595, 842, 0, "a1"), new Pg(595, 842, 0, "a2")));
        m.InsertBytes(TestPdf.Bytes(new Pg(842, 595, 90, "b1")), m.Count);
        m.InsertBytes(TestPdf.Bytes(new Pg(595, 842, 0, "c1")), m.Count);
        using var saved = new PdfDoc("x.pdf", m.ToFileBytes());
        Assert.Equal(new[] { "a1", "a2", "b1", "c1" }, Order(saved));
        // Pages reports displayed sizes, so the rotated b1 sheet appears as 595 × 842 after the
        // merge and save.
        Assert.Equal(new SizeF(595, 842), saved.Pages[2]);
    }

    [Fact]
    public void ParseGroupsRules()
    {
        // Both the en dash and the hyphen separate a range. Spaces and a trailing semicolon are
        // ignored, a single number makes a one-page group, and 12 is the page count.
        Assert.Equal(new List<(int, int)> { (1, 3), (4, 7), (8, 8) }, PdfSplit.ParseGroups(" 1–3; 4-7 ;8; ", 12, out var err));
        Assert.Null(err);
        // Each bad input must return null, with an error naming the problem: garbage, a descending
        // range, a page outside 1–12, two dashes, or nothing at all.
        foreach (var (bad, why) in new[] { ("5–3x", "не диапазон"), ("1–3; 5–3", "больше последней"), ("0–2", "с 1 по 12"), ("10–13", "с 1 по 12"), ("1-2-3", "не диапазон"), ("; ", "Укажите") })
        {
            Assert.Null(PdfSplit.ParseGroups(bad, 12, out err));
            Assert.Contains(why, err);
        }
    }

    [AvaloniaFact]
    public async Task SplitDialogStartsOnEveryNAndNamesBadRange()
    {
        var w = new Win(TestPdf.Save("splitdlg.pdf", new Pg(595, 842, 0, "a"), new Pg(595, 842, 0, "b")));
        await Win.Until(() => w.Cur != null);
        var t = w.Run("SplitPdf");
        var dlg = await w.Dialog();
        await w.Settle();
        var modes = Win.All<Avalonia.Controls.RadioButton>(dlg).ToList();
        Assert.True(modes[0].IsChecked);                   // по умолчанию — каждые N страниц
        modes[1].IsChecked = true;
        // The second text box holds the ranges for the selected mode, and the error quotes only
        // the bad part.
        Win.All<Avalonia.Controls.TextBox>(dlg).ElementAt(1).Text = "1; 5–3x";
        await Win.Press(dlg, "Разделить…");
        Assert.Contains("«5–3x» — не диапазон", Win.Texts(dlg));
        await Win.Press(dlg, "Отмена");
        await t;
    }

    [Fact]
    public void SplitByGroupsEveryNAndSize()
    {
        string dir = Directory.CreateDirectory(Path.Combine(TestPdf.Dir, "split")).FullName;
        string Part(string name) => Path.Combine(dir, name);

        using var d = new PdfDoc(TestPdf.Save("split.pdf", Enumerable.Range(1, 5).Select(i => new Pg(595, 842, 0, "p" + i)).ToArray()));
        // Groups (1–3) and (5–5) leave page 4 out and give two files. With the flag true, each
        // name carries its page range. The second number is 1 only in the size split below.
        Assert.Equal(new[] { 2, 0 }, d.SplitToFiles(Part("g"), true, new List<(int, int)> { (1, 3), (5, 5) }, 0, null));
        using (var a = new PdfDoc(Part("g — часть 1 (стр. 1–3).pdf"))) Assert.Equal(new[] { "p1", "p2", "p3" }, Order(a));
        using (var b = new PdfDoc(Part("g — часть 2 (стр. 5).pdf"))) Assert.Equal(new[] { "p5" }, Order(b));

        Cfg.Set("РазделитьN", "2");
        // N is read from the «РазделитьN» setting, so five pages in twos make three parts, the
        // last holding only p5. With the flag false, names end in the part number alone.
        Assert.Equal(new[] { 3, 0 }, d.SplitToFiles(Part("n"), false, null, 0, null));
        using (var c = new PdfDoc(Part("n — часть 3.pdf"))) Assert.Equal(new[] { "p5" }, Order(c));

        // по размеру: лист с картинкой больше предела — часть сам по себе, и он посчитан
        using var s = new PdfDoc("big.pdf", ImagePdf(1000, 1000, new Pg(595, 842, 0, "t1"), new Pg(595, 842, 0, "t2"), new Pg(595, 842, 0, "t3")));
        // Pages 0, 2 and 3 are the text pages; page 1 is the large image page that ImagePdf
        // inserted.
        long text = s.PagesSize(new[] { 0, 2, 3 });
        Assert.True(s.PagesSize(new[] { 1 }) > text + 1_000_000);
        // The limit lies just above the text pages' total. t1 forms part 1, the oversized image
        // page stands alone as part 2, and t2 with t3 make part 3, named for pages 3–4.
        Assert.Equal(new[] { 3, 1 }, s.SplitToFiles(Part("s"), true, null, text + 100_000, null));
        using (var q = new PdfDoc(Part("s — часть 3 (стр. 3–4).pdf"))) Assert.Equal(new[] { "t2", "t3" }, Order(q));
    }

    [Fact]
    public void ShrinkMakesImagePdfSmaller()
    {
        var src = ImagePdf(1600, 2200);
        var r = Shrink.Run(src, 1, null);
        // One image was changed, and the result must be under a fifth of the original size.
        Assert.Equal(1, r.Changed);
        Assert.True(r.After < src.Length / 5, r.After + " из " + src.Length);
        using var d = new PdfDoc("small.pdf", r.Data);
        // Both pages survive: the first source page and the image page.
        Assert.Equal(2, d.Count);
        using var bmp = d.Render(1, 60, 85);                  // картинка на месте: слева тёмная, справа светлая
        // Comparing blue at x = 55 and x = 4 checks that the left-to-right gradient survived
        // recompression, not merely that some image is present.
        Assert.True(bmp.GetPixel(55, 40).B > bmp.GetPixel(4, 40).B + 100);
    }

    [AvaloniaFact]
    public async Task ToA4FitsAndCentresPages()
    {
        var f = TestPdf.Save("a4.pdf", new Pg(612, 792, 0, "letter"), new Pg(300, 400, 0, "small"), new Pg(595.276f, 841.89f, 0, "a4"), new Pg(1190, 842, 0, "wide"), new Pg(842, 1190, 90, "rot"));
        var w = await Win.Opened(f);
        var t = w.Run("ToA4Tool");
        await Win.Press(await w.Dialog(), "Привести");
        await t; await w.Settle();
        var a4 = new SizeF(595.3f, 841.9f);
        // Sizes are rounded to one decimal because A4 in points is 595.276 × 841.89. The last two
        // sheets are landscape, so their width and height are swapped.
        Assert.Equal(new[] { a4, a4, a4, new SizeF(a4.Height, a4.Width), new SizeF(a4.Height, a4.Width) }, w.Doc.Pages.Select(s => new SizeF(MathF.Round(s.Width, 1), MathF.Round(s.Height, 1))));
        // маленький лист не увеличен, стоит по центру: строка с поля 72 пт сдвинулась на (595 − 300) / 2
        Assert.InRange(w.Doc.GetText(1).Box[0].X, 72 + 147 - 2, 72 + 148 + 2);
        // большой лист вписан: 1190×842 → ×0,707 в 842×595, поле 72 пт стало 51
        Assert.InRange(w.Doc.GetText(3).Box[0].X, 49, 53);
        // One run of the tool adds exactly one undo step, covering all pages.
        Assert.Single(w.Cur!.Undo);
        t = w.Run("ToA4Tool");                               // всё уже A4 — правки нет, отменять нечего лишнего
        await Win.Press(await w.Dialog(), "Привести");
        await t;
        Assert.Single(w.Cur.Undo);

        // «увеличивать маленькие» и поля 10 мм: 300×400 → ×1,795, поле 28,3 пт
        using var d = new PdfDoc(TestPdf.Save("a4s.pdf", new Pg(300, 400, 0, "small")));
        d.AddHighlight(0, new List<RectangleF> { d.GetText(0).Box[0] }, Color.Yellow, 9);
        // Pass true to enlarge small pages, with 10 mm (28.3 pt) margins. The usable area is about
        // 538.6 × 785.2 pt, and the scale is the smaller of 538.6 / 300 ≈ 1.795 and 785.2 / 400 ≈
        // 1.963, so the width decides it.
        Assert.Equal(1, d.ToA4(new List<int> { 0 }, true, 10));
        var b = d.GetText(0).Box[0];
        Assert.InRange(b.X, 28.3f + 72 * 1.795f - 2, 28.3f + 72 * 1.795f + 2);
        Assert.True(d.RemoveMarkAt(0, new PointF(b.X + b.Width / 2, b.Y + b.Height / 2)));   // пометка уехала вместе с буквой
    }
}
