/*
 * Covers Dil's start. A fresh profile opens the welcome document with its five-heading outline,
 * Program.Main answers the --write-ico and --selftest routes, and Program.HandOver passes files
 * from a second start to the window already running. Profile and Start set up the folders; passing
 * fresh: false keeps a profile the test prepared itself. The self-test runs the built program in
 * its own mono process and reads the result file it writes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The start of Dil: its argument routes, the welcome document, the hand-over of files.</summary>
    public class StartTests
    {
        [Fact]
        public void OpensWithWelcomeDocumentAndItsOutline()
        {
            MainForm f = TestApp.Start();
            try
            {
                Assert.Equal(1, f.tabs.TabCount);
                // The welcome file is written into the new documents folder and opened as the only
                // tab.
                Assert.Equal(Path.Combine(AppPaths.Docs, "Willkommen.dornelia"), f.cur.Path);
                Assert.Contains("Viel Spaß!", f.rtb.Text);
                // The outline is built on request; the test expects exactly these five headings of
                // the welcome document, in this order.
                f.RefreshOutline();
                Assert.Equal(new[] { "Willkommen bei Dil!", "Erste Schritte", "Schreiben", "Sicherheit", "Weitergeben" },
                    f.outlineList.Items.Cast<object>().Select(x => x.ToString()));
                Assert.Equal(5, f.outlineList.Items.Count);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void WelcomeIsWrittenOnlyIntoANewDocumentsFolder()
        {
            TestApp.Profile();
            // The documents folder exists before start and fresh: false keeps this profile, so Dil
            // does not treat the folder as new: no welcome file, and the open document has no
            // path.
            Directory.CreateDirectory(AppPaths.Docs);
            MainForm f = TestApp.Start(fresh: false);
            try
            {
                Assert.False(File.Exists(Path.Combine(AppPaths.Docs, "Willkommen.dornelia")));
                Assert.Null(f.cur.Path);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void WriteIcoRouteWritesTheIconForTheInstaller()
        {
            string ico = Path.Combine(TestApp.NewDir(), "Dil.ico");
            // Main returns 0 for this route and writes the icon file to the given path.
            Assert.Equal(0, Program.Main(new[] { "--write-ico", ico }));
            byte[] b = File.ReadAllBytes(ico);
            // ICO header: reserved 0, type 1 (icon), six frames; the first frame is 256 px (stored as 0).
            Assert.Equal(new byte[] { 0, 0, 1, 0, 6, 0, 0, 0 }, new[] { b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7] });
        }

        [Fact]
        public void SecondStartHandsItsFilesToTheRunningWindow()
        {
            TestApp.Profile();
            string txt = Path.Combine(TestApp.NewDir(), "notiz.txt");
            File.WriteAllText(txt, "Von der zweiten Instanz");
            // This window runs with TestMode off, as a normally started instance would.
            MainForm f = TestApp.Start(fresh: false, testMode: false);
            try
            {
                // HandOver returns true once the running window took the list; the file then opens
                // asynchronously, hence Until.
                Assert.True(Program.HandOver(new List<string> { txt }));
                Assert.True(TestApp.Until(() => f.cur.Path == txt));
                Assert.Contains("Von der zweiten Instanz", f.rtb.Text);
            }
            finally
            {
                TestApp.Close(f);
                // The closed window's pipe thread still waits; one more connection lets it end.
                Program.HandOver(new List<string>());
            }
            // The pause gives the pipe thread time to end; after that a hand-over finds no
            // receiver and returns false.
            System.Threading.Thread.Sleep(800);
            Assert.False(Program.HandOver(new List<string> { txt }));
        }

        [Fact]
        public void SelfTestRouteWritesItsResultFile()
        {
            string dir = Path.Combine(TestApp.NewDir(), "selbsttest");
            // The program's own assembly file, taken from its CodeBase URI.
            string exe = new System.Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --selftest \"" + dir + "\"") { UseShellExecute = false, RedirectStandardError = true };
            string err;
            using (Process p = Process.Start(psi))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot block
                // the child; it becomes the failure message if no result file appears.
                err = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(180000));
            }
            Assert.True(File.Exists(Path.Combine(dir, "ergebnis.txt")), err);
            string result = File.ReadAllText(Path.Combine(dir, "ergebnis.txt"));
            // The result file lists each check with a status tag, and these two must be OK.
            Assert.Contains("[OK  ] Start: Willkommen geöffnet", result);
            Assert.Contains("[OK  ] Speichern", result);
        }
    }
}
