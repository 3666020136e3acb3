using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dornelia
{
    /// Versionsverlauf in %APPDATA%\Dil\history\<Fingerabdruck des Pfads>\yyyyMMdd-HHmmss-fff.dornelia.
    /// Jede Version ist eine Kopie der gespeicherten Datei; datei.txt haelt den Pfad fest.
    internal static class History
    {
        static string Root { get { return Path.Combine(AppPaths.AppData, "history"); } }

        /// Fingerabdruck = die ersten 8 Byte des SHA1 des (verkleinerten) Pfads.
        public static string DirFor(string path)
        {
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
                return Path.Combine(Root, BitConverter.ToString(h, 0, 8).Replace("-", ""));
            }
        }

        /// Legt eine Version an und strafft die Liste auf max. Eintraege.
        public static void Snapshot(string path, int max)
        {
            if (max <= 0 || string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                string dir = DirFor(path);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "datei.txt"), path, Encoding.UTF8);
                File.Copy(path, Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".dornelia"), true);
                var all = Versions(path);
                for (int i = max; i < all.Count; i++)
                    File.Delete(all[i]);
            }
            catch { }
        }

        /// Versionen einer Datei, neueste zuerst.
        public static List<string> Versions(string path)
        {
            if (string.IsNullOrEmpty(path)) return new List<string>();
            string dir = DirFor(path);
            if (!Directory.Exists(dir)) return new List<string>();
            var files = Directory.GetFiles(dir, "*.dornelia").ToList();
            files.Sort(StringComparer.OrdinalIgnoreCase);
            files.Reverse();
            return files;
        }

        /// Zeitstempel einer Versionsdatei (aus dem Namen, sonst vom Dateisystem).
        public static DateTime TimeOf(string versionFile)
        {
            DateTime t;
            string stem = Path.GetFileNameWithoutExtension(versionFile);
            if (DateTime.TryParseExact(stem, "yyyyMMdd-HHmmss-fff", null,
                System.Globalization.DateTimeStyles.None, out t))
                return t;
            return File.GetLastWriteTime(versionFile);
        }

        /// Verschiebt den Verlauf mit, wenn die Datei umbenannt wurde.
        public static void Move(string oldPath, string newPath)
        {
            try
            {
                string dirOld = DirFor(oldPath), dirNew = DirFor(newPath);
                if (!Directory.Exists(dirOld) || Directory.Exists(dirNew)) return;
                Directory.Move(dirOld, dirNew);
                File.WriteAllText(Path.Combine(dirNew, "datei.txt"), newPath, Encoding.UTF8);
            }
            catch { }
        }
    }
}
