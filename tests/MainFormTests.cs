/*
 * Each test drives a MainForm or a MainForm static method and checks the outcome. Windows are
 * built on the shared UI thread through Win. Page and user actions go in as lines passed to the
 * stub's Command, and the tests read what happened from the captured console log, from the form's
 * properties, or from window.txt. The constructor resets Home first, so each test starts from the
 * same empty state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MomentumDesktop;
using Xunit;

namespace Tests {
    public class MainFormTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every one: no Data
        /// folder, no install, and a window.txt with no lines.
        /// </summary>
        public MainFormTests() { H.Reset(); }

        /// <summary>
        /// The log holds everything printed since the last clear. Win's constructor clears it, so a
        /// match can only come from the current window onward.
        /// </summary>
        static string Log { get { return H.Out.ToString(); } }

        /// <summary>
        /// Ours is reached by reflection; H.Call rethrows the method's own exception rather than
        /// the reflection wrapper.
        /// </summary>
        static bool Ours(string u) { return (bool)H.Call(typeof(MainForm), null, "Ours", u); }

        [Fact]
        public void WindowReopensWhereItWasAndSavesEveryKey() {
            // The window should open exactly at the saved x, y, w and h, because these bounds lie
            // on screen.
            H.Reset("site=" + Program.OldSite, "x=100", "y=80", "w=1000", "h=700", "max=0");
            using (var w = new Win()) {
                Assert.Equal(new Rectangle(100, 80, 1000, 700), w.On(() => w.Form.Bounds));
                // The close in Win.Dispose, at the end of this block, saves these new bounds.
                w.On(() => w.Form.Bounds = new Rectangle(120, 90, 1010, 710));
            }
            var saved = File.ReadAllLines(Path.Combine(Program.Home, "window.txt"));
            // The saved file also gains a zoom line that this test never wrote, so it is left out.
            // Every other key must come back with its new value and in its original order.
            Assert.Equal(new[] { "site=" + Program.OldSite, "x=120", "y=90", "w=1010", "h=710", "max=0" }, saved.Where(l => !l.StartsWith("zoom=")));
        }

        [Fact]
        public void BoundsOffEveryScreenGiveTheCentredDefaultMaximized() {
            // A window at 9000,9000 is off every working area. For a 1920×1040 area at 0,0, the
            // expected bounds are 192,104,1536,832, with the window maximized.
            H.Reset("x=9000", "y=9000", "w=1000", "h=700");
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Not shown: with no window manager here, a shown window never reports Maximized.
            var f = H.On(() => new MainForm());
            Assert.Equal(FormWindowState.Maximized, f.WindowState);
            Assert.Equal(new Rectangle(wa.X + wa.Width / 10, wa.Y + wa.Height / 10, wa.Width * 8 / 10, wa.Height * 8 / 10), f.Bounds);
            // This form was never shown, so Win does not close it; it is disposed on the UI thread
            // that created it.
            H.On(() => { f.Dispose(); return 0; });
        }

        [Fact]
        public void MissingRuntimeOffersTheDownloadAndCloses() {
            // With this folder missing, the stub finds no runtime. The variable is cleared
            // afterwards because it is process-wide and every other test needs a runtime.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent");
            try {
                // The clicker is started before the window because the question is modal and
                // blocks. It polls every 200 ms for up to about 20 s per button.
                H.Answer("Yes");
                // No page ever loads in this case, so Win is told not to wait for one.
                using (var w = new Win(false)) H.Until(() => !w.Open, "window closes");
                Assert.DoesNotContain("loaded", Log);
            } finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        }

        [Fact]
        public void BrowserStartsWithProfileAgentBridgeAndSettings() {
            using (var w = new Win()) {
                Assert.True(Directory.Exists(Path.Combine(Program.Home, "Data")));
                Assert.Contains("args --autoplay-policy=no-user-gesture-required", Log);
                // The bridge script must be registered before the first page finishes loading.
                Assert.True(Log.IndexOf("script added") < Log.IndexOf("loaded"));
                // The test server echoes the request's agent into its page, so this line shows the
                // stub's default agent with the app's suffix appended.
                Assert.Contains("agent Mozilla/5.0 (X11; Linux x86_64) StandIn/1.0 MomentumDesktop/1.1.0", Log);
                var st = w.On(() => w.Web.CoreWebView2.Settings);
                Assert.False(st.IsStatusBarEnabled);
                Assert.True(st.IsZoomControlEnabled);
                Assert.True(st.AreDevToolsEnabled);
                Assert.Equal(H.Server, w.On(() => w.Web.CoreWebView2.Source));
            }
        }

        [Fact]
        public void OnlyOurSitesCountAndLoopbackOnlyInDevMode() {
            // Only the exact host over https counts here: a subdomain, plain http and a loopback
            // address all fail outside dev mode.
            Assert.True(Ours(Program.OldSite + "app"));
            Assert.False(Ours("https://x.momentum.calvadex.com/"));
            Assert.False(Ours("http://momentum.calvadex.com/"));
            Assert.False(Ours("https://127.0.0.1/"));
            Program.Dev = true;
            try {
                Assert.True(Ours("http://localhost:1/"));
                Assert.False(Ours("http://127.0.0.2/"));
            } finally { Program.Dev = false; }
        }

        [Fact]
        public void ForeignPagesLeaveTheWindowAndOtherSchemesAreCancelled() {
            using (var w = new Win()) {
                w.Do("go http://127.0.0.2:9/");
                w.Do("go file:///etc/passwd");
                w.Do("popup http://127.0.0.2:9/pop");
                // Command runs each line to its end on the UI thread, and cancellations are logged
                // at once. So once the data: page has loaded, the lines before it are already in
                // the log.
                w.Do("go data:text/html,<p>kept</p>");
                H.Until(() => Log.Contains("loaded data:text/html"), "data: stays");
                Assert.Contains("cancelled http://127.0.0.2:9/", Log);
                Assert.Contains("cancelled file:///etc/passwd", Log);
                Assert.Contains("popup http://127.0.0.2:9/pop handled", Log);
                // A cancelled foreign page must not bring up the offline page.
                Assert.DoesNotContain("Can't reach", Log);
            }
        }

        [Fact]
        public void FailedLoadOfOurSiteShowsTheOfflinePage() {
            using (var w = new Win()) {
                // FreePort hands back a port that was just released, so nothing listens there and
                // the fetch fails with a connection error.
                w.Do("go http://127.0.0.1:" + H.FreePort() + "/");
                // The offline page shows up as a load of about:blank, that is, content given as a
                // string rather than fetched.
                H.Until(() => Log.Contains("loaded about:blank: 📡 Can't reach Momentum"), "offline page");
            }
            // Offline is a private static property; its retry link must point at the current site.
            Assert.Contains("location.href='" + Program.Site + "'", (string)typeof(MainForm).GetProperty("Offline",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void PermissionsFollowTheListAndForeignPagesAreDenied() {
            using (var w = new Win()) {
                foreach (var k in new[] { "Camera", "Autoplay", "Geolocation" }) w.Do("permission " + k);
                // The trailing newline makes the state the last word of the line. Camera is left
                // at Default, Autoplay is allowed and Geolocation is denied.
                Assert.Contains("permission Camera Default\n", Log);
                Assert.Contains("permission Autoplay Allow\n", Log);
                Assert.Contains("permission Geolocation Deny\n", Log);
                w.Do("go data:text/html,x");
                // The log is cleared so that the earlier permission lines cannot satisfy the next
                // check.
                H.Out.GetStringBuilder().Clear();
                w.Do("permission Microphone");
                // Once the window shows a foreign page, even a kind that would otherwise be
                // answered is denied.
                Assert.Contains("permission Microphone Deny\n", Log);
            }
        }

        [Fact]
        public void DownloadsAskWhereToSaveAndThePageHearsTheResult() {
            string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // A .wav file is offered the Music folder, so that folder must exist before the save
            // dialog opens.
            Directory.CreateDirectory(music);
            using (var w = new Win()) {
                H.Answer("Save");
                // The test server answers /song.wav with the body RIFF-sound, which should end up
                // in the saved file.
                w.Do("download " + H.Server + "song.wav");
                string path = Path.Combine(music, "song.wav");
                H.Until(() => Log.Contains("page hears saved:" + path), "saved");
                Assert.Equal("RIFF-sound", File.ReadAllText(path));
                H.Answer("Save");
                // Nothing listens on this port, so the download is interrupted and the page should
                // hear savefail with the chosen path.
                w.Do("download http://127.0.0.1:" + H.FreePort() + "/lost.wav");
                H.Until(() => Log.Contains("page hears savefail:" + Path.Combine(music, "lost.wav")), "save failed");
                // Cancelling the save dialog should cancel the download itself.
                H.Answer("Cancel");
                w.Do("download " + H.Server + "song.wav");
                H.Until(() => Log.Contains("download cancelled"), "cancelled");
            }
        }

        [Fact]
        public void SaveFoldersFollowTheFileType() {
            Func<string, string> f = e => (string)H.Call(typeof(MainForm), null, "FolderFor", e);
            // The extension is matched without regard to case. An unknown extension or null falls
            // back to Documents.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), f(".MP3"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), f(".webm"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), f(".jpg"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), f(".zip"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), f(null));
        }

        [Fact]
        public void FullScreenDropsTheBorderAndRestoresIt() {
            H.Reset("max=0");
            using (var w = new Win()) {
                w.Do("fullscreen on");
                // The repeated on checks that off still restores the border and window state seen
                // before the first one.
                w.Do("fullscreen on");
                Assert.Equal(FormBorderStyle.None, w.On(() => w.Form.FormBorderStyle));
                w.Do("fullscreen off");
                Assert.Equal(FormBorderStyle.Sizable, w.On(() => w.Form.FormBorderStyle));
                Assert.Equal(FormWindowState.Normal, w.On(() => w.Form.WindowState));
                // A message from the page can also enter full screen, and it removes the border
                // again.
                w.Do("post fullscreen");
                Assert.Equal(FormBorderStyle.None, w.On(() => w.Form.FormBorderStyle));
            }
        }

        [Fact]
        public void BridgeAnswersOurPageOnlyAndClampsZoom() {
            using (var w = new Win()) {
                w.Do("post hello");
                // The bridge answers hello with the app version.
                Assert.Contains("page hears hello:1.1.0", Log);
                w.Do("post zoom:9");
                // Zoom requests are clamped to the range 0.5–3, and a value that isn't a number
                // leaves the zoom unchanged. The result is stored in cfg with two decimals.
                Assert.Equal(3.0, w.On(() => w.Web.ZoomFactor));
                w.Do("post zoom:0.1");
                Assert.Equal(0.5, w.On(() => w.Web.ZoomFactor));
                w.Do("post zoom:big");
                Assert.Equal(0.5, w.On(() => w.Web.ZoomFactor));
                Assert.Equal("0.50", w.Cfg["zoom"]);
                w.Do("go data:text/html,x");
                H.Out.GetStringBuilder().Clear();
                // Once a foreign page is loaded, messages go unanswered and zoom requests are
                // ignored.
                w.Do("post hello");
                w.Do("post zoom:2");
                Assert.DoesNotContain("page hears", Log);
                Assert.Equal(0.5, w.On(() => w.Web.ZoomFactor));
            }
        }

        [Fact]
        public void ZoomComesFromWindowTxtElseFromTheScreenHeight() {
            H.Reset("zoom=1.25");
            // A stored zoom inside the allowed range is used as it is.
            using (var w = new Win()) Assert.Equal(1.25, w.On(() => w.Web.ZoomFactor));
            H.Reset("zoom=4");
            double h = Screen.PrimaryScreen.WorkingArea.Height;
            // A stored 4 is rejected, not clamped, so zoom falls back to the screen height. For
            // example, height 1040 gives 1040/1080·0.9 ≈ 0.867, which rounds to 0.85 in steps of
            // 0.05 and is raised to 1.0; height 2160 gives 1.8, which is capped at 1.5.
            using (var w = new Win()) Assert.Equal(Math.Max(1.0, Math.Min(1.5, Math.Round(h / 1080 * 0.9 * 20) / 20)), w.On(() => w.Web.ZoomFactor));
        }

        [Fact]
        public void TitleStaysMomentum() {
            using (var w = new Win()) {
                w.On(() => w.Form.Text = "changed");
                // The test server's page has its own title, so loading it raises
                // DocumentTitleChanged, and the form's caption must return to the fixed app name.
                w.Do("go " + H.Server + "next");
                H.Until(() => w.On(() => w.Form.Text) == "Momentum", "title back");
            }
        }
    }
}
