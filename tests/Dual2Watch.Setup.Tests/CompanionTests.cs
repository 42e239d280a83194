/*
 * Runs the setup with /app, which navigates to app.html, and drives that window through stdin
 * messages, checking that it stays open on copy and min and exits 0 on close. It also checks that
 * the wizard's launch-demo message opens the same window.
 */
using static Dual2Watch.Setup.Tests.Setup;

namespace Dual2Watch.Setup.Tests;

public class CompanionTests
{
    [Fact]
    public void AppWindowCopiesMinimizesAndCloses()
    {
        using var p = new Setup().Start("/app");
        Assert.Equal("navigate https://setup.dual2watch.local/app.html", Read(p, "navigate").Trim());

        Send(p, "{\"t\":\"copy\",\"text\":\"Dual2Watch 2.4.0\"}");
        Send(p, "{\"t\":\"min\"}");
        Assert.False(p.WaitForExit(2000), "copy or min ended the window");

        Send(p, "{\"t\":\"close\"}");
        Assert.True(p.WaitForExit(10000), "close did not end the window");
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void TryButtonStartsTheAppWindow()
    {
        using var p = new Setup().Start();
        Send(p, "{\"t\":\"launch-demo\"}");
        Read(p, "navigate https://setup.dual2watch.local/app.html");

        // The wizard and the /app window it started share stdin and stdout: close both until the
        // output ends.
        var end = Task.Run(() => Read(p));
        // Close is sent every 500 ms until stdout ends; the IOException is swallowed because stdin
        // breaks once the processes have exited.
        while (!end.Wait(500))
        {
            try { Send(p, "{\"t\":\"close\"}"); } catch (IOException) { }
        }
    }
}
