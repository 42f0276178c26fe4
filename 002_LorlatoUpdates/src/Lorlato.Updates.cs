/*
 * Runs a tray-resident update center for one installation directory. Main checks the arguments and
 * the root, takes a named mutex for that root and hands control to UpdateContext; if another
 * instance already holds the mutex, Main wakes it through a named event instead. UpdateContext
 * polls on a one-second timer and, about once an hour, fetches the manifest on the thread pool and
 * parses it with the embedded RSA key. It opens UpdateWindow when a higher sequence arrives or the
 * user asked to see the window. UpdateWindow steps through the check, download and install screens
 * by rebuilding its content panel at each step. UpdateCore does the downloading, process detection
 * and installer launch.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Lorlato.Updates
{
    /// <summary>
    /// Holds the RSA public key in XML key-value form, which Check passes to UpdateCore.Parse along
    /// with the fetched manifest text.
    /// </summary>
    public static class UpdateKey
    {
        public const string Xml =
        "<RSAKeyValue><Modulus>w1RnjrHVO7GLhHFIOGW1/kN47x/wMvAJg4ASd3tG3kyTutZ5yuhiwmx3YQEGqUo5YK1rq/1nxMEXYEMrheyRsiNJ05b7IkcIJ/n0jOL+b+JSA+L4b8q9JimTiZjBW51pZHK5vxnGY9QDqOb3lFldCebJHIVZNxk1LaMKfVXfWS9H2vqmiAaZIPjmrqspfpXr3/ohk/u7xhLhy7WLkjTQcSu7RnSbz33DN9bFJt84CYVXiicCu4ha+2FhXf/FzccEq6Vyqpxx1sICtc7eZelVYUOUlnnAxBnnGsTzwj8UXWOv05JlsJbJPYGQYS21IizmPzoqFNAuw/9MeOlUMhQDvw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    /// <summary>
    /// The update window has one fixed header and side rail; every state change clears and refills
    /// only the content panel. Calls from worker threads must go through Ui, and the busy flag
    /// keeps a download from being started twice or interrupted by a new check.
    /// </summary>
    public sealed class UpdateWindow : Form
    {
        private static readonly Color Bg = Color.FromArgb(16, 27, 39);
        private static readonly Color PanelBg = Color.FromArgb(20, 35, 49);
        private static readonly Color Side = Color.FromArgb(12, 24, 34);
        private static readonly Color TextColor = Color.FromArgb(232, 242, 250);
        private static readonly Color Muted = Color.FromArgb(154, 177, 194);
        private static readonly Color Accent = Color.FromArgb(53, 201, 220);
        private static readonly Color Border = Color.FromArgb(41, 63, 80);

        /// <summary>
        /// Installation directory, shown on most screens and passed to process detection and the
        /// installer.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Called after the installer has been launched successfully; the context passes its Exit
        /// method here.
        /// </summary>
        private readonly Action installedExit;
        private Panel content;
        private Label title;
        private Label detail;
        private Label percent;
        private ProgressBar progress;
        /// <summary>
        /// Manifest result last shown by Available, which StartDownload and Ready both rely on.
        /// </summary>
        private UpdateInfo info;
        /// <summary>
        /// Local path returned by UpdateCore.Download, set only when a download completes.
        /// </summary>
        private string package;
        private bool busy;
        /// <summary>
        /// Set when the user picks the change-location button, so the install screen and the
        /// installer run in relocation mode.
        /// </summary>
        private bool move;
        /// <summary>
        /// A new source is created for each download; cancelling it sends the user back to the
        /// Available screen.
        /// </summary>
        private CancellationTokenSource cancellation;

        public UpdateWindow(string location, Action finish)
        {
            root = location;
            installedExit = finish;
            Text = "LORLATO · 更新中心";
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(920, 620);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            ForeColor = TextColor;
            Font = new Font("Microsoft YaHei UI", 9F);
            // A missing resource stream is tolerated here, so the window simply keeps the default
            // icon.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorlato.ico"))
                if (icon != null) this.Icon = new Icon(icon);

            Panel header = new Panel { Bounds = new Rectangle(0, 0, 920, 78), BackColor = Bg };
            Controls.Add(header);
            using (Stream logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorlato.png"))
            {
                if (logo != null)
                    using (Image image = Image.FromStream(logo))
                        header.Controls.Add(new PictureBox { Image = new Bitmap(image), Bounds = new Rectangle(26, 18, 42, 42), SizeMode = PictureBoxSizeMode.Zoom });
            }
            header.Controls.Add(LabelAt("LORLATO", 80, 15, 160, 27, 17F, TextColor));
            header.Controls.Add(LabelAt("Welterix Cloud C01", 80, 44, 180, 20, 9F, Muted));
            header.Controls.Add(LabelAt("安装与更新", 275, 28, 200, 26, 10F, Muted));

            Panel rail = new Panel { Bounds = new Rectangle(0, 79, 220, 496), BackColor = Side };
            Controls.Add(rail);
            rail.Controls.Add(LabelAt("WELTERIX / CLOUD C01", 25, 28, 180, 22, 9F, Accent));
            rail.Controls.Add(LabelAt("在线更新", 25, 65, 180, 42, 21F, TextColor));
            rail.Controls.Add(LabelAt("01   查看更新", 25, 145, 180, 30, 10F, TextColor));
            rail.Controls.Add(LabelAt("02   下载", 25, 195, 180, 30, 10F, Muted));
            rail.Controls.Add(LabelAt("03   安装", 25, 245, 180, 30, 10F, Muted));
            rail.Controls.Add(LabelAt("LORLATO 官方", 25, 450, 180, 25, 9F, Muted));

            content = new Panel { Bounds = new Rectangle(220, 79, 700, 496), BackColor = Bg };
            Controls.Add(content);
            Controls.Add(LabelAt("Welterix Cloud C01", 24, 589, 250, 23, 9F, Muted));
            Controls.Add(LabelAt("保留授权、设置和记录", 640, 589, 250, 23, 9F, Muted));

            // Closing the window during a download cancels it instead of leaving the worker
            // running.
            FormClosing += delegate { if (busy && cancellation != null) cancellation.Cancel(); };
            Checking();
        }

        private static Label LabelAt(string text, int x, int y, int width, int height, float size, Color color)
        {
            return new Label { Text = text, Bounds = new Rectangle(x, y, width, height), ForeColor = color, Font = new Font("Microsoft YaHei UI", size), BackColor = Color.Transparent, AutoEllipsis = true };
        }

        /// <summary>
        /// Marshals an action to the UI thread. It drops the action once the form is disposed, and
        /// it ignores the InvalidOperationException that BeginInvoke throws when the window handle
        /// is already gone.
        /// </summary>
        private void Ui(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(action); } catch (InvalidOperationException) { } }
            else action();
        }

        /// <summary>
        /// Replaces everything in the content panel with a heading and an optional description.
        /// When there is no description, detail is set to null so a stale label is not kept.
        /// </summary>
        private void Clear(string heading, string description)
        {
            content.Controls.Clear();
            title = LabelAt(heading, 32, 27, 625, 45, 22F, TextColor);
            content.Controls.Add(title);
            if (!String.IsNullOrEmpty(description))
            {
                detail = LabelAt(description, 34, 83, 620, 50, 10F, Muted);
                content.Controls.Add(detail);
            }
            else detail = null;
        }

        /// <summary>
        /// Creates a 43-pixel-high flat button in the content panel. A primary button is drawn with
        /// the accent fill and an accent border, and a secondary one with the background fill and
        /// the border color.
        /// </summary>
        private Button ButtonAt(string text, int x, int y, int width, bool primary, Action action)
        {
            Button button = new Button
            {
                Text = text,
                Bounds = new Rectangle(x, y, width, 43),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Bg,
                ForeColor = primary ? Side : TextColor,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            button.Click += delegate { action(); };
            content.Controls.Add(button);
            return button;
        }

        private void ShowLocation(int y)
        {
            content.Controls.Add(LabelAt("安装位置", 34, y, 120, 24, 9F, Muted));
            content.Controls.Add(LabelAt(root, 34, y + 28, 620, 54, 9F, TextColor));
        }

        public void Checking()
        {
            Clear("正在检查更新", null);
            ButtonAt("关闭", 492, 420, 165, false, Close);
        }

        /// <summary>
        /// Shows the result of a check and resets busy and move. The notes loop starts at y 230 and
        /// adds 29 per note, stopping once y passes 310: after the third note y is 317, so at most
        /// three notes are shown.
        /// </summary>
        public void Available(UpdateInfo update)
        {
            info = update;
            busy = false;
            move = false;
            // A sequence strictly greater than the built-in constant counts as newer. Check also
            // calls this method when the sequence is exactly equal, and in that case the screen
            // reads as up to date and offers a re-check.
            bool newer = info.Sequence > 2026102002L;
            Clear(newer ? "发现新版本" : "已是最新版本", null);
            Panel summary = new Panel { Bounds = new Rectangle(34, 91, 620, 80), BackColor = PanelBg };
            content.Controls.Add(summary);
            summary.Controls.Add(LabelAt("当前版本", 18, 10, 230, 20, 9F, Muted));
            summary.Controls.Add(LabelAt("2026.10.20 R9", 18, 36, 260, 30, 14F, TextColor));
            summary.Controls.Add(LabelAt("可用版本", 320, 10, 260, 20, 9F, Muted));
            summary.Controls.Add(LabelAt(info.Version, 320, 36, 280, 30, 14F, TextColor));
            content.Controls.Add(LabelAt("本次更新", 34, 194, 620, 26, 10F, Muted));
            int y = 230;
            foreach (string note in info.Notes)
            {
                content.Controls.Add(LabelAt("•  " + note, 34, y, 620, 25, 10F, TextColor));
                y += 29;
                if (y > 310) break;
            }
            ShowLocation(326);
            // The change-location path downloads the package even when the sequence is not newer,
            // then launches the installer with move set.
            ButtonAt("更改位置", 516, 320, 136, false, delegate { move = true; StartDownload(); });
            ButtonAt("稍后提醒", 328, 420, 145, false, Close);
            // When nothing is newer, the primary button resets to the checking screen and raises
            // RefreshRequested so the context fetches the manifest again.
            ButtonAt(newer ? "下载更新" : "重新检查", 492, 420, 165, true, delegate { if (newer) StartDownload(); else { Checking(); CheckAgain(); } });
        }

        public bool Busy { get { return busy; } }
        public event Action RefreshRequested;
        /// <summary>
        /// Does nothing when no handler is attached, so a window created outside the context can
        /// still show this button.
        /// </summary>
        private void CheckAgain() { if (RefreshRequested != null) RefreshRequested(); }

        public void NoUpdate()
        {
            Clear("已是最新版本", "当前版本：2026.10.20 R9");
            ShowLocation(180);
            ButtonAt("关闭", 492, 420, 165, true, Close);
        }

        /// <summary>
        /// Clearing busy here keeps a failed download from blocking later checks.
        /// </summary>
        public void Error(string message)
        {
            busy = false;
            Clear("暂时无法更新", message);
            ShowLocation(180);
            ButtonAt("稍后再说", 328, 420, 145, false, Close);
            ButtonAt("重试", 492, 420, 165, true, delegate { Checking(); CheckAgain(); });
        }

        /// <summary>
        /// Runs the download on the thread pool and reports progress through Ui. Completion goes to
        /// Ready. Cancellation goes back to Available, and any other failure goes to Error. The
        /// early return stops a second download while one is running or before any manifest has
        /// arrived.
        /// </summary>
        private async void StartDownload()
        {
            if (busy || info == null) return;
            busy = true;
            cancellation = new CancellationTokenSource();
            Clear("正在下载", "下载时可继续使用 MT4。");
            percent = LabelAt("0%", 34, 170, 620, 55, 28F, TextColor);
            content.Controls.Add(percent);
            progress = new ProgressBar { Bounds = new Rectangle(34, 238, 620, 8), Maximum = 100, Style = ProgressBarStyle.Continuous };
            content.Controls.Add(progress);
            ButtonAt("取消下载", 328, 420, 145, false, delegate { cancellation.Cancel(); });
            ButtonAt("后台下载", 492, 420, 165, false, delegate { WindowState = FormWindowState.Minimized; });
            try
            {
                package = await Task.Run<string>(delegate
                {
                    return UpdateCore.Download(info, delegate(int value)
                    {
                        Ui(delegate
                        {
                            if (progress != null && !progress.IsDisposed)
                            {
                                // The bar value is capped at 100 so an out-of-range report cannot
                                // exceed the ProgressBar maximum.
                                progress.Value = Math.Min(100, value);
                                percent.Text = value + "%";
                            }
                        });
                    }, cancellation.Token);
                });
                // The form may have been closed and disposed while awaiting, so no controls are
                // touched after that.
                if (IsDisposed) return;
                busy = false;
                Ready();
            }
            catch (Exception exception)
            {
                if (IsDisposed) return;
                busy = false;
                // A cancelled token is treated as the user's choice regardless of which exception
                // surfaced, so it shows the offer again rather than an error.
                if (cancellation.IsCancellationRequested) Available(info);
                else Error(Friendly(exception));
            }
        }

        /// <summary>
        /// Lists the processes that UpdateCore.Running reports for the root. While any are listed,
        /// the primary button only rebuilds this screen to re-detect them; otherwise it launches
        /// the installer and then calls installedExit. The process list is captured once each time
        /// the screen is built.
        /// </summary>
        private void Ready()
        {
            if (IsDisposed) return;
            try
            {
                string[] running = UpdateCore.Running(root);
                Clear(running.Length > 0 ? "请先关闭以下程序" : "可以安装了", null);
                int y = 105;
                foreach (string process in running)
                {
                    content.Controls.Add(LabelAt(process + "    运行中", 34, y, 620, 32, 12F, TextColor));
                    y += 38;
                }
                if (running.Length == 0)
                    content.Controls.Add(LabelAt(move ? "打开安装器后，选择“更改位置”。" : "下载完成，更新包检查通过。", 34, 104, 620, 35, 11F, Muted));
                ShowLocation(270);
                ButtonAt("稍后安装", 328, 420, 145, false, Close);
                ButtonAt(running.Length > 0 ? "重新检测" : move ? "更改位置" : "安装更新", 492, 420, 165, true, delegate
                {
                    // Calling Ready again re-queries the running processes and rebuilds the screen
                    // from scratch.
                    if (running.Length > 0) Ready();
                    else
                    {
                        try
                        {
                            UpdateCore.LaunchInstaller(package, root, info, move);
                            installedExit();
                        }
                        catch (Exception exception) { Error(Friendly(exception)); }
                    }
                });
            }
            catch (Exception exception) { Error(Friendly(exception)); }
        }

        /// <summary>
        /// Turns an exception into user-facing text. Messages from InvalidDataException and
        /// IOException are shown as they are, web errors become a network hint, and anything else
        /// becomes a generic retry message.
        /// </summary>
        public static string Friendly(Exception e)
        {
            if (e is InvalidDataException || e is IOException) return e.Message;
            if (e is WebException) return "请检查网络后重试。";
            return "请稍后重试，或联系 LORLATO 支持。";
        }
    }

    /// <summary>
    /// Message-loop owner with no main form: it keeps the tray icon alive, decides when to check,
    /// and closes the application once the window is gone and no watched process is running.
    /// </summary>
    public sealed class UpdateContext : ApplicationContext
    {
        private readonly string root;
        private readonly EventWaitHandle signal;
        private Timer timer;
        private UpdateWindow window;
        private NotifyIcon tray;
        private bool checking;
        private bool manual;
        private bool exiting;
        /// <summary>
        /// MinValue makes the first timer tick start a check at once.
        /// </summary>
        private DateTime next = DateTime.MinValue;
        /// <summary>
        /// Process-based shutdown is held off for the first 60 seconds after start.
        /// </summary>
        private DateTime processCheck = DateTime.UtcNow.AddSeconds(60);

        public UpdateContext(string path, bool show, EventWaitHandle wake)
        {
            root = path;
            manual = show;
            signal = wake;
            // The one-second timer drives the wake-up signal, the process watch and the hourly
            // check.
            timer = new Timer { Interval = 1000 };
            timer.Tick += Tick;
            timer.Start();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开更新中心", null, delegate { manual = true; ShowWindow(); Check(); });
            menu.Items.Add("退出更新中心", null, delegate { Exit(); });
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lorlato.ico"))
                tray = new NotifyIcon { Text = "LORLATO 更新中心", Icon = new Icon(icon), ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { manual = true; ShowWindow(); Check(); };
            if (show) ShowWindow();
        }

        private void Tick(object sender, EventArgs e)
        {
            // WaitOne with a zero timeout only polls the signal. The event is auto-reset, so each
            // Set from a second launch opens the window once.
            if (signal.WaitOne(0))
            {
                manual = true;
                ShowWindow();
                Check();
            }
            if (DateTime.UtcNow >= processCheck)
            {
                // After the first 60 seconds the process watch runs every 10 seconds.
                processCheck = DateTime.UtcNow.AddSeconds(10);
                try
                {
                    // Exit happens only while no window is open. An IOException from process
                    // detection is ignored, and the watch tries again on a later tick.
                    if (window == null && UpdateCore.Running(root).Length == 0)
                    {
                        Exit();
                        return;
                    }
                }
                catch (IOException)
                {
                }
            }
            if (DateTime.UtcNow >= next && !checking) Check();
        }

        private void ShowWindow()
        {
            if (window == null || window.IsDisposed)
            {
                window = new UpdateWindow(root, Exit);
                window.RefreshRequested += delegate { Check(); };
                // Closing the window ends manual mode and pushes the next automatic check an hour
                // away.
                window.FormClosed += delegate { window = null; manual = false; next = DateTime.UtcNow.AddHours(1); };
                window.Show();
            }
            else
            {
                // An existing window is restored from minimized and brought forward instead of
                // creating a duplicate.
                window.WindowState = FormWindowState.Normal;
                window.Activate();
            }
        }

        /// <summary>
        /// Fetches and parses the manifest off the UI thread. It skips the work while a check is
        /// running, while exiting, or while the window is downloading. The next automatic check is
        /// scheduled an hour out before the request starts, so a failure does not cause a retry on
        /// every tick.
        /// </summary>
        private async void Check()
        {
            if (checking || exiting || (window != null && window.Busy)) return;
            checking = true;
            next = DateTime.UtcNow.AddHours(1);
            try
            {
                UpdateInfo result = await Task.Run<UpdateInfo>(delegate
                {
                    return UpdateCore.Parse(UpdateCore.FetchManifest(), UpdateKey.Xml);
                });
                // Exit may have run during the await, and showing a window at that point would
                // reopen UI during shutdown.
                if (exiting) return;
                UpdateInfo update = result;
                // Automatic checks stay silent unless the sequence is higher; manual checks always
                // show a result.
                if (update.Sequence > 2026102002L || manual)
                {
                    ShowWindow();
                    if (update.Sequence >= 2026102002L) window.Available(update);
                    else window.NoUpdate();
                }
            }
            catch (Exception exception)
            {
                // Errors are shown only when the user asked for the check; background failures
                // wait for the next scheduled attempt.
                if (manual && !exiting)
                {
                    ShowWindow();
                    window.Error(UpdateWindow.Friendly(exception));
                }
            }
            finally { checking = false; }
        }

        /// <summary>
        /// Setting exiting first makes any check still in flight discard its result. ExitThread
        /// ends the Application.Run loop in Main.
        /// </summary>
        private void Exit()
        {
            exiting = true;
            timer.Stop();
            if (window != null) window.Dispose();
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                // Hiding the tray icon before disposing it removes it from the notification area.
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (window != null) window.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            bool check = false;
            // The trailing separator is trimmed so the comparison below matches the form returned
            // by UpdateCore.Root.
            string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Only --check and --root followed by a value are accepted; any other argument
                    // makes the launch fail.
                    if (args[i] == "--check") check = true;
                    else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                    else throw new ArgumentException("启动参数无效。");
                }
                // The normalized root must match this executable's own directory, compared
                // case-insensitively, so the update center only serves the folder it lives in.
                root = UpdateCore.Root(root);
                if (!String.Equals(root, Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("请从安装目录打开更新中心。");
                bool created;
                // The mutex and the show event share a root-derived name, so only one instance can
                // run per installation.
                using (Mutex mutex = new Mutex(true, UpdateCore.MutexName(root), out created))
                using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, UpdateCore.MutexName(root) + "-Show"))
                {
                    if (!created)
                    {
                        // A --check launch that finds an instance already running exits without
                        // bringing the window up.
                        if (!check) show.Set();
                        return 0;
                    }
                    try
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        // A --check start runs in the tray only, without opening the window at
                        // first.
                        using (UpdateContext context = new UpdateContext(root, !check, show))
                            Application.Run(context);
                    }
                    finally { mutex.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception exception)
            {
                if (!check)
                    MessageBox.Show(UpdateWindow.Friendly(exception), "LORLATO · 更新中心", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;
            }
        }
    }
}
