/*
 * Extracts the app.zip resource embedded in the setup assembly into a chosen folder, optionally
 * writes a desktop .url shortcut to the installed exe, and records the folder in a text file under
 * local app data. Uninstall reads that record to find the folder to delete. Both operations run on
 * the thread pool and report progress from 2 to 100 percent.
 */
using System.IO.Compression;

namespace Dual2Watch.Setup;

/// <summary>Installs the embedded app.zip into a folder and removes it again.</summary>
internal sealed class InstallService
{
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static readonly string DataDir = Path.Combine(Local, "Dual2Watch");
    public static readonly string LogFile = Path.Combine(DataDir, "setup.log");
    public static readonly string DefaultDir = Path.Combine(Local, "Programs", "Dual2Watch");
    /// <summary>Holds the folder of the last install.</summary>
    private static readonly string RecordFile = Path.Combine(DataDir, "installdir.txt");
    private static string Shortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dual2Watch.url");

    /// <summary>
    /// Trim drops whitespace around the recorded path; the value is null when no record file
    /// exists.
    /// </summary>
    public static string? InstalledDir => File.Exists(RecordFile) ? File.ReadAllText(RecordFile).Trim() : null;

    /// <summary>True when the recorded folder still holds the app.</summary>
    public static bool IsInstalledHere() => InstalledDir is string dir && File.Exists(Path.Combine(dir, "Dual2Watch.exe"));

    /// <summary>Free bytes of the drive (mount) that holds dir; the folder need not exist yet.</summary>
    public static long FreeSpace(string dir)
    {
        string full = Path.GetFullPath(dir);
        // Takes the longest drive name that prefixes the full path, so with mounts "/" and "/home"
        // the path "/home/x/app" gives the free space of "/home"; First throws if no drive
        // matches.
        return DriveInfo.GetDrives()
            .Where(d => full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Name.Length)
            .First().AvailableFreeSpace;
    }

    public Task<string> InstallAsync(string dir, bool desktop, IProgress<SetupProgress> progress, CancellationToken ct) => Task.Run(() =>
    {
        progress.Report(new SetupProgress("Installing", 2));
        string full = Path.GetFullPath(dir);
        using (var zip = new ZipArchive(typeof(InstallService).Assembly.GetManifestResourceStream("app.zip")!, ZipArchiveMode.Read))
        {
            int done = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                string target = Path.Combine(full, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Directory entries have an empty Name, so for them only the folder created above
                // is made.
                if (entry.Name.Length > 0) entry.ExtractToFile(target, overwrite: true);
                // Percent runs from 2 up to 99; with 4 entries, the second gives 2 + 97*2/4 = 50
                // by integer division.
                progress.Report(new SetupProgress("Installing", 2 + 97 * ++done / zip.Entries.Count, entry.FullName));
            }
        }
        if (desktop)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Shortcut)!);
            // The shortcut is an Internet Shortcut whose URL is the exe's file: URI.
            File.WriteAllText(Shortcut, "[InternetShortcut]\r\nURL=" + new Uri(Path.Combine(full, "Dual2Watch.exe")).AbsoluteUri + "\r\n");
        }
        Directory.CreateDirectory(DataDir);
        // The record is written only after extraction finishes, so a failed or cancelled install
        // leaves any earlier record in place.
        File.WriteAllText(RecordFile, full);
        progress.Report(new SetupProgress("Done", 100));
        return full;
    }, ct);

    public Task UninstallAsync(bool keepData, IProgress<SetupProgress> progress, CancellationToken ct) => Task.Run(() =>
    {
        progress.Report(new SetupProgress("Removing", 2));
        if (InstalledDir is string dir && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        if (File.Exists(Shortcut)) File.Delete(Shortcut);
        // With keepData only the record is removed, so the log stays but InstalledDir becomes
        // null.
        if (keepData) File.Delete(RecordFile);
        else if (Directory.Exists(DataDir)) Directory.Delete(DataDir, recursive: true);
        progress.Report(new SetupProgress("Done", 100));
    }, ct);
}
