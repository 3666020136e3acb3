/*
 * Holds the in-memory structure of a formatted document. A document is a sequence of blocks:
 * paragraphs of text runs and images, or tables whose cells each contain paragraphs. Para derives
 * its plain text, the format of its first visible run, and a heading level from the size and
 * weight of that run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Linq;

namespace Dornelia {
    // ---------------- Strukturmodell ----------------
    class RunFmt {
        public bool B, I, U, S;
        public float Size = 12f;
        public string Font = "Calibri";
        public Color Color = Color.Empty, Back = Color.Empty;      // Empty = Standard/Automatik
        /// <summary>
        /// Shallow copy; all fields are value types or strings, so the clone can be changed without
        /// affecting the original.
        /// </summary>
        public RunFmt Clone() { return (RunFmt)MemberwiseClone(); }
        /// <summary>
        /// Sizes match within 0.01. Colours are compared by ARGB and also by IsEmpty, because
        /// Color.Empty and an explicit ARGB 0 share the same ARGB value.
        /// </summary>
        public bool Same(RunFmt o) {
            return o != null && B == o.B && I == o.I && U == o.U && S == o.S
                && Math.Abs(Size - o.Size) < 0.01 && Font == o.Font
                && Color.ToArgb() == o.Color.ToArgb() && Color.IsEmpty == o.Color.IsEmpty
                && Back.ToArgb() == o.Back.ToArgb() && Back.IsEmpty == o.Back.IsEmpty;
        }
    }
    // Inline = Textstueck oder Bild
    abstract class Inline { }
    class TextRun : Inline { public string Text; public RunFmt F; }
    class ImageRun : Inline {
        public byte[] Data;
        public string Kind = "png";
        public int WidthTw, HeightTw; // Twips (1/1440 Zoll)
    }
    abstract class Block { }
    // Absatz
    class Para : Block {
        public List<Inline> Items = new List<Inline>();
        public string Align = "left";
        public int IndentTw;
        public int SpaceAfterTw = -1;
        public bool Bullet, Numbered;
        public double LineSpacing;
        // reiner Text (ohne Bilder)
        public string PlainText {
            // Joins the text of all runs in order; images add nothing.
            get { StringBuilder sb = new StringBuilder(); foreach (Inline it in Items) { TextRun t = it as TextRun; if (t != null) sb.Append(t.Text); } return sb.ToString(); }
        }
        // Format des ersten Textstuecks
        public RunFmt FirstFmt {
            // Returns the format of the first run containing non-whitespace text, or null for
            // paragraphs that are empty, whitespace-only or images only.
            get { foreach (Inline it in Items) { TextRun t = it as TextRun; if (t != null && t.Text.Trim().Length > 0) return t.F; } return null; }
        }
        // Ueberschriften-Erkennung: 0=Titel, 1/2/3=Ueberschrift 1-3, -1=normaler Text
        public int HeadingLevel {
            // Lists and paragraphs that are empty or longer than 200 characters after trimming are
            // never headings. For example, a first run of size 20 gives level 1; size 13 gives 3
            // when bold and −1 otherwise.
            get {
                RunFmt f = FirstFmt; if (f == null || Bullet || Numbered) return -1;
                string tx = PlainText.Trim();
                if (tx.Length == 0 || tx.Length > 200) return -1;
                if (f.Size >= 26) return 0;
                if (f.Size >= 19) return 1;
                if (f.Size >= 15.5f) return 2;
                if (f.Size >= 12.5f && f.B) return 3;
                return -1;
            }
        }
    }
    // Tabelle
    class Table : Block {
        /// <summary>
        /// A table is a list of rows; each row is a list of cells, and each cell holds its own list
        /// of paragraphs.
        /// </summary>
        public List<List<List<Para>>> Rows = new List<List<List<Para>>>();   // [Zeile][Zelle][Absaetze]
    }
}
