/*
 * Converts the document model to Markdown text and collects its images for the caller. Write walks
 * the blocks, numbering consecutive numbered paragraphs itself and turning tables into pipe
 * tables; ParaMd handles headings, task items, bullets and quotes; Inl renders runs. The img
 * counter is passed by ref through every call, so image names stay unique across the document, and
 * each image's bytes land in the images dictionary under the file name its link points to.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dornelia
{
    internal static class MarkdownWriter
    {
        public static string Write(DocModel d, string imageFolder, Dictionary<string, byte[]> images)
        {
            var sb = new StringBuilder();
            int img = 0;
            int number = 0;
            foreach (var b in d.Blocks)
            {
                var para = b as Para;
                // The counter restarts at 0 on any other block, so a list after a paragraph or
                // table begins again at 1.
                number = para != null && para.Numbered ? number + 1 : 0;
                if (para != null && para.Numbered)
                { sb.Append(number).Append(". ").Append(Inl(para, imageFolder, images, ref img)).Append("\n\n"); }
                else if (para != null)
                { sb.Append(ParaMd(para, imageFolder, images, ref img)).Append("\n\n"); }
                else
                {
                    var t = (Table)b;
                    int colsMax = 0;
                    // Rows may differ in length; every row is padded to the widest one with empty
                    // cells.
                    foreach (var row in t.Rows) colsMax = Math.Max(colsMax, row.Count);
                    for (int r = 0; r < t.Rows.Count; r++)
                    {
                        sb.Append('|');
                        for (int c = 0; c < colsMax; c++)
                        {
                            var cell = new List<string>();
                            if (c < t.Rows[r].Count)
                                foreach (var p in t.Rows[r][c]) cell.Add(Inl(p, imageFolder, images, ref img, r == 0));
                            string s = string.Join(" ", cell.ToArray());
                            // Pipes are escaped and line breaks flattened because each table row
                            // must stay on one line.
                            sb.Append(' ').Append(s.Replace("|", "\\|").Replace("\n", " ")).Append(" |");
                        }
                        sb.Append('\n');
                        // The separator after the first row makes that row the table header.
                        if (r == 0) { sb.Append('|'); for (int c = 0; c < colsMax; c++) sb.Append(" --- |"); sb.Append('\n'); }
                    }
                    sb.Append('\n');
                }
            }
            // Trailing blank lines collapse to a single final newline.
            return sb.ToString().TrimEnd() + "\n";
        }
        static string ParaMd(Para p, string folder, Dictionary<string, byte[]> images, ref int img)
        {
            int hl = p.HeadingLevel;
            // Level 0 and level 1 both become a single #.
            if (hl >= 0) return new string('#', Math.Max(1, hl)) + " " + Esc(p.PlainText.Trim());
            string text = Inl(p, folder, images, ref img);
            string probe = text.TrimStart();                 // ☐/☑ as task-list items
            // A leading ☐ becomes an open task item and ☑ a checked one, dropping the box and the
            // spaces after it; these checks win over the bullet check below.
            if (probe.StartsWith("☐")) return "- [ ] " + probe.Substring(1).TrimStart();
            if (probe.StartsWith("☑")) return "- [x] " + probe.Substring(1).TrimStart();
            if (p.Bullet) return "- " + text;
            // Non-bullet paragraphs indented 400 twips or more render as a block quote.
            if (p.IndentTw >= 400) return "> " + text;
            return text;
        }
        static string Inl(Para p, string folder, Dictionary<string, byte[]> images, ref int img, bool noBold = false)
        {
            var sb = new StringBuilder();
            foreach (var it in p.Items)
            {
                if (it is TextRun t)
                {
                    string raw = t.Text.Replace("\t", "    ");
                    string core = raw.Trim();
                    // Whitespace-only runs are copied unchanged.
                    if (core.Length == 0) { sb.Append(raw); continue; }
                    // Surrounding whitespace stays outside the markers, since "** a**" is not
                    // parsed as emphasis; "  hi " gives lead "  ", core "hi", trail " ".
                    string lead = raw.Substring(0, raw.IndexOf(core[0])), trail = raw.Substring(lead.Length + core.Length);
                    // Two spaces before a newline make a Markdown hard line break.
                    string s = Esc(core).Replace("\n", "  \n");
                    // Monospace runs become inline code from the raw text, because backslash
                    // escapes are shown literally inside backticks. The fence is one backtick
                    // longer than any run of them in the text, and spaced off a backtick at its ends.
                    if (t.F.Font == "Consolas" || t.F.Font == "Courier New")
                    {
                        // For core a`b the fence grows to two backticks, giving ``a`b``; for core
                        // `x the padding is added as well, giving `` `x ``.
                        string tick = "`"; while (core.Contains(tick)) tick += "`";
                        string pad = core[0] == '`' || core[core.Length - 1] == '`' ? " " : "";
                        s = tick + pad + core + pad + tick;
                    }
                    else
                    {
                        // Markers nest strike, then italic, then bold, so all three give
                        // ***~~text~~***.
                        if (t.F.S) s = "~~" + s + "~~";
                        if (t.F.I) s = "*" + s + "*";
                        if (t.F.B && !noBold) s = "**" + s + "**";
                    }
                    sb.Append(lead).Append(s).Append(trail);
                }
                else if (it is ImageRun im && im.Data != null)
                {
                    img++;
                    // Kind "jpeg" gets .jpg and all others .png, numbered from 1 in document
                    // order, e.g. bild1.png then bild2.jpg.
                    string name = "bild" + img + (im.Kind == "jpeg" ? ".jpg" : ".png");
                    images[name] = im.Data;
                    // The link path is folder, a slash and the name, URI-escaped so spaces in the
                    // folder name do not break the link.
                    sb.Append("![").Append(L.T("Bild")).Append(' ').Append(img).Append("](")
                      .Append(Uri.EscapeUriString(folder + "/" + name)).Append(')');
                }
            }
            return sb.ToString();
        }
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // Backslash-escapes only the characters that start emphasis, code spans or links;
                // others such as # or - pass through.
                if (c == '*' || c == '_' || c == '`' || c == '[' || c == ']' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
