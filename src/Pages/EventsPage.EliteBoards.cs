/*
 * Renders two event boards from cached JSON: a weekly Alpha kill board from `_kills` and an Alpha
 * reins drop board from `_drops`, appending WPF elements to `_view`. Both methods follow the same
 * order. While their data is still null, they show either the stored error text or a loading
 * placeholder, and they start a load only when no error is stored. Once the data is present, every
 * field is read with a fallback default, so missing keys still produce a full layout. `_killIndex`
 * keeps the chosen kill across calls to `Render()`, which rebuilds the page after a pill is
 * clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

public sealed partial class EventsPage : LauncherPage
{
    private void RenderEliteKills()
    {
        // The load is fired without being awaited, so this pass shows only the placeholder. Every
        // pass made while the data is still null and no error is stored starts another
        // `LoadKillsAsync` call.
        if (_kills == null)
        {
            _view.Children.Add(_killsError != null
                ? Ui.Card(Ui.Text(_killsError, 14, "TextMuted"))
                : Ui.Empty("Memuat peringkat Alpha…"));
            if (_killsError == null) _ = LoadKillsAsync();
            return;
        }
        // A missing key gives a null token, and the cast then yields null, so the defaults here
        // apply: 0 gems, a 500 cap, 35 per kill, and a 0.02 share, which becomes 2 after the
        // multiplication by 100.
        int gemWeek = ((int?)_kills["gem_week"]).GetValueOrDefault();
        int gemCap = ((int?)_kills["gem_cap"]).GetValueOrDefault(500);
        int gemPerKill = ((int?)_kills["gem_per_kill"]).GetValueOrDefault(35);
        double minShare = ((double?)_kills["min_share"]).GetValueOrDefault(0.02) * 100;
        var kills = ((_kills["kills"] as JArray ?? new JArray()).OfType<JObject>()).ToList();

        var fill = new Border
        {
            Background = Ui.Brush("Gold"), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var track = new Grid { Height = 8, Margin = new Thickness(0, 8, 0, 6) };
        track.Children.Add(new Border { Background = Ui.Brush("Field"), CornerRadius = new CornerRadius(4) });
        track.Children.Add(fill);
        // The width is recomputed on every resize of the track. For example, 600 of 500 gives a
        // ratio of 1.2, which is clamped to a full bar. A cap of 0 gives an empty bar instead of
        // dividing by zero.
        track.SizeChanged += (_, e) => fill.Width = e.NewSize.Width *
            Math.Clamp(gemCap > 0 ? (double)gemWeek / gemCap : 0, 0, 1);

        var summary = Ui.Card(Ui.Column(2,
            Ui.Text("GEM ALPHA MINGGU INI", 11, "TextMuted", true),
            Ui.Display($"{gemWeek} / {gemCap}", 28, "GoldLight"),
            track,
            Ui.Text($"+{gemPerKill} Warp Gem per kill (min. {minShare:0}% damage) · sisa {Math.Max(0, gemCap - gemWeek)} · reset Senin 00:00 WIB",
                12, "TextSoft")), true);
        summary.Margin = new Thickness(0, 12, 0, 12);
        _view.Children.Add(summary);

        if (kills.Count == 0)
        {
            _view.Children.Add(Ui.Card(Ui.Text("Belum ada Alpha yang dikalahkan sejak fitur ini aktif.",
                14, "TextMuted")));
            return;
        }
        // The stored index may point past a shorter list after new data arrives, so it is clamped.
        // The early return above guarantees at least one kill here, so the upper bound is never
        // negative.
        _killIndex = Math.Clamp(_killIndex, 0, kills.Count - 1);
        var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Only the first six kills become pills. An index above 5 highlights the sixth pill while
        // `kills[_killIndex]` is still the kill shown below. Clicking a pill stores its index and
        // rebuilds the whole page.
        var pillRow = Pills("killpick",
            kills.Take(6).Select(k => $"{(string)k["boss"]} · {Fmt.ToWib(Fmt.FromUnix(((double?)k["at"]).GetValueOrDefault())):ddd HH:mm}"),
            Math.Min(_killIndex, 5), i => { _killIndex = i; Render(); }).Item1;
        tabs.Children.Add(pillRow);
        _view.Children.Add(tabs);

        var kill = kills[_killIndex];
        var rows = (kill["rows"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // The anchor is the largest share among the rows, or 0 when there are no rows. The same
        // value is passed to every `KillRow` call, including the extra own row.
        double anchor = rows.Select(r => ((double?)r["share"]).GetValueOrDefault()).DefaultIfEmpty(0).Max();
        var history = new StackPanel();
        var ts = Fmt.WibShort(Fmt.FromUnix(((double?)kill["at"]).GetValueOrDefault()));
        var headerBand = new Border { Padding = new Thickness(12, 6, 12, 12) };
        headerBand.Child = Ui.Column(2,
            Ui.Display((string)kill["boss"] ?? "Alpha", 24, "Cream"),
            Ui.Text($"Dikalahkan {ts} · {(int?)kill["hunters"] ?? rows.Count} pemburu · total {Fmt.Num((long)((double?)kill["total"]).GetValueOrDefault())} damage", 12.5, "TextSoft"));
        history.Children.Add(headerBand);
        history.Children.Add(Boards.HeaderRow(Boards.KillColumns,
            new[] { ("RANK", false), ("PEMBURU", false), ("DAMAGE", true), ("PORSI", false), ("HADIAH", true) }));
        foreach (var r in rows)
            history.Children.Add(Boards.KillRow(r, minShare, anchor, false));
        // The own entry is appended only when no row has `mine` equal to true. For a row whose
        // `mine` is missing, the negation of null is null and `?? true` counts it as not mine. A
        // row with true gives false, which fails `All`.
        if (kill["me"] is JObject meObj && rows.All(r => !(bool?)r["mine"] ?? true))
            history.Children.Add(Boards.KillRow(meObj, minShare, anchor, true));
        _view.Children.Add(Ui.Card(history, false, new Thickness(10)));

        var footer = Ui.Text($"Min. {minShare:0}% damage = +{gemPerKill} Warp Gem dan kesempatan reins. 1 hadiah per akun per kill.",
            12, "TextDim", false, true);
        footer.Margin = new Thickness(2, 10, 0, 0);
        _view.Children.Add(footer);
    }

    private void RenderEliteDrops()
    {
        if (_drops == null)
        {
            _view.Children.Add(_dropsError != null
                ? Ui.Card(Ui.Text(_dropsError, 14, "TextMuted"))
                : Ui.Empty("Memuat drop Alpha…"));
            // This mirrors the kill board: while `_drops` is null, the page shows the error or
            // placeholder and starts `LoadDropsAsync` only when no error is stored.
            if (_dropsError == null) _ = LoadDropsAsync();
            return;
        }
        var stats = new UniformGrid { Columns = 4, Margin = new Thickness(-6, 12, -6, 6) };
        stats.Children.Add(Boards.Stat("REINS JATUH MINGGU INI",
            Fmt.Num(((long?)_drops["week_drops"]).GetValueOrDefault()),
            "dari " + Fmt.Num(((long?)_drops["week_rolls"]).GetValueOrDefault()) + " kesempatan", "GoldLight"));
        stats.Children.Add(Boards.Stat("TOTAL TERCATAT",
            Fmt.Num(((long?)_drops["total_drops"]).GetValueOrDefault()), "reins Alpha", "Cream"));
        // The share thresholds multiply a nullable value, so a missing key stays null and falls
        // back to 5 or 2. A value of 0.05 displays as 5.
        stats.Children.Add(Boards.Stat("PELUANG PER AKUN",
            Chance(((double?)_drops["chance_high"]).GetValueOrDefault(0.025)),
            $"≥{((double?)_drops["share_high"] * 100 ?? 5.0):0}% dmg · {Chance(((double?)_drops["chance_low"]).GetValueOrDefault(0.02))} di ≥{((double?)_drops["share_low"] * 100 ?? 2.0):0}% · {Chance(((double?)_drops["chance_repeat"]).GetValueOrDefault(0.005))} pernah dapat", "Cream"));
        bool myWon = ((bool?)_drops["my_won"]).GetValueOrDefault();
        stats.Children.Add(Boards.Stat("PELUANGMU SAAT INI",
            Chance(((double?)_drops["my_chance"]).GetValueOrDefault(0.025)),
            myWon ? "akunmu pernah dapat reins" : "belum pernah dapat reins", myWon ? "Cream" : "Teal", true));
        _view.Children.Add(stats);

        // The layout has three columns: the recent-drops card fills the star column, an 18-pixel
        // gap follows, and the per-Alpha card sits in the fixed 330-pixel column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

        var recent = new StackPanel();
        recent.Children.Add(Ui.Display("DROP TERBARU", 18, "Cream"));
        var drops = (_drops["recent"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        foreach (var d in drops)
        {
            double chance = ((double?)d["chance"]).GetValueOrDefault();
            // The label comes from the roll's chance: 0.005 gives ULANG, 0.02 gives RENDAH, and
            // 0.025 or more gives TINGGI. These cut points bracket the defaults used in the stats
            // above.
            string label = chance <= 0.006 ? "ULANG" : chance >= 0.025 ? "TINGGI" : "RENDAH";
            var pill = label == "TINGGI" ? Ui.Pill(label, "#29F2B630", "#FFCF5C", 11)
                : label == "RENDAH" ? Ui.Pill(label, "#248FBF6A", "#8FBF6A", 11)
                : Ui.Pill(label, "#34302B", "#D8CFBF", 11);
            pill.VerticalAlignment = VerticalAlignment.Center;
            var line = new TextBlock { FontSize = 14, Foreground = Ui.Brush("Text"), TextTrimming = TextTrimming.CharacterEllipsis };
            line.Inlines.Add(new Run((string)d["name"] ?? "?") {
                FontWeight = FontWeights.Bold, Foreground = Ui.Brush(((bool?)d["mine"]).GetValueOrDefault() ? "GoldLight" : "Text") });
            line.Inlines.Add(new Run(" mendapat ") { Foreground = Ui.Brush("TextMuted") });
            line.Inlines.Add(new Run("Reins " + ((string)d["boss"] ?? "Alpha")) {
                FontWeight = FontWeights.Bold, Foreground = Ui.Brush("GoldLight") });
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The pill is docked right and added before the text column. The DockPanel's last
            // child fills the remaining width, so the text takes the rest and trims with an
            // ellipsis.
            DockPanel.SetDock(pill, Dock.Right);
            row.Children.Add(pill);
            row.Children.Add(Ui.Column(2, line,
                Ui.Text($"{Fmt.WibShort(Fmt.FromUnix(((double?)d["at"]).GetValueOrDefault()))} · {Boards.Percent(((double?)d["share"]).GetValueOrDefault())} damage · peluang {Chance(chance)}", 12, "TextMuted", false, false)));
            recent.Children.Add(row);
        }
        if (drops.Count == 0) recent.Children.Add(Ui.Text("Belum ada reins Alpha yang jatuh.", 13.5, "TextDim", false, true));
        // No column is set on this card, so it lands in the star column 0.
        grid.Children.Add(Ui.Card(recent));

        var panel = new StackPanel();
        panel.Children.Add(Ui.Display("PER ALPHA", 18, "Cream"));
        var table = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        // The value -1 marks the star-width name column, and the others are fixed pixel widths.
        foreach (double w in new[] { -1.0, 64, 44, 66 })
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
        var headers = new[] { "ALPHA", "PELUANG", "DROP", "TERAKHIR" };
        for (int i = 0; i < headers.Length; i++)
        {
            var t = Ui.Text(headers[i], 11, "TextMuted", true, false);
            if (i > 0) t.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(t, i);
            table.Children.Add(t);
        }
        panel.Children.Add(table);
        // Only the first ten bosses are listed.
        foreach (var r in (_drops["per_boss"] as JArray ?? new JArray()).OfType<JObject>().Take(10))
        {
            var g = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Each row is its own Grid, and it copies the header's column widths so its cells line
            // up under the headings.
            foreach (var c in table.ColumnDefinitions) g.ColumnDefinitions.Add(new ColumnDefinition { Width = c.Width });
            double last = ((double?)r["last"]).GetValueOrDefault();
            // A `last` value of 0 or less, including a missing key, shows a dash instead of a
            // date.
            string[] vals = { (string)r["boss"] ?? "?", Fmt.Num(((long?)r["rolls"]).GetValueOrDefault()), Fmt.Num(((long?)r["drops"]).GetValueOrDefault()),
                              last > 0 ? Fmt.ToWib(Fmt.FromUnix(last)).ToString("d MMM", Fmt.Id) : "—" };
            var cells = new FrameworkElement[] {
                Ui.Text(vals[0], 13.5, "Text", true, false),
                Ui.Text(vals[1], 13.5, "TextSoft", false, false),
                Ui.Display(vals[2], 15, "GoldLight"),
                Ui.Text(vals[3], 12, "TextMuted", false, false),
            };
            for (int i = 0; i < cells.Length; i++)
            {
                // Every column after the first is right-aligned to match its header.
                if (i > 0) cells[i].HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(cells[i], i);
                g.Children.Add(cells[i]);
            }
            panel.Children.Add(g);
        }
        var note = Ui.Text("Peluang = berapa kali akun memenuhi syarat damage. Reins dikunci ke akun pemenang.", 12, "TextDim", false, true);
        note.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(note);
        var rightCard = Ui.Card(panel);
        Grid.SetColumn(rightCard, 2);
        grid.Children.Add(rightCard);

        _view.Children.Add(grid);
    }
}
