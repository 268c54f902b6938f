using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>Куда записать: окно «Сохранить» с именем name в папке текущего файла; null — отказались.</summary>
    // «Разделить» предлагает имя самого файла как начало имён частей — сам файл не перезаписывается
    Task<string> AskFolderFile(string title, string name) =>
        AskSaveAs(title, name, "pdf", "Документ PDF", name != Path.GetFileName(cur?.Path));
}
