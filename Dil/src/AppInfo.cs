/*
 * Holds the program's fixed metadata, resolves the per-user folders, and provides a small JSON
 * reader and writer that Settings uses to load and save its fields as settings.json under
 * AppPaths.AppData. Reading goes through JavaScriptSerializer into nested dictionaries, and the
 * typed getters S, I, F, B and List turn missing or unconvertible values into caller-supplied
 * defaults instead of exceptions. Writing walks dictionaries, enumerables and scalars recursively,
 * with optional two-space indentation. MigrateFromDorneliaEditor can change AppData, so it has to
 * run before anything reads or writes under that folder for the changed location to take effect.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Dornelia
{
    /// <summary>Zentrale Programmdaten (Name, Version, Links).</summary>
    static class AppInfo
    {
        public const string Name = "Dil";
        public const string Version = "2.3";
        public const int FormatVersion = 1;
        public const string Studio = "ZalmeTec";
        public const string Url = "https://zalmetec.com/";
        public const string UpdateUrl = "https://zalmetec.com/dornelia/version.json";
        /// <summary>
        /// Built from the constants on each get, so it always matches Version; the result has the
        /// form name, version, studio and the Url in parentheses.
        /// </summary>
        public static string Generator
        {
            get { return "Dil " + Version + " von " + Studio + " (" + Url + ")"; }
        }
    }

    /// <summary>Nutzerordner (Einstellungen, Sicherungen, Standard-Dokumentenordner).</summary>
    static class AppPaths
    {
        /// <summary>
        /// Root folder under the current user's roaming application data. AppData and the old
        /// folder that the migration looks for are both children of it.
        /// </summary>
        private static readonly string Studio = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Studio);
        /// <summary>
        /// Not readonly: MigrateFromDorneliaEditor may point it at the old folder, and every path
        /// derived later (settings, secrets, Sub) follows the new value.
        /// </summary>
        public static string AppData = Path.Combine(Studio, "Dil");

        /// <summary>Einmaliger Umzug des alten Nutzerordners (DORNELIA Editor -> Dil).</summary>
        public static void MigrateFromDorneliaEditor()
        {
            string old = Path.Combine(Studio, "DORNELIA Editor");
            // Moves only when the new folder is absent and the old one exists. After a successful
            // move the old folder is gone, so later calls return here and the move happens at most
            // once.
            if (Directory.Exists(AppData) || !Directory.Exists(old)) return;
            // If the move throws, AppData is pointed at the old folder so the existing files there
            // are still found.
            try { Directory.Move(old, AppData); }
            catch { AppData = old; } // notfalls einfach weiter wie bisher
        }
        /// <summary>
        /// Default documents folder inside the user's personal (Documents) folder; it is not
        /// created here.
        /// </summary>
        public static string Docs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DORNELIA Dokumente");
        /// <summary>
        /// Returns a subfolder of AppData by name, creating it (and AppData) first. CreateDirectory
        /// does nothing for an existing folder, so repeated calls are harmless.
        /// </summary>
        public static string Sub(string name)
        {
            string p = Path.Combine(AppData, name);
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>Minimaler JSON-Leser/Schreiber (keine Fremd-Abhaengigkeit).</summary>
    static class Json
    {
        /// <summary>
        /// Raises the length limit to int.MaxValue and allows nesting up to 200 levels. Objects
        /// come back as Dictionary&lt;string, object&gt;. Malformed text throws, and the callers in
        /// Settings.Load and Secrets.Load catch it.
        /// </summary>
        public static object Parse(string s)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer{ MaxJsonLength = int.MaxValue, RecursionLimit = 200 }.DeserializeObject(s);
        }
        public static Dictionary<string, object> ParseObject(string s)
        {
            // Returns null when the top-level value is not an object, e.g. for an array or a bare
            // number. The getters below accept a null dictionary and fall back to their defaults.
            return Parse(s) as Dictionary<string, object>;
        }

        /// <summary>
        /// With pretty, every member and element goes on its own line, indented two spaces per
        /// level, with CR LF line ends; without it the output has no line breaks or indentation.
        /// </summary>
        public static string Write(object o, bool pretty)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            W(sb, o, pretty, 0);
            return sb.ToString();
        }
        private static void NL(System.Text.StringBuilder sb, bool pretty, int ind)
        {
            if (!pretty) return;
            sb.Append("\r\n");
            sb.Append(' ', ind * 2);
        }
        /// <summary>
        /// The order of the tests matters: string is handled before IEnumerable because a string
        /// enumerates its characters, and IDictionary before IEnumerable because a dictionary is
        /// also enumerable and would otherwise come out as an array of entries.
        /// </summary>
        private static void W(System.Text.StringBuilder sb, object o, bool pretty, int ind)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { Str(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            // Invariant culture keeps the decimal point, so 12.5f is written as 12.5 and not as
            // 12,5 on a German system, and 12f is written as 12. Numeric types not listed here
            // reach the last line and are written as quoted strings.
            if (o is int || o is long || o is double || o is float || o is decimal || o is short || o is byte)
            {
                sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            System.Collections.IDictionary dict = o as System.Collections.IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (System.Collections.DictionaryEntry de in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NL(sb, pretty, ind + 1);
                    // Keys are written through ToString and escaped like any string; values
                    // recurse one indentation level deeper.
                    Str(sb, de.Key.ToString());
                    sb.Append(pretty ? ": " : ":");
                    W(sb, de.Value, pretty, ind + 1);
                }
                // For an empty dictionary first is still true, so no line break is added and the
                // result is just {}.
                if (!first) NL(sb, pretty, ind);
                sb.Append('}');
                return;
            }
            // Any other enumerable, such as the List<string> fields of Settings, becomes a JSON
            // array.
            System.Collections.IEnumerable list = o as System.Collections.IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object it in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NL(sb, pretty, ind + 1);
                    W(sb, it, pretty, ind + 1);
                }
                if (!first) NL(sb, pretty, ind);
                sb.Append(']');
                return;
            }
            // Any other type is written as the JSON string of its ToString text.
            Str(sb, o.ToString());
        }
        private static void Str(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored JSON null, and accepts a null
        /// dictionary, so every getter below shares one "not there" case.
        /// </summary>
        public static object Get(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        public static string S(Dictionary<string, object> d, string k)
        {
            object v = Get(d, k);
            // Non-string values are turned into text with invariant culture, e.g. a stored 5 gives
            // "5" and true gives "True".
            return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        public static int I(Dictionary<string, object> d, string k, int def)
        {
            object v = Get(d, k);
            if (v == null) return def;
            // Convert.ToInt32 accepts numbers and numeric strings and rounds fractions to even
            // (2.5 gives 2). Non-numeric text or values outside the int range throw and yield def.
            try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return def; }
        }
        public static float F(Dictionary<string, object> d, string k, float def)
        {
            object v = Get(d, k);
            if (v == null) return def;
            try { return Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return def; }
        }
        public static bool B(Dictionary<string, object> d, string k, bool def)
        {
            object v = Get(d, k);
            // Only a real JSON boolean counts; the string "true" or the number 1 yields def.
            return v is bool ? (bool)v : def;
        }
        /// <summary>
        /// Always returns a new list, never null. A string value is excluded because it is
        /// enumerable and would split into characters. Null and empty entries are dropped, e.g.
        /// ["a", "", null, 3] gives ["a", "3"].
        /// </summary>
        public static List<string> List(Dictionary<string, object> d, string k)
        {
            List<string> res = new List<string>();
            object v = Get(d, k);
            System.Collections.IEnumerable list = v as System.Collections.IEnumerable;
            if (list == null || v is string) return res;
            foreach (object it in list) if (it != null && it.ToString().Length > 0) res.Add(it.ToString());
            return res;
        }
    }

    /// <summary>Programm-Einstellungen (gespeichert als settings.json im Nutzerordner).</summary>
    class Settings
    {
        /// <summary>
        /// These initializers are the defaults. Load starts from a new instance, so any key missing
        /// from the file keeps its value from here.
        /// </summary>
        public bool Dark = false, Spell = true, AutoUpdate = true, Browser = true, WordWrap = true, Maximized = false;
        public bool Outline = true, PrintHeaderFooter = true, AutoCorrect = true, SmartQuotes = true, PageView = false;
        public string SpellLang = "";
        public string LastUpdateCheck = "";
        public string ReleaseRepo = "zalmetec/dil";            // "user/repo" der Versionen (Releases)
        public string ReleaseServer = "https://api.github.com";  // Adresse des Release-Servers
        public string IgnoredUpdate = "";                       // Version, die nicht mehr angeboten wird
        public string Language = "";      // "" = nach Systemsprache, sonst "de" oder "en"
        public string FontName = "Calibri";
        public string PrintHeader, PrintFooter; // null = Standard (mit Platzhaltern)
        public int GoalWords = 0, GoalProgress = 0;
        public string GoalDate = "", GoalReached = "";
        public string DocsFolder = "";
        public int Width = 1320, Height = 860, AutosaveSeconds = 60, HistoryMax = 30, MarginMm = 20;
        public float FontSize = 12f;
        public List<string> Recent = new List<string>();
        public List<string> Favorites = new List<string>();
        /// <summary>True, wenn beim Laden bereits gespeicherte Einstellungen vorhanden waren.</summary>
        public bool Existed;

        /// <summary>
        /// Computed on each access, so it follows AppData if the migration has changed it.
        /// </summary>
        private static string FilePath { get { return Path.Combine(AppPaths.AppData, "settings.json"); } }

        /// <summary>
        /// Builds the settings in layers: field defaults, then the values in settings.json, then
        /// language detection and range checks that apply even when the file is missing or broken.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            // Records only whether the file exists, even if reading it fails below.
            s.Existed = File.Exists(FilePath);
            if (s.Existed)
            {
                try
                {
                    // A syntax error throws here, before any field is assigned, so the catch
                    // leaves all defaults. If the file holds valid JSON that is not an object, d
                    // is null and each getter returns its default.
                    Dictionary<string, object> d = Json.ParseObject(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
                    s.Dark = Json.B(d, "dark", s.Dark);
                    s.Spell = Json.B(d, "spell", s.Spell);
                    s.AutoUpdate = Json.B(d, "autoUpdate", s.AutoUpdate);
                    s.Browser = Json.B(d, "browser", s.Browser);
                    s.WordWrap = Json.B(d, "wordWrap", s.WordWrap);
                    s.Maximized = Json.B(d, "maximized", s.Maximized);
                    s.Outline = Json.B(d, "outline", s.Outline);
                    s.PrintHeaderFooter = Json.B(d, "printHeaderFooter", s.PrintHeaderFooter);
                    s.AutoCorrect = Json.B(d, "autoCorrect", s.AutoCorrect);
                    s.SmartQuotes = Json.B(d, "smartQuotes", s.SmartQuotes);
                    s.PageView = Json.B(d, "pageView", s.PageView);
                    // Strings whose default is empty use ?? "" and those with a non-empty default
                    // fall back to the current value, so a key stored as JSON null restores the
                    // default rather than leaving null.
                    s.SpellLang = Json.S(d, "spellLang") ?? "";
                    s.LastUpdateCheck = Json.S(d, "lastUpdateCheck") ?? "";
                    s.ReleaseRepo = Json.S(d, "releaseRepo") ?? s.ReleaseRepo;
                    s.ReleaseServer = Json.S(d, "releaseServer") ?? s.ReleaseServer;
                    s.IgnoredUpdate = Json.S(d, "ignoredUpdate") ?? "";
                    s.Language = Json.S(d, "language") ?? "";
                    s.FontName = Json.S(d, "fontName") ?? s.FontName;
                    // These stay null when the key is absent or null; HeaderText and FooterText
                    // then supply the default patterns.
                    s.PrintHeader = Json.S(d, "printHeader");
                    s.PrintFooter = Json.S(d, "printFooter");
                    s.GoalDate = Json.S(d, "goalDate") ?? "";
                    s.GoalReached = Json.S(d, "goalReached") ?? "";
                    s.DocsFolder = Json.S(d, "docsFolder") ?? "";
                    s.Width = Json.I(d, "width", s.Width);
                    s.Height = Json.I(d, "height", s.Height);
                    s.AutosaveSeconds = Json.I(d, "autosaveSeconds", s.AutosaveSeconds);
                    s.HistoryMax = Json.I(d, "historyMax", s.HistoryMax);
                    s.GoalWords = Json.I(d, "goalWords", s.GoalWords);
                    s.GoalProgress = Json.I(d, "goalProgress", s.GoalProgress);
                    s.MarginMm = Json.I(d, "marginMm", s.MarginMm);
                    s.FontSize = Json.F(d, "fontSize", s.FontSize);
                    // Both lists are replaced by new ones, empty when the key is missing.
                    s.Recent = Json.List(d, "recent");
                    s.Favorites = Json.List(d, "favorites");
                }
                catch { /* defekte Einstellungen -> Standardwerte */ }
            }
            // An empty Language is resolved from the UI culture: "de" for German, "en" for
            // everything else. Save then writes the resolved value.
            if (string.IsNullOrEmpty(s.Language))
                s.Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
            // File values and defaults go through the same check, e.g. a stored autosaveSeconds of
            // 5 becomes 15.
            if (s.AutosaveSeconds < 15) s.AutosaveSeconds = 15;
            // Sizes outside 6..96 are reset to 12, not moved to the nearest bound, so 200 becomes
            // 12 and not 96.
            if (s.FontSize < 6f || s.FontSize > 96f) s.FontSize = 12f;
            return s;
        }

        /// <summary>
        /// Writes every field as indented JSON in UTF-8 without a byte order mark. Any failure,
        /// such as a folder that cannot be written, is swallowed and the caller gets no indication.
        /// </summary>
        public void Save()
        {
            try
            {
                // FilePath's folder may not exist on first run, so it is created before writing.
                Directory.CreateDirectory(AppPaths.AppData);
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["dark"] = Dark; d["spell"] = Spell; d["autoUpdate"] = AutoUpdate;
                d["browser"] = Browser; d["wordWrap"] = WordWrap; d["maximized"] = Maximized;
                d["outline"] = Outline; d["printHeaderFooter"] = PrintHeaderFooter;
                d["autoCorrect"] = AutoCorrect; d["smartQuotes"] = SmartQuotes;
                d["pageView"] = PageView; d["spellLang"] = SpellLang;
                d["lastUpdateCheck"] = LastUpdateCheck; d["language"] = Language;
                d["releaseRepo"] = ReleaseRepo; d["releaseServer"] = ReleaseServer; d["ignoredUpdate"] = IgnoredUpdate;
                d["fontName"] = FontName; d["fontSize"] = FontSize;
                // A null header is written as JSON null, so Load reads it back as null and the
                // default pattern applies again.
                d["printHeader"] = PrintHeader;
                d["printFooter"] = PrintFooter;
                d["goalWords"] = GoalWords; d["goalProgress"] = GoalProgress;
                d["goalDate"] = GoalDate; d["goalReached"] = GoalReached;
                d["width"] = Width; d["height"] = Height; d["autosaveSeconds"] = AutosaveSeconds;
                d["historyMax"] = HistoryMax; d["marginMm"] = MarginMm;
                d["docsFolder"] = DocsFolder;
                // The lists go in as they are and come out as JSON arrays through the IEnumerable
                // branch of Json.Write.
                d["recent"] = Recent; d["favorites"] = Favorites;
                File.WriteAllText(FilePath, Json.Write(d, true), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// A stored header or footer is used as is, even an empty string; only null falls back to
        /// the default pattern.
        /// </summary>
        public string HeaderText { get { return PrintHeader ?? L.T("{TITEL}||{DATUM}"); } }
        public string FooterText { get { return PrintFooter ?? L.T("|Seite {SEITE} von {SEITEN}|"); } }
    }
}
