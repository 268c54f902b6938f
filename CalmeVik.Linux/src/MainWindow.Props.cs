using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>«Свойства документа»: название, автор, тема, ключевые слова — в сведения документа;
    /// правка идёт через Edit, Ctrl+Z её отменяет.</summary>
    async Task PropsTool()
    {
        var d = doc!;
        var keys = PdfEditor.PdfDoc.InfoKeys;
        var old = await pdf.Run(() => keys.Select(k => d.GetInfo(k).Trim()).ToArray());
        var caps = new[] { "Название", "Автор", "Тема", "Ключевые слова" };
        var boxes = old.Select(v => Box(v)).ToArray();
        var stack = new StackPanel { Spacing = 4, MinWidth = 400 };
        for (int i = 0; i < keys.Length; i++) { stack.Children.Add(Dialogs.Caption(caps[i])); stack.Children.Add(boxes[i]); }
        stack.Children.Add(Dialogs.Caption("Эти сведения показывают свойства файла в программах просмотра PDF и поиск.", true));
        if (!await Dialogs.Form(this, "Свойства документа", stack, "Применить", null)) return;
        var now = boxes.Select(b => (b.Text ?? "").Trim()).ToArray();
        if (now.SequenceEqual(old)) { Flash("Свойства не изменились"); return; }
        var values = new Dictionary<string, string>();
        for (int i = 0; i < keys.Length; i++) values[keys[i]] = now[i];
        await Edit(x => { x.SetInfo(values); return -1; }, "Свойства документа изменены", true);
    }

    /// <summary>«Сохранить картинками»: страницы по выбору — в PNG или JPEG с выбранным разрешением,
    /// файлы «&lt;имя&gt; — стр. N» в выбранной папке.</summary>
    async Task ImagesTool()
    {
        var d = doc!;
        var scope = ScopeCombo();
        var fmt = Combo(new[] { "PNG — без потерь", "JPEG — файлы меньше" }, 0);
        var dpis = new[] { 72, 150, 200, 300, 600 };
        var res = Combo(dpis.Select(x => x + " точек на дюйм").ToArray(), 1);
        var stack = new StackPanel { Spacing = 6, MinWidth = 400 };
        stack.Children.Add(Dialogs.Caption("Страницы"));
        stack.Children.Add(scope);
        stack.Children.Add(Dialogs.Caption("Формат"));
        stack.Children.Add(fmt);
        stack.Children.Add(Dialogs.Caption("Разрешение"));
        stack.Children.Add(res);
        if (!await Dialogs.Form(this, "Сохранить картинками", stack, "Выбрать папку…", null)) return;
        var pages = PagesScope(scope.SelectedIndex);
        bool jpeg = fmt.SelectedIndex == 1;
        int dpi = dpis[Math.Max(0, res.SelectedIndex)];
        string name = Path.GetFileNameWithoutExtension(cur!.Path);
        IStorageFolder? start = null;
        try { start = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(cur.Path)!); } catch { }
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Папка для картинок", SuggestedStartLocation = start });
        var folder = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (folder == null) return;
        var (n, err, stopped) = await Busy.Run(this, pdf, "Сохранить картинками", "Рисую страницы…",
            b => d.SaveImages(pages, folder, name, dpi, jpeg, (i, cnt) => b.Step(i, cnt, $"Страница {i + 1} из {cnt}…")));
        if (err != null)
        {
            PdfEditor.Log.Error("картинками", err);
            await Dialogs.Message(this, "Не удалось сохранить картинками", err.Message);
            return;
        }
        Flash((stopped ? "Остановлено, сохранено: " : "Сохранено картинками: ") + n + " " + PdfEditor.Txt.Plural(n, "файл", "файла", "файлов") + " → " + folder);
    }

    /// <summary>«Печать»: документ — на принтер CUPS через lp: копии, две стороны.</summary>
    async Task PrintTool()
    {
        var d = doc!;
        var (printers, def) = await Printers();
        if (printers.Count == 0)
        {
            await Dialogs.Message(this, "Печать", "В системе нет принтеров (или служба печати CUPS не запущена). Добавьте принтер в настройках системы и повторите.");
            return;
        }
        var list = Combo(printers.ToArray(), Math.Max(0, printers.IndexOf(def)));
        var copies = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 1, Increment = 1, Width = 140, FormatString = "0" };
        var duplex = new CheckBox { Content = "С двух сторон листа" };
        var stack = new StackPanel { Spacing = 6, MinWidth = 400 };
        stack.Children.Add(Dialogs.Caption("Принтер"));
        stack.Children.Add(list);
        stack.Children.Add(Dialogs.Caption("Копий"));
        stack.Children.Add(copies);
        stack.Children.Add(duplex);
        if (!await Dialogs.Form(this, "Печать", stack, "Печатать", null)) return;
        string printer = printers[Math.Max(0, list.SelectedIndex)];
        int n = (int)(copies.Value ?? 1);
        bool two = duplex.IsChecked == true;
        // листы открытого документа, без шифра: защиту файла принтеру не снять
        var data = await pdf.Run(() => d.ToBytesNoSecurity());
        string tmp = Path.Combine(Path.GetTempPath(), "CalmeVik-print-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        try
        {
            File.WriteAllBytes(tmp, data);
            var (code, output) = await RunTool("lp", "-d", printer, "-n", n.ToString(), "-o", two ? "sides=two-sided-long-edge" : "sides=one-sided",
                "-t", Path.GetFileName(cur!.Path), tmp);
            if (code != 0) { await Dialogs.Message(this, "Печать", "Документ не ушёл на печать: " + output); return; }
            Flash("Отправлено на печать: " + printer + ", копий " + n + (two ? ", с двух сторон" : ""));
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            await Dialogs.Message(this, "Печать", "Не найдена программа печати lp (пакет cups-client): " + e.Message);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Принтеры CUPS (lpstat -a, lpstat -p) и принтер по умолчанию (lpstat -d); нет CUPS — пусто.</summary>
    static async Task<(List<string> names, string def)> Printers()
    {
        var names = new List<string>();
        foreach (var arg in new[] { "-a", "-p" })
        {
            string o;
            try { o = (await RunTool("lpstat", arg)).output; } catch { continue; }
            foreach (var line in o.Split('\n'))
            {
                // «-a»: «имя accepting requests…»; «-p»: «printer имя is idle…»
                var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string? name = w.Length < 2 ? null : arg == "-a" ? (w[1] == "accepting" ? w[0] : null) : (w[0] == "printer" ? w[1] : null);
                if (name != null && !names.Contains(name)) names.Add(name);
            }
        }
        string def = "";
        try
        {
            var o = (await RunTool("lpstat", "-d")).output;
            int i = o.IndexOf(':');
            if (o.StartsWith("system default destination") && i > 0) def = o[(i + 1)..].Trim();
        }
        catch { }
        return (names, def);
    }

    /// <summary>Запустить программу системы и дождаться её; вывод — без перевода (LC_ALL=C).</summary>
    static async Task<(int code, string output)> RunTool(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["LC_ALL"] = "C";
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, ((await o) + (await e)).Trim());
    }
}
