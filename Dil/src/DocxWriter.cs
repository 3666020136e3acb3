/*
 * Writes a DocModel as a .docx ZIP package. Write first renders every block into the document
 * body, because rendering fills a shared State with numbering instances, image relationships and
 * media bytes that the later parts need. Paragraphs go through WritePara and tables through
 * WriteTable, which calls WritePara for each cell paragraph; runs go through WriteRun or
 * WriteImage. Once the body is complete, the fixed parts, styles, numbering and relationships are
 * written, followed by the media entries. Text placed into XML is escaped by X, and colours are
 * formatted by Hex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Dornelia
{
    // ----- DOCX schreiben: das Modell als WordprocessingML-Paket (Gegenstück zu DocxReader) -----

    static class DocxWriter
    {
        /// <summary>
        /// Namespace declarations shared by document.xml, styles.xml and numbering.xml. The r, wp,
        /// a and pic prefixes are needed by the drawing markup that WriteImage emits.
        /// </summary>
        const string Ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
            + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
            + "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" "
            + "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
            + "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";
        /// <summary>
        /// XML declaration prepended to every XML part; it states UTF-8, which matches the encoding
        /// Part writes.
        /// </summary>
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n";
        /// <summary>
        /// Base URI for relationship types; appending officeDocument, styles, numbering or image
        /// gives the full type.
        /// </summary>
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        /// <summary>
        /// Collects what body rendering produces for other parts: Rels holds extra entries for
        /// document.xml.rels, Nums holds extra w:num instances for numbering.xml, and Media holds
        /// the image files in the order they appear.
        /// </summary>
        class State
        {
            public readonly StringBuilder Rels = new StringBuilder(), Nums = new StringBuilder();
            /// <summary>
            /// Media keys are file names under word/media. The position of an entry plus one also
            /// numbers its relationship id and drawing ids.
            /// </summary>
            public readonly List<KeyValuePair<string, byte[]>> Media = new List<KeyValuePair<string, byte[]>>();
            public int NumId = 1;   // 1 = Aufzählung, ab 2 je nummerierter Liste eine eigene Zählung
        }

        public static void Write(DocModel model, string path, string title)
        {
            State st = new State();
            StringBuilder body = new StringBuilder();
            bool numbering = false;
            foreach (Block b in model.Blocks)
            {
                // Any block that is not a Para is cast to Table below, so a block of any other
                // type throws InvalidCastException.
                Para p = b as Para;
                // Each run of numbered paragraphs is its own list that starts at 1.
                if (p != null && p.Numbered && !numbering)
                {
                    // Example: numbered, numbered, plain, numbered gives NumId 2 to the first two
                    // paragraphs and 3 to the last. Each w:num restarts at 1 through its
                    // startOverride.
                    st.NumId++;
                    st.Nums.Append("<w:num w:numId=\"").Append(st.NumId).Append("\"><w:abstractNumId w:val=\"1\"/>")
                      .Append("<w:lvlOverride w:ilvl=\"0\"><w:startOverride w:val=\"1\"/></w:lvlOverride></w:num>");
                }
                // Remembering whether the previous block was numbered is what separates the runs.
                // A table or an unnumbered paragraph resets the flag, so the next numbered
                // paragraph opens a new list.
                numbering = p != null && p.Numbered;
                if (p != null) WritePara(body, p, st);
                else WriteTable(body, (Table)b, st);
            }

            // File.Create overwrites an existing file. The archive is disposed before the stream,
            // which writes the ZIP central directory.
            using (FileStream fs = File.Create(path))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // png and jpeg are declared as default extensions, which is why WriteImage names
                // every image with one of these two extensions.
                Part(zip, "[Content_Types].xml", Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
                    + "<Override PartName=\"/word/numbering.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.numbering+xml\"/>"
                    + "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
                Part(zip, "_rels/.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "officeDocument\" Target=\"word/document.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
                Part(zip, "docProps/core.xml", Head + "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" "
                    + "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + X(title) + "</dc:title><dc:creator>" + X(Environment.UserName) + "</dc:creator></cp:coreProperties>");
                // A page of 11906 x 16838 twips is A4 portrait, and the 1134-twip margins are 2 cm
                // on each side.
                Part(zip, "word/document.xml", Head + "<w:document " + Ns + "><w:body>" + body
                    + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"709\" w:footer=\"709\" w:gutter=\"0\"/></w:sectPr>"
                    + "</w:body></w:document>");
                Part(zip, "word/styles.xml", Styles());
                // Abstract list 0 is the bullet list and is used directly by numId 1. Abstract
                // list 1 is the decimal "%1." list and is referenced only by the instances
                // collected in st.Nums.
                Part(zip, "word/numbering.xml", Head + "<w:numbering " + Ns + ">"
                    + AbstractNum(0, "bullet", "•") + AbstractNum(1, "decimal", "%1.")
                    + "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>" + st.Nums + "</w:numbering>");
                Part(zip, "word/_rels/document.xml.rels", Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "styles\" Target=\"styles.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"" + Rel + "numbering\" Target=\"numbering.xml\"/>" + st.Rels + "</Relationships>");
                // Media entries are written last, after all XML parts, with the bytes exactly as
                // the model holds them.
                foreach (var m in st.Media)
                    using (Stream s = zip.CreateEntry("word/media/" + m.Key).Open()) s.Write(m.Value, 0, m.Value.Length);
            }
        }

        static void Part(ZipArchive zip, string name, string xml)
        {
            // UTF8Encoding(false) writes no byte order mark, so each part begins directly with the
            // declaration from Head.
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }

        static string AbstractNum(int id, string format, string text)
        {
            // Defines a single-level list that starts at 1. The 720-twip left indent with a
            // 360-twip hanging indent puts the marker a quarter inch in front of the text.
            return "<w:abstractNum w:abstractNumId=\"" + id + "\"><w:multiLevelType w:val=\"singleLevel\"/><w:lvl w:ilvl=\"0\"><w:start w:val=\"1\"/>"
                + "<w:numFmt w:val=\"" + format + "\"/><w:lvlText w:val=\"" + text + "\"/><w:lvlJc w:val=\"left\"/>"
                + "<w:pPr><w:ind w:left=\"720\" w:hanging=\"360\"/></w:pPr></w:lvl></w:abstractNum>";
        }

        static string Styles()
        {
            StringBuilder sb = new StringBuilder(Head + "<w:styles " + Ns + ">");
            // Document defaults are 12 pt Calibri (24 half-points), no space after paragraphs, and
            // single line spacing (240 under the auto rule).
            sb.Append("<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Calibri\" w:hAnsi=\"Calibri\" w:cs=\"Calibri\"/><w:sz w:val=\"24\"/></w:rPr></w:rPrDefault>")
              .Append("<w:pPrDefault><w:pPr><w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>")
              .Append("<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>");
            // Same look as ApplyParaStyle; DocxReader maps the names back to the heading levels.
            string[][] styles = {
                new[] { "Title", "Title", "", "56", "19376E", "Calibri Light" },
                new[] { "Heading1", "heading 1", "0", "40", "1E5AC8", "Calibri" },
                new[] { "Heading2", "heading 2", "1", "32", "1E5AC8", "Calibri" },
                new[] { "Heading3", "heading 3", "2", "26", "464646", "Calibri" } };
            // Each row holds the styleId, display name, outline level (empty for Title), size in
            // half-points, colour as RRGGBB, and font.
            foreach (string[] s in styles)
            {
                sb.Append("<w:style w:type=\"paragraph\" w:styleId=\"").Append(s[0]).Append("\"><w:name w:val=\"").Append(s[1])
                  .Append("\"/><w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:keepNext/>");
                // Only headings get an outline level, counted from zero, so Heading1 is level 0.
                // Title stays outside the outline.
                if (s[2].Length > 0) sb.Append("<w:outlineLvl w:val=\"").Append(s[2]).Append("\"/>");
                // Every heading style is bold; Title is the only style written without w:b.
                sb.Append("</w:pPr><w:rPr><w:rFonts w:ascii=\"").Append(s[5]).Append("\" w:hAnsi=\"").Append(s[5]).Append("\"/>")
                  .Append(s[0] == "Title" ? "" : "<w:b/>").Append("<w:color w:val=\"").Append(s[4]).Append("\"/><w:sz w:val=\"").Append(s[3]).Append("\"/></w:rPr></w:style>");
            }
            return sb.Append("</w:styles>").ToString();
        }

        static void WritePara(StringBuilder sb, Para p, State st)
        {
            sb.Append("<w:p><w:pPr>");
            // Level 0 maps to the Title style and positive levels map to HeadingN. A negative
            // level writes no style, so the paragraph stays Normal.
            int level = p.HeadingLevel;
            if (level == 0) sb.Append("<w:pStyle w:val=\"Title\"/>");
            else if (level > 0) sb.Append("<w:pStyle w:val=\"Heading").Append(level).Append("\"/>");
            // Bullets always use numId 1. Numbered paragraphs use the NumId that Write raised
            // last, so they join the current list.
            if (p.Numbered || p.Bullet) sb.Append("<w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"").Append(p.Numbered ? st.NumId : 1).Append("\"/></w:numPr>");
            // A negative SpaceAfterTw and a line spacing at or near 1.0 both leave w:spacing out,
            // so the paragraph inherits the document defaults.
            if (p.SpaceAfterTw >= 0 || p.LineSpacing > 1.01)
            {
                sb.Append("<w:spacing");
                if (p.SpaceAfterTw >= 0) sb.Append(" w:after=\"").Append(p.SpaceAfterTw).Append('"');
                // Auto rule: line is in 240ths of a line, so 1.5 gives 360.
                if (p.LineSpacing > 1.01) sb.Append(" w:line=\"").Append((int)Math.Round(p.LineSpacing * 240)).Append("\" w:lineRule=\"auto\"");
                sb.Append("/>");
            }
            // List paragraphs take their indent from the numbering level, so an explicit left
            // indent is written only for plain paragraphs.
            if (p.IndentTw > 0 && !p.Numbered && !p.Bullet) sb.Append("<w:ind w:left=\"").Append(p.IndentTw).Append("\"/>");
            // Alignments other than left and justify are written unchanged, so center and right
            // become w:jc values directly. justify is called both in WordprocessingML.
            if (p.Align != "left") sb.Append("<w:jc w:val=\"").Append(p.Align == "justify" ? "both" : p.Align).Append("\"/>");
            sb.Append("</w:pPr>");
            foreach (Inline it in p.Items)
            {
                TextRun t = it as TextRun;
                ImageRun im = it as ImageRun;
                // Images without data are skipped, and so is any inline item that is neither text
                // nor an image.
                if (t != null) WriteRun(sb, t);
                else if (im != null && im.Data != null) WriteImage(sb, im, st);
            }
            sb.Append("</w:p>");
        }

        static void WriteRun(StringBuilder sb, TextRun t)
        {
            RunFmt f = t.F;
            // The font is set for the ascii, hAnsi and cs slots, so the same face applies to Latin
            // and complex-script text.
            StringBuilder pr = new StringBuilder("<w:rPr><w:rFonts w:ascii=\"" + X(f.Font) + "\" w:hAnsi=\"" + X(f.Font) + "\" w:cs=\"" + X(f.Font) + "\"/>");
            if (f.B) pr.Append("<w:b/>");
            if (f.I) pr.Append("<w:i/>");
            if (f.S) pr.Append("<w:strike/>");
            // An empty Color means no explicit colour, and the run inherits one from its style.
            // Any alpha value is dropped by Hex.
            if (!f.Color.IsEmpty) pr.Append("<w:color w:val=\"").Append(Hex(f.Color)).Append("\"/>");
            // Points become half-points: 10.5 pt gives 21.
            pr.Append("<w:sz w:val=\"").Append((int)Math.Round(f.Size * 2)).Append("\"/>");
            if (f.U) pr.Append("<w:u w:val=\"single\"/>");
            // The background is written as clear shading with a fill colour rather than as a
            // highlight.
            if (!f.Back.IsEmpty) pr.Append("<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"").Append(Hex(f.Back)).Append("\"/>");
            pr.Append("</w:rPr>");
            sb.Append("<w:r>").Append(pr);
            // Line breaks and tabs are elements of their own between the text pieces.
            StringBuilder text = new StringBuilder();
            foreach (char c in t.Text)
            {
                // Characters below U+0020 other than newline and tab are dropped, as are U+FFFE
                // and U+FFFF, because XML does not allow them.
                if (c != '\n' && c != '\t') { if (c >= 0x20 && c != '\uFFFE' && c != '\uFFFF') text.Append(c); continue; }
                // Pending text is flushed before each break or tab so that order is kept: "a\nb"
                // gives text a, a w:br, then text b.
                if (text.Length > 0) { sb.Append("<w:t xml:space=\"preserve\">").Append(X(text.ToString())).Append("</w:t>"); text.Length = 0; }
                sb.Append(c == '\n' ? "<w:br/>" : "<w:tab/>");
            }
            if (text.Length > 0) sb.Append("<w:t xml:space=\"preserve\">").Append(X(text.ToString())).Append("</w:t>");
            sb.Append("</w:r>");
        }

        static void WriteImage(StringBuilder sb, ImageRun im, State st)
        {
            // n counts from 1 and is unique within the package. It numbers the file name, the
            // relationship id and both drawing ids.
            int n = st.Media.Count + 1;
            // Any Kind other than jpeg is stored under a png name. The rIdImg prefix keeps image
            // ids apart from rId1 and rId2, which are used for styles and numbering.
            string name = "image" + n + "." + (im.Kind == "jpeg" ? "jpeg" : "png"), rid = "rIdImg" + n;
            st.Media.Add(new KeyValuePair<string, byte[]>(name, im.Data));
            st.Rels.Append("<Relationship Id=\"").Append(rid).Append("\" Type=\"").Append(Rel).Append("image\" Target=\"media/").Append(name).Append("\"/>");
            // Without a stored size, pixels count 15 twips each (96 dpi); one twip is 635 EMU.
            Size px = RtfWriter.ImageSize(im);
            // Example: a 200-pixel-wide image with no stored width becomes 3000 twips, and times
            // 635 that is 1,905,000 EMU. A stored WidthTw is used as given. The cast to long comes
            // before the multiplication, so large sizes do not overflow int.
            long cx = (long)(im.WidthTw > 0 ? im.WidthTw : px.Width * 15) * 635, cy = (long)(im.HeightTw > 0 ? im.HeightTw : px.Height * 15) * 635;
            // The same cx and cy appear in both wp:extent and a:ext, and noChangeAspect keeps the
            // ratio fixed when the picture is resized.
            sb.Append("<w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"").Append(cx).Append("\" cy=\"").Append(cy).Append("\"/>")
              .Append("<wp:docPr id=\"").Append(n).Append("\" name=\"").Append(name).Append("\"/>")
              .Append("<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>")
              .Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>")
              .Append("<pic:nvPicPr><pic:cNvPr id=\"").Append(n).Append("\" name=\"").Append(name).Append("\"/><pic:cNvPicPr/></pic:nvPicPr>")
              .Append("<pic:blipFill><a:blip r:embed=\"").Append(rid).Append("\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>")
              .Append("<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"").Append(cx).Append("\" cy=\"").Append(cy).Append("\"/></a:xfrm>")
              .Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>");
        }

        static void WriteTable(StringBuilder sb, Table t, State st)
        {
            // cols starts at 1, so a table with no rows or only empty rows never divides by zero.
            int cols = 1;
            foreach (var row in t.Rows) cols = Math.Max(cols, row.Count);
            // The columns share about 9000 twips, as in the RTF export.
            int w = 9000 / cols;
            // Integer division can leave the total slightly under 9000: with 7 columns each gets
            // 1285 twips, 8995 in all. tblW uses the product, so it matches the grid.
            sb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"").Append(w * cols).Append("\" w:type=\"dxa\"/><w:tblBorders>");
            // Writes single borders of size 4, counted in eighths of a point and so half a point
            // wide, around the table and between all rows and columns.
            foreach (string side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                sb.Append("<w:").Append(side).Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"auto\"/>");
            sb.Append("</w:tblBorders></w:tblPr><w:tblGrid>");
            for (int c = 0; c < cols; c++) sb.Append("<w:gridCol w:w=\"").Append(w).Append("\"/>");
            sb.Append("</w:tblGrid>");
            foreach (var row in t.Rows)
            {
                sb.Append("<w:tr>");
                for (int c = 0; c < cols; c++)
                {
                    sb.Append("<w:tc><w:tcPr><w:tcW w:w=\"").Append(w).Append("\" w:type=\"dxa\"/></w:tcPr>");
                    // Every cell needs at least one paragraph; short rows are filled with empty cells.
                    List<Para> cell = c < row.Count ? row[c] : null;
                    // A null cell or a cell with no paragraphs becomes one empty w:p.
                    if (cell == null || cell.Count == 0) sb.Append("<w:p/>");
                    else foreach (Para p in cell) WritePara(sb, p, st);
                    sb.Append("</w:tc>");
                }
                sb.Append("</w:tr>");
            }
            sb.Append("</w:tbl>");
        }

        /// <summary>
        /// Returns six uppercase hex digits in RRGGBB order; the alpha channel is ignored.
        /// </summary>
        static string Hex(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        static string X(string s)
        {
            // & is replaced first so the entities added after it are not escaped again, and null
            // becomes an empty string. The result serves both text content and double-quoted
            // attribute values.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
