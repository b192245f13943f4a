using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>Tab chat, urutannya sama dengan tab di ChatPage.</summary>
public enum ChatMode { Global, Pm, Clan }

/// <summary>Chat launcher: global, pesan pribadi, dan clan lewat <c>/durango-chat</c>.
/// <see cref="PollAsync"/> (tiap 20 detik selama login) menambahkan pesan baru,
/// mengganti daftar pemain online, dan memicu <see cref="PrivateMessage"/> untuk
/// pesan pribadi baru ke karakter akun ini (tidak untuk riwayat poll pertama).
/// Galat dikembalikan sebagai teks untuk toast, tidak pernah dilempar.</summary>
public static class ChatService
{
    private const int Keep = 300;            // pesan yang disimpan di memori
    private static long _last;               // seq terakhir yang diterima
    private static bool _first = true;       // poll pertama = riwayat, tanpa notifikasi
    private static string? _account;         // akun pemilik pesan di memori
    private static string? _clanFor;         // entity_id karakter yang clan-nya dimuat
    private static bool _polling;

    /// <summary>Dipicu setelah setiap perubahan (pesan, pemain, clan).</summary>
    public static event Action? Updated;
    /// <summary>Pesan pribadi baru: pengirim terbaru, teksnya, jumlah pesan baru lainnya.</summary>
    public static event Action<string, string, int>? PrivateMessage;

    public static ChatMode Mode { get; set; } = ChatMode.Global;
    /// <summary>Karakter pengirim = karakter aktif.</summary>
    public static CharacterRef? Sender => AppState.ActiveCharacter;
    /// <summary>Pesan global, pribadi, dan sistem.</summary>
    public static List<ChatEntry> Messages { get; private set; } = new();
    public static List<ChatEntry> ClanEntries { get; private set; } = new();
    public static List<OnlinePlayer> Players { get; private set; } = new();
    public static bool ClanLoaded { get; private set; }
    public static bool HasClan { get; private set; }
    public static string? ClanName { get; private set; }

    /// <summary>Data clan sudah dimuat untuk karakter ini.</summary>
    public static bool ClanFor(CharacterRef? c) => ClanLoaded && c != null && c.EntityId == _clanFor;

    /// <summary>Nama ini salah satu karakter akun.</summary>
    public static bool IsMine(string name) => !string.IsNullOrEmpty(name)
        && AppState.Characters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Pesan pribadi hanya terlihat bila dari/ke karakter akun; selainnya selalu.</summary>
    public static bool VisibleToMe(ChatEntry m) => !m.IsPm || IsMine(m.From) || IsMine(m.To);

    /// <summary>Ambil pesan baru sejak seq terakhir. Tanpa <paramref name="force"/> dilewati
    /// bila poll lain sedang berjalan. Null = berhasil.</summary>
    public static async Task<string?> PollAsync(bool force)
    {
        if (!AppState.SignedIn) return "Masuk dulu untuk memakai chat.";
        if (Sender is not { } me) return "Akun ini belum punya karakter. Buat karakter di dalam game.";
        if (!force && _polling) return null;
        if (_account != AppState.Email) Reset();
        _polling = true;
        try
        {
            var r = await Api.GetAsync($"/durango-chat/messages?entity_id={Api.Enc(me.EntityId)}&after={_last}", auth: true);
            if (!r.Ok || r.Json == null) return AppState.LoadError(r, "chat");

            var fresh = Entries(r.Json["messages"]).Where(m => m.Seq > _last).OrderBy(m => m.Seq).ToList();
            foreach (var m in fresh)
            {
                if (m.Channel == "clan") { if (HasClan && ClanFor(me) && !ClanEntries.Contains(m)) ClanEntries.Add(m); }
                else Messages.Add(m);
            }
            if (fresh.Count > 0) _last = fresh[^1].Seq;
            if (Messages.Count > Keep) Messages = Messages.Skip(Messages.Count - Keep).ToList();

            if (r.Json["players"] is JArray players)
            {
                Players = players.OfType<JObject>().Select(o => new OnlinePlayer(
                    (string?)o["entity_id"] ?? "", (string?)o["name"] ?? "", (int?)o["level"] ?? 0,
                    (string?)o["region"] ?? "", (string?)o["title"] ?? "")).ToList();
                AppState.OnlinePlayers = Players.Count;
            }

            var pms = fresh.Where(m => m.IsPm && IsMine(m.To) && !IsMine(m.From)).ToList();
            var first = _first;
            _first = false;
            Updated?.Invoke();
            if (!first && pms.Count > 0) PrivateMessage?.Invoke(pms[^1].From, pms[^1].Text, pms.Count - 1);

            // chat clan ikut diperbarui oleh poll berkala saat tab clan terbuka
            if (!force && Mode == ChatMode.Clan && ClanFor(me)) await LoadClanAsync(true);
            return null;
        }
        finally { _polling = false; }
    }

    /// <summary>Muat clan dan obrolannya untuk karakter pengirim. Tanpa
    /// <paramref name="force"/> dilewati bila sudah dimuat untuk karakter itu.</summary>
    public static async Task<string?> LoadClanAsync(bool force)
    {
        if (!AppState.SignedIn) return "Masuk dulu untuk memakai chat.";
        if (Sender is not { } me) return "Akun ini belum punya karakter. Buat karakter di dalam game.";
        if (!force && ClanFor(me)) return null;
        var r = await Api.GetAsync("/durango-chat/clan?entity_id=" + Api.Enc(me.EntityId), auth: true);
        if (!r.Ok || r.Json == null) return AppState.LoadError(r, "chat clan");
        if (Sender?.EntityId != me.EntityId) return null;   // pengirim diganti selama memuat
        var clan = r.Json["clan"] as JObject;
        HasClan = clan != null;
        ClanName = (string?)clan?["name"];
        ClanEntries = HasClan ? Entries(r.Json["messages"]).OrderBy(m => m.Seq).ToList() : new();
        ClanLoaded = true;
        _clanFor = me.EntityId;
        Updated?.Invoke();
        return null;
    }

    /// <summary>Lupakan clan (karakter pengirim diganti).</summary>
    public static void ResetClan()
    {
        ClanLoaded = HasClan = false;
        ClanName = _clanFor = null;
        ClanEntries = new();
        Updated?.Invoke();
    }

    /// <summary>Kirim pesan sebagai <see cref="Sender"/>. Pesan terkirim tampil lewat
    /// poll/muat clan berikutnya yang langsung dijalankan.</summary>
    public static async Task<(bool ok, string message)> SendAsync(ChatMode mode, string text, OnlinePlayer? target)
    {
        if (!AppState.SignedIn) return (false, "Masuk dulu untuk memakai chat.");
        if (Sender is not { } me) return (false, "Akun ini belum punya karakter. Buat karakter di dalam game.");

        var form = new Dictionary<string, string>
        {
            ["entity_id"] = me.EntityId,
            ["channel"] = mode switch { ChatMode.Pm => "whisper", ChatMode.Clan => "clan", _ => "global" },
            ["text"] = text,
        };
        if (mode == ChatMode.Pm) form["to"] = target!.EntityId;
        var r = await Api.PostFormAsync("/durango-chat/send", form, auth: true);
        if (!r.Ok)
            return (false, r.Status == 401 ? AppState.LoadError(r, "chat")
                : r.ErrorText($"Pesan gagal dikirim (HTTP {r.Status})."));

        if (mode == ChatMode.Clan) await LoadClanAsync(true);
        else await PollAsync(true);
        return (true, (string?)r.Json?["message"] ?? "Pesan terkirim.");
    }

    private static IEnumerable<ChatEntry> Entries(JToken? arr) => (arr as JArray ?? new JArray())
        .OfType<JObject>()
        .Select(o => new ChatEntry((long?)o["seq"] ?? 0, (double?)o["at"] ?? 0, (string?)o["channel"] ?? "global",
            (string?)o["from"] ?? "", (string?)o["to"] ?? "", (string?)o["text"] ?? ""));

    // Akun lain masuk: pesan, pemain, dan clan milik akun sebelumnya dibuang.
    private static void Reset()
    {
        _account = AppState.Email;
        _last = 0; _first = true;
        Messages = new(); Players = new();
        ClanLoaded = HasClan = false;
        ClanName = _clanFor = null;
        ClanEntries = new();
    }
}
