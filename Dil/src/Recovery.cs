using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dornelia
{
    /// Absturz-Wiederherstellung.
    ///
    /// Jeder laufende Dil-Prozess pflegt sein eigenes Verzeichnis
    /// %APPDATA%\Dil\recovery\<PID>\ mit einer Datei je Tab
    /// (<Tab-ID>.rec, DPAPI/CurrentUser-geschuetzt, JSON drin).
    /// Verzeichnisse von Dil-Prozessen, die nicht mehr laufen,
    /// gehoeren zu Abstuerzen. Eigenes Verzeichnis und Geschwister-
    /// Instanzen werden dabei uebergangen.
    internal static class Recovery
    {
        /// Wurzel aller Prozess-Verzeichnisse.
        public static string Root { get { return Path.Combine(AppPaths.AppData, "recovery"); } }

        /// Recovery-Verzeichnis dieses Prozesses.
        public static string Dir { get { return Path.Combine(Root, System.Diagnostics.Process.GetCurrentProcess().Id.ToString()); } }

        /// Haelt den Zustand eines Tabs fest (DPAPI-geschuetzt).
        public static void Write(string id, Dictionary<string, object> data)
        {
            Directory.CreateDirectory(Dir);
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(data, false));
            File.WriteAllBytes(Path.Combine(Dir, id + ".rec"), ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }

        /// Der Tab wurde abgeschlossen/gespeichert — sein Backup weg.
        public static void Remove(string id)
        {
            try
            {
                string p = Path.Combine(Dir, id + ".rec");
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }

        /// Normales Beenden: alle eigenen Backups verwerfen.
        public static void Clear()
        {
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch { }
        }

        /// Recovery-Verzeichnisse anderer, nicht mehr laufender Dil-Prozesse —
        /// ihr Inhalt haelt einen Absturz oder Neustart fest.
        public static List<string> StaleDirs()
        {
            var dirs = new List<string>();
            if (!Directory.Exists(Root)) return dirs;
            string me = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            foreach (string d in Directory.GetDirectories(Root))
            {
                string trimmed = d.TrimEnd('\\');
                if (string.Equals(trimmed, Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                int pid;
                if (int.TryParse(Path.GetFileName(d), out pid))
                {
                    try
                    {
                        var prc = System.Diagnostics.Process.GetProcessById(pid);
                        if (prc.ProcessName == me ||
                            prc.ProcessName.StartsWith("powershell", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    catch { }
                }
                dirs.Add(d);
            }
            return dirs;
        }

        /// Liest einen Recovery-Inhalt.
        public static Dictionary<string, object> Read(string file)
        {
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            return Json.ParseObject(Encoding.UTF8.GetString(bytes));
        }
    }
}
