namespace Dornelia
{
    /// <summary>Eine Zeile der Gliederung: Level -1 = Hinweis ohne Überschrift, 0 = Titel, 1–3 = Überschriften.</summary>
    internal class OutlineItem
    {
        public int Level;
        public string Text;
        public override string ToString() { return Text; }
    }
}
