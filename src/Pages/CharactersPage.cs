/*
 * Fetches the signed-in account's data from the launcher API, keeps the returned JSON, and
 * rebuilds the whole view from it on every render. LoadAsync runs when the page is shown and when
 * the refresh button is clicked. On success it stores the JSON, starts a character reload in
 * AppState without waiting for it, and renders. On failure it renders an error while keeping any
 * earlier data. Render draws a character grid, a note, and a friends or clan list chosen by
 * _peopleTab. Clicking a character card or a tab pill changes state and calls Render again.
 */
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SolviLin.Launcher.Pages;

/// <summary>HALAMAN KARAKTER. Karakter dibuat di game; memilih di sini menentukan karakter
/// yang dipakai untuk chat dan quest.</summary>
public sealed class CharactersPage : LauncherPage
{
    /// <summary>
    /// Last successful account response. A later failed load does not clear it, so Render can show
    /// the error above the older data.
    /// </summary>
    private JObject? _data;
    /// <summary>
    /// 0 shows friends and 1 shows clan members. Only the tab pill callback changes it.
    /// </summary>
    private int _peopleTab;
    /// <summary>
    /// Set only in Render after data exists, so after an error with no data it keeps its previous
    /// text.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _slots = new() { FontSize = 13, Foreground = Ui.Brush("TextMuted") };
    private readonly System.Windows.Controls.StackPanel _view = new();

    public CharactersPage() : base("Karakter")
    {
        HeaderAction(RefreshButton(LoadAsync));
        HeaderAction(_slots);
        Body.Children.Add(_view);
    }

    /// <summary>
    /// The load task is discarded, so showing the page does not wait for the request.
    /// </summary>
    public override void Shown(object? arg) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        var r = await Api.GetAsync("/launcher/account", auth: true);
        if (r.Ok && r.Json != null)
        {
            _data = r.Json;
            // Not awaited. Render below runs without waiting for the character reload to finish.
            _ = AppState.LoadCharactersAsync();
            Render(null);
        }
        else Render(AppState.LoadError(r, "karakter"));
    }

    private void Render(string? error)
    {
        _view.Children.Clear();
        if (error != null) _view.Children.Add(Ui.Card(Ui.Text(error, 14, "TextMuted", wrap: true)));
        // With no data, the error card is shown alone, or a loading placeholder appears when there
        // is no error. Returning here leaves the slot text untouched.
        if (_data == null) { if (error == null) _view.Children.Add(Ui.Empty("Memuat karakter…")); return; }

        // Missing slot fields count as 0. For example, used 2 and limit 3 gives "Slot 2/3".
        _slots.Text = $"Slot {_data["slots"]?["used"]?.Value<int?>() ?? 0}/{_data["slots"]?["limit"]?.Value<int?>() ?? 0}";
        var chars = (_data["characters"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // The active id is AppState's active character, falling back to the first listed
        // character. With neither, it is null and no card is marked active.
        var myId = AppState.ActiveCharacter?.EntityId ?? (string?)chars.FirstOrDefault()?["entity_id"];

        // Kartu karakter: foto 48px berlabel nama
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(-5, 0, -5, 0) };
        foreach (var c in chars)
        {
            // A missing entity_id becomes an empty string. A null myId never equals it, so such a
            // card is not active.
            var id = (string?)c["entity_id"] ?? "";
            var name = (string?)c["name"] ?? "?";
            var active = id == myId;
            var online = (bool?)c["online"] == true;

            var meta = new System.Windows.Controls.TextBlock { FontSize = 13 };
            meta.Inlines.Add(new System.Windows.Documents.Run($"Lv.{c["level"]?.Value<int?>() ?? 1}") { Foreground = Ui.Brush("TextSoft") });
            if (online)
                meta.Inlines.Add(new System.Windows.Documents.Run(" · sedang online") { Foreground = Ui.Brush("Teal") });

            var body = Ui.Column(2, Ui.Display(name, 18, "Cream"), meta,
                Ui.Text($"Terakhir di {(string?)c["region"] ?? "-"} · {Fmt.Ago((double?)c["last_seen"] ?? 0, online)}",
                    12, "TextDim", wrap: true));
            body.Margin = new Thickness(14, 0, 0, 0);

            var dock = new System.Windows.Controls.DockPanel();
            var av = Ui.Avatar(name, 48, active);
            System.Windows.Controls.DockPanel.SetDock(av, System.Windows.Controls.Dock.Left);
            dock.Children.Add(av);
            // The badge and avatar are docked before the body is added, so the body, as the last
            // child, fills the space left between them.
            if (active)
            {
                var badge = Ui.Pill("DIPAKAI", "#2EF2B630", "#FFCF5C", 12.5);
                badge.VerticalAlignment = VerticalAlignment.Top;
                System.Windows.Controls.DockPanel.SetDock(badge, System.Windows.Controls.Dock.Right);
                dock.Children.Add(badge);
            }
            dock.Children.Add(body);

            var card = Ui.Card(dock, active);
            card.Margin = new Thickness(5);
            card.Cursor = System.Windows.Input.Cursors.Hand;
            card.ToolTip = "Pakai karakter ini untuk chat dan quest";
            // The handler captures this card's id and name. Render(null) then moves the active
            // styling to the chosen card.
            card.MouseLeftButtonUp += (_, _) =>
            {
                AppState.SetActiveCharacter(new CharacterRef(id, name));
                ChatService.ResetClan();             // roster klan milik karakter lama
                Toast($"Sekarang memakai {name} untuk chat dan quest.");
                Render(null);
            };
            grid.Children.Add(card);
        }
        if (chars.Count == 0) _view.Children.Add(Ui.Empty("Akun ini belum punya karakter. Buat karakter di dalam game."));
        else _view.Children.Add(grid);

        var note = Ui.Text("Karakter baru dibuat di dalam game. Pilih karakter di sini untuk menjadi pengirim chat " +
            "dan sapaan di Beranda.", 12, "TextDim", wrap: true);
        note.Margin = new Thickness(2, 10, 0, 0);
        _view.Children.Add(note);

        // ── Teman & sedang online ──
        var clan = _data["clan"] as JObject;
        var friends = (_data["friends"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        // Members are sorted by role_order ascending. A missing order counts as 9, and ties keep
        // the server's order because OrderBy is stable.
        var members = (clan?["members"] as JArray ?? new JArray()).OfType<JObject>()
            .OrderBy(m => m["role_order"]?.Value<int?>() ?? 9).ToList();
        var people = _peopleTab == 0 ? friends : members;
        // Counts only the people in the currently selected tab.
        var onlineCount = people.Count(p => p["online"]?.Value<bool?>() == true);

        // The count is docked right before the title is added, so the title takes the remaining
        // width.
        var header = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 28, 0, 12) };
        var onCount = Ui.Text($"{onlineCount} online", 13, "TextMuted");
        System.Windows.Controls.DockPanel.SetDock(onCount, System.Windows.Controls.Dock.Right);
        header.Children.Add(onCount);
        header.Children.Add(Ui.Display("SEDANG ONLINE", 15, "Cream"));
        _view.Children.Add(header);

        // The clan tab is labelled with the upper-cased clan name, or "KLAN" when there is no clan
        // or name.
        var clanTab = clan?["name"]?.Value<string>()?.ToUpperInvariant() ?? "KLAN";
        // Selecting a pill stores its index and redraws the whole page. The second tuple value is
        // not needed.
        var (bar, _) = Pills("people", ["TEMAN", clanTab], _peopleTab, i => { _peopleTab = i; Render(null); });
        _view.Children.Add(bar);
        // Shown only on the clan tab when a clan exists. member_count falls back to the size of
        // the members array.
        if (_peopleTab == 1 && clan != null)
        {
            var clanInfo = Ui.Text(
                $"Klan level {clan["level"]?.Value<int?>() ?? 1} · {clan["member_count"]?.Value<int?>() ?? members.Count} anggota",
                12.5, "TextMuted", wrap: true);
            clanInfo.Margin = new Thickness(2, -6, 0, 10);
            _view.Children.Add(clanInfo);
        }

        var listCard = new System.Windows.Controls.StackPanel();
        // Sorting descending on the online flag puts online people first, and the stable sort
        // keeps the original order within each group.
        foreach (var p in people.OrderByDescending(p => p["online"]?.Value<bool?>() == true))
        {
            var name = (string?)p["name"] ?? "?";
            var on = (bool?)p["online"] == true;
            // An explicit role wins. Otherwise a best friend gets "Sahabat". An empty string
            // suppresses the role run below.
            var role = (string?)p["role"] ?? ((bool?)p["best"] == true ? "Sahabat" : "");
            var nameLine = new System.Windows.Controls.TextBlock { FontSize = 14.5, FontWeight = System.Windows.FontWeights.SemiBold };
            nameLine.Inlines.Add(name);
            if (role.Length > 0)
                nameLine.Inlines.Add(new System.Windows.Documents.Run($"  ·  {role}")
                    { Foreground = Ui.Brush("GoldLight"), FontWeight = System.Windows.FontWeights.Normal, FontSize = 12.5 });
            // Online rows show level and region, while offline rows show how long ago the person
            // was last seen.
            var meta = on
                ? $"Lv.{p["level"]?.Value<int?>() ?? 1} · {(string?)p["region"]}"
                : $"Terakhir online {Fmt.Ago((double?)p["last_seen"] ?? 0, false)}";
            // On the friends tab only, a non-empty "of" value is appended to the meta line.
            if (_peopleTab == 0 && ((string?)p["of"]) is { Length: > 0 } of) meta += $" · teman {of}";

            var textCol = Ui.Column(1, nameLine, Ui.Text(meta, 12, "TextMuted", wrap: true));
            textCol.Margin = new Thickness(12, 0, 0, 0);
            textCol.VerticalAlignment = VerticalAlignment.Center;

            var dock = new System.Windows.Controls.DockPanel();
            var av = Ui.Avatar(name, 40, ring: false, online: on);
            System.Windows.Controls.DockPanel.SetDock(av, System.Windows.Controls.Dock.Left);
            dock.Children.Add(av);
            // The chat button appears only for online people not flagged as mine.
            if (on && (bool?)p["mine"] != true)
            {
                // Opens chat with an OnlinePlayer built from this row. A missing id becomes an
                // empty string and a missing level becomes 1.
                var chat = Ui.Button("\uE8BD", "IconButton", (_, _) => Main.Navigate("chat",
                    new OnlinePlayer((string?)p["entity_id"] ?? "", name,
                        p["level"]?.Value<int?>() ?? 1, (string?)p["region"] ?? "", "")));
                chat.Foreground = Ui.Brush("GoldLight");
                chat.ToolTip = $"Kirim pesan ke {name}";
                System.Windows.Controls.DockPanel.SetDock(chat, System.Windows.Controls.Dock.Right);
                dock.Children.Add(chat);
            }
            dock.Children.Add(textCol);
            // A divider goes before every row except the first.
            if (listCard.Children.Count > 0) listCard.Children.Add(Ui.Divider());
            listCard.Children.Add(dock);
        }
        // The empty message depends on the tab and, for the clan tab, on whether a clan exists.
        if (listCard.Children.Count == 0)
            listCard.Children.Add(Ui.Text(
                _peopleTab == 0 ? "Belum ada teman. Tambahkan teman di dalam game."
                : clan == null ? "Karaktermu belum bergabung dengan klan." : "Belum ada anggota.",
                13.5, "TextDim", wrap: true));
        _view.Children.Add(Ui.Card(listCard));
    }
}
