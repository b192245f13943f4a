/*
 * Tests check the chat service against a local server started for each test. Polling fills the
 * message and player lists. A message sent in each mode reaches another account. Private-message
 * events fire only for whispers newer than the loaded history. Clan data follows the active
 * character, and failures come back as display text. ChatService and AppState hold static state
 * across tests, so every test signs in through SignInAsync, which passes through a different
 * account before the one it needs.
 */
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class ChatTests
{
    /// <summary>ChatService starts afresh only when another email signs in (its state outlives a
    /// test's server), so each test first passes through Sari's account.</summary>
    private static async Task SignInAsync(Server s, string email, string password)
    {
        // Signs in the two accounts in this order, but polls only after the first. If the first
        // account's email is passed, neither pass polls.
        foreach (var (e, p) in new[] { ("sari@contoh.id", "sarisari99"), (email, password) })
        {
            await s.SignInAsync(e, p);
            // Characters are loaded after each sign-in because polling without them returns the
            // no-character text checked in ChatErrorsComeBackAsText.
            await AppState.LoadCharactersAsync();
            if (e != email) await ChatService.PollAsync(true);
        }
    }

    [Fact]
    public async Task PollFillsMessagesAndPlayers()
    {
        await using var s = await Server.StartAsync();
        await SignInAsync(s, "rexa@contoh.id", "rahasia123");
        // Set to -1 so the later check for 3 proves the poll wrote the count rather than a value
        // left by another test.
        AppState.OnlinePlayers = -1;
        // PollAsync returns null on success and the error text otherwise.
        Assert.Null(await ChatService.PollAsync(true));
        // the clan message is left to the clan tab
        Assert.Equal(["system", "global", "global", "whisper"], ChatService.Messages.Select(m => m.Channel));
        Assert.Equal(("Sari", "Rexa"), (ChatService.Messages[^1].From, ChatService.Messages[^1].To));
        Assert.True(ChatService.VisibleToMe(ChatService.Messages[^1]));
        // A whisper between two other players is not visible to the signed-in player.
        Assert.False(ChatService.VisibleToMe(new ChatEntry(9, 0, "whisper", "Sari", "Bima", "rahasia")));
        Assert.Equal(["Rexa", "Bima", "Sari"], ChatService.Players.Select(p => p.Name));
        Assert.Equal(3, AppState.OnlinePlayers);

        // Polling again changes nothing, because only entries newer than those already held are
        // appended.
        Assert.Null(await ChatService.PollAsync(true));
        Assert.Equal(4, ChatService.Messages.Count); // only newer messages are added
    }

    [Fact]
    public async Task SendInEachModeReachesTheOtherAccount()
    {
        await using var s = await Server.StartAsync();
        await SignInAsync(s, "rexa@contoh.id", "rahasia123");
        await ChatService.PollAsync(true);
        var bima = ChatService.Players.Single(p => p.Name == "Bima");
        // SendAsync returns an ok flag with error text. The padded input is trimmed and appended
        // to the local list before any poll.
        Assert.True((await ChatService.SendAsync(ChatMode.Global, "  Raid malam ini?  ", null)).ok);
        Assert.Equal("Raid malam ini?", ChatService.Messages[^1].Text); // shown at once
        Assert.True((await ChatService.SendAsync(ChatMode.Pm, "Bawa panah ya", bima)).ok);
        Assert.True((await ChatService.SendAsync(ChatMode.Clan, "Buff faksi nyala", null)).ok);
        Assert.Equal("Buff faksi nyala", ChatService.ClanEntries[^1].Text);

        // Signing in as the receiving account, then polling and loading the clan, checks all three
        // messages from the other side.
        await s.SignInAsync("bima@contoh.id", "bimabima88");
        await AppState.LoadCharactersAsync();
        await ChatService.PollAsync(true);
        await ChatService.LoadClanAsync(false);
        Assert.Contains(ChatService.Messages, m => m is { Channel: "global", From: "Rexa", Text: "Raid malam ini?" });
        Assert.Contains(ChatService.Messages, m => m is { Channel: "whisper", From: "Rexa", To: "Bima", Text: "Bawa panah ya" });
        Assert.Contains(ChatService.ClanEntries, m => m is { From: "Rexa", Text: "Buff faksi nyala" });
    }

    [Fact]
    public async Task PrivateMessageIsRaisedOnceForNewMessagesNotForHistory()
    {
        await using var s = await Server.StartAsync();
        await SignInAsync(s, "rexa@contoh.id", "rahasia123");
        // Each raised event is recorded as sender, text and the count passed with it.
        var raised = new List<(string From, string Text, int More)>();
        void OnPrivate(string from, string text, int more) => raised.Add((from, text, more));
        ChatService.PrivateMessage += OnPrivate;
        try
        {
            // The first poll after sign-in loads history, which must raise nothing.
            await ChatService.PollAsync(true); // history holds Sari's whisper to Rexa
            Assert.Empty(raised);

            // Bima's launcher whispers to Rexa twice.
            var rexa = Api.Token;
            Api.Token = (string)(await Api.PostFormAsync("/email/login",
                new Dictionary<string, string> { ["email"] = "bima@contoh.id", ["password"] = "bimabima88" })).Json!["token"]!;
            foreach (var text in new[] { "Rexa?", "Jadi raid?" })
                await Api.PostFormAsync("/durango-chat/send", new Dictionary<string, string>
                    { ["entity_id"] = "2001", ["channel"] = "whisper", ["to"] = "1001", ["text"] = text }, auth: true);
            Api.Token = rexa;

            // Two polls raise a single event carrying the newest whisper, with 1 for the earlier
            // one in the same batch. The second poll finds nothing new and raises nothing.
            await ChatService.PollAsync(true);
            await ChatService.PollAsync(true);
            Assert.Equal([("Bima", "Jadi raid?", 1)], raised);
        }
        finally { ChatService.PrivateMessage -= OnPrivate; }
    }

    [Fact]
    public async Task ClanFollowsTheSenderCharacter()
    {
        await using var s = await Server.StartAsync();
        await SignInAsync(s, "rexa@contoh.id", "rahasia123");
        Assert.Null(await ChatService.LoadClanAsync(false));
        // The first two characters come in the server's order; only the first belongs to a clan.
        var (rexa, kirana) = (AppState.Characters[0], AppState.Characters[1]);
        // ClanFor is true only for the character the clan data was loaded for.
        Assert.Equal((true, "Taring Api", true, false), (ChatService.HasClan, ChatService.ClanName, ChatService.ClanFor(rexa), ChatService.ClanFor(kirana)));
        Assert.Contains(ChatService.ClanEntries, m => m.From == "Bima");

        AppState.SetActiveCharacter(kirana);
        // After the switch, the reload runs for the second character, so ClanFor turns true for it
        // while HasClan stays false and the entries are cleared.
        Assert.Null(await ChatService.LoadClanAsync(false));
        Assert.Equal((false, true), (ChatService.HasClan, ChatService.ClanFor(kirana)));
        Assert.Empty(ChatService.ClanEntries);
        // A clan send without a clan is refused with text that names the active character.
        Assert.Equal((false, "Kirana belum bergabung dengan clan."), await ChatService.SendAsync(ChatMode.Clan, "Halo", null));
    }

    [Fact]
    public async Task ChatErrorsComeBackAsText()
    {
        await using var s = await Server.StartAsync();
        const string signedOut = "Masuk dulu untuk memakai chat.";
        // With no sign-in, polling and sending both return the same signed-out text.
        Assert.Equal(signedOut, await ChatService.PollAsync(true));
        Assert.Equal((false, signedOut), await ChatService.SendAsync(ChatMode.Global, "Halo", null));

        // A signed-in state with no characters loaded gives the no-character text.
        AppState.SignIn("kedaluwarsa", "rexa@contoh.id", null, null, remember: false);
        Assert.Equal("Akun ini belum punya karakter. Buat karakter di dalam game.", await ChatService.PollAsync(true));

        await SignInAsync(s, "rexa@contoh.id", "rahasia123");

        // An unknown token yields the expired-session text.
        Api.Token = "kedaluwarsa";
        Assert.Equal("Sesi login sudah habis. Keluar lalu masuk lagi.", await ChatService.PollAsync(true));
        // Against a just-freed port, polling and sending both report a failed connection, and the
        // send text adds advice to check the connection.
        Api.BaseUrl = CannedServer.ClosedUrl();
        Assert.Equal("Tidak bisa terhubung ke server.", await ChatService.PollAsync(true));
        Assert.Equal((false, "Tidak bisa terhubung ke server. Periksa koneksi internet."),
            await ChatService.SendAsync(ChatMode.Global, "Halo", null));
    }
}
