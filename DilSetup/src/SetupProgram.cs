/*
 * Installs the app for the current user, choosing between a test extraction, a screenshot capture,
 * an update mode, a silent mode and an interactive two-page wizard, based on the command-line
 * switches. Every install path goes through SetupForm.Install, which writes the embedded resources
 * to disk through Extract and then lets InstallHelper create shortcuts, the file association, the
 * shell extension and the uninstall entry. The wizard first asks CloseRunning to shut down running
 * copies, while update mode polls with WaitForExit instead. Brand supplies the name, gradient
 * colours and a cached logo for the painted banner, and T picks the German or English text once
 * per process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Dornelia
{
    static class SetupProgram
    {
        public const string Version = "2.3";
        public const string Studio = "Northwind Software";
        public const string Url = "https://northwind-software.example/";
        /// <summary>
        /// Computed once when the type is first used; only a two-letter UI language of exactly "de"
        /// selects German, and every other language gets the English text from T.
        /// </summary>
        public static readonly bool De = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        public static string T(string de, string en) { return De ? de : en; }

        /// <summary>
        /// Windows Forms, and FolderBrowserDialog in particular, require a single-threaded
        /// apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Writes the three embedded resources into the given folder and returns 0, with no
            // shortcuts, registry entries or process handling; exceptions from Extract are not
            // caught here.
            if (args.Length == 2 && args[0] == "--test-extract")
            {
                Directory.CreateDirectory(args[1]);
                SetupForm.Extract("app.exe", Path.Combine(args[1], InstallHelper.ExeName));
                SetupForm.Extract("app.ico", Path.Combine(args[1], InstallHelper.IconName));
                SetupForm.Extract("shell.dll", Path.Combine(args[1], InstallHelper.ShellDll));
                return 0;
            }

            // Render the wizard to a PNG and exit; used to capture the screenshots.
            if (args.Length == 2 && args[0] == "--screenshot")
            {
                SetupForm f = new SetupForm();
                f.Shown += (s, e) =>
                {
                    // The 600 ms delay after Shown gives the form time to paint before its screen
                    // area is copied; a Forms timer ticks on the UI thread, so f can be used
                    // directly.
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 600 };
                    t.Tick += (s2, e2) =>
                    {
                        t.Stop();
                        Rectangle r = f.Bounds;
                        using (Bitmap bmp = new Bitmap(r.Width, r.Height))
                        {
                            // CopyFromScreen grabs whatever is visible at the form's bounds, which
                            // is why TopMost is set below; an overlapping window would otherwise
                            // end up in the image.
                            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                            bmp.Save(args[1]);
                        }
                        f.Close();
                    };
                    t.Start();
                };
                f.TopMost = true;
                Application.Run(f);
                return 0;
            }

            // Switches are matched exactly and case-sensitively at any position; "/S" and
            // "--silent" are equivalent, and "/run" only matters in update or silent mode.
            bool silent = Array.IndexOf(args, "/S") >= 0 || Array.IndexOf(args, "--silent") >= 0;
            bool run = Array.IndexOf(args, "/run") >= 0;

            // Update mode wins over silent mode. The desktop shortcut is recreated only if one
            // already exists, and the association only if it already points at this exe, so
            // earlier user choices carry over.
            if (Array.IndexOf(args, "/update") >= 0)
            {
                string target = InstallHelper.InstalledDir() ?? InstallHelper.DefaultDir;
                string exePath = Path.Combine(target, InstallHelper.ExeName);
                try
                {
                    // WaitForExit gives up after its polling limit without reporting; if the app
                    // is still running, replacing its exe can then throw, which ends in the
                    // message box below with exit code 1.
                    WaitForExit(exePath);
                    SetupForm.Install(target, File.Exists(InstallHelper.DesktopLink),
                        InstallHelper.AssociationPointsTo(exePath));
                    if (run) Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = target });
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(T("Das Update konnte nicht installiert werden:",
                                      "The update could not be installed:") + "\n\n" + ex.Message,
                                    Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }

            // Silent mode always uses the default folder with desktop shortcut and association,
            // asks nothing and does not close running copies; any failure just yields exit code 1
            // without a message.
            if (silent)
            {
                try
                {
                    string target = InstallHelper.DefaultDir;
                    SetupForm.Install(target, true, true);
                    if (run) Process.Start(new ProcessStartInfo(Path.Combine(target, InstallHelper.ExeName)) { WorkingDirectory = target });
                    return 0;
                }
                catch { return 1; }
            }

            // Returns 0 once the wizard closes, whether or not an install happened.
            Application.Run(new SetupForm());
            return 0;
        }

        // Wait until the app running from this path has exited (at most about 15 seconds).
        static void WaitForExit(string exe)
        {
            // 100 polls with a 150 ms sleep each; processes are found by file name without
            // extension and then compared by full path, so a same-named program from another
            // folder does not count as running. MainModule can throw for processes this user
            // cannot inspect, and those are treated as not matching.
            for (int i = 0; i < 100; i++)
            {
                bool running = false;
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                {
                    try { if (String.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) running = true; }
                    catch { }
                }
                if (!running) return;
                Thread.Sleep(150);
            }
        }
    }

    /// <summary>
    /// The wizard keeps both pages in one window and switches them by toggling Visible; dir,
    /// desktop, assoc and start are fields because DoInstall and the Finish handler read them after
    /// construction.
    /// </summary>
    class SetupForm : Form
    {
        readonly Panel page1 = new Panel { Dock = DockStyle.Fill }, page2 = new Panel { Dock = DockStyle.Fill };
        readonly TextBox dir = new TextBox();
        readonly CheckBox desktop = new CheckBox(), assoc = new CheckBox(), start = new CheckBox();
        readonly Button install = new Button(), cancel = new Button(), finish = new Button();
        readonly Label status = new Label();

        static string T(string de, string en) { return SetupProgram.T(de, en); }

        public SetupForm()
        {
            Text = T("Dil installieren", "Install Dil");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 400);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;
            // Uses the icon embedded in the setup exe itself; if extraction fails the default form
            // icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The banner is drawn entirely in code for a design height of 110; scale is the actual
            // height divided by 110, so after a 1.5 DPI scale the height of 165 gives 1.5 and the
            // tile offset 24,21 becomes 36,31.5.
            Panel banner = new Panel { Dock = DockStyle.Top, Height = 110 };
            banner.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(banner.ClientRectangle, Brand.From, Brand.To, 0f))
                    e.Graphics.FillRectangle(bg, banner.ClientRectangle);
                float scale = banner.Height / 110f;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                using (var logoBg = new SolidBrush(Color.White))
                {
                    // Four 90-degree corner arcs of diameter r, clockwise from the top left, and
                    // CloseFigure adds the straight edges; the 64-unit white tile at 24 holds the
                    // 52-unit logo at 30, centred since 24 + (64 − 52) / 2 = 30.
                    float x = 24 * scale, y = 21 * scale, size = 64 * scale, r = 16 * scale;
                    path.AddArc(x, y, r, r, 180, 90);
                    path.AddArc(x + size - r, y, r, r, 270, 90);
                    path.AddArc(x + size - r, y + size - r, r, r, 0, 90);
                    path.AddArc(x, y + size - r, r, r, 90, 90);
                    path.CloseFigure();
                    e.Graphics.FillPath(logoBg, path);
                }
                Brand.DrawLogo(e.Graphics, 30 * scale, 27 * scale, 52 * scale);
                using (var title = new Font("Segoe UI", 22, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, "Dil", title,
                        new Point((int)(104 * scale), (int)(18 * scale)), Color.White);
                using (var line = new Font("Segoe UI", 10))
                    TextRenderer.DrawText(e.Graphics, T("Version ", "Version ") + SetupProgram.Version + "  ·  " +
                        T("ein Programm von ", "a program by ") + SetupProgram.Studio,
                        line, new Point((int)(103 * scale), (int)(62 * scale)), Color.FromArgb(230, 235, 255));
            };

            Label lead = new Label
            {
                Text = T("Dateibrowser, Editor und Textprogramm für das .dornelia-Format – mit Tabs, Vorlagen, Rechtschreibprüfung, Passwortschutz und Export nach Word und PDF.",
                         "File browser, editor and word processor for the .dornelia format – with tabs, templates, spell check, password protection and export to Word and PDF."),
                Location = new Point(24, 18), Size = new Size(512, 44)
            };
            Label dirLabel = new Label { Text = T("Installieren nach:", "Install to:"), Location = new Point(24, 72), AutoSize = true };
            dir.Location = new Point(24, 94); dir.Width = 420;
            // Prefilling with the existing install folder makes a reinstall overwrite the same
            // place instead of creating a second copy.
            dir.Text = InstallHelper.InstalledDir() ?? InstallHelper.DefaultDir;
            Button browse = new Button { Text = T("Ändern…", "Change…"), Location = new Point(452, 92), Width = 84, Height = 27 };
            browse.Click += delegate
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog())
                {
                    fb.SelectedPath = Directory.Exists(dir.Text) ? dir.Text : "";
                    // The app name is appended to the chosen folder, so choosing C:\Tools installs
                    // into a subfolder of that name.
                    if (fb.ShowDialog(this) == DialogResult.OK) dir.Text = Path.Combine(fb.SelectedPath, Brand.Name);
                }
            };
            desktop.Text = T("Verknüpfung auf dem Desktop", "Desktop shortcut"); desktop.Checked = true;
            desktop.Location = new Point(24, 134); desktop.AutoSize = true;
            assoc.Text = T(".dornelia-Dateien mit Dil öffnen", "Open .dornelia files with Dil"); assoc.Checked = true;
            assoc.Location = new Point(24, 160); assoc.AutoSize = true;
            Label note = new Label
            {
                Text = T("Es werden keine Adminrechte benötigt. Deine Dokumente bleiben bei einer Deinstallation erhalten.",
                         "No admin rights needed. Your documents are kept if you uninstall."),
                ForeColor = Color.Gray, Location = new Point(24, 192), Size = new Size(512, 36)
            };

            install.Text = T("Installieren", "Install");
            install.Location = new Point(332, 244); install.Size = new Size(110, 30);
            install.Click += delegate { DoInstall(); };
            cancel.Text = T("Abbrechen", "Cancel");
            cancel.Location = new Point(450, 244); cancel.Size = new Size(90, 30);
            cancel.Click += delegate { Close(); };
            status.Location = new Point(24, 250); status.AutoSize = true; status.ForeColor = Color.Gray;
            page1.Controls.AddRange(new Control[] { lead, dirLabel, dir, browse, desktop, assoc, note, install, cancel, status });

            Label done = new Label
            {
                Text = T("Fertig! Dil ist installiert.", "Done! Dil is installed."),
                Font = new Font("Segoe UI", 13, FontStyle.Bold), Location = new Point(24, 22), AutoSize = true
            };
            Label hint = new Label
            {
                Text = T("Du findest ihn im Startmenü", "You'll find it in the Start menu") + T(" und – falls gewählt – auf dem Desktop.\nDeinstallieren kannst du ihn jederzeit unter Windows-Einstellungen → Apps.",
                         " and – if selected – on the desktop.\nYou can uninstall it anytime under Windows Settings → Apps."),
                Location = new Point(24, 60), Size = new Size(512, 60)
            };
            LinkLabel link = new LinkLabel { Text = SetupProgram.Url, Location = new Point(24, 128), AutoSize = true };
            link.LinkClicked += delegate
            {
                try { Process.Start(new ProcessStartInfo(SetupProgram.Url) { UseShellExecute = true }); } catch { }
            };
            start.Text = T("Dil jetzt starten", "Launch Dil now"); start.Checked = true;
            start.Location = new Point(24, 170); start.AutoSize = true;
            finish.Text = T("Fertig", "Finish"); finish.Location = new Point(436, 244); finish.Size = new Size(100, 30);
            finish.Click += delegate
            {
                // Launch failures are ignored and the form closes either way; this page is only
                // reachable after a successful install.
                if (start.Checked) try { Process.Start(new ProcessStartInfo(Path.Combine(dir.Text, InstallHelper.ExeName)) { WorkingDirectory = dir.Text }); } catch { }
                Close();
            };
            page2.Controls.AddRange(new Control[] { done, hint, link, start, finish });
            // Stays hidden until DoInstall succeeds.
            page2.Visible = false;

            // Docking is applied from the last-added control first, so the banner, added last,
            // claims the top 110 pixels and the fill panels share the rest.
            Controls.Add(page1); Controls.Add(page2); Controls.Add(banner);
            // Enter starts the install on the first page; DoInstall later moves this to the Finish
            // button.
            AcceptButton = install; ActiveControl = install;

            // DPI: the form is laid out at 96 DPI and scaled up on larger settings.
            float dpi = 1f;
            // Uses the screen's horizontal DPI; the factor never drops below 1, so at 96 DPI
            // nothing changes, while at 144 DPI every position and size grows by 1.5. The 1.01
            // threshold skips scaling for rounding noise.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = Math.Max(1f, g.DpiX / 96f); } catch { }
            if (dpi > 1.01f) Scale(new SizeF(dpi, dpi));
        }

        void DoInstall()
        {
            string target = dir.Text.Trim();
            // An empty or whitespace-only path is ignored without any message.
            if (target.Length == 0) return;
            install.Enabled = cancel.Enabled = false;
            status.Text = T("Installiere …", "Installing …");
            // The install runs on the UI thread and blocks it, so DoEvents lets the disabled
            // buttons and the status text repaint first.
            Application.DoEvents();
            try
            {
                CloseRunning(target);
                Install(target, desktop.Checked, assoc.Checked);
                page1.Visible = false; page2.Visible = true;
                AcceptButton = finish;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, T("Die Installation ist fehlgeschlagen:", "Installation failed:") + "\n\n" + ex.Message,
                                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                install.Enabled = cancel.Enabled = true;
                status.Text = "";
            }
        }

        // Close a running instance of the app (current or old installation).
        void CloseRunning(string target)
        {
            string exe = Path.Combine(target, InstallHelper.ExeName);
            // The returned path is compared against running processes together with the new exe
            // path, so copies of the older app running from its old location are also closed.
            string old = InstallHelper.OldInstalledExe();
            // The list collects processes by the current name and by the old "DORNELIA Editor" name.
            // Only processes whose path matches the target exe or the old installed exe are
            // closed; other copies are left running.
            var procs = new System.Collections.Generic.List<Process>(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstallHelper.ExeName)));
            procs.AddRange(Process.GetProcessesByName("DORNELIA Editor"));
            foreach (Process proc in procs)
            {
                string name = null;
                try { name = proc.MainModule.FileName; } catch { }
                if (String.Equals(name, exe, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(name, old, StringComparison.OrdinalIgnoreCase))
                {
                    // The user must confirm before anything is closed; Cancel throws before any
                    // file is touched, which ends DoInstall.
                    if (MessageBox.Show(this, T("Dil läuft noch. Bitte speichere deine Dokumente.\n\nJetzt schließen und fortfahren?",
                                                "Dil is still running. Please save your documents.\n\nClose it now and continue?"),
                            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        throw new OperationCanceledException(T("Abgebrochen.", "Cancelled."));
                    // CloseMainWindow only asks the window to close, so the app can still prompt
                    // to save; if it has not exited within 15 seconds the install aborts with an
                    // IOException.
                    proc.CloseMainWindow();
                    if (!proc.WaitForExit(15000)) throw new IOException(T("Dil konnte nicht beendet werden.", "Dil could not be closed."));
                }
            }
        }

        /// <summary>
        /// Shared by the wizard, update mode and silent mode. Runs in a fixed order: old install
        /// removal, exe and icon, Start menu shortcut (always), optional desktop shortcut and
        /// association, best-effort shell extension, uninstall entry and Notify. Failures outside
        /// the shell part propagate to the caller.
        /// </summary>
        public static void Install(string target, bool desktopLink, bool association)
        {
            // The previous DORNELIA Editor installation is removed before any new file is written.
            // CloseRunning must already have closed its process, otherwise its files may still be
            // locked.
            InstallHelper.RemoveOldDorneliaEditor();
            Directory.CreateDirectory(target);
            string exe = Path.Combine(target, InstallHelper.ExeName);
            string ico = Path.Combine(target, InstallHelper.IconName);
            Extract("app.exe", exe);
            Extract("app.ico", ico);
            InstallHelper.CreateShortcut(InstallHelper.StartMenuLink, exe, "", target, ico, Brand.Name + " – " + SetupProgram.Studio);
            if (desktopLink) InstallHelper.CreateShortcut(InstallHelper.DesktopLink, exe, "", target, ico, Brand.Name + " – " + SetupProgram.Studio);
            if (association) InstallHelper.RegisterAssociation(exe, ico, SetupProgram.Studio);
            // Each file is truncated to whole KB separately: a 2,000,000-byte exe plus a
            // 50,000-byte icon gives 2,050,000 / 1024 = 2001.
            long sizeKb = (new FileInfo(exe).Length + new FileInfo(ico).Length) / 1024;

            // Shell extension. Best effort: if DilShell.dll is locked or cannot be
            // overwritten, a fresh copy is written next to it under a timestamped name
            // and the registration is pointed to it. Other copies are removed afterwards
            // where Windows allows it.
            try
            {
                string shell = Path.Combine(target, InstallHelper.ShellDll);
                try { Extract("shell.dll", shell); }
                catch (IOException)
                {
                    // A loaded DLL cannot be deleted, so Extract's Delete throws one of the two
                    // caught exceptions; the fallback name carries the time to the second, so a
                    // retry in a later second gets a distinct file.
                    shell = Path.Combine(target, "DilShell-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".dll");
                    Extract("shell.dll", shell);
                }
                catch (UnauthorizedAccessException)
                {
                    shell = Path.Combine(target, "DilShell-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".dll");
                    Extract("shell.dll", shell);
                }
                InstallHelper.RegisterShell(shell);
                sizeKb += new FileInfo(shell).Length / 1024;
                // The pattern matches both the fixed name and the timestamped copies; all except
                // the one just registered are deleted, and any still locked stay until a later
                // install.
                foreach (string old in Directory.GetFiles(target, "DilShell*.dll"))
                    if (!String.Equals(old, shell, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(old); } catch { }
            }
            catch { }   // shell integration is optional

            InstallHelper.RegisterUninstall(target, SetupProgram.Version, SetupProgram.Studio, SetupProgram.Url, sizeKb);
            InstallHelper.Notify();
        }

        /// <summary>
        /// The resource name must match the manifest name exactly; a missing resource raises
        /// FileNotFoundException. The existing file is deleted first because File.Move without an
        /// overwrite flag fails when the destination exists.
        /// </summary>
        internal static void Extract(string resource, string path)
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new FileNotFoundException(resource);
                // Write to a temp file and move it in: never leave a half-written app.exe behind.
                string tmp = path + ".neu";
                using (var outFile = File.Create(tmp)) stream.CopyTo(outFile);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }
    }

    /// <summary>
    /// Holds the product name, the two banner gradient colours and the logo image.
    /// </summary>
    static class Brand
    {
        public const string Name = "Dil";
        public static readonly Color From = Color.FromArgb(13, 148, 136);   // teal
        public static readonly Color To = Color.FromArgb(79, 70, 229);      // indigo
        public static readonly Color Ink = Color.FromArgb(251, 191, 36);

        /// <summary>
        /// Lazily loaded cache that lives for the process and is never disposed; there is no
        /// locking, and all shown callers run on the UI thread.
        /// </summary>
        static System.Drawing.Bitmap source;

        static System.Drawing.Bitmap Source
        {
            get
            {
                if (source == null)
                {
                    using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    using (var read = new System.Drawing.Bitmap(s))
                        source = new System.Drawing.Bitmap(read);   // a copy, free of the stream
                }
                return source;
            }
        }

        public static void DrawLogo(Graphics g, float x, float y, float size)
        {
            // The caller's interpolation and pixel-offset settings are saved and restored, so the
            // banner's Graphics keeps its own state after the logo is drawn.
            var oldInterp = g.InterpolationMode;
            var oldOffset = g.PixelOffsetMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // The image is drawn into a square, so a non-square source would be stretched.
            g.DrawImage(Source, new RectangleF(x, y, size, size));
            g.InterpolationMode = oldInterp;
            g.PixelOffsetMode = oldOffset;
        }

        /// <summary>
        /// Returns a new transparent bitmap that the caller owns and must dispose.
        /// </summary>
        public static System.Drawing.Bitmap Logo(int size)
        {
            var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                DrawLogo(g, 0, 0, size);
            }
            return bmp;
        }
    }
}
