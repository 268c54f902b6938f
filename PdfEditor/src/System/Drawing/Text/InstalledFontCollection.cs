/*
 * Each read of Families queries every family name from Skia's default font manager and wraps each
 * name in a new FontFamily inside a fresh array.
 */
using SkiaSharp;

namespace System.Drawing.Text
{
    public sealed class InstalledFontCollection : IDisposable
    {
        public FontFamily[] Families
        {
            get
            {
                var list = new System.Collections.Generic.List<FontFamily>();
                foreach (var n in SKFontManager.Default.FontFamilies) list.Add(new FontFamily(n, n));
                return list.ToArray();
            }
        }
        public void Dispose() { }
    }
}
