/*
 * Hosts the web app in a WebView2 control and wires the desktop behaviour around it. The
 * constructor loads window.txt into a key/value dictionary and places the window before it is
 * shown; the Load handler then runs Init, which creates the browser with its profile in Home\Data,
 * installs the bridge script and handlers, and navigates to Program.StartUrl. Ours is the one gate
 * deciding which pages may stay in the window, receive permissions or send bridge messages. Zoom,
 * window bounds and the maximized state collect in the same dictionary and are written back
 * together on FormClosing, along with keys this form never reads, such as site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MomentumDesktop {
    // The window and browser: persistent profile under %LocalAppData%, trusted in-app permissions
    // only, downloads through a save dialog in the right folder, remembered size and zoom.
    class MainForm : Form {
        /// <summary>
        /// Used for both form and browser background, so the window looks the same before the page
        /// has painted.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(14, 15, 20);
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// Holds every key=value line from window.txt, including ones only Program reads.
        /// </summary>
        readonly Dictionary<string, string> cfg = new Dictionary<string, string>();
        readonly string cfgPath = Path.Combine(Program.Home, "window.txt");
        /// <summary>
        /// Folder of the last save, offered first in the next save dialog; kept only for this
        /// session.
        /// </summary>
        string lastDir;
        bool full;
        /// <summary>
        /// Saved by SetFull on entering full screen and restored on leaving it.
        /// </summary>
        FormBorderStyle preBorder;
        FormWindowState preState;

        /// <summary>
        /// Runs in each new document before its own scripts; the guard makes a repeat run a no-op.
        /// Helpers send op:value strings that OnMessage parses, host messages come back as
        /// momentum-desktop events, and F11 is caught in the capture phase before the page's own
        /// handlers.
        /// </summary>
        const string Bridge = @"(() => {
  if (window.MomentumDesktop) return;
  const send = m => { try { window.chrome.webview.postMessage(String(m)); } catch (e) {} };
  window.MomentumDesktop = { version: '" + Program.Version + @"', platform: 'windows', send,
    fullscreen: () => send('fullscreen'), zoom: v => send('zoom:' + v), reveal: p => send('reveal:' + p), open: u => send('external:' + u) };
  try { window.chrome.webview.addEventListener('message', e => window.dispatchEvent(new CustomEvent('momentum-desktop', { detail: e.data }))); } catch (e) {}
  addEventListener('keydown', e => { if (e.key === 'F11') { e.preventDefault(); send('fullscreen'); } }, true);
})();";

        /// <summary>
        /// Built on each use from Program.Site, so Try again returns to whichever site was chosen.
        /// </summary>
        static string Offline {
            get {
                return @"<!doctype html><meta charset=utf-8><title>Momentum</title>
<body style='margin:0;height:100vh;display:grid;place-items:center;background:#0e0f14;color:#eeedf5;font:15px Segoe UI,system-ui,sans-serif;text-align:center'>
<div><div style='font-size:46px'>📡</div><h2 style='margin:10px 0 6px'>Can't reach Momentum</h2>
<p style='color:#9ea2bd;margin:0 0 18px'>Check your internet, then try again.</p>
<button onclick=""location.href='" + Program.Site + @"'"" style='font:600 15px Segoe UI,sans-serif;padding:10px 22px;border:0;border-radius:10px;background:#ffb21e;color:#16171d;cursor:pointer'>Try again</button></div>";
            }
        }

        public MainForm() {
            Text = "Momentum";
            BackColor = Ink;
            MinimumSize = new Size(960, 600);
            // A missing icon resource leaves the default icon.
            try { using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico"))
                Icon = new Icon(s); } catch { }
            LoadCfg();
            PlaceWindow();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Ink;
            Controls.Add(web);
            Load += async (s, e) => await Init();
            FormClosing += (s, e) => SaveCfg();
        }

        async System.Threading.Tasks.Task Init() {
            // Points the loader at the folder ExtractBin filled; done first, before the version
            // check.
            try { CoreWebView2Environment.SetLoaderDllFolderPath(Program.BinDir); } catch { }
            string ver = null;
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null); } catch { }
            // No runtime found: offer the download page, then close the form, which ends
            // Application.Run.
            if (string.IsNullOrEmpty(ver)) {
                if (MessageBox.Show(this, "Momentum needs Microsoft Edge WebView2, a free part of Windows that's missing on this PC.\n\nOpen Microsoft's download page now?",
                        "Momentum", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close();
                return;
            }
            // Lets audio and video start without a click on the page.
            var opts = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            // A null browser folder uses the installed runtime; the profile goes in Home\Data, the
            // folder ChooseSite checks.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Home, "Data"), opts);
            await web.EnsureCoreWebView2Async(env);
            var cw = web.CoreWebView2;
            var st = cw.Settings;
            // Every request then carries MomentumDesktop/1.1.0 after the normal user agent.
            st.UserAgent = st.UserAgent + " MomentumDesktop/" + Program.Version;
            st.IsStatusBarEnabled = false;
            st.AreDevToolsEnabled = Program.Dev;
            st.IsZoomControlEnabled = true;
            cw.PermissionRequested += OnPermission;
            // Pop-ups never open a second window here; OpenExternal drops anything other than
            // http, https or mailto.
            cw.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            cw.NavigationStarting += OnNavigationStarting;
            cw.NavigationCompleted += (s, e) => {
                // The offline page replaces only failed loads of our own site; cancelled
                // navigations are left alone.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && Ours(cw.Source))
                    cw.NavigateToString(Offline);
            };
            cw.DownloadStarting += OnDownloadStarting;
            // Keeps the window in step when a page element such as a video enters or leaves full
            // screen.
            cw.ContainsFullScreenElementChanged += (s, e) => SetFull(cw.ContainsFullScreenElement);
            cw.DocumentTitleChanged += (s, e) => Text = "Momentum";
            cw.WebMessageReceived += OnMessage;
            // Registered before the first Navigate, so the first page already has the bridge.
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(Bridge);
            web.ZoomFactor = Zoom();
            // Stored with two decimals in invariant culture, e.g. 1.25, so Zoom parses it back on
            // any locale.
            web.ZoomFactorChanged += (s, e) => { cfg["zoom"] = web.ZoomFactor.ToString("0.00", CultureInfo.InvariantCulture); };
            cw.Navigate(Program.StartUrl);
        }

        // Only our own page - or the address under test in --dev mode - may use the desktop bridge,
        // hold device permissions, or open an app window by itself.
        static bool Ours(string uri) {
            if (string.IsNullOrEmpty(uri)) return false;
            Uri u;
            // Anything but https is refused unless Dev is set.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || (u.Scheme != "https" && !Program.Dev)) return false;
            string h = u.Host;
            // Exact host match, so a subdomain of either site is not accepted; the port is not
            // checked.
            return h == new Uri(Program.OldSite).Host || h == new Uri(Program.NewSite).Host || (Program.Dev && (h == "localhost" || h == "127.0.0.1"));
        }

        static void OnPermission(object sender, CoreWebView2PermissionRequestedEventArgs e) {
            if (!Ours(e.Uri)) { e.State = CoreWebView2PermissionState.Deny; return; }
            // Matches on the enum's name as text.
            switch (e.PermissionKind.ToString()) {
                // Default hands the request to WebView2's normal handling.
                case "Microphone": case "Camera": case "ClipboardRead": case "MidiSystemExclusiveMessages": case "UnknownPermission":
                    // The in-app picker is clearer than a browser dialog; the page's own OS
                    // confirmation catches anything a build still renders itself.
                    e.State = CoreWebView2PermissionState.Default; break;
                case "MultipleAutomaticDownloads": case "Autoplay":
                    e.State = CoreWebView2PermissionState.Allow; break;
                // Everything else, such as location or notifications, is refused.
                default:
                    e.State = CoreWebView2PermissionState.Deny; break;
            }
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            string u = e.Uri ?? "";
            // about:, data: and blob: pages stay in the window, covering generated pages and
            // object URLs.
            if (Ours(u) || u.StartsWith("about:") || u.StartsWith("data:") || u.StartsWith("blob:")) return;
            e.Cancel = true; // anything leaving the app opens in the real browser
            // Other schemes, such as file:, are cancelled without opening anything.
            if (u.StartsWith("http") || u.StartsWith("mailto:")) OpenExternal(u);
        }

        static void OpenExternal(string uri) {
            if (string.IsNullOrEmpty(uri)) return;
            // Only these three schemes reach the shell.
            if (!uri.StartsWith("https://") && !uri.StartsWith("http://") && !uri.StartsWith("mailto:")) return;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
        }

        // Downloads are explicit: a dialog offers the platform's usual folder for the type,
        // and the page hears "saved:<path>" or "savefail:<path>" once the file is written.
        void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
            // The deferral keeps the download waiting while the dialog is open; BeginInvoke lets
            // this handler return first, and finally completes the deferral on every path.
            var deferral = e.GetDeferral();
            BeginInvoke(new Action(() => {
                try {
                    // Only the file name of WebView2's proposed path is kept.
                    string name = Path.GetFileName(e.ResultFilePath);
                    string ext = Path.GetExtension(name);
                    using (var dlg = new SaveFileDialog()) {
                        dlg.Title = "Save from Momentum";
                        dlg.FileName = name;
                        dlg.OverwritePrompt = true;
                        dlg.InitialDirectory = lastDir ?? FolderFor(ext);
                        // For example .wav gives "WAV file|*.wav|All files|*.*".
                        dlg.Filter = string.IsNullOrEmpty(ext) ? "All files|*.*"
                            : ext.TrimStart('.').ToUpperInvariant() + " file|*" + ext + "|All files|*.*";
                        if (dlg.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                        e.ResultFilePath = dlg.FileName;
                        // Handled hides WebView2's own download UI.
                        e.Handled = true;
                        lastDir = Path.GetDirectoryName(dlg.FileName);
                        var op = e.DownloadOperation;
                        string dest = dlg.FileName;
                        op.StateChanged += (s2, e2) => {
                            if (op.State == CoreWebView2DownloadState.Completed) Post("saved:" + dest);
                            else if (op.State == CoreWebView2DownloadState.Interrupted) Post("savefail:" + dest);
                        };
                    }
                } catch { e.Handled = false; }
                finally { deferral.Complete(); }
            }));
        }

        static string FolderFor(string ext) {
            // Case-insensitive: .MP3 maps to Music; unknown or missing extensions fall back to
            // Documents.
            ext = (ext ?? "").ToLowerInvariant();
            var sf = Environment.SpecialFolder.Personal;
            if (new[] { ".mp4", ".webm", ".mov", ".gif" }.Contains(ext)) sf = Environment.SpecialFolder.MyVideos;
            else if (new[] { ".wav", ".mp3", ".m4a", ".ogg", ".mid", ".midi" }.Contains(ext)) sf = Environment.SpecialFolder.MyMusic;
            else if (new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(ext)) sf = Environment.SpecialFolder.MyPictures;
            return Environment.GetFolderPath(sf);
        }

        void Post(string msg) {
            try {
                // WebView2 must be called on the UI thread, and download events may arrive
                // elsewhere; ?. skips the call before the control is ready.
                if (InvokeRequired) BeginInvoke(new Action(() => { web.CoreWebView2?.PostWebMessageAsString(msg); }));
                else web.CoreWebView2?.PostWebMessageAsString(msg);
            } catch { }
        }

        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from other origins are ignored entirely.
            if (!Ours(e.Source)) return;
            string m;
            try { m = e.TryGetWebMessageAsString(); } catch { return; }
            if (m == null) return;
            int i = m.IndexOf(':');
            // Split at the first colon only, so reveal:C:\a.wav gives op reveal and value
            // C:\a.wav.
            string op = i < 0 ? m : m.Substring(0, i), v = i < 0 ? "" : m.Substring(i + 1);
            switch (op) {
                case "fullscreen": SetFull(!full); break;
                case "zoom":
                    double z;
                    if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        web.ZoomFactor = Math.Max(0.5, Math.Min(3.0, z));
                    break;
                case "reveal":
                    // Only an existing file is shown, selected in Explorer.
                    if (File.Exists(v)) try { Process.Start("explorer.exe", "/select,\"" + v + "\""); } catch { }
                    break;
                case "external": OpenExternal(v); break;
                // Handshake: replies with the app version; unknown ops fall through and are
                // ignored.
                case "hello": Post("hello:" + Program.Version); break;
            }
        }

        void SetFull(bool on) {
            // Returning early on no change lets both the page's full-screen element and the bridge
            // toggle call this.
            if (on == full) return;
            full = on;
            if (on) {
                preBorder = FormBorderStyle; preState = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                // Restoring first makes the maximize apply again with no border.
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            } else {
                FormBorderStyle = preBorder;
                WindowState = preState;
            }
        }

        // First launch picks a readable size for the screen's height; after that the last one wins.
        double Zoom() {
            string s;
            double v;
            if (cfg.TryGetValue("zoom", out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0.5 && v <= 3)
                return v;
            // Height in device-independent pixels: 1600 px at 96 DPI gives 1600/1080*0.9 ≈ 1.333,
            // rounded to a step of 0.05 as 1.35; 1440 px at 144 DPI gives 0.8, raised to 1.0; 2160
            // px at 96 DPI gives 1.8, capped at 1.5.
            float dpi;
            using (var g = CreateGraphics()) dpi = g.DpiY;
            double wh = Screen.FromControl(this).WorkingArea.Height / (dpi / 96.0);
            return Math.Max(1.0, Math.Min(1.5, Math.Round(wh / 1080.0 * 0.9 * 20) / 20));
        }

        void LoadCfg() {
            try {
                if (!File.Exists(cfgPath)) return;
                foreach (var line in File.ReadAllLines(cfgPath)) {
                    int i = line.IndexOf('=');
                    // Split at the first '=', so values may contain '='; a line starting with '='
                    // is skipped and a later duplicate key overwrites an earlier one.
                    if (i > 0) cfg[line.Substring(0, i)] = line.Substring(i + 1);
                }
            } catch { }
        }

        void SaveCfg() {
            try {
                // While maximized or full screen, RestoreBounds gives the normal size to reopen
                // with.
                Rectangle b = (WindowState == FormWindowState.Normal && !full) ? Bounds : RestoreBounds;
                cfg["x"] = b.X.ToString(CultureInfo.InvariantCulture);
                cfg["y"] = b.Y.ToString(CultureInfo.InvariantCulture);
                cfg["w"] = b.Width.ToString(CultureInfo.InvariantCulture);
                cfg["h"] = b.Height.ToString(CultureInfo.InvariantCulture);
                // Full screen is saved as maximized, so the next launch opens maximized, not full
                // screen.
                cfg["max"] = (WindowState == FormWindowState.Maximized || full) ? "1" : "0";
                Directory.CreateDirectory(Program.Home);
                // Rewrites the whole file, keeping keys this form doesn't use.
                File.WriteAllLines(cfgPath, cfg.Select(kv => kv.Key + "=" + kv.Value));
            } catch { }
        }

        // Remembered bounds survive only if they still overlap a screen that is attached.
        void PlaceWindow() {
            Func<string, int> pick = k => {
                string s;
                int v;
                // A missing or unparsable value becomes int.MinValue, which the check below treats
                // as absent.
                return cfg.TryGetValue(k, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : int.MinValue;
            };
            Rectangle r = new Rectangle(pick("x"), pick("y"), pick("w"), pick("h"));
            // Needs a stored x, at least 301×201, and overlap with some attached screen's working
            // area.
            if (r.X != int.MinValue && r.Width > 300 && r.Height > 200 && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r))) {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            } else {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                StartPosition = FormStartPosition.Manual;
                // Default is 80% of the primary working area, centred: 1920×1040 gives 1536×832 at
                // (192, 104).
                Bounds = new Rectangle(wa.X + wa.Width / 10, wa.Y + wa.Height / 10, wa.Width * 8 / 10, wa.Height * 8 / 10);
            }
            // Maximized on first launch, with no max key yet, or when it was last closed maximized
            // or full screen.
            if (!cfg.ContainsKey("max") || cfg["max"] == "1") WindowState = FormWindowState.Maximized;
        }
    }
}
