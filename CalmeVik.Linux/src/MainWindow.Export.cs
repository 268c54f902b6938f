using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// Куда сохранить результат: выбор файла в папке текущего документа; расширение дописывается, если его нет.
    /// overwritePrompt = false — не спрашивать «заменить?» (имя — лишь начало имён новых файлов).
    async Task<string> AskSaveAs(string title, string name, string ext, string typeName, bool overwritePrompt = true)
    {
        IStorageFolder start = null;
        try { if (cur != null) start = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(cur.Path)); }
        catch { }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = name, DefaultExtension = ext, SuggestedStartLocation = start,
            ShowOverwritePrompt = overwritePrompt,
            FileTypeChoices = new[] { new FilePickerFileType(typeName) { Patterns = new[] { "*." + ext } } },
        });
        string path = file?.TryGetLocalPath();
        if (path == null) return null;
        if (!path.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) path += "." + ext;
        return path;
    }

    /// Открыть готовый файл программой рабочего стола (xdg-open). Не открылся — сказать об этом.
    async Task OpenOutside(string file, string kind)
    {
        string why = null;
        try
        {
            var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(file);
            using var p = Process.Start(psi);
            // Без окружения рабочего стола xdg-open ждёт, пока программа закроется: не дождались — значит, открылась.
            var exited = p.WaitForExitAsync();
            if (await Task.WhenAny(exited, Task.Delay(5000)) == exited && p.ExitCode != 0)
                why = "xdg-open вернул " + p.ExitCode;
        }
        catch (Exception ex) { why = ex.Message; }
        if (why == null) return;
        PdfEditor.Log.Write("открыть " + file + ": " + why);
        await Dialogs.Message(this, "Открыть файл " + kind,
            "Не нашлась программа, которая открывает файлы " + kind + " (например, LibreOffice). Файл сохранён: " + file);
    }
}
