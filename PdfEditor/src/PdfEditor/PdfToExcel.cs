/*
 * Converts every page of a PdfDoc into an .xlsx workbook. PdfLayout supplies text lines and ruled
 * tables; these are merged by their top edge and written into a Sheet, a sparse grid of cell XML
 * kept per row and column. Cells that parse as numbers are stored as numeric values with a
 * matching format. The package parts are then built as strings, zipped through MiniZip and written
 * with PdfToWord.WriteZip. Style indexes in the cells depend on the order of the cellXfs entries
 * that Styles produces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    /// <summary>
    /// PDF → .xlsx: таблицы (по линиям разметки) — в ячейки с рамками, прочие строки — строками листа,
    /// части строки — по соседним ячейкам. Числа, проценты и суммы — числами. Возвращает число таблиц.
    /// </summary>
    internal static class PdfToExcel
    {
        // Виды чисел — они же форматы ячеек (стиль = вид, с рамкой — вид + 5).
        internal const int Text = 0, Dec2 = 1, Grouped = 2, Pct = 3, Pct2 = 4;

        /// <summary>
        /// step receives the page index and page count; returning false stops the conversion with
        /// an OperationCanceledException. The result counts the tables found on all pages.
        /// </summary>
        public static int Convert(PdfDoc doc, string file, bool sheetPerPage, string book, Func<int, int, bool> step)
        {
            int found = 0;
            var sheets = new List<(string name, Sheet s)>();
            Sheet cur = null;
            for (int p = 0; p < doc.Count; p++)
            {
                if (step != null && !step(p, doc.Count)) throw new OperationCanceledException();
                // With sheetPerPage, every page starts a new sheet; otherwise every page goes onto
                // the single sheet created for the first page.
                if (cur == null || sheetPerPage)
                {
                    cur = new Sheet();
                    sheets.Add((sheetPerPage ? "Страница " + (p + 1) : SheetName(book), cur));
                }
                else if (cur.Row > 0) cur.Row++;                     // пустая строка между страницами
                // The arguments passed here are true and false.
                var lay = PdfLayout.Read(doc, p, true, false);
                found += lay.Tables.Count;
                // OrderBy is stable, so a line and a table with the same top keep the order of
                // Concat: lines come before tables.
                var items = lay.Lines.Select(l => (l.R.Top, (object)l)).Concat(lay.Tables.Select(t => (t.R.Top, (object)t))).OrderBy(x => x.Item1);
                foreach (var (_, it) in items)
                {
                    if (it is PdfLayout.Line l)
                    {
                        // Each part of a line goes into the next column of the same row, without a
                        // border.
                        for (int c = 0; c < l.Parts.Count; c++) cur.Put(cur.Row, c, l.Parts[c].Text, false);
                        cur.Row++;
                        continue;
                    }
                    var t = (PdfLayout.Table)it;
                    for (int r = 0; r < t.Rows; r++)
                        for (int c = 0; c < t.Cols; c++)
                        {
                            var cell = t.Cells[r, c];
                            // Covered cells are still written, empty and boxed, so the border also
                            // shows inside merged areas. Only cells that span one column affect
                            // column width, so wide merged text does not stretch one column.
                            cur.Put(cur.Row + r, c, cell.Covered ? "" : cell.Text, true, cell.ColSpan == 1);
                            // For example a cell at sheet row 3, column 0 spanning 2 rows and 2
                            // columns gives the merge A4:B5.
                            if (!cell.Covered && (cell.ColSpan > 1 || cell.RowSpan > 1))
                                cur.Merges.Add(Ref(cur.Row + r, c) + ":" + Ref(cur.Row + r + cell.RowSpan - 1, c + cell.ColSpan - 1));
                        }
                    // Skipping one extra row leaves a blank row after each table.
                    cur.Row += t.Rows + 1;
                }
            }
            // Without pages no sheet would exist, so one empty sheet is added and the package
            // still has a sheet.
            if (sheets.Count == 0) sheets.Add((SheetName(book), new Sheet()));

            var zip = new MiniZip();
            var ct = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            var wb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
                + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
            var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rIdS\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
            for (int i = 0; i < sheets.Count; i++)
            {
                int k = i + 1;
                ct.Append("<Override PartName=\"/xl/worksheets/sheet" + k + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                wb.Append("<sheet name=\"" + PdfToWord.Esc(sheets[i].name) + "\" sheetId=\"" + k + "\" r:id=\"rId" + k + "\"/>");
                rels.Append("<Relationship Id=\"rId" + k + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + k + ".xml\"/>");
            }
            zip.Add("[Content_Types].xml", PdfToWord.Utf8(ct + "</Types>"));
            zip.Add("_rels/.rels", PdfToWord.Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"));
            zip.Add("xl/workbook.xml", PdfToWord.Utf8(wb + "</sheets></workbook>"));
            zip.Add("xl/_rels/workbook.xml.rels", PdfToWord.Utf8(rels + "</Relationships>"));
            zip.Add("xl/styles.xml", PdfToWord.Utf8(Styles()));
            for (int i = 0; i < sheets.Count; i++) zip.Add("xl/worksheets/sheet" + (i + 1) + ".xml", PdfToWord.Utf8(sheets[i].s.Xml()));
            PdfToWord.WriteZip(zip, file);
            return found;
        }

        /// <summary>
        /// For example Q1/Q2 report becomes Q1 Q2 report; an empty or null name becomes Лист1.
        /// </summary>
        static string SheetName(string book)
        {
            // В имени листа Excel нельзя : \ / ? * [ ] и больше 31 знака.
            string s = Regex.Replace(book ?? "", @"[:\\/?*\[\]]", " ").Trim().Trim('\'');
            if (s.Length > 31) s = s.Substring(0, 31).TrimEnd();
            return s.Length == 0 ? "Лист1" : s;
        }

        static string Styles()
        {
            var b = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>"
                + "<border><left style=\"thin\"/><right style=\"thin\"/><top style=\"thin\"/><bottom style=\"thin\"/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"10\">");
            // встроенные форматы: 0 — общий, 4 — #,##0.00, 3 — #,##0, 9 — 0%, 10 — 0.00%
            var fmts = new[] { 0, 4, 3, 9, 10 };
            // Entries are written border-major: five formats without a border, then the same five
            // with a thin border. So a style index equals kind, plus 5 for boxed cells, which is
            // how Put picks s; boxed cells also wrap text.
            for (int border = 0; border < 2; border++)
                foreach (int f in fmts)
                    b.Append("<xf numFmtId=\"" + f + "\" fontId=\"0\" fillId=\"0\" borderId=\"" + border + "\" xfId=\"0\"" + (f != 0 ? " applyNumberFormat=\"1\"" : "")
                        + (border != 0 ? " applyBorder=\"1\"" : "") + "><alignment vertical=\"top\" wrapText=\"" + (border != 0 ? "1" : "0") + "\"/></xf>");
            b.Append("</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>");
            return b.ToString();
        }

        /// <summary>
        /// Converts a zero-based column to bijective base-26 letters: column 0 gives A, column 25
        /// gives Z. Column 27 with row 0 gives AB1: n = 28 yields B, then n = 1 yields A.
        /// </summary>
        static string Ref(int row, int col)
        {
            string c = "";
            for (int n = col + 1; n > 0; n = (n - 1) / 26) c = (char)('A' + (n - 1) % 26) + c;
            return c + (row + 1);
        }

        class Sheet
        {
            public int Row;
            /// <summary>
            /// Both levels are sorted because sheetData must list rows and the cells inside each
            /// row in ascending order; a second Put to the same cell replaces the first.
            /// </summary>
            public readonly SortedDictionary<int, SortedDictionary<int, string>> Cells = new SortedDictionary<int, SortedDictionary<int, string>>();
            public readonly List<string> Merges = new List<string>();
            readonly Dictionary<int, int> width = new Dictionary<int, int>();

            /// <summary>
            /// Empty unboxed text writes nothing; empty boxed text writes a bare bordered cell with
            /// style 5. Numbers are written with invariant round-trip formatting; other text is
            /// written escaped as an inline string.
            /// </summary>
            public void Put(int row, int col, string text, bool boxed, bool sized = true)
            {
                text = (text ?? "").Trim();
                if (text.Length == 0 && !boxed) return;
                double v; int kind;
                string xml;
                if (text.Length > 0 && ParseNumber(text, out v, out kind))
                    xml = "<c r=\"" + Ref(row, col) + "\" s=\"" + (kind + (boxed ? 5 : 0)) + "\"><v>" + v.ToString("R", CultureInfo.InvariantCulture) + "</v></c>";
                else if (text.Length > 0)
                    xml = "<c r=\"" + Ref(row, col) + "\" s=\"" + (boxed ? 5 : 0) + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + PdfToWord.Esc(text) + "</t></is></c>";
                else xml = "<c r=\"" + Ref(row, col) + "\" s=\"5\"/>";
                SortedDictionary<int, string> r;
                if (!Cells.TryGetValue(row, out r)) Cells[row] = r = new SortedDictionary<int, string>();
                r[col] = xml;
                int w;
                width.TryGetValue(col, out w);
                // длинные строки текста вне таблиц свободно идут через соседние пустые ячейки — ширину задают таблицы
                if (sized) width[col] = Math.Max(w, Math.Min(boxed ? 60 : 12, text.Length + 2));
            }

            public string Xml()
            {
                var b = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
                    + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
                // Column widths are written only for columns that had a sized Put, each at least
                // 8.
                if (width.Count > 0)
                {
                    b.Append("<cols>");
                    foreach (var kv in width.OrderBy(k => k.Key))
                        b.Append("<col min=\"" + (kv.Key + 1) + "\" max=\"" + (kv.Key + 1) + "\" width=\"" + Math.Max(8, kv.Value) + "\" customWidth=\"1\"/>");
                    b.Append("</cols>");
                }
                b.Append("<sheetData>");
                foreach (var row in Cells)
                    b.Append("<row r=\"" + (row.Key + 1) + "\">" + string.Concat(row.Value.Values) + "</row>");
                b.Append("</sheetData>");
                if (Merges.Count > 0)
                    b.Append("<mergeCells count=\"" + Merges.Count + "\">" + string.Concat(Merges.Select(m => "<mergeCell ref=\"" + m + "\"/>")) + "</mergeCells>");
                return b.Append("</worksheet>").ToString();
            }
        }

        /// <summary>
        /// The patterns accept, in order: space-grouped thousands, plain digits with an optional
        /// decimal point or comma, comma-grouped thousands with a decimal dot, and dot-grouped
        /// thousands with a decimal comma.
        /// </summary>
        static readonly Regex Spaced = new Regex(@"^\d{1,3}( \d{3})+([.,]\d+)?$");
        static readonly Regex Plain = new Regex(@"^\d+([.,]\d+)?$");
        static readonly Regex Commas = new Regex(@"^\d{1,3}(,\d{3})+(\.\d+)?$");
        static readonly Regex Dots = new Regex(@"^\d{1,3}(\.\d{3})+(,\d+)?$");
        /// <summary>
        /// Only one marker is removed. The first match in list order wins, which is why руб. comes
        /// before руб so that the dot is removed too.
        /// </summary>
        static readonly string[] Money = { "₽", "руб.", "руб", "р.", "$", "€" };

        /// <summary>
        /// Число из текста ячейки: «1 234,50», «1 234 567», «-12.5», «1,234.50», «15 %», «1 234,50 ₽».
        /// Даты, телефоны, коды с ведущим нулём и числа длиннее 15 цифр остаются текстом.
        /// kind — формат ячейки (Dec2, Grouped, Pct, Pct2 или Text — общий); процент — долей (15 % → 0,15).
        /// </summary>
        internal static bool ParseNumber(string text, out double value, out int kind)
        {
            value = 0; kind = Text;
            // No-break, narrow no-break and thin spaces become plain spaces, and runs of spaces
            // collapse to one, so that the Spaced pattern sees single separators.
            string s = text.Trim().Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2009', ' ');
            s = Regex.Replace(s, " +", " ");
            bool pct = false, neg = false;
            if (s.EndsWith("%")) { pct = true; s = s.Substring(0, s.Length - 1).TrimEnd(); }
            else
                foreach (string m in Money)
                {
                    // A suffix marker is matched ignoring case and a prefix marker exactly; text
                    // made of the marker alone is left as it is and then fails the patterns.
                    if (s.EndsWith(m, StringComparison.OrdinalIgnoreCase) && s.Length > m.Length) { s = s.Substring(0, s.Length - m.Length).TrimEnd(); break; }
                    if (s.StartsWith(m, StringComparison.Ordinal) && s.Length > m.Length) { s = s.Substring(m.Length).TrimStart(); break; }
                }
            // Both the hyphen and U+2212 minus count as a sign; the sign is removed here, so
            // TryParse only ever sees digits and one dot.
            if (s.StartsWith("-") || s.StartsWith("−")) { neg = true; s = s.Substring(1).TrimStart(); }
            else if (s.StartsWith("+")) s = s.Substring(1).TrimStart();
            string digits;
            bool grouped;
            // Plain is tried first, so a lone comma is read as a decimal point: 1,234 gives 1.234,
            // while 1,234.50 fails Plain and is matched by Commas.
            if (Plain.IsMatch(s))
            {
                // «007» и длинные номера — коды, не числа
                if (s.Length > 1 && s[0] == '0' && char.IsDigit(s[1])) return false;
                digits = s.Replace(',', '.'); grouped = false;
            }
            else if (Spaced.IsMatch(s)) { digits = s.Replace(" ", "").Replace(',', '.'); grouped = true; }
            else if (Commas.IsMatch(s)) { digits = s.Replace(",", ""); grouped = true; }
            else if (Dots.IsMatch(s)) { digits = s.Replace(".", "").Replace(',', '.'); grouped = true; }
            else return false;
            // More than 15 digits could not be kept exactly in a double, so such values stay text.
            if (digits.Count(char.IsDigit) > 15) return false;
            if (!double.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
            int dot = digits.IndexOf('.');
            int decimals = dot < 0 ? 0 : digits.Length - dot - 1;
            if (neg) value = -value;
            // For example 15 % gives 0.15 with kind Pct; 1 234,50 ₽ loses the sign, matches Spaced
            // as 1234.50 and gets kind Dec2; 1 234 gives Grouped; 12.5 keeps kind Text, the
            // general format.
            if (pct) { value /= 100; kind = decimals > 0 ? Pct2 : Pct; }
            else if (decimals == 2) kind = Dec2;
            else if (grouped && decimals == 0) kind = Grouped;
            return true;
        }
    }
}
