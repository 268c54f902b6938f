using Avalonia.Controls;

namespace CalmeVik.Linux;

// Входы инструментов правки: каждый включает свой инструмент на листе.
internal sealed partial class MainWindow : Window
{
    void AddTextBox() => StartTool(ETool.Text);
    void EditText() => StartTool(ETool.Line);
    void Mark() => StartTool(ETool.Mark);
    void Note() => StartTool(ETool.Note);
    void RemoveHit() => StartTool(ETool.Erase);
    void RedactManual() => StartTool(ETool.Redact);
}
