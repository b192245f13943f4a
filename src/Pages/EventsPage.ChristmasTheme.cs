/*
 * Builds the Christmas special page's theme and loads its data: LoadChristmasAsync fetches the
 * payload from the server and keeps either the JSON or a localized error, then redraws only when
 * that page is open. Static helpers create themed WPF pieces such as text, glass cards, CSS-angle
 * gradients, candy stripes, glows, icon wells, pills and buttons, plus looping sparkle, bob and
 * snowfall animations. The button helper parses one control template on first use and shares it
 * with every later button. A group of localization helpers picks Indonesian or English from
 * Translation.Current and rewrites numbers, month names, item names and known server error
 * messages. The same partial class also declares state fields and a second colour palette that the
 * code here does not read.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Event hub with, for the active event, a special page that has its own full-screen theme.
/// Christmas special page: shop, countdown and boss, loaded from <c>/launcher/christmas</c>.
/// </summary>
public sealed partial class EventsPage : LauncherPage
{
    // ---- Christmas theme palette ----
    private const string XGold = "#FFE58C";
    private const string XGoldDeep = "#FFB21E";
    private const string XGoldEdge = "#C97A0B";
    private const string XGoldOn = "#4A2300";
    private const string XPink = "#FF5A78";
    private const string XMint = "#7CF0BE";
    private const string XGreen = "#3DDC97";
    private const string XSoft = "#D9D2EE";
    private const string XDim = "#AFA6CC";

    /// <summary>
    /// Holds the last payload that loaded; a failed reload sets the error but leaves this value in
    /// place.
    /// </summary>
    private JObject? _christmas;
    private string? _christmasError;
    private int _christmasTab;
    private TextBlock? _xmasDays, _xmasHours, _xmasMins, _xmasCountdownCaption;
    private DateTimeOffset? _xmasCountdownAt;
    /// <summary>
    /// Static and filled lazily by XButton, so the XAML is parsed once per process and then shared
    /// by every instance of the page.
    /// </summary>
    private static ControlTemplate? _xBtnTemplate;
    private static ControlTemplate? _xChip;

    /// <summary>The event whose special page is currently open.</summary>
    private EventItem? _openItem;

    private JObject? _elite;
    private DateTime _eliteFetched;
    private DateTime _eliteReload;
    private double _skewMs;
    private string? _raidError;
    private JObject? _halloween;
    private string? _halloweenError;
    private bool _halloweenHistory;
    private bool _buying;
    private int _eliteTab;
    private int _killIndex;
    private JObject? _kills;
    private JObject? _drops;
    private string? _killsError;
    private string? _dropsError;

    private const string SeaBg = "#0D1A24";
    private const string SeaCard = "#12273A";
    private const string SeaLine = "#21405A";
    private const string SeaAccent = "#3FA9E0";
    private const string SeaLight = "#8FD3F4";
    private const string SeaOn = "#061520";

    private JObject? _fishing;
    private string? _fishingError;
    private int _fishingTab;

    private async Task LoadChristmasAsync()
    {
        // Authenticated request; the reply exposes Ok, Json, Status and the server's error text.
        var r = await Api.GetAsync("/launcher/christmas", auth: true);
        // A usable reply needs both a success status and parsed JSON; a successful reply without
        // JSON falls through to the error branch.
        if (r.Ok && r.Json != null) { _christmas = r.Json; _christmasError = null; }
        else
        {
            // Known statuses get fixed messages, and status 0 is treated as no connection; any
            // other code shows the server's own message, or a fallback that includes the code.
            _christmasError = r.Status switch
            {
                401 => XL("Sesi login habis. Keluar lalu masuk lagi.", "Session expired. Sign out and sign in again."),
                404 => XL("Event Natal belum aktif di server. Coba lagi nanti.", "The Christmas event is not active on the server yet. Try again later."),
                0 => XL("Tidak bisa terhubung ke server.", "Cannot connect to the server."),
                _ => XServer(r, $"Toko Natal belum bisa dibuka ({r.Status}).", $"The Christmas Shop could not be opened ({r.Status}).")
            };
        }
        // Redraws only when the "christmas" page is the open one, so a reply that arrives after
        // the player has moved on does not repaint another page.
        if (_open == "christmas") Render();
    }

    /// <summary>
    /// Throws if the string is not a colour WPF can parse, so callers pass only the palette
    /// constants or literal hex codes.
    /// </summary>
    private static Color XColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// The display style switches to the XFredoka face and always uses bold; body text uses
    /// XJakarta and is Medium unless bold is set.
    /// </summary>
    private static TextBlock XText(string text, double size, string hex = "#FFFFFF",
        bool bold = false, bool display = false, bool wrap = true) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Ui.Hex(hex),
        FontFamily = display ? XFredoka : XJakarta,
        FontWeight = bold || display ? FontWeights.Bold : FontWeights.Medium,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>
    /// Translucent white fill (alpha 22 of 255) with a slightly stronger border (alpha 48) gives
    /// the frosted card look over the themed background.
    /// </summary>
    private static Border XGlass(UIElement child, double radius = 22, Thickness? padding = null) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = padding ?? new Thickness(18, 16, 18, 16),
        Child = child,
    };

    private static LinearGradientBrush XGradient(double angleDeg, params (string Hex, double Offset)[] stops)
    {
        // Converts a CSS angle into unit-box endpoints. For 180, sin is 0 and cos is -1, so Start
        // is (0.5, 0) and End is (0.5, 1), running top to bottom. For 90, Start is (0, 0.5) and
        // End is (1, 0.5), running left to right.
        var rad = angleDeg * Math.PI / 180.0;
        var brush = new LinearGradientBrush
        {   // CSS angle: 0deg = up, clockwise.
            StartPoint = new Point(0.5 - Math.Sin(rad) / 2, 0.5 + Math.Cos(rad) / 2),
            EndPoint = new Point(0.5 + Math.Sin(rad) / 2, 0.5 - Math.Cos(rad) / 2),
        };
        foreach (var (hex, offset) in stops)
            brush.GradientStops.Add(new GradientStop(XColor(hex), offset));
        return brush;
    }

    /// <summary>Candy-stripe accent — pink diagonal stripes on white.</summary>
    private static Brush XCandy(double band = 11)
    {
        // Absolute mapping measures in pixels, and Repeat tiles the pattern. The end point lies
        // band times about 2 pixels along the diagonal, so each period holds one pink and one
        // white stripe of about band pixels each. With the default 11, the period is about 22 px.
        var b = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(band * 1.414, band * 1.414),   // diagonal period = 2 * band
        };
        b.GradientStops.Add(new GradientStop(XColor("#F0365A"), 0.0));
        // A second stop at the same 0.5 offset gives a hard edge between pink and white instead of
        // a blend.
        b.GradientStops.Add(new GradientStop(XColor("#F0365A"), 0.5));
        b.GradientStops.Add(new GradientStop(XColor("#FFFFFF"), 0.5));
        b.GradientStops.Add(new GradientStop(XColor("#FFFFFF"), 1.0));
        return b;
    }

    /// <summary>
    /// Radial fade from the colour at the given alpha at the centre to fully transparent at the
    /// edge. The element is not hit-testable, so it never blocks clicks on content underneath.
    /// </summary>
    private static Ellipse XGlow(string hex, double size, byte alpha) => new()
    {
        Width = size,
        Height = size,
        IsHitTestVisible = false,
        Fill = new RadialGradientBrush(
            Color.FromArgb(alpha, XColor(hex).R, XColor(hex).G, XColor(hex).B),
            Colors.Transparent),
    };

    /// <summary>
    /// A blank or whitespace name yields null, which makes XIconImage draw its star fallback.
    /// </summary>
    private static ImageSource? XIcon(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : Ui.Asset($"durango/xmas/{name}.png");

    /// <summary>Catalog icon; falls back to the star glyph if missing.</summary>
    private static FrameworkElement XIconImage(string name, double size, double opacity = 1)
    {
        var src = XIcon(name);
        if (src == null)
        {
            // The fallback star is sized at 70% of the icon size, so the glyph roughly fills the
            // same box an image would.
            var star = XText("★", size * 0.7, XGold, display: true);
            star.HorizontalAlignment = HorizontalAlignment.Center;
            star.VerticalAlignment = VerticalAlignment.Center;
            star.Opacity = opacity;
            return star;
        }
        return new Image { Source = src, Width = size, Height = size, Stretch = Stretch.Uniform, Opacity = opacity };
    }

    private static Grid XWell(string icon, double size, double iconSize, bool dim = false)
    {
        // Corner radius is 23% of the size, so a 64 px well gets about 15 px corners; the soft
        // radial highlight sits a little above the centre.
        var g = new Grid { Width = size, Height = size };
        g.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size * 0.23),
            Background = new RadialGradientBrush(
                Color.FromArgb(71, 255, 255, 255), Color.FromArgb(10, 255, 255, 255))
            { Center = new Point(0.5, 0.4), GradientOrigin = new Point(0.5, 0.4), RadiusX = 0.7, RadiusY = 0.7 },
        });
        // A dimmed well shows its icon at 0.45 opacity, and the same opacity also applies to the
        // star fallback.
        var img = XIconImage(icon, iconSize, dim ? 0.45 : 1);
        img.HorizontalAlignment = HorizontalAlignment.Center;
        img.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(img);
        return g;
    }

    /// <summary>
    /// Radius 999 rounds both ends fully for any height a pill will realistically have.
    /// </summary>
    private static Border XPill(string text, string bg, string fg, double size = 10.5,
        Thickness? pad = null) => new()
    {
        Background = Ui.Hex(bg),
        CornerRadius = new CornerRadius(999),
        Padding = pad ?? new Thickness(9, 4, 9, 4),
        Child = new TextBlock { Text = text, FontFamily = XJakarta, FontWeight = FontWeights.Bold,
            FontSize = size, Foreground = Ui.Hex(fg) },
    };

    private static Button XButton(string text, bool gold, double size, Thickness pad,
        double radius, bool enabled, Action onClick)
    {
        // Button has no CornerRadius property, so the template binds the border's radius to Tag,
        // which is set below. The triggers fade the button to 0.88 on hover, shift it down 2 px
        // while pressed and fade it to 0.5 when disabled.
        _xBtnTemplate ??= (ControlTemplate)XamlReader.Parse("""
<ControlTemplate TargetType="Button" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
	<Border x:Name="Bd" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="{TemplateBinding Tag}" SnapsToDevicePixels="True">
		<ContentPresenter Margin="{TemplateBinding Padding}" HorizontalAlignment="Center" VerticalAlignment="Center"/>
	</Border>
	<ControlTemplate.Triggers>
		<Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Bd" Property="Opacity" Value="0.88"/></Trigger>
		<Trigger Property="IsPressed" Value="True"><Setter TargetName="Bd" Property="RenderTransform"><Setter.Value><TranslateTransform Y="2"/></Setter.Value></Setter></Trigger>
		<Trigger Property="IsEnabled" Value="False"><Setter TargetName="Bd" Property="Opacity" Value="0.5"/></Trigger>
	</ControlTemplate.Triggers>
</ControlTemplate>
""");
        var b = new Button
        {
            Template = _xBtnTemplate,
            Tag = new CornerRadius(radius),
            Padding = pad,
            Cursor = Cursors.Hand,
            IsEnabled = enabled,
            Focusable = true,
            Content = new TextBlock
            {
                Text = text, FontFamily = XFredoka, FontWeight = FontWeights.Bold,
                FontSize = size, Foreground = Ui.Hex(gold ? XGoldOn : "#FFFFFF"),
                TextAlignment = TextAlignment.Center,
            },
        };
        // Gold buttons get a vertical gradient and a thicker darker bottom edge that reads as
        // depth; other buttons get the translucent glass look.
        if (gold)
        {
            b.Background = XGradient(180, (XGold, 0), (XGoldDeep, 1));
            b.BorderBrush = Ui.Hex(XGoldEdge);
            b.BorderThickness = new Thickness(0, 0, 0, 3.5);
        }
        else
        {
            b.Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            b.BorderBrush = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255));
            b.BorderThickness = new Thickness(1);
        }
        // The handler ignores the sender and event args and just runs the callback.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>4-point sparkle star, pulsing opacity on its own delay.</summary>
    private static Path XSpark(double size, string hex, double x, double y, double delay)
    {
        // Path data lives in a 24-unit box, and Stretch.Uniform scales it to size. Top-left
        // alignment plus Margin places it at (x, y) within its parent.
        var spark = new Path
        {
            Data = Geometry.Parse("M12 0L14.5 9.5 24 12 14.5 14.5 12 24 9.5 14.5 0 12 9.5 9.5Z"),
            Fill = Ui.Hex(hex), Width = size, Height = size, Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(x, y, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        // Opacity goes 0.35 to 1 over 1.2 s and back, forever; different delays keep several
        // sparks out of step.
        var pulse = new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.2))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(delay),
        };
        spark.BeginAnimation(OpacityProperty, pulse);
        return spark;
    }

    /// <summary>Float up and down forever, starting after <paramref name="delay"/>.</summary>
    private static void XBob(FrameworkElement el, double delay, double amount = 8)
    {
        // Replaces any existing RenderTransform on the element. It then rises by amount over 1.7 s
        // with sine easing and returns.
        var t = new TranslateTransform();
        el.RenderTransform = t;
        var a = new DoubleAnimation(0, -amount, TimeSpan.FromSeconds(1.7))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        t.BeginAnimation(TranslateTransform.YProperty, a);
    }

    /// <summary>
    /// Looping snowfall.
    /// <paramref name="height"/> is the wrap period; twice that is rendered so the
    /// seamless loop is just one uniform slide down one period.
    /// </summary>
    private static Canvas XSnow(double width, double height, int count, int seed, double opacity)
    {
        // A fixed seed gives the same flake layout on every render, so a redraw does not reshuffle
        // the snow.
        var rnd = new Random(seed);
        var host = new Canvas
        {
            Width = width,
            Height = height * 2,
            IsHitTestVisible = false,
        };
        var flakes = new List<(double X, double Y, double Size, double Alpha)>();
        for (var i = 0; i < count; i++)
        {
            // Positions fall inside the first period only; each flake picks one of five sizes and
            // one of four opacities.
            flakes.Add((rnd.NextDouble() * width, rnd.NextDouble() * height,
                new[] { 2.2, 2.8, 3.4, 4.2, 5.2 }[rnd.Next(5)],
                new[] { 0.45, 0.6, 0.8, 1.0 }[rnd.Next(4)]));
        }
        // Draws the layout twice, the second copy shifted down by height, so content at y and at y
        // + height is identical.
        for (var copy = 0; copy < 2; copy++)
        {
            foreach (var (x, y, s, alpha) in flakes)
            {
                var d = new Ellipse { Width = s, Height = s, Fill = Brushes.White, Opacity = alpha };
                Canvas.SetLeft(d, x);
                Canvas.SetTop(d, y + copy * height);
                host.Children.Add(d);
            }
        }
        // Slides from -height to 0, which is exactly one period, so the last frame matches the
        // first and the repeat jumps without a visible seam. The duration height/22 gives 22 px
        // per second; a height of 440 loops every 20 s.
        var slide = new TranslateTransform(0, -height);
        host.RenderTransform = slide;
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
            -height, 0, TimeSpan.FromSeconds(height / 22.0)) { RepeatBehavior = RepeatBehavior.Forever });
        // The outer canvas clips the double-height layer and applies one opacity to the whole
        // snowfall.
        return new Canvas { ClipToBounds = true, IsHitTestVisible = false, Opacity = opacity, Children = { host } };
    }

    private static string Stars(long n) => "★ " + XNum(n);

    private static bool XEn => Translation.Current == "en";
    private static string XL(string id, string en) => XEn ? en : id;

    /// <summary>
    /// English formats with invariant comma grouping, so 12345 becomes "12,345"; otherwise Fmt.Num
    /// is used.
    /// </summary>
    private static string XNum(long n) =>
        XEn ? n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) : Fmt.Num(n);

    private static string XCurrency(string currency) => XEn ? "Snow Stars" : currency;

    /// <summary>
    /// English renames the Indonesian month abbreviations and turns dotted times such as "18.30"
    /// into "18:30". The word boundaries limit this to two-digit pairs.
    /// </summary>
    private static string XMonths(string s) => XEn
        ? System.Text.RegularExpressions.Regex.Replace(
            s.Replace("Mei", "May").Replace("Agu", "Aug").Replace("Okt", "Oct").Replace("Des", "Dec"),
            @"\b(\d{2})\.(\d{2})\b", "$1:$2")
        : s;

    internal static string XEnLabel(string label)
    {
        // The phrase pairs run in order, so an earlier replacement can change what a later one
        // matches. The regex then turns dot thousands into comma thousands, so "1.500" becomes
        // "1,500".
        var s = label ?? "";
        foreach (var (from, to) in XEnPhrases) s = s.Replace(from, to);
        return System.Text.RegularExpressions.Regex.Replace(s, @"(\d)\.(\d{3})", "$1,$2");
    }

    private static string XName(JObject o)
    {
        // Falls back from label to code to an empty string. In English, a "gift_" prefix is
        // stripped before the name lookup, so "gift_x" is looked up as "x". Without a match, the
        // label is phrase-translated.
        var label = (string?)o["label"] ?? (string?)o["code"] ?? "";
        if (!XEn) return label;
        var code = (string?)o["code"] ?? "";
        if (code.StartsWith("gift_")) code = code[5..];
        return XEnNames.TryGetValue(code, out var en) ? en : XEnLabel(label);
    }

    /// <summary>
    /// Maps Indonesian server errors to English by their stable prefixes — a heuristic,
    /// fine for player-facing text; anything unrecognised just shows the generic message.
    /// </summary>
    internal static string? XEnServer(string? m)
    {
        // Checks run in order and the first substring that matches wins. Null or empty input, and
        // any unrecognised text, return null so the caller shows its own fallback.
        if (string.IsNullOrEmpty(m)) return null;
        if (m.Contains("sedang tutup")) return "The Christmas Shop is closed.";
        if (m.Contains("tidak ada di katalog")) return "This item is not in the catalog.";
        if (m.Contains("Batas pembelian"))
            return "You already bought the most of this item allowed per account for the event.";
        if (m.Contains("Ambil dulu"))
        {
            // Adds the waiting limit to the message only when the Indonesian text contains "maks."
            // followed by a number.
            var mx = System.Text.RegularExpressions.Regex.Match(m, @"maks\. (\d+)");
            return "Claim your purchases from the in-game mailbox first"
                + (mx.Success ? $" (max {mx.Groups[1].Value} waiting)." : ".");
        }
        if (m.Contains("kurang: perlu"))
        {
            // Carries over the needed and owned star counts; if that pattern is missing, the
            // generic sentence is shown.
            var mx = System.Text.RegularExpressions.Regex.Match(m, @"perlu (\d+), kamu punya (\d+)");
            return mx.Success
                ? $"Not enough Snow Stars: you need {mx.Groups[1].Value} and have {mx.Groups[2].Value}."
                : "Not enough Snow Stars.";
        }
        if (m.Contains("gagal disimpan"))
            return "The purchase could not be saved. No stars were spent, try again.";
        return null;
    }

    /// <summary>A server error message, translated when the player chose English.</summary>
    private static string XServer(ApiReply r, string fallbackId, string fallbackEn)
    {
        // In English, only recognised server messages are translated and anything else shows
        // fallbackEn. Indonesian passes fallbackId to ErrorText for the reply to use.
        if (XEn) return XEnServer(r.ErrorText("")) ?? fallbackEn;
        return r.ErrorText(fallbackId);
    }
}
