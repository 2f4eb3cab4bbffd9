/*
 * Stand-in for the WebView2 browser runtime and its Windows Forms control, which can't run off
 * Windows. It holds only what MainForm calls, in the real API's shapes. Pages are fetched with a
 * plain HTTP GET and shown as text; no script runs. What a page or its user would do comes as a
 * line on standard input (or a call to Command): go <url>, popup <url>, post <text>,
 * permission <kind>, download <url>, fullscreen on|off. Each thing it does is printed as a line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        // The real loader honours this variable too; a folder that isn't there means no runtime.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) {
            string f = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            // Any folder that exists, or none at all, gives a fixed version string here; WebView2
            // reports the version of the runtime it finds.
            return string.IsNullOrEmpty(f) || Directory.Exists(f) ? "1.0.0-stand-in" : null;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
                string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            // Only the user data folder is made and the options are logged here; no browser
            // process starts, unlike WebView2.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            CoreWebView2.Log("environment: data " + userDataFolder + ", args " + options?.AdditionalBrowserArguments + ", loader " + loaderFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Settings {
        /// <summary>
        /// A fixed default agent; in WebView2, the default comes from the installed runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) StandIn/1.0";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2 {
        readonly Control host;
        readonly List<string> scripts = new List<string>();
        internal string Text = "";

        internal CoreWebView2(Control host) {
            this.host = host;
            // Lines typed on standard input act as the page or its user, on the UI thread.
            new Thread(() => {
                string l;
                while ((l = Console.In.ReadLine()) != null) {
                    string line = l;
                    // A mistyped line is reported, not fatal.
                    host.BeginInvoke(new Action(() => { try { Command(line); } catch (Exception e) { Log(line + ": " + e.Message); } }));
                }
            }) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal static void Log(string s) { Console.WriteLine("[webview] " + s); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            // Scripts are only stored and never run, and the id returned is the count so far;
            // WebView2 injects each one into every new document.
            scripts.Add(javaScript);
            Log("script added, " + javaScript.Length + " chars");
            return Task.FromResult(scripts.Count.ToString());
        }

        public void Navigate(string uri) { Go(uri, null); }

        public void NavigateToString(string htmlContent) { Go("about:blank", htmlContent); }

        /// <summary>
        /// Only logged here; WebView2 delivers the string to the page's script message listeners.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) { Log("page hears " + webMessageAsString); }

        WebClient Client() {
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
            return c;
        }

        async void Go(string uri, string html) {
            var s = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, s);
            if (s.Cancel) {
                Log("cancelled " + uri);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            var done = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
            // Only http and https addresses fetch anything here; data: and other schemes load as
            // empty text, whereas WebView2 renders them.
            if (html == null && (uri.StartsWith("http://") || uri.StartsWith("https://"))) {
                try { html = await Task.Run(() => Client().DownloadString(uri)); }
                catch (WebException x) {
                    done.IsSuccess = false;
                    done.WebErrorStatus = x.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                        : x.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
                }
            }
            html = html ?? "";
            Source = uri;
            // The page as a reader sees it: no scripts or styles, tags dropped, spaces folded.
            Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<(script|style|title)[\s\S]*?</\1>|<[^>]*>", " "), @"\s+", " ")).Trim();
            host.Invalidate();
            Log((done.IsSuccess ? "loaded " : "failed " + done.WebErrorStatus + " ") + uri + ": " + Text);
            var t = Regex.Match(html, @"<title>([\s\S]*?)</title>");
            if (t.Success) { Log("title " + t.Groups[1].Value); DocumentTitleChanged?.Invoke(this, null); }
            NavigationCompleted?.Invoke(this, done);
        }

        public void Command(string line) {
            int i = line.IndexOf(' ');
            string op = i < 0 ? line : line.Substring(0, i), v = i < 0 ? "" : line.Substring(i + 1).Trim();
            switch (op) {
                case "go": Navigate(v); break;
                case "popup":
                    var w = new CoreWebView2NewWindowRequestedEventArgs { Uri = v };
                    NewWindowRequested?.Invoke(this, w);
                    Log("popup " + v + (w.Handled ? " handled" : " opens a window"));
                    break;
                case "post":
                    Log("page posts " + v);
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, message = v }); break;
                case "permission":
                    var p = new CoreWebView2PermissionRequestedEventArgs { Uri = Source,
                        PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), v, true) };
                    PermissionRequested?.Invoke(this, p);
                    Log("permission " + p.PermissionKind + " " + p.State);
                    break;
                case "download": Download(v); break;
                case "fullscreen":
                    ContainsFullScreenElement = v == "on";
                    Log("full screen element " + (ContainsFullScreenElement ? "on" : "off"));
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    break;
                default: Log("unknown command: " + line); break;
            }
        }

        void Download(string uri) {
            var op = new CoreWebView2DownloadOperation();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var a = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = op,
                ResultFilePath = Path.Combine(dir, Path.GetFileName(new Uri(uri).LocalPath)) };
            a.deferral = new CoreWebView2Deferral(async () => {
                if (a.Cancel) { Log("download cancelled"); return; }
                try { await Client().DownloadFileTaskAsync(uri, a.ResultFilePath); op.State = CoreWebView2DownloadState.Completed; }
                catch (Exception) { op.State = CoreWebView2DownloadState.Interrupted; }
                Log("download " + op.State + " " + a.ResultFilePath);
                op.Raise();
            });
            DownloadStarting?.Invoke(this, a);
            if (!a.deferred) a.deferral.Complete();
        }
    }

    public enum CoreWebView2PermissionKind {
        UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
        MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement
    }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, OperationCanceled }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal string message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2Deferral {
        readonly Action done;
        internal CoreWebView2Deferral(Action done) { this.done = done; }
        public void Complete() { done(); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal CoreWebView2Deferral deferral;
        internal bool deferred;
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        /// <summary>
        /// Not read by this stub; in WebView2, setting it hides the default download UI.
        /// </summary>
        public bool Handled { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public CoreWebView2Deferral GetDeferral() { deferred = true; return deferral; }
    }

    public class CoreWebView2DownloadOperation {
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Raise() { StateChanged?.Invoke(this, null); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        double zoom = 1;

        public WebView2() {
            SetStyle(ControlStyles.ResizeRedraw, true);
            ForeColor = Color.White;
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<EventArgs> ZoomFactorChanged;

        public double ZoomFactor {
            get { return zoom; }
            set {
                if (value == zoom) return;
                zoom = value;
                Invalidate();
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The environment argument is ignored here; WebView2 builds the browser from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // What loaded, so a screenshot shows it: the address, then the page's text.
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            using (var f = new Font(FontFamily.GenericSansSerif, (float)(11 * zoom)))
            using (var b = new SolidBrush(ForeColor))
                e.Graphics.DrawString(CoreWebView2.Source + "\n\n" + CoreWebView2.Text, f, b, ClientRectangle);
        }
    }
}
