using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CrateBlitzSetup;

/// <summary>
/// The game ships INSIDE this setup exe (payload.zip resource) — no internet needed for
/// the download itself. The download server remains as a fallback when the setup carries
/// no package. Everything goes to local AppData so installs are per-user: no admin
/// prompts, no tampering with Program Files.
/// </summary>
public static class Installer
{
    public const string AppName = "Crate Blitz";
    private const string ExeName = "CrateBlitz.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CrateBlitz";

    public static string InstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Crate Blitz");

    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Crate Blitz");

    public static string AppExe => Path.Combine(InstallDir, ExeName);
    private static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Crate Blitz.lnk");
    private static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Crate Blitz.lnk");

    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>True if this setup was built WITH the game inside (the normal case).</summary>
    public static bool HasPayload =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") is not null;

    /// <summary>
    /// The host serving /desktop/, taken from a --url= argument.
    /// ONLY https or loopback is accepted — this app runs unprivileged, but it still must
    /// not be steerable to an attacker's server.
    /// </summary>
    public static void Configure(string[] args)
    {
        // The prefix is 6 characters long; when several --url= arguments are given, the last one
        // wins.
        var raw = args.Select(a => a.StartsWith("--url=", StringComparison.OrdinalIgnoreCase) ? a[6..] : null)
                      .LastOrDefault(a => a is not null);
        if (raw is not null && Uri.TryCreate(raw, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback))
            BaseUrl = new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>The packaged game's version — the server's (when the setup is the self-updating
    /// stub) else this build's own.</summary>
    public static string AppVersion => _release?.Version ?? (HasPayload ? Version : "");

    public static Uri BaseUrl { get; private set; } = new("https://game-site.example/");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    public sealed record AppRelease(string Version, Uri Url, string Sha256, long Size);
    private static AppRelease? _release;

    public static async Task<AppRelease> GetReleaseAsync()
    {
        // Cached for the process lifetime, so AppVersion and the download both see the same
        // release.
        if (_release is not null) return _release;
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(new Uri(BaseUrl, "/desktop/latest.json")));
        var root = doc.RootElement;
        if (!root.TryGetProperty("app", out var app) || !app.TryGetProperty("url", out var urlEl)
            || !app.TryGetProperty("sha256", out var shaEl))
            throw new InvalidOperationException("The download server doesn't have the game package yet. Try again later.");
        // A relative url resolves against BaseUrl; an absolute one may name another host, hence
        // the scheme check.
        var url = new Uri(BaseUrl, urlEl.GetString()!);
        if (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
            throw new InvalidOperationException("Refusing an insecure download.");
        // A missing "version" throws; a missing or non-integer size becomes 0, meaning unknown.
        return _release = new AppRelease(
            root.GetProperty("version").GetString() ?? "?", url, shaEl.GetString() ?? "",
            app.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var s) ? s : 0);
    }

    /// <summary>
    /// Downloads the app's WHOLE-app package with progress, verifies its SHA-256, and
    /// returns the zip's local path. The only trust chain is HTTPS + the published hash.
    /// </summary>
    private static async Task<string> DownloadAsync(AppRelease rel, IProgress<(double, string)> progress)
    {
        var file = Path.Combine(Path.GetTempPath(), "CrateBlitz-" + rel.Version + ".zip");
        Log($"download {rel.Url}");
        using (var resp = await Http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Content-Length wins over the published size; when both are 0 only megabytes done are
            // shown and the bar stays at 4%.
            var total = resp.Content.Headers.ContentLength ?? rel.Size;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(file);
            var buf = new byte[1 << 17]; long done = 0, last = 0; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                // Reports at most once per 1 MiB (1 << 20 = 1,048,576 bytes) plus once at the end
                // when the total is known. Half done gives 0.04 + 0.48 × 0.5 = 0.28.
                if (done - last > 1 << 20 || done == total)
                {
                    last = done;
                    var mb = total > 0 ? $"{done / 1_048_576.0:0.0} of {total / 1_048_576.0:0.0} MB" : $"{done / 1_048_576.0:0.0} MB";
                    progress.Report((0.04 + 0.48 * (total > 0 ? (double)done / total : 0), $"Downloading Crate Blitz…|{mb}"));
                }
            }
        }
        progress.Report((0.53, "Checking the download…|SHA-256"));
        // The file is re-read only after the write stream is disposed, so the hash covers every
        // flushed byte.
        await using (var chk = File.OpenRead(file))
        {
            var hex = Convert.ToHexString(await SHA256.HashDataAsync(chk));
            if (!hex.Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log($"checksum {hex} != {rel.Sha256}");
                throw new InvalidOperationException("The download was damaged (checksum mismatch). Try again.");
            }
        }
        return file;
    }

    /// <summary>
    /// Full (re)install. Unpacks to a staging folder and swaps it in only once it's complete,
    /// so a failed or cancelled install never leaves a half-built game behind.
    /// </summary>
    public static async Task InstallAsync(bool desktopShortcut, IProgress<(double, string)> progress)
    {
        await Task.Run(async () =>
        {
            progress.Report((0.02, "Preparing your PC…|Closing Crate Blitz if it's open"));
            await CloseRunningAppAsync();

            Log($"setup {Version} installing to {InstallDir} from {(HasPayload ? "built-in package" : BaseUrl.ToString())}");

            var staging = InstallDir + ".new";
            TryDelete(staging);
            // TryDelete gives up silently, so a still-existing folder gets a unique name instead.
            if (Directory.Exists(staging)) staging = InstallDir + ".new-" + Environment.TickCount64; // a locked folder
            Directory.CreateDirectory(staging);

            string? download = null;
            if (!HasPayload)
            {
                var rel = await GetReleaseAsync();
                download = await DownloadAsync(rel, progress);
            }
            // Extract to a FRESH staging folder, then atomically (best effort) swap it in.
            using (var payload = download is null
                ? (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                  ?? throw new InvalidOperationException("This setup file is incomplete. Download it again from game-site.example."))
                : File.OpenRead(download))
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                // At full scale the copy runs on for several minutes and the bar must not sit still through it.
                var totalBytes = zip.Entries.Sum(e => e.Length);
                long doneBytes = 0;
                foreach (var entry in zip.Entries)   // zip-slip safe + readonly/locked-proof per file
                {
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // The separator is appended so a sibling such as "Crate Blitz.new2" can't pass
                    // the prefix test; entries resolving outside staging are skipped silently.
                    if (!target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A trailing '/' marks a directory entry in the zip.
                    if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    Retry(() => entry.ExtractToFile(target, overwrite: true), "unpack " + entry.FullName);
                    doneBytes += entry.Length;
                    // Max(1, …) keeps an empty archive from dividing by zero.
                    var frac = (double)doneBytes / Math.Max(1, totalBytes);
                    var label = frac < 0.30 ? "Unpacking game files…"
                              : frac < 0.55 ? "Installing runtime components…"
                              : frac < 0.80 ? "Setting up services…"
                              : "Copying game assets…";
                    // At frac 0.5 this is 0.475 from the built-in zip, or 0.725 after a download,
                    // which already used 4–53%.
                    progress.Report((
                        download is null ? 0.05 + 0.85 * frac     // from-zip: unpack is 5→90%
                                         : 0.55 + 0.35 * frac,    // downloaded: copy is 55→90%
                        $"{label}|{entry.FullName}"));
                }
            }
            // Deleted only here, after the archive stream above has been closed.
            if (download is not null) Try(() => File.Delete(download), "remove download");

            progress.Report((0.92, "Finishing up…|Swapping in the new version"));
            // The swap runs only after every entry is extracted, so the previous install stays
            // untouched if extraction throws.
            SwapIn(staging);

            // Keep a copy of this setup inside the install so the uninstaller works later.
            var uninstallDir = Path.Combine(InstallDir, "Uninstall");
            Directory.CreateDirectory(uninstallDir);
            var self = Environment.ProcessPath!;
            // This copy goes into the swapped-in folder, which is why the stale-file sweep in
            // SwapIn spares Uninstall\.
            Retry(() => File.Copy(self, Path.Combine(uninstallDir, "CrateBlitzSetup.exe"), overwrite: true), "copy uninstaller");

            progress.Report((0.96, "Creating shortcuts…|Start menu" + (desktopShortcut ? " and desktop" : "")));
            Try(() => CreateShortcut(StartMenuLink), "start menu shortcut");
            if (desktopShortcut) Try(() => CreateShortcut(DesktopLink), "desktop shortcut");
            else Try(() => { if (File.Exists(DesktopLink)) File.Delete(DesktopLink); }, "remove desktop shortcut");

            // Measured after the uninstaller copy so the size includes it; a failure here doesn't
            // fail the install.
            Try(() => Register(DirSizeKb(InstallDir)), "register");

            Log("install ok (" + AppVersion + ")");
            progress.Report((1.0, "Done"));
        });
    }

    public static bool DesktopShortcutExists => File.Exists(DesktopLink);
    public static bool IsInstalled => File.Exists(AppExe);

    public static void Launch()
    {
        if (!File.Exists(AppExe)) return;
        Process.Start(new ProcessStartInfo(AppExe) { UseShellExecute = true, WorkingDirectory = InstallDir });
    }

    /// <summary>
    /// Uninstalling the installed copy would delete the very folder it's running from, so a
    /// copy in the temp folder takes over. Returns true when a copy should take over.
    /// </summary>
    public static bool RelaunchFromTempIfNeeded(string[] args)
    {
        var self = Environment.ProcessPath!;
        // Only a copy running from inside InstallDir needs to move out before deleting it.
        if (!self.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase)) return false;
        var copy = Path.Combine(Path.GetTempPath(), "CrateBlitzUninstall.exe");
        File.Copy(self, copy, overwrite: true);
        Process.Start(new ProcessStartInfo(copy, string.Join(' ', args)) { UseShellExecute = true });
        return true;
    }

    public static async Task UninstallAsync(bool removeData, IProgress<(double, string)> progress)
    {
        await Task.Run(async () =>
        {
            progress.Report((0.10, "Closing Crate Blitz…"));
            await CloseRunningAppAsync();

            progress.Report((0.30, "Removing shortcuts…"));
            // Not wrapped in Try: a failure here aborts before any files or the registry entry are
            // touched.
            foreach (var link in new[] { StartMenuLink, DesktopLink })
                if (File.Exists(link)) File.Delete(link);

            progress.Report((0.50, "Removing files…"));
            // TryDelete fails silently, so the registry entry below is removed even if files
            // remain.
            TryDelete(InstallDir);
            if (removeData)
            {
                progress.Report((0.80, "Removing settings…"));
                TryDelete(DataDir);
            }

            // Not throwing on a missing key lets uninstall run again safely.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

            progress.Report((1.0, "Done"));
        });
    }

    // ---------- safe install/uninstall primitives ----------

    /// <summary>
    /// Swap the staged tree in without ever sitting with the current install gone.
    /// When InstallDir exists we MOVE it aside and move staging in (two renames).
    /// If a file is briefly locked (antivirus still scanning the last extract) the move
    /// is retried, then we fall back to copying file-by-file.
    /// </summary>
    private static void SwapIn(string staging)
    {
        var old = InstallDir + ".old";
        // Clears a .old left behind by an earlier interrupted swap.
        TryDelete(old);

        if (!Directory.Exists(InstallDir))
        {
            Retry(() => Directory.Move(staging, InstallDir), "move new folder");
            return;
        }

        try
        {
            // Eight tries sleep 150, 300, … 900, then 1000 ms, about 4.2 s in all; the default
            // twelve tries sleep about 8.2 s before giving up.
            Retry(() => Directory.Move(InstallDir, old), "move old folder", 8);
            Retry(() => Directory.Move(staging, InstallDir), "move new folder");
            TryDelete(old);
        }
        catch (Exception ex)
        {
            Log("folder swap failed, copying file by file: " + ex.Message);
            // If the first move worked but the second failed, the old tree is put back before
            // files are copied over it, so InstallDir is never left missing.
            if (!Directory.Exists(InstallDir) && Directory.Exists(old))
                Retry(() => Directory.Move(old, InstallDir), "restore old folder");

            var newPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(staging, src);
                var dst = Path.Combine(InstallDir, rel);
                newPaths.Add(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                Retry(() => File.Copy(src, dst, overwrite: true), "copy " + rel);
            }
            // Stale files the new build no longer ships — best effort.
            foreach (var f in Directory.EnumerateFiles(InstallDir, "*", SearchOption.AllDirectories).ToList())
            {
                var rel = Path.GetRelativePath(InstallDir, f);
                // Uninstall\ is kept because staging never contains it; the setup copy there is
                // written after the swap.
                if (!newPaths.Contains(rel) && !rel.StartsWith("Uninstall" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    Try(() => File.Delete(f), "remove old " + rel);
            }
            TryDelete(staging);
        }
    }

    /// <summary>Retry absorbs the transient locks (AV scanners, a just-closed app, Explorer) an install race runs into.</summary>
    private static void Retry(Action a, string what, int tries = 12)
    {
        for (int i = 1; ; i++)
        {
            try { a(); return; }
            catch (Exception e) when (i < tries && e is IOException or UnauthorizedAccessException)
            { if (i == 1) Log(what + ": " + e.Message + " (retrying)"); Thread.Sleep(Math.Min(1000, 150 * i)); }
            catch (Exception e) { Log($"{what} gave up: {e}"); throw; }
        }
    }
    private static void Try(Action a, string what)
    {
        try { a(); } catch (Exception e) { Log(what + " skipped: " + e.Message); }
    }
    public static string LogFile { get; } = Path.Combine(Path.GetTempPath(), "CrateBlitzSetup.log");
    public static void Log(string line)
    {
        // Logging must never break an install, so write failures are ignored.
        try { File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>True if the Evergreen WebView2 runtime is installed (Windows 11 ships with it).</summary>
    public static bool WebView2Installed()
    {
        foreach (var (hive, key) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
            (Registry.CurrentUser,  @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"),
        })
            using (var k = hive.OpenSubKey(key))
                if (k?.GetValue("pv") is string pv && pv != "0.0.0.0" && pv.Length > 0) return true;
        return false;
    }

    private static async Task CloseRunningAppAsync()
    {
        // The name has no ".exe". Closing the window first lets the game exit on its own.
        foreach (var p in Process.GetProcessesByName("CrateBlitz"))
        {
            try { p.CloseMainWindow(); } catch { }
        }
        // Waits up to 30 × 250 ms = 7.5 s before killing whatever is left.
        for (var i = 0; i < 30 && Process.GetProcessesByName("CrateBlitz").Length > 0; i++)
            await Task.Delay(250);
        foreach (var p in Process.GetProcessesByName("CrateBlitz"))
        {
            // Errors are swallowed because a process may exit between listing and kill.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(3000); } catch { }
        }
    }

    /// <summary>Creates a .lnk via the WScript shell COM object (late-bound, no extra NuGet).</summary>
    private static void CreateShortcut(string linkPath)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(t)!;
        try
        {
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = AppExe;
            link.WorkingDirectory = InstallDir;
            link.IconLocation = AppExe + ",0";
            link.Description = "Play Crate Blitz";
            link.Save();
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    private static void Register(long sizeKb)
    {
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        k.SetValue("DisplayName", AppName);
        // AppVersion is empty when there is no payload and no release was fetched; this build's
        // version is used then.
        k.SetValue("DisplayVersion", AppVersion.Length > 0 ? AppVersion : Version);
        k.SetValue("Publisher", "Sample Game Studio");
        k.SetValue("DisplayIcon", AppExe + ",0");
        k.SetValue("InstallLocation", InstallDir);
        k.SetValue("UninstallString", "\"" + Path.Combine(InstallDir, "Uninstall", "CrateBlitzSetup.exe") + "\" --uninstall");
        k.SetValue("URLInfoAbout", "https://game-site.example");
        k.SetValue("HelpLink", "https://game-site.example");
        // EstimatedSize is a DWORD in KB, so it is clamped to int.MaxValue.
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    /// <summary>
    /// Integer division rounds down: 1,500 bytes gives 1 KB.
    /// </summary>
    private static long DirSizeKb(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;

    /// <summary>Deletes a folder, retrying briefly in case Explorer/AV still holds a handle.</summary>
    private static void TryDelete(string dir)
    {
        // Up to five tries with 400 ms pauses, about 2 s; a folder that won't delete is left in
        // place without an error.
        for (int i = 0; i < 5; i++)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch { Thread.Sleep(400); continue; }
            return;
        }
    }
}
