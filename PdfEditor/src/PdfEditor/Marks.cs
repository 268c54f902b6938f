/*
 * Palettes and mark kinds as parallel arrays: entry i of Colors belongs to Names[i], of LineColors
 * to LineNames[i], and of Kinds to KindNames[i]. Each pair has three entries, so both sides must
 * be read with the same index.
 */
using System.Drawing;

namespace PdfEditor
{
    /// <summary>Цвета и виды пометок текста.</summary>
    static class Marks
    {
        public static readonly Color[] Colors = new Color[] { Color.FromArgb(255, 236, 61), Color.FromArgb(124, 229, 112), Color.FromArgb(255, 140, 198) };
        public static readonly string[] Names = new string[] { "Жёлтый", "Зелёный", "Розовый" };
        public static readonly Color[] LineColors = new Color[] { Color.FromArgb(220, 38, 38), Color.FromArgb(30, 90, 210), Color.FromArgb(30, 30, 30) };
        public static readonly string[] LineNames = new string[] { "Красный", "Синий", "Чёрный" };
        public static readonly int[] Kinds = new int[] { 9, 10, 12 };
        public static readonly string[] KindNames = new string[] { "Выделить", "Подчеркнуть", "Зачеркнуть" };
    }
}
