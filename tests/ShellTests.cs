/*
 * Checks what the shell extension does without Explorer. DorneliaInfo.FromBytes turns raw file
 * bytes into Valid, Title, Text, Rtf and Encrypted, and ThumbRenderer.Render paints a bitmap of
 * the requested size from such an info. The reading test feeds hand-built JSON bytes, including
 * broken and BOM-prefixed ones. The thumbnail test judges the bitmap by single pixel samples and
 * by Dark's count of dark pixels in chosen rectangles.
 */
using System.Drawing;
using System.Text;
using Dornelia.Shell;
using Xunit;

namespace Dil.Tests
{
    /// <summary>What DilShell does without Explorer: reading .dornelia bytes and painting thumbnails.</summary>
    public class ShellTests
    {
        /// <summary>
        /// Encoding.UTF8.GetBytes writes no byte-order mark, so the BOM case further down has to
        /// prepend one by hand.
        /// </summary>
        static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }

        [Fact]
        public void ReadsPlainProtectedAndBrokenFiles()
        {
            // The C# literal's four backslashes become two in the JSON, which JSON decodes to a
            // single backslash, so Rtf must come back as {\rtf1 Hallo}.
            DorneliaInfo v = DorneliaInfo.FromBytes(B("{\"format\":\"DORNELIA\",\"title\":\"Brief\",\"text\":\"Hallo\",\"rtf\":\"{\\\\rtf1 Hallo}\"}"));
            Assert.True(v.Valid);
            Assert.Equal("Brief", v.Title);
            Assert.Equal("Hallo", v.Text);
            Assert.Equal("{\\rtf1 Hallo}", v.Rtf);
            // An encrypted file still yields Valid and Encrypted, but its text is not handed out:
            // Text is empty even though the JSON contains a text field.
            DorneliaInfo e = DorneliaInfo.FromBytes(B("{\"format\":\"DORNELIA\",\"encrypted\":true,\"text\":\"verraten\"}"));
            Assert.True(e.Valid && e.Encrypted);
            Assert.Equal("", e.Text);
            // Invalid cases: bytes that are not JSON, a format other than DORNELIA, and a JSON
            // array instead of an object.
            Assert.False(DorneliaInfo.FromBytes(B("kein JSON")).Valid);
            Assert.False(DorneliaInfo.FromBytes(B("{\"format\":\"ANDERS\",\"text\":\"x\"}")).Valid);
            Assert.False(DorneliaInfo.FromBytes(B("[1]")).Valid);
            byte[] bom = new byte[] { 0xEF, 0xBB, 0xBF }, json = B("{\"format\":\"DORNELIA\",\"text\":\"Mit BOM\"}");
            var withBom = new byte[bom.Length + json.Length];
            bom.CopyTo(withBom, 0);
            json.CopyTo(withBom, bom.Length);
            Assert.Equal("Mit BOM", DorneliaInfo.FromBytes(withBom).Text);
        }

        /// <summary>
        /// Counts pixels in r that are nearly opaque (alpha above 200) with red below 160, so white
        /// paper and a transparent margin both count zero; Right and Bottom are exclusive.
        /// </summary>
        static int Dark(Bitmap b, Rectangle r)
        {
            int n = 0;
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++)
                {
                    Color c = b.GetPixel(x, y);
                    if (c.A > 200 && c.R < 160) n++;
                }
            return n;
        }

        [Fact]
        public void ThumbnailShowsPageTextOrLock()
        {
            var page = DorneliaInfo.FromBytes(B("{\"format\":\"DORNELIA\",\"text\":\"Überschrift\\nErster Absatz mit Text\\nZweiter Absatz\"}"));
            using (Bitmap b = ThumbRenderer.Render(page, 256))
            {
                Assert.Equal(256, b.Width);
                // The lower middle of a 256 px thumbnail is white page, while the corner pixel is
                // fully transparent, so the page is drawn with a margin around it.
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(128, 240).ToArgb());
                Assert.Equal(0, b.GetPixel(2, 2).A);
                // The text lines must put more than 20 dark pixels into the band from x 50 to 200,
                // y 20 to 80.
                Assert.True(Dark(b, new Rectangle(50, 20, 150, 60)) > 20);
            }
            var locked = DorneliaInfo.FromBytes(B("{\"format\":\"DORNELIA\",\"encrypted\":true}"));
            using (Bitmap b = ThumbRenderer.Render(locked, 256))
            {
                // A protected file shows a dark symbol in the middle square (x 80 to 176, y 60 to
                // 156) and leaves the upper text band empty.
                Assert.True(Dark(b, new Rectangle(80, 60, 96, 96)) > 20);
                Assert.Equal(0, Dark(b, new Rectangle(50, 20, 150, 30)));
            }
            // Even tiny sizes must return a bitmap of exactly the requested height.
            foreach (int size in new[] { 16, 24, 32 })
                using (Bitmap b = ThumbRenderer.Render(page, size))
                    Assert.Equal(size, b.Height);
        }
    }
}
