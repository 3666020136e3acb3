/*
 * Tests the generated table of contents and footnotes in the editor. InsertToc writes a title line
 * and one line per heading with a tab and its page number; a second call or a save updates it in
 * place, hand edits survive RefreshAutoParts, and the outline jumps to the heading rather than its
 * contents line. Footnotes get superscript numbers in text order, each followed by a zero-width
 * space, and a Fußnoten list at the end. RawText separates paragraphs with \r, which is why a
 * typed \n shows up as \r in the assertions.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Outline jumps, the table of contents with page numbers, and footnotes.</summary>
    public class TocNotesTests
    {
        /// <summary>
        /// Builds a document with two level-1 headings, Einleitung and Hauptteil, separated by 120
        /// filler lines so that Hauptteil falls on a later page; the caret ends at the start.
        /// </summary>
        static MainForm TwoChapters()
        {
            MainForm f = TestApp.Start();
            f.NewDocument();
            DorneliaTextBox r = f.rtb;
            r.SelectedText = "Einleitung\nKurzer Text.\n";
            for (int i = 1; i <= 120; i++) r.SelectedText = "Füllzeile " + i + " damit das Kapitel später beginnt.\n";
            r.SelectedText = "Hauptteil\nNoch mehr Text.\n";
            foreach (string h in new[] { "Einleitung", "Hauptteil" })
            {
                r.Select(r.RawText.IndexOf(h), 0);
                // The style goes to the paragraph holding the caret.
                f.ApplyParaStyle("Überschrift 1");
            }
            r.Select(0, 0);
            return f;
        }

        [Fact]
        public void TableOfContentsHasPagesAndIsUpdatedNotDoubled()
        {
            MainForm f = TwoChapters();
            try
            {
                DorneliaTextBox r = f.rtb;
                f.InsertToc();
                string raw = r.RawText;
                Assert.StartsWith("Inhaltsverzeichnis\rEinleitung\t1\rHauptteil\t", raw);
                // Because of the filler, Hauptteil must be on page 2 or later.
                Assert.True(int.Parse(Regex.Match(raw, "Hauptteil\t([0-9]+)").Groups[1].Value) >= 2);
                f.InsertToc();
                // Inserting again replaces the existing contents: the text stays identical instead
                // of being doubled.
                Assert.Equal(raw, r.RawText);
                r.Select(r.RawText.IndexOf("Hauptteil\r"), 0);
                r.SelectedText = "Neu\n";
                r.Select(r.RawText.IndexOf("Neu\r"), 0);
                // A new level-2 heading is added just before Hauptteil.
                f.ApplyParaStyle("Überschrift 2");
                // With a path set, SaveDocument writes the file, and saving refreshes the
                // contents: Neu gets its line and the title still appears only once.
                f.cur.Path = System.IO.Path.Combine(AppPaths.Docs, "Kapitel.dornelia");
                f.SaveDocument(f.cur, false);
                Assert.Contains("\rNeu\t", r.RawText);
                Assert.Equal(r.RawText.IndexOf("Inhaltsverzeichnis"), r.RawText.LastIndexOf("Inhaltsverzeichnis"));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ContentsInsertedAtTheEndKeepTheTextTypedUnderThem()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox r = f.rtb;
                r.SelectedText = "Anfang\nErster Absatz.\nSchluss\nLetzter Absatz.";
                foreach (string h in new[] { "Anfang", "Schluss" })
                {
                    r.Select(r.RawText.IndexOf(h), 0);
                    f.ApplyParaStyle("Überschrift 1");
                }
                r.Select(r.TextLength, 0);
                f.InsertToc();
                // Contents inserted at the end are followed by an empty paragraph; both headings
                // are on page 1.
                Assert.EndsWith("Letzter Absatz.\rInhaltsverzeichnis\rAnfang\t1\rSchluss\t1\r\r", r.RawText);
                r.Select(r.TextLength, 0);
                r.SelectedText = "Darunter getippt.";
                f.InsertToc();
                // Text typed after the contents stays after them when they are rebuilt.
                Assert.EndsWith("\rSchluss\t1\r\rDarunter getippt.", r.RawText);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void HandEditedContentsStayUntilInsertedAgain()
        {
            MainForm f = TwoChapters();
            try
            {
                DorneliaTextBox r = f.rtb;
                f.InsertToc();
                int at = r.RawText.IndexOf("Einleitung\t");
                r.Select(at, 10);
                // Replaces the 10 letters of Einleitung with an 18-letter text, then deletes the
                // two characters after it: the tab and the page digit 1.
                r.SelectedText = "Vorwort ohne Seite";
                r.Select(at + 18, 2);
                r.SelectedText = "";
                string edited = r.RawText;
                // The automatic refresh leaves the hand-edited contents untouched; only an
                // explicit InsertToc rebuilds the line.
                f.RefreshAutoParts(r);
                Assert.Equal(edited, r.RawText);
                f.InsertToc();
                Assert.Contains("\rEinleitung\t1\r", r.RawText);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void OutlineJumpsToHeadingNotIntoContents()
        {
            MainForm f = TwoChapters();
            try
            {
                f.InsertToc();
                f.RefreshOutline();
                int i = f.outlineList.Items.Cast<object>().Select(x => x.ToString()).ToList().IndexOf("Hauptteil");
                f.outlineList.SelectedIndex = i;
                TestApp.Raise(f.outlineList, "OnClick", System.EventArgs.Empty);
                // Expects the heading paragraph itself, "Hauptteil" followed by \r, not the
                // contents line, where a tab follows it.
                Assert.Equal(f.rtb.RawText.IndexOf("Hauptteil\r"), f.rtb.SelectionStart);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void FootnotesAreNumberedInTextOrderAndListed()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox r = f.rtb;
                // m² holds a superscript two that is not a footnote and must stay unchanged.
                r.SelectedText = "Alpha Beta Gamma m² Ende";
                // Notes are inserted after Alpha, then Gamma, then Beta, yet numbers and list
                // follow the text order: Beta's note becomes 2 and Gamma's 3.
                foreach (var n in new[] { new[] { "Alpha", "A" }, new[] { "Gamma", "C" }, new[] { "Beta", "B" } })
                {
                    r.Select(r.RawText.IndexOf(n[0]) + n[0].Length, 0);
                    Msg.TestInputs.Enqueue("Note " + n[1]);
                    TestApp.Menu(f, "&Fußnote…");
                }
                string all = r.RawText;
                Assert.StartsWith("Alpha¹\u200B Beta²\u200B Gamma³\u200B m² Ende", all);
                Assert.EndsWith("Fußnoten\r¹ Note A\r² Note B\r³ Note C", all);
                // Renumbering an already ordered document changes nothing.
                f.RenumberNotes(r, -1, null);
                Assert.Equal(all, r.RawText);
                // Removes marker 1 with its zero-width space; saving renumbers the rest, so Beta
                // becomes 1, Gamma 2, and Note A leaves the list.
                r.Select(r.RawText.IndexOf("¹"), 2);
                r.SelectedText = "";
                f.cur.Path = System.IO.Path.Combine(AppPaths.Docs, "Noten.dornelia");
                f.SaveDocument(f.cur, false);
                Assert.StartsWith("Alpha Beta¹\u200B Gamma²\u200B", r.RawText);
                Assert.EndsWith("Fußnoten\r¹ Note B\r² Note C", r.RawText);
                foreach (string at in new[] { "Note C", "Fußnoten" })
                {
                    Msg.Log.Clear();
                    r.Select(r.RawText.IndexOf(at), 0);
                    Msg.TestInputs.Enqueue("falsch");
                    f.InsertFootnote();
                    // With the caret inside the footnote list or its heading, InsertFootnote logs
                    // only this one message.
                    Assert.Equal(new[] { "Setze den Cursor in den Text, nicht in die Fußnoten." }, Msg.Log);
                }
            }
            finally { TestApp.Close(f); }
        }
    }
}
