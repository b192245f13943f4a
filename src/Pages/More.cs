/*
 * Builds the extra-features tab: a section label, a three-column row holding two clickable feature
 * cards and a dashed placeholder, then a note card. The paint card runs OpenPaintAsync, which asks
 * the API for a ticket URL, checks it and opens it in the browser. The redeem card navigates to
 * "donate". OpenPaintAsync shares the _busy flag and the _paintAction label with the constructor,
 * using them to block repeat clicks and to show progress on the card.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SolviLin.Launcher.Services;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Tab Lainnya berisi fitur tambahan. Lukis Papan membuka halaman lukis
/// di browser; Redeem Kode mengarah ke halaman donasi.
/// </summary>
public sealed class MorePage : LauncherPage
{
    private bool _busy;
    /// <summary>
    /// Kept as a field so OpenPaintAsync can swap the card's action text to a progress label and
    /// back.
    /// </summary>
    private readonly TextBlock _paintAction;

    public MorePage() : base("Lainnya")
    {
        TextBlock featureLabel = SectionLabel("FITUR");
        featureLabel.Margin = new Thickness(2, 0, 0, 8);
        Body.Children.Add(featureLabel);

        Grid grid = new();
        // For i from 0 to 4, odd indices 1 and 3 become fixed 14-wide gutters, and 0, 2 and 4
        // split the remaining width equally for the paint, redeem and placeholder cells.
        for (int i = 0; i < 5; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i % 2 == 1 ? new GridLength(14) : new GridLength(1, GridUnitType.Star)
            });
        _paintAction = Display("BUKA DI BROWSER  ›", 13, "GoldLight");
        // The task from OpenPaintAsync is discarded so the click handler stays synchronous; the
        // method itself reports each outcome through toasts.
        Border paint = Feature("\uE790", "Lukis Papan",
            "Lukis papan milikmu di game: upload gambar atau gambar pixel, lalu terapkan.",
            _paintAction, () => _ = OpenPaintAsync(), highlight: true, tag: "BARU");
        Border redeem = Feature("\uE8EC", "Redeem Kode", "Tukar kode donasi atau event. Hadiah dikirim ke kotak surat game.",
            Display("BUKA  ›", 13, "GoldLight"), () => Main.Navigate("donate"));
        Grid soon = Soon();
        Grid.SetColumn(paint, 0);
        Grid.SetColumn(redeem, 2);
        Grid.SetColumn(soon, 4);
        grid.Children.Add(paint);
        grid.Children.Add(redeem);
        grid.Children.Add(soon);
        Body.Children.Add(grid);

        TextBlock noteText = Text("Lukis Papan hanya untuk papan milik karaktermu, di pulau yang sedang aktif. Halaman lukis terbuka di browser dan berlaku 10 menit.",
            12.5, "TextSoft", wrap: true);
        TextBlock clock = Icon("\uE946", 16, "Teal");
        clock.Margin = new Thickness(0, 0, 12, 0);
        DockPanel note = new();
        DockPanel.SetDock(clock, Dock.Left);
        note.Children.Add(clock);
        note.Children.Add(noteText);
        Body.Children.Add(SectionLabel("CATATAN"));
        Body.Children.Add(Card(note, padding: new Thickness(18, 14, 18, 14)));
    }

    /// <summary>
    /// The dashed variant drops the icon background and adds a one-pixel LineHi border; only the
    /// placeholder tile uses it.
    /// </summary>
    private static Border IconTile(string glyph, string color, bool dashed = false)
    {
        Border tile = new()
        {
            Width = 46,
            Height = 46,
            Background = dashed ? Brushes.Transparent : Brush("IconBg"),
            CornerRadius = new CornerRadius(3),
            Child = Icon(glyph, 20, color),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        ((TextBlock)tile.Child).HorizontalAlignment = HorizontalAlignment.Center;
        if (dashed)
        {
            tile.BorderBrush = Brush("LineHi");
            tile.BorderThickness = new Thickness(1);
        }
        return tile;
    }

    /// <summary>
    /// The top row has the icon on the left and an optional badge on the right, followed by the
    /// heading and body text. The action is added last, so it fills the remaining height, and the
    /// whole card reacts to both mouse and keyboard.
    /// </summary>
    private static Border Feature(string glyph, string title, string text, UIElement action, Action onClick,
        bool highlight = false, string? tag = null)
    {
        DockPanel content = new() { LastChildFill = false };
        Border icon = IconTile(glyph, highlight ? "Gold" : "TextMuted");
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        if (tag is not null)
        {
            Border badge = Controls.Ui.Tag(tag, "#F2B630", "#1A1917", 12.5);
            DockPanel.SetDock(badge, Dock.Right);
            content.Children.Add(badge);
        }

        TextBlock body = Text(text, 12.5, "TextMuted", wrap: true);
        body.LineHeight = 18;

        DockPanel detail = new() { LastChildFill = true };
        DockPanel.SetDock(content, Dock.Top);
        detail.Children.Add(content);

        TextBlock heading = Display(title.ToUpperInvariant(), 19, "Cream");
        heading.Margin = new Thickness(0, 12, 0, 5);
        DockPanel.SetDock(heading, Dock.Top);
        detail.Children.Add(heading);

        DockPanel.SetDock(body, Dock.Top);
        detail.Children.Add(body);

        // Bottom alignment inside that filled last slot pins the action to the card's foot
        // whatever the text length; MinHeight keeps neighbouring cards level.
        if (action is FrameworkElement actionElement)
        {
            actionElement.Margin = new Thickness(0, 14, 0, 0);
            actionElement.VerticalAlignment = VerticalAlignment.Bottom;
        }
        detail.Children.Add(action);

        Border card = Card(detail, highlight);
        card.MinHeight = 190;
        card.Cursor = Cursors.Hand;
        card.Focusable = true;
        card.FocusVisualStyle = Res<Style>("FocusRing");
        AutomationProperties.SetName(card, title);
        // The card's starting border and background are captured so MouseLeave restores exactly
        // those, including the highlighted look Card applies when highlight is true.
        Brush rest = card.BorderBrush;
        Brush restBg = card.Background;
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = Hex("#73FFCF5C");
            card.Background = Brush("SurfaceHi");
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = rest;
            card.Background = restBg;
        };
        card.MouseLeftButtonUp += (_, _) => onClick();
        card.KeyDown += (_, e) =>
        {
            // Enter and Space trigger the same action as a click; Focusable lets the card be
            // reached with Tab. The event is marked handled so the key is not processed further.
            if (e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                onClick();
            }
        };
        return card;
    }

    /// <summary>
    /// The placeholder is not clickable. The dashed Rectangle (dash pattern 4, 3) is added before
    /// the StackPanel in the same Grid cell, so it draws an outline behind the content.
    /// </summary>
    private static Grid Soon()
    {
        TextBlock heading = Display("SEGERA HADIR", 19, "TextMuted");
        heading.Margin = new Thickness(0, 12, 0, 5);
        StackPanel body = new() { Margin = new Thickness(18) };
        body.Children.Add(IconTile("\uE710", "TextDim", dashed: true));
        body.Children.Add(heading);
        body.Children.Add(Text("Fitur berikutnya muncul di sini.", 12.5, "TextDim", wrap: true));
        Grid grid = new() { MinHeight = 190 };
        grid.Children.Add(new Rectangle
        {
            RadiusX = 4,
            RadiusY = 4,
            Stroke = Brush("LineHi"),
            StrokeThickness = 1,
            StrokeDashArray = [4, 3],
            SnapsToDevicePixels = true,
        });
        grid.Children.Add(body);
        return grid;
    }

    private async Task OpenPaintAsync()
    {
        // Drops clicks that arrive while a request is still pending.
        if (_busy) return;
        // The sign-in check happens before any network call or busy state, so a signed-out click
        // only shows a toast.
        if (!AppState.SignedIn) { Toast("Masuk dulu dengan email akunmu untuk Lukis Papan.", true); return; }
        _busy = true;
        _paintAction.Text = "MEMBUKA…";
        try
        {
            var reply = await Api.PostFormAsync("/launcher/boards/ticket", new Dictionary<string, string>(), true);
            // The order matters: a 401 is reported first, then a reply with no JSON body, and only
            // then a non-Ok reply or missing url, which uses the server's error text with a
            // fallback.
            if (reply.Status == 401) { Toast("Sesi login sudah habis. Keluar lalu masuk lagi.", true); return; }
            if (reply.Json is null) { Toast("Lukis Papan belum aktif. Tunggu info di Berita.", true); return; }
            string url = (string?)reply.Json?["url"] ?? "";
            if (!reply.Ok || string.IsNullOrEmpty(url)) { Toast(reply.ErrorText("Gagal membuka Lukis Papan. Coba lagi sebentar."), true); return; }
            if (url.StartsWith('/')) url = Api.Url(url);
            if (!url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                Toast("Alamat halaman lukis tidak aman, dibatalkan.", true);
                return;
            }
            OpenUrl(url);
            Toast("Halaman Lukis Papan dibuka di browser.");
        }
        finally
        {
            // The finally block runs after every early return as well, so the busy flag and the
            // card label are reset after every attempt.
            _busy = false;
            _paintAction.Text = "BUKA DI BROWSER  ›";
        }
    }
}
