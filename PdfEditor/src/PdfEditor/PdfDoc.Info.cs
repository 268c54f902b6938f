using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    internal partial class PdfDoc
    {
        /// <summary>Поля сведений о документе, которые правит окно «Свойства документа».</summary>
        public static readonly string[] InfoKeys = { "Title", "Author", "Subject", "Keywords" };
        // Остальные строки сведений переписываются как были.
        static readonly string[] InfoKept = { "Creator", "Producer", "CreationDate", "ModDate" };

        /// <summary>Строка из сведений о документе (Title, Author…); нет — пустая.</summary>
        public string GetInfo(string key)
        {
            var tag = Encoding.ASCII.GetBytes(key + "\0");
            int n = (int)Pf.FPDF_GetMetaText(Doc, tag, null, 0);
            if (n <= 2) return "";
            var b = new byte[n];
            Pf.FPDF_GetMetaText(Doc, tag, b, (nuint)n);
            return Encoding.Unicode.GetString(b, 0, n - 2);
        }

        /// <summary>
        /// Записать сведения о документе: новый словарь Info дописывается к байтам приращением
        /// (объект, xref, трейлер с /Prev), документ открывается заново. Пустое значение — поля нет.
        /// У файла с шифром — к байтам без шифра, и шифр файла ставится заново: иначе PDFium расшифрует строки в мусор.
        /// </summary>
        public void SetInfo(IDictionary<string, string> values)
        {
            var all = new Dictionary<string, string>();
            foreach (var k in InfoKept) all[k] = GetInfo(k);
            foreach (var k in InfoKeys) all[k] = values.TryGetValue(k, out var v) ? v ?? "" : GetInfo(k);
            bool locked = Pf.FPDF_GetSecurityHandlerRevision(Doc) >= 0;
            byte[] pdf = locked ? ToBytesNoSecurity() : ToBytes();
            string tail = Encoding.Latin1.GetString(pdf, Math.Max(0, pdf.Length - 4096), Math.Min(pdf.Length, 4096));
            int t = tail.LastIndexOf("trailer", StringComparison.Ordinal);
            var sx = Regex.Match(tail, @"startxref\s+(\d+)\s*%%EOF\s*$");
            if (t < 0 || !sx.Success) throw new Exception("сведения не записать: трейлер файла не найден");
            string trailer = tail.Substring(t, sx.Index - t);
            var root = Regex.Match(trailer, @"/Root\s*(\d+\s+\d+\s+R)");
            var size = Regex.Match(trailer, @"/Size\s*(\d+)");
            if (!root.Success || !size.Success) throw new Exception("сведения не записать: трейлер файла не прочитан");
            var info = Regex.Match(trailer, @"/Info\s*(\d+)\s+0\s+R");
            // Прежний словарь Info заменяется под тем же номером; его не было — новый номер.
            int num = info.Success ? int.Parse(info.Groups[1].Value) : int.Parse(size.Groups[1].Value);
            int count = Math.Max(int.Parse(size.Groups[1].Value), num + 1);
            var sb = new StringBuilder("\n");
            long at = pdf.Length + 1;
            sb.Append(num).Append(" 0 obj\n<<");
            foreach (var kv in all)
                if (kv.Value.Length > 0) sb.Append(" /").Append(kv.Key).Append(' ').Append(Hex16(kv.Value));
            sb.Append(" >>\nendobj\n");
            long xref = at + sb.Length - 1;
            sb.Append("xref\n").Append(num).Append(" 1\n").Append(at.ToString("D10")).Append(" 00000 n\r\n");
            sb.Append("trailer\n<< /Size ").Append(count).Append(" /Root ").Append(root.Groups[1].Value)
              .Append(" /Info ").Append(num).Append(" 0 R /Prev ").Append(sx.Groups[1].Value);
            var id = Regex.Match(trailer, @"/ID\s*\[[^\]]*\]");
            if (id.Success) sb.Append(' ').Append(id.Value);
            var enc = Regex.Match(trailer, @"/Encrypt\s*\d+\s+\d+\s+R");
            if (enc.Success) sb.Append(' ').Append(enc.Value);
            sb.Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            var add = Encoding.ASCII.GetBytes(sb.ToString());
            var res = new byte[pdf.Length + add.Length];
            Buffer.BlockCopy(pdf, 0, res, 0, pdf.Length);
            Buffer.BlockCopy(add, 0, res, pdf.Length, add.Length);
            // шифр тот же, что у открытого файла: пароль, которым он открыт, и права /P
            if (locked) res = Lock(res, Password ?? "", OwnPermissions);
            Load(res);
        }

        // Строка PDF: UTF-16BE с меткой порядка байтов, шестнадцатеричной записью.
        static string Hex16(string s)
        {
            var sb = new StringBuilder("<FEFF");
            foreach (var b in Encoding.BigEndianUnicode.GetBytes(s)) sb.Append(b.ToString("X2"));
            return sb.Append('>').ToString();
        }

        /// <summary>
        /// «Сохранить картинками»: листы — в файлы «&lt;имя&gt; — стр. N.png» (или .jpg) в папке,
        /// dpi точек на дюйм. Возвращает число записанных файлов; step вернул false — остановка.
        /// </summary>
        public int SaveImages(List<int> pages, string folder, string name, int dpi, bool jpeg, Func<int, int, bool> step)
        {
            int done = 0;
            foreach (int p in pages)
            {
                if (step != null && !step(done, pages.Count)) break;
                int w = Math.Max(1, (int)Math.Round(Pages[p].Width * dpi / 72.0)), h = Math.Max(1, (int)Math.Round(Pages[p].Height * dpi / 72.0));
                using (var bmp = Render(p, w, h))
                {
                    bmp.SetResolution(dpi, dpi);
                    string file = System.IO.Path.Combine(folder, name + " — стр. " + (p + 1) + (jpeg ? ".jpg" : ".png"));
                    if (jpeg) WriteFileSafe(file, Conv.Jpeg(bmp, 92));
                    else using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); WriteFileSafe(file, ms.ToArray()); }
                }
                done++;
            }
            return done;
        }
    }

    internal static partial class Pf
    {
        [DllImport(L)] public static extern nuint FPDF_GetMetaText(IntPtr doc, byte[] tag, byte[] buffer, nuint buflen);
    }
}
