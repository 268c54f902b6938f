/*
 * Tests signatures, stamps and pictures on a page. A tool dialog prepares an image, PlaceAt puts
 * its centre at a page point, and Save writes it. The saved page is then rendered one pixel per
 * point, and pixels are counted by colour predicates inside the expected rectangle. Other tests
 * check SigStore keeping signatures, the stamp number counter kept in Cfg, scan cleanup, and
 * placeholder filling in StampLayouts.Render. The tests share Cfg and SigStore, so each one resets
 * the state it depends on.
 */
using System.Drawing;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CalmeVik.Linux;
using PdfEditor;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;

namespace Calmevik.Tests;

/// <summary>Подпись, штамп и картинка на листе: окно → PdfDoc.PasteObj → сохранённый файл.</summary>
public class PicturesTests
{
    /// <summary>Лист сохранённого файла картинкой, 1 точка на пункт.</summary>
    static Bitmap Saved(string path, int page)
    {
        using var d = new PdfDoc(path);
        // Rendering at the page size in points lets pixel coordinates be used as point
        // coordinates.
        return d.Render(page, (int)d.Pages[page].Width, (int)d.Pages[page].Height);
    }

    static bool Ink(Color c) => c.B > 120 && c.R < 110;          // синие чернила подписи и штампа
    static bool White(Color c) => c.R > 245 && c.G > 245 && c.B > 245;

    static int Count(Bitmap b, RectangleF r, Func<Color, bool> ok)
    {
        int n = 0;
        // Edges are truncated to int, so a fractional rectangle loses at most one row and one
        // column.
        for (int y = (int)r.Top; y < (int)r.Bottom; y++)
            for (int x = (int)r.Left; x < (int)r.Right; x++)
                if (ok(b.GetPixel(x, y))) n++;
        return n;
    }

    /// <summary>Действие окна дошло до конца после диалога (иначе — текст диалога, например ошибка проверки).</summary>
    static async Task Done(Task t, Window dlg)
    {
        // Waits up to 5000 ms; if the action hangs, the test fails with the dialog's text, such as
        // a validation message. The following await rethrows any exception from the action.
        try { await Win.Until(() => t.IsCompleted, 5000); } catch (TimeoutException) { Assert.Fail(Win.Texts(dlg)); }
        await t;
    }

    [AvaloniaFact]
    public async Task SignatureDrawnIsKeptAndOfferedNextTime()
    {
        // Removes stored signatures first, so Single below counts only this test's one.
        foreach (var f in SigStore.All()) File.Delete(f);
        var path = TestPdf.Save("sig.pdf", new Pg(595, 842, 0, "Договор"));
        var w = await Win.Opened(path);

        // Первый раз — рисуем мышью, «Запомнить» отмечено само.
        var t = w.Run("SignatureTool");
        var dlg = await w.Dialog();
        // The drawing pad is told apart from other canvases by its width, 460.
        var pad = Win.All<Canvas>(dlg).First(c => c.Width == 460);
        await Win.Until(() => pad.Bounds.Width > 0);
        // Mouse events go to the dialog, so pad points are translated into dialog coordinates.
        var at = (Avalonia.Point p) => Avalonia.VisualExtensions.TranslatePoint(pad, p, dlg)!.Value;
        dlg.MouseDown(at(new(120, 120)), MouseButton.Left);   // середина: при крупном интерфейсе края поля скрыты
        // Zigzag from x 120 to 340 in steps of 20: y is 120 when (x/20)%2 is 0 (x=120) and 60 when
        // it is 1 (x=140).
        for (int x = 120; x <= 340; x += 20) dlg.MouseMove(at(new(x, 120 - (x / 20 % 2) * 60)));
        dlg.MouseUp(at(new(340, 120)), MouseButton.Left);
        // For a newly drawn signature the remember box is already checked.
        Assert.True(Win.All<CheckBox>(dlg).First().IsChecked);
        await Win.Press(dlg, "Поставить на лист");
        await Done(t, dlg);
        Assert.Equal(ETool.Place, w.Get<ETool>("tool"));
        Assert.Single(SigStore.All());
        w.Call("SetTool", ETool.None, null!);                   // Esc: эту не ставим

        // Второй раз — сохранённая подпись предложена; берём её и ставим щелчком.
        t = w.Run("SignatureTool");
        dlg = await w.Dialog();
        var thumb = Win.All<Button>(dlg).First(b => b.Content is Avalonia.Controls.Image);
        // Clicking the thumbnail of the stored signature selects it, and the remember box turns
        // off because it is already saved.
        thumb.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(Win.All<CheckBox>(dlg).First().IsChecked);
        await Win.Press(dlg, "Поставить на лист");
        await Done(t, dlg);
        var size = w.Get<SizeF>("placeSize");
        // 45 mm is 45*72/25.4 ≈ 127.6 pt.
        Assert.Equal(45 * 72 / 25.4, size.Width, 1);          // ширина 45 мм по умолчанию
        await w.Run("PlaceAt", 0, new PointF(300, 600));
        await w.Settle();
        Assert.Equal(ETool.None, w.Get<ETool>("tool"));
        await w.Run("Save", false);
        // Still one stored signature: reusing it did not save a copy.
        Assert.Single(SigStore.All());

        using var page = Saved(path, 0);
        // PlaceAt centres the image on the clicked point, so the expected box is centred on
        // (300,600).
        var r = new RectangleF(300 - size.Width / 2, 600 - size.Height / 2, size.Width, size.Height);
        Assert.True(Count(page, r, Ink) > 20, "подписи нет там, где щёлкнули");
        // Бумага вокруг росчерка прозрачна: большая часть рамки — белый лист.
        Assert.True(Count(page, r, White) > r.Width * r.Height / 2);
        // The top 500 pt hold no blue ink; the page's black text fails Ink because its red is low
        // but its blue is too.
        Assert.Equal(0, Count(page, new RectangleF(0, 0, 595, 500), Ink));
    }

    [AvaloniaFact]
    public async Task StampPlacedOnAllPagesAndNumberCountsUp()
    {
        // An empty counter makes the dialog offer "1".
        Cfg.Set("ШтампНомер", "");
        var path = TestPdf.Save("stamp.pdf", new Pg(595, 842, 0, "Письмо"), new Pg(842, 595, 0, "Приложение"));
        var w = await Win.Opened(path);

        var t = w.Run("StampTool");
        var dlg = await w.Dialog();
        var list = Win.All<ListBox>(dlg).First();
        // Picks the layout by its name in the list.
        list.SelectedIndex = list.Items.Cast<string>().ToList().IndexOf("Входящий №");
        var boxes = Win.All<TextBox>(dlg).ToList();
        Assert.Equal("1", boxes[0].Text);
        boxes[1].Text = "Иванов И. И.";
        // With this box checked the stamp should reach every page, which is what the second-page
        // check below expects.
        Win.All<CheckBox>(dlg).First().IsChecked = true;
        await Win.Press(dlg, "Выбрать место на листе");
        await Done(t, dlg);
        var size = w.Get<SizeF>("placeSize");
        // On a 595×842 page, (480,760) is 115 pt from the right edge and 82 pt from the bottom;
        // the second page's check uses the same offsets from its own bottom-right corner.
        await w.Run("PlaceAt", 0, new PointF(480, 760));      // правый нижний угол
        await w.Settle();
        await w.Run("Save", false);
        // The counter keeps the number just used, and the next dialog offers one more.
        Assert.Equal("1", Cfg.Get("ШтампНомер", ""));
        Assert.Equal("Входящий №", StampLib.Office.Current.Name);

        using (var p0 = Saved(path, 0))
            Assert.True(Count(p0, new RectangleF(480 - size.Width / 2, 760 - size.Height / 2, size.Width, size.Height), Ink) > 200);
        using (var p1 = Saved(path, 1))                       // на другом листе — у того же угла
            Assert.True(Count(p1, new RectangleF(842 - 115 - size.Width / 2, 595 - 82 - size.Height / 2, size.Width, size.Height), Ink) > 200);

        // В следующий раз номер на единицу больше, ФИО и макет запомнены.
        t = w.Run("StampTool");
        dlg = await w.Dialog();
        boxes = Win.All<TextBox>(dlg).ToList();
        Assert.Equal("2", boxes[0].Text);
        Assert.Equal("Иванов И. И.", boxes[1].Text);
        Assert.Equal("Входящий №", Win.All<ListBox>(dlg).First().SelectedItem);
        await Win.Press(dlg, "Отмена");
        await Done(t, dlg);
    }

    [Fact]
    public void NextStampNumberKeepsTail()
    {
        // NextStampNumber is private, so it is called through reflection; it reads the counter
        // from Cfg.
        var next = typeof(MainWindow).GetMethod("NextStampNumber", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Cfg.Set("ШтампНомер", "12-А");
        // The number grows by one and the "-А" tail is kept.
        Assert.Equal("13-А", next.Invoke(null, null));
        Cfg.Set("ШтампНомер", "Б/н");
        // A value without digits comes back unchanged.
        Assert.Equal("Б/н", next.Invoke(null, null));
        // Reset so later tests start from an empty counter.
        Cfg.Set("ШтампНомер", "");
    }

    [AvaloniaFact]
    public async Task PictureKeepsTransparencyOnRotatedPage()
    {
        // Картинка: верхняя половина красная, нижняя прозрачная; лист повёрнут на 90°.
        var path = TestPdf.Save("pic.pdf", new Pg(595, 842, 90, "Фото"));
        var png = Path.Combine(TestPdf.Dir, "half.png");
        using (var b = new Bitmap(40, 40))
        {
            // Only the top 20 rows are painted; the rest stay as a new Bitmap starts, fully
            // transparent, and the PNG keeps that alpha.
            for (int y = 0; y < 20; y++) for (int x = 0; x < 40; x++) b.SetPixel(x, y, Color.Red);
            b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        var w = await Win.Opened(path);
        w.Call("BeginPlace", SigStore.Load(png), new SizeF(100, 100), "Картинка вставлена", false, "");
        await w.Run("PlaceAt", 0, new PointF(200, 300));
        await w.Settle();
        await w.Run("Save", false);

        using var page = Saved(path, 0);
        // The page is turned 90°, so its 595×842 shape renders 842 wide.
        Assert.Equal(842, page.Width);
        var red = (Color c) => c.R > 200 && c.G < 60 && c.B < 60;
        // A 100×100 image centred at (200,300) covers x 150–250 and y 250–350. The 90×40 sample
        // (3600 pixels) in its top half must be mostly red.
        Assert.True(Count(page, new RectangleF(155, 255, 90, 40), red) > 3000);    // верх картинки — вверху
        // The same-size sample in the lower half must show the white page through the transparent
        // pixels.
        Assert.True(Count(page, new RectangleF(155, 305, 90, 40), White) > 3000);  // низ прозрачен — виден лист
    }

    [Fact]
    public void NotAnImageIsRefused()
    {
        Directory.CreateDirectory(TestPdf.Dir);
        var f = Path.Combine(TestPdf.Dir, "note.png");
        File.WriteAllText(f, "это не картинка");
        // Text content under a .png name makes Load throw.
        Assert.ThrowsAny<Exception>(() => SigStore.Load(f));   // InsertPicture: «Картинка не открылась»
    }

    [Fact]
    public void FromScanMakesPaperTransparentAndCrops()
    {
        using var scan = new Bitmap(200, 100, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(scan))
        {
            g.Clear(Color.FromArgb(232, 230, 226));                // серая бумага
            g.FillRectangle(new SolidBrush(Color.FromArgb(30, 40, 120)), 60, 40, 50, 10);
        }
        using var sig = SigStore.FromScan(scan);
        // The ink is a 50×10 block; cropping to it with a 4-pixel margin gives 58×18.
        Assert.Equal(new Size(50 + 8, 10 + 8), sig.Size);      // обрезано по чернилам с полем 4
        // (1,1) lies in the margin, where the grey paper must be fully transparent.
        Assert.Equal(0, sig.GetPixel(1, 1).A);
        // (29,9) is the ink's centre after the crop (4+25, 4+5); it must stay opaque and blue.
        var ink = sig.GetPixel(29, 9);
        Assert.True(ink.A > 240 && ink.B > ink.R, ink.ToString());
    }

    [Fact]
    public void RenderFillsPlaceholdersAndLeavesBlanks()
    {
        StampLib.Office.Load();
        // Loads the stamp library and expects exactly three layouts, in this order.
        Assert.Equal(new[] { "Копия верна", "Получено", "Входящий №" }, StampLib.Office.All.Select(l => l.Name));
        StampLayout L(string s) => new StampLayout { Name = "т", WidthPt = 170, HeightPt = 60, Lines = { new StampLine { Text = s } } };
        byte[] Px(StampLayout l, StampData d)
        {
            // 340×120 pixels is twice the layout's 170×60 points.
            using var b = StampLayouts.Render(l, d, 340, 120);
            var bd = b.LockBits(new Rectangle(0, 0, 340, 120), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Copies the raw pixel bytes so two renders can be compared byte for byte.
            var px = new byte[bd.Stride * 120];
            System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
            b.UnlockBits(bd);
            return px;
        }
        var none = new StampData { Date = new DateTime(2026, 3, 5) };
        var full = new StampData { Date = new DateTime(2026, 3, 5), Number = "17", Owner = "Петров", Title = "Юрист", Org = "ООО Ромашка" };
        // Filled placeholders must render pixel for pixel like the same text written out
        // literally.
        Assert.Equal(Px(L("№ 17 от 05.03.2026 Петров Юрист ООО Ромашка"), none), Px(L("№ {Номер} от {Дата} {ФИО} {Должность} {Организация}"), full));
        // An empty value renders as a run of underscores, not as nothing.
        Assert.Equal(Px(L("№ ____________"), full), Px(L("№ {Номер}"), none));   // пустое — черта для руки
        // In Format32bppArgb the bytes of each pixel run B, G, R, A, so byte 3 is the first
        // pixel's alpha.
        Assert.Equal(0, Px(L("{Номер}"), full)[3]);                               // фон прозрачный
    }
}
