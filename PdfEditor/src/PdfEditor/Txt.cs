using System;

namespace PdfEditor
{
    internal static class Txt
    {
        /// <summary>Русское множественное число: 1 часть, 2 части, 5 частей, 11 частей, 21 часть.</summary>
        public static string Plural(int n, string one, string few, string many)
        {
            int a = Math.Abs(n) % 100, b = a % 10;
            if (a >= 11 && a <= 14) return many;
            return b == 1 ? one : b >= 2 && b <= 4 ? few : many;
        }
    }
}
