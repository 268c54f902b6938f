using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{

    /// <summary>Куда записать: окно «Сохранить» с именем name в папке текущего файла; null — отказались.</summary>
    async Task<string> AskFolderFile(string title, string name)
    {
        IStorageFolder start = null;
        // папки может уже не быть — тогда окно откроется там, где захочет само
        try { if (cur?.Path != null) start = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(cur.Path))); }
        catch { }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = name, DefaultExtension = "pdf", SuggestedStartLocation = start,
            // «Разделить» предлагает имя самого файла как начало имён частей — сам файл не перезаписывается
            ShowOverwritePrompt = name != Path.GetFileName(cur?.Path),
            FileTypeChoices = new[] { new FilePickerFileType("Документ PDF") { Patterns = new[] { "*.pdf" } } }
        });
        string path = file?.TryGetLocalPath();
        if (path != null && !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";
        return path;
    }
}
