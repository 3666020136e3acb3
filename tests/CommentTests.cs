/*
 * These tests cover document comments end to end. A helper types a sentence into a new tab,
 * selects one word and adds a comment whose text comes from the queued test input. The tests then
 * save and reopen the document, both plain and password-protected, parse damaged JSON entries,
 * move or replace the quoted text, and edit or delete the comment through the side panel's context
 * menu.
 */
using System.Collections.Generic;
using System.IO;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Comments: kept in the .dornelia file (also encrypted), anchored to their quote.</summary>
    public class CommentTests
    {
        /// <summary>
        /// Returns the new tab's Doc with one comment on "Katze". The input must be queued before
        /// AddComment, which reads the comment text from it. The path is only set, not saved, so
        /// each caller decides whether the file is written.
        /// </summary>
        static Doc Commented(MainForm f, string file)
        {
            f.NewDocument();
            f.rtb.SelectedText = "Der Hund und die Katze schlafen.";
            f.rtb.Select(f.rtb.RawText.IndexOf("Katze"), 5);
            Msg.TestInputs.Enqueue("Tier prüfen");
            f.AddComment();
            f.cur.Path = Path.Combine(AppPaths.Docs, file);
            return f.cur;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CommentSurvivesSaveAndReopen(bool protect)
        {
            MainForm f = TestApp.Start();
            try
            {
                Doc d = Commented(f, "Kommentar.dornelia");
                if (protect) d.Password = Msg.TestPassword;
                Assert.True(f.SaveDocument(d, false));
                f.CloseTab(d);
                f.OpenDocument(Path.Combine(AppPaths.Docs, "Kommentar.dornelia"));
                // The reopened document is f.cur. The stored position plus the quote's length must
                // still cover exactly the commented word.
                Comment c = Assert.Single(f.cur.Comments);
                Assert.Equal("Tier prüfen", c.Text);
                Assert.Equal("Katze", f.rtb.GetRange(c.Pos, c.Pos + c.Quote.Length));
                Assert.Equal(protect, DorneliaFile.Read(f.cur.Path).Encrypted);
                Assert.Single(f.rtb.CommentMarks);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DamagedEntryGivesDefaults()
        {
            // Here pos is a string that is no number and quote is an int. FromJson must fall back
            // to 0 for the position and turn 42 into "42" instead of failing.
            var d = new Dictionary<string, object> { { "text", "Hallo" }, { "pos", "keine Zahl" }, { "quote", 42 } };
            Comment c = Comment.FromJson(d);
            Assert.Equal("Hallo", c.Text);
            Assert.Equal(0, c.Pos);
            Assert.Equal("42", c.Quote);
            Assert.Equal("", c.Author);
            Assert.Equal("", Comment.FromJson(new Dictionary<string, object>()).Quote);
        }

        [Fact]
        public void CommentMovesWithTextAndIsOrphanedWhenItsTextIsGone()
        {
            MainForm f = TestApp.Start();
            try
            {
                Doc d = Commented(f, "x.dornelia");
                f.rtb.Select(0, 0);
                f.rtb.SelectedText = "Vorweg. ";
                // Inserting "Vorweg. " shifts the word by 8 characters. TrackComments must move
                // Pos by the same amount, so the range still reads Katze.
                f.TrackComments(d);
                Assert.Equal("Katze", f.rtb.GetRange(d.Comments[0].Pos, d.Comments[0].Pos + 5));
                f.rtb.Select(f.rtb.RawText.IndexOf("Katze"), 5);
                f.rtb.SelectedText = "Maus";
                // Once the quoted text is replaced, the comment has nothing left to anchor to. It
                // is kept but marked Orphan, and its mark disappears from the editor.
                f.TrackComments(d);
                Assert.True(d.Comments[0].Orphan);
                Assert.Empty(f.rtb.CommentMarks);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SidePanelEditsAndDeletesComments()
        {
            MainForm f = TestApp.Start();
            try
            {
                Doc d = Commented(f, "x.dornelia");
                Assert.Single(f.commentList.Items);
                f.commentList.SelectedIndex = 0;
                Msg.TestInputs.Enqueue("Neuer Text");
                TestApp.Item(f.commentList.ContextMenuStrip.Items, "Bearbeiten…").PerformClick();
                Assert.Equal("Neuer Text", d.Comments[0].Text);
                f.commentList.SelectedIndex = 0;
                TestApp.Item(f.commentList.ContextMenuStrip.Items, "Löschen").PerformClick();
                Assert.Empty(d.Comments);
                Assert.Empty(f.commentList.Items);
            }
            finally { TestApp.Close(f); }
        }
    }
}
