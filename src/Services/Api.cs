/*
 * Wraps every HTTP call the launcher makes to its server in one shared client and turns each
 * outcome into an ApiReply instead of an exception. GetAsync and PostFormAsync both go through
 * SendAsync, which resolves the path against BaseUrl, attaches the Token when asked, and parses
 * object-shaped JSON bodies. PingAsync builds on GetAsync to classify server health and measure
 * latency. It also seeds AppState.OnlinePlayers.
 */
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

public sealed class ApiReply
{
    public int Status;
    public JObject? Json;
    public string? Error; // tidak terhubung / waktu habis (teks manusiawi)
    public string Body = "";
    /// <summary>
    /// Error is set only when SendAsync catches an exception, and Status then stays 0. So a reply
    /// with no response is never Ok.
    /// </summary>
    public bool Ok => Status >= 200 && Status < 300 && Error == null;
    /// <summary>
    /// Prefers the server's own JSON "error", then "message", then the local connection text, and
    /// only then the caller's fallback.
    /// </summary>
    public string ErrorText(string fallback) => (string?)Json?["error"] ?? (string?)Json?["message"] ?? Error ?? fallback;
}

public static class Api
{
    public const string LauncherVersion = "2.3.10";

    // HttpClient tunggal. AllowAutoRedirect dimatikan agar 3xx dikembalikan
    // ke pemanggil, bukan diikuti.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        var c = new HttpClient(handler);
        // The 20-second overall limit surfaces as a TaskCanceledException, which SendAsync reports
        // as a timeout message.
        c.Timeout = TimeSpan.FromSeconds(20);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PelnoZo-Launcher/" + LauncherVersion);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("(Windows)");
        c.DefaultRequestHeaders.Add("X-Launcher-Version", LauncherVersion);
        return c;
    }

    public static string BaseUrl { get; set; } = "https://game.survival-server.example";
    public static string? Token { get; set; }

    public static string Normalize(string addr)
    {
        addr = addr.Trim().TrimEnd('/');
        return addr.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? addr : "http://" + addr;
    }

    public static string Url(string path) => Normalize(BaseUrl) + path;

    public static Task<ApiReply> GetAsync(string path, bool auth = false)
        => SendAsync(HttpMethod.Get, path, null, auth);

    public static Task<ApiReply> PostFormAsync(string path, IDictionary<string, string> form, bool auth = false)
        => SendAsync(HttpMethod.Post, path, new FormUrlEncodedContent(form), auth);

    public static async Task<ApiReply> SendAsync(HttpMethod method, string path, HttpContent? content, bool auth)
    {
        var reply = new ApiReply();
        try
        {
            // Absolute URLs are sent unchanged. Anything else is appended to the normalized
            // BaseUrl.
            using var req = new HttpRequestMessage(method, path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : Url(path));
            req.Content = content;
            if (method == HttpMethod.Get)
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            // Without a token, an auth request is still sent, just without the login header.
            if (auth && !string.IsNullOrEmpty(Token)) req.Headers.Add("X-Durango-Login", Token);

            using var res = await Http.SendAsync(req);
            reply.Status = (int)res.StatusCode;
            reply.Body = await res.Content.ReadAsStringAsync();
            // Only bodies starting with '{' are parsed. Arrays or malformed JSON leave Json null
            // but keep Body.
            if (reply.Body.Length > 0 && reply.Body[0] == '{')
                try { reply.Json = JObject.Parse(reply.Body); } catch { }
        }
        catch (TaskCanceledException) { reply.Error = "Koneksi terlalu lama. Coba lagi."; }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        { reply.Error = "Koneksi aman gagal. Periksa tanggal & jam PC kamu."; }
        catch (Exception) { reply.Error = "Tidak bisa terhubung ke server. Periksa koneksi internet."; }
        return reply;
    }

    /// <summary>Status server dari <c>/launcher/status</c>: teks + status + latency (ms).
    /// 200–399 = ONLINE (latency terbaik dari tiga panggilan), 502/503 = MAINTENANCE,
    /// tidak terhubung = OFFLINE. Jumlah pemain online diambil dari field
    /// <c>players</c> bila belum diketahui.</summary>
    public static async Task<(string text, ServerState state, long latencyMs)> PingAsync()
    {
        var r = await GetAsync("/launcher/status");
        // Fills the player count only while it is still unknown, below zero.
        if (r.Ok && (int?)r.Json?["players"] is int pl && AppState.OnlinePlayers < 0) AppState.OnlinePlayers = pl;
        if (r.Error != null)
            return ("OFFLINE", ServerState.Offline, 0);
        // Because redirects are not followed, a 3xx answer also counts as online.
        if (r.Status is >= 200 and < 400)
        {
            long best = long.MaxValue;
            // Times three further requests and keeps the fastest successful one. For example, 120
            // ms, 95 ms and one failure give "ONLINE · 95 ms". If all three fail, the result is
            // ONLINE with latency 0.
            for (int i = 0; i < 3; i++)
            {
                var sw = Stopwatch.StartNew();
                var rr = await GetAsync("/launcher/status");
                sw.Stop();
                if (rr.Error == null) best = Math.Min(best, sw.ElapsedMilliseconds);
            }
            return best == long.MaxValue
                ? ("ONLINE", ServerState.Online, 0)
                : ($"ONLINE · {best} ms", ServerState.Online, best);
        }
        if (r.Status is 502 or 503)
            return ("MAINTENANCE", ServerState.Maintenance, 0);
        // Any other status, such as 404, is shown as its raw code with state Unknown.
        return ($"HTTP {r.Status}", ServerState.Unknown, 0);
    }

    public static string Enc(string s) => Uri.EscapeDataString(s);
}
