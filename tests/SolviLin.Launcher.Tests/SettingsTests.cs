/*
 * Checks the settings file: recovery from a corrupt file, retiring an old server address, and
 * keeping flags and string sets across a save and reload. xUnit builds a new instance for each
 * test, so each test gets its own temporary folder, deleted in Dispose.
 */
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("solvilin-settings-").FullName;
    private string SettingsFile => Path.Combine(_dir, "launcher_settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CorruptFileIsKeptAsBrokenAndReplacedByDefaults()
    {
        const string corrupt = """{"server":"http://127.0.0.1:9","saved_email":""";
        File.WriteAllText(SettingsFile, corrupt);
        // The truncated JSON cannot be parsed, so defaults apply, including the default server,
        // and the original text is copied to a .broken file.
        var settings = new Settings(SettingsFile);
        Assert.Equal("https://game.example", settings.Server);
        Assert.Equal(corrupt, File.ReadAllText(SettingsFile + ".broken"));

        settings.Email = "rexa@contoh.id";
        // Saving afterwards writes a readable file again.
        settings.Save();
        Assert.Equal("rexa@contoh.id", new Settings(SettingsFile).Email);
    }

    [Fact]
    public void LegacyServerIsRetired()
    {
        // The upper-case scheme, port 5000 and trailing slash and space are still recognised as
        // the retired server. The same host on port 5001 is kept as given.
        File.WriteAllText(SettingsFile, """{"server":"HTTP://play.host.example:5000/ "}""");
        Assert.Equal("https://game.example", new Settings(SettingsFile).Server);
        File.WriteAllText(SettingsFile, """{"server":"http://play.host.example:5001"}""");
        Assert.Equal("http://play.host.example:5001", new Settings(SettingsFile).Server);
    }

    [Fact]
    public void FlagsAndStringSetsAreKeptAcrossAReload()
    {
        var settings = new Settings(SettingsFile);
        settings.SetFlag("raid_schedule_on", true);
        settings.SetFlag("news", false);
        settings.SetStringSet("seen_news", ["natal-buka", "", "patch-142"]);
        settings.SetStringSet("fired", Enumerable.Range(0, 600).Select(i => "slot" + i));
        settings.Save();

        var reloaded = new Settings(SettingsFile);
        Assert.True(reloaded.Flag("raid_schedule_on", false));
        Assert.False(reloaded.Flag("news", true));
        Assert.True(reloaded.Flag("never_set", true));
        // Empty strings are dropped from a set, and a flag never set returns the default passed
        // in.
        Assert.Equal(new HashSet<string> { "natal-buka", "patch-142" }, reloaded.StringSet("seen_news"));
        // A set of 600 entries comes back with 500, so stored sets are capped at that count.
        Assert.Equal(500, reloaded.StringSet("fired").Count);
        Assert.Empty(reloaded.StringSet("never_set"));
    }
}
