using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

// Indonesian is the source of truth. Only the news body and changelog are translated;
// the launcher's own chrome stays Indonesian.
public static class Translation
{
    public const string Original = "id";

    private static JObject _changelog;
    private static string _changelogLang;
    private static DateTime _changelogFetched;

    // (code, label). "auto" resolves to the PC's language.
    public static readonly (string Code, string Label)[] Choices =
    {
        ("auto", "Otomatis"),
        (Original, "Indonesia"),
        ("en", "English"),
        ("ms", "Melayu"),
    };

    public static string Choice
    {
        get
        {
            string v = AppState.Settings?.LanguageChoice ?? "auto";
            // An unknown stored value is treated as "auto".
            return Choices.Any(c => c.Code == v) ? v : "auto";
        }
        set
        {
            // Before settings exist, the choice is dropped and Changed is not raised.
            if (AppState.Settings == null) return;
            AppState.Settings.LanguageChoice = value;
            AppState.Settings.Save();
            // Clearing the cache forces NotesAsync to refetch in the new language.
            _changelog = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Never returns "auto".
    /// </summary>
    public static string Current => Choice == "auto" ? Detect() : Choice;

    public static bool Active => Current != Original;

    public static event Action Changed;

    public static string Detect() => Detect(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, RegionCode());

    // Indonesia -> Indonesian, Malaysia and Brunei -> Malay, everything else -> English.
    // Testable without touching the machine's culture.
    public static string Detect(string language, string region)
    {
        language = (language ?? "").ToLowerInvariant();
        region = (region ?? "").ToUpperInvariant();
        // Indonesian is checked first, so ("ms", "ID") gives "id". An English UI in Indonesia also
        // gives "id". "in" is the older code for Indonesian.
        if (language == Original || language == "in" || region == "ID") return Original;
        if (language == "ms" || region == "MY" || region == "BN") return "ms";
        return "en";
    }

    private static string RegionCode()
    {
        // A failure yields null, which Detect treats as an empty region.
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch { return null; }
    }

    // news.json -> news.en.json, changelog.json -> changelog.en.json.
    public static string Localize(string path, string lang)
    {
        if (lang == Original || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return path;
        // Strips the five characters of ".json". For example, "feed/news.JSON" with "en" becomes
        // "feed/news.en.json".
        return path[..^5] + "." + lang + ".json";
    }

    public static string Label(string lang) =>
        Choices.FirstOrDefault(c => c.Code == lang).Label ?? lang;

    // Shown under a translated paragraph so it is not taken for official text.
    public static string Hint(string lang) => lang switch
    {
        "ms" => "Diterjemah secara automatik daripada Bahasa Indonesia",
        "en" => "Auto-translated from Indonesian",
        _ => "",
    };

    // Release notes in the current language.
    public static async Task<(string Text, bool Translated)> NotesAsync(string original)
    {
        string lang = Current;
        // Blank text and Indonesian return without a network call.
        if (string.IsNullOrWhiteSpace(original) || lang == Original) return (original, false);

        if (_changelog == null || _changelogLang != lang ||
            DateTime.UtcNow - _changelogFetched > TimeSpan.FromMinutes(10))
        {
            var r = await Api.GetAsync(Localize(Feed.ChangelogPath, lang), false);
            // A non-200 result is cached as null too, so the original text shows until the
            // ten-minute window passes.
            _changelog = r.Status == 200 ? r.Json : null;
            _changelogLang = lang;
            _changelogFetched = DateTime.UtcNow;
        }
        return Pick(_changelog, "pc", original);
    }

    // Translated text, but only if its Indonesian source is still the body the
    // launcher was handed.
    public static (string Text, bool Translated) Pick(JObject changelog, string platform, string original)
    {
        string indonesian = (string)changelog?[platform]?["source"];
        string translated = (string)changelog?[platform]?["text"];
        // A translation made from an older Indonesian body is ignored.
        if (indonesian != null && indonesian == original && !string.IsNullOrWhiteSpace(translated))
            return (translated, translated != original);
        return (original, false);
    }
}
