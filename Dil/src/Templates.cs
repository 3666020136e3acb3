/*
 * Supplies the templates offered for new documents: a fixed set built in code, plus any .dornelia
 * files in the application's templates folder. Each Template holds a MakeRtf delegate, so RTF is
 * produced only when it is invoked. The built-in templates build their RTF through DocBuilder
 * chains that read the current date and Environment.UserName at that moment. Custom templates are
 * read from disk on each call and passed through Fill, which replaces the placeholders with
 * today's values. SaveCustom writes a plain document into the same folder, so CustomTemplates
 * lists it from then on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Dornelia
{
    /// <summary>
    /// One entry in the template list. Name and Description are display text, and MakeRtf returns
    /// the document's RTF each time it is called.
    /// </summary>
    internal class Template
    {
        public string Name;
        public string Description;
        /// <summary>
        /// Set, together with Custom = true, only by CustomTemplates. Built-in entries leave File
        /// null and Custom false.
        /// </summary>
        public string File;            // nur für benutzerdefinierte Vorlagen
        /// <summary>
        /// Called on demand, not when the list is built, so dates and file contents reflect the
        /// moment of use.
        /// </summary>
        public Func<string> MakeRtf;
        public bool Custom;
    }

    internal static class Templates
    {
        static string Dir { get { return System.IO.Path.Combine(AppPaths.AppData, "templates"); } }

        /// <summary>
        /// Evaluated on every access, so a template built after midnight shows the new day.
        /// </summary>
        static string Date
        {
            get
            {
                DateTime d = DateTime.Now;
                // When L.En is true, the date is formatted as full month name, unpadded day and
                // four-digit year with en-US; otherwise as two-digit day and month with dots with
                // de-DE.
                return d.ToString(L.En ? "MMMM d, yyyy" : "dd.MM.yyyy",
                                  L.En ? new CultureInfo("en-US") : new CultureInfo("de-DE"));
            }
        }

        /// <summary>
        /// Built-in templates always come first, followed by custom ones in file-name order.
        /// </summary>
        public static List<Template> All()
        {
            List<Template> list = BuiltIn();
            list.AddRange(CustomTemplates());
            return list;
        }

        /// <summary>
        /// Returns a new list on every call, so All can append to it without changing later
        /// results.
        /// </summary>
        public static List<Template> BuiltIn()
        {
            // Shared grey for secondary lines such as the sender line, the dates and the
            // attachments line.
            Color gray = Color.FromArgb(110, 110, 110);
            return new List<Template>
            {
                new Template
                {
                    // MakeRtf yields a document holding a single empty paragraph.
                    Name = L.T("Leeres Dokument"),
                    Description = L.T("Ein leeres Blatt."),
                    MakeRtf = delegate { return new DocBuilder().Empty().Rtf(); }
                },
                new Template
                {
                    Name = L.T("Brief"),
                    Description = L.T("Klassischer Brief mit Absender, Empfänger, Betreff und Grußformel."),
                    MakeRtf = delegate
                    {
                        // Letter layout: small grey sender line, recipient block, right-aligned
                        // place and date, bold 12 pt subject, salutation, body, closing, and two
                        // empty lines for the signature before the user name.
                        return new DocBuilder()
                            .P(L.T("Vorname Nachname · Straße 1 · 12345 Ort"), DocBuilder.Fmt(9f, false, gray), "left")
                            .Empty()
                            .P(L.T("Firma / Empfänger"))
                            .P(L.T("z. Hd. Frau / Herrn Name"))
                            .P(L.T("Straße Nr."))
                            .P(L.T("PLZ Ort"))
                            .Empty()
                            .P(L.T("Ort, ") + Date, null, "right")
                            .Empty()
                            .P(L.T("Betreff: Worum es geht"), DocBuilder.Fmt(12f, true))
                            .Empty()
                            .P(L.T("Sehr geehrte Damen und Herren,"))
                            .Empty()
                            .P(L.T("hier steht der Text deines Briefes."))
                            .Empty()
                            .P(L.T("Mit freundlichen Grüßen"))
                            .Empty().Empty()
                            .P(Environment.UserName)
                            .Rtf();
                    }
                },
                new Template
                {
                    Name = L.T("Bewerbung"),
                    Description = L.T("Anschreiben für eine Bewerbung."),
                    MakeRtf = delegate
                    {
                        // Application layout: the user name in bold 16 pt blue as a header, a grey
                        // contact line, and then the same recipient, date and subject sequence as
                        // the letter, ending with a small grey attachments line.
                        return new DocBuilder()
                            .P(Environment.UserName, DocBuilder.Fmt(16f, true, Color.FromArgb(30, 90, 200)))
                            .P(L.T("Straße 1 · 12345 Ort · Telefon · E-Mail"), DocBuilder.Fmt(9f, false, gray))
                            .Empty()
                            .P(L.T("Firma"))
                            .P(L.T("Ansprechperson"))
                            .P(L.T("Straße Nr."))
                            .P(L.T("PLZ Ort"))
                            .Empty()
                            .P(L.T("Ort, ") + Date, null, "right")
                            .Empty()
                            .P(L.T("Bewerbung als [Stelle]"), DocBuilder.Fmt(12f, true))
                            .Empty()
                            .P(L.T("Sehr geehrte Frau / sehr geehrter Herr [Name],"))
                            .Empty()
                            .P(L.T("mit großem Interesse habe ich Ihre Stellenanzeige gelesen …"))
                            .Empty()
                            .P(L.T("Warum ich gut passe: …"))
                            .Empty()
                            .P(L.T("Über eine Einladung zu einem persönlichen Gespräch freue ich mich sehr."))
                            .Empty()
                            .P(L.T("Mit freundlichen Grüßen"))
                            .Empty().Empty()
                            .P(Environment.UserName)
                            .Empty()
                            .P(L.T("Anlagen: Lebenslauf, Zeugnisse"), DocBuilder.Fmt(10f, false, gray))
                            .Rtf();
                    }
                },
                new Template
                {
                    Name = L.T("Notiz"),
                    Description = L.T("Schnelle Notiz mit Datum und Stichpunkten."),
                    MakeRtf = delegate
                    {
                        // Note: title, a grey date, and three bullet points to overwrite.
                        return new DocBuilder()
                            .Title(L.T("Notiz"))
                            .P(Date, DocBuilder.Fmt(10f, false, gray))
                            .Empty()
                            .Bullet(L.T("Erster Gedanke"))
                            .Bullet(L.T("Zweiter Gedanke"))
                            .Bullet(L.T("Dritter Gedanke"))
                            .Rtf();
                    }
                },
                new Template
                {
                    Name = L.T("To-do-Liste"),
                    Description = L.T("Checkliste zum Abhaken."),
                    MakeRtf = delegate
                    {
                        // Checklist under two H2 groups, with three Check items for today and two
                        // for later.
                        return new DocBuilder()
                            .Title(L.T("To-do"))
                            .P(Date, DocBuilder.Fmt(10f, false, gray))
                            .Empty()
                            .H2(L.T("Heute"))
                            .Check(L.T("Aufgabe 1"))
                            .Check(L.T("Aufgabe 2"))
                            .Check(L.T("Aufgabe 3"))
                            .Empty()
                            .H2(L.T("Später"))
                            .Check(L.T("Aufgabe 4"))
                            .Check(L.T("Aufgabe 5"))
                            .Rtf();
                    }
                },
                new Template
                {
                    Name = L.T("Protokoll"),
                    Description = L.T("Protokoll mit Teilnehmern, Tagesordnung, Beschlüssen und Aufgaben."),
                    MakeRtf = delegate
                    {
                        // A two-row table whose first row is the labels and whose second row is
                        // the values: today's date, an empty place cell and the user name as
                        // keeper of the minutes. The closing task table has one header row and two
                        // empty rows.
                        return new DocBuilder()
                            .Title(L.T("Protokoll"))
                            .Table(new string[][] {
                                new string[] { L.T("Datum"), L.T("Ort"), L.T("Protokoll") },
                                new string[] { Date, "", Environment.UserName } })
                            .Empty()
                            .H1(L.T("Teilnehmende"))
                            .Bullet(L.T("Name 1")).Bullet(L.T("Name 2"))
                            .H1(L.T("Tagesordnung"))
                            .H2(L.T("1. Thema")).P(L.T("Besprochen: …")).H2(L.T("2. Thema")).P(L.T("Besprochen: …"))
                            .H1(L.T("Beschlüsse"))
                            .Bullet(L.T("Beschluss 1"))
                            .H1(L.T("Aufgaben"))
                            .Table(new string[][] {
                                new string[] { L.T("Aufgabe"), L.T("Wer"), L.T("Bis wann") },
                                new string[] { "", "", "" }, new string[] { "", "", "" } })
                            .Rtf();
                    }
                },
                new Template
                {
                    Name = L.T("Bericht"),
                    Description = L.T("Gegliederter Bericht mit Einleitung, Hauptteil und Fazit."),
                    MakeRtf = delegate
                    {
                        // Report outline: title, a grey line joining the user name and date with a
                        // middle dot, then introduction, main part with two H2 sections, and
                        // conclusion.
                        return new DocBuilder()
                            .Title(L.T("Titel des Berichts"))
                            .P(Environment.UserName + " · " + Date, DocBuilder.Fmt(10f, false, gray))
                            .Empty()
                            .H1(L.T("Einleitung")).P(L.T("Worum geht es?"))
                            .H1(L.T("Hauptteil")).H2(L.T("Abschnitt 1")).P(L.T("Text …")).H2(L.T("Abschnitt 2")).P(L.T("Text …"))
                            .H1(L.T("Fazit")).P(L.T("Zusammenfassung …"))
                            .Rtf();
                    }
                }
            };
        }

        /// <summary>
        /// Returns an empty list when the templates folder does not exist yet; it is created only
        /// by SaveCustom.
        /// </summary>
        public static List<Template> CustomTemplates()
        {
            List<Template> list = new List<Template>();
            if (!System.IO.Directory.Exists(Dir))
                return list;
            // Files are sorted by full path with the default string comparer; since all share one
            // folder, this orders them by file name.
            foreach (string file in System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(Dir, "*.dornelia"), x => x))
            {
                // Each delegate captures its own path, so every entry later reads its own file.
                string name = file;
                list.Add(new Template
                {
                    Name = "★ " + System.IO.Path.GetFileNameWithoutExtension(file),
                    Description = L.T("Eigene Vorlage"),
                    File = file,
                    Custom = true,
                    MakeRtf = delegate
                    {
                        // The file is read on every invocation, so edits to a saved template show
                        // up without rebuilding the list. For an encrypted file Read leaves Rtf
                        // empty, so Fill receives an empty string.
                        DorneliaDoc d = DorneliaFile.Read(name);
                        return Fill(d.Rtf);
                    }
                });
            }
            return list;
        }

        /// Speichert ein Dokument als benutzerdefinierte Vorlage (passwortfrei).
        public static string SaveCustom(string name, string rtf, string text)
        {
            // Creates the folder on first use so that Save can write into it.
            System.IO.Directory.CreateDirectory(Dir);
            string path = System.IO.Path.Combine(Dir, name + ".dornelia");
            // Null for created and password makes Save use the current time and write an
            // unencrypted file. An existing template of the same name is overwritten through
            // WriteAtomic.
            DorneliaFile.Save(path, rtf, text, null, null);
            return path;
        }

        /// Ersetzt in einer Vorlage {DATUM}, {DATE} und {NAME} durch die heutigen Werte.
        public static string Fill(string rtf)
        {
            // RTF escapes literal braces, so a placeholder typed as {DATUM} appears in the RTF as
            // \{DATUM\}, and that escaped form is what gets replaced. {DATUM} always uses
            // dd.MM.yyyy and {DATE} uses yyyy-MM-dd, whatever the language. The user name is
            // passed through RtfWriter.EscText before insertion; the dates hold only digits, dots
            // and hyphens and go in unchanged.
            return rtf.Replace("\\{DATUM\\}", DateTime.Now.ToString("dd.MM.yyyy"))
                      .Replace("\\{DATE\\}", DateTime.Now.ToString("yyyy-MM-dd"))
                      .Replace("\\{NAME\\}", RtfWriter.EscText(Environment.UserName));
        }
    }
}
