using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolviLin.Launcher.Controls;

/// <summary>
/// The game's own emotes, one image per emote.
/// </summary>
public static partial class Emoticons
{
    public const int Count = 24;

    /// <summary>
    /// Allows whitespace and any case. One to three digits, so int.Parse below cannot overflow.
    /// </summary>
    [GeneratedRegex(@"\[\s*icon\s*=\s*emoticon_(\d{1,3})\s*\]", RegexOptions.IgnoreCase)]
    private static partial Regex TagRegex();

    /// <summary>
    /// A null result is cached too, so a missing asset is looked up only once.
    /// </summary>
    private static readonly Dictionary<int, ImageSource?> Cache = new();

    /// <summary>The tag a chat button inserts — the one format the game parses.</summary>
    public static string Tag(int n) => $"[icon=emoticon_{n:000}]";

    /// <summary>Decoded once per process; the decode is the cost, not the draw.</summary>
    public static ImageSource? Image(int n)
    {
        if (!Cache.TryGetValue(n, out var img))
            Cache[n] = img = Ui.Asset($"emoticons/emoticon_{n:000}.png");
        return img;
    }

    /// <summary>
    /// Text broken at [icon=emoticon_NNN] tags, in order. A tag whose number is
    /// out of range stays part of the plain text.
    /// </summary>
    private static IEnumerable<(string? Text, int Emote)> Split(string text)
    {
        int at = 0;
        foreach (Match m in TagRegex().Matches(text))
        {
            int n = int.Parse(m.Groups[1].Value);
            // The index at is not advanced, so the skipped tag is left in the next text slice.
            if (n < 1 || n > Count) continue;          // plain text, tag and all
            // Adjacent tags yield no empty runs between them.
            if (m.Index > at) yield return (text[at..m.Index], 0);
            // A null Text marks an emote; Render relies on that.
            yield return (null, n);
            at = m.Index + m.Length;
        }
        if (at < text.Length) yield return (text[at..], 0);
    }

    /// <summary>True when the text holds at least one emoticon and nothing else
    /// but whitespace.</summary>
    public static bool OnlyEmoticons(string text)
    {
        var parts = Split(text).ToList();
        // Empty text yields no parts, so the result is false.
        return parts.Any(p => p.Emote > 0) && parts.All(p => p.Emote > 0 || string.IsNullOrWhiteSpace(p.Text));
    }

    /// <summary>
    /// Rewrites <paramref name="target"/>'s inlines: plain runs are Runs and emotes
    /// are inline images in text order, vertically centred on the glyphs they follow.
    /// </summary>
    public static void Render(TextBlock target, string text, double size)
    {
        target.Inlines.Clear();
        foreach (var (run, emote) in Split(text))
        {
            if (run is not null) { target.Inlines.Add(new Run(run)); continue; }
            var img = new Image
            {
                Source = Image(emote),
                Height = size,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(1, 0, 1, 0),
            };
            target.Inlines.Add(new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center });
        }
    }

    /// <summary>For surfaces that cannot hold inline images. Each valid tag
    /// becomes "(emoticon)"; an out-of-range tag is left as it is.</summary>
    public static string Plain(string text) =>
        TagRegex().Replace(text, m => int.TryParse(m.Groups[1].Value, out var n) && n >= 1 && n <= Count
            ? "(emoticon)" : m.Value);
}
