/*
 * Tests new documents from templates: the seven built-in ones, picking one in TemplateDialog, and
 * own templates saved from a document with {DATUM} and {NAME} placeholders, which can be deleted
 * again. The dialog is modal and runs its own message loop. So each dialog test first arms
 * TestApp.WhenShown, whose timer acts on the dialog once it is visible, and only then opens it
 * from the menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>New from template: the built-in ones, own templates with placeholders, deleting them.</summary>
    public class TemplateTests
    {
        [Fact]
        public void EveryBuiltInTemplateHasContent()
        {
            TestApp.Profile();
            var all = Templates.BuiltIn();
            Assert.Equal(7, all.Count);
            // Each template after the first must parse back from its RTF to at least one paragraph
            // with text.
            foreach (Template t in all.Skip(1)) Assert.Contains(RtfReader.Parse(t.MakeRtf()).AllParas(), p => p.PlainText.Length > 0);
        }

        [Fact]
        public void TemplateDialogCreatesDocument()
        {
            MainForm f = TestApp.Start();
            try
            {
                TestApp.WhenShown<TemplateDialog>(d =>
                {
                    // In the list, index 5 is the Protokoll template.
                    TestApp.All(d).OfType<ListBox>().Single().SelectedIndex = 5;   // Protokoll
                    TestApp.Press(d, "Erstellen");
                });
                TestApp.Menu(f, "Neu aus &Vorlage…");
                Assert.StartsWith("Protokoll\n", f.rtb.Text);
                Assert.Contains("Tagesordnung", f.rtb.Text);
                // A document made from a template counts as unchanged.
                Assert.False(f.cur.Dirty);
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void OwnTemplateFillsPlaceholdersAndCanBeDeleted()
        {
            MainForm f = TestApp.Start();
            try
            {
                f.NewDocument();
                f.rtb.SelectedText = "Datum: {DATUM} von {NAME}";
                // The queued input answers the prompt for the template's name.
                Msg.TestInputs.Enqueue("Meine");
                f.SaveAsTemplate();
                Template own = Assert.Single(Templates.CustomTemplates());
                Assert.Equal("★ Meine", own.Name);
                // MakeRtf fills {DATUM} with today's date as dd.MM.yyyy and {NAME} with the user
                // name.
                Assert.Contains("Datum: " + DateTime.Now.ToString("dd.MM.yyyy") + " von " + Environment.UserName, RtfReader.Parse(own.MakeRtf()).AllParas().First().PlainText);
                TestApp.WhenShown<TemplateDialog>(d =>
                {
                    // Index 7 is the first entry after the seven built-ins, here the own template.
                    TestApp.All(d).OfType<ListBox>().Single().SelectedIndex = 7;
                    TestApp.Press(d, "Vorlage löschen");
                    TestApp.Press(d, "Abbrechen");
                });
                f.NewFromTemplate();
                Assert.Empty(Templates.CustomTemplates());
            }
            finally { TestApp.Close(f); }
        }
    }
}
