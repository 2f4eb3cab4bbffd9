/*
 * Starts the program and picks one of three paths: uninstall when given --uninstall, copy itself
 * into the per-user install folder and relaunch from there, or unpack the WebView2 libraries and
 * open the main window. The site choice is made first and written to window.txt under Home, a file
 * MainForm later reads and rewrites. The AssemblyResolve hook must be registered before any
 * WebView2 type is touched, and ExtractBin must run before Run so the hook finds the DLLs in
 * BinDir. Install writes shortcuts and an uninstall registry entry that relaunches the installed
 * exe with --uninstall, which Uninstall reverses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// One EXE for Windows: WebView2 app + installer/uninstaller + portable mode.
namespace MomentumDesktop {
    static class Program {
        public const string AppName = "Momentum";
        public const string Version = "1.1.0";
        public const string Publisher = "CalvaDex";
        // The sites this app will load.
        public const string OldSite = "https://momentum-android.zalrizo1.workers.dev/";
        public const string NewSite = "https://momentum.calvadex.com/";
        /// <summary>
        /// Set once in Main from ChooseSite; the offline page and the uninstall entry's info
        /// address read it afterwards.
        /// </summary>
        public static string Site = NewSite;
        /// <summary>
        /// Turns on DevTools in MainForm and lets Ours accept plain http and loopback hosts.
        /// </summary>
        public static bool Dev;
        /// <summary>
        /// The first address MainForm navigates to; Main makes it equal to Site, or to the address
        /// given after --dev.
        /// </summary>
        public static string StartUrl;

        static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string Home = Path.Combine(Local, "Momentum");
        /// <summary>
        /// The folder name includes Version, so each release unpacks its DLLs into its own folder
        /// and two releases don't write the same files.
        /// </summary>
        public static readonly string BinDir = Path.Combine(Home, "bin", Version);
        public static readonly string InstallDir = Path.Combine(Local, "Programs", "Momentum");
        public static readonly string InstalledExe = Path.Combine(InstallDir, "Momentum.exe");
        /// <summary>
        /// Lives under HKEY_CURRENT_USER, so registering the uninstaller needs no administrator
        /// rights.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Momentum";

        [STAThread]
        static int Main(string[] args) {
            // Registered before anything else so the first WebView2 load, inside MainForm, can be
            // served from BinDir.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                Site = ChooseSite();
                StartUrl = Site;
                // --dev turns on dev mode; an address right after it is opened instead of Site.
                int d = Array.IndexOf(args, "--dev");
                if (d >= 0) { Dev = true; if (d + 1 < args.Length && !args[d + 1].StartsWith("--")) StartUrl = args[d + 1]; }
                // Handled before install and extraction, so the uninstaller never copies itself
                // again.
                if (args.Contains("--uninstall")) { Uninstall(); return 0; }
                // If Install fails it returns false, and this copy falls through and runs in
                // place, like a portable one.
                if (!args.Contains("--portable") && !IsInstalledCopy() && Install()) {
                    // The new one starts the installed copy and this window goes away immediately.
                    Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true, WorkingDirectory = InstallDir });
                    return 0;
                }
                // Must come before Run so the WebView2 files exist when MainForm first needs them.
                ExtractBin();
                Run();
                return 0;
            } catch (Exception e) {
                MessageBox.Show("Momentum couldn't start.\n\n" + e.Message, AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // JIT reads references only on our first call, so a WebView2-free branch
        // can never fail just because this machine lacks the component.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run() {
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Path of the running exe, used both as the copy source and for the installed-copy check.
        /// </summary>
        static string SelfPath { get { return Application.ExecutablePath; } }

        /// <summary>
        /// Full paths compared without case, as Windows paths are; launching from the shortcut
        /// gives true.
        /// </summary>
        static bool IsInstalledCopy() {
            return string.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(InstalledExe),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // The WebView2 DLLs ship as embedded resources and are unpacked into BinDir,
        // where Resolve and the loader find them.
        static void ExtractBin() {
            Directory.CreateDirectory(BinDir);
            Assembly a = Assembly.GetExecutingAssembly();
            // Only resources with the bin. prefix are unpacked, prefix removed:
            // bin.Microsoft.Web.WebView2.Core.dll becomes BinDir\Microsoft.Web.WebView2.Core.dll.
            foreach (string n in a.GetManifestResourceNames().Where(n => n.StartsWith("bin."))) {
                string dest = Path.Combine(BinDir, n.Substring(4));
                using (Stream s = a.GetManifestResourceStream(n)) {
                    // A file of the same length counts as already unpacked, so later launches skip
                    // the write; a different length gets overwritten.
                    if (File.Exists(dest) && new FileInfo(dest).Length == s.Length) continue;
                    try { using (var f = File.Create(dest)) s.CopyTo(f); }
                    catch (IOException) { /* another copy may hold it open right now */ }
                }
            }
        }

        /// <summary>
        /// Answers only for WebView2 assemblies, by simple name with version ignored; null lets
        /// normal resolution carry on or fail.
        /// </summary>
        static Assembly Resolve(object sender, ResolveEventArgs e) {
            string name = new AssemblyName(e.Name).Name;
            if (!name.StartsWith("Microsoft.Web.WebView2")) return null;
            string f = Path.Combine(BinDir, name + ".dll");
            return File.Exists(f) ? Assembly.LoadFrom(f) : null;
        }

        // A remembered choice wins; otherwise an existing user data folder keeps the old site
        // and a fresh install starts on the new one, and the pick is written down.
        static string ChooseSite() {
            // Same file MainForm uses for window size and zoom.
            string cfg = Path.Combine(Home, "window.txt");
            try {
                // The first site= line naming exactly one of the two known sites wins; any other
                // value is ignored.
                if (File.Exists(cfg)) foreach (var line in File.ReadAllLines(cfg))
                    if (line.StartsWith("site=")) { var s = line.Substring(5).Trim();
                        if (s == OldSite || s == NewSite) return s; }
            } catch { }
            // The Data folder is the WebView2 profile MainForm creates, and browser storage is
            // kept per origin, so staying on the old address keeps access to what the page stored
            // there.
            string pick = Directory.Exists(Path.Combine(Home, "Data")) ? OldSite : NewSite;
            // Appends rather than replaces; MainForm loads every key from this file and writes
            // them all back on close, so the site= line persists.
            try { Directory.CreateDirectory(Home); File.AppendAllLines(cfg, new[] { "site=" + pick }); } catch { }
            return pick;
        }

        // --- installer / uninstaller ---

        static bool Install() {
            try {
                Directory.CreateDirectory(InstallDir);
                // Overwrites any older installed exe; an IOException here typically means the
                // target is in use.
                try { File.Copy(SelfPath, InstalledExe, true); }
                catch (IOException) {
                    // Running from the install folder already means this is the one; otherwise
                    // the older installed exe is in use and this newer copy runs in place.
                    if (!IsInstalledCopy()) throw;
                }
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Momentum.lnk"), InstalledExe);
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Momentum.lnk"), InstalledExe);
                // Creates the key if missing, otherwise updates its values in place.
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                    k.SetValue("DisplayName", AppName);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", Publisher);
                    k.SetValue("DisplayIcon", InstalledExe + ",0");
                    k.SetValue("InstallLocation", InstallDir);
                    // Quoted so a path with spaces works; --uninstall is what Main checks for.
                    k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
                    k.SetValue("URLInfoAbout", Site);
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    // Size in kilobytes, at least 1: a 5,242,880-byte exe gives 5120.
                    k.SetValue("EstimatedSize",
                        (int)Math.Max(1, new FileInfo(InstalledExe).Length / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                }
                // Any throw above returns false, so Main runs this copy instead of relaunching.
                return File.Exists(InstalledExe);
            } catch { return false; }
        }

        static void Shortcut(string lnk, string target) {
            try {
                // WScript.Shell is reached through late binding, so no COM interop assembly is
                // referenced.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type st = s.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { Path.GetDirectoryName(target) });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { "Momentum: video, beats and DJ" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            } catch { /* a missing shortcut is cosmetic */ }
        }

        static void Uninstall() {
            if (MessageBox.Show("Remove Momentum from this PC?", AppName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Asked only after the first question was answered Yes.
            bool alsoData = MessageBox.Show(
                "Also delete the projects and settings Momentum saved on this PC?\n\n" +
                "Choose No to keep them in case you install Momentum again. Projects backed up to your account are safe either way.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            // The same two shortcut paths Install creates.
            foreach (var lnk in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Momentum.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Momentum.lnk")})
                try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
            // false means a missing key is not an error.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            // This exe is running from the folder, so after exit cmd.exe removes folder and data.
            // Started after the last dialog so the delay outlives the process; hidden, so no
            // console window ever appears.
            string cmd = "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\"";
            // Choosing No removes only Home\bin, keeping the Data profile and window.txt, so a
            // reinstall opens the same site with the same stored projects.
            if (alsoData) cmd += " & rmdir /s /q \"" + Home + "\"";
            else cmd += " & rmdir /s /q \"" + Path.Combine(Home, "bin") + "\"";
            MessageBox.Show("Momentum was removed.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            try {
                Process.Start(new ProcessStartInfo("cmd.exe", cmd) {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            } catch { }
        }
    }
}
