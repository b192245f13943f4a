/*
 * Shows the active character's clan, its faction and the daily faction buff, and lets a clan
 * leader pick a faction or switch the buff on. LoadAsync fetches the page JSON into _page, and
 * PostAsync sends a form and replaces _page with the reply. Render then rebuilds the whole view
 * from _page and _error, using Hero, BuffPanel and Rack. BuffPanel may set _countdown and
 * _countdownTo, which the one-second ticker reads in Tick, and reaching zero triggers a reload.
 * The ticker runs between Shown and Hidden, and AppState changes reload the page only while it is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

public sealed class ClanPage : LauncherPage
{
    // The four Durango factions: banner art name and accent colour.
    private static readonly Dictionary<int, (string Art, string Accent)> Factions = new()
    {
        [2] = ("company", "#6FA8F0"),
        [0] = ("forum", "#8FCB5A"),
        [1] = ("coalition", "#F0705F"),
        [3] = ("committee", "#A794F0"),
    };

    private readonly TextBlock _charName = new() { FontSize = 13, Foreground = Brush("TextMuted") };
    private readonly StackPanel _view = new();

    /// <summary>
    /// Latest JSON from the server, or null when nothing is loaded for the current character;
    /// _pageEntity records which entity it belongs to.
    /// </summary>
    private JObject _page;
    private string _pageEntity;
    /// <summary>
    /// Shown as a card above the content, so a failed reload can show its error over an older _page
    /// that is kept.
    /// </summary>
    private string _error;
    /// <summary>
    /// Set for the length of a post, so PostAsync ignores overlapping calls and the pick and buff
    /// buttons render disabled.
    /// </summary>
    private bool _busy;

    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Filled in by BuffPanel during Render and cleared at the start of each Render, so only the
    /// countdown in the current view is ticked.
    /// </summary>
    private TextBlock _countdown;
    private double _countdownTo;

    public ClanPage() : base("Clan")
    {
        HeaderAction(RefreshButton(LoadAsync));
        HeaderAction(_charName);

        Body.Children.Add(_view);
        _ticker.Tick += (_, _) => Tick();
        // An invisible page skips the reload here and catches up through Shown, which loads again.
        AppState.Changed += () => { if (IsVisible) LoadAsync(); };
    }

    public override void Shown(object arg)
    {
        // Rendering before the request shows any cached _page, or the loading placeholder, while
        // LoadAsync is still awaiting.
        Render();
        LoadAsync();
        _ticker.Start();
    }
    public override void Hidden() => _ticker.Stop();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var entity = AppState.ActiveCharacter?.EntityId;
        // Without a character there is nothing to fetch, so the page clears and shows only the
        // hint.
        if (string.IsNullOrEmpty(entity))
        {
            _page = null;
            _error = "Pilih karakter dulu di halaman Karakter.";
            Render();
            return;
        }
        // A different character drops the old clan data so it is never shown under the new name;
        // the same character keeps _page, so a refresh doesn't flash the placeholder.
        if (entity != _pageEntity) { _page = null; _pageEntity = entity; }
        var r = await Api.GetAsync($"/launcher/clan/faction?entity_id={Api.Enc(entity)}", true);
        // On failure _page is left untouched. 400 and 403 show the server's own error text, and
        // other failures are worded by AppState.LoadError.
        if (r.Ok && r.Json != null) { _page = r.Json; _error = null; }
        else if (r.Status is 400 or 403) _error = r.ErrorText("Gagal memuat clan.");
        else _error = AppState.LoadError(r, "clan");
        Render();
    }

    private async System.Threading.Tasks.Task PostAsync(string path, Dictionary<string, string> form, string done)
    {
        // A second post while one runs is dropped, and Render runs at once so the buttons switch
        // to their busy state before the request goes out.
        if (_busy) return;
        _busy = true; Render();
        // The finally block clears _busy and re-renders even if the post throws, so the buttons
        // can't stay disabled.
        try
        {
            var r = await Api.PostFormAsync(path, form, true);
            if (r.Ok && r.Json != null)
            {
                _page = r.Json; _error = null;
                // The "{reached}" placeholder takes the reply's integer "reached", or 0 when it is
                // absent; with reached 5 the buff message reads "…aktif. 5 member online
                // menerimanya.". Messages without the placeholder pass through unchanged.
                Toast(done.Replace("{reached}", ((int?)r.Json["reached"] ?? 0).ToString()));
            }
            else Toast(r.ErrorText("Permintaan gagal."), error: true);
        }
        finally { _busy = false; Render(); }
    }

    private void Render()
    {
        _view.Children.Clear();
        _countdown = null;
        _countdownTo = 0;
        // The server's character name wins, then the locally active character, then an empty
        // label.
        _charName.Text = (string)_page?["character"] ?? AppState.ActiveCharacter?.Name ?? "";

        if (_error != null)
            _view.Children.Add(Card(Text(_error, 14, "TextMuted", wrap: true)));
        // With no page, the placeholder appears only when there is no error, so an error card
        // never sits beside "Memuat clan…".
        if (_page == null)
        {
            if (_error == null) _view.Children.Add(Empty("Memuat clan…"));
            return;
        }

        var factions = (_page["factions"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        int buffMinutes = (int?)_page["buff_minutes"] ?? 30;
        var clan = _page["clan"] as JObject;
        // No clan means a read-only rack: all factions are shown and canPick is false.
        if (clan == null)
        {
            _view.Children.Add(Hero(null, null,
                Column(8, Text("Gabung atau buat clan di dalam game. Ketua clan memilih faksi di sini, dan semua member mendapat buff faksinya.", 14, "TextSoft", wrap: true))));
            _view.Children.Add(Section("BUFF FAKSI", $"Setiap faksi memberi buff {buffMinutes} menit, 1x per hari, untuk semua member clan."));
            _view.Children.Add(Rack(factions, null, canPick: false));
            return;
        }
        bool leader = (bool?)clan["is_leader"] ?? false;
        // Only a JSON integer counts as a chosen faction; null or any other token type means none
        // has been picked.
        int? faction = clan["faction"] is JValue v && v.Type == JTokenType.Integer ? (int)v : null;
        var current = factions.FirstOrDefault(f => (int?)f["id"] == faction);
        // Unix seconds, to compare with the server's buff_until, next_change_at and next_reset_at.
        // Missing timestamps default to 0, which is always in the past.
        double now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        double buffUntil = (double?)clan["buff_until"] ?? 0;
        bool running = buffUntil > now;
        bool usedToday = (bool?)clan["used_today"] ?? false;
        double nextChange = (double?)clan["next_change_at"] ?? 0;
        double nextReset = (double?)clan["next_reset_at"] ?? 0;
        int level = (int?)clan["level"] ?? 0;
        int minLevel = (int?)_page["min_clan_level"] ?? 0;
        // With min_clan_level absent, minLevel is 0 and every clan is unlocked.
        bool unlocked = level >= minLevel;

        _view.Children.Add(Hero(clan, faction, BuffPanel(leader, current, running, usedToday, buffUntil, nextReset, buffMinutes)));

        // The checks run in order: level lock, running buff, change cooldown, no faction yet, free
        // to change. A leader at Lv.3 with a minimum of 5 sees the level message even while a buff
        // runs.
        string hint = leader
            ? (!unlocked
                ? $"Clan minimal level {minLevel} untuk memilih faksi. Clan kamu sekarang Lv.{level}."
                : running ? "Faksi tidak bisa diganti selama buff aktif."
                : nextChange > now ? "Faksi bisa diganti lagi pada " + Fmt.WibShort(Fmt.FromUnix(nextChange)) + "."
                : faction == null ? "Pilih satu faksi untuk clan. Setelah memilih, faksi terkunci 7 hari."
                : "Faksi bisa diganti sekarang. Setelah diganti, terkunci lagi 7 hari.")
            : "Hanya ketua clan yang memilih faksi dan menyalakan buff. Buff berlaku untuk semua member.";
        _view.Children.Add(Section("FAKSI", hint));
        // These are the same conditions as the hint, plus !_busy, so non-leaders never get
        // clickable banners.
        _view.Children.Add(Rack(factions, faction, canPick: leader && unlocked && !running && nextChange <= now && !_busy));
    }

    // ---- hero ----------------------------------------------------------------

    private UIElement Hero(JObject clan, int? faction, UIElement below)
    {
        // The layers stack in one cell: wood planks, a darkening gradient, the text column and,
        // when a faction is known, the banner.
        var stage = new Grid { MinHeight = 250 };
        stage.Children.Add(new Border { Background = Planks(0.55) });
        // A horizontal gradient at angle 0, from alpha 242 on the left to 89 on the right, darkens
        // the side the text sits on.
        stage.Children.Add(new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(242, 0x0E, 0x0D, 0x0C),
                Color.FromArgb(89, 0x0E, 0x0D, 0x0C), 0)
        });

        var text = new StackPanel { Margin = new Thickness(30, 26, 20, 26), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "CLAN", Style = Res<Style>("Eyebrow"), Foreground = Brush("GoldLight") });
        text.Children.Add(Display(clan != null ? (string)clan["name"] ?? "" : "Belum punya clan", 40));

        if (clan != null)
        {
            var tags = new WrapPanel { Margin = new Thickness(0, 8, 0, 14) };
            bool leader = (bool?)clan["is_leader"] ?? false;
            tags.Children.Add(Spaced(Tag(leader ? "KETUA CLAN" : "MEMBER",
                leader ? "#F2B630" : "#3A3530", leader ? "#1A1917" : "#E8DFC9")));
            // The level tag appears only when the clan JSON has a level field.
            if (clan["level"] != null) tags.Children.Add(Spaced(Tag($"LV.{(int?)clan["level"] ?? 0}", "#3A3530", "#E8DFC9")));
            tags.Children.Add(Spaced(Tag($"{(int?)clan["members"] ?? 0} MEMBER", "#3A3530", "#E8DFC9")));
            // The name comes from the server's factions array, not the local map; with no match
            // there is no faction tag.
            var name = FactionName(faction);
            if (name != null) tags.Children.Add(Spaced(Tag(name.ToUpperInvariant(), Accent(faction), "#14120F")));
            text.Children.Add(tags);
        }
        else text.Children.Add(new Border { Height = 10 });

        text.Children.Add(below);
        stage.Children.Add(text);

        // A banner shows only for ids in Factions. The text's right margin widens to 200 so the
        // text doesn't run under the banner.
        if (faction is int f && Factions.ContainsKey(f))
        {
            var banner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 34, 0),
            };
            banner.Children.Add(new Border { Height = 18, Width = 150, Background = Beam() });
            banner.Children.Add(Banner(f, width: 128, height: 236, dim: false));
            stage.Children.Add(banner);
            text.Margin = new Thickness(30, 26, 200, 26);
        }

        return Framed(stage);
    }

    private UIElement BuffPanel(bool leader, JObject faction, bool running, bool usedToday,
        double buffUntil, double nextReset, int minutes)
    {
        var box = new StackPanel();
        // The branches are checked in order: running buff, no faction, used today, leader, then a
        // plain member waiting. A running buff wins, with a countdown to its end.
        if (running)
        {
            _countdownTo = buffUntil;
            // Starts empty; Tick fills it within a second.
            _countdown = Display("", 34, "GoldLight");
            box.Children.Add(Text("BUFF " + ((string)faction?["name"] ?? "").ToUpperInvariant() + " AKTIF · SISA", 12, "TextMuted", true));
            box.Children.Add(_countdown);
            var lines = BuffLines(faction, 13.5, center: false);
            lines.Margin = new Thickness(0, 6, 0, 0);
            box.Children.Add(lines);
        }
        else if (faction == null)
        {
            // Reads the level from _page directly; Render has already confirmed that the clan
            // object exists.
            int level = (int?)_page?["clan"]?["level"] ?? 0;
            int minLevel = (int?)_page?["min_clan_level"] ?? 0;
            var gate = level < minLevel
                ? $"Faksi terbuka saat clan mencapai Lv.{minLevel} (sekarang Lv.{level}). Naikkan level clan lewat aktivitas member."
                : leader ? "Pilih faksi clan di rak bendera di bawah." : "Ketua clan belum memilih faksi.";
            box.Children.Add(Text(gate, 14, "TextSoft", wrap: true));
        }
        else if (usedToday)
        {
            // This counts down to the daily reset rather than to the buff's end.
            _countdownTo = nextReset;
            _countdown = Display("", 26, "Cream");
            box.Children.Add(Text("BUFF HARI INI SUDAH DIPAKAI · BISA LAGI DALAM", 12, "TextMuted", true));
            box.Children.Add(_countdown);
        }
        else if (leader)
        {
            string name = (string)faction["name"] ?? "";
            // Nothing is posted until the confirmation is accepted. The entity id is read when
            // that callback runs, not when the button was rendered.
            var btn = Button(_busy ? "MEMPROSES…" : "AKTIFKAN BUFF FAKSI", "GoldButton",
                (_, _) => Main.Confirm("Aktifkan buff faksi?",
                    $"Buff {name} aktif {minutes} menit untuk semua member clan yang online, juga member yang login selama itu. Hanya bisa 1x per hari (reset 00:00 WIB).",
                    "Aktifkan", () => PostAsync("/launcher/clan/faction/buff", new()
                    {
                        ["entity_id"] = AppState.ActiveCharacter?.EntityId ?? "",
                    }, "Buff " + name + " aktif. {reached} member online menerimanya.")));
            btn.Height = 48; btn.Padding = new Thickness(26, 0, 26, 0);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.IsEnabled = !_busy;
            box.Children.Add(btn);
            var note = Text($"{minutes} menit untuk semua member · 1x per hari", 12, "TextMuted");
            note.Margin = new Thickness(0, 8, 0, 0);
            box.Children.Add(note);
        }
        else box.Children.Add(Text("Buff hari ini belum dinyalakan. Hanya ketua clan yang bisa mengaktifkan.", 14, "TextSoft", wrap: true));
        return box;
    }

    // ---- standing rack ---------------------------------------------------------

    private UIElement Rack(List<JObject> factions, int? current, bool canPick)
    {
        // One equal-width column per faction, in the server's order.
        var shelf = new Grid { Margin = new Thickness(18, 0, 18, 22) };
        int col = 0;
        foreach (var f in factions)
        {
            shelf.ColumnDefinitions.Add(new ColumnDefinition());
            var slot = RackSlot(f, current, canPick);
            Grid.SetColumn(slot, col++);
            shelf.Children.Add(slot);
        }

        var body = new StackPanel();
        body.Children.Add(new Border { Height = 22, Background = Beam(), Effect = Shadow(10, 0.6) });
        body.Children.Add(shelf);

        var stand = new Grid();
        stand.Children.Add(new Border { Background = Planks(0.45) });
        // A vertical gradient at angle 90, light at the top and heavy at the bottom, shades the
        // stand.
        stand.Children.Add(new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(51, 0x0E, 0x0D, 0x0C),
                Color.FromArgb(230, 0x0E, 0x0D, 0x0C), 90)
        });
        stand.Children.Add(body);
        return Framed(stand);
    }

    private UIElement RackSlot(JObject f, int? current, bool canPick)
    {
        // A missing id becomes -1, which has no entry in Factions, so the slot gets no art and the
        // fallback accent.
        int id = (int?)f["id"] ?? -1;
        string name = (string)f["name"] ?? "";
        bool chosen = current == id;
        // Slots are dimmed only when some faction is chosen and this slot isn't it; with no
        // faction every slot is at full opacity.
        bool dim = current != null && !chosen;

        var slot = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };

        var stamp = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        var poster = Banner(id, width: 150, height: 270, dim: dim);
        stamp.Children.Add(poster);
        // The chosen faction gets the stamp and is never clickable, even when canPick is true.
        if (chosen)
        {
            var ok = new Image
            {
                Source = Asset("durango/stamp_ok.png"), Width = 62, Height = 60,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -10, 18),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-12),
                Effect = Shadow(6, 0.7),
            };
            stamp.Children.Add(ok);
        }
        else if (canPick)
        {
            poster.Cursor = Cursors.Hand;
            poster.MouseEnter += (_, _) => poster.Opacity = 1;
            // Restores the dimmed 0.55 that Banner applied, so hovering only lifts the banner
            // temporarily.
            poster.MouseLeave += (_, _) => poster.Opacity = dim ? 0.55 : 1;
            // A click on the banner and the PILIH button both go through Pick, which asks for
            // confirmation first.
            poster.MouseLeftButtonUp += (_, _) => Pick(id, name);
        }
        slot.Children.Add(stamp);

        var label = Display(name.ToUpperInvariant(), 17, chosen ? "Cream" : "TextSoft");
        // The label always takes the faction's accent colour.
        label.Foreground = Hex(Accent(id));
        label.Opacity = dim ? 0.75 : 1;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.TextAlignment = TextAlignment.Center;
        label.Margin = new Thickness(0, 12, 0, 4);
        slot.Children.Add(label);

        var lines = BuffLines(f, 13, center: true);
        lines.HorizontalAlignment = HorizontalAlignment.Center;
        lines.Opacity = dim ? 0.7 : 1;
        slot.Children.Add(lines);

        if (chosen)
        {
            var badge = Tag("FAKSI CLAN", Accent(id), "#14120F", 12.5);
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            badge.Margin = new Thickness(0, 10, 0, 0);
            slot.Children.Add(badge);
        }
        else if (canPick)
        {
            var pick = Button("PILIH", "GhostButton", (_, _) => Pick(id, name));
            pick.Height = 36; pick.MinWidth = 110;
            pick.HorizontalAlignment = HorizontalAlignment.Center;
            pick.Margin = new Thickness(0, 10, 0, 0);
            slot.Children.Add(pick);
        }
        return slot;
    }

    private void Pick(int id, string name)
    {
        // On confirmation this posts the faction id as a decimal string, and the server's reply
        // becomes the new _page.
        Main.Confirm("Pilih " + name + "?",
            "Faksi ini jadi faksi clan dan akan dipakai untuk raid. Setelah memilih, faksi baru bisa diganti lagi 7 hari kemudian.",
            "Pilih", () => PostAsync("/launcher/clan/faction", new()
            {
                ["entity_id"] = AppState.ActiveCharacter?.EntityId ?? "",
                ["faction"] = id.ToString(),
            }, "Faksi clan sekarang " + name + "."));
    }

    // ---- helpers ---------------------------------------------------------------

    private static FrameworkElement Banner(int id, double width, double height, bool dim)
    {
        // For an unknown id the Source stays null, leaving an empty image that still holds the
        // slot's size.
        return new Image
        {
            Source = Factions.TryGetValue(id, out var f) ? Asset("durango/faction/banner_" + f.Art + ".jpg") : null,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            Opacity = dim ? 0.55 : 1,
            Effect = Shadow(18, 0.75),
        };
    }

    /// <summary>
    /// Centred lines have no bullet, while left-aligned lines get "• ". A null faction or missing
    /// buffs gives an empty panel, and null entries become empty lines.
    /// </summary>
    private static StackPanel BuffLines(JObject faction, double size, bool center = true)
    {
        var box = new StackPanel
        {
            HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        var buffs = faction?["buffs"] as JArray ?? new JArray();
        foreach (var line in buffs.Select(b => (string)b ?? ""))
        {
            var t = Text(center ? line : "• " + line, size, "Cream", wrap: true);
            t.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
            t.HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            box.Children.Add(t);
        }
        return box;
    }

    private static UIElement Section(string label, string hint)
    {
        var box = new StackPanel { Margin = new Thickness(0, 24, 0, 10) };
        var strip = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        strip.Children.Add(new Border { Background = Brush("IconBg"), OpacityMask = Brush("BrushBarMask") });
        strip.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Res<FontFamily>("DisplayFont"),
            FontSize = 16,
            Foreground = Brush("Cream"),
            Margin = new Thickness(14, 4, 26, 4),
        });
        box.Children.Add(strip);
        var text = Text(hint, 13, "TextMuted", wrap: true);
        text.Margin = new Thickness(4, 8, 0, 0);
        box.Children.Add(text);
        return box;
    }

    private static Border Framed(UIElement content) => new()
    {
        BorderBrush = Hex("#3A2F24"),
        BorderThickness = new Thickness(2),
        Background = Hex("#141210"),
        Child = content,
        ClipToBounds = true,
    };

    /// <summary>
    /// The absolute 100×270 viewport repeats the plank image at a fixed pixel size, whatever size
    /// the element is.
    /// </summary>
    private static Brush Planks(double opacity) => new ImageBrush(Asset("durango/faction/wood_plank.jpg"))
    {
        TileMode = TileMode.Tile,
        Viewport = new Rect(0, 0, 100, 270),
        ViewportUnits = BrushMappingMode.Absolute,
        Stretch = Stretch.Fill,
        Opacity = opacity,
    };

    private static Brush Beam() => new ImageBrush(Asset("durango/faction/rack_beam.jpg"))
    {
        TileMode = TileMode.Tile,
        Viewport = new Rect(0, 0, 66, 22),
        ViewportUnits = BrushMappingMode.Absolute,
        Stretch = Stretch.Fill,
    };

    /// <summary>
    /// Direction 270 with depth 4 casts the shadow straight downward.
    /// </summary>
    private static DropShadowEffect Shadow(double blur, double opacity) => new()
    {
        BlurRadius = blur,
        ShadowDepth = 4,
        Direction = 270,
        Opacity = opacity,
        Color = System.Windows.Media.Colors.Black,
    };

    /// <summary>
    /// A null id or one not in Factions falls back to "#E8DFC9".
    /// </summary>
    private static string Accent(int? id) => id is int v && Factions.TryGetValue(v, out var f) ? f.Accent : "#E8DFC9";

    private string FactionName(int? id)
    {
        var list = _page?["factions"] as JArray;
        return list?.OfType<JObject>().FirstOrDefault(f => (int?)f["id"] == id)?["name"]?.ToString();
    }

    private void Tick()
    {
        // Does nothing when no countdown is on screen or the target is 0.
        if (_countdown == null || _countdownTo <= 0) return;
        double left = _countdownTo - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Zeroing the target makes the reload fire only once; the reply then replaces the expired
        // countdown with the server's new state.
        if (left <= 0) { _countdownTo = 0; LoadAsync(); return; }
        _countdown.Text = Fmt.Countdown(TimeSpan.FromSeconds(left));
    }

    /// <summary>
    /// Changes the margin of the element passed in and returns that same element, so it can wrap a
    /// call inline.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement e) { e.Margin = new Thickness(0, 0, 6, 4); return e; }
}
