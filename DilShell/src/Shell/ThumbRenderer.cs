using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Dornelia.Shell
{
    /// <summary>
    /// Paints a little page: white sheet, a blue heading, grey paragraphs.
    /// </summary>
    public static class ThumbRenderer
    {
        /// <summary>
        /// The caller owns and disposes the returned bitmap. The only caller shown clamps size to
        /// 16..1024.
        /// </summary>
        public static Bitmap Render(DorneliaInfo v, int size)
        {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode     = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                int pad = 1;
                int page = size - pad * 2;
                // Example: size 256 gives page 254, w 182 (254 × 0.72 = 182.88, truncated) and x =
                // (256 − 182) / 2 = 37.
                int w    = (int)(page * 0.72);      // page is taller than wide, like A4
                int x    = (size - w) / 2;
                var sheet = new Rectangle(x, pad, w, page);

                // The shadow is shifted 2 px but is 2 px shorter. Its bottom stays on the sheet's
                // bottom row, inside the bitmap, so it shows only along the right edge.
                using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                    g.FillRectangle(shadow, sheet.X + 2, sheet.Y + 2, sheet.Width, sheet.Height - 2);

                g.FillRectangle(Brushes.White, sheet);
                using (var edge = new Pen(Color.FromArgb(200, 205, 215)))
                    g.DrawRectangle(edge, sheet.X, sheet.Y, sheet.Width - 1, sheet.Height - 1);

                // The margin is a tenth of the sheet width, but at least 3 px. With w 182 it is
                // 18.
                int m = Math.Max(3, w / 10);
                var inner = new RectangleF(sheet.X + m, sheet.Y + m, sheet.Width - 2 * m, sheet.Height - 2 * m);

                if (!v.Valid || v.Encrypted)
                {
                    // Small thumbnails: a padlock says more than tiny text.
                    float f = Math.Max(6f, w / 7f);
                    using (var font = new Font("Segoe UI Symbol", f))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(v.Encrypted ? "🔒" : "?", font, Brushes.DimGray,
                            new RectangleF(sheet.X, sheet.Y, sheet.Width, sheet.Height * 0.8f), sf);
                }
                else if (size >= 32)
                {
                    // Real page content, clipped to the sheet. Tiny icons get nothing
                    // here — a blur of grey is worse than a clean page.
                    float f = Math.Max(3.5f, w / 16f);
                    var paragraphs = v.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                    float y = inner.Y;
                    bool heading = true;
                    foreach (var raw in paragraphs)
                    {
                        var line = raw.Trim();
                        // Blank lines before the first text add no space. After it, each one adds
                        // 0.6 of the font size.
                        if (line.Length == 0) { if (!heading) y += f * 0.6f; continue; }
                        using (var font = new Font("Segoe UI", heading ? f * 1.5f : f, heading ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                        {
                            var measured = g.MeasureString(line, font, (int)inner.Width);
                            float h = Math.Min(measured.Height, inner.Bottom - y);
                            // h is clipped to the space left. Once that is under 90% of a line the
                            // loop stops; LineLimit draws only the lines that fit whole, so no
                            // half-cut line is drawn.
                            if (h < font.Height * 0.9f) break;  // no room for a full line
                            using (var b = new SolidBrush(heading ? Color.FromArgb(30, 90, 200) : Color.FromArgb(60, 60, 60)))
                            using (var sf = new StringFormat(StringFormatFlags.LineLimit))
                                g.DrawString(line, font, b, new RectangleF(inner.X, y, inner.Width, h), sf);
                            y += h + f * 0.3f;
                        }
                        // Only the first non-blank line is styled as the heading.
                        heading = false;
                        if (y >= inner.Bottom) break;
                    }
                }
                if (size >= 48)
                {
                    // The mark, in the bottom-right corner of the sheet.
                    float b = Math.Max(10f, w / 5f);
                    Brand.DrawLogo(g, sheet.Right - b - m / 2f, sheet.Bottom - b - m / 2f, b);
                }
            }
            return bmp;
        }
    }
}
