/*
 * Converts the chosen pages of a PDF document into a .docx package built as raw WordprocessingML
 * strings. PdfLayout.Read opens each page through PDFium and returns its glyphs grouped into lines
 * and parts, its ruled tables and its pictures, all in points from the top-left corner, turned
 * upright when the text runs sideways. Convert then writes each page one of three ways: as one
 * full-page scan picture, as absolutely positioned frames, or as flowing paragraphs. Each page is
 * closed by its own section, sized to that page. All writers append to StringBuilders shared
 * through a Ctx, together with image relationships and media, and after the last page the parts
 * are zipped into the target file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    /// <summary>
    /// PDF → .docx. Раскладка: 0 — сама решает по листу, 1 — абзацы перетекают, 2 — каждая строка
    /// на своём месте (рамками). Каждый лист — свой раздел с размером листа PDF.
    /// </summary>
    internal static class PdfToWord
    {
        /// <summary>
        /// Namespace URIs bound to the w, r, wp, a and pic prefixes on the document root; Picture
        /// also writes PIC as the graphicData uri, so both uses must stay equal.
        /// </summary>
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>
        /// Points to twentieths of a point, the unit for page size, margins, spacing, indents and
        /// table widths; 10.33 pt gives 207 after rounding, and the invariant culture keeps the
        /// digits independent of the machine's locale.
        /// </summary>
        static string Tw(double pt) { return ((int)Math.Round(pt * 20)).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Points to EMU at 12700 per point, used for picture extents and offsets; 72 pt gives
        /// 914400.
        /// </summary>
        static string Emu(double pt) { return ((long)Math.Round(pt * 12700)).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns the counters gathered while writing. step is called before every page with its
        /// index and the total, and a false answer throws OperationCanceledException inside the
        /// using, so the media are disposed and no file is written. A null o.Pages means every page
        /// in document order.
        /// </summary>
        public static WordResult Convert(PdfDoc doc, string file, WordOptions o, Func<int, int, bool> step)
        {
            var pages = o.Pages ?? Enumerable.Range(0, doc.Count).ToList();
            var res = new WordResult();
            var body = new StringBuilder();
            var rels = new StringBuilder();
            using (var media = new WordMedia())
            {
                var ctx = new Ctx { Body = body, Rels = rels, Media = media, Res = res };
                bool own = false;                                  // прошлый лист — скан или «как на листе»: текст с нового листа
                for (int n = 0; n < pages.Count; n++)
                {
                    if (step != null && !step(n, pages.Count)) throw new OperationCanceledException();
                    int p = pages[n];
                    var lay = PdfLayout.Read(doc, p, o.Tables, o.Images);
                    ctx.Page = lay.Size;
                    // A section starts on a new page for the first page, when PageBreaks is set,
                    // or after a scan or framed page; otherwise it is continuous, so the text of
                    // consecutive flowing pages runs on. own is set true here and cleared only by
                    // the flowing branch below.
                    bool newPage = n == 0 || o.PageBreaks || own;
                    own = true;
                    // No glyphs means no text layer: the whole page goes in as one picture
                    // anchored at the page origin, behind the text, in a section with zero
                    // margins.
                    if (lay.GlyphCount == 0)
                    {
                        // скан: картинка листа во весь лист
                        var pic = PdfLayout.PagePicture(doc, p);
                        body.Append("<w:p>");
                        Picture(ctx, pic, true, 0, 0, true, true);
                        body.Append("</w:p>");
                        // last is true on the final page, so that section's properties become the
                        // body's closing sectPr instead of a section-break paragraph.
                        Section(body, lay.Size, 0, 0, 0, 0, true, n == pages.Count - 1);
                        res.ScanPages++;
                    }
                    else if (o.Layout == 2 || (o.Layout == 0 && LooksLaidOut(lay)))
                    {
                        Framed(ctx, lay);
                        Section(body, lay.Size, 0, 0, 0, 0, true, n == pages.Count - 1);
                        res.FramePages++;
                    }
                    else
                    {
                        float left, right, top;
                        // Flow derives the left, right and top margins from where the content sits
                        // on the page; the bottom margin is fixed at 36 pt.
                        Flow(ctx, lay, out left, out right, out top);
                        Section(body, lay.Size, left, right, top, 36, newPage, n == pages.Count - 1);
                        own = false;
                    }
                    res.Pages++;
                }
                // With no pages the body would otherwise have no section properties at all.
                if (pages.Count == 0) body.Append("<w:sectPr/>");

                // The content types register .png and .jpeg, the only extensions Picture writes
                // into media names, plus overrides for the document and styles parts.
                var zip = new MiniZip();
                zip.Add("[Content_Types].xml", Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
                    + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
                    + "</Types>"));
                zip.Add("_rels/.rels", Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                    + "</Relationships>"));
                zip.Add("word/document.xml", Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<w:document xmlns:w=\"" + W + "\" xmlns:r=\"" + R + "\" xmlns:wp=\"" + WP + "\" xmlns:a=\"" + A + "\" xmlns:pic=\"" + PIC + "\"><w:body>"
                    + body + "</w:body></w:document>"));
                // The styles relationship uses the fixed id rIdS, so it never collides with the
                // rIdM1, rIdM2… ids that Picture appends for images.
                zip.Add("word/_rels/document.xml.rels", Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rIdS\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
                    + rels + "</Relationships>"));
                // Document defaults: a serif font for every script, size 24 half-points (12 pt),
                // Russian language, no space after paragraphs and single line spacing. The default
                // table cell margin of 57 twips is about 2.85 pt, the same value TableXml starts
                // from for its padding.
                zip.Add("word/styles.xml", Utf8("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<w:styles xmlns:w=\"" + W + "\"><w:docDefaults><w:rPrDefault><w:rPr>"
                    + "<w:rFonts w:ascii=\"Times New Roman\" w:hAnsi=\"Times New Roman\" w:cs=\"Times New Roman\" w:eastAsia=\"Times New Roman\"/>"
                    + "<w:sz w:val=\"24\"/><w:lang w:val=\"ru-RU\"/></w:rPr></w:rPrDefault>"
                    + "<w:pPrDefault><w:pPr><w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>"
                    + "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>"
                    + "<w:style w:type=\"table\" w:default=\"1\" w:styleId=\"TableNormal\"><w:name w:val=\"Normal Table\"/>"
                    + "<w:tblPr><w:tblCellMar><w:left w:w=\"57\" w:type=\"dxa\"/><w:right w:w=\"57\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr></w:style>"
                    + "</w:styles>"));
                // Media bytes are added to the zip by index; each name is a full path such as
                // word/media/image3.png.
                for (int k = 0; k < media.Count; k++) zip.AddSpool(media.Names[k], media, k);
                WriteZip(zip, file);
            }
            return res;
        }

        /// <summary>
        /// Per-conversion state shared by every writer: the body and relationship builders, the
        /// media store and the result counters. Ids counts drawing ids across the whole document,
        /// so they stay unique, and Page is reset for each sheet so that Back compares against the
        /// current page area.
        /// </summary>
        class Ctx
        {
            public StringBuilder Body, Rels;
            public WordMedia Media;
            public WordResult Res;
            public int Ids;
            public SizeF Page;
            /// <summary>Картинка больше половины листа под текстом — фон: за текстом.</summary>
            public bool Back(PdfLayout.Pic p) { return p.R.Width * p.R.Height > Page.Width * Page.Height * 0.5f; }
        }

        /// <summary>
        /// Сложный лист — колонки, поля бланка, строки из нескольких частей — выкладывается «как на листе».
        /// </summary>
        static bool LooksLaidOut(PdfLayout lay)
        {
            // картинка рядом с картинкой или строкой (в одной полосе по высоте) — тоже
            Func<RectangleF, RectangleF, bool> beside = (a, b) => a.Left >= b.Right || b.Left >= a.Right
                ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > Math.Min(a.Height, b.Height) * 0.5f : false;
            // A picture counts as beside a box when the two do not overlap horizontally but share
            // more than half of the smaller height; for heights 20 and 30 with a 12 pt overlap, 12
            // > 10 counts. Any picture beside another picture or beside a line sends the page to
            // the framed layout.
            if (lay.Pics.Any(p => lay.Pics.Any(q => q != p && beside(p.R, q.R)) || lay.Lines.Any(l => beside(p.R, l.R)))) return true;
            // A page of pictures that are not side by side, with no lines at all, flows.
            if (lay.Lines.Count == 0) return false;
            int multi = lay.Lines.Count(l => l.Parts.Count > 1);
            // More than a quarter of the lines split into parts marks a laid-out page: 3 of 10
            // gives 12 > 10 and frames, while 2 of 10 gives 8 and flows.
            return multi * 4 > lay.Lines.Count;
        }

        // Конец раздела листа: размер листа, поля; last — свойства последнего раздела в теле документа.
        static void Section(StringBuilder b, SizeF size, float left, float right, float top, float bottom, bool newPage, bool last)
        {
            // The page is marked landscape when it is wider than tall. Header, footer and gutter
            // are zero, so the margins alone place the content.
            string sect = "<w:sectPr>" + (newPage ? "" : "<w:type w:val=\"continuous\"/>")
                + "<w:pgSz w:w=\"" + Tw(size.Width) + "\" w:h=\"" + Tw(size.Height) + "\"" + (size.Width > size.Height ? " w:orient=\"landscape\"" : "") + "/>"
                + "<w:pgMar w:top=\"" + Tw(top) + "\" w:right=\"" + Tw(right) + "\" w:bottom=\"" + Tw(bottom) + "\" w:left=\"" + Tw(left)
                + "\" w:header=\"0\" w:footer=\"0\" w:gutter=\"0\"/></w:sectPr>";
            // Only the last section is written bare into the body; every other one is carried in
            // the pPr of an empty paragraph, which ends the section at that point.
            if (last) b.Append(sect);
            else b.Append("<w:p><w:pPr>" + sect + "</w:pPr></w:p>");
        }

        // --- «Текстом»: абзацы, таблицы и картинки по порядку сверху вниз ---
        static void Flow(Ctx ctx, PdfLayout lay, out float left, out float right, out float top)
        {
            // The content extents cover lines, tables and pictures; with nothing on the page they
            // fall back to 72 pt from each side.
            var all = lay.Lines.Select(l => l.R).Concat(lay.Tables.Select(t => t.R)).Concat(lay.Pics.Select(p => p.R)).ToList();
            float minX = all.Count > 0 ? all.Min(r => r.Left) : 72, maxX = all.Count > 0 ? all.Max(r => r.Right) : lay.Size.Width - 72;
            float minY = all.Count > 0 ? all.Min(r => r.Top) : 72;
            // Margins are clamped to 14–100 pt, and the top margin to 14–90 pt with 4 pt of slack
            // above the first item. Content from x 56.7 to 560 on a 595 pt page gives a left
            // margin of 56.7 and a right margin of 35; content starting at x 5 still gets 14.
            left = Math.Max(14, Math.Min(100, minX));
            right = Math.Max(14, Math.Min(100, lay.Size.Width - maxX));
            top = Math.Max(14, Math.Min(90, minY - 4));
            // blockL and blockR bound the text column in page coordinates; all indents and
            // alignment tests below are measured against them.
            float blockL = left, blockR = lay.Size.Width - right, blockW = Math.Max(1, blockR - blockL);
            var b = ctx.Body;
            // Картинки поверх текста (печати, подписи) — плавают у своего места, прочие — в строку.
            var over = lay.Pics.Where(p => lay.Lines.Any(l => l.R.IntersectsWith(p.R))
                || lay.Pics.Any(q => q != p && q.R.IntersectsWith(p.R))).ToList();
            // Items are ordered by their top edge; the picture-row grouping below depends on this
            // order.
            var items = new List<(float top, object it)>();
            items.AddRange(lay.Lines.Select(l => (l.R.Top, (object)l)));
            items.AddRange(lay.Tables.Select(t => (t.R.Top, (object)t)));
            items.AddRange(lay.Pics.Where(p => !over.Contains(p)).Select(p => (p.R.Top, (object)p)));
            items.Sort((x, y) => x.top.CompareTo(y.top));
            // lastBottom starts at the top margin and then holds the last baseline of a paragraph
            // or the bottom of a table or picture row; the spacing before the next item is
            // measured from it.
            float lastBottom = top;
            var para = new List<PdfLayout.Line>();
            // A copy, because Paragraph removes each picture it places and whatever is left is
            // written after the last item.
            var floating = new List<PdfLayout.Pic>(over);
            Action flush = () =>
            {
                if (para.Count == 0) return;
                // высота строки — шаг строк абзаца на листе (одна строка — 1,15 кегля); отступ перед абзацем —
                // чтобы его первая базовая линия встала на своё место
                float lineH = para.Count > 1 ? Math.Max(para[0].Size, Math.Min(para[0].Size * 2.5f, (para[para.Count - 1].Base - para[0].Base) / (para.Count - 1))) : para[0].Size * 1.15f;
                // The space before is the baseline distance minus one line height, so the first
                // baseline lands where it was: lastBottom 90, baseline 120 and lineH 13.8 give
                // 16.2 pt. Overlaps become 0.
                Paragraph(ctx, para, blockL, blockR, Math.Max(0, para[0].Base - lastBottom - lineH), lineH, floating);
                lastBottom = para[para.Count - 1].Base;
                para.Clear();
            };
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i].it;
                if (it is PdfLayout.Line l)
                {
                    // A line that cannot continue the open paragraph closes it first and then
                    // starts a new one.
                    if (para.Count > 0 && !SameParagraph(para, l, blockR)) flush();
                    para.Add(l);
                    continue;
                }
                flush();
                // A table or picture closes any open paragraph; its gap is measured from the
                // previous item.
                float gap = Math.Max(0, items[i].top - lastBottom);
                // lastBottom equal to top means nothing has been placed yet, and the top margin
                // already covers that distance.
                if (lastBottom == top) gap = 0;
                if (it is PdfLayout.Table t)
                {
                    // The gap becomes an empty paragraph of exact height, capped at 72 pt; gaps of
                    // 2 pt or less are dropped.
                    if (gap > 2) b.Append("<w:p><w:pPr><w:spacing w:before=\"0\" w:line=\"" + Tw(Math.Min(gap, 72)) + "\" w:lineRule=\"exact\"/></w:pPr></w:p>");
                    // A table in the flow is indented by its distance from the block's left edge
                    // and is not positioned on the page.
                    TableXml(ctx, t, t.R.Left - blockL, null);
                    b.Append("<w:p><w:pPr><w:spacing w:line=\"20\" w:lineRule=\"exact\"/></w:pPr></w:p>");  // таблицы подряд не сливаются
                    lastBottom = t.R.Bottom;
                }
                else
                {
                    var p = (PdfLayout.Pic)it;
                    // картинки одной полосы по высоте — в один абзац, слева направо
                    var row = new List<PdfLayout.Pic> { p };
                    // Following pictures whose top lies above the lowest bottom of the row so far
                    // join the same paragraph, and i skips past them; this relies on the sort by
                    // top.
                    while (i + 1 < items.Count && items[i + 1].it is PdfLayout.Pic q && q.R.Top < row.Max(x => x.R.Bottom)) { row.Add(q); i++; }
                    row.Sort((x, y) => x.R.Left.CompareTo(y.R.Left));
                    p = row[0];
                    // The row takes its alignment from its leftmost picture. It is centred when
                    // the two side gaps differ by less than 5% of the block width plus 4 and the
                    // left gap exceeds 20, and right-aligned when it ends within 6 pt of blockR.
                    // With block 50–545, a picture at 200–395 leaves 150 on each side and is
                    // centred.
                    string jc = Math.Abs((p.R.Left - blockL) - (blockR - p.R.Right)) < blockW * 0.05 + 4 && p.R.Left - blockL > 20 ? "center"
                        : blockR - p.R.Right < 6 && p.R.Left - blockL > 20 ? "right" : "left";
                    // The space before is capped at 144 pt. A left-aligned row is indented only
                    // when it starts more than 1 pt in from the block edge.
                    b.Append("<w:p><w:pPr><w:spacing w:before=\"" + Tw(Math.Min(gap, 144)) + "\"/>"
                        + (jc == "left" && p.R.Left - blockL > 1 ? "<w:ind w:left=\"" + Tw(p.R.Left - blockL) + "\"/>" : "")
                        + "<w:jc w:val=\"" + jc + "\"/></w:pPr>");
                    foreach (var q in row)
                    {
                        // Two spaces separate neighbouring pictures in one row.
                        if (q != p) b.Append("<w:r><w:t xml:space=\"preserve\">  </w:t></w:r>");
                        Picture(ctx, q, false, 0, 0, false);
                        ctx.Res.Images++;
                    }
                    b.Append("</w:p>");
                    // The next item is spaced from the bottom of the tallest picture in the row.
                    lastBottom = row.Max(x => x.R.Bottom);
                }
            }
            flush();
            // Плавающие картинки, которым не нашлось абзаца (ниже всех строк вне таблиц).
            if (floating.Count > 0)
            {
                b.Append("<w:p>");
                // Pictures no paragraph took are anchored to the page at their own coordinates,
                // behind the text when Back says they are large.
                foreach (var p in floating) { Picture(ctx, p, true, p.R.Left, p.R.Top, true, ctx.Back(p)); ctx.Res.Images++; }
                b.Append("</w:p>");
            }
        }

        /// <summary>
        /// Decides whether line l continues the paragraph whose last line is prev.
        /// </summary>
        static bool SameParagraph(List<PdfLayout.Line> para, PdfLayout.Line l, float blockR)
        {
            var prev = para[para.Count - 1];
            // A line split into parts is always a paragraph of its own.
            if (prev.Parts.Count > 1 || l.Parts.Count > 1) return false;
            float size = Math.Max(prev.Size, l.Size);
            // Sizes differing by more than 1.5 pt, or a change of boldness, start a new paragraph.
            if (Math.Abs(prev.Size - l.Size) > 1.5f || prev.Bold != l.Bold) return false;
            float gap = l.R.Top - prev.R.Bottom;
            // The vertical gap between the two boxes must lie between −0.5 and 0.9 of the larger
            // size: at size 12, a gap of 8 joins and a gap of 11 (over 10.8) splits.
            if (gap > size * 0.9f || gap < -size * 0.5f) return false;
            if (prev.R.Right < blockR - size * 4) return false;            // короткая строка — конец абзаца
            // The reference left edge comes from the continuation lines, skipping the first,
            // because the first line may carry an indent; with only one line so far the smaller of
            // the two left edges is used.
            float paraLeft = para.Count > 1 ? para.Skip(1).Min(q => q.R.Left) : Math.Min(prev.R.Left, l.R.Left);
            return l.R.Left < paraLeft + size * 1.2f;                       // отступ — новый абзац
        }

        /// <summary>
        /// Writes one paragraph from the collected lines, together with any floating pictures that
        /// belong to it.
        /// </summary>
        static void Paragraph(Ctx ctx, List<PdfLayout.Line> lines, float blockL, float blockR, float before, float lineH, List<PdfLayout.Pic> floating)
        {
            var b = ctx.Body;
            var first = lines[0];
            float size = first.Size;
            float paraLeft = lines.Count > 1 ? lines.Skip(1).Min(l => l.R.Left) : first.R.Left;
            float blockW = blockR - blockL;
            // Centred needs every line's side gaps to differ by less than 5% of the block width
            // plus 4, with the first line starting more than two sizes in. Right-aligned needs
            // every line to end within one size of blockR, with the first line starting past 30%
            // of the block.
            bool centered = lines.All(l => Math.Abs((l.R.Left - blockL) - (blockR - l.R.Right)) < blockW * 0.05f + 4) && first.R.Left - blockL > size * 2;
            bool rightAl = !centered && lines.All(l => blockR - l.R.Right < size) && first.R.Left - blockL > blockW * 0.3f;
            b.Append("<w:p><w:pPr>");
            // Only a single multi-part line gets tab stops; its Text joins the parts with tabs,
            // which Runs turns into tab elements.
            if (lines.Count == 1 && first.Parts.Count > 1)
            {
                // части строки — по позициям табуляции; последняя у правого края — выравнивается вправо
                // (в pPr табуляция — раньше интервалов, отступов и выравнивания)
                b.Append("<w:tabs>");
                // Each part after the first gets a left tab at its left edge. The last part, when
                // it ends within its own size of blockR, gets a right tab at its right edge
                // instead.
                foreach (var p in first.Parts.Skip(1))
                    b.Append(blockR - p.R.Right < p.Size && p == first.Parts[first.Parts.Count - 1]
                        ? "<w:tab w:val=\"right\" w:pos=\"" + Tw(p.R.Right - blockL) + "\"/>" : "<w:tab w:val=\"left\" w:pos=\"" + Tw(p.R.Left - blockL) + "\"/>");
                b.Append("</w:tabs>");
            }
            // The exact line rule makes the paragraph keep the measured pitch whatever the fonts
            // are; the space before is capped at 144 pt.
            b.Append("<w:spacing w:before=\"" + Tw(Math.Min(before, 144)) + "\" w:line=\"" + Tw(lineH) + "\" w:lineRule=\"exact\"/>");
            if (centered) b.Append("<w:jc w:val=\"center\"/>");
            else if (rightAl) b.Append("<w:jc w:val=\"right\"/>");
            else
            {
                // ind is the continuation lines' offset from the block and firstInd the first
                // line's offset relative to it; a negative value becomes a hanging indent. With
                // block 50 and lines starting at 68 then 50, ind is 0 and firstInd is 18, giving
                // firstLine 360.
                float ind = Math.Max(0, paraLeft - blockL), firstInd = first.R.Left - blockL - ind;
                if (ind > 1 || Math.Abs(firstInd) > 1)
                    b.Append("<w:ind w:left=\"" + Tw(ind) + "\"" + (firstInd >= 0 ? " w:firstLine=\"" + Tw(firstInd) + "\"" : " w:hanging=\"" + Tw(-firstInd) + "\"") + "/>");
                // по ширине — если строки, кроме последней, доходят до правого края
                if (lines.Count > 1 && lines.Take(lines.Count - 1).All(l => l.R.Right >= blockR - 2)) b.Append("<w:jc w:val=\"both\"/>");
            }
            b.Append("</w:pPr>");
            // Плавающие картинки — в первый абзац, который начинается ниже их верха или рядом.
            var mine = floating.Where(p => p.R.Top < lines[lines.Count - 1].R.Bottom).ToList();
            // Each of these pictures is anchored to this paragraph, offset vertically from its
            // first line's top, and removed from floating so that it is written only once.
            foreach (var p in mine)
            {
                Picture(ctx, p, true, p.R.Left, p.R.Top - first.R.Top, false, ctx.Back(p));
                ctx.Res.Images++;
                floating.Remove(p);
            }
            // text and styles grow in step, one glyph (or null) per character, which Runs depends
            // on.
            var text = new StringBuilder();
            var styles = new List<PdfLayout.Glyph>();
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Text;
                // A line ending in a letter and a hyphen, followed by a line starting in
                // lowercase, is glued together with the hyphen removed from both lists. Otherwise
                // a space is inserted, styled like the character before it.
                if (i > 0)
                {
                    // перенос «пере-/нос» склеивается, иначе строки — через пробел
                    if (text.Length > 1 && text[text.Length - 1] == '-' && char.IsLetter(text[text.Length - 2]) && t.Length > 0 && char.IsLower(t[0]))
                    { text.Length--; styles.RemoveAt(styles.Count - 1); }
                    else { text.Append(' '); styles.Add(styles.Count > 0 ? styles[styles.Count - 1] : null); }
                }
                text.Append(t);
                styles.AddRange(lines[i].Styles);
            }
            // The first line is the fallback format for characters that have no glyph.
            Runs(b, text.ToString(), styles, first);
            b.Append("</w:p>");
            ctx.Res.Paragraphs++;
        }

        // Куски текста с одним шрифтом, начертанием, кеглем и цветом — отдельными run; styles — знак-образец
        // для каждой буквы text (null — как у строки fmt).
        static void Runs(StringBuilder b, string text, List<PdfLayout.Glyph> styles, PdfLayout.Line fmt)
        {
            // Builds the run properties for one glyph, falling back to fmt. The resulting string
            // also serves as the key for grouping characters into runs. Italic comes only from a
            // glyph, colour 0 is left out, and the size is written in half-points with a minimum
            // of 2, so 10.5 pt gives 21.
            Func<PdfLayout.Glyph, string> rpr = g =>
            {
                string font = g?.Font ?? fmt.Font, f = font == null ? "" : Esc(font);
                bool bold = g?.Bold ?? fmt.Bold;
                int color = g?.Color ?? fmt.Color;
                float size = g?.Size ?? fmt.Size;
                return "<w:rPr>" + (font != null ? "<w:rFonts w:ascii=\"" + f + "\" w:hAnsi=\"" + f + "\" w:cs=\"" + f + "\"/>" : "") + (bold ? "<w:b/>" : "")
                    + (g != null && g.Italic ? "<w:i/>" : "") + (color != 0 ? "<w:color w:val=\"" + color.ToString("X6") + "\"/>" : "")
                    + "<w:sz w:val=\"" + Math.Max(2, (int)Math.Round(size * 2)) + "\"/></w:rPr>";
            };
            // Each tab becomes its own run holding a tab element. Any other character extends the
            // run while the key stays the same and no tab intervenes, so "ab\tc" in one style
            // gives the runs "ab", a tab and "c". Characters past the end of styles use fmt.
            int a = 0;
            while (a < text.Length)
            {
                var g = a < styles.Count ? styles[a] : null;
                string key = rpr(g);
                if (text[a] == '\t') { b.Append("<w:r>" + key + "<w:tab/></w:r>"); a++; continue; }
                int e = a + 1;
                while (e < text.Length && text[e] != '\t' && rpr(e < styles.Count ? styles[e] : null) == key) e++;
                b.Append("<w:r>" + key + "<w:t xml:space=\"preserve\">" + Esc(text.Substring(a, e - a)) + "</w:t></w:r>");
                a = e;
            }
        }

        // --- «Как на листе»: каждая часть строки — рамка на своём месте, таблицы и картинки тоже ---
        static void Framed(Ctx ctx, PdfLayout lay)
        {
            var b = ctx.Body;
            // One paragraph exactly 1 pt high holds every picture of the page, each anchored to
            // the page at its own coordinates.
            b.Append("<w:p><w:pPr><w:spacing w:line=\"20\" w:lineRule=\"exact\"/></w:pPr>");
            foreach (var p in lay.Pics)
            {
                Picture(ctx, p, true, p.R.Left, p.R.Top, true, ctx.Back(p));
                ctx.Res.Images++;
            }
            b.Append("</w:p>");
            foreach (var l in lay.Lines)
                for (int i = 0; i < l.Parts.Count; i++)
                {
                    var p = l.Parts[i];
                    // A frame may grow only up to the next part of the same line, or up to the
                    // page edge for the last part.
                    float limit = i + 1 < l.Parts.Count ? l.Parts[i + 1].R.Left : lay.Size.Width;
                    // The width allows 15% plus one size for font differences, but stops 2 pt
                    // short of the limit and is never under the text width plus 2. Width 100, size
                    // 10 and limit space 248 give min(125, 248) = 125; with only 108 of room the
                    // result is 108.
                    float w = Math.Min(p.R.Width * 1.15f + p.Size, Math.Max(p.R.Width + 2, limit - p.R.Left - 2));
                    float y = p.R.Bottom - p.Size * 1.05f;           // верх строки: от базовой линии вверх на кегль
                    // Frames are anchored to the page with coordinates clamped at 0 and an exact
                    // line height of 1.2 times the part's size.
                    b.Append("<w:p><w:pPr><w:framePr w:w=\"" + Tw(w) + "\" w:hAnchor=\"page\" w:vAnchor=\"page\" w:x=\"" + Tw(Math.Max(0, p.R.Left))
                        + "\" w:y=\"" + Tw(Math.Max(0, y)) + "\" w:wrap=\"around\"/>"
                        + "<w:spacing w:before=\"0\" w:after=\"0\" w:line=\"" + Tw(p.Size * 1.2f) + "\" w:lineRule=\"exact\"/></w:pPr>");
                    // The part itself is the fallback format, so its own font, size and colour
                    // apply.
                    Runs(b, p.Text, p.Styles, p);
                    b.Append("</w:p>");
                    ctx.Res.Paragraphs++;
                }
            foreach (var t in lay.Tables)
            {
                // In the framed layout a table sits at its page position with overlap allowed,
                // followed by a 1 pt spacer paragraph.
                TableXml(ctx, t, 0, t.R);
                b.Append("<w:p><w:pPr><w:spacing w:line=\"20\" w:lineRule=\"exact\"/></w:pPr></w:p>");
            }
        }

        // Таблица Word по сетке найденной таблицы; at — на своём месте листа, иначе в потоке с отступом ind.
        static void TableXml(Ctx ctx, PdfLayout.Table t, float ind, RectangleF? at)
        {
            var b = ctx.Body;
            b.Append("<w:tbl><w:tblPr>");
            // With a position given the table floats, anchored to the page at its top-left corner
            // and allowed to overlap other content.
            if (at.HasValue)
                b.Append("<w:tblpPr w:leftFromText=\"0\" w:rightFromText=\"0\" w:vertAnchor=\"page\" w:horzAnchor=\"page\" w:tblpX=\"" + Tw(at.Value.Left)
                    + "\" w:tblpY=\"" + Tw(at.Value.Top) + "\"/><w:tblOverlap w:val=\"overlap\"/>");
            b.Append("<w:tblW w:w=\"" + Tw(t.R.Width) + "\" w:type=\"dxa\"/>");
            // The flow indent is written only when it is more than 1 pt.
            if (!at.HasValue && ind > 1) b.Append("<w:tblInd w:w=\"" + Tw(ind) + "\" w:type=\"dxa\"/>");
            b.Append("<w:tblBorders>");
            // Every border is written as a thin single black line, whatever the source lines
            // looked like.
            foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                b.Append("<w:" + side + " w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            // поля ячеек — не шире, чем у текста в ячейках листа, иначе строки в ячейках переносятся
            float pad = 2.85f;
            // The padding is the smallest gap between any cell line and its cell edge, less 0.5,
            // starting from 2.85 pt and floored at 0: text 1.5 pt from a cell edge gives 1.0 pt,
            // or 20 twips.
            foreach (var cell in t.Cells)
                foreach (var l in cell.Lines)
                    pad = Math.Min(pad, Math.Min(l.R.Left - cell.R.Left, cell.R.Right - l.R.Right) - 0.5f);
            pad = Math.Max(0, pad);
            b.Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/><w:tblCellMar><w:top w:w=\"0\" w:type=\"dxa\"/><w:left w:w=\"" + Tw(pad)
                + "\" w:type=\"dxa\"/><w:bottom w:w=\"0\" w:type=\"dxa\"/><w:right w:w=\"" + Tw(pad) + "\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr><w:tblGrid>");
            // Grid columns take their widths from the column boundaries; the fixed layout set
            // above keeps them.
            for (int c = 0; c < t.Cols; c++) b.Append("<w:gridCol w:w=\"" + Tw(t.Xs[c + 1] - t.Xs[c]) + "\"/>");
            b.Append("</w:tblGrid>");
            for (int r = 0; r < t.Rows; r++)
            {
                // The row height is at least the distance between its boundaries, so rows can grow
                // but never shrink below the page's rows.
                b.Append("<w:tr><w:trPr><w:trHeight w:val=\"" + Tw(t.Ys[r + 1] - t.Ys[r]) + "\" w:hRule=\"atLeast\"/></w:trPr>");
                for (int c = 0; c < t.Cols; c++)
                {
                    var cell = t.Cells[r, c];
                    if (cell.Covered)
                    {
                        // закрытая объединением по вертикали ячейка — продолжение сверху, по горизонтали — пропускается
                        var owner = Owner(t, r, c);
                        // A cell covered within its owner's row is skipped, because the owner's
                        // gridSpan already spans it. Only the cell in the owner's first column
                        // writes the continuation, so each vertical span gets one vMerge cell per
                        // row.
                        if (owner == null || owner.Row == r || owner.Col != c) continue;
                        // The continuation cell repeats the owner's width and span, since the grid
                        // must line up row by row.
                        b.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + Tw(owner.R.Width) + "\" w:type=\"dxa\"/>"
                            + (owner.ColSpan > 1 ? "<w:gridSpan w:val=\"" + owner.ColSpan + "\"/>" : "") + "<w:vMerge/></w:tcPr><w:p/></w:tc>");
                        continue;
                    }
                    // The owning cell of a vertical span starts the merge with restart; a plain
                    // cell carries neither merge mark.
                    b.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + Tw(cell.R.Width) + "\" w:type=\"dxa\"/>"
                        + (cell.ColSpan > 1 ? "<w:gridSpan w:val=\"" + cell.ColSpan + "\"/>" : "")
                        + (cell.RowSpan > 1 ? "<w:vMerge w:val=\"restart\"/>" : "") + "</w:tcPr>");
                    // A cell with no lines still needs an empty paragraph inside it.
                    if (cell.Lines.Count == 0) b.Append("<w:p/>");
                    foreach (var l in cell.Lines)
                    {
                        float mid = (cell.R.Left + cell.R.Right) / 2, lm = (l.R.Left + l.R.Right) / 2;
                        // A line is centred when its midpoint lies within 3 pt of the cell's
                        // midpoint and it starts more than 6 pt in. It is right-aligned when it
                        // ends within 6 pt of the right edge and starts more than 12 pt in;
                        // otherwise no alignment is written.
                        string jc = Math.Abs(mid - lm) < 3 && l.R.Left - cell.R.Left > 6 ? "center" : cell.R.Right - l.R.Right < 6 && l.R.Left - cell.R.Left > 12 ? "right" : null;
                        b.Append("<w:p>" + (jc != null ? "<w:pPr><w:jc w:val=\"" + jc + "\"/></w:pPr>" : ""));
                        // The replacement is one character for one, so the styles still line up
                        // with the text.
                        Runs(b, l.Text.Replace('\t', ' '), l.Styles, l);
                        b.Append("</w:p>");
                    }
                    b.Append("</w:tc>");
                }
                b.Append("</w:tr>");
            }
            b.Append("</w:tbl>");
            ctx.Res.Tables++;
        }

        /// <summary>
        /// Scans the rows from r upward and, within each row, the columns from c leftward,
        /// returning the first uncovered cell whose spans reach (r, c), or null when there is none.
        /// </summary>
        static PdfLayout.Cell Owner(PdfLayout.Table t, int r, int c)
        {
            for (int a = r; a >= 0; a--)
                for (int k = c; k >= 0; k--)
                {
                    var x = t.Cells[a, k];
                    if (!x.Covered && a + x.RowSpan > r && k + x.ColSpan > c) return x;
                }
            return null;
        }

        // Картинка: в строку или плавающая (x — от края листа, y — от листа или от абзаца).
        static void Picture(Ctx ctx, PdfLayout.Pic p, bool anchor, float x, float y, bool toPage, bool behind = false)
        {
            // k numbers media from 1, giving names like image1.png and relationship ids like
            // rIdM1, both unique because the count grows with every call.
            int k = ctx.Media.Count + 1;
            string name = "image" + k + "." + p.Ext;
            ctx.Media.Add("word/media/" + name, p.Data);
            string rid = "rIdM" + k;
            ctx.Rels.Append("<Relationship Id=\"" + rid + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/" + name + "\"/>");
            // The same id is used for docPr, cNvPr and relativeHeight, so later pictures stack
            // above earlier ones.
            int id = ++ctx.Ids;
            string ext = "<wp:extent cx=\"" + Emu(p.R.Width) + "\" cy=\"" + Emu(p.R.Height) + "\"/>";
            string doc = "<wp:docPr id=\"" + id + "\" name=\"Рисунок " + id + "\"/>";
            string g = "<a:graphic><a:graphicData uri=\"" + PIC + "\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"" + id + "\" name=\"" + name + "\"/><pic:cNvPicPr/></pic:nvPicPr>"
                + "<pic:blipFill><a:blip r:embed=\"" + rid + "\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
                + "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"" + Emu(p.R.Width) + "\" cy=\"" + Emu(p.R.Height) + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>";
            var b = ctx.Body;
            b.Append("<w:r><w:drawing>");
            // Inline pictures sit in the text line; anchored ones are always placed horizontally
            // from the page and vertically from the page or the paragraph, and wrapNone lets the
            // text ignore them.
            if (!anchor)
                b.Append("<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">" + ext + doc + "<wp:cNvGraphicFramePr/>" + g + "</wp:inline>");
            else
            {
                b.Append("<wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"" + id + "\" behindDoc=\"" + (behind ? "1" : "0")
                    + "\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\"><wp:simplePos x=\"0\" y=\"0\"/>"
                    + "<wp:positionH relativeFrom=\"page\"><wp:posOffset>" + Emu(x) + "</wp:posOffset></wp:positionH>"
                    + "<wp:positionV relativeFrom=\"" + (toPage ? "page" : "paragraph") + "\"><wp:posOffset>" + Emu(y) + "</wp:posOffset></wp:positionV>"
                    + ext + "<wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/><wp:wrapNone/>" + doc + "<wp:cNvGraphicFramePr/>" + g + "</wp:anchor>");
            }
            b.Append("</w:drawing></w:r>");
        }

        /// <summary>
        /// Escapes text for XML content and double-quoted attributes.
        /// </summary>
        internal static string Esc(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Drops control characters other than tab and newline.
                if (c < 0x20 && c != '\t' && c != '\n') continue;       // в XML 1.0 таких знаков нет
                // Surrogates are dropped one by one, so any character stored as a surrogate pair
                // disappears entirely.
                if (char.IsSurrogate(c) || c == '\uFFFE' || c == '\uFFFF') continue;
                switch (c)
                {
                    case '&': b.Append("&amp;"); break;
                    case '<': b.Append("&lt;"); break;
                    case '>': b.Append("&gt;"); break;
                    case '"': b.Append("&quot;"); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// UTF-8 without a byte order mark, matching the encoding declared in every part.
        /// </summary>
        internal static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }

        /// <summary>Архив — через временный файл рядом: файл назначения не остаётся наполовину записанным.</summary>
        internal static void WriteZip(MiniZip zip, string file)
        {
            PdfDoc.WriteFileSafe(file, zip.WriteTo);
        }
    }

    /// <summary>
    /// Разбор листа для экспорта: строки текста (с частями, разделёнными большими промежутками),
    /// таблицы по линиям разметки, картинки. Всё — в экранных пунктах (от левого верхнего угла).
    /// </summary>
    internal class PdfLayout
    {
        /// <summary>
        /// One kept character of the page. R is in display points from the top-left corner, Size is
        /// the point size, and Color is packed as 0xRRGGBB.
        /// </summary>
        public class Glyph
        {
            /// <summary>
            /// Font holds the normalised family name from Family, or null when the font name could
            /// not be read.
            /// </summary>
            public char C; public RectangleF R; public float Size; public bool Bold, Italic; public string Font; public int Color;
            public int N;                                       // номер знака по ходу текста
            public bool SpaceBefore;                            // перед ним в тексте пробел (свой или вставленный PDFium)
        }
        /// <summary>
        /// Serves both as a whole line and as one of its parts. A line's Text joins its parts with
        /// tabs, and its Styles holds null at each tab so that it stays as long as Text.
        /// </summary>
        public class Line
        {
            public readonly List<Glyph> G = new List<Glyph>();
            public RectangleF R;
            public float Size;
            public bool Bold;
            public string Font;
            public int Color;
            public float Base;                                  // базовая линия: где стоит большинство знаков
            public string Text = "";
            public readonly List<Glyph> Styles = new List<Glyph>();   // знак-образец для каждой буквы Text
            /// <summary>Части строки, разделённые широкими промежутками (колонки, поля форм).</summary>
            public List<Line> Parts = new List<Line>();
        }
        public class Cell
        {
            /// <summary>
            /// Row and Col are the cell's top-left grid position; the spans count grid columns and
            /// rows, each at least 1.
            /// </summary>
            public int Row, Col, ColSpan = 1, RowSpan = 1;
            public bool Covered;                                // часть объединённой ячейки
            public RectangleF R;
            public readonly List<Line> Lines = new List<Line>();
            /// <summary>
            /// A covered cell never receives lines, since Read places glyphs only into uncovered
            /// cells.
            /// </summary>
            public string Text { get { return string.Join(" ", Lines.Select(l => l.Text)); } }
        }
        public class Table
        {
            public RectangleF R;
            /// <summary>
            /// Both arrays hold one more entry than there are columns or rows; the counts below are
            /// derived from them.
            /// </summary>
            public float[] Xs, Ys;                              // границы столбцов и строк
            public Cell[,] Cells;
            public int Rows { get { return Ys.Length - 1; } }
            public int Cols { get { return Xs.Length - 1; } }
        }
        /// <summary>
        /// Drawn marks pictures rendered from vector drawings; only these have their pixels turned
        /// by Turn.
        /// </summary>
        public class Pic { public RectangleF R; public byte[] Data; public string Ext; public bool Drawn; }
        /// <summary>Отрезок линии разметки: горизонтальный (At — y, от A до B по x) или вертикальный.</summary>
        public struct Rule { public bool Hor; public float At, A, B; }

        /// <summary>
        /// The page size in points; it swaps width and height after a quarter turn.
        /// </summary>
        public SizeF Size;
        public readonly List<Line> Lines = new List<Line>();
        public readonly List<Table> Tables = new List<Table>();
        public readonly List<Pic> Pics = new List<Pic>();
        /// <summary>
        /// Glyphs counted before any are moved into table cells; zero makes Convert treat the page
        /// as a scan.
        /// </summary>
        public int GlyphCount;

        /// <summary>
        /// Rules closer than this are treated as touching or on one line; Levels merges values
        /// closer than twice this.
        /// </summary>
        const float Tol = 2f;

        /// <summary>Прочитать лист: tables — искать таблицы, pics — доставать картинки.</summary>
        public static PdfLayout Read(PdfDoc doc, int page, bool tables, bool pics)
        {
            var res = new PdfLayout { Size = doc.Pages[page] };
            var glyphs = new List<Glyph>();
            var rules = new List<Rule>();
            var drawings = new List<RectangleF>();
            IntPtr pg = Pdfium.FPDF_LoadPage(doc.Doc, page);
            // The page is always closed in the finally below once it has been loaded.
            if (pg == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(6));
            try
            {
                var map = PdfDoc.Map(pg);
                IntPtr tp = Pf.FPDFText_LoadPage(pg);
                // One 256-byte buffer is reused for every font name read on the page.
                var name = new byte[256];
                try
                {
                    var text = PdfDoc.GetText(pg, tp);
                    // Whitespace is never kept as a glyph; it only sets SpaceBefore on the next
                    // glyph that is kept.
                    bool space = false;
                    // Bounded by both the text and the box counts, in case they differ.
                    for (int i = 0; i < text.Length && i < text.Box.Length; i++)
                    {
                        char c = text.Text[i];
                        var r = text.Box[i];
                        if (char.IsWhiteSpace(c)) { space = true; continue; }
                        if (r.Width <= 0 && r.Height <= 0) continue;      // вставленные PDFium знаки
                        // Skipping these does not clear the space flag, so a space before them
                        // carries on to the next kept glyph.
                        if (char.IsControl(c) || c == '\u00AD' || c == '\uFFFE') continue;
                        float size = 0;
                        Pf.Mx tm;
                        // кегль шрифта — с масштабом матрицы текста
                        if (tp != IntPtr.Zero && Pf.FPDFText_GetMatrix(tp, i, out tm) != 0)
                            size = (float)(Pf.FPDFText_GetFontSize(tp, i) * Math.Sqrt(tm.C * tm.C + tm.D * tm.D));
                        // Half the width stands in for the height when the box is very flat.
                        float h = Math.Max(r.Height, r.Width * 0.5f);
                        // Размер шрифта, не похожий на высоту знака, берём по рамке знака.
                        if (size < h * 0.8f || size > Math.Max(h, 4) * 4f) size = h / 0.72f;
                        int flags = 0;
                        string font = tp == IntPtr.Zero ? null : FontName(tp, i, name, out flags);
                        // Italic comes from flag bit 64 or from a name pattern.
                        bool italic = (flags & 64) != 0 || font != null && System.Text.RegularExpressions.Regex.IsMatch(font, "Italic|Oblique|(^|\\+)CM(TI|SL)");
                        // Bold comes from a weight of 600 or more, or from a name pattern.
                        bool bold = tp != IntPtr.Zero && Pf.FPDFText_GetFontWeight(tp, i) >= 600 || font != null && System.Text.RegularExpressions.Regex.IsMatch(font, "Bold|(^|\\+)(CM|SF)B");
                        uint cr, cg, cb, ca;
                        // The fill colour is packed as 0xRRGGBB with alpha ignored; it is 0 when
                        // unavailable.
                        int color = tp != IntPtr.Zero && Pf.FPDFText_GetFillColor(tp, i, out cr, out cg, out cb, out ca) != 0 ? (int)((cr << 16) | (cg << 8) | cb) : 0;
                        // N is the glyph's index in text order, so consecutive N means the two
                        // glyphs were adjacent in the text; TextDir and MakeLines rely on that.
                        glyphs.Add(new Glyph { C = c, R = r, Size = size, Bold = bold, Font = font == null ? null : Family(font), Italic = italic, Color = color, N = glyphs.Count, SpaceBefore = space });
                        space = false;
                    }
                }
                finally { if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp); }
                res.GlyphCount = glyphs.Count;
                // Page objects are walked only when rules or pictures are wanted, starting from
                // the identity matrix.
                if (tables || pics)
                {
                    int n = Pf.FPDFPage_CountObjects(pg);
                    for (int i = 0; i < n; i++)
                        Walk(doc, pg, Pf.FPDFPage_GetObject(pg, i), new Pf.Mx { A = 1, D = 1 }, map, res, rules, drawings, tables, pics, 0);
                    // Drawings are rendered while the page is still open, since they need the page
                    // handle.
                    if (drawings.Count > 0) Drawings(pg, res, drawings);
                }
            }
            finally { Pdfium.FPDF_ClosePage(pg); }

            // The rotation runs before table detection, so glyphs, rules and pictures all share
            // the upright orientation.
            int dir = TextDir(glyphs);
            if (dir != 0) Turn(res, dir, glyphs, rules);
            if (tables) res.Tables.AddRange(FindTables(rules));
            var free = new List<Glyph>();
            // Each glyph goes to the first uncovered cell of the first table that contains its
            // centre; the rest stay free.
            foreach (var g in glyphs)
            {
                float cx = g.R.X + g.R.Width / 2, cy = g.R.Y + g.R.Height / 2;
                Cell into = null;
                foreach (var t in res.Tables)
                {
                    if (!t.R.Contains(cx, cy)) continue;
                    foreach (var cell in t.Cells)
                        if (!cell.Covered && cell.R.Contains(cx, cy)) { into = cell; break; }
                    if (into != null) break;
                }
                if (into == null) free.Add(g);
                else into.Lines.Add(new Line { G = { g } });     // временно: знак ячейки
            }
            foreach (var t in res.Tables)
                foreach (var cell in t.Cells)
                {
                    // Covered cells are skipped, and empty cells keep their empty list.
                    if (cell.Covered || cell.Lines.Count == 0) continue;
                    var gs = cell.Lines.SelectMany(l => l.G).ToList();
                    cell.Lines.Clear();
                    // Внутри ячейки широкие промежутки не делят строку.
                    cell.Lines.AddRange(MakeLines(gs, float.MaxValue));
                }
            // Outside tables a gap wider than 2.5 times the size splits a line into parts.
            res.Lines.AddRange(MakeLines(free, 2.5f));
            return res;
        }

        /// <summary>
        /// Куда идёт текст на листе (по соседним знакам): 0 — вправо, 1 — вниз, 2 — влево, 3 — вверх.
        /// </summary>
        static int TextDir(List<Glyph> glyphs)
        {
            // Each pair of glyphs adjacent in the text votes for the main direction of the step
            // between their centres; pairs that barely move are ignored.
            var votes = new int[4];
            for (int i = 1; i < glyphs.Count; i++)
            {
                var a = glyphs[i - 1]; var b = glyphs[i];
                if (b.N != a.N + 1) continue;
                float dx = (b.R.X + b.R.Width / 2) - (a.R.X + a.R.Width / 2), dy = (b.R.Y + b.R.Height / 2) - (a.R.Y + a.R.Height / 2);
                if (Math.Abs(dx) < 0.1f && Math.Abs(dy) < 0.1f) continue;
                votes[Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? 0 : 2) : (dy > 0 ? 1 : 3)]++;
            }
            int best = 0;
            for (int k = 1; k < 4; k++) if (votes[k] > votes[best]) best = k;
            // A direction other than rightward wins only with more than twice the rightward votes:
            // right 10 and down 25 gives 25 > 20, so 1. Ties keep the lower index, because only a
            // strictly larger count replaces best.
            return votes[best] > votes[0] * 2 ? best : 0;
        }

        // Лист с текстом боком — в положение для чтения: рамки знаков, линии, картинки и размер листа.
        static void Turn(PdfLayout res, int dir, List<Glyph> glyphs, List<Rule> rules)
        {
            float w = res.Size.Width, h = res.Size.Height;
            // w and h are the size before turning. For dir 1 on a 595 pt wide page, a 10×20 box at
            // left 100 and top 200 becomes a 20×10 box at (200, 485).
            Func<RectangleF, RectangleF> t = r =>
            {
                switch (dir)
                {
                    case 1: return new RectangleF(r.Top, w - r.Right, r.Height, r.Width);           // текст шёл вниз
                    case 3: return new RectangleF(h - r.Bottom, r.Left, r.Height, r.Width);         // текст шёл вверх
                    default: return new RectangleF(w - r.Right, h - r.Bottom, r.Width, r.Height);   // вверх ногами
                }
            };
            foreach (var g in glyphs) g.R = t(g.R);
            for (int i = 0; i < rules.Count; i++)
            {
                var q = rules[i];
                var r = t(q.Hor ? RectangleF.FromLTRB(q.A, q.At, q.B, q.At) : RectangleF.FromLTRB(q.At, q.A, q.At, q.B));
                // A rule is turned as a zero-thickness rectangle and rebuilt from it, horizontal
                // when the result is at least as wide as it is tall.
                rules[i] = r.Width >= r.Height ? new Rule { Hor = true, At = r.Y, A = r.Left, B = r.Right } : new Rule { Hor = false, At = r.X, A = r.Top, B = r.Bottom };
            }
            foreach (var p in res.Pics)
            {
                p.R = t(p.R);
                if (!p.Drawn) continue;                          // рисунки листа — повернуть и сами картинки
                try
                {
                    using (var b = Bitmap.Decode(new MemoryStream(p.Data)))
                    using (var ms = new MemoryStream())
                    {
                        // The pixels are turned the same way as the coordinates.
                        b.RotateFlip(dir == 1 ? RotateFlipType.Rotate270FlipNone : dir == 3 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate180FlipNone);
                        b.Save(ms, ImageFormat.Png);
                        p.Data = ms.ToArray();
                    }
                }
                catch (Exception ex) { Log.Error("поворот картинки", ex); }
            }
            // A half turn keeps the page size; quarter turns swap width and height.
            if (dir != 2) res.Size = new SizeF(h, w);
        }

        static string FontName(IntPtr tp, int i, byte[] buf, out int flags)
        {
            // The returned count is treated as including a trailing zero byte, which is dropped; 0
            // or a count larger than the buffer gives null.
            ulong n = Pf.FPDFText_GetFontInfo(tp, i, buf, (ulong)buf.Length, out flags);
            return n == 0 || n > (ulong)buf.Length ? null : System.Text.Encoding.UTF8.GetString(buf, 0, (int)n - 1);
        }

        /// <summary>Семейство шрифта по имени в PDF: «BAAAAA+TimesNewRomanPS-BoldMT» → «Times New Roman».</summary>
        internal static string Family(string pdfName)
        {
            string s = pdfName;
            int plus = s.IndexOf('+');
            // Only a '+' at index 6 counts as the end of a subset tag, so "ABCDEF+Foo" becomes
            // "Foo".
            if (plus == 6) s = s.Substring(7);                   // метка подмножества шрифта
            // The name is cut at the first '-' or ',' unless that is the very first character.
            int cut = s.IndexOfAny(new[] { '-', ',' });
            if (cut > 0) s = s.Substring(0, cut);
            // At most one suffix is stripped, and only when more than two characters remain:
            // "SomeFontPSMT" becomes "SomeFont".
            foreach (string tail in new[] { "PSMT", "MT", "PS" })
                if (s.EndsWith(tail) && s.Length > tail.Length + 2) { s = s.Substring(0, s.Length - tail.Length); break; }
            // Шрифты TeX (CMR10, SFTT1200, LMRoman…) и 14 стандартных PDF — их ближайшими шрифтами офиса
            if (System.Text.RegularExpressions.Regex.IsMatch(s, "^(CM|SF|LM|EC|TC)[A-Z]*[0-9]*$|^LM[A-Z][a-z]"))
                return s.Contains("TT") || s.Contains("Mono") ? "Courier New" : s.Contains("SS") || s.Contains("Sans") ? "Arial" : "Times New Roman";
            if (s == "Helvetica") return "Arial";
            if (s == "Times" || s == "TimesRoman") return "Times New Roman";
            if (s == "Courier") return "Courier New";
            // Spaces go in between a lowercase and an uppercase letter, so "SomeFont" becomes
            // "Some Font"; the one split pair is then joined back.
            s = System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ").Replace("Deja Vu", "DejaVu");
            return s.Length == 0 ? null : s;
        }

        // Объекты листа по порядку; в формах (XObject) — со своей матрицей.
        static void Walk(PdfDoc doc, IntPtr pg, IntPtr o, Pf.Mx parent, PageMap map, PdfLayout res, List<Rule> rules, List<RectangleF> drawings, bool tables, bool pics, int depth)
        {
            if (o == IntPtr.Zero) return;
            int type = Pf.FPDFPageObj_GetType(o);
            Pf.Mx m;
            // An object whose matrix cannot be read is treated as untransformed.
            if (Pf.FPDFPageObj_GetMatrix(o, out m) == 0) m = new Pf.Mx { A = 1, D = 1 };
            // The object's own matrix applies first, then its parent's.
            var full = Mul(m, parent);
            // Forms are walked at most 8 levels deep; a deeper form is neither walked nor treated
            // as a path or image.
            if (type == Pf.FORM && depth < 8)
            {
                int n = Pf.FPDFFormObj_CountObjects(o);
                for (int i = 0; i < n; i++)
                    Walk(doc, pg, Pf.FPDFFormObj_GetObject(o, (ulong)i), full, map, res, rules, drawings, tables, pics, depth + 1);
            }
            else if (type == Pf.PATH && (tables || pics)) PathRules(o, full, map, res.Size, tables ? rules : null, pics ? drawings : null);
            else if (type == Pf.IMAGE && pics)
            {
                // The corners of the unit square mapped through the full matrix give the image's
                // box in display points, which is then clipped to the page.
                var corners = new[] { Apply(full, 0, 0), Apply(full, 1, 0), Apply(full, 0, 1), Apply(full, 1, 1) }.Select(p => map.ToDisp(p.X, p.Y)).ToArray();
                float x0 = (float)corners.Min(p => p.X), x1 = (float)corners.Max(p => p.X), y0 = (float)corners.Min(p => p.Y), y1 = (float)corners.Max(p => p.Y);
                var r = RectangleF.Intersect(new RectangleF(x0, y0, x1 - x0, y1 - y0), new RectangleF(PointF.Empty, res.Size));
                if (r.Width < 6 || r.Height < 6) return;         // точки и чёрточки — не картинки
                var pic = ImageBytes(doc, pg, o);
                if (pic == null) return;
                pic.R = r;
                res.Pics.Add(pic);
            }
        }

        /// <summary>
        /// Рисунки из линий (печати, подписи, логотипы): соседние рамки путей — в одну, каждая — картинкой
        /// листа на прозрачном фоне без текста (текст листа остаётся текстом).
        /// </summary>
        static void Drawings(IntPtr pg, PdfLayout res, List<RectangleF> boxes)
        {
            // Boxes within 4 pt of an existing region are merged into it. k restarts after each
            // merge because the grown box may now touch regions already passed over.
            var regions = new List<RectangleF>();
            foreach (var b in boxes)
            {
                var r = b;
                for (int k = regions.Count - 1; k >= 0; k--)
                    if (RectangleF.Inflate(regions[k], 4, 4).IntersectsWith(r)) { r = RectangleF.Union(r, regions[k]); regions.RemoveAt(k); k = regions.Count; }
                regions.Add(r);
            }
            float pageArea = res.Size.Width * res.Size.Height;
            // Regions are clipped to the page, and any under 8 pt on a side, covering 60% of the
            // page or more, or touching an existing picture is dropped.
            regions = regions.Select(r => RectangleF.Intersect(r, new RectangleF(PointF.Empty, res.Size)))
                .Where(r => r.Width >= 8 && r.Height >= 8 && r.Width * r.Height < pageArea * 0.6f && !res.Pics.Any(p => p.R.IntersectsWith(r))).ToList();
            if (regions.Count == 0) return;
            // текст на время — невидимым (режим 3), потом — как был
            var hidden = new List<(IntPtr, int)>();
            int n = Pf.FPDFPage_CountObjects(pg);
            for (int i = 0; i < n; i++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(pg, i);
                if (Pf.FPDFPageObj_GetType(o) != Pf.TEXT) continue;
                int mode = Pf.FPDFTextObj_GetTextRenderMode(o);
                // Only text objects whose mode was really changed are recorded, so only those are
                // restored.
                if (mode != 3 && Pf.FPDFTextObj_SetTextRenderMode(o, 3) != 0) hidden.Add((o, mode));
            }
            try
            {
                // Pixels per point at 150 dpi.
                const double k = 150.0 / 72;
                int pw = (int)Math.Round(res.Size.Width * k), ph = (int)Math.Round(res.Size.Height * k);
                foreach (var r in regions)
                {
                    int x = (int)Math.Floor(r.X * k), y = (int)Math.Floor(r.Y * k);
                    // Each region is capped at 4000 px per side; the floor and ceiling make the
                    // bitmap cover the whole region.
                    int w = Math.Min(4000, (int)Math.Ceiling(r.Right * k) - x), h = Math.Min(4000, (int)Math.Ceiling(r.Bottom * k) - y);
                    IntPtr bmp = Pdfium.FPDFBitmap_CreateEx(w, h, 4, IntPtr.Zero, 0);
                    if (bmp == IntPtr.Zero) continue;
                    // The bitmap starts fully transparent, so only the drawn paths end up opaque.
                    Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0x00000000);
                    // The whole page is rendered at the full scale, shifted by (−x, −y), so only
                    // the region falls inside the bitmap.
                    Pdfium.FPDF_RenderPageBitmap(bmp, pg, -x, -y, pw, ph, 0, 0);
                    using (var b = PdfDoc.FromFpdf(bmp, true))
                    using (var ms = new MemoryStream())
                    {
                        b.Save(ms, ImageFormat.Png);
                        // The rectangle is the pixel bounds converted back to points, which can be
                        // slightly larger than the region because of the rounding outward.
                        res.Pics.Add(new Pic { R = new RectangleF((float)(x / k), (float)(y / k), (float)(w / k), (float)(h / k)), Data = ms.ToArray(), Ext = "png", Drawn = true });
                    }
                }
            }
            finally
            {
                // Restoring in finally puts every text object back to its old mode even if
                // rendering throws.
                foreach (var (o, mode) in hidden) Pf.FPDFTextObj_SetTextRenderMode(o, mode);
            }
        }

        /// <summary>
        /// A scale by 2 followed by a shift of 10 in x gives A = 2 and E = 10, so the point (1, 0)
        /// maps to 12.
        /// </summary>
        static Pf.Mx Mul(Pf.Mx m, Pf.Mx p)
        {
            // сначала m, затем p (строки-векторы, как в PDF)
            return new Pf.Mx
            {
                A = m.A * p.A + m.B * p.C, B = m.A * p.B + m.B * p.D,
                C = m.C * p.A + m.D * p.C, D = m.C * p.B + m.D * p.D,
                E = m.E * p.A + m.F * p.C + p.E, F = m.E * p.B + m.F * p.D + p.F,
            };
        }

        /// <summary>
        /// Maps a point through the matrix: x' = A·x + C·y + E, y' = B·x + D·y + F.
        /// </summary>
        static PointD Apply(Pf.Mx m, double x, double y) { return new PointD(m.A * x + m.C * y + m.E, m.B * x + m.D * y + m.F); }

        // Линии разметки из пути: прямые горизонтальные и вертикальные отрезки обводки,
        // а тонкие залитые прямоугольники — одной линией по середине.
        // Путь с кривыми или косыми линиями (печать, подпись, логотип) — в drawings своей рамкой.
        static void PathRules(IntPtr o, Pf.Mx m, PageMap map, SizeF page, List<Rule> rules, List<RectangleF> drawings)
        {
            int fill; int stroke;
            // A path whose draw mode cannot be read is ignored.
            if (Pf.FPDFPath_GetDrawMode(o, out fill, out stroke) == 0) return;
            int n = Pf.FPDFPath_CountSegments(o);
            if (n <= 0) return;
            bool drawn = false;
            var pts = new List<PointD>();
            var segs = new List<(PointD, PointD)>();
            // cur is the current point and start is the start of the subpath, which a close goes
            // back to.
            PointD cur = default, start = default;
            for (int i = 0; i < n; i++)
            {
                IntPtr s = Pf.FPDFPath_GetPathSegment(o, i);
                float x, y;
                if (s == IntPtr.Zero || Pf.FPDFPathSegment_GetPoint(s, out x, out y) == 0) continue;
                var u = Apply(m, x, y);
                var p = map.ToDisp(u.X, u.Y);
                pts.Add(p);
                int t = Pf.FPDFPathSegment_GetType(s);
                if (t == 2) start = p;                           // MOVETO
                else if (t == 0) segs.Add((cur, p));             // LINETO
                else drawn = true;                               // кривая
                cur = p;
                // A closing segment adds the line back to the subpath start.
                if (Pf.FPDFPathSegment_GetClose(s) != 0) { segs.Add((cur, start)); cur = start; }
            }
            if (pts.Count < 2) return;
            double x0 = pts.Min(q => q.X), x1 = pts.Max(q => q.X), y0 = pts.Min(q => q.Y), y1 = pts.Max(q => q.Y);
            // A path with any curve, or any segment that moves at least 1 pt in both x and y, is
            // kept as a drawing box.
            if (drawings != null && (drawn || segs.Any(q => Math.Abs(q.Item1.X - q.Item2.X) >= 1 && Math.Abs(q.Item1.Y - q.Item2.Y) >= 1)))
                drawings.Add(RectangleF.FromLTRB((float)x0, (float)y0, (float)x1, (float)y1));
            // Paths with more than 2000 segments give no rules.
            if (rules == null || n > 2000) return;
            // Рамка во весь лист — не таблица.
            if (x1 - x0 > page.Width * 0.95 && y1 - y0 > page.Height * 0.95) return;
            // A filled shape thinner than 3 pt becomes a single rule along its centre line when it
            // is longer than 4 pt: a 100 × 0.5 rectangle gives a horizontal rule at its middle y.
            if (fill != 0 && (y1 - y0 < 3 || x1 - x0 < 3))
            {
                if (x1 - x0 >= y1 - y0 && x1 - x0 > 4) rules.Add(new Rule { Hor = true, At = (float)((y0 + y1) / 2), A = (float)x0, B = (float)x1 });
                else if (y1 - y0 > 4) rules.Add(new Rule { Hor = false, At = (float)((x0 + x1) / 2), A = (float)y0, B = (float)y1 });
                return;
            }
            if (stroke == 0) return;                             // заливка фона ячеек — не линии
            // A stroked segment counts as horizontal when its ends differ in y by under 1 pt and
            // it spans more than 3 pt, and likewise for vertical; anything else gives no rule.
            foreach (var (a, b) in segs)
            {
                if (Math.Abs(a.Y - b.Y) < 1 && Math.Abs(a.X - b.X) > 3)
                    rules.Add(new Rule { Hor = true, At = (float)((a.Y + b.Y) / 2), A = (float)Math.Min(a.X, b.X), B = (float)Math.Max(a.X, b.X) });
                else if (Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) > 3)
                    rules.Add(new Rule { Hor = false, At = (float)((a.X + b.X) / 2), A = (float)Math.Min(a.Y, b.Y), B = (float)Math.Max(a.Y, b.Y) });
            }
        }

        // Картинка объекта: JPEG — как есть, прочее — в PNG (с прозрачностью — как её рисует PDFium).
        static Pic ImageBytes(PdfDoc doc, IntPtr pg, IntPtr o)
        {
            try
            {
                Pf.ImgMeta meta;
                bool haveMeta = Pf.FPDFImageObj_GetImageMetadata(o, pg, out meta) != 0;
                bool transparent = Pf.FPDFPageObj_HasTransparency(o) != 0;
                // The raw stream is embedded unchanged only for an opaque image with readable
                // metadata, one of the listed colour spaces, 8 or 24 bits per pixel, and a single
                // DCTDecode filter.
                if (!transparent && haveMeta && (meta.ColorSpace == 1 || meta.ColorSpace == 2 || meta.ColorSpace == 7) && (meta.Bpp == 8 || meta.Bpp == 24)
                    && Pf.FPDFImageObj_GetImageFilterCount(o) == 1 && Filter(o, 0) == "DCTDecode")
                {
                    // The first call with no buffer asks for the length; the second one fills the
                    // buffer.
                    uint len = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
                    if (len > 0)
                    {
                        var raw = new byte[len];
                        Pf.FPDFImageObj_GetImageDataRaw(o, raw, len);
                        return new Pic { Data = raw, Ext = "jpeg" };
                    }
                }
                // Transparent images are rendered with the page so their transparency shows;
                // others use the plain bitmap.
                IntPtr bmp = transparent ? Pf.FPDFImageObj_GetRenderedBitmap(doc.Doc, pg, o) : Pf.FPDFImageObj_GetBitmap(o);
                if (bmp == IntPtr.Zero) return null;
                using (var b = PdfDoc.FromFpdf(bmp, true))
                using (var ms = new MemoryStream())
                {
                    b.Save(ms, ImageFormat.Png);
                    return new Pic { Data = ms.ToArray(), Ext = "png" };
                }
            }
            catch (Exception ex)
            {
                // On any failure the picture is logged and left out.
                Log.Error("картинка листа", ex);
                return null;
            }
        }

        static string Filter(IntPtr o, int k)
        {
            // Returns "" when there is no such filter; otherwise the trailing zero byte is dropped
            // from the name.
            uint n = Pf.FPDFImageObj_GetImageFilter(o, k, null, 0);
            if (n == 0) return "";
            var b = new byte[n];
            Pf.FPDFImageObj_GetImageFilter(o, k, b, n);
            return System.Text.Encoding.ASCII.GetString(b, 0, (int)n - 1);
        }

        /// <summary>
        /// Таблицы по линиям разметки: связные наборы горизонтальных и вертикальных отрезков,
        /// не меньше двух тех и других и не меньше двух ячеек. Ячейки без линии между ними объединяются.
        /// </summary>
        public static List<Table> FindTables(List<Rule> raw)
        {
            // Collinear rules are merged first. Then each horizontal rule is linked in a
            // union-find with every vertical rule it crosses or touches within Tol, and root
            // compresses the paths as it goes.
            var rules = Merge(raw.Where(r => r.Hor)).Concat(Merge(raw.Where(r => !r.Hor))).ToList();
            int n = rules.Count;
            var up = Enumerable.Range(0, n).ToArray();
            Func<int, int> root = null;
            root = i => up[i] == i ? i : (up[i] = root(up[i]));
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    if (!rules[i].Hor || rules[j].Hor) continue;
                    var h = rules[i]; var v = rules[j];
                    if (v.At >= h.A - Tol && v.At <= h.B + Tol && h.At >= v.A - Tol && h.At <= v.B + Tol)
                        up[root(i)] = root(j);
                }
            var res = new List<Table>();
            foreach (var grp in Enumerable.Range(0, n).GroupBy(root))
            {
                var hs = grp.Select(i => rules[i]).Where(r => r.Hor).ToList();
                var vs = grp.Select(i => rules[i]).Where(r => !r.Hor).ToList();
                if (hs.Count < 2 || vs.Count < 2) continue;
                // Column boundaries are the vertical rule positions plus the outer ends of the
                // horizontal rules, collapsed by Levels; rows are built the same way.
                var xs = Levels(vs.Select(v => v.At).Concat(new[] { hs.Min(h => h.A), hs.Max(h => h.B) }));
                var ys = Levels(hs.Select(h => h.At).Concat(new[] { vs.Min(v => v.A), vs.Max(v => v.B) }));
                // A group needs at least two cells, for example 2×1, or it is not a table.
                if (xs.Length < 2 || ys.Length < 2 || (xs.Length - 1) * (ys.Length - 1) < 2) continue;
                var t = new Table { Xs = xs, Ys = ys, R = RectangleF.FromLTRB(xs[0], ys[0], xs[xs.Length - 1], ys[ys.Length - 1]) };
                t.Cells = new Cell[t.Rows, t.Cols];
                for (int r = 0; r < t.Rows; r++)
                    for (int c = 0; c < t.Cols; c++)
                        t.Cells[r, c] = new Cell { Row = r, Col = c };
                // vLine checks for a vertical rule at boundary c crossing the middle of row r;
                // hLine checks for a horizontal rule at boundary r crossing the middle of column
                // c.
                Func<int, int, bool> vLine = (r, c) => { float my = (ys[r] + ys[r + 1]) / 2; return vs.Any(v => Math.Abs(v.At - xs[c]) < Tol && v.A <= my && v.B >= my); };
                Func<int, int, bool> hLine = (r, c) => { float mx = (xs[c] + xs[c + 1]) / 2; return hs.Any(h => Math.Abs(h.At - ys[r]) < Tol && h.A <= mx && h.B >= mx); };
                for (int r = 0; r < t.Rows; r++)
                    for (int c = 0; c < t.Cols; c++)
                    {
                        // Cells are visited from top-left, so a span claims its cells before they
                        // are visited and covered cells are skipped.
                        var cell = t.Cells[r, c];
                        if (cell.Covered) continue;
                        while (c + cell.ColSpan < t.Cols && !vLine(r, c + cell.ColSpan) && !t.Cells[r, c + cell.ColSpan].Covered) cell.ColSpan++;
                        while (r + cell.RowSpan < t.Rows && Enumerable.Range(c, cell.ColSpan).All(k => !hLine(r + cell.RowSpan, k))) cell.RowSpan++;
                        for (int a = r; a < r + cell.RowSpan; a++)
                            for (int b = c; b < c + cell.ColSpan; b++)
                                if (a != r || b != c) t.Cells[a, b].Covered = true;
                        // The cell rectangle spans every grid column and row it covers.
                        cell.R = RectangleF.FromLTRB(xs[c], ys[r], xs[c + cell.ColSpan], ys[r + cell.RowSpan]);
                    }
                res.Add(t);
            }
            // Tables are returned from top to bottom.
            return res.OrderBy(t => t.R.Top).ToList();
        }

        // Отрезки на одной линии, касающиеся или перекрытые, — в один.
        static List<Rule> Merge(IEnumerable<Rule> src)
        {
            var res = new List<Rule>();
            foreach (var r in src.OrderBy(r => r.At).ThenBy(r => r.A))
            {
                // With the input sorted by position and then start, a rule joins the last kept
                // rule on the same line when it starts no more than Tol past that rule's end:
                // (100, 10–50) and (100.5, 52–90) merge into 10–90.
                int k = res.FindLastIndex(q => Math.Abs(q.At - r.At) < Tol && r.A <= q.B + Tol);
                if (k >= 0) { var q = res[k]; q.B = Math.Max(q.B, r.B); res[k] = q; }
                else res.Add(r);
            }
            return res;
        }

        static float[] Levels(IEnumerable<float> v)
        {
            var res = new List<float>();
            foreach (float x in v.OrderBy(x => x))
                if (res.Count == 0 || x - res[res.Count - 1] > Tol * 2) res.Add(x);
            return res.ToArray();
        }

        /// <summary>
        /// Знаки — в строки (по перекрытию по высоте), строка — слева направо; пробел там, где он есть в тексте
        /// PDF или где промежуток широк; промежуток шире split кеглей делит строку на части.
        /// </summary>
        public static List<Line> MakeLines(List<Glyph> glyphs, float split)
        {
            // Сначала отрезки идущих подряд в тексте знаков, перекрытых по высоте (запятая ниже строки
            // остаётся с ней), затем отрезки — в строки по середине высоты.
            var runs = new List<Line>();
            // A glyph extends the current run when it overlaps the run vertically (up to 0.3 of
            // its size below), does not step back left of the last glyph, and the gap is under
            // twice the larger size.
            Line run = null;
            Glyph last = null;
            foreach (var g in glyphs)
            {
                // знак под строкой вплотную (подчёркивание) — тоже её
                if (run != null && g.R.Top < run.R.Bottom + g.Size * 0.3f && g.R.Bottom > run.R.Top && g.R.Left > last.R.Left - 1
                    && g.R.Left - last.R.Right < Math.Max(g.Size, last.Size) * 2)
                    run.R = RectangleF.Union(run.R, g.R);
                else { run = new Line { R = g.R }; runs.Add(run); }
                run.G.Add(g);
                last = g;
            }
            var lines = new List<Line>();
            // Runs are taken by vertical centre, and each joins the first of the last four lines
            // whose centre is within half the taller height; otherwise it starts a new line.
            foreach (var rn in runs.OrderBy(r => r.R.Top + r.R.Height / 2))
            {
                float cy = rn.R.Y + rn.R.Height / 2;
                Line best = null;
                for (int i = lines.Count - 1; i >= 0 && i >= lines.Count - 4; i--)
                {
                    var l = lines[i];
                    float lc = l.R.Y + l.R.Height / 2;
                    if (Math.Abs(cy - lc) < Math.Max(rn.R.Height, l.R.Height) * 0.5f) { best = l; break; }
                }
                if (best == null) { best = new Line { R = rn.R }; lines.Add(best); }
                else best.R = RectangleF.Union(best.R, rn.R);
                best.G.AddRange(rn.G);
            }
            foreach (var l in lines)
            {
                // Within a line, glyphs are ordered left to right before they are split into
                // parts.
                l.G.Sort((a, b) => a.R.X.CompareTo(b.R.X));
                Line part = null;
                Glyph prev = null;
                foreach (var g in l.G)
                {
                    float size = Math.Max(g.Size, prev?.Size ?? 0);
                    float gap = prev == null ? 0 : g.R.Left - prev.R.Right;
                    // A gap over split times the larger size starts a new part; float.MaxValue
                    // never splits.
                    if (part == null || gap > size * split) { part = new Line { R = g.R }; l.Parts.Add(part); }
                    // пробел — где он есть в тексте PDF; у знаков не подряд по тексту — по ширине промежутка
                    else if (g.N == prev.N + 1 ? g.SpaceBefore || gap > size * 0.6f : gap > size * 0.25f) { part.Text += " "; part.Styles.Add(prev); }
                    part.G.Add(g);
                    part.Text += g.C;
                    part.Styles.Add(g);
                    part.R = RectangleF.Union(part.R, g.R);
                    prev = g;
                }
                // Whole line and parts alike take the median size (12 when empty), majority
                // boldness, the median glyph bottom as baseline, and the most common colour and
                // font.
                foreach (var p in l.Parts.Prepend(l))
                {
                    var sizes = p.G.Select(g => g.Size).OrderBy(s => s).ToList();
                    p.Size = sizes.Count == 0 ? 12 : sizes[sizes.Count / 2];
                    p.Bold = p.G.Count(g => g.Bold) * 2 > p.G.Count;
                    var bottoms = p.G.Select(g => g.R.Bottom).OrderBy(y => y).ToList();
                    p.Base = bottoms.Count == 0 ? p.R.Bottom : bottoms[bottoms.Count / 2];
                    p.Color = p.G.GroupBy(g => g.Color).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
                    p.Font = p.G.GroupBy(g => g.Font).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
                }
                l.Text = string.Join("\t", l.Parts.Select(p => p.Text));
                for (int i = 0; i < l.Parts.Count; i++)
                {
                    // The null at each tab keeps Styles exactly as long as Text.
                    if (i > 0) l.Styles.Add(null);
                    l.Styles.AddRange(l.Parts[i].Styles);
                }
            }
            // Lines are returned by top edge, which is the order Flow and Framed expect.
            return lines.OrderBy(l => l.R.Top).ToList();
        }

        /// <summary>Картинка листа для скана: JPEG, около 150 точек на дюйм.</summary>
        public static Pic PagePicture(PdfDoc doc, int page)
        {
            var s = doc.Pages[page];
            // The scale is 150 dpi, capped so the longer side is at most 2400 px: a 595×842 page
            // gives 150/72 ≈ 2.083 against 2400/842 ≈ 2.85, so 2.083 applies, for 1239×1754 px.
            double k = Math.Min(150.0 / 72, 2400.0 / Math.Max(1, Math.Max(s.Width, s.Height)));
            int w = Math.Max(1, (int)(s.Width * k)), h = Math.Max(1, (int)(s.Height * k));
            using (var b = doc.Render(page, w, h))
            using (var ms = new MemoryStream())
            {
                b.Save(ms, ImageFormat.Jpeg);
                // The picture covers the whole page, which Convert relies on when it anchors it at
                // the origin.
                return new Pic { Data = ms.ToArray(), Ext = "jpeg", R = new RectangleF(PointF.Empty, s) };
            }
        }
    }

    internal static partial class Pf
    {
        public const int TEXT = 1, PATH = 2, FORM = 5;     // FPDF_PAGEOBJ_TEXT, _PATH, _FORM
        [DllImport(L)] public static extern double FPDFText_GetFontSize(IntPtr tp, int index);
        [DllImport(L)] public static extern int FPDFText_GetFontWeight(IntPtr tp, int index);
        [DllImport(L)] public static extern int FPDFText_GetMatrix(IntPtr tp, int index, out Mx m);
        [DllImport(L)] public static extern int FPDFText_GetFillColor(IntPtr tp, int index, out uint r, out uint g, out uint b, out uint a);
        [DllImport(L)] public static extern ulong FPDFText_GetFontInfo(IntPtr tp, int index, byte[] buf, ulong len, out int flags);
        [DllImport(L)] public static extern int FPDFFormObj_CountObjects(IntPtr form);
        [DllImport(L)] public static extern IntPtr FPDFFormObj_GetObject(IntPtr form, ulong index);
        [DllImport(L)] public static extern int FPDFPath_GetDrawMode(IntPtr path, out int fillmode, out int stroke);
        [DllImport(L)] public static extern int FPDFPath_CountSegments(IntPtr path);
        [DllImport(L)] public static extern IntPtr FPDFPath_GetPathSegment(IntPtr path, int index);
        [DllImport(L)] public static extern int FPDFPathSegment_GetType(IntPtr seg);
        [DllImport(L)] public static extern int FPDFPathSegment_GetClose(IntPtr seg);
        [DllImport(L)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr obj);
    }
}
