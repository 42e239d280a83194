/*
 * Runs the setup without its window through the silent switches and checks what is left behind:
 * the installed exe, the shortcut, the log, the data folder and the exit code.
 */
namespace Dual2Watch.Setup.Tests;

public class SilentTests
{
    [Fact]
    public void InstallThenUninstall()
    {
        var s = new Setup();
        string dir = Path.Combine(s.Root, "app");

        // /desktop asks for the shortcut, whose URL must be the exe's file URI.
        Assert.Equal(0, s.Run("/S", "/dir:" + dir, "/desktop"));
        Assert.True(File.Exists(Path.Combine(dir, "Dual2Watch.exe")));
        Assert.Contains("URL=" + new Uri(Path.Combine(dir, "Dual2Watch.exe")).AbsoluteUri, File.ReadAllText(s.Shortcut));
        // Blank lines are dropped so that the last two lines are the final progress line and the
        // OK result.
        string[] log = File.ReadAllLines(Path.Combine(s.DataDir, "setup.log")).Where(l => l.Length > 0).ToArray();
        Assert.Equal("OK", log[log.Length - 1]);
        Assert.Contains("100% Done", log[log.Length - 2]);

        Assert.Equal(0, s.Run("/S", "/uninstall"));
        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(s.Shortcut));
        Assert.False(Directory.Exists(s.DataDir));
    }

    [Fact]
    public void UninstallKeepsDataWithKeepData()
    {
        var s = new Setup();
        string dir = Path.Combine(s.Root, "app");
        // Nothing installed yet is no error.
        Assert.Equal(0, s.Run("/q", "/un", "/keepdata"));

        // The other spellings of the switches.
        Assert.Equal(0, s.Run("-silent", "-dir=" + dir));
        // /keepdata removes the install folder and installdir.txt but leaves setup.log.
        Assert.Equal(0, s.Run("/q", "/un", "/keepdata"));
        Assert.False(Directory.Exists(dir));
        Assert.True(File.Exists(Path.Combine(s.DataDir, "setup.log")));
        Assert.False(File.Exists(Path.Combine(s.DataDir, "installdir.txt")));
    }

    [Fact]
    public void FailedInstallExitsOneAndLogsError()
    {
        var s = new Setup();
        Directory.CreateDirectory(s.Root);
        string file = Path.Combine(s.Root, "file");
        File.WriteAllText(file, "");

        // A folder under an existing file cannot be created, so the install fails and the setup
        // exits with 1.
        Assert.Equal(1, s.Run("/S", "/dir:" + Path.Combine(file, "app")));
        Assert.Contains("ERROR", File.ReadAllText(Path.Combine(s.DataDir, "setup.log")));
    }
}
