/*
 * Runs the file-browser side of the main window: it lists a folder in a ListView, previews the
 * selected entry, creates, renames, copies and recycles files and folders, takes drag and drop in
 * both directions, and builds the favourites and recent-files menus. Each list item's Tag holds
 * its full path, and SelectedPath reads that path back, so opening, renaming, deleting and
 * previewing all act on the path rather than the displayed text. Any operation that changes the
 * disk ends by calling RefreshBrowser, which rebuilds the list, restores the selection by path and
 * refreshes the preview. Rename and delete also walk the open tabs so their paths follow the
 * change. Dropped files are only stored when dropped; dropTimer hands them to HandleDrop
 * afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.VisualBasic.FileIO;
using System.Speech.Synthesis;

namespace Dornelia
{
    /// <summary>Das Hauptfenster: Datei-Browser, Tabs und Statusleiste.</summary>
    internal partial class MainForm : Form
    {
        internal const char BoxOpen = '☐';
        internal const char BoxDone = '☑';
        /// <summary>
        /// Holds the superscript digits in order, so the character at index n is the superscript
        /// form of n.
        /// </summary>
        const string SupDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        /// <summary>
        /// U+200B is the zero-width space, a character that takes no visible room in the text.
        /// </summary>
        const char NoteEnd = '\u200B';

        /// <summary>
        /// Set in the constructor to the most recently created window.
        /// </summary>
        public static MainForm Instance;

        internal Settings S;
        internal Secrets SecretStore;
        internal Theme CurrentTheme;
        internal SpellChecker Speller;
        internal bool TestMode;

        /// <summary>
        /// Never null after construction; its first entry decides the starting folder.
        /// </summary>
        readonly List<string> startFiles;
        /// <summary>
        /// True only while list.DoDragDrop is running in ListItemDrag; a finally block clears it
        /// even if the drag throws.
        /// </summary>
        bool createdWelcome, dragFromList;
        SearchDialog searchDlg;

        // --- Controls -------------------------------------------------------
        internal FlatTabControl tabs;
        internal SplitContainer split, split2;
        internal ListView list;
        internal TextBox txtPath, previewBox;
        internal Label previewTitle;
        Button btnUp, btnBrowse;
        internal CheckBox chkOnly;
        Panel navPanel, previewPanel;
        ToolStrip tsFiles;
        internal ToolStripDropDownButton btnFav;
        ContextMenuStrip ctx, tabMenu;
        internal MenuStrip menu;
        internal ToolStrip tsMain;
        internal StatusStrip status;
        ToolStripComboBox cbStyle, cbFont, cbSize;
        ToolStripButton btnBold, btnItalic, btnUnder, btnStrike, btnLeft, btnCenter, btnRight,
            btnBullet, btnNumber;
        internal ToolStripButton btnSpeak;
        ToolStripDropDownButton btnSpacing;
        ToolStrip sideBar;
        internal ToolStripButton btnSideOutline, btnSideComments;
        internal ListBox commentList;
        Label commentEmpty;
        Button sideButton;
        internal ToolStripStatusLabel lblFile, lblPos, lblCount, lblRead, lblGoal, lblSpell, lblZoom, lblStudio, lblPage;
        internal ToolStripMenuItem mRecent, mSecret, mDark, mBrowser, mOutline, mSpell, mAutoUpd, mWrap, mFocus, mAutoCorrect, mPageView;
        Panel outlinePanel;
        internal ListBox outlineList;
        Label outlineTitle;
        internal Label focusBar;
        ImageList images;

        // --- Zustand --------------------------------------------------------
        internal Doc cur;                 // aktueller Tab
        internal string Folder;           // angezeigter Ordner im Datei-Browser
        internal bool matrix, focusMode;
        bool loading, updating, findJumpPending;
        int wordCount, untitled;

        string holidayText;
        Color holidayColor = Color.Empty;
        internal string sideMode = "outline"; // welche Seitenleiste: Struktur oder Kommentare
        internal int SpeakProgressCount;
        Timer spellTimer, autosaveTimer, outlineTimer, partyTimer, dropTimer, findTimer, trackTimer, pageTimer;
        int partyTicks;
        string[] pendingDrop;
        Font defaultFont;
        Doc tabMenuDoc;
        bool forceClose, refreshingComments;
        int printPos, printPage, printPages;
        bool printLandscape;
        int commentListWidth;

        FormWindowState fsState;
        FormBorderStyle fsBorder;
        bool fsBrowser, fsOutline;
        Size fsItemSize;

        bool checkingUpdates;
        MatrixRain rain;
        int konamiPos;
        SpeechSynthesizer synth;
        Doc speakDoc;                  // Tab, dessen Text vorgelesen wird, oder null
        int speakBase;
        readonly ToolStripProfessionalRenderer lightRenderer = new ToolStripProfessionalRenderer();
        readonly ToolStripProfessionalRenderer darkRenderer = new ToolStripProfessionalRenderer(new DarkColors());

        // ---- Suchleiste --------------------------------------------------
        Panel findBar;
        FlowLayoutPanel findRow, replaceRow;
        internal TextBox findBox, replaceBox;
        internal CheckBox findCase, findWord;
        internal Label findInfo;
        /// <summary>
        /// Holds one int array per match; matchIndex starts at -1, before any match.
        /// </summary>
        internal List<int[]> matches = new List<int[]>();
        int matchIndex = -1;

        public MainForm(Settings settings, List<string> files)
        {
            // Settings are stored before anything else because the theme, the default font and the
            // speller below all read from S.
            Instance = this;
            S = settings;
            SecretStore = Secrets.Load();
            startFiles = files ?? new List<string>();
            CurrentTheme = Theme.Get(S.Dark);
            defaultFont = new Font(S.FontName, S.FontSize);
            Speller = MakeSpeller();

            Folder = AppPaths.Docs;
            EnsureDocsFolder();
            // Favourites are seeded only when the settings did not exist before and hold none, so
            // a user who has emptied the list does not get it refilled.
            if (!S.Existed && S.Favorites.Count == 0)
                S.Favorites.AddRange(new[] { AppPaths.Docs, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) });
            // A file passed at startup overrides the documents folder, so the browser opens next
            // to that file.
            if (startFiles.Count > 0) Folder = Path.GetDirectoryName(startFiles[0]);

            DetectHoliday();

            // BuildUi must run before the timers and the first tab are created, because
            // RefreshBrowser and the other UI methods return early or fail while the controls are
            // null.
            BuildUi();
            CreateTimers();
            NewDocTab();
            SetCurrent();
        }

        internal SpellChecker MakeSpeller()
        {
            // Passes language candidates in priority order: the saved setting, the UI culture, the
            // language of the interface, then both fixed fallbacks. For an English UI on en-US,
            // "en-US" appears several times in the list.
            return new SpellChecker(new[] { S.SpellLang, CultureInfo.CurrentUICulture.Name, L.En ? "en-US" : "de-DE", "de-DE", "en-US" });
        }

        /// <summary>
        /// Returns null while no tab is current, so callers must check it.
        /// </summary>
        internal DorneliaTextBox rtb { get { return cur == null ? null : cur.Box; } }

        // ======================================================================
        //  Datei-Browser (linker Bereich)
        // ======================================================================

        /// <summary>Aktualisiert Dateiliste, Vorschau und Pfadzeile.</summary>
        internal void RefreshBrowser()
        {
            // Guards calls made before BuildUi has created the list.
            if (list == null) return;
            txtPath.Text = Folder;
            // The selection is read before Items.Clear, which would lose it. It is re-applied by
            // path after the rebuild.
            string keep = SelectedPath();

            // Holds the paths of files open in any tab, compared without regard to case, so those
            // files can be shown in bold.
            HashSet<string> open = new HashSet<string>(AllDocs().Where(d => d.Path != null).Select(d => d.Path), StringComparer.OrdinalIgnoreCase);
            list.BeginUpdate();
            list.Items.Clear();
            try
            {
                DirectoryInfo di = new DirectoryInfo(Folder);
                // Hidden and system folders are skipped. Folders come first, sorted by name, and
                // files follow in their own sorted block.
                foreach (DirectoryInfo d in di.GetDirectories().Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        .OrderBy(x => x.Name))
                {
                    ListViewItem it = new ListViewItem(d.Name, 0);
                    // A folder row gets the localized type text, an empty size column and a date
                    // whose format follows the interface language, for example 2024-05-01 14:30 in
                    // English or 01.05.2024 14:30 in German.
                    it.SubItems.Add(L.T("Ordner")); it.SubItems.Add(""); it.SubItems.Add(d.LastWriteTime.ToString(L.En ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm"));
                    it.Tag = d.FullName;
                    list.Items.Add(it);
                }
                foreach (FileInfo f in di.GetFiles().Where(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0 && x.Extension != ".tmp")
                        .OrderBy(x => x.Name))
                {
                    bool isDornelia = f.Extension.Equals(".dornelia", StringComparison.OrdinalIgnoreCase);
                    bool isDocx = f.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase);
                    // The "only .dornelia" filter applies to files only; folders stay visible so
                    // the user can still navigate.
                    if (chkOnly.Checked && !isDornelia) continue;
                    // Icon index: 1 for .dornelia, 3 for .docx, 2 for every other file.
                    ListViewItem it = new ListViewItem(f.Name, isDornelia ? 1 : (isDocx ? 3 : 2));
                    // The type column is the extension without its dot, in upper case: ".docx"
                    // becomes "DOCX". A file with no extension, or one ending in a bare dot, shows
                    // the localized word for file instead.
                    it.SubItems.Add(f.Extension.Length > 1 ? f.Extension.Substring(1).ToUpperInvariant() : L.T("Datei"));
                    it.SubItems.Add(Util.FormatSize(f.Length));
                    it.SubItems.Add(f.LastWriteTime.ToString(L.En ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm"));
                    it.Tag = f.FullName;
                    if (isDornelia) it.ForeColor = CurrentTheme.DorneliaColor;
                    if (open.Contains(f.FullName)) it.Font = new Font(list.Font, FontStyle.Bold);
                    list.Items.Add(it);
                }
            }
            catch (Exception ex) { lblFile.Text = L.T("Ordner nicht lesbar:") + " " + ex.Message; }
            list.EndUpdate();

            if (keep != null) SelectInBrowser(keep);
            UpdatePreview();
        }

        internal void SelectInBrowser(string path)
        {
            foreach (ListViewItem it in list.Items)
            {
                // Every item is assigned, so all other items are deselected. If no Tag matches,
                // nothing stays selected.
                it.Selected = string.Equals((string)it.Tag, path, StringComparison.OrdinalIgnoreCase);
                if (it.Selected) it.EnsureVisible();
            }
        }

        internal void SetFolder(string path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                // GetFullPath normalizes relative or mixed input before it becomes the browsed
                // folder.
                Folder = Path.GetFullPath(path);
                RefreshBrowser();
            }
            else { Msg.Warn(L.T("Ordner nicht gefunden:") + "\n" + path); txtPath.Text = Folder; }
        }

        void GoUp()
        {
            // The trailing backslash is trimmed first, so "C:\A\B\" moves up to "C:\A" and not to
            // "C:\A\B". A drive root keeps it ("C:" alone would be the drive's current folder): it
            // has no parent, so nothing happens there.
            DirectoryInfo parent = Directory.GetParent(Folder == Path.GetPathRoot(Folder) ? Folder : Folder.TrimEnd('\\'));
            if (parent != null) SetFolder(parent.FullName);
        }

        internal string SelectedPath()
        {
            // Only the first selected item counts, even if several are selected.
            return list.SelectedItems.Count > 0 ? (string)list.SelectedItems[0].Tag : null;
        }

        void OpenSelected()
        {
            string p = SelectedPath();
            if (p == null) return;
            // A folder is entered; anything else, including a path that no longer exists, is
            // passed to OpenDocument.
            if (Directory.Exists(p)) SetFolder(p);
            else OpenDocument(p);
        }

        void ListKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Setting Handled keeps the ListView from also applying its own handling to these
                // keys.
                case Keys.Enter: e.Handled = true; OpenSelected(); break;
                case Keys.F2: e.Handled = true; RenameSelected(); break;
                case Keys.Delete: e.Handled = true; RemoveSelected(); break;
                case Keys.F5: e.Handled = true; RefreshBrowser(); break;
                case Keys.Back: e.Handled = true; GoUp(); break;
            }
        }

        internal void UpdatePreview()
        {
            string p = SelectedPath();
            if (p == null)
            {
                previewTitle.Text = L.T("Vorschau");
                previewBox.Text = L.T("Datei anklicken, um hier eine Vorschau zu sehen.");
                return;
            }
            try
            {
                // For a folder, the preview shows only how many direct entries it has, files and
                // subfolders together.
                if (Directory.Exists(p)) { previewTitle.Text = L.T("Ordner:") + " " + Path.GetFileName(p); previewBox.Text = string.Format(L.T("{0} Element(e)"), Directory.GetFileSystemEntries(p).Length); return; }
                FileInfo fi = new FileInfo(p);
                previewTitle.Text = L.T("Vorschau:") + " " + fi.Name;
                string head = "", body;
                string ext = fi.Extension.ToLowerInvariant();
                if (ext == ".dornelia")
                {
                    // Size limits differ by type: 8 MB for .dornelia, 20 MB for .docx, and under 2
                    // MB for other text files.
                    if (fi.Length > 8 * 1024 * 1024) { previewBox.Text = L.T("(Datei zu groß für die Vorschau)"); return; }
                    DorneliaDoc vd = DorneliaFile.Read(p);
                    // For an encrypted file, the preview shows only the modification date and
                    // never the content.
                    if (vd.Encrypted) { previewBox.Text = L.T("🔒 Passwortgeschützt") + "\r\n\r\n" + L.T("Geändert:") + " " + Util.FormatDate(vd.Modified) + "\r\n" + L.T("Der Inhalt ist erst nach Eingabe des Passworts sichtbar."); return; }
                    body = vd.Text;
                    head = L.T("Geändert:") + " " + Util.FormatDate(vd.Modified) + "  ·  " + string.Format(L.T("{0} Wörter"), vd.Words) + "\r\n\r\n";
                }
                else if (ext == ".docx")
                {
                    if (fi.Length > 20 * 1024 * 1024) { previewBox.Text = L.T("(Datei zu groß für die Vorschau)"); return; }
                    // Each paragraph of the Word file contributes its plain text, and paragraphs
                    // are joined with line feeds.
                    body = string.Join("\n", DocxReader.Read(p).AllParas().Select(a => a.PlainText).ToArray());
                    head = L.T("Word-Dokument") + "\r\n\r\n";
                }
                else
                {
                    // Other files are previewed only if they are under 2 MB and Util.IsTextFile
                    // accepts them.
                    if (fi.Length >= 2 * 1024 * 1024 || !Util.IsTextFile(p)) { previewBox.Text = L.T("(keine Textvorschau)"); return; }
                    body = File.ReadAllText(p);
                }
                // The preview is capped at 900 characters. A 1200-character text shows its first
                // 900 characters followed by " …".
                if (body.Length > 900) body = body.Substring(0, 900) + " …";
                // Line endings are first reduced to \n and then widened to \r\n, so that both
                // Windows and Unix files break lines in the TextBox. Without the first step, an
                // existing \r\n would become \r\r\n.
                previewBox.Text = head + body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            catch { previewBox.Text = L.T("(Vorschau nicht möglich)"); }
        }

        static bool ValidName(string name)
        {
            // Rejects empty names and any character Path.GetInvalidFileNameChars lists. The
            // warning is shown here, so callers only return.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Msg.Warn(L.T("Ungültiger Name. Diese Zeichen sind nicht erlaubt:") + " \\ / : * ? \" < > |");
                return false;
            }
            return true;
        }

        void NewDorneliaInBrowser()
        {
            string name = Msg.Input(L.T("Name der neuen .dornelia-Datei:"), "Dil - " + L.T("Neue Datei"), L.T("Neues Dokument"));
            if (string.IsNullOrEmpty(name)) return;
            // The extension is appended before validation, so entering "Notes" creates
            // "Notes.dornelia".
            if (!name.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase)) name += ".dornelia";
            if (!ValidName(name)) return;
            string path = Path.Combine(Folder, name);
            // An existing file is never overwritten. The user is warned and nothing is created.
            if (File.Exists(path)) { Msg.Warn(string.Format(L.T("'{0}' existiert bereits."), name)); return; }
            // Writes an empty document first, so the new file exists on disk before it is opened
            // in a tab.
            try { DorneliaFile.Save(path, "", "", null, null); }
            catch (Exception ex) { Msg.Error(ex.Message); return; }
            RefreshBrowser();
            OpenDocument(path);
        }

        void NewFolderInBrowser()
        {
            string name = Msg.Input(L.T("Name des neuen Ordners:"), "Dil - " + L.T("Neuer Ordner"), L.T("Neuer Ordner"));
            if (string.IsNullOrEmpty(name) || !ValidName(name)) return;
            string path = Path.Combine(Folder, name);
            // Checks for a file with the same name too, since a folder cannot share its name with
            // a file.
            if (Directory.Exists(path) || File.Exists(path)) { Msg.Warn(string.Format(L.T("'{0}' existiert bereits."), name)); return; }
            try { Directory.CreateDirectory(path); } catch (Exception ex) { Msg.Error(ex.Message); }
            RefreshBrowser();
        }

        void RenameSelected()
        {
            string p = SelectedPath();
            if (p == null) return;
            string oldName = Path.GetFileName(p);
            string name = Msg.Input(L.T("Neuer Name:"), "Dil - " + L.T("Umbenennen"), oldName);
            // An empty name, an unchanged name or an invalid name ends the rename without any
            // change.
            if (string.IsNullOrEmpty(name) || name == oldName || !ValidName(name)) return;
            string dst = Path.Combine(Path.GetDirectoryName(p), name);
            if (File.Exists(dst) || Directory.Exists(dst)) { Msg.Warn(string.Format(L.T("'{0}' existiert bereits."), name)); return; }
            try
            {
                // For files, the History entries are moved along with the file. Folders are moved
                // without touching History.
                if (Directory.Exists(p)) Directory.Move(p, dst); else { File.Move(p, dst); History.Move(p, dst); }
            }
            catch (Exception ex) { Msg.Error(ex.Message); return; }
            // Open tabs follow the rename: if the path matches exactly, it is replaced. If the
            // path lies inside a renamed folder, the prefix is swapped, so "old\x.dornelia"
            // becomes "new\x.dornelia". The appended "\\" keeps "old2" from matching "old".
            foreach (Doc d in AllDocs())
                if (d.Path != null)
                {
                    if (string.Equals(d.Path, p, StringComparison.OrdinalIgnoreCase)) d.Path = dst;
                    else if (d.Path.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)) d.Path = dst + d.Path.Substring(p.Length);
                    else continue;
                    // Reached only for tabs whose path changed, because every other tab hits
                    // continue.
                    UpdateTabText(d);
                }
            UpdateTitle(); UpdateStatus(); RefreshBrowser(); SelectInBrowser(dst);
        }

        void RemoveSelected()
        {
            string p = SelectedPath();
            if (p == null) return;
            bool isDir = Directory.Exists(p);
            // Confirms first, with different wording for folders and files.
            if (!Msg.Ask(string.Format(isDir ? L.T("Soll der Ordner '{0}' in den Papierkorb verschoben werden?") : L.T("Soll die Datei '{0}' in den Papierkorb verschoben werden?"), Path.GetFileName(p)))) return;
            try
            {
                // Microsoft.VisualBasic's FileSystem is used because it can send items to the
                // recycle bin, which File.Delete cannot.
                if (isDir) FileSystem.DeleteDirectory(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex) { Msg.Error(ex.Message); }
            foreach (Doc d in AllDocs())
                if (d.Path != null && (string.Equals(d.Path, p, StringComparison.OrdinalIgnoreCase) || d.Path.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    // A tab that showed a removed file, or any file inside a removed folder, keeps
                    // its text and old file name but loses its path. It is marked dirty so it can
                    // still be saved somewhere else.
                    d.Name = Path.GetFileName(d.Path); d.Path = null; d.Dirty = true; UpdateTabText(d);
                }
            UpdateTitle(); UpdateStatus(); RefreshBrowser();
        }

        void ShowInExplorer(string p)
        {
            if (p == null) p = SelectedPath();
            try
            {
                // With /select, Explorer opens the parent folder and highlights the item. Without
                // a selection, the browsed folder itself is opened. Any failure to start Explorer
                // is ignored.
                if (p != null) Process.Start("explorer.exe", "/select,\"" + p + "\"");
                else Process.Start("explorer.exe", "\"" + Folder + "\"");
            }
            catch { }
        }

        /// <summary>Kopiert Dateien/Ordner in den angezeigten Ordner.</summary>
        void CopyIntoFolder(string[] paths)
        {
            if (paths == null) return;
            foreach (string p in paths)
            {
                // Trailing backslashes are trimmed so that a dropped folder path such as "C:\A\B\"
                // still yields the name "B" and its parent "C:\A".
                string name = Path.GetFileName(p.TrimEnd('\\'));
                string srcDir = Path.GetDirectoryName(p.TrimEnd('\\'));
                // Items that already sit in the browsed folder are skipped, because copying them
                // would target themselves.
                if (string.Equals(srcDir, Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                string dst = Path.Combine(Folder, name);
                // Existing names are skipped with a warning rather than overwritten, and the
                // remaining items are still copied.
                if (File.Exists(dst) || Directory.Exists(dst)) { Msg.Warn(string.Format(L.T("'{0}' gibt es hier schon und wurde übersprungen."), name)); continue; }
                try
                {
                    // Folders are copied recursively through FileSystem.CopyDirectory; single
                    // files go through File.Copy.
                    if (Directory.Exists(p)) FileSystem.CopyDirectory(p, dst); else File.Copy(p, dst);
                }
                catch (Exception ex) { Msg.Error(ex.Message); }
            }
            RefreshBrowser();
        }

        // ======================================================================
        //  Datei-Browser: eigene Dateien per Drag & Drop nach außen ziehen
        // ======================================================================

        void ListItemDrag(object sender, ItemDragEventArgs e)
        {
            // The item's full path is offered as a FileDrop, so other programs receive a real
            // file. Only copying is allowed.
            string p = (string)((ListViewItem)e.Item).Tag;
            DataObject data = new DataObject();
            data.SetData(DataFormats.FileDrop, new[] { p });
            dragFromList = true;
            try { list.DoDragDrop(data, DragDropEffects.Copy); }
            finally { dragFromList = false; }
        }

        void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data shows the "not allowed" cursor.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>Merkt sich die abgelegten Pfade; verarbeitet werden sie über den Drop-Timer.</summary>
        void OnDropOpen(object sender, DragEventArgs e)
        {
            // The cast yields null for data that is not a string array, and HandleDrop then does
            // nothing.
            pendingDrop = e.Data.GetData(DataFormats.FileDrop) as string[];
            dropTimer.Start();
        }

        void HandleDrop()
        {
            string[] files = pendingDrop;
            // The pending list is cleared before it is processed, so another timer tick cannot
            // handle the same drop twice.
            pendingDrop = null;
            if (files == null) return;
            foreach (string p in files)
            {
                string ext = Path.GetExtension(p).ToLowerInvariant();
                // Folders are browsed, images with one of the listed extensions (compared in lower
                // case, so ".PNG" counts) are inserted into the current document, and every other
                // path is opened as a document.
                if (Directory.Exists(p)) SetFolder(p);
                else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp") InsertImageFile(p);
                else OpenDocument(p);
            }
        }

        // ======================================================================
        //  Favoriten / Verlauf
        // ======================================================================

        internal void BuildFavMenu()
        {
            // The menu is rebuilt from S.Favorites on each call, so it always mirrors the saved
            // list.
            btnFav.DropDownItems.Clear();
            foreach (string f in S.Favorites)
            {
                // The loop value is copied into a local so each Click handler captures its own
                // folder.
                string folder = f;
                // A drive root such as "C:\" has no last segment after trimming, so the full path
                // is used as its label.
                string name = Path.GetFileName(f.TrimEnd('\\'));
                ToolStripMenuItem mi = new ToolStripMenuItem(name.Length > 0 ? name : f);
                mi.ToolTipText = f;
                mi.Click += (s, e) => SetFolder(folder);
                // Missing folders stay in the list but are disabled and marked, so the user can
                // see them.
                if (!Directory.Exists(f)) { mi.Enabled = false; mi.Text += " " + L.T("(nicht gefunden)"); }
                btnFav.DropDownItems.Add(mi);
            }
            if (S.Favorites.Count == 0) btnFav.DropDownItems.Add(new ToolStripMenuItem(L.T("(noch keine Favoriten)")) { Enabled = false });
            btnFav.DropDownItems.Add(Sep());
            // Matching ignores case and trailing backslashes, so "C:\A" and "c:\a\" count as the
            // same favourite. The remove action removes every entry that matches this way.
            bool isFav = S.Favorites.Any(x => string.Equals(x.TrimEnd('\\'), Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (isFav)
                btnFav.DropDownItems.Add(MI("☆ " + L.T("Aktuellen Ordner entfernen"), () => { S.Favorites.RemoveAll(x => string.Equals(x.TrimEnd('\\'), Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)); S.Save(); }));
            else
                btnFav.DropDownItems.Add(MI("★ " + L.T("Aktuellen Ordner hinzufügen"), () => { S.Favorites.Add(Folder); S.Save(); }));
            SetItemColors(btnFav.DropDownItems, CurrentTheme);
        }

        void BuildRecentMenu()
        {
            mRecent.DropDownItems.Clear();
            int i = 0;
            foreach (string r in S.Recent)
            {
                i++;
                string path = r;
                // The leading "&" makes the number's first digit the menu access key, for example
                // "&3  name".
                ToolStripMenuItem mi = new ToolStripMenuItem("&" + i + "  " + Path.GetFileName(r));
                mi.ToolTipText = r;
                mi.Click += (s, e) => OpenDocument(path);
                mRecent.DropDownItems.Add(mi);
            }
            // An empty list shows one disabled placeholder instead of the separator and the clear
            // action.
            if (i == 0) mRecent.DropDownItems.Add(new ToolStripMenuItem(L.T("(keine)")) { Enabled = false });
            else { mRecent.DropDownItems.Add(Sep()); mRecent.DropDownItems.Add(MI(L.T("Liste leeren"), () => { S.Recent.Clear(); S.Save(); })); }
            SetItemColors(mRecent.DropDownItems, CurrentTheme);
        }

        // ======================================================================
        //   Suchen
        // ======================================================================

        /// <summary>Öffnet das Fenster 'In Dateien suchen' oder holt es nach vorn.</summary>
        internal SearchDialog ShowSearch()
        {
            // A closed search window is disposed, so a new one is created then. Otherwise the open
            // window is brought to the front and reused.
            if (searchDlg == null || searchDlg.IsDisposed)
            {
                searchDlg = new SearchDialog(this);
                // Showing it with this form as owner keeps it above the main window without
                // blocking it.
                searchDlg.Show(this);
            }
            else searchDlg.Activate();
            return searchDlg;
        }

        void ShowSearchAction()
        {
            ShowSearch();
        }
    }
}
