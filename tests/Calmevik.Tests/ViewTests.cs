/*
 * Opens a three-page document, its last page landscape with rotation 90, checks the page count and
 * page label, then waits until at least one page is cached.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Calmevik.Tests;

public class ViewTests
{
    [AvaloniaFact]
    public async Task OpensFromCommandLineAndShowsPages()
    {
        var f = TestPdf.Save("view.pdf", new Pg(595, 842, 0, "one"), new Pg(595, 842, 0, "two"), new Pg(842, 595, 90, "three"));
        var w = await Win.Opened(f);
        Assert.Equal(3, w.Doc.Count);
        Assert.Equal("стр. 1 из 3", w.Get<TextBlock>("pageText").Text);
        await Win.Until(() => w.Get<System.Collections.IDictionary>("cache").Count > 0);
    }
}
