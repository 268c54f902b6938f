using PdfEditor;

namespace Calmevik.Tests;

/// <summary>
/// Лист для теста: размер в пунктах, поворот и строки текста (кириллица тоже — шрифт DejaVu встраивается).
/// Turned — строки повёрнуты самим содержимым (матрица [0 1 -1 0]): идут снизу вверх, первая — слева.
/// </summary>
internal record Pg(float W, float H, int Rot, params string[] Lines) { public bool Turned { get; init; } }

/// <summary>PDF для тестов, собранный через PDFium: строки по 14 пт сверху вниз, с полем 72 пт.</summary>
internal static class TestPdf
{

    public const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    public static byte[] Bytes(params Pg[] pages)
    {
        lock (Pdfium.Sync)
        {
            Pdfium.Init();
            IntPtr doc = Pdfium.FPDF_CreateNewDocument();
            var ttf = File.ReadAllBytes(Font);
            IntPtr font = Pf.FPDFText_LoadFont(doc, ttf, (uint)ttf.Length, 2, 1);
            for (int i = 0; i < pages.Length; i++)
            {
                var p = pages[i];
                IntPtr page = Pdfium.FPDFPage_New(doc, i, p.W, p.H);
                for (int k = 0; k < p.Lines.Length; k++)
                {
                    IntPtr t = Pf.FPDFPageObj_CreateTextObj(doc, font, 14);
                    Pf.FPDFText_SetText(t, System.Text.Encoding.Unicode.GetBytes(p.Lines[k] + "\0"));
                    if (p.Turned) Pf.FPDFPageObj_Transform(t, 0, 1, -1, 0, 72 + 14 + k * 30, 72);
                    else Pf.FPDFPageObj_Transform(t, 1, 0, 0, 1, 72, p.H - 72 - 14 - k * 30);
                    Pdfium.FPDFPage_InsertObject(page, t);
                }
                if (p.Rot != 0) Pdfium.FPDFPage_SetRotation(page, p.Rot / 90);
                Pdfium.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
            }
            Pf.FPDFFont_Close(font);
            var data = PdfDoc.SaveBytes(doc);
            Pdfium.FPDF_CloseDocument(doc);
            return data;
        }
    }

    /// <summary>Записать PDF во временную папку теста и вернуть путь.</summary>
    public static string Save(string name, params Pg[] pages)
    {
        Directory.CreateDirectory(Dir);
        string path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, Bytes(pages));
        return path;
    }

    public static readonly string Dir = Path.Combine(TestApp.Home, "files");

    /// <summary>Текст PDF по страницам: form feed между ними, как у pdftotext.</summary>
    public static string[] Text(string path)
    {
        using var d = new PdfDoc(path);
        return Enumerable.Range(0, d.Count).Select(i => PageText(d, i)).ToArray();
    }

    public static string PageText(PdfDoc d, int i) => d.GetText(i).Text;

    /// <summary>Запустить программу системы (qpdf, poppler-utils): код выхода и её вывод (stdout, затем stderr).</summary>
    public static (int code, string text) Sh(string exe, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, o);
    }
}
