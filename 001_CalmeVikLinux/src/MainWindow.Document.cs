using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    Task NumberPages() => throw new NotImplementedException("Document tools");
    Task<string> AskFolderFile(string title, string name) => throw new NotImplementedException("Document tools");
}
