using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

public sealed partial class EventsPage : LauncherPage
{
    // Pesanan Toko Pancing sudah diantar server; ini cuma tampilannya. Kotak
    // surat game belum bisa ditarik dari luar, jadi masih harus diterima in-game.
    static void RenderFishingOrders(StackPanel page, JArray orders)
    {
        var list = new StackPanel();
        foreach (var o in orders.OfType<JObject>())
        {
            // Only the exact status "claimed" shows DIAMBIL; any other or missing status counts as
            // still waiting in the mailbox.
            var badge = (string?)o["status"] == "claimed" ? Tag("DIAMBIL", SeaLine, "#C9DCE8", 12) : Tag("DI SURAT", SeaAccent, SeaOn, 12);
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
            var thumb = SeaSlot((string?)o["code"] ?? "", 48, 32, false);
            thumb.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(Column(2,
                SeaText((string?)o["label"] ?? "", 14.5, "#E6F2F8", true),
                SeaText(Fmt.WibShort(Fmt.FromUnix((double?)o["at"] ?? 0)) + " · " + Fmt.Num((long?)o["cost"] ?? 0) + " Poin Sisik", 12, SeaLight, false)));
            // The divider goes in only when a row already exists, so dividers sit between rows and
            // never above the first.
            if (list.Children.Count > 0) list.Children.Add(new Border { Height = 1, Background = Hex(SeaLine), Margin = new Thickness(0, 6, 0, 6) });
            list.Children.Add(row);
        }
        // The list holds nothing but rows and dividers, so zero children means the order array had
        // no objects.
        if (list.Children.Count == 0) list.Children.Add(SeaText("Belum ada pembelian.", 13.5, SeaLight, false));
        page.Children.Add(SeaCardBox(list));
        var hint = SeaText("Buka Kotak Surat di game (karakter mana pun di akunmu) lalu tekan Terima. Surat yang belum diterima tidak bisa dihapus.", 12.5, SeaLight, false);
        hint.Margin = new Thickness(2, 12, 0, 0);
        page.Children.Add(hint);
    }

    void RenderFishingInfo(StackPanel page)
    {
        // With no open item the card still renders, with an empty body.
        var body = SeaText(_openItem?.Body ?? "", 14.5, "#D6E6F0", false);
        body.LineHeight = 23;
        body.MaxWidth = 860;
        body.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(SeaCardBox(body));
        if (_openItem != null && Feed.IsEventTranslated(_openItem.Id))
            page.Children.Add(TranslatedHint(Feed.EventsLang));
    }

    async Task BuyFishingAsync(JObject o, long balance)
    {
        // Blocks a second purchase while one request is in flight. The flag is set only after the
        // dialog is confirmed, so cancelling never leaves it stuck.
        if (_buying) return;
        var code = (string?)o["code"] ?? "";
        var cost = (int?)o["cost"] ?? 0;
        var kind = (string?)o["kind"] ?? "item";
        var dlg = new ShopDialog(Main, "Tukar Poin Sisik", "durango/items/" + code + ".png", (string?)o["label"] ?? code,
            Fmt.Num(cost) + " Poin Sisik · sisa " + Fmt.Num(balance - cost),
            kind is "gem" or "coin" or "tstone"
                ? "Dikirim ke kotak surat game; masuk ke karakter yang menerimanya. Tidak bisa dibatalkan."
                : "Dikirim ke kotak surat game dan terikat ke karakter yang menerimanya (tidak bisa dijual di market). Tidak bisa dibatalkan.",
            "TUKAR", "BATAL");
        if (dlg.ShowDialog() != true) return;
        _buying = true;
        try
        {
            var reply = await Api.PostFormAsync("/launcher/fishing/buy", new Dictionary<string, string> { ["code"] = code }, true);
            // Success switches to the purchase tab, so the reload below shows the new order.
            if (reply.Ok) { Toast(reply.ErrorText((string?)o["label"] + " dibeli. Ambil di kotak surat game."), false); _fishingTab = 2; }
            else if (reply.Status == 404) Toast("Toko Pancing belum aktif di server.", true);
            else Toast(reply.ErrorText("Pembelian gagal. Poin tidak berkurang."), true);
        }
        finally { _buying = false; }
        // The reload runs after the flag is cleared on every outcome, so balance and orders always
        // come back from the server.
        await LoadFishingAsync();
    }

    static readonly System.Windows.Media.FontFamily XFredoka = new(new Uri("pack://application:,,,/"), "./Assets/fonts/#Fredoka");
    static readonly System.Windows.Media.FontFamily XJakarta = new(new Uri("pack://application:,,,/"), "./Assets/fonts/#Plus Jakarta Sans");

    static readonly Dictionary<string, string> XEnNames = new()
    {
        ["megaloceros"] = "Red-Nosed Megaloceros (mount)", ["phenacodus"] = "Santa Phenacodus (pet)",
        ["santa_set"] = "Pretty Santa Set (outfit + hat, cosmetic)", ["snowman_suit"] = "Snowman Costume (cosmetic)",
        ["santa_pudgy"] = "Chubby Santa Outfit (cosmetic)", ["tree_large"] = "Twinkling Tree",
        ["mystery"] = "Mystery Gift Box", ["tree_small"] = "Christmas Tree", ["snowman"] = "Snowman (random pose)",
        ["candy"] = "Candy Cane", ["mug"] = "Frothy Christmas Mug"
    };

    /// <summary>
    /// Each longer phrase sits before any shorter phrase it contains, e.g. "Manusia Salju (pose
    /// acak)" before "Manusia Salju", so an in-order replace matches the full phrase first.
    /// </summary>
    static readonly (string Old, string New)[] XEnPhrases =
    {
        ("Megaloceros Hidung Merah", "Red-Nosed Megaloceros"),
        ("Paket Santa Cantik (baju + topi, hiasan)", "Pretty Santa Set (outfit + hat, cosmetic)"),
        ("Kostum Manusia Salju", "Snowman Costume"), ("Pakaian Santa Gemuk", "Chubby Santa Outfit"),
        ("Kotak Kado Misteri", "Mystery Gift Box"), ("Manusia Salju (pose acak)", "Snowman (random pose)"),
        ("Permen Tongkat (Candy Cane)", "Candy Cane"), ("Mug Natal Berbuih", "Frothy Christmas Mug"),
        ("Pohon Natal", "Christmas Tree"), ("Manusia Salju", "Snowman"), ("Permen Tongkat", "Candy Cane"),
        ("(hiasan)", "(cosmetic)")
    };

    static readonly Dictionary<string, string> MissionIcon = new()
    {
        ["daily_srv_xmas_snow"] = "xmas_snow", ["daily_srv_xmas_cook"] = "warp_fireplace_01",
        ["daily_srv_xmas_gift"] = "warp_mat_ribbon"
    };
}
