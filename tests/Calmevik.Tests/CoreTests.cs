/*
 * Unit tests for core helpers: the settings file round trip through Cfg, Russian plural forms, the
 * pixel-format bit layout, file replacement in PdfDoc.WriteFileSafe, password errors, and text
 * extraction with character boxes. Files come from TestPdf, and the encryption test also runs qpdf
 * through TestPdf.Sh.
 */
using PdfEditor;

namespace Calmevik.Tests;

public class CoreTests
{
    [Fact]
    public void SettingsRoundTripThroughTheFile()
    {
        // The value holds a newline, a backslash and an equals sign, so the round trip shows the
        // file format keeps all three intact.
        Cfg.Set("ТестКлюч", "строка 1\nстрока 2 \\ конец=да");
        Assert.Contains("ТестКлюч=", File.ReadAllText(Cfg.FilePath));
        // Clearing the private static map through reflection makes Get reread the file instead of
        // answering from memory.
        typeof(Cfg).GetField("map", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        Assert.Equal("строка 1\nстрока 2 \\ конец=да", Cfg.Get("ТестКлюч", ""));
        Assert.Equal("нет", Cfg.Get("НетТакого", "нет"));
    }

    /// <summary>
    /// The cases cover the 11–14 exception (11, 14 and 111 take «частей») and the last-digit rule
    /// (21 takes «часть», 22 takes «части»); zero takes «частей».
    /// </summary>
    [Theory]
    [InlineData(1, "часть"), InlineData(2, "части"), InlineData(4, "части"), InlineData(5, "частей"), InlineData(11, "частей"),
     InlineData(14, "частей"), InlineData(21, "часть"), InlineData(22, "части"), InlineData(111, "частей"), InlineData(0, "частей")]
    public void RussianPlural(int n, string word) => Assert.Equal(word, Txt.Plural(n, "часть", "части", "частей"));

    [Fact]
    public void PixelFormatBitsGiveSizeAndAlpha()
    {
        Assert.Equal(24, System.Drawing.Image.GetPixelFormatSize(System.Drawing.Imaging.PixelFormat.Format24bppRgb));
        Assert.Equal(32, System.Drawing.Image.GetPixelFormatSize(System.Drawing.Imaging.PixelFormat.Format32bppArgb));
        Assert.True(System.Drawing.Image.IsAlphaPixelFormat(System.Drawing.Imaging.PixelFormat.Format32bppPArgb));
        Assert.False(System.Drawing.Image.IsAlphaPixelFormat(System.Drawing.Imaging.PixelFormat.Format32bppRgb));
    }

    [Fact]
    public void WriteFileSafeReplacesAndLeavesNoTemp()
    {
        var dir = Path.Combine(TestPdf.Dir, "safe");
        Directory.CreateDirectory(dir);
        var f = Path.Combine(dir, "out.pdf");
        File.WriteAllText(f, "старое");
        PdfDoc.WriteFileSafe(f, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(f));
        // Only the target file is left in the folder, so no temporary file remains beside it.
        Assert.Single(Directory.GetFiles(dir));
        // A missing folder surfaces as an IOException; the folder is not created.
        Assert.ThrowsAny<IOException>(() => PdfDoc.WriteFileSafe(Path.Combine(dir, "нет", "x.pdf"), new byte[1]));
    }

    [Fact]
    public void PasswordNeededOrWrongThrowsPasswordException()
    {
        var plain = TestPdf.Save("plain.pdf", new Pg(595, 842, 0, "секрет"));
        var enc = Path.Combine(TestPdf.Dir, "enc.pdf");
        TestPdf.Sh("qpdf", "--encrypt", "польз", "влад", "256", "--", plain, enc);
        var none = Assert.Throws<PasswordException>(() => new PdfDoc(enc));
        // Giving no password leaves Wrong false; a wrong password sets it true.
        Assert.False(none.Wrong);
        Assert.True(Assert.Throws<PasswordException>(() => new PdfDoc(enc, "не тот")).Wrong);
        using var d = new PdfDoc(enc, "польз");
        Assert.Equal(1, d.Count);
        Assert.Equal("польз", d.Password);
    }

    [Fact]
    public void GetTextGivesCharsWithBoxesInDisplayPoints()
    {
        var f = TestPdf.Save("text.pdf", new Pg(600, 800, 0, "Привет AB"), new Pg(600, 800, 90, "Xy"));
        using var d = new PdfEditor.PdfDoc(f);
        var t = d.GetText(0);
        Assert.StartsWith("Привет AB", t.Text);
        Assert.Equal(t.Text.Length, t.Box.Length);
        var b = t.Box[0];
        Assert.InRange(b.X, 70, 76);
        // Boxes are in display points with Y growing downward, so the first glyph's bottom lies
        // near the 86 pt baseline.
        Assert.InRange(b.Bottom, 72 + 10, 72 + 16);          // базовая линия 86 пт от верха
        // Pages reports displayed sizes, so the rotated 600 × 800 sheet reads as 800 × 600.
        Assert.Equal(new System.Drawing.SizeF(800, 600), d.Pages[1]);
        var r = d.GetText(1).Box[0];                         // лист повёрнут: строка идёт сверху вниз у правого края
        Assert.True(r.X > 700 && r.Y < 100, r.ToString());
    }
}
