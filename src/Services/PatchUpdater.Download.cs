using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SolviLin.Launcher.Services;

// Resumable download — port of Downloader.kt.
public sealed partial class PatchUpdater
{
    /// <summary>Downloads <paramref name="url"/> to <paramref name="path"/>, resuming a
    /// file already there (Range: append on 206, start over on 200; 416 = nothing left,
    /// the caller's SHA-256 check decides). <paramref name="progress"/> gets the bytes on
    /// disk so far. A broken transfer is retried, keeping what is on disk, up to
    /// <paramref name="attempts"/> tries in total; then the last error is thrown.</summary>
    private static async Task DownloadAsync(string url, string path, Action<long> progress, int attempts = 3)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The size is re-read on every attempt, so bytes written by a failed attempt are
                // kept and resumed.
                var have = File.Exists(path) ? new FileInfo(path).Length : 0;
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var res = await Download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                // 416 on a partial file is taken as complete; a wrong or oversized file is left
                // for the hash check.
                if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0) { progress(have); return; }
                if (!res.IsSuccessStatusCode)
                    throw new HttpRequestException($"Unduhan gagal (HTTP {(int)res.StatusCode})");

                var append = res.StatusCode == HttpStatusCode.PartialContent;
                // 200 means the server ignored Range. Start over from zero, and FileMode.Create
                // truncates the file.
                if (!append) have = 0;
                var expect = res.Content.Headers.ContentLength;
                long got = 0;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = new FileStream(path, append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 81920, true);
                progress(have);
                var buf = new byte[81920];
                var next = Environment.TickCount64 + 100;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Progress is throttled to about every 100 ms.
                    if (Environment.TickCount64 >= next) { next = Environment.TickCount64 + 100; progress(have + got); }
                }
                progress(have + got);
                // On 206, Content-Length is the remaining length, so it is compared with this
                // attempt's bytes only.
                if (expect is long len && got != len)
                    throw new IOException($"Unduhan terputus ({got} / {len} B)");
                return;
            }
            catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException)
            {
                if (attempt >= attempts)
                    throw new IOException($"Unduhan gagal setelah {attempts} percobaan: {e.Message}", e);
                // Backoff waits 2 s, 4 s, 6 s, 8 s, then 10 s for every later retry.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 * attempt, 10)));
            }
        }
    }
}
