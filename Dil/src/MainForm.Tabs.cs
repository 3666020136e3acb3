/*
 * Runs the tabbed editor side of the main window. It owner-draws each tab with a close glyph and
 * sends tab clicks to close or context-menu actions, recolors menus, panels, buttons and open
 * documents from the current light or dark theme, and handles window startup, shutdown and key
 * shortcuts. Each open document is a Doc object kept in its TabPage's Tag. NewDocTab builds that
 * page's controls and wires the editor box events back to BoxTextChanged, BoxMouseUp and the
 * status bar. SetCurrent copies the selected tab's Doc into the shared cur field and refreshes
 * title, status and timers, so it has to run after any tab switch or removal.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Dornelia {
    internal partial class MainForm : System.Windows.Forms.Form {
        /// <summary>
        /// Fills the tab with the selected or normal background, adds a 2-pixel accent strip along
        /// the top of the selected tab, then draws the title and an "×" glyph inside CloseRect of
        /// the same bounds.
        /// </summary>
        private void DrawTab(object sender, System.Windows.Forms.DrawItemEventArgs e) {
            // Skips draw requests whose index matches no page, such as -1 or an index left over
            // from a tab that was just removed.
            if (e.Index < 0 || e.Index >= tabs.TabCount) return;
            var t = CurrentTheme;
            var page = tabs.TabPages[e.Index];
            var rc = e.Bounds;
            bool sel = e.Index == tabs.SelectedIndex;
            using (var b = new System.Drawing.SolidBrush(sel ? t.TabSel : t.TabBack))
                e.Graphics.FillRectangle(b, rc);
            if (sel) using (var b = new System.Drawing.SolidBrush(t.Accent))
                e.Graphics.FillRectangle(b, rc.X, rc.Y, rc.Width, 2);
            // The title area starts 6 units in and is 28 units narrower than the tab, so it ends
            // 22 units before the right edge. The ellipsis therefore cuts long titles before they
            // run under the close glyph.
            var textRect = new System.Drawing.Rectangle(rc.X + Ui.Px(6), rc.Y, rc.Width - Ui.Px(28), rc.Height);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, page.Text, tabs.Font, textRect, t.Fore,
                System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "×", tabs.Font, CloseRect(rc), t.Muted,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Hit-tests the click against each tab rectangle and acts only on the first tab that
        /// contains the point.
        /// </summary>
        private void TabMouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
            for (int i = 0; i < tabs.TabCount; i++) {
                var rc = tabs.GetTabRect(i);
                if (!rc.Contains(e.Location)) continue;
                var d = (Doc)tabs.TabPages[i].Tag;
                // A middle click anywhere on a tab, or a left click inside its close rectangle,
                // closes that document. Any other left click reaches the plain return and leaves
                // selection to the tab control.
                if (e.Button == System.Windows.Forms.MouseButtons.Middle || (e.Button == System.Windows.Forms.MouseButtons.Left && CloseRect(rc).Contains(e.Location))) { CloseTab(d); return; }
                // tabMenuDoc records the clicked document for the context menu, because a
                // right-clicked tab need not be the selected one.
                if (e.Button == System.Windows.Forms.MouseButtons.Right) { tabMenuDoc = d; tabMenu.Show(tabs, e.Location); return; }
                return;
            }
        }

        /// <summary>
        /// Recolors a toolstrip item collection and recurses into each drop-down, so nested menu
        /// levels get the same palette however deep they go.
        /// </summary>
        private void SetItemColors(System.Windows.Forms.ToolStripItemCollection items, Theme t) {
            foreach (System.Windows.Forms.ToolStripItem item in items) {
                // mSecret gets its own theme color, and status labels with IsLink set keep their
                // link color instead of taking the foreground color.
                if (item == mSecret) item.ForeColor = t.Secret;
                else if (!(item is System.Windows.Forms.ToolStripStatusLabel) || !((System.Windows.Forms.ToolStripStatusLabel)item).IsLink) item.ForeColor = t.Fore;
                var combo = item as System.Windows.Forms.ToolStripComboBox;
                if (combo != null) combo.BackColor = t.Input;
                var dd = item as System.Windows.Forms.ToolStripDropDownItem;
                if (dd != null) { dd.DropDown.BackColor = t.Panel; SetItemColors(dd.DropDownItems, t); }
            }
        }

        /// <summary>
        /// The editor box stays white in both themes. The host panel and tab page share one
        /// background, so the padding around the box matches the page.
        /// </summary>
        internal void ApplyThemeToDoc(Doc d) {
            d.Box.BackColor = System.Drawing.Color.White;
            // A non-empty holidayColor takes priority over the theme's page color.
            d.Host.BackColor = !holidayColor.IsEmpty ? holidayColor : CurrentTheme.Page;
            d.Page.BackColor = d.Host.BackColor;
        }

        /// <summary>
        /// Loads the palette chosen by S.Dark into CurrentTheme, which DrawTab and ApplyThemeToDoc
        /// read later, then restyles every control group in turn.
        /// </summary>
        internal void ApplyTheme() {
            var t = Theme.Get(S.Dark);
            CurrentTheme = t;
            System.Windows.Forms.ToolStripManager.Renderer = t.Dark ? darkRenderer : lightRenderer;
            BackColor = t.Back;
            ForeColor = t.Fore;
            foreach (var ts in new System.Windows.Forms.ToolStrip[] { menu, tsMain, tsFiles, status, ctx, tabMenu }) {
                ts.BackColor = t.Panel;
                ts.ForeColor = t.Fore;
                SetItemColors(ts.Items, t);
            }
            txtPath.BackColor = previewBox.BackColor = t.Input;
            txtPath.ForeColor = previewBox.ForeColor = t.Fore;
            list.BackColor = outlineList.BackColor = commentList.BackColor = t.List;
            commentEmpty.ForeColor = t.Muted;
            sideBar.BackColor = t.Panel;
            findBar.BackColor = t.Panel;
            findBar.ForeColor = t.Fore;
            findBox.BackColor = replaceBox.BackColor = t.Input;
            findBox.ForeColor = replaceBox.ForeColor = t.Fore;
            // Buttons in the find and replace rows are drawn flat with a fixed dark border in dark
            // mode. Light mode restores the standard style with visual-style backgrounds.
            foreach (System.Windows.Forms.Control c in System.Linq.Enumerable.Concat(System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(findRow.Controls), System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(replaceRow.Controls)))
                if (c is System.Windows.Forms.Button) {
                    var b = (System.Windows.Forms.Button)c;
                    if (t.Dark) { b.FlatStyle = System.Windows.Forms.FlatStyle.Flat; b.BackColor = t.Input; b.ForeColor = t.Fore; b.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(80, 80, 85); }
                    else { b.FlatStyle = System.Windows.Forms.FlatStyle.Standard; b.BackColor = System.Drawing.SystemColors.Control; b.ForeColor = t.Fore; b.UseVisualStyleBackColor = true; }
                }
            SetItemColors(sideBar.Items, t);
            list.ForeColor = outlineList.ForeColor = t.Fore;
            chkOnly.ForeColor = outlineTitle.ForeColor = t.Fore;
            previewTitle.ForeColor = t.Muted;
            foreach (var p in new System.Windows.Forms.Control[] { navPanel, previewPanel, split.Panel1, split.Panel2, split2.Panel1, split2.Panel2, outlinePanel }) p.BackColor = t.Panel;
            split.BackColor = split2.BackColor = t.Dark ? System.Drawing.Color.FromArgb(60, 60, 62) : System.Drawing.SystemColors.ControlDark;
            // Applies the same dark and light button treatment to the outline panel's buttons and
            // to btnUp and btnBrowse.
            foreach (var b in System.Linq.Enumerable.Concat(System.Linq.Enumerable.OfType<System.Windows.Forms.Button>(outlinePanel.Controls), new[] { btnUp, btnBrowse })) {
                if (t.Dark) { b.FlatStyle = System.Windows.Forms.FlatStyle.Flat; b.BackColor = t.Input; b.ForeColor = t.Fore; b.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(80, 80, 85); }
                else { b.FlatStyle = System.Windows.Forms.FlatStyle.Standard; b.BackColor = System.Drawing.SystemColors.Control; b.ForeColor = t.Fore; b.UseVisualStyleBackColor = true; }
            }
            lblStudio.LinkColor = lblStudio.ActiveLinkColor = lblStudio.VisitedLinkColor = t.Link;
            lblSpell.LinkColor = lblSpell.ActiveLinkColor = lblSpell.VisitedLinkColor = t.Fore;
            lblGoal.LinkColor = lblGoal.ActiveLinkColor = lblGoal.VisitedLinkColor = t.Fore;
            focusBar.BackColor = t.Dark ? System.Drawing.Color.FromArgb(28, 28, 30) : System.Drawing.Color.FromArgb(225, 229, 236);
            focusBar.ForeColor = t.Muted;
            tabs.BackColor = t.Back; tabs.StripColor = t.Panel;
            // Recolors every open document, not only the current one, so switching tabs after a
            // theme change shows no stale colors.
            foreach (Doc d in AllDocs()) ApplyThemeToDoc(d);
            // Forces the tabs to redraw through DrawTab with the new CurrentTheme.
            tabs.Invalidate();
            mDark.Checked = t.Dark;
            // The title-bar call needs a window handle. Before the handle exists it is skipped,
            // and OnShown calls ApplyTheme again once the form is shown.
            if (IsHandleCreated) NativeMethods.SetDarkTitle(Handle, t.Dark);
            RefreshBrowser();
        }

        /// <summary>
        /// Flips and saves the setting first, because ApplyTheme reads the theme from S.Dark.
        /// </summary>
        internal void ToggleDark() { S.Dark = !S.Dark; S.Save(); ApplyTheme(); }

        /// <summary>
        /// Startup runs in a fixed order: theme, splitter layout, recovery, start files,
        /// current-document refresh, autosave timer, then the pipe server and update check outside
        /// TestMode.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            ApplyTheme();
            split.SplitterDistance = Ui.Px(380);
            split.Panel1Collapsed = !S.Browser;
            // Leaves about 250 units for the outline pane, with at least 200 for the editor side.
            // For example, a split2 width of 1000 gives max(200, 750) = 750.
            split2.SplitterDistance = Math.Max(Ui.Px(200), split2.Width - Ui.Px(250));
            split2.Panel2Collapsed = !S.Outline;
            RestoreRecovery();
            foreach (var f in startFiles) OpenDocument(f);
            // The welcome document opens only when no start files were given and createdWelcome is
            // set.
            if (startFiles.Count == 0 && createdWelcome) OpenDocument(Path.Combine(AppPaths.Docs, L.T("Willkommen") + ".dornelia"));
            RefreshBrowser();
            SetCurrent();
            // rtb is checked for null because no document may have been opened yet.
            if (rtb != null) rtb.Focus();
            // The autosave interval has a floor of 15 seconds. An AutosaveSeconds of 5 gives 15000
            // ms, and 60 gives 60000 ms.
            autosaveTimer.Interval = Math.Max(15, S.AutosaveSeconds) * 1000;
            autosaveTimer.Start();
            if (!TestMode) {
                StartPipeServer();
                bool due = true;
                DateTime c;
                // If LastUpdateCheck is missing or fails to parse, due stays true and a check can
                // run. Otherwise a check is due only once 24 hours have passed since the stored
                // time.
                if (DateTime.TryParse(S.LastUpdateCheck, null, System.Globalization.DateTimeStyles.RoundtripKind, out c))
                    due = (DateTime.Now - c).TotalHours >= 24;
                if (S.AutoUpdate && due) CheckUpdates(false);
            }
        }

        /// <summary>
        /// Setting forceClose makes OnFormClosing skip the unsaved-changes prompts.
        /// </summary>
        internal void ForceClose() { forceClose = true; Close(); }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e) {
            if (!forceClose)
                foreach (Doc d in System.Linq.Enumerable.ToList(AllDocs())) {
                if (d.Dirty && !ConfirmDiscard(d)) { e.Cancel = true; return; }
            }
            // Each timer is null-checked before it is stopped.
            foreach (var timer in new[] { autosaveTimer, spellTimer, outlineTimer, partyTimer, trackTimer, pageTimer, dropTimer, findTimer })
                if (timer != null) timer.Stop();
            try { StopSpeak(); } catch { }
            // Focus mode is left before WindowState and the splitter state are read below.
            if (focusMode) ToggleFocus();
            S.Maximized = WindowState == System.Windows.Forms.FormWindowState.Maximized;
            // Width and Height are stored only in the Normal state, so a maximized or minimized
            // size never replaces the restore size.
            if (WindowState == System.Windows.Forms.FormWindowState.Normal) { S.Width = Width; S.Height = Height; }
            S.Browser = !split.Panel1Collapsed;
            S.Save();
            // Recovery data is cleared only on a close that was not cancelled.
            Recovery.Clear();
            base.OnFormClosing(e);
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData) {
            // In focus mode these keys are handled here, and returning true keeps them from
            // reaching the normal key processing. Escape first closes an open find bar and only
            // then leaves focus mode.
            if (focusMode) {
                switch (keyData) {
                    case System.Windows.Forms.Keys.Escape:
                        if (findBar.Visible) CloseFind(); else ToggleFocus();
                        return true;
                    case System.Windows.Forms.Keys.F11: ToggleFocus(); return true;
                    case System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control: SaveDocument(cur, false); return true;
                    case System.Windows.Forms.Keys.B | System.Windows.Forms.Keys.Control: ToggleStyle(System.Drawing.FontStyle.Bold); return true;
                    case System.Windows.Forms.Keys.I | System.Windows.Forms.Keys.Control: ToggleStyle(System.Drawing.FontStyle.Italic); return true;
                    case System.Windows.Forms.Keys.U | System.Windows.Forms.Keys.Control: ToggleStyle(System.Drawing.FontStyle.Underline); return true;
                }
            }
            // Outside focus mode, Escape closes the find bar if it is visible, otherwise stops
            // speech while synth exists, and otherwise passes through.
            if (keyData == System.Windows.Forms.Keys.Escape && findBar.Visible) { CloseFind(); return true; }
            if (keyData == System.Windows.Forms.Keys.Escape && synth != null) { StopSpeak(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// UseShellExecute makes the URL open with the system's default handler. Any exception from
        /// starting the process is discarded.
        /// </summary>
        internal static void OpenUrl(string url) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        private void ShowShortcuts() {
            string kb = L.T("Tastenkürzel") + "\n\n" +
                L.T("Strg+N  Neuer Tab · Strg+Umschalt+N  Neu aus Vorlage") + "\n" +
                L.T("Strg+O  Öffnen · Strg+S  Speichern · Strg+W  Tab schließen") + "\n" +
                L.T("Strg+B / I / U  Fett / Kursiv / Unterstrichen") + "\n" +
                L.T("Strg+Alt+1/2/3  Überschrift 1/2/3 · Strg+Alt+0  Normal") + "\n" +
                L.T("Strg+L / E / R  Links / Zentriert / Rechts") + "\n" +
                L.T("Strg+Umschalt+C  Checkliste · Strg+Umschalt+I  Bild · Strg+Umschalt+T  Tabelle") + "\n" +
                L.T("Strg+F  Suchen · F3  Weitersuchen · Strg+H  Ersetzen") + "\n" +
                L.T("Strg+Umschalt+F  In Dateien suchen") + "\n" +
                L.T("Strg+Umschalt+H  Frühere Versionen · Strg+Umschalt+P  Passwortschutz") + "\n" +
                L.T("Strg+P  Drucken · F7  Rechtschreibprüfung") + "\n" +
                L.T("F11  Fokus-Modus · Strg+Umschalt+G  Gliederung · Strg+Umschalt+K  Dunkler Modus") + "\n" +
                L.T("Strg++ / Strg+-  Zoom · F1  Über");
            Msg.Show(K(kb), System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxButtons.OK);
        }

        /// <summary>
        /// Relies on every tab page's Tag holding a Doc, as NewDocTab sets it.
        /// </summary>
        internal IEnumerable<Doc> AllDocs() { foreach (System.Windows.Forms.TabPage p in tabs.TabPages) yield return (Doc)p.Tag; }
        /// <summary>
        /// Saved documents show their file name, and unsaved ones show the generated Name from
        /// NewDocTab.
        /// </summary>
        private static string DocName(Doc d) { return d.Path != null ? Path.GetFileName(d.Path) : d.Name; }
        internal void UpdateTabText(Doc d) {
            // The tab title gets a lock marker for password-protected documents and a bullet for
            // unsaved changes. The window title uses an asterisk for the same dirty state.
            d.Page.Text = DocName(d) + (d.Password != null ? " 🔒" : "") + (d.Dirty ? " •" : "");
            d.Page.ToolTipText = d.Path ?? L.T("Noch nicht gespeichert");
        }
        private void UpdateTitle() {
            if (cur == null) return;
            Text = DocName(cur) + (cur.Password != null ? " 🔒" : "") + (cur.Dirty ? " *" : "") + " - Dil | ZalmeTec";
        }

        /// <summary>
        /// Caches the count in wordCount, so UpdateStatus can reuse it on every selection change
        /// without recounting the whole text.
        /// </summary>
        private void UpdateWordCount() {
            if (rtb == null) return;
            wordCount = Util.CountWords(rtb.Text);
            TrackGoal(cur, wordCount);
        }

        internal void UpdateStatus() {
            if (rtb == null) return;
            int sel = rtb.SelectionStart;
            lblPos.Text = string.Format(L.T("Zeile {0}, Spalte {1}"), rtb.GetLineFromCharIndex(sel) + 1, sel - rtb.GetFirstCharIndexOfCurrentLine() + 1);
            if (rtb.SelectionLength > 0)
                lblCount.Text = string.Format(L.T("{0} von {1} Wörtern markiert, {2} Zeichen"), Util.CountWords(rtb.SelectedText), wordCount, rtb.SelectionLength);
            else
                lblCount.Text = string.Format(L.T("{0} Wörter, {1} Zeichen"), wordCount, rtb.TextLength);
            lblPage.Visible = S.PageView;
            if (S.PageView) {
                int total;
                int p = CurrentPage(out total);
                lblPage.Text = string.Format(L.T("Seite {0} von {1}"), p, total);
            }
            // Reading time assumes 200 words per minute, rounded up, with a minimum of 1. For
            // example, 0 words gives 1, 201 words gives 2, and 400 words gives 2.
            lblRead.Text = string.Format(L.T("~{0} Min. Lesezeit"), Math.Max(1, (int)Math.Ceiling(wordCount / 200.0)));
            // A ZoomFactor of 1.25 is shown as "125 %".
            lblZoom.Text = string.Format("{0:N0} %", rtb.ZoomFactor * 100);
            if (cur.Path != null) {
                lblFile.Text = cur.Path;
                // Paths with any other extension get a note appended saying the file will be saved
                // in the native format.
                if (!cur.Path.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase)) lblFile.Text += "  " + L.T("(wird beim Speichern als .dornelia gespeichert)");
            } else lblFile.Text = L.T("Neues Dokument (noch nicht gespeichert)");
            lblSpell.Text = !Speller.Available ? "ABC –" : (S.Spell ? "ABC ✓ " + Speller.Language : "ABC " + L.T("aus"));
            lblGoal.Visible = S.GoalWords > 0;
            if (S.GoalWords > 0) {
                // Progress counts only when GoalDate equals today's date in yyyy-MM-dd form, so
                // progress from an earlier day shows as 0. Reaching or passing GoalWords adds the
                // check mark prefix.
                int cnt = S.GoalDate == DateTime.Today.ToString("yyyy-MM-dd") ? S.GoalProgress : 0;
                lblGoal.Text = (cnt >= S.GoalWords ? "✓ " : "") + string.Format(L.T("Ziel {0}/{1}"), cnt, S.GoalWords);
            }
            if (focusMode) UpdateFocusBar();
        }

        /// <summary>
        /// Builds the control tree TabPage, then host Panel, then editor box. The Doc is referenced
        /// from both the page's and the box's Tag. The untitled counter grows with every call, so
        /// generated names stay distinct within a session.
        /// </summary>
        internal Doc NewDocTab() {
            untitled++;
            var d = new Doc();
            d.Name = L.T("Unbenannt") + " " + untitled;
            var page = new System.Windows.Forms.TabPage();
            var host = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(28, 16, 28, 8) };
            var box = new DorneliaTextBox {
                Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.None,
                AcceptsTab = true, HideSelection = false, DetectUrls = true, ShowSelectionMargin = true,
                Font = defaultFont, ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical,
                WordWrap = S.WordWrap, AllowDrop = true, Spell = Speller, SpellEnabled = S.Spell, Tag = d
            };
            page.Tag = d;
            host.Controls.Add(box);
            page.Controls.Add(host);
            d.Box = box;
            d.Page = page;
            d.Host = host;
            host.Resize += delegate { UpdateFocusPadding(d); };
            box.TextChanged += delegate { BoxTextChanged(d); };
            // Selection changes in background tabs are ignored, so only the current document
            // drives the format buttons and status bar.
            box.SelectionChanged += delegate { if (d == cur) { UpdateFormatButtons(); UpdateStatus(); } };
            box.LinkClicked += delegate(object s, System.Windows.Forms.LinkClickedEventArgs e) { OpenUrl(e.LinkText); };
            box.MouseWheel += delegate(object s, System.Windows.Forms.MouseEventArgs e) {
                // With Ctrl held, the wheel changes zoom, so the status bar is refreshed. Reaching
                // a ZoomFactor of 4.9 or more calls UnlockSecret("zoom").
                if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0) { UpdateStatus(); if (box.ZoomFactor >= 4.9f) UnlockSecret("zoom"); }
            };
            box.MouseUp += delegate(object s, System.Windows.Forms.MouseEventArgs e) { BoxMouseUp(d, e); };
            box.KeyPress += delegate(object s, System.Windows.Forms.KeyPressEventArgs e) { BoxKeyPress(d, e); };
            box.PageLabel = L.T("Seite {0}");
            box.DragEnter += OnDragEnter;
            box.DragDrop += OnDropOpen;
            // The page is added but not selected. NewDocument and CloseTab select it through
            // SelectDoc.
            tabs.TabPages.Add(page);
            UpdateTabText(d);
            ApplyThemeToDoc(d);
            UpdateFocusPadding(d);
            return d;
        }

        /// <summary>
        /// Marks the document dirty only on its first edit. A new unsaved document whose text ends
        /// up empty is not marked dirty. Nothing here happens while loading is set.
        /// </summary>
        private void BoxTextChanged(Doc d) {
            if (!loading) {
                if (!d.Dirty && (d.Path != null || d.Box.TextLength > 0)) { d.Dirty = true; UpdateTabText(d); if (d == cur) UpdateTitle(); }
                // Stored spell errors are dropped on every edit outside loading.
                d.Box.SpellErrors.Clear();
                if (d == cur) {
                    // Stopping and then starting each timer restarts its interval, so the spell,
                    // outline, tracking, page and find work runs only after typing pauses.
                    spellTimer.Stop(); spellTimer.Start();
                    outlineTimer.Stop(); outlineTimer.Start();
                    trackTimer.Stop(); trackTimer.Start();
                    if (S.PageView) { pageTimer.Stop(); pageTimer.Start(); }
                    if (findBar.Visible) { findTimer.Stop(); findTimer.Start(); }
                }
            }
            // Word count and status are refreshed even during loading, but typed-secret checks run
            // only for real edits.
            if (d == cur) {
                UpdateWordCount();
                UpdateStatus();
                if (!loading) CheckTypedSecrets();
            }
        }

        /// <summary>
        /// A right click opens the editor menu. A plain left click with no selection toggles a
        /// checkbox glyph that lies under the pointer.
        /// </summary>
        internal void BoxMouseUp(Doc d, System.Windows.Forms.MouseEventArgs e) {
            var box = d.Box;
            if (e.Button == System.Windows.Forms.MouseButtons.Right) { ShowEditorMenu(e.Location); return; }
            if (e.Button != System.Windows.Forms.MouseButtons.Left || box.SelectionLength != 0) return;
            int idx = box.GetCharIndexFromPosition(e.Location);
            string ch = box.GetRange(idx, idx + 1);
            if (ch != BoxOpen.ToString() && ch != BoxDone.ToString()) return;
            var p = box.GetPositionFromCharIndex(idx);
            // The click must land near the glyph itself: from 2 pixels left of it to 1.8 × font
            // size × zoom to its right. For example, an 11-point font at zoom 1 allows up to 19
            // pixels.
            if (e.X < p.X - 2 || e.X > p.X + (int)(box.Font.Size * box.ZoomFactor * 1.8f)) return;
            box.Select(idx, 1);
            // Replacing the selected glyph swaps open and done. This is an ordinary edit, so it
            // goes through BoxTextChanged and marks the document dirty.
            box.SelectedText = ch == BoxOpen.ToString() ? BoxDone.ToString() : BoxOpen.ToString();
            // Puts the caret after the glyph with no selection left.
            box.Select(idx + 1, 0);
        }

        /// <summary>
        /// Falls back to the first page when none is selected, and does nothing when there are no
        /// pages at all.
        /// </summary>
        internal void SetCurrent() {
            var page = tabs.SelectedTab;
            if (page == null && tabs.TabCount > 0) page = tabs.TabPages[0];
            if (page == null) return;
            cur = (Doc)page.Tag;
            wordCount = Util.CountWords(rtb.Text);
            // A negative LastWords is replaced by the current count the first time the document
            // becomes current.
            if (cur.LastWords < 0) cur.LastWords = wordCount;
            UpdateTitle();
            UpdateStatus();
            UpdateFormatButtons();
            spellTimer.Stop(); spellTimer.Start();
            outlineTimer.Stop(); outlineTimer.Start();
            // Search highlights are cleared from every non-current document, so only the active
            // tab shows matches.
            foreach (Doc d in AllDocs()) if (d != cur && d.Box.Highlights.Count > 0) { d.Box.Highlights.Clear(); d.Box.Invalidate(); }
            // findBar is null-checked because SetCurrent can run before the find bar exists.
            if (findBar != null && findBar.Visible) RecomputeMatches(false);
            RefreshCommentList();
            if (S.PageView && pageTimer != null) { pageTimer.Stop(); pageTimer.Start(); }
        }

        internal void SelectDoc(Doc d) { tabs.SelectedTab = d.Page; SetCurrent(); }

        /// <summary>
        /// Reuses the current tab only if it is unsaved, clean and empty, so opening a file
        /// replaces a blank untitled tab instead of adding another one.
        /// </summary>
        private Doc TargetDoc() {
            if (cur != null && cur.Path == null && !cur.Dirty && cur.Box.TextLength == 0) return cur;
            return NewDocTab();
        }

        /// <summary>
        /// After Clear, selecting the empty range and setting the selection formatting fixes the
        /// formatting new text starts with. Font, colors, alignment, bullet and indent from earlier
        /// content do not carry over.
        /// </summary>
        private void ResetBox(DorneliaTextBox b) {
            b.Clear();
            b.SelectAll();
            b.SelectionFont = defaultFont;
            b.SelectionColor = b.ForeColor;
            b.SelectionBackColor = b.BackColor;
            b.SelectionAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            b.SelectionBullet = false;
            b.SelectionIndent = 0;
        }

        /// <summary>
        /// SelectDoc runs first so the user sees the document being asked about. Yes returns the
        /// save result, No returns true, and Cancel returns false.
        /// </summary>
        private bool ConfirmDiscard(Doc d) {
            if (!d.Dirty) return true;
            SelectDoc(d);
            var r = Msg.Show(string.Format(L.T("Änderungen an '{0}' speichern?"), DocName(d)), System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxButtons.YesNoCancel);
            if (r == System.Windows.Forms.DialogResult.Yes) return SaveDocument(d, false);
            return r == System.Windows.Forms.DialogResult.No;
        }

        /// <summary>
        /// The recovery entry is removed only after the user confirms the close.
        /// </summary>
        internal bool CloseTab(Doc d) {
            if (d == null || !ConfirmDiscard(d)) return false;
            if (speakDoc == d) StopSpeak();
            Recovery.Remove(d.Id);
            tabs.TabPages.Remove(d.Page);
            d.Page.Dispose();
            // Closing the last tab immediately creates and selects a new untitled one, so at least
            // one tab always stays open.
            if (tabs.TabCount == 0) SelectDoc(NewDocTab());
            else SetCurrent();
            RefreshBrowser();
            return true;
        }
        private void CloseOthers(Doc keep) {
            // Stops at the first tab whose close is refused, then selects keep in every case.
            foreach (Doc d in System.Linq.Enumerable.ToList(AllDocs())) if (d != keep && !CloseTab(d)) return;
            SelectDoc(keep);
        }

        internal void NewDocument() { SelectDoc(NewDocTab()); rtb.Focus(); }

        /// <summary>
        /// Keeps a most-recent-first list with no duplicates, ignoring case, capped at 12. Adding a
        /// new path to a full list drops the oldest entry, and re-adding an existing path moves it
        /// to the front.
        /// </summary>
        private void AddRecent(string path) {
            S.Recent.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            S.Recent.Insert(0, path);
            if (S.Recent.Count > 12) S.Recent.RemoveRange(12, S.Recent.Count - 12);
            S.Save();
        }

        /// <summary>
        /// Uses rtf when it is non-empty and falls back to text, with null treated as empty.
        /// </summary>
        internal void LoadInto(Doc d, string rtf, string text) {
            // While loading is set, BoxTextChanged neither marks the document dirty nor restarts
            // timers. The finally block clears the flag even if assigning Rtf throws.
            loading = true;
            try {
                ResetBox(d.Box);
                if (!string.IsNullOrEmpty(rtf)) d.Box.Rtf = rtf;
                else d.Box.Text = text ?? "";
            } finally { loading = false; }
            // Puts the caret at the start and clears undo, so an undo cannot return to the earlier
            // content. LastWords then takes the loaded text's count as its baseline.
            d.Box.Select(0, 0);
            d.Box.ClearUndo();
            d.LastWords = Util.CountWords(d.Box.Text);
        }
    }
}
