using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>
    /// Der Editor jedes Tabs: RichEdit 5.0, wo es sich laden lässt, mit Markierungen über dem Text
    /// (Rechtschreibfehler, Suchtreffer, Kommentare, vorgelesenes Wort, Seitenumbrüche), dem
    /// Absatzformat von RichEdit und dem Seitenumbruch für Druck und Seitenansicht.
    /// </summary>
    internal class DorneliaTextBox : RichTextBox
    {
        // Mono draws a RichTextBox of its own; only the framework's wraps the Windows RichEdit
        // control, so only there do the RichEdit messages below reach anything.
        static readonly bool native = Type.GetType("Mono.Runtime") == null;
        static readonly bool rich50 = LoadRich50();

        const int WM_PAINT = 0x000F, WM_USER = 0x0400;
        const int EM_GETFIRSTVISIBLELINE = 0x00CE, EM_LINESCROLL = 0x00B6;
        const int EM_FORMATRANGE = WM_USER + 57, EM_GETPARAFORMAT = WM_USER + 61, EM_SETPARAFORMAT = WM_USER + 71, EM_GETTEXTEX = WM_USER + 94;
        const int PFM_OFFSET = 0x4, PFM_NUMBERING = 0x20, PFM_SPACEAFTER = 0x80, PFM_LINESPACING = 0x100;
        const int PFM_NUMBERINGSTYLE = 0x2000, PFM_NUMBERINGTAB = 0x4000, PFM_NUMBERINGSTART = 0x8000;
        const short PFN_ARABIC = 2, PFNS_PERIOD = 0x200;

        /// <summary>Markierungen, je {Anfang, Länge}.</summary>
        public List<int[]> SpellErrors = new List<int[]>(), Highlights = new List<int[]>(), CommentMarks = new List<int[]>();
        /// <summary>Das Wort, das gerade vorgelesen wird, oder null.</summary>
        public int[] SpeakMark;
        /// <summary>Seitenanfänge (Seitenansicht); ab dem zweiten steht dort eine Umbruchlinie mit PageLabel.</summary>
        public List<int> PageStarts = new List<int>();
        public string PageLabel = "{0}";
        public SpellChecker Spell;
        public bool SpellEnabled = true;

        static DorneliaTextBox()
        {
            // Mono's text layout keeps the fonts it found kerning in a static Hashtable and adds a
            // font a second time when a line loses an empty first run while it is laid out, which
            // throws from Line.RecalculateLine. A table that takes a repeated key lets it finish.
            if (native) return;
            FieldInfo f = typeof(RichTextBox).Assembly.GetType("System.Windows.Forms.Line").GetField("kerning_fonts", BindingFlags.NonPublic | BindingFlags.Static);
            if (f != null) f.SetValue(null, new KeyTable());
        }

        class KeyTable : Hashtable
        {
            public override void Add(object key, object value) { this[key] = value; }
        }

        static bool LoadRich50()
        {
            try { return NativeMethods.LoadLibrary("msftedit.dll") != IntPtr.Zero; }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
        }

        public bool IsRichEdit50 { get { return rich50; } }

        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams; if (rich50) p.ClassName = "RICHEDIT50W"; return p; }
        }

        // ---- RTF, Einfügen und Einfügemarke: wo Monos Box von RichEdit abweicht ----

        /// <summary>
        /// Der Inhalt als RTF. Mono schreibt jedes Zeichen über U+00FF falsch als \'hex (etwa
        /// \'2026 für …), das wird hier zu \uN?, hinter die letzte Zeile ein \par zu viel und
        /// keine Ausrichtung der Absätze (die schreibt FixMonoRtf aus der Box); RTF, das vor dem
        /// Fenster der Box kommt, würde Mono beim Anlegen des Fensters in der
        /// Schrift der Box neu formatieren.
        /// </summary>
        public new string Rtf
        {
            get { return native ? base.Rtf : FixMonoRtf(base.Rtf, Text, Alignments()); }
            set
            {
                if (!native && !IsHandleCreated) DelayedFont.SetValue(this, false);
                base.Rtf = value;
            }
        }

        static readonly FieldInfo MonoDocument = typeof(TextBoxBase).GetField("document", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo SelLength = typeof(TextBoxBase).GetField("selection_length", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo VScroll = typeof(TextBoxBase).GetField("vscroll", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo DelayedFont = typeof(TextBoxBase).GetField("delayed_font_or_color_change", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Berichtigt Monos RTF anhand des Texts der Box: die Zeichen über ASCII stehen dort der
        /// Reihe nach als \'hex, Klammern und Backslashes am Ende eines Textstücks bleiben
        /// unmaskiert (Mono maskiert nur so viele Zeichen, wie das Stück vorher lang war), die
        /// Farbtabelle zählt ab 0, und hinter der letzten Zeile steht ein \par zu viel. Hinter Monos
        /// Kopf gibt es keine Gruppen mehr. align (je Absatz, oder null) setzt die Ausrichtung.
        /// </summary>
        internal static string FixMonoRtf(string rtf, string text, List<HorizontalAlignment> align = null)
        {
            const string Head = "Mono RichTextBox;}";
            int body = rtf.IndexOf(Head, StringComparison.Ordinal);
            if (body < 0) return rtf;
            rtf = Regex.Replace(rtf, @"\\par\s*\}\s*$", "}");
            int end = rtf.LastIndexOf('}');
            if (end < body + Head.Length) return rtf;
            body += Head.Length;
            // Mono counts its colour table from 0 and leaves out \cf0 at the start; RTF readers take
            // \cf0 as the automatic colour: an empty first entry shifts Mono's colours by one.
            int table = rtf.IndexOf("{\\colortbl ", StringComparison.Ordinal);
            bool colors = table >= 0 && table < body;
            if (colors) { rtf = rtf.Insert(table + 11, ";"); body++; end++; }
            StringBuilder sb = new StringBuilder(rtf, 0, body, rtf.Length + 64);
            if (colors) sb.Append("\\cf1 ");
            int next = 0, para = 0;   // position in text, paragraph
            HorizontalAlignment current = HorizontalAlignment.Left;
            for (int i = body; i < end; i++)
            {
                char c = rtf[i], d = i + 1 < end ? rtf[i + 1] : ' ';
                if (c == '\r' || c == '\n') sb.Append(c);
                else if (c != '\\') { sb.Append(c == '{' || c == '}' ? "\\" + c : c.ToString()); next++; }
                else if (d == '\'' || d == '\\' && i + 2 < end && rtf[i + 2] == '\'' && next < text.Length && text[next] >= 128)
                {
                    // In a piece with a brace or backslash Mono also doubles the backslash of \'.
                    int at = d == '\'' ? i + 2 : i + 3;
                    if (next >= text.Length) return rtf;
                    char t = text[next++];
                    string hex = ((int)t).ToString("X");
                    if (string.CompareOrdinal(rtf, at, hex, 0, hex.Length) != 0) return rtf;
                    sb.Append(t <= 0xFF ? "\\'" + ((int)t).ToString("x2") : "\\u" + (short)t + "?");
                    i = at + hex.Length - 1;
                }
                else if (!char.IsLetter(d)) { sb.Append(c).Append(d); i++; next++; }
                else if (next < text.Length && text[next] == '\\' && SameText(rtf, i, end, text, next)) { sb.Append("\\\\"); next++; }
                else
                {
                    // A control word: letters, an optional number, one optional space.
                    int j = i + 1;
                    while (j < end && char.IsLetter(rtf[j])) j++;
                    string word = rtf.Substring(i + 1, j - i - 1);
                    int number = j;
                    if (j < end && (rtf[j] == '-' || char.IsDigit(rtf[j]))) for (j++; j < end && char.IsDigit(rtf[j]); j++) { }
                    int n;
                    if (colors && word == "cf" && int.TryParse(rtf.Substring(number, j - number), out n)) sb.Append("\\cf").Append(n + 1);
                    else sb.Append(rtf, i, j - i);
                    // Mono writes one \pard at the start; the alignment carries over each \par.
                    if (align != null && (word == "pard" || word == "par" && next < text.Length && text[next] == '\n'))
                    {
                        if (word == "pard") current = HorizontalAlignment.Left; else para++;
                        if (para < align.Count && align[para] != current)
                        {
                            current = align[para];
                            sb.Append(current == HorizontalAlignment.Center ? "\\qc" : current == HorizontalAlignment.Right ? "\\qr" : "\\ql");
                        }
                    }
                    if (j < end && rtf[j] == ' ') { sb.Append(' '); j++; }
                    if (next < text.Length && (word == "par" && text[next] == '\n' || word == "tab" && text[next] == '\t')) next++;
                    i = j - 1;
                }
            }
            return sb.Append(rtf, end, rtf.Length - end).ToString();
        }

        /// <summary>Die Ausrichtung jedes Absatzes aus Monos Zeilen, die sie halten (ein Absatz endet mit '\n').</summary>
        List<HorizontalAlignment> Alignments()
        {
            object doc = MonoDocument.GetValue(this);
            MethodInfo getLine = doc.GetType().GetMethod("GetLine", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            FieldInfo text = getLine.ReturnType.GetField("text", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo alignment = getLine.ReturnType.GetField("alignment", BindingFlags.NonPublic | BindingFlags.Instance);
            var list = new List<HorizontalAlignment>();
            bool start = true;
            for (int i = 1, lines = GetLineFromCharIndex(TextLength) + 1; i <= lines; i++)
            {
                object line = getLine.Invoke(doc, new object[] { i });
                if (start) list.Add((HorizontalAlignment)alignment.GetValue(line));
                StringBuilder t = (StringBuilder)text.GetValue(line);
                start = t.Length > 0 && t[t.Length - 1] == '\n';
            }
            return list;
        }

        /// <summary>Ob hinter dem Backslash bei i der Text ab dem Backslash bei next steht (dann ist er Text).</summary>
        static bool SameText(string rtf, int i, int end, string text, int next)
        {
            for (int k = 1; i + k < end && next + k < text.Length; k++)
            {
                if (rtf[i + k] != text[next + k]) return false;
                if (!char.IsLetter(rtf[i + k])) return true;
            }
            return true;
        }

        /// <summary>Speichert als RTF wie Rtf (unter Mono also mit richtigen Sonderzeichen).</summary>
        public new void SaveFile(string path, RichTextBoxStreamType type)
        {
            if (native || type != RichTextBoxStreamType.RichText) base.SaveFile(path, type);
            else File.WriteAllText(path, Rtf, Encoding.GetEncoding(1252));   // \ansicpg1252
        }

        /// <summary>
        /// Wie bei RichEdit steht die Einfügemarke danach hinter dem eingefügten Text; Monos Box
        /// lässt sie stehen, wenn sich dabei der Zeilenumbruch ändert.
        /// </summary>
        public new string SelectedText
        {
            get { return base.SelectedText; }
            set
            {
                int start = SelectionStart, before = TextLength - SelectionLength;
                base.SelectedText = value;
                if (!native) Select(start + TextLength - before, 0);
            }
        }

        /// <summary>
        /// Fügt RTF an der Markierung ein. Mono setzt Absätze falsch ein, wenn die Zeile hinter der
        /// Einfügemarke weitergeht (der Rest bleibt vorn, der letzte Absatz hängt an der nächsten
        /// Zeile); ein Zeilenumbruch an der Einfügemarke vorweg bringt alles in die Reihenfolge. Am
        /// Ende des Texts lässt Mono die Einfügemarke ein Zeichen zu früh stehen oder scheitert in
        /// der leeren letzten Zeile: dort kommt das RTF vor eine Hilfszeile, die danach wieder geht.
        /// </summary>
        public new string SelectedRtf
        {
            get { return base.SelectedRtf; }
            set
            {
                int at = SelectionStart;
                bool end = false;
                if (!native)
                {
                    if (SelectionLength > 0) { base.SelectedText = ""; Select(at, 0); }
                    end = at == TextLength;
                    if (end) { base.SelectedText = "\n "; Select(at, 0); }
                    if (Regex.IsMatch(value, @"\\(par|row)(?![a-z])")) { base.SelectedText = "\n"; Select(at, 0); }
                }
                base.SelectedRtf = value;
                if (end) { int caret = SelectionStart; Select(TextLength - 2, 2); base.SelectedText = ""; Select(caret, 0); }
            }
        }

        /// <summary>
        /// Fügt die Zwischenablage ein. Unter Mono nimmt RTF den Weg über SelectedRtf; RTF aus
        /// Monos eigener Box wird dabei berichtigt wie Rtf.
        /// </summary>
        public new void Paste()
        {
            IDataObject clip = native ? null : Clipboard.GetDataObject();
            if (clip == null || !clip.GetDataPresent(DataFormats.Rtf)) { base.Paste(); return; }
            SelectedRtf = FixMonoRtf((string)clip.GetData(DataFormats.Rtf), clip.GetData(DataFormats.Text) as string ?? "");
        }

        /// <summary>
        /// Markiert alles. Monos Box markiert nichts, wenn der Text mit einem Zeilenumbruch endet und
        /// die Markierung in der leeren letzten Zeile steht; vom Anfang aus markiert sie alles.
        /// </summary>
        public new void SelectAll()
        {
            if (!native) Select(0, 0);
            base.SelectAll();
        }

        /// <summary>Unter Mono gehen Strg+A, Strg+V und Umschalt+Einfg über SelectAll und Paste dieser Box.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (!native && ShortcutsEnabled)
            {
                if (keyData == (Keys.Control | Keys.A)) { SelectAll(); return true; }
                if (!ReadOnly && (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert))) { Paste(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Mono merkt sich die Länge der letzten Markierung auch dann noch, wenn die Markierung
        /// (etwa durch einen Klick) leer geworden ist; SelectionFont liest dann hinter der
        /// Einfügemarke und scheitert in der leeren letzten Zeile. Eine leere Markierung hat hier
        /// die Länge 0, wie bei RichEdit.
        /// </summary>
        protected override void OnSelectionChanged(EventArgs e)
        {
            if (!native && base.SelectionLength == 0) SelLength.SetValue(this, -1);
            base.OnSelectionChanged(e);
        }

        // ---- Text mit einer Stelle je Zeichenposition ----

        /// <summary>Der Text mit '\r' als Absatzende, ein Zeichen je Position (RawText.Length == TextLength).</summary>
        public string RawText
        {
            get
            {
                if (!native || !IsHandleCreated) return Text.Replace('\n', '\r');
                int n = TextLength + 1;
                // GT_RAWTEXT (4) keeps the table and object marks of RichEdit 5.0 in the text.
                GETTEXTEX gt = new GETTEXTEX { cb = n * 2, flags = rich50 ? 4 : 0, codepage = 1200 };
                IntPtr buf = Marshal.AllocHGlobal(n * 2), pgt = Marshal.AllocHGlobal(Marshal.SizeOf(gt));
                try
                {
                    Marshal.StructureToPtr(gt, pgt, false);
                    int got = NativeMethods.SendMessage(Handle, EM_GETTEXTEX, pgt, buf).ToInt32();
                    return Marshal.PtrToStringUni(buf, Math.Max(0, got));
                }
                finally { Marshal.FreeHGlobal(buf); Marshal.FreeHGlobal(pgt); }
            }
        }

        /// <summary>Der Text zwischen zwei Positionen, auf den Text beschnitten.</summary>
        public string GetRange(int start, int end)
        {
            string t = RawText;
            start = Math.Max(0, Math.Min(start, t.Length));
            end = Math.Max(start, Math.Min(end, t.Length));
            return t.Substring(start, end - start);
        }

        /// <summary>
        /// Mono's box can throw while it still lays out a change (a stale line in
        /// Document.ParagraphStart, seen from SelectionChanged); the alignment then reads as left.
        /// </summary>
        public new HorizontalAlignment SelectionAlignment
        {
            get { try { return base.SelectionAlignment; } catch (NullReferenceException) { return HorizontalAlignment.Left; } }
            set { base.SelectionAlignment = value; }
        }

        // ---- Rechtschreibung ----

        public void RunSpellCheck()
        {
            SpellErrors = Spell != null && Spell.Available && SpellEnabled ? Spell.Check(RawText) : new List<int[]>();
            Invalidate();
        }

        /// <summary>Der Rechtschreibfehler, in dem index liegt, oder null.</summary>
        public int[] ErrorAt(int index)
        {
            return SpellErrors.Find(e => index >= e[0] && index < e[0] + e[1]);
        }

        // ---- Markierungen über dem Text ----

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT) PaintMarks();
        }

        void PaintMarks()
        {
            int len = TextLength;
            if (len == 0 || SpellErrors.Count + Highlights.Count + CommentMarks.Count + PageStarts.Count == 0 && SpeakMark == null) return;
            int first = GetCharIndexFromPosition(Point.Empty);
            int last = GetCharIndexFromPosition(new Point(ClientSize.Width, ClientSize.Height)) + 1;
            using (Graphics g = CreateGraphics())
            using (SolidBrush find = new SolidBrush(Color.FromArgb(90, 255, 200, 0)))
            using (SolidBrush note = new SolidBrush(Color.FromArgb(55, 235, 140, 30)))
            using (SolidBrush speak = new SolidBrush(Color.FromArgb(80, 80, 160, 255)))
            using (Pen noteLine = new Pen(Color.FromArgb(235, 140, 30)))
            using (Pen wave = new Pen(Color.Red))
            {
                foreach (int[] m in Highlights) foreach (Rectangle r in Spans(g, m, first, last, len)) g.FillRectangle(find, r);
                foreach (int[] m in CommentMarks)
                    foreach (Rectangle r in Spans(g, m, first, last, len)) { g.FillRectangle(note, r); g.DrawLine(noteLine, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1); }
                if (SpeakMark != null) foreach (Rectangle r in Spans(g, SpeakMark, first, last, len)) g.FillRectangle(speak, r);
                foreach (int[] m in SpellErrors)
                    foreach (Rectangle r in Spans(g, m, first, last, len))
                    {
                        var pts = new List<Point>();
                        for (int x = r.Left, i = 0; x <= r.Right; x += 2, i++) pts.Add(new Point(x, r.Bottom - (i % 2 == 0 ? 1 : 3)));
                        if (pts.Count > 1) g.DrawLines(wave, pts.ToArray());
                    }
                PaintPageBreaks(g, first, last);
            }
        }

        void PaintPageBreaks(Graphics g, int first, int last)
        {
            using (Pen line = new Pen(Color.FromArgb(150, 150, 160)) { DashStyle = DashStyle.Dash })
            using (Font f = new Font("Segoe UI", 7.5f))
                for (int i = 1; i < PageStarts.Count; i++)
                {
                    if (PageStarts[i] < first || PageStarts[i] > last) continue;
                    int y = GetPositionFromCharIndex(PageStarts[i]).Y - 1;
                    g.DrawLine(line, 0, y, ClientSize.Width, y);
                    string label = string.Format(PageLabel, i + 1);
                    Size sz = TextRenderer.MeasureText(label, f);
                    TextRenderer.DrawText(g, label, f, new Point(ClientSize.Width - sz.Width - SystemInformation.VerticalScrollBarWidth - 4, y - sz.Height), Color.Gray);
                }
        }

        /// <summary>Die Rechtecke einer Markierung, eines je Bildschirmzeile.</summary>
        IEnumerable<Rectangle> Spans(Graphics g, int[] mark, int first, int last, int len)
        {
            int start = Math.Max(0, mark[0]), end = Math.Min(len, mark[0] + mark[1]);
            if (end <= start || end < first || start > last) yield break;
            int lastLine = GetLineFromCharIndex(end - 1);
            for (int line = GetLineFromCharIndex(start); line <= lastLine; line++)
            {
                int lineStart = GetFirstCharIndexFromLine(line), next = GetFirstCharIndexFromLine(line + 1);
                int a = Math.Max(start, lineStart), b = next > 0 ? Math.Min(end, next) : end;
                if (b <= a) continue;
                Point pa = GetPositionFromCharIndex(a);
                int xb;
                if (b < len && (next < 0 || b < next)) xb = GetPositionFromCharIndex(b).X;
                else xb = GetPositionFromCharIndex(b - 1).X + (int)(g.MeasureString(GetRange(b - 1, b), Font, PointF.Empty, StringFormat.GenericTypographic).Width * ZoomFactor);
                int h = next > 0 ? GetPositionFromCharIndex(next).Y - pa.Y : 0;
                if (h <= 0) h = (int)(Font.Height * ZoomFactor);
                yield return new Rectangle(pa.X, pa.Y, Math.Max(2, xb - pa.X), h);
            }
        }

        /// <summary>Bringt die Position in Sicht, ohne Einfügemarke und Markierung zu bewegen.</summary>
        public void ScrollToPosition(int index)
        {
            if (native)
            {
                int top = NativeMethods.SendMessage(Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero).ToInt32();
                NativeMethods.SendMessage(Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)(GetLineFromCharIndex(index) - top - 1));
                return;
            }
            // Mono's box scrolls by itself only to the caret; its vertical scroll bar (a field of
            // TextBoxBase, in pixels) moves the view without it.
            ScrollBar bar = VScroll.GetValue(this) as ScrollBar;
            if (bar == null) return;
            int y = bar.Value + GetPositionFromCharIndex(index).Y - Font.Height;
            bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum - bar.LargeChange + 1, y));
        }

        // ---- Absatzformat (PARAFORMAT2); Monos Box kennt weder Nummerierung noch Abstände ----

        /// <summary>Nummerierung "1." der markierten Absätze.</summary>
        public bool Numbered
        {
            get { return native && GetPara().wNumbering == PFN_ARABIC; }
            set
            {
                if (!native) return;
                PARAFORMAT2 pf = NewPara();
                pf.dwMask = PFM_NUMBERING | PFM_NUMBERINGSTART | PFM_NUMBERINGSTYLE | PFM_NUMBERINGTAB | PFM_OFFSET;
                if (value) { pf.wNumbering = PFN_ARABIC; pf.wNumberingStart = 1; pf.wNumberingStyle = PFNS_PERIOD; pf.wNumberingTab = 360; pf.dxOffset = 360; }
                SetPara(pf);
            }
        }

        /// <summary>Zeilenabstand als Vielfaches (1.0 = einfach).</summary>
        public double LineSpacing
        {
            get
            {
                if (!native) return 1.0;
                PARAFORMAT2 pf = GetPara();
                switch (pf.bLineSpacingRule)
                {
                    case 1: return 1.5;
                    case 2: return 2.0;
                    case 5: return pf.dyLineSpacing / 20.0;
                    default: return 1.0;
                }
            }
        }

        /// <summary>Abstand nach dem Absatz in Twips.</summary>
        public int SpaceAfter { get { return native ? GetPara().dySpaceAfter : 0; } }

        public void SetLineSpacing(double mult)
        {
            if (!native) return;
            PARAFORMAT2 pf = NewPara();
            pf.dwMask = PFM_LINESPACING;
            // Rule 5: dyLineSpacing / 20 lines; rule 0: single spacing.
            pf.bLineSpacingRule = (byte)(Math.Abs(mult - 1.0) < 0.01 ? 0 : 5);
            pf.dyLineSpacing = (int)Math.Round(mult * 20);
            SetPara(pf);
        }

        public void SetSpaceAfter(int twips)
        {
            if (!native) return;
            PARAFORMAT2 pf = NewPara();
            pf.dwMask = PFM_SPACEAFTER;
            pf.dySpaceAfter = twips;
            SetPara(pf);
        }

        static PARAFORMAT2 NewPara()
        {
            PARAFORMAT2 pf = new PARAFORMAT2 { rgxTabs = new int[32] };
            pf.cbSize = Marshal.SizeOf(pf);
            return pf;
        }

        PARAFORMAT2 GetPara()
        {
            PARAFORMAT2 pf = NewPara();
            return Send(EM_GETPARAFORMAT, pf, true);
        }

        void SetPara(PARAFORMAT2 pf) { Send(EM_SETPARAFORMAT, pf, false); }

        T Send<T>(int msg, T data, bool read) where T : struct
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            try
            {
                Marshal.StructureToPtr(data, p, false);
                NativeMethods.SendMessage(Handle, msg, IntPtr.Zero, p);
                return read ? (T)Marshal.PtrToStructure(p, typeof(T)) : data;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // ---- Seiten: RichEdits EM_FORMATRANGE, ohne RichEdit ein einfacher Umbruch ----

        /// <summary>
        /// Setzt eine Seite ab start (Ränder und Seite in 1/100 Zoll) und zeichnet sie mit render;
        /// liefert die erste Position, die nicht mehr auf der Seite steht.
        /// </summary>
        public int FormatRange(bool render, int start, Graphics g, Rectangle marginBounds, Rectangle pageBounds)
        {
            // Mono's PageSettings.Bounds is already the area inside the margins, with the margins as
            // its origin; a page handed in so is that area.
            if (!native) return LayoutPage(render, start, g, pageBounds.Location.IsEmpty ? marginBounds : pageBounds);
            FORMATRANGE fr = new FORMATRANGE { rc = Twips(marginBounds), rcPage = Twips(pageBounds), cpMin = start, cpMax = -1 };
            IntPtr hdc = g.GetHdc();
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(fr));
            try
            {
                fr.hdc = fr.hdcTarget = hdc;
                Marshal.StructureToPtr(fr, p, false);
                return NativeMethods.SendMessage(Handle, EM_FORMATRANGE, (IntPtr)(render ? 1 : 0), p).ToInt32();
            }
            finally { Marshal.FreeHGlobal(p); g.ReleaseHdc(hdc); }
        }

        /// <summary>Gibt RichEdits zwischengespeichertes Seitenlayout frei.</summary>
        public void EndFormat()
        {
            if (native) NativeMethods.SendMessage(Handle, EM_FORMATRANGE, IntPtr.Zero, IntPtr.Zero);
        }

        public int CountPages(Graphics g, Rectangle margins, Rectangle page)
        {
            return MeasurePageStarts(g, margins, page).Count;
        }

        /// <summary>Anfänge aller Seiten, beginnend mit 0.</summary>
        public List<int> MeasurePageStarts(Graphics g, Rectangle margins, Rectangle page)
        {
            var starts = new List<int> { 0 };
            try
            {
                int len = TextLength;
                for (int pos = 0; ;)
                {
                    int next = FormatRange(false, pos, g, margins, page);
                    if (next <= pos || next >= len) break;
                    starts.Add(pos = next);
                }
            }
            finally { EndFormat(); }
            return starts;
        }

        /// <summary>Ohne RichEdit: die Absätze von RawText in der Schrift der Box am Rand umbrochen.</summary>
        int LayoutPage(bool render, int start, Graphics g, Rectangle margins)
        {
            string text = RawText;
            int pos = start;
            // Measured on a bitmap of 100 dpi, where a pixel is 1/100 inch like the margins; drawn in
            // the page unit of g, which is 1/100 inch on a printer.
            using (Bitmap bmp = new Bitmap(1, 1))
            {
                bmp.SetResolution(100, 100);
                using (Graphics m = Graphics.FromImage(bmp))
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.Word })
                using (SolidBrush ink = new SolidBrush(ForeColor.IsEmpty || ForeColor == Color.White ? Color.Black : ForeColor))
                {
                    sf.FormatFlags &= ~StringFormatFlags.NoWrap;
                    float lineH = Font.GetHeight(m), y = margins.Top;
                    while (pos < text.Length)
                    {
                        if (y + lineH > margins.Bottom && y > margins.Top) break;   // page full
                        int end = text.IndexOf('\r', pos);
                        if (end < 0) end = text.Length;
                        int chars = 0, lines;
                        if (end > pos)
                        {
                            m.MeasureString(text.Substring(pos, end - pos), Font, new SizeF(margins.Width, lineH * 1.5f), sf, out chars, out lines);
                            chars = Math.Max(1, Math.Min(chars, end - pos));
                            if (render) g.DrawString(text.Substring(pos, chars).TrimEnd(), Font, ink, margins.Left, y, sf);
                        }
                        y += lineH;
                        pos += chars;
                        if (pos >= end) pos = end + 1;
                    }
                }
            }
            return Math.Min(pos, text.Length);
        }

        static RECT Twips(Rectangle r)
        {
            // 1/100 inch to twips: 1440 / 100 = 14.4.
            return new RECT { Left = (int)(r.Left * 14.4), Top = (int)(r.Top * 14.4), Right = (int)(r.Right * 14.4), Bottom = (int)(r.Bottom * 14.4) };
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct FORMATRANGE { public IntPtr hdc, hdcTarget; public RECT rc, rcPage; public int cpMin, cpMax; }

        [StructLayout(LayoutKind.Sequential)]
        struct GETTEXTEX { public int cb, flags, codepage; public IntPtr lpDefaultChar, lpUsedDefChar; }

        [StructLayout(LayoutKind.Sequential)]
        struct PARAFORMAT2
        {
            public int cbSize;
            public int dwMask;
            public short wNumbering, wEffects;
            public int dxStartIndent, dxRightIndent, dxOffset;
            public short wAlignment, cTabCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] rgxTabs;
            public int dySpaceBefore, dySpaceAfter, dyLineSpacing;
            public short sStyle;
            public byte bLineSpacingRule, bOutlineLevel;
            public short wShadingWeight, wShadingStyle, wNumberingStart, wNumberingStyle, wNumberingTab, wBorderSpace, wBorderWidth, wBorders;
        }
    }
}
