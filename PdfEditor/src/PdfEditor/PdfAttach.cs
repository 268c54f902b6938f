/*
 * Record of one attachment: its name, index and size.
 */
namespace PdfEditor;
internal class PdfAttach { public string Name; public int Index; public long Size; }
