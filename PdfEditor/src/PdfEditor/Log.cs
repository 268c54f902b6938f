using System;

namespace PdfEditor;

/// <summary>
/// Журнал ошибок: строка с временем и контекстом в файле в папке данных.
/// Файл больше 1 МБ переносится в копию с расширением .1.
/// </summary>
internal static class Log
{
        private static readonly object gate = new();

    public static string FilePath =>
        System.IO.Path.Combine(App.DataDir, "Журнал.log");

    public static void Write(string line)
    {
        try
        {
            // One lock covers both rotation and append, so writers in this process cannot
            // interleave them.
            lock (gate)
            {
                var fi = new System.IO.FileInfo(FilePath);
                // The size is checked before appending, so the file can pass 1 MB by one line.
                // Only one older copy is kept.
                if (fi.Exists && fi.Length > 1024 * 1024)
                {
                    // Move поверх существующего .1 бросает IOException — старую копию удаляют заранее.
                    try
                    {
                        var bak = FilePath + ".1";
                        if (System.IO.File.Exists(bak)) System.IO.File.Delete(bak);
                        System.IO.File.Move(FilePath, bak);
                    }
                    catch { }
                }
                // The timestamp is local time.
                System.IO.File.AppendAllText(FilePath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n",
                    System.Text.Encoding.UTF8);
            }
        }
        catch { /* ошибка журнала не должна ронять программу */ }
    }

    /// <summary>
    /// A null exception is logged as "?".
    /// </summary>
    public static void Error(string where, Exception ex) =>
        Write("ОШИБКА [" + where + "] " + (ex?.ToString() ?? "?"));

    /// <summary>Версия, ОС, разрядность, .NET, язык, экран и масштаб интерфейса одной строкой.</summary>
    public static string SystemInfo()
    {
        string windows = Environment.OSVersion.VersionString;
        // Вне Windows реестра нет — Registry.LocalMachine бросает PlatformNotSupportedException,
        // и остаётся OSVersion.VersionString.
        try
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            using var nk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            if (nk is not null)
                windows = nk.GetValue("ProductName") + " " +
                          (nk.GetValue("DisplayVersion") ?? nk.GetValue("ReleaseId")) +
                          " (сборка " + nk.GetValue("CurrentBuild") + ")";
        }
        catch { /* ошибка чтения реестра — не повод ронять запись в журнал */ }

        // Экран и масштаб интерфейса: без них «интерфейс съехал» в журнале не воспроизвести.
        return "CalmeVik 1.7 · " + windows +
               " · " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "-бит Windows" +
               ", процесс " + (Environment.Is64BitProcess ? "64" : "32") + "-бит" +
               " · .NET " + Environment.Version +
               " · язык " + Lng.Code +
               " · экран " + ScreenSize() +
               " · интерфейс " + Math.Round(App.UiK * 100) + " %";
    }

    /// <summary>Размер первичного экрана одной строкой.</summary>
    private static string ScreenSize()
    {
        return LinuxInfo.Screen;
    }

    public static void Start() => Write("—— запуск: " + SystemInfo());

    /// <summary>Хвост файла не больше maxBytes — для обратного письма.</summary>
    public static string Tail(int maxBytes)
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return "";
            var bytes = System.IO.File.ReadAllBytes(FilePath);
            // For 1500 bytes and maxBytes = 1000, the first 500 are skipped. The cut may split a
            // multi-byte character, and the .1 copy is never read.
            int skip = Math.Max(0, bytes.Length - maxBytes);
            return System.Text.Encoding.UTF8.GetString(bytes, skip, bytes.Length - skip);
        }
        catch { return ""; }
    }
}
