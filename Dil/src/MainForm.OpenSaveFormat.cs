/*
 * Opens files into editor tabs, saves them in the .dornelia container, exports the current editor
 * content, and applies character, paragraph, checklist, image, table and spelling changes to the
 * editor box rtb. OpenDocument picks a reader by file extension and parses everything before it
 * touches a tab, then LoadInto fills the tab returned by TargetDoc. SaveDocument always writes
 * .dornelia and falls back to a Save As dialog for any other path. The formatting helpers work on
 * rtb's current selection and finish by calling UpdateFormatButtons, so the toolbar matches the
 * caret again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Dornelia
{
  // ========================================================================
  // HAUPTFENSTER
  // ========================================================================
  partial class MainForm : Form
  {
    // ---------------- Öffnen ----------------
    internal void OpenDocument(string path)
    {
      // A null or empty path is ignored silently. A path that no longer exists is also dropped
      // from S.Recent before returning.
      if (string.IsNullOrEmpty(path)) return;
      if (!File.Exists(path))
      {
        Msg.Warn(L.T("Datei nicht gefunden:") + "\n" + path);
        S.Recent.Remove(path); S.Save();
        return;
      }
      // The path is normalised first so that the duplicate check below and the stored doc.Path
      // compare full paths. The check ignores case, so reopening an already open file only
      // switches to its tab.
      path = Path.GetFullPath(path);
      foreach (Doc d in AllDocs())
        if (string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase))
        {
          SelectDoc(d); return;
        }

      FileInfo fi = new FileInfo(path);
      string ext = fi.Extension.ToLowerInvariant();
      // At most one of rtf and text is filled for .docx, .rtf and plain files. A .dornelia file
      // can fill both, and LoadInto receives whichever are non-null.
      string rtf = null, text = null, password = null, created = null;
      List<Dictionary<string, object>> comments = new List<Dictionary<string, object>>();

      try
      {
        if (ext == ".dornelia")
        {
          DorneliaDoc v = DorneliaFile.Read(path);
          created = v.Created;
          if (v.Encrypted)
          {
            bool done = false;
            // Allows up to three password attempts. Cancelling the dialog (null result) aborts at
            // once. Only a CryptographicException counts as a wrong password; any other failure
            // falls through to the outer catch.
            for (int i = 0; i < 3 && !done; i++)
            {
              PasswordResult pr = PasswordDialog.Ask(string.Format(L.T("'{0}' ist passwortgeschützt.\nBitte Passwort eingeben:"), fi.Name), false, false);
              if (pr == null) return;
              try { DorneliaFile.Decrypt(v, pr.Password); password = pr.Password; done = true; }
              catch (System.Security.Cryptography.CryptographicException) { Msg.Warn(L.T("Falsches Passwort.")); }
            }
            // After three wrong passwords nothing is opened and no tab is changed.
            if (!done) return;
          }
          // comments keeps its empty list for every non-.dornelia format, so the Select on it
          // below always has a list to work on.
          rtf = v.Rtf; text = v.Text; comments = v.Comments;
        }
        else if (ext == ".docx")
          rtf = RtfWriter.Write(DocxReader.Read(path));
        else if (ext == ".rtf")
          rtf = File.ReadAllText(path, System.Text.Encoding.Default);
        else
        {
          // 20971520 bytes is 20 × 1024 × 1024, matching the 20 MB in the message. Only plain-text
          // files are limited; .docx and .rtf have no size check here.
          if (fi.Length > 20971520) { Msg.Warn(L.T("Die Datei ist zu groß für den Editor (über 20 MB).")); return; }
          if (!Util.IsTextFile(path)) { Msg.Warn(string.Format(L.T("'{0}' ist keine Textdatei und kann nicht im Editor geöffnet werden."), fi.Name)); return; }
          text = File.ReadAllText(path);
        }
      }
      catch (Exception ex) { Msg.Error(L.T("Datei konnte nicht geöffnet werden:") + "\n" + ex.Message); return; }

      // The target tab is fetched only after parsing has succeeded, so an unreadable or oversized
      // file leaves every open tab untouched.
      Doc doc = TargetDoc();
      try { LoadInto(doc, rtf, text); }
      catch (Exception ex) { Msg.Error(L.T("Datei konnte nicht geöffnet werden:") + "\n" + ex.Message); return; }
      doc.Path = path;
      doc.Created = created;
      doc.Password = password;
      // The document is marked clean after loading, because LoadInto has just filled the box with
      // the file's own content.
      doc.Dirty = false;
      doc.Comments = comments.Select(Comment.FromJson).ToList();
      TrackComments(doc);
      RefreshCommentMarks(doc);
      UpdateTabText(doc);
      SelectDoc(doc);
      AddRecent(path);
      RefreshBrowser();
      SelectInBrowser(path);
    }

    // ---------------- Speichern ----------------
    internal bool SaveDocument(Doc d, bool saveAs)
    {
      if (d == null) return false;
      string p = d.Path;
      // Save As is forced when asked for, for a document that was never saved, and for any file
      // opened from a non-.dornelia format, because the editor writes only .dornelia.
      if (saveAs || p == null || !p.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase))
      {
        // In TestMode no dialog is shown: a.txt is quietly saved next to itself as a.dornelia.
        if (TestMode && p != null && !saveAs) p = Path.ChangeExtension(p, ".dornelia");
        else
        {
          using (SaveFileDialog sfd = new SaveFileDialog())
          {
            sfd.Filter = L.T("DORNELIA-Dokument") + " (*.dornelia)|*.dornelia";
            sfd.DefaultExt = "dornelia";
            sfd.AddExtension = true;
            sfd.InitialDirectory = p != null ? Path.GetDirectoryName(p) : Folder;
            sfd.FileName = p != null ? Path.GetFileNameWithoutExtension(p) : d.Name;
            if (sfd.ShowDialog(this) != DialogResult.OK) return false;
            // Saving under a different name clears Created, so the new file gets a fresh creation
            // stamp below instead of inheriting the old one.
            if (!string.Equals(sfd.FileName, p, StringComparison.OrdinalIgnoreCase)) d.Created = null;
            p = sfd.FileName;
          }
        }
      }
      // The "o" format is the ISO 8601 round-trip form and keeps the fractional seconds and the
      // time-zone offset.
      if (string.IsNullOrEmpty(d.Created)) d.Created = DateTime.Now.ToString("o");
      try
      {
        RefreshAutoParts(d.Box);
        // The history snapshot is taken before DorneliaFile.Save overwrites p. RefreshAutoParts
        // runs before that, so the saved RTF already contains the refreshed parts.
        History.Snapshot(p, S.HistoryMax);
        DorneliaFile.Save(p, d.Box.Rtf, d.Box.Text, d.Created, d.Password, CommentsJson(d));
      }
      catch (Exception ex) { Msg.Error(L.T("Speichern fehlgeschlagen:") + "\n" + ex.Message); return false; }
      // Path and Dirty change only after a successful write. A failed or cancelled save leaves the
      // document in its old state.
      d.Path = p;
      d.Dirty = false;
      UpdateTabText(d);
      // Once the document is safely on disk, its recovery copy is no longer needed.
      Recovery.Remove(d.Id);
      if (d == cur)
      {
        UpdateTitle();
        UpdateStatus();
      }
      AddRecent(p);
      RefreshBrowser();
      SelectInBrowser(p);
      return true;
    }

    void SaveAll()
    {
      // Enumerates a copy, because saving can change the tab set. The loop stops at the first
      // failed or cancelled save, so one cancelled dialog does not pop up a Save As dialog for
      // every remaining document.
      foreach (Doc d in new List<Doc>(AllDocs()))
        if (d.Dirty && !SaveDocument(d, false)) break;
    }

    // ---------------- Datei-Dialoge ----------------
    void OpenWithDialog()
    {
      using (OpenFileDialog ofd = new OpenFileDialog())
      {
        ofd.Filter = L.T("Alle unterstützten Dateien") + "|*.dornelia;*.docx;*.txt;*.md;*.rtf;*.log;*.csv;*.html;*.htm|" +
          L.T("DORNELIA-Dokumente") + " (*.dornelia)|*.dornelia|" +
          L.T("Word-Dokumente") + " (*.docx)|*.docx|" +
          L.T("Textdateien") + " (*.txt;*.md;*.log;*.csv)|*.txt;*.md;*.log;*.csv|" +
          L.T("RTF-Dokumente") + " (*.rtf)|*.rtf|" + L.T("Alle Dateien") + " (*.*)|*.*";
        ofd.InitialDirectory = Folder;
        ofd.Multiselect = true;
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // The browser folder follows the first selected file, even when several files from one
        // folder are opened together.
        Folder = Path.GetDirectoryName(ofd.FileNames[0]);
        RefreshBrowser();
        foreach (string f in ofd.FileNames) OpenDocument(f);
      }
    }

    internal DocModel CurrentModel()
    {
      // The model is always parsed fresh from the box's RTF, so every exporter sees the current
      // unsaved content.
      return RtfReader.Parse(rtb.Rtf);
    }

    void Export(string kind)
    {
      string filter;
      string ext;
      switch (kind)
      {
        case "docx": filter = L.T("Word-Dokument") + " (*.docx)|*.docx"; ext = ".docx"; break;
        case "html": filter = L.T("Webseite") + " (*.html)|*.html"; ext = ".html"; break;
        case "md": filter = "Markdown (*.md)|*.md"; ext = ".md"; break;
        case "txt": filter = L.T("Textdatei") + " (*.txt)|*.txt"; ext = ".txt"; break;
        // Any kind that is not recognised, including "rtf", falls back to RTF.
        default: filter = L.T("RTF-Dokument") + " (*.rtf)|*.rtf"; ext = ".rtf"; break;
      }
      using (SaveFileDialog sfd = new SaveFileDialog())
      {
        sfd.Filter = filter;
        sfd.InitialDirectory = cur.Path != null ? Path.GetDirectoryName(cur.Path) : Folder;
        // DocName is stripped of its extension first, so a document named "a.txt" is offered as
        // "a.docx" rather than "a.txt.docx".
        sfd.FileName = Path.GetFileNameWithoutExtension(DocName(cur)) + ext;
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        if (ExportTo(kind, sfd.FileName))
          if (Msg.Ask(L.T("Exportiert nach:") + "\n" + sfd.FileName + "\n\n" + L.T("Jetzt öffnen?")))
            OpenUrl(sfd.FileName);
      }
    }

    internal bool ExportTo(string kind, string path)
    {
      try
      {
        string title = Path.GetFileNameWithoutExtension(DocName(cur));
        switch (kind)
        {
          case "docx":
            DocxWriter.Write(CurrentModel(), path, title);
            break;
          case "html":
            // HTML and Markdown are written as UTF-8 without a BOM, while the plain-text export
            // below writes a BOM.
            File.WriteAllText(path, HtmlWriter.Write(CurrentModel(), title), new System.Text.UTF8Encoding(false));
            break;
          case "md":
            Dictionary<string, byte[]> imgs = new Dictionary<string, byte[]>();
            // Only the bare folder name, such as "report-…", goes to MarkdownWriter, so the image
            // links in the Markdown are relative to the .md file. MarkdownWriter fills imgs with
            // file name → bytes.
            string folder = Path.GetFileNameWithoutExtension(path) + "-" + L.T("bilder");
            string md = MarkdownWriter.Write(CurrentModel(), folder, imgs);
            File.WriteAllText(path, md, new System.Text.UTF8Encoding(false));
            // The image folder is created only when at least one image was collected. A Markdown
            // export of plain text therefore leaves no empty folder behind.
            if (imgs.Count > 0)
            {
              string fp = Path.Combine(Path.GetDirectoryName(path), folder);
              Directory.CreateDirectory(fp);
              foreach (var kv in imgs) File.WriteAllBytes(Path.Combine(fp, kv.Key), kv.Value);
            }
            break;
          case "txt":
            // RichTextBox.Text separates lines with a single '\n'. These become CRLF for the .txt
            // file.
            File.WriteAllText(path, rtb.Text.Replace("\n", "\r\n"), new System.Text.UTF8Encoding(true));
            break;
          default:
            // The native RichTextBox writer is used here, so the RTF export does not go through
            // DocModel.
            rtb.SaveFile(path, RichTextBoxStreamType.RichText);
            break;
        }
        RefreshBrowser();
        return true;
      }
      catch (Exception ex) { Msg.Error(L.T("Export fehlgeschlagen:") + "\n" + ex.Message); return false; }
    }

    void ShowDocInfo()
    {
      // Unsaved documents and files in other formats show only the live word and character counts.
      if (cur.Path == null || !cur.Path.EndsWith(".dornelia", StringComparison.OrdinalIgnoreCase))
      {
        Msg.Show(string.Format(L.T("Wörter: {0}\nZeichen: {1}\n\nDas Dokument ist noch nicht als .dornelia gespeichert."), wordCount, rtb.TextLength),
          MessageBoxIcon.Information, MessageBoxButtons.OK);
        return;
      }
      try
      {
        // The metadata is read from the file on disk, so it describes the last saved state. Word
        // and character counts still come from the live editor.
        DorneliaDoc v = DorneliaFile.Read(cur.Path);
        string enc = v.Encrypted ? string.Format(L.T("Ja (AES-256, {0} PBKDF2-Runden)"), Json.I(v.Encryption, "iterations", DorneliaFile.Iterations)) : L.T("Nein");
        Msg.Show(
          L.T("Datei:") + "  " + cur.Path + "\n" +
          L.T("Format:") + "  DORNELIA " + L.T("Version") + " " + v.Version + "\n" +
          L.T("Erstellt mit:") + "  " + v.Generator + "\n" +
          L.T("Autor:") + "  " + v.Author + "\n" +
          L.T("Erstellt:") + "  " + Util.FormatDate(v.Created) + "\n" +
          L.T("Geändert:") + "  " + Util.FormatDate(v.Modified) + "\n" +
          L.T("Verschlüsselung:") + "  " + enc + "\n" +
          L.T("Frühere Versionen:") + "  " + History.Versions(cur.Path).Count + "\n" +
          string.Format(L.T("Wörter: {0}\nZeichen: {1}"), wordCount, rtb.TextLength) + "\n" +
          L.T("Größe:") + "  " + Util.FormatSize(new FileInfo(cur.Path).Length),
          MessageBoxIcon.Information, MessageBoxButtons.OK);
      }
      catch (Exception ex) { Msg.Error(ex.Message); }
    }

    internal void SetDocPassword()
    {
      Doc d = cur;
      PasswordResult pr;
      // The removal option is offered only when a password already exists. Either way, a cancelled
      // dialog leaves the password as it was.
      if (d.Password != null)
      {
        pr = PasswordDialog.Ask(L.T("Dieses Dokument ist passwortgeschützt.\nNeues Passwort festlegen oder den Schutz entfernen:"), true, true);
        if (pr == null) return;
        d.Password = pr.Remove ? null : pr.Password;
      }
      else
      {
        pr = PasswordDialog.Ask(L.T("Passwort für dieses Dokument festlegen (AES-256).\nWICHTIG: Ohne Passwort lässt sich die Datei nicht mehr öffnen!"), true, false);
        if (pr == null) return;
        d.Password = pr.Password;
      }
      // Marking the document dirty before saving keeps the change visible on the tab if the save
      // is cancelled. In that case the new password stays in memory until a later save.
      d.Dirty = true; UpdateTabText(d); UpdateTitle();
      if (SaveDocument(d, false))
        Msg.Show(d.Password != null
          ? L.T("Gespeichert und mit AES-256 verschlüsselt.\n\nBeim nächsten Öffnen wird das Passwort abgefragt.")
          : L.T("Passwortschutz entfernt. Die Datei ist jetzt unverschlüsselt gespeichert."),
          MessageBoxIcon.Information, MessageBoxButtons.OK);
    }

    // ---------------- Formatieren ----------------
    Font SelFont()
    {
      // RichTextBox returns a null SelectionFont when the selection mixes fonts. The box's base
      // font then stands in for it.
      return rtb.SelectionFont ?? rtb.Font;
    }

    internal void ToggleStyle(FontStyle style)
    {
      Font f = SelFont();
      // XOR flips only the requested bit: Bold|Italic ^ Bold gives Italic. A Font constructor
      // exception, for example a family without that style, is swallowed and leaves the selection
      // unchanged.
      try { rtb.SelectionFont = new Font(f.FontFamily, f.Size, f.Style ^ style); }
      catch { }
      UpdateFormatButtons();
    }

    void SetSelFont(string family, float size)
    {
      Font f = SelFont();
      // An empty family or a size of zero or less keeps the current value, so a caller can change
      // only one of the two.
      if (string.IsNullOrEmpty(family)) family = f.FontFamily.Name;
      if (size <= 0f) size = f.Size;
      try { rtb.SelectionFont = new Font(family, size, f.Style); }
      catch { }
      rtb.Focus();
    }

    void SetAlign(HorizontalAlignment a)
    {
      rtb.SelectionAlignment = a;
      UpdateFormatButtons();
    }

    void ToggleBullet()
    {
      // Bullets and numbering exclude each other, so switching bullets on first turns numbering
      // off.
      if (!rtb.SelectionBullet && rtb.Numbered) rtb.Numbered = false;
      rtb.SelectionBullet = !rtb.SelectionBullet;
      UpdateFormatButtons();
    }

    void ToggleWrap()
    {
      S.WordWrap = !S.WordWrap;
      // Word wrap is a single setting and is applied to every open tab, not just the current one.
      foreach (var d in AllDocs()) d.Box.WordWrap = S.WordWrap;
      mWrap.Checked = S.WordWrap;
      S.Save();
    }

    void PickColor(bool back)
    {
      using (ColorDialog cd = new ColorDialog())
      {
        cd.FullOpen = true;
        cd.Color = back ? rtb.SelectionBackColor : rtb.SelectionColor;
        if (cd.ShowDialog(this) != DialogResult.OK) return;
        if (back) rtb.SelectionBackColor = cd.Color;
        else rtb.SelectionColor = cd.Color;
      }
    }

    void PickFont()
    {
      using (FontDialog fd = new FontDialog())
      {
        fd.Font = SelFont();
        fd.ShowColor = true;
        fd.Color = rtb.SelectionColor;
        if (fd.ShowDialog(this) != DialogResult.OK) return;
        rtb.SelectionFont = fd.Font;
        rtb.SelectionColor = fd.Color;
        UpdateFormatButtons();
      }
    }

    void ClearFormatting()
    {
      // Resets to defaultFont and to the box's own colours and indent. Alignment and bullets are
      // left as they are.
      rtb.SelectionFont = defaultFont;
      rtb.SelectionColor = rtb.ForeColor;
      rtb.SelectionBackColor = rtb.BackColor;
      rtb.SelectionIndent = 0;
      UpdateFormatButtons();
    }

    void UpdateFormatButtons()
    {
      // updating is true only while the controls below are being set, and it is switched back off
      // at the end.
      if (rtb == null) return;
      updating = true;
      Font f = rtb.SelectionFont;
      if (f != null)
      {
        cbFont.Text = f.FontFamily.Name;
        // The size is rounded to one decimal, so 10.5 shows as "10.5" and 11 as "11".
        cbSize.Text = Math.Round(f.SizeInPoints, 1).ToString();
        btnBold.Checked = f.Bold;
        btnItalic.Checked = f.Italic;
        btnUnder.Checked = f.Underline;
        btnStrike.Checked = f.Strikeout;
      }
      else { cbFont.Text = ""; cbSize.Text = ""; }
      HorizontalAlignment a = rtb.SelectionAlignment;
      btnLeft.Checked = a == HorizontalAlignment.Left;
      btnCenter.Checked = a == HorizontalAlignment.Center;
      btnRight.Checked = a == HorizontalAlignment.Right;
      btnBullet.Checked = rtb.SelectionBullet;
      btnNumber.Checked = rtb.Numbered;
      updating = false;
    }

    // ---------------- Absatzformate & Checklisten ----------------
    internal int[] ParagraphRange()
    {
      // Returns {paragraph start, paragraph end, selection start, selection length}, with
      // paragraphs split at '\r' in RawText. For "ab\rcd\ref" with the caret at 4, start is 3 and
      // end is 5, which covers "cd".
      int s = rtb.SelectionStart, l = rtb.SelectionLength;
      string t = rtb.RawText;
      // The search starts at s - 1, so a caret just after a '\r' still counts as being in the
      // following paragraph.
      int start = s > 0 && t.Length > 0 ? t.LastIndexOf('\r', Math.Min(s - 1, t.Length - 1)) + 1 : 0;
      int end = t.IndexOf('\r', Math.Min(s + l, t.Length));
      if (end < 0) end = t.Length;
      return new int[] { start, end, s, l };
    }

    internal void ApplyParaStyle(string name)
    {
      // A name that matches no case keeps these defaults: S.FontName, 12 pt, regular, black, no
      // indent and the box background.
      float size = 12; FontStyle st = FontStyle.Regular; string fam = S.FontName;
      Color fg = Color.Black; int indent = 0; Color bg = rtb.BackColor;
      switch (name)
      {
        case "Normal": size = S.FontSize; break;
        case "Titel": fam = "Calibri Light"; size = 28; fg = Color.FromArgb(25, 55, 110); break;
        case "Überschrift 1": fam = "Calibri"; size = 20; st = FontStyle.Bold; fg = Color.FromArgb(30, 90, 200); break;
        case "Überschrift 2": fam = "Calibri"; size = 16; st = FontStyle.Bold; fg = Color.FromArgb(30, 90, 200); break;
        case "Überschrift 3": fam = "Calibri"; size = 13; st = FontStyle.Bold; fg = Color.FromArgb(70, 70, 70); break;
        case "Zitat": fam = "Georgia"; st = FontStyle.Italic; fg = Color.FromArgb(95, 95, 95); indent = 30; break;
        case "Code": fam = "Consolas"; size = 11; fg = Color.FromArgb(30, 30, 30); indent = 10; bg = Color.FromArgb(240, 240, 240); break;
      }
      int[] r = ParagraphRange();
      // Whole paragraphs are selected so the style covers complete lines, and the user's own
      // selection is restored afterwards from r[2] and r[3].
      rtb.Select(r[0], r[1] - r[0]);
      rtb.SelectionFont = new Font(fam, size, st);
      rtb.SelectionColor = fg;
      rtb.SelectionBackColor = bg;
      rtb.SelectionIndent = indent;
      rtb.Select(r[2], r[3]);
      rtb.Focus();
      UpdateFormatButtons();
      // Stopping and restarting the timer restarts its interval, so repeated style changes lead to
      // a single outline refresh.
      outlineTimer.Stop();
      outlineTimer.Start();
    }

    internal void ToggleChecklist()
    {
      int[] r = ParagraphRange();
      string t = rtb.RawText;
      List<int> starts = new List<int> { r[0] };
      // Collects the start of every paragraph touched by the selection: the first one plus the
      // character after each '\r' before the range end.
      for (int i = t.IndexOf('\r', r[0]); i >= 0 && i < r[1]; i = t.IndexOf('\r', i + 1))
        starts.Add(i + 1);
      // If every paragraph already has a box, all boxes are removed. Otherwise only paragraphs
      // without one get a box, so mixed selections end up fully boxed.
      bool allBoxed = starts.TrueForAll(s => s < t.Length && (t[s] == BoxOpen || t[s] == BoxDone));
      // Works from the last paragraph back to the first, so inserting or deleting text does not
      // shift the offsets in starts that are still to be used.
      for (int i = starts.Count - 1; i >= 0; i--)
      {
        int s = starts[i];
        if (allBoxed)
        {
          // Removes the box together with the space that follows it, or only the box if no space
          // follows.
          int len = (s + 1 < t.Length && t[s + 1] == ' ') ? 2 : 1;
          rtb.Select(s, len); rtb.SelectedText = "";
        }
        else if (s >= t.Length || (t[s] != BoxOpen && t[s] != BoxDone))
        {
          rtb.Select(s, 0);
          float fs = SelFont().Size;
          rtb.SelectedText = BoxOpen + " ";
          rtb.Select(s, 1);
          // Only the box character gets the symbol font, at the size the text had there. The
          // following space keeps the paragraph's font.
          rtb.SelectionFont = new Font("Segoe UI Symbol", fs, FontStyle.Regular);
        }
      }
      // After boxing, the caret is placed behind the first box and its space, clamped to the text
      // length.
      rtb.Select(allBoxed ? r[0] : Math.Min(r[0] + 2, rtb.TextLength), 0);
      rtb.Focus();
    }

    void Zoom(float delta)
    {
      // A delta of zero resets the zoom to 100 %. Any other value is added and clamped to 0.3–5,
      // so 4.8 + 0.5 gives 5.
      if (delta == 0) rtb.ZoomFactor = 1f;
      else rtb.ZoomFactor = Math.Max(0.3f, Math.Min(5f, rtb.ZoomFactor + delta));
      UpdateStatus();
      UpdateFocusPadding(cur);
      if (S.PageView) { pageTimer.Stop(); pageTimer.Start(); }
      // A zoom of 4.9 or more counts as maximum, because the float additions may never hit exactly
      // 5.
      if (rtb.ZoomFactor >= 4.9f) UnlockSecret("zoom");
    }

    void InsertImage()
    {
      using (OpenFileDialog ofd = new OpenFileDialog())
      {
        ofd.Filter = L.T("Bilder") + " (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp";
        if (ofd.ShowDialog(this) == DialogResult.OK) InsertImageFile(ofd.FileName);
      }
    }

    internal void InsertImageFile(string file)
    {
      try
      {
        byte[] data;
        int w, h;
        string kind;
        using (Image img = Image.FromFile(file))
        {
          w = img.Width; h = img.Height;
          // Wide images are scaled to 1400 pixels with the aspect ratio kept: 2800 × 1000 becomes
          // 1400 × 500.
          if (w > 1400) { h = h * 1400 / w; w = 1400; }
          using (Bitmap bmp = new Bitmap(w, h))
          {
            using (Graphics g = Graphics.FromImage(bmp))
            {
              g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
              g.DrawImage(img, 0, 0, w, h);
            }
            // The re-encoding format is chosen by file extension: .jpg and .jpeg stay JPEG, and
            // everything else, including GIF and BMP, becomes PNG.
            bool jpg = file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);
            kind = jpg ? "jpeg" : "png";
            using (MemoryStream ms = new MemoryStream())
            {
              bmp.Save(ms, jpg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
              data = ms.ToArray();
            }
          }
        }
        // The displayed width is capped at 620 pixels and the height follows by integer division:
        // 1400 × 500 becomes 620 × 221.
        int maxW = Math.Min(w, 620);
        int maxH = h * maxW / w;
        DocModel m = new DocModel();
        Para p = new Para();
        // At 96 DPI one pixel is 15 twips (1440 / 96), so 620 pixels become 9300 twips.
        p.Items.Add(new ImageRun { Data = data, Kind = kind, WidthTw = maxW * 15, HeightTw = maxH * 15 });
        m.Blocks.Add(p);
        // The image goes in as a one-paragraph RTF fragment and replaces the current selection.
        rtb.SelectedRtf = RtfWriter.Write(m);
      }
      catch (Exception ex) { Msg.Error(L.T("Bild konnte nicht eingefügt werden:") + "\n" + ex.Message); }
    }

    internal void InsertTable(int rows, int cols, bool header)
    {
      string[][] data = new string[rows][];
      for (int r = 0; r < rows; r++)
      {
        data[r] = new string[cols];
        for (int c = 0; c < cols; c++)
          data[r][c] = header && r == 0 ? L.T("Spalte") + " " + (c + 1) : "";
      }
      DocBuilder b = new DocBuilder();
      b.Table(data);
      if (!header)
        foreach (List<Para> cell in ((Table)b.Doc.Blocks[0]).Rows[0])
          foreach (Para p in cell) foreach (TextRun tr in p.Items.OfType<TextRun>()) tr.F.B = false;
      rtb.SelectedRtf = b.Rtf();
    }

    void ShowTableDialog()
    {
      using (TableDialog td = new TableDialog())
        if (td.ShowDialog(this) == DialogResult.OK)
          try { InsertTable((int)td.Rows.Value, (int)td.Cols.Value, td.Header.Checked); }
          catch (Exception ex) { Msg.Error(L.T("Tabelle konnte nicht eingefügt werden:") + "\n" + ex.Message); }
    }

    // ---------------- Rechtschreibung ----------------
    void ToggleSpell()
    {
      // When no spell checker is available, the setting is left unchanged.
      if (!Speller.Available)
      {
        Msg.Warn(L.T("Die Windows-Rechtschreibprüfung ist auf diesem PC nicht verfügbar."));
        return;
      }
      S.Spell = !S.Spell;
      S.Save();
      foreach (var d in AllDocs())
      {
        d.Box.SpellEnabled = S.Spell;
        // Turning the check off clears the stored errors and repaints, so the underlines disappear
        // straight away.
        if (!S.Spell) { d.Box.SpellErrors.Clear(); d.Box.Invalidate(); }
      }
      if (S.Spell) rtb.RunSpellCheck();
      mSpell.Checked = S.Spell;
      UpdateStatus();
    }

    ContextMenuStrip editorMenu;   // the last editor menu; disposed (with its fonts) when the next one opens

    void ShowEditorMenu(Point pt)
    {
      // Disposing the previous menu also fires its Disposed handlers, which free that menu's bold
      // fonts.
      if (editorMenu != null) editorMenu.Dispose();
      ContextMenuStrip menu = editorMenu = new ContextMenuStrip();
      int idx = rtb.GetCharIndexFromPosition(pt);
      // Suggestions are offered only when spell checking is on and nothing is selected. err holds
      // the start and length of the misspelled word.
      int[] err = (S.Spell && rtb.SelectionLength == 0) ? rtb.ErrorAt(idx) : null;
      if (err != null)
      {
        string word = rtb.GetRange(err[0], err[0] + err[1]);
        string[] sugs = Speller.Suggest(word);
        if (sugs.Length == 0)
          menu.Items.Add(new ToolStripMenuItem(L.T("(keine Vorschläge)")) { Enabled = false });
        foreach (string s in sugs)
        {
          // The suggestion is copied into a fresh local, so each menu item's click handler keeps
          // its own word.
          string sug = s;
          ToolStripMenuItem it = new ToolStripMenuItem(sug);
          Font bold = it.Font = new Font(menu.Font, FontStyle.Bold);
          menu.Disposed += delegate { bold.Dispose(); };
          it.Click += delegate { rtb.Select(err[0], err[1]); rtb.SelectedText = sug; rtb.RunSpellCheck(); };
          menu.Items.Add(it);
        }
        menu.Items.Add(Sep());
        menu.Items.Add(MI(string.Format(L.T("'{0}' zum Wörterbuch hinzufügen"), word), delegate { Speller.Add(word); rtb.RunSpellCheck(); }));
        menu.Items.Add(MI(L.T("Ignorieren"), delegate { Speller.Ignore(word); rtb.RunSpellCheck(); }));
        menu.Items.Add(Sep());
      }
      menu.Items.AddRange(new ToolStripItem[] {
        MI(L.T("Ausschneiden"), delegate { rtb.Cut(); }, Keys.None, "Strg+X"),
        MI(L.T("Kopieren"), delegate { rtb.Copy(); }, Keys.None, "Strg+C"),
        MI(L.T("Einfügen"), delegate { rtb.Paste(); }, Keys.None, "Strg+V"),
        MI(L.T("Alles markieren"), delegate { rtb.SelectAll(); }, Keys.None, "Strg+A"),
        Sep(),
        MI(L.T("Checkliste ein/aus"), ToggleChecklist),
        MI(L.T("Bild einfügen…"), InsertImage),
        MI(L.T("Tabelle einfügen…"), ShowTableDialog)
      });
      menu.BackColor = CurrentTheme.Panel;
      SetItemColors(menu.Items, CurrentTheme);
      menu.Show(rtb, pt);
    }

    System.Drawing.Printing.Margins PageMargins
    {
      get
      {
        // Printing margins are given in hundredths of an inch: 20 mm / 25.4 × 100 ≈ 78.7, which
        // rounds to 79 on all four sides.
        int m = (int)Math.Round(S.MarginMm / 25.4 * 100.0);
        return new System.Drawing.Printing.Margins(m, m, m, m);
      }
    }
  }
}
