using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CalmeVik.Linux;

namespace Calmevik.Tests;

/// <summary>
/// Окно программы в тесте: открыть файлы, дождаться потока PDF, ответить на диалоги, вызвать
/// действие окна по имени (как его вызывает кнопка панели или меню).
/// </summary>
internal sealed class Win
{
    public readonly MainWindow W;

    public Win(params string[] files)
    {
        W = new MainWindow(files);
        W.Show();
    }

    /// <summary>Окно с открытым файлом: вкладка открыта, листы разложены.</summary>
    public static async Task<Win> Opened(string file)
    {
        var w = new Win(file);
        await Until(() => w.Cur != null);
        await w.Settle();
        return w;
    }

    /// <summary>Ждать условия, прокручивая очередь окна (поток PDF отвечает через неё).</summary>
    public static async Task Until(Func<bool> ok, int ms = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("не дождались условия");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Дать отработать всему, что уже в очереди (в том числе работе в потоке PDF).</summary>
    public async Task Settle()
    {
        var pdf = Get<PdfThread>("pdf");
        await pdf.Run(() => 0);
        for (int i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(5); }
    }

    public T Get<T>(string name)
    {
        var t = typeof(MainWindow);
        var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        if (f != null) return (T)f.GetValue(W)!;
        var p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!;
        return (T)p.GetValue(W)!;
    }

    public void Set(string name, object value) =>
        typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(W, value);

    /// <summary>Вызвать закрытый метод окна; Task — вернуть его (не ждать: он может ждать диалог).</summary>
    public object? Call(string name, params object[] args)
    {
        var m = typeof(MainWindow).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        return m.Invoke(W, args);
    }

    public Task Run(string name, params object[] args) => (Task)Call(name, args)!;

    public Tab? Cur => Get<Tab?>("cur");
    public PdfEditor.PdfDoc Doc => Cur!.Doc;

    /// <summary>Открыть файл, как кнопка «Открыть», и дождаться вкладки.</summary>
    public async Task Open(string path)
    {
        var t = Run("OpenFile", path, null!);
        await Until(() => t.IsCompleted || W.OwnedWindows.Count > 0);
        await Settle();
    }

    /// <summary>Диалог, открытый окном (последний).</summary>
    public async Task<Window> Dialog()
    {
        await Until(() => W.OwnedWindows.Count > 0);
        return W.OwnedWindows[^1];
    }

    /// <summary>Нажать в диалоге кнопку с этим текстом; диалог закрывается (или показывает ошибку проверки).</summary>
    public static async Task Press(Window dlg, string text)
    {
        var b = All<Button>(dlg).First(x => x.Content as string == text);
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        try { await Until(() => !dlg.IsVisible, 1500); } catch (TimeoutException) { }
    }

    public static IEnumerable<T> All<T>(Window dlg) => dlg.GetLogicalDescendants().OfType<T>();

    public static string Texts(Window dlg) => string.Join("\n", All<TextBlock>(dlg).Select(t => t.Text));
}
