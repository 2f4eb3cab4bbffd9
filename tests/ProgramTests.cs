/*
 * These tests check the start-up and install logic in Program. Most call its private static
 * methods by reflection; some launch the built exe under mono with the run's own HOME and read its
 * console output. The uninstall entry lives under a per-user registry key, and tests that create
 * it or start copies delete or kill them in finally blocks. Uninstall removes Home's bin folder,
 * so those tests extract the browser libraries again afterwards for the tests that follow.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using MomentumDesktop;
using Xunit;

namespace Tests {
    public class ProgramTests {
        public ProgramTests() { H.Reset(); }

        /// <summary>
        /// Home is fixed for the whole run, so this path is computed once.
        /// </summary>
        static readonly string Cfg = Path.Combine(Program.Home, "window.txt");
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Momentum";

        static string Choose() { return (string)H.Call(typeof(Program), null, "ChooseSite"); }

        [Fact]
        public void SiteChoiceIsRememberedElseFollowsTheDataFolder() {
            // With no window.txt and no Data folder, the new site is chosen and saved as the only
            // line.
            File.Delete(Cfg);
            Assert.Equal(Program.NewSite, Choose());
            Assert.Equal(new[] { "site=" + Program.NewSite }, File.ReadAllLines(Cfg));
            Directory.CreateDirectory(Path.Combine(Program.Home, "Data"));
            // Once saved, that choice holds even though a Data folder now exists.
            Assert.Equal(Program.NewSite, Choose());
            File.WriteAllLines(Cfg, new[] { "zoom=1.00", "site=https://elsewhere.invalid/" });
            // A site value that isn't recognised counts as no choice. With Data present, the old
            // site is picked and appended as a third line, after the two lines already there.
            Assert.Equal(Program.OldSite, Choose());
            Assert.Equal("site=" + Program.OldSite, File.ReadAllLines(Cfg)[2]);
        }

        static Process[] Copies() {
            // This reads /proc, so it works only on Linux. A process that exits during the scan
            // throws IOException and is skipped.
            return Process.GetProcesses().Where(p => {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Program.InstalledExe); }
                catch (IOException) { return false; }
            }).ToArray();
        }

        [Fact]
        public void FirstLaunchInstallsAndStartsTheInstalledCopy() {
            // No browser runtime for the relaunched copy, so it stops at its question, off the network.
            using (var p = H.Start("", "/nonexistent")) Assert.True(p.WaitForExit(30000) && p.ExitCode == 0);
            // The first process exits with 0 after copying itself byte for byte to the install
            // path.
            try {
                Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(H).Assembly.Location), "App.exe")),
                    File.ReadAllBytes(Program.InstalledExe));
                H.Until(() => Copies().Length > 0, "installed copy runs");
                using (var k = Registry.CurrentUser.OpenSubKey(Key)) {
                    Assert.Equal("Momentum", k.GetValue("DisplayName"));
                    Assert.Equal("1.1.0", k.GetValue("DisplayVersion"));
                    Assert.Equal("CalvaDex", k.GetValue("Publisher"));
                    Assert.Equal(Program.InstallDir, k.GetValue("InstallLocation"));
                    Assert.Equal("\"" + Program.InstalledExe + "\" --uninstall", k.GetValue("UninstallString"));
                    Assert.Equal(Program.NewSite, k.GetValue("URLInfoAbout"));
                    // The size is in KiB, rounded down by integer division.
                    Assert.Equal((int)(new FileInfo(Program.InstalledExe).Length / 1024), k.GetValue("EstimatedSize"));
                }
            } finally {
                // The relaunched copy and the registry key outlive the test, so both are removed
                // even when an assert fails.
                foreach (var p in Copies()) p.Kill();
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }

        [Fact]
        public void InstallFailsWhenTheFolderCannotBeMadeOrTheOldExeIsInUse() {
            Directory.CreateDirectory(Path.GetDirectoryName(Program.InstallDir));
            // A file sitting where the install folder should be stops the folder from being made,
            // so Install reports false.
            File.WriteAllText(Program.InstallDir, "in the way");
            try { Assert.False((bool)H.Call(typeof(Program), null, "Install")); }
            finally { File.Delete(Program.InstallDir); }
            // A running older copy holds its exe open, so this copy must run in place.
            Installed();
            try {
                // An open handle on the old exe blocks replacing it, so Install must again report
                // false.
                using (new FileStream(Program.InstalledExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Assert.False((bool)H.Call(typeof(Program), null, "Install"));
            } finally { Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
        }

        [Fact]
        public void PortableRunsInPlaceAndRevealsExistingFiles() {
            H.Reset("max=0");
            string file = Path.Combine(Program.Home, "take one.wav");
            File.WriteAllText(file, "x");
            using (var p = H.Start("--portable --dev " + H.Server))
            using (new Timer(_ => p.Kill(), null, 30000, Timeout.Infinite)) {
                string all = "", line;
                // The page answers only once it has loaded, as it would in the real window.
                while (!all.Contains("loaded") && (line = p.StandardOutput.ReadLine()) != null) all += line + "\n";
                foreach (var l in new[] { "post hello", "post reveal:" + file + ".missing", "post reveal:" + file })
                    p.StandardInput.WriteLine(l);
                while (!all.Contains("explorer.exe stand-in") && (line = p.StandardOutput.ReadLine()) != null) all += line + "\n";
                p.Kill();
                Assert.Contains("loaded " + H.Server, all);
                Assert.Contains("page hears hello:1.1.0", all);
                Assert.Contains("explorer.exe stand-in: /select," + file + "\n", all);
                Assert.DoesNotContain("/select," + file + ".missing", all);
            }
            // A portable run must leave no install folder behind.
            Assert.False(Directory.Exists(Program.InstallDir));
        }

        /// <summary>
        /// Fakes an earlier install: a placeholder exe, a Data folder, and a registry key holding
        /// only DisplayName.
        /// </summary>
        static void Installed() {
            Directory.CreateDirectory(Program.InstallDir);
            File.WriteAllText(Program.InstalledExe, "exe");
            Directory.CreateDirectory(Path.Combine(Program.Home, "Data"));
            using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("DisplayName", "Momentum");
        }

        [Fact]
        public void UninstallKeepsDataUnlessAskedAndNoChangesNothing() {
            H.Reset("site=" + Program.OldSite);
            Installed();
            // Answering No to the first question must change nothing.
            H.Answer("No");
            H.Call(typeof(Program), null, "Uninstall");
            Assert.True(File.Exists(Program.InstalledExe));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Key));

            // The folder outlasts a last dialog left open, as the running exe would lock it.
            var un = Task.Run(() => H.Call(typeof(Program), null, "Uninstall"));
            // Yes confirms the uninstall and No keeps the data. The last dialog then stays open
            // for 5 s, and the install folder must still exist during that time.
            H.Answer("Yes", "No");
            Thread.Sleep(5000);
            Assert.True(Directory.Exists(Program.InstallDir));
            H.Answer("OK");
            un.Wait();
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
            // Removal finishes after the OK click, so it is polled rather than checked once.
            H.Until(() => !Directory.Exists(Program.InstallDir) && !Directory.Exists(Path.Combine(Program.Home, "bin")), "install folder and bin removed");
            Assert.True(Directory.Exists(Path.Combine(Program.Home, "Data")));
            Assert.True(File.Exists(Cfg));
            // Uninstall also removed Home's bin folder, so the browser libraries are extracted
            // again for later tests.
            H.Call(typeof(Program), null, "ExtractBin");
        }

        [Fact]
        public void UninstallWithDataRemovesHome() {
            Installed();
            // Answering Yes to keeping nothing removes all of Home, data included.
            H.Answer("Yes", "Yes", "OK");
            H.Call(typeof(Program), null, "Uninstall");
            H.Until(() => !Directory.Exists(Program.InstallDir) && !Directory.Exists(Program.Home), "install folder and Home removed");
            H.Call(typeof(Program), null, "ExtractBin");
        }

        [Fact]
        public void BrowserLibrariesComeFromBinDirAndAreNotRewritten() {
            string dll = Path.Combine(Program.BinDir, "Microsoft.Web.WebView2.Core.dll");
            // The browser assembly must have been loaded from BinDir through the program's resolve
            // hook.
            Assert.Equal(dll, typeof(CoreWebView2).Assembly.Location);
            var t = File.GetLastWriteTimeUtc(dll);
            // Waiting just over a second makes any rewrite visible even on file systems with
            // one-second timestamps.
            Thread.Sleep(1100);
            H.Call(typeof(Program), null, "ExtractBin");
            Assert.Equal(t, File.GetLastWriteTimeUtc(dll));
        }

        [Fact]
        public void StartFailureSaysSoAndExitsOne() {
            string bin = Path.Combine(Program.Home, "bin");
            Directory.Delete(bin, true);
            // A plain file in place of bin makes extraction fail, so Main should show a dialog and
            // return 1.
            File.WriteAllText(bin, "not a folder");
            H.Answer("OK");
            try { Assert.Equal(1, H.Call(typeof(Program), null, "Main", new object[] { new[] { "--portable" } })); }
            finally { File.Delete(bin); H.Call(typeof(Program), null, "ExtractBin"); }
        }
    }
}
