using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    Task ProtectPdf() => throw new NotImplementedException("Protection");
    Task UnlockPdf() => throw new NotImplementedException("Protection");
}
