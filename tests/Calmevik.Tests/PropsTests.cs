/*
 * Checks three document-level actions end to end: editing document properties through the dialog,
 * exporting chosen pages as pictures, and printing through the lp command. Each test saves its own
 * input with TestPdf.Save and drives either the window or a PdfDoc directly. It then reads the
 * result back from outside the program: pdfinfo for the saved properties, the written image files,
 * and the arguments that a replacement lp script recorded. Print and property calls on the open
 * document go through the window's PdfThread.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CalmeVik.Linux;
using PdfEditor;

namespace Calmevik.Tests;

public class PropsTests
{
    /// <summary>
    /// Saves a fresh PDF built from the page descriptions and waits until a window has it open, so
    /// every test starts from a real file on disk.
    /// </summary>
    static Task<Win> Open(string name, params Pg[] pages) => Win.Opened(TestPdf.Save(name, pages));

    [AvaloniaFact]
    public async Task PropertiesWithCyrillicReadBackFromSavedFileAndUndo()
    {
        var w = await Open("props.pdf", new Pg(595, 842, 0, "Текст"));
        // While the window holds the document, reads of w.Doc go through this thread's Run, the
        // same way the test reads it back below.
        var pdf = w.Get<PdfThread>("pdf");
        // The tool is started but not awaited. It stays pending until its dialog is answered, so
        // the dialog is filled first and t is awaited afterwards.
        var t = w.Run("PropsTool");
        var dlg = await w.Dialog();
        var boxes = Win.All<TextBox>(dlg).ToList();
        string[] vals = { "Договор № 5 «Ромашка»", "Иванов И. И.", "Поставка (тема)", "договор, поставка" };
        // The first four boxes are filled in dialog order, and the asserts below expect that order
        // to be Title, Author, Subject and Keywords, the same as PdfDoc.InfoKeys.
        for (int i = 0; i < 4; i++) boxes[i].Text = vals[i];
        await Win.Press(dlg, "Применить");
        await t;
        await w.Settle();
        // Setting properties counts as an edit even though no page content changed.
        Assert.True(w.Doc.Modified);

        var saved = Path.Combine(TestPdf.Dir, "props-saved.pdf");
        // ToFileBytes gives what a save would write; writing it to a separate file leaves
        // props.pdf untouched.
        File.WriteAllBytes(saved, await pdf.Run(() => w.Doc.ToFileBytes()));
        // A second, independent PdfDoc reads every key in InfoKeys order from the saved copy, so
        // the Cyrillic values must survive the round trip.
        var back = await pdf.Run(() => { using var d = new PdfDoc(saved); return PdfDoc.InfoKeys.Select(d.GetInfo).ToArray(); });
        Assert.Equal(vals, back);
        // Each pdfinfo line is split at its first colon into key and trimmed value, so a line such
        // as "Title:   x: y" maps Title to "x: y". The -enc UTF-8 option makes the Cyrillic values
        // comparable with vals.
        var info = TestPdf.Sh("pdfinfo", "-enc", "UTF-8", saved).text.Split('\n').Where(l => l.Contains(':'))
            .ToDictionary(l => l[..l.IndexOf(':')], l => l[(l.IndexOf(':') + 1)..].Trim());
        Assert.Equal(vals, new[] { info["Title"], info["Author"], info["Subject"], info["Keywords"] });
        // Changing properties must neither add nor drop pages.
        Assert.Equal("1", info["Pages"]);

        // Undo returns to the state before the dialog, when Title was still empty.
        await w.Run("Undo");
        await w.Settle();
        Assert.Equal("", await pdf.Run(() => w.Doc.GetInfo("Title")));
    }

    [Fact]
    public void PicturesAreWrittenForChosenPagesAtChosenResolution()
    {
        // There are two 300×200 pt pages. The second has rotation 90, so on screen it is 200 pt
        // wide and 300 pt tall.
        var f = TestPdf.Save("pics.pdf", new Pg(300, 200, 0, "один"), new Pg(300, 200, 90, "два"));
        var dir = Path.Combine(TestApp.Home, "pics");
        Directory.CreateDirectory(dir);
        using var d = new PdfDoc(f);
        // The list [1] selects only the second page. At 144 dpi each point becomes two pixels: 200
        // pt → 400 px and 300 pt → 600 px. The false flag gives PNG here; true, below, gives JPEG,
        // as the file extensions show.
        Assert.Equal(1, d.SaveImages(new List<int> { 1 }, dir, "док", 144, false, null));
        // The name is the prefix, a dash and the one-based page number, so page index 1 becomes
        // «стр. 2».
        Assert.Equal(new[] { "док — стр. 2.png" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        using var png = new System.Drawing.Bitmap(Path.Combine(dir, "док — стр. 2.png"));
        Assert.Equal(400, png.Width);     // лист повёрнут: 200×300 пт на экране, 144 точки на дюйм
        Assert.Equal(600, png.Height);
        // строка «два» идёт сверху вниз правее середины (72 пт от верхнего края листа без поворота), левее — пусто
        bool Dark(int x0, int x1) => Enumerable.Range(x0, x1 - x0).Any(x => Enumerable.Range(0, 600).Any(y => png.GetPixel(x, y).R < 128));
        // At 144 dpi, 72 pt is 144 px. The window from 200 to 259 brackets the rotated line, and
        // the blank left half also confirms the direction of the rotation.
        Assert.True(Dark(200, 260));
        Assert.False(Dark(0, 200));
        // Page index 0 at 72 dpi is one pixel per point, so the unrotated 300 pt width gives 300
        // px. The .jpg name does not clash with the .png already in dir.
        Assert.Equal(1, d.SaveImages(new List<int> { 0 }, dir, "док", 72, true, null));
        Assert.True(new System.Drawing.Bitmap(Path.Combine(dir, "док — стр. 1.jpg")).Width == 300);
    }

    // lp и lpstat подменяются сценариями в начале PATH: видно, с какими параметрами ушла печать.
    [AvaloniaFact]
    public async Task PrintGoesToLpWithPrinterCopiesAndSides()
    {
        // The scripts sit in their own directory under the test home. That directory is put at the
        // front of PATH below, so lp and lpstat resolve there first.
        var bin = Path.Combine(TestApp.Home, "fakebin");
        Directory.CreateDirectory(bin);
        var args = Path.Combine(bin, "lp.args");
        var sent = Path.Combine(bin, "sent.pdf");
        // Writes a /bin/sh script and sets mode rwxr-xr-x so the shell can run it by name through
        // PATH.
        void Script(string name, string body)
        {
            File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(Path.Combine(bin, name), (UnixFileMode)0b111_101_101);
        }
        // This lpstat answers -a with two accepting queues, -p with a printer status and -d with
        // Home as the system default. The dialog is expected to preselect Home even though Office
        // is listed first.
        Script("lpstat", "case \"$1\" in\n-a) echo 'Office accepting requests since Tue'; echo 'Home accepting requests since Tue';;\n"
            + "-p) echo 'printer Office is idle.  enabled since Tue';;\n-d) echo 'system default destination: Home';;\nesac");
        // This lp writes each of its arguments on its own line to lp.args, copies its last
        // argument, the file to print, to sent.pdf, and prints a request id.
        Script("lp", "printf '%s\\n' \"$@\" > '" + args + "'\nfor a; do last=$a; done\ncp \"$last\" '" + sent + "'\necho 'request id is Home-1 (1 file(s))'");
        var path = Environment.GetEnvironmentVariable("PATH");
        // This changes the environment of the whole process; the finally block restores the old
        // PATH even if an assertion fails.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // документ открыт паролем: на печать уходят его листы без шифра
            var f = Path.Combine(TestPdf.Dir, "print.pdf");
            // qpdf encrypts with AES-256 and the user password "secret", so opening the file in
            // the window brings up the password dialog first.
            TestPdf.Sh("qpdf", "--encrypt", "secret", "owner", "256", "--", TestPdf.Save("print0.pdf", new Pg(595, 842, 0, "печать")), f);
            var w = new Win(f);
            var pd = await w.Dialog();
            Win.All<TextBox>(pd).First().Text = "secret";
            await Win.Press(pd, "Открыть");
            // Waits until the window has a current document before the print tool is started.
            await Win.Until(() => w.Cur != null);
            await w.Settle();
            var t = w.Run("PrintTool");
            var dlg = await w.Dialog();
            // Exactly one printer combo box, one copies box and one two-sided check box are
            // expected; Single throws if the dialog holds more of any of them.
            Assert.Equal("Home", Win.All<ComboBox>(dlg).Single().SelectedItem);
            Win.All<NumericUpDown>(dlg).Single().Value = 3;
            Win.All<CheckBox>(dlg).Single().IsChecked = true;
            await Win.Press(dlg, "Печатать");
            await t;
            var got = File.ReadAllLines(args);
            // Only the first eight arguments are compared. -n carries the copy count,
            // sides=two-sided-long-edge comes from the check box, and -t sets the job title to the
            // file name.
            Assert.Equal(new[] { "-d", "Home", "-n", "3", "-o", "sides=two-sided-long-edge", "-t", "print.pdf" }, got[..8]);
            // pdftotext gets no password here, so sent.pdf must hold the decrypted pages.
            Assert.Contains("печать", TestPdf.Sh("pdftotext", sent, "-").text);

            // CUPS без принтеров: lpstat ничего не знает
            Script("lpstat", "echo 'lpstat: No destinations added.' >&2; exit 1");
            t = w.Run("PrintTool");
            dlg = await w.Dialog();
            Assert.Contains("нет принтеров", Win.Texts(dlg));
            await Win.Press(dlg, "Понятно");
            await t;
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
