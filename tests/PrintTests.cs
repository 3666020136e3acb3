/*
 * Checks printing through MainForm's print document, page setup and PDF export. A preview
 * controller renders the pages into bitmaps, and their header, footer and text bands are scanned
 * for ink. The preview's page count is compared with the editor's own page measurement.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Printing through the editor's page layout (printer: CUPS with cups-pdf, see README).</summary>
    public class PrintTests
    {
        /// <summary>
        /// 160 appended lines fill at least three pages, as the preview test requires.
        /// </summary>
        static MainForm ThreePages()
        {
            MainForm f = TestApp.Start();
            f.NewDocument();
            for (int i = 1; i <= 160; i++) f.rtb.SelectedText = "Zeile " + i + " mit etwas Text, damit es mehrere Seiten werden.\n";
            return f;
        }

        /// <summary>
        /// Reports ink when any pixel in rows top to bottom−1, sampled every second column, has a
        /// brightness below 0.6.
        /// </summary>
        static bool Inked(Bitmap page, int top, int bottom)
        {
            for (int y = top; y < bottom; y++)
                for (int x = 0; x < page.Width; x += 2)
                    if (page.GetPixel(x, y).GetBrightness() < 0.6f) return true;
            return false;
        }

        [Fact]
        public void PreviewHasTheMeasuredPagesWithHeaderAndFooter()
        {
            MainForm f = ThreePages();
            try
            {
                PrintDocument pd = f.NewPrintDoc();
                var preview = new PreviewPrintController();
                pd.PrintController = preview;
                Rectangle margins = Rectangle.Empty, paper = Rectangle.Empty;
                // Records the bounds each page is printed with; after Print the last page's values
                // remain.
                pd.PrintPage += (s, e) => { margins = e.MarginBounds; paper = e.PageBounds; };
                pd.Print();
                PreviewPageInfo[] pages = preview.GetPreviewPageInfo();
                Assert.True(pages.Length >= 3);
                using (var bmp = new Bitmap(10, 10))
                using (Graphics g = Graphics.FromImage(bmp))
                    Assert.Equal(f.rtb.MeasurePageStarts(g, margins, paper).Count, pages.Length);
                var page = (Bitmap)pages[1].Image;
                // Page 2 is used so that its top band holds continued text; the header band lies
                // 20 to 40 pixels above the top margin and the footer band 14 to 34 below the
                // bottom one.
                int top = margins.Top, bottom = margins.Bottom;
                Assert.True(Inked(page, top - 40, top - 20));        // header: title and date
                Assert.True(Inked(page, bottom + 14, bottom + 34));  // footer: page number
                Assert.True(Inked(page, top, top + 20));             // the text of page 2
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PdfExportNeedsTheWindowsPdfPrinter()
        {
            MainForm f = TestApp.Start();
            try
            {
                // With that printer absent on the test system, SavePdf returns false and logs the
                // reason.
                Assert.False(f.SavePdf(System.IO.Path.Combine(TestApp.NewDir(), "x.pdf")));
                Assert.StartsWith("Der Drucker 'Microsoft Print to PDF' ist nicht installiert.", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void PageSetupKeepsTheMargins()
        {
            MainForm f = TestApp.Start();
            try
            {
                // The page setup dialog is modal and the menu call blocks, so a timer checks every
                // 200 ms for another visible form, stops itself as soon as one is found so it acts
                // only once, fills every margin box with 25 and presses OK.
                var t = new Timer { Interval = 200 };
                t.Tick += delegate
                {
                    Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f && x.Visible);
                    if (d == null) return;
                    t.Stop();
                    foreach (TextBox b in TestApp.All(d).OfType<TextBox>().Where(b => b.Name.StartsWith("textbox_"))) b.Text = "25";
                    TestApp.Press(d, "OK");
                };
                t.Start();
                TestApp.Menu(f, "Seite &einrichten…");
                // The margin is read back from the saved settings, not from the form.
                Assert.Equal(25, Settings.Load().MarginMm);
            }
            finally { TestApp.Close(f); }
        }
    }
}
