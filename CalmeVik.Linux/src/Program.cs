/*
 * Reads the distribution identity from os-release, runs all PDFium calls on one dedicated queue
 * thread, and starts either a headless hot-folder run or an Avalonia desktop app. The first log
 * line reads Updates.Version and OsInfo.Pretty, which runs both static initializers before
 * anything else uses them. The background update check sends the version, OS, architecture and a
 * stored random install ID. It records today's date only when the HTTP status is a success, so a
 * failed check is tried again on a later call.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using PdfEditor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeVik.Linux;

/// <summary>
/// Среда запуска: какой именно Linux, по данным os-release.
/// </summary>
static class OsInfo
{
    /// <summary>
    /// These defaults stay if os-release is missing or unreadable, and Logo and LogoFile stay null
    /// in that case.
    /// </summary>
    public static string Id = "", Name = "Linux", Version = "", Pretty = "Linux", Logo, LogoFile;

    static OsInfo()
    {
        // Any exception keeps whatever fields were already assigned before it was thrown.
        try
        {
            // /etc/os-release is used in preference to /usr/lib/os-release.
            var path = File.Exists("/etc/os-release") ? "/etc/os-release"
                     : File.Exists("/usr/lib/os-release") ? "/usr/lib/os-release" : null;
            if (path == null) return;
            var d = new Dictionary<string, string>();
            foreach (var raw in File.ReadAllLines(path))
            {
                int i = raw.IndexOf('=');
                // Skips lines with no '=', lines where '=' is the first character, and comment
                // lines.
                if (i <= 0 || raw.StartsWith("#")) continue;
                // A repeated key keeps its last value, and quotes are stripped, so
                // PRETTY_NAME="Foo 2" gives Foo 2.
                d[raw[..i].Trim()] = raw[(i + 1)..].Trim().Trim('"', '\'');
            }
            if (d.TryGetValue("ID", out var id)) Id = id;
            if (d.TryGetValue("NAME", out var n)) Name = n;
            if (d.TryGetValue("VERSION_ID", out var v)) Version = v;
            // If PRETTY_NAME is absent or empty, NAME=Foo with no VERSION_ID gives "Foo " and then
            // the trimmed "Foo".
            Pretty = d.TryGetValue("PRETTY_NAME", out var p) && p.Length > 0 ? p : (Name + " " + Version).Trim();
            if (d.TryGetValue("LOGO", out var l) && l.Length > 0) Logo = l;
            // A non-empty LOGO key wins over ID as the icon name.
            LogoFile = FindLogo(Logo ?? Id);
        }
        catch { }
    }

    /// <summary>Российская система.</summary>
    public static bool Domestic => Id.Contains("astra") || Id.Contains("redos") || Id.Contains("altlinux")
        || Id == "alt" || Id.Contains("rosa") || Id.Contains("osnova");

    /// <summary>Файл значка системы: ищется в pixmaps и в темах значков.</summary>
    static string FindLogo(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var dirs = new List<string> { "/usr/share/pixmaps" };
        // The search looks in pixmaps first, then from larger to smaller sizes, trying the four
        // themes in order within each size. The first existing .png is returned.
        foreach (var size in new[] { "256x256", "128x128", "96x96", "64x64", "48x48" })
            foreach (var theme in new[] { "hicolor", "breeze", "Adwaita", "fly-astra-flat" })
                dirs.Add("/usr/share/icons/" + theme + "/" + size + "/apps");
        foreach (var dir in dirs)
            foreach (var ext in new[] { ".png" })
            {
                var p = Path.Combine(dir, name + ext);
                if (File.Exists(p)) return p;
            }
        return null;
    }
}

/// <summary>Поток с очередью: все обращения к PDFium идут через один поток.</summary>
sealed class PdfThread
{
    /// <summary>
    /// Only the worker thread takes items from this queue, so actions run one at a time in the
    /// order they were added.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new();

    public PdfThread()
    {
        // Adding is never completed, so the loop lasts for the whole process. Marking the thread
        // as background lets the process exit anyway.
        var t = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); })
        { IsBackground = true, Name = "CPDF-PDFium" };
        t.Start();
        // Init is queued first, so it runs before any work submitted later.
        Run(() => Pdfium.Init());
    }

    public Task<T> Run<T>(Func<T> f)
    {
        // Asynchronous continuations stop awaiting code from resuming on the PDFium thread and
        // holding up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An exception from f goes into the task and does not stop the worker loop.
        queue.Add(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task;
    }

    /// <summary>
    /// Wraps the action as a function that returns a dummy 0.
    /// </summary>
    public Task Run(Action a) => Run(() => { a(); return 0; });
}

static class Program
{
    /// <summary>Точка входа. Avalonia сам поднимает окно и цикл событий.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // If ExceptionObject is not an Exception, null is logged as the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => PdfEditor.Log.Error("необработанная ошибка", e.ExceptionObject as Exception);
        try
        {
            PdfEditor.Log.Write($"—— запуск Linux {Updates.Version} · {OsInfo.Pretty} ({Environment.OSVersion}) · .NET {Environment.Version}");
            // Hot-folder mode returns before any Avalonia setup happens.
            if (args.Contains("--hot-folder")) { HotFolder.RunHeadless(); return 0; }
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception e)
        {
            // Startup failures are written to the log and to stderr, and the process exits with
            // code 1.
            PdfEditor.Log.Error("запуск", e);
            System.Console.Error.WriteLine("CalmeVik: " + e.Message);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<CpdfApp>().UsePlatformDetect().LogToTrace();
}

sealed class CpdfApp : Avalonia.Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The light variant is forced whatever the system theme is.
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.MainWindow = new MainWindow(d.Args ?? System.Array.Empty<string>());
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>Проверка новой версии.</summary>
static class Updates
{
    const string Url = "https://updates.example/version.json";
    public static readonly string Version = Ver();

    static string Ver()
    {
        try { var v = typeof(Updates).Assembly.GetName().Version; if (v != null) return v.Build > 0 ? v.ToString(3) : v.ToString(2); }
        catch { }
        return "1.8";
    }

    /// <summary>Случайный номер установки, передаётся при проверке обновлений.</summary>
    static string InstallId()
    {
        var id = Cfg.Get("НомерУстановки", "");
        // Any stored value whose length is not exactly 16 is replaced with the first 16 hex digits
        // of a new GUID, and the new value is saved.
        if (id.Length != 16) { id = Guid.NewGuid().ToString("N")[..16]; Cfg.Set("НомерУстановки", id); }
        return id;
    }

    /// <summary>Отложенная проверка в фоне, не чаще раза в день.</summary>
    public static void CheckSoon()
    {
        try
        {
            // Any value other than "1" turns the check off.
            if (Cfg.Get("ПроверятьОбновления", "1") != "1") return;
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            // The date is compared as a local yyyy-MM-dd string.
            if (Cfg.Get("ОбновленияПроверены", "") == today) return;
            Task.Run(async () =>
            {
                // The request waits 4 seconds after the call returns.
                await Task.Delay(4000);
                try
                {
                    var v = Version;
                    // Id "foo" with Version "2.1" gives "Linux-foo-2.1", and an empty Id gives
                    // "Linux-other".
                    var os = ("Linux-" + (OsInfo.Id.Length > 0 ? OsInfo.Id : "other") + (OsInfo.Version.Length > 0 ? "-" + OsInfo.Version : "")).Replace(' ', '-');
                    var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
                    var url = Url + "?v=" + Uri.EscapeDataString(v) + "&lang=ru&os=" + Uri.EscapeDataString(os)
                            + "&arch=" + arch + "&ch=linux&id=" + InstallId();
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("CalmeVik-Linux/" + v);
                    var resp = await http.GetAsync(url);
                    // The response body is ignored, and only the status code decides whether the
                    // date is recorded.
                    if (resp.IsSuccessStatusCode) Cfg.Set("ОбновленияПроверены", today);
                }
                catch (Exception e) { try { Log.Write("обновления: " + e.Message); } catch { } }
            });
        }
        catch { }
    }
}
