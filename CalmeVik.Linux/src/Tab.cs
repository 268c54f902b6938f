using Avalonia;
using PdfEditor;
using System.Collections.Generic;
using System.IO;

namespace CalmeVik.Linux;

internal sealed class Tab
{
    public PdfDoc Doc;
    public string Path;
    public Vector Offset;      // прокрутка — у каждой вкладки своя
    public bool IsNew;
    public double Zoom = 1;
    public bool Fit = true;
    public readonly List<byte[]> Undo = new(), Redo = new();
    /// <summary>
    /// Selected page indices, kept sorted. An Anchor of -1 means no range selection has started.
    /// </summary>
    public readonly SortedSet<int> Sel = new();
    public int Anchor = -1;

    /// <summary>
    /// A null Path gives a null name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
