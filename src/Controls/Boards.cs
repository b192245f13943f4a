/*
 * Builds leaderboard rows as WPF elements from JObject records. Each row method reads its fields,
 * substituting 0 or "?" when one is missing, and places cells with At into a Grid that Columns
 * builds from the shared width arrays. Wrap then frames the grid, marking the viewer's own row and
 * a pinned row. HeaderRow takes the same width array, so its labels line up with the rows beneath.
 * Stat builds a separate summary card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Controls;

/// <summary>
/// Rank board rows. Damage, DPS and Kill boards share one presentation — rank
/// numeral, name, right-aligned figures.
/// </summary>
public static class Boards
{
    // damage board: rank · name+level · total · hits · best
    public static readonly double[] DamageColumns = { 56, -1, 140, 90, 170 };
    // kill board: rank · name · damage · share + bar · gem
    public static readonly double[] KillColumns = { 56, -1, 110, 170, 90 };

    /// <summary>
    /// Ranks 1 to 3 get their own colours; any other value, including 0 from a missing rank, gets
    /// the muted default.
    /// </summary>
    public static string RankColor(int rank) => rank switch
    {
        1 => "#FFCF5C",
        2 => "#D8CFBF",
        3 => "#C98A5A",
        _ => "#8F877A",
    };

    /// <summary>
    /// Formats with one decimal place using Fmt.Id, then appends a percent sign, so 12.34 becomes
    /// "12.3" plus the percent sign.
    /// </summary>
    public static string Percent(double share) => share.ToString("0.0", Fmt.Id) + "%";

    /// <summary>
    /// A negative width makes a star column that takes the leftover space. For DamageColumns the
    /// name column gets the total width minus 56+140+90+170 = 456.
    /// </summary>
    private static Grid Columns(params double[] widths)
    {
        var g = new Grid();
        foreach (var w in widths)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w),
            });
        return g;
    }

    /// <summary>
    /// Sets the attached Grid.Column and returns the element, so a cell can be placed and added in
    /// one expression.
    /// </summary>
    private static T At<T>(T e, int col) where T : UIElement
    {
        Grid.SetColumn(e, col);
        return e;
    }

    /// <summary>
    /// Each entry in cols matches the column of the same index. Right-aligned labels sit over
    /// right-aligned figures. Left-aligned labels past the second column get a 16-unit indent, the
    /// same as the share bar's left margin in KillRow.
    /// </summary>
    public static UIElement HeaderRow(double[] widths, params (string Label, bool Right)[] cols)
    {
        var g = Columns(widths);
        for (int i = 0; i < cols.Length; i++)
        {
            var t = Ui.Text(cols[i].Label, 11, "TextMuted", bold: true);
            if (cols[i].Right) t.HorizontalAlignment = HorizontalAlignment.Right;
            else if (i > 1) t.Margin = new Thickness(16, 0, 0, 0);
            g.Children.Add(At(t, i));
        }
        return new Border
        {
            Child = g,
            Padding = new Thickness(12, 4, 12, 8),
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// The two flags are independent. mine tints the background, while pinned swaps the bottom
    /// divider for a gold top border.
    /// </summary>
    private static Border Wrap(Grid g, bool mine, bool pinned = false) => new()
    {
        Child = g,
        Padding = new Thickness(12, 8, 12, 8),
        Background = mine
            ? Ui.Hex("#1AF2B630")
            : Brushes.Transparent,
        BorderBrush = pinned ? Ui.Brush("Gold") : Ui.Brush("SurfaceHi"),
        BorderThickness = pinned ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1),
        CornerRadius = new CornerRadius(2),
    };

    /// <summary>
    /// The viewer's own row shows cream only past rank 3, so the top three keep their rank colours
    /// even when the row is the viewer's.
    /// </summary>
    private static TextBlock RankText(int rank, bool mine)
    {
        var t = Ui.Display($"#{rank}", 18, "Cream");
        t.Foreground = mine && rank > 3 ? Ui.Brush("Cream") : Ui.Hex(RankColor(rank));
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// byBest swaps which figure is the headline and which is secondary. With byBest true, total
    /// 5000 and best 800, column 2 shows 800 and column 4 shows 5000 over "terkuat di " plus
    /// best_dino.
    /// </summary>
    public static UIElement DamageRow(JObject r, bool byBest = false, bool pinned = false)
    {
        int rank = (int?)r["rank"] ?? 0;
        bool mine = (bool?)r["mine"] == true;

        var g = Columns(DamageColumns);
        g.Children.Add(At(RankText(rank, mine), 0));

        // A missing or zero level shows a single space, so the subline still takes up a line's
        // height.
        int level = (int?)r["level"] ?? 0;
        g.Children.Add(At(Ui.Column(0,
            Ui.Text(((string?)r["name"] ?? "?") + (mine ? "  (kamu)" : ""), 14, mine ? "GoldLight" : "Text", bold: true),
            Ui.Text(level > 0 ? $"Lv.{level}" : " ", 11.5, "TextMuted")), 1));

        long total = (long?)r["total"] ?? 0;
        long best = (long?)r["best"] ?? 0;
        // Where the damage happened is a side fact, not a sort key — it belongs on
        // the subline under the number, never an extra column.
        string where = (string?)r["best_dino"] ?? "";

        var metric = Ui.Display(Fmt.Num(byBest ? best : total), 17, "GoldLight");
        metric.HorizontalAlignment = HorizontalAlignment.Right;
        metric.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(metric, 2));
        var hits = Ui.Text(Fmt.Num((long?)r["hits"] ?? 0), 13.5, "TextSoft");
        hits.HorizontalAlignment = HorizontalAlignment.Right;
        hits.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(hits, 3));

        // the metric this board does not rank by, with where the damage landed
        var secondary = Ui.Column(0,
            Ui.Text(Fmt.Num(byBest ? total : best), 13.5, "Text", bold: true),
            Ui.Text((byBest ? "terkuat di " : "") + where, 11.5, "TextMuted"));
        // Right-aligns each line of the stacked cell so it meets the column edge like the single
        // figures.
        foreach (UIElement child in secondary.Children)
            ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Right;
        g.Children.Add(At(secondary, 4));

        return Wrap(g, mine, pinned);
    }

    public static UIElement DpsRow(JObject r, bool pinned = false)
    {
        int rank = (int?)r["rank"] ?? 0;
        bool mine = (bool?)r["mine"] == true;

        var g = Columns(DamageColumns);
        g.Children.Add(At(RankText(rank, mine), 0));

        int level = (int?)r["level"] ?? 0;
        g.Children.Add(At(Ui.Column(0,
            Ui.Text(((string?)r["name"] ?? "?") + (mine ? "  (kamu)" : ""), 14, mine ? "GoldLight" : "Text", bold: true),
            Ui.Text(level > 0 ? $"Lv.{level}" : " ", 11.5, "TextMuted")), 1));

        // dps is read as a double and rounded with Math.Round's default to-even rule, so 2.5
        // becomes 2, before Fmt.Num formats it.
        var dps = Ui.Display(Fmt.Num((long)Math.Round((double?)r["dps"] ?? 0)), 17, "GoldLight");
        dps.HorizontalAlignment = HorizontalAlignment.Right;
        dps.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(dps, 2));

        var hits = Ui.Text(Fmt.Num((long?)r["dps_hits"] ?? 0), 13.5, "TextSoft");
        hits.HorizontalAlignment = HorizontalAlignment.Right;
        hits.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(hits, 3));

        // When dps_dino is missing, the concatenation leaves the subline as just "di ".
        var best = Ui.Column(0,
            Ui.Text(Fmt.Num((long?)r["best"] ?? 0), 13.5, "Text", bold: true),
            Ui.Text("di " + (string?)r["dps_dino"], 11.5, "TextMuted"));
        foreach (UIElement child in best.Children)
            ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Right;
        g.Children.Add(At(best, 4));

        return Wrap(g, mine, pinned);
    }

    /// <summary>
    /// share and minSharePercent are both percent values. topShare is the largest share on the
    /// board and scales every bar.
    /// </summary>
    public static UIElement KillRow(JObject r, double minSharePercent, double topShare,
        bool pinned = false)
    {
        int rank = (int?)r["rank"] ?? 0;
        bool mine = (bool?)r["mine"] == true;
        double share = (double?)r["share"] ?? 0;

        var g = Columns(KillColumns);
        g.Children.Add(At(RankText(rank, mine), 0));

        var name = Ui.Text(((string?)r["name"] ?? "?") + (mine ? "  (kamu)" : ""), 14,
            mine ? "GoldLight" : "Text", bold: true);
        name.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(name, 1));

        // damage is read as a double, and the cast to long truncates it toward zero.
        var dmg = Ui.Text(Fmt.Num((long)((double?)r["damage"] ?? 0)), 14, "TextSoft", bold: true);
        dmg.HorizontalAlignment = HorizontalAlignment.Right;
        dmg.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(dmg, 2));

        // share bar, scaled against the top share
        var bar = new Grid { Height = 6, Margin = new Thickness(16, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(new Border { Background = Ui.Brush("Field"), CornerRadius = new CornerRadius(3) });
        // The fill width is share/topShare capped at 1, times 90, and never below 3. topShare is
        // floored at 0.1 so a zero top cannot divide by zero. For share 12 and topShare 48 the
        // width is 0.25 × 90 = 22.5; a share of 0 still draws 3.
        bar.Children.Add(new Border
        {
            Background = Ui.Brush("Gold"),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = Math.Max(3, Math.Min(1, share / Math.Max(topShare, 0.1)) * 90),
        });
        var pct = Ui.Text(Percent(share), 12.5, "TextSoft");
        pct.VerticalAlignment = VerticalAlignment.Center;
        // pct is docked right and added first, so the bar, as the last child, fills the remaining
        // width.
        var shareWrap = new DockPanel();
        DockPanel.SetDock(pct, Dock.Right);
        shareWrap.Children.Add(pct);
        shareWrap.Children.Add(bar);
        g.Children.Add(At(shareWrap, 3));

        int gem = (int?)r["gem"] ?? 0;
        // Any gem shows "+N Gem". Otherwise a share at or above the threshold shows "batas penuh",
        // and anything below shows the threshold rounded to a whole number: minSharePercent 5 with
        // share 3 gives "< 5%".
        var gemText = Ui.Text(gem > 0 ? $"+{gem} Gem" : share >= minSharePercent ? "batas penuh" : $"< {minSharePercent.ToString("0", Fmt.Id)}%",
            12.5, gem > 0 ? "Teal" : "TextDim", bold: gem > 0);
        gemText.HorizontalAlignment = HorizontalAlignment.Right;
        gemText.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(At(gemText, 4));

        return Wrap(g, mine, pinned);
    }

    public static Border Stat(string label, string value, string note, string valueColor = "Cream",
        bool highlight = false)
    {
        // highlight is passed through to Ui.Card, and the note wraps under the large value.
        return Ui.Card(Ui.Column(2,
            Ui.Text(label, 11, "TextMuted", bold: true),
            Ui.Display(value, 30, valueColor),
            Ui.Text(note, 12, "TextSoft", wrap: true)),
            highlight, new Thickness(16, 14, 16, 14));
    }
}
