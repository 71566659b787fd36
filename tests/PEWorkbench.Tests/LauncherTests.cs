/*
 * Runs the workbench launcher as a child process under mono, or hosts its main form inside the
 * test process, and checks how it starts, reuses, restarts and stops the local service. It checks
 * through logs/launcher.log, logs/server.log, the /api/health endpoint and the files the launcher
 * writes. Each test builds a fresh temporary root with LayRoot, takes a port from FreePort,
 * launches, then polls or reads the logs. The only shared helper state is Stubs, found once by
 * walking up from the test output folder. The tray test changes this process's PATH, XDG_DATA_HOME
 * and Program's private statics, and never restores them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PEWorkbench.Tests
{
    // Each test lays out a workbench root as the product sits (the built exe, src/server.js from
    // stubs/) and runs the launcher with --shot, so no message box blocks and notices reach
    // logs/launcher.log. The tests share ports and the process environment, so they run in turn.
    public class LauncherTests
    {
        /// <summary>
        /// Found once at type initialisation. If no ancestor holds stubs/windows, GetDirectoryName
        /// eventually returns null and Path.Combine throws, so every test in the class fails.
        /// </summary>
        static readonly string Stubs = FindStubs();

        static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "windows"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        /// <summary>
        /// The GUID makes each root unique, so two roots in one test cannot collide. A null
        /// serverJs leaves out src entirely. The logs folder exists from the start so the launcher
        /// and Log can use it.
        /// </summary>
        static string LayRoot(string serverJs)
        {
            string root = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PEWorkbench.exe"), Path.Combine(root, "PEWorkbench.exe"));
            if (serverJs != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "src"));
                File.WriteAllText(Path.Combine(root, "src", "server.js"), serverJs);
            }
            return root;
        }

        static string StandInService { get { return File.ReadAllText(Path.Combine(Stubs, "src", "server.js")); } }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released at once. It is
        /// only likely, not certain, to still be free when the launcher binds it.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Any WebException counts as unhealthy: a refused connection, the 2000 ms timeout, or an
        /// error status, which HttpWebRequest reports by throwing.
        /// </summary>
        static bool Healthy(int port)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                req.Timeout = 2000;
                using (req.GetResponse()) return true;
            }
            catch (WebException) { return false; }
        }

        /// <summary>
        /// UseShellExecute must be false for EnvironmentVariables to apply. PE_BUILTIN_ACCOUNTS is
        /// removed so the test runner's own value cannot leak in; the first test then expects the
        /// value 1 in server.log.
        /// </summary>
        static Process Start(string root, string file, string arguments, string path, string dataHome, int port)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["PATH"] = path;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            psi.EnvironmentVariables.Remove("PE_BUILTIN_ACCOUNTS");
            psi.EnvironmentVariables["PE_PORT"] = port.ToString();
            return Process.Start(psi);
        }

        /// <summary>
        /// By default stubs/windows comes first on PATH, so executables there are found before
        /// system ones, and the data home stays inside root. The port goes in both as --port and as
        /// PE_PORT.
        /// </summary>
        static Process Launch(string root, int port, string path = null, string dataHome = null)
        {
            return Start(root, "mono", "PEWorkbench.exe --port " + port + " --shot shot.png",
                path ?? Path.Combine(Stubs, "windows") + ":" + Environment.GetEnvironmentVariable("PATH"),
                dataHome ?? Path.Combine(root, "appdata"), port);
        }

        /// <summary>
        /// A missing log file reads as empty text, so Contains asserts fail with a message and
        /// SpawnCount returns 0 instead of throwing.
        /// </summary>
        static string Log(string root, string name)
        {
            string file = Path.Combine(root, "logs", name);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Polls four times a second: with seconds = 20 it checks up to 80 times, about 20 s plus
        /// condition time. The final check is the assertion itself, so a condition that becomes
        /// true on the last poll still passes.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 4 && !condition(); i++) Thread.Sleep(250);
            Assert.True(condition());
        }

        /// <summary>
        /// One match per spawned service: 2 means a first start plus one restart.
        /// </summary>
        static int SpawnCount(string root) { return Regex.Matches(Log(root, "launcher.log"), "server spawned pid=").Count; }

        /// <summary>
        /// The text file beside the shot records the page title read by script. The POST to
        /// /api/shutdown and the dead port show that the spawned service was stopped.
        /// </summary>
        [Fact]
        public void ShotRunStartsShowsRestartsAndStopsTheService()
        {
            string root = LayRoot(StandInService);
            int port = FreePort();
            Process launcher = Launch(root, port);
            Assert.True(launcher.WaitForExit(90000), "the launcher did not exit by itself");
            Assert.Equal("title=\"PE-Workbench\"", File.ReadAllText(Path.Combine(root, "shot.png.txt")));
            Assert.Equal(2, SpawnCount(root));
            string serverLog = Log(root, "server.log");
            Assert.Contains("launcher: starting server =====", serverLog);
            Assert.Contains("127.0.0.1:" + port + " PE_BUILTIN_ACCOUNTS=1 PE_OPEN_BROWSER=0", serverLog);
            Assert.Contains("POST /api/shutdown", serverLog);
            Assert.False(Healthy(port));
        }

        [Fact]
        public void AServiceAlreadyAnsweringIsReusedAndNeverStopped()
        {
            string root = LayRoot(StandInService);
            string elsewhere = LayRoot(StandInService);
            int port = FreePort();
            // Started from a second root with node directly, so the launcher under test finds the
            // port already answering.
            Process service = Start(elsewhere, "node", "src/server.js", Environment.GetEnvironmentVariable("PATH"), elsewhere, port);
            try
            {
                // Exiting also ends the wait, so a crashed service does not cost the full 20 s;
                // the later assertions then fail.
                WaitFor(() => Healthy(port) || service.HasExited, 20);
                Process launcher = Launch(root, port);
                Assert.True(launcher.WaitForExit(90000));
                Assert.True(File.Exists(Path.Combine(root, "shot.png.txt")));
                Assert.Equal(0, SpawnCount(root));
                Assert.True(Healthy(port));
            }
            finally { service.Kill(); }
        }

        [Fact]
        public void NoWorkbenchRootEndsTheStartWithANotice()
        {
            string root = LayRoot(null);
            int port = FreePort();
            Assert.True(Launch(root, port).WaitForExit(30000));
            Assert.Contains("找不到应用目录", Log(root, "launcher.log"));
            Assert.False(Healthy(port));
        }

        [Fact]
        public void NoNodeEndsTheStartWithANotice()
        {
            string root = LayRoot(StandInService);
            // This PATH leaves out stubs/windows, and the test relies on node not being in
            // /usr/bin or /bin.
            Assert.True(Launch(root, FreePort(), "/usr/bin:/bin").WaitForExit(30000));
            Assert.Contains("未找到 Node.js", Log(root, "launcher.log"));
            Assert.Equal(0, SpawnCount(root));
        }

        [Fact]
        public void AServiceThatExitsAtOnceEndsTheStartWithoutTheFullWait()
        {
            // The service script exits with code 1 at once, and the launcher must give up well
            // within the 30 s bound. The expected notice names the server log path under this
            // root.
            string root = LayRoot("process.exit(1);\n");
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Launch(root, FreePort()).WaitForExit(30000));
            Assert.True(watch.Elapsed.TotalSeconds < 30);
            Assert.Contains("本地服务未能就绪。请查看日志：" + Path.Combine(root, "logs", "server.log"), Log(root, "launcher.log"));
        }

        [Fact]
        public void NoEmbeddedViewGivesANoticeAndKeepsTheServiceForTheBrowser()
        {
            string root = LayRoot(StandInService);
            int port = FreePort();
            // The view's user data folder cannot be made beneath a file.
            string blocked = Path.Combine(root, "blocked");
            File.WriteAllText(blocked, "");
            // The data home points at a plain file, so no folder can be created beneath it.
            Process launcher = Launch(root, port, null, blocked);
            try
            {
                WaitFor(() => Log(root, "launcher.log").Contains("内嵌视图组件（WebView2 Runtime）不可用"), 30);
                Assert.True(Healthy(port));
                Assert.False(launcher.HasExited);
            }
            finally
            {
                // Killing the launcher gives it no chance to stop its service, so the pid it
                // logged is killed too. GetProcessById throws if that process is already gone.
                launcher.Kill();
                Match pid = Regex.Match(Log(root, "launcher.log"), "server spawned pid=(\\d+)");
                if (pid.Success) Process.GetProcessById(int.Parse(pid.Groups[1].Value)).Kill();
            }
        }

        static void SetStatic(string name, object value)
        {
            // A wrong field name makes GetField return null, and the call fails with a
            // NullReferenceException.
            typeof(Program).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        [Fact]
        public void TrayHidesAndShowsViewsTheLogRestartsAndQuits()
        {
            string root = LayRoot(StandInService);
            int port = FreePort();
            // A notepad.exe that notes the file it is given, in front of the stand-ins.
            string fakes = Directory.CreateDirectory(Path.Combine(root, "fakes")).FullName;
            // The script writes its first argument to notepad.args beside itself. chmod is needed
            // because Process.Start can only run it with the execute bit set.
            File.WriteAllText(Path.Combine(fakes, "notepad.exe"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/notepad.args\"\n");
            Process.Start("chmod", "+x " + Path.Combine(fakes, "notepad.exe")).WaitForExit();
            // MainForm runs in this process, so these variables are set on the process itself,
            // where the processes it starts inherit them.
            Environment.SetEnvironmentVariable("PATH", fakes + ":" + Path.Combine(Stubs, "windows") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "appdata"));
            SetStatic("rootDir", root);
            SetStatic("port", port);
            // An existing shot file: no message boxes, and no capture after the page loads.
            string shot = Path.Combine(root, "shot.png");
            File.WriteAllText(shot, "");
            SetStatic("shotFile", shot);

            MainForm form = null;
            // The form needs its own STA thread with a message loop. IsBackground keeps a hung
            // loop from keeping the test host alive.
            Thread ui = new Thread(() => { form = new MainForm(); Application.Run(form); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            WaitFor(() => form != null && form.IsHandleCreated && Healthy(port), 30);
            // The tray menu items are reached by index: 0 shows the form, 1 opens the server log,
            // 2 restarts and 4 quits.
            NotifyIcon tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Assert.True(tray.Visible);
            ToolStripItemCollection items = tray.ContextMenuStrip.Items;
            Action<Action> onUi = action => form.Invoke(action);

            // Invoke waits for the close, so Visible is read after it. The form stays alive but
            // hidden, which is why item 0 can show it again.
            onUi(() => form.Close());
            Assert.False(form.Visible);
            onUi(() => items[0].PerformClick());
            Assert.True(form.Visible);

            onUi(() => items[1].PerformClick());
            string args = Path.Combine(fakes, "notepad.args");
            WaitFor(() => File.Exists(args) && File.ReadAllText(args).Length > 0, 10);
            Assert.Equal(Path.Combine(root, "logs", "server.log"), File.ReadAllText(args).Trim());

            onUi(() => items[2].PerformClick());
            Assert.Equal(2, SpawnCount(root));
            Assert.Contains("POST /api/shutdown", Log(root, "server.log"));
            Assert.True(Healthy(port));

            // Without a token the spawned service is ended through taskkill.exe.
            File.Delete(Path.Combine(root, "data", ".shutdown-token"));
            // BeginInvoke does not wait for the click, so this thread is not blocked on a message
            // loop that is ending. ui.Join then waits for that end.
            form.BeginInvoke(new Action(() => items[4].PerformClick()));
            Assert.True(ui.Join(30000), "退出 did not end the message loop");
            Assert.False(Healthy(port));
        }

        [Fact]
        public void RuntimeFolderScanPicksTheNewestVersion()
        {
            // Under Mono the Program Files folders are "", so the scan looks below the working directory.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"))).FullName;
            // Only a numeric comparison picks 10.0.1: as text, "9.0.1" sorts after "10.0.1"
            // because '9' is greater than '1'.
            foreach (string version in new[] { "9.0.1", "10.0.1" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(dir, "Microsoft", "EdgeWebView", "Application", version)).FullName;
                File.WriteAllText(Path.Combine(folder, "msedgewebview2.exe"), "");
            }
            // The working directory is process-wide, so it is restored in finally even when the
            // assertion fails.
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try { Assert.Equal("10.0.1", Path.GetFileName(Program.FindWebView2Runtime())); }
            finally { Environment.CurrentDirectory = before; }
        }
    }
}
