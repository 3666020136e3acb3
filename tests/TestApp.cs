using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Dornelia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dil.Tests
{
    /// <summary>Dil as SelfTest.Run starts it: test mode, its folders in a fresh temporary folder.</summary>
    static class TestApp
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dil-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Points AppPaths at a new folder and returns it.</summary>
        public static string Profile(bool en = false)
        {
            string dir = NewDir();
            AppPaths.AppData = Path.Combine(dir, "appdata");
            AppPaths.Docs = Path.Combine(dir, "docs");
            Msg.Test = true;
            Msg.Log.Clear();
            Msg.TestInputs.Clear();
            Msg.TestAnswer = DialogResult.Yes;
            L.En = en;
            Ui.Init();
            return dir;
        }

        /// <summary>A shown main window on a fresh profile, with the welcome document open.</summary>
        public static MainForm Start(bool en = false, List<string> files = null)
        {
            Profile(en);
            Settings s = Settings.Load();
            s.Language = en ? "en" : "de";
            var f = new MainForm(s, files ?? new List<string>()) { TestMode = true };
            f.Show();
            Pump();
            return f;
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        public static void Close(MainForm f)
        {
            foreach (Doc d in f.AllDocs()) d.Dirty = false;
            f.ForceClose();
            f.Dispose();
            Pump();
        }
    }
}
