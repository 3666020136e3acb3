/*
 * Turns a document model into one self-contained HTML page: a fixed head with inline CSS, then
 * each block in order as a heading, paragraph, list item or table. Write walks the blocks and
 * keeps one list element open across consecutive bullet or numbered paragraphs. ParaHtml turns
 * paragraph layout into a style attribute, and Inlines turns text and image runs into markup.
 * Images are embedded as base64 data URIs, so the page needs no side files, and text passes
 * through H before it is written.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text;

namespace Dornelia
{
    // ---------------------------------------------------------------- HTML
    internal static class HtmlWriter
    {
        public static string Write(DocModel d, string title)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(L.En ? "en" : "de").Append("\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            sb.Append("<meta name=\"generator\" content=\"").Append(H(AppInfo.Generator)).Append("\">\n");
            sb.Append("<title>").Append(H(title)).Append("</title>\n<style>\n");
            sb.Append("body{font-family:Calibri,'Segoe UI',Arial,sans-serif;font-size:12pt;line-height:1.45;max-width:820px;margin:40px auto;padding:0 20px;color:#111}\n");
            sb.Append("h1.title{font-size:28pt;font-weight:300;color:#19376e}h1,h2{color:#1e5ac8}h3{color:#464646}\n");
            sb.Append("table{border-collapse:collapse;margin:8px 0}td{border:1px solid #999;padding:4px 8px;vertical-align:top}td p{margin:0}\n");
            sb.Append("img{max-width:100%;height:auto}p{margin:0 0 6px}\n</style>\n</head>\n<body>\n");
            // Tag of the list element still open, or null; it lets a run of list paragraphs share
            // one ol or ul.
            string open = null;
            foreach (var b in d.Blocks)
            {
                var para = b as Para;
                // Numbered wins over bullet when a paragraph has both flags set.
                string tag = para != null && para.Numbered ? "ol" : (para != null && para.Bullet ? "ul" : null); // consecutive -> one list
                // A change of list kind or a non-list block closes the open list first, so a
                // numbered run followed by bullets gives </ol> then <ul>.
                if (open != null && tag != open) { sb.Append("</").Append(open).Append(">\n"); open = null; }
                if (tag != null)
                {
                    if (open == null) { sb.Append("<").Append(tag).Append(">\n"); open = tag; }
                    // List items skip ParaHtml, so their alignment, indent, spacing and heading
                    // level are not written, and withSize false leaves font sizes out.
                    sb.Append("<li>").Append(Inlines(para, false)).Append("</li>\n");
                }
                else if (para != null)
                {
                    sb.Append(ParaHtml(para)).Append('\n');
                }
                else
                {
                    // Any block that is not a Para is cast to Table, so another block kind throws
                    // here; each cell's paragraphs go in order inside one td.
                    var t = (Table)b; sb.Append("<table>\n");
                    foreach (var row in t.Rows)
                    {
                        sb.Append("<tr>");
                        foreach (var cell in row)
                        {
                            sb.Append("<td>");
                            foreach (var p in cell) sb.Append(ParaHtml(p));
                            sb.Append("</td>");
                        }
                        sb.Append("</tr>\n");
                    }
                    sb.Append("</table>\n");
                }
            }
            // Closes a list that runs up to the last block.
            if (open != null) sb.Append("</").Append(open).Append(">\n");
            sb.Append("</body>\n</html>\n");
            return sb.ToString();
        }
        static string ParaHtml(Para p)
        {
            // A HeadingLevel below zero means body text; 0 becomes h1 with the title class, and
            // any other level n becomes hn.
            int hl = p.HeadingLevel;
            string tag, style = "";
            if (p.Align != "left") style += "text-align:" + p.Align + ";";
            // Twips become CSS pixels at 15 per pixel, so IndentTw 720 gives margin-left:48px;
            // integer division drops the remainder.
            if (p.IndentTw > 0) style += "margin-left:" + (p.IndentTw / 15) + "px;";
            // Invariant culture keeps 1.5 written as "1.5" rather than "1,5" under a comma-decimal
            // culture.
            if (p.LineSpacing > 1.01) style += "line-height:" + p.LineSpacing.ToString("0.##", CultureInfo.InvariantCulture) + ";";
            // A negative SpaceAfterTw writes nothing; otherwise twips become points at 20 per
            // point, so 200 gives 10pt.
            if (p.SpaceAfterTw >= 0) style += "margin-bottom:" + (p.SpaceAfterTw / 20) + "pt;";
            string attr = style.Length > 0 ? " style=\"" + style + "\"" : "";
            if (hl >= 0)
            {
                string h = hl == 0 ? "h1" : "h" + hl;
                // Headings use the trimmed plain text, so run formatting and images inside them
                // are dropped.
                return "<" + h + (hl == 0 ? " class=\"title\"" : "") + attr + ">" + H(p.PlainText.Trim()) + "</" + h + ">";
            }
            string inner = Inlines(p, true);
            // An empty paragraph gets a <br> so it still takes up a line.
            return "<p" + attr + ">" + (inner.Length == 0 ? "<br>" : inner) + "</p>";
        }
        static string Inlines(Para p, bool withSize)
        {
            var sb = new StringBuilder();
            foreach (var it in p.Items)
            {
                if (it is TextRun t)
                {
                    string css = "";
                    // Only differences from the page defaults become inline CSS: a font other than
                    // Calibri, a size over 0.1pt away from 12pt when withSize is set, and a colour
                    // or background other than black or white, compared by ARGB.
                    if (t.F.Font != "Calibri") css += "font-family:'" + H(t.F.Font) + "';";
                    if (withSize && Math.Abs(t.F.Size - 12f) > 0.1) css += "font-size:" + t.F.Size.ToString(CultureInfo.InvariantCulture) + "pt;";
                    if (!t.F.Color.IsEmpty && t.F.Color.ToArgb() != Color.Black.ToArgb()) css += "color:" + Hex(t.F.Color) + ";";
                    if (!t.F.Back.IsEmpty && t.F.Back.ToArgb() != Color.White.ToArgb()) css += "background:" + Hex(t.F.Back) + ";";
                    // Encoding comes first so the inserted <br> and &emsp; are not escaped
                    // themselves.
                    string txt = H(t.Text).Replace("\n", "<br>").Replace("\t", "&emsp;");
                    // The flags wrap in the order B, I, U, S, so with all four set the text nests
                    // as <s><u><em><strong>.
                    if (t.F.B) txt = "<strong>" + txt + "</strong>";
                    if (t.F.I) txt = "<em>" + txt + "</em>";
                    if (t.F.U) txt = "<u>" + txt + "</u>";
                    if (t.F.S) txt = "<s>" + txt + "</s>";
                    sb.Append(css.Length > 0 ? "<span style=\"" + css + "\">" + txt + "</span>" : txt);
                }
                else if (it is ImageRun im && im.Data != null)
                {
                    // Kind "jpeg" gives a JPEG data URI and any other kind is labelled PNG; width
                    // is WidthTw/15 pixels, at least 1, and no height is set, so CSS height:auto
                    // keeps the aspect ratio.
                    sb.Append("<img src=\"data:image/").Append(im.Kind == "jpeg" ? "jpeg" : "png")
                      .Append(";base64,").Append(Convert.ToBase64String(im.Data))
                      .Append("\" width=\"").Append(Math.Max(1, im.WidthTw / 15)).Append("\" alt=\"\">");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Drops the alpha channel and writes lowercase #rrggbb.
        /// </summary>
        public static string Hex(Color c) { return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }
        /// <summary>
        /// Null becomes an empty string before encoding.
        /// </summary>
        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }
    }
}
