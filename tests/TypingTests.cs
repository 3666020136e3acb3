/*
 * Exercises the editor's typing corrections by appending text at the end of the box and then
 * passing one key press to the form's key-press handler, the way a user would type. The tests
 * check the box text for autocorrect, typographic quotes, ellipsis, dash and apostrophe; that
 * nothing changes when the features are off; English quotes and fixes; and counting toward the
 * daily word goal.
 */
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Autocorrect, typographic quotes, ellipsis and dash, the daily goal.</summary>
    public class TypingTests
    {
        /// <summary>
        /// Moves the caret to the end before each insert so the typed text and the key always
        /// append. The key goes to BoxKeyPress with f.cur as sender. If the handler leaves it
        /// unhandled, the character is inserted here, as a text box would do itself.
        /// </summary>
        static void Key(MainForm f, string typed, char key)
        {
            f.rtb.Select(f.rtb.TextLength, 0);
            f.rtb.SelectedText = typed;
            var e = new KeyPressEventArgs(key);
            f.BoxKeyPress(f.cur, e);
            if (!e.Handled) { f.rtb.Select(f.rtb.TextLength, 0); f.rtb.SelectedText = key.ToString(); }
        }

        [Fact]
        public void TypingCorrectsTyposAndSetsTypography()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                // Traced through the expected text: "dei" plus space becomes "die"; "IRgendwo"
                // plus comma becomes "Irgendwo"; a quote after a space opens „ and one after a
                // word closes “; a third period after ".." becomes …; a space after " -" turns the
                // hyphen into –; an apostrophe after letters becomes ’.
                Key(f, "Ich mag dei", ' ');
                Key(f, "IRgendwo", ',');
                Key(f, " ", '"');
                Key(f, "Hallo", '"');
                Key(f, " und so..", '.');
                Key(f, " -", ' ');
                Key(f, "es", '\'');
                Assert.Equal("Ich mag die Irgendwo, „Hallo“ und so… – es’", f.rtb.Text);
                // AutoCorrectWord returns null for a word that needs no change, and the
                // replacement otherwise; "Udn" shows the leading capital is kept.
                Assert.Null(f.AutoCorrectWord("Haus"));
                Assert.Equal("Und", f.AutoCorrectWord("Udn"));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SwitchedOffNothingIsChanged()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The menu item turns autocorrect off from its default on state, which the first
                // test relies on, and quotes are switched off through the settings object.
                TestApp.Menu(f, "&Autokorrektur");
                f.S.SmartQuotes = false;
                f.NewDocument();
                Key(f, "dei", ' ');
                Key(f, "", '"');
                Assert.Equal("dei \"", f.rtb.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void EnglishTextGetsEnglishQuotesAndFixes()
        {
            // The language is saved before the form starts, and Start gets fresh: false, so the
            // form picks up en-US at startup.
            TestApp.Profile(true);
            Settings s = Settings.Load();
            s.SpellLang = "en-US";
            s.Save();
            MainForm f = TestApp.Start(true, fresh: false);
            try
            {
                f.NewDocument();
                Key(f, "teh", ' ');
                Key(f, "", '"');
                Key(f, "Hi", '"');
                Assert.Equal("the “Hi”", f.rtb.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DailyGoalCountsNewWordsAndCongratulatesOnce()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The queued "5" answers the goal prompt that the menu item opens.
                Msg.TestInputs.Enqueue("5");
                TestApp.Menu(f, "&Tagesziel festlegen…");
                Assert.Equal(5, f.S.GoalWords);
                f.NewDocument();
                foreach (string w in "eins zwei drei vier fünf sechs".Split(' '))
                {
                    f.rtb.Select(f.rtb.TextLength, 0);
                    f.rtb.SelectedText = w + " ";
                }
                // Six words typed with trailing spaces count as six, and the congratulation is
                // logged only once, although the count passes the goal of 5 and then rises again.
                Assert.Equal(6, f.S.GoalProgress);
                Assert.Single(Msg.Log, x => x.StartsWith("🎉 Tagesziel erreicht!"));
                Assert.Equal("✓ Ziel 6/5", f.lblGoal.Text);
                f.rtb.SelectAll();
                // Replacing the whole text with a new text of 81 words leaves the progress at 6.
                f.rtb.SelectedText = new string('x', 1) + string.Concat(Enumerable.Repeat(" wort", 80));
                Assert.Equal(6, f.S.GoalProgress);
            }
            finally { TestApp.Close(f); }
        }
    }
}
