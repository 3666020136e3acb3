/*
 * Gives the small dialogs a shared base that takes the main window's current theme (or the light
 * theme when there is none), fixes the window frame and offers label and button helpers;
 * InputDialog builds a one-line text prompt on it. Styling and DPI scaling happen in OnLoad, after
 * the subclass constructor has added its controls, so those controls are colored and scaled as
 * well.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace Dornelia
{
    /// <summary>Geteilter Rahmen fuer die kleinen Dialoge (Dunkelmodus, DPI).</summary>
    class DialogBase : Form
    {
        protected Theme theme;
        public DialogBase(string title, int w, int h)
        {
            theme = MainForm.Instance != null ? MainForm.Instance.CurrentTheme : Theme.Get(false);
            Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            // Sizes are given in 96-DPI pixels; OnLoad scales the whole form later.
            ClientSize = new Size(w, h); Font = new Font("Segoe UI", 9f); Icon = Logo.AppIcon;
        }
        protected override void OnLoad(EventArgs e)
        {
            // Colors first, then scaling, both before base.OnLoad, so handlers of the Load event
            // already see the final colors and sizes.
            BackColor = theme.Back; ForeColor = theme.Fore;
            theme.Style(this); Ui.ScaleForm(this);
            base.OnLoad(e);
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            // Darkening the title bar needs a window handle, which exists only from this point.
            base.OnHandleCreated(e);
            NativeMethods.SetDarkTitle(Handle, theme.Dark);
        }
        protected Label Lbl(string text, int x, int y, int w = 0)
        {
            Label l = new Label(); l.Text = text; l.Location = new Point(x, y);
            // With a width the label is fixed at 20 px high and cuts long text with an ellipsis;
            // with 0 it grows to fit its text.
            if (w > 0) { l.Size = new Size(w, 20); l.AutoEllipsis = true; } else l.AutoSize = true;
            Controls.Add(l); return l;
        }
        protected Button Btn(string text, int x, int y, int w, DialogResult r)
        {
            // Setting DialogResult makes a click close the modal dialog with that result.
            Button b = new Button(); b.Text = text; b.Location = new Point(x, y); b.Width = w; b.Height = 28; b.DialogResult = r;
            Controls.Add(b); return b;
        }
    }

    class InputDialog : DialogBase
    {
        private TextBox box;
        private InputDialog(string prompt, string title, string def)
            : base(title, 420, 140)
        {
            Lbl(prompt, 16, 14, 388);
            box = new TextBox(); box.Location = new Point(16, 44); box.Width = 388; box.Text = def ?? "";
            Controls.Add(box);
            // AcceptButton and CancelButton let Enter and Esc act as OK and Cancel.
            AcceptButton = Btn(L.T("OK"), 232, 94, 80, DialogResult.OK);
            CancelButton = Btn(L.T("Abbrechen"), 324, 94, 80, DialogResult.Cancel);
        }
        public static string Ask(string prompt, string title, string def)
        {
            using (InputDialog d = new InputDialog(prompt, title, def))
            {
                // With the default text selected, typing replaces it at once.
                d.box.SelectAll();
                // Returns null on cancel or close, so a caller can tell that apart from an empty
                // entry; the using block disposes the form after ShowDialog returns.
                return d.ShowDialog(Form.ActiveForm) == DialogResult.OK ? d.box.Text : null;
            }
        }
    }

    /// <summary>Ergebnis einer Passwort-Abfrage (Passwort setzen oder entfernen).</summary>
    class PasswordResult
    {
        public bool Remove;
        public string Password;
    }
}
