using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Controls;

/// <summary>
/// Builders for the code-built screens. Colours are Theme.xaml keys ("TextMuted")
/// or "#AARRGGBB" literals; styles and fonts come from Theme.xaml by key.
/// </summary>
public static class Ui
{
    /// <summary>An application resource from Theme.xaml; throws on a missing key.</summary>
    public static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>A theme brush by key, or a "#..." colour literal.</summary>
    public static Brush Brush(string key) => key.StartsWith('#') ? Hex(key) : Res<Brush>(key);

    public static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    public static TextBlock Text(string? text, double size, string color, bool bold = false, bool wrap = false) => new()
    {
        Text = text ?? "",
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>Heading text in the display font.</summary>
    public static TextBlock Display(string? text, double size = 28, string color = "Cream") => new()
    {
        Text = text ?? "",
        FontSize = size,
        FontFamily = Res<FontFamily>("DisplayFont"),
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush(color),
    };

    /// <summary>Vertical stack; <paramref name="spacing"/> is added above every child but the first.</summary>
    public static StackPanel Column(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            ((child as FrameworkElement)?.Parent as Panel)?.Children.Remove(child);
            if (panel.Children.Count > 0 && child is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + spacing, fe.Margin.Right, fe.Margin.Bottom);
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>Horizontal stack, children centred vertically unless they say otherwise.</summary>
    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            if (child is FrameworkElement { VerticalAlignment: VerticalAlignment.Stretch } fe)
                fe.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>Dark card ("Card" style); <paramref name="gold"/> gives it the gold border and a warm tint.</summary>
    public static Border Card(UIElement child, bool gold = false, Thickness? padding = null)
    {
        var card = new Border { Style = Res<Style>("Card"), Child = child };
        if (padding is { } p) card.Padding = p;
        if (gold) { card.BorderBrush = Hex("#73FFCF5C"); card.Background = Hex("#1F1B13"); }
        return card;
    }

    /// <summary>Rounded status pill.</summary>
    public static Border Pill(string text, string bg, string fg, double size = 11.5) => new()
    {
        Background = Brush(bg),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 3, 10, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = Text(text, size, fg, bold: true),
    };

    /// <summary>Square-cornered solid label (gold by default).</summary>
    public static Border Tag(string text, string bg = "Gold", string fg = "OnGold", double size = 11) => new()
    {
        Background = Brush(bg),
        CornerRadius = new CornerRadius(2),
        Padding = new Thickness(8, 2, 8, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = Text(text, size, fg, bold: true),
    };

    /// <summary>News category label: "patch" → PATCH in the category's colour.</summary>
    public static Border CategoryTag(string? category) => (category ?? "").ToLowerInvariant() switch
    {
        "event" => Tag("EVENT"),
        "patch" => Tag("PATCH", "#8FBF6A", "OnGold"),
        "update" => Tag("UPDATE", "#6FA8D6", "OnGold"),
        "raid" => Tag("RAID", "Red", "OnGold"),
        "maintenance" => Tag("MAINTENANCE", "#C98A5A", "OnGold"),
        "donasi" => Tag("DONASI", "GoldLight", "OnGold"),
        var c => Tag(c is "" or "info" ? "INFO" : c.ToUpperInvariant(), "#34302B", "TextSoft"),
    };

    /// <summary>One glyph of the icon font.</summary>
    public static TextBlock Icon(string glyph, double size, string color) => new()
    {
        Text = glyph,
        FontFamily = Res<FontFamily>("IconFont"),
        FontSize = size,
        Foreground = Brush(color),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Placeholder line for an empty or loading list.</summary>
    public static TextBlock Empty(string text)
    {
        var t = Text(text, 14, "TextMuted", wrap: true);
        t.Margin = new Thickness(2, 18, 2, 18);
        return t;
    }

    public static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        Style = Res<Style>("Eyebrow"),
        Margin = new Thickness(2, 22, 0, 10),
    };

    public static Border Divider() => new()
    {
        Height = 1,
        Background = Brush("Line"),
        Margin = new Thickness(0, 12, 0, 12),
    };

    /// <summary>A button in one of the theme's button styles ("GoldButton", "GhostButton"…).</summary>
    public static Button Button(string text, string style, RoutedEventHandler? click = null)
    {
        var b = new Button { Content = text, Style = Res<Style>(style) };
        if (click != null) b.Click += click;
        return b;
    }

    /// <summary>Round initial badge; <paramref name="ring"/> adds a gold ring, <paramref name="online"/> a green dot.</summary>
    public static Grid Avatar(string? name, double size, bool ring = false, bool online = false)
    {
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size / 2),
            Background = Brush("IconBg"),
            BorderBrush = ring ? Brush("Gold") : Brush("LineHi"),
            BorderThickness = new Thickness(ring ? 2 : 1),
            Child = new TextBlock
            {
                Text = Fmt.Initial(name),
                FontFamily = Res<FontFamily>("DisplayFont"),
                FontWeight = FontWeights.SemiBold,
                FontSize = size * 0.42,
                Foreground = ring ? Brush("GoldLight") : Brush("Cream"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        if (online)
        {
            double dot = Math.Max(8, size * 0.26);
            g.Children.Add(new Border
            {
                Width = dot, Height = dot, CornerRadius = new CornerRadius(dot / 2),
                Background = Brush("Teal"), BorderBrush = Brush("Surface"), BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            });
        }
        return g;
    }

    /// <summary>Rounds a border's ends to a full half-circle at whatever height it gets.</summary>
    public static Border Capsule(Border border)
    {
        border.SizeChanged += (_, e) => border.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
        return border;
    }

    /// <summary>An image under the program's Assets folder; null when it is missing or unreadable.</summary>
    public static BitmapImage? Asset(string path)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", path);
        if (!File.Exists(file)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(file);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Opens a link in the default browser.</summary>
    public static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Small note under machine-translated text.</summary>
    public static TextBlock TranslatedHint(string lang)
    {
        var t = Text(Translation.Hint(lang), 12, "TextDim", wrap: true);
        t.FontStyle = FontStyles.Italic;
        t.Margin = new Thickness(0, 10, 0, 0);
        return t;
    }
}
