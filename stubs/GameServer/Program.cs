// Stand-in for the Durango community server, used to run and test the SolviLin launcher (not the real server).
// Plumbing, sign-in, the game client updater, the news feed, chat, characters and clan factions.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

StandInServer.Create(args).Run();

/// <summary>One server with its own in-memory state. Options: --urls, --client &lt;folder&gt;,
/// --client-version, --maintenance true.</summary>
public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        var home = new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(StandInServer).Assembly.Location)!, Directory.GetCurrentDirectory() }
            .FirstOrDefault(d => Directory.Exists(Path.Combine(d, "data"))) ?? AppContext.BaseDirectory;
        var cfg = b.Configuration;
        var world = new StandInWorld(Path.Combine(home, "data"),
            Path.GetFullPath(cfg["client"] ?? Path.Combine(home, "client")), cfg["client-version"], cfg["maintenance"] == "true");
        b.Services.AddSingleton(world);
        var app = b.Build();
        app.Lifetime.ApplicationStopped.Register(world.Dispose);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Stand-in Durango server: " + string.Join(", ", app.Urls)));
        world.Map(app);
        return app;
    }
}

/// <summary>An answer with an HTTP status and {error}, plus the fields in Extra.</summary>
internal sealed class Err(int status, string message, JObject? extra = null) : Exception(message)
{
    public int Status = status;
    public JObject Extra = extra ?? [];
}

/// <summary>One request: form or query values by name, and the signed-in account.</summary>
internal sealed class Req(HttpContext http, IFormCollection? form, JObject? account)
{
    public HttpContext Http => http;
    public JObject Acc => account!;
    public string? this[string key] => form != null && form.TryGetValue(key, out var f) ? f.ToString()
        : http.Request.Query.TryGetValue(key, out var q) ? q.ToString() : null;
}

public sealed partial class StandInWorld : IDisposable
{
    /// <summary>World state (from accounts.json, changed in memory) and catalogues (content.json).</summary>
    public readonly JObject Data, C;
    /// <summary>Crash and problem reports received.</summary>
    public readonly List<JObject> Reports = [];
    public readonly long T0 = Now;
    readonly Dictionary<string, JObject> _tokens = [];
    readonly Dictionary<string, long> _tickets = [];
    readonly List<JObject> _chat = [];
    readonly object _gate = new();
    readonly string _client, _zip;
    readonly JObject _manifest;
    readonly bool _maintenance;
    WebApplication? _app;
    long _seq;

    static readonly TimeSpan Wib = TimeSpan.FromHours(7);
    static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
        { "account.key", "launcher.session", "launcher_settings.json", "launcher_settings.dev.json" };

    public StandInWorld(string data, string client, string? version, bool maintenance)
    {
        Data = Load(Path.Combine(data, "accounts.json"));
        C = Load(Path.Combine(data, "content.json"));
        (_client, _maintenance) = (client, maintenance);
        foreach (var m in Kids(Data["chat"])) { m["seq"] = ++_seq; _chat.Add(m); }

        // The manifest of the client folder, and a zip of it for the full install.
        var files = new JArray();
        foreach (var f in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(client, f).Replace('\\', '/');
            if ((!rel.Contains('/') && Protected.Contains(rel)) || rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
            files.Add(JObject.FromObject(new { path = rel, size = new FileInfo(f).Length, sha256 = Sha(f),
                url = "/download/client/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)) }));
        }
        foreach (var d in C["client"]!["deleted"] ?? new JArray()) files.Add(new JObject { ["path"] = d, ["delete"] = true });
        _zip = Path.Combine(Path.GetTempPath(), "durango-standin-" + Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(client, _zip);
        _manifest = JObject.FromObject(new { version = version ?? S(C["client"], "version"), notes = C["client"]!["notes"], files,
            zip_url = "/download/client.zip", sha256 = Sha(_zip), zip_size = new FileInfo(_zip).Length });
    }

    public void Dispose() { try { File.Delete(_zip); } catch { } }

    /// <summary>Reads a data file; "x_min" becomes unix seconds "x", "x_day" WIB date text "x" (see content.json).</summary>
    JObject Load(string path)
    {
        var o = JObject.Parse(File.ReadAllText(path));
        foreach (var p in o.Descendants().OfType<JProperty>().ToList())
            if (p.Name.EndsWith("_min")) p.Replace(new JProperty(p.Name[..^4], T0 + (long)p.Value * 60));
            else if (p.Name.EndsWith("_day"))
                p.Replace(new JProperty(p.Name[..^4], Midnight(T0).AddDays((long)p.Value)
                    .ToString(p.Name == "date_day" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
        return o;
    }

    // ---- helpers ----
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static DateTimeOffset W(long t) => DateTimeOffset.FromUnixTimeSeconds(t).ToOffset(Wib);
    static long FromText(string? s) => DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, 0, out var d)
        ? new DateTimeOffset(d, Wib).ToUnixTimeSeconds() : 0;
    static DateTimeOffset Midnight(long t) { var w = W(t); return new(w.Year, w.Month, w.Day, 0, 0, 0, Wib); }
    static long NextMidnight => Midnight(Now).AddDays(1).ToUnixTimeSeconds();
    static long WeekStart => Midnight(Now).AddDays(-(((int)W(Now).DayOfWeek + 6) % 7)).ToUnixTimeSeconds();
    static string Today => W(Now).ToString("yyyy-MM-dd");
    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static string Sha(string file) { using var s = File.OpenRead(file); return Convert.ToHexStringLower(SHA256.HashData(s)); }
    static int Hash(string s) => s.Aggregate(7, (h, c) => unchecked(h * 31 + c)) & 0x7fffffff;
    static Err E(int status, string message) => new(status, message);
    static long L(JToken? t) => (long?)t ?? 0;
    static string? S(JToken? t, string key) => (string?)t?[key];
    static bool B(JToken? t) => (bool?)t == true;
    static IEnumerable<JObject> Kids(JToken? t) => t?.Children<JObject>() ?? [];
    static JArray Arr<T>(IEnumerable<T> items) => JArray.FromObject(items);

    IEnumerable<JObject> Accounts => Kids(Data["accounts"]);
    IEnumerable<JObject> Chars => Accounts.SelectMany(Mine);
    static IEnumerable<JObject> Mine(JObject a) => Kids(a["characters"]);
    static IEnumerable<JObject> Live(JObject a) => Mine(a).Where(c => !B(c["pending_deletion"]));
    static JObject AccOf(JObject c) => (JObject)c.Parent!.Parent!.Parent!;
    JObject? Char(string? id) => Chars.FirstOrDefault(c => S(c, "entity_id") == id);
    JObject? Clan(string? name) => Kids(Data["clans"]).FirstOrDefault(c => S(c, "name") == name);
    IEnumerable<JObject> Members(string? clan) => Chars.Where(c => clan != null && S(c, "clan") == clan && !B(c["pending_deletion"]));
    static int MaxLevel(JObject a) => Live(a).Select(c => (int)c["level"]!).DefaultIfEmpty(0).Max();
    static bool Online(JObject c) => B(c["online"]) && !B(c["pending_deletion"]);

    /// <summary>A character of the signed-in account (by default the request's entity_id).</summary>
    static JObject MyChar(Req r, string? id = null) =>
        Live(r.Acc).FirstOrDefault(c => S(c, "entity_id") == (id ?? r["entity_id"])) ?? throw E(403, "Karakter itu bukan milik akunmu.");

    static JObject View(JObject c) => JObject.FromObject(new
    {
        entity_id = c["entity_id"], name = c["name"], level = c["level"], clan = c["clan"], pending_deletion = B(c["pending_deletion"]),
        online = Online(c), region = c["region"], title = c["title"] ?? "", last_seen = Online(c) ? Now : c["last_seen"],
    });

    static object AccountView(JObject a) => new
        { email = a["email"], owner = a["owner"], characters = Arr(Mine(a).OrderBy(c => B(c["pending_deletion"])).Select(View)) };

    static IResult Json(object o, int status = 200) =>
        Results.Content((o as JToken ?? JToken.FromObject(o)).ToString(Formatting.None), "application/json; charset=utf-8", null, status);

    async Task<IResult> Run(HttpContext http, Func<Req, object> handler, bool auth)
    {
        var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
        lock (_gate)
            try
            {
                JObject? acc = null;
                if (auth && !_tokens.TryGetValue(http.Request.Headers["X-Durango-Login"].ToString(), out acc))
                    throw E(401, "Sesi login sudah habis. Silakan masuk lagi.");
                var result = handler(new Req(http, form, acc));
                return result as IResult ?? Json(result);
            }
            catch (Err e)
            {
                e.Extra["error"] = e.Message;
                return Json(e.Extra, e.Status);
            }
    }

    void R(string verbs, string path, Func<Req, object> h, bool auth = true) =>
        _app!.MapMethods(path, verbs.Split(','), (Func<HttpContext, Task<IResult>>)(c => Run(c, h, auth)));

    public void Map(WebApplication app)
    {
        _app = app;
        R("GET", "/launcher/status", _ => _maintenance ? throw E(503, "Server sedang maintenance.")
            : new { status = "online", players = Chars.Count(Online), version = _manifest["version"] }, false);
        R("GET", "/email/config", _ => new { require_activation_code = B(Data["require_activation_code"]) }, false);
        R("POST", "/email/login", r => SignIn(r, false), false);
        R("POST", "/email/register", r => SignIn(r, true), false);
        R("GET", "/email/me", r => AccountView(r.Acc));
        R("POST", "/email/authorize-play", r =>
        {
            if (r["account_id"] != S(r.Acc, "owner")) throw E(403, "Akun ini tidak bisa memakai karakter tersebut.");
            r.Acc["last_play"] = Now;
            return new { ok = true, owner = r.Acc["owner"] };
        });
        R("POST", "/email/crash-report", r =>
        {
            try { Reports.Add(JObject.Parse(r["payload"] ?? "")); } catch (JsonException) { throw E(400, "Laporan tidak valid."); }
            return new { ok = true, id = Reports.Count };
        }, false);
        // Stand-in only: what an admin does by hand on the real server.
        R("POST", "/admin/approve", r =>
        {
            (Accounts.FirstOrDefault(a => S(a, "email") == r["email"]?.Trim().ToLowerInvariant()) ?? throw E(404, "Akun tidak ditemukan."))["state"] = "active";
            return new { ok = true };
        }, false);

        R("GET", "/launcher/version", _ => _manifest, false);
        app.MapMethods("/download/client.zip", ["GET", "HEAD"], () => Results.File(_zip, "application/zip", "client.zip", enableRangeProcessing: true));
        app.MapMethods("/download/client/{**path}", ["GET", "HEAD"], (string path) =>
        {
            var full = Path.GetFullPath(Path.Combine(_client, path));
            return full.StartsWith(_client + Path.DirectorySeparatorChar) && File.Exists(full)
                ? Results.File(full, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
        R("GET", "/download/android/{file}", r => Feed((string)r.Http.GetRouteValue("file")!), false);

        R("GET", "/durango-chat/characters", r => AccountView(r.Acc));
        R("GET", "/durango-chat/messages", ChatMessages);
        R("POST", "/durango-chat/send", ChatSend);
        R("GET", "/durango-chat/clan", r =>
        {
            var clan = S(MyChar(r), "clan");
            return new
            {
                clan = clan == null ? null : new { name = clan, level = Clan(clan)?["level"], members = Members(clan).Count() },
                messages = Arr(_chat.Where(m => clan != null && S(m, "clan") == clan).TakeLast(100).Select(Msg)),
            };
        });
        R("GET", "/launcher/account", AccountPage);
        R("GET", "/launcher/clan/faction", r => Faction(r, null));
        R("POST", "/launcher/clan/faction", r => Faction(r, "pick"));
        R("POST", "/launcher/clan/faction/buff", r => Faction(r, "buff"));
        MapFeatures();
    }

    // ---- sign-in: wrong password, activation code or admin approval, register (+ the PC's character key) ----
    object SignIn(Req r, bool register)
    {
        string email = (r["email"] ?? "").Trim().ToLowerInvariant(), password = r["password"] ?? "";
        string code = (r["activation_code"] ?? r["code"] ?? "").Trim().ToUpperInvariant();
        var codeToken = Data["activation_codes"]!.FirstOrDefault(c => (string?)c == code);
        var a = Accounts.FirstOrDefault(x => S(x, "email") == email);
        if (register)
        {
            if (!email.Contains('@') || email.Length > 254) throw E(400, "Masukkan alamat email yang valid.");
            if (password.Length is < 8 or > 128) throw E(400, "Password harus 8–128 karakter.");
            if (a != null) throw E(409, "Email sudah terdaftar. Silakan masuk.");
            if (code.Length == 0 && B(Data["require_activation_code"])) throw E(400, "Kode aktivasi wajib diisi untuk mendaftar.");
            if (code.Length > 0 && codeToken == null) throw E(400, "Kode aktivasi tidak valid.");
            var (owner, chars) = (Hex(8), new JArray());
            if (r["bind_owner"] is { Length: > 0 } key)
            {
                if (Accounts.Any(x => S(x, "owner") == key)) throw E(409, "Karakter di PC ini sudah terhubung ke akun lain.");
                var u = Kids(Data["unbound"]).FirstOrDefault(x => S(x, "owner") == key) ?? throw E(400, "Karakter di PC ini tidak dikenal server.");
                u.Remove();
                (owner, chars) = (key, (JArray)u["characters"]!);
            }
            a = JObject.FromObject(new
            {
                email, password, owner, state = "pending_approval", created = Now, referral_code = Hex(3).ToUpperInvariant(),
                friends = new JArray(), orders = new JArray(), redeemed = new JArray(), raid_history = new JArray(), characters = chars,
            });
            ((JArray)Data["accounts"]!).Add(a);
        }
        else if (a == null || S(a, "password") != password) throw E(401, "Email atau password salah.");

        if (S(a, "state") != "active")
        {
            if (codeToken != null) { codeToken.Remove(); a["state"] = "active"; }
            else if (code.Length > 0) throw E(400, "Kode aktivasi tidak valid.");
            else throw new Err(403, S(a, "state") == "pending_approval" ? "Akun menunggu aktivasi dari admin." : "Akun ini perlu kode aktivasi.",
                JObject.FromObject(new { activation_required = true, account_registered = register, activation_state = a["state"] }));
        }
        var token = Hex(24);
        _tokens[token] = a;
        return new { token, owner = a["owner"], email, account = AccountView(a) };
    }

    // ---- feed: news, events, release notes; ".en.json" takes the *_en texts ----
    object Feed(string file)
    {
        var m = Regex.Match(file, @"^(news|events|changelog)(?:\.([a-z]{2}))?\.json$");
        var en = m.Groups[2].Value == "en";
        if (!m.Success || !(en || m.Groups[2].Value == "")) throw E(404, "Tidak ada.");
        if (m.Groups[1].Value == "changelog")
            return new { pc = new { source = _manifest["notes"], text = en ? C["client"]!["notes_en"] : _manifest["notes"] } };
        var doc = (JObject)C[m.Groups[1].Value]!.DeepClone();
        foreach (var item in Kids(doc["items"]))
        {
            if (en && !item.Properties().Any(p => p.Name.EndsWith("_en"))) item["translated"] = false;
            foreach (var p in item.Properties().Where(p => p.Name.EndsWith("_en")).ToList())
            {
                if (en) item[p.Name[..^3]] = p.Value;
                p.Remove();
            }
        }
        return doc;
    }

    // ---- chat: whispers only to their sender's and target's accounts, clan messages per clan ----
    JObject Msg(JObject m) => JObject.FromObject(new
    {
        seq = m["seq"], at = m["at"], channel = m["channel"], text = m["text"],
        from = Char(S(m, "from"))?["name"] ?? m["from"], to = Char(S(m, "to"))?["name"] ?? m["to"] ?? "",
    });

    object ChatMessages(Req r)
    {
        MyChar(r);
        var mine = Mine(r.Acc).Select(c => S(c, "entity_id")).ToHashSet();
        long after = long.TryParse(r["after"], out var x) ? x : 0;
        return new
        {
            messages = Arr(_chat.Where(m => L(m["seq"]) > after && S(m, "channel") != "clan"
                && (S(m, "channel") != "whisper" || mine.Contains(S(m, "from")) || mine.Contains(S(m, "to")))).TakeLast(100).Select(Msg)),
            players = Arr(Chars.Where(Online).Select(View)),
        };
    }

    object ChatSend(Req r)
    {
        var me = MyChar(r);
        var text = (r["text"] ?? "").Trim();
        if (text.Length == 0) throw E(400, "Pesan masih kosong.");
        if (text.Length > 200) throw E(400, "Pesan terlalu panjang (maks. 200 huruf).");
        var m = JObject.FromObject(new { channel = r["channel"], from = me["entity_id"], at = Now, text });
        if (r["channel"] == "whisper")
        {
            var to = Char(r["to"]);
            if (to == null || B(to["pending_deletion"])) throw E(400, "Pemain tujuan tidak ditemukan.");
            if (to == me) throw E(400, "Tidak bisa mengirim pesan ke diri sendiri.");
            m["to"] = to["entity_id"];
        }
        else if (r["channel"] == "clan") m["clan"] = S(me, "clan") ?? throw E(400, me["name"] + " belum bergabung dengan clan.");
        else if (r["channel"] != "global") throw E(400, "Kanal chat tidak dikenal.");
        m["seq"] = ++_seq;
        _chat.Add(m);
        return new { message = "Pesan terkirim." };
    }

    // ---- characters, friends and clan (of entity_id, else of the first character in one) ----
    object AccountPage(Req r)
    {
        var a = r.Acc;
        var clan = S(r["entity_id"] != null ? MyChar(r) : Live(a).FirstOrDefault(c => S(c, "clan") != null), "clan");
        var members = Members(clan).Select(c =>
        {
            var v = View(c);
            bool lead = S(c, "entity_id") == S(Clan(clan), "leader");
            (v["role"], v["role_order"], v["mine"]) = (lead ? "Ketua" : "Anggota", lead ? 0 : 1, AccOf(c) == a);
            return v;
        }).ToList();
        var friends = Kids(a["friends"]).Select(f => (f, c: Char(S(f, "entity_id")))).Where(x => x.c != null).Select(x =>
        {
            var v = View(x.c!);
            (v["of"], v["best"], v["mine"]) = (x.f["of"], B(x.f["best"]), false);
            return v;
        });
        return new
        {
            slots = new { used = Mine(a).Count(), limit = 4 },
            characters = Arr(Live(a).Select(View)),
            clan = clan == null ? null : new { name = clan, level = Clan(clan)?["level"], member_count = members.Count, members },
            friends = Arr(friends),
        };
    }

    object Faction(Req r, string? action)
    {
        var me = MyChar(r);
        var clan = Clan(S(me, "clan"));
        var f = C["factions"]!;
        int minLevel = (int)f["min_clan_level"]!, minutes = (int)f["buff_minutes"]!;
        bool leader = clan != null && S(clan, "leader") == S(me, "entity_id");
        int reached = -1;
        if (action != null)
        {
            if (clan == null) throw E(400, me["name"] + " belum bergabung dengan clan.");
            if (!leader) throw E(403, "Hanya ketua clan yang bisa melakukannya.");
            if ((int)clan["level"]! < minLevel) throw E(403, $"Clan minimal level {minLevel} untuk faksi.");
            if (action == "pick")
            {
                if (!int.TryParse(r["faction"], out var id) || f["list"]!.All(x => (int)x["id"]! != id)) throw E(400, "Faksi tidak dikenal.");
                if (L(clan["buff_until"]) > Now) throw E(400, "Faksi tidak bisa diganti selama buff aktif.");
                if (L(clan["next_change_at"]) > Now) throw E(400, "Faksi baru bisa diganti 7 hari setelah dipilih.");
                (clan["faction"], clan["next_change_at"]) = (id, Now + 7 * 86400);
            }
            else
            {
                if (clan["faction"]?.Type != JTokenType.Integer) throw E(400, "Pilih faksi clan dulu.");
                if (S(clan, "buff_day") == Today) throw E(400, "Buff faksi hari ini sudah dipakai.");
                (clan["buff_until"], clan["buff_day"]) = (Now + minutes * 60, Today);
                reached = Members(S(clan, "name")).Count(Online);
            }
        }
        var page = JObject.FromObject(new
        {
            character = me["name"], factions = f["list"], buff_minutes = minutes, min_clan_level = minLevel,
            clan = clan == null ? null : new
            {
                name = clan["name"], is_leader = leader, faction = clan["faction"], level = clan["level"], members = Members(S(clan, "name")).Count(),
                buff_until = L(clan["buff_until"]), used_today = S(clan, "buff_day") == Today,
                next_change_at = L(clan["next_change_at"]), next_reset_at = NextMidnight,
            },
        });
        if (reached >= 0) page["reached"] = reached;
        return page;
    }
}
