using SolviLin.Launcher.Models;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>
/// News, events &amp; web links — the launcher fetches these from the main SolviLin site so
/// announcements can change without a launcher update. Cached locally so the Updates /
/// Events screens and the Discord button still work offline after the first fetch.
/// </summary>
public static class Feed
{
    public const string NewsPath = "/download/android/news.json";
    public const string EventsPath = "/download/android/events.json";
    public const string ChangelogPath = "/download/android/changelog.json";
    public const string DefaultDonate = "https://sociabuzz.com/evsaza/tribe";

    public static List<NewsItem> News { get; private set; } = new();
    public static List<EventItem> Events { get; private set; } = BuiltInEvents();
    public static string? Banner { get; private set; }
    public static string? Discord { get; private set; }
    public static string Donate { get; private set; } = DefaultDonate;
    public static DateTime NewsFetched { get; private set; }
    public static DateTime EventsFetched { get; private set; }

    /// <summary>Language the *visible* news/event content actually ended up in — when English isn't
    /// available it falls back to Indonesian, and the screen has to know which one it's showing.</summary>
    public static string NewsLang { get; private set; } = "id";
    public static string EventsLang { get; private set; } = "id";

    private static HashSet<string> _untranslatedNews = new();
    private static HashSet<string> _untranslatedEvents = new();

    /// <summary>True if the shown content isn't the original Indonesian and this item has a translation.</summary>
    public static bool IsNewsTranslated(string? id) => NewsLang != "id" && !_untranslatedNews.Contains(id!);
    public static bool IsEventTranslated(string? id) => EventsLang != "id" && !_untranslatedEvents.Contains(id!);

    /// <summary>Raised when banner/news/events change so the visible screen can redraw.</summary>
    public static event Action? Changed;

    public static void NotifyRead() => Changed?.Invoke();

    private static string? Https(JToken? t)
    {
        var s = ((string?)t)?.Trim();
        // Only trimmed https links under 512 characters are kept; anything else becomes null.
        return s is not null && s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && s.Length < 512 ? s : null;
    }

    public static void LoadCached(Settings settings)
    {
        // Cache errors are swallowed. The language is restored only after its content parsed.
        try { if (settings.Cache("news") is { } raw) { ParseNews(raw); NewsLang = settings.Cache("news_lang") ?? "id"; } } catch { }
        try { if (settings.Cache("events") is { } raw) { ParseEvents(raw); EventsLang = settings.Cache("events_lang") ?? "id"; } } catch { }
    }

    public static Task ReloadForLanguageAsync(Settings settings) =>
        Task.WhenAll(RefreshNewsAsync(settings, true), RefreshEventsAsync(settings, true));

    /// <summary>Try the current language first, then fall back to Indonesian.</summary>
    private static async Task<(ApiReply Reply, string Lang)> GetLocalizedAsync(string path, string listKey)
    {
        var lang = Translation.Current;
        if (lang != "id")
        {
            var r = await Api.GetAsync(Translation.Localize(path, lang));
            // A translated feed is used only if it answers 200 with a non-empty "items" array;
            // anything else falls back to the Indonesian path.
            if (r.Status == 200 && r.Json?[listKey] is JArray { Count: > 0 }) return (r, lang);
        }
        return (await Api.GetAsync(path), "id");
    }

    public static async Task RefreshNewsAsync(Settings settings, bool force = false)
    {
        // NewsFetched starts at DateTime's default, so the first call always fetches; after that,
        // repeat calls within 5 minutes do nothing unless forced.
        if (!force && DateTime.UtcNow - NewsFetched < TimeSpan.FromMinutes(5)) return;
        var (r, lang) = await GetLocalizedAsync(NewsPath, "items");
        // A failed request leaves the current news and cache untouched and doesn't stamp
        // NewsFetched, so the next call tries again.
        if (r.Status != 200) return;
        try
        {
            // Parsing happens before the cache write, so a body that fails to parse never replaces
            // the cached copy.
            ParseNews(r.Body);
            NewsFetched = DateTime.UtcNow;
            NewsLang = lang;
            settings.SetCache("news", r.Body);
            settings.SetCache("news_lang", lang);
            settings.Save();
            Changed?.Invoke();
        }
        catch { /* keep showing what we have */ }
    }

    public static async Task RefreshEventsAsync(Settings settings, bool force = false)
    {
        if (!force && DateTime.UtcNow - EventsFetched < TimeSpan.FromMinutes(10)) return;
        var (r, lang) = await GetLocalizedAsync(EventsPath, "items");
        // 404 means no events feed is published, so the built-in events come back and the cached
        // copy is dropped.
        if (r.Status == 404)
        {
            Events = BuiltInEvents(); EventsLang = "id";
            settings.SetCache("events", null); settings.Save();
        }
        else if (r.Status == 200)
        {
            try
            {
                // A feed that leaves zero events keeps the previous Events and cache, because
                // ParseEvents replaces Events only when its list is non-empty.
                if (ParseEvents(r.Body) > 0)
                {
                    EventsLang = lang;
                    settings.SetCache("events", r.Body); settings.SetCache("events_lang", lang); settings.Save();
                }
            }
            catch { }
        }
        else return;

        // This is reached on 404 or 200, even if parsing failed, so a bad body isn't refetched for
        // 10 minutes. Other statuses return before this and are retried on the next call.
        EventsFetched = DateTime.UtcNow;
        Changed?.Invoke();
    }

    private static void ParseNews(string body)
    {
        var obj = JObject.Parse(body);
        Discord = Https(obj["links"]?["discord"]);
        // A missing or non-https donate link falls back to DefaultDonate rather than keeping the
        // previous value.
        Donate = Https(obj["links"]?["donate"]) ?? DefaultDonate;
        var ban = ((string?)obj["banner"])?.Trim();
        Banner = string.IsNullOrEmpty(ban) ? null : ban;
        var all = new List<NewsItem>();
        var untranslated = new HashSet<string>();
        int fb = 0;
        foreach (var o in (obj["items"] as JArray ?? new JArray()).OfType<JObject>().Take(50))
        {
            // Items without a title are still recorded here before they are skipped.
            if (o["translated"] is { } tr && (bool?)tr == false && o["id"] is not null)
                untranslated.Add((string)o["id"]!);
            var title = ((string?)o["title"])?.Trim() ?? "";
            // fb counts every object, skipped or kept, so an id-less third object becomes "item2".
            if (title.Length == 0) { fb++; continue; }
            var summary = (string?)o["summary"] ?? "";
            all.Add(new(
                (string?)o["id"] ?? "item" + fb,
                ((string?)o["category"] ?? "info").ToLowerInvariant(),
                title, (string?)o["date"] ?? "", summary, (string?)o["body"] ?? summary,
                (string?)o["image"], (bool?)o["pinned"] ?? false,
                Https(o["cta"]?["url"]) is not null ? (string?)o["cta"]?["label"] ?? "BUKA" : null,
                Https(o["cta"]?["url"])));
            fb++;
        }
        _untranslatedNews = untranslated;
        // Pinned items come first; both groups keep their feed order.
        News = all.Where(n => n.Pinned).Concat(all.Where(n => !n.Pinned)).ToList();
    }

    private static int ParseEvents(string body)
    {
        var obj = JObject.Parse(body);
        var list = new List<EventItem>();
        var untranslated = new HashSet<string>();
        int fb = 0;
        foreach (var o in (obj["items"] as JArray ?? new JArray()).OfType<JObject>().Take(30))
        {
            if (o["translated"] is { } tr && (bool?)tr == false && o["id"] is not null)
                untranslated.Add((string)o["id"]!);
            var title = ((string?)o["title"])?.Trim() ?? "";
            if (title.Length == 0) { fb++; continue; }

            var type = ((string?)o["type"] ?? "info").ToLowerInvariant();
            // Unknown types become "info". The id prefixes below override the type, and the last
            // match wins.
            if (type is not ("raid" or "elite" or "halloween" or "fishing" or "christmas")) type = "info";
            if (((string?)o["id"] ?? "").StartsWith("halloween", StringComparison.Ordinal)) type = "halloween";
            if (((string?)o["id"] ?? "").StartsWith("festival-pancing", StringComparison.Ordinal)) type = "fishing";
            if (((string?)o["id"] ?? "").StartsWith("natal", StringComparison.Ordinal)
                || ((string?)o["id"] ?? "").StartsWith("christmas", StringComparison.Ordinal)) type = "christmas";
            var summary = (string?)o["summary"] ?? "";
            var end = Fmt.ParseWib((string?)o["end"], true);
            // An end given as a date only counts through that whole day. Events that ended more
            // than 14 days ago are dropped.
            if (end is { } e && e < DateTimeOffset.UtcNow.AddDays(-14)) { fb++; continue; }

            list.Add(new(
                (string?)o["id"] ?? "event" + fb,
                type, title, summary,
                (string?)o["schedule"] ?? "",
                (string?)o["image"],
                Fmt.ParseWib((string?)o["start"], false),
                end,
                (string?)o["body"] ?? summary,
                Https(o["cta"]?["url"]) is not null ? (string?)o["cta"]?["label"] ?? "BUKA" : null,
                Https(o["cta"]?["url"]),
                (int?)o["order"] ?? 100 + fb));
            fb++;
        }
        _untranslatedEvents = untranslated;
        if (list.Count > 0) Events = list.OrderBy(e => e.Ended).ThenBy(e => e.Order).ToList();
        return list.Count;
    }

    /// <summary>Used until events.json is published — the two repeating bosses everyone should see.</summary>
    private static List<EventItem> BuiltInEvents() =>
    [
        new("raid-trex", "raid", "Raid T-Rex",
            "Lawan Alpha T-Rex bersama pemain lain, kumpulkan Lencana Raid dan tukar di Toko Raid.",
            "Selasa, Sabtu & Minggu · 21:00 WIB",
            "raid_1", null, null, "Lawan Alpha T-Rex bersama pemain lain, kumpulkan Lencana Raid dan tukar di Toko Raid.",
            null, null, 1),
        new("alpha-elite", "elite", "Alpha Elite",
            "Alpha raksasa di pulau elite. Pantau kapan muncul lagi dan nyalakan pengingatnya.",
            "Muncul ulang di tiap pulau elite",
            "raid_2", null, null, "Alpha raksasa di pulau elite. Pantau kapan muncul lagi dan nyalakan pengingatnya.",
            null, null, 2),
    ];
}
