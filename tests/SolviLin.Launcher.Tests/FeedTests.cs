/*
 * Tests the news and events feed and the translation helpers. The feed picks localized files for
 * the chosen language and falls back to Indonesian. Results are cached in settings and read back
 * when offline. Items are filtered and ordered, and only https links are kept. Events fall back to
 * a built-in list when the server lacks them. Crafted payloads come from a CannedServer by
 * pointing Api.BaseUrl at it.
 */
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class FeedTests
{
    [Fact]
    public async Task NewsFollowTheLanguageFallBackToIndonesianAndReloadFromCache()
    {
        await using var s = await Server.StartAsync();
        Translation.Choice = "en";
        await Feed.RefreshNewsAsync(AppState.Settings, force: true);
        Assert.Equal(("en", "Island Christmas has begun"), (Feed.NewsLang, Feed.News[0].Title));
        // The banner is copied from the server's own news data.
        Assert.Equal((string?)s.World.C["news"]!["banner"], Feed.Banner);
        Assert.True(Feed.IsNewsTranslated("natal-buka"));
        Assert.False(Feed.IsNewsTranslated("maint-mingguan")); // no English text on the server

        Translation.Choice = "ms"; // the server has no Malay feed
        // A separate settings file keeps this Indonesian result from overwriting the English cache
        // that LoadCached reads back below.
        await Feed.RefreshNewsAsync(new Settings(Path.Combine(s.GameDir, "other.json")), force: true);
        Assert.Equal(("id", "Natal di Pulau dimulai"), (Feed.NewsLang, Feed.News[0].Title));

        Api.BaseUrl = CannedServer.ClosedUrl();
        // When the server is unreachable, the refresh keeps the list already held instead of
        // clearing it.
        await Feed.RefreshNewsAsync(AppState.Settings, force: true);
        Assert.Equal("Natal di Pulau dimulai", Feed.News[0].Title);
        // A fresh Settings over the same file acts like the next start, and it restores the
        // English cache written by the first refresh.
        Feed.LoadCached(new Settings(Path.Combine(s.GameDir, "launcher_settings.json"))); // the next start, offline
        Assert.Equal(("en", "Island Christmas has begun"), (Feed.NewsLang, Feed.News[0].Title));
    }

    [Fact]
    public async Task NewsPinnedFirstWithHttpsLinksOnlyAndNoBlankBanner()
    {
        const string news = """
            {"banner":"  ","links":{"discord":"http://discord.example","donate":"https://donasi.example"},
             "items":[{"id":"biasa","title":"Biasa","category":"PATCH","cta":{"label":"LIHAT","url":"http://durango.example"}},
                      {"id":"kosong","title":" "},
                      {"id":"sematan","title":"Disematkan","pinned":true,"cta":{"url":"https://durango.example/natal"}}]}
            """;
        await using var s = await Server.StartAsync();
        await using var feed = await CannedServer.StartAsync((Feed.NewsPath, 200, news));
        Api.BaseUrl = feed.Url;
        await Feed.RefreshNewsAsync(AppState.Settings, force: true);

        // The pinned item moves first, and the item with a blank title is dropped.
        Assert.Equal(["sematan", "biasa"], Feed.News.Select(n => n.Id));
        // A missing CTA label takes the default shown.
        Assert.Equal(("BUKA", "https://durango.example/natal"), (Feed.News[0].CtaLabel, Feed.News[0].CtaUrl));
        // The http CTA URL is dropped, and its label goes with it.
        Assert.Null(Feed.News[1].CtaUrl);
        Assert.Null(Feed.News[1].CtaLabel);
        // The category comes back lower-cased.
        Assert.Equal("patch", Feed.News[1].Category);
        // A whitespace banner becomes null. The http Discord link is rejected, while the https
        // donate link is kept.
        Assert.Null(Feed.Banner);
        Assert.Null(Feed.Discord);
        Assert.Equal("https://donasi.example", Feed.Donate);
    }

    [Fact]
    public async Task EventsComeFromTheServerOrTheBuiltInListUntilPublished()
    {
        await using var s = await Server.StartAsync();
        Translation.Choice = "en";
        await Feed.RefreshEventsAsync(AppState.Settings, force: true);
        Assert.Equal(("en", "T-Rex Raid"), (Feed.EventsLang, Feed.Events[0].Title));
        // Server events are cached under the "events" key.
        Assert.NotNull(AppState.Settings.Cache("events"));

        // With no answers, every path gets 404, so the events file counts as unpublished. The
        // built-in list is used in Indonesian and the cache entry is removed.
        await using var older = await CannedServer.StartAsync(); // events.json not published yet
        Api.BaseUrl = older.Url;
        await Feed.RefreshEventsAsync(AppState.Settings, force: true);
        Assert.Equal(["raid-trex", "alpha-elite"], Feed.Events.Select(e => e.Id));
        Assert.Equal("id", Feed.EventsLang);
        Assert.Null(AppState.Settings.Cache("events"));
    }

    [Fact]
    public async Task EventsDropOldEndedOnesShowEndedLastAndTakeTypesFromIds()
    {
        // Ends three days ago, recent enough to be kept but shown last, unlike the 2020 item,
        // which is dropped.
        var ended = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd");
        var events = $$"""
            {"items":[{"id":"lama","title":"Sudah lama","end":"2020-01-01"},
                      {"id":"halloween-kemarin","title":"Halloween","order":1,"end":"{{ended}}"},
                      {"id":"natal-2026","title":"Natal","type":"raid","order":2},
                      {"id":"christmas-2026","title":"Christmas","order":3},
                      {"id":"festival-pancing-2026","title":"Pancing","order":4},
                      {"id":"raid-malam","title":"Raid","type":"RAID","order":5},
                      {"id":"turnamen","title":"Turnamen","type":"arena","order":6}]}
            """;
        await using var s = await Server.StartAsync();
        await using var feed = await CannedServer.StartAsync((Feed.EventsPath, 200, events));
        Api.BaseUrl = feed.Url;
        await Feed.RefreshEventsAsync(AppState.Settings, force: true);

        // Types come from keywords in the id when present, even over a given type ("natal-2026" is
        // christmas despite "raid"). Otherwise the given type is lower-cased, and an unknown one
        // such as "arena" becomes info.
        Assert.Equal(["natal-2026 christmas", "christmas-2026 christmas", "festival-pancing-2026 fishing",
            "raid-malam raid", "turnamen info", "halloween-kemarin halloween"], Feed.Events.Select(e => e.Id + " " + e.Type));
    }

    [Fact]
    public void TranslationDetectsTheLanguageAndLocalizesJsonPaths()
    {
        // Indonesian language codes or an ID region give id. Malay, or a MY or BN region in any
        // case, gives ms. Anything else gives en.
        foreach (var (language, region, expected) in new[] {
            ("id", "US", "id"), ("in", "", "id"), ("en", "ID", "id"),
            ("ms", "SG", "ms"), ("en", "my", "ms"), ("en", "BN", "ms"), ("fr", "FR", "en") })
            Assert.Equal(expected, Translation.Detect(language, region));

        // The language code goes before the .json extension. Indonesian leaves the path as it is,
        // and paths that aren't JSON are never changed.
        Assert.Equal("/download/android/news.en.json", Translation.Localize(Feed.NewsPath, "en"));
        Assert.Equal(Feed.NewsPath, Translation.Localize(Feed.NewsPath, "id"));
        Assert.Equal("/notes.txt", Translation.Localize("/notes.txt", "en"));
    }

    [Fact]
    public async Task ReleaseNotesAreTranslatedOnlyForTheirOwnSource()
    {
        await using var s = await Server.StartAsync();
        var notes = (string)s.World.C["client"]!["notes"]!;
        Translation.Choice = "en";
        // Translated notes come back with true only for the server's own notes text; any other
        // text is returned unchanged with false.
        Assert.Equal(((string)s.World.C["client"]!["notes_en"]!, true), await Translation.NotesAsync(notes));
        Assert.Equal(("Catatan versi lain.", false), await Translation.NotesAsync("Catatan versi lain."));
        Translation.Choice = "ms"; // no Malay changelog
        // Without Malay notes, the original comes back with false.
        Assert.Equal((notes, false), await Translation.NotesAsync(notes));

        var blank = JObject.Parse("""{"pc":{"source":"Catatan.","text":"  "}}""");
        // A blank translation under the key falls back to the given source text, with false.
        Assert.Equal(("Catatan.", false), Translation.Pick(blank, "pc", "Catatan."));
    }
}
