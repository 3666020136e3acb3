/*
 * Converts an RTF string into a DocModel of paragraphs, tables and embedded PNG or JPEG images.
 * Parse creates a one-shot reader whose Run scans the input, saving a cloned group state on '{'
 * and restoring it on '}', and hands control words to Word and plain text to Chars. Word and Chars
 * route content by the current destination: font and colour tables fill lookup tables, pict groups
 * collect hex, skipped destinations are dropped, and body text goes through AddText into formatted
 * runs. Paragraph properties live in reader fields until EndPara or Cell stamps them onto the
 * current Para, and table cells and rows build up until a non-table paragraph or the end of input
 * closes the table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;      // Color

namespace Dornelia
{
    // A very small block-level document model.  The RTF reader fills it.
    internal class DocModel
    {
        /// <summary>
        /// Holds Para and Table blocks; AllParas assumes every block that is not a Para is a Table.
        /// </summary>
        public List<Block> Blocks = new List<Block>();
        // every paragraph in document order, including those inside table cells
        public IEnumerable<Para> AllParas()
        {
            // Cell paragraphs are yielded row by row and cell by cell, in the same order as the
            // blocks around them.
            foreach (var b in Blocks)
            {
                Para p = b as Para;
                if (p != null) { yield return p; continue; }
                var t = (Table)b;
                foreach (var row in t.Rows)
                    foreach (var cell in row)
                        foreach (var cp in cell) yield return cp;
            }
        }
        /// <summary>
        /// Only images that sit as inline items of some paragraph are found, including paragraphs
        /// inside table cells.
        /// </summary>
        public IEnumerable<ImageRun> Images()
        {
            foreach (Para p in AllParas())
                foreach (Inline it in p.Items)
                    if (it is ImageRun) yield return (ImageRun)it;
        }
    }

    internal class RtfReader
    {
        // ---- input ----
        private readonly string s;
        /// <summary>
        /// Single read cursor into s, shared by Run, Control and Word; Word also moves it past \bin
        /// payloads.
        /// </summary>
        private int i;

        // ---- state ----
        private class St
        {
            public RunFmt F = new RunFmt();
            public bool Skip;          // skipping a \* destination (or a dest we do not want)
            public string Dest;        // current desttination word ("fonttbl", "colortbl", "pict", ...)
            public int Uc = 1;         // \ucN: how many replacement chars follow a \u
            /// <summary>
            /// The whole state is copied, then F gets its own copy, so a change such as \b inside a
            /// group does not leak into the parent restored on '}'. Skip and Dest are copied too,
            /// so every group nested in a skipped group stays skipped.
            /// </summary>
            public St Clone()
            {
                St c = (St)MemberwiseClone();
                c.F = F.Clone();
                return c;
            }
        }
        /// <summary>
        /// Holds the parent group states; st is always the state of the innermost open group.
        /// </summary>
        private readonly Stack<St> stack = new Stack<St>();
        private St st = new St();

        // ---- document being built ----
        private readonly Dictionary<int, string> fonts = new Dictionary<int, string>();
        /// <summary>
        /// Entries are appended as each ';' is read, so list index n matches \cfN.
        /// </summary>
        private readonly List<Color> colors = new List<Color>();   // index 0 = auto
        private readonly DocModel doc = new DocModel();
        private Para para = new Para();
        /// <summary>
        /// Collects characters that share textFmt until formatting changes or the paragraph ends;
        /// FlushRun then turns them into one TextRun.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder();
        private RunFmt textFmt;
        private string align = "left";
        private int li, sa = -1;            // twips, -1 = not set
        private bool bullet, numbered, intbl;
        /// <summary>
        /// sl is the raw \sl value; it only becomes a multiple of single spacing (240) when slmult
        /// is set.
        /// </summary>
        private bool slmult; private int sl;
        private readonly StringBuilder fontName = new StringBuilder();
        /// <summary>
        /// cr, cg and cb hold the components of the colour entry being read; -1 means none given
        /// since the last ';'.
        /// </summary>
        private int fontNum, cr = -1, cg = -1, cb = -1;
        private int deff;
        private Encoding enc;
        private Decoder dec;      // keeps a lead byte until its trail byte follows (double-byte code pages)
        private int ucSkip;

        // pictures
        private string pictKind;
        private int picw, pich, goalw, goalh, scalex = 100, scaley = 100;
        private StringBuilder hex;
        /// <summary>
        /// Set by \* and read and cleared by the very next control word; opening a group also
        /// clears it.
        /// </summary>
        private bool starNext;

        // tables
        private Table table; private List<List<Para>> row; private List<Para> cell;

        /// <summary>
        /// Code page 1252 is the starting encoding until \ansicpg changes it; if GetEncoding
        /// throws, the platform default is used.
        /// </summary>
        private RtfReader(string rtf) { s = rtf ?? ""; try { enc = Encoding.GetEncoding(1252); } catch { enc = Encoding.Default; } }

        /// <summary>
        /// A fresh reader per call, because all parsing state lives in instance fields.
        /// </summary>
        public static DocModel Parse(string rtf)
        {
            RtfReader r = new RtfReader(rtf);
            r.Run();
            return r.doc;
        }

        private void Run()
        {
            int n = s.Length;
            while (i < n)
            {
                char ch = s[i];
                if (ch == '{') { i++; stack.Push(st); st = st.Clone(); starNext = false; continue; }
                if (ch == '}')
                {
                    i++;
                    St closing = st;
                    // A '}' with no open group keeps the current state instead of popping an empty
                    // stack.
                    if (stack.Count > 0) st = stack.Pop();
                    // The picture is finished only when the group that set Dest to "pict" closes;
                    // closing a subgroup inside it returns to a state still marked "pict".
                    if (closing.Dest == "pict" && st.Dest != "pict") FinishPict();
                    continue;
                }
                if (ch == '\\') { i++; Control(); continue; }
                if (ch == '\r' || ch == '\n') { i++; continue; }     // raw line breaks are insignificant
                // ordinary text up to the next special char
                int start = i;
                while (i < n && s[i] != '{' && s[i] != '}' && s[i] != '\\' && s[i] != '\r' && s[i] != '\n') i++;
                Chars(s.Substring(start, i - start));
            }
            // A final paragraph without \par is still emitted, and an open table is closed so its
            // rows reach the document.
            if (text.Length > 0 || para.Items.Count > 0) EndPara();
            CloseTable();
        }

        // backslash sequence
        private void Control()
        {
            int n = s.Length;
            // A backslash at the very end of the input is ignored.
            if (i >= n) return;
            char c = s[i];
            // control symbols
            if (!char.IsLetter(c))
            {
                i++;
                switch (c)
                {
                    case '\\':
                    case '{':
                    case '}':
                        Chars(c.ToString());
                        break;
                    case '\'':
                        // \'hh gives one byte decoded in the current code page; the cursor moves
                        // past two characters even when they are not valid hex.
                        if (i + 2 <= n)
                        {
                            int code;
                            if (int.TryParse(s.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out code)) Byte((byte)code);
                            i += 2;
                        }
                        break;
                    case '*':
                        starNext = true;           // \*\x = optional destination
                        break;
                    case '~':
                        AddText("\u00A0"); break;   // non-breaking space
                    case '_':
                        AddText("‑"); break;   // non-breaking hyphen
                    case '\n':
                    case '\r':
                        // A backslash followed by a raw line break acts like \par.
                        Word("par", false, 0); break;
                    case '|':
                        break;
                }
                return;
            }
            // control word:  \letters[-]digits[ ]
            int k = i;
            while (i < n && char.IsLetter(s[i])) i++;
            // For "\fs24 " this gives w "fs", has true and p 24, and the delimiter space is
            // consumed.
            string w = s.Substring(k, i - k);
            bool has = false; int p = 0;
            if (i < n && (s[i] == '-' || char.IsDigit(s[i])))
            {
                int j = i;
                i++;
                while (i < n && char.IsDigit(s[i])) i++;
                // A lone '-' fails to parse, leaving p at 0 while has is still true.
                int.TryParse(s.Substring(j, i - j), out p);
                has = true;
            }
            if (i < n && s[i] == ' ') i++;          // single delimiter space
            Word(w, has, p);
        }

        private void Word(string w, bool has, int p)
        {
            // Read and cleared first, so \* affects only this one control word.
            bool star = starNext; starNext = false;

            // binary data: skip the length-prefixed run of raw bytes
            if (w == "bin") { if (has && p > 0) i += p; return; }

            switch (w)
            {
                // header tables: record the font/colour tables, skip everything else
                case "fonttbl": st.Dest = "fonttbl"; return;
                // Components are reset so an entry closed by ';' with none given (the auto colour)
                // is stored as Color.Empty.
                case "colortbl": st.Dest = "colortbl"; cr = cg = cb = -1; return;
                // These cases return before the Skip check, so they take effect even inside a
                // skipped \pn group; \pard clears them.
                case "pnlvlblt": bullet = true; return;
                case "pnlvlbody": numbered = true; return;
                case "pict":
                    if (st.Skip) return;              // inside a skipped group, ignore
                    st.Dest = "pict"; hex = new StringBuilder(); pictKind = null;
                    picw = pich = goalw = goalh = 0; scalex = scaley = 100; return;
                case "shppict":
                    // Dest is left unchanged so the \pict group nested in shppict is read, while
                    // the nonshppict alternative below is skipped.
                    return;
                case "nonshppict":
                case "stylesheet": case "info": case "pgdsctbl": case "listtable": case "listoverridetable":
                case "pntext": case "pntxtb": case "pntxta": case "pn": case "fldinst": case "themedata":
                case "colorschememapping": case "latentstyles": case "datastore": case "xmlnstbl":
                case "rsidtbl": case "generator": case "header": case "footer": case "headerl": case "headerr":
                case "footerl": case "footerr": case "footnote": case "object": case "objdata": case "listtext":
                case "author": case "title": case "mmathPr":
                    // Skip lives in the group state, so nested groups inherit it through Clone and
                    // it ends when this group closes.
                    st.Skip = true; st.Dest = w; return;
                default:
                    if (star) { st.Skip = true; st.Dest = w; return; }   // unknown optional destination
                    break;
            }

            if (st.Skip) return;

            // inside header tables ------------------------------------------------
            if (st.Dest == "fonttbl")
            {
                // \fN starts a new font entry: its number is kept and the name buffer cleared
                // until the ';' that ends the name.
                if (w == "f") { fontNum = p; fontName.Length = 0; }
                return;
            }
            if (st.Dest == "colortbl")
            {
                if (w == "red") cr = p;
                else if (w == "green") cg = p;
                else if (w == "blue") cb = p;
                // a bare ';' ends a colour and is handled in Chars()
                return;
            }
            if (st.Dest == "pict")
            {
                switch (w)
                {
                    case "pngblip": pictKind = "png"; break;
                    case "jpegblip": pictKind = "jpeg"; break;
                    // Other picture formats become "other", which FinishPict drops; a png or jpeg
                    // kind set earlier is kept.
                    case "wmetafile": case "emfblip": case "dibitmap": case "wbitmap": case "macpict": if (pictKind == null) pictKind = "other"; break;
                    case "picw": picw = p; break;
                    case "pich": pich = p; break;
                    case "picwgoal": goalw = p; break;
                    case "pichgoal": goalh = p; break;
                    case "picscalex": scalex = p; break;
                    case "picscaley": scaley = p; break;
                }
                return;
            }

            // paragraph / body -----------------------------------------------------
            switch (w)
            {
                case "par": EndPara(); break;
                case "line": AddText("\n"); break;
                case "tab": AddText("\t"); break;
                case "cell": case "nestcell": Cell(); break;
                case "row": Row(); break;
                case "intbl": intbl = true; break;

                // Paragraph properties are reader fields, not group state, so only \pard resets
                // them and closing a brace does not restore them.
                case "pard": align = "left"; li = 0; bullet = false; numbered = false; intbl = false; sl = 0; slmult = false; sa = -1; break;
                case "sl": sl = p; break;
                case "slmult": slmult = has && p != 0; break;
                case "sa": sa = p; break;
                case "ql": align = "left"; break;
                case "qc": align = "center"; break;
                case "qr": align = "right"; break;
                case "qj": align = "justify"; break;
                case "li": li = p; break;

                // character formatting
                case "plain": st.F = new RunFmt(); st.F.Font = FontName(deff); break;
                // A bare \b or \b1 turns bold on and \b0 turns it off; the other toggles follow
                // the same rule.
                case "b": st.F.B = has ? p != 0 : true; break;
                case "i": st.F.I = has ? p != 0 : true; break;
                case "strike": st.F.S = has ? p != 0 : true; break;
                case "ul": st.F.U = has ? p != 0 : true; break;
                case "ulnone": st.F.U = false; break;
                case "uld": case "uldb": case "ulw": case "ulwave": case "ulth": case "uldash": st.F.U = true; break;
                // \fs is in half-points: \fs24 gives Size 12.
                case "fs": st.F.Size = p / 2f; break;
                case "f": st.F.Font = FontName(p); break;
                case "cf": st.F.Color = ColorAt(p); break;
                case "highlight": case "cb": case "chcbpat": st.F.Back = ColorAt(p); break;
                case "deff": deff = p; break;
                // The decoder is dropped so the next byte creates one for the new code page; an
                // unknown code page keeps the old encoding.
                case "ansicpg": try { enc = Encoding.GetEncoding(p); dec = null; } catch { } break;
                case "uc": st.Uc = p; break;
                case "u":
                    // \uN: a Unicode char; the control and its `ucN` replacement chars follow
                    int cp = p < 0 ? p + 65536 : p;
                    AddText(((char)cp).ToString());
                    ucSkip = st.Uc;
                    break;

                // named specials --------------------------------------------------
                case "bullet": AddText("•"); break;
                case "emdash": AddText("—"); break;
                case "endash": AddText("–"); break;
                case "lquote": AddText("‘"); break;
                case "rquote": AddText("’"); break;
                case "ldblquote": AddText("“"); break;
                case "rdblquote": AddText("”"); break;
                case "emspace": case "enspace": case "qmspace": AddText(" "); break;
            }
        }

        // look up a font by \fN number, tolerating a missing one
        private string FontName(int n) { string f; return fonts.TryGetValue(n, out f) && f.Length > 0 ? f : "Calibri"; }
        /// <summary>
        /// Index 0 and any index outside the table give Color.Empty.
        /// </summary>
        private Color ColorAt(int n) { return n <= 0 || n >= colors.Count ? Color.Empty : colors[n]; }

        // ---- characters ----
        private void Byte(byte b)
        {
            if (ucSkip > 0) { ucSkip--; return; }
            char[] c = new char[2];
            // The kept Decoder may return no characters for a lead byte of a double-byte code page
            // and emit the character once the trail byte arrives.
            string t = new string(c, 0, (dec ?? (dec = enc.GetDecoder())).GetChars(new[] { b }, 0, 1, c, 0));
            // Bytes inside the font table are decoded into the font name rather than the body
            // text.
            if (st.Dest == "fonttbl") { fontName.Append(t); return; } AddText(t);
        }
        private void Chars(string t)
        {
            if (t.Length == 0) return;
            if (st.Dest == "fonttbl" && !st.Skip)
            {
                // a font entry is usually "Tahoma;": each ';' ends one name
                foreach (char ch in t)
                {
                    if (ch == ';') { fonts[fontNum] = fontName.ToString().Trim(); fontName.Length = 0; continue; }   // ';' closes a font name
                    fontName.Append(ch);
                }
                return;
            }
            if (st.Dest == "colortbl")
            {
                foreach (char ch in t)
                {
                    if (ch != ';') continue;
                    // Each ';' emits one colour: "\red255\green0\blue0;" adds red, a missing green
                    // or blue counts as 0, and an entry without \red is stored as Color.Empty.
                    int a = cr < 0 ? 0 : Math.Max(0, cr), g = cg < 0 ? 0 : Math.Max(0, cg), b = cb < 0 ? 0 : Math.Max(0, cb);
                    colors.Add(cr < 0 ? Color.Empty : Color.FromArgb(a, g, b));
                    cr = cg = cb = -1;
                }
                return;
            }
            if (st.Dest == "pict")
            {
                // Only hex digits are kept; FinishPict decodes them in pairs.
                if (hex != null)
                    foreach (char c in t)
                        if (Uri.IsHexDigit(c)) hex.Append(c);   // keeps hex and drops spaces/CRLF
                return;
            }
            if (st.Skip) return;
            if (ucSkip > 0) { int n = Math.Min(ucSkip, t.Length); t = t.Substring(n); ucSkip -= n; if (t.Length == 0) return; }
            AddText(t);
        }
        // add text to the current paragraph, starting a new run when formatting changes
        private void AddText(string t)
        {
            // Word calls AddText directly, so the destination checks are repeated here.
            if (st.Skip || st.Dest == "fonttbl" || st.Dest == "colortbl" || st.Dest == "pict") return;
            // A new run starts only when RunFmt.Same reports a change; textFmt is a copy, so later
            // edits to st.F leave the stored run's format alone.
            if (textFmt == null || !textFmt.Same(st.F))
            {
                FlushRun();
                textFmt = st.F.Clone();
            }
            text.Append(t);
        }
        private void FlushRun()
        {
            if (text.Length == 0) return;
            para.Items.Add(new TextRun { Text = text.ToString(), F = textFmt });
            text.Length = 0;
        }

        // paragraph / cell / row ends
        private void ApplyParaProps()
        {
            // When both flags are set the paragraph counts as numbered, not bulleted.
            para.Align = align; para.IndentTw = li; para.Bullet = bullet && !numbered; para.Numbered = numbered;
            // \sl360\slmult1 gives 360 / 240 = 1.5; without slmult the spacing is left at 0.
            para.LineSpacing = (slmult && sl > 0) ? sl / 240.0 : 0;
            para.SpaceAfterTw = sa;
        }
        private void EndPara()
        {
            FlushRun(); ApplyParaProps();
            // Table paragraphs go into the current cell; any other paragraph first closes an open
            // table so the table block comes before it.
            if (intbl) { EnsureTable(); cell.Add(para); }
            else { CloseTable(); doc.Blocks.Add(para); }
            para = new Para();
        }
        /// <summary>
        /// \cell ends the current paragraph as the last one of the cell, adds the cell to the row
        /// and starts an empty cell.
        /// </summary>
        private void Cell() { FlushRun(); ApplyParaProps(); EnsureTable(); cell.Add(para); para = new Para(); row.Add(cell); cell = new List<Para>(); }
        /// <summary>
        /// A row is committed only when it has cells; an empty \row is dropped.
        /// </summary>
        private void Row() { EnsureTable(); if (row.Count > 0) table.Rows.Add(row); row = new List<List<Para>>(); cell = new List<Para>(); }
        private void EnsureTable() { if (table == null) { table = new Table(); row = new List<List<Para>>(); cell = new List<Para>(); } }
        /// <summary>
        /// Pending row cells are committed, a table with no rows is not emitted, and clearing the
        /// fields lets the next \intbl paragraph start a new table.
        /// </summary>
        private void CloseTable() { if (table == null) return; if (row != null && row.Count > 0) table.Rows.Add(row); if (table.Rows.Count > 0) doc.Blocks.Add(table); table = null; row = null; cell = null; }

        // a finished \pict group
        private void FinishPict()
        {
            // Only PNG or JPEG with at least one byte of hex becomes an image; anything else is
            // discarded along with its hex.
            if ((pictKind == "png" || pictKind == "jpeg") && hex != null && hex.Length >= 2)
            {
                FlushRun();
                // An odd trailing hex digit is ignored by the integer division.
                byte[] data = new byte[hex.Length / 2];
                for (int k = 0; k < data.Length; k++) data[k] = (byte)((Hex(hex[2 * k]) << 4) | Hex(hex[2 * k + 1]));
                // Goal sizes in twips win; otherwise pixels count as 15 twips, so picw 200 gives
                // 3000 and \picscalex50 then makes it 1500.
                int w = goalw > 0 ? goalw : picw * 15, h = goalh > 0 ? goalh : pich * 15;   // picw is pixels
                // Scale values below 1 are treated as 1 percent.
                w = w * Math.Max(1, scalex) / 100; h = h * Math.Max(1, scaley) / 100;
                // The pending text was flushed first, so the image sits after the text that
                // preceded it.
                para.Items.Add(new ImageRun { Data = data, Kind = pictKind, WidthTw = w, HeightTw = h });
            }
            hex = null;
        }
        /// <summary>
        /// Only characters that passed Uri.IsHexDigit reach this, so the fallback branch handles
        /// 'A' to 'F'.
        /// </summary>
        private static int Hex(char c) { return c >= '0' && c <= '9' ? c - '0' : (c >= 'a' && c <= 'f' ? c - 'a' + 10 : c - 'A' + 10); }
    }
}
