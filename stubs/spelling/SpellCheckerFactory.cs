// Stand-in for the Windows spell checking service (COM class SpellCheckerFactory, Windows 8+),
// which these machines lack. Off Windows, Dil compiles this file instead of
// Dil/src/SpellCheckerFactory.cs: a managed class of the same name that implements the
// project's spelling interfaces and hands the work on to the NuGet package WeCantSpell.Hunspell
// with the Hunspell dictionaries in /usr/share/hunspell (Debian: hunspell-de-de, hunspell-en-us).
// Words added to the dictionary are kept for later runs in AppPaths.AppData/spelling.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace Dornelia
{
    internal class SpellCheckerFactory : ISpellCheckerFactory
    {
        const string DictionaryDir = "/usr/share/hunspell";
        static readonly Dictionary<string, WordList> loaded = new Dictionary<string, WordList>();

        static string FileOf(string tag) { return Path.Combine(DictionaryDir, tag.Replace('-', '_')); }

        public IEnumString SupportedLanguages
        {
            get
            {
                var tags = new List<string>();
                if (Directory.Exists(DictionaryDir))
                    foreach (string dic in Directory.GetFiles(DictionaryDir, "*.dic"))
                    {
                        string tag = Path.GetFileNameWithoutExtension(dic).Replace('_', '-');
                        if (IsSupported(tag) != 0) tags.Add(tag);
                    }
                tags.Sort(StringComparer.Ordinal);
                return new StringList(tags);
            }
        }

        public int IsSupported(string languageTag)
        {
            string f = FileOf(languageTag);
            return Regex.IsMatch(languageTag, "^[A-Za-z]{2,3}(-[A-Za-z0-9]+)*$") && File.Exists(f + ".dic") && File.Exists(f + ".aff") ? 1 : 0;
        }

        public ISpellChecker CreateSpellChecker(string languageTag)
        {
            if (IsSupported(languageTag) == 0) throw new ArgumentException("Language not supported: " + languageTag);
            WordList words;
            lock (loaded)
                if (!loaded.TryGetValue(languageTag, out words))
                    loaded[languageTag] = words = WordList.CreateFromFiles(FileOf(languageTag) + ".dic", FileOf(languageTag) + ".aff");
            return new Checker(languageTag, words);
        }

        class Checker : ISpellChecker
        {
            static readonly Regex WordRx = new Regex(@"\p{L}+(?:['’-]\p{L}+)*");
            readonly string tag;
            readonly WordList words;
            readonly HashSet<string> ignored = new HashSet<string>(), added = new HashSet<string>();

            public Checker(string tag, WordList words)
            {
                this.tag = tag; this.words = words;
                if (File.Exists(UserFile)) added.UnionWith(File.ReadAllLines(UserFile));
            }

            string UserFile { get { return Path.Combine(Path.Combine(AppPaths.AppData, "spelling"), tag + ".dic"); } }

            public string LanguageTag { get { return tag; } }

            public IEnumSpellingError Check(string text)
            {
                var errors = new List<ISpellingError>();
                foreach (Match m in WordRx.Matches(text ?? ""))
                {
                    string w = m.Value;
                    if (ignored.Contains(w) || added.Contains(w) || words.Check(w)) continue;
                    // A known word that differs only in letter case is a sure fix (REPLACE).
                    string sure = null;
                    foreach (string c in new[] { char.ToUpper(w[0]) + w.Substring(1).ToLower(), w.ToLower() })
                        if (c != w && words.Check(c)) { sure = c; break; }
                    // Only the GetSuggestions and Replace actions come from this stub, and only
                    // for a single unknown word. The Windows spell checker also reports errors
                    // with the Delete action, for example for a repeated word.
                    errors.Add(new Error((uint)m.Index, (uint)m.Length, sure == null ? CorrectiveAction.GetSuggestions : CorrectiveAction.Replace, sure ?? ""));
                }
                return new ErrorList(errors);
            }

            public IEnumString Suggest(string word) { return new StringList(new List<string>(words.Suggest(word))); }

            public void Add(string word)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
                File.AppendAllText(UserFile, word + "\n");
                added.Add(word);
            }

            public void Ignore(string word) { ignored.Add(word); }
        }

        class Error : ISpellingError
        {
            public Error(uint start, uint length, CorrectiveAction action, string replacement)
            { StartIndex = start; Length = length; CorrectiveAction = action; Replacement = replacement; }
            public uint StartIndex { get; private set; }
            public uint Length { get; private set; }
            public CorrectiveAction CorrectiveAction { get; private set; }
            public string Replacement { get; private set; }
        }

        class ErrorList : IEnumSpellingError
        {
            readonly List<ISpellingError> items;
            int next;
            public ErrorList(List<ISpellingError> items) { this.items = items; }
            public int Next(out ISpellingError value)
            {
                value = next < items.Count ? items[next++] : null;
                return value != null ? 0 : 1;
            }
        }

        class StringList : IEnumString
        {
            readonly List<string> items;
            int next;
            public StringList(List<string> items) { this.items = items; }
            public int Next(int celt, string[] rgelt, IntPtr pceltFetched)
            {
                int n = 0;
                while (n < celt && next < items.Count) rgelt[n++] = items[next++];
                if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, n);
                return n == celt ? 0 : 1;
            }
            public int Skip(int celt) { next = Math.Min(items.Count, next + celt); return next < items.Count ? 0 : 1; }
            public void Reset() { next = 0; }
            public void Clone(out IEnumString ppenum) { ppenum = new StringList(items) { next = next }; }
        }
    }
}
