/*
 * Handles a rich-text editor's margin comments, table of contents, footnotes and page view, plus a
 * few update and install checks. Comments store a quoted span and its position. TrackComments
 * re-anchors them after edits, and RefreshCommentMarks pushes the live ones to the text box and
 * the side list. The table of contents and the footnote block are paragraphs found by their exact
 * titles and rewritten in place from the current headings and note markers. RefreshAutoParts ties
 * these together while the user types. Page numbers come from MeasurePages, which lays the text
 * out on A4 paper with the configured margin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Dornelia
{
    internal partial class MainForm : Form
    {
        internal void AddComment()
        {
            // Works on the current editor only. With no selection, the range is widened to the run
            // of letters and digits around the caret, so a caret in the middle of "Haus" selects
            // all four letters.
            int a = rtb.SelectionStart, len = rtb.SelectionLength;
            string raw = rtb.RawText;
            if (len == 0)
            {
                // Ohne Markierung gilt das Wort unter dem Cursor.
                int s = a, e = a;
                while (s > 0 && char.IsLetterOrDigit(raw[s - 1])) s--;
                while (e < raw.Length && char.IsLetterOrDigit(raw[e])) e++;
                a = s;
                len = e - s;
            }
            if (len == 0)
            {
                Msg.Show(L.T("Markiere zuerst den Text, zu dem der Kommentar gehört."), MessageBoxIcon.Information, MessageBoxButtons.OK);
                return;
            }
            // The stored quote is capped at 300 characters. TrackComments and the marks use
            // Quote.Length, so a longer selection is anchored only by its first 300 characters.
            len = Math.Min(len, 300);
            string quote = raw.Substring(a, len);
            string text = Msg.Input(L.T("Dein Kommentar:"), "Dil - " + L.T("Kommentar hinzufügen"), "");
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
            cur.Comments.Add(new Comment
            {
                Text = text.Trim(), Quote = quote, Pos = a, Author = Environment.UserName,
                Created = DateTime.Now.ToString("o")
            });
            // The list is kept ordered by position, so the side list and the index passed to
            // GoToComment, EditComment and DeleteComment follow document order.
            cur.Comments.Sort((x, y) => x.Pos.CompareTo(y.Pos));
            MarkDirty(cur); RefreshCommentMarks(cur);
            ShowSide("comments");
        }

        internal void RefreshCommentMarks(Doc d)
        {
            // Orphaned comments get no mark in the text. Each mark is a two-element array: start
            // position and quote length.
            d.Box.CommentMarks = d.Comments.Where(c => !c.Orphan).Select(c => new[] { c.Pos, c.Quote.Length }).ToList();
            d.Box.Invalidate();
            // Only the active document feeds the side list; marks for background documents are
            // still updated.
            if (d == cur) RefreshCommentList();
        }

        // Verankert Kommentare neu: Die Fundstelle wird gesucht; ist sie nicht mehr vorhanden,
        // gilt der Kommentar als veraltet.
        internal void TrackComments(Doc d)
        {
            if (d.Comments.Count == 0) return;
            string raw = d.Box.RawText;
            foreach (Comment c in d.Comments)
            {
                // A comment with an empty quote can never be found again, so it is marked orphaned
                // straight away.
                if (c.Quote.Length == 0) { c.Orphan = true; continue; }
                // Fast path: the quote is still at its stored position, compared ordinally, so the
                // comment is kept as it is.
                if (c.Pos >= 0 && c.Pos + c.Quote.Length <= raw.Length && string.CompareOrdinal(raw, c.Pos, c.Quote, 0, c.Quote.Length) == 0)
                {
                    c.Orphan = false; continue;
                }
                // Fundstelle verschoben – nächstgelegenes Vorkommen der selben Textstelle suchen.
                int best = -1, bestD = int.MaxValue;
                // Every occurrence is scanned and the one nearest the old position wins. For a
                // quote stored at 100 and now found at 40 and 130, the distances are 60 and 30, so
                // 130 is chosen.
                for (int i = raw.IndexOf(c.Quote, StringComparison.Ordinal); i >= 0; i = raw.IndexOf(c.Quote, i + 1, StringComparison.Ordinal))
                {
                    int dd = Math.Abs(i - c.Pos);
                    if (dd < bestD) { best = i; bestD = dd; }
                }
                if (best >= 0) { c.Pos = best; c.Orphan = false; } else c.Orphan = true;
            }
            // Re-sorting is needed because relocated comments can change their order.
            d.Comments.Sort((x, y) => x.Pos.CompareTo(y.Pos));
            RefreshCommentMarks(d);
        }

        void CommentListResized()
        {
            Size cs = commentList.ClientSize;
            // Item heights depend on the list width, so items are rebuilt only when the width
            // really changes. BeginInvoke defers the rebuild until the resize handling has
            // finished.
            if (cs.Width == commentListWidth) return;
            commentListWidth = commentList.ClientSize.Width;
            if (IsHandleCreated) BeginInvoke((Action)RefreshCommentList);
        }

        void RefreshCommentList()
        {
            // refreshingComments stops a nested call, for example one triggered while items are
            // being re-added, from clearing the list again mid-fill.
            if (commentList == null || cur == null || refreshingComments) return;
            refreshingComments = true;
            try
            {
                commentList.BeginUpdate();
                commentList.Items.Clear();
                foreach (Comment c in cur.Comments) commentList.Items.Add(c);
                commentList.EndUpdate();
                btnSideComments.Text = L.T("Kommentare") + (cur.Comments.Count > 0 ? " (" + cur.Comments.Count + ")" : "");
                // The empty-state hint shows only while the comments panel is the open side panel.
                commentEmpty.Visible = sideMode == "comments" && cur.Comments.Count == 0;
            }
            finally { refreshingComments = false; }
        }

        void MeasureComment(object sender, MeasureItemEventArgs e)
        {
            // Text is measured at the list's current width minus padding, with a floor of 80
            // scaled pixels. A 44-pixel allowance covers the quote line, the author line and the
            // margins. The result is capped at 255 because list item heights cannot go above that.
            if (e.Index < 0 || e.Index >= commentList.Items.Count) { e.ItemHeight = Ui.Px(40); return; }
            Comment c = (Comment)commentList.Items[e.Index];
            int w = Math.Max(Ui.Px(80), commentList.ClientSize.Width - Ui.Px(16));
            using (Font f = new Font("Segoe UI", 9f))
            {
                Size sz = TextRenderer.MeasureText(e.Graphics, c.Text, f, new Size(w, 2000), TextFormatFlags.WordBreak);
                e.ItemHeight = Math.Min(255, sz.Height + Ui.Px(44));
            }
        }

        void DrawComment(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= commentList.Items.Count) return;
            Comment c = (Comment)commentList.Items[e.Index];
            Theme th = CurrentTheme;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            Rectangle b = e.Bounds;
            // The selected background uses a warm tint that matches the orange marker bar, in a
            // dark or light variant depending on the theme.
            using (SolidBrush back = new SolidBrush(sel ? (th.Dark ? Color.FromArgb(70, 55, 30) : Color.FromArgb(255, 240, 215)) : commentList.BackColor))
                e.Graphics.FillRectangle(back, b);
            using (SolidBrush bar = new SolidBrush(c.Orphan ? Color.Gray : Color.FromArgb(235, 140, 30)))
                e.Graphics.FillRectangle(bar, b.X + Ui.Px(3), b.Y + Ui.Px(4), Ui.Px(3), b.Height - Ui.Px(8));
            int lx = b.X + Ui.Px(12), w = b.Width - Ui.Px(16);
            // Line breaks in the quote are flattened to spaces so it fits the single-line slot. An
            // orphan shows a "text deleted" label instead of the quote.
            string quote = c.Orphan ? L.T("(Textstelle gelöscht)") : "„" + c.Quote.Replace('\r', ' ').Replace('\n', ' ') + "“";
            using (Font qf = new Font("Segoe UI", 8.5f, FontStyle.Italic))
            using (Font tf = new Font("Segoe UI", 9f))
            using (Font af = new Font("Segoe UI", 7.5f))
            {
                TextRenderer.DrawText(e.Graphics, quote, qf, new Rectangle(lx, b.Y + Ui.Px(4), w, Ui.Px(16)),
                    th.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                // The comment body gets everything between the quote row (top 21 pixels) and the
                // author row (bottom 17 pixels), and is cut off with an ellipsis if too long.
                TextRenderer.DrawText(e.Graphics, c.Text, tf, new Rectangle(lx, b.Y + Ui.Px(21), w, b.Height - Ui.Px(38)),
                    th.Fore, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics, c.Author + " · " + Util.FormatDate(c.Created), af,
                    new Rectangle(lx, b.Bottom - Ui.Px(17), w, Ui.Px(14)),
                    th.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
            using (Pen sep = new Pen(th.Dark ? Color.FromArgb(60, 60, 64) : Color.FromArgb(225, 228, 234)))
                e.Graphics.DrawLine(sep, b.Left, b.Bottom - 1, b.Right, b.Bottom - 1);
        }

        internal void GoToComment(int index)
        {
            if (index < 0 || index >= cur.Comments.Count) return;
            Comment c = cur.Comments[index];
            // Orphans and quotes that would run past the end of the text are ignored, so Select
            // never gets an out-of-range span.
            if (c.Orphan || c.Pos + c.Quote.Length > rtb.TextLength) return;
            rtb.Select(c.Pos, c.Quote.Length);
            rtb.ScrollToCaret();
        }

        void EditComment(int index)
        {
            if (index < 0 || index >= cur.Comments.Count) return;
            Comment c = cur.Comments[index];
            string t = Msg.Input(L.T("Dein Kommentar:"), "Dil - " + L.T("Kommentar bearbeiten"), c.Text);
            // A cancelled dialog, an empty result or unchanged text leaves the comment and the
            // dirty flag alone. Whitespace-only input passes this check and stores an empty text.
            if (string.IsNullOrEmpty(t) || t.Trim() == c.Text) return;
            c.Text = t.Trim(); MarkDirty(cur); RefreshCommentList();
        }

        internal void DeleteComment(int index)
        {
            if (index < 0 || index >= cur.Comments.Count) return;
            cur.Comments.RemoveAt(index);
            // Deleting changes the marks as well as the list, so RefreshCommentMarks is used
            // rather than only RefreshCommentList.
            MarkDirty(cur); RefreshCommentMarks(cur);
        }

        internal List<Dictionary<string, object>> CommentsJson(Doc d)
        {
            return d.Comments.Select(c => c.ToJson()).ToList();
        }

        internal void TogglePageView()
        {
            // The setting is saved before the documents are updated, so it persists even if a
            // later step fails.
            S.PageView = !S.PageView;
            mPageView.Checked = S.PageView;
            S.Save();
            foreach (Doc d in AllDocs())
            {
                UpdateFocusPadding(d);
                // With page view off, page starts are cleared so no page breaks are drawn. When it
                // is turned on, only the active editor is measured right away, through
                // RecalcPages.
                if (!S.PageView) { d.Box.PageStarts.Clear(); d.Box.Invalidate(); }
            }
            if (S.PageView) RecalcPages();
            UpdateStatus();
        }

        // Breite der Seite in Bildschirmpunkten.
        int PaperWidth(Doc d)
        {
            // Uses A4 width, 210 mm, minus both margins, converted from mm to 96-dpi pixels and
            // scaled by DPI and zoom. With a 25 mm margin at scale 1 and zoom 1, that is 160 mm,
            // about 604 pixels, plus 28 pixels.
            double paperW = 210 - 2 * S.MarginMm;
            return (int)(paperW / 25.4 * 96 * Ui.Scale * d.Box.ZoomFactor) + Ui.Px(28);
        }

        internal void RecalcPages()
        {
            // Nothing is measured while page view is off or before the editor exists.
            if (!S.PageView || rtb == null)
            {
                return;
            }
            DorneliaTextBox b = rtb;
            b.PageStarts = MeasurePages(b);
            b.PageLabel = L.T("Seite {0}");
            b.Invalidate();
            UpdateStatus();
        }

        // Berechnet die Anfänge der Druckseiten für eine Textbox.
        internal List<int> MeasurePages(DorneliaTextBox b)
        {
            // With a 25 mm margin this gives 25 / 25.4 * 100 = 98.4, rounded to 98.
            int m = (int)Math.Round(S.MarginMm / 25.4 * 100);          // Rand in Hundertstel-Zoll
            // The fallback bounds are A4 in hundredths of an inch (8.27 × 11.69 in). They are used
            // if the printer settings cannot be read.
            Rectangle bounds = new Rectangle(0, 0, 827, 1169);
            Rectangle margins = new Rectangle(m, m, bounds.Width - 2 * m, bounds.Height - 2 * m);
            try
            {
                using (PrintDocument pd = new PrintDocument())
                {
                    pd.DefaultPageSettings.Margins = new Margins(m, m, m, m);
                    // Orientation follows the print setting, so page breaks match what printing
                    // would produce.
                    pd.DefaultPageSettings.Landscape = printLandscape;
                    PageSettings ps = pd.DefaultPageSettings;
                    bounds = ps.Bounds;
                    margins = new Rectangle(m, m, bounds.Width - 2 * m, bounds.Height - 2 * m);
                    // A measurement graphics object from the printer gives the printer's own
                    // layout. If no printer is available, the screen graphics of the box are used
                    // with the same margins.
                    using (Graphics g = pd.PrinterSettings.CreateMeasurementGraphics(ps))
                    {
                        return b.MeasurePageStarts(g, margins, bounds);
                    }
                }
            }
            catch
            {
                try
                {
                    using (Graphics g = b.CreateGraphics())
                    {
                        return b.MeasurePageStarts(g, margins, bounds);
                    }
                }
                catch
                {
                    // Last resort: a single page starting at 0, so page counts still come out as
                    // at least 1.
                    return new List<int> { 0 };
                }
            }
        }

        internal int CurrentPage(out int pages)
        {
            List<int> ps = rtb.PageStarts;
            pages = Math.Max(1, ps.Count);
            int caret = rtb.SelectionStart;
            int cur = 1;
            // The page is one plus the number of later page starts at or before the caret. With
            // starts [0, 1200, 2500] and the caret at 1500, the page is 2.
            for (int i = 1; i < ps.Count; i++) if (caret >= ps[i]) cur = i + 1;
            return cur;
        }

        internal void SetLineSpacing(double mult)
        {
            rtb.SetLineSpacing(mult);
            MarkDirty(cur); UpdateFormatButtons();
            // Restarting pageTimer pushes its next tick back, so several quick formatting changes
            // lead to a single tick.
            pageTimer.Stop(); pageTimer.Start();
        }

        internal void SetSpaceAfter(int twips)
        {
            rtb.SetSpaceAfter(twips);
            MarkDirty(cur); UpdateFormatButtons();
            pageTimer.Stop(); pageTimer.Start();
        }

        internal void ToggleNumbering()
        {
            bool on = !rtb.Numbered;
            // Bullets are switched off before numbering is switched on, so a paragraph never has
            // both.
            if (on && rtb.SelectionBullet) rtb.SelectionBullet = false;
            rtb.Numbered = on;
            MarkDirty(cur); UpdateFormatButtons();
        }

        static bool TrustedUrl(string url)
        {
            Uri u;
            // Accepts only absolute https URLs whose host is the fixed domain itself or a
            // subdomain of it. Plain http or any other host gives false.
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == "https"
                && (u.Host == "vendor.example" || u.Host.EndsWith(".vendor.example"));
        }

        // Prüft, ob das Programm aus dem Installationsverzeichnis gestartet wurde.
        internal static bool IsInstalledCopy()
        {
            string inst = InstallHelper.InstalledDir();
            if (inst == null) return false;
            // Trailing backslashes are trimmed on both sides and the comparison ignores case, so
            // "C:\App\" and "c:\app" count as the same folder.
            string dir = Path.GetDirectoryName(Application.ExecutablePath).TrimEnd('\\');
            return string.Equals(dir, inst.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // Prüft eine heruntergeladene Datei gegen die erwartete Prüfsumme.
        internal static bool VerifySha256(string file, string expected)
        {
            // An empty expected value always fails, so a download without a published checksum is
            // never accepted.
            if (string.IsNullOrEmpty(expected)) return false;   // ohne Prüfsumme ungültig
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
            {
                // The hash is formatted as uppercase hex without dashes and compared ignoring
                // case, with surrounding whitespace trimmed from the expected value.
                string got = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                return got.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        static int FindParagraph(string raw, string[] titles, bool last)
        {
            int best = -1;
            foreach (string t in titles)
            {
                // A match counts only if it is a whole paragraph, with a '\r' or the text edge on
                // both sides.
                for (int i = 0; (i = raw.IndexOf(t, i, StringComparison.Ordinal)) >= 0; i += t.Length)
                {
                    int e = i + t.Length;
                    if ((i == 0 || raw[i - 1] == '\r') && (e == raw.Length || raw[e] == '\r'))
                    {
                        // With last set, the latest whole-paragraph hit over all titles is kept.
                        // Otherwise the earliest is kept, and the search for each title stops at
                        // its first hit.
                        if (best < 0 || (last ? i > best : i < best))
                            best = i;
                        if (!last) break;
                    }
                }
            }
            return best;
        }

        static int LineEnd(string raw, int from)
        {
            int i = raw.IndexOf('\r', from);
            return i < 0 ? raw.Length : i;
        }

        // Maskiert Text für die Verwendung in RTF.
        static string RtfText(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '{' || c == '}') b.Append('\\').Append(c);
                else if (c == '\t') b.Append("\\tab ");
                else if (c <= 127) b.Append(c);
                else b.Append("\\u").Append((short)c).Append('?');
            }
            return b.ToString();
        }

        static bool FindToc(string raw, out int start, out int end)
        {
            start = FindParagraph(raw, TocTitles, false);
            end = -1;
            if (start < 0) return false;
            // The table runs from its title line through the following non-empty lines. An empty
            // line, which is two '\r' in a row, ends it, and end is the position of the last
            // entry's line break.
            end = LineEnd(raw, start);
            // Einträge bis zur nächsten leeren Zeile
            for (int i = end + 1; i < raw.Length && raw[i] != '\r'; i = end + 1) end = LineEnd(raw, i);
            return true;
        }

        List<TocEntry> TocEntries(DorneliaTextBox b, string raw, int tocStart, int tocEnd)
        {
            List<TocEntry> list = new List<TocEntry>();
            foreach (Para p in RtfReader.Parse(b.Rtf).AllParas())
            {
                int lvl = p.HeadingLevel;
                string t = p.PlainText.Trim();
                // Only heading paragraphs are listed, and headings that are themselves a
                // table-of-contents or footnotes title are left out.
                if (lvl >= 1 && !TocTitles.Contains(t) && !NoteTitles.Contains(t))
                    list.Add(new TocEntry { Level = lvl, Text = t });
            }
            int pos = 0;
            foreach (TocEntry e in list)
            {
                int i = pos;
                // Headings are searched in document order, each search starting after the previous
                // match. This way repeated heading texts map to successive places. Hits inside the
                // table itself or not at a paragraph start are skipped.
                for (; (i = raw.IndexOf(e.Text, i, StringComparison.Ordinal)) >= 0; i += e.Text.Length)
                {
                    bool inToc = tocStart >= 0 && i >= tocStart && i <= tocEnd;
                    bool atParaStart = i == 0 || raw[i - 1] == '\r';
                    if (!inToc && atParaStart) break;   // gefunden
                }
                // If no valid place is found, Pos stays unset and pos does not move.
                if (i >= 0) { e.Pos = i; pos = i + e.Text.Length; }
            }
            return list;
        }

        // Tabstopp für die Seitenzahl am rechten Rand (in Twips).
        int TabStopTw { get { return (int)((210 - 2 * S.MarginMm) * 56.7) - 120; } }
        string TocTitle { get { return L.T("Inhaltsverzeichnis"); } }

        string TocRtf(List<TocEntry> list, bool trailingEmpty)
        {
            StringBuilder sb = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fswiss Calibri;}}{\\colortbl ;\\red30\\green90\\blue200;}");
            sb.Append("\\pard\\sa120\\f0\\fs28\\b\\cf1 ").Append(RtfText(TocTitle)).Append("\\cf0\\b0");
            foreach (TocEntry e in list)
            {
                // Each level indents by 400 twips (level 2 gets 400, level 3 gets 800). The
                // right-aligned tab with a dot leader places the page number at the margin.
                sb.Append("\\par\\pard\\li").Append((e.Level - 1) * 400).Append("\\tqr\\tldot\\tx").Append(TabStopTw).Append("\\f0\\fs24");
                sb.Append(e.Level == 1 ? "\\b " : " ").Append(RtfText(e.Text)).Append("\\tab ").Append(e.Page).Append(e.Level == 1 ? "\\b0" : "");
            }
            // The trailing empty paragraph separates a newly inserted table from the following
            // text, which FindToc relies on to find where the table ends.
            if (trailingEmpty) sb.Append("\\par\\pard\\f0\\fs24\\par");
            sb.Append("}");
            return sb.ToString();
        }

        string TocPlain(List<TocEntry> list)
        {
            // Builds the text that TocRtf would produce as it appears in RawText. UpdateToc
            // compares against this to skip rewriting an unchanged table.
            StringBuilder sb = new StringBuilder(TocTitle);
            foreach (TocEntry e in list) sb.Append('\r').Append(e.Text).Append('\t').Append(e.Page);
            return sb.ToString();
        }

        void FillPages(DorneliaTextBox b, List<TocEntry> list)
        {
            List<int> ps = MeasurePages(b);
            foreach (TocEntry e in list)
            {
                e.Page = 1;
                // Uses the same rule as CurrentPage: page one plus the number of later page starts
                // at or before the heading's position.
                for (int i = 1; i < ps.Count; i++) if (e.Pos >= ps[i]) e.Page = i + 1;
            }
        }

        internal bool UpdateToc(DorneliaTextBox b, bool force)
        {
            bool changed = false;
            // Seitenumbrüche und neue Seitenzahlen können längere Zeilen erzeugen – Messen und
            // Einsetzen so lange wiederholen, bis das Verzeichnis zu den Seiten passt.
            for (int pass = 0; pass < 3; pass++)
            {
                string raw = b.RawText;
                int ts, te;
                if (!FindToc(raw, out ts, out te)) return changed;
                // Unless forced, the table is left alone if any entry line no longer matches
                // TocLineRx, so manual edits to it are kept.
                if (!force && raw.Substring(ts, te - ts).Split('\r').Skip(1).Any(l => !TocLineRx.IsMatch(l)))
                    return changed;                       // wurde bearbeitet – nicht überschreiben
                List<TocEntry> list = TocEntries(b, raw, ts, te);
                if (list.Count == 0) return changed;
                FillPages(b, list);
                if (raw.Substring(ts, te - ts) == TocPlain(list)) return changed;
                // The table span is replaced as RTF. ReplaceKeepingCaret moves the user's caret by
                // the change in length.
                ReplaceKeepingCaret(b, ts, te, delegate { b.SelectedRtf = TocRtf(list, false); });
                changed = true;
            }
            return changed;
        }

        void ReplaceKeepingCaret(DorneliaTextBox b, int start, int end, Action replace)
        {
            int caret = b.SelectionStart, selLen = b.SelectionLength, oldLen = b.TextLength;
            b.Select(start, end - start);
            replace();
            int newLen = b.TextLength;
            int delta = newLen - oldLen;
            // A caret after the replaced span moves by the length change: caret 500 with span
            // 100–300 growing by 40 ends at 540. A caret inside the span collapses to its start. A
            // caret before it stays.
            if (caret >= end) caret += delta;
            else if (caret > start) { caret = start; selLen = 0; }
            b.Select(Math.Max(0, Math.Min(caret, b.TextLength)), selLen);
        }

        internal void InsertToc()
        {
            string raw = rtb.RawText;
            int ts, te;
            if (FindToc(raw, out ts, out te))
            {
                // If a table already exists, it is refreshed even when it was edited by hand, and
                // the view scrolls to it.
                UpdateToc(rtb, true);
                rtb.Select(ts, 0);
                rtb.ScrollToCaret();
                return;
            }
            List<TocEntry> list = TocEntries(rtb, raw, -1, -1);
            if (list.Count == 0)
            {
                Msg.Show(L.T("Es gibt noch keine Überschriften. Nutze die Formatvorlagen Überschrift 1–3."),
                    MessageBoxIcon.Information, MessageBoxButtons.OK);
                return;
            }
            int p = rtb.SelectionStart;
            // A line break is inserted first so the table starts on its own paragraph.
            if (p > 0 && rtb.GetRange(p - 1, p) != "\r") rtb.SelectedText = "\n";
            rtb.SelectedRtf = TocRtf(list, true);
            // After insertion the page numbers are filled in by a forced update, because the table
            // itself shifts text onto later pages.
            UpdateToc(rtb, true);
        }

        internal static string Sup(int n)
        {
            StringBuilder b = new StringBuilder();
            // Each decimal digit is mapped through SupDigits, so 12 becomes the entries for '1'
            // and '2'.
            foreach (char c in n.ToString()) b.Append(SupDigits[c - '0']);
            return b.ToString();
        }

        static int UnSup(string s)
        {
            int n = 0;
            foreach (char c in s)
            {
                // Reading stops at the first character not in SupDigits. An empty or non-matching
                // string gives 0.
                int i = SupDigits.IndexOf(c);
                if (i < 0) break;
                n = n * 10 + i;
            }
            return n;
        }

        string NoteTitle { get { return L.T("Fußnoten"); } }

        // Fußnotenbereich = letzter Absatz, der exakt „Fußnoten“ lautet.
        // notes gefüllt = vorhandene Texte sammeln (Reihenfolge der Nummern im Bereich)
        static bool FindNotes(string raw, out int start, out int end, Dictionary<int, string> notes)
        {
            start = FindParagraph(raw, NoteTitles, true);
            end = -1;
            if (start < 0) return false;
            end = LineEnd(raw, start);
            // Entries are read line by line until a line fails EntryRx, and end moves to the last
            // matching line. When notes is given, only the first text seen for each number is
            // kept.
            for (int i = end + 1; i < raw.Length; i = end + 1)
            {
                int lineEnd = LineEnd(raw, i);
                Match m = EntryRx.Match(raw.Substring(i, lineEnd - i));
                if (!m.Success) break;
                int n = UnSup(m.Groups[1].Value);
                if (notes != null && !notes.ContainsKey(n)) notes[n] = m.Groups[2].Value;
                end = lineEnd;
                i = lineEnd + 1;
            }
            return true;
        }

        // Nummern in Text und Fußnotenverzeichnis fortlaufend halten; neue Fußnote bei insertAt einfügen.
        // Liefert die Einfügestelle der neuen Fußnote im Text oder -1.
        internal int RenumberNotes(DorneliaTextBox b, int insertAt, string newText)
        {
            string raw = b.RawText;
            Dictionary<int, string> notes = new Dictionary<int, string>();
            int nStart, nEnd;
            bool has = FindNotes(raw, out nStart, out nEnd, notes);
            // Markers are counted only in the body before the footnote block, so the numbers
            // inside the block are not read as markers.
            int textEnd = has ? nStart : raw.Length;
            List<Match> marks = MarkerRx.Matches(raw.Substring(0, textEnd)).Cast<Match>().ToList();
            // With no markers and nothing to insert, the block is left as it is.
            if (marks.Count == 0 && insertAt < 0) return -1;

            // Neuer Stand je Position: vorhandene Texte, neue an ihrer Stelle
            List<string> texts = marks.Select(mm => { string t; return notes.TryGetValue(UnSup(mm.Value), out t) ? t : ""; }).ToList();
            int idx = insertAt < 0 ? -1 : marks.Count(mm => mm.Index < insertAt);
            if (idx >= 0) texts.Insert(idx, newText);
            StringBuilder block = new StringBuilder(NoteTitle);
            for (int i = 0; i < texts.Count; i++) block.Append('\r').Append(Sup(i + 1)).Append(' ').Append(texts[i]);

            bool textsOk = true;                                // marks already numbered in order
            for (int i = 0; i < marks.Count; i++) if (UnSup(marks[i].Value) != i + 1) textsOk = false;
            // Returns early only if markers are already numbered 1..n in order and the block text
            // already matches exactly.
            if (idx < 0 && has && textsOk && raw.Substring(nStart, nEnd - nStart) == block.ToString())
                return -1;                                      // nothing to do

            // Textfarbe der Fußnoten: Zeichen vor der Einfügestelle bzw. vor dem Fußnotenbereich
            int caret = b.SelectionStart, selLen = b.SelectionLength;
            Color refColor = Color.Empty;
            // The notes take the colour of the character before the insertion point or before the
            // notes area. With fewer than two characters of body text, no colour is applied.
            if (textEnd > 1) { b.Select(Math.Max(0, (idx >= 0 ? insertAt : textEnd) - 1), 1); refColor = b.SelectionColor; }

            int nEnd0;
            if (has) { b.Select(nStart, nEnd - nStart); nEnd0 = nStart; }
            else
            {
                b.Select(b.TextLength, 0);
                // A missing block is appended after one or two line breaks, so that it starts on
                // its own paragraph after an empty line unless the text already ends with a break
                // or is empty.
                b.SelectedText = (raw.EndsWith("\r") || raw.Length == 0) ? "\n" : "\n\n";
                nEnd0 = b.TextLength;
            }
            // RawText is searched for '\r', but the block is inserted with '\n' as its line
            // separator.
            b.SelectedText = block.ToString().Replace('\r', '\n');
            // The block lies after all markers, so replacing it leaves the marker indexes taken
            // from raw still valid.
            FormatNotes(b, nEnd0, block.Length, refColor);

            // Nummern im Text von hinten nach vorn ersetzen, damit die Positionen gültig bleiben.
            List<Tuple<int, int, string>> ops = new List<Tuple<int, int, string>>();
            int num = 0;
            // Operations are listed in text order, with the new marker before the existing marker
            // at the same rank, and numbers are given out consecutively.
            for (int i = 0; i <= marks.Count; i++)
            {
                if (i == idx) ops.Add(Tuple.Create(insertAt, 0, Sup(++num) + NoteEnd));
                if (i < marks.Count) ops.Add(Tuple.Create(marks[i].Index, marks[i].Length, Sup(++num) + NoteEnd));
            }
            int newCaret = -1, shift = 0;
            foreach (Tuple<int, int, string> t in ops.AsEnumerable().Reverse())
            {
                // Applying in reverse keeps the earlier indexes valid. Markers that already hold
                // the right text are not rewritten.
                if (t.Item2 > 0 && raw.Substring(t.Item1, t.Item2) == t.Item3) continue;
                b.Select(t.Item1, t.Item2); b.SelectedText = t.Item3;
            }
            foreach (Tuple<int, int, string> t in ops)
            {
                // The new caret sits right after the inserted marker, shifted by the length
                // changes of all earlier markers.
                if (t.Item2 == 0) { newCaret = t.Item1 + shift + t.Item3.Length; break; }
                shift += t.Item3.Length - t.Item2;
            }
            if (newCaret >= 0) b.Select(newCaret, 0);
            else b.Select(Math.Min(caret, b.TextLength), selLen);
            return newCaret;
        }

        void FormatNotes(DorneliaTextBox b, int at, int length, Color textColor)
        {
            string ff = defaultFont != null ? defaultFont.FontFamily.Name : "Calibri";
            int titleLen = NoteTitle.Length;
            // The title is set bold 13 pt in the heading blue. The entries after the title's line
            // break, the +1, are set to 10 pt in the reference colour if there is one.
            b.Select(at, titleLen);
            b.SelectionFont = new Font(ff, 13, FontStyle.Bold);
            b.SelectionColor = Color.FromArgb(30, 90, 200);
            if (length > titleLen + 1)
            {
                b.Select(at + titleLen + 1, length - titleLen - 1);
                b.SelectionFont = new Font(ff, 10, FontStyle.Regular);
                if (!textColor.IsEmpty) b.SelectionColor = textColor;
            }
        }

        internal void InsertFootnote()
        {
            if (rtb.ReadOnly) return;
            string text = Msg.Input(L.T("Text der Fußnote:"), "Dil - " + L.T("Fußnote"), "");
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
            // The note goes after the selection end, so it follows the selected text.
            int pos = rtb.SelectionStart + rtb.SelectionLength;
            int ns, ne;
            // Footnotes may only be inserted in the body. A position at or past the start of the
            // notes area is refused.
            if (FindNotes(rtb.RawText, out ns, out ne, null) && pos >= ns)
            {
                Msg.Show(L.T("Setze den Cursor in den Text, nicht in die Fußnoten."), MessageBoxIcon.Information, MessageBoxButtons.OK);
                return;
            }
            // Line breaks in the note text become spaces, because each note must stay on one line
            // of the block for FindNotes to read it back.
            RenumberNotes(rtb, pos, text.Trim().Replace("\r", " ").Replace("\n", " "));
        }

        // Verzeichnisse/Fußnoten beim Bearbeiten immer aktuell halten
        internal void RefreshAutoParts(DorneliaTextBox b)
        {
            if (b == null || b.ReadOnly) return;
            // Each update runs in its own try block, so a failure in one neither stops the other
            // nor interrupts editing.
            try { UpdateToc(b, false); } catch { }
            try { RenumberNotes(b, -1, null); } catch { }
        }
    }
}
