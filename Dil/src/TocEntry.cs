namespace Dornelia
{
    /// <summary>Ein Eintrag des Inhaltsverzeichnisses: Überschrift, ihre Zeichenposition und Seite.</summary>
    internal class TocEntry
    {
        public int Level;
        public string Text;
        public int Pos;
        public int Page;
    }
}
