/*
 * Provides modal dialogs built on DialogBase: password entry, table insertion, settings, new
 * document from template, and browsing earlier saved versions. Each constructor lays out its
 * controls at fixed coordinates and pre-fills them from its arguments. Callers read the results
 * after ShowDialog returns, either through public fields, through the static PasswordDialog.Ask,
 * or, for settings, by calling Apply, which writes back into the shared Settings object and saves
 * it. The template and history dialogs build their RTF result while loading or closing, and cancel
 * an OK close when no usable result exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace Dornelia
{
    // ---------- Password entry: open, protect, change, remove ------------

    class PasswordDialog : DialogBase
    {
        /// <summary>
        /// tb2 exists only in confirm mode and stays null otherwise, which is why the show-password
        /// handler checks it before use.
        /// </summary>
        TextBox tb1, tb2;
        bool confirm;
        /// <summary>
        /// The extra 60 pixels of height in confirm mode make room for the repeat field. bottom is
        /// read after the base constructor has run, so the buttons sit 40 pixels above the lower
        /// edge in both layouts.
        /// </summary>
        PasswordDialog(string prompt, bool confirm, bool allowRemove)
            : base("Dil - " + L.T("Passwort"), 420, confirm ? 236 : 176)
        {
            this.confirm = confirm;
            int bottom = ClientSize.Height;
            Controls.Add(new Label { Text = prompt, Location = new Point(16, 12), Size = new Size(388, 42) });
            tb1 = new TextBox { Location = new Point(16, 60), Width = 388, UseSystemPasswordChar = true };
            Controls.Add(tb1);
            // y is where the show-password checkbox goes: 92 when it sits directly under the first
            // box, or 146 when it goes below the repeat box.
            int y = 92;
            if (confirm)
            {
                Lbl(L.T("Passwort wiederholen:"), 16, 92, 0);
                tb2 = new TextBox { Location = new Point(16, 112), Width = 388, UseSystemPasswordChar = true };
                Controls.Add(tb2);
                y = 146;
            }
            CheckBox show = new CheckBox { Text = L.T("Passwort anzeigen"), Location = new Point(16, y), AutoSize = true };
            show.CheckedChanged += (s, e) =>
            {
                tb1.UseSystemPasswordChar = !show.Checked;
                if (tb2 != null) tb2.UseSystemPasswordChar = !show.Checked;
            };
            Controls.Add(show);

            // OK uses DialogResult.None so the form stays open until OkClick has validated the
            // input and set OK itself. Cancel closes with Cancel, and the optional remove button
            // closes with Abort, which Ask turns into a removal request.
            Button ok = Btn(L.T("OK"), 236, bottom - 40, 80, DialogResult.None);
            ok.Click += OkClick;
            AcceptButton = ok;
            CancelButton = Btn(L.T("Abbrechen"), 324, bottom - 40, 80, DialogResult.Cancel);
            if (allowRemove) Btn(L.T("Schutz entfernen"), 16, bottom - 40, 130, DialogResult.Abort);
        }
        /// <summary>
        /// An empty password is always rejected. The length-4 minimum and the match check apply
        /// only in confirm mode, so "abc" is accepted when confirm is false but refused when it is
        /// true.
        /// </summary>
        void OkClick(object sender, EventArgs e)
        {
            string p = tb1.Text;
            if (p.Length == 0) { Msg.Warn(L.T("Bitte ein Passwort eingeben.")); return; }
            if (confirm)
            {
                if (p.Length < 4) { Msg.Warn(L.T("Das Passwort muss mindestens 4 Zeichen lang sein.")); return; }
                if (p != tb2.Text) { Msg.Warn(L.T("Die Passwörter stimmen nicht überein.")); return; }
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>Returns the entered password, a removal request, or null when the dialog is cancelled.</summary>
        public static PasswordResult Ask(string prompt, bool confirm, bool allowRemove)
        {
            // When Msg.Test is set, no dialog is shown and the preset test password is returned,
            // so a removal is never requested in that mode.
            if (Msg.Test) return new PasswordResult { Password = Msg.TestPassword };
            using (PasswordDialog d = new PasswordDialog(prompt, confirm, allowRemove))
            {
                // Any result other than OK or Abort, such as closing through the window's title
                // bar, counts as cancel and yields null.
                DialogResult r = d.ShowDialog(Form.ActiveForm);
                if (r == DialogResult.OK) return new PasswordResult { Password = d.tb1.Text };
                if (r == DialogResult.Abort) return new PasswordResult { Remove = true };
                return null;
            }
        }
    }

    // ---------- Insert table ---------------------------------------------

    class TableDialog : DialogBase
    {
        /// <summary>
        /// These are public so the caller can read Rows (1 to 50), Cols (1 to 10) and Header after
        /// ShowDialog returns OK.
        /// </summary>
        public NumericUpDown Rows, Cols;
        public CheckBox Header;
        public TableDialog() : base(L.T("Tabelle einfügen"), 280, 160)
        {
            Lbl(L.T("Zeilen:"), 16, 18, 0);
            Rows = new NumericUpDown { Location = new Point(120, 14), Minimum = 1, Maximum = 50, Value = 3, Width = 70 };
            Lbl(L.T("Spalten:"), 16, 52, 0);
            Cols = new NumericUpDown { Location = new Point(120, 48), Minimum = 1, Maximum = 10, Value = 3, Width = 70 };
            Header = new CheckBox { Text = L.T("Kopfzeile"), Checked = true, Location = new Point(16, 84), AutoSize = true };
            Controls.AddRange(new Control[] { Rows, Cols, Header });
            AcceptButton = Btn(L.T("Einfügen"), 96, 120, 80, DialogResult.OK);
            CancelButton = Btn(L.T("Abbrechen"), 186, 120, 80, DialogResult.Cancel);
        }
    }

    // ---------- Settings --------------------------------------------------

    class SettingsDialog : DialogBase
    {
        /// <summary>
        /// The settings object belongs to the caller. The constructor only reads from it, and Apply
        /// is the only place that writes back.
        /// </summary>
        readonly Settings s;
        ComboBox lang, spellLang, font;
        CheckBox dark, autoUpd, wrap, spell, hf, outline, autoCorr, quotes;
        NumericUpDown autosave, history, size, goal, margin;
        TextBox header, footer, docs;
        /// <summary>
        /// Only Apply sets these. They report whether the language or the documents folder actually
        /// changed during that call.
        /// </summary>
        public bool LanguageChanged, DocsChanged;

        public SettingsDialog(Settings settings) : base(L.T("Einstellungen"), 520, 430)
        {
            s = settings;
            TabControl tabs = new TabControl { Location = new Point(12, 12), Size = new Size(496, 362) };
            Controls.Add(tabs);

            TabPage ta = Page(tabs, L.T("Allgemein"));
            Row(ta, L.T("Sprache (Neustart nötig):"), 16);
            lang = Combo(ta, 16, new[] { "Deutsch", "English" });
            // Only "en" selects the second entry. Any other stored value shows as Deutsch, and
            // Apply would then store "de".
            lang.SelectedIndex = s.Language == "en" ? 1 : 0;
            dark = Check(ta, L.T("Dunkler Modus"), 56, s.Dark);
            autoUpd = Check(ta, L.T("Automatisch nach Updates suchen"), 84, s.AutoUpdate);
            outline = Check(ta, L.T("Gliederung neben dem Text anzeigen"), 112, s.Outline);
            Row(ta, L.T("Sicherungskopie alle (Sekunden):"), 150);
            // Num clamps the stored value into the spinner range, so a saved interval of 5 seconds
            // is shown, and later saved, as 15.
            autosave = Num(ta, 150, 15, 3600, s.AutosaveSeconds);
            Row(ta, L.T("Versionsverlauf: Versionen pro Datei (0 = aus):"), 184);
            history = Num(ta, 184, 0, 500, s.HistoryMax);
            Row(ta, L.T("Dokumente-Ordner (z. B. in OneDrive):"), 222);
            docs = new TextBox { Location = new Point(16, 246), Width = 330, Text = AppPaths.Docs };
            Button pick = new Button { Text = "…", Location = new Point(352, 245), Size = new Size(32, 25) };
            pick.Click += (o, e) =>
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog { SelectedPath = docs.Text, ShowNewFolderButton = true })
                    if (f.ShowDialog(this) == DialogResult.OK) docs.Text = f.SelectedPath;
            };
            ta.Controls.Add(docs); ta.Controls.Add(pick);
            // The OneDrive button is added only when the OneDrive environment variable names an
            // existing folder. It just fills in a "Dil Dokumente" subfolder; Apply creates that
            // folder.
            string od = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(od) && Directory.Exists(od))
            {
                Button oneDrive = new Button { Text = "OneDrive", Location = new Point(390, 245), Size = new Size(82, 25) };
                oneDrive.Click += (o, e) => docs.Text = Path.Combine(od, "Dil Dokumente");
                ta.Controls.Add(oneDrive);
            }
            ta.Controls.Add(new Label { Text = L.T("Vorhandene Dokumente bleiben im alten Ordner."), Location = new Point(16, 276), AutoSize = true, ForeColor = theme.Muted });

            TabPage te = Page(tabs, L.T("Editor"));
            Row(te, L.T("Standardschrift:"), 16);
            // DropDown style lets the user type a font name that is not in the installed list.
            // Apply accepts any non-empty trimmed text.
            font = Combo(te, 16, System.Drawing.FontFamily.Families.Select(f => f.Name).ToArray());
            font.DropDownStyle = ComboBoxStyle.DropDown; font.Text = s.FontName;
            Row(te, L.T("Standardgröße:"), 50);
            // The cast truncates the stored size, so 11.5 is shown as 11 and saved as 11 after OK.
            size = Num(te, 50, 6, 96, (int)s.FontSize);
            wrap = Check(te, L.T("Zeilenumbruch"), 86, s.WordWrap);
            spell = Check(te, L.T("Rechtschreibprüfung"), 114, s.Spell);
            Row(te, L.T("Sprache der Rechtschreibprüfung:"), 146);
            List<string> langs = SpellChecker.Languages();
            // Entry 0 is the automatic choice. IndexOf returns -1 for an empty or unlisted stored
            // language, and Math.Max turns that into 0.
            langs.Insert(0, L.T("(automatisch)"));
            spellLang = Combo(te, 146, langs.ToArray());
            spellLang.SelectedIndex = Math.Max(0, langs.IndexOf(s.SpellLang));
            Row(te, L.T("Tagesziel in Wörtern (0 = aus):"), 184);
            goal = Num(te, 184, 0, 100000, s.GoalWords);
            autoCorr = Check(te, L.T("Autokorrektur (typische Tippfehler verbessern)"), 220, s.AutoCorrect);
            quotes = Check(te, L.T("Typografische Anführungszeichen „…“, Gedankenstrich – und …"), 248, s.SmartQuotes);

            TabPage tp = Page(tabs, L.T("Drucken"));
            hf = Check(tp, L.T("Kopf- und Fußzeile drucken"), 16, s.PrintHeaderFooter);
            Row(tp, L.T("Kopfzeile:"), 52);
            header = new TextBox { Location = new Point(16, 72), Width = 456, Text = s.HeaderText };
            tp.Controls.Add(header);
            Row(tp, L.T("Fußzeile:"), 104);
            footer = new TextBox { Location = new Point(16, 124), Width = 456, Text = s.FooterText };
            tp.Controls.Add(footer);
            Label ph = new Label
            {
                Location = new Point(16, 156),
                Size = new Size(456, 70),
                Text = L.T("Platzhalter: {TITEL} {DATUM} {SEITE} {SEITEN} {AUTOR}\n"
                    + "Mit | trennst du links | Mitte | rechts, z. B. \"{TITEL}||{DATUM}\".")
            };
            tp.Controls.Add(ph);
            Row(tp, L.T("Seitenränder (mm):"), 236);
            margin = Num(tp, 236, 5, 60, s.MarginMm);

            // Both buttons close the form directly. Nothing is stored until the caller runs Apply.
            AcceptButton = Btn(L.T("OK"), 336, 388, 80, DialogResult.OK);
            CancelButton = Btn(L.T("Abbrechen"), 428, 388, 80, DialogResult.Cancel);
        }

        /// <summary>
        /// The helpers below place labels at x 16 and inputs on the right (combo boxes at 290,
        /// spinners at 390), so a row's label and its control share the y passed in.
        /// </summary>
        TabPage Page(TabControl tc, string title)
        {
            TabPage p = new TabPage(title);
            tc.TabPages.Add(p);
            return p;
        }
        void Row(TabPage p, string text, int y)
        {
            // The label is shifted 3 pixels down to line up with the text of the control beside
            // it.
            p.Controls.Add(new Label { Text = text, Location = new Point(16, y + 3), AutoSize = true });
        }
        ComboBox Combo(TabPage p, int y, string[] items)
        {
            ComboBox c = new ComboBox { Location = new Point(290, y), Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(items);
            p.Controls.Add(c);
            return c;
        }
        CheckBox Check(TabPage p, string text, int y, bool value)
        {
            CheckBox c = new CheckBox { Text = text, Location = new Point(16, y), AutoSize = true, Checked = value };
            p.Controls.Add(c);
            return c;
        }
        NumericUpDown Num(TabPage p, int y, int min, int max, int value)
        {
            // Minimum and Maximum are assigned before Value in the initializer, and Value is
            // clamped into that range first, because NumericUpDown throws
            // ArgumentOutOfRangeException for an out-of-range value.
            NumericUpDown n = new NumericUpDown { Location = new Point(390, y), Width = 80, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
            p.Controls.Add(n);
            return n;
        }

        /// <summary>
        /// Copies every control into Settings, then handles a documents-folder change, and finally
        /// saves. The save happens even when the folder change failed.
        /// </summary>
        public void Apply()
        {
            string newLang = lang.SelectedIndex == 1 ? "en" : "de";
            LanguageChanged = newLang != s.Language;
            s.Language = newLang;
            s.Dark = dark.Checked;
            s.AutoUpdate = autoUpd.Checked;
            s.Outline = outline.Checked;
            s.AutosaveSeconds = (int)autosave.Value;
            s.HistoryMax = (int)history.Value;
            if (font.Text.Trim().Length > 0) s.FontName = font.Text.Trim();
            s.FontSize = (float)size.Value;
            s.WordWrap = wrap.Checked;
            s.Spell = spell.Checked;
            // The automatic entry, or no selection, stores an empty string; otherwise the shown
            // language name is stored.
            s.SpellLang = spellLang.SelectedIndex <= 0 ? "" : spellLang.SelectedItem.ToString();
            s.GoalWords = (int)goal.Value;
            s.AutoCorrect = autoCorr.Checked;
            s.SmartQuotes = quotes.Checked;
            s.PrintHeaderFooter = hf.Checked;
            s.PrintHeader = header.Text;
            s.PrintFooter = footer.Text;
            s.MarginMm = (int)margin.Value;
            string newDocs = docs.Text.Trim();
            try
            {
                // Full paths are compared case-insensitively after removing trailing backslashes,
                // so "D:\Docs\" and "d:\docs" count as the same folder and nothing happens. Empty
                // text also keeps the current folder.
                if (newDocs.Length > 0 && !string.Equals(Path.GetFullPath(newDocs).TrimEnd('\\'),
                    Path.GetFullPath(AppPaths.Docs).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    // The folder is created before the switch. If this step or GetFullPath throws,
                    // the catch reports it and AppPaths.Docs, DocsFolder and DocsChanged stay
                    // unchanged.
                    Directory.CreateDirectory(newDocs);
                    newDocs = Path.GetFullPath(newDocs);
                    // A drive root keeps its backslash, because "C:" without one refers to the
                    // current directory on that drive rather than its root.
                    if (newDocs != Path.GetPathRoot(newDocs)) newDocs = newDocs.TrimEnd('\\');
                    // Only favorites exactly equal to the old folder, ignoring case, are
                    // redirected. An entry that differs only by a trailing backslash is left as it
                    // is.
                    for (int i = 0; i < s.Favorites.Count; i++)
                        if (string.Equals(s.Favorites[i], AppPaths.Docs, StringComparison.OrdinalIgnoreCase)) s.Favorites[i] = newDocs;
                    AppPaths.Docs = newDocs; s.DocsFolder = newDocs; DocsChanged = true;
                }
            }
            catch (Exception ex) { Msg.Error(L.T("Der Ordner kann nicht benutzt werden:") + "\n" + ex.Message); }
            s.Save();
        }
    }
    // ---------- New from template ----------------------------------------

    class TemplateDialog : DialogBase
    {
        ListBox list;
        DorneliaTextBox preview;
        Label desc;
        Button del;
        /// <summary>
        /// items holds the templates in the same order as the list entries, so list.SelectedIndex
        /// indexes it directly. Fill rebuilds both together to keep them in step.
        /// </summary>
        List<Template> items;
        /// <summary>
        /// Set only when the form closes with OK while a template is selected.
        /// </summary>
        public string ResultRtf;

        public TemplateDialog() : base(L.T("Neu aus Vorlage"), 760, 480)
        {
            list = new ListBox { Location = new Point(12, 12), Size = new Size(220, 420), IntegralHeight = false, Font = new Font("Segoe UI", 10f) };
            preview = new DorneliaTextBox { Location = new Point(244, 12), Size = new Size(504, 390), ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ZoomFactor = 0.85f };
            desc = new Label { Location = new Point(244, 408), Size = new Size(504, 24), ForeColor = theme.Muted };
            Controls.AddRange(new Control[] { list, preview, desc });
            Button ok = Btn(L.T("Erstellen"), 576, 440, 84, DialogResult.OK);
            AcceptButton = ok;
            CancelButton = Btn(L.T("Abbrechen"), 664, 440, 84, DialogResult.Cancel);
            del = Btn(L.T("Vorlage löschen"), 12, 440, 140, DialogResult.None);
            del.Click += DeleteClick;
            list.SelectedIndexChanged += (s, e) => ShowPreview();
            // A double-click confirms exactly like the Erstellen button; the FormClosing handler
            // then builds the RTF.
            list.DoubleClick += (s, e) => { if (list.SelectedIndex >= 0) { DialogResult = DialogResult.OK; Close(); } };
            FormClosing += (s, e) =>
            {
                // The RTF is generated again at close rather than copied from the preview. If
                // MakeRtf throws, the error is shown and the close is cancelled, so the user can
                // pick another template.
                if (DialogResult == DialogResult.OK && list.SelectedIndex >= 0)
                    try { ResultRtf = items[list.SelectedIndex].MakeRtf(); }
                    catch (Exception ex) { Msg.Error(ex.Message); e.Cancel = true; }
            };
            Fill();
        }

        void Fill()
        {
            // The list is re-read after a delete. The selection resets to the first template,
            // which fires ShowPreview.
            items = Templates.All();
            list.Items.Clear();
            foreach (Template t in items) list.Items.Add(t.Name);
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        void ShowPreview()
        {
            // This guard covers the case where the selection becomes empty, because items cannot
            // be indexed with -1.
            if (list.SelectedIndex < 0) return;
            Template t = items[list.SelectedIndex];
            desc.Text = t.Description;
            // Only custom templates can be deleted, so the button is disabled for the others.
            del.Enabled = t.Custom;
            // A template whose RTF cannot be built shows an empty preview here; the error surfaces
            // only if that template is confirmed.
            try { preview.Rtf = t.MakeRtf(); }
            catch { preview.Text = ""; }
        }
        void DeleteClick(object sender, EventArgs e)
        {
            if (list.SelectedIndex < 0) return;
            Template t = items[list.SelectedIndex];
            if (!t.Custom || !Msg.Ask(string.Format(L.T("Vorlage '{0}' löschen?"), t.Name))) return;
            // The list is refreshed even when the delete failed.
            try { File.Delete(t.File); } catch (Exception x) { Msg.Error(x.Message); }
            Fill();
        }
    }

    // ---------- Version history ------------------------------------------

    class HistoryDialog : DialogBase
    {
        ListView lv;
        DorneliaTextBox preview;
        /// <summary>
        /// This is the current document's password, tried first on every encrypted version.
        /// </summary>
        readonly string password;
        public string ResultRtf;
        /// <summary>
        /// Both restore and new-tab close with OK. The new-tab Click handler sets this flag before
        /// the form closes, so the caller can tell the two apart.
        /// </summary>
        public bool OpenAsNew;
        /// <summary>
        /// The plain text of the version currently shown, used by the compare button. It is null
        /// whenever no version has loaded successfully.
        /// </summary>
        string previewText;

        public HistoryDialog(string path, string password, string currentText)
            : base(L.T("Frühere Versionen") + " - " + Path.GetFileName(path), 820, 500)
        {
            this.password = password;
            Button cmp = Btn(L.T("Mit jetzt vergleichen"), 12, 456, 180, DialogResult.None);
            cmp.Click += (s, e) =>
            {
                // Compare does nothing until a version has loaded. A null current text is compared
                // as an empty string.
                if (previewText == null || lv.SelectedItems.Count == 0) return;
                string title = L.T("Vergleich") + ": " + lv.SelectedItems[0].Text + " → " + L.T("jetzt");
                using (DiffDialog d = new DiffDialog(title, previewText, currentText ?? ""))
                    d.ShowDialog(this);
            };
            lv = new ListView
            {
                Location = new Point(12, 12), Size = new Size(300, 430),
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false
            };
            lv.Columns.Add(L.T("Gespeichert"), Ui.Px(140));
            lv.Columns.Add(L.T("Wörter"), Ui.Px(70), HorizontalAlignment.Right);
            lv.Columns.Add(L.T("Größe"), Ui.Px(70), HorizontalAlignment.Right);
            preview = new DorneliaTextBox
            {
                Location = new Point(324, 12), Size = new Size(484, 430),
                ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                ZoomFactor = 0.85f
            };
            Controls.AddRange(new Control[] { lv, preview });
            Button restore = Btn(L.T("Wiederherstellen"), 400, 456, 130, DialogResult.OK);
            Button asNew = Btn(L.T("In neuem Tab öffnen"), 536, 456, 150, DialogResult.OK);
            asNew.Click += (s, e) => OpenAsNew = true;
            CancelButton = Btn(L.T("Schließen"), 692, 456, 116, DialogResult.Cancel);

            // Each version file becomes one row holding its time, an empty word count and the file
            // size, with the path kept in Tag. ShowPreview fills in the word count the first time
            // the row is viewed.
            foreach (string v in History.Versions(path))
            {
                DateTime t = History.TimeOf(v);
                ListViewItem it = new ListViewItem(t.ToString(L.En ? "yyyy-MM-dd HH:mm:ss" : "dd.MM.yyyy HH:mm:ss"));
                it.SubItems.Add("");
                it.SubItems.Add(Util.FormatSize(new FileInfo(v).Length));
                it.Tag = v;
                lv.Items.Add(it);
            }
            lv.SelectedIndexChanged += (s, e) => ShowPreview();
            // The selection handler is registered just before, so selecting the first row here
            // already loads its preview.
            if (lv.Items.Count > 0) lv.Items[0].Selected = true;
            else preview.Text = L.T("Für diese Datei gibt es noch keine früheren Versionen. "
                + "Sie entstehen automatisch bei jedem Speichern.");
            // Restore, open-in-new-tab and compare stay disabled when the file has no versions.
            restore.Enabled = asNew.Enabled = cmp.Enabled = lv.Items.Count > 0;
            FormClosing += (s, e) =>
            {
                // An OK close is refused while nothing restorable is loaded, for example after a
                // cancelled password prompt or a read error, so the caller never sees OK with
                // ResultRtf null.
                if (DialogResult == DialogResult.OK && ResultRtf == null) e.Cancel = true;
            };
        }

        /// <summary>Preview of the selected snapshot; keeps restorable RTF in ResultRtf.</summary>
        void ShowPreview()
        {
            // Both results are cleared first, so a failed or cancelled load cannot leave the
            // previous row's content restorable.
            ResultRtf = null; previewText = null;
            if (lv.SelectedItems.Count == 0) return;
            ListViewItem it = lv.SelectedItems[0];
            try
            {
                DorneliaDoc doc = DorneliaFile.Read((string)it.Tag);
                if (doc.Encrypted)
                {
                    // A wrong password raises CryptographicException and leads to one prompt. If
                    // the second Decrypt also fails, the outer catch shows the message and
                    // ResultRtf stays null.
                    try { DorneliaFile.Decrypt(doc, password); }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        PasswordResult pr = PasswordDialog.Ask(
                            L.T("Diese Version wurde mit einem anderen Passwort gespeichert.\nBitte Passwort eingeben:"),
                            false, false);
                        if (pr == null) { preview.Text = L.T("🔒 Passwortgeschützt"); return; }
                        DorneliaFile.Decrypt(doc, pr.Password);
                    }
                }
                // A version with empty RTF falls back to its plain text.
                if (doc.Rtf.Length > 0) preview.Rtf = doc.Rtf; else preview.Text = doc.Text;
                it.SubItems[1].Text = Util.CountWords(doc.Text).ToString();
                // The result is read back from the control, so a version stored as plain text is
                // also returned as RTF.
                ResultRtf = preview.Rtf;
                previewText = preview.Text;
            }
            catch (Exception ex) { preview.Text = ex.Message; }
        }
    }
}
