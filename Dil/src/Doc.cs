using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>Ein offener Tab: Editor, Datei und Zustand.</summary>
    internal class Doc
    {
        static int lastId;

        /// <summary>Eindeutig im Prozess; die Sicherungskopie des Tabs trägt diesen Namen.</summary>
        public readonly string Id = "tab" + Interlocked.Increment(ref lastId);
        public string Name;               // Titel eines noch nicht gespeicherten Tabs
        public string Path;
        public DorneliaTextBox Box;
        public TabPage Page;
        public Panel Host;                // Fläche um den Editor
        public bool Dirty;
        public string Password;           // null = ohne Passwortschutz
        public string Created;            // ISO-Zeit, bleibt beim Speichern erhalten
        public List<Comment> Comments = new List<Comment>();
        /// <summary>Wortzahl als Grundlage für das Tagesziel; negativ = noch keine.</summary>
        public int LastWords = -1;
    }
}
