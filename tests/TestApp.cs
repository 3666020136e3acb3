using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dil.Tests
{
    /// <summary>
    /// Posts to the thread that made it, as Windows Forms does on Dil's UI thread. (Mono's own
    /// WindowsFormsSynchronizationContext posts to the first thread that used it, and xunit may
    /// run each test on another thread.)
    /// </summary>
    sealed class UiThread : System.Threading.SynchronizationContext
    {
        readonly Control target = new Control();

        public UiThread() { target.CreateControl(); }

        public override void Post(System.Threading.SendOrPostCallback d, object state) { target.BeginInvoke(d, state); }

        public override void Send(System.Threading.SendOrPostCallback d, object state) { target.Invoke(d, state); }
    }

    /// <summary>Dil as SelfTest.Run starts it: test mode, its folders in a fresh temporary folder.</summary>
    static class TestApp
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dil-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Points AppPaths at a new folder, puts Msg into test mode and returns the folder.</summary>
        public static string Profile(bool en = false)
        {
            string dir = NewDir();
            AppPaths.AppData = Path.Combine(dir, "appdata");
            AppPaths.Docs = Path.Combine(dir, "docs");
            Msg.Test = true;
            Msg.Log.Clear();
            Msg.TestInputs.Clear();
            Msg.TestAnswer = DialogResult.Yes;
            Msg.TestPassword = "Geheim123";
            L.En = en;
            Ui.Init();
            return dir;
        }

        /// <summary>A shown main window on a fresh profile (or the current one), with the welcome document open.</summary>
        public static MainForm Start(bool en = false, List<string> files = null, bool fresh = true, bool testMode = true)
        {
            if (fresh) Profile(en);
            // As on Dil's UI thread: events and awaits come back to this thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new UiThread());
            Settings s = Settings.Load();
            s.Language = en ? "en" : "de";
            s.AutoUpdate = false;
            var f = new MainForm(s, files ?? new List<string>()) { TestMode = testMode };
            f.Show();
            Pump();
            return f;
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        /// <summary>Pumps events until the condition holds (or the time is up).</summary>
        public static bool Until(Func<bool> condition, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        public static void Close(MainForm f)
        {
            foreach (Doc d in f.AllDocs()) d.Dirty = false;
            f.ForceClose();
            f.Dispose();
            Pump();
        }

        /// <summary>The menu or toolbar entry with this text, searched through all drop-downs.</summary>
        public static ToolStripItem Item(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem it in items)
            {
                if (it.Text == text) return it;
                var dd = it as ToolStripDropDownItem;
                ToolStripItem inner = dd == null ? null : Item(dd.DropDownItems, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Clicks the menu entry with this (translated) text.</summary>
        public static void Menu(MainForm f, string text)
        {
            ToolStripItem it = Item(f.menu.Items, L.T(text));
            Assert.True(it != null, "menu entry " + text);
            it.PerformClick();
            Pump();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>The button of the file browser's tool strip with this (translated) text.</summary>
        public static ToolStripItem BrowserButton(MainForm f, string text)
        {
            return All(f.split.Panel1).OfType<ToolStrip>().Select(t => Item(t.Items, text)).First(x => x != null);
        }

        /// <summary>Calls a control's protected event method (OnMouseDown, OnKeyDown, OnDragDrop …) as Windows Forms does.</summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { e });
            Pump();
        }

        /// <summary>A control or menu of the window that it keeps in a private field.</summary>
        public static T Field<T>(MainForm f, string name)
        {
            return (T)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
        }

        /// <summary>Acts on the dialog of type T as soon as it is shown (a modal dialog runs its own loop).</summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (form == null) return;
                t.Stop();
                t.Dispose();
                act(form);
            };
            t.Start();
        }

        /// <summary>Acts on the window with this title (a common dialog or message box) once it is shown.</summary>
        public static void WhenShown(string title, Action<Form> act)
        {
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == title);
                if (form == null) return;
                t.Stop();
                t.Dispose();
                act(form);
            };
            t.Start();
        }

        /// <summary>Clicks the dialog's button with this text.</summary>
        public static void Press(Form dialog, string text)
        {
            All(dialog).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        /// <summary>A file with text content in the documents folder.</summary>
        public static string Dornelia(string name, string text, string password = null)
        {
            Directory.CreateDirectory(AppPaths.Docs);
            string path = Path.Combine(AppPaths.Docs, name);
            DorneliaFile.Save(path, new DocBuilder().P(text).Rtf(), text, null, password);
            return path;
        }
    }
}
