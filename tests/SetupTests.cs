/*
 * Runs DilSetup.exe and Dil.exe as separate Mono processes and calls InstallHelper directly, then
 * checks the files written and the current user's registry keys. Bin finds built files next to the
 * assembly that holds MainForm. Setup waits up to 60 seconds for the setup process and returns its
 * exit code. Registry tests write keys and then remove them, so the final asserts show that
 * removal leaves them gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dornelia;
using Microsoft.Win32;
using Xunit;

namespace Dil.Tests
{
    /// <summary>DilSetup's starts, the registry steps of InstallHelper and Dil's uninstaller.</summary>
    public class SetupTests
    {
        /// <summary>
        /// CodeBase is a URI, so it goes through Uri.LocalPath to become a file path.
        /// </summary>
        static string Bin(string file) { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath), file); }

        static int Setup(string args)
        {
            // UseShellExecute is off so Mono is started directly and its exit code can be read.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Bin("DilSetup.exe") + "\" " + args) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void TestExtractWritesTheBuiltParts()
        {
            string dir = TestApp.NewDir();
            // Extraction must reproduce the built files byte for byte; the icon is checked only by
            // its first six bytes.
            Assert.Equal(0, Setup("--test-extract \"" + dir + "\""));
            Assert.Equal(File.ReadAllBytes(Bin("Dil.exe")), File.ReadAllBytes(Path.Combine(dir, "Dil.exe")));
            Assert.Equal(File.ReadAllBytes(Bin("DilShell.dll")), File.ReadAllBytes(Path.Combine(dir, "DilShell.dll")));
            byte[] ico = File.ReadAllBytes(Path.Combine(dir, "Dil.ico"));
            Assert.Equal(new byte[] { 0, 0, 1, 0, 6, 0 }, new[] { ico[0], ico[1], ico[2], ico[3], ico[4], ico[5] });
        }

        [Fact]
        public void ScreenshotShowsTheWizard()
        {
            string png = Path.Combine(TestApp.NewDir(), "wizard.png");
            Assert.Equal(0, Setup("--screenshot \"" + png + "\""));
            using (var bmp = new System.Drawing.Bitmap(png))
            {
                // The wizard is rendered to a PNG of at least 560 by 400 pixels, sampled at the
                // middle of row 60.
                Assert.True(bmp.Width >= 560 && bmp.Height >= 400);
                // The banner's gradient starts in the brand's teal.
                System.Drawing.Color c = bmp.GetPixel(bmp.Width / 2, 60);
                Assert.True(c.B > c.R);
            }
        }

        [Fact]
        public void SilentInstallWritesProgramUntilTheShortcut()
        {
            string exe = Path.Combine(InstallHelper.DefaultDir, "Dil.exe");
            // The old exe is deleted first, so a byte-equal copy afterwards shows that this run
            // wrote it.
            if (File.Exists(exe)) File.Delete(exe);
            // The Windows shell's shortcut object (COM) does not exist here: the install stops there.
            Assert.Equal(1, Setup("/S"));
            // Exit code 1 reports the failed shortcut step, while the files written before it are
            // already in place.
            Assert.Equal(File.ReadAllBytes(Bin("Dil.exe")), File.ReadAllBytes(exe));
            Assert.True(File.Exists(Path.Combine(InstallHelper.DefaultDir, "Dil.ico")));
        }

        [Fact]
        public void UninstallAndShellEntriesAreWrittenAndRemoved()
        {
            string dir = TestApp.NewDir();
            string dll = Path.Combine(dir, "DilShell.dll");
            File.Copy(Bin("DilShell.dll"), dll);
            // The uninstall entry records the folder that InstalledDir reads back and a quiet
            // uninstall command pointing at Dil.exe in it.
            InstallHelper.RegisterUninstall(dir, "2.3", "ZalmeTec", "https://zalmetec.com/", 412);
            Assert.Equal(dir, InstallHelper.InstalledDir());
            using (var k = Registry.CurrentUser.OpenSubKey(InstallHelper.UninstallKey))
                Assert.Equal("\"" + Path.Combine(dir, "Dil.exe") + "\" --uninstall --quiet", k.GetValue("QuietUninstallString"));
            // Registers the shell DLL under a CLSID for thumbnails and binds the preview class to
            // .dornelia under a ShellEx subkey.
            InstallHelper.RegisterShell(dll);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + InstallHelper.ThumbClsid + @"\InprocServer32"))
            {
                Assert.Equal("Dornelia.Shell.ThumbnailProvider", k.GetValue("Class"));
                Assert.StartsWith("DilShell, Version=2.3.0.0", (string)k.GetValue("Assembly"));
            }
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.dornelia\ShellEx\{8895b1c6-b41f-4c1c-a562-0d564250836f}"))
                Assert.Equal(InstallHelper.PreviewClsid, k.GetValue(""));
            // Removing the shell and uninstall entries clears the install folder lookup, the
            // preview class key and the other .dornelia ShellEx subkey.
            InstallHelper.RemoveShell();
            InstallHelper.RemoveUninstall();
            Assert.Null(InstallHelper.InstalledDir());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + InstallHelper.PreviewClsid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.dornelia\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}"));
        }

        [Fact]
        public void AssociationOfAnotherProgramIsLeftAlone()
        {
            // An association whose open command names another program is set up first.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + InstallHelper.ProgId + @"\shell\open\command"))
                k.SetValue("", "\"/opt/anderes/Programm.exe\" \"%1\"");
            Assert.False(InstallHelper.AssociationPointsTo("/opt/dil/Dil.exe"));
            // RemoveAssociation leaves the key alone while the command names a different exe, and
            // deletes the whole ProgId key once the paths match.
            InstallHelper.RemoveAssociation("/opt/dil/Dil.exe");
            Assert.True(InstallHelper.AssociationPointsTo("/opt/anderes/Programm.exe"));
            InstallHelper.RemoveAssociation("/opt/anderes/Programm.exe");
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + InstallHelper.ProgId));
        }

        [Fact]
        public void UninstallFromTheLoneProgramRemovesProgramAndEntriesButKeepsDocuments()
        {
            // A fresh profile, then a test installation holding the program, its icon, the shell
            // DLL, an older renamed DLL copy and a user document.
            TestApp.Profile();
            string dir = TestApp.NewDir();
            string exe = Path.Combine(dir, "Dil.exe");
            File.Copy(Bin("Dil.exe"), exe);
            File.WriteAllText(Path.Combine(dir, "Dil.ico"), "ico");
            File.Copy(Bin("DilShell.dll"), Path.Combine(dir, "DilShell.dll"));
            File.WriteAllText(Path.Combine(dir, "DilShell-20240101120000.dll"), "alt");
            File.WriteAllText(Path.Combine(dir, "Brief.dornelia"), "{}");
            InstallHelper.RegisterUninstall(dir, "2.3", "ZalmeTec", "https://zalmetec.com/", 1);
            InstallHelper.RegisterShell(Path.Combine(dir, "DilShell.dll"));
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + InstallHelper.ProgId + @"\shell\open\command"))
                k.SetValue("", "\"" + exe + "\" \"%1\"");

            // As the uninstall entry starts it: the installed Dil.exe alone, which needs no display,
            // runs a copy of itself from the temp folder; that copy removes the program.
            string temp = TestApp.NewDir(), copy = Path.Combine(temp, "DORNELIA-Deinstallation.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --uninstall --quiet") { UseShellExecute = false };
            // Removing DISPLAY starts Dil without a display, and TMPDIR points the temp folder at
            // a known directory so the copy's path can be checked.
            psi.EnvironmentVariables.Remove("DISPLAY");
            psi.EnvironmentVariables["TMPDIR"] = temp;
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000));
                // The installed exe exits with 0 once it has started the copy; the removal itself
                // is awaited below.
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(File.Exists(copy));
            // Mono waits only for its own children: the copy has ended when no command line names it.
            Assert.True(TestApp.Until(() => !Directory.GetDirectories("/proc").Any(d =>
            {
                // A process can end between listing and reading, so an IOException counts as no
                // match.
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(copy); }
                catch (IOException) { return false; }
            }), 60000));

            // Only the user document is left, while the program, icon, both DLLs, association,
            // uninstall entry and thumbnail class are gone.
            Assert.Equal(new[] { Path.Combine(dir, "Brief.dornelia") }, Directory.GetFiles(dir));
            Assert.False(InstallHelper.AssociationPointsTo(exe));
            Assert.Null(InstallHelper.InstalledDir());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + InstallHelper.ThumbClsid));
        }
    }
}
