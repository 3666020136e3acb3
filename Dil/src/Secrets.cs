/*
 * Tracks which of the five fixed easter-egg ids the user has found and keeps them in secrets.json
 * under AppPaths.AppData. Load reads the "found" list and keeps only known ids, each once; Unlock
 * adds a new id, saves at once and shows a congratulation with the progress count, followed by a
 * final message when every id is found. Name and Hint turn an id into display text, and any id
 * without its own case gets the same texts as "zoom".
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>Eier (Easter Eggs) zum Entdecken: "gefunden" wird gespeichert, ein Zaehler zeigt den Fortschritt.</summary>
    class Secrets
    {
        /// <summary>
        /// Ids.Length is the total shown in the progress message. A new id also needs its own case
        /// in Name and Hint, otherwise it shows the default texts.
        /// </summary>
        public static readonly string[] Ids = { "konami", "matrix", "arming", "logo", "zoom" };

        public System.Collections.Generic.List<string> Found = new System.Collections.Generic.List<string>();

        private static string FilePath { get { return Path.Combine(AppPaths.AppData, "secrets.json"); } }

        /// <summary>Name fuer die Rueckmeldung.</summary>
        public static string Name(string id)
        {
            switch (id)
            {
                case "konami": return L.T("Party-Modus");
                case "matrix": return L.T("Matrix-Modus");
                case "arming": return L.T("Gruß vom Studio");
                case "logo": return L.T("Das Geheim-Menü");
                default: return L.T("Adlerauge");
            }
        }

        /// <summary>Tipp fuer die "Gefundene Eier"-Liste im Ueber-Fenster (was man tun muss).</summary>
        public static string Hint(string id)
        {
            switch (id)
            {
                case "konami": return L.T("Ein uralter Cheat-Code aus Videospielen … (Pfeiltasten im Editor)");
                case "matrix": return L.T("Folge dem weißen Kaninchen … (tippe ein bestimmtes Wort)");
                case "arming": return L.T("Wer hat dieses Programm gemacht? (tippe den Namen)");
                case "logo": return L.T("Im Über-Fenster lohnt sich hartnäckiges Klicken …");
                default: return L.T("Ganz, ganz nah ran …");
            }
        }

        public static Secrets Load()
        {
            Secrets s = new Secrets();
            try
            {
                if (File.Exists(FilePath))
                {
                    // Unknown ids and duplicates in the file are skipped, so loading alone never
                    // makes Found.Count exceed Ids.Length.
                    foreach (string id in Json.List(Json.ParseObject(File.ReadAllText(FilePath, System.Text.Encoding.UTF8)), "found"))
                        if (Array.IndexOf(Ids, id) >= 0 && !s.Found.Contains(id)) s.Found.Add(id);
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Failures are swallowed; the find still counts for the running session but is not kept.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                System.Collections.Generic.Dictionary<string, object> d = new System.Collections.Generic.Dictionary<string, object>();
                d["found"] = Found;
                File.WriteAllText(FilePath, Json.Write(d, true), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Schreibt ein Geheimnis gut (nur einmal) und gratuliert in einem Meldungsfenster.</summary>
        public bool Unlock(string id)
        {
            // An id that is already found returns false, so the message shows only once per id.
            // The count is taken after adding, so the second find reports 2 of 5.
            if (Found.Contains(id)) return false;
            Found.Add(id);
            Save();
            Msg.Show(string.Format(L.T("★ Geheimnis gefunden! ★\n\n{0}\n\n{1} von {2} Geheimnissen entdeckt."),
                Name(id), Found.Count, Ids.Length), MessageBoxIcon.Information, MessageBoxButtons.OK);
            // The final message comes with the find that brings the count up to Ids.Length.
            if (Found.Count == Ids.Length)
                Msg.Show(string.Format(L.T("Wow, du hast ALLE Geheimnisse gefunden!\n\nDas Team von {0} sagt Danke fürs Erkunden. ♥\n{1}"),
                    AppInfo.Studio, AppInfo.Url), MessageBoxIcon.Information, MessageBoxButtons.OK);
            return true;
        }
    }
}
