using System.Diagnostics;

namespace Dual2Watch.Setup.Tests;

/// <summary>The built Dual2Watch.Setup.exe, run under mono with HOME in a fresh temp folder.</summary>
internal sealed class Setup
{
    private static readonly string Exe = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/Dual2Watch.Setup.exe"));

    /// <summary>The names of the app's files that the setup installs.</summary>
    public static readonly string[] AppFiles = Directory.GetFiles(Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "../../../../../stubs/Dual2Watch/bin/Debug/net48"))).Select(Path.GetFileName).ToArray();

    /// <summary>Sends WM_DELETE_WINDOW to the window titled argv[1], as a window manager does when the user closes it.</summary>
    private const string CloseScript = @"
import sys
from Xlib import display, protocol
d = display.Display()
a = d.intern_atom
for w in d.screen().root.query_tree().children:
    if w.get_wm_name() == sys.argv[1]:
        w.send_event(protocol.event.ClientMessage(window=w, client_type=a('WM_PROTOCOLS'), data=(32, [a('WM_DELETE_WINDOW'), 0, 0, 0, 0])))
d.flush()
";

    public readonly string Root = Path.Combine(Path.GetTempPath(), "d2w-test-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "home");
    public string DataDir => Path.Combine(Home, ".local/share/Dual2Watch");
    public string Shortcut => Path.Combine(Home, "Desktop/Dual2Watch.url");

    public Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables["HOME"] = Home;
        foreach (string v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" }) psi.EnvironmentVariables.Remove(v);
        return Process.Start(psi)!;
    }

    /// <summary>Sends one message from the page to the window.</summary>
    public static void Send(Process p, string json)
    {
        p.StandardInput.WriteLine(json);
        p.StandardInput.Flush();
    }

    /// <summary>Messages posted to the page, up to the first line holding <paramref name="until"/>, or up to the exit.</summary>
    public static string Read(Process p, string? until = null)
    {
        var read = Task.Run(() =>
        {
            var lines = new System.Text.StringBuilder();
            string? line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                lines.AppendLine(line);
                if (until != null && line.Contains(until)) break;
            }
            return lines.ToString();
        });
        Assert.True(read.Wait(60000), "no " + (until ?? "exit") + " from the window");
        if (until != null) Assert.Contains(until, read.Result);
        return read.Result;
    }

    /// <summary>Closes the window titled <paramref name="title"/> the way a user does (python3-xlib).</summary>
    public static void UserClose(string title)
    {
        using var python = Process.Start(new ProcessStartInfo("/usr/bin/python3", "- \"" + title + "\"") { UseShellExecute = false, RedirectStandardInput = true })!;
        python.StandardInput.Write(CloseScript);
        python.StandardInput.Close();
        Assert.True(python.WaitForExit(10000) && python.ExitCode == 0, "python3-xlib could not close " + title);
    }

    /// <summary>Kills the processes whose command line holds <paramref name="exe"/> and gives their count.</summary>
    public static int Kill(string exe)
    {
        int killed = 0;
        foreach (Process p in Process.GetProcesses())
        {
            try { if (!File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe)) continue; }
            catch (IOException) { continue; }
            p.Kill();
            killed++;
        }
        return killed;
    }

    /// <summary>Runs to the end and gives the exit code.</summary>
    public int Run(params string[] args)
    {
        using Process p = Start(args);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000), "setup did not exit");
        return p.ExitCode;
    }
}
