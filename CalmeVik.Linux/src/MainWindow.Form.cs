using Avalonia.Controls;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>Заполнение формы: готовить здесь нечего — клавиши окна и так идут сначала в поле
    /// (OnWindowKey → FormKeyDown), ввод текста — через OnFormText.</summary>
    void InitForm() { }
}
