/*
 * Test infrastructure shared by the updater tests: an in-process HTTP server that plays the update
 * site or a refusing proxy, and Env. Env resets the install folder, builds update servers, runs
 * the background update the way Program.Main does and clicks the dialogs that update opens. A test
 * usually calls Reset, optionally Approve, then Update with a drive callback that answers dialogs
 * through Click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using _2ndboot;
using Xunit;

// The tests share the work folder, the updater's mutex and the dialogs on screen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _2ndboot.Tests
{
    /// <summary>
    /// A loopback HTTP server on a free port: path -> (status, body), or once a status with no
    /// body; counts the requests.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, Tuple<int, byte[]>> Files = new Dictionary<string, Tuple<int, byte[]>>();
        public readonly Dictionary<string, int> Once = new Dictionary<string, int>();
        public int Hits;
        public readonly string Url;
        /// <summary>While this is the requested path, the answer stops after half its body.</summary>
        public volatile string Stalled;

        public Server()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can take the same port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A single background thread answers requests one after another, so a stalled response
            // holds up every later request.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Server Add(string path, string text, int status = 200)
        {
            Files[path] = Tuple.Create(status, Encoding.UTF8.GetBytes(text));
            return this;
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext throws once Dispose closes the listener, which ends the loop
                    // through the catch below.
                    var context = listener.GetContext();
                    Interlocked.Increment(ref Hits);
                    Tuple<int, byte[]> file;
                    string path = context.Request.Url.AbsolutePath;
                    int once;
                    // A Once entry wins and is removed on first use. The next request to that path
                    // falls through to Files, then to the "*" entry, then to an empty 404.
                    if (Once.TryGetValue(path, out once) && Once.Remove(path))
                    {
                        file = Tuple.Create(once, new byte[0]);
                    }
                    else if (!Files.TryGetValue(path, out file) && !Files.TryGetValue("*", out file))
                    {
                        file = Tuple.Create(404, new byte[0]);
                    }
                    context.Response.StatusCode = file.Item1;
                    // Adds the Basic challenge header that goes with a 407 proxy refusal.
                    if (file.Item1 == 407)
                    {
                        context.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"test\"");
                    }
                    // The full length is announced before any bytes go out. For a 10-byte body on
                    // the Stalled path, 5 bytes are written now and the client waits on the other
                    // 5 until Stalled changes.
                    context.Response.ContentLength64 = file.Item2.Length;
                    int sent = Stalled == path ? file.Item2.Length / 2 : file.Item2.Length;
                    context.Response.OutputStream.Write(file.Item2, 0, sent);
                    while (Stalled == path)
                    {
                        Thread.Sleep(50);
                    }
                    context.Response.OutputStream.Write(file.Item2, sent, file.Item2.Length - sent);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    static class Env
    {
        public static readonly string Repo = FindRepo();
        public static readonly string ViewerStub = Path.Combine(Repo, "stubs", "viewer", "bin", "Debug", "net48", "DocViewer.exe");
        public static readonly string WorkDir = AppUpdater.WorkDir.Replace('\\', '/');
        public static readonly string CurrentDir = AppUpdater.CurrentVersionDir.Replace('\\', '/');

        /// <summary>
        /// Walks up from the test assembly's folder to the first ancestor that contains a stubs
        /// folder.
        /// </summary>
        static string FindRepo()
        {
            string dir = Path.GetDirectoryName(typeof(Env).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>
        /// A fresh install folder whose version.json points at the server (revision 10, 24 h).
        /// </summary>
        public static void Reset(Server server, bool viewerInstalled = false, string versionJson = null)
        {
            // Deleting the whole application folder also drops any installed viewer and any
            // .updater approval left by an earlier test.
            string appDir = AppUpdater.AppDir.Replace('\\', '/');
            if (Directory.Exists(appDir))
            {
                Directory.Delete(appDir, true);
            }
            Directory.CreateDirectory(WorkDir);
            File.WriteAllText(Path.Combine(WorkDir, "version.json"), versionJson ??
                "{\"update-url\": \"" + server.Url + "latest.json\", \"revision\": 10, \"check-interval\": 24}");
            if (viewerInstalled)
            {
                Directory.CreateDirectory(CurrentDir);
                File.Copy(ViewerStub, Path.Combine(CurrentDir, "DocViewer.exe"));
            }
        }

        /// <summary>
        /// A server with latest.json of the given revision and the installer stand-in as setup.exe.
        /// </summary>
        public static Server UpdateServer(int revision = 10)
        {
            var server = new Server();
            server.Add("/latest.json", "{\"revision\": " + revision + ", \"download-url\": \"" + server.Url + "setup.exe\"}");
            // setup.exe is served as the viewer stub's bytes; run with the setup arguments, those
            // bytes install themselves as the viewer.
            server.Files["/setup.exe"] = Tuple.Create(200, File.ReadAllBytes(ViewerStub));
            return server;
        }

        /// <summary>
        /// Runs the background update as Program.Main starts it; drive answers the dialogs.
        /// </summary>
        public static AppUpdater Update(Action drive = null)
        {
            // Follows the same sequence as Program.Main after its swap check, minus the progress
            // window: integrity check on, background launch, then waiting.
            var updater = new AppUpdater { EnableFileIntegrityCheck = true };
            using (var mtx = updater.LaunchUpdaterOnBackground())
            {
                try
                {
                    if (drive != null)
                    {
                        drive();
                    }
                    // drive runs on this thread and blocks in WaitForm until its dialog appears;
                    // only after it returns is IsFinished polled.
                    Wait(() => updater.IsFinished);
                    updater.WaitForInstallationFinished();
                }
                finally
                {
                    // Released in finally, so a failed assertion in drive or Wait still frees the
                    // mutex for the next test.
                    mtx.ReleaseMutex();
                }
            }
            return updater;
        }

        public static void Wait(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the time limit, so a condition that is true on the
            // first call passes even with seconds at 0; later checks are 50 ms apart.
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        public static Form WaitForm(string name)
        {
            Form form = null;
            // Matches on Form.Name, which each dialog sets in InitializeComponent, and skips forms
            // that are not yet visible.
            Wait(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == name && f.Visible)) != null);
            return form;
        }

        /// <summary>
        /// Clicks a button of a shown form as a user would, ticking "remember" first when asked.
        /// </summary>
        public static void Click(string formName, string button, bool tickRemember = false)
        {
            Form form = WaitForm(formName);
            Thread.Sleep(200);
            // Invoke runs the click on the form's own UI thread. Controls.Find searches nested
            // controls, and indexing [0] throws if no control has that name.
            form.Invoke((MethodInvoker)(() =>
            {
                if (tickRemember)
                {
                    ((CheckBox)form.Controls.Find("cbAprove", true)[0]).Checked = true;
                }
                ((Button)form.Controls.Find(button, true)[0]).PerformClick();
            }));
        }

        /// <summary>Remembers the connection approval, as a ticked "remember" would.</summary>
        public static void Approve()
        {
            File.WriteAllText(Path.Combine(WorkDir, ".updater"), "{\"approved\": 1}");
        }
    }
}
