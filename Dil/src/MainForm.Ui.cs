using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Dornelia
{
    // ============================== Hauptfenster: Aufbau ==============================
    internal partial class MainForm : Form
    {
        /// <summary>Formatvorlagen in der Reihenfolge des Menüs (und seiner Tastenkürzel).</summary>
        internal static readonly string[] StyleNames = { "Normal", "Titel", "Überschrift 1", "Überschrift 2", "Überschrift 3", "Zitat", "Code" };
        static readonly Keys[] Konami = { Keys.Up, Keys.Up, Keys.Down, Keys.Down, Keys.Left, Keys.Right, Keys.Left, Keys.Right, Keys.B, Keys.A };
        /// <summary>Titel von Inhaltsverzeichnis und Fußnoten in beiden Sprachen der Oberfläche.</summary>
        static readonly string[] TocTitles = { "Inhaltsverzeichnis", "Table of contents" };
        /// <summary>
        /// Index 0 is German and 1 is English, parallel to TocTitles.
        /// </summary>
        static readonly string[] NoteTitles = { "Fußnoten", "Footnotes" };
        /// <summary>Eine Zeile des Verzeichnisses: Überschrift, Tab, Seitenzahl.</summary>
        static readonly Regex TocLineRx = new Regex(@"^[^\t]+\t[0-9]+$");
        /// <summary>Eine Zeile der Fußnoten: hochgestellte Nummer (1), Leerzeichen, Text (2).</summary>
        static readonly Regex EntryRx = new Regex("^([" + SupDigits + "]+) (.*)$");
        /// <summary>Fußnotenzeichen im Text: hochgestellte Ziffern mit U+200B dahinter.</summary>
        static readonly Regex MarkerRx = new Regex("[" + SupDigits + "]+" + NoteEnd);
        /// <summary>Typische Tippfehler (klein geschrieben) und ihre Verbesserung.</summary>
        static readonly Dictionary<string, string> FixDe = new Dictionary<string, string>
        {
            { "dei", "die" }, { "udn", "und" }, { "nciht", "nicht" }, { "dsa", "das" }, { "imemr", "immer" },
            { "vieleicht", "vielleicht" }, { "eigendlich", "eigentlich" }, { "wiederrum", "wiederum" }, { "ziemlcih", "ziemlich" }
        };
        /// <summary>
        /// Keys are lowercase, as in FixDe.
        /// </summary>
        static readonly Dictionary<string, string> FixEn = new Dictionary<string, string>
        {
            { "teh", "the" }, { "adn", "and" }, { "recieve", "receive" }, { "thier", "their" }, { "becuase", "because" },
            { "definately", "definitely" }, { "seperate", "separate" }, { "occured", "occurred" }, { "untill", "until" }
        };

        /// <summary>Baut Fenster, Dateibrowser, Tabs, Seitenleiste, Menü, Symbol- und Statusleiste.</summary>
        void BuildUi()
        {
            Text = "Dil | ZalmeTec";
            Icon = Logo.AppIcon;
            // Set before the child controls are built so that they inherit it.
            Font = new Font("Segoe UI", 9f);
            // The form sees key presses before the focused control, so window-wide shortcuts work
            // in any control.
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(S.Width, S.Height);
            if (S.Maximized) WindowState = FormWindowState.Maximized;
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDropOpen;

            BuildMenu();
            BuildToolbar();
            BuildStatus();
            BuildFindBar();
            MainMenuStrip = menu;

            // FixedPanel keeps the browser width when the window is resized. The settings decide
            // whether the browser starts collapsed.
            split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1Collapsed = !S.Browser };
            // Here the side panel on the right keeps its width instead.
            split2 = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, Panel2Collapsed = !S.Outline };
            split.Panel1.Controls.AddRange(BuildBrowser());
            split.Panel2.Controls.Add(split2);

            // Rechts: Tabs mit Fokusleiste und Suchleiste, daneben Gliederung/Kommentare
            tabs = new FlatTabControl { Dock = DockStyle.Fill, Padding = new Point(Ui.Px(18), Ui.Px(4)) };
            tabs.DrawItem += DrawTab;
            tabs.MouseDown += TabMouseDown;
            tabs.SelectedIndexChanged += delegate { SetCurrent(); };
            focusBar = new Label { Dock = DockStyle.Top, Height = Ui.Px(30), Visible = false, TextAlign = ContentAlignment.MiddleCenter };
            // Same docking rule: focusBar and then findBar take the top, and tabs fill the rest.
            split2.Panel1.Controls.AddRange(new Control[] { tabs, findBar, focusBar });
            split2.Panel2.Controls.Add(BuildSidePanel());

            tabMenu = new ContextMenuStrip();
            tabMenu.Items.AddRange(new ToolStripItem[] {
                MI(L.T("Tab schließen"), () => CloseTab(tabMenuDoc)),
                MI(L.T("Andere Tabs schließen"), () => CloseOthers(tabMenuDoc)),
                Sep(),
                MI(L.T("Frühere Versionen…"), () => { SelectDoc(tabMenuDoc); ShowHistory(); }),
                MI(L.T("Pfad kopieren"), () => CopyPath(tabMenuDoc.Path)),
                MI(L.T("Im Explorer zeigen"), () => { if (tabMenuDoc.Path != null) ShowInExplorer(tabMenuDoc.Path); }) });

            // Docking is laid out from the last control in the collection to the first. So status
            // takes the bottom, menu the top, tsMain goes below the menu, and split fills what is
            // left. Split must stay first, or the Fill would cover the bars.
            Controls.AddRange(new Control[] { split, tsMain, menu, status });
        }

        /// <summary>Links: Pfadzeile, Dateileiste, Dateiliste, Filter und Vorschau.</summary>
        Control[] BuildBrowser()
        {
            navPanel = new Panel { Dock = DockStyle.Top, Height = Ui.Px(32), Padding = new Padding(Ui.Px(4)) };
            btnUp = new Button { Text = "↑", Dock = DockStyle.Left, Width = Ui.Px(32) };
            btnUp.Click += delegate { GoUp(); };
            btnBrowse = new Button { Text = L.T("Ordner…"), Dock = DockStyle.Right, Width = Ui.Px(80) };
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog { SelectedPath = Folder })
                    if (fb.ShowDialog(this) == DialogResult.OK) SetFolder(fb.SelectedPath);
            };
            txtPath = new TextBox { Dock = DockStyle.Fill };
            // SuppressKeyPress stops the Return from reaching the single-line box, so it does not
            // beep.
            txtPath.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SetFolder(txtPath.Text.Trim()); } };
            // txtPath must come before the buttons so its Fill takes only the width between ↑ and
            // "Ordner…".
            navPanel.Controls.AddRange(new Control[] { txtPath, btnUp, btnBrowse });

            btnFav = new ToolStripDropDownButton("★ " + L.T("Favoriten")) { ToolTipText = L.T("Lieblingsordner") };
            btnFav.DropDownOpening += delegate { BuildFavMenu(); };
            // "-" adds a separator. The favourites themselves are rebuilt each time the drop-down
            // opens.
            btnFav.DropDownItems.Add("-");
            tsFiles = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            tsFiles.Items.AddRange(new ToolStripItem[] {
                TB("+ " + L.T("Neu"), L.T("Neue .dornelia-Datei in diesem Ordner"), NewDorneliaInBrowser, FontStyle.Regular),
                TB("+ " + L.T("Ordner"), L.T("Neuer Ordner"), NewFolderInBrowser, FontStyle.Regular),
                btnFav,
                TB(L.T("Suchen…"), L.T("In allen Dateien dieses Ordners suchen (Strg+Umschalt+F)"), ShowSearchAction, FontStyle.Regular),
                TB(L.T("Aktualisieren"), L.T("Aktualisieren (F5)"), RefreshBrowser, FontStyle.Regular) });

            images = new ImageList { ImageSize = new Size(Ui.Px(16), Ui.Px(16)), ColorDepth = ColorDepth.Depth32Bit };
            images.Images.Add(FileIcon(Color.FromArgb(235, 180, 60), true));
            // The order of Images.Add fixes the image indexes: 0 folder, 1 .dornelia, 2 other
            // file, 3 .docx. Code that sets ImageIndex depends on this order.
            foreach (Color c in new[] { Brand.To, Color.Gray, Color.FromArgb(40, 90, 180) }) images.Images.Add(FileIcon(c, false));
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, AllowDrop = true, SmallImageList = images };
            list.Columns.Add(L.T("Name"), Ui.Px(170));
            list.Columns.Add(L.T("Typ"), Ui.Px(60));
            list.Columns.Add(L.T("Größe"), Ui.Px(70), HorizontalAlignment.Right);
            list.Columns.Add(L.T("Geändert"), Ui.Px(110));
            list.ItemActivate += delegate { OpenSelected(); };
            list.KeyDown += ListKeyDown;
            list.SelectedIndexChanged += delegate { UpdatePreview(); };
            list.ItemDrag += ListItemDrag;
            list.DragEnter += OnDragEnter;
            // Items dragged out of the list itself are not copied back into the same folder. If
            // the drop carries no file list, the cast yields null.
            list.DragDrop += (s, e) => { if (!dragFromList) CopyIntoFolder(e.Data.GetData(DataFormats.FileDrop) as string[]); };
            ctx = new ContextMenuStrip();
            ctx.Items.AddRange(new ToolStripItem[] {
                MI(L.T("Öffnen"), OpenSelected),
                MI(L.T("Umbenennen (F2)"), RenameSelected),
                MI(L.T("In den Papierkorb (Entf)"), RemoveSelected),
                Sep(),
                MI(L.T("Pfad kopieren"), () => CopyPath(SelectedPath())),
                MI(L.T("Im Explorer zeigen"), () => ShowInExplorer(null)),
                Sep(),
                MI(L.T("Neue .dornelia-Datei"), NewDorneliaInBrowser),
                MI(L.T("Neuer Ordner"), NewFolderInBrowser),
                MI(L.T("Aktualisieren (F5)"), RefreshBrowser) });
            list.ContextMenuStrip = ctx;

            chkOnly = new CheckBox { Text = L.T("Nur .dornelia-Dateien anzeigen"), Dock = DockStyle.Bottom, Height = Ui.Px(26), Padding = new Padding(Ui.Px(6), 0, 0, 0) };
            chkOnly.CheckedChanged += delegate { RefreshBrowser(); };

            previewPanel = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(220), Padding = new Padding(Ui.Px(4)) };
            previewTitle = new Label { Dock = DockStyle.Top, Height = Ui.Px(22), AutoEllipsis = true, Text = L.T("Vorschau") };
            previewBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
            previewPanel.Controls.AddRange(new Control[] { previewBox, previewTitle });

            // Docking order: navPanel sits at the very top with tsFiles below it. previewPanel
            // sits at the bottom with chkOnly above it, and list fills the middle. Reordering this
            // array moves the bars.
            return new Control[] { list, chkOnly, previewPanel, tsFiles, navPanel };
        }

        /// <summary>Bildchen der Dateiliste: Ordner, .dornelia, andere Datei, .docx.</summary>
        static Bitmap FileIcon(Color color, bool folder)
        {
            // Must equal the ImageList's ImageSize so icons are not rescaled.
            int s = Ui.Px(16);
            Bitmap b = new Bitmap(s, s);
            using (Graphics g = Graphics.FromImage(b))
            using (SolidBrush fill = new SolidBrush(color))
            using (Pen edge = new Pen(ControlPaint.Dark(color)))
            {
                if (folder)
                {
                    // With s = 16 the folder body starts at y 4 and is 14 wide and 10 high. The
                    // tab on top is 8 wide and 4 high from y 2. DrawRectangle adds one pixel, so
                    // the outline uses s - 3.
                    g.FillRectangle(fill, 1, s / 4, s - 2, s * 5 / 8);
                    g.FillRectangle(fill, 1, s / 8, s / 2, s / 4);
                    g.DrawRectangle(edge, 1, s / 4, s - 3, s * 5 / 8);
                }
                else
                {
                    // With s = 16 the page is x 2..13 and 15 high. The coloured band covers y
                    // 8..11.
                    g.FillRectangle(Brushes.White, s / 8, 0, s * 3 / 4, s - 1);
                    g.DrawRectangle(edge, s / 8, 0, s * 3 / 4 - 1, s - 2);
                    g.FillRectangle(fill, s / 8, s / 2, s * 3 / 4, s / 4);
                }
            }
            return b;
        }

        /// <summary>Rechts neben dem Text: Gliederung oder Kommentare, unten die passende Schaltfläche.</summary>
        Control BuildSidePanel()
        {
            outlinePanel = new Panel { Dock = DockStyle.Fill };
            outlineTitle = new Label { Dock = DockStyle.Top, Height = Ui.Px(24), Text = L.T("Gliederung"), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(Ui.Px(4), Ui.Px(4), 0, 0) };
            btnSideOutline = new ToolStripButton(L.T("Inhaltsverzeichnis")) { Checked = true };
            btnSideComments = new ToolStripButton(L.T("Kommentare"));
            btnSideOutline.Click += delegate { ShowSide("outline"); };
            btnSideComments.Click += delegate { ShowSide("comments"); };
            sideBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top, LayoutStyle = ToolStripLayoutStyle.Flow };
            sideBar.Items.AddRange(new ToolStripItem[] { btnSideOutline, btnSideComments });

            // IntegralHeight off lets the list fill its docked area exactly instead of snapping to
            // whole rows.
            outlineList = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Ui.Px(24), BorderStyle = BorderStyle.None, IntegralHeight = false };
            outlineList.DrawItem += DrawOutlineItem;
            // Clicking below the last heading passes -1.
            outlineList.Click += delegate { GoToHeading(outlineList.SelectedIndex); };

            commentList = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawVariable, BorderStyle = BorderStyle.None, IntegralHeight = false, Visible = false };
            commentList.MeasureItem += MeasureComment;
            commentList.DrawItem += DrawComment;
            commentList.Resize += delegate { CommentListResized(); };
            commentList.DoubleClick += delegate { GoToComment(commentList.SelectedIndex); };
            // The menu acts on the comment under the mouse.
            commentList.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) commentList.SelectedIndex = commentList.IndexFromPoint(e.Location); };
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.AddRange(new ToolStripItem[] {
                MI(L.T("Bearbeiten…"), () => EditComment(commentList.SelectedIndex)),
                MI(L.T("Löschen"), () => DeleteComment(commentList.SelectedIndex)) });
            commentList.ContextMenuStrip = cm;
            commentEmpty = new Label
            {
                Dock = DockStyle.Top, Height = Ui.Px(60), Visible = false, Padding = new Padding(Ui.Px(8)),
                Text = L.T("Noch keine Kommentare. Markiere Text und klicke unten auf „Kommentar hinzufügen“.")
            };
            sideButton = new Button { Dock = DockStyle.Bottom, Height = Ui.Px(30), Text = L.T("Inhaltsverzeichnis einfügen") };
            // "comments" must match the string passed to ShowSide, or the button falls back to
            // inserting a table of contents.
            sideButton.Click += delegate { if (sideMode == "comments") AddComment(); else InsertToc(); };

            // outlineTitle docks first at the top, then sideBar and commentEmpty below it, and
            // sideButton at the bottom. The two lists fill the space left, and only one of them is
            // visible at a time.
            outlinePanel.Controls.AddRange(new Control[] { outlineList, commentList, commentEmpty, sideButton, sideBar, outlineTitle });
            return outlinePanel;
        }

        void CopyPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // The clipboard can be held by another process and then throws. The copy is simply
            // dropped. Null or empty paths are skipped first, because SetText rejects them.
            try { Clipboard.SetText(path); } catch { }
        }

        // ---- Bausteine für Menüs und Leisten ----

        internal ToolStripMenuItem MI(string text, Action action, Keys keys = Keys.None, string shortcutText = null)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text);
            mi.Click += delegate { action(); };
            // Without keys the item has no real shortcut. The display string alone shows text but
            // triggers nothing.
            if (keys != Keys.None) mi.ShortcutKeys = keys;
            if (shortcutText != null) mi.ShortcutKeyDisplayString = K(shortcutText);
            return mi;
        }

        internal static ToolStripSeparator Sep() { return new ToolStripSeparator(); }

        ToolStripButton TB(string text, string tip, Action action, FontStyle style)
        {
            ToolStripButton b = new ToolStripButton(text) { ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text };
            // Regular keeps the font inherited from the strip, so no extra Font object is made.
            if (style != FontStyle.Regular) b.Font = new Font("Segoe UI", 9f, style);
            b.Click += delegate { action(); };
            return b;
        }

        static ToolStripMenuItem MenuOf(string text, params ToolStripItem[] items)
        {
            ToolStripMenuItem m = new ToolStripMenuItem(text);
            m.DropDownItems.AddRange(items);
            return m;
        }

        /// <summary>Tastenkürzel in der Sprache der Oberfläche (Strg → Ctrl, Umschalt → Shift, Entf → Del).</summary>
        internal static string K(string s)
        {
            // Only for the English interface, e.g. "Strg+Umschalt+F" becomes "Ctrl+Shift+F".
            // German text is returned unchanged.
            return L.En ? s.Replace("Strg", "Ctrl").Replace("Umschalt", "Shift").Replace("Entf", "Del") : s;
        }

        // ---- Dokumente-Ordner mit Willkommensdokument ----

        void EnsureDocsFolder()
        {
            // The welcome document is written only when the folder does not exist yet. An existing
            // but empty folder gets none.
            if (Directory.Exists(AppPaths.Docs)) return;
            // Any failure is ignored and createdWelcome stays false. If the folder was created
            // before the failure, the next start skips this block.
            try
            {
                Directory.CreateDirectory(AppPaths.Docs);
                Color gray = Color.FromArgb(110, 110, 110);
                DocBuilder w = new DocBuilder()
                    .Title(L.T("Willkommen bei Dil!"))
                    .H1(L.T("Erste Schritte"))
                    .Bullet(L.T("Links ist der Dateibrowser mit Vorschau, Favoriten und Suche."))
                    .Bullet(L.T("Rechts schreibst du – mehrere Dokumente in Tabs."))
                    .Bullet(L.T("Datei → Neu aus Vorlage: Brief, Bewerbung, Notiz, To-do, Protokoll, Bericht."))
                    .Bullet(L.T("Rechts neben dem Text zeigt die Gliederung alle Überschriften."))
                    .H1(L.T("Schreiben"))
                    .Bullet(L.T("Formatvorlagen, Schriften, Farben, Listen, Checklisten, Bilder und Tabellen."))
                    .Bullet(L.T("Rechtschreibprüfung mit roten Wellenlinien – Rechtsklick für Vorschläge."))
                    .Bullet(L.T("F11 startet den Fokus-Modus. Ein Tagesziel stellst du unter Extras ein."))
                    .H1(L.T("Sicherheit"))
                    .Bullet(L.T("Passwortschutz mit AES-256 (Datei → Passwortschutz)."))
                    .Bullet(L.T("Automatische Sicherung – nach einem Absturz ist nichts verloren."))
                    .Bullet(L.T("Frühere Versionen jeder Datei unter Datei → Frühere Versionen."))
                    .H1(L.T("Weitergeben"))
                    .Bullet(L.T("Export als Word (.docx), PDF, HTML, Markdown, Text und RTF – Word-Dateien lassen sich auch öffnen."))
                    .Empty()
                    .P(L.T("Psst … im Programm sind 5 Geheimnisse versteckt. Tipps findest du unter Hilfe → Geheimnisse."), DocBuilder.Fmt(11f, false, gray, "Calibri", true))
                    .P(L.T("Viel Spaß!"), DocBuilder.Fmt(12f, true));
                var text = new List<string>();
                foreach (Para p in w.Doc.AllParas()) text.Add(p.PlainText);
                // Saved as RTF plus the paragraphs' plain text joined with "\n", one line per
                // paragraph.
                DorneliaFile.Save(Path.Combine(AppPaths.Docs, L.T("Willkommen") + ".dornelia"), w.Rtf(), string.Join("\n", text.ToArray()), null, null);
                createdWelcome = true;
            }
            catch { }
        }

        // ---- Feiertage: Gruß in der Statusleiste, Farbe um die Seite ----

        void DetectHoliday()
        {
            DateTime d = DateTime.Today;
            // Christmas covers the 24th to the 26th inclusive, and New Year covers both Dec 31 and
            // Jan 1. On other days both fields are left as they are.
            if (d.Month == 10 && d.Day == 31) { holidayText = "🎃 " + L.T("Fröhliches Halloween!"); holidayColor = Color.FromArgb(255, 232, 205); }
            else if (d.Month == 12 && d.Day >= 24 && d.Day <= 26) { holidayText = "🎄 " + L.T("Frohe Weihnachten!"); holidayColor = Color.FromArgb(226, 242, 228); }
            else if ((d.Month == 12 && d.Day == 31) || (d.Month == 1 && d.Day == 1)) { holidayText = "🎆 " + L.T("Frohes neues Jahr!"); holidayColor = Color.FromArgb(250, 242, 215); }
        }

        /// <summary>
        /// Removes the greeting and the page tint. Every open document gets its theme again, and
        /// Invalidate(true) repaints child controls as well.
        /// </summary>
        internal void NoHoliday()
        {
            holidayText = null;
            holidayColor = Color.Empty;
            lblStudio.Text = L.T("von") + " ZalmeTec";
            foreach (Doc d in AllDocs()) ApplyThemeToDoc(d);
            Invalidate(true);
        }
    }
}
