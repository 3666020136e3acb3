/*
 * These tests apply formatting through the controls a user would use. They cover the toolbar's
 * style, font and size boxes and its buttons, the menus, the colour dialog, the checklist toggle
 * and click, the insert commands, and zoom and word wrap. WithText starts a form with a new tab
 * holding the given text, and each test closes the form in a finally block. Several results are
 * also checked in the editor's RTF as parsed by RtfReader.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Formatting from the toolbar and the menus.</summary>
    public class FormatTests
    {
        static MainForm WithText(string text)
        {
            MainForm f = TestApp.Start();
            f.NewDocument();
            f.rtb.SelectedText = text;
            return f;
        }

        [Fact]
        public void StylesSetTheParagraphFormat()
        {
            MainForm f = WithText("Kapitel\nText darunter");
            try
            {
                ToolStripComboBox style = f.tsMain.Items.OfType<ToolStripComboBox>().First();
                // Position 2 is inside Kapitel, so the style reaches only the first paragraph.
                // "Text darunter", which starts at 8, keeps size 12.
                f.rtb.Select(2, 0);
                style.SelectedIndex = 2;   // Überschrift 1
                f.rtb.Select(0, 3);
                Assert.Equal(20f, f.rtb.SelectionFont.Size);
                Assert.True(f.rtb.SelectionFont.Bold);
                f.rtb.Select(10, 3);
                Assert.Equal(12f, f.rtb.SelectionFont.Size);
                Assert.Equal(1, RtfReader.Parse(f.rtb.Rtf).AllParas().First().HeadingLevel);
                // After the style is applied, the style box shows no selection.
                Assert.Equal(-1, style.SelectedIndex);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void CharacterFormatComesFromButtonsBoxesAndMenu()
        {
            MainForm f = WithText("Wort");
            try
            {
                f.rtb.SelectAll();
                // Together the four buttons must set bold, italic, underline and strikeout on the
                // whole selection.
                foreach (string b in new[] { "F", "K", "U", "S" }) TestApp.Item(f.tsMain.Items, b).PerformClick();
                Font font = f.rtb.SelectionFont;
                Assert.True(font.Bold && font.Italic && font.Underline && font.Strikeout);
                // The toolbar's combo boxes are, in order, style, font and size. The test picks a
                // family other than the current one, so that a change can be seen.
                ToolStripComboBox fontBox = f.tsMain.Items.OfType<ToolStripComboBox>().ElementAt(1);
                string family = fontBox.Items.Cast<string>().First(x => x != f.rtb.SelectionFont.FontFamily.Name);
                fontBox.SelectedIndex = fontBox.Items.IndexOf(family);
                Assert.Equal(family, f.rtb.SelectionFont.FontFamily.Name);
                ToolStripComboBox size = f.tsMain.Items.OfType<ToolStripComboBox>().Last();
                size.SelectedIndex = size.Items.IndexOf("24");
                Assert.Equal(24f, f.rtb.SelectionFont.Size);
                Assert.True(((ToolStripButton)TestApp.Item(f.tsMain.Items, "F")).Checked);
                TestApp.Menu(f, "Formatierung &entfernen");
                Assert.False(f.rtb.SelectionFont.Bold);
                // Removing the formatting restores the size stored in the settings, f.S.FontSize.
                Assert.Equal(f.S.FontSize, f.rtb.SelectionFont.Size);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ColoursComeFromTheColourDialog()
        {
            MainForm f = WithText("Wort");
            try
            {
                foreach (string button in new[] { "A Farbe", "Marker" })
                {
                    f.rtb.SelectAll();
                    // This handler is registered before the button click that opens the dialog. It
                    // picks the SmallColorControl at index 20.
                    TestApp.WhenShown("Color", d =>
                    {
                        // A colour of the dialog's palette, then OK.
                        Control swatch = TestApp.All(d).Where(c => c.GetType().Name == "SmallColorControl").ElementAt(20);
                        TestApp.Raise(swatch, "OnClick", EventArgs.Empty);
                        TestApp.Press(d, "OK");
                    });
                    TestApp.Item(f.tsMain.Items, button).PerformClick();
                }
                // The marker sets the background colour, so after both buttons it must no longer
                // be white.
                Assert.NotEqual(Color.White.ToArgb(), f.rtb.SelectionBackColor.ToArgb());
                // The text colour is kept in the document (Mono's RTF has no background colours).
                RunFmt run = RtfReader.Parse(f.rtb.Rtf).AllParas().First().FirstFmt;
                Assert.Equal(f.rtb.SelectionColor.ToArgb(), run.Color.ToArgb());
                Assert.NotEqual(Color.Black.ToArgb(), run.Color.ToArgb());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void AlignmentFromButtonAndMenu()
        {
            MainForm f = WithText("Links\nMitte\nRechts");
            try
            {
                // In "Links\nMitte\nRechts", position 8 lies in Mitte, 14 in Rechts and 2 in
                // Links, which stays left-aligned.
                f.rtb.Select(8, 0);
                TestApp.Item(f.tsMain.Items, "≡").PerformClick();
                Assert.Equal(HorizontalAlignment.Center, f.rtb.SelectionAlignment);
                f.rtb.Select(14, 0);
                TestApp.Menu(f, "&Rechtsbündig");
                Assert.Equal(HorizontalAlignment.Right, f.rtb.SelectionAlignment);
                // The third argument of P is the alignment, and the RTF read back must report
                // center.
                Assert.Equal("center", RtfReader.Parse(new DocBuilder().P("x", null, "center").Rtf()).AllParas().First().Align);
                // Saved and opened again, each paragraph keeps its alignment.
                f.cur.Path = Path.Combine(AppPaths.Docs, "Ausrichtung.dornelia");
                Assert.True(f.SaveDocument(f.cur, false));
                f.CloseTab(f.cur);
                f.OpenDocument(Path.Combine(AppPaths.Docs, "Ausrichtung.dornelia"));
                Assert.Equal(new[] { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right },
                    new[] { 2, 8, 14 }.Select(i => { f.rtb.Select(i, 0); return f.rtb.SelectionAlignment; }).ToArray());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ChecklistTogglesAndTicksByClick()
        {
            MainForm f = WithText("Brot\nMilch");
            try
            {
                f.rtb.SelectAll();
                f.ToggleChecklist();
                // Each selected paragraph gets the prefix "☐ ", so the second box sits at 7, after
                // "☐ Brot" and the \r.
                Assert.Equal("☐ Brot\r☐ Milch", f.rtb.RawText);
                Point p = f.rtb.GetPositionFromCharIndex(7);
                f.rtb.Select(0, 0);
                // The click lands 3 and 5 pixels inside the box's top-left corner. BoxMouseUp must
                // tick the box it hits, even though the caret is at 0.
                f.BoxMouseUp(f.cur, new MouseEventArgs(MouseButtons.Left, 1, p.X + 3, p.Y + 5, 0));
                Assert.Equal("☐ Brot\r☑ Milch", f.rtb.RawText);
                f.rtb.SelectAll();
                f.ToggleChecklist();
                Assert.Equal("Brot\rMilch", f.rtb.RawText);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DateTableAndImageAreInserted()
        {
            MainForm f = WithText("");
            try
            {
                TestApp.Menu(f, "&Datum/Uhrzeit");
                Assert.StartsWith(DateTime.Now.ToString("dd.MM.yyyy"), f.rtb.Text);
                f.rtb.Select(f.rtb.TextLength, 0);
                f.rtb.SelectedText = "\n";
                // This handler answers the table dialog with 2 rows and 2 columns before the menu
                // opens it. The inserted table carries the headers Spalte 1 and Spalte 2.
                TestApp.WhenShown<TableDialog>(d => { d.Rows.Value = 2; d.Cols.Value = 2; TestApp.Press(d, "Einfügen"); });
                TestApp.Menu(f, "&Tabelle…");
                Assert.Contains("Spalte 1", f.rtb.Text);
                Assert.Contains("Spalte 2", f.rtb.Text);
                string png = Path.Combine(TestApp.NewDir(), "bild.png");
                using (var bmp = new Bitmap(40, 30)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                int before = f.rtb.TextLength;
                f.rtb.Select(before, 0);
                f.InsertImageFile(png);
                Assert.True(f.rtb.TextLength > before);
                // A file that does not exist must end in a logged message rather than an
                // exception.
                f.InsertImageFile(Path.Combine(TestApp.NewDir(), "fehlt.png"));
                Assert.StartsWith("Bild konnte nicht eingefügt werden:", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void ZoomAndWordWrapFromTheMenus()
        {
            MainForm f = TestApp.Start();
            try
            {
                TestApp.Menu(f, "&Vergrößern");
                // One zoom-in step gives a factor of 1.1, which the label shows as "110 %".
                Assert.Equal(1.1f, f.rtb.ZoomFactor, 2);
                Assert.Equal("110 %", f.lblZoom.Text);
                TestApp.Menu(f, "&100 %");
                Assert.Equal(1f, f.rtb.ZoomFactor, 2);
                TestApp.Menu(f, "&Zeilenumbruch");
                Assert.False(f.rtb.WordWrap);
                // Turning word wrap off is also saved, so freshly loaded settings show it off.
                Assert.False(Settings.Load().WordWrap);
            }
            finally { TestApp.Close(f); }
        }
    }
}
