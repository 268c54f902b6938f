using System;
using System.Drawing;
using System.IO;

namespace PdfEditor
{
    /// <summary>Общее состояние программы: цвета темы (их задаёт Themes.Apply), размер интерфейса, папка данных.</summary>
    internal static class App
    {
        public static Color Panel, Bar, Back, Pages, Line, Hover, Pressed, Text, TextDim, Input, Accent;
        public static bool DarkTheme;
        public static string ThemeName = "";
        public static double UiK = 1;

        /// <summary>Папка данных программы: настройки, журнал, подписи (~/.config/CalmeVik).</summary>
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CalmeVik"); }
        }
    }
}
