/*
 * Builds the WPF elements for the Christmas part of the events page from a JSON payload. XmasCards
 * returns a three-card strip of daily missions, account balance and a Christmas Eve scene.
 * RenderChristmasShop appends the shop straight onto the page: a header with a balance chip, one
 * featured hero offer, a five-column grid of the other offers, and a footer note. XBuyState gives
 * each buy button its label and enabled state from the shop-open flag, the per-account limit,
 * mailbox fullness and the balance. Mission and offer text comes from fixed id lookups that fall
 * back to JSON fields, with each label given as an Indonesian and English pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json.Linq;
using SolviLin.Launcher.Controls;

namespace SolviLin.Launcher.Pages
{
    public sealed partial class EventsPage : LauncherPage
    {
        /// <summary>
        /// Three cards: today's missions, the signed-in account's Christmas Stars
        /// balance, and the Christmas Eve scene.
        /// </summary>
        private static Grid XmasCards(JObject d, string currency, long balance, bool eve)
        {
            // Five columns: missions at 1.55 star, a 14px gutter, balance at 1 star, another
            // gutter, and the Eve card at 1 star. For example, at 1000px the 28px of gutters leave
            // 972px, so missions get about 424px and each other card about 274px.
            var g = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.55, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // --- Missions ---
            var ml = new StackPanel();
            var mlHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The reset text is docked right and added before the title, because a DockPanel's
            // last child fills the remaining space, so the title has to come last.
            var reset = XText(XL("reset 00:00 WIB · semua selesai +★25", "resets 00:00 WIB · all done +★25"), 11.5, XDim);
            reset.VerticalAlignment = VerticalAlignment.Bottom;
            DockPanel.SetDock(reset, Dock.Right);
            mlHeader.Children.Add(reset);
            mlHeader.Children.Add(XText(XL("Misi harian Santa", "Santa's daily missions"), 19, "#FFFFFF", bold: true));
            ml.Children.Add(mlHeader);
            // A missing or non-array "missions" value becomes an empty array, and OfType drops any
            // entries that are not objects.
            foreach (JObject m in ((d["missions"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                int stars = (int?)m["stars"] ?? 0;
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // An id that is missing or not in MissionIcon falls back to the dictionary's
                // default value for the well.
                var well = XWell(MissionIcon.GetValueOrDefault((string)m["id"] ?? ""), 46, 46);
                well.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(well, Dock.Left);
                row.Children.Add(well);
                // On Eve the doubling appears only as a "×2" suffix, and the number itself is not
                // multiplied: 5 stars shows "★ 5×2".
                var badge = XText(eve ? $"★ {stars}×2" : $"★ {stars}", 16, XGold, bold: true);
                badge.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(badge, Dock.Right);
                row.Children.Add(badge);
                // The body is added last, so it fills the space between the icon well and the star
                // badge, and its right margin keeps wrapped text off the badge.
                var body = Ui.Column(1,
                    XText(XmasMissionName(m), 16, "#FFFFFF", bold: true, wrap: true),
                    XText(XmasMissionText(m), 12, XDim, wrap: true));
                body.VerticalAlignment = VerticalAlignment.Center;
                body.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(body);
                ml.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                    CornerRadius = new CornerRadius(16), Padding = new Thickness(10, 8, 12, 8),
                    Margin = new Thickness(0, 3, 0, 3), Child = row
                });
            }
            // A count of 1 means only the header is present, so no mission rows were added.
            if (ml.Children.Count == 1)
                ml.Children.Add(XText(XL("Belum ada misi hari ini.", "No missions today yet."), 13, XDim, wrap: true));
            var missionCard = XGlass(ml);
            Grid.SetColumn(missionCard, 0);
            g.Children.Add(missionCard);

            // --- Balance ---
            var mr = new StackPanel();
            mr.Children.Add(XText(XL("SALDO AKUN", "ACCOUNT BALANCE"), 11, XGold, true, wrap: true));
            var bal = XText(Stars(balance), 40, XGold, bold: true);
            bal.Effect = new DropShadowEffect
            {
                // Warm gold glow.
                Color = XColor("#FFD447"), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.6
            };
            bal.Margin = new Thickness(0, 4, 0, 0);
            mr.Children.Add(bal);
            mr.Children.Add(XText(currency, 15, "#FFFFFF", bold: true, wrap: true));
            // A missing "lifetime" value shows as zero.
            var earn = XText(XL("Total didapat ", "Earned in total ") + Stars((long?)d["lifetime"] ?? 0), 12.5, XDim, wrap: true);
            earn.Margin = new Thickness(0, 8, 0, 0);
            mr.Children.Add(earn);
            var note = XText(XL(
                "Dari misi harian Santa dan kalender login Natal di game (total 1.500 ★). Semua karakter di akunmu berbagi saldo ini.",
                "From Santa's daily missions and the in-game Christmas login calendar (1,500 ★ in total). Every character on your account shares this balance."), 12, XDim, wrap: true);
            note.Margin = new Thickness(0, 6, 0, 0);
            mr.Children.Add(note);
            var balanceCard = XGlass(mr);
            Grid.SetColumn(balanceCard, 2);
            g.Children.Add(balanceCard);

            // --- Christmas Eve: snow scene, double mission stars, and Mystery
            // Gifts on the first calendar claim.
            var xmColors = new System.Collections.Generic.List<(string ch, double at)>
            {
                ("#BDE7FF", 0), ("#5C8DF0", 0.6), ("#3A4FC9", 1)
            };
            // The snow image and the text share one cell. The snow is added first so the text
            // draws over it, and its negative margins push it past the bottom-right corner, where
            // the card's ClipToBounds trims it.
            var scene = new Grid();
            var snow = XIconImage("xmas_snow", 150, 0.9);
            snow.HorizontalAlignment = HorizontalAlignment.Right;
            snow.VerticalAlignment = VerticalAlignment.Bottom;
            snow.Margin = new Thickness(0, 0, -10, -10);
            scene.Children.Add(snow);
            var mc = new StackPanel();
            mc.Children.Add(XText(XL("MALAM NATAL", "CHRISTMAS EVE"), 11, "#0D1E4A", true, wrap: true));
            mc.Children.Add(XText(XL("24 Des", "24 Dec"), 32, "#0D1E4A", bold: true));
            var note24 = XText(XL(
                "18:00–24:00 WIB salju lebat + hadiah misi ★×2. " +
                "25 Des: klaim kalender pertama = 3 Kotak Kado Misteri.",
                "18:00–24:00 WIB heavy snow + mission stars ★×2. " +
                "25 Dec: your first calendar claim = 3 Mystery Gift Boxes."), 12.5, "#0D1E4A", true, wrap: true);
            note24.MaxWidth = 210; note24.HorizontalAlignment = HorizontalAlignment.Left;
            note24.Margin = new Thickness(0, 6, 0, 0);
            mc.Children.Add(note24);
            scene.Children.Add(mc);
            var eveCard = new Border { CornerRadius = new CornerRadius(22), Padding = new Thickness(18, 16, 18, 16), ClipToBounds = true, Child = scene };
            // The stops in xmColors run from offset 0 through 0.6 to 1.
            eveCard.Background = XGradient(150, xmColors.ToArray());
            Grid.SetColumn(eveCard, 4);
            g.Children.Add(eveCard);

            return g;
        }

        // ---- Christmas shop ----
        // Featured: the main-prize offer as a full-width hero over a snow scene.
        // Regulars: the remaining offers in a 5-column grid.
        private void RenderChristmasShop(StackPanel page, JObject d, string currency, long balance, bool open,
            int pending, int maxPending)
        {
            // The mailbox counts as full only when maxPending is positive. A limit of 0 or less
            // turns the check off, and pending 5 with maxPending 5 counts as full.
            bool full = maxPending > 0 && pending >= maxPending;

            var header = new DockPanel { Margin = new Thickness(2, 0, 2, 12) };
            // A 999 radius rounds the ends fully whatever the chip's height, giving a pill.
            var chip = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(14, 7, 14, 6) };
            chip.VerticalAlignment = VerticalAlignment.Center;
            chip.Background = XGradient(180, (XGold, 0), (XGoldDeep, 1));
            chip.BorderBrush = Ui.Hex(XGoldEdge);
            chip.BorderThickness = new Thickness(0, 0, 0, 3);
            chip.Child = XText(Stars(balance), 17, XGoldOn, bold: true);
            // The chip is docked right before the title is added, so the title fills the rest of
            // the header.
            DockPanel.SetDock(chip, Dock.Right);
            header.Children.Add(chip);
            header.Children.Add(XText(XL("Toko Natal", "Christmas Shop"), 26, "#FFFFFF", bold: true));
            page.Children.Add(header);

            var offers = ((d["offers"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            // With no offers the header and balance chip still show, but the method returns early,
            // so no hero, grid or footer note is added.
            if (offers.Count == 0)
            {
                page.Children.Add(XText(XL("Belum ada barang di toko.", "The shop has no items yet."), 14, XSoft, wrap: true));
                return;
            }

            // Only the first offer whose badge equals "UTAMA" in any case becomes the hero. A
            // missing badge does not match, and any later "UTAMA" offers stay in the grid.
            var hero = offers.FirstOrDefault(o => string.Equals((string)o["badge"], "UTAMA", StringComparison.OrdinalIgnoreCase));
            if (hero != null) page.Children.Add(XmasFeatured(hero, currency, balance, open, full));

            // With five uniform columns, 7 regular offers fill two rows and leave three empty
            // cells in the second.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Margin = new Thickness(-6, 10, -6, 0) };
            // The exclusion compares references, so only the hero object is skipped. When there is
            // no hero, every offer goes into the grid.
            foreach (JObject o in offers.Where(o => o != hero))
                grid.Children.Add(ChristmasTile(o, currency, balance, open, full));
            page.Children.Add(grid);

            // A missing "shop_end" falls back to a fixed date string, which goes through the same
            // formatting.
            string shopEnd = XMonths(ShortWib((string)d["shop_end"] ?? "7 Jan 2027"));
            // When the mailbox is full, the pink pending-count warning replaces the usual delivery
            // and shop-end note.
            var note = XText(full ? XL(
                $"Kotak surat penuh: {pending} dari {maxPending} kiriman belum diambil. " +
                "Terima dulu di game, lalu belanja lagi.",
                $"Mailbox full: {pending} of {maxPending} deliveries not collected yet. " +
                "Receive them in game first, then shop again.") : XL(
                "Barang dikirim ke Kotak Surat game · karakter pertama yang menekan Terima mendapat barangnya · " +
                "tidak bisa dijual di market · toko buka sampai " + shopEnd + ".",
                "Items go to the in-game Mailbox · the first character to press Receive gets them · " +
                "cannot be sold on the market · shop open until " + shopEnd + "."), 12.5,
                full ? "#FFB3BD" : XDim, wrap: true);
            note.Margin = new Thickness(4, 14, 4, 0);
            note.TextAlignment = TextAlignment.Center;
            page.Children.Add(note);
        }

        /// <summary>
        /// Label priority is closed, then owned (limit reached), then mail full, then short of
        /// stars (showing the shortfall), otherwise the cost. A limit of 0 means unlimited, and a
        /// missing cost is 0, so the offer is never short. For example, cost 300 and balance 120
        /// gives "Need ★ 180", disabled.
        /// </summary>
        private static (string label, bool enabled) XBuyState(JObject o, long balance, bool open, bool full)
        {
            int cost = (int?)o["cost"] ?? 0, limit = (int?)o["limit"] ?? 0, bought = (int?)o["bought"] ?? 0;
            bool maxed = limit > 0 && bought >= limit, broke = balance < cost;
            return (!open ? XL("TUTUP", "CLOSED") : maxed ? XL("SUDAH DIBELI", "OWNED") :
                    full ? XL("SURAT PENUH", "MAIL FULL") :
                    broke ? XL("Kurang ★ ", "Need ★ ") + XNum(cost - balance) : Stars(cost),
                    open && !maxed && !broke && !full);
        }

        /// <summary>Main prize: a glowing icon well and a pill on the full-width hero,
        /// over a gradient scene with falling snow.</summary>
        private Border XmasFeatured(JObject o, string currency, long balance, bool open, bool full)
        {
            // The label and enabled state are computed once at render time and do not update until
            // the shop is rendered again.
            var (label, enabled) = XBuyState(o, balance, open, full);
            int limit = (int?)o["limit"] ?? 0, bought = (int?)o["bought"] ?? 0;
            var body = new DockPanel();
            var well = new Grid { Width = 128, Height = 128, Margin = new Thickness(0, 0, 18, 0) };
            // The 150px glow is added before the icon so the icon draws on top. It is larger than
            // the 128px well, so it spreads past the well's edges.
            well.Children.Add(XGlow("#FFE07A", 150, alpha: 140));
            var icon = XIconImage((string)o["icon"], 112); icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center; XBob(icon, 0, 6);
            well.Children.Add(icon);
            DockPanel.SetDock(well, Dock.Left);
            body.Children.Add(well);
            // The click handler captures this render's offer object and balance and passes them,
            // with the offer's icon path, to BuyChristmasAsync.
            var buy = XButton(label, true, 18, new Thickness(30, 12, 30, 11), 13, enabled, () => BuyChristmasAsync(o, currency, balance, XIconPath((string)o["icon"])));
            buy.VerticalAlignment = VerticalAlignment.Center;
            buy.MinWidth = 180;
            // The button is docked right before the text panel is added, so the text fills the
            // middle between the well and the button.
            DockPanel.SetDock(buy, Dock.Right);
            body.Children.Add(buy);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var mp = XPill(XL("HADIAH UTAMA", "MAIN PRIZE"), XPink, "#FFFFFF", 10.5);
            mp.HorizontalAlignment = HorizontalAlignment.Left;
            text.Children.Add(mp);
            var nm = XText(XName(o), 24, "#FFFFFF", bold: true, wrap: true);
            nm.Margin = new Thickness(0, 6, 0, 2);
            text.Children.Add(nm);
            // A limited offer shows progress, such as bought 1 of limit 3 giving "1 / 3 per
            // account". A limit of 0 or a missing limit shows "no limit".
            text.Children.Add(XText(ChristmasKind(o) + " · " + (limit > 0 ? $"{bought} / {limit} " + XL("per akun", "per account") : XL("tanpa batas", "no limit")),
                13, "#F0E6F7", wrap: true));
            body.Children.Add(text);
            var card = new Border { CornerRadius = new CornerRadius(21), Padding = new Thickness(16), ClipToBounds = true };
            var over = new Grid();
            // The snow layer is added before the body, so it sits behind the icon, text and
            // button, and the card's ClipToBounds keeps it inside the rounded card.
            over.Children.Add(XSnow(1000, 160, 26, 3, 0.8));
            over.Children.Add(body);
            card.Child = over;
            card.Background = XGradient(120, ("#3A1F86", 0), ("#5B1A7A", 0.55), ("#B3204F", 1));
            // The outer border's 3px padding shows its gradient as a frame around the card. The
            // inner radius is 21, which is 24 minus 3, so the two curves stay parallel.
            return new Border
            {
                CornerRadius = new CornerRadius(24), Padding = new Thickness(3),
                Background = XGradient(110, (XGold, 0), (XPink, 0.5), (XMint, 1)),
                Child = card,
                Effect = new DropShadowEffect { Color = XColor(XPink), BlurRadius = 34, ShadowDepth = 12, Direction = 270, Opacity = 0.35 }
            };
        }

        /// <summary>
        /// Categorizes an offer by checking "kind" first and then the "prototype" prefix.
        /// "reins_phenacodus" must be tested before "reins_", or it would read as Mount. A missing
        /// kind becomes "item" and a missing prototype becomes empty, so both end at Handheld.
        /// </summary>
        private static string ChristmasKind(JObject o)
        {
            string kind = (string)o["kind"] ?? "item";
            if (kind == "gem" || kind == "coin" || kind == "tstone") return XL("Mata uang", "Currency");
            if (kind == "mystery") return XL("Isi acak", "Random");
            if (kind == "snowman") return XL("Dekorasi", "Decoration");
            string proto = (string)o["prototype"] ?? "";
            if (proto.StartsWith("necklace_")) return XL("Aksesori", "Accessory");
            if (proto.StartsWith("capsulated_")) return XL("Dekorasi", "Decoration");
            if (proto.StartsWith("hat_")) return XL("Topi", "Hat");
            if (proto.StartsWith("clothes_")) return XL("Kostum", "Costume");
            if (proto.StartsWith("reins_phenacodus")) return XL("Peliharaan", "Pet");
            if (proto.StartsWith("reins_")) return XL("Tunggangan", "Mount");
            return XL("Pegangan", "Handheld");
        }

        /// <summary>
        /// The three known mission ids get fixed names. Any other mission uses its JSON "name" with
        /// the "[Natal] " prefix removed, or an empty string when the name is missing.
        /// </summary>
        private static string XmasMissionName(JObject m)
        {
            switch ((string)m["id"])
            {
                case "daily_srv_xmas_snow": return XL("Kumpulkan Salju", "Snow Gathering");
                case "daily_srv_xmas_cook": return XL("Pesta Natal", "Christmas Feast");
                case "daily_srv_xmas_gift": return XL("Kurir Santa", "Santa's Courier");
                default: return ((string)m["name"] ?? "").Replace("[Natal] ", "");
            }
        }

        /// <summary>
        /// The known ids get fixed descriptions, and other missions use the JSON "text" or an empty
        /// string.
        /// </summary>
        private static string XmasMissionText(JObject m)
        {
            switch ((string)m["id"])
            {
                case "daily_srv_xmas_snow": return XL("10 Salju dari memungut tumbuhan liar (kecuali pulau gurun & vulkanik)", "10 Snow from picking wild plants (not on desert & volcanic islands)");
                case "daily_srv_xmas_cook": return XL("Masak 3 hidangan apa saja", "Cook any 3 dishes");
                case "daily_srv_xmas_gift": return XL("Selesaikan 1 misi di Communication Center", "Finish 1 Communication Center mission");
                default: return (string)m["text"] ?? "";
            }
        }

        // Relative path of an offer icon's art under durango/xmas/, or null when
        // the icon is unknown.
        private static string XIconPath(string icon)
        {
            // A path is built only when XIcon returns something for the icon. Otherwise the result
            // is null.
            return XIcon(icon) == null ? null : "durango/xmas/" + icon + ".png";
        }
    }
}
