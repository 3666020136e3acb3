/*
 * Reads a .docx package into a DocModel, and DocBuilder builds the same model from code. Read
 * opens the zip and loads the main document plus the optional relationship, styles and numbering
 * parts. From these it builds a Context of lookups and walks the body through ReadBlocks,
 * ReadTable and ReadPara, which turn paragraph and run properties into Para, TextRun and ImageRun
 * items. Neighbouring text with an equal format is merged into one run. DocBuilder adds blocks
 * through chained calls and passes the finished model to RtfWriter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace Dornelia
{
    // ----- DOCX lesen: Absätze, Runs, Absatz-/Zeichenformat, Styles, Tabellen, Bilder -----

    static class DocxReader
    {
        /// <summary>
        /// Attributes are looked up with this URI rather than a prefix, so w:val and similar
        /// attributes match no matter which prefix the file declares.
        /// </summary>
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Only word/document.xml is required; a missing styles, numbering or relationship part
        /// just leaves its lookup empty. Image bytes are copied out while the archive is open, so
        /// the returned model no longer needs the zip.
        /// </summary>
        public static DocModel Read(string path)
        {
            var doc = new DocModel();
            using (var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                var mainDoc = Load(zip, "word/document.xml");
                if (mainDoc == null) throw new InvalidDataException(L.T("Die Datei ist kein gültiges Word-Dokument."));
                var ns = new XmlNamespaceManager(mainDoc.NameTable);
                ns.AddNamespace("w", W);
                ns.AddNamespace("r", R);
                ns.AddNamespace("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
                ns.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");

                // Beziehungen (Bilder)
                var rels = new Dictionary<string, string>();
                // Maps each relationship Id to its Target path; ReadPara resolves a picture's
                // r:embed id through this map.
                var relsDoc = Load(zip, "word/_rels/document.xml.rels");
                if (relsDoc != null)
                    foreach (XmlElement rel in relsDoc.GetElementsByTagName("Relationship"))
                        rels[rel.GetAttribute("Id")] = rel.GetAttribute("Target");

                // Styles: Name pro StyleId + Grundschriftart/-größe
                var styles = new Dictionary<string, string>();
                // Starts at 11 pt with no font or colour; the docDefaults run properties in
                // styles.xml may then override any of these.
                var baseFmt = new RunFmt { Size = 11 };
                var stylesDoc = Load(zip, "word/styles.xml");
                if (stylesDoc != null)
                {
                    var sns = new XmlNamespaceManager(stylesDoc.NameTable);
                    sns.AddNamespace("w", W);
                    foreach (XmlElement st in stylesDoc.SelectNodes("//w:style", sns))
                    {
                        var nm = st.SelectSingleNode("w:name", sns) as XmlElement;
                        // Names are lowercased so ReadPara can compare them against fixed
                        // lowercase English and German style names; a repeated styleId keeps the
                        // last name.
                        if (nm != null) styles[st.GetAttribute("styleId", W)] = nm.GetAttribute("val", W).ToLowerInvariant();
                    }
                    var rprDef = stylesDoc.SelectSingleNode("//w:docDefaults/w:rPrDefault/w:rPr", sns) as XmlElement;
                    if (rprDef != null) ApplyRPr(rprDef, baseFmt, sns);
                }

                // Numbering: bullet vs decimal
                var decimalNums = new HashSet<string>();
                var numDoc = Load(zip, "word/numbering.xml");
                if (numDoc != null)
                {
                    var nns = new XmlNamespaceManager(numDoc.NameTable);
                    nns.AddNamespace("w", W);
                    var decAbstract = new HashSet<string>();
                    foreach (XmlElement an in numDoc.SelectNodes("//w:abstractNum", nns))
                    {
                        // Only level 0 decides the list kind; any format other than bullet or
                        // none, such as decimal or lowerRoman, counts as numbered.
                        var fmt = an.SelectSingleNode("w:lvl[@w:ilvl='0']/w:numFmt", nns) as XmlElement;
                        if (fmt != null && fmt.GetAttribute("val", W) != "bullet" && fmt.GetAttribute("val", W) != "none")
                            decAbstract.Add(an.GetAttribute("abstractNumId", W));
                    }
                    // Paragraphs refer to w:num ids, not abstract ids, so this second pass carries
                    // the numbered flag over to each num that points at a numbered abstract
                    // definition.
                    foreach (XmlElement n in numDoc.SelectNodes("//w:num", nns))
                    {
                        var an = n.SelectSingleNode("w:abstractNumId", nns) as XmlElement;
                        if (an != null && decAbstract.Contains(an.GetAttribute("val", W)))
                            decimalNums.Add(n.GetAttribute("numId", W));
                    }
                }

                // The zip must stay open while the body is walked, because images are read from it
                // during ReadPara.
                var ctx = new Context { Zip = zip, Ns = ns, Rels = rels, Styles = styles, Default = baseFmt, DecimalNums = decimalNums };
                var body = mainDoc.SelectSingleNode("/w:document/w:body", ns);
                if (body != null) ReadBlocks(body, doc.Blocks, ctx);
            }
            return doc;
        }

        class Context
        {
            public ZipArchive Zip;
            public XmlNamespaceManager Ns;
            public Dictionary<string, string> Rels, Styles;
            public HashSet<string> DecimalNums;
            public RunFmt Default;
        }

        static XmlDocument Load(ZipArchive z, string name)
        {
            var e = z.GetEntry(name);
            if (e == null) return null;
            var d = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the XML are not fetched.
            d.XmlResolver = null;
            using (var s = e.Open()) d.Load(s);
            return d;
        }

        /// <summary>
        /// Only WordprocessingML children count: paragraphs and tables become blocks, and content
        /// controls (sdt) are flattened into the same list. Section properties, bookmarks and other
        /// elements are skipped.
        /// </summary>
        static void ReadBlocks(XmlNode parent, List<Block> blocks, Context c)
        {
            foreach (XmlNode n in parent.ChildNodes)
            {
                if (n.NamespaceURI != W) continue;
                if (n.LocalName == "p") blocks.Add(ReadPara(n, c));
                else if (n.LocalName == "tbl") blocks.Add(ReadTable(n, c));
                else if (n.LocalName == "sdt")
                {
                    var ct = n.SelectSingleNode("w:sdtContent", c.Ns);
                    if (ct != null) ReadBlocks(ct, blocks, c);
                }
            }
        }

        static Table ReadTable(XmlNode tbl, Context c)
        {
            var t = new Table();
            foreach (XmlNode tr in tbl.SelectNodes("w:tr", c.Ns))
            {
                var row = new List<List<Para>>();
                foreach (XmlNode tc in tr.SelectNodes("w:tc", c.Ns))
                {
                    var cell = new List<Para>();
                    // The descendant search also picks up paragraphs of tables nested inside the
                    // cell, adding them to this cell as plain paragraphs.
                    foreach (XmlNode p in tc.SelectNodes(".//w:p", c.Ns))
                        cell.Add(ReadPara(p, c));
                    row.Add(cell);
                }
                t.Rows.Add(row);
            }
            return t;
        }

        static Para ReadPara(XmlNode p, Context c)
        {
            var para = new Para();
            // Each paragraph starts from a copy of the document default, so a style's changes stay
            // within this paragraph.
            var rf = c.Default.Clone();

            var ppr = p.SelectSingleNode("w:pPr", c.Ns) as XmlElement;
            if (ppr != null)
            {
                // Absatzstil
                var ps = ppr.SelectSingleNode("w:pStyle", c.Ns) as XmlElement;
                if (ps != null)
                {
                    string id = ps.GetAttribute("val", W), name;
                    // An id missing from styles.xml falls back to the lowercased id. For example,
                    // "Heading1" becomes "heading1", which fails the exact "heading 1" test but
                    // matches the prefix branch, giving 13 pt bold grey.
                    if (!c.Styles.TryGetValue(id, out name)) name = id.ToLowerInvariant();
                    // Styles get fixed sizes and colours instead of the style's own run
                    // properties. The exact heading 1 and 2 names are tested before the generic
                    // prefix branch.
                    if (name == "title" || name == "titel") { rf.Size = 28; rf.Font = "Calibri Light"; rf.Color = Color.FromArgb(25, 55, 110); }
                    else if (name == "heading 1" || name == "überschrift 1") { rf.Size = 20; rf.B = true; rf.Color = Color.FromArgb(30, 90, 200); }
                    else if (name == "heading 2" || name == "überschrift 2") { rf.Size = 16; rf.B = true; rf.Color = Color.FromArgb(30, 90, 200); }
                    else if (name.StartsWith("heading") || name.StartsWith("überschrift")) { rf.Size = 13; rf.B = true; rf.Color = Color.FromArgb(70, 70, 70); }
                }
                // Aufzählung / Nummerierung
                var numPr = ppr.SelectSingleNode("w:numPr/w:numId", c.Ns) as XmlElement;
                // numId 0 turns numbering off. Any other id not found in DecimalNums, including
                // unknown ids, becomes a bullet.
                if (numPr != null && numPr.GetAttribute("val", W) != "0")
                {
                    if (c.DecimalNums.Contains(numPr.GetAttribute("val", W))) para.Numbered = true;
                    else para.Bullet = true;
                }
                // Abstände, Zeilenabstand, Ausrichtung, Einzug
                var spacing = ppr.SelectSingleNode("w:spacing", c.Ns) as XmlElement;
                if (spacing != null)
                {
                    int v;
                    // The after value is taken as it stands, in twips.
                    if (int.TryParse(spacing.GetAttribute("after", W), out v)) para.SpaceAfterTw = v;
                    var lrule = spacing.GetAttribute("lineRule", W);
                    if (lrule == "" || lrule == "auto")
                    {
                        int lv;
                        // For the auto rule, line is in 240ths of a line: 360 gives 1.5. Values up
                        // to 250, such as 240 for single spacing, leave LineSpacing unset, and
                        // exact or atLeast rules are not read.
                        if (int.TryParse(spacing.GetAttribute("line", W), out lv) && lv > 250)
                            para.LineSpacing = lv / 240.0;
                    }
                }
                var jc = ppr.SelectSingleNode("w:jc", c.Ns) as XmlElement;
                if (jc != null)
                {
                    var v = jc.GetAttribute("val", W);
                    // "end" counts as right. Every other value, including start and distribute,
                    // falls back to left.
                    para.Align = v == "center" ? "center" : (v == "right" || v == "end") ? "right" : v == "both" ? "justify" : "left";
                }
                var ind = ppr.SelectSingleNode("w:ind", c.Ns) as XmlElement;
                // The indent is only read for non-list paragraphs, which is why the numbering
                // check runs first. The start attribute is the fallback, and negative values are
                // clamped to 0.
                if (ind != null && !para.Bullet && !para.Numbered)
                {
                    string l = ind.GetAttribute("left", W);
                    if (l.Length == 0) l = ind.GetAttribute("start", W);
                    int v;
                    if (int.TryParse(l, out v)) para.IndentTw = Math.Max(0, v);
                }
            }

            // The descendant search reaches runs inside hyperlinks and similar wrappers. The
            // ancestor walk then drops runs whose nearest enclosing w:p is some other paragraph,
            // such as one in a text box.
            foreach (XmlNode r in p.SelectNodes(".//w:r", c.Ns))
            {
                // nur Runs direkt in diesem Absatz (nicht solche in verschachtelten Zellen etc.)
                XmlNode up = r.ParentNode; while (up != null && !(up.LocalName == "p" && up.NamespaceURI == W)) up = up.ParentNode;
                if (!ReferenceEquals(up, p)) continue;

                // Each run clones the paragraph format, so its own properties do not carry over to
                // later runs.
                var f = rf.Clone();
                var rpr = r.SelectSingleNode("w:rPr", c.Ns) as XmlElement;
                if (rpr != null) ApplyRPr(rpr, f, c.Ns);

                foreach (XmlNode ch in r.ChildNodes)
                {
                    if (ch.NamespaceURI != W) continue;
                    switch (ch.LocalName)
                    {
                        case "t": Add(para, ch.InnerText, f); break;
                        case "tab": Add(para, "\t", f); break;
                        case "br": case "cr": Add(para, "\n", f); break;
                        case "noBreakHyphen": Add(para, "-", f); break;
                        case "drawing":
                            var blip = ch.SelectSingleNode(".//a:blip", c.Ns) as XmlElement;
                            var ext = ch.SelectSingleNode(".//wp:extent", c.Ns) as XmlElement;
                            string target;
                            if (blip != null && c.Rels.TryGetValue(blip.GetAttribute("embed", R), out target))
                            {
                                // A leading slash means a path from the package root; otherwise
                                // the target is relative to word/. For example, "media/image1.png"
                                // becomes "word/media/image1.png".
                                string path = target.StartsWith("/") ? target.Substring(1) : "word/" + target;
                                var ent = c.Zip.GetEntry(path);
                                if (ent != null)
                                {
                                    byte[] data;
                                    using (var s = ent.Open()) { var ms = new MemoryStream(); s.CopyTo(ms); data = ms.ToArray(); }
                                    // PNG and JPEG are kept as they are based on the file
                                    // extension; any other format is re-encoded to PNG, and an
                                    // image that fails to decode is dropped.
                                    string kind = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "png"
                                                : (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) ? "jpeg" : null;
                                    if (kind == null) data = ToPng(data, out kind);
                                    if (data != null)
                                    {
                                        long cx = 0, cy = 0;
                                        if (ext != null) { long.TryParse(ext.GetAttribute("cx"), out cx); long.TryParse(ext.GetAttribute("cy"), out cy); }
                                        // Extents are in EMU: 914400 per inch and 1440 twips per
                                        // inch give 635 EMU per twip, so cx 914400 becomes 1440
                                        // twips. A missing extent leaves 0 × 0.
                                        para.Items.Add(new ImageRun { Data = data, Kind = kind, WidthTw = (int)(cx / 635), HeightTw = (int)(cy / 635) });
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            return para;
        }

        /// <summary>
        /// Decodes with System.Drawing and saves as PNG. Any exception returns null, and the caller
        /// then skips the image.
        /// </summary>
        static byte[] ToPng(byte[] data, out string kind)
        {
            kind = "png";
            try
            {
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                using (var o = new MemoryStream())
                {
                    img.Save(o, System.Drawing.Imaging.ImageFormat.Png);
                    return o.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Merges only into a last item that is a TextRun with the same format, so text after an
        /// image starts a new run. The format is cloned, so later edits to f do not change stored
        /// runs.
        /// </summary>
        static void Add(Para p, string t, RunFmt f)
        {
            var last = p.Items.Count > 0 ? p.Items[p.Items.Count - 1] as TextRun : null;
            if (last != null && last.F.Same(f)) { last.Text += t; return; }
            p.Items.Add(new TextRun { Text = t, F = f.Clone() });
        }

        // Lies Ein-/Aus-Schalter aus w:b/w:i/w:u/w:strike (fehlendes val => an).
        static bool On(XmlElement e)
        {
            // A missing element reads as off, and an element without val reads as on. Values such
            // as "0", "false" or "off" read as off.
            if (e == null) return false;
            string v = e.GetAttribute("val", W);
            return v.Length == 0 || v == "1" || v == "true" || v == "on";
        }

        /// <summary>
        /// Only properties that are present change f; the rest keep the inherited value. Shading is
        /// applied before highlight, so a known highlight colour wins.
        /// </summary>
        static void ApplyRPr(XmlElement rpr, RunFmt f, XmlNamespaceManager ns)
        {
            XmlElement e;
            if ((e = rpr.SelectSingleNode("w:b", ns) as XmlElement) != null) f.B = On(e);
            if ((e = rpr.SelectSingleNode("w:i", ns) as XmlElement) != null) f.I = On(e);
            if ((e = rpr.SelectSingleNode("w:strike", ns) as XmlElement) != null) f.S = On(e);
            // Any underline value other than "none", including no value at all, turns underline
            // on.
            if ((e = rpr.SelectSingleNode("w:u", ns) as XmlElement) != null) f.U = e.GetAttribute("val", W) != "none";
            XmlElement sz = rpr.SelectSingleNode("w:sz", ns) as XmlElement;
            if (sz != null)
            {
                int v;
                // Sizes are in half-points: 24 becomes 12 pt.
                if (int.TryParse(sz.GetAttribute("val", W), out v)) f.Size = v / 2.0f;
            }
            if ((e = rpr.SelectSingleNode("w:rFonts", ns) as XmlElement) != null)
            {
                // Only the ascii font is read; theme font references leave the inherited font in
                // place.
                string fs = e.GetAttribute("ascii", W);
                if (fs.Length > 0) f.Font = fs;
            }
            XmlElement col = rpr.SelectSingleNode("w:color", ns) as XmlElement;
            if (col != null)
            {
                Color c;
                // Values like "auto" fail ParseHex, so the colour stays unchanged.
                if (ParseHex(col.GetAttribute("val", W), out c)) f.Color = c;
            }
            XmlElement shd = rpr.SelectSingleNode("w:shd", ns) as XmlElement;
            if (shd != null)
            {
                Color c;
                if (ParseHex(shd.GetAttribute("fill", W), out c)) f.Back = c;
            }
            if ((e = rpr.SelectSingleNode("w:highlight", ns) as XmlElement) != null)
                switch (e.GetAttribute("val", W))
                {
                    // Only these eight names are mapped, with green shown as Lime; other highlight
                    // names leave Back unchanged.
                    case "yellow": f.Back = Color.Yellow; break;
                    case "green": f.Back = Color.Lime; break;
                    case "cyan": f.Back = Color.Cyan; break;
                    case "magenta": f.Back = Color.Magenta; break;
                    case "blue": f.Back = Color.Blue; break;
                    case "red": f.Back = Color.Red; break;
                    case "lightGray": f.Back = Color.LightGray; break;
                    case "darkGray": f.Back = Color.DarkGray; break;
                }
        }

        /// <summary>
        /// Accepts exactly six hex digits: "FF8000" gives (255, 128, 0) with full alpha. Anything
        /// else returns false with Color.Empty.
        /// </summary>
        static bool ParseHex(string v, out Color c)
        {
            c = Color.Empty;
            int n;
            if (v == null || v.Length != 6 || !int.TryParse(v, System.Globalization.NumberStyles.HexNumber, null, out n)) return false;
            c = Color.FromArgb((n >> 16) & 0xFF, (n >> 8) & 0xFF, n & 0xFF);
            return true;
        }
    }

    // ----- Dokument-Bauer: baut das Modell direkt auf (und kann es als RTF ausgeben) -----

    class DocBuilder
    {
        /// <summary>
        /// Blocks are appended in the order of the builder calls.
        /// </summary>
        public readonly DocModel Doc = new DocModel();

        /// <summary>
        /// Defaults to 12 pt Calibri, not bold or italic; a null colour becomes Color.Empty.
        /// </summary>
        public static RunFmt Fmt(float size = 12, bool bold = false, Color? color = null, string font = "Calibri", bool italic = false)
        {
            return new RunFmt { Size = size, B = bold, I = italic, Font = font, Color = color ?? Color.Empty };
        }

        /// <summary>
        /// Null or empty text gives a paragraph with no items, which is how Empty works. Each call
        /// returns the builder so calls can be chained.
        /// </summary>
        public DocBuilder P(string text, RunFmt f = null, string align = "left", int indentTw = 0)
        {
            var p = new Para { Align = align, IndentTw = indentTw };
            if (!string.IsNullOrEmpty(text)) p.Items.Add(new TextRun { Text = text, F = f ?? Fmt() });
            Doc.Blocks.Add(p);
            return this;
        }
        /// <summary>
        /// These sizes, fonts and colours are the same ones ReadPara assigns to the Title, Heading
        /// 1 and Heading 2 styles.
        /// </summary>
        public DocBuilder Title(string t) { return P(t, Fmt(28, false, Color.FromArgb(25, 55, 110), "Calibri Light")); }
        public DocBuilder H1(string t) { return P(t, Fmt(20, true, Color.FromArgb(30, 90, 200))); }
        public DocBuilder H2(string t) { return P(t, Fmt(16, true, Color.FromArgb(30, 90, 200))); }
        public DocBuilder Empty() { return P(null); }
        public DocBuilder Bullet(string t)
        {
            // 720 twips is half an inch.
            var p = new Para { Bullet = true, IndentTw = 720 };
            p.Items.Add(new TextRun { Text = t, F = Fmt() });
            Doc.Blocks.Add(p);
            return this;
        }
        public DocBuilder Check(string t)
        {
            var p = new Para();
            // The box glyph gets its own run in a symbol font; the text follows in a separate
            // default-format run.
            p.Items.Add(new TextRun { Text = "☐", F = Fmt(12, false, null, "Segoe UI Symbol") });
            p.Items.Add(new TextRun { Text = " " + t, F = Fmt() });
            Doc.Blocks.Add(p);
            return this;
        }
        public DocBuilder Table(params string[][] rows)
        {
            var t = new Table();
            for (int r = 0; r < rows.Length; r++)
            {
                var row = new List<List<Para>>();
                foreach (var cell in rows[r])
                {
                    var p = new Para();
                    // Only row 0 is bold, acting as a header. Empty cells still get an empty
                    // paragraph, so every row keeps its cell count.
                    if (cell.Length > 0) p.Items.Add(new TextRun { Text = cell, F = Fmt(12, r == 0) });
                    row.Add(new List<Para> { p });
                }
                t.Rows.Add(row);
            }
            Doc.Blocks.Add(t);
            return this;
        }
        /// <summary>
        /// The current model is rendered on each call; later builder calls still change the output.
        /// </summary>
        public string Rtf() { return RtfWriter.Write(Doc); }
    }
}
