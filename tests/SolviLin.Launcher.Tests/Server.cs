using SolviLin.Launcher.Services;

// The launcher's services are static: every test runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviLin.Launcher.Tests;

/// <summary>A stand-in server on a free loopback port and a fresh game folder, with the
/// launcher pointed at both the way App.OnStartup does (AppState.Init).</summary>
public sealed class Server : IAsyncDisposable
{
    public readonly WebApplication App;
    public readonly string Url;
    /// <summary>
    /// Every Server gets its own temporary game folder.
    /// </summary>
    public readonly string GameDir = Directory.CreateTempSubdirectory("solvilin-test-").FullName;

    private Server(WebApplication app)
    {
        App = app;
        Url = app.Urls.First();
    }

    public static async Task<Server> StartAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port, and the real address is read from app.Urls once the
        // app has started.
        var app = StandInServer.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        var s = new Server(app);
        // The settings file must exist before Init so the launcher reads this server's address.
        File.WriteAllText(Path.Combine(s.GameDir, "launcher_settings.json"), $$"""{"server":"{{s.Url}}"}""");
        AppState.Init(s.GameDir);
        // The services are static, so sign-in state left by an earlier test is cleared here.
        AppState.SignOut();
        return s;
    }

    public StandInWorld World => App.Services.GetRequiredService<StandInWorld>();

    /// <summary>Signs in through /email/login and AppState.SignIn, as AuthView does.</summary>
    public async Task SignInAsync(string email = "rexa@contoh.id", string password = "rahasia123")
    {
        var r = await Api.PostFormAsync("/email/login", new Dictionary<string, string> { ["email"] = email, ["password"] = password });
        Assert.True(r.Ok, r.Body);
        AppState.SignIn((string)r.Json!["token"]!, email, (string?)r.Json["owner"], null, remember: false);
    }

    public async ValueTask DisposeAsync()
    {
        AppState.SignOut();
        await App.StopAsync();
        await App.DisposeAsync();
        // A failed cleanup of the temporary folder does not fail the test.
        try { Directory.Delete(GameDir, true); } catch { }
    }
}
