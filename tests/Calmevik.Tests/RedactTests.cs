/*
 * Tests redaction from finding sensitive data to removing it from the file. Finding is checked
 * through the dialog, which turns checked hits into frames stored per page index in the window's
 * "redact" map, and directly through RedactFind.Find with its three pattern switches, custom text
 * and a continue callback. Applying is checked through RedactChecked and the ApplyRedact command.
 * The output is examined with pdftotext, pdftoppm, qpdf and PDFium: text under frames must be gone
 * and text elsewhere kept, image pixels must be painted, and pages whose text sits in a form
 * object must become pictures. Helpers build these special inputs with direct PDFium calls.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

public class RedactTests
{
    /// <summary>
    /// One A4 page with a passport-style number, a СНИЛС, a phone number and an unrelated line,
    /// shared by the dialog and apply tests.
    /// </summary>
    static readonly Pg Card = new(595, 842, 0, "Иванов Пётр, паспорт 45 10 123456 выдан", "СНИЛС 112-233-445 95", "Телефон +7 (912) 345-67-89 звонить", "Прочий текст остаётся");

    [AvaloniaFact]
    public async Task FindDataFramesChosenHits()
    {
        var w = await Win.Opened(TestPdf.Save("find.pdf", Card));
        var run = w.Run("RedactFindDialog");
        var dlg = await w.Dialog();
        Win.All<TextBox>(dlg).First().Text = "иванов";
        await Win.Press(dlg, "Найти");
        // The result list is a different owned window, recognised by its button rather than by its
        // position.
        await Win.Until(() => w.W.OwnedWindows.Any(x => Win.All<Button>(x).Any(b => b.Content as string == "Обвести рамками")));
        dlg = w.W.OwnedWindows.Last();
        var checks = Win.All<CheckBox>(dlg).ToList();
        // Each label reads page · kind · matched text, and the middle parts must list the kinds in
        // this order.
        Assert.Equal(new[] { "Паспорт (серия и номер)", "СНИЛС", "Телефон", "Своё" }, checks.Select(c => ((string)c.Content!).Split(" · ")[1]));
        Assert.Equal("стр. 1 · Телефон · +7 (912) 345-67-89", checks[2].Content);
        // The custom search ignored case, and the label shows the text as printed on the page.
        Assert.Equal("стр. 1 · Своё · Иванов", checks[3].Content);
        checks[1].IsChecked = false;                               // СНИЛС оставить
        await Win.Press(dlg, "Обвести рамками");
        await run;
        // Frames are kept per page index. Page 0 gets one frame per checked hit, three here
        // because СНИЛС was unchecked.
        var frames = w.Get<Dictionary<int, List<RectangleF>>>("redact")[0];
        Assert.Equal(3, frames.Count);
        var t = await w.Get<CalmeVik.Linux.PdfThread>("pdf").Run(() => w.Doc.GetText(0));
        int at = t.Text.IndexOf("45 10");
        // at points to the first digit of "45 10 123456", at + 11 to its last digit and at + 13
        // past the following space. The passport frame must cover the whole number and stop before
        // the next word.
        Assert.Contains(frames, r => r.Contains(Center(t.Box[at])) && r.Contains(Center(t.Box[at + 11])) && !r.Contains(Center(t.Box[at + 13])));
        Assert.DoesNotContain(frames, r => r.Contains(Center(t.Box[t.Text.IndexOf("112-")])));
    }

    [AvaloniaFact]
    public async Task ApplyRedactRemovesTextUnderFramesOnly()
    {
        // The second page is rotated 90 and carries a number written with spaces; its frames are
        // computed directly rather than through the dialog.
        var f = TestPdf.Save("apply.pdf", Card, new Pg(842, 595, 90, "Моб. 8 912 345 67 89 до вечера"));
        var w = await Win.Opened(f);
        var pdf = w.Get<CalmeVik.Linux.PdfThread>("pdf");
        var redact = w.Get<Dictionary<int, List<RectangleF>>>("redact");
        // The frames go straight into the window's map, the same structure that the find dialog
        // fills.
        redact[0] = await pdf.Run(() => Frames(w.Doc, 0, "45 10 123456", "112-233-445 95", "+7 (912) 345-67-89"));
        redact[1] = await pdf.Run(() => Frames(w.Doc, 1, "8 912 345 67 89"));
        // The passport frame is kept for the pixel check, because the map is cleared by applying.
        var pass = redact[0][0];
        var run = w.Run("ApplyRedact");
        await Win.Press(await w.Dialog(), "Закрасить и удалить");
        // Either the command finishes or some window appears; if a window did appear, the next
        // assertion shows its text.
        await Win.Until(() => run.IsCompleted || w.W.OwnedWindows.Count > 0);
        Assert.True(run.IsCompleted, Win.Texts(w.W.OwnedWindows.LastOrDefault() ?? w.W));   // без отчёта: ни картинкой, ни «осталось»
        // Applying consumes every frame.
        Assert.Empty(redact);
        var bytes = await pdf.Run(() => w.Doc.ToFileBytes());
        var o = Path.Combine(TestPdf.Dir, "apply-out.pdf");
        File.WriteAllBytes(o, bytes);
        var text = TestPdf.Sh("pdftotext", "-layout", o, "-").text;
        // Digits from each number must be gone, including on the rotated page, while the words
        // around them on the same lines stay.
        foreach (var gone in new[] { "123456", "112-233", "345-67", "912" }) Assert.DoesNotContain(gone, text);
        foreach (var stays in new[] { "Иванов Пётр, паспорт", "выдан", "СНИЛС", "Телефон", "звонить", "Прочий текст остаётся", "Моб.", "до вечера" })
            Assert.Contains(stays, text);
        // Dark takes one-based page numbers, as pdftoppm does.
        Assert.True(Dark(o, 1, pass) > 0.9);                         // плашка на месте номера
    }

    [Fact]
    public void PatternsFindTheirFormsAndSkipLookalikes()
    {
        var f = TestPdf.Save("forms.pdf",
            new Pg(595, 842, 0, "тел. +7 912 345 67 89", "моб. 8 (912) 345-67-89", "или 89123456789", "+79123456789",
                "СНИЛС 123-456-789 01", "номер 11223344595", "паспорт 4510123456", "ИВАНОВ и Иванов"),
            new Pg(595, 842, 0, "Заказ 12345678901", "ИНН 7707083893", "код 4510 123456", "счёт 18 912 345 67 89"),
            new Pg(842, 595, 90, "тел. 8 912 345 67 89"));
        using var d = new PdfDoc(f);
        // All three patterns are on, the custom text is "иванов", and the callback always returns
        // true.
        var hits = RedactFind.Find(d, new[] { true, true, true }, "иванов", (a, b) => true);
        Assert.Equal(new[] { "+7 912 345 67 89", "8 (912) 345-67-89", "89123456789", "+79123456789", "123-456-789 01", "11223344595", "4510123456", "ИВАНОВ", "Иванов" },
            hits.Where(h => h.Page == 0).Select(h => h.ToString().Split(" · ")[2]).OrderBy(s => TestPdf.PageText(d, 0).IndexOf(s)));
        // Page 1 holds numbers that look like the patterns but are in other forms or contexts, and
        // none of them may match.
        Assert.DoesNotContain(hits, h => h.Page == 1);
        Assert.Single(hits.Single(h => h.Page == 2).Rects);       // строка сверху вниз — одна рамка, не по букве
        // The third switch alone must produce no СНИЛС hits.
        Assert.Empty(RedactFind.Find(d, new[] { false, false, true }, "", (a, b) => true).Where(h => h.ToString().Contains("СНИЛС")));
        // A callback that returns false cancels the search with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => RedactFind.Find(d, new[] { true, true, true }, "", (a, b) => false));
    }

    [Fact]
    public void FieldUnderFrameLeavesNoValueInFile()
    {
        // name (только чтение) и список city заполнены в другой программе, каждое со своим видом и значением по умолчанию
        static string Look(int n, string v) => $"{n} 0 obj\n<< /Type /XObject /Subtype /Form /BBox [0 0 200 24] /Length {v.Length + 32} >>\nstream\nBT /Helv 12 Tf 2 7 Td ({v}) Tj ET\nendstream\nendobj\n";
        var f = FormTests.FormPdf("redact-form.pdf");
        // Each line is rewritten: name becomes read-only (/Ff 1) with value and default Ivanova,
        // city gets Paris, and each field's normal appearance points to its own new object, 12 or
        // 13.
        var pdf = string.Join("\n", File.ReadAllLines(f).Select(l => l.Replace("/T (name)", "/T (name) /Ff 1 /V (Ivanova) /DV (Ivanova)").Replace("/T (city)", "/T (city) /V (Paris) /DV (Paris)")
            .Replace("/N 11 0 R", l.Contains("(name)") ? "/N 12 0 R" : l.Contains("(city)") ? "/N 13 0 R" : "/N 11 0 R")));
        File.WriteAllText(f, pdf.Replace("\nxref", "\n" + Look(12, "Ivanova") + Look(13, "Paris") + "xref"));   // xref сбит: PDFium чинит
        using var d = new PdfDoc(f);
        d.FormMouse(0, new PointF(49, 141), 1, Keys.None);        // agree отмечено в программе
        d.FormMouse(0, new PointF(49, 141), 2, Keys.None);
        // The change to agree is committed before redaction, so the value written to the file is
        // the one made in the program.
        d.FormCommit();
        d.RedactChecked(new() { [0] = new() { new RectangleF(30, 70, 220, 36), new RectangleF(30, 170, 220, 36) } }, Color.Black);   // над name и city
        var o = Path.Combine(TestPdf.Dir, "redact-form-out.pdf");
        File.WriteAllBytes(o, d.ToFileBytes());
        // qpdf --qdf with object streams off writes every object uncompressed, and
        // --preserve-unreferenced keeps orphaned objects. A value therefore cannot hide in a
        // compressed or unreferenced object.
        Assert.Equal(0, TestPdf.Sh("qpdf", "--qdf", "--object-streams=disable", "--preserve-unreferenced", o, o + ".qdf").code);
        var all = File.ReadAllText(o + ".qdf");                             // весь файл, и объекты без ссылок на них
        Assert.DoesNotContain("Ivanova", all);
        // Paris is checked as a Tj operand to cover the drawn appearance; the value and default
        // keys are checked on the next line.
        Assert.DoesNotContain("(Paris) Tj", all);
        Assert.DoesNotMatch(@"/D?V \(Paris\)", all);                          // «сбросить форму» не вернёт значение
        Assert.Equal("/Yes", FormTests.Fields(o)["agree"]);                  // поле вне рамок осталось как было
    }

    [Fact]
    public void FrameOverPartOfImagePaintsItsPixels()
    {
        var f = TestPdf.Save("img.pdf", new Pg(595, 842, 0, "Скан паспорта ниже"));
        File.WriteAllBytes(f, WithImage(File.ReadAllBytes(f)));
        using var d = new PdfDoc(f);
        // картинка 200×100 пт с левым верхним углом в (100, 200) экранных пунктов; рамка — по её левой половине
        var res = d.RedactChecked(new() { [0] = new() { new RectangleF(90, 190, 110, 120) } }, Color.Black);
        // AsImage lists the pages turned into pictures. An image under a frame is painted in place
        // instead, so the list is empty.
        Assert.Empty(res.AsImage);
        var o = Path.Combine(TestPdf.Dir, "img-out.pdf");
        File.WriteAllBytes(o, d.ToFileBytes());
        Assert.Contains("Скан паспорта ниже", TestPdf.Sh("pdftotext", o, "-").text);
        var px = ImagePixels(o);                                   // сама картинка: левая половина чёрная, правая — своя
        // px is row-major with 40 pixels per row. In row 10, columns 5 and 19 lie in the left half
        // (0 to 19) and are black, while column 30 keeps the original 200.
        Assert.Equal(0, px[10 * 40 + 5]);
        Assert.Equal(0, px[10 * 40 + 19]);
        Assert.Equal(200, px[10 * 40 + 30]);
    }

    [Fact]
    public void TextInsideFormObjectMakesThePageAPicture()
    {
        var f = TestPdf.Save("xobj.pdf", Card);
        File.WriteAllBytes(f, AsFormObject(File.ReadAllBytes(f)));
        using var d = new PdfDoc(f);
        var pass = Frames(d, 0, "45 10 123456", "Иванов");
        // Only the passport frame is applied; the name frame is kept to check that the name stays
        // visible.
        var res = d.RedactChecked(new() { [0] = pass.Take(1).ToList() }, Color.Black);
        // Text inside a form object makes page 0 the only page turned into a picture.
        Assert.Equal(new[] { 0 }, res.AsImage);
        Assert.Null(res.Left);
        var o = Path.Combine(TestPdf.Dir, "xobj-out.pdf");
        File.WriteAllBytes(o, d.ToFileBytes());
        Assert.DoesNotContain("123456", TestPdf.Sh("pdftotext", o, "-").text);
        Assert.True(Dark(o, 1, pass[0]) > 0.9 && Dark(o, 1, pass[1]) < 0.5);      // номер закрашен, фамилия видна
    }

    static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    static List<RectangleF> Frames(PdfDoc d, int page, params string[] parts)
    {
        var t = d.GetText(page);
        // For each part, Rects covers the characters of its first occurrence. Each rectangle grows
        // by 1 pt on every side, so the frame encloses the glyphs fully.
        return parts.SelectMany(s => t.Rects(t.Text.IndexOf(s), t.Text.IndexOf(s) + s.Length)).Select(r => RectangleF.Inflate(r, 1, 1)).ToList();
    }

    /// <summary>Доля тёмных точек внутри рамки (экранные пункты) по pdftoppm при 72 точках на дюйм.</summary>
    static double Dark(string pdf, int page, RectangleF r)
    {
        var b = Path.Combine(TestPdf.Dir, "shot");
        // Renders one page at 72 dpi as grayscale PGM, so one pixel equals one point and
        // screen-point rectangles index the pixels directly.
        TestPdf.Sh("pdftoppm", "-r", "72", "-gray", "-f", $"{page}", "-l", $"{page}", "-singlefile", pdf, b);
        var data = File.ReadAllBytes(b + ".pgm");
        // The header words, magic, width, height and maximum, are read from the first 20 bytes
        // split on spaces and newlines.
        var head = System.Text.Encoding.ASCII.GetString(data, 0, 20).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // The pixel data is taken as the last width×height bytes, one byte per gray pixel, so the
        // header length need not be parsed.
        int w = int.Parse(head[1]), off = data.Length - w * int.Parse(head[2]);
        // Shrinking by 2 pt on each side leaves out the frame's edge pixels. A pixel below 60
        // counts as dark.
        r = RectangleF.Inflate(r, -2, -2);
        int dark = 0, all = 0;
        for (int y = (int)r.Top; y < (int)r.Bottom; y++)
            for (int x = (int)r.Left; x < (int)r.Right; x++) { all++; if (data[off + y * w + x] < 60) dark++; }
        return dark / (double)all;
    }
    [DllImport("pdfium")] static extern IntPtr FPDF_NewXObjectFromPage(IntPtr dest, IntPtr src, int index);
    [DllImport("pdfium")] static extern IntPtr FPDF_NewFormObjectFromXObject(IntPtr xobj);
    [DllImport("pdfium")] static extern void FPDF_CloseXObject(IntPtr xobj);

    /// <summary>На лист 1 — серая картинка 40×20 точек (яркость 200), 200×100 пт, левый верхний угол в (100, 200).</summary>
    static byte[] WithImage(byte[] pdf)
    {
        using var d = new PdfDoc("", pdf);
        IntPtr page = Pdfium.FPDF_LoadPage(d.Doc, 0);
        // A 40×20 bitmap in format 1, PDFium's gray format, filled with 200 over every row
        // including stride padding.
        IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(40, 20, 1, IntPtr.Zero, 0);
        Marshal.Copy(Enumerable.Repeat((byte)200, Pf.FPDFBitmap_GetStride(bmp) * 20).ToArray(), 0, Pf.FPDFBitmap_GetBuffer(bmp), Pf.FPDFBitmap_GetStride(bmp) * 20);
        IntPtr img = Pdfium.FPDFPageObj_NewImageObj(d.Doc);
        Pf.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp);
        // The matrix scales the unit image to 200×100 pt with its bottom-left at (100, 542), where
        // PDF y counts from the bottom. Its top is then at 642, which is 200 pt below the top of
        // the 842 pt page.
        Pdfium.FPDFImageObj_SetMatrix(img, 200, 0, 0, 100, 100, 842 - 300);
        Pdfium.FPDFPage_InsertObject(page, img);
        // Writes the inserted object into the page's content before the bytes are taken.
        Pdfium.FPDFPage_GenerateContent(page);
        Pdfium.FPDFBitmap_Destroy(bmp);
        Pdfium.FPDF_ClosePage(page);
        return d.ToBytes();
    }

    static byte[] ImagePixels(string pdf)
    {
        using var d = new PdfDoc(pdf);
        IntPtr page = Pdfium.FPDF_LoadPage(d.Doc, 0);
        // The first image object on page 0 is the one WithImage inserted.
        IntPtr img = Enumerable.Range(0, Pf.FPDFPage_CountObjects(page)).Select(i => Pf.FPDFPage_GetObject(page, i)).First(o => Pf.FPDFPageObj_GetType(o) == Pf.IMAGE);
        using var b = PdfDoc.FromFpdf(Pf.FPDFImageObj_GetBitmap(img), true);
        Pdfium.FPDF_ClosePage(page);
        // Returns the red channel row by row: index i maps to x = i % 40 and y = i / 40.
        return Enumerable.Range(0, 40 * 20).Select(i => b.GetPixel(i % 40, i / 40).R).ToArray();
    }

    /// <summary>Лист целиком внутри формы (XObject), как у листов, собранных из других PDF.</summary>
    static byte[] AsFormObject(byte[] src)
    {
        using var s = new PdfDoc("", src);
        // A new document's single A4 page receives the whole source page as one form object, so
        // all of its text lives inside an XObject.
        IntPtr doc = Pdfium.FPDF_CreateNewDocument();
        IntPtr page = Pdfium.FPDFPage_New(doc, 0, 595, 842);
        IntPtr x = FPDF_NewXObjectFromPage(doc, s.Doc, 0);
        Pdfium.FPDFPage_InsertObject(page, FPDF_NewFormObjectFromXObject(x));
        Pdfium.FPDFPage_GenerateContent(page);
        Pdfium.FPDF_ClosePage(page);
        // The XObject handle is closed only after the form object is inserted and the page content
        // is generated.
        FPDF_CloseXObject(x);
        var data = PdfDoc.SaveBytes(doc);
        Pdfium.FPDF_CloseDocument(doc);
        return data;
    }
}
