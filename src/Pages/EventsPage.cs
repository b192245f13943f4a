/*
 * Shows the launcher's event section. It offers a two-column list of event cards, a detail page
 * for ordinary events, and dedicated views for raid, elite, halloween, fishing and christmas,
 * chosen by the _open string. Render is the single entry point: it clears the view and the
 * countdown labels, then dispatches on _open and _openItem, so each state change sets those fields
 * first and then calls Render. The header refresh button and the Feed and AppState change events
 * all end in Render, and a one-second ticker runs between Shown and Hidden. The christmas part
 * builds shop tiles, the order history and the info tab, and posts purchases before reloading the
 * shop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Pages
{
    public sealed partial class EventsPage : LauncherPage
    {
        string _xmasCountdownLabel = "";

        /// <summary>
        /// Root container that the whole page is rebuilt into; Render empties it on every pass.
        /// </summary>
        readonly StackPanel _view = new StackPanel();
        /// <summary>
        /// Calls Tick once per second; Shown starts it and Hidden stops it, so a hidden page does
        /// not keep updating labels.
        /// </summary>
        readonly DispatcherTimer _ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Shown, Open and the back button set this, and both Render and the refresh button branch
        /// on it.
        /// </summary>
        string _open = ""; // "" = event list; otherwise the open event: "raid","elite","halloween","fishing","christmas"

        /// <summary>
        /// Countdown labels paired with their due time in milliseconds; Render clears the list so
        /// labels from a discarded view are not kept.
        /// </summary>
        readonly List<(TextBlock Label, double DueMs)> _countdowns
            = new List<(TextBlock, double)>();

        public EventsPage() : base("Event")
        {
            // Reloads only the data of the open view. Raid keeps the returned error in _raidError.
            // Elite picks its loader by tab: 1 loads kills, 2 loads drops, anything else forces
            // the main list. The list view forces a feed refresh, and Render runs afterwards to
            // show the new data.
            HeaderAction(RefreshButton(async () =>
            {
                if (_open == "raid") _raidError = await AppState.RefreshRaidAsync(true);
                else if (_open == "elite") await (_eliteTab == 1 ? LoadKillsAsync()
                                                  : _eliteTab == 2 ? LoadDropsAsync()
                                                  : LoadEliteAsync(true, false));
                else if (_open == "halloween") await LoadHalloweenAsync();
                else if (_open == "fishing") await LoadFishingAsync();
                else if (_open == "christmas") await LoadChristmasAsync();
                else await Feed.RefreshEventsAsync(AppState.Settings, true);
                Render();
            }));
            Body.Children.Add(_view);
            _ticker.Tick += (_, __) => Tick();
            // Feed data only drives the list, so open event views are not rebuilt on feed changes;
            // app state changes rebuild the list, whose raid card reads AppState.Raid, and the
            // raid view.
            Feed.Changed += () => { if (_open == "") Render(); };
            AppState.Changed += () => { if (_open == "" || _open == "raid") Render(); };
        }

        // One shop tile: icon well, name, kind/limit line and the buy button,
        // with an optional badge pill riding on the top edge.
        Border ChristmasTile(JObject o, string currency, long balance, bool open, bool full)
        {
            // Missing fields fall back to defaults: kind "item", limit and bought 0, and an empty
            // badge. The badge is trimmed and upper-cased so the switch below matches regardless
            // of case or spacing.
            var kind = (string)o["kind"] ?? "item";
            int limit = ((int?)o["limit"]).GetValueOrDefault();
            int bought = ((int?)o["bought"]).GetValueOrDefault();
            var badge = ((string)o["badge"] ?? "").Trim().ToUpperInvariant();
            var (buyLabel, canBuy) = XBuyState(o, balance, open, full);
            var icon = (string)o["icon"];

            var stack = new StackPanel();
            // The well is dimmed only when the offer cannot be bought and the button shows
            // something other than Stars of the cost, so an offer that is blocked while still
            // showing its price keeps a bright icon.
            var well = XWell(icon, 84, 70, !canBuy && buyLabel != Stars(((int?)o["cost"]).GetValueOrDefault()));
            well.HorizontalAlignment = HorizontalAlignment.Center;
            well.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(well);

            var name = XText(XName(o), 15, "#FFFFFF", false, true, true);
            name.TextAlignment = TextAlignment.Center;
            name.Height = 40;
            name.Margin = new Thickness(0, 8, 0, 2);
            stack.Children.Add(name);

            // With limit 5 and 2 bought the line reads "2/5"; a limit of 0 or a missing limit
            // counts as unlimited and shows the no-limit text.
            var meta = XText(ChristmasKind(o) + " · " + (limit > 0 ? $"{bought}/{limit}" : XL("bebas", "no limit")), 11.5, XDim, false, false, false);
            meta.HorizontalAlignment = HorizontalAlignment.Center;
            meta.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(meta);

            // The click starts the purchase without awaiting it, passing the balance and icon path
            // captured when the tile was built; the _buying flag makes repeat clicks return at
            // once while a purchase runs.
            var buy = XButton(buyLabel, true, 15, new Thickness(6, 8, 6, 7), 11, canBuy,
                () => { BuyChristmasAsync(o, currency, balance, XIconPath(icon)); });
            buy.HorizontalAlignment = HorizontalAlignment.Stretch;
            stack.Children.Add(buy);

            var tile = new Grid();
            var glass = XGlass(stack, 18, new Thickness(10, 12, 10, 12));
            // With a badge, the glass border takes the badge colour and the pill overlaps the top
            // edge through its negative top margin, because the Grid stacks both in one cell.
            // Unknown badges, "UTAMA" included, get the violet fallback colours.
            if (badge.Length > 0)
            {
                var (fill, onFill) = badge switch
                {
                    "HEMAT" => ("#FFC83D", XGoldOn),
                    "HOT" => (XPink, "#FFFFFF"),
                    "BARU" => (XMint, "#0B3D26"),
                    _ => ("#B9A6F0", "#21104A"),
                };
                glass.BorderBrush = Ui.Hex(fill);
                glass.BorderThickness = new Thickness(1.5);
                tile.Children.Add(glass);

                // Badge text is translated only in English mode, and any badge not listed keeps
                // its upper-cased text.
                var text = !XEn ? badge : badge switch
                {
                    "BARU" => "NEW",
                    "HEMAT" => "DEAL",
                    "UTAMA" => "MAIN",
                    _ => badge,
                };
                var pill = XPill(text, fill, onFill, 10, null);
                pill.HorizontalAlignment = HorizontalAlignment.Center;
                pill.VerticalAlignment = VerticalAlignment.Top;
                pill.Margin = new Thickness(0, -8, 0, 0);
                tile.Children.Add(pill);
            }
            else tile.Children.Add(glass);

            // "count" wins over "amount", and both missing gives 0. A tooltip appears only for
            // more than one unit of a non-currency kind: an item with count 3 shows "name ×3",
            // while gems, coins and tstones never get one.
            int count = (int?)o["count"] ?? ((int?)o["amount"]).GetValueOrDefault();
            if (count > 1 && !(kind == "gem" || kind == "coin" || kind == "tstone"))
                tile.ToolTip = $"{XName(o)} ×{count}";

            return new Border { Margin = new Thickness(6, 10, 6, 6), Child = tile };
        }

        // "My Orders" tab: every purchase with its offer icon, date, cost and
        // whether it still waits in the in-game mailbox.
        static void RenderChristmasOrders(StackPanel page, JArray orders, string currency, JObject d)
        {
            // Maps offer codes to icons so each order can show its offer's picture. Offers without
            // a code are skipped, and grouping keeps the first icon of a repeated code, since
            // ToDictionary would throw on duplicate keys. A missing offers array gives an empty
            // map.
            var icons = (d["offers"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(o => o["code"] != null)
                .GroupBy(o => (string)o["code"])
                .ToDictionary(g => g.Key, g => (string)g.First()["icon"]);

            var list = new StackPanel();
            foreach (var order in orders.OfType<JObject>())
            {
                // Only the status "claimed" shows the claimed pill; any other or missing status is
                // shown as still waiting in the mailbox.
                var state = (string)order["status"] == "claimed"
                    ? XPill(XL("DIAMBIL", "CLAIMED"), "#4A3F73", "#E6E0F5", 11, null)
                    : XPill(XL("DI KOTAK SURAT", "IN MAILBOX"), XGold, XGoldOn, 11, null);
                state.VerticalAlignment = VerticalAlignment.Center;

                var row = new DockPanel();
                DockPanel.SetDock(state, Dock.Right);
                row.Children.Add(state);

                var code = (string)order["code"] ?? "";
                // An order whose code matches no offer passes a null icon to XWell.
                var well = XWell(icons.GetValueOrDefault(code), 52, 44, false);
                well.Margin = new Thickness(0, 0, 14, 0);
                DockPanel.SetDock(well, Dock.Left);
                row.Children.Add(well);

                // A missing cost becomes 0 and a missing label falls back to the code. A cost of 0
                // is shown as a free gift instead of a star price, and a missing time becomes 0
                // before conversion.
                long cost = ((long?)order["cost"]).GetValueOrDefault();
                var label = (string)order["label"] ?? code;
                var text = Ui.Column(2,
                    XText(XEn ? XEnLabel(label) : label, 16, "#FFFFFF", false, true, true),
                    XText(XMonths(Fmt.WibShort(Fmt.FromUnix(((double?)order["at"]).GetValueOrDefault())))
                          + " · " + (cost > 0 ? "★ " + XNum(cost) + " " + currency : XL("Hadiah gratis", "Free gift")),
                          12, XDim, false, false, true));
                text.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(text);

                list.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(10, 9, 14, 9),
                    Margin = new Thickness(0, 4, 0, 4),
                    Child = row
                });
            }
            // The placeholder appears when orders holds no JObject entries, whether the array is
            // empty or holds only other tokens.
            if (list.Children.Count == 0)
                list.Children.Add(XText(XL("Belum ada pembelian. Tukar Bintang Salju di tab Toko Natal.",
                    "No purchases yet. Spend Snow Stars in the Christmas Shop tab."), 14, XSoft, false, false, true));
            page.Children.Add(XGlass(list, 22, new Thickness(14, 12, 14, 12)));

            var hint = XText(XL("Buka Kotak Surat di game (karakter mana pun di akunmu) lalu tekan Terima. Surat yang belum diterima tidak bisa dihapus.",
                "Open the in-game Mailbox (any character on your account) and press Receive. Mail that has not been received cannot be deleted."),
                12.5, XDim, false, false, true);
            hint.Margin = new Thickness(4, 12, 0, 0);
            page.Children.Add(hint);
        }

        /// <summary>
        /// Info tab: the opened christmas event's body text, empty when none is open, plus the
        /// translation hint when the feed translated that event.
        /// </summary>
        void RenderChristmasInfo(StackPanel page)
        {
            var body = XText(_openItem?.Body ?? "", 14.5, "#EEE8F8", false, false, true);
            body.LineHeight = 23;
            body.MaxWidth = 900;
            body.HorizontalAlignment = HorizontalAlignment.Left;
            page.Children.Add(XGlass(body, 22, new Thickness(22, 18, 22, 18)));
            if (_openItem != null && Feed.IsEventTranslated(_openItem.Id))
                page.Children.Add(Ui.TranslatedHint(Feed.EventsLang));
        }

        void TickChristmas()
        {
            // Does nothing until all three countdown labels and the target time exist.
            if (_xmasDays == null || _xmasHours == null || _xmasMins == null || !_xmasCountdownAt.HasValue) return;
            var left = _xmasCountdownAt.Value - DateTimeOffset.UtcNow;
            // Once the target has passed, the countdown holds at zero instead of going negative.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            // Days take the whole total, so they can exceed two digits, while hours and minutes
            // are the remainder parts. With 1 day 3 h 5 min left it shows 01, 03, 05; with 120
            // days left the day label shows 120.
            _xmasDays.Text = ((int)left.TotalDays).ToString("00");
            _xmasHours.Text = left.Hours.ToString("00");
            _xmasMins.Text = left.Minutes.ToString("00");
        }

        async Task BuyChristmasAsync(JObject o, string currency, long balance, string asset)
        {
            // A second call returns at once while a purchase is in flight.
            if (_buying) return;
            var code = (string)o["code"] ?? "";
            int cost = ((int?)o["cost"]).GetValueOrDefault();
            var kind = (string)o["kind"] ?? "item";

            // The warning text depends on kind: currency kinds, mystery gifts and ordinary items
            // each get their own note about delivery that cannot be undone.
            var note = kind == "gem" || kind == "coin" || kind == "tstone"
                ? XL("Dikirim ke kotak surat game; masuk ke karakter yang menerimanya. Tidak bisa dibatalkan.",
                     "Sent to the in-game mailbox; it goes to the character who receives it. This cannot be undone.")
                : kind == "mystery"
                    ? XL("Isi kado diundi saat dibeli dan dikirim ke kotak surat game. Tidak bisa dibatalkan.",
                         "The gift contents are rolled when you buy and sent to the in-game mailbox. This cannot be undone.")
                    : XL("Dikirim ke kotak surat game dan terikat ke karakter yang menerimanya (tidak bisa dijual di market). Tidak bisa dibatalkan.",
                         "Sent to the in-game mailbox and bound to the character who receives it (cannot be sold on the market). This cannot be undone.");
            // The dialog shows the cost and the balance left after it; with balance 50 and cost 20
            // it reads ★ 30. Cancelling returns before any state changes.
            var confirmed = new ShopDialog(Main, XL("Tukar ", "Spend ") + currency, asset, XName(o),
                $"★ {XNum(cost)} {currency} · " + XL("sisa", "left") + " ★ " + XNum(balance - cost),
                note, XL("TUKAR", "BUY"), XL("BATAL", "CANCEL")).ShowDialog().GetValueOrDefault();
            if (!confirmed) return;

            // The flag is set only after confirmation and cleared in finally, so a failed or
            // thrown request still clears it.
            _buying = true;
            try
            {
                var reply = await Api.PostFormAsync("/launcher/christmas/buy",
                    new Dictionary<string, string> { ["code"] = code }, true);
                if (reply.Ok)
                {
                    Toast(XEn ? XName(o) + " bought. Collect it from the in-game mailbox."
                              : reply.ErrorText((string)o["label"] + " dibeli. Ambil di kotak surat game."), false);
                    // Sets tab 1 so the reload below opens the christmas view on that tab.
                    _christmasTab = 1;
                }
                else if (reply.Status == 404)
                    Toast(XL("Event Natal belum aktif di server.", "The Christmas event is not active on the server yet."), true);
                else
                    Toast(XServer(reply, "Pembelian gagal. " + currency + " tidak berkurang.", "Purchase failed. No Snow Stars were spent."), true);
            }
            finally
            {
                _buying = false;
            }
            // The shop reloads after every completed attempt, success or failure, so balance and
            // stock match the server. A thrown request leaves before reaching this line.
            await LoadChristmasAsync();
        }

        // Nav targets may carry a tab name: "elite" opens Elite, "raid" opens
        // Raid straight away instead of making the player pick the event twice.
        public override void Shown(object arg)
        {
            // Any other argument, null included, opens the list, and the opened event item is
            // cleared either way.
            _open = arg is string s && (s == "raid" || s == "elite") ? s : "";
            _openItem = null;
            Render();
            // The refreshes are started without awaiting, so the page renders its current data at
            // once.
            Feed.RefreshEventsAsync(AppState.Settings, false);
            AppState.RefreshRaidAsync(false);
            // Elite starts its own load here, as Open does when the elite card is clicked.
            if (_open == "elite") LoadEliteAsync(false, false);
            _ticker.Start();
        }

        public override void Hidden() => _ticker.Stop();

        void Render()
        {
            // Order matters: a named event view wins over _openItem, so halloween, fishing and
            // christmas, which also set _openItem, use their own renderer. _openItem alone means
            // an ordinary event's detail page.
            _view.Children.Clear();
            _countdowns.Clear();
            if (_open == "raid") RenderRaid();
            else if (_open == "elite") RenderElite();
            else if (_open == "halloween") RenderHalloween();
            else if (_open == "fishing") RenderFishing();
            else if (_open == "christmas") RenderChristmas();
            else if (_openItem != null) RenderInfo(_openItem);
            else RenderList();
        }

        /// <summary>
        /// Sets the page title and adds a back button that clears both _open and _openItem and
        /// rebuilds, which returns to the list.
        /// </summary>
        void Back(string title)
        {
            Title = title;
            var back = Ui.Button("\uE72B", "IconButton", (_, __) => { _open = ""; _openItem = null; Render(); });
            back.Margin = new Thickness(0, 0, 0, 16);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            back.ToolTip = "Kembali ke daftar event";
            _view.Children.Add(back);
        }

        (string text, string colour, string onFill, string meta) Status(EventItem e)
        {
            // Returns pill text, pill colour, text colour on the pill and the meta line. With no
            // raid data the pill reads RAID. An active raid shows its tier, defaulting to
            // "Normal", and boss HP rounded to a whole percent, so 42.6 shows 43%. A disabled
            // schedule or a missing next time shows the off state; otherwise the next start is
            // shown.
            if (e.Type == "raid")
            {
                var raid = AppState.Raid;
                if (raid == null) return ("RAID", "#FF8A4C", "#2A0F02", e.Schedule);
                if (((bool?)raid["raid"]?["active"]).GetValueOrDefault())
                    return ("BERLANGSUNG", "#E3604E", "#1A0A0D",
                        $"Alpha T-Rex · {(string)raid["raid"]?["tier"] ?? "Normal"} · HP {((double?)raid["raid"]?["boss_hp_percent"]).GetValueOrDefault():0}%");
                var next = (string)raid["schedule"]?["next_text"];
                if (!((bool?)raid["schedule"]?["enabled"]).GetValueOrDefault() || next == null)
                    return ("LIBUR", "#5A606B", "#ECECEC", "Jadwal otomatis sedang libur");
                return ("TERJADWAL", "#FFCF5C", "#1A1917", "Berikutnya: " + next);
            }
            if (e.Type == "elite")
            {
                // Elite events are always reported as active with their schedule text.
                return ("AKTIF", "#8FBF6A", "#16240F", e.Schedule);
            }
            // Upcoming is checked before Ended. Each branch reads Start or End through .Value, so
            // it requires that date to be set.
            if (e.Upcoming) return ("SEGERA", "#FFCF5C", "#1A1917", "Mulai " + Fmt.WibDate(e.Start.Value) + " WIB");
            if (e.Ended) return ("SELESAI", "#5A606B", "#ECECEC", "Berakhir " + Fmt.WibDate(e.End.Value) + " WIB");
            // An ongoing event without an end date falls back to its schedule text.
            return ("BERLANGSUNG", "#8FBF6A", "#16240F",
                e.End.HasValue ? "Sampai " + Fmt.WibDate(e.End.Value) + " WIB" : e.Schedule);
        }

        void RenderList()
        {
            Title = "Event";
            // The negative side margins cancel the 7-pixel margin each card gets, so the outer
            // cards line up with the page edges.
            var grid = new UniformGrid { Columns = 2, Margin = new Thickness(-7, 0, -7, 0) };
            foreach (var e in Feed.Events)
            {
                var (text, colour, onFill, meta) = Status(e);
                var title = Ui.Display(e.Title, 22, "Cream");
                var summary = Ui.Text(e.Summary, 13, "TextSoft", false, true);
                summary.MaxHeight = 56;
                summary.Margin = new Thickness(0, 4, 0, 6);
                var metaText = Ui.Text(meta, 12.5, "GoldLight", true, true);

                var content = Ui.Column(0, title, summary, metaText);
                var card = Cards.ArtCard(img => Art.Apply(img, e.Image, "event", e.Id), content, 220,
                    () => Open(e), Ui.Pill(text, colour, onFill, 10.5), 16);
                card.Margin = new Thickness(7);
                // Ended events stay in the list but are faded.
                if (e.Ended) card.Opacity = 0.6;
                grid.Children.Add(card);
            }
            _view.Children.Add(grid);
        }

        void Open(EventItem e)
        {
            // Raid and elite only set _open. Halloween, fishing and christmas also keep the event
            // item, reset their tab state and start an unawaited load. Any other type only sets
            // _openItem, which Render turns into the detail page.
            if (e.Type == "raid" || e.Type == "elite") { _open = e.Type; if (e.Type == "elite") LoadEliteAsync(false, false); }
            else if (e.Type == "halloween") { _open = "halloween"; _openItem = e; _halloweenHistory = false; LoadHalloweenAsync(); }
            else if (e.Type == "fishing") { _open = "fishing"; _openItem = e; _fishingTab = 0; LoadFishingAsync(); }
            else if (e.Type == "christmas") { _open = "christmas"; _openItem = e; _christmasTab = 0; LoadChristmasAsync(); }
            else _openItem = e;
            Render();
            Scroller.ScrollToTop();
        }

        void RenderInfo(EventItem e)
        {
            // Detail page for an ordinary event: art, status line, an optional
            // CTA button and the body text.
            Back(e.Title);
            var (text, colour, _, meta) = Status(e);

            // The art card gets empty content and a no-op click, and the arrow cursor is set so
            // the banner does not look clickable.
            var art = Cards.ArtCard(img => Art.Apply(img, e.Image, "event", e.Id),
                new Border(), 240, () => { }, null, 16);
            art.Cursor = System.Windows.Input.Cursors.Arrow;
            _view.Children.Add(art);

            // Status text and meta share one line, coloured with the status colour.
            var status = Ui.Text(text + "  ·  " + meta, 12.5, "Text", true, true);
            status.Foreground = Ui.Hex(colour);
            status.Margin = new Thickness(0, 18, 0, 10);
            _view.Children.Add(status);

            // The call-to-action button appears only when the event has a link, labelled "BUKA"
            // when no label is given.
            if (e.CtaUrl != null)
            {
                var cta = Ui.Button(e.CtaLabel ?? "BUKA", "GoldButton", (_, __) => Ui.OpenUrl(e.CtaUrl));
                cta.HorizontalAlignment = HorizontalAlignment.Left;
                cta.MinWidth = 220;
                cta.Height = 48;
                cta.Margin = new Thickness(0, 4, 0, 18);
                _view.Children.Add(cta);
            }

            var body = Ui.Text(e.Body, 15, "TextSoft", false, true);
            body.LineHeight = 24;
            body.MaxWidth = 820;
            body.HorizontalAlignment = HorizontalAlignment.Left;
            _view.Children.Add(body);
            if (Feed.IsEventTranslated(e.Id)) _view.Children.Add(Ui.TranslatedHint(Feed.EventsLang));
        }
    }
}
