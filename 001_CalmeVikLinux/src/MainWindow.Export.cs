using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    Task<string> AskSaveAs(string title, string name, string ext, string typeName) => throw new NotImplementedException("Export");
    Task OpenOutside(string file, string kind) => throw new NotImplementedException("Export");
}
