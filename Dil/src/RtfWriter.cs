/*
 * Serialises the document model as an RTF string. Write first scans the paragraphs from AllParas
 * to build the font and colour tables, then writes each block; WritePara looks up font and colour
 * numbers in those same lists, so both must be complete before text is written. Tables become rows
 * of equal-width bordered cells, images are embedded as hex PNG or JPEG data, and run text passes
 * through EscText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Dornelia
{
    // ---------------------------------------------------------------- RTF
    internal static class RtfWriter
    {
        public static string Write(DocModel d)
        {
            // Calibri must stay at index 0 to match \deff0 and the \f0 used for numbering text,
            // and Symbol at index 1, where bullets take their character from.
            var fonts = new List<string> { "Calibri", "Symbol" };
            // This fixed first entry shifts run colours to index 2 and up in the written table.
            var colors = new List<Color> { Color.FromArgb(221, 230, 245) };
            foreach (var p in d.AllParas()) foreach (var i in p.Items) if (i is TextRun t)
            {
                if (!fonts.Contains(t.F.Font)) fonts.Add(t.F.Font);
                // Colours are deduplicated by ARGB; an empty colour is not added and later gets no
                // \cf or \highlight.
                if (!t.F.Color.IsEmpty && !colors.Any(c => c.ToArgb() == t.F.Color.ToArgb())) colors.Add(t.F.Color);
                if (!t.F.Back.IsEmpty && !colors.Any(c => c.ToArgb() == t.F.Back.ToArgb())) colors.Add(t.F.Back);
            }
            var sb = new StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\uc1{\fonttbl");
            for (int i = 0; i < fonts.Count; i++)
                sb.Append("{\\f").Append(i).Append(fonts[i] == "Symbol" ? "\\ftech\\fcharset2 " : "\\fnil\\fcharset0 ")
                  .Append(Esc(fonts[i])).Append(";}");
            // The lone ';' is colour 0, the automatic colour, which is why WritePara adds 1 to
            // each list index.
            sb.Append("}{\\colortbl ;");
            foreach (var c in colors) sb.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
            sb.Append("}\r\n");

            int number = 0; // current Word numbered-list counter (consecutive paragraphs)
            for (int bi = 0; bi < d.Blocks.Count; bi++)
            {
                // The last block gets no trailing \par, which would add an empty paragraph at the
                // end.
                bool last = bi == d.Blocks.Count - 1;
                // Counts consecutive numbered paragraphs; any other paragraph or a table resets it
                // to 0.
                if (d.Blocks[bi] is Para p) { number = p.Numbered ? number + 1 : 0; WritePara(sb, p, false, last ? "" : "\\par\r\n", fonts, colors, number); }
                else
                {
                    number = 0;
                    var tb = (Table)d.Blocks[bi];
                    foreach (var row in tb.Rows)
                    {
                        int n = Math.Max(1, row.Count);
                        // Cells share 9000 twips equally: 3 cells give right edges at 3000, 6000
                        // and 9000; an empty row still defines one cell.
                        int w = 9000 / n;
                        sb.Append("\\trowd\\trgaph108\\trleft0");
                        for (int c = 0; c < n; c++)
                            sb.Append("\\clbrdrt\\brdrs\\brdrw10\\clbrdrl\\brdrs\\brdrw10\\clbrdrb\\brdrs\\brdrw10\\clbrdrr\\brdrs\\brdrw10\\cellx").Append(w * (c + 1));
                        foreach (var cell in row)
                        {
                            // An empty cell still writes \cell so the cell count matches the row
                            // definition; within a cell, paragraphs are joined by \par and the
                            // last one ends with \cell.
                            if (cell.Count == 0) sb.Append("\\pard\\intbl \\cell ");
                            else for (int pi = 0; pi < cell.Count; pi++)
                                    WritePara(sb, cell[pi], true, pi == cell.Count - 1 ? "\\cell " : "\\par ", fonts, colors, 0);
                        }
                        sb.Append("\\row\r\n");
                    }
                    // After a final table, \pard resets paragraph properties following the last
                    // row.
                    if (last) sb.Append("\\pard ");
                }
            }
            sb.Append('}');
            return sb.ToString();
        }
        static void WritePara(StringBuilder sb, Para p, bool inTable, string end, List<string> fonts, List<Color> colors, int number)
        {
            sb.Append("\\pard");
            if (inTable) sb.Append("\\intbl");
            sb.Append(p.Align == "center" ? "\\qc" : p.Align == "right" ? "\\qr" : p.Align == "justify" ? "\\qj" : "\\ql");
            // Numbered items write their number as literal \pntext with a 360-twip hanging indent
            // and at least 720 twips left indent; cell paragraphs pass 0, which prints as 1.
            if (p.Numbered) // Word auto-numbering
                sb.Append("{\\pntext\\f0 ").Append(Math.Max(1, number)).Append(".\\tab}{\\*\\pn\\pnlvlbody\\pnf0\\pnindent0\\pnstart1\\pndec{\\pntxta.}}\\fi-360\\li").Append(Math.Max(720, p.IndentTw));
            else if (p.Bullet)
                sb.Append("{\\pntext\\f1\\'B7\\tab}{\\*\\pn\\pnlvlblt\\pnf1\\pnindent0{\\pntxtb\\'B7}}\\fi-360\\li").Append(Math.Max(720, p.IndentTw));
            else if (p.IndentTw > 0) sb.Append("\\li").Append(p.IndentTw);
            // Line spacing is in 240ths of a line with \slmult1, so 1.5 gives \sl360.
            if (p.LineSpacing > 1.01) sb.Append("\\sl").Append((int)Math.Round(p.LineSpacing * 240)).Append("\\slmult1");
            // Space after is already in twips and is written unchanged; a negative value writes
            // nothing.
            if (p.SpaceAfterTw >= 0) sb.Append("\\sa").Append(p.SpaceAfterTw);
            sb.Append(' ');
            foreach (var it in p.Items)
            {
                if (it is TextRun t)
                {
                    // \fs is in half-points, so 11pt gives \fs22; a font missing from the list
                    // falls back to f0.
                    sb.Append("{\\f").Append(Math.Max(0, fonts.IndexOf(t.F.Font))).Append("\\fs").Append((int)Math.Round(t.F.Size * 2f));
                    if (t.F.B) sb.Append("\\b"); if (t.F.I) sb.Append("\\i"); if (t.F.U) sb.Append("\\ul"); if (t.F.S) sb.Append("\\strike");
                    // Indexes are shifted past the automatic colour 0.
                    if (!t.F.Color.IsEmpty) sb.Append("\\cf").Append(1 + colors.FindIndex(c => c.ToArgb() == t.F.Color.ToArgb()));
                    if (!t.F.Back.IsEmpty) sb.Append("\\highlight").Append(1 + colors.FindIndex(c => c.ToArgb() == t.F.Back.ToArgb()));
                    sb.Append(' ').Append(EscText(t.Text)).Append('}');
                }
                else if (it is ImageRun im && im.Data != null)
                {
                    Size sz = ImageSize(im);
                    // Goal sizes are in twips; without a stored size they are the pixel size times
                    // 15, so 100 pixels give 1500.
                    int w = im.WidthTw > 0 ? im.WidthTw : sz.Width * 15, h = im.HeightTw > 0 ? im.HeightTw : sz.Height * 15;
                    sb.Append("{\\pict").Append(im.Kind == "jpeg" ? "\\jpegblip" : "\\pngblip")
                      .Append("\\picw").Append(sz.Width).Append("\\pich").Append(sz.Height)
                      .Append("\\picwgoal").Append(w).Append("\\pichgoal").Append(h).Append("\r\n");
                    // Image bytes become one run of hex digits, two per byte.
                    sb.Append(BitConverter.ToString(im.Data).Replace("-", "")).Append('}');
                }
            }
            sb.Append(end);
        }
        public static Size ImageSize(ImageRun im)
        {
            // Decodes the image to read its pixel size; if decoding fails, the size is estimated
            // from the twip sizes at 15 per pixel, at least 1.
            try { using (var ms = new System.IO.MemoryStream(im.Data)) using (var img = Image.FromStream(ms)) return img.Size; }
            catch { return new Size(Math.Max(1, im.WidthTw / 15), Math.Max(1, im.HeightTw / 15)); }
        }
        /// <summary>
        /// Escapes only backslash and braces; used for font names in the font table.
        /// </summary>
        static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}"); }
        public static string EscText(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\') sb.Append(@"\\");
                else if (c == '{') sb.Append(@"\{");
                else if (c == '}') sb.Append(@"\}");
                else if (c == '\n') sb.Append(@"\line ");
                else if (c == '\t') sb.Append(@"\tab ");
                else if (c == '\r') continue;
                else if (c < 32) continue;
                else if (c > 127) sb.Append("\\u").Append((short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
