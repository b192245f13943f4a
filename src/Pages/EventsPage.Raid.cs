using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

/// <summary>Events page: Raid T-Rex badge shop + Halloween shop (detail page).</summary>
public sealed partial class EventsPage : LauncherPage
{
    /// <summary>
    /// Builds the Raid detail view into _view from the JSON in AppState.Raid. It uses a two-column
    /// grid: the left stack holds the badge balance, the current or next raid, the last result, the
    /// badge history and an earning note, and the right stack holds the shop. Missing fields fall
    /// back to defaults, so partial JSON still renders.
    /// </summary>
    private void RenderRaid()
    {
        Back("Raid T-Rex");

        var raid = AppState.Raid;
        // An error from the last Raid load is shown first, and it can appear together with older
        // data if AppState.Raid is still set.
        if (_raidError is not null)
            _view.Children.Add(Ui.Card(Ui.Text(_raidError, 13.5, "TextMuted", wrap: true)));
        // With no data yet, only a loading placeholder is shown and the rest of the method does
        // not run.
        if (raid is null)
        {
            _view.Children.Add(Ui.Empty("Memuat data Raid…"));
            return;
        }
        // The balance is read once here and reused for the shop. It sets each offer's status text
        // and whether its button is enabled, and it is passed to BuyRaidAsync for the confirmation
        // text.
        long balance = (long?)raid["balance"] ?? 0L;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // The middle 18-unit column is a fixed gap, and the two star-sized columns share the
        // remaining width equally.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var left  = new StackPanel();
        var right = new StackPanel();
        // The left panel stays in column 0 by default, so only the right panel needs an explicit
        // column.
        Grid.SetColumn(right, 2); row.Children.Add(left); row.Children.Add(right);
        _view.Children.Add(row);

        // gold badge balance
        var icon = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(3),
            Background = Ui.Res<Brush>("GoldGradient"),
            Child = Ui.Icon("\uE734", 24, "OnGold"),
        };
        ((TextBlock)icon.Child).HorizontalAlignment = HorizontalAlignment.Center;
        var balanceStack = Ui.Column(0,
            new TextBlock { Text = "LENCANA RAID", Style = Ui.Res<Style>("Eyebrow"), Foreground = Ui.Brush("GoldLight") },
            Ui.Display(Fmt.Num(balance), 40, "Cream"),
            Ui.Text("Total didapat " + Fmt.Num((long?)raid["lifetime"] ?? 0L) + " · terikat akun", 13, "TextMuted", wrap: true));
        balanceStack.Margin = new Thickness(16, 0, 0, 0);
        left.Children.Add(Ui.Card(Ui.Row(icon, balanceStack), gold: true));

        // active raid / schedule
        var state = new StackPanel();
        var active = raid["raid"];
        var schedule = raid["schedule"];
        // The branches are ordered: an active raid wins over the schedule. The schedule shows only
        // when it is enabled and has next_text; otherwise a waiting message is shown.
        if ((bool?)active?["active"] == true)
        {
            // boss_hp_percent is taken as 0–100 to match the progress bar's Maximum of 100, and
            // the "0" format rounds it, so 37.6 shows "HP 38%".
            double hp = (double?)active["boss_hp_percent"] ?? 0;
            state.Children.Add(Ui.Text("RAID SEDANG BERJALAN", 12, "Red", bold: true));
            state.Children.Add(Ui.Display($"Alpha T-Rex · {(string?)active["tier"] ?? "Normal"} · HP {hp:0}%", 19, "Cream"));
            var pb = new ProgressBar { Maximum = 100, Value = hp, Height = 10, Margin = new Thickness(0, 10, 0, 10), Foreground = Ui.Brush("Red") };
            state.Children.Add(pb);
            state.Children.Add(Ui.Text("Masuk ke Volcano Lv.60 lewat peta di game, atau ketik /raid masuk di chat game.", 13, "TextMuted", wrap: true));
        }
        else if ((bool?)schedule?["enabled"] == true && (string?)schedule["next_text"] is not null)
        {
            state.Children.Add(Ui.Text("RAID BERIKUTNYA", 12, "TextMuted", bold: true));
            state.Children.Add(Ui.Display((string)schedule["next_text"]!, 19, "Cream"));
            state.Children.Add(Ui.Text($"Tingkat {(string?)schedule["next_tier"] ?? "Normal"} · jadwal tetap {(string?)schedule["days_text"] ?? "Selasa, Sabtu & Minggu pukul 21:00 WIB"}.", 13, "TextMuted", wrap: true));
        }
        else
        {
            state.Children.Add(Ui.Display("Menunggu pengumuman", 19, "Cream"));
            state.Children.Add(Ui.Text("Jadwal Raid otomatis sedang libur. Pantau tab Berita dan Discord.", 13, "TextMuted", wrap: true));
        }
        var raidCard = Ui.Card(state);
        raidCard.Margin = new Thickness(0, 12, 0, 0);
        left.Children.Add(raidCard);

        // last result
        if (raid["last"] is JObject last)
        {
            var places = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Each entry of last.tiers becomes a pill, and null entries become empty pills; a
            // missing tiers array yields no pills.
            foreach (var tier in (last["tiers"] as JArray ?? new JArray()).Select(x => (string?)x ?? ""))
            {
                var pill = Ui.Pill(tier, "#29F2B630", "#FFCF5C", 12);
                pill.Margin = new Thickness(0, 0, 6, 6);
                places.Children.Add(pill);
            }
            var lastCard = Ui.Card(Ui.Column(2,
                Ui.Text("RAID TERAKHIRMU", 12, "TextMuted", bold: true),
                Ui.Display($"Rank #{(int?)last["rank"] ?? 0} · +{Fmt.Num((long?)last["points"] ?? 0L)} lencana", 19, "Cream"),
                places));
            lastCard.Margin = new Thickness(0, 12, 0, 0);
            left.Children.Add(lastCard);
        }

        // history
        left.Children.Add(Ui.SectionLabel("RIWAYAT LENCANA"));
        var history = new StackPanel();
        // Only object entries of history are rendered, and other items are skipped silently.
        foreach (var h in (raid["history"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A delta of zero or more counts as a gain, so it gets a leading plus and teal colour;
            // only negative deltas are red.
            int delta = (int?)h["delta"] ?? 0;
            var amount = Ui.Display((delta >= 0 ? "+" : "") + Fmt.Num(delta), 16, delta >= 0 ? "Teal" : "Red");
            var row2 = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            DockPanel.SetDock(amount, Dock.Right);
            row2.Children.Add(amount);
            row2.Children.Add(Ui.Column(0,
                Ui.Text((string?)h["text"] ?? "", 14, "Text", wrap: true),
                Ui.Text(Fmt.WibShort(Fmt.FromUnix((double?)h["at"] ?? 0)), 12, "TextDim", wrap: true)));
            // Dividers go only between rows, so the first row has none above it.
            if (history.Children.Count > 0) history.Children.Add(Ui.Divider());
            history.Children.Add(row2);
        }
        // A child count of zero means no history rows, because nothing else is added to this panel
        // before this check.
        if (history.Children.Count == 0)
            history.Children.Add(Ui.Text("Belum ada lencana. Ikut Raid untuk mendapatkannya!", 13.5, "TextDim", wrap: true));
        left.Children.Add(Ui.Card(history));

        // how to earn
        if ((string?)raid["points_info"] is { Length: > 0 } pointsInfo)
        {
            var howto = Ui.Text("Cara dapat lencana: " + pointsInfo, 12, "TextDim", wrap: true);
            howto.Margin = new Thickness(2, 12, 0, 0);
            left.Children.Add(howto);
        }

        var shop = raid["shop"];
        bool open = (bool?)shop?["open"] == true;
        // When the shop or its weekly_limit is missing, the limit defaults to 2, and this one
        // limit drives every offer's quota text and used-up check.
        int limit = (int?)shop?["weekly_limit"] ?? 2;
        var shopHead = Ui.Row(
            Ui.Display("TOKO RAID", 16, "Cream"),
            open ? Ui.Pill("BUKA", "#248FBF6A", "#8FBF6A", 12.5)
                 : Ui.Pill("SEGERA DIBUKA", "#29F2B630", "#FFCF5C", 12.5));
        ((FrameworkElement)shopHead.Children[1]).Margin = new Thickness(10, 0, 0, 0);
        right.Children.Add(shopHead);
        // If how_text is missing, concatenation treats null as empty and Trim removes the leading
        // space, so the text starts at "Maks".
        var shopInfo = Ui.Text(((string?)shop?["how_text"] + " Maks " + limit + "x per barang per minggu, reset "
            + ((string?)shop?["reset_text"] ?? "Senin 00:00 WIB") + ".").Trim(), 13, "TextMuted", wrap: true);
        shopInfo.Margin = new Thickness(0, 8, 0, 12);
        right.Children.Add(shopInfo);

        var shopList = new StackPanel();
        foreach (var o in (shop?["offers"] as JArray ?? new JArray()).OfType<JObject>())
        {
            int cost = (int?)o["cost"] ?? 0;
            int used = (int?)o["used"] ?? 0;
            bool material = (string?)o["kind"] == "material";
            string sub; string subColor;
            // Checks run in order: quota used up, then too few badges, then available. With limit
            // 2, used 1, balance 30 and cost 50, this shows "Kurang 20 lencana · terpakai 1/2".
            if (used >= limit) { sub = $"Kuota minggu ini habis ({used}/{limit})"; subColor = "Red"; }
            else if (balance < cost) { sub = $"Kurang {cost - balance} lencana · terpakai {used}/{limit}"; subColor = "TextDim"; }
            else { sub = (open ? "Bisa ditukar" : "Lencana cukup") + $" · terpakai {used}/{limit}"; subColor = "Teal"; }
            if (material) sub = "Bahan Arena · " + sub;
            // buyable does not look at open, which is why a closed shop can still report "Lencana
            // cukup".
            bool buyable = used < limit && balance >= cost;

            // A closed shop labels every button SEGERA; an open one picks HABIS, TUKAR or KURANG
            // in that priority.
            var buy = Ui.Button(
                !open ? "SEGERA" : used >= limit ? "HABIS" : buyable ? "TUKAR" : "KURANG",
                "GoldButton",
                (_, _) => { if (!open) Toast("Toko Raid segera dibuka. Kumpulkan lencananya dulu.", false); else _ = BuyRaidAsync(o, balance); });
            buy.MinWidth = 96;
            // A closed shop keeps the button enabled so clicking shows the explanatory toast; an
            // open one enables it only for buyable offers.
            buy.IsEnabled = buyable || !open;

            var card = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(buy, Dock.Right);
            card.Children.Add(buy);
            string code = (string?)o["code"] ?? "";
            // gem and coin icons are drawn larger inside the same 52-unit slot.
            var slot = ItemSlot(code, 52,
                iconSize: code is "gem" or "coin" ? 44 : 34, warm: false);
            slot.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(slot, Dock.Left);
            card.Children.Add(slot);
            card.Children.Add(Ui.Column(2,
                Ui.Text((string?)o["label"] ?? "", 14.5, "Text", bold: true, wrap: true),
                Ui.Text(sub, 12, subColor, wrap: true),
                Ui.Display(Fmt.Num(cost) + " LENCANA", 15, "Gold")));
            if (shopList.Children.Count > 0) shopList.Children.Add(Ui.Divider());
            shopList.Children.Add(card);
        }
        if (shopList.Children.Count == 0)
            shopList.Children.Add(Ui.Text("Belum ada barang di toko.", 13.5, "TextDim", wrap: true));
        right.Children.Add(Ui.Card(shopList));

    }

    /// <summary>Item icon on an ink-splotch shaped backing.</summary>
    /// <param name="dim">Darker backing and faded icon.</param>
    private static Grid ItemSlot(string code, double size, double iconSize,
                                 bool warm, bool dim = false)
    {
        var g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // The backing is clipped to the splotch shape by the opacity mask, and dim takes priority
        // over warm when choosing its colour.
        g.Children.Add(new Border
        {
            Background = Ui.Hex(dim ? "#2C2925" : warm ? "#3B2414" : "#34302B"),
            OpacityMask = Ui.Brush("InkSplotchMask"),
        });
        // The image path is built directly from the item code, so an empty code points at
        // "durango/items/.png".
        g.Children.Add(new System.Windows.Controls.Image
        {
            Source = Ui.Asset("durango/items/" + code + ".png"),
            Width = iconSize, Height = iconSize,
            Stretch = Stretch.Uniform,
            Opacity = dim ? 0.45 : 1,
        });
        return g;
    }

    /// <summary>
    /// Shows a confirmation dialog for one shop offer and posts the purchase. _buying is set only
    /// around the request and is checked on entry, so a new purchase does not start while a post is
    /// pending.
    /// </summary>
    private async Task BuyRaidAsync(JObject offer, long balance)
    {
        if (_buying) return;
        string code = (string?)offer["code"] ?? "";
        int cost = (int?)offer["cost"] ?? 0;
        bool material = (string?)offer["kind"] == "material";
        var traits = offer["traits"] as JArray;
        var greens = offer["greens"] as JArray;
        // Material offers need both traits and greens lists to be chosen from the launcher;
        // without them the player is sent to the in-game shop.
        if (material && (traits is null || greens is null))
        {
            Toast("Bahan Arena ditukar di game: papan Toko Raid di plaza atau /raid tukar.", false);
            return;
        }

        // The remaining balance shown is balance minus cost, using the balance captured when the
        // page was rendered.
        var dlg = new ShopDialog(Main, "Tukar lencana", "durango/items/" + code + ".png",
            (string?)offer["label"] ?? code, Fmt.Num(cost) + " lencana · sisa " + Fmt.Num(balance - cost)
            + " · maks 2× per minggu", "Dikirim ke kotak surat game (karakter mana pun di akunmu). Tidak bisa dibatalkan.", "TUKAR", "BATAL");
        string? trait = null, green = null;
        if (material)
        {
            // For materials, OK starts disabled, and each picker callback re-enables it only once
            // both a trait and a green buff are chosen.
            dlg.Ok.IsEnabled = false;
            dlg.AddExtra(PickerLabel("TRAIT 1 (TETAP): " + ((string?)offer["base_trait_label"] ?? "").ToUpperInvariant()));
            dlg.AddExtra(PickerLabel("PILIH TRAIT 2"));
            dlg.AddExtra(Choices("trait-" + code, traits!, t => { trait = t; dlg.Ok.IsEnabled = trait is not null && green is not null; }));
            dlg.AddExtra(PickerLabel("PILIH BUFF HIJAU"));
            dlg.AddExtra(Choices("green-" + code, greens!, g => { green = g; dlg.Ok.IsEnabled = trait is not null && green is not null; }));
        }
        // Cancelling or closing the dialog returns without sending any request.
        if (dlg.ShowDialog() != true) return;

        // The form always carries code; trait and green are added only when they were picked,
        // which happens only for materials.
        var form = new Dictionary<string, string> { ["code"] = code };
        if (trait is not null) form["trait"] = trait;
        if (green is not null) form["green"] = green;
        // The flag is cleared in finally, so a thrown request still allows later purchases.
        _buying = true;
        try
        {
            var r = await Api.PostFormAsync("/launcher/raid/buy", form, auth: true);
            // On success the Raid data is reloaded, and any load error is stored for the next
            // render.
            if (r.Ok) { Toast(r.ErrorText((string?)offer["label"] + " ditukar. Ambil di kotak surat game."), false); _raidError = await AppState.RefreshRaidAsync(true); }
            else if (r.Status == 404) Toast("Tukar dari launcher belum aktif. Tukar di game: papan Toko Raid di plaza atau /raid tukar.", true);
            else Toast(r.ErrorText("Penukaran gagal. Lencana tidak berkurang."), true);
        }
        finally { _buying = false; }
        // The page re-renders only if the Raid view is still open after the awaits.
        if (_open == "raid") Render();
    }

    private static TextBlock PickerLabel(string text) => new()
    {
        Text = text, FontFamily = Ui.Res<FontFamily>("DisplayFont"), FontSize = 14,
        Foreground = Ui.Brush("TextMuted"), Margin = new Thickness(0, 12, 0, 6),
    };

    /// <summary>
    /// Builds one radio button per object entry in the list. They share the given group name, so
    /// only one can be checked, and the entry's code is reported when it is checked.
    /// </summary>
    private static WrapPanel Choices(string group, JArray list, Action<string> picked)
    {
        var w = new WrapPanel();
        foreach (var e in list.OfType<JObject>())
        {
            string code = (string?)e["code"] ?? "";
            var rb = new RadioButton
            {
                Style = Ui.Res<Style>("PillTab"), GroupName = group,
                Content = (string?)e["label"] ?? code, Margin = new Thickness(0, 0, 6, 6),
            };
            // Only Checked is handled, so picked never gets null, and a choice can be changed but
            // not cleared.
            rb.Checked += (_, _) => picked(code);
            w.Children.Add(rb);
        }
        return w;
    }

    // --- Halloween shop ---
    private async Task LoadHalloweenAsync()
    {
        // Fetches the Halloween shop data with auth. On success it stores the JSON and clears the
        // old error; otherwise _halloween keeps its previous value and an error text is chosen by
        // status.
        var r = await Api.GetAsync("/launcher/halloween", auth: true);
        // Success also requires a JSON body; an OK status without one falls to the error branch
        // and uses the default message with the status code.
        if (r.Ok && r.Json is not null) { _halloween = r.Json; _halloweenError = null; }
        else _halloweenError = r.Status switch
        {
            401 => "Sesi login habis. Keluar lalu masuk lagi.",
            404 => "Toko Halloween belum aktif di server. Coba lagi nanti.",
            _ => r.ErrorText($"Toko Halloween belum bisa dibuka ({r.Status}).")
        };
        // The page re-renders only if the Halloween view is the one open when the load finishes.
        if (_open == "halloween") Render();
    }
}
