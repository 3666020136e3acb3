/*
 * Uninstalls the program in two stages. Start asks for confirmation unless quiet, copies the
 * running executable to the temp folder and launches that copy with the install folder and the
 * quiet flag. Run, executing in the copy, waits for the installed program to exit, removes its
 * registrations, shortcuts and files, then schedules deletion of the temp copy.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace Dornelia {
    static class Uninstaller {
        public static void Start(bool quiet) {
            var s = Settings.Load();
            L.En = s.Language == "en";
            string exe = Application.ExecutablePath;
            if (!quiet && MessageBox.Show(L.T("Dil wirklich deinstallieren?\n\nDeine Dokumente und Einstellungen bleiben erhalten."), "Dil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Run from a copy in the temp folder, so the program folder can be deleted.
            string copy = Path.Combine(Path.GetTempPath(), "DORNELIA-Deinstallation.exe");
            // Overwriting is allowed so a copy left by an earlier run does not make the copy fail.
            File.Copy(exe, copy, true);
            Process.Start(new ProcessStartInfo(copy, "--uninstall-run \"" + Path.GetDirectoryName(exe) + "\"" + (quiet ? " --quiet" : "")) { UseShellExecute = false });
        }

        public static void Run(string dir, bool quiet) {
            var s = Settings.Load();
            L.En = s.Language == "en";
            string exe = Path.Combine(dir, InstallHelper.ExeName);
            // Wait until the program is no longer running from this folder.
            for (int i = 0; i < 50; i++) {
                bool running = false;
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstallHelper.ExeName))) {
                    try {
                        // Reading MainModule can throw for processes this one may not inspect;
                        // those are not counted as running.
                        if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) running = true;
                    } catch { }
                }
                if (!running) break;
                Thread.Sleep(200);
            }
            InstallHelper.RemoveAssociation(exe);
            InstallHelper.RemoveShell();
            InstallHelper.RemoveUninstall();
            // Each deletion swallows its own errors, so one file that cannot be removed does not
            // stop the rest.
            try { foreach (var f in Directory.GetFiles(dir, "DilShell*.dll")) { try { File.Delete(f); } catch { } } } catch { }
            foreach (string p in new[] { InstallHelper.StartMenuLink, InstallHelper.DesktopLink }) {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
            foreach (string f in new[] { exe, Path.Combine(dir, InstallHelper.IconName) }) {
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
            // delete the program folder only if it's empty
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
            InstallHelper.Notify();
            if (!quiet) MessageBox.Show(L.T("Dil wurde entfernt.\n\nDeine Dokumente und Einstellungen bleiben erhalten."), "Dil",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // the copy in the temp folder deletes itself
            try {
                // Three pings give roughly two seconds for this process to exit before del runs,
                // because a running executable cannot be deleted.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 > nul & del \"" + Application.ExecutablePath + "\"")
                    { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            } catch { }
        }
    }
}
