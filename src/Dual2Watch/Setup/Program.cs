/*
 * Entry point for the setup executable, which parses slash- or dash-prefixed switches and then
 * takes one of three paths. A silent switch runs install or uninstall headlessly through
 * InstallService and returns a process exit code. Otherwise it starts WinForms with either the
 * companion window (/app) or the setup wizard. Silent mode wins over /app. The data directory is
 * created first, before any path is chosen.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Dual2Watch.Setup;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Flag switches must match exactly, ignoring case, with "/" or "-" in front, so "-s" and
        // "/SILENT" both count but "/dir:x" never counts as a flag.
        bool silent = Has(args, "S", "silent", "q");
        bool app = Has(args, "app");
        bool uninstall = Has(args, "uninstall", "un");
        string? dir = Value(args, "dir");
        bool desktop = Has(args, "desktop");
        bool launch = Has(args, "launch");
        bool keepData = Has(args, "keepdata");

        // Created before choosing a path, so the silent run and both windows all find it present.
        System.IO.Directory.CreateDirectory(InstallService.DataDir);

        if (silent)
            return RunSilent(uninstall, dir, desktop, launch, keepData);

        // Only the windowed paths initialize WinForms; the silent path returns above without it.
        ApplicationConfiguration.Initialize();
        if (app) Application.Run(new CompanionWindow());
        else Application.Run(new SetupWindow(uninstall, dir, launch));
        return 0;
    }

    /// <summary>Headless install/uninstall: progress is written to the setup log.</summary>
    private static int RunSilent(bool uninstall, string? dir, bool desktop, bool launch, bool keepData)
    {
        // Lines are buffered in memory and appended to the setup log once, in the finally block,
        // whether the run succeeds or throws.
        var log = new System.IO.StringWriter();
        try
        {
            var progress = new InlineProgress<SetupProgress>(p =>
            {
                log.WriteLine($"[{DateTime.Now:HH:mm:ss}] {p.Percent,3}% {p.Phase} {p.Detail}");
            });
            if (uninstall)
                new InstallService().UninstallAsync(keepData, progress, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            else
            {
                // The async service call is blocked on here, and GetResult rethrows a failure as
                // its original exception for the catch below.
                string installed = new InstallService().InstallAsync(dir ?? InstallService.DefaultDir, desktop, progress, System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
                // Launches from the folder that InstallAsync returns, not from the requested dir.
                if (launch) System.Diagnostics.Process.Start(System.IO.Path.Combine(installed, "Dual2Watch.exe"));
            }
            log.WriteLine("OK");
            return 0;
        }
        catch (Exception ex)
        {
            log.WriteLine("ERROR: " + ex);
            Console.Error.WriteLine(ex);
            // Exit code 1 signals failure to the calling process; 0 above signals success.
            return 1;
        }
        finally
        {
            // A log that cannot be written is dropped so the exit code still gets returned.
            try { System.IO.File.AppendAllText(InstallService.LogFile, log + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Reports on the reporting thread. Progress&lt;T&gt; would post each report to the thread pool
    /// here, where lines could be lost or collide with the final write of the log.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the callback synchronously, so each line lands in the StringWriter before the
        /// finally block writes it.
        /// </summary>
        public void Report(T value) => report(value);
    }

    private static bool Has(string[] args, params string[] names) =>
        args.Any(a => names.Any(n => a.Equals("/" + n, StringComparison.OrdinalIgnoreCase)
                                  || a.Equals("-" + n, StringComparison.OrdinalIgnoreCase)));

    private static string? Value(string[] args, string name)
    {
        foreach (string a in args)
        {
            foreach (char sep in new[] { ':', '=' })
            {
                // Both ':' and '=' separators are accepted. For "/dir:C:\Apps", the slice starts
                // at name length plus 2, here 5, which skips the prefix, the name and the
                // separator to leave "C:\Apps". Surrounding quotes are then trimmed.
                if (a.StartsWith($"/{name}{sep}", StringComparison.OrdinalIgnoreCase)
                 || a.StartsWith($"-{name}{sep}", StringComparison.OrdinalIgnoreCase))
                    return a[(name.Length + 2)..].Trim().Trim('"');
            }
        }
        // A missing value yields null, and callers fall back to InstallService.DefaultDir.
        return null;
    }
}
