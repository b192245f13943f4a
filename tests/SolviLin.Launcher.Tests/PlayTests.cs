/*
 * Exercises the game launch against a local test server. A fake game executable records the
 * command line and environment it was started with. The tests check that launching writes the
 * session, account key and cluster routing files and passes the display settings as arguments. The
 * refusal test checks the order of the launch preconditions and that nothing is written when one
 * fails. The cluster test checks that managed entries are redirected to the server while other
 * entries and top-level keys survive, and that an unparsable file is set aside.
 */
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class PlayTests
{
    /// <summary>A Durango.exe that writes its arguments and launch environment to launch.txt.</summary>
    static void WriteGame(string gameDir)
    {
        var exe = Path.Combine(gameDir, "Durango.exe");
        // The script prints each argument on its own line, then three environment variables, into
        // a temporary file and renames it. launch.txt therefore appears only when complete, which
        // matters because the launch test polls for its existence and could otherwise read a
        // half-written file.
        File.WriteAllText(exe, """
            #!/bin/sh
            { printf '%s\n' "$@"; echo "SOLVILIN_LAUNCH=$SOLVILIN_LAUNCH"; echo "DURANGO_AUTOCONNECT=$DURANGO_AUTOCONNECT"
              echo "PELNOZO_ROUTE=$PELNOZO_ROUTE"; } > launch.tmp && mv launch.tmp launch.txt

            """);
        // On Unix the file needs the owner execute bit to be started as a program; Windows has no
        // such file mode.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    static JToken? Clusters(string gameDir) => JObject.Parse(File.ReadAllText(Path.Combine(gameDir, "clusters.json")))["clusters"];

    [Fact]
    public async Task LaunchAsyncStartsDurangoWithTheSettingsSessionAndRoute()
    {
        await using var s = await Server.StartAsync();
        await s.SignInAsync();
        AppState.Settings.Resolution = "1920x1080";
        AppState.Settings.Fullscreen = true;
        WriteGame(s.GameDir);

        // A null result means the launch went ahead; the refusal test shows that failures come
        // back as message strings.
        Assert.Null(await GameClient.LaunchAsync());

        var launch = Path.Combine(s.GameDir, "launch.txt");
        // The game runs on its own, so this waits up to 100 polls of 100 ms, about 10 seconds, for
        // the script to finish.
        for (var i = 0; i < 100 && !File.Exists(launch); i++) await Task.Delay(100);
        var session = File.ReadAllText(Path.Combine(s.GameDir, "launcher.session"));
        // Resolution "1920x1080" is split into width 1920 and height 1080, and Fullscreen true
        // becomes the value 1. The session file's content is passed in the environment, and the
        // route variable is expected to be empty.
        Assert.Equal(["-force-d3d11", "-screen-fullscreen", "1", "-screen-width", "1920", "-screen-height", "1080",
            "-logFile", Path.Combine(s.GameDir, "game.log"),
            "SOLVILIN_LAUNCH=" + session, "DURANGO_AUTOCONNECT=" + s.Url, "PELNOZO_ROUTE="], File.ReadAllLines(launch));
        Assert.Equal(32, session.Length);
        // account.key holds the owner value that the login reply gave to SignIn.
        Assert.Equal("4f2a9c1e7b3d5a80", File.ReadAllText(Path.Combine(s.GameDir, "account.key")));
        Assert.Equal(s.Url, (string?)Clusters(s.GameDir)?["lasthuman"]?["gateway_url_root"]);
    }

    [Fact]
    public async Task LaunchAsyncRefusesWithoutGameSignInOrAuthorization()
    {
        await using var s = await Server.StartAsync();
        // Checks run in this order: the game executable, then sign-in, then whether the owner may
        // use the character, then whether the server still accepts the token.
        Assert.StartsWith("Durango.exe tidak ditemukan", await GameClient.LaunchAsync());
        WriteGame(s.GameDir);
        Assert.Equal("Silakan masuk terlebih dahulu.", await GameClient.LaunchAsync());

        await s.SignInAsync();
        AppState.UpdateOwner("bukan-pemilik", null);
        Assert.Equal("Akun ini tidak bisa memakai karakter tersebut.", await GameClient.LaunchAsync());

        // Signing in again with a token the server does not recognise, keeping the right owner,
        // isolates the expired-session check.
        AppState.SignIn("token-basi", "rexa@contoh.id", "4f2a9c1e7b3d5a80", null, remember: false);
        Assert.Equal("Sesi login sudah habis. Keluar lalu masuk lagi.", await GameClient.LaunchAsync());

        // A refused launch leaves neither the key file nor the session file behind.
        Assert.False(File.Exists(Path.Combine(s.GameDir, "account.key")));
        Assert.False(File.Exists(Path.Combine(s.GameDir, "launcher.session")));
    }

    [Fact]
    public async Task WriteClusterFileMovesManagedClustersAndKeepsCustomOnes()
    {
        await using var s = await Server.StartAsync();
        var path = Path.Combine(s.GameDir, "clusters.json");
        File.WriteAllText(path, """
            {"clusters":{"lasthuman":{"gateway_url_root":"http://10.0.0.5:5000"},
              "lama":{"gateway_url_root":"http://GAME.playserver.example:5000"},"ip":{"gateway_url_root":"203.0.113.11:5000"},
              "kosong":{},"teman":{"gateway_url_root":"http://teman.example:7000"}},"offline":true}
            """);

        // This test expects lasthuman, the legacy host entry (matched despite its upper-case
        // host), the bare IP entry and the empty entry all to point at the server URL. The entry
        // on another host and the top-level offline flag are kept.
        Assert.Null(GameRoute.WriteClusterFile());

        var clusters = Clusters(s.GameDir)!;
        foreach (var managed in new[] { "lasthuman", "lama", "ip", "kosong" })
            Assert.Equal(s.Url, (string?)clusters[managed]?["gateway_url_root"]);
        Assert.Equal("http://teman.example:7000", (string?)clusters["teman"]?["gateway_url_root"]);
        Assert.True((bool?)JObject.Parse(File.ReadAllText(path))["offline"]);

        // An unparsable file is not an error: its text is moved to a .broken copy and a new file
        // with the lasthuman route is written.
        File.WriteAllText(path, "{rusak");
        Assert.Null(GameRoute.WriteClusterFile());
        Assert.Equal("{rusak", File.ReadAllText(path + ".broken"));
        Assert.Equal(s.Url, (string?)Clusters(s.GameDir)?["lasthuman"]?["gateway_url_root"]);
    }
}
