/*
 * Creates the main window's toolbar, menu bar and status bar, and connects each item to a command
 * method of the form, so the same action (bold, alignment, save, read aloud) can be reached from
 * several places. The builders only assign the form's control fields and fill their strips;
 * placing the strips on the form happens elsewhere, so these fields are set only after the
 * builders have run. A shared updating flag lets code that changes the combo boxes do so without
 * triggering formatting again. CloseRect is a separate geometry helper that places a small square
 * at the right end of a given rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Dornelia
{
    // ============================== Hauptfenster ==============================
    internal partial class MainForm : Form
    {
        #region UI aufbauen
        /// <summary>Symbolleiste (ToolStrip).</summary>
        private void BuildToolbar()
        {
            // DropDownList style means the user can only pick one of the listed styles and cannot
            // type into this box.
            cbStyle = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = Ui.Px(112), ToolTipText = L.T("Formatvorlage für den Absatz") };
            // Items are added in StyleNames order, and the handler below maps SelectedIndex back
            // into StyleNames by position. The two must stay aligned; the displayed text is the
            // translated name, not the key.
            foreach (string n in StyleNames) cbStyle.Items.Add(L.T(n));
            // After the style is applied, the selection is reset to -1 so the box works like a
            // command list, and picking the same style again still raises the event. The reset
            // raises SelectedIndexChanged again. The updating flag and the SelectedIndex < 0 guard
            // both make that second call return at once.
            cbStyle.SelectedIndexChanged += delegate { if (updating || cbStyle.SelectedIndex < 0) return; ApplyParaStyle(StyleNames[cbStyle.SelectedIndex]); updating = true; cbStyle.SelectedIndex = -1; updating = false; };
            cbFont = new ToolStripComboBox { AutoSize = false, Width = Ui.Px(150), ToolTipText = L.T("Schriftart"), AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
            // Each installed font family contributes its name as a plain string, so cbFont.Text is
            // exactly a family name when it is passed to SetSelFont.
            cbFont.Items.AddRange(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(FontFamily.Families, f => (object)f.Name)));
            // The font handlers pass 0 as the size, and the size handlers pass null as the name.
            // The user can also type here, because the default DropDown style allows free text,
            // which AutoComplete completes from the list.
            cbFont.SelectedIndexChanged += delegate { if (!updating) SetSelFont(cbFont.Text, 0); };
            // A typed name does not raise SelectedIndexChanged, so Enter applies it explicitly.
            // SuppressKeyPress keeps the Return key from also reaching the combo box.
            cbFont.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SetSelFont(cbFont.Text, 0); } };
            // cbSize keeps the editable default style, so any size can be typed as well as the
            // preset values.
            cbSize = new ToolStripComboBox { AutoSize = false, Width = Ui.Px(50), ToolTipText = L.T("Schriftgröße") };
            cbSize.Items.AddRange(new object[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "32", "36", "48", "72" });
            // A pick from the list always parses, because the presets lie between 8 and 72, so no
            // range check is needed here. Text that does not parse is ignored.
            cbSize.SelectedIndexChanged += delegate { float v; if (!updating && float.TryParse(cbSize.Text, out v)) SetSelFont(null, v); };
            // Typed sizes are applied only when 0 < v <= 400; for example "0" or "500" is ignored
            // and the text stays in the box. float.TryParse uses the current culture, so on a
            // German system "10,5" becomes 10.5.
            cbSize.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; float v; if (float.TryParse(cbSize.Text, out v) && v > 0 && v <= 400) SetSelFont(null, v); } };

            // The style and alignment buttons are kept in fields, unlike most toolbar buttons
            // created inline in the array below, so other methods of the form can reach them after
            // construction.
            btnBold = TB(L.T("F"), L.T("Fett (Strg+B)"), () => ToggleStyle(FontStyle.Bold), FontStyle.Bold);
            btnItalic = TB(L.T("K"), L.T("Kursiv (Strg+I)"), () => ToggleStyle(FontStyle.Italic), FontStyle.Italic);
            btnUnder = TB("U", L.T("Unterstrichen (Strg+U)"), () => ToggleStyle(FontStyle.Underline), FontStyle.Underline);
            btnStrike = TB("S", L.T("Durchgestrichen"), () => ToggleStyle(FontStyle.Strikeout), FontStyle.Strikeout);
            btnLeft = TB("⯇", L.T("Linksbündig (Strg+L)"), () => SetAlign(HorizontalAlignment.Left), FontStyle.Regular);
            btnCenter = TB("≡", L.T("Zentriert (Strg+E)"), () => SetAlign(HorizontalAlignment.Center), FontStyle.Regular);
            btnRight = TB("⯈", L.T("Rechtsbündig (Strg+R)"), () => SetAlign(HorizontalAlignment.Right), FontStyle.Regular);
            btnBullet = TB("• " + L.T("Liste"), L.T("Aufzählung"), ToggleBullet, FontStyle.Regular);
            btnNumber = TB("1. " + L.T("Liste"), L.T("Nummerierte Liste"), ToggleNumbering, FontStyle.Regular);
            btnSpeak = TB("🔊 " + L.T("Vorlesen"), L.T("Text vorlesen (Strg+Umschalt+R) – vom Cursor an oder die Markierung"), ToggleSpeak, FontStyle.Regular);
            btnSpacing = new ToolStripDropDownButton("↕") { ToolTipText = L.T("Zeilen- und Absatzabstand"), DisplayStyle = ToolStripItemDisplayStyle.Text };
            // SpacingItems() is called again for the Format menu further down. A ToolStripItem can
            // belong to only one owner, so each call must return new items, or adding them to the
            // second owner would take them out of this drop-down.
            btnSpacing.DropDownItems.AddRange(SpacingItems());
            // The check marks are refreshed each time the drop-down opens, so they show the state
            // at the moment of opening rather than at build time.
            btnSpacing.DropDownOpening += delegate { CheckSpacingItems(btnSpacing.DropDownItems); };

            tsMain = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4, 2, 4, 2) };
            // The array order is the left-to-right order on the toolbar, and the Sep() entries
            // mark the groups. Save calls SaveDocument(cur, false), the same call as the Save menu
            // item; the menu's Save As passes true.
            tsMain.Items.AddRange(new ToolStripItem[]{
                TB(L.T("Neu"), L.T("Neuer Tab (Strg+N)"), NewDocument, FontStyle.Regular),
                TB(L.T("Vorlage"), L.T("Neu aus Vorlage (Strg+Umschalt+N)"), NewFromTemplate, FontStyle.Regular),
                TB(L.T("Öffnen"), L.T("Öffnen (Strg+O)"), OpenWithDialog, FontStyle.Regular),
                TB(L.T("Speichern"), L.T("Speichern als .dornelia (Strg+S)"), () => SaveDocument(cur, false), FontStyle.Regular),
                Sep(),
                cbStyle, cbFont, cbSize, Sep(),
                btnBold, btnItalic, btnUnder, btnStrike, Sep(),
                TB(L.T("A Farbe"), L.T("Textfarbe"), () => PickColor(false), FontStyle.Regular),
                TB(L.T("Marker"), L.T("Hervorhebungsfarbe"), () => PickColor(true), FontStyle.Regular), Sep(),
                btnLeft, btnCenter, btnRight, btnSpacing, btnBullet, btnNumber,
                TB("☑ " + L.T("Checkliste"), L.T("Checkliste ein/aus (Strg+Umschalt+C)"), ToggleChecklist, FontStyle.Regular), Sep(),
                TB(L.T("Bild"), L.T("Bild einfügen"), InsertImage, FontStyle.Regular),
                TB(L.T("Tabelle"), L.T("Tabelle einfügen"), ShowTableDialog, FontStyle.Regular), Sep(),
                TB(L.T("Drucken"), L.T("Drucken (Strg+P)"), PrintDoc, FontStyle.Regular),
                TB("PDF", L.T("Als PDF speichern"), () => SavePdf(null), FontStyle.Regular),
                TB(L.T("Kommentar"), L.T("Kommentar hinzufügen (Strg+Alt+K)"), AddComment, FontStyle.Regular),
                btnSpeak,
                TB(L.T("Fokus"), L.T("Fokus-Modus (F11)"), ToggleFocus, FontStyle.Regular)});
        }
        /// <summary>Hauptmenü (MenuStrip).</summary>
        private void BuildMenu()
        {
            menu = new MenuStrip();
            // The placeholder "-" entry gives the submenu drop-down items from the start. A
            // ToolStripMenuItem without any does not open a submenu and never raises
            // DropDownOpening.
            mRecent = new ToolStripMenuItem(L.T("Zuletzt &geöffnet"));
            mRecent.DropDownItems.Add("-");
            // The recent-files list is rebuilt on every opening, so it reflects files opened since
            // the menu was built.
            mRecent.DropDownOpening += delegate { BuildRecentMenu(); };

            // Datei > Exportieren  (Format-Auswahl)
            ToolStripMenuItem mExport = MenuOf(L.T("&Exportieren"),
                MI(L.T("Als &Word-Dokument (.docx)…"), () => Export("docx")),
                MI(L.T("Als &PDF…"), () => SavePdf(null)),
                MI(L.T("Als &HTML-Webseite…"), () => Export("html")),
                MI(L.T("Als &Markdown (.md)…"), () => Export("md")),
                MI(L.T("Als &Text (.txt)…"), () => Export("txt")),
                MI(L.T("Als &RTF (WordPad)…"), () => Export("rtf")));

            // Datei
            ToolStripMenuItem mFile = MenuOf(L.T("&Datei"),
                MI(L.T("&Neu"), NewDocument, Keys.Control | Keys.N),
                MI(L.T("Neu aus &Vorlage…"), NewFromTemplate, Keys.Control | Keys.Shift | Keys.N),
                MI(L.T("&Öffnen…"), OpenWithDialog, Keys.Control | Keys.O),
                mRecent,
                Sep(),
                MI(L.T("&Speichern"), () => SaveDocument(cur, false), Keys.Control | Keys.S),
                MI(L.T("Speichern &unter…"), () => SaveDocument(cur, true), Keys.Control | Keys.Shift | Keys.S),
                MI(L.T("&Alle speichern"), SaveAll, Keys.Control | Keys.Alt | Keys.S),
                MI(L.T("Als Vorlage speichern…"), SaveAsTemplate),
                MI(L.T("&Frühere Versionen…"), ShowHistory, Keys.Control | Keys.Shift | Keys.H),
                MI(L.T("Tab s&chließen"), () => CloseTab(cur), Keys.Control | Keys.W),
                Sep(),
                MI(L.T("&Passwortschutz…"), SetDocPassword, Keys.Control | Keys.Shift | Keys.P),
                Sep(),
                MI(L.T("Seite &einrichten…"), ShowPageSetup),
                MI(L.T("Druck&vorschau…"), ShowPrintPreview),
                MI(L.T("&Drucken…"), PrintDoc, Keys.Control | Keys.P),
                mExport,
                Sep(),
                MI(L.T("Dokument-&Info"), ShowDocInfo, Keys.Control | Keys.D),
                Sep(),
                MI(L.T("&Beenden"), () => Close(), Keys.Alt | Keys.F4));

            // Bearbeiten
            ToolStripMenuItem mEdit = MenuOf(L.T("&Bearbeiten"),
                MI(L.T("&Rückgängig"), () => rtb.Undo(), Keys.None, "Strg+Z"),
                MI(L.T("&Wiederholen"), () => rtb.Redo(), Keys.None, "Strg+Y"),
                Sep(),
                MI(L.T("&Ausschneiden"), () => rtb.Cut(), Keys.None, "Strg+X"),
                MI(L.T("&Kopieren"), () => rtb.Copy(), Keys.None, "Strg+C"),
                MI(L.T("&Einfügen"), () => rtb.Paste(), Keys.None, "Strg+V"),
                MI(L.T("Alles &markieren"), () => rtb.SelectAll(), Keys.None, "Strg+A"),
                Sep(),
                MI(L.T("&Suchen…"), () => ShowFind(false), Keys.Control | Keys.F),
                MI(L.T("&Weitersuchen"), () => FindStep(1), Keys.F3),
                MI(L.T("&Vorheriger Treffer"), () => FindStep(-1), Keys.Shift | Keys.F3),
                MI(L.T("&Ersetzen…"), () => ShowFind(true), Keys.Control | Keys.H),
                MI(L.T("In &Dateien suchen…"), ShowSearchAction, Keys.Control | Keys.Shift | Keys.F));

            // Einfügen
            ToolStripMenuItem mIns = MenuOf(L.T("&Einfügen"),
                MI(L.T("&Bild…"), InsertImage, Keys.Control | Keys.Shift | Keys.I),
                MI(L.T("&Tabelle…"), ShowTableDialog, Keys.Control | Keys.Shift | Keys.T),
                MI(L.T("&Checkliste ein/aus"), ToggleChecklist, Keys.Control | Keys.Shift | Keys.C),
                MI(L.T("&Inhaltsverzeichnis (einfügen/aktualisieren)"), InsertToc),
                MI(L.T("&Fußnote…"), InsertFootnote, Keys.Control | Keys.Alt | Keys.F),
                MI(L.T("&Kommentar…"), AddComment, Keys.Control | Keys.Alt | Keys.K),
                Sep(),
                MI(L.T("&Datum/Uhrzeit"), () => rtb.SelectedText = DateTime.Now.ToString(L.En ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm"), Keys.Control | Keys.Shift | Keys.D));

            // Format
            ToolStripMenuItem mFormat = new ToolStripMenuItem(L.T("Format&vorlage"));
            // hot holds one shortcut per StyleNames entry by position, and Keys.None entries get
            // no shortcut. It has seven elements and is indexed with the StyleNames index, so more
            // than seven style names would throw IndexOutOfRangeException.
            Keys[] hot = { Keys.Control | Keys.Alt | Keys.D0, Keys.None, Keys.Control | Keys.Alt | Keys.D1,
                           Keys.Control | Keys.Alt | Keys.D2, Keys.Control | Keys.Alt | Keys.D3, Keys.None, Keys.None };
            // The name is copied into the loop-local sn so that each lambda captures its own style
            // name. Capturing the for variable i would share one variable, and every item would
            // see its final value.
            for (int i = 0; i < StyleNames.Length; i++) { string sn = StyleNames[i]; mFormat.DropDownItems.Add(MI(L.T(sn), () => ApplyParaStyle(sn), hot[i])); }

            // MenuOf(…) here nests mFormat and a second set of SpacingItems() as submenus. The
            // keyboard shortcuts Ctrl+B/I/U/L/E/R are registered here, and the toolbar tooltips
            // only name them.
            ToolStripMenuItem mFmt = MenuOf(L.T("F&ormat"),
                mFormat,
                MI(L.T("&Schriftart…"), PickFont),
                MI(L.T("&Fett"), () => ToggleStyle(FontStyle.Bold), Keys.Control | Keys.B),
                MI(L.T("&Kursiv"), () => ToggleStyle(FontStyle.Italic), Keys.Control | Keys.I),
                MI(L.T("&Unterstrichen"), () => ToggleStyle(FontStyle.Underline), Keys.Control | Keys.U),
                MI(L.T("Durch&gestrichen"), () => ToggleStyle(FontStyle.Strikeout)),
                Sep(),
                MI(L.T("Text&farbe…"), () => PickColor(false)),
                MI(L.T("&Hervorhebung…"), () => PickColor(true)),
                MI(L.T("Formatierung &entfernen"), ClearFormatting),
                Sep(),
                MI(L.T("&Linksbündig"), () => SetAlign(HorizontalAlignment.Left), Keys.Control | Keys.L),
                MI(L.T("&Zentriert"), () => SetAlign(HorizontalAlignment.Center), Keys.Control | Keys.E),
                MI(L.T("&Rechtsbündig"), () => SetAlign(HorizontalAlignment.Right), Keys.Control | Keys.R),
                MI(L.T("&Aufzählung"), ToggleBullet),
                MI(L.T("&Nummerierte Liste"), ToggleNumbering),
                MenuOf(L.T("Zeilen- und &Absatzabstand"), SpacingItems()),
                Sep(),
                mWrap = MI(L.T("&Zeilenumbruch"), ToggleWrap));
            // mWrap is assigned inside the argument list, so the same item is both in the menu and
            // in the field, and its check mark is set from S.WordWrap once, after the menu exists.
            mWrap.Checked = S.WordWrap;

            // Ansicht
            mFocus = MI(L.T("&Fokus-Modus"), ToggleFocus, Keys.F11);
            // The check marks of page view, outline and browser start from the stored values of S.
            // mFocus and mDark get no initial check state in this method.
            mPageView = MI(L.T("&Seitenansicht"), TogglePageView, Keys.Control | Keys.Shift | Keys.L); mPageView.Checked = S.PageView;
            mOutline = MI(L.T("&Gliederung"), ToggleOutline, Keys.Control | Keys.Shift | Keys.G); mOutline.Checked = S.Outline;
            mBrowser = MI(L.T("&Dateibrowser"), ToggleBrowser, Keys.Control | Keys.Shift | Keys.B); mBrowser.Checked = S.Browser;
            mDark = MI(L.T("D&unkler Modus"), ToggleDark, Keys.Control | Keys.Shift | Keys.K);
            // Zoom receives +0.1 or -0.1 as a step, and 0f for the 100 % item. Ctrl+0 is used here
            // for zoom, while Ctrl+Alt+0 is the first paragraph-style shortcut above.
            ToolStripMenuItem mView = MenuOf(L.T("&Ansicht"),
                MI(L.T("&Vergrößern"), () => Zoom(0.1f), Keys.Control | Keys.Oemplus, "Strg++"),
                MI(L.T("Ver&kleinern"), () => Zoom(-0.1f), Keys.Control | Keys.OemMinus, "Strg+-"),
                MI("&100 %", () => Zoom(0f), Keys.Control | Keys.D0, "Strg+0"),
                Sep(), mFocus, mPageView, mOutline,
                MI(L.T("&Kommentare"), () => ShowSide("comments"), Keys.Control | Keys.Shift | Keys.M), mBrowser, mDark);

            // Extras
            mSpell = MI(L.T("&Rechtschreibprüfung"), ToggleSpell, Keys.F7);
            mAutoCorrect = MI(L.T("&Autokorrektur"), ToggleAutoCorrect); mAutoCorrect.Checked = S.AutoCorrect;
            // The spelling item is checked only when the stored setting is on and
            // Speller.Available is true, so an unavailable checker never shows as active.
            mSpell.Checked = S.Spell && Speller.Available;
            // When the checker is unavailable, the item is relabelled and disabled. The stored
            // S.Spell value is left unchanged.
            if (!Speller.Available) { mSpell.Text = L.T("Rechtschreibprüfung (nicht verfügbar)"); mSpell.Enabled = false; }
            // The handler flips the stored value, mirrors it in the check mark and saves right
            // away. The lambda reads mAutoUpd, which is assigned in this statement before any
            // click can reach it.
            mAutoUpd = MI(L.T("&Automatisch nach Updates suchen"), () => { S.AutoUpdate = !S.AutoUpdate; mAutoUpd.Checked = S.AutoUpdate; S.Save(); }); mAutoUpd.Checked = S.AutoUpdate;
            ToolStripMenuItem mTools = MenuOf(L.T("&Extras"),
                MI(L.T("&Einstellungen…"), ShowSettings, Keys.Control | Keys.Oemcomma, "Strg+,"),
                mSpell, mAutoCorrect,
                MI(L.T("&Vorlesen"), ToggleSpeak, Keys.Control | Keys.Shift | Keys.R),
                MI(L.T("&Tagesziel festlegen…"), SetGoal),
                Sep(),
                MI(L.T("Nach &Updates suchen…"), () => CheckUpdates(true)),
                mAutoUpd,
                Sep(),
                MI(L.T(".dornelia-Dateien mit Dil &verknüpfen…"), RegisterAssociation),
                MI(L.T("&Desktop-Verknüpfung erstellen"), CreateDesktopShortcut),
                MI(L.T("Dokumente-Ordner &öffnen"), () => SetFolder(AppPaths.Docs)));

            // Hilfe
            ToolStripMenuItem mHelp = MenuOf(L.T("&Hilfe"),
                MI(L.T("&Tastenkürzel"), ShowShortcuts),
                MI(string.Format(L.T("{0}-&Webseite öffnen"), AppInfo.Studio), () => OpenUrl(AppInfo.Url)),
                MI(L.T("&Geheimnisse…"), ShowSecretProgress),
                Sep(),
                MI(L.T("Ü&ber") + " Dil", () => { using (AboutDialog d = new AboutDialog(this)) d.ShowDialog(this); }, Keys.F1));

            // ★ Geheim – nur sichtbar, wenn das Geheimnis „logo" gefunden wurde
            mSecret = MenuOf("★ " + L.T("&Geheim"),
                MI(L.T("&Regenbogentext"), Rainbow),
                MI(L.T("Text &rückwärts"), ReverseSelection),
                MI(L.T("&Wörter mischen"), ShuffleSelection),
                Sep(),
                MI(L.T("&Party-Modus"), StartParty),
                MI(L.T("&Matrix-Modus an/aus"), ToggleMatrix),
                Sep(),
                MI(L.T("Geheimnisse &zurücksetzen"), ResetSecrets));
            // The secret menu is always built but shown only when SecretStore.Found contains
            // "logo". Because mSecret is a field, its visibility can be changed later without
            // rebuilding the menu.
            mSecret.Visible = SecretStore.Found.Contains("logo");

            // This array sets the left-to-right order of the top-level menus, with the hidden
            // secret menu last.
            menu.Items.AddRange(new ToolStripItem[] { mFile, mEdit, mIns, mFmt, mView, mTools, mHelp, mSecret });
        }
        /// <summary>Statusleiste unten.</summary>
        private void BuildStatus()
        {
            status = new StatusStrip();
            lblFile = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            lblPos = new ToolStripStatusLabel();
            lblCount = new ToolStripStatusLabel();
            // lblPage starts hidden, and the reading-time tooltip states a rate of 200 words per
            // minute.
            lblRead = new ToolStripStatusLabel { ToolTipText = L.T("Geschätzte Lesezeit (200 Wörter pro Minute)") }; lblPage = new ToolStripStatusLabel { Visible = false };
            lblGoal = new ToolStripStatusLabel { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline, ToolTipText = L.T("Tagesziel – klicken zum Ändern") };
            lblGoal.Click += delegate { SetGoal(); };
            lblSpell = new ToolStripStatusLabel { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline, ToolTipText = K(L.T("Rechtschreibprüfung ein/aus (F7)")) };
            lblSpell.Click += delegate { ToggleSpell(); };
            lblZoom = new ToolStripStatusLabel();
            // holidayText and the " · " separator are prepended only when holidayText is not null;
            // otherwise the label reads only the "von" text followed by the studio name.
            lblStudio = new ToolStripStatusLabel { Text = (holidayText != null ? holidayText + "  ·  " : "") + L.T("von") + " " + AppInfo.Studio, IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline, ToolTipText = AppInfo.Url };
            lblStudio.Click += delegate { OpenUrl(AppInfo.Url); };
            // Every label except lblFile gets a left border and horizontal padding. lblFile comes
            // first and has Spring set, so it takes up the remaining width and pushes the bordered
            // labels to the right end.
            foreach (ToolStripStatusLabel l in new[] { lblPage, lblPos, lblCount, lblRead, lblGoal, lblSpell, lblZoom, lblStudio })
            { l.BorderSides = ToolStripStatusLabelBorderSides.Left; l.Padding = new Padding(6, 0, 6, 0); }
            status.Items.AddRange(new ToolStripItem[] { lblFile, lblPage, lblPos, lblCount, lblRead, lblGoal, lblSpell, lblZoom, lblStudio });
        }
        #endregion

        /// <summary>
        /// The result is a square Ui.Px(16) wide, starting Ui.Px(20) left of r.Right and centred
        /// vertically. If Ui.Px returned its argument, r = (0, 0, 100, 30) would give x = 80 and y
        /// = (30 - 16) / 2 = 7, leaving 4 at the right. Integer division rounds down, so a height
        /// of 31 also gives 7.
        /// </summary>
        private static Rectangle CloseRect(Rectangle r)
        {
            return new Rectangle(r.Right - Ui.Px(20), r.Y + (r.Height - Ui.Px(16)) / 2, Ui.Px(16), Ui.Px(16));
        }
    }
}
