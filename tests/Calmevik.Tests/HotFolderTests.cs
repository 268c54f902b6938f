/*
 * Tests HotFolder.ProcessOnce, which makes one pass over the folder stored in Cfg. A broken PDF
 * goes to "Ошибки" with a reason file beside it and a log entry. A text PDF gets page numbers in
 * "Готово", and its source moves to "Исходные". Each test first calls Folder, because ProcessOnce
 * takes its folder and options from config, not from its arguments. The last test calls
 * PdfDoc.ImagesPdf directly and checks page rotation, A4 fitting, and that image-only pages count
 * as having no text.
 */
using PdfEditor;

namespace Calmevik.Tests;

public class HotFolderTests
{
    static string Folder(string name)
    {
        // Creates a subfolder under TestApp.Home and stores it in Cfg with two option values, "0"
        // and "1"; whatever Folder wrote last is what the next ProcessOnce call sees.
        var dir = Path.Combine(TestApp.Home, name);
        Directory.CreateDirectory(dir);
        Cfg.Set("ГорячаяПапка", dir);
        Cfg.Set("ГорячаяРаспознать", "0");
        Cfg.Set("ГорячаяНомера", "1");
        return dir;
    }

    /// <summary>
    /// Returns an empty string before the names log exists, so the Contains checks fail with a
    /// message instead of throwing on a missing file.
    /// </summary>
    static string Log() => File.Exists(HotFolder.NamesLog) ? File.ReadAllText(HotFolder.NamesLog) : "";

    [Fact]
    public void DamagedFileGoesToErrorsWithReason()
    {
        var dir = Folder("hot-bad");
        // The file starts with a PDF header but has no valid structure behind it, so it can only
        // be rejected once it is parsed.
        File.WriteAllText(Path.Combine(dir, "битый.pdf"), "%PDF-1.7\nэто не PDF");
        Assert.Equal("обработано: 0, с ошибкой: 1", HotFolder.ProcessOnce(null, null));
        Assert.True(File.Exists(Path.Combine(dir, "Ошибки", "битый.pdf")));
        Assert.False(File.Exists(Path.Combine(dir, "битый.pdf")));
        // The reason file takes the source's base name without ".pdf" and adds " — причина.txt".
        Assert.Equal("это не PDF или файл повреждён", File.ReadAllText(Path.Combine(dir, "Ошибки", "битый — причина.txt")));
        Assert.Contains("битый.pdf — Распознать: ошибка: это не PDF или файл повреждён", Log());
    }

    [Fact]
    public void TextPdfIsNumberedIntoDoneAndSourceMovedToOrigins()
    {
        var dir = Folder("hot-ok");
        File.WriteAllBytes(Path.Combine(dir, "текст.pdf"), TestPdf.Bytes(new Pg(595, 842, 0, "Первый"), new Pg(595, 842, 0, "Второй")));
        Assert.Equal("обработано: 1", HotFolder.ProcessOnce(null, null));
        Assert.True(File.Exists(Path.Combine(dir, "Исходные", "текст.pdf")));
        var text = TestPdf.Text(Path.Combine(dir, "Готово", "текст.pdf"));
        Assert.Contains("Первый", text[0]);
        // Removing the page's own word leaves only added text, so finding a "2" proves the second
        // page got a number.
        Assert.Contains("2", text[1].Replace("Второй", ""));
        Assert.Contains("текст.pdf — Нумерация: сделано", Log());
    }

    [Fact]
    public void ImagesPdfTurnsAndFitsPagesAndTheyHaveNoText()
    {
        // картинка 200×100: левая четверть чёрная
        var bmp = new System.Drawing.Bitmap(200, 100);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.White);
            g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.Black), 0, 0, 50, 100);
        }
        var j = Conv.Jpeg(bmp, 90);
        // Both pages use the same 200×100 JPEG; only the second carries Rot = 90.
        var pages = new List<PdfDoc.Jpeg> { new() { Data = j, W = 200, H = 100 }, new() { Data = j, W = 200, H = 100, Rot = 90 } };
        using var d = new PdfDoc("img.pdf", PdfDoc.ImagesPdf(pages, false));
        Assert.Equal(2, d.Count);
        Assert.Equal(d.Pages[0].Width, d.Pages[1].Height, 2);      // повёрнутый лист — стоя
        // After the turn, page 1 is twice as tall as it is wide, matching the 100:200 image.
        Assert.Equal(2 * d.Pages[1].Width, d.Pages[1].Height, 2);
        // Rendered at 50×100, pixel (25,10) lies in the top band, where the black quarter should
        // now be, and (25,90) lies in the white area.
        using (var r = d.Render(1, 50, 100))                        // левый край картинки уехал наверх
        {
            Assert.True(r.GetPixel(25, 10).R < 60);
            Assert.True(r.GetPixel(25, 90).R > 200);
        }
        Assert.Equal(new List<int> { 0, 1 }, d.PagesWithoutText());

        using var a4 = new PdfDoc("a4.pdf", PdfDoc.ImagesPdf(pages.GetRange(1, 1), true));
        // With true, the page gets A4 size in points even though the image is landscape.
        Assert.Equal(new System.Drawing.SizeF(595.28f, 841.89f), a4.Pages[0]);

        using var text = new PdfDoc(TestPdf.Save("hot-text.pdf", new Pg(595, 842, 0, "Есть текст"), new Pg(595, 842, 0)));
        // Only the blank second page is reported; the page with a text line is not.
        Assert.Equal(new List<int> { 1 }, text.PagesWithoutText());
    }
}
