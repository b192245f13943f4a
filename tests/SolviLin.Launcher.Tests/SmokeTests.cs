using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Ping()
    {
        await using var s = await Server.StartAsync();
        var (text, state, _) = await Api.PingAsync();
        Assert.Equal(ServerState.Online, state);
        await s.SignInAsync();
        await AppState.LoadCharactersAsync();
        Assert.Equal(2, AppState.Characters.Count);
    }
}
