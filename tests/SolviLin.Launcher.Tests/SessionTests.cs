/*
 * Checks sign-in state, the display name fallback chain, character loading, server status pings
 * and raid data loading, all through the static AppState and Api. These run against a local test
 * server or canned servers. Several tests switch Api.BaseUrl mid-test to a canned or closed
 * address to reach the older-server and offline branches. Each test starts its own server, which
 * re-points the launcher.
 */
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class SessionTests
{
    /// <summary>
    /// Error texts the tests expect for an unreachable server and for a token the server no longer
    /// accepts.
    /// </summary>
    private const string Offline = "Tidak bisa terhubung ke server. Periksa koneksi internet.";
    private const string Expired = "Sesi login sudah habis. Keluar lalu masuk lagi.";

    private static Dictionary<string, string> Login(string email, string password) =>
        new() { ["email"] = email, ["password"] = password };

    [Fact]
    public async Task SignInSendsTheTokenOnlyWithAuthAndSignOutDropsIt()
    {
        await using var s = await Server.StartAsync();
        var wrong = await Api.PostFormAsync("/email/login", Login("rexa@contoh.id", "salah"));
        // A wrong password gives 401, and ErrorText returns the server's message rather than the
        // default passed in.
        Assert.Equal((401, "Email atau password salah."), (wrong.Status, wrong.ErrorText("Login gagal.")));

        var reply = await Api.PostFormAsync("/email/login", Login("rexa@contoh.id", "rahasia123"));
        AppState.SignIn((string)reply.Json!["token"]!, "rexa@contoh.id", (string?)reply.Json["owner"],
            (string?)reply.Json["account"]?["characters"]?[0]?["name"], remember: false);
        Assert.Equal("4f2a9c1e7b3d5a80", AppState.AccountOwner);
        // Reading the file back shows what SignIn saved: the email, the first character's name,
        // remember off and no owner.
        var saved = new Settings(Path.Combine(s.GameDir, "launcher_settings.json"));
        Assert.Equal(("rexa@contoh.id", "Rexa", false, null), (saved.Email, saved.CharacterName, saved.RememberMe, saved.AccountOwner));

        // Without auth: true the token is not sent, so the same endpoint refuses.
        Assert.Equal(401, (await Api.GetAsync("/email/me")).Status);
        Assert.Equal("rexa@contoh.id", (string?)(await Api.GetAsync("/email/me", auth: true)).Json?["email"]);

        AppState.SetActiveCharacter(new CharacterRef("1002", "Kirana"));
        AppState.SignOut();
        Assert.False(AppState.SignedIn);
        Assert.Null(AppState.AccountOwner);
        // After sign-out the name falls back to the part of the email before the @, so the active
        // character chosen just before no longer counts.
        Assert.Equal("rexa", AppState.DisplayName);
        Assert.Equal(401, (await Api.GetAsync("/email/me", auth: true)).Status);
    }

    [Fact]
    public async Task DisplayNameFallsBackFromActiveCharacterToSurvivor()
    {
        await using var s = await Server.StartAsync();
        // Display name order, from lowest: "Survivor" when signed out, then the email's local
        // part, then the stored character name, then the active character's name.
        Assert.Equal("Survivor", AppState.DisplayName);
        AppState.SignIn("token", "rexa@contoh.id", null, null, remember: false);
        Assert.Equal("rexa", AppState.DisplayName);
        AppState.UpdateOwner(null, "Rexa Lama");
        Assert.Equal("Rexa Lama", AppState.DisplayName);
        AppState.SetActiveCharacter(new CharacterRef("1002", "Kirana Lama"));
        Assert.Equal("Kirana Lama", AppState.DisplayName);

        await s.SignInAsync();
        await AppState.LoadCharactersAsync();
        // Loading the list replaces the active character's stored name with the one the server now
        // gives for the same id.
        Assert.Equal("Kirana", AppState.DisplayName);
        AppState.SetActiveCharacter(new CharacterRef("1003", "Lama")); // pending deletion: not in the list
        // An active character missing from the loaded list is ignored, and the name falls back
        // past it.
        Assert.Equal("Rexa", AppState.DisplayName);
    }

    [Fact]
    public async Task CharactersSkipPendingDeletionAndFallBackToEmailMe()
    {
        await using var s = await Server.StartAsync();
        await s.SignInAsync();
        await AppState.LoadCharactersAsync();
        // Characters the server marks as pending deletion are left out.
        Assert.Equal([new CharacterRef("1001", "Rexa"), new CharacterRef("1002", "Kirana")], AppState.Characters);

        await using var older = await CannedServer.StartAsync(("/email/me", 200,
            """{"characters":[{"entity_id":"7","name":"Tujuh"},{"entity_id":"8","name":"Delapan","pending_deletion":true}]}"""));
        Api.BaseUrl = older.Url; // no /durango-chat/characters there
        // When the character endpoint is missing, the list is read from /email/me instead, again
        // dropping pending deletions.
        await AppState.LoadCharactersAsync();
        Assert.Equal([new CharacterRef("7", "Tujuh")], AppState.Characters);

        Api.BaseUrl = CannedServer.ClosedUrl();
        // A failed load keeps the last list rather than emptying it.
        await AppState.LoadCharactersAsync();
        Assert.Equal([new CharacterRef("7", "Tujuh")], AppState.Characters);
    }

    [Fact]
    public async Task PingTellsOnlineWithPlayersMaintenanceAndOtherStatus()
    {
        // Each server is disposed before the next one starts, since the launcher state is static
        // and each start re-points it.
        await using (var s = await Server.StartAsync())
        {
            // -1 marks the player count as unknown, which lets a ping fill it in.
            AppState.OnlinePlayers = -1;
            var (text, state, _) = await Api.PingAsync();
            Assert.Equal(ServerState.Online, state);
            Assert.StartsWith("ONLINE", text);
            Assert.Equal(3, AppState.OnlinePlayers); // Rexa, Bima and Sari
            AppState.OnlinePlayers = 5; // already counted by the chat poll
            // A ping fills the count only when it is unknown, so the 5 set above survives.
            await Api.PingAsync();
            Assert.Equal(5, AppState.OnlinePlayers);
        }
        await using (await Server.StartAsync("--maintenance", "true"))
            Assert.Equal(("MAINTENANCE", ServerState.Maintenance, 0L), await Api.PingAsync());

        await using var broken = await CannedServer.StartAsync(("/launcher/status", 500, ""));
        Api.BaseUrl = broken.Url;
        // A non-success status is reported by its code, with the state unknown.
        Assert.Equal(("HTTP 500", ServerState.Unknown, 0L), await Api.PingAsync());
    }

    [Fact]
    public async Task UnreachableServerGivesErrorNotThrow()
    {
        await using var s = await Server.StartAsync();
        Api.BaseUrl = CannedServer.ClosedUrl();
        var reply = await Api.PostFormAsync("/email/login", Login("rexa@contoh.id", "rahasia123"));
        // A connection failure gives status 0 and the offline text, which ErrorText prefers over
        // the default passed in.
        Assert.Equal((0, false, Offline, Offline), (reply.Status, reply.Ok, reply.Error, reply.ErrorText("Login gagal.")));
        Assert.Equal(("OFFLINE", ServerState.Offline, 0L), await Api.PingAsync());
    }

    [Fact]
    public async Task RaidLoadsAndKeepsLastDataWhenOffline()
    {
        await using var s = await Server.StartAsync();
        Assert.Null(await AppState.RefreshRaidAsync(true)); // signed out: nothing to load
        Assert.Null(AppState.Raid);

        await s.SignInAsync();
        Assert.Null(await AppState.RefreshRaidAsync());
        // After sign-in a load succeeds with null and keeps the raid data.
        Assert.Equal(36, (int?)AppState.Raid?["balance"]);
        Assert.True(AppState.Settings.Flag("raid_schedule_on", false)); // arms the raid reminders

        Api.BaseUrl = CannedServer.ClosedUrl();
        Assert.Null(await AppState.RefreshRaidAsync()); // fetched under a minute ago
        // A forced refresh does try, returns the offline text and keeps the last loaded data.
        Assert.Equal(Offline, await AppState.RefreshRaidAsync(true));
        Assert.Equal(36, (int?)AppState.Raid?["balance"]);
    }

    [Fact]
    public async Task RaidAndLoadErrorsExplainTheStatus()
    {
        await using var s = await Server.StartAsync();
        AppState.SignIn("kedaluwarsa", "rexa@contoh.id", null, null, remember: false);
        // A token the server rejects gives the expired text.
        Assert.Equal(Expired, await AppState.RefreshRaidAsync(true));
        await using var older = await CannedServer.StartAsync(); // a server without Raid
        Api.BaseUrl = older.Url;
        // A server without the raid endpoint answers 404, which maps to the not-yet-active text.
        Assert.Equal("Info Raid belum aktif di server. Coba lagi nanti.", await AppState.RefreshRaidAsync(true));

        // LoadError maps 401 to the expired text and 404 to a not-active text naming the item.
        // Status 0 gives a connection text, and any other status a failure text with the code.
        Assert.Equal(Expired, AppState.LoadError(new ApiReply { Status = 401 }, "chat"));
        Assert.Equal("Info chat belum aktif di server. Coba lagi nanti.", AppState.LoadError(new ApiReply { Status = 404 }, "chat"));
        Assert.Equal("Tidak bisa terhubung ke server.", AppState.LoadError(new ApiReply { Status = 0 }, "chat"));
        Assert.Equal("Gagal memuat chat (HTTP 500).", AppState.LoadError(new ApiReply { Status = 500 }, "chat"));
    }
}
