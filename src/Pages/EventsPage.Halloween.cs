/*
 * Renders the Halloween shop section of the events page from the cached `_halloween` JSON and
 * handles its purchases, alongside loaders for the Alpha Elite data. RenderHalloween shows a
 * header card with the points balance, then either the purchase history or a catalog grid. Each
 * catalog tile comes from HalloweenTile, and its button runs BuyHalloweenAsync. That method
 * confirms with a dialog, posts the purchase, switches to history on success and reloads the shop.
 * The elite loaders store JSON in shared fields, record server clock skew, re-arm followed respawn
 * alarms and re-render only when the matching page or tab is showing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

public sealed partial class EventsPage : LauncherPage
{
    private void RenderHalloween()
    {
        // The header title falls back to "Halloween 2026" when no item is open.
        Back(_openItem?.Title ?? "Halloween 2026");
        // Until shop data arrives, a loading placeholder or the stored error card is shown, and
        // the early return keeps later code from reading a null `_halloween`.
        if (_halloween is null)
        {
            _view.Children.Add(_halloweenError is null ? Ui.Empty("Memuat Toko Halloween…") : Ui.Card(Ui.Text(_halloweenError, 13.5, "TextMuted", wrap: true)));
            return;
        }
        // Missing fields default to zero and closed, so partial JSON renders as a closed shop with
        // no points.
        long balance = (long?)_halloween["balance"] ?? 0, lifetime = (long?)_halloween["lifetime"] ?? 0;
        bool shopOpen = (bool?)_halloween["shop_open"] ?? false;
        var total = Ui.Display(Fmt.Num(balance), 40, "Cream");
        total.Foreground = Ui.Hex("#E8782A");
        // The subtitle names the closing time only while the shop is open; otherwise it reads as
        // closed in the Red style.
        var info = Ui.Column(0,
            new TextBlock { Text = "POIN LABU", Style = Ui.Res<Style>("Eyebrow"), Foreground = Ui.Brush("TextMuted") }, total,
            Ui.Text("Total didapat " + Fmt.Num(lifetime) + " · " + (shopOpen ? "toko buka s.d. " + ShortWib((string)_halloween["shop_end"]) : "toko tutup"), 13, shopOpen ? "TextMuted" : "Red", wrap: true));
        info.Margin = new Thickness(16, 0, 0, 0);
        _view.Children.Add(Ui.Card(Ui.Row(ItemSlot("pumpkin", 68, 44, true, false), info), true));
        // A missing orders array becomes empty, so the history tab label shows a count of 0.
        var orders = _halloween["orders"] as JArray ?? new JArray();
        // The selected pill follows `_halloweenHistory`; clicking sets the flag and rebuilds the
        // whole view through Render.
        var (tabs, _) = Pills("halloween-tab", new[] { "Katalog", $"Pembelian ({orders.Count})" }, _halloweenHistory ? 1 : 0, i => { _halloweenHistory = i == 1; Render(); });
        tabs.Margin = new Thickness(0, 18, 0, 12);
        _view.Children.Add(tabs);
        if (_halloweenHistory)
        {
            var list = new StackPanel();
            foreach (var order in orders.OfType<JObject>())
            {
                // Any status other than "claimed" gets the orange in-mail badge.
                var claimed = (string)order["status"] == "claimed";
                var badge = claimed ? Ui.Tag("DIAMBIL", "#3A3631", "#D8CFBF") : Ui.Tag("DI SURAT", "#E8782A", "#1A1917");
                // The badge and icon are docked right and left before the text column is added, so
                // the column, as last child, fills the remaining width.
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                DockPanel.SetDock(badge, Dock.Right);
                row.Children.Add(badge);
                var icon = ItemSlot((string)order["code"] ?? "", 48, 32, false, false);
                icon.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
                // Missing label, time or cost values fall back to empty text or 0.
                row.Children.Add(Ui.Column(2, Ui.Text((string)order["label"] ?? "", 14.5, "Text", true, true),
                    Ui.Text(Fmt.WibShort(Fmt.FromUnix((double?)order["at"] ?? 0)) + " · " + Fmt.Num((long?)order["cost"] ?? 0) + " Poin Labu", 12, "TextMuted", wrap: true)));
                // Dividers go only between rows, never above the first one.
                if (list.Children.Count > 0) list.Children.Add(Ui.Divider());
                list.Children.Add(row);
            }
            if (list.Children.Count == 0) list.Children.Add(Ui.Text("Belum ada pembelian.", 13.5, "TextDim", wrap: true));
            _view.Children.Add(Ui.Card(list));
            var hint = Ui.Text("Buka Kotak Surat di game (karakter mana pun di akunmu) lalu tekan Terima. Surat yang belum diterima tidak bisa dihapus.", 12.5, "TextMuted", wrap: true);
            hint.Margin = new Thickness(2, 12, 0, 0);
            _view.Children.Add(hint);
            // History mode returns here, so the catalog is not built.
            return;
        }
        var note = Ui.Text("Dikirim ke kotak surat game. Karakter pertama yang menekan Terima mendapat barangnya, sesuai level karakter itu, dan barangnya tidak bisa dijual di market.", 13, "TextMuted", wrap: true);
        note.Margin = new Thickness(2, 0, 0, 12);
        _view.Children.Add(note);
        // The negative side margins cancel the 6-pixel margin each tile card sets, lining tile
        // edges up with the cards above.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-6, 0, -6, 0) };
        // A missing offers array yields an empty grid, and entries that are not objects are
        // skipped.
        foreach (var offer in (_halloween["offers"] as JArray ?? new JArray()).OfType<JObject>())
        {
            grid.Children.Add(HalloweenTile(offer, balance, shopOpen));
        }
        _view.Children.Add(grid);
    }

    private Border HalloweenTile(JObject o, long balance, bool open)
    {
        var code = (string)o["code"] ?? "";
        // A limit of 0 means the offer is unlimited.
        int cost = (int?)o["cost"] ?? 0, limit = (int?)o["limit"] ?? 0, bought = (int?)o["bought"] ?? 0;
        // With limit 3 and bought 3 the offer is sold out, while limit 0 never is; broke holds
        // whenever balance is below cost.
        bool soldOut = limit > 0 && bought >= limit, broke = balance < cost;
        bool can = open && !soldOut && !broke;
        var proto = (string)o["prototype"] ?? "";
        var kind = (string)o["kind"] ?? "item";
        // Currency kinds win first, then the prototype prefix picks the category, and anything
        // unmatched is labelled SENJATA; for example, "hat_x" gives TOPI.
        var category = kind == "gem" || kind == "coin" ? "MATA UANG" : proto.StartsWith("capsulated_") ? "FURNITUR"
            : proto.StartsWith("hat_") ? "TOPI" : proto.StartsWith("clothes_") ? "KOSTUM" : "SENJATA";
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var icon = ItemSlot(code, 84, 56, can, !can);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var name = Ui.Text((string)o["label"] ?? code, 14, "Text", true, true);
        name.TextAlignment = TextAlignment.Center;
        name.Height = 40;
        name.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(name);
        var qty = Ui.Display(category + " · " + (limit > 0 ? $"{bought}/{limit}" : "BEBAS"), 13, "TextMuted");
        qty.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(qty);
        var price = Ui.Display(Fmt.Num(cost) + " POIN", 22, "Cream");
        price.Foreground = Ui.Hex("#E8782A");
        price.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(price);
        // The label checks in order: closed, sold out, then short of points. With balance 120 and
        // cost 200 it reads "KURANG 80". The click passes the balance from render time and does
        // not await the task.
        var buy = Ui.Button(!open ? "TUTUP" : soldOut ? "SUDAH" : broke ? $"KURANG {cost - balance}" : "TUKAR", "GoldButton", (_, _) => { _ = BuyHalloweenAsync(o, balance); });
        // The button is enabled only when all three checks pass.
        buy.IsEnabled = can;
        buy.Margin = new Thickness(0, 8, 0, 0);
        buy.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(buy);
        var card = Ui.Card(stack, false, new Thickness(12, 14, 12, 12));
        card.Margin = new Thickness(6);
        return card;
    }

    private async Task BuyHalloweenAsync(JObject o, long balance)
    {
        // This blocks a second purchase while one is still in flight.
        if (_buying) return;
        var code = (string)o["code"] ?? "";
        int cost = (int?)o["cost"] ?? 0;
        // The remaining balance in the dialog is computed from the balance captured at render
        // time.
        var dlg = new ShopDialog(Main, "Tukar barang", "durango/items/" + code + ".png",
            (string)o["label"] ?? code,
            Fmt.Num(cost) + " Poin Labu · sisa " + Fmt.Num(balance - cost),
            (string)o["kind"] is "gem" or "coin"
                ? "Dikirim ke kotak surat game; masuk ke dompet karakter yang menerimanya. Tidak bisa dibatalkan."
                : "Dikirim ke kotak surat game dan terikat ke karakter yang menerimanya (tidak bisa dijual di market). Tidak bisa dibatalkan.",
            "TUKAR", "BATAL");
        // Cancelling or closing the dialog leaves everything unchanged.
        if (dlg.ShowDialog() != true) return;
        // The flag is set only after confirmation, and finally clears it even if the request
        // throws.
        _buying = true;
        try
        {
            var r = await Api.PostFormAsync("/launcher/halloween/buy", new Dictionary<string, string> { ["code"] = code }, auth: true);
            // On success the view switches to the history tab, so the reload below shows the new
            // order.
            if (r.Ok) { Toast(r.ErrorText((string)o["label"] + " dibeli. Ambil di kotak surat game."), false); _halloweenHistory = true; }
            else if (r.Status == 404) Toast("Toko Halloween belum aktif di server.", true);
            else Toast(r.ErrorText("Pembelian gagal. Poin tidak berkurang."), true);
        }
        finally { _buying = false; }
        // The reload runs after any request that returns, successful or not, so balances and
        // counts reflect the server.
        await LoadHalloweenAsync();
    }

    private static string ShortWib(string wib)
    {
        // Only the exact "yyyy-MM-dd HH:mm" form is reformatted with Indonesian month names plus "
        // WIB"; other strings come back unchanged, and null becomes empty.
        return DateTime.TryParseExact(wib, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("d MMM HH:mm", new System.Globalization.CultureInfo("id-ID")) + " WIB" : (wib ?? "");
    }

    private async Task LoadEliteAsync(bool force, bool quiet = false)
    {
        // Cached data younger than 60 seconds is reused unless force is set.
        if (!force && _elite != null && DateTime.UtcNow - _eliteFetched < TimeSpan.FromSeconds(60)) return;
        var r = await Api.GetAsync("/launcher/elite", auth: true);
        // On failure a toast appears only when not quiet and either forced or nothing is cached
        // yet, so background refreshes over good data stay silent.
        if (r.Ok && r.Json != null)
        {
            _elite = r.Json;
            _eliteFetched = DateTime.UtcNow;
            // Skew is local milliseconds minus server "now" in milliseconds; local 1,000,500
            // against server 1000 seconds gives 500, which is added to server timestamps.
            _skewMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (((double?)_elite["now"]) ?? 0) * 1000;
            ArmFollowed();
        }
        else if (!quiet && (force || _elite == null)) Toast(r.Status == 401 ? "Sesi login sudah habis. Keluar lalu masuk lagi." : r.Status == 404 ? "Info Alpha Elite belum aktif di server. Coba lagi nanti." : r.Status == 0 ? "Tidak bisa terhubung ke server." : $"Gagal memuat Alpha Elite (HTTP {r.Status}).", true);
        // The view re-renders whether or not the fetch succeeded, as long as the elite page is
        // open.
        if (_open == "elite") Render();
    }

    private static string PrettyAnimal(string id)
    {
        // A blank id falls back to "Alpha".
        if (string.IsNullOrWhiteSpace(id)) return "Alpha";
        // "wolf_snowy_elite" becomes "wolf salju" and then "Wolf Salju"; "trex" becomes "t-rex",
        // which title-cases to "T-rex" and is fixed to "T-Rex" below. Removing empty entries keeps
        // `w[0]` in range.
        var s = id.Replace("_elite", "").Replace("_snowy", " salju").Replace("trex", "t-rex").Replace('_', ' ');
        s = string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0]) + w[1..]));
        return s.Replace("T-rex", "T-Rex");
    }

    // Reinforces any armed respawn alarm with the server's freshly known
    // countdown, so the clock in the notification is always exact.
    private void ArmFollowed()
    {
        foreach (var il in (_elite?["islands"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var code = (string)il["id"] ?? "";
            // Living bosses and islands the notifier does not follow are skipped.
            if ((bool?)il["alive"] == true || !Notifier.FollowsElite(code)) continue;
            // Server seconds become milliseconds and are shifted by the skew onto the local clock;
            // a missing respawn_at leaves only the skew.
            var at = ((double?)il["respawn_at"] ?? 0) * 1000 + _skewMs;
            Notifier.ArmElite(code, PrettyAnimal((string)il["boss"]) + " Alpha", DateTimeOffset.FromUnixTimeMilliseconds((long)at));
        }
    }

    private async Task LoadKillsAsync()
    {
        var r = await Api.GetAsync("/launcher/elite/kills?limit=10", auth: true);
        // Success clears the old error, while a failure keeps any earlier `_kills` and records a
        // message.
        if (r.Ok && r.Json != null) { _kills = r.Json; _killsError = null; }
        else _killsError = r.Status == 404 ? "Peringkat Alpha belum aktif di server. Coba lagi nanti." : AppState.LoadError(r, "peringkat Alpha");
        // The view redraws only when the elite page shows the kills tab, index 1.
        if (_open == "elite" && _eliteTab == 1) Render();
    }

    private async Task LoadDropsAsync()
    {
        var r = await Api.GetAsync("/launcher/elite/drops", auth: true);
        // This mirrors the kills loader: success clears the error, and failure keeps the old
        // `_drops`.
        if (r.Ok && r.Json != null) { _drops = r.Json; _dropsError = null; }
        else _dropsError = r.Status == 404 ? "Info drop Alpha belum aktif di server. Coba lagi nanti." : AppState.LoadError(r, "drop Alpha");
        // The view redraws only when the drops tab, index 2, is visible.
        if (_open == "elite" && _eliteTab == 2) Render();
    }

    /// <summary>
    /// The fraction is turned into a percentage with at most one decimal, formatted with Fmt.Id;
    /// 0.125 gives 12.5 and 0.5 gives 50.
    /// </summary>
    private static string Chance(double c) => (c * 100).ToString("0.#", Fmt.Id) + "%";
}
