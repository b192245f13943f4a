/*
 * Builds the launcher home screen. A hero banner holds the greeting, the email, an optional feed
 * banner, a raid badge chip and an online-player count, followed by four quick-action cards and up
 * to six news tiles. The constructor lays out the controls once, and Refresh fills them from
 * AppState and Feed and rebuilds the news grid. Refresh runs when the page is shown and on every
 * AppState or Feed change, while ChatService updates touch only the online line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

public sealed class HomePage : LauncherPage
{
    /// <summary>
    /// These controls are kept as fields so Refresh only rewrites their text, visibility and the
    /// news tiles, never the layout.
    /// </summary>
    readonly TextBlock _hello = new() { Style = Res<Style>("H1"), FontSize = 36 };
    readonly TextBlock _email = new() { FontSize = 13.5, Foreground = Brush("TextSoft"), Margin = new Thickness(2, 4, 0, 0) };
    readonly Border _banner = new() { Style = Res<Style>("Chip"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 14) };
    readonly TextBlock _bannerText = new() { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("GoldLight") };
    readonly Border _raidChip = new() { Style = Res<Style>("Chip"), Visibility = Visibility.Collapsed, Cursor = Cursors.Hand };
    readonly TextBlock _raidText = new() { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("GoldLight") };
    readonly TextBlock _onlineText = new() { FontSize = 12.5, Foreground = Brush("TextSoft"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
    readonly UniformGrid _news = new() { Columns = 3 };

    public HomePage() : base("")
    {
        // The shared page header is removed so the hero sits at the top of the body.
        Body.Children.Remove(Header);
        Body.Margin = new Thickness(36, 0, 36, 32);

        // banner (full bleed)
        var hero = new Grid { Height = 340 };
        var bg = new Border { CornerRadius = new CornerRadius(3), ClipToBounds = true };
        bg.Child = new Backdrop(0.4);
        // A Border's CornerRadius does not clip its child, so a rounded clip with the same 3-pixel
        // radius is rebuilt whenever the size changes.
        bg.SizeChanged += (_, e) => bg.Clip = new RectangleGeometry(new Rect(e.NewSize), 3, 3);
        hero.Children.Add(bg);

        _banner.Background = Hex("#29F2B630");
        _banner.BorderBrush = Hex("#73FFCF5C");
        _banner.BorderThickness = new Thickness(1);
        _banner.Child = Row(Icon("\uE945", 13, "GoldLight"), _bannerText);
        _bannerText.Margin = new Thickness(8, 0, 0, 0);

        var overlay = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(32, 0, 0, 28) };
        overlay.Children.Add(_banner);
        overlay.Children.Add(new TextBlock { Text = "SELAMAT DATANG KEMBALI", Style = Res<Style>("Eyebrow"), Foreground = Brush("GoldLight"), Margin = new Thickness(2, 0, 0, 4) });
        overlay.Children.Add(_hello);
        overlay.Children.Add(_email);
        hero.Children.Add(overlay);

        // raid chip top right
        _raidChip.Background = Hex("#CC141311");
        _raidChip.BorderBrush = Hex("#73FFCF5C");
        _raidChip.BorderThickness = new Thickness(1);
        _raidChip.Padding = new Thickness(12, 6, 12, 6);
        _raidChip.Child = Row(Icon("\uE734", 13, "GoldLight"), _raidText);
        _raidText.Margin = new Thickness(8, 0, 0, 0);
        // Passing "raid" makes EventsPage.Shown open the raid view directly instead of the event
        // list.
        _raidChip.MouseLeftButtonUp += (_, _) => Main.Navigate("events", "raid");
        var status = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 22, 24, 0) };
        status.Children.Add(_raidChip);
        status.Children.Add(_onlineText);
        hero.Children.Add(status);

        Body.Children.Add(hero);

        // quick actions
        var quick = new UniformGrid { Columns = 4, Margin = new Thickness(-6, 18, -6, 0) };
        quick.Children.Add(Quick("\uE9D5", "Quest harian", "Progres harian & mingguan", () => Main.Navigate("quests", 0)));
        quick.Children.Add(Quick("\uE734", "Peringkat", "Lencana Raid & Arena Taring", () => Main.Navigate("quests", 2)));
        quick.Children.Add(Quick("\uE7C1", "Raid T-Rex", "Status, lencana & toko", () => Main.Navigate("events", "raid")));
        quick.Children.Add(Quick("\uE8BD", "Chat", "Global, pesan pribadi & clan", () => Main.Navigate("chat")));
        Body.Children.Add(quick);

        var newsHead = new DockPanel { Margin = new Thickness(0, 28, 0, 12) };
        var all = new TextBlock { Text = "Lihat semua  ›", Foreground = Brush("GoldLight"), FontSize = 13, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        all.MouseLeftButtonUp += (_, _) => Main.Navigate("news", null);
        DockPanel.SetDock(all, Dock.Right);
        newsHead.Children.Add(all);
        newsHead.Children.Add(new TextBlock { Text = "BERITA & EVENT", Style = Res<Style>("H2"), FontSize = 15 });
        Body.Children.Add(newsHead);
        _news.Margin = new Thickness(-6, 0, -6, 0);
        Body.Children.Add(_news);

        AppState.Changed += Refresh;
        Feed.Changed += Refresh;
        // Chat updates refresh only the online count, and a negative count hides the line.
        ChatService.Updated += () => _onlineText.Text = AppState.OnlinePlayers >= 0 ? $"{AppState.OnlinePlayers} survivor online" : "";
    }

    /// <summary>
    /// Builds one quick-action card: a tinted icon square beside a title and subtitle. Hovering
    /// swaps the border colour, and a left click runs the given action.
    /// </summary>
    Border Quick(string glyph, string title, string sub, Action click)
    {
        var fill = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(3), Background = Hex("#1FFFCF5C") };
        fill.Child = new TextBlock { Text = glyph, FontFamily = Res<System.Windows.Media.FontFamily>("IconFont"), FontSize = 17, Foreground = Brush("GoldLight"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var text = Column(2, Display(title, 15, "Cream"), Text(sub, 12, "TextMuted"));
        text.Margin = new Thickness(12, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        var card = Card(Row(fill, text), padding: new Thickness(14));
        card.Margin = new Thickness(6);
        card.Cursor = Cursors.Hand;
        card.MouseEnter += (_, _) => card.BorderBrush = Hex("#73FFCF5C");
        card.MouseLeave += (_, _) => card.BorderBrush = Brush("Line");
        card.MouseLeftButtonUp += (_, _) => click();
        return card;
    }

    public override void Shown(object? arg)
    {
        // Draws the current state at once; the news and raid refresh tasks are discarded rather
        // than awaited.
        Refresh();
        _ = Feed.RefreshNewsAsync(AppState.Settings);
        _ = AppState.RefreshRaidAsync(false);
    }

    void Refresh()
    {
        _hello.Text = "Halo, " + AppState.DisplayName;
        _email.Text = AppState.Email ?? "";
        _banner.Visibility = Feed.Banner is null ? Visibility.Collapsed : Visibility.Visible;
        _bannerText.Text = Feed.Banner ?? "";
        // The chip shows only when the raid data holds a balance. With no balance it is collapsed,
        // so the 0 fallback in its text is not seen.
        var badge = AppState.Raid?["balance"]?.ToObject<long?>();
        _raidChip.Visibility = badge is null ? Visibility.Collapsed : Visibility.Visible;
        _raidText.Text = "Lencana Raid: " + Fmt.Num(badge ?? 0) + "  ›";
        _onlineText.Text = AppState.OnlinePlayers >= 0 ? $"{AppState.OnlinePlayers} survivor online" : "";

        _news.Children.Clear();
        // A tile is marked unread when its id is missing from the stored "news_seen" set, and
        // clicking it opens the news page at that item.
        var seen = AppState.Settings.StringSet("news_seen");
        foreach (var n in Feed.News.Take(6))
        {
            var tile = Cards.NewsTile(n, 150, () => Main.Navigate("news", n.Id), !seen.Contains(n.Id));
            tile.Margin = new Thickness(6);
            _news.Children.Add(tile);
        }
        // The placeholder checks the whole news list, which is empty exactly when no tile was
        // added.
        if (Feed.News.Count == 0)
            _news.Children.Add(Empty("Belum ada berita."));
    }
}
