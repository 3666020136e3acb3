/*
 * Small stateless helpers: counting words, formatting byte sizes and stored date strings, guessing
 * whether a file holds text, turning a hue into a light color and filling date and user-name
 * placeholders.
 */
using System;
using System.Drawing;
using System.IO;

namespace Dornelia
{
    static class Util
    {
        /// <summary>
        /// Counts each change from separator to non-separator, e.g. "  a b\tc " gives 3. Besides
        /// whitespace, U+FFFC (object replacement), U+FFF9..U+FFFB (interlinear annotation) and
        /// U+0007 count as separators, so such a character between words adds no word. Null gives
        /// 0.
        /// </summary>
        public static int CountWords(string t)
        {
            int count = 0; bool inWord = false;
            if (t == null) return 0;
            foreach (char c in t)
            {
                bool ws = char.IsWhiteSpace(c) || c == '\uFFFC' || c == '\uFFF9' || c == '\uFFFA' || c == '\uFFFB' || c == '\u0007';
                if (!ws && !inWord) count++;
                inWord = !ws;
            }
            return count;
        }

        public static string FormatSize(long bytes)
        {
            // Binary steps of 1024, e.g. 1536 bytes gives 1.5 KB. N1 follows the current culture,
            // so a German system shows 1,5 KB.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) { double k = bytes / 1024.0; return k.ToString("N1") + " KB"; }
            if (bytes < 1024L * 1024 * 1024) { double m = bytes / (1024.0 * 1024.0); return m.ToString("N1") + " MB"; }
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("N1") + " GB";
        }

        public static string FormatDate(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "-";
            DateTime d;
            // Parses with invariant culture and RoundtripKind so a trailing Z or offset is kept in
            // the result, then converts to local time; text without a zone has unspecified kind,
            // which ToLocalTime treats as UTC. Text that does not parse is returned unchanged, and
            // null or empty gives "-".
            if (DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.RoundtripKind, out d))
            {
                DateTime local = d.ToLocalTime();
                return local.ToString(L.En ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm");
            }
            return iso;
        }

        /// <summary>Grobe Prueffung, ob es eine Textdatei ist (Nullbytes => Binaer).</summary>
        public static bool IsTextFile(string path)
        {
            // Only the first 4096 bytes are checked. A UTF-16 byte order mark counts as text even
            // though UTF-16 contains zero bytes; otherwise any zero byte means binary. An empty
            // file counts as text, and errors opening the file reach the caller.
            byte[] buf = new byte[4096];
            int n;
            using (System.IO.FileStream fs = File.OpenRead(path)) n = fs.Read(buf, 0, buf.Length);
            if (n >= 2 && ((buf[0] == 0xFF && buf[1] == 0xFE) || (buf[0] == 0xFE && buf[1] == 0xFF))) return true; // UTF-16 BOM
            for (int i = 0; i < n; i++) if (buf[i] == 0) return false;
            return true;
        }

        /// <summary>Farbton-Wert (0..360) in einen hellen Farbton.</summary>
        public static Color HueColor(double h, double light)
        {
            // Brings h into 0..360, e.g. -30 becomes 330; x is then the rising or falling channel
            // within the current 60-degree sector.
            h = ((h % 360) + 360) % 360;
            double x = 1 - Math.Abs((h / 60) % 2 - 1);
            double r1, g1, b1;
            // The sector picks which channel is full, which is zero and which takes x, as for a
            // fully saturated, full-brightness color.
            switch ((int)Math.Floor(h / 60))
            {
                case 0: r1 = 1; g1 = x; b1 = 0; break;
                case 1: r1 = x; g1 = 1; b1 = 0; break;
                case 2: r1 = 0; g1 = 1; b1 = x; break;
                case 3: r1 = 0; g1 = x; b1 = 1; break;
                case 4: r1 = x; g1 = 0; b1 = 1; break;
                default: r1 = 1; g1 = 0; b1 = x; break;
            }
            // light blends each channel toward white, 0 giving the pure hue and 1 white; e.g. h =
            // 0 and light = 0.8 gives (255, 204, 204).
            Func<double, int> m = v => (int)(255 * (light + (1 - light) * v));
            return Color.FromArgb(m(r1), m(g1), m(b1));
        }

        /// <summary>Ersetzt einfache Platzhalter wie {DATUM} durch das heutige Datum.</summary>
        public static string ReplaceDatePlaceholders(string s)
        {
            // Replaced in this order with today's date in day.month.year and ISO form and with the
            // current account's user name; other placeholders such as {TITEL} or {SEITE} are left
            // for the caller. A null s throws.
            return s.Replace("{DATUM}", DateTime.Now.ToString("dd.MM.yyyy"))
                    .Replace("{DATE}", DateTime.Now.ToString("yyyy-MM-dd"))
                    .Replace("{NAME}", Environment.UserName);
        }
    }
}
