using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    Task PropsTool() => throw new NotImplementedException("Properties, save as pictures, print");
    Task ImagesTool() => throw new NotImplementedException("Properties, save as pictures, print");
    Task PrintTool() => throw new NotImplementedException("Properties, save as pictures, print");
}
