/*
 * A launcher page with three tabs: daily quests, weekly quests and rankings. Showing the page or
 * pressing refresh runs LoadAsync, which starts the quest, raid and arena requests together, keeps
 * each successful reply in a field, empties the damage cache and calls Render. Render rebuilds
 * _view from those fields on every call. Tab 2 goes to RenderRanks, which hands the two damage
 * filters to RenderDamage and draws the badge and arena tables itself. Damage boards are fetched
 * lazily, one per filter combination, and cached by query string, while a one-second timer
 * refreshes the reset countdown as long as the page is visible.
 */
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

/// <summary>Daily/weekly quests plus the ranking boards.</summary>
public sealed class QuestPage : LauncherPage
{
    /// <summary>
    /// Kept so Shown can check the pill that matches a tab index passed in from outside.
    /// </summary>
    private readonly List<RadioButton> _tabs;
    private readonly TextBlock _charName = new() { FontSize = 13, Foreground = Ui.Brush("TextMuted") };
    /// <summary>
    /// Runs only between Shown and Hidden; each tick rewrites the countdown text and does nothing
    /// else.
    /// </summary>
    private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly StackPanel _view = new();
    /// <summary>
    /// Null whenever the current view has no countdown (rankings, or no period data), which makes
    /// UpdateCountdown a no-op.
    /// </summary>
    private TextBlock? _countdown;
    /// <summary>
    /// A failed reload leaves the previous board in place, so Render can show the error card above
    /// older quest data.
    /// </summary>
    private JObject? _board;
    private JObject? _raidBoard;
    private JObject? _arenaBoard;
    private string? _error;
    private double _resetAt;
    /// <summary>
    /// 0 = daily, 1 = weekly, 2 = rankings; also the pill index.
    /// </summary>
    private int _tab;
    // Rankings: general damage (0), raid damage (1), raid badges (2), arena (3).
    private int _rankFilter;
    private int _dmgMetric; // 0 = total, 1 = strongest hit, 2 = DPS 10-seconds
    private int _dmgPeriod; // 0 = this week, 1 = all time, 2 = last week
    /// <summary>
    /// Only affects the non-raid boards, because DamageKey checks _rankFilter == 1 before looking
    /// at this flag.
    /// </summary>
    private bool _dmgAlpha;
    /// <summary>
    /// Keyed by the DamageKey query string, so each metric/period/board combination is fetched once
    /// until LoadAsync empties it.
    /// </summary>
    private readonly Dictionary<string, JObject> _damage = [];
    /// <summary>
    /// Keys with a request in flight; Render can run again before a reply arrives, and this stops a
    /// second request for the same key.
    /// </summary>
    private readonly HashSet<string> _damageLoading = [];
    /// <summary>
    /// One error shared by all keys; while it is set RenderDamage shows it instead of retrying,
    /// until a filter pick or reload clears it.
    /// </summary>
    private string? _damageError;

    public QuestPage() : base("Quest & Peringkat")
    {
        HeaderAction(RefreshButton(LoadAsync));
        HeaderAction(_charName);
        // Switching tabs only re-renders from the stored data; it does not reload.
        var (pills, tabs) = Pills("questtab", ["HARIAN", "MINGGUAN", "PERINGKAT"], 0, i =>
        {
            _tab = i;
            Render();
        });
        _tabs = tabs;
        Body.Children.Add(pills);
        Body.Children.Add(_view);
        _ticker.Tick += (_, _) => UpdateCountdown();
    }

    public override void Shown(object? arg)
    {
        // The tab index must be a valid position in _tabs (0–2); other argument types keep the
        // current tab.
        if (arg is int tab)
        {
            _tab = tab;
            _tabs[tab].IsChecked = true;
        }
        // Render first so the stored data or a loading placeholder shows at once; the reload then
        // replaces it.
        Render();
        _ = LoadAsync();
        _ticker.Start();
    }

    public override void Hidden() => _ticker.Stop();

    private async Task LoadAsync()
    {
        var url = "/launcher/quests";
        var entityId = AppState.ActiveCharacter?.EntityId;
        // Without an active character id the request carries no entity_id, and the server decides
        // whose quests to return.
        if (!string.IsNullOrEmpty(entityId)) url += "?entity_id=" + Api.Enc(entityId);
        // All three requests are started before any await, so they run concurrently and are only
        // awaited in order.
        var questsTask = Api.GetAsync(url, auth: true);
        var raidTask = Api.GetAsync("/raid.json", auth: false);
        var arenaTask = Api.GetAsync("/arena.json", auth: false);
        var quests = await questsTask;
        if (quests.Ok && quests.Json != null)
        {
            _board = quests.Json;
            _error = null;
        }
        else
        {
            // A 404 gets its own message, since the quest endpoint may not exist on the server
            // yet.
            _error = quests.Status == 404
                ? quests.ErrorText("Info quest belum aktif di server. Coba lagi nanti.")
                : AppState.LoadError(quests, "quest");
        }
        var raid = await raidTask;
        // Raid and arena failures are silent: the previous board, if any, stays in use.
        if (raid != null && raid.Ok && raid.Json != null) _raidBoard = raid.Json;
        var arena = await arenaTask;
        if (arena != null && arena.Ok && arena.Json != null) _arenaBoard = arena.Json;
        // Emptying the cache and the error makes the next damage view fetch fresh data.
        _damage.Clear();
        _damageError = null;
        Render();
    }

    private void Render()
    {
        _view.Children.Clear();
        _countdown = null;
        _charName.Text = _board?["name"]?.ToString() ?? "";
        if (_tab == 2) { RenderRanks(); return; }

        if (_error != null)
            _view.Children.Add(Ui.Card(Ui.Text(_error, 14, "TextMuted", false, true)));
        // Only tabs 0 and 1 reach this point, so it picks "daily" or "weekly".
        var period = _board?[_tab == 0 ? "daily" : "weekly"];
        if (period == null)
        {
            // With an error and no data, the error card is the whole view, with no loading text
            // under it.
            if (_error == null) _view.Children.Add(Ui.Empty("Memuat quest…"));
            return;
        }
        var total = (long?)period["score"] ?? 0;
        // The score of the last box becomes the target after the total; for example total 340 with
        // a last box of 500 shows "340 / 500". No boxes gives 0, which hides the " / …" part.
        var lastBoxScore = (period["boxes"] as JArray)?.LastOrDefault()?["score"]?.ToObject<long?>() ?? 0;
        _resetAt = (double?)period["reset_at"] ?? 0;

        _countdown = Ui.Display("", 20, "GoldLight");
        var resetStack = Ui.Column(2, Ui.Text("Reset dalam", 12, "TextMuted", false, true), _countdown);
        resetStack.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

        var boxChips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var b in (period["boxes"] as JArray ?? []).OfType<JObject>())
        {
            // Three chip states: taken is grey with a check mark, reachable (total ≥ need) is
            // green "siap", otherwise gold; with total 340, an untaken 300 box reads "300 · siap"
            // and a 500 box just "500".
            var taken = (bool?)b["taken"] == true;
            var need = (long?)b["score"] ?? 0;
            var chip = taken
                ? Ui.Pill("✓ " + Fmt.Num(need), "#34302B", "#8F877A", 11.5)
                : total >= need
                    ? Ui.Pill(Fmt.Num(need) + " · siap", "#248FBF6A", "#8FBF6A", 11.5)
                    : Ui.Pill(Fmt.Num(need), "#29F2B630", "#FFCF5C", 11.5);
            chip.Margin = new Thickness(0, 0, 6, 0);
            boxChips.Children.Add(chip);
        }

        var totals = new TextBlock { FontFamily = Ui.Res<System.Windows.Media.FontFamily>("DisplayFont"), FontSize = 28, Foreground = Ui.Brush("Cream") };
        totals.Inlines.Add(Fmt.Num(total));
        if (lastBoxScore > 0)
            totals.Inlines.Add(new System.Windows.Documents.Run(" / " + Fmt.Num(lastBoxScore))
                { Foreground = Ui.Brush("TextMuted"), FontSize = 18 });
        var summary = Ui.Column(2,
            new TextBlock { Text = _tab == 0 ? "SKOR HARIAN" : "SKOR MINGGUAN", Style = Ui.Res<Style>("Eyebrow"), Foreground = Ui.Brush("GoldLight") },
            totals, boxChips);
        var head = new DockPanel();
        DockPanel.SetDock(resetStack, Dock.Right);
        head.Children.Add(resetStack);
        head.Children.Add(summary);
        _view.Children.Add(Ui.Card(head, true));
        // Sets the text now instead of leaving it blank until the next timer tick.
        UpdateCountdown();
        // The hint needs "picked" to be explicitly false; a missing key gives null and shows
        // nothing.
        if (_tab == 0 && (bool?)period["picked"] == false)
        {
            var hint = Ui.Card(Ui.Text(
                "Quest harian hari ini belum dipilih. Buka game sekali hari ini, lalu cek lagi di sini.",
                13.5, "GoldLight", false, true));
            hint.Margin = new Thickness(0, 12, 0, 0);
            _view.Children.Add(hint);
        }

        // The negative side margins cancel the 5-unit margin of each QuestCard so the grid lines
        // up with the cards above.
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(-5, 12, -5, 0) };
        foreach (var q in (period["quests"] as JArray ?? []).OfType<JObject>())
            grid.Children.Add(QuestCard(q));
        if (grid.Children.Count == 0)
            _view.Children.Add(Ui.Empty("Belum ada quest."));
        else
            _view.Children.Add(grid);
        var footer = Ui.Text("Hadiah quest diklaim di dalam game.", 12, "TextDim", false, true);
        footer.Margin = new Thickness(2, 12, 0, 0);
        _view.Children.Add(footer);
    }

    private static Border QuestCard(JObject q)
    {
        // Streak quests get a fixed title and a day-count meter, with no status pill or
        // description.
        var streak = (bool?)q["streak"] == true;
        var state = q["state"]?.ToString() ?? "";
        var prog = (int?)q["progress"] ?? 0;
        // Goal is clamped to at least 1 so the progress bar always has a positive maximum;
        // progress 3 with goal 0 gives goal 1 and counts as done.
        var goal = Math.Max(1, (int?)q["goal"] ?? 1);
        // Done when progress reaches the goal or the server state is ready/claimed, even if
        // progress is lower; this only turns the bar teal.
        var done = prog >= goal || state is "ready" or "claimed";

        var head = new DockPanel();
        if (!streak)
        {
            var pill = state switch
            {
                "claimed" => Ui.Pill("DIKLAIM", "#34302B", "#8F877A", 10),
                "ready" => Ui.Pill("KLAIM DI GAME", "#248FBF6A", "#8FBF6A", 10),
                _ => Ui.Pill("BERJALAN", "#29F2B630", "#FFCF5C", 10),
            };
            pill.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(pill, Dock.Right);
            head.Children.Add(pill);
        }
        var title = Ui.Text(streak ? "Login beruntun" : q["title"]?.ToString() ?? "", 14.5, "Text", true, true);
        title.Margin = new Thickness(0, 0, 8, 0);
        head.Children.Add(title);

        // The value is capped at the goal, so overshooting progress shows a full bar while the
        // meter text still shows the real number.
        var bar = new ProgressBar { Maximum = goal, Value = Math.Min(prog, goal), Height = 8, Margin = new Thickness(0, 10, 0, 8) };
        if (done) bar.Foreground = Ui.Brush("Teal");
        var meter = streak ? $"Hari ke-{prog} dari {goal}" : Fmt.Num(prog) + " / " + Fmt.Num(goal);
        if ((bool?)q["hard"] == true) meter += "  ·  sulit";

        var inner = Ui.Column(0, head);
        var desc = q["description"]?.ToString();
        if (!streak && !string.IsNullOrWhiteSpace(desc)) inner.Children.Add(Ui.Text(desc, 12.5, "TextMuted", false, true));
        inner.Children.Add(bar);
        inner.Children.Add(Ui.Text(meter, 12, "TextMuted", false, true));
        var card = Ui.Card(inner, padding: new Thickness(16, 14, 16, 14));
        card.Margin = new Thickness(5);
        return card;
    }

    // Scores and boards use WIB calendar periods; show the countdown to match,
    // whatever timezone this machine is in.
    private void UpdateCountdown()
    {
        if (_countdown == null) return;
        // The remaining time is the reset instant minus UTC now, so the local clock's time zone
        // does not change it.
        _countdown.Text = Fmt.Countdown(Fmt.FromUnix(_resetAt) - DateTimeOffset.UtcNow);
    }

    // ── Peringkat: damage ─────────────────────────────────────────────────────

    // The damage key the leaderboard is filtered to — /launcher/damage?<this>.
    private string DamageKey =>
        $"board={(_rankFilter == 1 ? "raid" : _dmgAlpha ? "alpha" : "general")}&period={Periods[_dmgPeriod]}" +
        $"&metric={(_dmgMetric == 1 ? "best" : _dmgMetric == 2 ? "dps" : "total")}";

    private async Task LoadDamageAsync(string key)
    {
        // HashSet.Add returns false when this key is already loading, so a second call returns at
        // once.
        if (!_damageLoading.Add(key)) return;
        try
        {
            var r = await Api.GetAsync("/launcher/damage?" + key, auth: true);
            if (r.Ok && r.Json != null) { _damage[key] = r.Json; _damageError = null; }
            else _damageError = r.Status == 404
                ? "Peringkat damage belum aktif di server. Coba lagi nanti."
                : AppState.LoadError(r, "peringkat");
        }
        finally { _damageLoading.Remove(key); }
        // Redraws only if the user is still on a damage board with the same filters; otherwise the
        // reply waits in the cache for the next visit.
        if (_tab == 2 && _rankFilter <= 1 && DamageKey == key) Render();
    }

    // Filter rows above the table: what to rank by, which period, and (except
    // on the raid board) general damage only or against Alpha animals only too.
    private void RenderDamage()
    {
        var opts = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        void Opt(string group, string[] labels, int selected, Action<int> pick)
        {
            // Every filter pick clears the shared error and re-renders, which computes the new
            // DamageKey and loads it if it isn't cached.
            var (t, _) = Pills(group, labels, selected, i => { pick(i); _damageError = null; Render(); });
            t.Margin = new Thickness(0, 0, 18, 6);
            opts.Children.Add(t);
        }
        Opt("dmgmetric", ["Total damage", "Pukulan terkuat", "DPS tertinggi"], _dmgMetric, i => _dmgMetric = i);
        Opt("dmgperiod", ["Minggu ini", "Sepanjang masa", "Minggu lalu"], _dmgPeriod, i => _dmgPeriod = i);
        // The raid board has no Alpha choice; _dmgAlpha keeps its value and applies again on the
        // general board.
        if (_rankFilter != 1) Opt("dmgtarget", ["Semua hewan", "Alpha saja"], _dmgAlpha ? 1 : 0, i => _dmgAlpha = i == 1);
        _view.Children.Add(opts);

        var key = DamageKey;
        if (!_damage.TryGetValue(key, out var d))
        {
            // An uncached key with no error starts a load and shows the loading text; once the
            // error is set, the error card appears instead and no request is made.
            if (_damageError == null) _ = LoadDamageAsync(key);
            _view.Children.Add(_damageError == null
                ? Ui.Empty("Memuat peringkat damage…")
                : Ui.Card(Ui.Text(_damageError, 14, "TextMuted", false, true)));
            return;
        }

        var byBest = _dmgMetric == 1;
        var byDps = _dmgMetric == 2;
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

        // A DPS request whose reply does not report metric "dps" is not drawn in the DPS layout;
        // only the message is shown.
        if (byDps && (string?)d["metric"] != "dps")
        {
            _view.Children.Add(Ui.Card(Ui.Text(
                "Peringkat DPS belum aktif di server. Coba lagi setelah update server.", 14, "TextMuted", false, true)));
            return;
        }
        var table = new StackPanel();
        // For total and best, the main and last columns swap: best puts TERKUAT first and TOTAL
        // DAMAGE last, and total does the reverse.
        table.Children.Add(byDps
            ? Boards.HeaderRow(Boards.DamageColumns,
                    ("RANK", false), ("PEMAIN", false), ("DPS", true), ("HIT / 10 DTK", true), ("TERKUAT", true))
            : Boards.HeaderRow(Boards.DamageColumns,
                    ("RANK", false), ("PEMAIN", false), (byBest ? "TERKUAT" : "TOTAL DAMAGE", true),
                    ("PUKULAN", true), (byBest ? "TOTAL DAMAGE" : "TERKUAT", true)));
        var rows = (d["rows"] as JArray ?? []).OfType<JObject>().ToList();
        System.Windows.UIElement DamageRow(JObject row, bool pinned = false) =>
            byDps ? Boards.DpsRow(row, pinned) : Boards.DamageRow(row, byBest, pinned);
        foreach (var r in rows) table.Children.Add(DamageRow(r));
        if (rows.Count == 0)
            table.Children.Add(Ui.Text(_dmgPeriod == 0 ? "Belum ada damage minggu ini." : "Belum ada data peringkat.", 13.5, "TextDim", false, true));
        // The player's own row is pinned at the end only when none of the listed rows is flagged
        // "mine".
        if (d["me"] is JObject me && rows.All(r => (bool?)r["mine"] != true))
            table.Children.Add(DamageRow(me, pinned: true));
        if (byDps)
            table.Children.Add(Ui.Text(
                "DPS = damage terbesar dalam 10 detik, dibagi 10.", 12, "TextMuted", false, true));
        layout.Children.Add(Ui.Card(table, padding: new Thickness(10)));

        var sidebar = new StackPanel();
        sidebar.Children.Add(Ui.Display("REKOR PER HEWAN", 17, "Cream"));
        // At most 8 records are shown in the sidebar.
        foreach (var r in (d["records"] as JArray ?? []).OfType<JObject>().Take(8))
        {
            var best = Ui.Display(Fmt.Num((long?)r["best"] ?? 0), 17, "GoldLight");
            best.VerticalAlignment = VerticalAlignment.Center;
            var line = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(best, Dock.Right);
            line.Children.Add(best);
            line.Children.Add(Ui.Column(0,
                Ui.Text((string?)r["dino"] ?? "?", 13.5, "Text", true),
                Ui.Text("oleh " + ((string?)r["player"] ?? "?") + ((bool?)r["mine"] == true ? " (kamu)" : ""), 12, "TextMuted")));
            sidebar.Children.Add(line);
        }
        var side = Ui.Column(14,
            Ui.Card(sidebar),
            Ui.Card(Ui.Column(4,
                Ui.Text(_rankFilter == 1 ? "Khusus boss Raid" : "Raid tidak dihitung di sini", 13.5, "TextSoft", true, true),
                Ui.Text(_rankFilter == 1
                        ? "Damage ke boss Raid dikali 2, jadi dipisah dari Damage Umum."
                        : "Damage ke boss Raid dikali 2, jadi punya papan sendiri: Damage Raid.", 12.5, "TextMuted", false, true),
                Ui.Text("Minggu baru mulai Senin 00:00 WIB.", 12.5, "TextMuted", false, true))));
        // Column 2 is the fixed 290-unit sidebar, column 1 an 18-unit gap; the table card stays in
        // the default column 0.
        Grid.SetColumn(side, 2);
        layout.Children.Add(side);
        _view.Children.Add(layout);
    }

    /// <summary>
    /// Indexed by _dmgPeriod, so this order must match the period labels: this week, all time, last
    /// week.
    /// </summary>
    private static readonly string[] Periods = ["week", "all", "last_week"];

    // ── Peringkat: raid/arena (papan bersama) ─────────────────────────────────

    private void RenderRanks()
    {
        // Changing the board clears the damage error so the newly chosen damage board gets a fresh
        // attempt.
        var (pills, _) = Pills("rankfilter", ["Damage Umum", "Damage Raid", "Lencana Raid", "Arena Taring"], _rankFilter, i =>
        {
            _rankFilter = i;
            _damageError = null;
            Render();
        });
        _view.Children.Add(pills);

        // Both damage boards load from /launcher/damage.
        if (_rankFilter <= 1) { RenderDamage(); return; }

        // Badge rows come from the raid reply's top_balances and arena rows from the leaderboard;
        // a missing board or key gives null.
        var rows = _rankFilter == 2
            ? _raidBoard?["top_balances"] as JArray
            : _arenaBoard?["leaderboard"] as JArray;
        var unit = _rankFilter == 2 ? "Total Lencana Raid yang pernah didapat · nama karakter terbaik per akun" : "Poin Arena Taring";
        if (rows == null)
        {
            // The text tells "nothing loaded yet" apart from a loaded reply that lacks the rows.
            _view.Children.Add(Ui.Empty((_raidBoard == null && _arenaBoard == null) ? "Memuat peringkat…" : "Belum ada data peringkat."));
            return;
        }
        // The player's name is the quest board name, or the display name when there is none; rows
        // are matched to it trimmed and case-insensitively for the highlight.
        var me = (_board?["name"]?.ToString() ?? AppState.DisplayName).Trim();
        var table = new StackPanel();
        var rank = 0;
        // Only the first 20 object rows are shown, and rank counts only those, so non-object
        // entries don't use up a number.
        foreach (var r in rows.OfType<JObject>().Take(20))
        {
            rank++;
            var name = _rankFilter == 2 ? r["primary_name"]?.ToString() ?? "?" : r["name"]?.ToString() ?? "?";
            var pts = _rankFilter == 2 ? (long?)r["lifetime"] ?? 0 : (long?)r["points"] ?? 0;
            // Gold, silver and bronze tones for ranks 1–3; every other rank is grey.
            var medal = rank switch { 1 => "#FFCF5C", 2 => "#D8CFBF", 3 => "#C98A5A", _ => "#8F877A" };
            var num = Ui.Display($"#{rank}", 15, "Cream");
            num.Foreground = Ui.Hex(medal);
            num.Width = 48;
            var score = Ui.Display(Fmt.Num(pts) + (_rankFilter == 3 ? " poin" : ""), 16, "GoldLight");
            var line = new DockPanel();
            DockPanel.SetDock(num, Dock.Left);
            DockPanel.SetDock(score, Dock.Right);
            line.Children.Add(num);
            line.Children.Add(score);
            line.Children.Add(Ui.Text(name, 14.5, "Text", true));
            var row = new Border { Child = line, Padding = new Thickness(8, 10, 8, 10), CornerRadius = new CornerRadius(3) };
            if (string.Equals(name.Trim(), me, StringComparison.OrdinalIgnoreCase))
                row.Background = Ui.Hex("#1AF2B630");
            table.Children.Add(row);
        }
        // A rank of 0 means the array held no object rows at all.
        if (rank == 0) table.Children.Add(Ui.Text("Belum ada data peringkat.", 13.5, "TextDim", false, true));
        _view.Children.Add(Ui.Card(table, padding: new Thickness(10)));
        var note = Ui.Text(unit, 12, "TextDim", false, true);
        note.Margin = new Thickness(2, 12, 0, 0);
        _view.Children.Add(note);
    }
}
