using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>
/// In-game file updater — port of OtaUpdater.kt + Downloader.kt. Pulls
/// /launcher/version from the server, diffs the manifest against local files
/// (size, then SHA-256), downloads what changed and swaps it in.
/// </summary>
public sealed partial class PatchUpdater
{
    private const string OldSuffix = ".ota-old"; // renamed-away running exe
    private const string TmpSuffix = ".ota-tmp"; // download in progress

    private readonly string _host;
    private readonly string _gameDir;
    private readonly Action<string> _status;
    private readonly Action<Progress>? _progress;
    private readonly string _logPath;

    public PatchUpdater(string host, string gameDir, Action<string> status,
        Action<Progress>? progress = null)
    {
        // The trailing slash is trimmed so Url joins with exactly one '/'. The game dir is made
        // absolute so prefix checks compare full paths.
        _host = host.TrimEnd('/');
        _gameDir = Path.GetFullPath(gameDir);
        _status = status;
        _progress = progress;
        _logPath = Path.Combine(_gameDir, "ota.log");
    }

    /// <summary>Core files the client can't run without — if any are missing
    /// the game genuinely needs the full install, no matter what the patch
    /// manifest says.</summary>
    private static readonly string[] CoreFiles =
    {
        "Durango.exe", "UnityPlayer.dll",
        "Durango_Data/globalgamemanagers", "Durango_Data/resources.assets",
        "Durango_Data/Managed/Assembly-CSharp.dll",
    };

    /// <summary>Paths the manifest must never touch, mirroring the Android
    /// OTA's runtime-file protection (OtaUpdater.kt PROTECTED).</summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "account.key", "launcher.session", "launcher_settings.json", "launcher_settings.dev.json",
    };

    public static List<string> MissingCoreFiles(string gameDir) =>
        CoreFiles.Where(f => !File.Exists(Path.Combine(gameDir, f))).ToList();

    public static string LocalVersion(string gameDir)
    {
        // A missing version.txt gives "", which never equals a non-empty remote version, so the
        // patch path runs.
        try { return File.ReadAllText(Path.Combine(gameDir, "version.txt")).Trim(); }
        catch { return ""; }
    }

    /// <summary>Removes renamed-away and half-downloaded files left behind by
    /// an earlier update. Best-effort.</summary>
    public static void CleanupLeftovers(string gameDir)
    {
        try
        {
            foreach (var pattern in new[] { "*" + OldSuffix, "*" + TmpSuffix })
            {
                foreach (var file in Directory.EnumerateFiles(gameDir, pattern, SearchOption.AllDirectories))
                {
                    try { File.Delete(file); }
                    catch { }
                }
            }
        }
        catch { }
    }

    public sealed class Result
    {
        public bool Updated;                  // version moved (patch was applied)
        public bool RestartLauncher;          // the launcher's own exe was replaced
        public string? Version;
        public string? Notes;
        public string? Error;
        public int Downloaded;
        public int Deleted;
        public int Checked;                   // manifest entries examined
        public bool Offline;                  // manifest unreachable — game still runs
        public List<string> MissingCore = new();
        /// <summary>Full client install available when core files are missing
        /// (zip_url + sha256 from the manifest); null when the manifest has
        /// no full-install fields.</summary>
        public FullClient? FullInstall;
    }

    /// <summary>The full client: server-hosted zip, verified by
    /// SHA-256, extracted over the game folder.</summary>
    public sealed class FullClient
    {
        public string Url = "";
        public string Sha256 = "";
        public long Size;
        /// <summary>Bytes already on disk from an interrupted earlier
        /// download (resumed, not re-downloaded).</summary>
        public long Downloaded;
    }

    /// <summary>Fraction/byte progress for a UI bar. Index/Count track a step
    /// (download N of M, or extract i of n); Done/Total track bytes.</summary>
    public sealed class Progress
    {
        public int Index;
        public int Count;
        public long Done;
        public long Total;
        public double BytesPerSec;   // smoothed download speed, 0 when unknown
        public string Phase = "";    // "check" | "download" | "extract" | ""
    }

    /// <summary>Checks the manifest and applies changes. Non-force skips when
    /// the remote version equals the local version.</summary>
    public async Task<Result> RunAsync(bool force = false)
    {
        // Computed before the manifest fetch, so missing core files are reported even when
        // offline.
        var result = new Result { MissingCore = MissingCoreFiles(_gameDir) };
        try
        {
            JObject manifest;
            try
            {
                manifest = JObject.Parse(await Meta.GetStringAsync(_host + "/launcher/version"));
            }
            catch (Exception e)
            {
                Log("manifest unavailable: " + e.Message);
                // Offline is not an error: Error stays null and the game can still start.
                result.Offline = true;
                return result;
            }

            var remote = ((string?)manifest["version"] ?? "").Trim();
            var files = manifest["files"] as JArray;
            result.Version = remote;
            result.Notes = (string?)manifest["notes"];

            // A core file missing makes a patch useless — offer the full
            // client instead.
            if (result.MissingCore.Count > 0)
            {
                var zipUrl = ((string?)manifest["zip_url"] ?? "").Trim();
                var zipSha = ((string?)manifest["sha256"] ?? "").Trim().ToLowerInvariant();
                // The full client is offered only with a URL and a 64-character hash.
                if (zipUrl.Length > 0 && zipSha.Length == 64)
                {
                    var full = new FullClient { Url = Url(zipUrl), Sha256 = zipSha,
                                                Size = (long?)manifest["zip_size"] ?? 0 };
                    // Size stays 0 when the HEAD request fails or sends no length.
                    if (full.Size <= 0) full.Size = await RemoteSizeAsync(full.Url);
                    // Count bytes already on disk from an interrupted earlier
                    // download so the first progress frame isn't 0%.
                    var part = FullZipPath(zipSha);
                    if (File.Exists(part)) full.Downloaded = new FileInfo(part).Length;
                    result.FullInstall = full;
                    Log($"core files missing ({result.MissingCore.Count}); full client offered ({full.Size} B)");
                    return result;
                }
                // Legacy manifest (no zip fields): fall through to the patch path.
            }
            var local = LocalVersion(_gameDir);
            // An empty version or file list means no update, even when forced.
            if (remote.Length == 0 || files == null || files.Count == 0 ||
                (remote == local && !force))
            {
                Log($"no update (local={local}, remote={remote}, files={files?.Count ?? 0})");
                return result;
            }

            Log((force ? $"verify {local} against {remote}" : $"update {local} -> {remote}")
                + $", {files.Count} entries");

            var entries = new List<(string Rel, string Dest, JObject F)>();
            foreach (var f in files.OfType<JObject>())
            {
                var rel = ((string?)f["path"] ?? "").Replace('\\', '/').Trim();
                // SafePath throws on the first bad path, so nothing is downloaded or deleted for a
                // bad manifest.
                entries.Add((rel, SafePath(rel), f));
            }

            // diff pass: size first, then SHA-256 confirms
            var todo = new List<(string Rel, string Dest, JObject F)>();
            var checkedCount = 0;
            foreach (var e in entries)
            {
                checkedCount++;
                _status($"Memeriksa file {checkedCount}/{entries.Count}...");
                _progress?.Invoke(new Progress
                { Phase = "check", Index = checkedCount, Count = entries.Count });

                if ((bool?)e.F["delete"] == true)
                {
                    // A delete is queued only if the file exists, so a repeated run finds nothing
                    // to do.
                    if (File.Exists(e.Dest)) todo.Add(e);
                    continue;
                }
                var want = ((string?)e.F["sha256"] ?? "").ToLowerInvariant();
                var size = (long?)e.F["size"] ?? -1;
                if (want.Length != 64) throw new InvalidDataException("bad sha256 for " + e.Rel);
                // Hash only when the size matches. A missing size reads as -1 and never matches,
                // so that file is always fetched again.
                var have = File.Exists(e.Dest) && new FileInfo(e.Dest).Length == size
                    ? await Sha256Async(e.Dest) : null;
                if (have != want) todo.Add(e);
            }
            result.Checked = checkedCount;

            var totalBytes = todo.Where(t => (bool?)t.F["delete"] != true)
                .Sum(t => (long?)t.F["size"] ?? 0);
            long doneBytes = 0;
            var selfPath = Path.GetFullPath(Environment.ProcessPath ?? "");
            int n = 0, downloads = todo.Count(t => (bool?)t.F["delete"] != true);
            var speedClock = Stopwatch.StartNew();
            // Deletes and downloads run in manifest order. A failure midway keeps earlier changes
            // and skips the version.txt write, so the next run diffs again.
            foreach (var e in todo)
            {
                if ((bool?)e.F["delete"] == true)
                {
                    File.Delete(e.Dest);
                    result.Deleted++;
                    Log("deleted " + e.Rel);
                    continue;
                }
                n++;
                // A leftover temp file from an interrupted run is resumed, because DownloadAsync
                // appends to existing bytes.
                var tmp = e.Dest + TmpSuffix;
                Directory.CreateDirectory(Path.GetDirectoryName(e.Dest)!);
                // Copied per file so the callback adds this file's bytes onto those already
                // finished.
                var doneBefore = doneBytes;
                var stepIndex = n;
                await DownloadAsync(Url((string?)e.F["url"] ?? ""), tmp, got =>
                {
                    _status($"Mengunduh pembaruan {stepIndex}/{downloads} — "
                        + $"{Mb(doneBefore + got)} / {Mb(totalBytes)}");
                    // speed = total bytes over wall time so far, so a retry's
                    // dropped partial bytes don't make the readout jump.
                    var secs = Math.Max(0.5, speedClock.Elapsed.TotalSeconds);
                    _progress?.Invoke(new Progress
                    {
                        Phase = "download", Index = stepIndex, Count = downloads,
                        Done = doneBefore + got, Total = totalBytes,
                        BytesPerSec = (doneBefore + got) / secs,
                    });
                });
                // Never null here: the diff pass already threw for any entry without a
                // 64-character sha256.
                var want = ((string)e.F["sha256"]!).ToLowerInvariant();
                var have = await Sha256Async(tmp);
                if (have != want)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("checksum mismatch for " + e.Rel);
                }
                // Counts the real file length, not the manifest size.
                doneBytes += new FileInfo(tmp).Length;
                if (string.Equals(e.Dest, selfPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Windows lets a running exe be renamed but not overwritten:
                    // rename the current one away, then the new copy goes in.
                    File.Move(selfPath, selfPath + OldSuffix, true);
                    File.Move(tmp, selfPath);
                    result.RestartLauncher = true;
                }
                else
                {
                    try
                    {
                        // Replacing a file that is open fails with IOException. The temp file is
                        // removed and the run stops.
                        File.Move(tmp, e.Dest, true);
                    }
                    catch (IOException)
                    {
                        File.Delete(tmp);
                        throw new IOException(
                            $"File sedang dipakai (tutup game dulu): {e.Rel}");
                    }
                }
                result.Downloaded++;
                Log($"updated {e.Rel} ({have})");
            }

            // commit the new version last (Android writes version.txt after all files)
            File.WriteAllText(Path.Combine(_gameDir, "version.txt"), remote);
            result.Updated = true;
            Log($"done: {result.Downloaded} downloaded, {result.Deleted} deleted, version {remote}");
        }
        catch (Exception e)
        {
            result.Error = e.Message;
            Log("FAILED: " + e);
        }
        return result;
    }

    /// <summary>Download location for the resumable full-client zip, in a
    /// folder under the game dir.</summary>
    private string FullZipPath(string sha) =>
        Path.Combine(_gameDir, "_download", "client-" + sha[..16] + ".zip.part");

    /// <summary>Downloads the full client (resuming a partial download under
    /// _download\), verifies its SHA-256, and extracts it over the game
    /// folder. Reports <see cref="Progress"/> with
    /// <c>Phase="download"</c> while fetching and <c>Phase="extract"</c> while
    /// unpacking.</summary>
    public async Task<Result> InstallFullAsync(FullClient full)
    {
        var result = new Result();
        var part = FullZipPath(full.Sha256);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Space headroom: the zip roughly doubles the disk used while
            // extracting, so refuse early rather than half-extract and give up.
            var needFree = Math.Max(0, full.Size - have) + full.Size * 13 / 10;
            var drive = new DriveInfo(Path.GetPathRoot(_gameDir)!);
            if (drive.AvailableFreeSpace < needFree)
                throw new IOException("Ruang disk kurang. Butuh sekitar "
                    + Mb(needFree) + ", tersedia " + Mb(drive.AvailableFreeSpace));

            Log($"full client: download {full.Url} (resume at {have} B)");
            var clock = Stopwatch.StartNew();
            // Subtracted so speed counts only bytes fetched in this session.
            var startBytes = have; // bytes already on disk from a prior (resumed) attempt
            await DownloadAsync(full.Url, part, got =>
            {
                _status("Mengunduh game — " + Mb(got) + " / " + Mb(full.Size));
                var secs = Math.Max(0.5, clock.Elapsed.TotalSeconds);
                _progress?.Invoke(new Progress
                {
                    Phase = "download", Index = 1, Count = 1,
                    Done = got, Total = full.Size, BytesPerSec = (got - startBytes) / secs,
                });
            }, 30);

            _status("Memverifikasi berkas yang sudah diunduh...");
            if (await Sha256Async(part) != full.Sha256)
            {
                File.Delete(part); // corrupt: next attempt starts clean
                throw new InvalidDataException(
                    "Berkas unduhan tidak valid (hash berbeda), unduhan perlu diulang");
            }

            var selfPath = Path.GetFullPath(Environment.ProcessPath ?? "");
            // The trailing separator stops a sibling such as "Game2" from passing a "Game" prefix.
            var prefix = _gameDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(part))
            {
                // Entries with an empty Name are directory entries.
                var entries = zip.Entries.Where(e => e.Name.Length > 0).ToList();
                // Some distributions wrap everything in one top-level folder;
                // strip a common directory prefix if every entry shares one.
                var strip = "";
                var first = entries.Count > 0 ? entries[0].FullName.Replace('\\', '/') : "";
                var slash = first.IndexOf('/');
                // Example: if every entry starts with "Client/", then "Client/a.dll" extracts as
                // "a.dll". A file at the zip root prevents stripping.
                if (slash > 0 && entries.All(e =>
                        e.FullName.Replace('\\', '/').StartsWith(first[..(slash + 1)], StringComparison.Ordinal)))
                    strip = first[..(slash + 1)];

                var i = 0;
                foreach (var entry in entries)
                {
                    i++;
                    // Report only every 25 entries, plus the last one.
                    if (i % 25 == 0 || i == entries.Count)
                    {
                        _status($"Memasang file {i}/{entries.Count}...");
                        _progress?.Invoke(new Progress { Phase = "extract", Index = i, Count = entries.Count });
                    }
                    var rel = entry.FullName.Replace('\\', '/')[strip.Length..];
                    var name = Path.GetFileName(rel);
                    var dest = Path.GetFullPath(Path.Combine(_gameDir, rel));
                    if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("path escapes game folder: " + rel);
                    // Never clobber a running game's live files — the same
                    // Protected set the patch path uses (see SafePath).
                    var skip = (!rel.Contains('/') && Protected.Contains(name) && File.Exists(dest))
                        || string.Equals(dest, selfPath, StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
                    if (skip) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, true);
                }
                Log($"full client: extracted {entries.Count} entries");
            }
            File.Delete(part); // installed; the zip is no longer needed
            // A non-recursive delete; it fails silently if anything else is left in the folder.
            try { Directory.Delete(Path.GetDirectoryName(part)!); } catch { }
            result.Updated = true;
        }
        catch (Exception e)
        {
            // Keep the partial zip — the next attempt resumes it.
            result.Error = e.Message;
            Log("FULL INSTALL FAILED: " + e);
        }
        // Recomputed even after a failure, so the caller sees the current state.
        result.MissingCore = MissingCoreFiles(_gameDir);
        return result;
    }

    /// <summary>HEAD the host for the zip's Content-Length — only a fallback
    /// for a manifest that listed the zip without a size.</summary>
    private static async Task<long> RemoteSizeAsync(string url)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await Meta.SendAsync(req);
            // 0 when the response has no length or the request fails.
            return resp.Content.Headers.ContentLength ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>Spawns a fresh copy of the (already replaced) launcher so the
    /// user never has to relaunch by hand after self-update.</summary>
    public static void RestartSelf()
    {
        var exe = Environment.ProcessPath!;
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! });
    }

    private string SafePath(string rel)
    {
        // Empty, rooted, and "." or ".." segments are rejected. The prefix check below catches any
        // other escape.
        if (rel.Length == 0 || Path.IsPathRooted(rel) ||
            rel.Split('/').Any(p => p == ".." || p == "."))
            throw new InvalidDataException("unsafe path in manifest: " + rel);
        var name = Path.GetFileName(rel);
        // Protected names are refused only at top level. A .log file is refused at any depth.
        if ((!rel.Contains('/') && Protected.Contains(name)) ||
            name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("protected path in manifest: " + rel);
        var dest = Path.GetFullPath(Path.Combine(_gameDir, rel));
        if (!dest.StartsWith(_gameDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("path escapes game folder: " + rel);
        return dest;
    }

    /// <summary>Absolute URL, or a path joined onto the host.</summary>
    private string Url(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url : _host + (url.StartsWith('/') ? url : "/" + url);

    private static async Task<string> Sha256Async(string path)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var hash = await SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Example: 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576.0:0.0} MB";

    private void Log(string line)
    {
        // Logging failures are ignored so they never fail an update.
        try { File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>
    /// Separate clients: manifest and HEAD calls give up after 15 s, downloads are allowed 30
    /// minutes.
    /// </summary>
    private static readonly HttpClient Meta = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromMinutes(30) };
}
