/*
 * Drives MainForm through TestApp helpers for opening, saving, earlier versions, passwords and
 * exports, and checks the results on the editor box, the current Doc, the tab strip and Msg.Log.
 * Msg.TestPassword and Msg.TestAnswer supply the answers to prompts. TestApp.WhenShown registers a
 * handler before the menu call that opens a modal dialog, because that call returns only after the
 * dialog closes. Each test starts a form with TestApp.Start and closes it in finally, and any
 * message switch a test changes is set back there as well.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Opening, saving, earlier versions, password protection and the exports.</summary>
    public class OpenSaveTests
    {
        [Fact]
        public void ProtectedFileOpensWithItsPasswordAndNotAfterThreeWrongOnes()
        {
            MainForm f = TestApp.Start();
            try
            {
                string path = TestApp.Dornelia("Tagebuch.dornelia", "Liebes Tagebuch", "richtig1");
                Msg.TestPassword = "falsch";
                f.OpenDocument(path);
                // The wrong password is asked for three times, each refusal is logged once, and
                // the open then gives up without taking over the path.
                Assert.Equal(3, Msg.Log.Count(x => x == "Falsches Passwort."));
                Assert.NotEqual(path, f.cur.Path);
                // With the right password the same call opens the file, and the tab title ends in
                // a lock sign to mark the protected document.
                Msg.TestPassword = "richtig1";
                f.OpenDocument(path);
                Assert.Equal(path, f.cur.Path);
                Assert.Equal("Liebes Tagebuch", f.rtb.Text);
                Assert.EndsWith("🔒", f.cur.Page.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void OpensWordRtfAndTextFiles()
        {
            MainForm f = TestApp.Start();
            try
            {
                string dir = TestApp.NewDir();
                string docx = Path.Combine(dir, "brief.docx"), rtf = Path.Combine(dir, "alt.rtf"), txt = Path.Combine(dir, "notiz.md");
                // The DOCX title paragraph arrives as its own line, so the editor text reads
                // "Brief\nHallo Welt".
                DocxWriter.Write(new DocBuilder().Title("Brief").P("Hallo Welt").Doc, docx, "Brief");
                File.WriteAllText(rtf, new DocBuilder().P("Aus WordPad").Rtf());
                File.WriteAllText(txt, "# Notiz\nZeile zwei");
                f.OpenDocument(docx);
                Assert.Equal("Brief\nHallo Welt", f.rtb.Text);
                f.OpenDocument(rtf);
                Assert.Equal("Aus WordPad", f.rtb.Text);
                // A Markdown file opens as plain text, and the file label notes that saving turns
                // it into a .dornelia file rather than writing Markdown back.
                f.OpenDocument(txt);
                Assert.Equal("# Notiz\nZeile zwei", f.rtb.Text);
                Assert.EndsWith("(wird beim Speichern als .dornelia gespeichert)", f.lblFile.Text);
                // Four tabs are the start-up document plus the three opened files.
                Assert.Equal(4, f.tabs.TabCount);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void BinaryOversizedAndMissingFilesAreRefused()
        {
            MainForm f = TestApp.Start();
            try
            {
                string dir = TestApp.NewDir();
                string bin = Path.Combine(dir, "bild.dat"), big = Path.Combine(dir, "gross.log");
                // A few raw bytes that the editor classes as binary, not text.
                File.WriteAllBytes(bin, new byte[] { 0x50, 0, 0x4B });
                // SetLength gives a 21 MB file without writing any content, one MB over the 20 MB
                // limit named in the message.
                using (var fs = File.Create(big)) fs.SetLength(21 * 1024 * 1024);
                f.OpenDocument(bin);
                Assert.Equal("'bild.dat' ist keine Textdatei und kann nicht im Editor geöffnet werden.", Msg.Log.Last());
                f.OpenDocument(big);
                Assert.Equal("Die Datei ist zu groß für den Editor (über 20 MB).", Msg.Log.Last());
                // The missing path is put at the top of the recent list first, so the test can see
                // that a failed open drops it from there.
                f.S.Recent.Insert(0, Path.Combine(dir, "weg.dornelia"));
                f.OpenDocument(Path.Combine(dir, "weg.dornelia"));
                Assert.StartsWith("Datei nicht gefunden:", Msg.Log.Last());
                Assert.DoesNotContain(Path.Combine(dir, "weg.dornelia"), f.S.Recent);
                // None of the three files opened a tab, and only the start-up tab remains.
                Assert.Equal(1, f.tabs.TabCount);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void RecentFilesAreListedAndCleared()
        {
            MainForm f = TestApp.Start();
            try
            {
                string a = TestApp.Dornelia("A.dornelia", "a");
                f.OpenDocument(a);
                // The recent menu is shown so its items can be read; entries carry a numbered
                // access key, newest first, so the file just opened comes before the welcome
                // document.
                f.mRecent.ShowDropDown();
                Assert.Equal("&1  A.dornelia", f.mRecent.DropDownItems[0].Text);
                Assert.Equal("&2  Willkommen.dornelia", f.mRecent.DropDownItems[1].Text);
                TestApp.Item(f.mRecent.DropDownItems, "Liste leeren").PerformClick();
                f.mRecent.HideDropDown();
                // Clearing is checked through a fresh Settings.Load, which shows the emptied list
                // was written and not only held in memory.
                Assert.Empty(Settings.Load().Recent);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DroppedFileOpensAndDroppedImageIsInserted()
        {
            MainForm f = TestApp.Start();
            try
            {
                string txt = Path.Combine(TestApp.NewDir(), "gezogen.txt");
                File.WriteAllText(txt, "Hereingezogen");
                // A file drop on the main form opens the file; Until polls because the open may
                // complete after the raised event returns.
                var data = new DataObject(DataFormats.FileDrop, new[] { txt });
                TestApp.Raise(f, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.True(TestApp.Until(() => f.cur.Path == txt));
                Assert.Equal("Hereingezogen", f.rtb.Text);
                string png = Path.Combine(TestApp.NewDir(), "bild.png");
                using (var bmp = new System.Drawing.Bitmap(20, 20)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                // The caret goes to the end, and an image dropped on the editor box itself is
                // inserted there and grows the text, while the document path stays on the text
                // file.
                f.rtb.Select(f.rtb.TextLength, 0);
                TestApp.Raise(f.rtb, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { png }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.True(TestApp.Until(() => f.rtb.TextLength > "Hereingezogen".Length));
                Assert.Equal(txt, f.cur.Path);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SaveAllSavesTextTabsAsDorneliaWithVersions()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The text file sits in the documents folder, so its .dornelia counterpart lands
                // beside it with only the extension changed.
                string txt = Path.Combine(AppPaths.Docs, "notiz.txt");
                File.WriteAllText(txt, "Zeile");
                f.OpenDocument(txt);
                f.rtb.Select(f.rtb.TextLength, 0);
                f.rtb.SelectedText = " mehr";
                // Saving a tab that came from a .txt file writes a .dornelia file, moves the tab
                // to it and clears Dirty.
                TestApp.Menu(f, "&Alle speichern");
                string saved = Path.ChangeExtension(txt, ".dornelia");
                Assert.Equal(saved, f.cur.Path);
                Assert.Equal("Zeile mehr", DorneliaFile.Read(saved).Text);
                Assert.False(f.cur.Dirty);
                f.rtb.SelectedText = " noch";
                // The second save of the same file keeps the previous content as one earlier
                // version; the first save created the file and kept none.
                TestApp.Menu(f, "&Speichern");
                Assert.Single(History.Versions(saved));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SaveAsWritesANewFile()
        {
            MainForm f = TestApp.Start();
            try
            {
                string copy = Path.Combine(AppPaths.Docs, "Kopie");
                // Registered before the menu call, which blocks while the modal Save As dialog is
                // open; the name box is found by its preset "Willkommen" and given a path without
                // extension.
                TestApp.WhenShown("Save As", d =>
                {
                    TestApp.All(d).OfType<ComboBox>().Single(c => c.Text == "Willkommen").Text = copy;
                    TestApp.Press(d, "Save");
                });
                TestApp.Menu(f, "Speichern &unter…");
                // The extension .dornelia is added, the tab moves to the new file, and the
                // original welcome file stays on disk.
                Assert.Equal(copy + ".dornelia", f.cur.Path);
                Assert.Contains("Erste Schritte", DorneliaFile.Read(copy + ".dornelia").Text);
                Assert.True(File.Exists(Path.Combine(AppPaths.Docs, "Willkommen.dornelia")));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void EarlierVersionOpensInNewTabOrIsRestored()
        {
            MainForm f = TestApp.Start();
            try
            {
                // Two saves of a new document leave one earlier version, "Erste Fassung", while
                // "Zweite Fassung" is current.
                f.NewDocument();
                f.rtb.SelectedText = "Erste Fassung";
                f.cur.Path = Path.Combine(AppPaths.Docs, "Text.dornelia");
                f.SaveDocument(f.cur, false);
                f.rtb.SelectAll();
                f.rtb.SelectedText = "Zweite Fassung";
                f.SaveDocument(f.cur, false);
                string compared = null;
                // The inner DiffDialog handler is registered before its button is pressed, because
                // that press blocks until the compare dialog closes.
                TestApp.WhenShown<HistoryDialog>(d =>
                {
                    Assert.Single(TestApp.All(d).OfType<ListView>().Single().Items);
                    Assert.Equal("Erste Fassung", TestApp.All(d).OfType<DorneliaTextBox>().Single().Text);
                    TestApp.WhenShown<DiffDialog>(c => { compared = TestApp.All(c).OfType<Label>().First().Text; c.Close(); });
                    TestApp.Press(d, "Mit jetzt vergleichen");
                    TestApp.Press(d, "In neuem Tab öffnen");
                });
                TestApp.Menu(f, "&Frühere Versionen…");
                // Going from "Erste Fassung" to "Zweite Fassung", one word is new ("Zweite"), one
                // is gone ("Erste") and "Fassung" is shared, giving counts of 1 and 1.
                Assert.Equal("1 Wörter neu (grün), 1 Wörter gelöscht (rot, durchgestrichen)", compared);
                Assert.Equal("Erste Fassung", f.rtb.Text);
                // Opening in a new tab gives a copy named after the document with a suffix, so the
                // saved file itself is not touched.
                Assert.Equal("Text (alte Version)", f.cur.Name);
                // Back on the original tab, Wiederherstellen replaces its text with the earlier
                // version and marks it Dirty instead of saving.
                f.SelectDoc(f.AllDocs().First(d => d.Path != null && d.Path.EndsWith("Text.dornelia")));
                TestApp.WhenShown<HistoryDialog>(d => TestApp.Press(d, "Wiederherstellen"));
                TestApp.Menu(f, "&Frühere Versionen…");
                Assert.Equal("Erste Fassung", f.rtb.Text);
                Assert.True(f.cur.Dirty);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PasswordIsSetAndChanged()
        {
            MainForm f = TestApp.Start();
            try
            {
                string path = f.cur.Path;
                // The first call, with whatever Msg.TestPassword holds, encrypts the open document
                // on disk, so its plain text no longer appears in the file.
                f.SetDocPassword();
                Assert.True(DorneliaFile.Read(path).Encrypted);
                Assert.DoesNotContain("Erste Schritte", File.ReadAllText(path));
                // A second call with a new password encrypts again, and the new password then
                // decrypts the file.
                Msg.TestPassword = "Neu98765";
                f.SetDocPassword();
                DorneliaDoc d = DorneliaFile.Read(path);
                DorneliaFile.Decrypt(d, "Neu98765");
                Assert.Contains("Erste Schritte", d.Text);
                Assert.StartsWith("Gespeichert und mit AES-256 verschlüsselt.", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PasswordProtectionIsRemoved()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.SetDocPassword();
                // Msg.Test is turned off so the real PasswordDialog and message box are shown and
                // driven by clicks; finally turns it back on for the tests that follow.
                Msg.Test = false;
                TestApp.WhenShown<PasswordDialog>(d =>
                {
                    TestApp.WhenShown("Dil", m => TestApp.Press(m, "OK"));
                    // Schutz entfernen shows a confirmation box titled Dil, which the inner
                    // handler registered just before answers with OK.
                    TestApp.Press(d, "Schutz entfernen");
                });
                f.SetDocPassword();
                Msg.Test = true;
                // The password is cleared, and the file is written back in plain text.
                Assert.Null(f.cur.Password);
                Assert.Contains("Erste Schritte", DorneliaFile.Read(f.cur.Path).Text);
            }
            finally { Msg.Test = true; TestApp.Close(f); }
        }

        [Fact]
        public void ExportsHtmlMarkdownTextAndRtf()
        {
            MainForm f = TestApp.Start();
            try
            {
                string dir = TestApp.NewDir();
                // Each export call returns true; the RTF output is then checked by opening it in
                // the editor, which reads it back as text.
                foreach (string k in new[] { "html", "md", "txt", "rtf" }) Assert.True(f.ExportTo(k, Path.Combine(dir, "w." + k)));
                Assert.Contains("<h1 class=\"title\">Willkommen bei Dil!</h1>", File.ReadAllText(Path.Combine(dir, "w.html")));
                // The title and the first heading both become level-one Markdown headings,
                // separated by blank lines.
                Assert.StartsWith("# Willkommen bei Dil!\n\n# Erste Schritte\n\n", File.ReadAllText(Path.Combine(dir, "w.md")));
                Assert.Contains("Viel Spaß!", File.ReadAllText(Path.Combine(dir, "w.txt")));
                f.OpenDocument(Path.Combine(dir, "w.rtf"));
                Assert.Contains("Datei → Neu aus Vorlage", f.rtb.Text);
            }
            finally { TestApp.Close(f); }
        }
    }
}
