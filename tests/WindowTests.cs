/*
 * UI tests that start a MainForm through TestApp and drive it directly or by raising protected On…
 * handlers by name. Prompts are answered through Msg.TestInputs and Msg.TestAnswer, and the
 * messages shown are read back from Msg.Log. Each test closes its form in finally, even when an
 * assertion fails. The cases cover the file browser and its context menu, previews, favourites,
 * the tab menu, the side panel, typed and keyed secrets, the about box, and the dark and focus
 * modes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The main window's parts: browser, tabs, side panel, secrets, about box, themes.</summary>
    public class WindowTests
    {
        [Fact]
        public void BrowserNavigatesAndCreatesFolders()
        {
            MainForm f = TestApp.Start();
            try
            {
                // A fresh start shows the documents folder with the welcome document first.
                Assert.Equal(AppPaths.Docs, f.txtPath.Text);
                Assert.Equal("Willkommen.dornelia", f.list.Items[0].Text);
                // The queued name answers the prompt that "+ Ordner" opens.
                Msg.TestInputs.Enqueue("Projekte");
                TestApp.BrowserButton(f, "+ Ordner").PerformClick();
                string sub = Path.Combine(AppPaths.Docs, "Projekte");
                Assert.True(Directory.Exists(sub));
                // The new folder is listed before the welcome file.
                Assert.Equal("Projekte", f.list.Items[0].Text);
                f.txtPath.Text = sub;
                // Pressing Return in the path box navigates to the typed path.
                TestApp.Raise(f.txtPath, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal(sub, f.Folder);
                TestApp.All(f.split.Panel1).OfType<Button>().First(b => b.Text == "↑").PerformClick();
                Assert.Equal(AppPaths.Docs, f.Folder);
                // A name containing a slash is rejected with a logged message, and no folder is
                // created.
                Msg.TestInputs.Enqueue("a/b");
                TestApp.BrowserButton(f, "+ Ordner").PerformClick();
                Assert.StartsWith("Ungültiger Name.", Msg.Log.Last());
                // With the filter on, only folders and .dornelia files remain: here the Projekte
                // folder and the welcome file, two items.
                f.chkOnly.Checked = true;
                Assert.True(f.list.Items.Cast<ListViewItem>().All(i => Directory.Exists((string)i.Tag) || i.Text.EndsWith(".dornelia")));
                Assert.Equal(2, f.list.Items.Count);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void BrowserRenamesRecyclesAndCopiesIn()
        {
            MainForm f = TestApp.Start();
            try
            {
                ContextMenuStrip ctx = f.list.ContextMenuStrip;
                string welcome = Path.Combine(AppPaths.Docs, "Willkommen.dornelia");
                f.SelectInBrowser(welcome);
                // The queued name answers the rename prompt. The open welcome document follows the
                // rename, so f.cur.Path points at the new file.
                Msg.TestInputs.Enqueue("Hallo.dornelia");
                TestApp.Item(ctx.Items, "Umbenennen (F2)").PerformClick();
                string renamed = Path.Combine(AppPaths.Docs, "Hallo.dornelia");
                Assert.True(File.Exists(renamed));
                Assert.Equal(renamed, f.cur.Path);

                string outside = Path.Combine(TestApp.NewDir(), "Extern.txt");
                File.WriteAllText(outside, "von draußen");
                var data = new DataObject(DataFormats.FileDrop, new[] { outside });
                // A drop is simulated by raising OnDragDrop with a file-drop DataObject, which
                // copies the outside file into the shown folder. Dropping the same name again logs
                // that the file was skipped.
                TestApp.Raise(f.list, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal("von draußen", File.ReadAllText(Path.Combine(AppPaths.Docs, "Extern.txt")));
                TestApp.Raise(f.list, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal("'Extern.txt' gibt es hier schon und wurde übersprungen.", Msg.Log.Last());

                f.SelectInBrowser(renamed);
                // Moving the open file to the recycle bin detaches its tab: Path becomes null and
                // Dirty true, so the content counts as unsaved.
                TestApp.Item(ctx.Items, "In den Papierkorb (Entf)").PerformClick();
                Assert.False(File.Exists(renamed));
                Assert.Null(f.cur.Path);
                Assert.True(f.cur.Dirty);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PreviewShowsTextOfFilesButNotOfProtectedOnes()
        {
            MainForm f = TestApp.Start();
            try
            {
                // Creates a password-protected document. Its preview may show the lock notice but
                // none of its text.
                string secret = TestApp.Dornelia("Tagebuch.dornelia", "Geheimer Eintrag", "demo1234");
                string txt = Path.Combine(AppPaths.Docs, "liste.txt");
                File.WriteAllText(txt, "Brot\nMilch");
                string docx = Path.Combine(AppPaths.Docs, "brief.docx");
                DocxWriter.Write(new DocBuilder().P("Sehr geehrte Damen").Doc, docx, "Brief");
                string bin = Path.Combine(AppPaths.Docs, "daten.bin");
                File.WriteAllBytes(bin, new byte[] { 1, 0, 2 });
                // The browser is refreshed because the files were written after it listed the
                // folder.
                f.RefreshBrowser();
                f.SelectInBrowser(Path.Combine(AppPaths.Docs, "Willkommen.dornelia"));
                Assert.Contains("Willkommen bei Dil!", f.previewBox.Text);
                f.SelectInBrowser(secret);
                Assert.StartsWith("🔒 Passwortgeschützt", f.previewBox.Text);
                Assert.DoesNotContain("Geheimer", f.previewBox.Text);
                f.SelectInBrowser(txt);
                // The preview shows the file's "\n" as "\r\n". A .docx preview begins with a type
                // label and a blank line. A binary file gets a fixed placeholder.
                Assert.Equal("Brot\r\nMilch", f.previewBox.Text);
                f.SelectInBrowser(docx);
                Assert.Equal("Word-Dokument\r\n\r\nSehr geehrte Damen", f.previewBox.Text);
                f.SelectInBrowser(bin);
                Assert.Equal("(keine Textvorschau)", f.previewBox.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void FavouritesAddAndRemoveTheShownFolder()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The favourites menu is rebuilt before each use because its items depend on the
                // shown folder. It offers "add" when the folder is not a favourite and "remove"
                // when it is, plus one entry per favourite named after its folder.
                string other = TestApp.NewDir();
                f.SetFolder(other);
                f.BuildFavMenu();
                TestApp.Item(f.btnFav.DropDownItems, "★ Aktuellen Ordner hinzufügen").PerformClick();
                // The new favourite is saved at once, as reloading the settings shows.
                Assert.Contains(other, Settings.Load().Favorites);
                f.SetFolder(AppPaths.Docs);
                f.BuildFavMenu();
                TestApp.Item(f.btnFav.DropDownItems, Path.GetFileName(other)).PerformClick();
                Assert.Equal(other, f.Folder);
                f.BuildFavMenu();
                TestApp.Item(f.btnFav.DropDownItems, "☆ Aktuellen Ordner entfernen").PerformClick();
                Assert.DoesNotContain(other, f.S.Favorites);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void TabMenuClosesOtherTabsAndMiddleClickCloses()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.NewDocument();
                // Keeps the document on the tab at index 1. A right click inside that tab's
                // rectangle opens the private tabMenu, which is read by reflection through
                // TestApp.Field.
                Doc keep = f.AllDocs().ElementAt(1);
                var r = f.tabs.GetTabRect(1);
                TestApp.Raise(f.tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, r.X + 5, r.Y + 5, 0));
                ContextMenuStrip menu = TestApp.Field<ContextMenuStrip>(f, "tabMenu");
                TestApp.Item(menu.Items, "Andere Tabs schließen").PerformClick();
                Assert.Equal(new[] { keep }, f.AllDocs());
                f.NewDocument();
                r = f.tabs.GetTabRect(1);
                // A middle click on the tab at index 1 closes that new tab and leaves the kept
                // document.
                TestApp.Raise(f.tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, r.X + 5, r.Y + 5, 0));
                Assert.Equal(new[] { keep }, f.AllDocs());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SidePanelSwitchesBetweenOutlineAndComments()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The side-panel button is found by its outline-mode text and held as a reference,
                // because its text changes with the mode: it inserts a table of contents in
                // outline mode and adds a comment in comments mode.
                Button side = TestApp.All(f).OfType<Button>().Single(b => b.Text == "Inhaltsverzeichnis einfügen");
                f.btnSideComments.PerformClick();
                Assert.True(f.commentList.Visible);
                Assert.Equal("Kommentar hinzufügen", side.Text);
                // Selects the 12 characters of "Dateibrowser" in the welcome text. The comment is
                // attached there, and the button label counts it.
                f.rtb.Select(f.rtb.RawText.IndexOf("Dateibrowser"), 12);
                Msg.TestInputs.Enqueue("Gut erklärt");
                side.PerformClick();
                Assert.Equal("Gut erklärt", Assert.Single(f.cur.Comments).Text);
                Assert.Equal("Kommentare (1)", f.btnSideComments.Text);
                f.btnSideOutline.PerformClick();
                Assert.True(f.outlineList.Visible);
                // With the caret at the start, the table of contents is inserted at the top of the
                // document.
                f.rtb.Select(0, 0);
                side.PerformClick();
                Assert.StartsWith("Inhaltsverzeichnis\r", f.rtb.RawText);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void TypedAndKeyedSecretsUnlock()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                // Inserting text that contains "matrix" switches the effect on and records the
                // secret.
                f.rtb.SelectedText = "Die rote Pille oder matrix";
                Assert.True(f.matrix);
                Assert.Contains("matrix", f.SecretStore.Found);
                f.ToggleMatrix();
                Assert.False(f.matrix);
                // The Konami sequence is sent as KeyDown events to the form. It puts PARTY in the
                // title, and the saved secrets list both finds in the order they were found.
                foreach (Keys k in new[] { Keys.Up, Keys.Up, Keys.Down, Keys.Down, Keys.Left, Keys.Right, Keys.Left, Keys.Right, Keys.B, Keys.A })
                    TestApp.Raise(f, "OnKeyDown", new KeyEventArgs(k));
                Assert.Contains("konami", f.SecretStore.Found);
                Assert.Contains("PARTY", f.Text);
                Assert.Equal(new[] { "matrix", "konami" }, Secrets.Load().Found);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void AboutBoxLogoUnlocksSecretMenu()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The secret menu stays hidden until the logo in the about box is clicked five
                // times. The box shows the version and how many of the 5 secrets were found.
                Assert.False(f.mSecret.Available);
                using (var about = new AboutDialog(f))
                {
                    about.Show();
                    Assert.Contains(TestApp.All(about).OfType<Label>(), l => l.Text == "Dateibrowser, Editor und Textprogramm für das .dornelia-Format (v2.3).");
                    Assert.Contains(TestApp.All(about).OfType<Label>(), l => l.Text == "Geheimnisse gefunden: 0 / 5");
                    PictureBox logo = TestApp.All(about).OfType<PictureBox>().Single();
                    for (int i = 0; i < 5; i++) TestApp.Raise(logo, "OnClick", System.EventArgs.Empty);
                }
                Assert.True(f.mSecret.Available);
                Assert.Contains("logo", f.SecretStore.Found);
                Assert.Equal("Geheim-Menü freigeschaltet!", Msg.Log.Last());
                f.NewDocument();
                f.rtb.SelectedText = "abc";
                f.rtb.SelectAll();
                // "Text rückwärts" reverses the selected text, and the reset menu item clears the
                // saved secrets.
                TestApp.Menu(f, "Text &rückwärts");
                Assert.Equal("cba", f.rtb.Text);
                TestApp.Menu(f, "Geheimnisse &zurücksetzen");
                Assert.Empty(Secrets.Load().Found);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DarkAndFocusModeSwitch()
        {
            MainForm f = TestApp.Start();
            try
            {
                // Dark mode recolours the controls (the list background's red channel drops below
                // 60) and is saved at once; a second toggle turns it off.
                TestApp.Menu(f, "D&unkler Modus");
                Assert.True(f.S.Dark);
                Assert.True(f.list.BackColor.R < 60);
                Assert.True(Settings.Load().Dark);
                TestApp.Menu(f, "D&unkler Modus");
                Assert.False(f.S.Dark);
                // Focus mode hides the menu and shows the focus bar; a second call brings the menu
                // back.
                f.ToggleFocus();
                Assert.False(f.menu.Visible);
                Assert.True(f.focusBar.Visible);
                Assert.StartsWith("Fokus-Modus", f.focusBar.Text);
                f.ToggleFocus();
                Assert.True(f.menu.Visible);
            }
            finally { TestApp.Close(f); }
        }
    }
}
