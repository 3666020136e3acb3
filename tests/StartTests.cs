using System.IO;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensWithWelcomeDocumentAndItsOutline()
        {
            MainForm f = TestApp.Start();
            try
            {
                Assert.Equal(1, f.tabs.TabCount);
                Assert.Equal(Path.Combine(AppPaths.Docs, "Willkommen.dornelia"), f.cur.Path);
                f.RefreshOutline();
                Assert.Equal("Willkommen bei Dil!", f.outlineList.Items[0].ToString());
                Assert.Equal(5, f.outlineList.Items.Count);
            }
            finally { TestApp.Close(f); }
        }
    }
}
