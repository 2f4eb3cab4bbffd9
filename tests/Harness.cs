using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using MomentumDesktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    // Shared by all tests: Home is under the run's own HOME, set by the README's test command.
    static class H {
        public static readonly string Server;
        public static StringWriter Out = new StringWriter();
        // One UI thread for the whole run, made before any other control, so the await
        // continuations of every window come back to a thread that still pumps messages.
        public static Control Ui;

        // The program's own hook and unpacking serve the browser assembly, as Main arranges it:
        // a stale file of another length in BinDir is replaced first.
        static H() {
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler)Delegate.CreateDelegate(
                typeof(ResolveEventHandler), typeof(Program).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static));
            Directory.CreateDirectory(Program.BinDir);
            File.WriteAllText(Path.Combine(Program.BinDir, "Microsoft.Web.WebView2.Core.dll"), "stale");
            Call(typeof(Program), null, "ExtractBin");
            Console.SetOut(TextWriter.Synchronized(Out));
            var up = new ManualResetEventSlim();
            Control ui = null;
            new Thread(() => { ui = new Control(); ui.CreateControl(); up.Set(); Application.Run(); }) { IsBackground = true }.Start();
            up.Wait();
            Ui = ui;
            var l = new HttpListener();
            Server = "http://127.0.0.1:" + FreePort() + "/";
            l.Prefixes.Add(Server);
            l.Start();
            new Thread(() => {
                while (true) {
                    var c = l.GetContext();
                    var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/song.wav" ? "RIFF-sound"
                        : "<html><title>Other title</title><body>Test page, agent " + c.Request.UserAgent + "</body></html>");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort() {
            var s = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            s.Start();
            int p = ((IPEndPoint)s.LocalEndpoint).Port;
            s.Stop();
            return p;
        }

        public static object Call(Type t, object o, string name, params object[] a) {
            try {
                return t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(o, a);
            } catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Field(object o, string name) {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Until(Func<bool> ok, string what) {
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
            Assert.True(ok(), what + "\n" + Out);
        }

        static IEnumerable<Control> All(Control c) {
            foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; }
        }

        // Clicks the buttons named, in order, in whatever dialogs open next, as a user would.
        public static void Answer(params string[] clicks) {
            new Thread(() => {
                foreach (var text in clicks)
                    for (int i = 0; i < 100; i++) {
                        Thread.Sleep(200);
                        Button b = null;
                        try {
                            b = Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible)
                                .SelectMany(All).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);
                        } catch (InvalidOperationException) { }
                        if (b != null) { b.BeginInvoke(new Action(b.PerformClick)); break; }
                    }
            }) { IsBackground = true }.Start();
        }

        public static T On<T>(Func<T> f) { return (T)Ui.Invoke(f); }

        // A clean start: no profile, nothing installed, and window.txt holding just these lines.
        public static void Reset(params string[] lines) {
            foreach (var d in new[] { Path.Combine(Program.Home, "Data"), Program.InstallDir }) if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(Program.Home);
            File.WriteAllLines(Path.Combine(Program.Home, "window.txt"), lines);
        }

        // The built exe, started as the README starts it, with the same HOME and PATH.
        public static Process Start(string args, string browserFolder = null) {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(H).Assembly.Location), "App.exe");
            var i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            if (browserFolder != null) i.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            return Process.Start(i);
        }
    }

    // A MainForm on the tests' UI thread, shown as Program.Run shows it, on a page of the test server.
    sealed class Win : IDisposable {
        public MainForm Form;

        public Win(bool wait = true) {
            Program.Dev = true;
            Program.StartUrl = H.Server;
            H.Out.GetStringBuilder().Clear();
            H.On(() => Form = new MainForm());
            H.Ui.BeginInvoke(new Action(Form.Show));
            if (wait) H.Until(() => H.Out.ToString().Contains("loaded " + H.Server), "page loads");
        }

        public bool Open { get { return !On(() => Form.IsDisposed); } }
        public WebView2 Web { get { return (WebView2)H.Field(Form, "web"); } }
        public Dictionary<string, string> Cfg { get { return (Dictionary<string, string>)H.Field(Form, "cfg"); } }

        public T On<T>(Func<T> f) { return H.On(f); }

        // A line the page or its user gives, then time for its handler to run.
        public void Do(string line) {
            On(() => { Web.CoreWebView2.Command(line); return 0; });
            On(() => 0);
        }

        public void Dispose() {
            On(() => { if (!Form.IsDisposed) Form.Close(); return 0; });
            Program.Dev = false;
        }
    }
}
