/*
 * Each test checks one separate MainForm behaviour. They cover creating a .dornelia file from the
 * browser's new button, including the message for an existing name, and the encryption line of the
 * document info. They also cover the outline of the Bericht template and the toolbar, menu and
 * settings texts in German and in English.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The calls that did not fit their methods, and the texts that were blank.</summary>
    public class FixesTests
    {
        [Fact]
        public void BrowserCreatesAndOpensNewDorneliaFile()
        {
            MainForm f = TestApp.Start();
            try
            {
                Msg.TestInputs.Enqueue("Notizen");
                // The queued input is the file name. The file is created in AppPaths.Docs with
                // .dornelia appended, holds an empty text and is opened as the current tab.
                TestApp.BrowserButton(f, "+ Neu").PerformClick();
                string path = Path.Combine(AppPaths.Docs, "Notizen.dornelia");
                Assert.Equal(path, f.cur.Path);
                Assert.Equal("", DorneliaFile.Read(path).Text);
                Msg.TestInputs.Enqueue("Notizen");
                TestApp.BrowserButton(f, "+ Neu").PerformClick();
                // Using the same name a second time is refused with a logged message.
                Assert.Equal("'Notizen.dornelia' existiert bereits.", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DocumentInfoShowsRoundsOfProtectedFile()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.OpenDocument(TestApp.Dornelia("Geheim.dornelia", "Nur für mich", Msg.TestPassword));
                TestApp.Menu(f, "Dokument-&Info");
                // For a file saved with the test password, the info text must name AES-256 and
                // 200000 PBKDF2 rounds.
                Assert.Contains("Verschlüsselung:  Ja (AES-256, 200000 PBKDF2-Runden)", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ReportTemplateHasSixOutlineEntries()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.CreateFromTemplateRtf(Templates.BuiltIn().Single(t => t.Name == "Bericht").MakeRtf());
                f.RefreshOutline();
                Assert.Equal(new[] { "Titel des Berichts", "Einleitung", "Hauptteil", "Abschnitt 1", "Abschnitt 2", "Fazit" },
                    f.outlineList.Items.Cast<object>().Select(x => x.ToString()));
            }
            finally { TestApp.Close(f); }
        }

        [Theory]
        [InlineData(false, "Fett (Strg+B)", "&Ausschneiden", "Standardschrift:")]
        [InlineData(true, "Bold (Ctrl+B)", "Cu&t", "Default font:")]
        public void FormerBlankTextsReadInBothLanguages(bool en, string tip, string menu, string label)
        {
            // Start(en) chooses the interface language. The bold toolbar item is looked up by
            // L.T("F"), and its tooltip must carry the shortcut in that language.
            MainForm f = TestApp.Start(en);
            try
            {
                Assert.Equal(tip, TestApp.Item(f.tsMain.Items, L.T("F")).ToolTipText);
                Assert.NotNull(TestApp.Item(f.menu.Items, menu));
                using (var d = new SettingsDialog(f.S))
                    Assert.Contains(TestApp.All(d).OfType<Label>(), l => l.Text == label);
            }
            finally { TestApp.Close(f); }
        }
    }
}
