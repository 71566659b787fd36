/*
 * Starts a local Node server if one is not already answering on a loopback port, shows its page in
 * an embedded WebView2 window with a tray icon, and stops the server on exit. Main parses --port
 * and --shot, takes a named mutex so only one instance runs, finds the root folder that holds
 * src/server.js, and then runs MainForm. When the form is first shown, it calls EnsureServer, then
 * sets up WebView2 and navigates. ShutdownServer first posts a token to /api/shutdown, and only
 * force-kills a server process that this launcher started itself. The static fields in Program
 * hold state that both classes share, and rootDir must be set before any server or log method that
 * combines paths with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PEWorkbench
{
    static class Program
    {
        /// <summary>
        /// This is the default port, which --port replaces. It is used for every health probe, for
        /// the shutdown request, for navigation and for the PE_PORT variable given to the child
        /// process.
        /// </summary>
        static int port = 8798;
        static string rootDir;
        static Process serverProc;
        /// <summary>
        /// Set to true only when EnsureServer starts node itself. It stays false when a server was
        /// already healthy, so the kill fallback in ShutdownServer never touches a process this
        /// launcher did not start.
        /// </summary>
        static bool weSpawnedServer = false;
        /// <summary>
        /// A non-null value turns on screenshot mode: Show then only logs and never opens a message
        /// box, and OnNavigationCompleted captures the window and exits.
        /// </summary>
        static string shotFile = null;

        static string LauncherLog
        {
            // Until LocateRoot sets rootDir, this path is relative to the current directory.
            // Appends fail while the logs folder is missing, and EnsureServer is what creates that
            // folder.
            get { return Path.Combine(rootDir == null ? "." : rootDir, "logs", "launcher.log"); }
        }

        public static void LogLine(string message)
        {
            // Every failure is swallowed, so logging can never stop startup or shutdown.
            try { File.AppendAllText(LauncherLog, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine); }
            catch { }
        }

        public static void Show(string message, string caption)
        {
            // Newlines are replaced so that a multi-line message stays on one log line.
            LogLine("ui: " + message.Replace(Environment.NewLine, " | "));
            if (shotFile == null)
            {
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag takes the next argument as its value. A flag given last with no value,
                // and any unknown argument, are ignored.
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[i + 1]);
                else if (args[i] == "--shot" && i + 1 < args.Length) shotFile = args[i + 1];
            }

            bool created;
            // The mutex is created already owned. When created is false, another instance holds
            // the name, so this one reports that and returns without starting anything.
            using (Mutex mutex = new Mutex(true, "PE-Workbench-Desktop-Launcher", out created))
            {
                if (!created)
                {
                    Show("药物经济学工作台已在运行。", "PE-Workbench");
                    return;
                }
                rootDir = LocateRoot();
                if (rootDir == null)
                {
                    Show("找不到应用目录（src\\server.js）。\n请把 PEWorkbench.exe 放在 PE-Workbench 项目根目录。", "PE-Workbench");
                    return;
                }
                LogLine("launcher start (port " + port + ")");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                mainForm = new MainForm();
                Application.Run(mainForm);
                // After the message loop ends, the server is stopped before the mutex is released.
                // A new instance therefore cannot start while the old server is still being shut
                // down.
                Quitting = true;
                ShutdownServer();
                mutex.ReleaseMutex();
            }
        }

        static string LocateRoot()
        {
            // Two places are tried: src/server.js next to the executable, then one level up. The
            // folder two levels above the file that matches is taken as the root. For example, an
            // executable in a bin folder under the root matches the second candidate, and the root
            // becomes bin's parent.
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            string[] candidates = new string[] { Path.Combine(exeDir, "src", "server.js"), Path.Combine(exeDir, "..", "src", "server.js") };
            foreach (string c in candidates)
            {
                if (File.Exists(c)) return Path.GetFullPath(Path.GetDirectoryName(Path.GetDirectoryName(c)));
            }
            return null;
        }

        public static string RootDir { get { return rootDir; } }
        public static int Port { get { return port; } }
        public static string ShotFile { get { return shotFile; } }

        /// <summary>
        /// Fixed install folders are checked first, then each PATH entry in order. The first
        /// node.exe that exists wins, and null is returned when none is found.
        /// </summary>
        public static string FindNode()
        {
            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "nodejs", "node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "nodejs", "node.exe"),
            };
            foreach (string c in candidates)
            {
                if (File.Exists(c)) return c;
            }
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dir in path.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // An entry with invalid path characters throws inside Path.Combine, and that
                    // entry is skipped.
                    string cand = Path.Combine(dir.Trim(), "node.exe");
                    if (File.Exists(cand)) return cand;
                }
                catch { }
            }
            return null;
        }

        // 定位 Evergreen WebView2 运行时目录（Edge 内核）。
        public static string FindWebView2Runtime()
        {
            // 1) 注册表里登记的 Evergreen 运行时位置
            string[] regKeys = new string[]
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            };
            // Both registry views are tried. The pv value holds the installed version folder name,
            // and it counts only if msedgewebview2.exe exists under either Program Files root. A
            // missing key, or any read error, moves on to the next key.
            foreach (string keyPath in regKeys)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        if (key == null) continue;
                        string pv = (key.GetValue("pv") ?? "").ToString();
                        if (pv.Length > 0)
                        {
                            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application", pv);
                            if (File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) return dir;
                            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application", pv);
                            if (File.Exists(Path.Combine(dir, "msedgewebview2.exe"))) return dir;
                        }
                    }
                }
                catch { }
            }
            // 2) 回退：在常见目录下扫描最新版本号
            string best = null;
            string[] roots = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application"),
            };
            foreach (string root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string sub in Directory.GetDirectories(root))
                    {
                        if (File.Exists(Path.Combine(sub, "msedgewebview2.exe")))
                        {
                            // Picks the highest version; a folder name that is no version is skipped.
                            Version v;
                            if (Version.TryParse(Path.GetFileName(sub), out v) && (best == null || v > Version.Parse(Path.GetFileName(best)))) best = sub;
                        }
                    }
                }
                catch { }
            }
            // Null here means that InitializeAsync leaves BrowserExecutableFolder unset and lets
            // WebView2 find a runtime itself.
            return best;
        }

        /// <summary>
        /// Returns true only for a 200 reply within 2.5 seconds. A refused connection, a timeout,
        /// or an error status (which GetResponse throws as WebException) all return false.
        /// </summary>
        public static bool HealthOk()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                req.Timeout = 2500;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        // 把 server.js 的 stdout/stderr 追加写进 logs/server.log。
        static void AppendLog(string file, string line, string stream)
        {
            try
            {
                // The file is opened in append mode and closed again for every line, without a
                // BOM. This keeps server.log readable while the server runs.
                using (StreamWriter w = new StreamWriter(file, true, new UTF8Encoding(false)))
                {
                    w.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " [" + stream + "] " + line);
                }
            }
            catch { }
        }

        public static bool EnsureServer()
        {
            // A server that is already healthy is reused as it is. weSpawnedServer is cleared so
            // that a later shutdown will not kill a process this launcher did not start.
            if (HealthOk())
            {
                weSpawnedServer = false;
                return true;
            }
            string node = FindNode();
            if (node == null)
            {
                Show("未找到 Node.js（需要 22.5 或更高版本）。\n请从 https://nodejs.org 安装后重试。", "PE-Workbench");
                return false;
            }
            string logFile = Path.Combine(rootDir, "logs", "server.log");
            try { Directory.CreateDirectory(Path.GetDirectoryName(logFile)); } catch { }
            // 每次启动在日志里留一道分隔线，方便在一份长日志里区分各轮会话。
            try { File.AppendAllText(logFile, "\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " launcher: starting server =====\n", new UTF8Encoding(false)); } catch { }
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = node;
            // This relative path is resolved against WorkingDirectory, which is the root folder.
            psi.Arguments = Path.Combine("src", "server.js");
            psi.WorkingDirectory = rootDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // 异步捕获输出；不指定编码会按系统代码页（中文 Windows 是 GBK）解码 UTF-8
            // 输出而得到乱码。
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            try { psi.StandardOutputEncoding = new UTF8Encoding(false); } catch { }
            try { psi.StandardErrorEncoding = new UTF8Encoding(false); } catch { }
            psi.EnvironmentVariables["PE_PORT"] = port.ToString();
            // The child gets a copy of the launcher's environment. PE_PORT and PE_OPEN_BROWSER are
            // always overwritten, while PE_BUILTIN_ACCOUNTS is filled in only when it is not
            // already set.
            if (psi.EnvironmentVariables["PE_BUILTIN_ACCOUNTS"] == null) psi.EnvironmentVariables["PE_BUILTIN_ACCOUNTS"] = "1";
            psi.EnvironmentVariables["PE_OPEN_BROWSER"] = "0";
            try
            {
                serverProc = Process.Start(psi);
                weSpawnedServer = true;
                LogLine("server spawned pid=" + serverProc.Id);
                // The handlers are attached before asynchronous reading begins. A null Data value
                // marks the end of a stream and is not written.
                serverProc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(logFile, e.Data, "out"); };
                serverProc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendLog(logFile, e.Data, "err"); };
                serverProc.BeginOutputReadLine();
                serverProc.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                Show("启动本地服务失败：\n" + ex.Message, "PE-Workbench");
                return false;
            }
            // The health check runs once a second, up to 90 times, and each probe can add up to
            // 2.5 seconds of its own. A progress line is logged on every tenth try (i = 9, 19, …)
            // or on success; for example, success on the fourth try logs t=4 healthy=True. The
            // loop stops early if the spawned process has exited.
            for (int i = 0; i < 90; i++)
            {
                Thread.Sleep(1000);
                bool ok = HealthOk();
                if (i % 10 == 9 || ok)
                {
                    LogLine("wait-ready t=" + (i + 1) + " healthy=" + ok + " exited=" + (weSpawnedServer && serverProc.HasExited));
                }
                if (ok) return true;
                if (weSpawnedServer && serverProc.HasExited)
                {
                    break;
                }
            }
            // This point is reached either when all 90 tries run out or when the spawned process
            // exits early.
            Show("本地服务未能就绪。请查看日志：" + logFile, "PE-Workbench");
            return false;
        }

        // 先用令牌文件请求服务端自行关闭，超过时限才直接结束进程。
        public static void ShutdownServer()
        {
            // The token is read from the data folder and trimmed. If the file is missing, empty or
            // unreadable, the HTTP request is skipped and only the kill fallback can run.
            string tokenFile = Path.Combine(rootDir, "data", ".shutdown-token");
            string token = null;
            try
            {
                if (File.Exists(tokenFile)) token = File.ReadAllText(tokenFile).Trim();
            }
            catch { }
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/shutdown");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 3000;
                    byte[] body = Encoding.UTF8.GetBytes("{\"token\":\"" + token + "\"}");
                    req.ContentLength = body.Length;
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                    // The response is opened only so the request completes. An error status throws
                    // into the catch, which skips the wait and goes on to the fallback.
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                    }
                    // Health is polled up to 30 times, 500 ms apart, and the method returns as
                    // soon as the server stops answering. If it is still healthy after that,
                    // control falls through to the kill fallback.
                    for (int i = 0; i < 30; i++)
                    {
                        Thread.Sleep(500);
                        if (!HealthOk()) return;
                    }
                }
                catch { }
            }
            // 兜底：按 PID 结束由本程序启动的服务进程。
            if (weSpawnedServer && serverProc != null && !serverProc.HasExited)
            {
                try
                {
                    // taskkill /T /F force-ends the server and its child processes. The launcher
                    // waits up to 5 seconds for taskkill and then up to 2 seconds for the server
                    // process itself.
                    Process tk = Process.Start("taskkill.exe", "/PID " + serverProc.Id + " /T /F");
                    if (tk != null) tk.WaitForExit(5000);
                }
                catch { }
                try
                {
                    serverProc.WaitForExit(2000);
                }
                catch { }
            }
        }

        /// <summary>
        /// There is a fixed 1.5-second pause between stop and start. If a server this launcher did
        /// not start survives the token request, EnsureServer finds it healthy and reuses it. The
        /// health polling blocks the calling thread, which is the UI thread when this is called
        /// from the tray menu.
        /// </summary>
        public static void RestartServer()
        {
            ShutdownServer();
            Thread.Sleep(1500);
            EnsureServer();
            if (mainForm != null) mainForm.Navigate();
        }

        public static void OpenLog()
        {
            // This opens the server's output log, not launcher.log. Any failure to start notepad
            // is ignored.
            try { Process.Start("notepad.exe", Path.Combine(rootDir, "logs", "server.log")); }
            catch { }
        }

        /// <summary>
        /// OnClosing cancels a user close and hides the window only while this is false.
        /// </summary>
        public static bool Quitting = false;
        static MainForm mainForm;
    }

    /// <summary>
    /// MainForm is the visible window: it holds a WebView2 control filling the client area and a
    /// tray icon whose menu can reopen the window, show the log, restart the server, or quit.
    /// </summary>
    class MainForm : Form
    {
        WebView2 webView;
        NotifyIcon tray;

        public MainForm()
        {
            Text = "药物经济学工作台 · PE-Workbench";
            Width = 1440;
            Height = 900;
            StartPosition = FormStartPosition.CenterScreen;
            try
            {
                string ico = Path.Combine(Program.RootDir, "web", "favicon.ico");
                // The same favicon is loaded for the form and, further down, for the tray icon. If
                // the file is missing or unreadable, the default icon stays.
                if (File.Exists(ico)) Icon = new System.Drawing.Icon(ico);
            }
            catch { }

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);

            tray = new NotifyIcon();
            tray.Text = "药物经济学工作台";
            try
            {
                string ico = Path.Combine(Program.RootDir, "web", "favicon.ico");
                if (File.Exists(ico)) tray.Icon = new System.Drawing.Icon(ico);
            }
            catch { }
            ContextMenuStrip menu = new ContextMenuStrip();
            // This item and a double-click on the tray icon both restore a window that OnClosing
            // has hidden.
            menu.Items.Add("打开工作台", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("查看服务日志", null, delegate { Program.OpenLog(); });
            menu.Items.Add("重启服务", null, delegate { Program.RestartServer(); });
            menu.Items.Add(new ToolStripSeparator());
            // Quitting is set and the server stopped before Application.Exit ends the message
            // loop. The tray icon is hidden so it does not linger after the process ends.
            menu.Items.Add("退出", null, delegate { Program.Quitting = true; Program.ShutdownServer(); tray.Visible = false; Application.Exit(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            tray.Visible = true;

            // Start-up waits for Shown so the window is on screen before EnsureServer blocks for
            // as long as its polling takes.
            Shown += async delegate { await InitializeAsync(); };
            FormClosing += OnClosing;
        }

        /// <summary>
        /// EnsureServer runs synchronously before the first await, so the window does not respond
        /// to input while the server starts. On failure EnsureServer has already reported the
        /// reason, and the application simply exits.
        /// </summary>
        async System.Threading.Tasks.Task InitializeAsync()
        {
            Program.LogLine("InitializeAsync: start");
            // 确保本地服务已启动，成功后加载页面。
            bool ok = Program.EnsureServer();
            Program.LogLine("InitializeAsync: EnsureServer=" + ok);
            if (!ok)
            {
                Program.Quitting = true;
                Application.Exit();
                return;
            }
            try
            {
                // 内嵌视图需要可写的数据目录；这里使用用户本地应用数据目录。
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PE-Workbench", "webview2");
                // 找到 Evergreen 运行时目录时显式传入，否则交由 WebView2 自行查找。
                string wvDir = Program.FindWebView2Runtime();
                Program.LogLine("InitializeAsync: WebView2 runtime folder = " + (wvDir == null ? "(registry discovery)" : wvDir));
                // The creation properties must be set before EnsureCoreWebView2Async. Passing a
                // null environment makes WebView2 build one from these properties.
                webView.CreationProperties = new CoreWebView2CreationProperties();
                webView.CreationProperties.UserDataFolder = userData;
                if (wvDir != null) webView.CreationProperties.BrowserExecutableFolder = wvDir;
                await webView.EnsureCoreWebView2Async(null, null);
                Program.LogLine("InitializeAsync: EnsureCoreWebView2Async done");
                // The handler is attached before the first Navigate, so the first completed
                // navigation is already seen.
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                Navigate();
            }
            catch (Exception ex)
            {
                // 没有 WebView2 运行时时，退而求其次用系统浏览器打开，保证仍然可用。
                Program.LogLine("InitializeAsync failed: " + ex.Message);
                Program.Show("内嵌视图组件（WebView2 Runtime）不可用：\n" + ex.Message + "\n\n将改用系统浏览器打开工作台。\n提示：安装或更新 Microsoft Edge WebView2 运行时后，可回到本窗口使用。", "PE-Workbench");
                // The URL is handed to the shell, which opens it in the default browser. The
                // window stays open without a web view.
                try { Process.Start("http://127.0.0.1:" + Program.Port); } catch { }
            }
        }

        public void Navigate()
        {
            // This does nothing until WebView2 is initialized, for example on the browser fallback
            // path or after a restart that happens before initialization.
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Navigate("http://127.0.0.1:" + Program.Port);
            }
        }

        // 指定了 --shot 时，页面导航完成后抓一次窗口截图，再关闭程序。
        async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The capture happens at most once: it is skipped outside screenshot mode and once the
            // file exists, so later navigations do not capture again.
            if (Program.ShotFile == null || File.Exists(Program.ShotFile)) return;
            if (webView.CoreWebView2 != null && e.IsSuccess)
            {
                try
                {
                    // ExecuteScriptAsync returns its result JSON-encoded, so the stored title
                    // keeps its quotes.
                    string title = await webView.CoreWebView2.ExecuteScriptAsync("document.title || ''");
                    // 页面标题另存到截图旁的 .txt 文件。
                    try { File.WriteAllText(Program.ShotFile + ".txt", "title=" + title); } catch { }
                }
                catch { }
            }
            // 在独立线程里截图，避免阻塞 UI 线程。
            Action capture = delegate()
            {
                // The capture runs on a pool thread. The 3.5-second sleep lets the page render
                // without blocking the UI thread.
                Thread.Sleep(3500);
                try { CaptureWindow(Program.ShotFile); } catch { }
                Thread.Sleep(600);
                try
                {
                    // The final steps are marshalled back to the UI thread in this order: restart
                    // the server, wait 4 seconds, shut it down, hide the tray icon and exit.
                    this.BeginInvoke(new Action(delegate()
                    {
                        Program.Quitting = true;
                        Program.RestartServer();
                        Thread.Sleep(4000);
                        Program.ShutdownServer();
                        tray.Visible = false;
                        Application.Exit();
                    }));
                }
                catch { }
            };
            System.Threading.Tasks.Task.Run(capture);
        }

        /// <summary>
        /// Only a user close that happens while Quitting is false is cancelled and turned into
        /// hiding the window. Closes from Application.Exit and other reasons go through.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // 用户关闭窗口时只隐藏到托盘；系统关机或被任务管理器结束时一并关闭服务。
            if (!Program.Quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            // On a Windows shutdown or a Task Manager close, the server is stopped here, because
            // Main may not get as far as its own call to ShutdownServer.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                Program.Quitting = true;
                Program.ShutdownServer();
                tray.Visible = false;
            }
        }

        // 抓整个窗口（含原生标题栏与内嵌的 WebView2 内容）供外部检查。
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// GetWindowRect gives the outer window bounds, title bar included. PrintWindow draws the
        /// window into a device context.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        private void CaptureWindow(string file)
        {
            RECT r;
            // The size comes from the full window rectangle. If the call fails or the rectangle is
            // empty, no file is written.
            if (!GetWindowRect(this.Handle, out r)) return;
            int w = r.Right - r.Left;
            int h = r.Bottom - r.Top;
            if (w <= 0 || h <= 0) return;
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    IntPtr hdc = g.GetHdc();
                    try
                    {
                        // 2 = PW_RENDERFULLCONTENT，使 WebView2 落地层也被绘制。
                        PrintWindow(this.Handle, hdc, 2);
                    }
                    finally
                    {
                        // The device context is released in finally, because Graphics cannot be
                        // used again until ReleaseHdc is called.
                        g.ReleaseHdc(hdc);
                    }
                    // The image is always written in PNG format, whatever extension the file name
                    // has.
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
