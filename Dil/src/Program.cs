using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>Der Start von Dil.exe: Editor, Deinstallation, Selbsttest, Symbol für den Installer.</summary>
    internal static class Program
    {
        /// <summary>Über diese Pipe nimmt ein laufendes Dil die Dateien eines zweiten Starts an.</summary>
        internal const string PipeName = "ZalmeTec.Dil.v2";

        [STAThread]
        internal static int Main(string[] args)
        {
            bool quiet = args.Contains("--quiet");
            // The icon for the installer and the quiet uninstall open no window (and need no display).
            bool windowless = args.Length >= 2 && (args[0] == "--write-ico" || args[0].StartsWith("--uninstall") && quiet);
            if (!windowless)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }
            if (args.Length >= 2 && args[0] == "--write-ico") { Logo.WriteIco(args[1]); return 0; }
            if (args.Length >= 1 && args[0] == "--uninstall") { Uninstaller.Start(quiet); return 0; }
            if (args.Length >= 2 && args[0] == "--uninstall-run") { Uninstaller.Run(args[1], quiet); return 0; }
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args[1], args.Contains("--en"), args.Contains("--shots"));

            Ui.Init();
            AppPaths.MigrateFromDorneliaEditor();
            Settings s = Settings.Load();
            L.En = s.Language == "en";
            if (!string.IsNullOrEmpty(s.DocsFolder)) AppPaths.Docs = s.DocsFolder;
            List<string> files = args.Where(a => !a.StartsWith("--")).Select(Path.GetFullPath).ToList();
            // Ein laufendes Dil öffnet die Dateien selbst; dieser Start endet dann.
            if (files.Count > 0 && HandOver(files)) return 0;

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnUnexpected;
            Application.Run(new MainForm(s, files));
            return 0;
        }

        /// <summary>Schickt die Pfade (einer je Zeile) an ein laufendes Dil; false, wenn keines antwortet.</summary>
        internal static bool HandOver(List<string> files)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipe.Connect(500);
                    using (StreamWriter w = new StreamWriter(pipe, new UTF8Encoding(false)))
                        foreach (string f in files) w.WriteLine(f);
                    return true;
                }
            }
            catch (TimeoutException) { return false; }
            catch (IOException) { return false; }
        }

        static void OnUnexpected(object sender, ThreadExceptionEventArgs e)
        {
            try { if (MainForm.Instance != null) MainForm.Instance.WriteRecovery(); } catch { }
            Msg.Error(L.T("Ein unerwarteter Fehler ist aufgetreten. Deine ungespeicherten Dokumente wurden gesichert.") + "\n\n" + e.Exception.Message);
        }
    }
}
