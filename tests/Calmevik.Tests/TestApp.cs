using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using CalmeVik.Linux;

[assembly: AvaloniaTestApplication(typeof(Calmevik.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calmevik.Tests;

/// <summary>Окно без экрана: то же приложение, что строит Program, на безголовой платформе.</summary>
public static class TestApp
{
    /// <summary>Своя папка данных на прогон: настройки и журнал тестов не трогают настоящие.</summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "calmevik-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        PdfEditor.Cfg.Set("ПроверятьОбновления", "0");
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<CpdfApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
