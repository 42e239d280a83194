using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dual2Watch.Setup;

/// <summary>A borderless, WebView2-hosted HTML UI (from the embedded wizard UI archive).
/// The page talks to this window through JSON messages.</summary>
internal sealed class CompanionWindow : Form
{
    /// <summary>
    /// The form and the browser share this colour, so no different colour shows before the page
    /// paints.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(10, 10, 11);
    private readonly WebView2 _browser = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Bg
    };

    public CompanionWindow()
    {
        Text = "Dual2Watch";
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "setup.ico"), 32, 32); } catch { /* branding is best-effort */ }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 496);
        MinimumSize = new Size(460, 496);
        // Equal minimum and maximum sizes keep the borderless window fixed at 460x496, the size
        // the page is laid out for.
        MaximumSize = new Size(460, 496);
        BackColor = Bg;
        ForeColor = Color.FromArgb(237, 237, 239);
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi; // sharp at any monitor scale instead of a bitmap stretch
        Controls.Add(_browser);
        // InitAsync catches its own exceptions, so nothing escapes this async handler into the
        // message loop.
        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // User data folder: must be writable.
            var baseDir = Path.Combine(Path.GetTempPath(), "Dual2WatchSetup");
            // Unique per process: a previous process's WebView2 child (msedgewebview2) may still hold
            // these folders open for one window, which otherwise fails the next run's CreateAsync.
            var tag = "app" + System.Diagnostics.Process.GetCurrentProcess().Id;

            WizardLog.Write("companion: starting");
            // The files are extracted before the browser starts, so the host mapping below points
            // at a filled folder.
            var uiDir = ExtractUi(Path.Combine(baseDir, "ui-" + tag));
            var userDataDir = Path.Combine(baseDir, "data-" + tag);

            // Create the environment with an explicit user data folder BEFORE the control initializes,
            // with timeouts so a hung WebView2 can never leave the window blank forever.
            var env = await WizardInit.WithTimeout(
                CoreWebView2Environment.CreateAsync(userDataFolder: userDataDir), 25, "WebView2 environment creation");
            // A timeout only ends the wait. The creation or initialization keeps running in the
            // background.
            await WizardInit.WithTimeout(_browser.EnsureCoreWebView2Async(env), 25, "WebView2 initialization");

            // CoreWebView2 is only non-null after EnsureCoreWebView2Async has completed.
            var core = _browser.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The handler is attached before navigation, so no early message from the page is
            // missed.
            core.WebMessageReceived += OnWebMessage;
            // Serve the UI from a real https origin so Web Components (ES modules) load.
            core.SetVirtualHostNameToFolderMapping(
                "setup.dual2watch.local", uiDir, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate("https://setup.dual2watch.local/app.html");
            WizardLog.Write("companion: navigated");
        }
        catch (Exception ex)
        {
            WizardLog.Write($"companion: FAILED: {ex}");
            MessageBox.Show(this,
                "Dual2Watch could not start (WebView2 problem).\n\n" + ex.Message,
                "Dual2Watch", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Any startup failure closes the window instead of leaving a blank one open.
            Close();
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        // Malformed JSON from the page is dropped instead of throwing on the UI thread.
        try { msg = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson); }
        catch { return; }

        // A missing "t" becomes an empty type, which matches no case and is ignored.
        var type = msg.TryGetProperty("t", out var t) ? t.GetString() ?? "" : "";
        switch (type)
        {
            case "drag":
                Native.DragWindow(Handle);
                break;
            case "min":
                WindowState = FormWindowState.Minimized;
                break;
            case "close":
                Close();
                break;
            case "copy":
                // The clipboard can be held open by another process. The copy is skipped on
                // failure, and a missing "text" copies an empty string.
                try { Clipboard.SetText(msg.TryGetProperty("text", out var s) ? s.GetString() ?? "" : ""); }
                catch { /* best-effort */ }
                break;
        }
    }

    /// <summary>Extracts the embedded wizard UI archive into the given folder, overwriting existing files.</summary>
    private static string ExtractUi(string dir)
    {
        var asm = typeof(CompanionWindow).Assembly;
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("wizard.zip", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("wizard.zip is not embedded in this build");

        Directory.CreateDirectory(dir);
        using var stream = asm.GetManifestResourceStream(resourceName)!;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            // Directory entries carry no data. Their folders are created from the file paths
            // instead.
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
            var outPath = Path.Combine(dir, entry.FullName);
            // Creates any nested folders the entry's path needs before writing the file.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            entry.ExtractToFile(outPath, overwrite: true);
        }
        return dir;
    }
}
