/*
 * Supplies the program logo as bitmaps, writes a multi-size .ico file built from them, and
 * provides a cached window icon. WriteIco renders six sizes and encodes each as PNG in memory
 * first, because the directory entries need every image's byte length before any image data is
 * written. The file then holds the header, one directory entry per size and the PNG data, all in
 * the same order.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Dornelia
{
    static class Logo
    {
        /// <summary>Das Logo als Bild in der gewuenschten Groesse.</summary>
        public static Bitmap Draw(int size) { return Brand.Logo(size); }

        /// <summary>Schreibt ein .ico (PNG-kodierte Frames) fuer den Installer.</summary>
        public static void WriteIco(string path)
        {
            int[] sizes = { 256, 64, 48, 32, 24, 16 };
            System.Collections.Generic.List<byte[]> pngs = new System.Collections.Generic.List<byte[]>();
            foreach (int s in sizes)
            {
                using (Bitmap b = Draw(s)) using (MemoryStream ms = new MemoryStream())
                { b.Save(ms, ImageFormat.Png); pngs.Add(ms.ToArray()); }
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // ICO header: reserved 0, type 1 for an icon, then the number of images.
                w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)sizes.Length);
                // Image data starts after the 6-byte header and 16 bytes per directory entry; for
                // six sizes that is 6 + 96 = 102.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    // In the ICO format a width or height byte of 0 stands for 256, since one byte
                    // cannot hold 256.
                    int s = sizes[i]; byte dim = s >= 256 ? (byte)0 : (byte)s;
                    w.Write(dim); w.Write(dim); w.Write((byte)0); w.Write((byte)0);
                    // One color plane and 32 bits per pixel, then this PNG's byte length and
                    // absolute file offset; the offset advances by each image's length.
                    w.Write((ushort)1); w.Write((ushort)32);
                    w.Write((uint)pngs[i].Length); w.Write((uint)offset);
                    offset += pngs[i].Length;
                }
                foreach (byte[] p in pngs) w.Write(p);
            }
        }

        // Programmsymbol: aus der eigenen Exe gelesen, notfalls aus dem Logo gezeichnet (einmal zwischengespeichert).
        private static Icon appIcon;
        public static Icon AppIcon
        {
            get
            {
                // Cached after the first get. If reading the executable's icon throws, a 32-pixel
                // icon is drawn from the logo instead.
                if (appIcon == null)
                    try { appIcon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
                    catch { appIcon = Icon.FromHandle(Draw(32).GetHicon()); }
                return appIcon;
            }
        }
    }
}
