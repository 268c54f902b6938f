using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Calmevik.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public async Task OpensFromCommandLineAndShowsPages()
    {
        var f = TestPdf.Save("view.pdf", new Pg(595, 842, 0, "one"), new Pg(595, 842, 0, "two"), new Pg(842, 595, 90, "three"));
        var w = new Win(f);
        await Win.Until(() => w.Cur != null);
        await w.Settle();
        Assert.Equal(3, w.Doc.Count);
        Assert.Equal("стр. 1 из 3", w.Get<TextBlock>("pageText").Text);
        await Win.Until(() => w.Get<System.Collections.IDictionary>("cache").Count > 0);
    }
}

public class CoreTests
{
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
        Assert.InRange(b.Bottom, 72 + 10, 72 + 16);          // базовая линия 86 пт от верха
        Assert.Equal(new System.Drawing.SizeF(800, 600), d.Pages[1]);
        var r = d.GetText(1).Box[0];                         // лист повёрнут: строка идёт сверху вниз у правого края
        Assert.True(r.X > 700 && r.Y < 100, r.ToString());
    }
}
