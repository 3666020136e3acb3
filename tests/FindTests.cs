/*
 * These tests cover the find bar and the search in files. The find bar test steps through matches,
 * wraps around, reacts to the case and whole-word boxes, replaces one match and then the rest, and
 * reports when nothing is found. The search tests count hits and skipped protected files and open
 * a hit by double click with the match selected. They also check that starting a search again
 * while one runs lists each file once.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The find bar with replace, and the search in files.</summary>
    public class FindTests
    {
        [Fact]
        public void FindBarStepsReplacesAndRespectsOptions()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox r = f.rtb;
                r.SelectedText = "Der Hund und die Katze. Der hund schläft. Hundert Hunde.";
                r.Select(0, 0);
                TestApp.Menu(f, "&Suchen…");
                f.findBox.Text = "hund";
                // In the text, "hund" matches case-insensitively at 4, 28, 42 and 50.
                // RecomputeMatches(true) then selects the first match after the caret, at 4.
                f.RecomputeMatches(true);
                Assert.Equal(4, f.matches.Count);
                Assert.Equal(4, r.SelectionStart);
                f.FindStep(1);
                Assert.Equal(28, r.SelectionStart);
                f.FindStep(-1);
                Assert.Equal(4, r.SelectionStart);
                f.FindStep(-1);
                // Stepping back from the first match wraps around to the last one, at 50.
                Assert.Equal(50, r.SelectionStart);
                f.findCase.Checked = true;
                // Ticking the case box recomputes the matches at once, leaving only the lowercase
                // "hund" at 28.
                Assert.Single(f.matches);
                f.findCase.Checked = false;
                f.findWord.Checked = true;
                // With whole words only, Hundert and Hunde drop out, which leaves the matches at 4
                // and 28.
                Assert.Equal(2, r.Highlights.Count);
                f.ShowFind(true);
                f.replaceBox.Text = "Dackel";
                r.Select(0, 0);
                f.FindStep(1);
                f.ReplaceOne();
                Assert.StartsWith("Der Dackel und", r.Text);
                // ReplaceOne has already replaced the selected match at 4, so ReplaceAll finds
                // only the word at 28 and returns 1.
                Assert.Equal(1, f.ReplaceAll());
                Assert.Equal("Der Dackel und die Katze. Der Dackel schläft. Hundert Hunde.", r.Text);
                Assert.Equal("1 ersetzt", f.findInfo.Text);
                f.findBox.Text = "Elefant";
                f.RecomputeMatches(true);
                Assert.Equal("Keine Treffer", f.findInfo.Text);
                f.CloseFind();
                Assert.Empty(r.Highlights);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SearchInFilesCountsProtectedFilesAndOpensHits()
        {
            MainForm f = TestApp.Start();
            try
            {
                TestApp.Dornelia("Tagebuch.dornelia", "Geheimnisse", "demo1234");
                File.WriteAllText(Path.Combine(AppPaths.Docs, "liste.txt"), "Nichts hier");
                Directory.CreateDirectory(Path.Combine(AppPaths.Docs, "Unter"));
                File.WriteAllText(Path.Combine(AppPaths.Docs, "Unter", "notiz.md"), "Auch Geheimnisse\n");
                SearchDialog sd = f.ShowSearch();
                sd.Query = "geheimnisse";
                sd.Search();
                // Willkommen.dornelia is expected among the two hits. The password-protected
                // Tagebuch.dornelia is reported as skipped.
                Assert.Equal(2, sd.Hits);
                Assert.Equal("2 Datei(en) mit Treffern · 4 Datei(en) durchsucht · 1 passwortgeschützte übersprungen", sd.StatusText);
                ListView lv = TestApp.All(sd).OfType<ListView>().Single();
                ListViewItem hit = lv.Items.Cast<ListViewItem>().First(i => i.Text == "Willkommen.dornelia");
                hit.Selected = true;
                // Raising OnDoubleClick opens the selected hit in a tab and selects the matched
                // text there.
                TestApp.Raise(lv, "OnDoubleClick", System.EventArgs.Empty);
                Assert.EndsWith("Willkommen.dornelia", f.cur.Path);
                Assert.Equal("Geheimnisse", f.rtb.SelectedText);
                hit = lv.Items.Cast<ListViewItem>().First(i => i.Text == "notiz.md");
                hit.Selected = true;
                TestApp.Raise(lv, "OnDoubleClick", System.EventArgs.Empty);
                Assert.Equal("Geheimnisse", f.rtb.SelectedText);
                // The caret into the empty last line, as a click there puts it.
                f.rtb.Select(f.rtb.TextLength, 0);
                Assert.Equal("Zeile 2, Spalte 1", f.lblPos.Text);
                sd.Close();
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SearchStartedAgainWhileRunningListsEachFileOnce()
        {
            MainForm f = TestApp.Start();
            try
            {
                for (int i = 0; i < 30; i++) File.WriteAllText(Path.Combine(AppPaths.Docs, "n" + i + ".txt"), "Treffer");
                SearchDialog sd = f.ShowSearch();
                sd.Query = "treffer";
                // Enter again, reached while the first search pumps events after 25 files.
                sd.BeginInvoke(new System.Action(sd.Search));
                sd.Search();
                TestApp.Pump();
                Assert.Equal(30, sd.Hits);
                Assert.Equal(30, TestApp.All(sd).OfType<ListView>().Single().Items.Count);
                sd.Close();
            }
            finally { TestApp.Close(f); }
        }
    }
}
