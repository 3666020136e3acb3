/*
 * Sets up and tears down a per-user installation using only HKCU and the user's own folders: an
 * uninstall entry, the .dornelia file association, COM registration of the Explorer preview and
 * thumbnail classes, shortcuts, and cleanup of an install under a retired id. The Register methods
 * write their keys with CreateSubKey, so running them again overwrites values in place. The Remove
 * methods delete only entries that still point at this install, and they swallow errors so one
 * failure doesn't stop the rest of the cleanup. RegisterAssociation, RemoveAssociation,
 * RegisterShell and RemoveShell each end by calling Notify so Explorer reloads associations.
 * InstalledDir and OldInstalledExe read InstallLocation back from the uninstall keys to find an
 * earlier install.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dornelia
{
    /// <summary>
    /// Install layout, shortcuts and .dornelia file association, per user.
    /// </summary>
    internal static class InstallHelper
    {
        /// <summary>
        /// RegisterUninstall combines this with the install folder to get the path used in
        /// DisplayIcon and both uninstall command lines.
        /// </summary>
        public const string ExeName = "Dil.exe";
        public const string IconName = "Dil.ico";
        /// <summary>
        /// Used both as the default value of .dornelia and as the name of the class key;
        /// RemoveAssociation clears the extension default only when it equals this exactly.
        /// </summary>
        public const string ProgId = "DORNELIA.Dokument";
        /// <summary>
        /// Under HKCU, so the uninstall entry is per user; InstalledDir reads InstallLocation back
        /// from it.
        /// </summary>
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dil";

        // the old id ("DORNELIA Editor"), retired in favour of "Dil"
        private const string OldExeName = "DORNELIA Editor.exe";
        /// <summary>
        /// Read by OldInstalledExe and deleted last by RemoveOldDorneliaEditor.
        /// </summary>
        private const string OldUninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DORNELIAEditor";

        // Explorer preview / thumbnail shell extension (DilShell.dll)
        public const string ShellDll = "DilShell.dll";
        /// <summary>
        /// Each CLSID names a key under Classes\CLSID and is the default value of a ShellEx subkey;
        /// RemoveShell compares that value to it without regard to case before deleting.
        /// </summary>
        public const string PreviewClsid = "{3F6B1C42-8D27-4E59-A1C3-7B0E5D2F9A61}";
        public const string ThumbClsid = "{9C2E7A15-4B83-4F06-B5D9-1E6A3C8F7D24}";
        /// <summary>
        /// Used only as subkey names under .dornelia\ShellEx.
        /// </summary>
        private const string PreviewKey = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";
        private const string ThumbKey = "{e357fccd-a995-4576-b01f-234630154e96}";
        private const string PrevHostAppId = "{6d2b5079-2f0b-48dd-ab7f-97cec514d30b}";
        /// <summary>
        /// RegisterShell adds a value named PreviewClsid here, and RemoveShell deletes just that
        /// value.
        /// </summary>
        private const string PreviewHandlersKey =
            @"Software\Microsoft\Windows\CurrentVersion\PreviewHandlers";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr a, IntPtr b);

        /// <summary>%LOCALAPPDATA%\Programs\Dil — per-user, no admin rights</summary>
        public static string DefaultDir
        {
            get
            {
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "Programs"),
                    "Dil");
            }
        }

        public static string StartMenuLink
        {
            get
            {
                // SpecialFolder.Programs is the current user's Start menu Programs folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                    "Dil.lnk");
            }
        }

        public static string DesktopLink
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), "Dil.lnk");
            }
        }

        /// <summary>The executable of an installation under the retired name "DORNELIA Editor", if any.</summary>
        public static string OldInstalledExe()
        {
            // Returns null when the old key is absent or InstallLocation is missing or not a
            // string.
            using (var key = Registry.CurrentUser.OpenSubKey(OldUninstallKey))
            {
                var loc = key == null ? null : key.GetValue("InstallLocation") as string;
                return loc == null ? null : Path.Combine(loc, OldExeName);
            }
        }

        /// <summary>Removes a version installed under the retired name "DORNELIA Editor": shortcuts, registry entry and program files. User documents stay.</summary>
        public static void RemoveOldDorneliaEditor()
        {
            string oldExe = OldInstalledExe();
            // Shortcuts and program files of the retired id
            foreach (string p in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DORNELIA Editor.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DORNELIA Editor.lnk") })
            {
                // Each deletion has its own try, so a locked or missing file doesn't stop the
                // others.
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
            if (oldExe != null)
            {
                string oldDir = Path.GetDirectoryName(oldExe);
                // Only the executable and its icon are deleted; any other files in the folder
                // remain.
                foreach (string p in new[] { oldExe, Path.Combine(oldDir, "DORNELIA.ico") })
                    try { if (File.Exists(p)) File.Delete(p); } catch { }
                // The folder is removed only when nothing is left in it, so leftover files keep it
                // in place.
                try { if (Directory.Exists(oldDir) && Directory.GetFileSystemEntries(oldDir).Length == 0) Directory.Delete(oldDir); }
                catch { }
            }
            // Passing false means an absent key raises no exception.
            try { Registry.CurrentUser.DeleteSubKeyTree(OldUninstallKey, false); } catch { }
        }

        public static void CreateShortcut(string lnk, string target, string args, string workDir,
                                          string icon, string description)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // Late-bound COM through dynamic; this throws if WScript.Shell isn't registered.
            dynamic shell = Activator.CreateInstance(t);
            try
            {
                // The shortcut object is only built here; the .lnk file is written by Save.
                dynamic sc = shell.CreateShortcut(lnk);
                sc.TargetPath = target;
                sc.Arguments = args ?? "";
                sc.WorkingDirectory = workDir ?? "";
                // ",0" selects the first icon resource in the icon file.
                if (!string.IsNullOrEmpty(icon)) sc.IconLocation = icon + ",0";
                sc.Description = description ?? "";
                sc.Save();
                // On the success path both COM objects are released; the finally block releases
                // shell even if a setter or Save throws.
                Marshal.FinalReleaseComObject(sc);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>Registers the .dornelia type per user (no admin rights needed) and notifies the shell.</summary>
        public static void RegisterAssociation(string exe, string icon, string studio)
        {
            // HKCU\Software\Classes is the per-user part of HKCR, so this needs no admin rights.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.dornelia"))
            {
                k.SetValue("", ProgId);
                using (RegistryKey o = k.CreateSubKey("OpenWithProgids"))
                    o.SetValue(ProgId, new byte[0], RegistryValueKind.None);
            }
            using (RegistryKey p = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                p.SetValue("", "DORNELIA-Dokument (" + studio + ")");
                using (RegistryKey ic = p.CreateSubKey("DefaultIcon"))
                    ic.SetValue("", File.Exists(icon) ? "\"" + icon + "\",0" : "\"" + exe + "\",0");
                using (RegistryKey oc = p.CreateSubKey(@"shell\open\command"))
                    oc.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            Notify();
        }

        public static void RemoveAssociation(string exe)
        {
            try
            {
                // Only undo what this installation made – keep another program untouched.
                string owner = null;
                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\" + ProgId + @"\shell\open\command"))
                {
                    if (p != null) owner = p.GetValue("") as string;
                }
                // Ownership is a case-insensitive substring test: a command containing exe
                // anywhere counts, and a missing command key means nothing is removed.
                if (owner == null ||
                    owner.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0) return;
                // Deletes the whole class key, including DefaultIcon and the open command.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Classes\.dornelia", true))
                {
                    // The default value of .dornelia is cleared only while it still names this
                    // ProgId; OpenWithProgids and the ShellEx subkeys stay in place.
                    if (k != null && k.GetValue("") as string == ProgId)
                        k.DeleteValue("", false);
                }
                Notify();
            }
            catch { }
        }

        /// <summary>Whether the .dornelia association points at the Dil of this installation.</summary>
        public static bool AssociationPointsTo(string exe)
        {
            // Same ownership test as RemoveAssociation, without changing anything.
            using (RegistryKey p = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\" + ProgId + @"\shell\open\command"))
            {
                string owner = p == null ? null : p.GetValue("") as string;
                return owner != null && owner.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static void RegisterUninstall(string dir, string version, string studio,
                                             string url, long sizeKb)
        {
            string exe = Path.Combine(dir, ExeName);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Dil");
                k.SetValue("DisplayVersion", version);
                k.SetValue("Publisher", studio);
                k.SetValue("URLInfoAbout", url);
                k.SetValue("HelpLink", url);
                k.SetValue("DisplayIcon", "\"" + exe + "\",0");
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                // Eight digits (year, month, day) from the local clock.
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // NoModify and NoRepair as DWORD 1 hide the modify and repair actions in the
                // installed-programs list.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is stored in kilobytes as a DWORD, cast from long.
                k.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
            }
        }

        public static void RemoveUninstall()
        {
            // An absent key is ignored.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        }

        /// <summary>Install folder of the existing installation (InstallLocation), null if none.</summary>
        public static string InstalledDir()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                return k == null ? null : k.GetValue("InstallLocation") as string;
            }
        }

        // ---------------------------------------------------------------
        // Explorer preview and thumbnail (shell extension DilShell.dll)
        // ---------------------------------------------------------------

        /// <summary>Registers the preview and thumbnail shell extension for .dornelia and tells Explorer, so that the preview pane and the icons change at once.</summary>
        public static void RegisterShell(string dll)
        {
            // Reads the assembly's full name from the file's metadata without loading it; this
            // throws if dll isn't a .NET assembly, before any key is written.
            string asm = System.Reflection.AssemblyName.GetAssemblyName(dll).FullName;
            // The last argument picks the isolation values that RegisterClass writes: true for the
            // preview class, false for the thumbnail class.
            RegisterClass(PreviewClsid, "Dornelia.Shell.PreviewHandler", "Dil – Vorschau",
                          dll, asm, true);
            RegisterClass(ThumbClsid, "Dornelia.Shell.ThumbnailProvider", "Dil – Miniaturbild",
                          dll, asm, false);

            // The ShellEx default values point the extension at the two CLSIDs; RemoveShell
            // deletes these subkeys only while they still hold the same CLSIDs.
            using (var k = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\.dornelia\ShellEx\" + PreviewKey))
                k.SetValue("", PreviewClsid);
            using (var k = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\.dornelia\ShellEx\" + ThumbKey))
                k.SetValue("", ThumbClsid);
            // The value name is the CLSID and its data is the display name.
            using (var k = Registry.CurrentUser.CreateSubKey(PreviewHandlersKey))
                k.SetValue(PreviewClsid, "Dil – Vorschau");
            Notify();
        }

        private static void RegisterClass(string clsid, string cls, string name,
                                          string dll, string asm, bool preview)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + clsid))
            {
                k.SetValue("", name);
                k.SetValue("DisplayName", name);
                if (preview)
                {
                    // Sets AppID to PrevHostAppId and writes the low-IL isolation flag.
                    k.SetValue("AppID", PrevHostAppId);
                    k.SetValue("DisableLowILProcessIsolation", 1, RegistryValueKind.DWord);
                }
                else
                {
                    // The thumbnail provider stays in the process that asks.
                    k.SetValue("DisableProcessIsolation", 1, RegistryValueKind.DWord);
                }
                using (var ip = k.CreateSubKey("InprocServer32"))
                {
                    // mscoree.dll is the in-process server, and the runtime uses Class, Assembly,
                    // RuntimeVersion and CodeBase to find and create the managed class.
                    ip.SetValue("", "mscoree.dll");
                    ip.SetValue("ThreadingModel", "Apartment");
                    ip.SetValue("Class", cls);
                    ip.SetValue("Assembly", asm);
                    ip.SetValue("RuntimeVersion", "v4.0.30319");
                    ip.SetValue("CodeBase", new Uri(dll).AbsoluteUri);
                }
                // The key is created and disposed at once; it is left empty and only its existence
                // matters.
                using (k.CreateSubKey(@"Implemented Categories\" +
                                      "{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) { }
            }
        }

        public static void RemoveShell()
        {
            // Each CLSID has its own try, so failing on one still removes the other.
            foreach (string clsid in new[] { PreviewClsid, ThumbClsid })
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(
                        @"Software\Classes\CLSID\" + clsid, false);
                }
                catch { }
            }
            // Pairs of [ShellEx subkey, CLSID expected as its default value].
            foreach (var kv in new[] { new[] { PreviewKey, PreviewClsid },
                                       new[] { ThumbKey, ThumbClsid } })
            {
                try
                {
                    string root = @"Software\Classes\.dornelia\ShellEx\" + kv[0];
                    string cur = null;
                    using (var k = Registry.CurrentUser.OpenSubKey(root)) {
                        if (k != null) cur = k.GetValue("") as string; }
                    // A missing key leaves cur null, which never matches, so nothing is deleted.
                    if (string.Equals(cur, kv[1], StringComparison.OrdinalIgnoreCase))
                        Registry.CurrentUser.DeleteSubKeyTree(root, false);
                }
                catch { }
            }
            try
            {
                // Opened writable because DeleteValue needs write access; false ignores a missing
                // value.
                using (var k = Registry.CurrentUser.OpenSubKey(PreviewHandlersKey, true))
                    if (k != null) k.DeleteValue(PreviewClsid, false);
            }
            catch { }
            Notify();
        }

        public static void Notify()
        {
            // Flags 0 with null items tells the shell that associations changed in general; a
            // failed call is ignored.
            try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }
    }
}
