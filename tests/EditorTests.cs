/*
 * These tests call DorneliaTextBox directly. They check that RawText holds one character per
 * position with \r for line breaks and that GetRange clamps its bounds. They check that page
 * measuring and page drawing agree on the page count, and that the page view's label follows the
 * caret and matches the print preview. They also cover pasting whole paragraphs, spelling errors
 * stored as start and length, and special characters and a colour surviving a save as .dornelia.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The editor control: raw text positions, page layout, spelling marks, RTF under Mono.</summary>
    public class EditorTests
    {
        [Fact]
        public void RawTextHasOnePositionPerCharacter()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox b = f.rtb;
                b.SelectedText = "Erster Absatz\nZweiter\n\nVierter";
                // Each typed \n becomes one \r. "Erster Absatz" ends at 13, "Zweiter" spans 14 to
                // 21, the breaks sit at 21 and 22, and "Vierter" starts at 23.
                Assert.Equal("Erster Absatz\rZweiter\r\rVierter", b.RawText);
                Assert.Equal(b.TextLength, b.RawText.Length);
                Assert.Equal("Zweiter", b.GetRange(14, 21));
                // An end past the text stops at the text's end, a range wholly past the text gives
                // "", and a negative start becomes 0.
                Assert.Equal("Vierter", b.GetRange(23, 999));
                Assert.Equal("", b.GetRange(50, 60));
                Assert.Equal("Erster", b.GetRange(-5, 6));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void LongTextIsLaidOutOnRisingPages()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox b = f.rtb;
                for (int i = 1; i <= 160; i++) b.SelectedText = "Zeile " + i + " mit etwas Text, damit es mehrere Seiten werden.\n";
                var page = new Rectangle(0, 0, 827, 1169);
                // The margins rectangle is the page inset by 79 on every side, so its width is 827
                // - 158.
                var margins = new Rectangle(79, 79, 827 - 158, 1169 - 158);
                List<int> starts;
                using (Graphics g = b.CreateGraphics()) starts = b.MeasurePageStarts(g, margins, page);
                Assert.Equal(0, starts[0]);
                Assert.True(starts.Count >= 3);
                for (int i = 1; i < starts.Count; i++) Assert.True(starts[i] > starts[i - 1]);
                // Page by page to the end, drawn on a bitmap.
                int pos = 0, pages = 0;
                using (var bmp = new Bitmap(827, 1169))
                using (Graphics g = Graphics.FromImage(bmp))
                    while (pos < b.TextLength && pages < 50) { pos = b.FormatRange(true, pos, g, margins, page); pages++; }
                Assert.Equal(b.TextLength, pos);
                Assert.Equal(starts.Count, pages);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PageViewShowsPageNumberOfCaret()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                for (int i = 1; i <= 160; i++) f.rtb.SelectedText = "Zeile " + i + " mit etwas Text, damit es mehrere Seiten werden.\n";
                f.TogglePageView();
                f.rtb.Select(f.rtb.TextLength, 0);
                f.UpdateStatus();
                int n = f.rtb.PageStarts.Count;
                Assert.True(n >= 3);
                // With the caret at the very end, the label names the last page as the current
                // one.
                Assert.Equal("Seite " + n + " von " + n, f.lblPage.Text);
                // At a wide margin too, as many pages as the print preview has.
                f.S.MarginMm = 60;
                f.RecalcPages();
                PrintDocument pd = f.NewPrintDoc();
                var preview = new PreviewPrintController();
                pd.PrintController = preview;
                pd.Print();
                // With a 60 mm margin after RecalcPages, PageStarts must count as many pages as
                // PreviewPrintController renders.
                Assert.Equal(preview.GetPreviewPageInfo().Length, f.rtb.PageStarts.Count);
                f.TogglePageView();
                Assert.Empty(f.rtb.PageStarts);
                Assert.False(f.lblPage.Visible);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void CopiedParagraphsArePastedInOrderAtTheEndInALineAndOverASelection()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox b = f.rtb;
                const string two = "Erste Zeile\nZweite Zeile\n";
                b.SelectedText = two;
                TestApp.Menu(f, "Alles &markieren");
                TestApp.Menu(f, "&Kopieren");
                b.Select(b.TextLength, 0);
                TestApp.Menu(f, "&Einfügen");
                Assert.Equal(two + two, b.Text);
                Assert.Equal(b.TextLength, b.SelectionStart);
                b.Select(5, 0);
                TestApp.Menu(f, "&Einfügen");
                // The string two is 25 characters long, and its first 12 are "Erste Zeile\n".
                // Pasting at 5 splits that line after "Erste", so " Zeile\n" follows the pasted
                // copy.
                Assert.Equal("Erste" + two + " Zeile\n" + two.Substring(12) + two, b.Text);
                b.Select(5, 12);
                TestApp.Menu(f, "&Einfügen");
                // The 12 characters from position 5 are the "Erste Zeile\n" of the copy pasted
                // just before, and this paste replaces them.
                Assert.Equal("Erste" + two + "Zweite Zeile\n" + " Zeile\n" + two.Substring(12) + two, b.Text);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SpellErrorsAreMarkedAndFoundByPosition()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                DorneliaTextBox b = f.rtb;
                b.SelectedText = "Das ist ein Tesst mit Fehlren.";
                b.RunSpellCheck();
                // Each entry holds a start and a length. Tesst starts at 12, so ErrorAt(14)
                // returns its entry, while position 3, the space after Das, lies in no error.
                Assert.Equal(new[] { "Tesst", "Fehlren" }, b.SpellErrors.Select(e => b.GetRange(e[0], e[0] + e[1])));
                Assert.Equal(12, b.ErrorAt(14)[0]);
                Assert.Null(b.ErrorAt(3));
                b.SpellEnabled = false;
                b.RunSpellCheck();
                Assert.Empty(b.SpellErrors);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void SpecialCharactersAndColoursSurviveSaveAndReopen()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                // The text includes backslashes and braces because \, { and } are control
                // characters in RTF, and they must come back as typed.
                string text = "„Anführung“ – Gedankenstrich … ☐ offen ☑ erledigt 5 € Grüße {NAME}\nPfad C:\\Temp\\neu {x} Ende}";
                f.rtb.SelectedText = text;
                f.rtb.Select(0, 11);
                f.rtb.SelectionColor = Color.FromArgb(200, 30, 30);
                f.cur.Path = Path.Combine(AppPaths.Docs, "Zeichen.dornelia");
                Assert.True(f.SaveDocument(f.cur, false));
                f.CloseTab(f.cur);
                f.OpenDocument(Path.Combine(AppPaths.Docs, "Zeichen.dornelia"));
                Assert.Equal(text, f.rtb.Text);
                f.rtb.Select(2, 1);
                Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), f.rtb.SelectionColor.ToArgb());
                // Position 2 lies inside the red first 11 characters. Position 20 lies in
                // Gedankenstrich, which keeps the default black.
                f.rtb.Select(20, 1);
                Assert.Equal(Color.Black.ToArgb(), f.rtb.SelectionColor.ToArgb());
            }
            finally { TestApp.Close(f); }
        }
    }
}
