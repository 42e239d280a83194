/*
 * Drives the setup wizard through the stdin and stdout page bridge. Each test waits for the
 * navigate line, sends ready, reads the init message, then sends install or uninstall requests and
 * checks the replies, the files and how the wizard ends. The cases include a window-manager close
 * during install and an install into a folder that cannot be made.
 */
using static Dual2Watch.Setup.Tests.Setup;

namespace Dual2Watch.Setup.Tests;

public class WizardTests
{
    [Fact]
    public void InstallThenUninstallThroughTheWindow()
    {
        var s = new Setup();
        string dir = Path.Combine(s.Root, "app");

        using (var p = s.Start("/dir:" + dir, "/launch"))
        {
            Assert.Equal("navigate https://setup.dual2watch.local/index.html", Read(p, "navigate").Trim());
            Send(p, "{\"t\":\"ready\"}");
            string init = Read(p, "\"t\":\"init\"");
            // init carries the mode, the folder given with /dir and whether an install is
            // recorded; /launch shows up as launch:true.
            Assert.Contains("\"mode\":\"install\",\"dir\":\"" + dir + "\",\"installed\":false", init);
            Assert.Contains("\"launch\":true", init);

            // A blank folder from the page keeps the one given with /dir.
            Send(p, "{\"t\":\"install\",\"dir\":\"\",\"desktop\":true,\"launch\":true}");
            string rest = Read(p, "\"t\":\"install-done\"");
            Assert.Contains("{\"t\":\"install-done\",\"dir\":\"" + dir + "\"}", rest);
            Assert.True(p.WaitForExit(10000), "the wizard did not close itself");
            // The ticked launch option started the installed app, which holds the same output.
            Assert.Equal(1, Kill(Path.Combine(dir, "Dual2Watch.exe")));
            // Reading to the end returns only after the launched app is killed, since it holds the
            // same stdout; the 100 percent line may come after install-done.
            Assert.Contains("\"percent\":100", rest + Read(p));
        }
        Assert.True(File.Exists(Path.Combine(dir, "Dual2Watch.exe")));
        Assert.True(File.Exists(s.Shortcut));

        using (var p = s.Start("/uninstall"))
        {
            Send(p, "{\"t\":\"ready\"}");
            Assert.Contains("\"mode\":\"uninstall\"", Read(p, "\"t\":\"init\""));
            Send(p, "{\"t\":\"uninstall\",\"keepData\":false}");
            Assert.Contains("{\"t\":\"uninstall-done\"}", Read(p));
        }
        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(s.Shortcut));
    }

    [Fact]
    public void UserCloseDuringInstallIsHandedToThePage()
    {
        var s = new Setup();
        string dir = Path.Combine(s.Root, "app");
        Directory.CreateDirectory(dir);
        // The app's files are pipes here, so the install waits on each until the test reads it.
        string[] files = AppFiles.Select(f => Path.Combine(dir, f)).ToArray();
        foreach (string f in files) System.Diagnostics.Process.Start("mkfifo", "\"" + f + "\"").WaitForExit();

        using var p = s.Start("/dir:" + dir);
        Send(p, "{\"t\":\"ready\"}");
        Read(p, "\"t\":\"init\"");
        Send(p, "{\"t\":\"install\",\"dir\":\"\",\"desktop\":false,\"launch\":false}");
        // Percent 2 followed by a comma is the first progress report, before any file is written,
        // so the close arrives mid-install.
        Read(p, "\"percent\":2,");
        UserClose("Install Dual2Watch");
        // The close does not end the wizard; it posts close-requested to the page and the install
        // goes on.
        Read(p, "\"t\":\"close-requested\"");

        // Reading every pipe lets each blocked extraction finish.
        foreach (string f in files) Task.Run(() => { using var pipe = File.OpenRead(f); pipe.CopyTo(Stream.Null); });
        Assert.DoesNotContain("\"t\":\"error\"", Read(p, "\"t\":\"install-done\""));
        Assert.True(p.WaitForExit(10000), "the wizard did not close itself after the install");
    }

    [Fact]
    public void FailedInstallReportsTheCauseAndCloses()
    {
        var s = new Setup();
        Directory.CreateDirectory(s.Root);
        string file = Path.Combine(s.Root, "file");
        File.WriteAllText(file, "");

        using var p = s.Start();
        Send(p, "{\"t\":\"ready\"}");
        Read(p, "\"t\":\"init\"");
        Send(p, "{\"t\":\"install\",\"dir\":\"" + Path.Combine(file, "app") + "\",\"desktop\":false,\"launch\":false}");
        string error = Read(p, "\"t\":\"error\"");
        Assert.Contains(file, error);
        // The error must name the blocking file rather than the generic text of a wrapping
        // AggregateException.
        Assert.DoesNotContain("One or more errors occurred", error);

        // After an error the wizard stays open until the page sends close, then exits with 0.
        Send(p, "{\"t\":\"close\"}");
        Assert.True(p.WaitForExit(10000), "close did not end the wizard");
        Assert.Equal(0, p.ExitCode);
    }
}
