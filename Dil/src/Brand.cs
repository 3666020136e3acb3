using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace Dornelia
{
    /// Das Dil-Logo. Das Bild liegt als PNG vor und wird
    /// als eingebettete Ressource mit der EXE ausgeliefert (logo.png).
    internal static class Brand
    {
        public const string Name = "Dil";

        static Bitmap source;

        static Bitmap Source
        {
            get
            {
                if (source == null)
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    using (Bitmap read = new Bitmap(s))
                        source = new Bitmap(read);   // a copy, free of the stream
                return source;
            }
        }

        public static readonly Color From = Color.FromArgb(13, 148, 136);
        public static readonly Color To = Color.FromArgb(79, 70, 229);
        public static readonly Color Ink = Color.FromArgb(251, 191, 36);

        /// Zeichnet das Logo quadratisch in der gegebenen Kantenlänge auf g.
        public static void DrawLogo(Graphics g, float x, float y, float size)
        {
            InterpolationMode im = g.InterpolationMode;
            PixelOffsetMode pm = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(Source, new RectangleF(x, y, size, size));
            g.InterpolationMode = im;
            g.PixelOffsetMode = pm;
        }

        /// Liefert das Logo als Bitmap der gegebenen Kantenlänge.
        public static Bitmap Logo(int size)
        {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                DrawLogo(g, 0, 0, size);
            }
            return bmp;
        }
    }
}
