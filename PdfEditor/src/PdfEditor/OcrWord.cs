/*
 * Holds one recognised word with its box and line number.
 */
using System.Drawing;

namespace PdfEditor;

internal class OcrWord { public string Text; public RectangleF Box; public int Line; }
