/*
 * Drives printing, print preview, page setup and PDF export through one PrintDocument factory,
 * whose handlers share the form's printPos, printPage and printPages fields with the header and
 * footer drawing. It also switches focus mode, storing the layout before hiding it and putting it
 * back afterwards, and counts daily word goals. It builds the outline panel from heading
 * paragraphs and jumps to a heading by searching the raw text. Further parts cover version
 * history, templates, settings, update checks and shell integration, along with a background
 * named-pipe listener that hands received file paths to the UI thread. Recovery copies are written
 * on each autosave tick and offered again at the next start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dornelia
{
    // Printing, PDF export, updates, associations,
    // recovery, pipe server, focus mode, outline.
    internal partial class MainForm
    {
        // --- printing ---
        internal PrintDocument NewPrintDoc()
        {
            // Every call yields a new PrintDocument. BeginPrint zeroes the three shared print
            // fields, so a preview followed by a print never starts mid-text or with an old page
            // number.
            var pd = new PrintDocument { DocumentName = DocName(cur) };
            pd.DefaultPageSettings.Margins = PageMargins; pd.DefaultPageSettings.Landscape = printLandscape;
            pd.BeginPrint += (s, e) => { printPos = 0; printPage = 0; printPages = 0;
                // The printable rectangle is the page bounds minus the margins: 850 wide with 100
                // left and 100 right gives 650. Pages are counted with printer measurement
                // graphics before the first page draws, so {PAGES} is known on page one. Any
                // failure leaves 0, and the header then shows "?".
                try { var ps = pd.DefaultPageSettings; var bounds = ps.Bounds; var margins = new Rectangle(ps.Margins.Left, ps.Margins.Top, bounds.Width - ps.Margins.Left - ps.Margins.Right, bounds.Height - ps.Margins.Top - ps.Margins.Bottom);
                    using (Graphics mg = pd.PrinterSettings.CreateMeasurementGraphics(ps)) printPages = rtb.CountPages(mg, margins, bounds); }
                catch { printPages = 0; } };
            // The page number is raised first, so the first page's header reads 1. FormatRange
            // renders from the previous end position and returns where the next page must begin.
            pd.PrintPage += (s, e) => { printPage++; int before = printPos; printPos = rtb.FormatRange(true, before, e.Graphics, e.MarginBounds, e.PageBounds);
                if (S.PrintHeaderFooter) { DrawHeaderFooter(e.Graphics, S.HeaderText, e.MarginBounds, true); DrawHeaderFooter(e.Graphics, S.FooterText, e.MarginBounds, false); }
                // Printing stops when the whole text is consumed or when a page advanced no
                // characters, which prevents an endless run of empty pages.
                e.HasMorePages = printPos > before && printPos < rtb.TextLength; };
            // Releases the editor's range formatting state once the last page is done.
            pd.EndPrint += (s, e) => { rtb.EndFormat(); };
            return pd;
        }
        void DrawHeaderFooter(Graphics g, string spec, Rectangle mb, bool header)
        {
            // An empty spec draws nothing, not even the separator line.
            if (string.IsNullOrEmpty(spec)) return;
            string name = Path.GetFileNameWithoutExtension(DocName(cur));
            string dateStr = DateTime.Now.ToString(L.En ? "yyyy-MM-dd" : "dd.MM.yyyy");
            string pagesStr = printPages > 0 ? printPages.ToString() : "?";
            // German and English placeholder names are both accepted. The date format follows the
            // interface language, and the page total is "?" when counting failed.
            string text = spec.Replace("{TITEL}", name).Replace("{TITLE}", name).Replace("{DATUM}", dateStr).Replace("{DATE}", dateStr)
                              .Replace("{SEITEN}", pagesStr).Replace("{PAGES}", pagesStr).Replace("{SEITE}", printPage.ToString()).Replace("{PAGE}", printPage.ToString())
                              .Replace("{AUTOR}", Environment.UserName).Replace("{AUTHOR}", Environment.UserName);
            var parts = text.Split('|');
            // '|' splits the text into areas. One part is centered, two parts go left and right,
            // and three parts go left, center and right; any fourth or later part is dropped. For
            // example, "A|B" puts A on the left and B on the right.
            var areas = parts.Length == 1 ? new[] { "", parts[0], "" } : parts.Length == 2 ? new[] { parts[0], "", parts[1] } : new[] { parts[0], parts[1], parts[2] };
            // The text band is 20 high. For a header it spans from 40 to 20 above the top margin,
            // with the rule at 16 above. For a footer the rule sits 10 below the bottom margin and
            // the text starts at 14 below, so the rule always lies between the text and the body.
            var rect = new RectangleF(mb.Left, header ? mb.Top - 40 : mb.Bottom + 14, mb.Width, 20);
            using (Font f = new Font("Segoe UI", 8.5f))
            using (Pen pen = new Pen(Color.FromArgb(200, 200, 200), 0.5f))
            {
                var aligns = new[] { StringAlignment.Near, StringAlignment.Center, StringAlignment.Far };
                for (int i = 0; i < 3; i++) { if (areas[i].Length == 0) continue;
                    using (StringFormat sf = new StringFormat { Alignment = aligns[i], LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                        g.DrawString(areas[i], f, Brushes.DimGray, rect, sf);
                }
                float lineY = header ? mb.Top - 16 : mb.Bottom + 10;
                g.DrawLine(pen, mb.Left, lineY, mb.Right, lineY);
            }
        }
        void PrintDoc()
        {
            // Printing happens only after the dialog returns OK. Errors from the dialog or the
            // printer are shown as a message rather than thrown.
            try { var pd = NewPrintDoc(); using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true }) if (dlg.ShowDialog(this) == DialogResult.OK) pd.Print(); }
            catch (Exception ex) { Msg.Error(L.T("Drucken fehlgeschlagen:") + "\n" + ex.Message); }
        }
        void ShowPrintPreview()
        {
            try { using (var dlg = new PrintPreviewDialog { Document = NewPrintDoc(), Width = 900, Height = 1000, Icon = Icon }) dlg.ShowDialog(this); }
            catch (Exception ex) { Msg.Error(L.T("Druckvorschau fehlgeschlagen:") + "\n" + ex.Message); }
        }
        void ShowPageSetup()
        {
            try { var pd = NewPrintDoc(); using (var dlg = new PageSetupDialog { Document = pd, EnableMetric = true })
                { if (dlg.ShowDialog(this) != DialogResult.OK) return; S.MarginMm = (int)Math.Round(pd.DefaultPageSettings.Margins.Left * 0.254);
                  printLandscape = pd.DefaultPageSettings.Landscape; S.Save(); } }
            catch (Exception ex) { Msg.Error(L.T("Seite einrichten fehlgeschlagen:") + "\n" + ex.Message); }
        }
        // --- PDF export via "Microsoft Print to PDF" ---
        internal bool SavePdf(string target)
        {
            // The printer is matched by its exact installed name. Without it, export stops before
            // any file dialog opens.
            bool hasWinPdf = false; foreach (string pr in PrinterSettings.InstalledPrinters) if (pr == "Microsoft Print to PDF") hasWinPdf = true;
            if (!hasWinPdf) { Msg.Warn(string.Format(L.T("Der Drucker '{0}' ist nicht installiert.\nDu kannst ihn in den Windows-Einstellungen unter Drucker hinzufügen."), "Microsoft Print to PDF")); return false; }
            if (target == null)
            {
                // The dialog starts in the document's own folder, or in the browser folder for an
                // unsaved document, and suggests the document name without its extension.
                using (var dlg = new SaveFileDialog { Filter = L.T("PDF-Dokument") + " (*.pdf)|*.pdf", InitialDirectory = cur.Path != null ? Path.GetDirectoryName(cur.Path) : Folder, FileName = Path.GetFileNameWithoutExtension(DocName(cur)) })
                { if (dlg.ShowDialog(this) != DialogResult.OK) return false; target = dlg.FileName; }
            }
            try
            {
                var pd = NewPrintDoc();
                // Selecting the platform PDF printer with PrintToFile and a file name sends the
                // print output to the chosen target path.
                pd.PrinterSettings.PrinterName = "Microsoft Print to PDF"; pd.PrinterSettings.PrintToFile = true; pd.PrinterSettings.PrintFileName = target;
                pd.DefaultPageSettings.Margins = PageMargins;
                // StandardPrintController prints without the page progress window that the default
                // controller shows.
                pd.PrintController = new StandardPrintController();
                pd.Print();
            }
            catch (Exception ex) { Msg.Error(L.T("PDF konnte nicht erstellt werden:") + "\n" + ex.Message); return false; }
            RefreshBrowser();
            // In test mode the "open now?" question is skipped, but export still returns true.
            if (!TestMode && Msg.Ask(L.T("PDF gespeichert:") + "\n" + target + "\n\n" + L.T("Jetzt öffnen?"))) OpenUrl(target);
            return true;
        }
        // --- Suche öffnen: öffnet Dokument und sucht dann ---
        internal int LastPrintPages { get { return printPages; } }
        internal void OpenAndFind(string path, string query)
        {
            OpenDocument(path);
            // The search runs only if the current tab really holds the requested file, compared by
            // full path and ignoring case. If opening failed or landed elsewhere, nothing is
            // searched. The caret goes to the start so the search begins at the top.
            if (cur.Path != null && string.Equals(cur.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(query))
            { rtb.Select(0, 0); findBox.Text = query; ShowFind(false); Activate(); }
        }
        // --- timers ---
        void CreateTimers()
        {
            // Timers that stop themselves in Tick act as debounces: restarting one elsewhere
            // pushes its work back until typing pauses for the interval. Each tick checks for
            // disposal first, because a tick can arrive while the form or editor is closing.
            spellTimer = new Timer { Interval = 700 }; spellTimer.Tick += (s, e) => { spellTimer.Stop(); if (rtb != null && !rtb.IsDisposed && S.Spell) rtb.RunSpellCheck(); };
            outlineTimer = new Timer { Interval = 800 }; outlineTimer.Tick += (s, e) => { outlineTimer.Stop(); if (!IsDisposed) RefreshOutline(); };
            // Autosave does not stop itself, so it repeats; ApplySettings later replaces this
            // one-minute interval with the configured one.
            autosaveTimer = new Timer { Interval = 60000 }; autosaveTimer.Tick += (s, e) => { WriteRecovery(); S.Save(); };
            partyTimer = new Timer { Interval = 70 }; partyTimer.Tick += PartyTick;
            trackTimer = new Timer { Interval = 600 }; trackTimer.Tick += (s, e) => { trackTimer.Stop(); if (cur != null && !IsDisposed) TrackComments(cur); };
            pageTimer = new Timer { Interval = 900 }; pageTimer.Tick += (s, e) => { pageTimer.Stop(); if (!IsDisposed && rtb != null && !rtb.IsDisposed) RecalcPages(); };
            dropTimer = new Timer { Interval = 50 }; dropTimer.Tick += (s, e) => { dropTimer.Stop(); HandleDrop(); };
        }
        // --- focus mode (fullscreen, text only, no menu/toolbar/status) ---
        internal void ToggleFocus()
        {
            if (!focusMode)
            {
                // The window state, border style, panel collapse flags and tab item size are saved
                // first, so that leaving focus mode can restore exactly the earlier layout.
                focusMode = true; fsState = WindowState; fsBorder = FormBorderStyle; fsBrowser = split.Panel1Collapsed; fsOutline = split2.Panel2Collapsed; fsItemSize = tabs.ItemSize;
                menu.Visible = false; tsMain.Visible = false; status.Visible = false;
                split.Panel1Collapsed = true; split2.Panel2Collapsed = true;
                // Flat fixed-size tabs that are 1 pixel high keep all documents open while making
                // the tab strip practically invisible.
                tabs.Appearance = TabAppearance.FlatButtons; tabs.SizeMode = TabSizeMode.Fixed; tabs.ItemSize = new Size(0, 1);
                // Dropping to Normal before Maximized makes the window maximize again under the
                // new borderless style, so it fills the screen.
                FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized;
                focusBar.Visible = true;
            }
            else
            {
                focusMode = false; focusBar.Visible = false;
                // Restores the saved window and tab values. The panels are restored last, after
                // the menu, toolbar and status bar are visible again.
                FormBorderStyle = fsBorder; WindowState = fsState;
                tabs.Appearance = TabAppearance.Normal; tabs.SizeMode = TabSizeMode.Normal; tabs.ItemSize = fsItemSize;
                menu.Visible = true; tsMain.Visible = true; status.Visible = true;
                split.Panel1Collapsed = fsBrowser; split2.Panel2Collapsed = fsOutline;
            }
            mFocus.Checked = focusMode;
            // Padding depends on focus mode, so every open document is recalculated, not only the
            // current one.
            foreach (var d in AllDocs()) UpdateFocusPadding(d);
            UpdateFocusBar(); if (rtb != null) rtb.Focus();
        }
        void UpdateFocusPadding(Doc d)
        {
            if (d == null || d.Host == null) return;
            if (S.PageView)
            {
                // page view: the paper is centered horizontally on the desk
                int hp = Math.Max(Ui.Px(20), (d.Host.ClientSize.Width - PaperWidth(d)) / 2);
                d.Host.Padding = new Padding(hp, Ui.Px(focusMode ? 48 : 20), hp, Ui.Px(10));
                return;
            }
            // Focus mode centers a column 840 wide: a client width of 1920 gives (1920-840)/2 =
            // 540 on each side, with a minimum of 28.
            if (focusMode) { int hp = Math.Max(Ui.Px(28), (d.Host.ClientSize.Width - Ui.Px(840)) / 2); d.Host.Padding = new Padding(hp, Ui.Px(48), hp, Ui.Px(24)); }
            else d.Host.Padding = new Padding(Ui.Px(28), Ui.Px(16), Ui.Px(28), Ui.Px(8));
        }
        void UpdateFocusBar()
        {
            if (!focusMode) return;
            // Reading time assumes 200 words per minute, rounded up with a minimum of 1: 450 words
            // gives 2.25, shown as 3.
            string txt = L.T("Fokus-Modus") + "   ·   " + string.Format(L.T("{0} Wörter"), wordCount) + "   ·   "
                       + string.Format(L.T("~{0} Min. Lesezeit"), Math.Max(1, (int)Math.Ceiling(wordCount / 200.0)));
            if (S.GoalWords > 0)
            {
                // Stored progress counts only if it was recorded today; otherwise 0 is shown.
                int prog = S.GoalDate == DateTime.Today.ToString("yyyy-MM-dd") ? S.GoalProgress : 0;
                txt += "   ·   " + string.Format(L.T("Tagesziel {0}/{1}"), prog, S.GoalWords) + (prog >= S.GoalWords ? " ✓" : "");
            }
            txt += "   ·   " + L.T("Esc = beenden");
            focusBar.Text = txt;
        }
        // jede Wortvermehrung zählt zum Tagesziel (Löschen zählt nicht)
        void TrackGoal(Doc d, int words)
        {
            if (d == null) return;
            // The first count for a document, and any count taken while loading, only sets the
            // baseline, so opening a file adds nothing to the goal.
            if (d.LastWords < 0 || loading) { d.LastWords = words; return; }
            int diff = words - d.LastWords; d.LastWords = words;
            // Only a growth of 1 to 50 words counts. Going from 100 to 130 adds 30, while going
            // from 100 to 300 adds nothing but still moves the baseline to 300. Deletions likewise
            // only move the baseline.
            if (S.GoalWords <= 0 || diff <= 0 || diff > 50) return;   // Mengen-Paste zählt nicht
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // A new day resets progress before adding to it.
            if (S.GoalDate != today) { S.GoalDate = today; S.GoalProgress = 0; }
            S.GoalProgress += diff;
            // The GoalReached date makes the congratulation appear at most once per day.
            if (S.GoalProgress >= S.GoalWords && S.GoalReached != today)
            { S.GoalReached = today; S.Save(); Msg.Show(string.Format(L.T("🎉 Tagesziel erreicht!\n\nDu hast heute {0} Wörter geschrieben. Stark!"), S.GoalProgress), MessageBoxIcon.Asterisk); }
        }
        void SetGoal()
        {
            string v = Msg.Input(L.T("Wie viele Wörter möchtest du pro Tag schreiben? (0 = aus)"), "Dil - " + L.T("Tagesziel"), S.GoalWords.ToString());
            // Cancelling, text that is not a number, or a negative value changes nothing; 0 turns
            // the goal off.
            int n; if (v == null || !int.TryParse(v.Trim(), out n) || n < 0) return;
            S.GoalWords = n; S.Save(); UpdateStatus();
        }

        // --- outline (right panel) ---
        void ToggleOutline() { S.Outline = !S.Outline; split2.Panel2Collapsed = !S.Outline; mOutline.Checked = S.Outline; S.Save(); RefreshOutline(); }
        void ToggleBrowser() { split.Panel1Collapsed = !split.Panel1Collapsed; mBrowser.Checked = !split.Panel1Collapsed; S.Browser = mBrowser.Checked; S.Save(); }
        internal void RefreshOutline()
        {
            // A collapsed panel is not filled. ToggleOutline calls this again right after
            // expanding it.
            if (outlineList == null || rtb == null || split2.Panel2Collapsed) return;
            var items = new List<OutlineItem>();
            try
            {
                foreach (var p in CurrentModel().AllParas())
                {
                    // A negative level marks a body paragraph. Table of contents and note section
                    // titles are skipped so they don't show up as headings.
                    int lv = p.HeadingLevel; if (lv < 0) continue;
                    string t = p.PlainText.Trim(); if (TocTitles.Contains(t) || NoteTitles.Contains(t)) continue;
                    items.Add(new OutlineItem { Level = lv, Text = t });
                }
            }
            catch { }
            outlineList.BeginUpdate();
            outlineList.Items.Clear();
            foreach (var it in items) outlineList.Items.Add(it);
            // The placeholder has level -1. It is drawn muted and italic, never highlighted, and
            // GoToHeading stops when it reaches it.
            if (items.Count == 0) outlineList.Items.Add(new OutlineItem { Level = -1, Text = L.T("Noch keine Überschriften.") });
            outlineList.EndUpdate();
        }
        void DrawOutlineItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= outlineList.Items.Count) return;
            var it = (OutlineItem)outlineList.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0 && it.Level >= 0;
            using (var bg = new SolidBrush(sel ? (CurrentTheme.Dark ? Color.FromArgb(55, 90, 140) : Color.FromArgb(215, 228, 250)) : outlineList.BackColor))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // Levels 0 and 1 are indented 4, and each deeper level adds 14: level 3 gives 2*14+4 =
            // 32.
            int indent = it.Level <= 1 ? 4 : (it.Level - 1) * 14 + 4;
            var color = it.Level < 0 ? CurrentTheme.Muted : (it.Level == 0 ? CurrentTheme.Accent : CurrentTheme.Fore);
            // Level 0 is larger, bold and in the accent color, level 1 is bold, deeper levels are
            // regular, and the placeholder is italic.
            using (var f = new Font("Segoe UI", it.Level == 0 ? 9.5f : 9f, it.Level < 0 ? FontStyle.Italic : (it.Level > 1 ? FontStyle.Regular : FontStyle.Bold)))
                TextRenderer.DrawText(e.Graphics, it.Text, f, new Rectangle(e.Bounds.X + indent, e.Bounds.Y, e.Bounds.Width - indent - 2, e.Bounds.Height), color, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
        internal void GoToHeading(int index)
        {
            if (index < 0 || index >= outlineList.Items.Count) return;
            // Inhaltsverzeichnis-Bereich ausblenden, damit Sprünge an der richtigen Stelle landen
            string all = rtb.RawText; int sStart, sEnd;
            // When a table of contents exists, its range is found so that heading text repeated
            // inside it is not taken as the jump target.
            if (!FindToc(all, out sStart, out sEnd)) { sStart = -1; sEnd = -1; }
            int start = 0;
            // Items are walked from the first up to the chosen one, and each search resumes after
            // the previous heading's match, so repeated headings resolve to the right occurrence.
            // A match counts only at the start of the text or right after '\r', meaning at a
            // paragraph start, and only outside the table of contents.
            for (int i = 0; i <= index; i++)
            {
                var it = (OutlineItem)outlineList.Items[i];
                if (it.Level < 0) return;
                int pos = start;
                while ((pos = all.IndexOf(it.Text, pos, StringComparison.Ordinal)) >= 0)
                {
                    bool inToc = sStart >= 0 && pos >= sStart && pos <= sEnd;
                    if (!inToc && (pos == 0 || all[pos - 1] == '\r')) break;
                    pos += it.Text.Length;
                }
                // If any heading up to the target can't be found, the caret is not moved.
                if (pos < 0) return;
                start = pos;
                // Earlier headings move the search past their text, while the target keeps its
                // start position so the caret lands at the heading's beginning.
                if (i < index) start += it.Text.Length;
            }
            rtb.Select(start, 0); rtb.ScrollToCaret(); rtb.Focus();
        }
        // --- versions (only for .dornelia files): browse/search/restore automatic versions ---
        internal void ShowHistory()
        {
            // Versions exist only for files saved as .dornelia, so other documents get an
            // explanation instead.
            if (cur.Path == null || !cur.Path.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase))
            { Msg.Show(L.T("Das Dokument ist noch nicht als .dornelia gespeichert. Frühere Versionen entstehen automatisch bei jedem Speichern."), MessageBoxIcon.Information); return; }
            using (var dlg = new HistoryDialog(cur.Path, cur.Password, rtb.Text))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.ResultRtf == null) return;
                if (dlg.OpenAsNew)
                {
                    // A version opened as new goes into a fresh tab marked unsaved. Otherwise it
                    // replaces the current document's contents, which are then also marked
                    // unsaved.
                    var d = NewDocTab(); d.Name = Path.GetFileNameWithoutExtension(cur.Path) + " " + L.T("(alte Version)");
                    LoadInto(d, dlg.ResultRtf, null); d.Dirty = true; UpdateTabText(d); SelectDoc(d);
                }
                else { RestoreVersion(dlg.ResultRtf); }
            }
        }
        internal void RestoreVersion(string rtf)
        {
            var d = cur;
            LoadInto(d, rtf, null);
            d.Dirty = true; UpdateTabText(d); UpdateTitle(); UpdateStatus();
        }

        // --- templates: empty or prefilled with content ---
        internal void NewFromTemplate()
        {
            using (var dlg = new TemplateDialog())
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultRtf != null) CreateFromTemplateRtf(dlg.ResultRtf);
        }
        internal Doc CreateFromTemplateRtf(string rtf)
        {
            // A template loads as an unmodified document, so closing it without edits asks
            // nothing.
            var d = TargetDoc();
            LoadInto(d, rtf, null);
            d.Dirty = false; UpdateTabText(d); SelectDoc(d);
            return d;
        }
        internal void SaveAsTemplate()
        {
            string n = Msg.Input(L.T("Name der Vorlage:"), "Dil - " + L.T("Als Vorlage speichern"), Path.GetFileNameWithoutExtension(DocName(cur)));
            // A cancelled input or an invalid name stops without saving.
            if (string.IsNullOrEmpty(n) || !ValidName(n)) return;
            // The doubled braces make {DATUM} and {NAME} appear literally in the message instead
            // of being treated as format slots.
            try { Templates.SaveCustom(n, rtb.Rtf, rtb.Text); Msg.Show(string.Format(L.T("Vorlage '{0}' gespeichert. Du findest sie unter Datei → Neu aus Vorlage.\n\nTipp: {{DATUM}} und {{NAME}} im Text werden beim Erstellen automatisch ersetzt."), n), MessageBoxIcon.Information); }
            catch (Exception ex) { Msg.Error(ex.Message); }
        }

        void ShowSettings()
        {
            using (var dlg = new SettingsDialog(S))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                dlg.Apply(); ApplySettings();
                // A changed documents folder reloads the file browser from the new location.
                if (dlg.DocsChanged) SetFolder(AppPaths.Docs);
                if (dlg.LanguageChanged) Msg.Show(L.T("Die Sprache wird beim nächsten Start übernommen."), MessageBoxIcon.Information);
            }
        }
        internal void ApplySettings()
        {
            defaultFont = new Font(S.FontName, S.FontSize);
            Speller = MakeSpeller();
            // Every open document gets the new spell checker and wrap setting. Spell errors are
            // cleared when checking is turned off, so no underlines remain.
            foreach (var d in AllDocs()) { d.Box.Spell = Speller; d.Box.SpellEnabled = S.Spell; d.Box.WordWrap = S.WordWrap; if (!S.Spell) d.Box.SpellErrors.Clear(); d.Box.Invalidate(); }
            mSpell.Checked = S.Spell && Speller.Available; mWrap.Checked = S.WordWrap; mAutoUpd.Checked = S.AutoUpdate; mOutline.Checked = S.Outline;
            split2.Panel2Collapsed = !S.Outline;
            // The autosave interval is at least 15 seconds: a setting of 5 gives 15000 ms.
            autosaveTimer.Interval = Math.Max(15, S.AutosaveSeconds) * 1000;
            mAutoCorrect.Checked = S.AutoCorrect;
            foreach (var d in AllDocs()) UpdateFocusPadding(d);
            ApplyTheme();
            if (S.Spell && rtb != null) rtb.RunSpellCheck();
            RefreshOutline(); UpdateStatus();
        }

        // --- updates: silent on startup (as notification only), manual = explicit message box on click ---
        internal async void CheckUpdates(bool manual)
        {
            string cur = Updater.CurrentVersion;
            // The release source is given as "owner/name". Without a slash, a fixed default owner
            // is used and the whole value is taken as the name.
            string user = S.ReleaseRepo.Contains("/") ? S.ReleaseRepo.Split('/')[0] : "zalmetec";
            string repo = S.ReleaseRepo.Contains("/") ? S.ReleaseRepo.Split('/')[1] : S.ReleaseRepo;

            var update = await Updater.WaitForUpdateAsync(user, repo);
            // The check time is stored even when no update was found.
            S.LastUpdateCheck = DateTime.Now.ToString("o"); S.Save();
            if (update == null) { if (manual) Msg.Show(L.T("Du hast bereits die neueste Version."), MessageBoxIcon.Information, MessageBoxButtons.OK); return; }

            string tag = update.TagName;
            // An ignored tag suppresses only automatic checks; a manual check still offers it.
            if (!manual && S.IgnoredUpdate == tag) return;
            if (!Msg.Ask(string.Format(L.T("Eine neue Version ist da: {0} (installiert: {1})"), tag, cur)))
            { if (!manual && Msg.Ask(L.T("Diese Version nicht mehr anbieten?"))) { S.IgnoredUpdate = tag; S.Save(); } return; }
            // The installer asset is looked up under two names, falling back to the release page
            // when neither exists.
            string asset = update.GetAssetUrl("Dil-Setup.exe");
            if (string.IsNullOrEmpty(asset)) { asset = update.GetAssetUrl("DilSetup.exe"); }
            if (string.IsNullOrEmpty(asset)) asset = update.HtmlUrl;
            try { System.Diagnostics.Process.Start(asset); }
            catch (Exception ex) { Msg.Error(Msg.Fail + ": " + ex.Message); }
        }
        void RegisterAssociation()
        {
            if (!Msg.Ask(L.T(".dornelia-Dateien sollen per Doppelklick im Explorer mit Dil geöffnet werden.\n\nDafür wird ein Eintrag für deinen Benutzer gesetzt (keine Adminrechte nötig). Fortfahren?"))) return;
            // The association and icon are registered for the current user, with the icon expected
            // next to the executable.
            try { string exe = Application.ExecutablePath; InstallHelper.RegisterAssociation(exe, Path.Combine(Path.GetDirectoryName(exe), InstallHelper.IconName), AppInfo.Studio); Msg.Show(L.T("Fertig. .dornelia-Dateien öffnen sich jetzt per Doppelklick mit Dil."), MessageBoxIcon.Information); }
            catch (Exception ex) { Msg.Error(L.T("Verknüpfung fehlgeschlagen:") + "\n" + ex.Message); }
        }
        void CreateDesktopShortcut()
        {
            try { string exe = Application.ExecutablePath; InstallHelper.CreateShortcut(InstallHelper.DesktopLink, exe, "", Path.GetDirectoryName(exe), exe, "Dil – ZalmeTec"); Msg.Show(L.T("Verknüpfung 'Dil' wurde auf dem Desktop erstellt."), MessageBoxIcon.Information); }
            catch (Exception ex) { Msg.Error(L.T("Verknüpfung fehlgeschlagen:") + "\n" + ex.Message); }
        }

        // --- single-instance pipe: extra .dornelia-Dateien der Explorer uns schickt ---
        void StartPipeServer()
        {
            // A background thread keeps listening without holding the process open. Each loop
            // creates a one-instance inbound pipe, reads one client and disposes the pipe before
            // accepting the next.
            new System.Threading.Thread(() =>
            {
                while (!IsDisposed)
                {
                    try
                    {
                        using (var p = new System.IO.Pipes.NamedPipeServerStream("ZalmeTec.Dil.v2", System.IO.Pipes.PipeDirection.In, 1))
                        {
                            p.WaitForConnection();
                            var files = new List<string>();
                            // The client sends one path per line in UTF-8, and reading ends when
                            // it closes; empty lines are skipped.
                            using (var r = new StreamReader(p, Encoding.UTF8)) { string line; while ((line = r.ReadLine()) != null) if (line.Length > 0) files.Add(line); }
                            // OpenDocument touches controls, so the paths are handed to the UI
                            // thread. Switching TopMost on and off brings the window to the front.
                            BeginInvoke(new Action(() =>
                            {
                                foreach (var f in files) OpenDocument(f);
                                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                                Activate(); TopMost = true; TopMost = false;
                            }));
                        }
                    }
                    catch { System.Threading.Thread.Sleep(500); }
                }
            }) { IsBackground = true }.Start();
        }

        // --- recovery: written by the autosave timer, deleted after clean save ---
        internal void WriteRecovery()
        {
            // Clean documents have their recovery copy removed. Unsaved ones are written with
            // their content, comments and metadata. A single failed write keeps the tooltip from
            // claiming a fresh backup.
            bool written = true;
            foreach (var d in AllDocs())
            {
                if (!d.Dirty) { Recovery.Remove(d.Id); continue; }
                try
                {
                    var meta = new Dictionary<string, object> {
                        { "path", d.Path }, { "name", d.Name }, { "created", d.Created }, { "password", d.Password },
                        { "rtf", d.Box.Rtf }, { "saved", DateTime.Now.ToString("o") }, { "comments", CommentsJson(d) } };
                    Recovery.Write(d.Id, meta);
                }
                catch { written = false; }
            }
            if (written) lblFile.ToolTipText = L.T("Letzte Sicherungskopie:") + " " + DateTime.Now.ToString("HH:mm:ss");
        }
        internal void RestoreRecovery()
        {
            // Stale folders are copies left behind when the program did not exit normally. Without
            // any, there is nothing to do.
            var stale = Recovery.StaleDirs(); if (stale.Count == 0) return;
            var recFiles = stale.SelectMany(d => Directory.GetFiles(d, "*.rec")).ToList();
            var kept = new List<string>();   // folders of copies that could not be restored: they stay
            // If there are no .rec files or the user answers No, nothing is restored and every
            // stale folder is deleted below.
            if (recFiles.Count > 0 && Msg.Ask(string.Format(L.T("Dil wurde beim letzten Mal nicht richtig beendet.\n\n{0} ungespeicherte(s) Dokument(e) können wiederhergestellt werden.\n\nJa = wiederherstellen, Nein = verwerfen"), recFiles.Count)))
            {
                foreach (var f in recFiles)
                {
                    try
                    {
                        var meta = Recovery.Read(f);
                        var d = TargetDoc();
                        LoadInto(d, Json.S(meta, "rtf"), null);
                        // Empty stored path and password values become null, so the document
                        // behaves as unsaved or unprotected.
                        d.Path = string.IsNullOrEmpty(Json.S(meta, "path")) ? null : Json.S(meta, "path");
                        d.Created = Json.S(meta, "created");
                        d.Password = string.IsNullOrEmpty(Json.S(meta, "password")) ? null : Json.S(meta, "password");
                        string n = Json.S(meta, "name"); if (!string.IsNullOrEmpty(n)) d.Name = n + " " + L.T("(wiederhergestellt)");
                        // Comments are restored from the same data and tracked again, and the
                        // document stays marked unsaved so the user must save it.
                        d.Comments = DorneliaFile.ReadComments(meta).Select(Comment.FromJson).ToList(); TrackComments(d);
                        d.Dirty = true; UpdateTabText(d); SelectDoc(d);
                        // Each restored copy is deleted on its own. A failure records its folder
                        // in kept, so that folder and its remaining copies survive the cleanup.
                        File.Delete(f);
                    }
                    catch (Exception ex) { kept.Add(Path.GetDirectoryName(f)); Msg.Error(Msg.Fail + ": " + f + "\n" + ex.Message); }
                }
            }
            foreach (var d in stale) { if (kept.Contains(d)) continue; try { Directory.Delete(d, true); } catch { } }
        }
    }
}
