/*
 * Checks menu actions that touch the system, and the help texts; in test mode their messages land
 * in Msg.Log, whose last entry the tests read. The file association writes its ProgId into the
 * current user's Software\Classes\.dornelia key and then reports failure under Mono, and the
 * desktop shortcut reports why it fails. The last test runs the English interface with
 * L.TrackMissing on and fails if any looked-up text lacked a translation.
 */
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>File association, desktop shortcut, help texts and the English interface.</summary>
    public class SystemTests
    {
        [Fact]
        public void AssociationIsWrittenUntilMonosRegistryRefusesAnEmptyValue()
        {
            MainForm f = TestApp.Start();
            try
            {
                // Menu looks entries up through L.T, so the German text works in either interface
                // language.
                TestApp.Menu(f, ".dornelia-Dateien mit Dil &verknüpfen…");
                // The default value is written before the failing step, so it must already hold
                // the ProgId.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.dornelia"))
                    Assert.Equal(InstallHelper.ProgId, k.GetValue(""));
                // Mono's emulated registry knows no REG_NONE value (OpenWithProgids): the host's limit.
                Assert.StartsWith("Verknüpfung fehlgeschlagen:", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DesktopShortcutReportsWhyItFailsWithoutWindowsShell()
        {
            MainForm f = TestApp.Start();
            try
            {
                TestApp.Menu(f, "&Desktop-Verknüpfung erstellen");
                Assert.StartsWith("Verknüpfung fehlgeschlagen:", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void HelpListsShortcutsAndSecretHints()
        {
            MainForm f = TestApp.Start();
            try
            {
                TestApp.Menu(f, "&Tastenkürzel");
                Assert.Contains("Strg+N  Neuer Tab", Msg.Log.Last());
                TestApp.Menu(f, "&Geheimnisse…");
                // A fresh profile has found none of the five; the message also carries hints.
                Assert.StartsWith("Geheimnisse: 0 von 5 gefunden", Msg.Log.Last());
                Assert.Contains("Ein uralter Cheat-Code", Msg.Log.Last());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void EnglishInterfaceHasEveryTextTranslated()
        {
            L.TrackMissing = true;
            // Missing is cleared under its lock, so only texts looked up in this test count.
            lock (L.Missing) L.Missing.Clear();
            MainForm f = TestApp.Start(true);
            try
            {
                TestApp.Menu(f, "&Tastenkürzel");
                Assert.Contains("Ctrl+N  New tab", Msg.Log.Last());
                // The side panel, the favourites menu and the About dialog are opened so their
                // texts are looked up too.
                f.ShowSide("comments");
                f.BuildFavMenu();
                using (var about = new AboutDialog(f)) about.Show();
                // In English the welcome document is created under its English file name.
                Assert.Equal("Welcome.dornelia", System.IO.Path.GetFileName(f.cur.Path));
                // On failure the message lists every untranslated text.
                Assert.True(L.Missing.Count == 0, string.Join(" | ", L.Missing));
            }
            finally { L.TrackMissing = false; TestApp.Close(f); }
        }
    }
}
