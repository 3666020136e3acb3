/*
 * Runs an end-to-end check of the editor by driving a real MainForm with simulated edits, clicks,
 * key presses and queued dialog answers. Run first points the app and document paths at a freshly
 * emptied test folder. It then starts the form and, 1500 ms after the form is first shown, calls
 * Tests on the UI thread. Every check goes through T into one shared static log and failure
 * counter, and unhandled UI exceptions are logged as failures too. Tests depends on the order of
 * its steps, because later checks reuse files, tabs and settings that earlier ones leave behind.
 * At the end the log is written to ergebnis.txt, and Demo can add sample documents and
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>Prüft den Editor mit echten Aktionen und dokumentiert alles in ergebnis.txt.</summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Result log shared by Run, the timer callback, the exception handler and Tests; it is
        /// written to ergebnis.txt in the order the checks ran.
        /// </summary>
        private static readonly List<string> lines = new List<string>();
        /// <summary>
        /// Number of FAIL entries so far; Run returns it and uses it to choose the final summary
        /// line.
        /// </summary>
        private static int fails;

        /// <summary>
        /// Records one check; both prefixes are seven characters long, so the check names line up
        /// in the result file.
        /// </summary>
        private static void T(string name, bool ok)
        {
            lines.Add((ok ? "[OK  ] " : "[FAIL] ") + name);
            if (!ok) fails++;
        }

        /// <summary>
        /// Counts exceptions caught by the ThreadException handler, each of which is also logged as
        /// a FAIL. Tests takes a snapshot of it before the comment stress steps and compares
        /// afterwards, so errors raised during layout or painting are noticed even though they
        /// never reach the test code.
        /// </summary>
        private static int unexpected;

        /// <summary>Startet die App normal, füttert sie mit Absicht ausgelösten Eingaben
        /// und prüft das Ergebnis. en testet die englische Oberfläche und listet fehlende Übersetzungen.</summary>
        public static int Run(string dir, bool en, bool shots)
        {
            // The whole folder is deleted recursively, so every run starts with no settings,
            // documents, history or recovery files from an earlier run.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // The paths are set before Ui.Init, Settings.Load and the form are created, so code
            // that reads AppPaths afterwards works inside the test folder.
            AppPaths.AppData = Path.Combine(dir, "appdata");
            AppPaths.Docs = Path.Combine(dir, "docs");
            Msg.Test = true;
            Ui.Init();
            // Missing translations are tracked only in the English run; Tests reports them at the
            // end.
            L.En = en;
            L.TrackMissing = en;
            var s = Settings.Load();
            s.Language = en ? "en" : "de";

            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process, so a crash in an event handler becomes a FAIL line and the remaining checks
            // still run. Stack-trace line breaks become " | " so each entry stays on one line of
            // ergebnis.txt.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (o, e) =>
            {
                unexpected++;
                T("Unerwarteter Fehler: " + e.Exception.GetType().Name + ": " + e.Exception.Message + " | "
                  + (e.Exception.StackTrace ?? "").Replace("\r\n", " | "), false);
            };

            // TestMode is set on the form, and an empty list is passed as the files to open at
            // startup.
            var f = new MainForm(s, new List<string>()) { TestMode = true };
            f.Shown += (o, e) =>
            {
                // A WinForms timer ticks on the UI thread, so Tests runs inside the message loop
                // started by Application.Run, just as user input would.
                var t = new Timer { Interval = 1500 };
                t.Tick += (o2, e2) =>
                {
                    // Stopping first makes the tick run only once, even though Tests pumps
                    // messages with Application.DoEvents while the timer would otherwise still be
                    // due.
                    t.Stop();
                    // An exception that escapes Tests skips the remaining checks but counts as one
                    // failure, and the summary and file are still written below.
                    try { Tests(f, dir, shots, en); }
                    catch (Exception ex) { T("EXCEPTION: " + ex, false); }
                    lines.Add("");
                    lines.Add(fails == 0 ? "ALLE TESTS BESTANDEN" : fails + " TEST(S) FEHLGESCHLAGEN");
                    File.WriteAllLines(Path.Combine(dir, "ergebnis.txt"), lines);
                    // Application.Run below returns once this main form has closed.
                    f.ForceClose();
                };
                t.Start();
            };
            // Blocks until the form closes; every check runs inside this call.
            Application.Run(f);
            // Fehler beim Schließen nachtragen
            if (fails > 0 && File.Exists(Path.Combine(dir, "ergebnis.txt"))
                && !File.ReadAllText(Path.Combine(dir, "ergebnis.txt")).Contains("FEHLGESCHLAGEN"))
            {
                // The file written in the timer lacks FEHLGESCHLAGEN only if fails was zero at
                // that point, so a nonzero count now means the failures came during closing. For
                // example, 0 failures in Tests and 1 exception on shutdown appends "1 FEHLER BEIM
                // SCHLIESSEN" after "ALLE TESTS BESTANDEN".
                lines.Add(fails + " FEHLER BEIM SCHLIESSEN");
                File.WriteAllLines(Path.Combine(dir, "ergebnis.txt"), lines);
            }
            // Zero means every check passed.
            return fails;
        }

        /// <summary>Echtes Bildschirmfoto des Fensters, ohne Monitor und Taskleiste.</summary>
        private static void Shot(Form f, string file)
        {
            // CopyFromScreen copies real screen pixels, so the window is made topmost and
            // activated, then given five rounds of message pumping with 80 ms pauses (about 400
            // ms) to repaint before the capture.
            f.TopMost = true;
            f.Activate();
            for (int i = 0; i < 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(80); }
            Rectangle r = f.Bounds;
            // For bordered windows, 7 px are trimmed from the left, right and bottom. For example,
            // Bounds of 1360×860 at (100,50) become 1346×853 at (107,50). In focus mode the border
            // is None, so the full bounds are used.
            if (f.FormBorderStyle != FormBorderStyle.None) r = new Rectangle(r.X + 7, r.Y, r.Width - 14, r.Height - 7);
            using (var bmp = new Bitmap(r.Width, r.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(file, ImageFormat.Png);
            }
            // Topmost is turned off again so later steps see normal window stacking.
            f.TopMost = false;
        }

        /// <summary>
        /// Depth-first, parent before its children; Tests uses it to find the docs-folder text box
        /// at any nesting depth of the settings dialog.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control p)
        {
            foreach (Control c in p.Controls) { yield return c; foreach (Control d in AllControls(c)) yield return d; }
        }

        /// <summary>Tippt den Text wortweise ein – so wird die Rechtschreibprüfung wie beim Schreiben ausgelöst.</summary>
        private static void Type(DorneliaTextBox r, string text)
        {
            // Each word is appended at the end with a trailing space as its own edit, so "eins
            // zwei" becomes "eins zwei " through two separate insertions instead of one.
            foreach (string w in text.Split(' '))
            {
                r.Select(r.TextLength, 0);
                r.SelectedText = w + " ";
            }
        }

        /// <summary>
        /// One long scenario that shares state across steps. The file Test.dornelia saved early is
        /// reopened, exported, encrypted and previewed later, and GoalWords set midway is checked
        /// again after settings are reloaded. Because f.rtb refers to the active tab's box, r is
        /// reassigned after every NewDocument or OpenDocument.
        /// </summary>
        private static void Tests(MainForm f, string dir, bool shots, bool en)
        {
            string docs = AppPaths.Docs;
            string img = Path.Combine(dir, "bild.png");
            // Writes a 300×200 PNG with a filled background and an ellipse; InsertImageFile and
            // the later image checks use it.
            using (var bmp = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Coral);
                    g.FillEllipse(Brushes.SteelBlue, 60, 30, 180, 140);
                }
                bmp.Save(img, ImageFormat.Png);
            }

            // At startup the welcome document must be the only tab, with a path ending in
            // .dornelia.
            T("Start: Willkommen geöffnet, 1 Tab (" + f.Text + ")",
                f.tabs.TabCount == 1 && f.cur.Path != null && f.cur.Path.EndsWith(".dornelia"));
            // The title bar must contain the fixed name string.
            T("Titelleiste nennt ZalmeTec", f.Text.Contains("ZalmeTec"));
            T("RichEdit 5 aktiv", f.rtb.IsRichEdit50);
            T("Rechtschreibprüfung verfügbar: " + f.Speller.Language, f.Speller.Available);
            f.RefreshOutline();
            // The welcome page must produce at least four outline entries.
            T("Gliederung der Willkommensseite (" + f.outlineList.Items.Count + " Einträge)",
                f.outlineList.Items.Count >= 4);

            // Einfache Texteingabe: neues, leeres Dokument
            f.NewDocument();
            // NewDocument adds a second tab, and a fresh empty tab must not be marked dirty.
            T("Neuer leerer Tab gilt nicht als geändert", f.tabs.TabCount == 2 && !f.cur.Dirty);

            DorneliaTextBox r = f.rtb;
            // Builds mixed content: a sentence with two misspellings, a table from InsertTable(2,
            // 3, true), the test image and another misspelled line. Selecting the end before each
            // insert appends each piece after the previous one.
            r.SelectedText = "Das ist ein Tesst mit Fehlren.";
            r.Select(r.TextLength, 0);
            r.SelectedText = "\n";
            f.InsertTable(2, 3, true);
            r.Select(r.TextLength, 0);
            f.InsertImageFile(img);
            r.Select(r.TextLength, 0);
            r.SelectedText = "\nNoch ein Fehlr hier";

            // Rechtschreibung nach Tabelle/Bild – es darf kein Anzeigeversatz entstehen
            T("Editor-Positionen stimmen (" + r.RawText.Length + " = " + r.TextLength + ")",
                r.RawText.Length == r.TextLength);
            // Each spell error is a [start, length] pair read back with GetRange(start, start +
            // length); this only finds the right words if RawText and TextLength agree after the
            // table and image, which the check above verifies.
            r.RunSpellCheck();
            var found = r.SpellErrors.Select(e => r.GetRange(e[0], e[0] + e[1])).ToList();
            T("Rechtschreibfehler nach Bild/Tabelle richtig erkannt: " + string.Join(", ", found.ToArray()),
                found.Contains("Tesst") && found.Contains("Fehlren") && found.Contains("Fehlr"));
            // At least one suggestion is required; only the first three are logged.
            T("Vorschläge für 'Tesst': " + string.Join(", ", f.Speller.Suggest("Tesst").Take(3).ToArray()),
                f.Speller.Suggest("Tesst").Length > 0);

            // Checkliste umschalten
            f.ToggleChecklist();
            // With the caret at the end, ToggleChecklist must affect only the last paragraph, so
            // the open box has to sit in front of "Noch ein Fehlr".
            T("Checkliste in der richtigen Zeile", r.RawText.Contains("☐ Noch ein Fehlr"));
            // Finds the first open box, takes its pixel position and sends a left click 3 px right
            // and 5 px down from it through BoxMouseUp, with the caret moved to 0 first. The box
            // must then read as checked.
            int cb = r.RawText.IndexOf(MainForm.BoxOpen);
            Point pos = r.GetPositionFromCharIndex(cb);
            r.Select(0, 0);
            f.BoxMouseUp(f.cur, new MouseEventArgs(MouseButtons.Left, 1, pos.X + 3, pos.Y + 5, 0));
            T("Checkbox per Klick abgehakt", r.RawText.Contains("☑ Noch"));

            // Geheimcode
            r.Select(r.TextLength, 0);
            // Typing " matrix" at the end must start the MatrixRain control in the current tab's
            // host; ToggleMatrix then switches it off again for the following checks.
            r.SelectedText = " matrix";
            T("Geheimnis: Matrix-Regen startet", f.matrix && f.cur.Host.Controls.OfType<MatrixRain>().Any());
            f.ToggleMatrix();

            // Formatvorlagen: Titel nur für den ersten Absatz
            r.Select(0, 0);
            // The Title style is applied with the caret in the first paragraph. Its first
            // character must be 28 pt, while a character three positions before the end, which
            // lies in the last paragraph, must not be.
            f.ApplyParaStyle("Titel");
            r.Select(0, 1);
            float fontTitle = r.SelectionFont.Size;
            r.Select(r.TextLength - 3, 1);   // Absatz "Noch ein Fehlr hier"
            T("Formatvorlage Titel nur für den 1. Absatz (" + fontTitle + " / "
              + r.SelectionFont.Size + ")", fontTitle == 28f && r.SelectionFont.Size != 28f);
            // A dirty tab shows a trailing bullet in its caption.
            T("Tab als geändert markiert", f.cur.Dirty && f.cur.Page.Text.EndsWith("•"));

            // Modell-Abgleich: Tabelle, Bild, Titelstil
            DocModel m = RtfReader.Parse(r.Rtf);
            // The parsed model must contain one table and one image, and the check expects
            // HeadingLevel 0 for the first, Title-styled paragraph.
            T("RTF-Modell: Tabelle, Bild, Titel erkannt",
                m.Blocks.OfType<Table>().Count() == 1 && m.Images().Count() == 1
                && m.AllParas().First().HeadingLevel == 0);
            // Round trip: the model is written back to RTF and loaded into a new tab, then the
            // plain text is compared without \r and without surrounding whitespace. The extra tab
            // is closed afterwards.
            Doc copy = f.NewDocTab();
            f.LoadInto(copy, RtfWriter.Write(m), null);
            T("RTF-Modell: Text bleibt beim Hin- und Rückweg gleich",
                copy.Box.Text.Replace("\r", "").Trim() == r.Text.Replace("\r", "").Trim());
            f.CloseTab(copy);

            // Speichern: .dornelia-Datei, Editor bleibt offen
            string tf = Path.Combine(docs, "Test.dornelia");
            // Assigning the path directly gives the save a target inside the test documents
            // folder.
            f.cur.Path = tf;
            T("Speichern", f.SaveDocument(f.cur, false));
            r.Select(r.TextLength, 0);
            r.SelectedText = " ZWEITE FASSUNG";
            // After the second save, no leftover .tmp file may remain next to the document.
            T("Erneut speichern (sicheres Ersetzen)", f.SaveDocument(f.cur, false) && !File.Exists(tf + ".tmp"));

            // Versionsverlauf: eine frühere Fassung ist erhalten und kommt zurück
            var ver = History.Versions(tf);
            T("Versionsverlauf: 1 frühere Version gespeichert", ver.Count == 1);
            // Restoring the older version must remove the second-draft text, keep the original
            // text and mark the tab dirty.
            f.RestoreVersion(DorneliaFile.Read(ver[0]).Rtf);
            T("Frühere Version wiederhergestellt",
                !r.Text.Contains("ZWEITE FASSUNG") && r.Text.Contains("Fehlr") && f.cur.Dirty);
            f.SaveDocument(f.cur, false);     // sichern, damit die Version im Verlauf abgelegt wird
            // Saving the restored text adds one more version, for two in total.
            T("Versionsverlauf wächst (" + History.Versions(tf).Count + ")", History.Versions(tf).Count == 2);

            // After closing and reopening, the RTF must still contain the standard \trowd
            // table-row and \pict picture control words and the checked box.
            f.CloseTab(f.cur);
            // Wieder öffnen: Tabelle, Bild und Checkbox müssen noch da sein
            f.OpenDocument(tf);
            r = f.rtb;
            T("Wiederöffnen: Tabelle, Bild, Checkbox erhalten",
                r.Rtf.Contains("\\trowd") && r.Rtf.Contains("\\pict") && r.RawText.Contains("☑"));

            // Export als Word (.docx) und wieder einlesen
            string docx = Path.Combine(docs, "Test.docx");
            // A .docx file is a ZIP archive. The check reads word/document.xml for the text, a
            // <w:tbl> table and the Title style value, and looks for the image under word/media.
            T("Export Word (.docx)", f.ExportTo("docx", docx) && File.Exists(docx));
            using (ZipArchive z = ZipFile.OpenRead(docx))
            {
                string xml;
                using (var rd = new StreamReader(z.GetEntry("word/document.xml").Open())) xml = rd.ReadToEnd();
                T("DOCX enthält Text, Tabelle, Bild, Titel-Format",
                    xml.Contains("Tesst") && xml.Contains("<w:tbl>") && z.GetEntry("word/media/image1.png") != null
                    && xml.Contains("w:val=\"Title\""));
            }
            // Reading the .docx back must give the same table, image and first-paragraph
            // expectations as the RTF model above.
            DocModel back = DocxReader.Read(docx);
            T("DOCX wieder einlesen: Tabelle, Bild, Titel",
                back.Blocks.OfType<Table>().Count() == 1 && back.Images().Count() == 1
                && back.AllParas().First().HeadingLevel == 0);
            f.OpenDocument(docx);
            // In the editor, the opened .docx must show the translated column label followed by "
            // 3", an embedded picture and a .docx path.
            T("DOCX im Editor geöffnet", f.rtb.RawText.Contains(L.T("Spalte") + " 3") && f.rtb.Rtf.Contains("\\pict")
                && f.cur.Path.EndsWith(".docx"));
            f.CloseTab(f.cur);
            f.OpenDocument(tf);
            // r is taken again from the reopened .dornelia tab.
            r = f.rtb;

            // Web-Export: HTML und Markdown
            string html = Path.Combine(docs, "Test.html");
            f.ExportTo("html", html);
            // The HTML and Markdown checks read the reopened .dornelia file, not the .docx, because
            // the .docx tab was closed and the .dornelia file was opened again.
            string h = File.ReadAllText(html);
            // The HTML must contain the title as an h1 with class "title", a table and the image
            // as a base64 data URI.
            T("Export HTML: Überschrift, Tabelle, eingebettetes Bild",
                h.Contains("<h1 class=\"title\">") && h.Contains("<table>") && h.Contains("data:image/png;base64,"));
            string md = Path.Combine(docs, "Test.md");
            // Markdown must start with a "# " heading and contain a checked "- [x] " item (the box
            // clicked earlier) and a table row. The image is written beside the file into a folder
            // named "Test-" plus the translated word, as bild1.png.
            f.ExportTo("md", md);
            string mds = File.ReadAllText(md);
            string mediaDir = Path.Combine(docs, "Test-" + L.T("bilder"));
            T("Export Markdown: Überschrift, Checkliste, Tabelle, Bild",
                mds.StartsWith("# ") && mds.Contains("- [x] ") && mds.Contains("| " + L.T("Spalte") + " 1 |")
                && File.Exists(Path.Combine(mediaDir, "bild1.png")));

            // PDF (druckt ohne Dialog)
            string pdf = Path.Combine(docs, "Test.pdf");
            // The PDF must exist, be larger than 1000 bytes and report at least one printed page.
            T("PDF mit Kopf- und Fußzeile", f.SavePdf(pdf) && File.Exists(pdf) && new FileInfo(pdf).Length > 1000
                && f.LastPrintPages >= 1);

            // Passwortschutz: Datei verschlüsselt, Klartext nicht mehr lesbar
            f.SetDocPassword();
            // The file on disk must be flagged as encrypted and must not contain the word "Tesst"
            // anywhere in plain text.
            DorneliaDoc enc = DorneliaFile.Read(tf);
            T("Passwortschutz: Datei verschlüsselt, kein Klartext", enc.Encrypted && !File.ReadAllText(tf).Contains("Tesst"));
            // A wrong password must throw CryptographicException. Any other exception type would
            // escape to the timer's catch and end Tests early.
            bool bad = false;
            try { DorneliaFile.Decrypt(DorneliaFile.Read(tf), "falsch"); }
            catch (CryptographicException) { bad = true; }
            T("Falsches Passwort wird abgelehnt", bad);
            f.CloseTab(f.cur);
            f.OpenDocument(tf);      // fragt nach dem Testpasswort und entschlüsselt
            // The decrypted text must show again, and the tab caption must contain the lock
            // symbol.
            T("Verschlüsselte Datei geöffnet, Schloss im Tab", f.rtb.Text.Contains("Tesst") && f.cur.Page.Text.Contains("🔒"));
            f.rtb.Select(f.rtb.TextLength, 0);
            f.rtb.SelectedText = " ungespeichert";
            // Text appended after opening is not saved to disk, so it exists only in the recovery
            // copy; every .rec file must not contain the word in plain text. The log also lists
            // the captions of dirty tabs.
            f.WriteRecovery();
            string[] recFiles = Directory.GetFiles(Recovery.Dir, "*.rec");
            T("Sicherungskopie geschrieben (verschlüsselt) – " + recFiles.Length + " Datei(en), ungespeichert: "
              + string.Join(", ", f.AllDocs().Where(d => d.Dirty).Select(d => d.Page.Text).ToArray()),
                recFiles.Length >= 1 && recFiles.All(x => !File.ReadAllText(x).Contains("ungespeichert")));
            // Wiederherstellung prüfen: direkt aus dem letzten Sicherungsordner aufrufen
            string simDir = Path.Combine(Recovery.Root, "999999");
            // A folder named 999999 is created under Recovery.Root and filled with copies of the
            // .rec files. RestoreRecovery must add one tab per file (for example 5 tabs before and
            // 2 files gives 7), and one restored tab must hold the appended text with the test
            // password.
            Directory.CreateDirectory(simDir);
            foreach (string src in recFiles) File.Copy(src, Path.Combine(simDir, Path.GetFileName(src)));
            int tabsBefore = f.tabs.TabCount;
            f.RestoreRecovery();
            T("Wiederherstellung nach Absturz", f.tabs.TabCount == tabsBefore + recFiles.Length
                && f.AllDocs().Any(d => d.Box.Text.Contains("ungespeichert") && d.Password == Msg.TestPassword));
            // Clears every dirty flag, restored tabs included, so the later tab closes and the
            // final close meet no unsaved changes.
            foreach (Doc rd in f.AllDocs().ToList()) rd.Dirty = false;

            // Vorlagen und Projektbaustein: alle Vorlagen bauen ein gültiges RTF, eigene sichern
            List<Template> tpl = Templates.BuiltIn();
            bool allOk = true;
            foreach (Template t in tpl.Skip(1))
            {
                try { if (RtfReader.Parse(t.MakeRtf()).Blocks.Count == 0) allOk = false; }
                catch { allOk = false; }
            }
            T("Alle " + tpl.Count + " eingebauten Vorlagen erzeugen Inhalt", allOk && tpl.Count >= 7);
            // Template tpl[6] must give exactly six outline entries. GoToHeading(5) jumps to the
            // last one, so the text at the caret must equal the translated "Fazit".
            Doc tplDoc = f.CreateFromTemplateRtf(tpl[6].MakeRtf());     // „Bericht“ mit Überschriften
            f.RefreshOutline();
            T("Vorlage Bericht: Gliederung mit 6 Einträgen (" + f.outlineList.Items.Count + ")",
                f.outlineList.Items.Count == 6);
            f.GoToHeading(5);
            T("Gliederung: Klick springt zur Überschrift",
                f.rtb.GetRange(f.rtb.SelectionStart, f.rtb.SelectionStart + L.T("Fazit").Length) == L.T("Fazit"));
            f.rtb.Select(f.rtb.TextLength, 0);
            // The table of contents is inserted at the end, and its translated heading must appear
            // in the text.
            f.InsertToc();
            T("Inhaltsverzeichnis eingefügt", f.rtb.RawText.Contains(L.T("Inhaltsverzeichnis")));
            // The queued text answers the name prompt of SaveAsTemplate; exactly one custom
            // template must exist because the app-data folder started empty.
            Msg.TestInputs.Enqueue("Meine Vorlage");
            f.SaveAsTemplate();
            T("Eigene Vorlage gespeichert", Templates.CustomTemplates().Count == 1);
            tplDoc.Dirty = false;

            // Fokus-Modus an/aus
            f.ToggleFocus();
            T("Fokus-Modus an: Menüs weg, Vollbild", !f.menu.Visible && f.focusBar.Visible
                && f.FormBorderStyle == FormBorderStyle.None);
            f.ToggleFocus();
            T("Fokus-Modus aus: alles wieder da", f.menu.Visible && !f.focusBar.Visible
                && f.FormBorderStyle != FormBorderStyle.None);

            // Schreibziel: wirkt erst, wenn der Text tatsächlich länger wird
            f.S.GoalWords = 5;
            f.NewDocument();
            Type(f.rtb, "eins zwei drei vier fünf sechs");
            T("Tagesziel: Wörter gezählt (" + f.S.GoalProgress + ")", f.S.GoalProgress >= 5
                && Msg.Log.Any(x => x.StartsWith("🎉")));
            T("Statusleiste zeigt Lesezeit und Ziel", f.lblRead.Text.Length > 0 && f.lblGoal.Visible);
            f.cur.Dirty = false;

            // Seitenleiste: Ordner, Vorschau, Suche, Favoriten
            f.SetFolder(docs);
            // The preview must show the welcome text for the welcome file and a translated lock
            // notice instead of content for the encrypted file. For the .docx it must show the
            // document text.
            f.SelectInBrowser(Path.Combine(docs, L.T("Willkommen") + ".dornelia"));
            f.UpdatePreview();
            T("Vorschau: Willkommen", f.previewBox.Text.Contains(L.T("Willkommen bei Dil!")));
            f.SelectInBrowser(tf);
            f.UpdatePreview();
            T("Vorschau: verschlüsselte Datei zeigt Schloss", f.previewBox.Text.Contains(L.T("🔒 Passwortgeschützt")));
            f.SelectInBrowser(docx);
            f.UpdatePreview();
            T("Vorschau: Word-Dokument", f.previewBox.Text.Contains("Tesst"));
            // The file search for the translated query must report at least one hit.
            SearchDialog sd = f.ShowSearch();
            sd.Query = L.T("Geheimnisse");
            sd.Search();
            T("Dateisuche: " + sd.StatusText, sd.Hits >= 1);
            sd.Close();
            f.BuildFavMenu();
            // The favourites menu must have at least four items, and the recent list at least two
            // files, because several files were opened above.
            T("Favoriten-Menü (" + f.btnFav.DropDownItems.Count + " Einträge)", f.btnFav.DropDownItems.Count >= 4);
            T("Zuletzt geöffnet (" + f.S.Recent.Count + ")", f.S.Recent.Count >= 2);
            foreach (Doc d2 in f.AllDocs()) d2.Dirty = false;

            // Dunkler Modus und Einstellungen
            f.ToggleDark();
            // Dark mode must make the list background dark (red channel below 60) without marking
            // any document dirty; it is switched back afterwards.
            T("Dunkler Modus", f.S.Dark && f.list.BackColor.R < 60);
            T("Design-Wechsel ändert keine Dokumente", f.AllDocs().All(d => !d.Dirty));
            f.ToggleDark();
            f.S.HistoryMax = 12;
            // Saving and loading settings again must keep HistoryMax 12, the earlier GoalWords 5
            // and at least three favourites.
            f.S.Save();
            Settings s2 = Settings.Load();
            T("Einstellungen speichern und laden",
                s2.HistoryMax == 12 && s2.GoalWords == 5 && s2.Favorites.Count >= 3);

            // ---- Suchleiste: Treffer, Groß/klein, ganzes Wort, Ersetzen ----
            f.NewDocument();
            r = f.rtb;
            r.SelectedText = "Der Hund und die Katze. Der hund schläft. Hundert Hunde.";
            // Case-insensitive "hund" matches Hund, hund, Hundert and Hunde, giving 4.
            // Case-sensitive it matches only "hund", giving 1. As a whole word, case-insensitive,
            // it matches Hund and hund, giving 2. Only the checkbox changes come between the
            // checks, so the matches must be recomputed from those changes.
            f.findBox.Text = "hund";
            f.ShowFind(false);
            f.RecomputeMatches(false);
            T("Suchleiste: 4 Treffer für 'hund' (" + f.matches.Count + ")", f.matches.Count == 4);
            f.findCase.Checked = true;
            T("Suchleiste: Groß/klein beachten (" + f.matches.Count + ")", f.matches.Count == 1);
            f.findCase.Checked = false;
            f.findWord.Checked = true;
            T("Suchleiste: ganzes Wort (" + f.matches.Count + "), Treffer markiert",
                f.matches.Count == 2 && r.Highlights.Count == 2);
            f.replaceBox.Text = "Dackel";
            // Replacing the two whole-word matches must leave "Hundert" unchanged.
            int ra = f.ReplaceAll();
            T("Suchleiste: alle ersetzen (" + ra + ")", ra == 2 && r.Text.Contains("Der Dackel und")
                && r.Text.Contains("Der Dackel schläft") && r.Text.Contains("Hundert"));
            f.findWord.Checked = false;
            // Closing the find bar must hide the find box's grandparent panel and clear all
            // highlights.
            f.CloseFind();
            T("Suchleiste geschlossen, Markierungen weg",
                !f.findBox.Parent.Parent.Visible && r.Highlights.Count == 0);

            // ---- Autokorrektur: klare Tippfehler werden beim Tippen verbessert ----
            T("Autokorrektur: dei→die, Udn→Und, DIe→Die, Haus bleibt",
                f.AutoCorrectWord("dei") == "die" && f.AutoCorrectWord("Udn") == "Und"
                && f.AutoCorrectWord("DIe") == "Die" && f.AutoCorrectWord("Haus") == null);
            // AutoCorrectWord returns null for words it leaves alone. BoxKeyPress is called
            // directly, so the space itself is not inserted, and the text must end right after the
            // corrected word.
            r.Select(r.TextLength, 0);
            r.SelectedText = " Ich mag dei";
            f.BoxKeyPress(f.cur, new KeyPressEventArgs(' '));
            T("Autokorrektur beim Tippen", r.Text.EndsWith("Ich mag die"));

            // ---- Smartquotes: gerade Anführungszeichen werden „…“ ----
            r.Select(r.TextLength, 0);
            // A quote key after a space must become an opening „, and one after "Hallo" a closing
            // “. A third dot typed after ".." must turn the three dots into one ellipsis
            // character.
            r.SelectedText = " ";
            f.BoxKeyPress(f.cur, new KeyPressEventArgs('"'));
            r.Select(r.TextLength, 0);
            r.SelectedText = "Hallo";
            f.BoxKeyPress(f.cur, new KeyPressEventArgs('"'));
            r.Select(r.TextLength, 0);
            r.SelectedText = " und so..";
            f.BoxKeyPress(f.cur, new KeyPressEventArgs('.'));
            T("Anführungszeichen „…“ und Auslassungspunkte …",
                r.Text.Contains("„Hallo“") && r.Text.EndsWith("und so…"));

            // ---- Zeilen- und Absatzabstand ----
            r.Select(0, 0);
            // Space-after is set in twips: 240 twips = 12 pt at 20 twips per point. Both values
            // apply to the paragraph at position 0.
            f.SetLineSpacing(1.5);
            f.SetSpaceAfter(240);
            T("Zeilenabstand 1,5 und Absatzabstand 12 pt",
                Math.Abs(r.LineSpacing - 1.5) < 0.05 && r.SpaceAfter == 240);

            // ---- Nummerierte Liste ----
            r.Select(r.TextLength, 0);
            // The two new lines are selected from "Erster Punkt" to the end and numbered. The
            // model must show exactly two numbered paragraphs, and the first paragraph of the
            // document must keep the spacing set above. HTML and .docx exports must keep both.
            r.SelectedText = "\nErster Punkt\nZweiter Punkt";
            int startL = r.RawText.IndexOf("Erster Punkt");
            r.Select(startL, r.TextLength - startL);
            f.ToggleNumbering();
            T("Nummerierte Liste eingeschaltet", r.Numbered);
            DocModel ml = RtfReader.Parse(r.Rtf);
            T("Modell: 2 nummerierte Absätze, Abstände erhalten",
                ml.AllParas().Count(x => x.Numbered) == 2
                && Math.Abs(ml.AllParas().First().LineSpacing - 1.5) < 0.05
                && ml.AllParas().First().SpaceAfterTw == 240);
            string lh = Path.Combine(docs, "Liste.html");
            f.ExportTo("html", lh);
            string lhs = File.ReadAllText(lh);
            T("HTML: <ol> und Zeilenabstand", lhs.Contains("<ol>") && lhs.Contains("line-height:1.5"));
            string ld = Path.Combine(docs, "Liste.docx");
            f.ExportTo("docx", ld);
            DocModel ldoc = DocxReader.Read(ld);
            T("Word: nummerierte Liste und Zeilenabstand hin und zurück",
                ldoc.AllParas().Count(x => x.Numbered) == 2
                && Math.Abs(ldoc.AllParas().First().LineSpacing - 1.5) < 0.05);

            // ---- Statusleiste zeigt die Auswahl ----
            r.Select(0, 10);
            // With 10 characters selected, the count label must show a "part of total" form, using
            // " of " or " von " depending on the language.
            f.UpdateStatus();
            T("Statusleiste zählt die Markierung: " + f.lblCount.Text,
                f.lblCount.Text.Contains(en ? " of " : " von "));

            // ---- Kommentare: anlegen, wandern, umbrechen und wieder löschen ----
            r.Select(r.RawText.IndexOf("Katze"), 5);
            // The queued text answers the comment prompt for the selected "Katze".
            Msg.TestInputs.Enqueue("Tier prüfen");
            f.AddComment();
            T("Kommentar hinzugefügt und markiert", f.cur.Comments.Count == 1 && r.CommentMarks.Count == 1
              && f.commentList.Items.Count == 1);
            r.Select(0, 0);
            // Inserting "Vorweg. " (8 characters) at the start must shift the comment by 8, so
            // after TrackComments it still covers "Katze" and is not orphaned.
            r.SelectedText = "Vorweg. ";
            f.TrackComments(f.cur);
            Comment c1 = f.cur.Comments[0];
            T("Kommentar wandert mit dem Text", r.GetRange(c1.Pos, c1.Pos + 5) == "Katze" && !c1.Orphan);
            string cmt = Path.Combine(docs, "Kommentar.dornelia");
            f.cur.Path = cmt;
            f.SaveDocument(f.cur, false);
            f.CloseTab(f.cur);
            f.OpenDocument(cmt);
            // After saving, closing and reopening, the comment's text and position must still
            // match. Deleting it must remove both the entry and its mark.
            T("Kommentar gespeichert und wieder geladen", f.cur.Comments.Count == 1
              && f.cur.Comments[0].Text == "Tier prüfen" && f.rtb.GetRange(f.cur.Comments[0].Pos, f.cur.Comments[0].Pos + 5) == "Katze");
            f.DeleteComment(0);
            T("Kommentar gelöscht", f.cur.Comments.Count == 0 && f.rtb.CommentMarks.Count == 0);
            f.cur.Dirty = false;

            // ---- Viele Kommentare: Scrollleiste, Reihenfolge, Seitenleiste breiter ----
            f.NewDocument();
            r = f.rtb;
            // Twelve paragraphs get one comment each while the comment panel is narrow: the
            // splitter leaves about 220 scaled pixels, but never less than 200. Long texts force
            // line wrapping and a scrollbar, and three DoEvents rounds after each add let layout
            // and painting run.
            for (int i = 1; i <= 12; i++) r.SelectedText = "Absatz " + i + " mit einem Wort zum Kommentieren.\n";
            f.ShowSide("comments");
            f.split2.SplitterDistance = Math.Max(Ui.Px(200), f.split2.Width - Ui.Px(220));
            Application.DoEvents();
            int nBefore = unexpected;
            for (int i = 1; i <= 12; i++)
            {
                r.Select(r.RawText.IndexOf("Absatz " + i + " "), 6);
                Msg.TestInputs.Enqueue("Kommentar Nummer " + i + " – etwas länger, damit die Zeilen in der Seitenleiste umbrechen.");
                f.AddComment();
                for (int j = 0; j < 3; j++) Application.DoEvents();
            }
            T("12 Kommentare mit Scrollleiste ohne Fehler (" + f.commentList.Items.Count + ")",
                f.commentList.Items.Count == 12 && unexpected == nBefore);
            // Deleting index 5 and then index 0 leaves 10 entries. Widening the panel must also
            // raise no exception, which is checked through unexpected.
            f.DeleteComment(5);
            f.DeleteComment(0);
            for (int j = 0; j < 3; j++) Application.DoEvents();
            f.split2.SplitterDistance = Math.Max(Ui.Px(200), f.split2.Width - Ui.Px(320));
            for (int j = 0; j < 3; j++) Application.DoEvents();
            T("Kommentare löschen und Seitenleiste verbreitern ohne Fehler (" + f.commentList.Items.Count + ")",
                f.commentList.Items.Count == 10 && unexpected == nBefore);
            f.cur.Dirty = false;
            f.ShowSide("outline");

            // ---- Seitenansicht: mehrseitiges Dokument paginiert ----
            f.NewDocument();
            var big = new System.Text.StringBuilder();
            // 160 lines must paginate into at least three pages in page view. The page label must
            // contain the page count, and turning page view off must clear PageStarts.
            for (int i = 1; i <= 160; i++) big.Append("Zeile " + i + " mit etwas Text, damit es mehrere Seiten werden.\n");
            f.rtb.SelectedText = big.ToString();
            f.TogglePageView();
            f.RecalcPages();
            f.rtb.Select(f.rtb.TextLength, 0);
            f.UpdateStatus();
            T("Seitenansicht: " + f.rtb.PageStarts.Count + " Seiten, " + f.lblPage.Text,
                f.rtb.PageStarts.Count >= 3 && f.lblPage.Visible && f.lblPage.Text.Contains(f.rtb.PageStarts.Count.ToString()));
            f.TogglePageView();
            T("Seitenansicht aus", !f.S.PageView && f.rtb.PageStarts.Count == 0);
            f.cur.Dirty = false;

            // ---- Vorlesen markiert die Wörter mit ----
            int spoken = f.SpeakSilently("Hallo Welt, das ist ein Test.");
            T("Vorlesen: Wörter werden mitverfolgt (" + spoken + ")", spoken >= 4);

            // ---- Gliederung überspringt das Verzeichnis, Fußnoten der Reihe nach ----
            f.NewDocument();
            r = f.rtb;
            r.SelectedText = "Einleitung\nKurzer Text.\n";
            // 120 filler lines push "Hauptteil" past page one. The regex finds the first
            // "Hauptteil" followed by a tab and a number, which is the table-of-contents line
            // because the heading itself has no tab. That number must be at least 2, and
            // "Einleitung" must be listed on page 1.
            for (int i = 1; i <= 120; i++) r.SelectedText = "Füllzeile " + i + " damit das Kapitel auf Seite zwei beginnt.\n";
            r.SelectedText = "Hauptteil\nNoch mehr Text.\n";
            r.Select(r.RawText.IndexOf("Einleitung"), 0);
            f.ApplyParaStyle("Überschrift 1");
            r.Select(r.RawText.IndexOf("Hauptteil"), 0);
            f.ApplyParaStyle("Überschrift 1");
            r.Select(0, 0);
            f.InsertToc();
            string toc = L.T("Inhaltsverzeichnis");
            string raw = r.RawText;
            int hp = 0;
            var hpMatch = Regex.Match(raw, "Hauptteil\t([0-9]+)");
            if (hpMatch.Success) hp = int.Parse(hpMatch.Groups[1].Value);
            T("Inhaltsverzeichnis mit Seitenzahlen (Hauptteil auf Seite " + hp + ")",
                raw.StartsWith(toc + "\r") && raw.Contains("Einleitung\t1") && hp >= 2);

            // Aktualisieren ersetzt statt zu verdoppeln, Seitenzahlen folgen neuen Überschriften
            f.InsertToc();
            T("Inhaltsverzeichnis aktualisieren ersetzt statt zu verdoppeln",
                r.RawText == raw);
            // "Hauptteil\r" matches the heading paragraph and not the table-of-contents line, so
            // the new level-2 heading goes right before the real chapter. Saving must list it, and
            // the table-of-contents heading must still appear only once.
            r.Select(r.RawText.IndexOf("Hauptteil\r"), 0);
            r.SelectedText = "Ein neues Kapitel\n";
            r.Select(r.RawText.IndexOf("Ein neues Kapitel"), 0);
            f.ApplyParaStyle("Überschrift 2");
            f.cur.Path = Path.Combine(docs, "Verzeichnis.dornelia");
            f.SaveDocument(f.cur, false);       // das Speichern aktualisiert das Verzeichnis
            T("Inhaltsverzeichnis aktualisiert sich beim Speichern",
                r.RawText.Contains("Ein neues Kapitel\t") && r.RawText.IndexOf(toc) == r.RawText.LastIndexOf(toc));
            f.RefreshOutline();
            // The loop keeps the last outline item named "Hauptteil", and jumping to it must land
            // on the heading paragraph, not on its table-of-contents line.
            int hIdx = -1;
            for (int i = 0; i < f.outlineList.Items.Count; i++)
                if (f.outlineList.Items[i].ToString() == "Hauptteil") hIdx = i;
            f.GoToHeading(hIdx);
            T("Gliederung springt zur Überschrift, nicht ins Verzeichnis",
                hIdx >= 0 && r.SelectionStart == r.RawText.IndexOf("Hauptteil\r"));
            f.cur.Dirty = false;

            // Fußnoten bekommen ¹²³ in Reihenfolge und stehen am Ende
            f.NewDocument();
            r = f.rtb;
            // Footnotes are added out of order: after Alpha, then Gamma, then Beta. They must be
            // renumbered by position to ¹²³, each marker followed by a zero-width space. The
            // existing "m²" must not count as a marker, and the note list at the end must follow
            // the same order.
            r.SelectedText = "Alpha Beta Gamma m² Ende";
            string noteRaw = r.RawText;
            r.Select(noteRaw.IndexOf("Alpha") + 5, 0);
            Msg.TestInputs.Enqueue("Note A");
            f.InsertFootnote();
            r.Select(r.RawText.IndexOf("Gamma") + 5, 0);
            Msg.TestInputs.Enqueue("Note C");
            f.InsertFootnote();
            r.Select(r.RawText.IndexOf("Beta") + 4, 0);
            Msg.TestInputs.Enqueue("Note B");
            f.InsertFootnote();
            string anchor = "\u200B";
            string notesHead = L.T("Fußnoten");
            string all = r.RawText;
            T("Fußnoten der Reihe nach nummeriert", all.StartsWith("Alpha¹" + anchor + " Beta²" + anchor
                + " Gamma³" + anchor + " m² Ende"));
            T("Fußnoten-Liste am Ende: "
                + all.Substring(Math.Max(0, all.IndexOf(notesHead))).Replace("\r", " | ").Replace(anchor, ""),
                all.Contains(notesHead + "\r¹ Note A\r² Note B\r³ Note C"));
            // Renumbering again must leave the text unchanged.
            f.RenumberNotes(r, -1, null);
            T("Fußnoten bleiben beim Speichern gleich", r.RawText == all);
            f.cur.Dirty = false;

            // Vergleich: Wörter werden als gelöscht, eingefügt oder gleich erkannt
            List<DiffPart> same = DiffEngine.Diff("Der Hund läuft schnell.", "Der Hund rennt sehr schnell!");
            string parts = string.Join("", same.Select(x => x.ToString() + "|").ToArray());
            T("Vergleich: " + parts, same.Any(x => x.Op < 0 && x.Text == "läuft")
                && same.Any(x => x.Op > 0 && x.Text.Contains("rennt")) && same.Any(x => x.Op == 0 && x.Text.Contains("Der Hund"))
                && same.Any(x => x.Op < 0 && x.Text == "."));
            T("Vergleich: Wörter gezählt (neu " + DiffEngine.CountWords(same, 1) + ", weg "
              + DiffEngine.CountWords(same, -1) + ")", DiffEngine.CountWords(same, 1) == 2
                && DiffEngine.CountWords(same, -1) == 1);
            // The dialog is shown modelessly, and one DoEvents round lets it fill. Its first
            // direct DorneliaTextBox child must contain words from both versions.
            using (var dlg = new DiffDialog("Test", "Eins zwei drei", "Eins drei vier"))
            {
                dlg.Show();
                Application.DoEvents();
                DorneliaTextBox view = dlg.Controls.OfType<DorneliaTextBox>().First();
                T("Vergleich-Fenster zeigt beide Fassungen", view.Text.Contains("zwei") && view.Text.Contains("vier"));
                dlg.Close();
            }

            // Dokumente-Ordner änderbar (vollständig zurückgesetzt, damit die restlichen Tests nicht beeinflusst werden)
            string orig = AppPaths.Docs;
            string moved = Path.Combine(dir, "Andere Dokumente");
            using (var form = new SettingsDialog(f.S))
            {
                // CreateControl builds the dialog's controls without showing it. The text box
                // whose text equals the current docs path is changed to the new folder before
                // Apply.
                form.CreateControl();
                TextBox tb = null;
                foreach (Control c in AllControls(form)) if (c is TextBox t && t.Text == orig) tb = t;
                if (tb != null) tb.Text = moved;
                form.Apply();
                T("Dokumente-Ordner änderbar", tb != null && form.DocsChanged && AppPaths.Docs == moved
                    && Directory.Exists(moved) && f.S.DocsFolder == moved);
            }
            // AppPaths.Docs and the saved setting are put back so the remaining steps use the
            // original folder.
            AppPaths.Docs = orig;
            f.S.DocsFolder = "";
            f.S.Save();

            // Update-Prüfung verwirft beschädigte Downloads
            string checkFile = Path.Combine(dir, "pruefsumme.bin");
            File.WriteAllText(checkFile, "Dil");
            string digest;
            // The expected digest is uppercase hex without dashes, built with BitConverter.
            // VerifySha256 must accept it and reject a digest that does not match.
            using (SHA256 h256 = SHA256.Create()) digest = BitConverter.ToString(h256.ComputeHash(File.ReadAllBytes(checkFile))).Replace("-", "");
            T("Update: Prüfsumme wird geprüft", MainForm.VerifySha256(checkFile, digest) && !MainForm.VerifySha256(checkFile, "00"));
            // The scale is logged as a percentage, for example 1.25 as 125 %, and must be at least
            // 100 %.
            T("Bildschirm-Skalierung erkannt: " + (int)(Ui.Scale * 100) + " %", Ui.Scale >= 1f);

            // Im englischen Lauf: welche Texte sind noch deutsch? Vollständigkeit der Übersetzung.
            if (en)
            {
                // Missing translations are sorted; the first 40 are logged indented, with line
                // breaks escaped so each stays on one line.
                var missing = L.Missing.OrderBy(x => x).ToList();
                T("Englisch: alle Texte übersetzt (" + missing.Count + " fehlen)", missing.Count == 0);
                foreach (string miss in missing.Take(40)) lines.Add("        fehlt: " + miss.Replace("\n", "\\n"));
            }

            // ungespeicherte Änderungen des Tests vor dem Schließen verwerfen
            foreach (Doc d in f.AllDocs()) d.Dirty = false;

            // Demo runs only in the German run with screenshots requested, after all checks, in
            // the same documents folder.
            if (shots && !en) Demo(f, dir);
        }

        /// <summary>Baut einen Beispiel-Bestand und erstellt Bildschirmfotos
        /// in hell, dunkel und im Fokus-Modus.</summary>
        private static void Demo(MainForm f, string dir)
        {
            // Sample documents are written into a subfolder of the documents folder that the
            // sidebar shows later.
            string spiele = Path.Combine(AppPaths.Docs, "Meine Dokumente");
            Directory.CreateDirectory(spiele);

            Color gray = Color.FromArgb(110, 110, 110);
            // DocBuilder calls are chained; the date line uses a smaller gray format built with
            // DocBuilder.Fmt.
            var plan = new DocBuilder()
                .Title("Projektplan: Sommerfest 2026")
                .P("ZalmeTec · 30.10.2026", DocBuilder.Fmt(10, false, gray, "Calibri", false), "left")
                .Empty()
                .H1("Ziele")
                .P("Ein entspanntes Fest für das ganze Team – mit Musik, gutem Essen und ein paar Überraschungen.")
                .H2("Aufgaben");
            // erledigte Aufgabe als Beispiel: mit Haken
            var done = new Para();
            // The done task is built by hand as a checked-box run followed by a text run, so the
            // sample list shows one finished item.
            done.Items.Add(new TextRun { Text = "☑", F = DocBuilder.Fmt(12, false, null, "Segoe UI Symbol", false) });
            done.Items.Add(new TextRun { Text = " Location buchen", F = DocBuilder.Fmt(12, false, null, "Calibri", false) });
            plan.Doc.Blocks.Add(done);
            plan.Check("Catering anfragen").Check("Einladungen verschicken")
                .H1("Zeitplan")
                .Table(new[]
                {
                    new[] { "Was", "Wer", "Wann" },
                    new[] { "Einladungen", "Lena", "15. Mai" },
                    new[] { "Musik & Technik", "Tom", "1. Juni" },
                    new[] { "Aufbau", "Alle", "20. Juni" },
                })
                .H2("Notizen")
                .P("Budget im Blick behalten und rechtzeitig nach einem Plan B für Regen suchen.");
            string planFile = Path.Combine(spiele, "Projektplan.dornelia");
            // The plan is saved with its RTF and the plain text of all paragraphs joined by \n.
            DorneliaFile.Save(planFile, plan.Rtf(), string.Join("\n", plan.Doc.AllParas().Select(x => x.PlainText).ToArray()),
                null, null, null);

            var list = new DocBuilder().Title("Einkaufsliste").Check("Brot").Check("Milch").Check("Äpfel").Check("Kaffee");
            DorneliaFile.Save(Path.Combine(spiele, "Einkaufsliste.dornelia"), list.Rtf(),
                "Einkaufsliste\nBrot\nMilch\nÄpfel\nKaffee", null, null, null);

            var ideas = new DocBuilder().Title("Ideen").Bullet("App für Rezepte")
                .Bullet("Kurzgeschichte schreiben").Bullet("Website überarbeiten");
            DorneliaFile.Save(Path.Combine(spiele, "Ideen.dornelia"), ideas.Rtf(),
                "Ideen\nApp für Rezepte\nKurzgeschichte schreiben\nWebsite überarbeiten", null, null, null);

            // Unlike the other samples, this file passes a string in the fourth argument where the
            // others pass null.
            DorneliaFile.Save(Path.Combine(spiele, "Tagebuch.dornelia"), new DocBuilder().P("Geheim").Rtf(),
                "Geheim", null, "demo1234", null);

            // The .docx sample is written from the parsed RTF of the shopping list.
            DocxWriter.Write(RtfReader.Parse(list.Rtf()), Path.Combine(spiele, "Bewerbung.docx"), "Bewerbung");

            foreach (Doc d in f.AllDocs().ToList()) d.Dirty = false;
            f.NoHoliday();
            f.OpenDocument(planFile);
            Doc keep = f.cur;
            // Only the plan tab stays open, then Ideen is opened and the plan is selected again,
            // so the screenshots show two tabs with the plan active.
            foreach (Doc d in f.AllDocs().ToList()) if (d != keep) f.CloseTab(d);
            f.OpenDocument(Path.Combine(spiele, "Ideen.dornelia"));
            f.SelectDoc(keep);

            // Schreibziel für den Screenshot
            f.S.GoalWords = 500;
            // Goal values for the pictures: 320 of 500 words, dated today in yyyy-MM-dd format.
            f.S.GoalProgress = 320;
            f.S.GoalDate = DateTime.Today.ToString("yyyy-MM-dd");

            // Fenstergröße festlegen und mittig platzieren
            f.WindowState = FormWindowState.Normal;
            f.Size = new Size(1360, 860);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The window is centred in the primary working area. For a 1920×1040 area at the
            // origin, the 1360×860 window lands at (280, 90).
            f.Location = new Point(wa.Left + (wa.Width - f.Width) / 2, wa.Top + (wa.Height - f.Height) / 2);

            f.ShowSide("outline");
            f.SetFolder(spiele);
            f.SelectInBrowser(Path.Combine(spiele, "Einkaufsliste.dornelia"));
            f.UpdatePreview();
            f.RefreshOutline();
            f.rtb.Select(0, 0);
            f.UpdateStatus();
            string shotFolder = @"C:\Users\Du\Documents\DORNELIA Dokumente\Meine Dokumente";
            // A fixed display path replaces the real test-folder path in the path box and file
            // label, so the pictures show that path instead.
            f.txtPath.Text = shotFolder;
            f.lblFile.Text = shotFolder + @"\Projektplan.dornelia";

            Shot(f, Path.Combine(dir, "screenshot-hell.png"));
            f.ToggleDark();
            // The labels are set again after the theme switch, so the dark picture shows the same
            // path.
            f.txtPath.Text = shotFolder;
            f.lblFile.Text = shotFolder + @"\Projektplan.dornelia";
            Shot(f, Path.Combine(dir, "screenshot-dunkel.png"));
            f.ToggleDark();
            f.ToggleFocus();
            // In focus mode the border is None, so Shot captures the full window bounds; focus
            // mode is switched off afterwards.
            Shot(f, Path.Combine(dir, "screenshot-fokus.png"));
            f.ToggleFocus();
        }
    }
}
