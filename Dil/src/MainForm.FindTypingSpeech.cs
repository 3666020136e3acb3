/*
 * Implements the main form's easter eggs, selection effects, the sidebar and spacing menus, a
 * find/replace bar, smart typing with autocorrect, and read-aloud through System.Speech. Secrets
 * unlock from words typed before the caret or from a key sequence in OnKeyDown, and they persist
 * through SecretStore. The find bar is created once by BuildFindBar. Its text box feeds
 * RecomputeMatches after a debounce, which fills the shared matches list and matchIndex, and
 * FindStep, SelectMatch and both replace methods then work from that list. Read-aloud keeps synth,
 * speakDoc and speakBase between ToggleSpeak, the progress callback and StopSpeak.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Windows.Forms;

namespace Dornelia
{
	partial class MainForm : Form
	{
		// === Secrets ===
		internal void UnlockSecret(string id) { SecretStore.Unlock(id); }

		internal void ShowSecretMenu() { mSecret.Visible = true; }

		/// <summary>
		/// Lists every id in Secrets.Ids: found ones with a star and their name, the rest hidden
		/// behind a hint. TrimEnd drops the trailing blank lines left by the last entry.
		/// </summary>
		void ShowSecretProgress()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(string.Format(L.T("Geheimnisse: {0} von {1} gefunden"), SecretStore.Found.Count, Secrets.Ids.Length)).Append("\n\n");
			foreach (string id in Secrets.Ids)
				sb.Append(SecretStore.Found.Contains(id) ? "★  " + Secrets.Name(id) : "☆  ???   " + L.T("Tipp:") + " " + Secrets.Hint(id)).Append("\n\n");
			Msg.Show(sb.ToString().TrimEnd(), MessageBoxIcon.Information);
		}

		void ResetSecrets()
		{
			if (!Msg.Ask(L.T("Alle gefundenen Geheimnisse zurücksetzen? Das Geheim-Menü verschwindet dann wieder."))) return;
			// When the rain is running, ToggleMatrix stops it, so resetting also removes the
			// overlay.
			SecretStore.Found.Clear(); SecretStore.Save(); mSecret.Visible = false; if (matrix) ToggleMatrix();
		}

		internal void ToggleMatrix()
		{
			// Acts as a toggle: a second call while the overlay exists stops it. The overlay fills
			// the current document's host and is brought to the front so it covers the editor. Its
			// Finished event stops it too.
			if (rain != null) { StopMatrix(); return; }
			matrix = true;
			rain = new MatrixRain { Dock = DockStyle.Fill };
			rain.Finished += delegate { StopMatrix(); };
			cur.Host.Controls.Add(rain);
			rain.BringToFront();
			rain.Start();
		}

		void StopMatrix()
		{
			if (rain == null) return;
			// The fields are cleared before Stop and Dispose, so any re-entrant call, such as the
			// Finished handler, returns at the null check.
			MatrixRain r = rain; rain = null; matrix = false;
			r.Stop();
			if (r.Parent != null) r.Parent.Controls.Remove(r);
			r.Dispose();
			if (rtb != null) rtb.Focus();
		}

		internal void StartParty()
		{
			// The tick counter restarts and partyTimer drives PartyTick. The changed title is
			// restored by UpdateTitle when the party ends.
			partyTicks = 0;
			Text = "♫ " + L.T("PARTY-MODUS") + " ♫ - Dil | Example Labs";
			partyTimer.Start();
		}

		void PartyTick(object sender, EventArgs e)
		{
			partyTicks++;
			// The hue argument grows by 9 per tick, and the host gets the value offset by 180.
			// After 110 ticks the timer stops and every document gets its theme back.
			rtb.BackColor = Util.HueColor(partyTicks * 9, 0.55);
			cur.Host.BackColor = Util.HueColor(partyTicks * 9 + 180, 0.2);
			if (partyTicks >= 110) { partyTimer.Stop(); foreach (Doc d in AllDocs()) ApplyThemeToDoc(d); UpdateTitle(); }
		}

		// --- Textgeheimnisse ---
		bool TypedWord(string word)
		{
			// Compares the text that ends exactly at the caret, ignoring case. With the caret at
			// 10, "matrix" is checked against the range 4 to 10. A caret closer to the start than
			// the word's length can't match.
			int c = rtb.SelectionStart;
			if (c < word.Length) return false;
			return string.Equals(rtb.GetRange(c - word.Length, c), word, StringComparison.OrdinalIgnoreCase);
		}

		void CheckTypedSecrets()
		{
			// Runs only without a selection. Typing "matrix" toggles the rain every time. The
			// greeting for "arming" shows only until that secret is recorded as found.
			if (rtb.SelectionLength != 0) return;
			if (TypedWord("matrix")) { ToggleMatrix(); UnlockSecret("matrix"); return; }
			if (TypedWord("arming") && !SecretStore.Found.Contains("arming"))
			{
				Msg.Show(string.Format(L.T("Grüße von {0}! ♥\n\nDanke, dass du Dil benutzt.\n{1}"), "Example Labs", "https://example-labs.example/"), MessageBoxIcon.Information);
				UnlockSecret("arming");
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			Keys k = e.KeyCode;
			// konamiPos is the index of the next expected key in Konami. A wrong key resets it,
			// except for Up, which restarts the count at 1 unless the position is already 2.
			// Shift, Control and Alt presses leave the position as it is.
			if (k == Konami[konamiPos]) konamiPos++;
			else if (k == Keys.Up) { if (konamiPos != 2) konamiPos = 1; } // letzter Versuch als möglicher neuer Code-Anfang
			else if (k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu) { /* mitten im Code ignorieren */ }
			else konamiPos = 0;
			if (konamiPos >= Konami.Length)
			{
				konamiPos = 0; e.SuppressKeyPress = true;
				// das gerade getippte „b“ aus dem Text wieder entfernen
				int c = rtb.SelectionStart;
				// Removes the character only when the editor has focus, nothing is selected and
				// the character before the caret is "b".
				if (rtb.Focused && rtb.SelectionLength == 0 && c > 0 && rtb.GetRange(c - 1, c) == "b") { rtb.Select(c - 1, 1); rtb.SelectedText = ""; }
				StartParty();
				UnlockSecret("konami");
			}
			// The base call runs on every path, so KeyDown subscribers still see the key,
			// including the one that completed the sequence.
			base.OnKeyDown(e);
		}

		void Rainbow()
		{
			// Colours at most 5000 characters, one at a time, spreading the hue over the length
			// but dividing by at least 12. So 3 characters get 0, 30 and 60, while 24 characters
			// step by 15. The selection is restored afterwards.
			int start = rtb.SelectionStart, len = Math.Min(rtb.SelectionLength, 5000);
			if (len == 0) { Msg.Show(L.T("Markiere zuerst etwas Text."), MessageBoxIcon.Information); return; }
			for (int i = 0; i < len; i++) { rtb.Select(start + i, 1); rtb.SelectionColor = Util.HueColor(i * 360.0 / Math.Max(len, 12), 0); }
			rtb.Select(start, len);
		}

		void ReverseSelection()
		{
			// Reverses UTF-16 code units, replaces the selection and selects the reversed text
			// again.
			string s = rtb.SelectedText; if (s.Length == 0) { Msg.Show(L.T("Markiere zuerst etwas Text."), MessageBoxIcon.Information); return; }
			char[] a = s.ToCharArray(); Array.Reverse(a); string r = new string(a);
			int start = rtb.SelectionStart; rtb.SelectedText = r; rtb.Select(start, r.Length);
		}

		void ShuffleSelection()
		{
			// Splits on blanks and line breaks, dropping empty entries, so the result is a single
			// line joined by single spaces. Ordering by a random key per word shuffles them.
			string[] words = rtb.SelectedText.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length < 2) { Msg.Show(L.T("Markiere zuerst mehrere Wörter."), MessageBoxIcon.Information); return; }
			Random rnd = new Random();
			string r = string.Join(" ", words.OrderBy(delegate(string x) { return rnd.Next(); }).ToArray());
			int start = rtb.SelectionStart; rtb.SelectedText = r; rtb.Select(start, r.Length);
		}
		#region Seiten/Abschnitte

		internal void MarkDirty(Doc d)
		{
			// Only the first change updates the tab text; later calls return at once. The window
			// title is refreshed only for the current document.
			if (d.Dirty) return;
			d.Dirty = true;
			UpdateTabText(d);
			if (object.ReferenceEquals(d, cur)) UpdateTitle();
		}

		// === Seitenleiste: umschaltbar zwischen Inhaltsverzeichnis und Kommentaren ===
		internal void ShowSide(string mode)
		{
			// A collapsed side panel is expanded first and the outline setting is saved. Any mode
			// other than "comments" shows the outline.
			sideMode = mode;
			if (split2.Panel2Collapsed) { S.Outline = true; split2.Panel2Collapsed = false; mOutline.Checked = true; S.Save(); }
			bool comments = mode == "comments";
			outlineList.Visible = !comments;
			commentList.Visible = comments;
			btnSideOutline.Checked = !comments; btnSideComments.Checked = comments;
			sideButton.Text = comments ? L.T("Kommentar hinzufügen") : L.T("Inhaltsverzeichnis einfügen");
			if (comments) RefreshCommentList(); else { commentEmpty.Visible = false; RefreshOutline(); }
		}
		#endregion

		#region Zeilenabstand

		ToolStripItem[] SpacingItems()
		{
			List<ToolStripItem> all = new List<ToolStripItem>();
			// Each Tag encodes the kind and value, "l" plus the spacing in invariant format.
			// CheckSpacingItems parses it back. The label uses the current culture, so 1.15 prints
			// with two decimals and 1.0 with one.
			foreach (double v in new double[] { 1.0, 1.15, 1.5, 2.0 })
			{
				double val = v;
				// val, and tw below, are per-iteration copies, so each menu delegate applies its
				// own value whatever the compiler's capture rules for loop variables.
				ToolStripMenuItem m = MI(L.T("Zeilenabstand") + " " + v.ToString("0.0#"), delegate { SetLineSpacing(val); });
				m.Tag = "l" + v.ToString(System.Globalization.CultureInfo.InvariantCulture);
				all.Add(m);
			}
			all.Add(Sep());
			// Spacing is in twips, 20 per point, so 0, 120 and 240 are 0, 6 and 12 pt; the label
			// divides by 20.
			foreach (int twips in new int[] { 0, 6 * 20, 12 * 20 })
			{
				int tw = twips;
				ToolStripMenuItem m = MI(string.Format(L.T("Abstand nach Absatz: {0} pt"), twips / 20), delegate { SetSpaceAfter(tw); });
				m.Tag = "a" + tw;
				all.Add(m);
			}
			return all.ToArray();
		}

		void CheckSpacingItems(ToolStripItemCollection items)
		{
			if (rtb == null) return;
			double ls = rtb.LineSpacing; int sa = rtb.SpaceAfter;
			foreach (ToolStripItem it in items)
			{
				ToolStripMenuItem m = it as ToolStripMenuItem; string t = it.Tag as string;
				if (m == null || t == null) continue;
				// Entries without a string Tag, like the separator, are skipped. Line spacing is a
				// double, so it matches within 0.03: a value of 1.14 checks the 1.15 entry.
				if (t[0] == 'l') m.Checked = Math.Abs(double.Parse(t.Substring(1), System.Globalization.CultureInfo.InvariantCulture) - ls) < 0.03;
				else m.Checked = int.Parse(t.Substring(1)) == sa;
			}
		}
		#endregion

		#region Ersetzen

		static Label RowLabel(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(Ui.Px(2), Ui.Px(7), Ui.Px(4), 0) }; }

		/// <summary>
		/// Width and height are scaled through Ui.Px, and the click just runs the given action.
		/// </summary>
		Button SmallButton(string t, int w, Action a)
		{
			Button b = new Button { Text = t, Width = Ui.Px(w), Height = Ui.Px(25), Margin = new Padding(Ui.Px(2), Ui.Px(2), Ui.Px(2), 0) };
			b.Click += delegate { a(); };
			return b;
		}

		void BuildFindBar()
		{
			findBar = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(36), Visible = false, Padding = new Padding(Ui.Px(6), Ui.Px(3), Ui.Px(6), Ui.Px(2)) };
			findRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(31), WrapContents = false };
			replaceRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Ui.Px(31), WrapContents = false, Visible = false };
			findBox = new TextBox { Width = Ui.Px(230), Margin = new Padding(Ui.Px(2), Ui.Px(3), Ui.Px(2), 0) };
			replaceBox = new TextBox { Width = Ui.Px(230), Margin = new Padding(Ui.Px(2), Ui.Px(3), Ui.Px(2), 0) };
			findInfo = new Label { AutoSize = false, Width = Ui.Px(110), Height = Ui.Px(22), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(Ui.Px(6), Ui.Px(4), Ui.Px(4), 0) };
			findCase = new CheckBox { Text = L.T("Groß/klein"), AutoSize = true, Margin = new Padding(Ui.Px(6), Ui.Px(6), Ui.Px(2), 0) };
			findWord = new CheckBox { Text = L.T("Ganzes Wort"), AutoSize = true, Margin = new Padding(Ui.Px(6), Ui.Px(6), Ui.Px(2), 0) };

			findRow.Controls.AddRange(new Control[] { RowLabel(L.T("Suchen:")), findBox, SmallButton("▲", 30, delegate { FindStep(-1); }),
				SmallButton("▼", 30, delegate { FindStep(1); }), findInfo, findCase, findWord,
				SmallButton(L.T("Ersetzen…"), 86, delegate { ShowFind(true); }), SmallButton("×", 30, CloseFind) });
			Label rl = RowLabel(L.T("Ersetzen durch:"));
			replaceRow.Controls.AddRange(new Control[] { rl, replaceBox, SmallButton(L.T("Ersetzen"), 86, delegate { ReplaceOne(); }),
				SmallButton(L.T("Alle ersetzen"), 100, delegate { ReplaceAll(); }) });
			// replaceRow is added before findRow. WinForms docks later-added controls first, so
			// the find row sits on top.
			findBar.Controls.Add(replaceRow);
			findBar.Controls.Add(findRow);

			findTimer = new Timer { Interval = 200 };
			// The 200 ms timer is a debounce: each edit in findBox restarts it, so the search runs
			// once typing pauses. findJumpPending records that a text change asked for a jump to a
			// match.
			findTimer.Tick += delegate { findTimer.Stop(); RecomputeMatches(findJumpPending); findJumpPending = false; };
			findBox.TextChanged += delegate { findJumpPending = true; findTimer.Stop(); findTimer.Start(); };
			findBox.KeyDown += delegate(object s, KeyEventArgs e)
			{
				// Return steps forward and Shift+Return steps back. Suppressing the key press
				// keeps the text box from handling the key itself.
				if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; FindStep(e.Shift ? -1 : 1); }
				else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CloseFind(); }
			};
			replaceBox.KeyDown += delegate(object s, KeyEventArgs e)
			{
				if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ReplaceOne(); }
				else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CloseFind(); }
			};
			findCase.CheckedChanged += delegate { RecomputeMatches(true); };
			findWord.CheckedChanged += delegate { RecomputeMatches(true); };
		}

		internal void ShowFind(bool replace)
		{
			findBar.Visible = true;
			// The replace row, once shown, stays visible until CloseFind, and the bar height grows
			// to hold both rows.
			replaceRow.Visible = replace || replaceRow.Visible;
			findBar.Height = Ui.Px(replaceRow.Visible ? 66 : 36);
			// A short, single-line selection of under 100 characters becomes the search text.
			if (rtb.SelectionLength > 0 && rtb.SelectionLength < 100 && rtb.SelectedText.IndexOf('\n') < 0)
				findBox.Text = rtb.SelectedText;
			if (replace && findBox.Text.Length > 0) replaceBox.Focus();
			else { findBox.Focus(); findBox.SelectAll(); }
			RecomputeMatches(true);
		}

		internal void CloseFind()
		{
			findBar.Visible = false;
			replaceRow.Visible = false;
			matches.Clear();
			// Highlights are cleared in every document, not only the current one.
			foreach (Doc d in AllDocs()) { d.Box.Highlights.Clear(); d.Box.Invalidate(); }
			if (rtb != null) rtb.Focus();
		}

		static bool WordBoundary(string s, int i, int len)
		{
			// "cat" inside "concat" fails here because the preceding "n" is a letter. String edges
			// count as boundaries.
			bool before = i == 0 || !char.IsLetterOrDigit(s[i - 1]);
			bool after = i + len >= s.Length || !char.IsLetterOrDigit(s[i + len]);
			return before && after;
		}

		/// <summary>
		/// Builds matches as {start, length} pairs, capped at 5000. Each search resumes at the end
		/// of the last hit, so hits never overlap: "aa" in "aaaa" gives 0 and 2. Hits that fail the
		/// whole-word check are skipped but still advance the search.
		/// </summary>
		internal void RecomputeMatches(bool jump)
		{
			matches.Clear();
			matchIndex = -1;
			if (rtb == null) return;
			string q = findBox.Text;
			if (q.Length > 0)
			{
				string raw = rtb.RawText;
				StringComparison cmp = findCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
				int i = raw.IndexOf(q, 0, cmp);
				while (i >= 0 && matches.Count < 5000)
				{
					if (!findWord.Checked || WordBoundary(raw, i, q.Length)) matches.Add(new int[] { i, q.Length });
					i = (i + q.Length <= raw.Length) ? raw.IndexOf(q, i + q.Length, cmp) : -1;
				}
			}
			// The box gets its own copy of the list, so later clears of matches don't empty its
			// highlights.
			rtb.Highlights = new List<int[]>(matches);
			rtb.Invalidate();
			int caret = rtb.SelectionStart;
			// A selection that already equals a match keeps that index without moving. Otherwise,
			// when jumping, the first match at or after the caret is chosen, wrapping to the
			// first.
			int here = matches.FindIndex(delegate(int[] m) { return m[0] == caret && m[1] == rtb.SelectionLength; });
			if (here >= 0) matchIndex = here;
			else if (jump && matches.Count > 0)
			{
				matchIndex = matches.FindIndex(delegate(int[] m) { return m[0] >= caret; });
				if (matchIndex < 0) matchIndex = 0;
				SelectMatch();
			}
			UpdateFindInfo();
		}

		void SelectMatch()
		{
			int[] m = matches[matchIndex];
			rtb.Select(m[0], m[1]);
			rtb.ScrollToCaret();
			UpdateFindInfo();
		}

		void UpdateFindInfo()
		{
			if (findBox.Text.Length == 0) { findInfo.Text = ""; return; }
			if (matches.Count == 0)
			{
				findInfo.Text = L.T("Keine Treffer");
				findInfo.ForeColor = Color.FromArgb(220, 60, 50);
			}
			else
			{
				findInfo.ForeColor = CurrentTheme.Fore;
				// Shows a 1-based position, or a dash while no match is current.
				findInfo.Text = string.Format(L.T("{0} von {1}"), matchIndex >= 0 ? (matchIndex + 1).ToString() : "–", matches.Count);
			}
		}

		/// <summary>
		/// A hidden bar is only opened. Forward takes the first match after the caret, or at the
		/// caret when nothing is selected, wrapping to 0. Back takes the last match before it,
		/// wrapping to the end. With matches at 5, 20 and 40 and a match selected at 20, forward
		/// picks 40 and back picks 5.
		/// </summary>
		internal void FindStep(int dir)
		{
			if (!findBar.Visible) { ShowFind(false); return; }
			if (matches.Count == 0) { RecomputeMatches(false); if (matches.Count == 0) return; }
			int caret = rtb.SelectionStart;
			if (dir > 0)
			{
				matchIndex = matches.FindIndex(delegate(int[] m) { return m[0] > caret || (m[0] == caret && rtb.SelectionLength == 0); });
				if (matchIndex < 0) matchIndex = 0;
			}
			else
			{
				matchIndex = matches.FindLastIndex(delegate(int[] m) { return m[0] < caret; });
				if (matchIndex < 0) matchIndex = matches.Count - 1;
			}
			SelectMatch();
		}

		internal void ReplaceOne()
		{
			// Replaces only when the selection is exactly the current match; otherwise the call
			// just moves to the next match. A first press selects and a second one replaces.
			// Offsets shift after the edit, so matches are recomputed before stepping on.
			if (matchIndex >= 0 && matchIndex < matches.Count && rtb.SelectionStart == matches[matchIndex][0] && rtb.SelectionLength == matches[matchIndex][1])
			{
				rtb.SelectedText = replaceBox.Text;
				RecomputeMatches(false);
				if (matches.Count > 0)
				{
					FindStep(1); // zum nächsten Treffer springen statt am Ende liegen zu bleiben
				}
			}
			else FindStep(1);
		}

		internal int ReplaceAll()
		{
			RecomputeMatches(false);
			int n = matches.Count;
			// Works from the last match to the first, so the replacements don't move the offsets
			// still to be used. Replacing "ab" with "xyz" at 10 and then at 2 leaves 2 valid.
			for (int i = n - 1; i >= 0; i--)
			{
				rtb.Select(matches[i][0], matches[i][1]);
				rtb.SelectedText = replaceBox.Text;
			}
			RecomputeMatches(false);
			findInfo.ForeColor = CurrentTheme.Fore;
			// The count overwrites the text that the second RecomputeMatches just wrote.
			findInfo.Text = string.Format(L.T("{0} ersetzt"), n);
			return n;
		}
		#endregion

		#region Smart typing

		/// <summary>
		/// Follows the spell checker's language when one is available, otherwise the UI language.
		/// </summary>
		bool GermanText { get { return Speller.Available ? Speller.Language.StartsWith("de", StringComparison.OrdinalIgnoreCase) : !L.En; } }

		static bool IsDelimiter(char c)
		{
			return c == ' ' || c == '.' || c == ',' || c == '!' || c == '?' || c == ';' || c == ':' || c == '\r' || c == '\n' || c == ')';
		}

		internal void BoxKeyPress(Doc d, KeyPressEventArgs e)
		{
			// Skipped while loading, for a document that isn't current, with a selection, or in
			// read-only boxes.
			if (loading || !object.ReferenceEquals(d, cur) || d.Box.SelectionLength > 0 || d.Box.ReadOnly) return;
			DorneliaTextBox b = d.Box;
			char c = e.KeyChar;
			int pos = b.SelectionStart;
			if (S.SmartQuotes)
			{
				// before holds at most the two characters left of the caret. The quote, apostrophe
				// and ellipsis cases insert their own text and mark the key handled. A space after
				// " -" turns the hyphen into an en dash, but the space itself is still typed.
				string before = b.GetRange(Math.Max(0, pos - 2), pos);
				if (c == '"')
				{
					char prev = before.Length > 0 ? before[before.Length - 1] : ' ';
					// A quote opens at the start, after whitespace or after one of the listed
					// characters. German text uses the low-high pair, other text the curly English
					// pair.
					bool opening = before.Length == 0 || char.IsWhiteSpace(prev) || "([{–—/\uFFFB\u0007".IndexOf(prev) >= 0;
					b.SelectedText = GermanText ? (opening ? "„" : "“") : (opening ? "“" : "”");
					e.Handled = true;
					return;
				}
				else if (c == '\'') { b.SelectedText = "’"; e.Handled = true; return; }
				else if (c == '.' && before == "..") { b.Select(pos - 2, 2); b.SelectedText = "…"; e.Handled = true; return; }
				else if (c == ' ' && before == " -") { b.Select(pos - 1, 1); b.SelectedText = "–"; b.Select(pos, 0); }
			}
			// This runs before the delimiter is inserted, so the word to fix ends at the caret.
			// The dash case reaches it, while the quote cases have already returned.
			if (S.AutoCorrect && IsDelimiter(c)) FixWordBefore(b, b.SelectionStart);
		}

		/// <summary>
		/// Returns null when nothing should change. Dictionary lookups are lowercase, and a
		/// capitalised word gets a capitalised fix, so "Abc" with an entry from "abc" to "abd"
		/// becomes "Abd".
		/// </summary>
		internal string AutoCorrectWord(string word)
		{
			if (word.Length == 0) return null;
			Dictionary<string, string> map = GermanText ? FixDe : FixEn;
			string fix;
			if (map.TryGetValue(word.ToLowerInvariant(), out fix))
			{
				if (fix == word.ToLowerInvariant() && word == fix) return null;
				if (char.IsUpper(word[0]) && fix.Length > 0) fix = char.ToUpper(fix[0]) + fix.Substring(1);
				return fix == word ? null : fix;
			}
			// zwei Großbuchstaben am Anfang -> nur den zweiten klein (IRgendwo -> Irgendwo)
			if (word.Length >= 3 && char.IsUpper(word[0]) && char.IsUpper(word[1]) && word.Substring(2).All(char.IsLower))
				return word[0] + char.ToLower(word[1]).ToString() + word.Substring(2);
			// alles Übrige: freundlicher Rechtschreib-Vorschlag
			if (word.Length >= 3)
			{
				string s = Speller.AutoReplacement(word);
				// A speller suggestion is used only if it is non-empty, differs and is under four
				// characters longer: a 5-letter word accepts up to 8.
				if (!string.IsNullOrEmpty(s) && s != word && s.Length < word.Length + 4) return s;
			}
			return null;
		}

		void FixWordBefore(DorneliaTextBox b, int pos)
		{
			// Looks back at most 40 characters and takes the run of letters that ends at pos.
			string text = b.GetRange(Math.Max(0, pos - 40), pos);
			int start = text.Length;
			while (start > 0 && char.IsLetter(text[start - 1])) start--;
			string word = text.Substring(start);
			if (word.Length == 0) return;
			// E-Mail-Adressen / URLs / Anfang-in-Bezeichnungen lassen wir in Ruhe
			if (start > 0 && (char.IsDigit(text[start - 1]) || text[start - 1] == '@' || text[start - 1] == '/' || text[start - 1] == '\\' ||
				(text[start - 1] == '.' && start > 1 && char.IsLetter(text[start - 2])))) return;
			// Preceded by a digit, "@", "/", "\" or a dot after a letter, the word is left alone.
			string fix = AutoCorrectWord(word);
			if (fix == null) return;
			b.Select(pos - word.Length, word.Length);
			b.SelectedText = fix;
			// Puts the caret after the fix: replacing 3 letters ending at 50 with 4 letters leaves
			// it at 51.
			b.Select(pos - word.Length + fix.Length, 0);
		}

		/// <summary>
		/// The menu check mark follows the setting, which is saved at once.
		/// </summary>
		void ToggleAutoCorrect() { S.AutoCorrect = !S.AutoCorrect; mAutoCorrect.Checked = S.AutoCorrect; S.Save(); }
		#endregion

		#region Vorlesen

		void ChooseVoice(SpeechSynthesizer s)
		{
			// Selects the first enabled voice whose culture has that two-letter code. Without one,
			// the synthesizer keeps its default voice.
			string lang = GermanText ? "de" : "en";
			foreach (InstalledVoice v in s.GetInstalledVoices())
				if (v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == lang) { s.SelectVoice(v.VoiceInfo.Name); break; }
		}

		internal void ToggleSpeak()
		{
			if (synth != null) { StopSpeak(); return; }
			string raw = rtb.RawText;
			int start, len;
			if (rtb.SelectionLength > 0) { start = rtb.SelectionStart; len = rtb.SelectionLength; }
			else { start = rtb.SelectionStart >= raw.Length - 1 ? 0 : rtb.SelectionStart; len = raw.Length - start; }
			string text = SpeakableText(raw.Substring(start, Math.Min(len, raw.Length - start)));
			if (text.Trim().Length == 0) { Msg.Show(L.T("Es gibt nichts zum Vorlesen. Schreib etwas oder setz den Cursor an den Anfang."), MessageBoxIcon.Information); return; }
			try
			{
				synth = new SpeechSynthesizer();
				if (synth.GetInstalledVoices().Count == 0) throw new InvalidOperationException(L.T("Auf diesem PC ist keine Stimme installiert."));
				ChooseVoice(synth);
				synth.SetOutputToDefaultAudioDevice();
				// speakBase lets progress offsets, which count within the spoken text, map back to
				// editor positions.
				speakDoc = cur; speakBase = start;
				synth.SpeakProgress += delegate(object s, SpeakProgressEventArgs e) { MarkSpoken(e.CharacterPosition, e.CharacterCount); };
				// BeginInvoke queues StopSpeak on the form's message loop instead of running it
				// inside the synthesizer's event.
				synth.SpeakCompleted += delegate { BeginInvoke(new Action(StopSpeak)); };
				synth.SpeakAsync(text);
				btnSpeak.Text = "■ " + L.T("Stopp"); btnSpeak.Checked = true;
			}
			catch (Exception ex)
			{
				// A failed start leaves synth null, so the next toggle tries again from scratch.
				if (synth != null) { synth.Dispose(); synth = null; }
				Msg.Error(L.T("Vorlesen ist nicht möglich:") + "\n" + ex.Message);
			}
		}

		static string SpeakableText(string raw)
		{
			char[] a = raw.ToCharArray();
			// Swaps characters one for one with spaces, keeping the length unchanged so that
			// spoken offsets still line up with the editor text.
			for (int i = 0; i < a.Length; i++)
				if (a[i] == 0xFFFC || a[i] == 0x07 || (a[i] >= 0xFFF9 && a[i] <= 0xFFFB) || a[i] == BoxOpen || a[i] == BoxDone) a[i] = ' ';
			return new string(a);
		}

		void MarkSpoken(int pos, int count)
		{
			SpeakProgressCount++;
			if (speakDoc == null || speakDoc.Box.IsDisposed) return;
			DorneliaTextBox b = speakDoc.Box;
			b.SpeakMark = new int[] { speakBase + pos, count };
			Point p = b.GetPositionFromCharIndex(speakBase + pos);
			// Scrolls only when the spoken word is above the view or within 40 scaled pixels of
			// its bottom.
			if (p.Y > b.ClientSize.Height - Ui.Px(40) || p.Y < 0) b.ScrollToPosition(speakBase + pos);
			b.Invalidate();
		}

		internal void StopSpeak()
		{
			if (synth == null) return;
			SpeechSynthesizer s = synth;
			// Clearing synth first makes repeated calls return early. Cancel errors are ignored,
			// and disposal is queued to the message loop rather than done here.
			synth = null;
			try { s.SpeakAsyncCancelAll(); } catch { }
			BeginInvoke(new Action(delegate { try { s.Dispose(); } catch { } }));
			if (speakDoc != null && !speakDoc.Box.IsDisposed) { speakDoc.Box.SpeakMark = null; speakDoc.Box.Invalidate(); }
			speakDoc = null;
			btnSpeak.Text = "🔊 " + L.T("Vorlesen");
			btnSpeak.Checked = false;
		}
		#endregion

		#region Selbsttest

		/// <summary>
		/// Speaks synchronously to no audio output on a separate, disposed synthesizer and returns
		/// how many progress events it raised.
		/// </summary>
		internal int SpeakSilently(string text)
		{
			int count = 0;
			using (SpeechSynthesizer s = new SpeechSynthesizer())
			{
				ChooseVoice(s);
				s.SetOutputToNull();
				s.SpeakProgress += delegate { count++; };
				s.Speak(text);
			}
			return count;
		}
		#endregion
	}
}
