using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PdfEditor;

namespace CalmeVik.Linux;

internal sealed partial class MainWindow : Window
{
    /// <summary>Защитить паролем: пароль дважды и запреты; защиту ставит сохранение файла (AES-256).</summary>
    private async Task ProtectPdf()
    {
        var pw1 = PasswordBox("Пароль на открытие");
        var pw2 = PasswordBox("Пароль ещё раз");
        pw1.Loaded += (_, _) => pw1.Focus();
        var noPrint = new CheckBox { Content = "Запретить печать" };
        var noCopy = new CheckBox { Content = "Запретить копирование текста и картинок" };
        var noEdit = new CheckBox { Content = "Запретить правку" };
        var stack = new StackPanel { Spacing = 6, MinWidth = 400 };
        stack.Children.Add(Dialogs.Caption("Файл будет открываться только по этому паролю — в любой программе. Забытый пароль не восстановить."));
        stack.Children.Add(pw1);
        stack.Children.Add(pw2);
        stack.Children.Add(noPrint);
        stack.Children.Add(noCopy);
        stack.Children.Add(noEdit);
        if (!await Dialogs.Form(this, "Защитить паролем", stack, "Защитить", () =>
            {
                if (string.IsNullOrEmpty(pw1.Text)) { pw1.Focus(); return "Введите пароль"; }
                if (pw1.Text != pw2.Text) { pw2.Focus(); return "Пароли не совпадают"; }
                return null;
            }))
            return;
        int perm = PdfCrypt.All;
        if (noPrint.IsChecked == true) perm &= ~(PdfCrypt.Print | PdfCrypt.PrintHigh);
        if (noCopy.IsChecked == true) perm &= ~PdfCrypt.Copy;
        if (noEdit.IsChecked == true) perm &= ~(PdfCrypt.Modify | PdfCrypt.Annots | PdfCrypt.Forms | PdfCrypt.Assemble);
        var d = doc; string pw = pw1.Text;
        await pdf.Run(() => { d.SetProtection(pw, perm); return 0; });
        // Защита — свойство документа: её пишет обычное сохранение, и дальше каждое.
        if (await Save(false)) Flash("Защищено паролем: файл открывается только по нему");
    }

    /// <summary>Снять защиту: копия без пароля и без запретов (документ открыт — пароль известен).</summary>
    private async Task UnlockPdf()
    {
        var d = doc;
        var (pw, restricted) = await pdf.Run(() => (d.FilePassword, d.Restricted));
        if (pw == null || (pw.Length == 0 && !restricted))
        {
            await Dialogs.Message(this, "Снять защиту PDF", "У этого файла нет ни пароля, ни запретов — снимать нечего.");
            return;
        }
        string path = await AskSaveAs("Снять защиту — сохранить копию", Path.GetFileNameWithoutExtension(cur!.Path) + " (без защиты).pdf", "pdf", "Документ PDF");
        if (path == null) return;
        try
        {
            var bytes = await pdf.Run(() => d.ToBytesNoSecurity());
            await Task.Run(() => PdfDoc.WriteFileSafe(path, bytes));
            RecentFiles.Add(path);
            int ans = await Dialogs.Ask3(this, "Снять защиту PDF",
                "Сохранена копия без пароля и без запретов:\n" + Path.GetFileName(path), "Открыть копию", "Готово");
            if (ans == 1) await OpenFile(path);
        }
        catch (Exception ex) { Log.Error("снять защиту", ex); await Dialogs.Message(this, "Не удалось сохранить", ex.Message); }
    }
}
