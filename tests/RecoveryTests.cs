/*
 * Simulates a crash by firing the autosave timer once and abandoning its recovery folder, then
 * starts a new MainForm on the same profile. It checks what Recovery then offers, restores, keeps
 * or discards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>Crash recovery: copies from the autosave timer, offered at the next start.</summary>
    public class RecoveryTests
    {
        /// <summary>Dil with an unsaved tab, its copy written by the autosave timer, then "crashed".</summary>
        static void Crash(string text, string password)
        {
            MainForm f = TestApp.Start();
            f.NewDocument();
            f.rtb.SelectedText = text;
            f.cur.Password = password;
            // OnTick is protected, so reflection fires one autosave tick at once instead of
            // waiting for the interval.
            Timer autosave = TestApp.Field<Timer>(f, "autosaveTimer");
            typeof(Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(autosave, new object[] { EventArgs.Empty });
            string copy = Assert.Single(Directory.GetFiles(Recovery.Dir, "*.rec"));
            // The copy does not hold the text in plain form, even when no password is set.
            Assert.DoesNotContain(text, File.ReadAllText(copy));
            // The process ends without closing: its folder now belongs to a Dil that no longer runs.
            Directory.Move(Recovery.Dir, Path.Combine(Recovery.Root, "999999"));
            // Dispose is used instead of TestApp.Close, so the form ends without its regular
            // closing path.
            f.Dispose();
        }

        [Fact]
        public void UnsavedTabIsRestoredAtNextStart()
        {
            Crash("Nicht gespeicherter Text", "pw12345");
            // fresh: false keeps the profile, so the moved folder is found at start-up.
            MainForm f = TestApp.Start(fresh: false);
            try
            {
                Doc d = f.AllDocs().Single(x => x.Box.Text == "Nicht gespeicherter Text");
                Assert.StartsWith("Unbenannt", d.Name);
                Assert.EndsWith("(wiederhergestellt)", d.Name);
                Assert.Equal("pw12345", d.Password);
                // The restored tab keeps its password and stays Dirty because its content was
                // never saved, and the old folder is gone afterwards.
                Assert.True(d.Dirty);
                Assert.Empty(Recovery.StaleDirs());
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void CopyThatCannotBeReadIsKeptAndReported()
        {
            Crash("Lesbar", null);
            // An unreadable copy is placed next to the good one in the abandoned folder.
            string broken = Path.Combine(Recovery.Root, "999999", "kaputt.rec");
            File.WriteAllText(broken, "kein Inhalt");
            MainForm f = TestApp.Start(fresh: false);
            try
            {
                Assert.Single(f.AllDocs(), x => x.Box.Text == "Lesbar");
                Assert.StartsWith("Fehler: " + broken, Msg.Log.Last());
                // The good copy is restored and removed, while the unreadable one is reported with
                // its path and stays as the only file.
                Assert.Equal(new[] { broken }, Directory.GetFiles(Path.GetDirectoryName(broken)));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void DeclinedRecoveryDiscardsTheCopies()
        {
            Crash("Weg damit", null);
            // Answering No to the recovery question deletes the copies and the stale folder
            // without opening them.
            Msg.TestAnswer = DialogResult.No;
            MainForm f = TestApp.Start(fresh: false);
            try
            {
                Assert.DoesNotContain(f.AllDocs(), x => x.Box.Text == "Weg damit");
                Assert.Empty(Recovery.StaleDirs());
            }
            finally { TestApp.Close(f); }
        }
    }
}
