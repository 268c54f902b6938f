using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    Task<string> AskFolderFile(string title, string name) => throw new NotImplementedException("Document tools");
}
