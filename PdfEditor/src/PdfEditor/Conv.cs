/*
 * Turns a supported file into PDF bytes in memory. ToPdf picks a route by lower-cased extension:
 * PDF files come back as read, images go to PdfDoc.ImagesPdf as JPEG frames, and Word, Excel and
 * PowerPoint files go through OfficeToPdf. OfficeToPdf first drives the installed Office
 * application over late-bound COM, using ViaOffice and the Call/Get/Set reflection helpers. Only
 * if that reports an error does it try a headless LibreOffice run. Each office conversion writes
 * to a uniquely named temporary file that is read back and deleted, so calls share no state. The
 * extension arrays also feed All, Supported and the dialog Filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PdfEditor
{
    // Превращает картинки, Word, Excel, PowerPoint в PDF. Картинки кладём в PDF сами, остальное — через
    // офис, который стоит на компьютере (COM); если его нет — через LibreOffice.
    internal static class Conv
    {
        /// <summary>
        /// Extensions are lower case with the leading dot, matching what Ext returns. Membership in
        /// an array decides both whether a file is accepted and which conversion route it takes.
        /// </summary>
        public static readonly string[] Images = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        public static readonly string[] Word = { ".doc", ".docx", ".docm", ".rtf", ".odt" };
        public static readonly string[] Excel = { ".xls", ".xlsx", ".xlsm", ".ods" };
        public static readonly string[] PowerPoint = { ".ppt", ".pptx", ".odp" };

        /// <summary>
        /// Lazily yields .pdf, then every image, Word, Excel and PowerPoint extension, in that
        /// order. Supported and Filter both walk this sequence, so an extension added to one of the
        /// arrays becomes accepted and selectable in the dialog.
        /// </summary>
        public static IEnumerable<string> All
        {
            get
            {
                yield return ".pdf";
                foreach (string[] group in new[] { Images, Word, Excel, PowerPoint })
                    foreach (string e in group) yield return e;
            }
        }

        /// <summary>
        /// Lower-cases with the invariant culture, so "Photo.JPG" maps to ".jpg". A name without an
        /// extension yields an empty string, which matches no array.
        /// </summary>
        static string Ext(string f) { return Path.GetExtension(f).ToLowerInvariant(); }
        public static bool Supported(string f) { foreach (string e in All) if (Ext(f) == e) return true; return false; }
        public static bool IsImage(string f) { return Array.IndexOf(Images, Ext(f)) >= 0; }
        public static bool IsOffice(string f)
        {
            string e = Ext(f);
            return Array.IndexOf(Word, e) >= 0 || Array.IndexOf(Excel, e) >= 0 || Array.IndexOf(PowerPoint, e) >= 0;
        }

        public static string Filter
        {
            get
            {
                var types = new StringBuilder();
                // Builds the pattern list "*.pdf;*.jpg;*.jpeg;…", putting a semicolon before every
                // entry except the first.
                foreach (string e in All) types.Append(types.Length > 0 ? ";" : "").Append("*" + e);
                // Dialog filters are description|patterns pairs joined by '|'. The combined entry
                // is listed first, followed by PDF only, a shorter image list and all files.
                return "PDF, картинки, Word, Excel, PowerPoint|" + types
                    + "|Документы PDF (*.pdf)|*.pdf|Картинки|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|Все файлы (*.*)|*.*";
            }
        }

        // один файл → PDF (в памяти)
        public static byte[] ToPdf(string f, bool a4)
        {
            string e = Ext(f);
            // PDF input is passed through unchanged, without being parsed.
            if (e == ".pdf") return File.ReadAllBytes(f);
            if (IsImage(f)) return PdfDoc.ImagesPdf(ImageFrames(f), a4);
            if (IsOffice(f)) return OfficeToPdf(f);
            // Only reached for extensions outside every array, because the three branches above
            // cover everything in All.
            throw new Exception("этот тип файла пока не поддерживается");
        }

        // картинка → JPEG-страницы; многостраничный TIFF — постранично, EXIF-поворот учитываем
        static List<PdfDoc.Jpeg> ImageFrames(string f)
        {
            var list = new List<PdfDoc.Jpeg>();
            // The bytes are read once and kept, because the JPEG path reuses them both as page
            // data and as input to ExifOrientation.
            byte[] raw = File.ReadAllBytes(f);
            using (var ms = new MemoryStream(raw))
            using (Image img = Image.FromStream(ms))
            {
                int frames = 1;
                // Formats without page frames may throw here. The fallback count of 1 then treats
                // the image as a single page.
                try { frames = img.GetFrameCount(FrameDimension.Page); } catch { }
                // JPEG files are embedded as their original bytes, so they are not re-encoded.
                // Their rotation is recorded in Rot for the PDF writer instead of being applied to
                // the pixels.
                if (Ext(f) == ".jpg" || Ext(f) == ".jpeg" || Ext(f) == ".jpe" || Ext(f) == ".jfif")
                {
                    int orient = ExifOrientation(raw);
                    // EXIF orientation 6 maps to 90, 8 to 270 and 3 to 180. Any other value,
                    // mirrored ones included, maps to 0.
                    int rot = orient == 6 ? 90 : orient == 8 ? 270 : orient == 3 ? 180 : 0;
                    list.Add(new PdfDoc.Jpeg { Data = raw, W = img.Width, H = img.Height, Rot = rot });
                    return list;
                }
                for (int i = 0; i < frames; i++)
                {
                    // A single-frame image needs no selection. A failed selection is ignored, and
                    // the loop keeps going.
                    try { if (frames > 1) img.SelectActiveFrame(FrameDimension.Page, i); } catch { }
                    // Drawing onto a 24-bit canvas cleared to white flattens transparent PNG or
                    // GIF areas to white before JPEG encoding, since JPEG has no alpha channel.
                    using (var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(img, 0, 0, img.Width, img.Height);
                        }
                        // Non-JPEG images are rotated in their pixels, so W and H read from bmp
                        // afterwards already show the turn. For example, a 400x300 frame with
                        // orientation 6 is stored as 300x400.
                        switch (Orientation(img))
                        {
                            case 3: bmp.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                            case 6: bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                            case 8: bmp.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        }
                        list.Add(new PdfDoc.Jpeg { Data = Jpeg(bmp, 92), W = bmp.Width, H = bmp.Height });
                    }
                }
            }
            return list;
        }

        // Числовой план EXIF-ориентации (1..8) прямо из байтов JPEG — без GDI, без падений.
        public static int ExifOrientation(byte[] j)
        {
            // Walks the JPEG segments after the SOI marker. Each segment is FF, a marker byte and
            // a big-endian length that counts its own two bytes, so the next segment starts at p +
            // 2 + len. Short or malformed data, including index errors caught below, yields 1, the
            // neutral orientation.
            try
            {
                if (j.Length < 4 || j[0] != 0xFF || j[1] != 0xD8) return 1;
                int p = 2;
                while (p + 4 < j.Length)
                {
                    if (j[p] != 0xFF) return 1;
                    int marker = j[p + 1];
                    int len = (j[p + 2] << 8) | j[p + 3];
                    if (marker == 0xE1 && len > 14 && j[p + 4] == (byte)'E' && j[p + 5] == (byte)'x'
                        && j[p + 6] == (byte)'i' && j[p + 7] == (byte)'f')
                    {
                        // The TIFF header follows the 2-byte length and the 6-byte Exif
                        // identifier, so it starts at p + 10. A first byte of 'I' means
                        // little-endian; anything else is read as big-endian.
                        int tiff = p + 10;
                        bool le = j[tiff] == (byte)'I';
                        Func<int, int> u16 = o => le ? j[o] | (j[o + 1] << 8) : (j[o] << 8) | j[o + 1];
                        Func<int, int> u32 = o => le ? j[o] | (j[o + 1] << 8) | (j[o + 2] << 16) | (j[o + 3] << 24)
                                                     : (j[o] << 24) | (j[o + 1] << 16) | (j[o + 2] << 8) | j[o + 3];
                        // The offset of the first IFD is stored at tiff + 4 and counts from the
                        // start of the TIFF header.
                        int ifd = tiff + u32(tiff + 4);
                        if (ifd + 2 > j.Length) return 1;
                        int n = u16(ifd);
                        for (int k = 0; k < n; k++)
                        {
                            // Each IFD entry is 12 bytes: tag, type, count, then value. A short
                            // value such as the orientation sits in the first two bytes of the
                            // value field, at ent + 8. Only the first IFD is searched.
                            int ent = ifd + 2 + k * 12;
                            if (u16(ent) == 0x0112) return u16(ent + 8);
                        }
                        return 1;
                    }
                    if (marker == 0xDA) return 1;     // дальше пошли данные, EXIF уже не будет
                    p += 2 + len;
                }
            }
            catch { }
            return 1;
        }

        // ориентация из свойств (0x0112)
        static int Orientation(Image img)
        {
            try
            {
                // Reads tag 0x0112 through GDI+ properties. An image without properties, or one
                // that throws while they are read, gives 1.
                foreach (PropertyItem pi in img.PropertyItems)
                    if (pi.Id == 0x0112 && pi.Value.Length >= 2) return BitConverter.ToUInt16(pi.Value, 0);
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Encodes at quality q with the GDI+ JPEG encoder found by format GUID. If saving with
        /// that codec and parameter throws, for instance because no encoder was found, it falls
        /// back to a plain JPEG save without a quality setting.
        /// </summary>
        public static byte[] Jpeg(Bitmap b, long q)
        {
            ImageCodecInfo codec = null;
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) codec = c;
            var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
            try
            {
                using (var ms = new MemoryStream()) { b.Save(ms, codec, ep); return ms.ToArray(); }
            }
            catch
            {
                using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Jpeg); return ms.ToArray(); }
            }
        }

        /// <summary>
        /// Late-bound helpers that call methods and properties by name through the runtime type of
        /// a COM object, so no Office interop types are needed. ViaOffice unwraps InnerException to
        /// reach the callee's own message.
        /// </summary>
        static object Call(object o, string m, params object[] a)
        {
            return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, a);
        }
        static object Get(object o, string p)
        {
            return o.GetType().InvokeMember(p, BindingFlags.GetProperty, null, o, null);
        }
        static void Set(object o, string p, object v)
        {
            o.GetType().InvokeMember(p, BindingFlags.SetProperty, null, o, new object[] { v });
        }

        // Временный файл с уникальным именем, чтобы одновременные преобразования не путались между собой.
        static byte[] OfficeToPdf(string f)
        {
            // The temporary path is only a name. Each route writes the PDF there, and the finally
            // block deletes it whether conversion succeeded or threw.
            string tmp = Path.Combine(Path.GetTempPath(), "CalmeVik-" + Guid.NewGuid().ToString("N") + ".pdf");
            string ext = Ext(f);
            string why = null;
            try
            {
                if (Array.IndexOf(Word, ext) >= 0)
                    why = ViaOffice("Word.Application", f, tmp, app =>
                    {
                        // Positional Open arguments: the file name, ConfirmConversions false and
                        // ReadOnly true. Close in finally runs even when export fails, before
                        // ViaOffice quits the application.
                        object doc = Call(Get(app, "Documents"), "Open", f, false, true);
                        try { Call(doc, "ExportAsFixedFormat", tmp, 17); }        // 17 — wdExportFormatPDF
                        finally { Call(doc, "Close", false); }
                    });
                else if (Array.IndexOf(Excel, ext) >= 0)
                    why = ViaOffice("Excel.Application", f, tmp, app =>
                    {
                        Set(app, "DisplayAlerts", false);
                        // Positional Open arguments: the file name, UpdateLinks 0 and ReadOnly
                        // true. The workbook is closed without saving even if the export throws.
                        object wb = Call(Get(app, "Workbooks"), "Open", f, 0, true);
                        try { Call(wb, "ExportAsFixedFormat", 0, tmp); }          // 0 — xlTypePDF
                        finally { Call(wb, "Close", false); }
                    });
                else
                    why = ViaOffice("PowerPoint.Application", f, tmp, app =>
                    {
                        // -1 opens the presentation read-only and the first 0 means not untitled.
                        // The presentation is closed in finally so a failed SaveAs does not leave
                        // it open.
                        object pres = Call(Get(app, "Presentations"), "Open", f, -1, 0, 0);   // 0 — без окна
                        try { Call(pres, "SaveAs", tmp, 32); }                    // 32 — ppSaveAsPDF
                        finally { Call(pres, "Close"); }
                    });
                if (why != null && LibreOffice(f, tmp)) why = null;    // офис не справился — пробуем LibreOffice
                // Even without an error text, a missing output file still fails, with a generic
                // message.
                if (why != null || !File.Exists(tmp))
                    throw new Exception(why ?? "не удалось превратить в PDF");
                return File.ReadAllBytes(tmp);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Returns null on success and an error text otherwise instead of throwing, so OfficeToPdf
        /// can decide whether to fall back to LibreOffice. A ProgID that is not registered produces
        /// a message naming the application taken from its first part, e.g. "Word" from
        /// "Word.Application".
        /// </summary>
        static string ViaOffice(string progId, string f, string tmp, Action<object> work)
        {
            Type t = Type.GetTypeFromProgID(progId);
            if (t == null) return "для «" + Path.GetFileName(f) + "» нужен Microsoft Office (" + progId.Split('.')[0]
                                  + ") или LibreOffice — на этом компьютере их нет";
            object app = null;
            try
            {
                app = Activator.CreateInstance(t);
                // Word is given 0 and the other applications false. A failure to set the value is
                // ignored, so conversion still goes ahead.
                try { Set(app, "DisplayAlerts", progId.StartsWith("Word") ? 0 : false); } catch { }
                work(app);
                return null;
            }
            catch (Exception ex)
            {
                Exception e = ex.InnerException ?? ex;
                return Path.GetFileName(f) + ": " + e.Message;
            }
            finally
            {
                // Quit ends the application started by CreateInstance, and FinalReleaseComObject
                // drops the wrapper's references so the COM server is not held. Each step is
                // guarded separately so that one failing does not skip the other.
                if (app != null) { try { Call(app, "Quit"); } catch { } try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app); } catch { } }
            }
        }

        /// <summary>
        /// Checks the LibreOffice path under Program Files, then under Program Files (x86), and
        /// converts with the first one found. Output goes to a fresh folder because soffice names
        /// the result after the input, e.g. report.docx becomes report.pdf. That file is copied
        /// onto tmp, and only then is true returned.
        /// </summary>
        static bool LibreOffice(string f, string tmp)
        {
            string[] cmds = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice\\program\\soffice.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", "LibreOffice\\program\\soffice.exe") };
            foreach (string cmd in cmds)
            {
                if (File.Exists(cmd))
                {
                    string dir = Path.Combine(Path.GetTempPath(), "CalmeVik-lo-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    try
                    {
                        var psi = new ProcessStartInfo(cmd) { CreateNoWindow = true, UseShellExecute = false };
                        psi.ArgumentList.Add("--headless");
                        psi.ArgumentList.Add("--convert-to");
                        psi.ArgumentList.Add("pdf");
                        psi.ArgumentList.Add("--outdir");
                        psi.ArgumentList.Add(dir);
                        psi.ArgumentList.Add(f);
                        using Process p = Process.Start(psi);
                        // Waits up to 120000 ms, that is two minutes. A converter still running
                        // after that is killed, and the attempt counts as a failure.
                        if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return false; }
                        string outp = Path.Combine(dir, Path.GetFileNameWithoutExtension(f) + ".pdf");
                        if (!File.Exists(outp)) return false;
                        File.Copy(outp, tmp, true);
                        return true;
                    }
                    catch { return false; }
                    finally { try { Directory.Delete(dir, true); } catch { } }
                }
            }
            return false;
        }
    }
}
