using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Dornelia
{
    // ---- Windows-Rechtschreibprüfung (spellcheck.h, ab Windows 8): nur die Methoden, die Dil
    // ruft, in der Reihenfolge der vtable ----

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISpellCheckerFactory
    {
        IEnumString SupportedLanguages { get; }
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISpellChecker
    {
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumSpellingError
    {
        /// <summary>S_OK (0) mit einem Fehler, S_FALSE (1) am Ende.</summary>
        [PreserveSig] int Next(out ISpellingError value);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        CorrectiveAction CorrectiveAction { get; }
        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    internal enum CorrectiveAction { None = 0, GetSuggestions = 1, Replace = 2, Delete = 3 }

    /// <summary>Rechtschreibprüfung über den Dienst von Windows. Ist er nicht da, ist Available false.</summary>
    internal class SpellChecker
    {
        readonly ISpellChecker checker;

        public bool Available { get { return checker != null; } }
        public string Language { get; private set; }

        /// <summary>Die erste nicht leere, unterstützte Sprache gewinnt.</summary>
        public SpellChecker(string[] languageTags)
        {
            Language = "";
            try
            {
                ISpellCheckerFactory f = (ISpellCheckerFactory)new SpellCheckerFactory();
                foreach (string tag in languageTags)
                    if (!string.IsNullOrEmpty(tag) && f.IsSupported(tag) != 0)
                    {
                        checker = f.CreateSpellChecker(tag);
                        Language = checker.LanguageTag;
                        break;
                    }
            }
            catch { checker = null; Language = ""; }
        }

        /// <summary>Alle Sprachen, die der Dienst prüfen kann.</summary>
        public static List<string> Languages()
        {
            try { return Read(((ISpellCheckerFactory)new SpellCheckerFactory()).SupportedLanguages); }
            catch { return new List<string>(); }
        }

        /// <summary>Fehler im Text als {Anfang, Länge}.</summary>
        public List<int[]> Check(string text)
        {
            var list = new List<int[]>();
            if (checker == null || string.IsNullOrEmpty(text)) return list;
            try
            {
                IEnumSpellingError errors = checker.Check(text);
                ISpellingError e;
                while (errors.Next(out e) == 0) list.Add(new[] { (int)e.StartIndex, (int)e.Length });
            }
            catch { }
            return list;
        }

        public string[] Suggest(string word)
        {
            if (checker == null) return new string[0];
            try { return Read(checker.Suggest(word)).ToArray(); }
            catch { return new string[0]; }
        }

        public void Add(string word) { if (checker != null) try { checker.Add(word); } catch { } }

        public void Ignore(string word) { if (checker != null) try { checker.Ignore(word); } catch { } }

        /// <summary>Die sichere Korrektur des Dienstes (REPLACE) für ein falsches Wort, sonst null.</summary>
        public string AutoReplacement(string word)
        {
            if (checker == null || string.IsNullOrEmpty(word)) return null;
            try
            {
                ISpellingError e;
                if (checker.Check(word).Next(out e) == 0 && e.CorrectiveAction == CorrectiveAction.Replace)
                    return e.Replacement;
            }
            catch { }
            return null;
        }

        static List<string> Read(IEnumString words)
        {
            var list = new List<string>();
            string[] one = new string[1];
            while (words.Next(1, one, IntPtr.Zero) == 0) list.Add(one[0]);
            return list;
        }
    }
}
