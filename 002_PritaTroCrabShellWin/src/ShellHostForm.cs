/*
 * Main window that shows the local shell page in a WebView2 control, with a tray icon that keeps
 * the app alive. After the window is first shown, it starts the runtime either as an external
 * process or as an embedded server, then sets up WebView2 and navigates to RuntimeUrl. A status
 * label stands in for the WebView until a navigation succeeds or whenever startup fails. Closing
 * the window hides it to the tray unless an explicit exit, a Windows shutdown or Task Manager
 * triggered the close. FormClosed then disposes the tray icon, the runtimes and the core process
 * in that order.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PritaTro.CrabShellWin;

internal sealed class ShellHostForm : Form
{
    /// <summary>
    /// Win32 ShowWindow command to restore a minimized window.
    /// </summary>
    private const int SwRestore = 9;
    private readonly ShellHostOptions options;
    private readonly CoreProcessManager coreProcess;
    private readonly RuntimeProcessManager runtimeProcess;
    private readonly EmbeddedShellRuntimeServer embeddedRuntime;
    private readonly WebView2 webView;
    private readonly Label statusLabel;
    private readonly NotifyIcon trayIcon;
    /// <summary>
    /// Set only by ExitApplicationAsync; it separates a real exit from the close-to-tray behaviour.
    /// </summary>
    private bool exitRequested;
    /// <summary>
    /// The balloon hint is shown at most once per process.
    /// </summary>
    private bool trayHintShown;
    /// <summary>
    /// Counts consecutive failed navigations; reset on any success.
    /// </summary>
    private int navigationRetryCount;

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public ShellHostForm(ShellHostOptions options)
    {
        this.options = options;
        coreProcess = new CoreProcessManager(options);
        runtimeProcess = new RuntimeProcessManager(options);
        // The embedded server gets three core-manager methods as delegates, so it can drive the
        // core process while this form owns and disposes it.
        embeddedRuntime = new EmbeddedShellRuntimeServer(
            options,
            coreProcess.EnsureRunningAsync,
            coreProcess.ConfigureCloudIdentityAsync,
            coreProcess.RestartAdapterAsync);

        Text = options.WindowTitle;
        var icon = ResolveApplicationIcon();
        if (icon is not null)
        {
            Icon = icon;
        }
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 720);
        Size = new Size(options.Width, options.Height);
        BackColor = Color.FromArgb(243, 246, 250);

        // The label and the WebView both fill the window; ShowStatus and a successful navigation
        // switch which of the two is visible.
        statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11F, FontStyle.Regular),
            ForeColor = Color.FromArgb(71, 85, 105),
            Text = "正在启动 小蟹AI..."
        };
        Controls.Add(statusLabel);

        webView = new WebView2
        {
            Dock = DockStyle.Fill,
            Visible = false
        };
        Controls.Add(webView);

        var menu = new ContextMenuStrip();
        menu.Items.Add("打开 小蟹AI", null, (_, _) => ActivateFromSecondInstance());
        menu.Items.Add("退出登录", null, async (_, _) => await LogoutFromTrayAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出程序", null, async (_, _) => await ExitApplicationAsync());
        trayIcon = new NotifyIcon
        {
            Text = "小蟹AI",
            Icon = icon ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        trayIcon.DoubleClick += (_, _) => ActivateFromSecondInstance();
    }

    /// <summary>
    /// Tries app.ico next to the executable, then the executable's own icon. A null result makes
    /// the tray fall back to the default application icon.
    /// </summary>
    private static Icon? ResolveApplicationIcon()
    {
        try
        {
            var installedIcon = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(installedIcon))
            {
                return new Icon(installedIcon);
            }
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)
                && File.Exists(Environment.ProcessPath))
            {
                return Icon.ExtractAssociatedIcon(Environment.ProcessPath);
            }
        }
        catch
        {
            // The tray icon is decorative; startup must not fail on icon lookup.
        }
        return null;
    }

    /// <summary>
    /// Startup begins only once the window is visible, so the status label shows progress. Errors
    /// are caught inside the startup method.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await StartRuntimeAndInitializeWebViewAsync();
    }

    /// <summary>
    /// The tray icon goes first so it does not linger. Core is disposed last, after both runtimes,
    /// and each step is logged.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        AppendLifecycleLog("dispose_begin");
        trayIcon.Visible = false;
        trayIcon.Dispose();
        runtimeProcess.Dispose();
        AppendLifecycleLog("external_runtime_disposed");
        embeddedRuntime.Dispose();
        AppendLifecycleLog("embedded_runtime_disposed");
        coreProcess.Dispose();
        AppendLifecycleLog("core_disposed_exit_complete");
        base.OnFormClosed(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        AppendLifecycleLog($"form_closing reason={e.CloseReason} exit_requested={exitRequested}");
        // A normal close, such as the user clicking the close button, is cancelled and the window
        // is hidden.
        if (!exitRequested
            && e.CloseReason is not CloseReason.WindowsShutDown and not CloseReason.TaskManagerClosing)
        {
            e.Cancel = true;
            Hide();
            AppendLifecycleLog("main_window_hidden_to_tray");
            if (!trayHintShown)
            {
                trayHintShown = true;
                trayIcon.ShowBalloonTip(
                    2500,
                    "小蟹AI",
                    "程序仍在托盘运行；退出登录或退出程序时 Core 才会离线。",
                    ToolTipIcon.Info);
            }
            return;
        }
        if (!exitRequested
            && e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
        {
            // Closes forced by shutdown or Task Manager still try to log out, blocking for up to
            // three seconds because FormClosing is synchronous. Failures are ignored so the close
            // goes ahead.
            try
            {
                using var shutdownCancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                embeddedRuntime.LogoutCurrentSessionAsync(shutdownCancel.Token, null, true)
                    .GetAwaiter().GetResult();
            }
            catch
            {
            }
        }
        base.OnFormClosing(e);
    }

    private void AppendLifecycleLog(string message)
    {
        ShellLifecycleLog.Write(options.RuntimeStateDir, message);
    }

    /// <summary>
    /// Used by the tray menu, a tray double-click and second launches. It does nothing once the
    /// form is disposed or before its handle exists.
    /// </summary>
    internal void ActivateFromSecondInstance()
    {
        AppendLifecycleLog("existing_process_activated");
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Show();
        // Show alone does not restore a minimized or background window; the native calls bring it
        // forward. user32 exists only on Windows.
        var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        if (windows) ShowWindowAsync(Handle, SwRestore);
        Activate();
        BringToFront();
        if (windows) SetForegroundWindow(Handle);
    }

    /// <summary>
    /// Passes false where the exit paths pass true. The window is then shown and the WebView
    /// reloaded only if it was initialized.
    /// </summary>
    private async Task LogoutFromTrayAsync()
    {
        await embeddedRuntime.LogoutCurrentSessionAsync(CancellationToken.None, null, false);
        ActivateFromSecondInstance();
        if (webView.CoreWebView2 is not null)
        {
            webView.CoreWebView2.Navigate(options.RuntimeUrl);
        }
    }

    private async Task ExitApplicationAsync()
    {
        AppendLifecycleLog("explicit_exit_begin");
        // A second exit request returns early, after the log line has already been written.
        if (exitRequested)
        {
            return;
        }
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // Logout gets four seconds. A failure or timeout is only logged, and the exit
            // continues.
            await embeddedRuntime.LogoutCurrentSessionAsync(timeout.Token, null, true);
        }
        catch (Exception ex)
        {
            ShellLifecycleLog.Write(options.RuntimeStateDir, "exit_logout_incomplete", error: ex);
        }
        AppendLifecycleLog("exit_closing_window");
        // Must be set before Close so OnFormClosing lets the close proceed instead of hiding to
        // the tray.
        exitRequested = true;
        trayIcon.Visible = false;
        Close();
    }

    /// <summary>
    /// With ManagedRuntime off, nothing is started and the WebView navigates to an already running
    /// service. Any failure leaves the WebView uninitialized and shows the error in the status
    /// label.
    /// </summary>
    private async Task StartRuntimeAndInitializeWebViewAsync()
    {
        ShellLifecycleLog.Write(options.RuntimeStateDir, "startup_begin", $"binary={Environment.ProcessPath}");
        try
        {
            if (options.ManagedRuntime)
            {
                ShowStatus("Starting Shell Runtime...");
                if (options.ExternalRuntime)
                {
                    await runtimeProcess.StartAsync(CancellationToken.None);
                }
                else
                {
                    await embeddedRuntime.StartAsync(CancellationToken.None);
                }
            }
            await InitializeWebViewAsync();
        }
        catch (Exception ex)
        {
            ShellLifecycleLog.Write(options.RuntimeStateDir, "startup_failed", error: ex);
            ShowStatus("Unable to start WinCrabShell local service.\r\n" + ex.Message);
        }
    }

    private async Task InitializeWebViewAsync()
    {
        AppendLifecycleLog("webview_initialize_begin");
        try
        {
            var userDataFolder = Path.Combine(options.RuntimeStateDir, "webview2");
            Directory.CreateDirectory(userDataFolder);
            // A bundled fixed runtime is used only if its msedgewebview2.exe exists; otherwise a
            // null folder selects the installed WebView2 Runtime.
            var fixedRuntimeRoot = Path.Combine(AppContext.BaseDirectory, "WebView2FixedRuntime");
            var fixedRuntimeExecutable = Path.Combine(fixedRuntimeRoot, "msedgewebview2.exe");
            var browserExecutableFolder = File.Exists(fixedRuntimeExecutable)
                ? fixedRuntimeRoot
                : null;
            var environmentOptions = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--no-proxy-server");
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder,
                userDataFolder,
                environmentOptions);
            await webView.EnsureCoreWebView2Async(environment);
            AppendLifecycleLog("webview_initialize_complete");
            webView.ZoomFactor = 1.0;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            // Restores the configured title whenever the page changes its document title.
            webView.CoreWebView2.DocumentTitleChanged += (_, _) => Text = options.WindowTitle;
            // A failed navigation is retried after 350 ms up to three times. The count goes 0 to 1
            // to 2 to 3, and the fourth consecutive failure shows the error instead.
            webView.NavigationCompleted += async (_, args) =>
            {
                if (!args.IsSuccess)
                {
                    AppendLifecycleLog("webview_navigation_failed status=" + args.WebErrorStatus);
                    if (navigationRetryCount < 3 && webView.CoreWebView2 is not null)
                    {
                        navigationRetryCount++;
                        await Task.Delay(350);
                        webView.CoreWebView2.Navigate(options.RuntimeUrl);
                        return;
                    }
                    ShowStatus("WinCrabShell local service is not reachable: " + args.WebErrorStatus);
                    return;
                }
                navigationRetryCount = 0;
                webView.ZoomFactor = 1.0;
                statusLabel.Visible = false;
                webView.Visible = true;
                AppendLifecycleLog("webview_navigation_ready");
            };
            // Navigation starts after the handler is attached, so the first result is handled too.
            webView.CoreWebView2.Navigate(options.RuntimeUrl);
        }
        catch (Exception ex)
        {
            ShellLifecycleLog.Write(options.RuntimeStateDir, "webview_initialize_failed", error: ex);
            ShowStatus("Unable to start WebView2 host.\r\n" + ex.Message);
        }
    }

    private void ShowStatus(string message)
    {
        webView.Visible = false;
        statusLabel.Visible = true;
        statusLabel.Text = message;
    }
}
