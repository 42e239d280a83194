/*
 * Runs the setup wizard UI inside a borderless WinForms window that hosts WebView2. At load it
 * unpacks an embedded HTML page from a zip into a per-run temp folder, serves it under a virtual
 * https host and waits for JSON messages keyed by "t". The page announces "ready" and gets an
 * "init" reply describing mode, folder and disk space. Later messages drive window moves, folder
 * browsing and install or uninstall. Run performs that work on the thread pool and blocks user
 * closing while it lasts. It streams "progress" messages back, then posts done or error, and after
 * success the window closes itself three seconds later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dual2Watch.Setup;

/// <summary>
/// Diagnostic log of the wizard's own lifecycle. A window that silently does nothing
/// (WebView2 hung creating its environment, a message that never reaches the page)
/// must at least leave a trace here.
/// </summary>
internal static class WizardLog
{
    public static void Write(string message)
    {
        try { File.AppendAllText(InstallService.LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n"); }
        catch { /* logging must never break the UI */ }
    }
}

/// <summary>Borderless WebView2 host loading the embedded "wizard" page.</summary>
internal sealed class SetupWindow : Form
{
    /// <summary>
    /// Fixed at construction; chooses the window title and the mode sent in the init message.
    /// </summary>
    private readonly bool _uninstallMode;
    private readonly bool _launchAfter;
    /// <summary>
    /// Set only after a successful install; LaunchApp prefers it over _dir.
    /// </summary>
    private string? _installedDir;
    private readonly WebView2 _browser = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Bg,
    };
    /// <summary>
    /// Replaced on each Run; OnFormClosing cancels whichever one is current.
    /// </summary>
    private CancellationTokenSource? _work;
    private string _dir = InstallService.DefaultDir;
    /// <summary>
    /// Starts true and is false only while Run's work is in flight.
    /// </summary>
    private bool _allowClose = true;

    private static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(10, 10, 11);

    public SetupWindow(bool uninstallMode, string? dir, bool launchAfter)
    {
        _uninstallMode = uninstallMode;
        _launchAfter = launchAfter;
        // A null or empty dir keeps the default folder.
        if (!string.IsNullOrEmpty(dir)) _dir = dir;
        WizardLog.Write("wizard: window created mode=" + (_uninstallMode ? "uninstall" : "install") + " dir=" + _dir);

        Text = _uninstallMode ? "Uninstall Dual2Watch" : "Install Dual2Watch";
        try { Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "setup.ico"), 32, 32); } catch { }
        FormBorderStyle = FormBorderStyle.None; // the page draws its own title bar
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(940, 620);
        BackColor = Bg;
        ForeColor = System.Drawing.Color.FromArgb(237, 237, 239);
        Font = new System.Drawing.Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;

        Controls.Add(_browser);
        // The async handler returns to the message loop at once; InitAsync catches its own
        // failures because nothing awaits this lambda.
        Load += async (_, _) => await InitAsync();
        FormClosing += OnFormClosing;
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only user closes are vetoed; a Close() from code or a system shutdown passes through
        // even during work.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // The page is told the close was refused so it can react.
            Post(new { t = "close-requested" });
        }
        // Signals any running work when the close goes through; a vetoed close leaves it running.
        else _work?.Cancel();
    }

    private async Task InitAsync()
    {
        try
        {
            string setupRoot = Path.Combine(Path.GetTempPath(), "Dual2WatchSetup");
            // The process id keeps concurrent setup runs in separate temp folders.
            var runId = Process.GetCurrentProcess().Id.ToString();

            // Temp housekeeping: remove UI and user-data folders left by other runs,
            // keeping only those of the current run.
            CleanupStale(setupRoot, keepRunId: runId);

            string uiDir = ExtractWizardUi(Path.Combine(setupRoot, "ui-" + runId));
            // A per-run WebView2 user data folder, so no browser profile is shared between runs.
            string userData = Path.Combine(setupRoot, "data-" + runId);
            WizardLog.Write("wizard: ui extracted, creating WebView2 environment");

            // Bound environment creation and initialization so we fail with a message
            // instead of hanging silently.
            var env = await WithTimeout(CoreWebView2Environment.CreateAsync(null, userData, null), 25, "WebView2 environment creation");
            // Each step waits at most 25 seconds, and a timeout surfaces as an exception in the
            // catch below.
            await WithTimeout(_browser.EnsureCoreWebView2Async(env), 25, "WebView2 initialization");
            CoreWebView2 core = _browser.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.WebMessageReceived += OnWebMessage;
            // The extracted folder is served under this host name, so the page loads over https
            // from local files.
            core.SetVirtualHostNameToFolderMapping("setup.dual2watch.local", uiDir, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate("https://setup.dual2watch.local/index.html");
            WizardLog.Write("wizard: navigated");
        }
        catch (Exception ex)
        {
            WizardLog.Write("wizard: INIT FAILED: " + ex);
            MessageBox.Show(this,
                "The setup wizard could not start (WebView2 problem).\n\n" + ex.Message +
                "\n\nIf this machine lacks the Microsoft Edge WebView2 Runtime, install it from\n" +
                "https://developer.microsoft.com/microsoft-edge/webview2/ and run setup again.",
                "Dual2Watch Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The process ends here; the wizard has no fallback UI without WebView2.
            Environment.Exit(1);
        }
    }

    private static Task<T> WithTimeout<T>(Task<T> task, int seconds, string what) => WizardInit.WithTimeout(task, seconds, what);

    private static Task WithTimeout(Task task, int seconds, string what) => WizardInit.WithTimeout(task, seconds, what);

    private static void CleanupStale(string baseDir, string keepRunId)
    {
        try
        {
            // When the base folder does not exist yet, enumeration throws and the outer catch
            // makes this a no-op. With run id 4120, every folder except ui-4120 and data-4120 is
            // deleted.
            foreach (string dir in Directory.EnumerateDirectories(baseDir))
            {
                string name = Path.GetFileName(dir);
                if (name == "ui-" + keepRunId || name == "data-" + keepRunId) continue;
                try { Directory.Delete(dir, recursive: true); } catch { /* another process may own it */ }
            }
        }
        catch { }
    }

    /// <summary>Unpack the embedded wizard UI (zip, not flat files) to a per-run temp folder.</summary>
    private static string ExtractWizardUi(string dir)
    {
        Assembly asm = typeof(SetupWindow).Assembly;
        // Matched by suffix because manifest resource names carry a namespace prefix.
        string? resource = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("wizard.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("wizard.zip is not embedded in this build — rebuild with build.ps1");
        Directory.CreateDirectory(dir);
        using Stream stream = asm.GetManifestResourceStream(resource)!;
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Zip directory entries have no content to extract; folders are created per file
            // instead.
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
            string target = Path.Combine(dir, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite lets the same per-run folder be extracted again without failing.
            entry.ExtractToFile(target, overwrite: true);
        }
        return dir;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        // Messages that are not valid JSON are ignored.
        try { msg = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson); } catch { return; }
        // A missing "t" becomes an empty string, which matches no case and does nothing.
        string t = msg.TryGetProperty("t", out JsonElement v) ? v.GetString() ?? "" : "";
        WizardLog.Write("wizard: msg '" + t + "'");

        switch (t)
        {
            case "ready":
                // The reply to "ready"; the page is expected to send "ready" once it can receive
                // messages, and Post drops anything sent before WebView2 exists.
                Post(new
                {
                    t = "init",
                    mode = _uninstallMode ? "uninstall" : "install",
                    dir = _dir,
                    installed = InstallService.IsInstalledHere(),
                    installedDir = InstallService.InstalledDir,
                    version = "2.4.0",
                    freeSpace = InstallService.FreeSpace(_dir),
                    requiredSpace = 62914560L,
                    launch = _launchAfter,
                });
                break;

            case "drag":
                Native.DragWindow(Handle);
                break;

            case "min":
                WindowState = FormWindowState.Minimized;
                break;

            case "close":
                _allowClose = true;
                Close();
                break;

            case "browse":
                // A missing or null "dir" makes Browse fall back to _dir.
                Browse(msg.TryGetProperty("dir", out JsonElement bd) ? bd.GetString() : _dir);
                break;

            case "install":
                // The page can send the directory it knows about; trust it, defaulting
                // here only when nothing usable was given.
                string? pageDir = msg.TryGetProperty("dir", out JsonElement pd) ? pd.GetString() : null;
                if (!string.IsNullOrWhiteSpace(pageDir)) _dir = pageDir;
                if (string.IsNullOrWhiteSpace(_dir)) _dir = InstallService.DefaultDir;
                // Boolean options count as true only when present and true.
                bool desktop = msg.TryGetProperty("desktop", out JsonElement dk) && dk.GetBoolean();
                bool launch = msg.TryGetProperty("launch", out JsonElement la) && la.GetBoolean();
                // The continuation adapts Task<string> to Run's Task<object?>. GetResult rethrows
                // a failed install's original exception, so Run's catch posts its real message.
                Run(
                    (progress, ct) => new InstallService().InstallAsync(_dir, desktop, progress, ct)
                        .ContinueWith<object?>(x => x.GetAwaiter().GetResult(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default),
                    result =>
                    {
                        // Runs on the UI thread, where result holds the folder that InstallAsync
                        // returned.
                        _installedDir = (string)result!;
                        Post(new { t = "install-done", dir = result });
                        if (launch) LaunchApp();
                    });
                break;

            case "uninstall":
                bool keep = msg.TryGetProperty("keepData", out JsonElement kd) && kd.GetBoolean();
                Run(
                    (progress, ct) => new InstallService().UninstallAsync(keep, progress, ct)
                        .ContinueWith<object?>(_ => null, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default),
                    _ =>
                    {
                        Post(new { t = "uninstall-done" });
                    });
                break;

            case "launch":
                LaunchApp();
                break;

            case "launch-demo":
                try
                {
                    // Full path: works from temp before install.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, "/app") { UseShellExecute = true });
                }
                catch (Exception ex) { WizardLog.Write("wizard: launch-demo failed: " + ex.Message); }
                break;

            case "copy":
                try { Clipboard.SetText(msg.TryGetProperty("text", out JsonElement ct) ? ct.GetString() ?? "" : ""); } catch { }
                break;
        }
    }

    /// <summary>Run install/uninstall off the UI thread, stream progress, then let the page flip to "done".</summary>
    private void Run(Func<IProgress<SetupProgress>, CancellationToken, Task<object?>> work, Action<object?> onDone)
    {
        // Set on the UI thread before the background task starts, so a close arriving at once is
        // already vetoed.
        _allowClose = false;
        _work = new CancellationTokenSource();
        // Created here on the UI thread, so Progress<T> raises its callbacks through that thread's
        // context.
        var progress = Progress();
        WizardLog.Write("wizard: run scheduled");
        _ = Task.Run(async () =>
        {
            try
            {
                WizardLog.Write("wizard: work start");
                // Awaited on a thread-pool thread; the UI thread stays free to pump WebView2
                // messages.
                object? result = await work(progress, _work.Token);
                WizardLog.Write("wizard: work done");
                // Control returns to the UI thread, since the window and WebView2 may only be
                // touched there.
                BeginInvoke(() =>
                {
                    _allowClose = true;
                    onDone(result);
                    // Give the page a moment to render the done screen before the
                    // wizard closes itself.
                    Task.Delay(3000).ContinueWith(_ => BeginInvoke(Close), TaskScheduler.Default);
                });
            }
            catch (Exception ex)
            {
                WizardLog.Write("wizard: work FAILED: " + ex.Message);
                BeginInvoke(() =>
                {
                    // Closing is re-enabled after a failure, but the window stays open so the page
                    // can show the error.
                    _allowClose = true;
                    Post(new { t = "error", message = ex.Message });
                });
            }
        });
    }

    private Progress<SetupProgress> Progress() => new(p =>
    {
        // Only the reports at exactly 2% and 100% reach the log; every report is still forwarded
        // to the page.
        if (p.Percent == 2 || p.Percent == 100) WizardLog.Write($"wizard: progress {p.Percent}% {p.Phase}");
        BeginInvoke(() => Post(new { t = "progress", phase = p.Phase, percent = p.Percent, detail = p.Detail }));
    });

    private void Browse(string? current)
    {
        using var dlg = new FolderBrowserDialog();
        dlg.Description = "Choose where to install Dual2Watch";
        try
        {
            string start = string.IsNullOrWhiteSpace(current) ? _dir : current!;
            // The dialog starts in the folder only if it exists, and any exception from a
            // malformed path is swallowed.
            if (Directory.Exists(start)) dlg.SelectedPath = start;
        }
        catch { }
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _dir = dlg.SelectedPath;
            // Free space is recomputed for the new folder so the page can compare it with the
            // required space it got in init.
            Post(new { t = "dir", dir = _dir, freeSpace = InstallService.FreeSpace(_dir) });
        }
    }

    /// <summary>Launch the installed app.</summary>
    private void LaunchApp()
    {
        // Before any install in this session, this falls back to the chosen folder and launches
        // only if the executable already exists there.
        string exe = Path.Combine(_installedDir ?? _dir, "Dual2Watch.exe");
        if (File.Exists(exe))
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _installedDir ?? _dir });
    }

    /// <summary>
    /// Messages are dropped when WebView2 has not finished initializing.
    /// </summary>
    private void Post(object msg) => _browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(msg));
}

internal static class Native
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);
    /// <summary>Lets a borderless window be dragged by its own title region.</summary>
    public static void DragWindow(IntPtr handle)
    {
        // Mouse capture is released first so Windows can take over the button press.
        ReleaseCapture();
        // A non-client left-button-down on the caption area makes Windows start a normal window
        // move.
        SendMessage(handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)0x2 /*HTCAPTION*/, IntPtr.Zero);
    }
}
