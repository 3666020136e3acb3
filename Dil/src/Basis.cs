/*
 * Shared UI helpers: DPI scaling, a message-box wrapper that can switch into a test mode, and the
 * light and dark color sets that dialogs apply to their controls. Ui.Init has to run before Px or
 * ScaleForm have any effect, since Scale stays 1 until then. In test mode Msg records the texts
 * and returns preset answers instead of opening any window, so automated runs never wait on a
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dornelia
{
    static class Ui
    {
        public static float Scale = 1f;
        public static void Init()
        {
            // Reads the horizontal DPI of the screen device context (handle zero) and divides by
            // the 96-DPI baseline, e.g. 144 DPI gives 1.5. Values below 1 are raised to 1 so the
            // UI is never shrunk, and any failure leaves 1.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Scale = Math.Max(1f, g.DpiX / 96f); }
            catch { Scale = 1f; }
        }
        /// <summary>
        /// Scales a design size in 96-DPI pixels, e.g. Px(28) at Scale 1.5 gives 42.
        /// </summary>
        public static int Px(int v) { return (int)Math.Round(v * Scale); }
        /// <summary>Skaliert ein Fenster fuer hohe Aufloesung (Schrift + Abstaende).</summary>
        public static void ScaleForm(Form f)
        {
            // Skipped when Scale is within 0.01 of 1. Form.Scale multiplies the positions and
            // sizes of the form and all its children, so a second call on the same form would
            // scale it twice.
            if (Math.Abs(Scale - 1f) > 0.01f) f.Scale(new SizeF(Scale, Scale));
        }
    }

    /// <summary>Meldungsfenster (fuer automatische Tests geschluckt).</summary>
    static class Msg
    {
        /// <summary>
        /// While true, Show and Input never open a window.
        /// </summary>
        public static bool Test = false;
        public static System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Returned in test mode for any buttons other than plain OK, so Ask returns true while
        /// this is Yes.
        /// </summary>
        public static DialogResult TestAnswer = DialogResult.Yes;
        /// <summary>Antworten fuer Eingabefenster im Test (in Reihenfolge).</summary>
        public static System.Collections.Generic.Queue<string> TestInputs = new System.Collections.Generic.Queue<string>();
        public static string TestPassword = "Geheim123";

        public static DialogResult Show(string text, MessageBoxIcon icon = MessageBoxIcon.Information,
                                        MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // In test mode every text is added to Log, and an OK-only box reports OK regardless of
            // TestAnswer.
            if (Test) { Log.Add(text); return buttons == MessageBoxButtons.OK ? DialogResult.OK : TestAnswer; }
            // The active form becomes the owner so the box stays in front of it; without an active
            // form the box is shown unowned.
            Form owner = Form.ActiveForm;
            return owner == null ? MessageBox.Show(text, AppInfo.Name, buttons, icon)
                                 : MessageBox.Show(owner, text, AppInfo.Name, buttons, icon);
        }
        /// <summary>
        /// True only when the result is Yes.
        /// </summary>
        public static bool Ask(string text) { return Show(text, MessageBoxIcon.Question, MessageBoxButtons.YesNo) == DialogResult.Yes; }
        public static void Warn(string text) { Show(text, MessageBoxIcon.Warning); }
        public static void Error(string text) { Show(text, MessageBoxIcon.Error); }
        /// <summary>Das kurze Wort vor der Meldung eines Fehlschlags.</summary>
        public static string Fail { get { return L.T("Fehler"); } }
        public static string Input(string prompt, string title, string def)
        {
            // Test inputs are used in order; once the queue is empty the default comes back, as if
            // the user had just confirmed. The real dialog returns null on cancel.
            if (Test) return TestInputs.Count > 0 ? TestInputs.Dequeue() : def;
            return InputDialog.Ask(prompt, title, def);
        }
    }

    /// <summary>Helles/dunkles Erscheinungsbild.</summary>
    class Theme
    {
        public bool Dark;
        public Color Back, Panel, Fore, Input, List, Page, TabSel, TabBack, DorneliaColor, Muted, Link, Secret, Accent;

        /// <summary>
        /// Dark mode uses fixed RGB grays. Light mode mostly takes the system colors so it follows
        /// the Windows color scheme, with fixed values only for page, tabs, link and the highlight
        /// colors. Accent comes from Brand.To in both modes.
        /// </summary>
        public static Theme Get(bool dark)
        {
            Theme t = new Theme();
            t.Dark = dark;
            t.Accent = Brand.To; // Hauptfarbe der Marke
            if (dark)
            {
                t.Back = Color.FromArgb(32, 32, 32); t.Panel = Color.FromArgb(43, 43, 43); t.Fore = Color.FromArgb(230, 230, 230);
                t.Input = Color.FromArgb(50, 50, 53); t.List = Color.FromArgb(36, 36, 38); t.Page = Color.FromArgb(52, 52, 56);
                t.TabSel = Color.FromArgb(62, 62, 66); t.TabBack = Color.FromArgb(40, 40, 42);
                t.DorneliaColor = Color.FromArgb(120, 170, 255); t.Muted = Color.FromArgb(150, 150, 150);
                t.Link = Color.FromArgb(120, 170, 255);
                t.Secret = Color.FromArgb(195, 140, 255);
            }
            else
            {
                t.Back = SystemColors.Control; t.Panel = SystemColors.Control; t.Fore = SystemColors.ControlText;
                t.Input = SystemColors.Window; t.List = SystemColors.Window; t.Page = Color.FromArgb(236, 239, 244);
                t.TabSel = Color.White; t.TabBack = Color.FromArgb(222, 226, 232);
                t.DorneliaColor = Color.FromArgb(20, 70, 160); t.Muted = Color.Gray;
                t.Link = Color.FromArgb(30, 90, 200);
                t.Secret = Color.FromArgb(130, 40, 180);
            }
            return t;
        }

        /// <summary>Faerbt die Steuerelemente eines Bereichs (rekursiv) passend zum Erscheinungsbild.</summary>
        public void Style(Control root)
        {
            // Only direct children are visited in this loop; the recursive call at the end
            // descends into containers, so nested panels and tab pages are colored too.
            foreach (Control c in root.Controls)
            {
                if (c is TextBox || c is ComboBox || c is NumericUpDown || c is ListView || c is ListBox)
                {
                    c.BackColor = Input; c.ForeColor = Fore;
                }
                else if (c is Button)
                {
                    Button b = (Button)c;
                    // Buttons are changed only in dark mode; in light mode they keep their system
                    // look.
                    if (Dark)
                    {
                        b.FlatStyle = FlatStyle.Flat;
                        b.BackColor = Input; b.ForeColor = Fore;
                        b.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
                    }
                }
                else if (c is TabPage)
                {
                    c.BackColor = Panel; c.ForeColor = Fore;
                }
                if (c.HasChildren) Style(c);
            }
        }
    }
}
