/*
 * Tests for filling PDF forms in the window. FormPdf writes a one-page AcroForm by hand: a text
 * field, a checkbox with Yes and Off appearances, and a combo box. Started opens the file and
 * switches to the form tool, and Click, Type and Key feed mouse, text and key events to the
 * window's handlers. Results are checked from outside: qpdf's JSON gives the saved field values,
 * pdftoppm renders the saved page, and Dark counts dark pixels in a region of either a bitmap or
 * raw RGB.
 */
using System.Drawing;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CalmeVik.Linux;
using PdfEditor;

namespace Calmevik.Tests;

public class FormTests
{
    /// <summary>
    /// Бланк 400×300 пт: текстовое поле name (40,76–240,100 на экране), флажок agree (40,132–58,150)
    /// со своим видом Yes/Off, выпадающий список city (40,176–240,200).
    /// </summary>
    internal static string FormPdf(string name)
    {
        // Appearance streams: Yes strokes a square and a tick path, Off strokes only the square,
        // and box is the outline shared by the text field and the list.
        string yes = "0 0 0 RG 0.5 0.5 17 17 re S 3 9 m 7 4 l 15 15 l S", off = "0 0 0 RG 0.5 0.5 17 17 re S", box = "0 0 0 RG 0.5 0.5 199 23 re S", text = "BT /Helv 12 Tf 40 250 Td (Form) Tj ET";
        // Objects are numbered from 1 by array position, so 6 0 R names the sixth string.
        // Rectangles use a bottom-left origin, so the name field at y 200–224 appears at 76–100 on
        // the 300 pt page. Ff 131072 is the combo-box flag bit.
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R 7 0 R 8 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Contents 4 0 R /Resources << /Font << /Helv 5 0 R >> >> /Annots [6 0 R 7 0 R 8 0 R] >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [40 200 240 224] /F 4 /P 3 0 R /DA (/Helv 12 Tf 0 g) /MK << /BC [0 0 0] >> /AP << /N 11 0 R >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /Rect [40 150 58 168] /F 4 /P 3 0 R /V /Off /AS /Off /MK << /BC [0 0 0] /CA (4) >> /DA (/ZaDb 12 Tf 0 g) /AP << /N << /Yes 9 0 R /Off 10 0 R >> >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Ch /Ff 131072 /T (city) /Rect [40 100 240 124] /F 4 /P 3 0 R /Opt [(Moscow) (Paris) (Rome)] /DA (/Helv 12 Tf 0 g) /MK << /BC [0 0 0] >> /AP << /N 11 0 R >> >>",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length {yes.Length} >>\nstream\n{yes}\nendstream",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length {off.Length} >>\nstream\n{off}\nendstream",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 200 24] /Length {box.Length} >>\nstream\n{box}\nendstream",
        };
        var sb = new System.Text.StringBuilder("%PDF-1.7\n");
        var at = new List<int>();
        // Each object's offset is recorded before it is written. The content is ASCII only, so
        // character and byte offsets match.
        for (int i = 0; i < objs.Length; i++) { at.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int x = sb.Length;
        // The xref table opens with the free entry for object 0, followed by one 20-byte line per
        // object holding its 10-digit offset.
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in at) sb.Append($"{o:D10} 00000 n \n");
        // startxref points at x, the offset where the xref keyword begins.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{x}\n%%EOF\n");
        Directory.CreateDirectory(TestPdf.Dir);
        string path = Path.Combine(TestPdf.Dir, name);
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
        return path;
    }

    /// <summary>Значения полей, как их видит qpdf --json (другая программа).</summary>
    internal static Dictionary<string, string?> Fields(string pdf)
    {
        using var j = JsonDocument.Parse(TestPdf.Sh("qpdf", "--json", pdf).text);
        return j.RootElement.GetProperty("acroform").GetProperty("fields").EnumerateArray()
            .ToDictionary(f => f.GetProperty("fullname").GetString()!, f => f.GetProperty("value").ValueKind == JsonValueKind.String ? Unq(f.GetProperty("value").GetString()!) : null);

    static string Unq(string s) => s.StartsWith("u:") ? s[2..] : s;       // qpdf: «u:» — строка Юникода
    }

    static async Task<Win> Started(string file)
    {
        var w = await Win.Opened(file);
        await w.Run("StartForm");
        await w.Settle();
        return w;
    }

    static async Task Click(Win w, float x, float y)
    {
        // FormMouse is called twice at the same point, first with 1 and then with 2, to make one
        // click.
        await w.Run("FormMouse", 0, new PointF(x, y), 1, Keys.None);
        await w.Run("FormMouse", 0, new PointF(x, y), 2, Keys.None);
    }

    static async Task Type(Win w, string s)
    {
        // Text arrives through OnFormText with the TextInput routed event set.
        w.Call("OnFormText", w.W, new TextInputEventArgs { Text = s, RoutedEvent = InputElement.TextInputEvent });
        await w.Settle();
    }

    static async Task Key(Win w, Key k, KeyModifiers m = KeyModifiers.None)
    {
        // FormKeyDown reports whether it handled the key, and every key used here must be handled.
        Assert.True((bool)w.Call("FormKeyDown", new KeyEventArgs { Key = k, KeyModifiers = m, RoutedEvent = InputElement.KeyDownEvent })!);
        await w.Settle();
    }

    [AvaloniaFact]
    public async Task PdfWithoutFieldsSaysSo()
    {
        var w = new Win(TestPdf.Save("nofields.pdf", new Pg(300, 300, 0, "text")));
        await Win.Until(() => w.Cur != null);
        var t = w.Run("StartForm");
        var dlg = await w.Dialog();
        Assert.Contains("В этом PDF нет полей формы", Win.Texts(dlg));
        await Win.Press(dlg, "Понятно");
        await t;
        // A file without fields leaves the tool unchanged.
        Assert.NotEqual(ETool.Form, w.Get<ETool>("tool"));
    }

    [AvaloniaFact]
    public async Task FillsFieldsShowsThemAndSavesValues()
    {
        var f = FormPdf("fill.pdf");
        var w = await Started(f);
        Assert.Equal(ETool.Form, w.Get<ETool>("tool"));
        // Document calls run on the PdfThread that owns it, as all Doc calls in these tests do.
        var before = await w.Get<PdfThread>("pdf").Run(() => w.Doc.Render(0, 400, 300));
        await Click(w, 60, 88);
        await Type(w, "Иван Петров");
        // Набранное видно сразу, до записи в поле.
        var typed = await w.Get<PdfThread>("pdf").Run(() => w.Doc.Render(0, 400, 300));
        // The name field's inside must gain more than 20 dark pixels over the blank render.
        Assert.True(Dark(typed, 42, 78, 200, 20) > Dark(before, 42, 78, 200, 20) + 20);
        await Click(w, 49, 141);                                  // флажок
        await Click(w, 233, 188);                                 // список: открыть
        // Items of the opened list fall below the field's bottom edge at 200: Paris near y 222,
        // and Rome near 236 in the next test.
        await Click(w, 80, 222);                                  // «Paris» в раскрытом списке
        await w.Run("Save", false);
        await w.Settle();
        var v = Fields(f);
        Assert.Equal("Иван Петров", v["name"]);
        // qpdf reports the checkbox state as the name /Yes.
        Assert.Equal("/Yes", v["agree"]);
        Assert.Equal("Paris", v["city"]);
        // poppler рисует значения из сохранённого файла: текст в поле имени и в списке, галочка.
        var png = Ppm(f, out int pw, out _);
        Assert.True(Dark(png, pw, 42, 78, 150, 20) > 20);
        Assert.True(Dark(png, pw, 42, 178, 150, 20) > 20);
        Assert.True(Dark(png, pw, 43, 135, 12, 12) > 8);
    }

    [AvaloniaFact]
    public async Task ListItemPickedByMouseInWindowIsShownAndSaved()
    {
        var f = FormPdf("pick.pdf");
        var w = await Started(f);
        var slot = w.Get<List<Avalonia.Controls.Border>>("slots")[0];
        async Task Mouse(double x, double y)      // нажатие и отпускание подряд, как у живой мыши
        {
            // Form coordinates are scaled by K, then translated from the page slot into window
            // coordinates.
            var p = slot.TranslatePoint(new Avalonia.Point(x, y) * w.Get<double>("K"), w.W)!.Value;
            w.W.MouseDown(p, MouseButton.Left); w.W.MouseUp(p, MouseButton.Left);
            await w.Settle();
        }
        await Mouse(80, 188); await Mouse(233, 188); await Mouse(80, 222);   // поле списка, стрелка, «Paris»
        await Mouse(300, 260);                                               // мимо полей: выбор записан и виден
        Assert.True(Dark(await w.Get<PdfThread>("pdf").Run(() => w.Doc.Render(0, 400, 300)), 42, 178, 150, 20) > 20);
        await Mouse(233, 188); await Mouse(80, 236);                         // снова, после листа без фокуса: «Rome»
        await w.Run("Save", false);
        Assert.Equal("Rome", Fields(f)["city"]);
        Assert.Contains("Rome", TestPdf.Sh("pdftotext", f, "-").text);                // вид поля в файле — тот же, что /V
    }

    [AvaloniaFact]
    public async Task KeysEditTheFieldAndTabMovesOn()
    {
        var f = FormPdf("keys.pdf");
        var w = await Started(f);
        await Click(w, 60, 88);
        await Type(w, "abcd");
        await Key(w, Avalonia.Input.Key.Back);                     // abc
        await Key(w, Avalonia.Input.Key.Home);
        await Type(w, "X");                                       // Xabc
        await Key(w, Avalonia.Input.Key.End);
        await Key(w, Avalonia.Input.Key.Left);
        await Key(w, Avalonia.Input.Key.Left);
        await Key(w, Avalonia.Input.Key.Delete);                   // Xac
        await Key(w, Avalonia.Input.Key.Right);
        // Ctrl+A selects the whole field, so FormSelected returns its full text.
        await Key(w, Avalonia.Input.Key.A, KeyModifiers.Control);
        Assert.Equal("Xac", await w.Get<PdfThread>("pdf").Run(() => w.Doc.FormSelected()));
        // Pasting over the selection replaces it with the new text.
        await w.Get<PdfThread>("pdf").Run(() => { w.Doc.FormPaste("Новое"); return 0; });
        await Key(w, Avalonia.Input.Key.Tab);                      // к флажку: пробел ставит галочку
        await Type(w, " ");
        await w.Run("Save", false);
        var v = Fields(f);
        Assert.Equal("Новое", v["name"]);
        Assert.Equal("/Yes", v["agree"]);
    }

    [AvaloniaFact]
    public async Task LeavingTheToolCommitsAndUndoesAsOneStep()
    {
        var f = FormPdf("leave.pdf");
        var w = await Started(f);
        await Click(w, 60, 88);
        await Type(w, "Ок");
        // Switching the tool off commits the typed text into the field.
        w.Call("SetTool", ETool.None, null!);
        await w.Settle();
        string tmp = Path.Combine(TestPdf.Dir, "leave-out.pdf");
        File.WriteAllBytes(tmp, await w.Get<PdfThread>("pdf").Run(() => w.Doc.ToFileBytes()));
        Assert.Equal("Ок", Fields(tmp)["name"]);
        await w.Run("Undo");
        await w.Settle();
        File.WriteAllBytes(tmp, await w.Get<PdfThread>("pdf").Run(() => w.Doc.ToFileBytes()));
        // After one Undo the name has no value, so the typing and its commit formed a single step.
        Assert.Null(Fields(tmp)["name"]);
    }

    static int Dark(Bitmap b, int x0, int y0, int w, int h)
    {
        int n = 0;
        for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + w; x++)
                if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
        return n;
    }

    /// <summary>Лист 1 глазами poppler (pdftoppm, 72 точки на дюйм): RGB по строкам.</summary>
    internal static byte[] Ppm(string pdf, out int w, out int h)
    {
        string o = Path.Combine(TestPdf.Dir, Path.GetFileNameWithoutExtension(pdf) + "-pp");
        // -f 1 -l 1 limits rendering to page 1, and -singlefile drops the page number from the
        // name, so the file is o plus .ppm.
        TestPdf.Sh("pdftoppm", "-r", "72", "-f", "1", "-l", "1", "-singlefile", pdf, o);
        var b = File.ReadAllBytes(o + ".ppm");
        // The header splits on whitespace into the magic, width, height and the rest; 20 bytes are
        // enough to read the width and height.
        var head = System.Text.Encoding.ASCII.GetString(b, 0, 20).Split((char[])null!, 5, StringSplitOptions.RemoveEmptyEntries);
        w = int.Parse(head[1]); h = int.Parse(head[2]);
        // The pixels are the last w × h × 3 bytes, which skips the header whatever its length.
        return b[(b.Length - w * h * 3)..];
    }

    internal static int Dark(byte[] rgb, int width, int x0, int y0, int w, int h)
    {
        int n = 0;
        for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + w; x++)
            {
                int o = (y * width + x) * 3;
                // A pixel counts as dark when its RGB sum is below 384, about half of 765.
                if (rgb[o] + rgb[o + 1] + rgb[o + 2] < 384) n++;
            }
        return n;
    }
}
