/*
 * Renders two event screens of the events page from server JSON: the Alpha Elite island list with
 * per-island respawn reminders, and the fishing festival shop. RenderElite reads the cached _elite
 * object, builds one card per island, and registers each respawn clock in _countdowns. Tick then
 * rewrites those clocks and, once a respawn time has passed, asks for fresh elite data at most
 * once every 15 seconds. LoadFishingAsync stores either the JSON or an error message, and
 * RenderFishing draws the balance card and then one sub-view chosen by _fishingTab. Tab pills
 * store the chosen index and call Render to rebuild the view from cached state.
 */
using SolviLin.Launcher.Services;
using SolviLin.Launcher.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Windows.Automation;

namespace SolviLin.Launcher.Pages;

public sealed partial class EventsPage : LauncherPage
{
    /// <summary>
    /// Draws the tab strip first, then either hands off to the damage or drop renderer or builds
    /// the island grid; with no elite data yet it shows a placeholder and returns before Tick runs.
    /// </summary>
    void RenderElite()
    {
        Back("Alpha Elite");
        var tabs = Pills("elitetab", new[] { "Pulau & Jadwal", "Peringkat Damage", "Drop Alpha" }, _eliteTab, i =>
        {
            _eliteTab = i;
            // The loads are started without awaiting, so Render runs at once with whatever is
            // cached and the tab switches immediately.
            if (i == 1) _ = LoadKillsAsync();
            if (i == 2) _ = LoadDropsAsync();
            Render();
        }).Item1;
        tabs.Margin = new Thickness(0, 4, 0, 4);
        _view.Children.Add(tabs);
        // Returning here keeps the island grid and reminder hint off the other two tabs.
        if (_eliteTab == 1) { RenderEliteKills(); return; }
        if (_eliteTab == 2) { RenderEliteDrops(); return; }
        _view.Children.Add(Ui.Text("Klik lonceng untuk dapat notifikasi saat Alpha di pulau itu muncul lagi.", 13, "TextMuted", false, true));

        if (_elite == null)
        {
            _view.Children.Add(Ui.Empty("Memuat Alpha Elite…"));
            return;
        }
        // Server rates are fractions and are shown as percentages, with defaults when a key is
        // missing: no rein_chance gives 0.025 * 100 = 2.5, and no rein_min_share gives
        // Math.Round(5.0) = 5; share thresholds are rounded to whole numbers while chances keep
        // one decimal through the "0.#" format below.
        var reinChance = ((double?)_elite["rein_chance"] ?? 0.025) * 100;
        var minShare = Math.Round(((double?)_elite["rein_min_share"] ?? 0.05) * 100);
        var lowShareChance = ((double?)_elite["rein_low_share_chance"] ?? 0.02) * 100;
        var lowShare = Math.Round(((double?)_elite["rein_low_share"] ?? 0.02) * 100);

        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(-6, 12, -6, 0) };
        // A missing or non-array "islands" value yields an empty grid, and any entry that is not
        // an object is skipped by OfType.
        foreach (var island in (_elite["islands"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A missing id becomes the empty string and is still used as the follow key for the
            // bell.
            var id = (string?)island["id"] ?? "";
            var alive = (bool?)island["alive"] == true;
            var boss = PrettyAnimal((string?)island["boss"]) + " Alpha";

            // lonceng pengingat: tiap pulau punya pengingatnya sendiri
            var followed = Notifier.FollowsElite(id);
            var bell = new Button
            {
                Style = Ui.Res<Style>("IconButton"),
                Content = "\uEA8F", Width = 42, Height = 42,
                Background = followed ? Ui.Hex("#2EF2B630") : Ui.Brush("Field"),
                BorderBrush = followed ? Ui.Brush("Gold") : Ui.Brush("LineHi"),
                Foreground = followed ? Ui.Brush("GoldLight") : Ui.Brush("TextDim"),
                ToolTip = followed ? "Matikan pengingat" : "Ingatkan saat muncul lagi"
            };
            bell.Click += (_, _) =>
            {
                // The toggle reads the notifier's current state instead of the render-time
                // followed value, so it flips whatever is stored now.
                var on = !Notifier.FollowsElite(id);
                Notifier.SetEliteFollow(id, on);
                // Turning one island on also switches on the "elite" notification toggle; turning
                // it off leaves that toggle as it is.
                if (on) Notifier.SetEnabled("elite", true);   // toggle induknya ikut menyala
                ArmFollowed();
                Toast(on ? $"Kamu akan diberi tahu saat {boss} muncul lagi." : $"Notifikasi {boss} dimatikan.", false);
                // Re-rendering redraws the bell with its new colours and tooltip.
                Render();
            };

            // judul + lonceng di satu baris
            var header = new DockPanel();
            // The bell is docked right and added before the title column, so the last child, the
            // title, fills the remaining width.
            DockPanel.SetDock(bell, Dock.Right);
            header.Children.Add(bell);
            // Missing level shows 0 and missing support_count shows 4.
            header.Children.Add(Ui.Column(2,
                Ui.Display(boss, 17, "Cream"),
                Ui.Text($"{(string?)island["name"]} · Lv.{(int?)island["level"] ?? 0} · + {(int?)island["support_count"] ?? 4} {PrettyAnimal((string?)island["support"]).ToLowerInvariant()}",
                        12, "TextMuted", false, true)));

            // status: hidup atau hitung mundur ke Alpha berikutnya
            var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            if (alive)
            {
                var players = (int?)island["players"] ?? 0;
                status.Children.Add(Ui.Pill("ALPHA HIDUP", "#24E3604E", "#E3604E", 12.5));
                status.Children.Add(Ui.Text(players <= 0 ? "  belum ada pemburu" : $"  {players} pemain di pulau", 12.5, "TextSoft", false, false));
            }
            else
            {
                // respawn_at is in Unix seconds and is turned into milliseconds plus _skewMs; for
                // example respawn_at 100.5 with a skew of 0 gives 100500 ms.
                var ms = ((double?)island["respawn_at"] ?? 0) * 1000 + _skewMs;
                var clock = Ui.Display("", 18, "GoldLight");
                clock.Margin = new Thickness(10, 0, 0, 0);
                // The clock starts blank; Tick fills its text from the stored absolute target
                // time.
                _countdowns.Add((clock, ms));
                status.Children.Add(Ui.Pill("MUNCUL LAGI", "#34302B", "#D8CFBF", 12.5));
                status.Children.Add(clock);
                // The cast to long drops any fractional millisecond before the time is converted
                // and printed as HH:mm.
                status.Children.Add(Ui.Text("  · " + Fmt.ToWib(DateTimeOffset.FromUnixTimeMilliseconds((long)ms)).ToString("HH:mm") + " WIB", 12, "TextDim", false, false));
            }

            var body = Ui.Column(0, header, status);
            // Only islands with a non-empty "rein" value get the drop line, and every such line
            // uses the same page-wide rates computed above.
            if (!string.IsNullOrEmpty((string?)island["rein"]))
            {
                var rein = Ui.Text(
                    $"Drop reins per akun: {reinChance.ToString("0.#", Fmt.Id)}% (min. {minShare:0}% damage), {lowShareChance.ToString("0.#", Fmt.Id)}% (min. {lowShare:0}% damage)",
                    12, "TextDim", false, true);
                rein.Margin = new Thickness(0, 10, 0, 0);
                body.Children.Add(rein);
            }
            var cell = Ui.Card(body, alive);
            cell.Margin = new Thickness(6);
            grid.Children.Add(cell);
        }
        _view.Children.Add(grid);
        // Calling Tick here gives the new clocks their text at once instead of leaving them blank
        // until the next tick.
        Tick();
    }

    /// <summary>
    /// The christmas check runs first; everything after it applies only while the elite screen is
    /// open.
    /// </summary>
    void Tick()
    {
        if (_open == "christmas") TickChristmas();
        if (_open != "elite") return;
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var hit = false;
        foreach (var (el, ms) in _countdowns)
        {
            // Remaining time is printed with total hours, so it can go past 24: 93,723,000 ms left
            // shows as 26:02:03.
            var left = ms - now;
            // A passed respawn time shows a fixed label and flags that the data is stale.
            if (left <= 0) { el.Text = "sebentar lagi"; hit = true; continue; }
            var t = TimeSpan.FromMilliseconds(left);
            el.Text = $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
        }
        // respawn sudah lewat tapi server belum ngirim update: minta ulang paling cepat 15 detik sekali
        if (hit && DateTime.UtcNow - _eliteReload > TimeSpan.FromSeconds(15))
        {
            // The timestamp is stored before the load starts, so ticks within the next 15 seconds
            // skip the request even while it is still running.
            _eliteReload = DateTime.UtcNow;
            LoadEliteAsync(true, true);
        }
    }

    // ---------------- Event: Festival Pancing ----------------

    async Task LoadFishingAsync()
    {
        var r = await Api.GetAsync("/launcher/fishing", true);
        // Success needs both Ok and a JSON body; clearing the error stops an old message from
        // lingering. On failure _fishing keeps its previous value, and since RenderFishing shows
        // the error only when _fishing is null, older data stays on screen.
        if (r.Ok && r.Json != null) { _fishing = r.Json; _fishingError = null; }
        else
        {
            // Status 0 is treated as no connection; unlisted codes use the response's own error
            // text, with a fallback that includes the status code.
            _fishingError = r.Status switch
            {
                401 => "Sesi login habis. Keluar lalu masuk lagi.",
                404 => "Toko Pancing belum aktif di server. Coba lagi nanti.",
                0 => "Tidak bisa terhubung ke server.",
                _ => r.ErrorText($"Toko Pancing belum bisa dibuka ({r.Status})."),
            };
        }
        // The load can finish after the user has left, so the page is redrawn only if the fishing
        // screen is still open.
        if (_open == "fishing") Render();
    }

    /// <summary>Kartu bernuansa laut untuk Toko Pancing.</summary>
    static Border SeaCardBox(UIElement child, Thickness? padding = null, bool glow = false)
    {
        var card = Ui.Card(child, false, padding);
        // glow swaps in a brighter background and border; otherwise the shared sea colours are
        // used.
        card.Background = Ui.Hex(glow ? "#F2173149" : SeaCard);
        card.BorderBrush = Ui.Hex(glow ? "#663FA9E0" : SeaLine);
        return card;
    }

    /// <summary>Slot item dengan bulatan air dan gambar benda di atasnya.</summary>
    static Grid SeaSlot(string code, double size, double iconSize, bool dim = false)
    {
        var slot = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // The Grid stacks both children in one cell: a masked backing shape, then the item image
        // loaded by item code; dim darkens the shape and fades the image to 0.45.
        slot.Children.Add(new Border { Background = Ui.Hex(dim ? "#16222C" : "#1B3A55"), OpacityMask = Ui.Brush("InkSplotchMask") });
        slot.Children.Add(new Image
        {
            Source = Ui.Asset("durango/items/" + code + ".png"), Width = iconSize, Height = iconSize,
            Stretch = Stretch.Uniform, Opacity = dim ? 0.45 : 1.0
        });
        return slot;
    }

    static TextBlock SeaText(string text, double size, string hex, bool bold = false)
    {
        var t = Ui.Text(text, size, "Text", bold, true);
        // Text is built with the standard brush name and then recoloured with the given hex value.
        t.Foreground = Ui.Hex(hex);
        return t;
    }

    void RenderFishing()
    {
        Back(_openItem?.Title ?? "Festival Pancing");
        var page = new StackPanel();
        _view.Children.Add(new Border
        {
            Background = Ui.Hex(SeaBg), BorderBrush = Ui.Hex(SeaLine), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(20), Child = page
        });

        if (_fishing == null)
        {
            // Before any data arrives the box shows the error if there is one, otherwise a loading
            // line.
            page.Children.Add(_fishingError != null ? SeaText(_fishingError, 13.5, SeaLight) : SeaText("Memuat Toko Pancing…", 13.5, SeaLight));
            return;
        }
        var root = _fishing;
        var balance = (long?)root["balance"] ?? 0L;
        var open = (bool?)root["shop_open"] == true;
        var active = (bool?)root["event_active"] == true;
        var today = (int?)root["today"] ?? 0;
        var cap = (int?)root["daily_cap"] ?? 10;

        // Kartu utama: saldo poin sisik.
        var balText = Ui.Display(Fmt.Num(balance), 44, "Cream");
        balText.Foreground = Ui.Hex(SeaAccent);
        // Picks one of four lines: running event with its end; event over but shop open with the
        // shop's end; not open and event_start parses to a future time with the start; otherwise
        // closed.
        var window = !active
            ? (open ? $"Event selesai · toko buka s.d. {ShortWib((string?)root["shop_end"])}"
                : Fmt.ParseWib((string?)root["event_start"], false) is { } st && st > DateTimeOffset.UtcNow
                    ? $"Mulai {ShortWib((string?)root["event_start"])}" : "Event dan toko sudah tutup")
            : $"Event berlangsung s.d. {ShortWib((string?)root["event_end"])}";
        var balInfo = Ui.Column(0,
            new TextBlock { Text = "POIN SISIK", Style = Ui.Res<Style>("Eyebrow"), Foreground = Ui.Hex(SeaLight) },
            balText,
            SeaText($"Total didapat {Fmt.Num((long?)root["lifetime"] ?? 0)} · {window}", 13, SeaLight));
        balInfo.Margin = new Thickness(16, 0, 0, 0);
        // Maximum is at least 1 so a cap of 0 still gives a valid bar, and Value is clamped to the
        // cap, so today 12 with cap 10 fills the bar while the text reads "12 / 10".
        var dayBar = new ProgressBar
        {
            Maximum = Math.Max(1, cap), Value = Math.Min(today, cap), Height = 8, Width = 200,
            Background = Ui.Hex(SeaLine), Foreground = Ui.Hex(SeaAccent)
        };
        var dayInfo = Ui.Column(4, SeaText("POIN TANGKAPAN HARI INI", 11.5, SeaLight, true),
            SeaText($"{today} / {cap}", 22, "#E6F2F8", true), dayBar,
            SeaText("Reset 00:00 WIB · misi harian tidak terkena batas", 11.5, SeaLight));
        dayInfo.VerticalAlignment = VerticalAlignment.Center;
        var balCard = new DockPanel();
        DockPanel.SetDock(dayInfo, Dock.Right);
        balCard.Children.Add(dayInfo);
        balCard.Children.Add(Ui.Row(SeaSlot("sisik", 72, 48), balInfo));
        page.Children.Add(SeaCardBox(balCard, glow: true));

        // Tab pilihan
        var orders = root["orders"] as JArray ?? new JArray();
        // Tab index 0 is the shop, 1 titles, 2 purchases with the order count in its label, 3
        // info; any other index falls through to the shop.
        var tabs = Pills("fishing-tab",
            new[] { "Toko", "Gelar", $"Pembelian ({orders.Count})", "Info" }, _fishingTab,
            i => { _fishingTab = i; Render(); }).Item1;
        tabs.Margin = new Thickness(0, 18, 0, 12);
        page.Children.Add(tabs);

        switch (_fishingTab)
        {
            case 1: RenderFishingTitles(page, root); break;
            case 2: RenderFishingOrders(page, orders); break;
            case 3: RenderFishingInfo(page); break;
            default: RenderFishingShop(page, root, balance, open); break;
        }
    }

    /// <summary>Grid kartu penawaran toko, 4 kolom.</summary>
    void RenderFishingShop(StackPanel page, JObject d, long balance, bool open)
    {
        var txt = SeaText("Dikirim ke Kotak Surat game. Karakter pertama yang menekan Terima mendapat " +
                          "barangnya, sesuai level karakter itu, dan barangnya tidak bisa dijual di " +
                          "market. Bisa juga lewat /ikan toko di game.",
                      13, SeaLight);
        txt.Margin = new Thickness(2, 0, 0, 12);
        page.Children.Add(txt);

        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(-6, 0, -6, 0) };
        // A missing offers array gives an empty grid; each offer tile is judged against the same
        // balance and open flag.
        foreach (var o in (d["offers"] as JArray ?? new JArray()).OfType<JObject>())
            grid.Children.Add(FishingTile(o, balance, open));
        page.Children.Add(grid);
    }

    /// <summary>Label jenis barang dari awalan prototype: makanan, tunggangan, dst.</summary>
    static string FishingKind(JObject o)
    {
        var kind = (string?)o["kind"] ?? "item";
        // Currency kinds are checked before the prototype, and "reins_compso" must be tested
        // before "reins_" because the shorter prefix matches it too; anything unmatched, including
        // an empty prototype, is labelled as food.
        if (kind == "gem" || kind == "coin" || kind == "tstone") return "MATA UANG";
        var p = (string?)o["prototype"] ?? "";
        if (p.StartsWith("necklace_")) return "AKSESORI";
        if (p.StartsWith("capsulated_")) return "FURNITUR";
        if (p.StartsWith("reins_compso")) return "PELIHARAAN";
        if (p.StartsWith("reins_")) return "TUNGGANGAN";
        return "MAKANAN";
    }

    Border FishingTile(JObject o, long balance, bool open)
    {
        var code = (string?)o["code"] ?? "";
        var cost = (int?)o["cost"] ?? 0;
        var limit = (int?)o["limit"] ?? 0;
        var bought = (int?)o["bought"] ?? 0;
        // A limit of 0 means unlimited: never capped, and the tile shows "BEBAS" instead of
        // bought/limit.
        var capped = limit > 0 && bought >= limit;
        var short_ = balance < cost;
        // Buying needs the shop open, the limit not reached and enough points.
        var usable = open && !capped && !short_;

        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var slot = SeaSlot(code, 84, 56, dim: !usable);
        slot.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(slot);
        // Nama di tengah dengan tinggi tetap supaya kartu sejajar
        var title = SeaText((string?)o["label"] ?? code, 14, "#E6F2F8", true);
        title.TextAlignment = TextAlignment.Center;
        // A fixed title height keeps tiles in a row lined up even when names wrap.
        title.Height = 40;
        title.Margin = new Thickness(0, 6, 0, 0);
        box.Children.Add(title);
        var kind = Ui.Display(FishingKind(o) + " · " + (limit > 0 ? $"{bought}/{limit}" : "BEBAS"), 13, "Cream");
        kind.Foreground = Ui.Hex(SeaLight);
        kind.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(kind);
        var price = Ui.Display(Fmt.Num(cost) + " POIN", 22, "Cream");
        price.Foreground = Ui.Hex(SeaAccent);
        price.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(price);
        // The label follows the first failing rule: closed, then limit reached, then shortfall,
        // e.g. cost 500 with balance 320 shows "KURANG 180". The handler is given the balance from
        // this render.
        var buy = Ui.Button(!open ? "TUTUP" : capped ? "SUDAH" : short_ ? $"KURANG {cost - balance}" : "TUKAR",
            "SeaButton",
            (_, _) => BuyFishingAsync(o, balance));
        buy.IsEnabled = usable;
        buy.Margin = new Thickness(0, 8, 0, 0);
        buy.HorizontalAlignment = HorizontalAlignment.Stretch;
        box.Children.Add(buy);

        var card = SeaCardBox(box, new Thickness(12, 14, 12, 12));
        card.Margin = new Thickness(6);
        return card;
    }

    void RenderFishingTitles(StackPanel page, JObject d)
    {
        var list = new StackPanel();
        foreach (var t in (d["titles"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A missing or zero goal becomes 1, so the bar always has a positive range.
            var goal = Math.Max(1, (int?)t["goal"] ?? 1);
            var prog = (int?)t["progress"] ?? 0;
            // Progress at or past the goal counts as unlocked, so progress 7 with goal 5 shows the
            // unlocked tag and a full bar.
            var done = prog >= goal;
            var row = new DockPanel();
            var tag = done ? Ui.Tag("TERBUKA", SeaAccent, SeaOn)
                : Ui.Tag(Fmt.Num(prog) + " / " + Fmt.Num(goal), SeaLine, "#E6F2F8");
            DockPanel.SetDock(tag, Dock.Right);
            row.Children.Add(tag);
            row.Children.Add(Ui.Display((string?)t["name"] ?? "", 20, "Cream"));
            var bar = new ProgressBar
            {
                Maximum = goal, Value = Math.Min(prog, goal), Height = 8, Margin = new Thickness(0, 10, 0, 8),
                Background = Ui.Hex(SeaLine), Foreground = Ui.Hex(SeaAccent)
            };
            var box = Ui.Column(0, row, bar, SeaText((string?)t["text"] ?? "", 13, SeaLight));
            // Only entries after the first get a top margin, leaving no gap above the first title.
            if (list.Children.Count > 0) box.Margin = new Thickness(0, 16, 0, 0);
            list.Children.Add(box);
        }
        page.Children.Add(SeaCardBox(list));
        var note = SeaText("Gelar permanen untuk semua karakter di akunmu. Pasang lewat menu Gelar di game. " +
                           "Belanja di toko tidak mengurangi progres.", 12.5, SeaLight);
        note.Margin = new Thickness(2, 12, 0, 0);
        page.Children.Add(note);
    }
}
