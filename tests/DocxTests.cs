/*
 * These tests check the Word export by writing documents with DocxWriter and reading them back
 * with DocxReader, from the zip package and in the editor. One test exports from an editor tab and
 * also parses a small RTF string. One builds a model with every kind of block and run and compares
 * each property after the round trip. One checks that two numbered lists separated by a plain
 * paragraph each restart at one.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Export to Word: DocxWriter, read back by DocxReader.</summary>
    public class DocxTests
    {
        /// <summary>
        /// Encodes a 30 by 20 coral bitmap as PNG bytes, so the image round trip can compare the
        /// exact bytes.
        /// </summary>
        static byte[] Png()
        {
            using (var bmp = new Bitmap(30, 20))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Coral);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        [Fact]
        public void ExportFromTabKeepsTitleAndText()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.rtb.SelectedText = "Mein Bericht\nDas ist der Text.";
                f.rtb.Select(0, 0);
                // With the caret at 0, the title style goes to the first paragraph only. The
                // reader gives a title heading level 0, while H1 and H2 come back as 1 and 2 in
                // the next test.
                f.ApplyParaStyle("Titel");
                string docx = Path.Combine(AppPaths.Docs, "Bericht.docx");
                Assert.True(f.ExportTo("docx", docx));
                using (ZipArchive z = ZipFile.OpenRead(docx))
                using (var rd = new StreamReader(z.GetEntry("word/document.xml").Open()))
                    Assert.Contains("w:val=\"Title\"", rd.ReadToEnd());
                DocModel back = DocxReader.Read(docx);
                Assert.Equal(0, back.AllParas().First().HeadingLevel);
                Assert.Equal("Das ist der Text.", back.AllParas().Last().PlainText);
                f.OpenDocument(docx);
                Assert.Equal("Mein Bericht\nDas ist der Text.", f.rtb.Text);
                // RTF of a double-byte code page: lead and trail byte make one character.
                Assert.Equal("你好", RtfReader.Parse("{\\rtf1\\ansi\\ansicpg936 \\'c4\\'e3\\'ba\\'c3\\par}").AllParas().First().PlainText);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void WholeModelComesBackFromThePackage()
        {
            TestApp.Profile();
            byte[] png = Png();
            // DocBuilder appends to b.Doc, so blocks added directly to m and blocks added later
            // through b share one list in call order. The order is: title, H1, H2, centred
            // paragraph, bullet, Eins, Zwei, Zwischen, table, picture paragraph, Neu. The indices
            // in the assertions follow this order.
            var b = new DocBuilder().Title("Titel").H1("Kapitel").H2("Abschnitt")
                .P("Zentriert", DocBuilder.Fmt(12, true, Color.FromArgb(200, 30, 30)), "center")
                .Bullet("Punkt");
            DocModel m = b.Doc;
            foreach (string t in new[] { "Eins", "Zwei" })
            {
                var p = new Para { Numbered = true, LineSpacing = 1.5, SpaceAfterTw = 240 };
                p.Items.Add(new TextRun { Text = t, F = DocBuilder.Fmt() });
                m.Blocks.Add(p);
            }
            b.P("Zwischen").Table(new[] { "a", "b" }, new[] { "c", "d" });
            var pic = new Para();
            pic.Items.Add(new ImageRun { Data = png, Kind = "png", WidthTw = 450, HeightTw = 300 });
            var run = new RunFmt { U = true, S = true, I = true, Font = "Georgia", Size = 14, Back = Color.Yellow };
            pic.Items.Add(new TextRun { Text = "Bild\tund Text", F = run });
            m.Blocks.Add(pic);
            var again = new Para { Numbered = true };
            again.Items.Add(new TextRun { Text = "Neu", F = DocBuilder.Fmt() });
            m.Blocks.Add(again);

            string path = Path.Combine(TestApp.NewDir(), "alles.docx");
            DocxWriter.Write(m, path, "Alles");
            using (ZipArchive z = ZipFile.OpenRead(path))
            {
                foreach (string part in new[] { "[Content_Types].xml", "_rels/.rels", "docProps/core.xml", "word/styles.xml", "word/numbering.xml", "word/_rels/document.xml.rels", "word/media/image1.png" })
                    Assert.NotNull(z.GetEntry(part));
                using (var rd = new StreamReader(z.GetEntry("docProps/core.xml").Open())) Assert.Contains("<dc:title>Alles</dc:title>", rd.ReadToEnd());
            }

            DocModel back = DocxReader.Read(path);
            var paras = back.AllParas().ToList();
            Assert.Equal(new[] { 0, 1, 2 }, paras.Take(3).Select(p => p.HeadingLevel));
            Assert.Equal("center", paras[3].Align);
            Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), paras[3].FirstFmt.Color.ToArgb());
            Assert.True(paras[4].Bullet);
            // Neu follows several non-numbered blocks and must still read back as numbered.
            Assert.Equal(new[] { "Eins", "Zwei", "Neu" }, paras.Where(p => p.Numbered).Select(p => p.PlainText));
            Assert.Equal(1.5, paras[5].LineSpacing, 2);
            Assert.Equal(240, paras[5].SpaceAfterTw);
            Table table = Assert.Single(back.Blocks.OfType<Table>());
            // Rows[1][1] is the second cell of the second row, a list of paragraphs; its first
            // paragraph holds "d".
            Assert.Equal("d", table.Rows[1][1][0].PlainText);
            ImageRun img = Assert.Single(back.Images());
            Assert.Equal(png, img.Data);
            Assert.Equal(450, img.WidthTw);
            // The picture paragraph is found by the image it contains. Its only text run must keep
            // the tab and every character property set above.
            TextRun tr = paras.Single(p => p.Items.Contains(img)).Items.OfType<TextRun>().Single();
            Assert.Equal("Bild\tund Text", tr.Text);
            Assert.True(tr.F.U && tr.F.S && tr.F.I);
            Assert.Equal("Georgia", tr.F.Font);
            Assert.Equal(14f, tr.F.Size);
            Assert.Equal(Color.Yellow.ToArgb(), tr.F.Back.ToArgb());
        }

        [Fact]
        public void EachNumberedListStartsAtOne()
        {
            TestApp.Profile();
            var m = new DocModel();
            // Produces a numbered "1", a plain "-" and a numbered "1". The plain paragraph ends
            // the first list, so the writer has to begin a second one.
            foreach (string t in new[] { "1", "-", "1" })
            {
                var p = new Para { Numbered = t != "-" };
                p.Items.Add(new TextRun { Text = t, F = DocBuilder.Fmt() });
                m.Blocks.Add(p);
            }
            string path = Path.Combine(TestApp.NewDir(), "listen.docx");
            DocxWriter.Write(m, path, "Listen");
            using (ZipArchive z = ZipFile.OpenRead(path))
            using (var rd = new StreamReader(z.GetEntry("word/numbering.xml").Open()))
            {
                string xml = rd.ReadToEnd();
                Assert.Contains("<w:num w:numId=\"2\">", xml);
                Assert.Contains("<w:num w:numId=\"3\">", xml);
                // Splitting on the override string and subtracting one counts its occurrences. The
                // expected two are one restart for each of the lists with num ids 2 and 3.
                Assert.Equal(2, xml.Split(new[] { "<w:startOverride w:val=\"1\"/>" }, System.StringSplitOptions.None).Length - 1);
            }
        }
    }
}
