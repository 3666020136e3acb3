/*
 * Opens the settings dialog from the menu and changes each control through a WhenShown handler. It
 * then checks both the reloaded settings and the live form.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The settings dialog: each setting applied at once and kept in settings.json.</summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreAppliedAndKept()
        {
            MainForm f = TestApp.Start();
            string moved = Path.Combine(TestApp.NewDir(), "Andere Dokumente");
            try
            {
                TestApp.WhenShown<SettingsDialog>(d =>
                {
                    var all = TestApp.All(d).ToList();
                    CheckBox Box(string t) => all.OfType<CheckBox>().Single(c => c.Text == t);
                    // Number boxes have no unique text and are found by their current value, so
                    // this relies on the four of them starting at different values: 60, 30, 12 and
                    // 20.
                    NumericUpDown Num(int v) => all.OfType<NumericUpDown>().Single(n => n.Value == v);
                    Box("Dunkler Modus").Checked = true;
                    Box("Zeilenumbruch").Checked = false;
                    Box("Autokorrektur (typische Tippfehler verbessern)").Checked = false;
                    // By the later assert these become autosave 120 seconds, history 5, font size
                    // 14 and margin 25 mm.
                    Num(60).Value = 120;
                    Num(30).Value = 5;
                    Num(12).Value = 14;
                    Num(20).Value = 25;
                    ComboBox spell = all.OfType<ComboBox>().Single(c => c.Items.Contains("(automatisch)"));
                    spell.SelectedItem = "en-US";
                    // Index 1 of the language list is stored as "en"; a language change applies
                    // only after a restart, as the last message says.
                    all.OfType<ComboBox>().Single(c => c.Items.Contains("English")).SelectedIndex = 1;
                    // The documents folder box is found by its current path; the new folder is
                    // created and becomes the form's Folder.
                    all.OfType<TextBox>().Single(t => t.Text == AppPaths.Docs).Text = moved;
                    all.OfType<TextBox>().Single(t => t.Text == f.S.FooterText).Text = "{SEITE}";
                    TestApp.Press(d, "OK");
                });
                TestApp.Menu(f, "&Einstellungen…");
                Settings s = Settings.Load();
                Assert.True(s.Dark && !s.WordWrap && !s.AutoCorrect);
                Assert.Equal(new object[] { 120, 5, 14f, 25, "en-US", "en", "{SEITE}" },
                    new object[] { s.AutosaveSeconds, s.HistoryMax, s.FontSize, s.MarginMm, s.SpellLang, s.Language, s.PrintFooter });
                // Dark mode shows on the list as a background whose red part is below 60.
                Assert.True(f.list.BackColor.R < 60);
                Assert.False(f.rtb.WordWrap);
                Assert.Equal("en-US", f.Speller.Language);
                Assert.Equal(moved, s.DocsFolder);
                Assert.Equal(moved, f.Folder);
                Assert.True(Directory.Exists(moved));
                Assert.Equal("Die Sprache wird beim nächsten Start übernommen.", Msg.Log.Last());
                Assert.Equal("ABC ✓ en-US", f.lblSpell.Text);
            }
            finally { TestApp.Close(f); }
        }
    }
}
