/*
 * Builds the Christmas event view inside the page's `_view` container from the JSON object held in
 * `_christmas`, or shows a loading or error line while that object is null. `RenderChristmas`
 * stacks the background layers, then adds the hero banner, the stat cards, a three-tab row and the
 * body of the selected tab. `XmasHero` also sets the countdown fields (`_xmasCountdownAt`,
 * `_xmasCountdownLabel` and the three number text blocks), which `TickChristmas` is called
 * afterwards to fill in. Tab buttons and hero buttons change `_christmasTab` and call `Render()`
 * to rebuild the whole view, and the hero buttons then scroll the page through `ScrollToShop`.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Services;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Christmas holiday event: countdown, banner, Christmas Shop catalog and order tracking,
/// styled with a candy / cream / forest palette with snowfall, lights and twinkles.
/// </summary>
public sealed partial class EventsPage : LauncherPage
{
    // --------------------------------------------------------------- Christmas on the Island
    private void RenderChristmas()
    {
        Back(_openItem?.Title ?? XL("Natal di Pulau", "Christmas on the Island"));

        // Clear the countdown targets before anything is built, so none of them still points at
        // text blocks from an earlier render. They stay null when no countdown row is created
        // below.
        _xmasCountdownCaption = _xmasDays = _xmasHours = _xmasMins = null;
        _xmasCountdownAt = null;

        // `wrap` holds all the visible content. It is added to `hostGrid` last, so it draws above
        // the sky gradient, both glows and the snow layer, which are children of the same grid
        // cell.
        var wrap = new StackPanel { Margin = new Thickness(22, 20, 22, 24) };
        var hostGrid = new Grid { ClipToBounds = true };
        hostGrid.Children.Add(new Border // deep violet night sky
        {
            Background = XGradient(170, ("#2E1C70", 0), ("#23174F", 0.5), ("#0E2C46", 1)),
        });
        // The negative margins push both glows partly outside the grid's top corners, and
        // `ClipToBounds` on `hostGrid` cuts off the overflow.
        var glow1 = XGlow(XGreen, 760, 58); glow1.HorizontalAlignment = HorizontalAlignment.Left; glow1.VerticalAlignment = VerticalAlignment.Top; glow1.Margin = new Thickness(-260, -320, 0, 0);
        var glow2 = XGlow("#FF4D6D", 700, 74); glow2.HorizontalAlignment = HorizontalAlignment.Right; glow2.VerticalAlignment = VerticalAlignment.Top; glow2.Margin = new Thickness(0, -300, -220, 0);
        hostGrid.Children.Add(glow1);
        hostGrid.Children.Add(glow2);
        hostGrid.Children.Add(XSnow(1200, 1400, 150, 11, 0.35)); // cozy slow flake layer over the whole page
        hostGrid.Children.Add(wrap);
        _view.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(24), ClipToBounds = true, Child = hostGrid,
            Clip = null,
            Background = Hex("#23174F"),
        });

        // With no data yet, only the error text (or a loading message) is shown and the method
        // returns early, so no hero, tabs or countdown are built.
        if (_christmas is null)
        {
            var busy = XText(_christmasError ?? XL("Memuat Natal di Pulau…", "Loading Christmas on the Island…"), 15, XSoft, wrap: true);
            busy.Margin = new Thickness(6, 20, 6, 20);
            wrap.Children.Add(busy);
            return;
        }

        var d = _christmas;
        // Every field is read with a fallback, so a missing or null key gives a default value
        // instead of an exception.
        var currency = XCurrency((string?)d["currency"] ?? "Bintang Salju");
        var balance = (long?)d["balance"] ?? 0;
        var shopOpen = (bool?)d["shop_open"] ?? false;
        var active = (bool?)d["event_active"] ?? false;
        var eve = (bool?)d["eve"] ?? false;
        var orders = d["orders"] as JArray ?? new JArray();
        var maxPending = (int?)d["max_pending"] ?? 20;
        // Pending means every order object whose status is not "claimed", including orders with no
        // status at all. For statuses "claimed", "pending" and missing, pending is 2. Entries that
        // are not objects are skipped here but still counted in the tab label's `orders.Count`.
        var pending = orders.OfType<JObject>().Count(o => (string?)o["status"] != "claimed");

        wrap.Children.Add(XmasHero(d, active, shopOpen, eve));
        wrap.Children.Add(XmasCards(d, currency, balance, eve)); // balance / event / orders stat cards

        // Tabs: Christmas Shop / My Orders / Info.
        var tabs = new WrapPanel { Margin = new Thickness(0, 22, 0, 14) };
        var labels = new[] { XL("Toko Natal", "Christmas Shop"), XL("Pembelian", "Purchases") + $" ({orders.Count})", "Info" };
        for (var i = 0; i < labels.Length; i++)
        {
            // `idx` is a per-iteration copy of `i`. A `for` loop's variable is shared across
            // iterations, so a lambda that captured `i` directly would see its final value, 3, on
            // every tab.
            var idx = i;
            var isSel = i == _christmasTab;
            // Always visible pill (not hover-only) so the tab row reads as clickable.
            var tab = new Button
            {
                Template = XChipTemplate(), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                Background = isSel ? Brushes.White : new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(isSel ? (byte)255 : (byte)56, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 10, 18, 10),
                Content = new TextBlock { Text = labels[i], FontFamily = XJakarta, FontWeight = FontWeights.Bold, FontSize = 14,
                    Foreground = isSel ? Hex("#2E1C70") : Hex("#E6E0F5") },
            };
            // Clicking a tab rebuilds the whole page, so this method runs again with the new
            // `_christmasTab`.
            tab.Click += (_, _) => { _christmasTab = idx; Render(); };
            tabs.Children.Add(tab);
        }
        wrap.Children.Add(tabs);

        // Any tab value other than 1 or 2, including 0, shows the shop.
        if (_christmasTab == 1)
            RenderChristmasOrders(wrap, orders, currency, d);
        else if (_christmasTab == 2)
            RenderChristmasInfo(wrap);
        else
            RenderChristmasShop(wrap, d, currency, balance, shopOpen, pending, maxPending);

        // Called last, once `XmasHero` has created the count boxes that the tick writes into.
        TickChristmas();
    }

    /// <summary>
    /// The parsed template is cached in the static `_xChip` field, so the XAML is parsed once and
    /// the same template is shared by every tab button. The 999 corner radius makes each chip a
    /// pill whatever its size, and hovering dims the border to 85% opacity.
    /// </summary>
    private static ControlTemplate XChipTemplate()
    {
        return _xChip ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate TargetType=\"Button\" "
          + "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
          + "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">"
          + "<Border x:Name=\"Bd\" Background=\"{TemplateBinding Background}\" "
          + "BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" "
          + "CornerRadius=\"999\"><ContentPresenter Margin=\"{TemplateBinding Padding}\" "
          + "HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>"
          + "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\">"
          + "<Setter TargetName=\"Bd\" Property=\"Opacity\" Value=\"0.85\"/></Trigger></ControlTemplate.Triggers>"
          + "</ControlTemplate>");
    }

    /// <summary>
    /// As a side effect, chooses the countdown target in priority order: event end while active,
    /// event start while upcoming, shop end while the shop is open. If none of these applies,
    /// `_xmasCountdownAt` stays null from the caller's reset and no countdown row is added.
    /// </summary>
    private Border XmasHero(JObject d, bool active, bool shopOpen, bool eve)
    {
        var eventStart = (string?)d["event_start"] ?? "";
        var eventEnd = (string?)d["event_end"] ?? "";
        var shopEnd = (string?)d["shop_end"] ?? "";
        // The start time is parsed without the end-of-day flag, while the end dates pass
        // `endOfDay: true`. If the start string cannot be parsed, the event is never treated as
        // upcoming.
        var startAt = Fmt.ParseWib(eventStart, false);
        var upcoming = startAt is not null && startAt > DateTimeOffset.UtcNow;

        if (active) { _xmasCountdownAt = Fmt.ParseWib(eventEnd, endOfDay: true); _xmasCountdownLabel = XL("Berakhir dalam", "Ends in"); }
        else if (upcoming) { _xmasCountdownAt = startAt; _xmasCountdownLabel = XL("Dimulai dalam", "Starts in"); }
        else if (shopOpen) { _xmasCountdownAt = Fmt.ParseWib(shopEnd, endOfDay: true); _xmasCountdownLabel = XL("Toko tutup dalam", "Shop closes in"); }

        var grid = new Grid { MinHeight = 380, ClipToBounds = true };
        // warm gold glow behind the banner
        var warmGlow = XGlow("#FFE07A", 520, 140);
        warmGlow.HorizontalAlignment = HorizontalAlignment.Right; warmGlow.VerticalAlignment = VerticalAlignment.Top;
        warmGlow.Margin = new Thickness(0, -120, 40, 0);
        grid.Children.Add(warmGlow);
        grid.Children.Add(XSnow(1100, 420, 80, 5, 0.9)); // falling snow over the banner

        // Banner (game art): small snowman, decorated tree, big snowman, each gently bobbing.
        var banner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 4, -8), IsHitTestVisible = false };
        // The three images get different second arguments to `XBob` (0.6, 0 and 1.2).
        var snowSmall = XIconImage("xmas_snowman_07", 150); snowSmall.VerticalAlignment = VerticalAlignment.Bottom; XBob(snowSmall, 0.6);
        var tree = XIconImage("recipes_xmas_wood_tree_04", 300); tree.VerticalAlignment = VerticalAlignment.Bottom; XBob(tree, 0);
        var snowBig = XIconImage("xmas_snowman_03", 150); snowBig.VerticalAlignment = VerticalAlignment.Bottom; XBob(snowBig, 1.2);
        // Each image gets its own `DropShadowEffect` instance. `ShadowDepth` 0 turns the shadow
        // into an even gold halo around the image rather than an offset shadow.
        foreach (var img in new[] { snowSmall, tree, snowBig })
        {
            img.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = XColor("#FFE07A"), BlurRadius = 22, ShadowDepth = 0, Opacity = 0.55,
            };
            banner.Children.Add(img);
        }
        grid.Children.Add(banner);

        // Sparkle particles floating around the banner
        var sparkles = new Grid { IsHitTestVisible = false };
        sparkles.Children.Add(XSpark(22, XGold, 470, 40, 0));
        sparkles.Children.Add(XSpark(14, "#FFFFFF", 600, 92, 0.9));
        sparkles.Children.Add(XSpark(16, XGold, 430, 290, 1.6));
        sparkles.Children.Add(XSpark(12, "#FFFFFF", 860, 30, 0.4));
        grid.Children.Add(sparkles);

        // The 400 right margin keeps the text column off the right side, where the banner is
        // aligned.
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(34, 30, 400, 30) };

        // Status pill with a gold (upcoming) or green dot
        var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Hex(upcoming ? XGold : XGreen),
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // The cases are checked in the order upcoming, active, shop open. The live label is a
        // fixed string and does not come from `event_start` or `event_end`.
        var pillText = upcoming
            ? XL("SEGERA · ", "SOON · ") + XMonths(ShortWib(eventStart)).ToUpperInvariant()
            : active ? XL("LIVE · 2–31 DES 2026", "LIVE · 2–31 DEC 2026")
            : shopOpen ? XL("EVENT SELESAI · TOKO MASIH BUKA", "EVENT ENDED · SHOP STILL OPEN")
            : XL("EVENT SELESAI", "EVENT ENDED");
        var tag = new StackPanel { Orientation = Orientation.Horizontal };
        tag.Children.Add(dot);
        tag.Children.Add(new TextBlock { Text = pillText, FontFamily = XJakarta,
            FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Brushes.White });
        content.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255)), BorderThickness = new Thickness(1),
            Child = tag,
        });

        // "Island Christmas!" with a candy-style drop shadow
        var title = XText(XL("Natal di Pulau!", "Island Christmas!"), 64, "#FFFFFF", bold: true);
        title.Margin = new Thickness(0, 12, 0, 8);
        title.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = XColor("#5A0A28"), Direction = 270, ShadowDepth = 4, BlurRadius = 0, Opacity = 0.45,
        };
        content.Children.Add(title);
        var subtitle = XText(XL("Salju turun, camp berhias pohon Natal & manusia salju, dan hadiah login tiap hari. Kumpulkan Bintang Salju lalu tukar di Toko Natal.",
            "Snow is falling, camps are decorated with Christmas trees & snowmen, and there are login gifts every day. Collect Snow Stars and spend them in the Christmas Shop."), 15, wrap: true);
        subtitle.MaxWidth = 440;
        subtitle.HorizontalAlignment = HorizontalAlignment.Left;
        subtitle.LineHeight = 22;
        content.Children.Add(subtitle);
        if (eve)
        {
            var evePill = XPill(XL("MALAM NATAL · HADIAH MISI ★×2", "CHRISTMAS EVE · MISSION STARS ★×2"), "#BDE7FF", "#0D1E4A", 11.5,
                new Thickness(12, 6, 12, 6));
            evePill.HorizontalAlignment = HorizontalAlignment.Left; evePill.Margin = new Thickness(0, 10, 0, 0);
            content.Children.Add(evePill);
        }

        // The countdown row exists only when a target time was chosen above. Its three boxes hand
        // back their number text blocks through `out` parameters into the fields that
        // `TickChristmas` updates.
        if (_xmasCountdownAt is not null)
        {
            var cd = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            _xmasCountdownCaption = XText(_xmasCountdownLabel, 12.5, "#F3EDF8", bold: true);
            _xmasCountdownCaption.VerticalAlignment = VerticalAlignment.Center;
            _xmasCountdownCaption.Margin = new Thickness(0, 0, 10, 0);
            cd.Children.Add(_xmasCountdownCaption);
            cd.Children.Add(XCountBox(XL("hari", "days"), out _xmasDays));
            cd.Children.Add(XCountBox(XL("jam", "hours"), out _xmasHours));
            cd.Children.Add(XCountBox(XL("menit", "min"), out _xmasMins));
            content.Children.Add(cd);
        }

        var cta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        // The order matters here: set the tab, rebuild, then scroll. The scroll is deferred, so it
        // runs against the rebuilt layout rather than the old one.
        cta.Children.Add(XButton(XL("Lihat Toko Natal", "Open Christmas Shop") + "  ›", true, 17, new Thickness(24, 12, 24, 11), 16, true,
            () => { _christmasTab = 0; Render(); ScrollToShop(); }));
        var infoBtn = XButton(XL("Info event", "Event info") + "  ›", false, 17, new Thickness(22, 12, 22, 12), 16, true,
            () => { _christmasTab = 2; Render(); ScrollToShop(); });
        infoBtn.Margin = new Thickness(12, 0, 0, 0);
        cta.Children.Add(infoBtn);
        content.Children.Add(cta);
        grid.Children.Add(content);

        // Candy outer frame: magenta→berries→violet gradient, soft pink shadow below.
        var frame = new Border
        {
            CornerRadius = new CornerRadius(24), ClipToBounds = true, Child = grid,
            Background = XGradient(140, (XPink, 0), ("#C81E57", 0.4), ("#5B1A7A", 1)),
        };
        // The 5 padding lets the `XCandy` background show as a striped ring around the inner
        // frame. The outer radius of 28 is larger than the inner 24, so the two curves stay
        // roughly parallel.
        return new Border
        {
            CornerRadius = new CornerRadius(28), Padding = new Thickness(5),
            Background = XCandy(11),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = XColor("#F0365A"), BlurRadius = 40, ShadowDepth = 14, Direction = 270, Opacity = 0.35,
            },
            Child = frame,
        };
    }

    /// <summary>
    /// The scroll is queued at `Loaded` priority, so it runs after the pending layout of the
    /// re-rendered content. The offset 380 equals the hero's `MinHeight`.
    /// </summary>
    private void ScrollToShop() => Dispatcher.BeginInvoke(new Action(() => Scroller.ScrollToVerticalOffset(380)),
        System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// Returns one rounded countdown cell with a number above a unit label. The number block is
    /// also handed back to the caller through `out`.
    /// </summary>
    private static Border XCountBox(string unit, out TextBlock number)
    {
        // "--" is shown until the countdown tick writes a real value.
        number = XText("--", 24, "#FFFFFF", bold: true);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        var unitLabel = XText(unit, 11, "#EDE6F6");
        unitLabel.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border
        {
            MinWidth = 60, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 7, 8, 7),
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x38, 255, 255, 255)), BorderThickness = new Thickness(1),
            Child = Column(2, number, unitLabel),
        };
    }
}
