/*
 * Tests SpellChecker. It takes a list of language candidates and uses the first one it supports,
 * then reports misspellings as offset and length pairs, suggests words, proposes automatic
 * replacements and keeps added or ignored words. TestApp.Profile gives each test a new AppData
 * folder, so words added in one test do not leak into another. The last test checks the same
 * through the editor's delayed marking and its menu switch.
 */
using System.Linq;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>SpellChecker over the spelling service (here its Hunspell stand-in).</summary>
    public class SpellTests
    {
        [Fact]
        public void FindsErrorsAtTheirOffsetsAndSuggests()
        {
            TestApp.Profile();
            // The empty code and the unknown code are skipped, so de-DE is chosen.
            var s = new SpellChecker(new[] { "", "xx-XX", "de-DE" });
            Assert.True(s.Available);
            Assert.Equal("de-DE", s.Language);
            var errors = s.Check("Das ist ein Tesst mit Fehlren.");
            // "Das ist ein " is 12 characters, so Tesst sits at 12 with length 5; adding "Tesst
            // mit " gives 22 for the 7-letter Fehlren.
            Assert.Equal(new[] { 12, 5 }, errors[0]);
            Assert.Equal(new[] { 22, 7 }, errors[1]);
            Assert.Contains("Test", s.Suggest("Tesst"));
            // A lowercase word is replaced by its capitalised form; a word that is already correct
            // gets null, meaning no replacement.
            Assert.Equal("Haus", s.AutoReplacement("haus"));
            Assert.Null(s.AutoReplacement("Haus"));
        }

        [Fact]
        public void AddedWordStaysKnownAfterRestart()
        {
            TestApp.Profile();
            var s = new SpellChecker(new[] { "de-DE" });
            Assert.Single(s.Check("Dornelia"));
            // Add persists, so a new checker also knows the word; Ignore only lasts for this
            // instance.
            s.Add("Dornelia");
            Assert.Empty(s.Check("Dornelia"));
            Assert.Empty(new SpellChecker(new[] { "de-DE" }).Check("Dornelia"));
            s.Ignore("Tesst");
            Assert.Empty(s.Check("Tesst"));
            Assert.Single(new SpellChecker(new[] { "de-DE" }).Check("Tesst"));
        }

        [Fact]
        public void WithoutSupportedLanguageNothingIsChecked()
        {
            TestApp.Profile();
            // A path-like code such as ../de-DE is not taken as de-DE, so no language is available
            // and the checks return nothing.
            var s = new SpellChecker(new[] { "", "xx-XX", "../de-DE" });
            Assert.False(s.Available);
            Assert.Empty(s.Check("Tesst"));
            Assert.Empty(s.Suggest("Tesst"));
            // The list of supported languages does not depend on the instance's choice.
            Assert.Contains("de-DE", SpellChecker.Languages());
            Assert.Contains("en-US", SpellChecker.Languages());
        }

        [Fact]
        public void EditorMarksMisspeltWordsAfterTheTypingPause()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.rtb.SelectedText = "Das ist ein Tesst.";
                // Marking waits for the typing pause, hence Until.
                Assert.True(TestApp.Until(() => f.rtb.SpellErrors.Count == 1));
                Assert.Equal("ABC ✓ de-DE", f.lblSpell.Text);
                // The menu switch turns S.Spell off and removes all marks; switching it on again
                // marks the word without waiting for a pause.
                TestApp.Menu(f, "&Rechtschreibprüfung");
                Assert.False(f.S.Spell);
                Assert.Empty(f.rtb.SpellErrors);
                TestApp.Menu(f, "&Rechtschreibprüfung");
                Assert.Single(f.rtb.SpellErrors);
            }
            finally { TestApp.Close(f); }
        }
    }
}
