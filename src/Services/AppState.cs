using System.IO;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>Satu karakter inventaris akun. <see cref="EntityId"/> adalah id karakter;
/// <see cref="Name"/> nama yang ditampilkan. Record agar otomatis memiliki
/// nilai-equality + deconstruction + ToString.</summary>
public sealed record CharacterRef(string EntityId, string Name);

/// <summary>Status global sesi launcher (login, akun, karakter aktif, Raid).
/// Semua halaman mengamati <see cref="Changed"/> untuk refresh.
///
/// <para>Identitas:
/// - <see cref="AccountOwner"/>: pemilik akun (nama yang dikenali Durango).
/// - <see cref="Characters"/>: karakter inventaris akun.
/// - <see cref="ActiveCharacter"/>: karakter yang ditampilkan saat ini &mdash;
/// pilihan tersimpan (<c>active_character_id</c>) bila masih ada dalam inventaris,
/// selain itu karakter pertama. <see cref="DisplayName"/> lalu jatuh ke nama tersimpan
/// (<c>active_character_name</c>) &rarr; <c>character_name</c> &rarr; bagian
/// depan email &rarr; "Survivor".</para></summary>
public static class AppState
{
    /// <summary>
    /// Null until Init runs, so no member that reads Settings may be used before then.
    /// </summary>
    public static Settings Settings { get; private set; } = null!;
    public static string GameDir { get; private set; } = "";
    public static string? Email { get; private set; }
    /// <summary>Pemilik akun (nama yang dikenali Durango). Bukan nama karakter
    /// di layar utama.</summary>
    public static string? AccountOwner { get; private set; }
    /// <summary>Karakter inventaris akun. Kosong sampai dimuat.</summary>
    public static List<CharacterRef> Characters { get; private set; } = new();
    /// <summary>Karakter yang ditampilkan: pilihan tersimpan bila masih ada dalam
    /// inventaris, selain itu karakter pertama.</summary>
    public static CharacterRef? ActiveCharacter => Characters.FirstOrDefault(c => c.EntityId == Settings.ActiveCharId)
        ?? Characters.FirstOrDefault();
    /// <summary>Nama yang ditampilkan = karakter aktif, bukan nama akun — atau
    /// nama simpanan / nama lama / bagian depan email / Survivor.</summary>
    public static string DisplayName => ActiveCharacter?.Name
        ?? Settings.ActiveCharName ?? Settings.CharacterName
        ?? (!string.IsNullOrEmpty(Email) ? Email.Split('@')[0] : null)
        ?? "Survivor";
    /// <summary>
    /// Signed-in state depends only on a token being present.
    /// </summary>
    public static bool SignedIn => !string.IsNullOrEmpty(Api.Token);
    public static int OnlinePlayers { get; set; } = -1;   // <0 = belum diketahui
    public static event Action? Changed;

    /// <summary>Data Info Raid dari server. Disegarkan paling sering
    /// tiap 60 detik kecuali dipaksa.</summary>
    public static JObject? Raid { get; private set; }
    public static DateTime RaidFetched { get; private set; } = DateTime.MinValue;

    public static void Init(string gameDir)
    {
        GameDir = gameDir;
        Settings = new Settings(Path.Combine(gameDir, LauncherEnvironment.SettingsFile));
        // The saved server replaces the built-in base URL before any request is made.
        Api.BaseUrl = Settings.Server;
        Email = Settings.Email;
        AccountOwner = Settings.AccountOwner;
        // The token is persisted only with "remember me", so otherwise the session starts signed
        // out.
        Api.Token = Settings.SessionToken;   // hanya jika "ingat saya"
    }
    public static void Notify() => Changed?.Invoke();

    /// <summary>
    /// In memory the token and owner are always set. On disk they are kept only when remember is
    /// on; the email is always kept. A null owner keeps the previous one.
    /// </summary>
    public static void SignIn(string token, string email, string? owner, string? firstCharacter, bool remember)
    {
        Api.Token = token; Email = email;
        AccountOwner = owner ?? AccountOwner;
        Settings.RememberMe = remember;
        Settings.Email = email;
        Settings.SessionToken = remember ? token : null;
        Settings.AccountOwner = remember ? AccountOwner : null;
        if (!string.IsNullOrEmpty(firstCharacter)) Settings.CharacterName = firstCharacter;
        Settings.Save(); Notify();
    }
    /// <summary>
    /// Clears the session, characters, raid data and saved character choices. Email and RememberMe
    /// are kept.
    /// </summary>
    public static void SignOut()
    {
        Api.Token = null; AccountOwner = null;
        Characters = new List<CharacterRef>();
        Raid = null;
        Settings.SessionToken = null; Settings.AccountOwner = null;
        Settings.CharacterName = null; Settings.ActiveCharId = null; Settings.ActiveCharName = null;
        Settings.Save(); Notify();
    }
    /// <summary>
    /// Empty values never overwrite. No Notify is raised, unlike SignIn.
    /// </summary>
    public static void UpdateOwner(string? owner, string? firstCharacter)
    {
        if (!string.IsNullOrEmpty(owner)) AccountOwner = owner;
        if (!string.IsNullOrEmpty(firstCharacter)) Settings.CharacterName = firstCharacter;
        if (Settings.RememberMe) Settings.AccountOwner = AccountOwner;
        Settings.Save();
    }
    /// <summary>Simpan karakter yang ditampilkan, saat ini dan di sesi mendatang.</summary>
    public static void SetActiveCharacter(CharacterRef c)
    {
        Settings.ActiveCharId = c.EntityId;
        Settings.ActiveCharName = c.Name;
        Settings.Save(); Notify();
    }

    /// <summary>Muat inventaris karakter akun dari endpoint ber-otentikasi
    /// <c>/durango-chat/characters</c>, dengan fallback ke <c>/email/me</c>.
    /// Karakter yang tertunda penghapusannya dilewati. Bila kedua panggilan gagal,
    /// daftar lama dibiarkan.</summary>
    public static async Task LoadCharactersAsync()
    {
        if (!SignedIn) return;
        var r = await Api.GetAsync("/durango-chat/characters", auth: true);
        // Falls back when the first call fails or lacks a "characters" array.
        if (!r.Ok || r.Json?["characters"] is not JArray)
            r = await Api.GetAsync("/email/me", auth: true);
        if (!r.Ok || r.Json?["characters"] is not JArray arr) return;
        // Entries flagged pending_deletion are skipped, and a missing flag keeps the entry.
        // Entries without entity_id are dropped; a missing name becomes "Survivor".
        Characters = arr.OfType<JObject>()
            .Where(o => !(bool?)o["pending_deletion"] ?? true)
            .Select(o => new CharacterRef((string?)o["entity_id"] ?? "", (string?)o["name"] ?? "Survivor"))
            .Where(c => c.EntityId.Length > 0)
            .ToList();
        Notify();
    }

    /// <summary>Muat data Raid dari <c>/launcher/raid</c>. Mengembalikan pesan galat
    /// manusiawi bila gagal. Tidak menjatuhkan Raid lama bila pembaruan gagal, sehingga
    /// UI tetap tampil dari data terakhir yang berhasil.</summary>
    public static async Task<string?> RefreshRaidAsync(bool force = false)
    {
        if (!SignedIn) return null;
        // Data younger than 60 s is reused unless forced. Both timestamps are UTC.
        if (!force && Raid != null && DateTime.UtcNow - RaidFetched < TimeSpan.FromSeconds(60)) return null;
        var r = await Api.GetAsync("/launcher/raid", auth: true);
        if (r.Ok && r.Json != null)
        {
            Raid = r.Json; RaidFetched = DateTime.UtcNow;
            // Mirrors schedule.enabled, treating a missing value as false.
            Settings.SetFlag("raid_schedule_on", (bool?)Raid["schedule"]?["enabled"] ?? false);
            Settings.Save(); Notify();
            return null;
        }
        // The previous Raid and RaidFetched are left untouched on failure. Status 0 means no
        // response arrived.
        return r.Status switch
        {
            401 => "Sesi login sudah habis. Keluar lalu masuk lagi.",
            404 => "Info Raid belum aktif di server. Coba lagi nanti.",
            0 => "Tidak bisa terhubung ke server. Periksa koneksi internet.",
            _ => $"Gagal memuat data Raid (HTTP {r.Status}).",
        };
    }

    /// <summary>Pesan galat manusiawi yang seragam. 401 = sesi basi,
    /// 404 = belum aktif di server, 0 = tidak terhubung, selainnya = kode HTTP.</summary>
    public static string LoadError(ApiReply r, string what) => r.Status switch
    {
        401 => "Sesi login sudah habis. Keluar lalu masuk lagi.",
        404 => $"Info {what} belum aktif di server. Coba lagi nanti.",
        0 => "Tidak bisa terhubung ke server.",
        _ => $"Gagal memuat {what} (HTTP {r.Status}).",
    };
}
