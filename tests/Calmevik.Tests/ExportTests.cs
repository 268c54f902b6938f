/*
 * Tests for export to docx and xlsx and for the parsers behind them. MakePdf draws a known sheet
 * with pdfium: a title, a three-line paragraph, a 2 × 3 table built from ruling lines, a red
 * image, a text-free second page and, optionally, a two-column page. The tests open the resulting
 * zip packages and count or match XML fragments. Other tests cover number recognition for cells,
 * table detection from rule segments, cancellation through the progress callback, and two dialogs
 * driven through Win.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfEditor;

namespace Calmevik.Tests;

public class ExportTests
{
    const string L = "pdfium";
    /// <summary>
    /// These two path functions are imported straight from the pdfium native library.
    /// </summary>
    [DllImport(L)] static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(L)] static extern int FPDFPath_LineTo(IntPtr o, float x, float y);

    /// <summary>
    /// Лист 1: заголовок, абзац из трёх строк, таблица 2×3 на линиях с «1 234,50» и «15 %», красная картинка;
    /// лист 2 — без текста (скан); columns — ещё лист в две колонки.
    /// </summary>
    static string MakePdf(string name, bool columns = false)
    {
        lock (Pdfium.Sync)
        {
            // Init runs inside the lock, before any document call.
            Pdfium.Init();
            IntPtr doc = Pdfium.FPDF_CreateNewDocument();
            var ttf = File.ReadAllBytes(TestPdf.Font);
            // Font type 2 is TrueType and the final 1 asks for a CID font, which lets the Cyrillic
            // strings below be encoded.
            IntPtr font = Pf.FPDFText_LoadFont(doc, ttf, (uint)ttf.Length, 2, 1);
            IntPtr page = Pdfium.FPDFPage_New(doc, 0, 595, 842);
            // Text is placed by translating it to (x, y) in PDF units, with the origin at the
            // bottom left. The string is passed as UTF-16 with a closing zero.
            void Text(IntPtr pg, float size, float x, float y, string s)
            {
                IntPtr t = Pf.FPDFPageObj_CreateTextObj(doc, font, size);
                Pf.FPDFText_SetText(t, System.Text.Encoding.Unicode.GetBytes(s + "\0"));
                Pf.FPDFPageObj_Transform(t, 1, 0, 0, 1, x, y);
                Pdfium.FPDFPage_InsertObject(pg, t);
            }
            // Each rule is a single stroked segment with no fill. With no page given, it goes on
            // the first page.
            void Rule(float x0, float y0, float x1, float y1, IntPtr on = default)
            {
                IntPtr p = FPDFPageObj_CreateNewPath(x0, y0);
                FPDFPath_LineTo(p, x1, y1);
                Pf.FPDFPath_SetDrawMode(p, 0, 1);
                Pdfium.FPDFPage_InsertObject(on == default ? page : on, p);
            }
            Text(page, 16, 220, 760, "Договор поставки");
            Text(page, 12, 72, 720, "Поставщик обязуется передать товар покупателю в срок и в");
            Text(page, 12, 72, 706, "количестве, указанном в заявке, а покупатель обязуется принять");
            Text(page, 12, 72, 692, "его.");
            // Four horizontal rules from y 600 down to 540 and three verticals at x 72, 272 and
            // 422 form 3 rows by 2 columns, each row 20 pt high.
            float[] ys = { 600, 580, 560, 540 }, xs = { 72, 272, 422 };
            foreach (var y in ys) Rule(72, y, 422, y);
            foreach (var x in xs) Rule(x, 540, x, 600);
            var cells = new[] { "Товар", "Сумма", "Бумага", "1 234,50", "НДС", "15 %" };
            // Cells fill row by row. Even indices go in the left column at x 78 and odd ones in
            // the right at 278, and i / 2 moves each row 20 pt down from 585.
            for (int i = 0; i < 6; i++) Text(page, 12, i % 2 == 0 ? 78 : 278, 585 - i / 2 * 20, cells[i]);
            IntPtr img = Pdfium.FPDFPageObj_NewImageObj(doc);
            IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(20, 10, 4, IntPtr.Zero, 0);
            // The colour is 0xAARRGGBB, so this fills the bitmap with opaque red.
            Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, 20, 10, 0xFFFF0000);
            Pf.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp);
            Pdfium.FPDFBitmap_Destroy(bmp);
            // The 20 × 10 bitmap is stretched to 100 × 50 pt with its lower left corner at (72,
            // 400).
            Pdfium.FPDFImageObj_SetMatrix(img, 100, 0, 0, 50, 72, 400);
            Pdfium.FPDFPage_InsertObject(page, img);
            Pdfium.FPDFPage_GenerateContent(page);
            Pdfium.FPDF_ClosePage(page);
            // A page created and closed at once stays empty, giving the text-free second sheet
            // that exports as a scan.
            Pdfium.FPDF_ClosePage(Pdfium.FPDFPage_New(doc, 1, 595, 842));
            if (columns)
            {
                IntPtr c = Pdfium.FPDFPage_New(doc, 2, 595, 842);
                for (int i = 0; i < 6; i++) { Text(c, 12, 60, 760 - i * 16, "Левая колонка " + i); Text(c, 12, 330, 760 - i * 16, "Правая " + i); }
                Rule(100, 500, 160, 560, c); Rule(160, 560, 220, 500, c);          // «подпись» из косых линий — рисунок
                Text(c, 12, 60, 400, "Подпись");
                Pdfium.FPDFPage_GenerateContent(c);
                Pdfium.FPDF_ClosePage(c);
            }
            var data = PdfDoc.SaveBytes(doc);
            Pdfium.FPDF_CloseDocument(doc);
            Directory.CreateDirectory(TestPdf.Dir);
            File.WriteAllBytes(Out(name), data);
            return Out(name);
        }
    }

    static string Part(ZipArchive z, string name)
    {
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    static string Out(string name) => Path.Combine(TestPdf.Dir, name);

    /// <summary>
    /// Counts matches from how much the string shrinks when they are removed: two four-character
    /// matches shorten it by 8, giving 2.
    /// </summary>
    static int Count(string s, string what) => (s.Length - s.Replace(what, "").Length) / what.Length;

    [Fact]
    public void WordHasParagraphsTableImageAndScan()
    {
        using var d = new PdfDoc(MakePdf("word.pdf"));
        string outF = Out("word.docx");
        // A false return from the callback stops the export, as the cancel test shows; this one
        // always returns true.
        var res = PdfToWord.Convert(d, outF, new WordOptions { Layout = 1 }, (n, t) => true);
        // The tuple reads two pages, one table, one image, one scan page and no frame pages under
        // layout 1.
        Assert.Equal((2, 1, 1, 1, 0), (res.Pages, res.Tables, res.Images, res.ScanPages, res.FramePages));
        Assert.Equal(2, res.Paragraphs);                              // заголовок и абзац из трёх строк
        using var z = ZipFile.OpenRead(outF);
        string xml = Part(z, "word/document.xml");
        Assert.Contains("принять его.", xml);                         // строки абзаца — в одном абзаце
        Assert.Equal(1, Count(xml, "<w:tbl>"));
        Assert.Equal(6, Count(xml, "<w:tc>"));
        Assert.Contains(">1 234,50<", xml);
        // Each exported page ends its own section, so two pages give two sectPr elements.
        Assert.Equal(2, Count(xml, "<w:sectPr>"));                    // лист — раздел
        // Two media files: the red image and the image of the scan page.
        Assert.Equal(2, z.Entries.Count(e => e.FullName.StartsWith("word/media/")));
        Assert.Contains("<wp:inline", xml);                           // картинка в строку, скан — во весь лист
        Assert.Contains("behindDoc=\"1\"", xml);
        Assert.Contains("w:ascii=\"DejaVu Sans\"", xml);              // шрифт строки — семейством из PDF
        // имена шрифтов PDF — семействами; TeX и стандартные PDF — ближайшими офисными
        Assert.Equal(("Times New Roman", "Courier New", "Times New Roman", "Arial"), (PdfLayout.Family("BAAAAA+TimesNewRomanPS-BoldMT"),
            PdfLayout.Family("HASPPL+CMTT12"), PdfLayout.Family("PWNLKT+CMR10"), PdfLayout.Family("Helvetica-Bold")));
    }

    [Fact]
    public void WordLayoutsPutLinesInFramesWhereTheSheetAsksIt()
    {
        using var d = new PdfDoc(MakePdf("cols.pdf", true));
        string outF = Out("cols.docx");
        // Layout 0 decides page by page. Only pages 0 and 2 are exported, and no callback is
        // given.
        var auto = PdfToWord.Convert(d, outF, new WordOptions { Layout = 0, Pages = new List<int> { 0, 2 } }, null);
        Assert.Equal(1, auto.FramePages);                             // сама решила: колонки — рамками, абзацы — текстом
        Assert.Equal(2, auto.Images);                                 // картинка листа 1 и рисунок из линий
        // Thirteen frames on the column page: six lines per column plus the «Подпись» line.
        using (var z = ZipFile.OpenRead(outF)) Assert.Equal(13, Count(Part(z, "word/document.xml"), "<w:framePr"));
        // Layout 2 frames even page 0, so its table is positioned on the sheet through tblpPr.
        var sheet = PdfToWord.Convert(d, outF, new WordOptions { Layout = 2, Pages = new List<int> { 0 } }, null);
        Assert.Equal((1, 1), (sheet.FramePages, sheet.Tables));
        using var z2 = ZipFile.OpenRead(outF);
        string xml = Part(z2, "word/document.xml");
        Assert.Contains("<w:tblpPr", xml);                            // таблица — на своём месте листа
        // Frame positions are in twentieths of a point: 72 pt × 20 = 1440, and the pattern accepts
        // 1440–1479.
        Assert.Matches("w:x=\"14[4-7]\\d\"", xml);                  // строка абзаца — от 72 пт слева
        Assert.Contains("relativeFrom=\"page\"", xml);
    }

    [Fact]
    public void ExcelPutsTablesAndNumbersIntoCells()
    {
        using var d = new PdfDoc(MakePdf("excel.pdf"));
        string outF = Out("excel.xlsx");
        // The brackets do not survive in the sheet name: «Книга [1]» is stored as «Книга  1», with
        // two spaces.
        Assert.Equal(1, PdfToExcel.Convert(d, outF, false, "Книга [1]", null));
        using (var z = ZipFile.OpenRead(outF))
        {
            Assert.Contains("name=\"Книга  1\"", Part(z, "xl/workbook.xml"));
            string s = Part(z, "xl/worksheets/sheet1.xml");
            // «1 234,50» is written as the number 1234.5, and «15 %» below as the fraction 0.15.
            Assert.Contains("s=\"6\"><v>1234.5", s);                  // с рамкой, формат #,##0.00
            Assert.Contains("s=\"8\"><v>0.15</v>", s);                // с рамкой, процент
            Assert.Contains("<t xml:space=\"preserve\">Товар</t>", s);
            Assert.Contains("Договор поставки", s);
        }
        // With the flag true, page 2 gets its own sheet named «Страница 2».
        Assert.Equal(1, PdfToExcel.Convert(d, outF, true, "x", null));
        using var z2 = ZipFile.OpenRead(outF);
        Assert.Contains("name=\"Страница 2\"", Part(z2, "xl/workbook.xml"));
        Assert.NotNull(z2.GetEntry("xl/worksheets/sheet2.xml"));
        // лист повёрнут, строки на экране идут сверху вниз — в книгу они попадают строками, по порядку
        using var side = new PdfDoc(TestPdf.Save("side.pdf", new Pg(595, 842, 90, "Строка боком", "вторая")));
        PdfToExcel.Convert(side, outF, false, "b", null);
        using var z3 = ZipFile.OpenRead(outF);
        // The pattern needs A1 before A2, so the two rotated lines land in reading order, one row
        // each.
        Assert.Matches("\"A1\"[^/]*>Строка боком<.*\"A2\"[^/]*>вторая<", Part(z3, "xl/worksheets/sheet1.xml"));
    }

    [Fact]
    public void CancelStopsAndWritesNothing()
    {
        using var d = new PdfDoc(MakePdf("cancel.pdf"));
        string w = Out("cancel.docx"), x = Out("cancel.xlsx");
        // The callback returns true only for n == 0, so the export stops at the next progress
        // call.
        Assert.Throws<OperationCanceledException>(() => PdfToWord.Convert(d, w, new WordOptions(), (n, t) => n == 0));
        Assert.Throws<OperationCanceledException>(() => PdfToExcel.Convert(d, x, true, "b", (n, t) => n == 0));
        // Neither output file exists after cancelling.
        Assert.False(File.Exists(w) || File.Exists(x));
    }

    [Fact]
    public void NumbersPercentsAndSumsParseAndCodesStayText()
    {
        // T, D and the other PdfToExcel constants are the format kinds that ParseNumber reports.
        const int T = PdfToExcel.Text, D = PdfToExcel.Dec2;
        (string, double, int)[] ok =
        {
            ("1 234,50", 1234.5, D), ("15 %", 0.15, PdfToExcel.Pct), ("12,5%", 0.125, PdfToExcel.Pct2), ("1 234 567", 1234567, PdfToExcel.Grouped),
            ("1,234.50", 1234.5, D), ("1.234.567,8", 1234567.8, T), ("-1\u00A0234,50 ₽", -1234.5, D), ("42", 42, T), ("3,14159", 3.14159, T),
        };
        // A comma decimal, a dot decimal with comma grouping, and a non-breaking space with a
        // currency sign all parse. «1.234.567,8», «42» and «3,14159» parse as kind Text, and
        // percentages become fractions.
        foreach (var (s, v, k) in ok)
        {
            Assert.True(PdfToExcel.ParseNumber(s, out var got, out var kind), s);
            Assert.Equal(v, got, 9);
            Assert.Equal(k, kind);
        }
        // Dates, codes with leading zeros, phone-like digit groups, words, 17-digit strings, bad
        // grouping such as «1 23», and hyphenated codes must not parse.
        foreach (var s in new[] { "01.02.2024", "007", "8 800 555 35 35", "Итого", "12345678901234567", "1 23", "12-34" })
            Assert.False(PdfToExcel.ParseNumber(s, out _, out _), s);
    }

    /// <summary>
    /// H is a horizontal segment at y running from x = a to b; V is a vertical one at x running
    /// from y = a to b.
    /// </summary>
    static PdfLayout.Rule H(float y, float a, float b) => new() { Hor = true, At = y, A = a, B = b };
    static PdfLayout.Rule V(float x, float a, float b) => new() { Hor = false, At = x, A = a, B = b };

    [Fact]
    public void TablesComeFromRulingLinesAndJoinCellsWithoutLine()
    {
        // 3×2: верхняя строка без средней линии — одна ячейка на два столбца; отрезки внахлёст склеиваются
        var t = PdfLayout.FindTables(new List<PdfLayout.Rule>
        {
            H(100, 10, 120), H(100, 118, 210), H(120, 10, 210), H(140, 10, 210), H(160, 10, 210),
            V(10, 100, 160), V(210, 100, 160), V(110, 120, 160),
            // отдельная рамка — одна ячейка, не таблица; линия без пары — тоже
            H(300, 10, 50), H(320, 10, 50), V(10, 300, 320), V(50, 300, 320), H(400, 0, 500),
        });
        var one = Assert.Single(t);
        // The overlapping segments 10–120 and 118–210 at y 100 join into one top rule. Rows come
        // from y 100, 120, 140 and 160, and columns from x 10, 110 and 210.
        Assert.Equal((3, 2), (one.Rows, one.Cols));
        // The vertical at x 110 starts at y 120, so row 0 has no divider, and its first cell spans
        // both columns while the second is marked covered.
        Assert.Equal(2, one.Cells[0, 0].ColSpan);
        Assert.True(one.Cells[0, 1].Covered);
        // R is x, y, width and height: row 1, column 1 runs from x 110 to 210 and from y 120 to
        // 140.
        Assert.Equal(new System.Drawing.RectangleF(110, 120, 100, 20), one.Cells[1, 1].R);
        // без линии между строками во втором столбце — объединение по вертикали
        var v = PdfLayout.FindTables(new List<PdfLayout.Rule>
        {
            H(0, 0, 100), H(20, 0, 50), H(40, 0, 100), V(0, 0, 40), V(50, 0, 40), V(100, 0, 40),
        }).Single();
        // The middle horizontal at y 20 spans only x 0–50, so column 1 has no divider and its top
        // cell spans both rows.
        Assert.Equal(2, v.Cells[0, 1].RowSpan);
        Assert.Equal(1, v.Cells[0, 0].RowSpan);
    }

    [AvaloniaFact]
    public async Task OpenOutsideSaysSoWhenNothingOpensTheFile()
    {
        // A script named xdg-open that exits with 3 is put first on PATH, so opening any file
        // fails.
        string bin = Directory.CreateDirectory(Path.Combine(TestApp.Home, "bin")).FullName, x = Path.Combine(bin, "xdg-open");
        File.WriteAllText(x, "#!/bin/sh\nexit 3\n");                  // программы для файла нет
        // Mode 0b111_101_101 is rwxr-xr-x, which makes the script executable.
        File.SetUnixFileMode(x, (UnixFileMode)0b111_101_101);
        string old = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + old);
        try
        {
            var w = new Win();
            var t = w.Run("OpenOutside", "/tmp/x.docx", "Word");
            var dlg = await w.Dialog();
            Assert.Contains(Win.All<TextBlock>(dlg), b => (b.Text ?? "").Contains("открывает файлы Word"));
            await Win.Press(dlg, "Понятно");
            await t;
        }
        finally { Environment.SetEnvironmentVariable("PATH", old); }
    }

    [AvaloniaFact]
    public async Task WordDialogStartsWithAllPages()
    {
        var w = new Win(TestPdf.Save("wdlg.pdf", new Pg(595, 842, 0, "a"), new Pg(595, 842, 0, "b")));
        await Win.Until(() => w.Cur != null);
        var t = w.Run("SaveWord");
        var dlg = await w.Dialog();
        await w.Settle();
        // The label includes the page count, here 2, and the All option must be checked.
        Assert.True(Win.All<RadioButton>(dlg).First(r => (string)r.Content! == "Все (2)").IsChecked);
        await Win.Press(dlg, "Отмена");
        await t;
    }
}
