using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace CalmeVik.Linux;

/// <summary>
/// Progress window for work on the pdf thread. The cancel flag is volatile because the UI thread
/// sets it and the pdf thread reads it.
/// </summary>
internal sealed class Busy
{
    volatile bool cancel;
    Window w;
    ProgressBar bar;
    TextBlock text;

    /// Выполняется в фоновом потоке. false — попросили отменить.
    public bool Step(int done, int total, string caption = null)
    {
        // Called from the pdf thread, so control updates are posted to the UI thread. The returned
        // flag is read now, not after the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (bar == null) return;
            // A total of zero or less means the amount of work is unknown, so the bar animates
            // instead.
            bar.IsIndeterminate = total <= 0;
            // A done count past total is clamped, so 12 of 10 shows a full bar.
            if (total > 0) { bar.Maximum = total; bar.Value = Math.Min(done, total); }
            if (caption != null) text.Text = caption;
        });
        return !cancel;
    }

    /// Показывает окно с полосой и «Отмена», пока работа идёт в потоке pdf.
    public static async Task<(T result, Exception failed, bool cancelled)> Run<T>(
        Window owner, PdfThread pdf, string title, string start, Func<Busy, T> work)
    {
        // Returns a result, an error or a cancel flag. When cancelled, the error is dropped even
        // if one was thrown.
        var b = new Busy
        {
            text = new TextBlock { Text = start, Foreground = Pal.B(Pal.Text), TextWrapping = TextWrapping.Wrap, Width = 380 },
            bar = new ProgressBar { IsIndeterminate = true, Height = 6, Foreground = Pal.B(Pal.AccentOn) },
        };
        var stop = new Button { Content = "Отмена", HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(18, 6), CornerRadius = new CornerRadius(6), Background = Pal.B(Pal.Hover), Foreground = Pal.B(Pal.Text) };
        stop.Click += (_, _) => { b.cancel = true; b.text.Text = "Останавливаю после текущего шага…"; stop.IsEnabled = false; };
        var sp = new StackPanel { Margin = new Thickness(20), Spacing = 14,
            Children = { b.text, b.bar, stop } };
        b.w = new Window { Title = title,
            Content = new LayoutTransformControl { Child = sp, LayoutTransform = new ScaleTransform(Pal.UiK, Pal.UiK) },
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Pal.B(Pal.Panel) };

        bool done = false;
        // Until the work has finished, closing the window only requests a cancel. The window stays
        // open until the work returns.
        b.w.Closing += (_, e) => { if (!done) { e.Cancel = true; b.cancel = true; } };

        // The work starts before the dialog is shown, and the task is awaited while the dialog is
        // on screen.
        var task = pdf.Run(() => work(b));   // длительная работа — в потоке pdf
        var shown = b.w.ShowDialog(owner);   // окно модально, но await управление не блокирует
        T result = default; Exception err = null;
        // An exception wrapped in an AggregateException is unwrapped to its inner exception.
        try { result = await task; } catch (Exception ex) { err = ex is AggregateException a ? a.InnerException : ex; }
        // This must be set before Close, or the Closing handler would veto the close.
        done = true;
        b.w.Close();
        await shown;
        // An OperationCanceledException also counts as a cancel, even if the button was never
        // pressed.
        bool cancelled = b.cancel || err is OperationCanceledException;
        return (result, cancelled ? null : err, cancelled);
    }
}

/// Свои диалоги — в Avalonia нет готового MessageBox.
internal static class Dialogs
{
    static Window Make(string title, Control body, out StackPanel buttons)
    {
        buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right };
        var sp = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16,
            Children = { body, buttons },
        };
        return new Window
        {
            Title = title,
            Content = new LayoutTransformControl { Child = sp, LayoutTransform = new ScaleTransform(Pal.UiK, Pal.UiK) },
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            MinWidth = 360, MaxWidth = 560 * Pal.UiK,   // содержимое увеличено на UiK — окно тоже
            Background = Pal.B(Pal.Panel),
        };
    }

    static Button Btn(string t, bool main) => new Button
    {
        Content = t,
        Padding = new Thickness(18, 6),
        CornerRadius = new CornerRadius(6),
        Background = Pal.B(main ? Pal.Accent : Pal.Hover),
        Foreground = main ? Brushes.White : Pal.B(Pal.Text),
    };

    public static async Task Message(Window owner, string title, string text)
    {
        var w = Make(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Pal.B(Pal.Text) }, out var b);
        var ok = Btn("Понятно", true);
        ok.Click += (_, _) => w.Close();
        b.Children.Add(ok);
        await w.ShowDialog(owner);
    }

    /// Да / Нет / Отмена — для «сохранить перед тем как…».
    public static async Task<int> Ask3(Window owner, string title, string text,
        string yes = "Сохранить", string no = "Не сохранять")
    {
        var w = Make(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Pal.B(Pal.Text) }, out var b);
        // Returns 1 to save, 2 to not save, and 0 to cancel. Closing the window also leaves 0.
        int r = 0;
        var y = Btn(yes, true); y.IsDefault = true; y.Click += (_, _) => { r = 1; w.Close(); };
        var n = Btn(no, false); n.Click += (_, _) => { r = 2; w.Close(); };
        var c = Btn("Отмена", false); c.IsCancel = true; c.Click += (_, _) => { r = 0; w.Close(); };
        // The buttons are added in this order so the main one ends up on the right.
        b.Children.Add(c); b.Children.Add(n); b.Children.Add(y);
        await w.ShowDialog(owner);
        return r;
    }

    /// Диалог с полем. false — отменили.
    public static async Task<bool> Form(Window owner, string title, Control body, string ok, Func<string> check = null)
    {
        var w = Make(title, body, out var b);
        bool res = false;
        var err = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        ((StackPanel)body.Parent!).Children.Insert(1, err);
        var y = Btn(ok, true); y.IsDefault = true;
        y.Click += (_, _) =>
        {
            // The check returns null for valid input. Any text is shown as the error and keeps the
            // window open.
            var e = check?.Invoke();
            if (e != null) { err.Text = e; err.IsVisible = true; return; }
            res = true;
            w.Close();
        };
        var c = Btn("Отмена", false); c.IsCancel = true; c.Click += (_, _) => w.Close();
        b.Children.Add(c); b.Children.Add(y);
        await w.ShowDialog(owner);
        return res;
    }

    public static TextBlock Caption(string t, bool dim = false) => new TextBlock
    {
        Text = t, TextWrapping = TextWrapping.Wrap,
        Foreground = Pal.B(dim ? Pal.TextDim : Pal.Text),
        FontSize = dim ? 12 : 14, Margin = new Thickness(0, dim ? 0 : 6, 0, 0),
    };

    /// Пароль на открытие — null означает отмену, «» — пользователь ввёл пустую строку.
    public static async Task<string> AskPassword(Window owner, string file, bool wrong)
    {
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(new TextBlock
        {
            Text = (wrong ? "Пароль не подошёл. " : "") + "Файл «" + file + "» защищён паролем.",
            TextWrapping = TextWrapping.Wrap, Foreground = Pal.B(Pal.Text),
        });
        var box = new TextBox { PasswordChar = '•', Watermark = "Пароль на открытие" };
        sp.Children.Add(box);
        var w = Make("Пароль", sp, out var b);
        string result = null;
        var ok = Btn("Открыть", true); ok.IsDefault = true;
        // An empty box gives an empty string, not null, so it can be told apart from a cancel.
        ok.Click += (_, _) => { result = box.Text ?? ""; w.Close(); };
        var c = Btn("Отмена", false); c.IsCancel = true; c.Click += (_, _) => w.Close();
        b.Children.Add(c); b.Children.Add(ok);
        w.Opened += (_, _) => box.Focus();
        await w.ShowDialog(owner);
        return result;
    }
}

/// Общий вид форм — цвета берутся из текущей темы.
internal static class Pal
{
    static Color C(System.Drawing.Color c) => Color.FromRgb(c.R, c.G, c.B);
    public static Color Panel => C(PdfEditor.App.Panel);
    public static Color Bar => C(PdfEditor.App.Bar);
    public static Color Back => C(PdfEditor.App.Back);
    public static Color Pages => C(PdfEditor.App.Pages);
    public static Color Line => C(PdfEditor.App.Line);
    public static Color Hover => C(PdfEditor.App.Hover);
    public static Color Pressed => C(PdfEditor.App.Pressed);
    public static Color Text => C(PdfEditor.App.Text);
    public static Color TextDim => C(PdfEditor.App.TextDim);
    public static Color Input => C(PdfEditor.App.Input);
    public static Color Accent => C(PdfEditor.App.Accent);

    public static Color BarText => PdfEditor.Themes.BarDark ? Color.Parse("#FFFCF6") : Text;

    public static Color AccentOn
    {
        get
        {
            if (!PdfEditor.App.DarkTheme) return Accent;
            // In a dark theme, the accent moves 45% toward white. An accent of (0,95,184) becomes
            // (114,167,215), and the byte cast truncates.
            return Color.FromRgb((byte)(Accent.R + (255 - Accent.R) * 0.45),
                                 (byte)(Accent.G + (255 - Accent.G) * 0.45),
                                 (byte)(Accent.B + (255 - Accent.B) * 0.45));
        }
    }

    /// <summary>
    /// Each call makes a new brush, so controls already built keep their old colours after a theme
    /// change.
    /// </summary>
    public static IBrush B(Color c) => new SolidColorBrush(c);
    public static void ApplyTheme()
    {
        PdfEditor.Themes.Apply(PdfEditor.Cfg.Get("Тема", "Песочная"), System.Drawing.Color.FromArgb(0, 95, 184));
        // The application does not exist yet during early startup.
        if (Avalonia.Application.Current != null)
            Avalonia.Application.Current.RequestedThemeVariant = PdfEditor.App.DarkTheme ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
    }

    /// Масштаб интерфейса для окон диалогов.
    public static double UiK = 1;
}
