/*
 * Drives MainForm's read-aloud. ToggleSpeak starts or stops reading the editor text from the
 * caret, rtb.SpeakMark holds the start and length of the word being spoken (null when not
 * reading), and btnSpeak switches between ■ and 🔊. Word progress arrives later through the event
 * loop, so the tests wait with TestApp.Until, which pumps events. Each test opens its own window
 * and closes it in finally.
 */
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Read aloud, through the speech synthesizer (here its stand-in).</summary>
    public class SpeechTests
    {
        [Fact]
        public void SilentSpeechReportsEveryWord()
        {
            MainForm f = TestApp.Start();
            // Six words: Hallo, Welt, das, ist, ein, Test; the comma and the full stop do not
            // count.
            try { Assert.Equal(6, f.SpeakSilently("Hallo Welt, das ist ein Test.")); }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ReadAloudFollowsTheWordsAndStopsAtTheEnd()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.rtb.SelectedText = "Eins zwei drei";
                // Caret back to offset 0, since reading starts at the caret.
                f.rtb.Select(0, 0);
                f.ToggleSpeak();
                Assert.StartsWith("■", f.btnSpeak.Text);
                // In "Eins zwei drei" the last word starts at 10 (4 letters, a space, 4 letters, a
                // space) and has length 4.
                Assert.True(TestApp.Until(() => f.rtb.SpeakMark != null && f.rtb.SpeakMark[0] == 10));
                Assert.Equal(4, f.rtb.SpeakMark[1]);
                // After the last word the mark is cleared and the button returns to its play
                // glyph.
                Assert.True(TestApp.Until(() => f.rtb.SpeakMark == null));
                Assert.StartsWith("🔊", f.btnSpeak.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void FollowerScrollsToTheWordAndLeavesTheSelection()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                // 160 lines make the text far taller than the box, so following the words needs
                // scrolling.
                for (int i = 1; i <= 160; i++) f.rtb.SelectedText = "Zeile " + i + " mit etwas Text.\n";
                int at = f.rtb.RawText.IndexOf("Zeile 150");
                f.rtb.Select(at, 0);
                f.ToggleSpeak();
                // Moving the selection and scrolling to the top after reading has started checks
                // that the follower brings the spoken word back into view without touching the
                // selection.
                f.rtb.Select(0, 2);
                f.rtb.ScrollToPosition(0);
                Assert.True(TestApp.Until(() => f.rtb.SpeakMark != null && f.rtb.SpeakMark[0] > at));
                TestApp.Pump();
                int y = f.rtb.GetPositionFromCharIndex(f.rtb.SpeakMark[0]).Y;
                // The spoken word must lie inside the visible area, at least 20 px above its
                // bottom edge.
                Assert.InRange(y, 0, f.rtb.ClientSize.Height - 20);
                Assert.Equal(0, f.rtb.SelectionStart);
                Assert.Equal(2, f.rtb.SelectionLength);
                f.StopSpeak();
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void EmptyDocumentHasNothingToReadAndStopEndsReading()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.ToggleSpeak();
                Assert.Contains("Es gibt nichts zum Vorlesen", Msg.Log[Msg.Log.Count - 1]);
                f.rtb.SelectedText = "Ein langer Satz mit vielen Wörtern zum Vorlesen.";
                f.rtb.Select(0, 0);
                // Toggling twice in a row stops the long sentence before it could end by itself,
                // and the mark must be cleared at once.
                f.ToggleSpeak();
                f.ToggleSpeak();
                Assert.Null(f.rtb.SpeakMark);
                Assert.StartsWith("🔊", f.btnSpeak.Text);
            }
            finally { TestApp.Close(f); }
        }
    }
}
