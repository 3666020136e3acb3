/*
 * Tests the update check against a local HTTP listener that answers every request with one
 * settable JSON body and records the requested path. Each Server saves its own address as the
 * release server in the stored settings, so tests call TestApp.Profile first and create the server
 * before the updater or the form reads the settings. The cases cover a newer release with assets;
 * same, older or nonsense answers; an unreachable server; and the form's check, which records its
 * time, stays silent for an ignored version and reports the result when asked.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dornelia;
using Xunit;

namespace Dil.Tests
{
    /// <summary>The update check against a release server on 127.0.0.1.</summary>
    public class UpdateTests
    {
        /// <summary>Serves one answer for every request; the settings point the updater at it.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Public so a test can change the answer between requests; each request reads it
            /// again.
            /// </summary>
            public string Body;
            /// <summary>
            /// The path of the latest request, written by the serving thread.
            /// </summary>
            public string Path;

            public Server(string body)
            {
                Body = body;
                // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped
                // right away so HttpListener can take that port number.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // A background thread, so a blocked GetContext does not keep the test process
                // alive.
                new Thread(Serve) { IsBackground = true }.Start();
                Settings s = Settings.Load();
                s.ReleaseServer = "http://127.0.0.1:" + port;
                s.Save();
            }

            void Serve()
            {
                try
                {
                    // GetContext blocks until a request arrives. Once Dispose closes the listener
                    // it throws, and the empty catch ends the thread quietly.
                    while (listener.IsListening)
                    {
                        HttpListenerContext c = listener.GetContext();
                        Path = c.Request.Url.AbsolutePath;
                        byte[] b = Encoding.UTF8.GetBytes(Body);
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }

            public void Dispose() { listener.Close(); }
        }

        const string Newer = "{\"tag_name\":\"v9.0\",\"html_url\":\"https://example.invalid/r/v9.0\",\"assets\":["
            + "{\"name\":\"Dil-Setup.exe\",\"browser_download_url\":\"https://example.invalid/d/Dil-Setup.exe\"}]}";

        [Fact]
        public void NewerReleaseIsReturnedWithItsAssets()
        {
            TestApp.Profile();
            using (var srv = new Server(Newer))
            {
                // Result blocks the test until the async check completes. The asserted path shows
                // how the two arguments are built into the request URL.
                ReleaseInfo r = Updater.WaitForUpdateAsync("zalmetec", "dil").Result;
                Assert.Equal("/repos/zalmetec/dil/releases/latest", srv.Path);
                Assert.Equal("v9.0", r.TagName);
                Assert.Equal("https://example.invalid/r/v9.0", r.HtmlUrl);
                Assert.Equal("https://example.invalid/d/Dil-Setup.exe", r.GetAssetUrl("Dil-Setup.exe"));
                // Asset lookup needs the exact name, so a near miss gives null.
                Assert.Null(r.GetAssetUrl("DilSetup.exe"));
            }
        }

        /// <summary>
        /// Cases: a tag equal to the installed 2.3, an older tag, a tag that is not a version, a
        /// JSON array, and text that is not JSON. Each must yield null.
        /// </summary>
        [Theory]
        [InlineData("{\"tag_name\":\"v2.3\"}")]
        [InlineData("{\"tag_name\":\"2.2.9\"}")]
        [InlineData("{\"tag_name\":\"neueste\"}")]
        [InlineData("[1,2]")]
        [InlineData("kein json")]
        public void SameOlderOrNonsenseGivesNoUpdate(string body)
        {
            TestApp.Profile();
            using (new Server(body))
                Assert.Null(Updater.WaitForUpdateAsync("zalmetec", "dil").Result);
        }

        [Fact]
        public void UnreachableServerGivesNoUpdate()
        {
            TestApp.Profile();
            // The server is created and then disposed at once, so the settings point at a port
            // where nothing is listening.
            new Server(Newer).Dispose();
            Assert.Null(Updater.WaitForUpdateAsync("zalmetec", "dil").Result);
        }

        [Fact]
        public void CheckRecordsItsTimeAndSkipsTheDeclinedVersion()
        {
            TestApp.Profile();
            using (var srv = new Server(Newer))
            {
                MainForm f = TestApp.Start(fresh: false);
                try
                {
                    // Because v9.0 is ignored, the automatic check logs nothing although the
                    // server offers it. Until polls until the form has stored LastUpdateCheck.
                    f.S.IgnoredUpdate = "v9.0";
                    f.CheckUpdates(false);
                    Assert.True(TestApp.Until(() => f.S.LastUpdateCheck.Length > 0));
                    Assert.Empty(Msg.Log);
                    // The stored check time must parse with DateTime.Parse and be less than a
                    // minute old.
                    Assert.True(DateTime.Now - DateTime.Parse(Settings.Load().LastUpdateCheck) < TimeSpan.FromMinutes(1));

                    // A manual check still reports the ignored version. The queued No declines the
                    // offer.
                    Msg.TestAnswer = System.Windows.Forms.DialogResult.No;
                    f.CheckUpdates(true);
                    Assert.True(TestApp.Until(() => Msg.Log.Count > 0));
                    Assert.Equal("Eine neue Version ist da: v9.0 (installiert: 2.3)", Msg.Log[0]);

                    // The next request now gets the installed version, so the manual check reports
                    // that the newest version is already installed.
                    srv.Body = "{\"tag_name\":\"v2.3\"}";
                    f.CheckUpdates(true);
                    Assert.True(TestApp.Until(() => Msg.Log.Count > 1));
                    Assert.Equal("Du hast bereits die neueste Version.", Msg.Log[1]);
                }
                finally { TestApp.Close(f); }
            }
        }
    }
}
