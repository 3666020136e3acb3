/*
 * Runs a full-text search over the main form's working folder, shows an About box, and computes
 * and displays word-level differences between two texts. SearchDialog collects up to 3000 files
 * with a fixed set of extensions from MainForm.Folder. It reads each file, skipping encrypted
 * .dornelia documents and files over 10 MiB, and lists one row per matching file with a hit count
 * and a snippet. A double-click hands the path and the query back to MainForm.OpenAndFind.
 * DiffEngine turns two texts into a merged list of DiffPart runs and renders them as RTF, and
 * DiffDialog shows that RTF and steps through the starts of the changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Dornelia {
    // ---------- In Dateien suchen (Volltextsuche über den Arbeitsordner) ----------
    class SearchDialog : Form {
        /// <summary>
        /// Owner form that supplies Folder, the theme and OpenAndFind; Folder is read again on
        /// every search, so a changed folder is picked up.
        /// </summary>
        readonly MainForm main;
        TextBox tb; CheckBox sub; ListView lv; Label status, where;
        /// <summary>
        /// Trimmed query of the latest search; the double-click uses this rather than the text box,
        /// so editing the box after a search still finds the term that produced the listed hits.
        /// </summary>
        string lastQuery;
        bool searching;   // a search is running; Enter or the button do not start another
        /// <summary>
        /// Number of files with at least one match in the last search; reset to 0 at the start of
        /// every search that actually runs.
        /// </summary>
        public int Hits;
        public SearchDialog(MainForm m) {
            main = m; Theme th = m.CurrentTheme;
            Text = L.T("In Dateien suchen") + " - Dil"; Size = new Size(800, 520);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F); Icon = Logo.AppIcon; ShowInTaskbar = false;
            BackColor = th.Back; ForeColor = th.Fore;
            Panel top = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(8, 6, 8, 4) };
            where = new Label { Dock = DockStyle.Top, Height = 20, AutoEllipsis = true };
            Panel row = new Panel { Dock = DockStyle.Fill };
            tb = new TextBox { Dock = DockStyle.Fill };
            sub = new CheckBox { Text = L.T("mit Unterordnern"), Checked = true, Dock = DockStyle.Right, Width = 140, Padding = new Padding(8, 0, 0, 0) };
            Button go = new Button { Text = L.T("Suchen"), Dock = DockStyle.Right, Width = 90 };
            // The Fill text box is added first because WinForms docks the last-added controls
            // first; the box then takes whatever width the right-docked checkbox and button leave.
            row.Controls.Add(tb); row.Controls.Add(sub); row.Controls.Add(go);
            top.Controls.Add(row); top.Controls.Add(where);
            lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
            lv.Columns.Add(L.T("Datei"), Ui.Px(190)); lv.Columns.Add(L.T("Fundstelle"), Ui.Px(400)); lv.Columns.Add(L.T("Ordner"), Ui.Px(180));
            status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0),
                Text = L.T("Suchbegriff eingeben und Enter drücken. Doppelklick auf einen Treffer öffnet die Datei.") };
            // The list view is added first for the same docking reason, so it fills the area left
            // between the top panel and the status label.
            Controls.Add(lv); Controls.Add(top); Controls.Add(status);
            th.Style(this);
            go.Click += (s, e) => Search();
            // SuppressKeyPress keeps the Enter key from being processed any further by the
            // single-line text box.
            tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } };
            // Tag holds the full file path set in Search.
            lv.DoubleClick += (s, e) => { if (lv.SelectedItems.Count > 0) main.OpenAndFind((string)lv.SelectedItems[0].Tag, lastQuery); };
            where.Text = L.T("Suche in:") + " " + main.Folder;
        }
        /// <summary>
        /// The dark title bar can only be applied once a native window handle exists, hence this
        /// override.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); NativeMethods.SetDarkTitle(Handle, main.CurrentTheme.Dark); }
        protected override void OnLoad(EventArgs e) { Ui.ScaleForm(this); base.OnLoad(e); }
        public string Query { get { return tb.Text; } set { tb.Text = value; } }
        public string StatusText { get { return status.Text; } }
        public void Search() {
            // Empty or whitespace-only queries do nothing. So do calls made while a search runs,
            // which can happen because Application.DoEvents below lets Enter or the button call
            // Search again.
            string q = tb.Text.Trim(); if (q.Length == 0 || searching) return;
            searching = true; lastQuery = q; lv.Items.Clear(); where.Text = L.T("Suche in:") + " " + main.Folder;
            status.Text = L.T("Suche läuft …"); Application.DoEvents();
            string[] exts = { ".dornelia", ".txt", ".md", ".log", ".csv" };
            var files = new List<string>();
            // Listing errors are swallowed; Collect adds straight into files, so anything gathered
            // before the failure is still searched.
            try { Collect(main.Folder, sub.Checked, exts, files); } catch { }
            int locked = 0, scanned = 0; Hits = 0;
            lv.BeginUpdate();
            foreach (string f in files) {
                // Every 25 files the progress is shown and messages are pumped; if the dialog was
                // closed meanwhile, the method returns at once without touching the remaining
                // files or the status.
                scanned++; if (scanned % 25 == 0) { status.Text = L.T("Suche läuft …") + " (" + scanned + " / " + files.Count + ")"; Application.DoEvents(); if (IsDisposed) return; }
                string text;
                try {
                    // Files above 10 × 1024 × 1024 = 10,485,760 bytes are skipped silently; they
                    // still count as searched but not as locked.
                    if (new FileInfo(f).Length > 10L * 1024 * 1024) continue;
                    if (f.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase)) {
                        // .dornelia files go through DorneliaFile.Read and encrypted ones are only
                        // counted; every other extension is read as plain text, and any read error
                        // skips the file.
                        DorneliaDoc d = DorneliaFile.Read(f); if (d.Encrypted) { locked++; continue; } text = d.Text;
                    } else text = File.ReadAllText(f);
                } catch { continue; }
                int at = text.IndexOf(q, StringComparison.OrdinalIgnoreCase); if (at < 0) continue;
                // Counts non-overlapping matches by resuming after the end of each one, capped at
                // 999. For example, "aaaa" with query "aa" finds positions 0 and 2, so count is 2,
                // not 3.
                int count = 0, p = at; while (p >= 0 && count < 999) { count++; p = text.IndexOf(q, p + q.Length, StringComparison.OrdinalIgnoreCase); }
                // The snippet window starts up to 40 characters before the first hit and spans the
                // query length plus 90, clipped at the text end. With a hit at 100 and a
                // 5-character query, a = 60 and 95 characters are taken, so the hit sits at offset
                // 40. Whitespace runs, including line breaks, become single spaces.
                int a = Math.Max(0, at - 40);
                string snippet = Regex.Replace(text.Substring(a, Math.Min(text.Length - a, q.Length + 90)), "\\s+", " ").Trim();
                if (a > 0) snippet = "…" + snippet;
                ListViewItem it = new ListViewItem(Path.GetFileName(f));
                it.SubItems.Add("(" + count + "×)  " + snippet);
                it.SubItems.Add(Path.GetDirectoryName(f));
                it.Tag = f; lv.Items.Add(it); Hits++;
            }
            // searching is cleared only here, after the whole list is built.
            lv.EndUpdate(); searching = false;
            // The searched count is the number of collected files, including those skipped for
            // size, encryption or read errors.
            string note = string.Format(L.T("{0} Datei(en) mit Treffern · {1} Datei(en) durchsucht"), Hits, files.Count);
            if (locked > 0) note += " · " + string.Format(L.T("{0} passwortgeschützte übersprungen"), locked);
            status.Text = note;
        }
        /// <summary>
        /// Depth-first collection that stops once 3000 files are gathered. The extension is
        /// lowercased, so ".TXT" matches too. Hidden or system subfolders are skipped, and an error
        /// in one subfolder only drops that branch. An error listing the starting folder itself
        /// reaches the catch in Search.
        /// </summary>
        static void Collect(string dir, bool recurse, string[] exts, List<string> res) {
            if (res.Count >= 3000) return;
            foreach (string f in Directory.GetFiles(dir)) if (exts.Contains(Path.GetExtension(f).ToLowerInvariant())) { res.Add(f); if (res.Count >= 3000) return; }
            if (!recurse) return;
            foreach (string sub in Directory.GetDirectories(dir)) {
                try {
                    FileAttributes a = new DirectoryInfo(sub).Attributes;
                    if ((a & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    Collect(sub, true, exts, res);
                } catch { }
            }
        }
    }

    // ---------- Über ----------
    class AboutDialog : DialogBase {
        public AboutDialog(MainForm main) : base(L.T("Über") + " Dil", 440, 250) {
            // Click counter captured by the handler, so it starts at zero each time the dialog is
            // opened.
            int clicks = 0;
            PictureBox logo = new PictureBox { Image = Logo.Draw(96), Location = new Point(24, 24), Size = new Size(96, 96), Cursor = Cursors.Hand };
            // Hartnäckiges Klicken aufs Logo (fünfmal) schaltet das Geheim-Menü frei.
            logo.Click += delegate {
                // Fires only on exactly the fifth click; later clicks pass 5 and never match
                // again, so the unlock runs at most once per dialog.
                if (++clicks != 5) return;
                main.UnlockSecret("logo"); main.ShowSecretMenu();
                Msg.Show(L.T("Geheim-Menü freigeschaltet!"));
            };
            Controls.Add(logo);
            Controls.Add(new Label { Text = AppInfo.Name, Font = new Font("Segoe UI", 20f, FontStyle.Bold), Location = new Point(136, 20), AutoSize = true });
            Controls.Add(new Label { Text = string.Format(L.T("Dateibrowser, Editor und Textprogramm für das .dornelia-Format (v{0})."), AppInfo.Version),
                Location = new Point(136, 64), Size = new Size(288, 36) });
            Lbl(L.T("Ein Programm von"), 136, 106);
            LinkLabel studio = new LinkLabel { Text = AppInfo.Studio, Location = new Point(136, 126), AutoSize = true };
            studio.LinkClicked += OnLink;
            Controls.Add(studio);
            // Lbl returns the label it adds, so its colour can be set in place; the count compares
            // found secrets with all known secret ids.
            Lbl(string.Format(L.T("Geheimnisse gefunden: {0} / {1}"), main.SecretStore.Found.Count, Secrets.Ids.Length), 136, 156).ForeColor = theme.Secret;
            // One button serves as both Accept and Cancel, so Enter and Esc both close the dialog
            // with OK.
            AcceptButton = CancelButton = Btn(L.T("OK"), 344, 206, 80, DialogResult.OK);
        }
        protected override void OnLoad(EventArgs e) {
            // Light themes get a white background; this is set after base.OnLoad has run.
            base.OnLoad(e); if (!theme.Dark) BackColor = Color.White;
        }
        /// <summary>
        /// Opens a fixed web page through MainForm.OpenUrl.
        /// </summary>
        static void OnLink(object s, LinkLabelLinkClickedEventArgs e) { MainForm.OpenUrl("https://www.vendor.example/"); }
    }

    // ---------- Änderungen hervorheben (Wort-Diff, eigener Algorithmus) ----------
    class DiffPart { public int Op; public string Text; public override string ToString() { return (Op < 0 ? "-" : Op > 0 ? "+" : "=") + Text; } }

    static class DiffEngine {
        /// <summary>
        /// The alternatives cover every character: a line break (CRLF as one token), a run of
        /// non-break whitespace, a word run, or any single other character. Joining the tokens
        /// therefore rebuilds the input; for example, "Hi,  you\n" gives "Hi", ",", "  ", "you",
        /// "\n".
        /// </summary>
        static readonly Regex TokenRx = new Regex("\\r\\n|\\r|\\n|[^\\S\\r\\n]+|\\w+|[^\\w\\s]");
        /// <summary>
        /// Upper bound on n × m for the unmatched middle; the direction table uses one byte per
        /// cell.
        /// </summary>
        const long MaxCells = 25000000L;

        public static List<string> Words(string s) {
            return TokenRx.Matches(s ?? "").Cast<Match>().Select(m => m.Value).ToList();
        }
        /// <summary>
        /// Splits into lines that keep their terminators; the pattern also matches empty at the
        /// end, and such empty matches are dropped. For example, "a\nb" gives "a\n", "b".
        /// </summary>
        static List<string> Lines(string s) {
            List<string> list = new List<string>();
            foreach (Match m in Regex.Matches(s ?? "", @"[^\r\n]*(\r\n|\r|\n|$)")) if (m.Length > 0) list.Add(m.Value);
            return list;
        }
        public static List<DiffPart> Diff(string oldText, string newText) {
            // Null counts as empty, and all line endings become \n, so CRLF-versus-LF differences
            // never show as changes.
            oldText = (oldText ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            newText = (newText ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            // Tries word tokens first, then whole lines when the word table exceeds MaxCells, and
            // finally replaces the whole text. In that last case Merge drops an empty side, so an
            // empty old text yields only an insert.
            List<DiffPart> r = Diff(Words(oldText), Words(newText));
            if (r != null) return r;
            r = Diff(Lines(oldText), Lines(newText));
            if (r != null) return r;
            return Merge(new List<DiffPart> { new DiffPart { Op = -1, Text = oldText }, new DiffPart { Op = +1, Text = newText } });
        }
        /// <summary>
        /// Word or line diff based on a longest-common-subsequence table; returns null when the
        /// middle part is too large.
        /// </summary>
        static List<DiffPart> Diff(List<string> a, List<string> b) {
            // gemeinsamen Anfang/Ende abschaelen, der Rest bestimmt die 25-Millionen-Grenze
            int pre = 0; while (pre < a.Count && pre < b.Count && a[pre] == b[pre]) pre++;
            // The suffix scan is bounded by Count − pre, so prefix and suffix never overlap. For
            // example, a = [x,y,z] and b = [x,z] give pre = 1, post = 1, n = 1, m = 0.
            int post = 0; while (post < a.Count - pre && post < b.Count - pre && a[a.Count - 1 - post] == b[b.Count - 1 - post]) post++;
            int n = a.Count - pre - post, m = b.Count - pre - post;
            if ((long)n * m > MaxCells) return null;
            List<DiffPart> r = new List<DiffPart>();
            for (int i = 0; i < pre; i++) r.Add(new DiffPart { Op = 0, Text = a[i] });
            // The full direction table is kept for backtracking, but only two rows of LCS lengths
            // are needed; index 0 of both rows is never written and stays 0 as the empty-prefix
            // column.
            byte[] dir = new byte[(long)n * m];
            int[] prev = new int[m + 1], cur = new int[m + 1];
            for (int i = 1; i <= n; i++) {
                for (int j = 1; j <= m; j++) {
                    long k = (long)(i - 1) * m + (j - 1);
                    // Equal tokens extend the diagonal (0). Otherwise the larger of up (1, skip a
                    // token = deletion) and left (2, skip b token = insertion) wins, and ties go
                    // up.
                    if (a[pre + i - 1] == b[pre + j - 1]) { cur[j] = prev[j - 1] + 1; dir[k] = 0; }
                    else if (prev[j] >= cur[j - 1]) { cur[j] = prev[j]; dir[k] = 1; }
                    else { cur[j] = cur[j - 1]; dir[k] = 2; }
                }
                int[] t = prev; prev = cur; cur = t;
            }
            // Backtracking
            List<DiffPart> mid = new List<DiffPart>();
            // Backtracks from the bottom-right cell, emitting parts in reverse; once one side is
            // used up, the rest of the other is all inserts or all deletes.
            int x = n, y = m;
            while (x > 0 || y > 0) {
                if (x == 0) { mid.Add(new DiffPart { Op = 1, Text = b[pre + --y] }); continue; }
                if (y == 0) { mid.Add(new DiffPart { Op = -1, Text = a[pre + --x] }); continue; }
                byte d = dir[(long)(x - 1) * m + (y - 1)];
                if (d == 0) { mid.Add(new DiffPart { Op = 0, Text = a[pre + x - 1] }); x--; y--; }
                else if (d == 1) mid.Add(new DiffPart { Op = -1, Text = a[pre + --x] });
                else mid.Add(new DiffPart { Op = 1, Text = b[pre + --y] });
            }
            // Reversal restores forward order before the common suffix, taken from a, is appended.
            mid.Reverse(); r.AddRange(mid);
            for (int i = a.Count - post; i < a.Count; i++) r.Add(new DiffPart { Op = 0, Text = a[i] });
            return Merge(r);
        }
        /// <summary>
        /// Drops empty parts and joins neighbours with the same Op, so consecutive output parts
        /// always differ in Op. New DiffPart objects are appended, so the input parts' Text stays
        /// unchanged.
        /// </summary>
        static List<DiffPart> Merge(List<DiffPart> parts) {
            List<DiffPart> r = new List<DiffPart>();
            foreach (DiffPart p in parts) {
                if (p.Text.Length == 0) continue;
                if (r.Count > 0 && r[r.Count - 1].Op == p.Op) r[r.Count - 1].Text += p.Text;
                else r.Add(new DiffPart { Op = p.Op, Text = p.Text });
            }
            return r;
        }
        /// <summary>
        /// Counts \w+ runs in the parts with the given Op; for example, an inserted "new text,"
        /// counts 2.
        /// </summary>
        public static int CountWords(List<DiffPart> parts, int op) {
            return parts.Where(p => p.Op == op).Sum(p => Regex.Matches(p.Text, @"\w+").Count);
        }
        /// <summary>
        /// Builds an RTF document with one font and a four-entry colour table. Inserts use
        /// highlight 1 and text colour 3; deletes use highlight 2, colour 4 and strikethrough. Each
        /// styled part is its own group, so its formatting ends with it.
        /// </summary>
        public static string Rtf(List<DiffPart> parts) {
            StringBuilder sb = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fswiss Calibri;}}");
            sb.Append("{\\colortbl ;\\red198\\green239\\blue206;\\red255\\green199\\blue206;\\red0\\green97\\blue0;\\red156\\green0\\blue6;}");
            sb.Append("\\f0\\fs22 ");
            foreach (DiffPart p in parts) {
                string t = Esc(p.Text);
                if (p.Op > 0) sb.Append("{\\highlight1\\cf3 ").Append(t).Append("}");
                else if (p.Op < 0) sb.Append("{\\highlight2\\cf4\\strike ").Append(t).Append("}");
                else sb.Append(t);
            }
            return sb.Append("}").ToString();
        }
        static string Esc(string s) {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\par\n");
                else if (c == '\r') { }
                else if (c == '\t') sb.Append("\\tab ");
                else if (c > 127) sb.Append("\\u").Append((int)(short)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    class DiffDialog : DialogBase {
        public DiffDialog(string title, string oldText, string newText)
            : base(title, 860, 600) {
                // Sizable with maximize allowed; the anchors below let the label, box and buttons
                // follow the window size.
                FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
                List<DiffPart> parts = DiffEngine.Diff(oldText, newText);
                int added = DiffEngine.CountWords(parts, +1), removed = DiffEngine.CountWords(parts, -1);
                // Shows "no differences" when every part is unchanged, which includes two empty
                // texts, since All is true for an empty list.
                Label info = new Label {
                    Location = new Point(12, 12), Size = new Size(836, 22),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Text = parts.All(p => p.Op == 0)
                        ? L.T("Keine Unterschiede – die Texte sind gleich.")
                        : string.Format(L.T("{0} Wörter neu (grün), {1} Wörter gelöscht (rot, durchgestrichen)"), added, removed)
                };
                DorneliaTextBox box = new DorneliaTextBox {
                    Location = new Point(12, 40), Size = new Size(836, 510), ReadOnly = true,
                    BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                Controls.AddRange(new Control[] { info, box });
                Button close = Btn(L.T("Schließen"), 732, 560, 116, DialogResult.Cancel);
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // DialogResult.None keeps this button from closing the dialog.
                Button next = Btn(L.T("Nächste Änderung"), 12, 560, 160, DialogResult.None);
                next.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                CancelButton = close;
                box.Rtf = DiffEngine.Rtf(parts);
                // Anfänge der Änderungen ermitteln (für „Nächste Änderung“)
                List<int> starts = new List<int>(); int at = 0;
                // Running character offset of each part, with every line break counted as one
                // character, matching the single \par written for each \n. Only the start of each
                // changed part is recorded, so an adjacent delete and insert give two stops.
                foreach (DiffPart p in parts) {
                    if (p.Op != 0) starts.Add(at);
                    at += p.Text.Replace("\r\n", "\n").Length;
                }
                // idx starts at −1 so the first click goes to change 0; disabling the button when
                // there are no changes also keeps the modulo below from dividing by zero.
                int idx = -1; next.Enabled = starts.Count > 0;
                // Cycles through the change starts and wraps around; the offset is clamped to the
                // box length, and a zero-length selection places the caret, which is scrolled into
                // view.
                next.Click += delegate { idx = (idx + 1) % starts.Count; box.Select(Math.Min(starts[idx], box.TextLength), 0); box.ScrollToCaret(); box.Focus(); };
                // On first display, jumps to the first change automatically.
                Shown += delegate { if (starts.Count > 0) next.PerformClick(); };
            }
    }
}
