using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>Заполнение формы: клавиши окна сначала идут в поле (Forms).</summary>
    void initForm() { }
}
