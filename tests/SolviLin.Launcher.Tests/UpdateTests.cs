/*
 * Tests the patch updater against the test server serving a client folder, against canned servers,
 * and against one that breaks mid-download. Client folders hold files whose text is their path
 * plus a version, so v1 and v2 of a file have equal size and only the hash tells them apart. The
 * tests cover an incremental update with deletions, skipping an installed version, forced
 * verification and checksum failure. They also cover refusal of unsafe or protected manifest
 * paths, offline detection, retry exhaustion, and resuming a full-client download that installs
 * without its top folder.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The files the tests treat as the core install; when they are missing, the updater offers the
    /// full client instead of a patch.
    /// </summary>
    static readonly string[] Core = ["Durango.exe", "UnityPlayer.dll", "Durango_Data/globalgamemanagers",
        "Durango_Data/resources.assets", "Durango_Data/Managed/Assembly-CSharp.dll"];
    readonly string _tmp = Directory.CreateTempSubdirectory("solvilin-update-").FullName;

    public void Dispose() => Directory.Delete(_tmp, true);

    /// <summary>A client folder for the stand-in's --client: the core files and a readme, each
    /// holding "its name version" (so two versions of a file have the same size).</summary>
    string Client(string version, string under = "")
    {
        var dir = Path.Combine(_tmp, "client-" + version);
        // Core plus the readme makes six files; under places them beneath a top folder, as the
        // full-client test needs.
        Install(Path.Combine(dir, under), version, [.. Core, "Durango_Data/readme.txt"]);
        return dir;
    }

    static void Install(string dir, string version, params string[] files)
    {
        foreach (var f in files) Write(Path.Combine(dir, f), $"{f} {version}");
    }

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Uses the server URL and game folder that Server.StartAsync set on Api and AppState. The log
    /// callback is ignored, and progress reports are collected only when a list is given.
    /// </summary>
    static PatchUpdater Updater(List<PatchUpdater.Progress>? progress = null) =>
        new(Api.Normalize(Api.BaseUrl), AppState.GameDir, _ => { }, p => progress?.Add(p));

    /// <summary>A manifest listing each path as a file of <paramref name="size"/> zero bytes at /f.</summary>
    static string Manifest(int size, params string[] paths) => JObject.FromObject(new
    {
        version = "9",
        files = paths.Select(p => new { path = p, size, sha256 = Convert.ToHexStringLower(SHA256.HashData(new byte[size])), url = "/f" }),
    }).ToString();

    [Fact]
    public async Task RunAsyncDownloadsChangedDeletesMarkedKeepsUnchangedAndWritesVersion()
    {
        await using var s = await Server.StartAsync("--client", Client("v2"), "--client-version", "2.0");
        string G(string f) => Path.Combine(s.GameDir, f);
        // The v1 and v2 files are the same size, so the updater has to compare contents to find
        // the four changed ones.
        Install(s.GameDir, "v1", Core);                      // same sizes as v2, other bytes
        Install(s.GameDir, "v2", "UnityPlayer.dll");          // unchanged
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(G("UnityPlayer.dll"), old);
        Write(G("Durango_Data/patch_lama.bundle"), "old");   // marked deleted by the stand-in

        var r = await Updater().RunAsync();

        Assert.Null(r.Error);
        Assert.True(r.Updated);
        // The five downloads are the four changed core files and the missing readme; the one
        // deletion is the marked bundle.
        Assert.Equal((5, 1, 7), (r.Downloaded, r.Deleted, r.Checked));
        foreach (var f in Core.Append("Durango_Data/readme.txt")) Assert.Equal($"{f} v2", File.ReadAllText(G(f)));
        // The old timestamp shows that the unchanged file was not rewritten.
        Assert.Equal(old, File.GetLastWriteTimeUtc(G("UnityPlayer.dll")));
        Assert.False(File.Exists(G("Durango_Data/patch_lama.bundle")));
        // version.txt now holds the server's client version.
        Assert.Equal("2.0", PatchUpdater.LocalVersion(s.GameDir));
        // No .ota-tmp file may remain after the run.
        Assert.Empty(Directory.GetFiles(s.GameDir, "*.ota-tmp", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task RunAsyncSkipsInstalledVersionAndVerifyRepairsASameSizeFile()
    {
        await using var s = await Server.StartAsync("--client", Client("v2"), "--client-version", "2.0");
        Install(s.GameDir, "v2", [.. Core, "Durango_Data/readme.txt"]);
        // With the local version equal to the server's, a normal run skips checking files
        // altogether, even though the executable differs.
        File.WriteAllText(Path.Combine(s.GameDir, "version.txt"), "2.0");
        Install(s.GameDir, "v9", "Durango.exe");

        var skip = await Updater().RunAsync();
        Assert.Equal((false, 0), (skip.Updated, skip.Downloaded));
        Assert.Equal("Durango.exe v9", File.ReadAllText(Path.Combine(s.GameDir, "Durango.exe")));

        // force: true checks all seven entries anyway and downloads only the one whose hash is
        // wrong.
        var verify = await Updater().RunAsync(force: true);
        Assert.Null(verify.Error);
        Assert.Equal((1, 7), (verify.Downloaded, verify.Checked));
        Assert.Equal("Durango.exe v2", File.ReadAllText(Path.Combine(s.GameDir, "Durango.exe")));
    }

    [Fact]
    public async Task RunAsyncFailsOnChecksumMismatchAndKeepsTheInstalledFile()
    {
        var client = Client("v2");
        await using var s = await Server.StartAsync("--client", client, "--client-version", "2.0");
        File.WriteAllText(Path.Combine(client, "Durango.exe"), "Durango.exe vX");   // the manifest's sha is now stale
        Install(s.GameDir, "v1", Core);

        var r = await Updater().RunAsync();

        // The update stops with the file named, leaves the installed copy in place, writes no
        // version and leaves no temp file.
        Assert.Equal("checksum mismatch for Durango.exe", r.Error);
        Assert.False(r.Updated);
        Assert.Equal("Durango.exe v1", File.ReadAllText(Path.Combine(s.GameDir, "Durango.exe")));
        Assert.Equal("", PatchUpdater.LocalVersion(s.GameDir));
        Assert.Empty(Directory.GetFiles(s.GameDir, "*.ota-tmp", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task RunAsyncRefusesUnsafeAndProtectedPathsBeforeDownloading()
    {
        // Traversal, backslash traversal and absolute paths are unsafe. The launcher's key, its
        // session file (matched regardless of case) and the game log are protected. The error
        // shows backslashes as slashes.
        foreach (var (bad, why) in new[] { ("../x", "unsafe"), ("a\\..\\..\\x", "unsafe"), ("/tmp/x", "unsafe"),
                     ("account.key", "protected"), ("Launcher.Session", "protected"), ("Durango_Data/game.log", "protected") })
        {
            // ok.bin comes first and /f answers 404: a download before the check would fail otherwise.
            await using var c = await CannedServer.StartAsync(("/launcher/version", 200, Manifest(1, "ok.bin", bad)));
            var r = await new PatchUpdater(c.Url, _tmp, _ => { }).RunAsync();
            Assert.Equal($"{why} path in manifest: {bad.Replace('\\', '/')}", r.Error);
        }
        // No entry was written, so every path check ran before any download.
        Assert.False(File.Exists(Path.Combine(_tmp, "ok.bin")));
    }

    [Fact]
    public async Task RunAsyncIsOfflineWhenTheServerIsUnreachable()
    {
        // An unreachable server sets Offline and leaves Error null, so callers can tell it apart
        // from a failed update.
        var r = await new PatchUpdater(CannedServer.ClosedUrl(), _tmp, _ => { }).RunAsync();

        Assert.True(r.Offline);
        Assert.Null(r.Error);
    }

    [Fact]
    public async Task DownloadFromAServerThatStopsAnsweringEndsInTheErrorText()
    {
        var requests = 0;
        // A minimal server whose file endpoint breaks mid-response, to drive the download retries.
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        await using var app = b.Build();
        app.MapGet("/launcher/version", () => Manifest(100_000, "big.bin"));
        app.MapGet("/f", async (HttpContext c) =>   // sends 1 000 of 100 000 bytes, then drops the connection
        {
            requests++;
            c.Response.ContentLength = 100_000;
            await c.Response.Body.WriteAsync(new byte[1000]);
            await c.Response.Body.FlushAsync();
            c.Abort();
        });
        await app.StartAsync();

        // WaitAsync limits the test to 30 seconds in case the retries hang.
        var r = await new PatchUpdater(app.Urls.First(), _tmp, _ => { }).RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        // The updater gives up after three attempts, each a fresh request, and no partial file is
        // left at the target path.
        Assert.StartsWith("Unduhan gagal setelah 3 percobaan", r.Error);
        Assert.Equal(3, requests);
        Assert.False(File.Exists(Path.Combine(_tmp, "big.bin")));
    }

    [Fact]
    public async Task MissingCoreFilesOfferTheFullClientWhichResumesAndInstallsWithoutItsTopFolder()
    {
        // The client sits under a top folder and includes an account.key that must not replace the
        // local one.
        var client = Client("v2", under: "Durango");
        Write(Path.Combine(client, "Durango", "account.key"), "server");
        await using var s = await Server.StartAsync("--client", client);
        string G(string f) => Path.Combine(s.GameDir, f);
        File.WriteAllText(G("account.key"), "mine");

        // With core files missing, RunAsync returns a full-client offer instead of patching.
        var full = (await Updater().RunAsync()).FullInstall!;
        using var http = new HttpClient();
        var zip = await http.GetByteArrayAsync(full.Url);
        // A partial download is kept in _download, named by the first 16 hex characters of the
        // zip's SHA-256 with .part appended.
        var part = G($"_download/client-{full.Sha256[..16]}.zip.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllBytes(part, zip[..(zip.Length / 2)]);
        // Writing half the zip there makes the next offer report that many bytes as already
        // downloaded.
        full = (await Updater().RunAsync()).FullInstall!;
        Assert.Equal((zip.Length / 2, zip.Length), (full.Downloaded, full.Size));

        var progress = new List<PatchUpdater.Progress>();
        var r = await Updater(progress).InstallFullAsync(full);

        Assert.Null(r.Error);
        Assert.True(r.Updated);
        Assert.Empty(r.MissingCore);
        Assert.Equal(zip.Length / 2, progress.First(p => p.Phase == "download").Done);   // resumed, not started over
        // Files land directly in the game folder without the zip's top folder, the local
        // account.key survives, and the part file is removed after the install.
        foreach (var f in Core) Assert.Equal($"{f} v2", File.ReadAllText(G(f)));
        Assert.Equal("mine", File.ReadAllText(G("account.key")));
        Assert.False(Directory.Exists(G("Durango")));
        Assert.False(File.Exists(part));
    }
}
