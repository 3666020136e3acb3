using System.Collections.Generic;

namespace Dornelia
{
    /// <summary>Ein Kommentar zu einer Textstelle (Quote an Position Pos).</summary>
    internal class Comment
    {
        public string Text = "", Quote = "", Author = "", Created = "";
        public int Pos;
        /// <summary>Die Textstelle gibt es nicht mehr (wird nicht gespeichert).</summary>
        public bool Orphan;

        /// <summary>Ein Eintrag des "comments"-Felds einer .dornelia-Datei; Fehlendes gibt Standardwerte.</summary>
        public static Comment FromJson(Dictionary<string, object> d)
        {
            return new Comment
            {
                Text = Json.S(d, "text") ?? "", Quote = Json.S(d, "quote") ?? "", Pos = Json.I(d, "pos", 0),
                Author = Json.S(d, "author") ?? "", Created = Json.S(d, "created") ?? ""
            };
        }

        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>();
            d["text"] = Text; d["quote"] = Quote; d["pos"] = Pos; d["author"] = Author; d["created"] = Created;
            return d;
        }
    }
}
