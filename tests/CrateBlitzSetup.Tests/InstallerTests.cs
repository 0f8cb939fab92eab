/*
 * These tests run the setup's Installer against a game site served on loopback. Each download test
 * puts a zipped package and its latest.json into the shared Site map, clears the cached release
 * and points the installer at the site with --url=. It then checks the files on disk and the
 * recorded progress. The payload alias reaches a second Installer that carries its own package, so
 * that install needs no site. Several tests leave state that later steps depend on: a first
 * install, or BaseUrl.
 */
extern alias payload;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CrateBlitzSetup.Tests;

// Installer's state is static (folders, BaseUrl, the cached release): the tests run one after another.
public class InstallerTests
{
    // Installer's folders are read once from LocalApplicationData, on Linux $XDG_DATA_HOME when that
    // folder exists: it points at a new temp folder before Installer is first touched.
    [ModuleInitializer]
    internal static void UseTempDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("crateblitz-").FullName);

    /// <summary>
    /// Maps a request's absolute path to the bytes served for it. Publish overwrites the entries,
    /// and the server loop reads them on another thread.
    /// </summary>
    static readonly Dictionary<string, byte[]> Site = new();
    /// <summary>
    /// Starting the server from a static initializer means one site serves every test, at one URL.
    /// </summary>
    static readonly string SiteUrl = ServeSite();

    // The game site on loopback: the bytes in Site under their path, else 404.
    static string ServeSite()
    {
        // Binding port 0 makes the OS pick a free loopback port. The probe is stopped at once, so
        // that HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // This loop runs for the rest of the test process and is never awaited. It looks up each
        // request live in Site, so later Publish calls take effect without a restart.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                var found = Site.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                ctx.Response.StatusCode = found ? 200 : 404;
                // A path that is not in Site leaves body null, so a 404 is sent with an empty
                // body.
                await ctx.Response.OutputStream.WriteAsync(body ?? []);
                ctx.Response.Close();
            }
        });
        return url;
    }

    /// <summary>
    /// Each (Name, Text) pair becomes an entry holding that text, written by StreamWriter in its
    /// default UTF-8.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] files)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        // The archive is disposed before this line, so its central directory has already been
        // written to ms. Without that, the bytes would not be a readable zip.
        return ms.ToArray();
    }

    // Puts latest.json (or the given one) and the package on the site and points the setup at it.
    static void Publish(byte[] package, string? sha256 = null, string? latest = null)
    {
        Site["/desktop/game.zip"] = package;
        // The $$$ raw string lets single and double braces stand as JSON text, while {{{...}}}
        // interpolates. The default digest is the package's uppercase hex SHA-256, and size is its
        // byte length.
        Site["/desktop/latest.json"] = Encoding.UTF8.GetBytes(latest ??
            $$$"""{"version": "2.0.0", "app": {"url": "/desktop/game.zip", "sha256": "{{{sha256 ?? Convert.ToHexString(SHA256.HashData(package))}}}", "size": {{{package.Length}}}}}""");
        // Nulls Installer's private static _release, so the next install reads the freshly
        // published latest.json rather than the cached one.
        typeof(Installer).GetField("_release", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Installer.Configure(["--url=" + SiteUrl]);
    }

    /// <summary>
    /// Records every progress report in arrival order, so a test can check the statuses and the
    /// final (1.0, "Done").
    /// </summary>
    sealed class Reports : List<(double Fraction, string Status)>, IProgress<(double, string)>
    {
        public void Report((double, string) value) => Add(value);
    }

    static string InInstall(string path) => File.ReadAllText(Path.Combine(Installer.InstallDir, path));
    static string SetupCopy => Path.Combine(Installer.InstallDir, "Uninstall", "CrateBlitzSetup.exe");

    [Fact]
    public async Task DownloadInstall_UnpacksTheSitesPackage()
    {
        Publish(Zip(("CrateBlitz.exe", "game"), ("assets/crates.pak", "crates")));
        var reports = new Reports();
        await Installer.InstallAsync(false, reports);

        Assert.Equal("game", InInstall("CrateBlitz.exe"));
        Assert.Equal("crates", InInstall("assets/crates.pak"));
        Assert.True(File.Exists(SetupCopy));
        Assert.Contains(reports, r => r.Status.StartsWith("Downloading Crate Blitz…"));
        Assert.Equal((1.0, "Done"), reports[^1]);
    }

    [Fact]
    public async Task BuiltInInstall_UnpacksTheEmbeddedPackageWithoutDownloading()
    {
        var reports = new Reports();
        // This Installer is never given a --url, and its package is never published on Site.
        await payload::CrateBlitzSetup.Installer.InstallAsync(false, reports);

        Assert.Equal("built-in game", InInstall("CrateBlitz.exe"));
        Assert.Equal("built-in crates", InInstall("assets/crates.pak"));
        Assert.True(File.Exists(SetupCopy));
        Assert.DoesNotContain(reports, r => r.Status.StartsWith("Downloading") || r.Status.StartsWith("Checking"));
        Assert.Equal((1.0, "Done"), reports[^1]);
    }

    [Fact]
    public async Task Download_RefusesDamagedMissingAndInsecurePackages()
    {
        // Installs v1 first, so each refusal below can be shown to leave the existing install
        // untouched.
        Publish(Zip(("CrateBlitz.exe", "v1")));
        await Installer.InstallAsync(false, new Reports());

        async Task Refused(string message)
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Installer.InstallAsync(false, new Reports()));
            Assert.StartsWith(message, ex.Message);
            Assert.Equal("v1", InInstall("CrateBlitz.exe"));
        }
        // The digest in latest.json does not match the package, so the install is refused as
        // damaged.
        Publish(Zip(("CrateBlitz.exe", "v2")), sha256: new string('0', 64));
        await Refused("The download was damaged");
        // A latest.json with no app entry gives the missing-package message.
        Publish([], latest: """{"version": "2.0.0"}""");
        await Refused("The download server doesn't have the game package yet.");
        // A plain-http URL on a non-loopback host is refused before anything is downloaded.
        Publish([], latest: """{"version": "2.0.0", "app": {"url": "http://downloads.example/game.zip", "sha256": ""}}""");
        await Refused("Refusing an insecure download.");
    }

    [Fact]
    public void Configure_TakesHttpsOrLoopbackOnly()
    {
        // Only scheme, host and port of the --url are kept, so the path and query are dropped. The
        // --update argument does not stop the URL from being read.
        Installer.Configure(["--update", "--url=https://mirror.example:8443/desktop/x?y=1"]);
        Assert.Equal("https://mirror.example:8443/", Installer.BaseUrl.ToString());
        // When several --url arguments are given, the last acceptable one wins. A plain-http
        // non-loopback URL is ignored, and the earlier BaseUrl stays.
        Installer.Configure(["--url=https://first.example/", "--url=http://localhost:9000/a"]);
        Assert.Equal("http://localhost:9000/", Installer.BaseUrl.ToString());
        Installer.Configure(["--url=http://evil.example/"]);
        Assert.Equal("http://localhost:9000/", Installer.BaseUrl.ToString());
    }

    [Fact]
    public async Task Update_ReplacesTheInstallAndDropsRemovedFiles()
    {
        // old.pak exists only in the first package, so its removal after the second install shows
        // the install is replaced, not merged.
        Publish(Zip(("CrateBlitz.exe", "v1"), ("old.pak", "old")));
        await Installer.InstallAsync(false, new Reports());
        Publish(Zip(("CrateBlitz.exe", "v2"), ("new.pak", "new")));
        await Installer.InstallAsync(false, new Reports());

        Assert.Equal("v2", InInstall("CrateBlitz.exe"));
        Assert.Equal("new", InInstall("new.pak"));
        Assert.False(File.Exists(Path.Combine(Installer.InstallDir, "old.pak")));
        Assert.True(File.Exists(SetupCopy));
        // No "Crate Blitz.new…" staging or ".old" folder is left beside the install.
        Assert.Equal([Installer.InstallDir], Directory.GetDirectories(Path.GetDirectoryName(Installer.InstallDir)!));
    }

    [Fact]
    public async Task Uninstall_RemovesTheGameAndSavedDataOnlyWhenAsked()
    {
        Publish(Zip(("CrateBlitz.exe", "game")));
        await Installer.InstallAsync(false, new Reports());
        // DataDir is separate from InstallDir, so an uninstall that keeps data removes the game
        // but leaves this save file in place.
        var save = Path.Combine(Installer.DataDir, "save.json");
        Directory.CreateDirectory(Installer.DataDir);
        File.WriteAllText(save, "{}");

        // The last step removes the registry entry; off Windows there is no registry to remove it from.
        async Task Uninstall(bool removeData)
        {
            var task = Installer.UninstallAsync(removeData, new Reports());
            if (OperatingSystem.IsWindows()) await task;
            else await Assert.ThrowsAsync<NullReferenceException>(() => task);
        }
        await Uninstall(removeData: false);
        Assert.False(Directory.Exists(Installer.InstallDir));
        Assert.True(File.Exists(save));
        await Uninstall(removeData: true);
        Assert.False(Directory.Exists(Installer.DataDir));
    }
}
