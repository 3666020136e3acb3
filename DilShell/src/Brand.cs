/*
 * Loads the embedded logo image once, keeps its own copy, and paints it scaled into a square,
 * either onto a caller's Graphics or into a new transparent bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace Dornelia
{
    /// <summary>
    /// The mark, drawn at any size from the embedded image.
    /// </summary>
    internal static class Brand
    {
        public static readonly Color From = Color.FromArgb(13, 148, 136);   // teal-600
        public static readonly Color To   = Color.FromArgb(79, 70, 229);    // indigo-600
        public static readonly Color Ink  = Color.FromArgb(251, 191, 36);   // amber-400
        public const string Name = "Dil";

        static Bitmap source;
        static Bitmap Source
        {
            get
            {
                // Loaded on first use. A GDI+ bitmap built from a stream needs that stream to stay
                // open, so the copy lets both the stream and the stream-backed bitmap be disposed.
                if (source == null)
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    using (var read = new Bitmap(s))
                        source = new Bitmap(read);   // a copy, free of the stream
                return source;
            }
        }

        public static void DrawLogo(Graphics g, float x, float y, float size)
        {
            // The caller's quality modes are saved and restored so the high-quality settings don't
            // leak into later drawing on the same Graphics.
            var m  = g.InterpolationMode;
            var pm = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode   = PixelOffsetMode.HighQuality;
            g.DrawImage(Source, new RectangleF(x, y, size, size));
            g.InterpolationMode = m;
            g.PixelOffsetMode   = pm;
        }

        public static Bitmap Logo(int size)
        {
            // The caller owns the returned bitmap. Clearing it first keeps corners the logo leaves
            // uncovered see-through.
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            { g.Clear(Color.Transparent); DrawLogo(g, 0, 0, size); }
            return bmp;
        }
    }
}
