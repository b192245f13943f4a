/*
 * Builds a donation page with a steps card and a redeem card, where the user enters a code, picks
 * a character and submits it. Each time the page is shown, LoadAsync fetches account data from the
 * redeem endpoint, but only when signed in. Render then rebuilds the character picker, account
 * note and history from that JSON, or from null when there is no data. RedeemAsync posts the code
 * with the selected entity id and then reloads, so the history and button state refresh. The
 * fields _selected and _busy are shared by Render, the radio handlers and RedeemAsync.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Input; using Newtonsoft.Json.Linq;
namespace SolviLin.Launcher.Pages;
using SolviLin.Launcher.Controls; using SolviLin.Launcher.Services;

public sealed class DonatePage : LauncherPage {
    /// <summary>
    /// Input is upper-cased as it is typed and capped at 24 characters.
    /// </summary>
    private readonly TextBox _code = new() { CharacterCasing = CharacterCasing.Upper, MaxLength = 24 };
    private readonly StackPanel _chars = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _history = new();
    private readonly TextBlock _account = Ui.Text("", 12, "TextDim", wrap: true);
    private readonly Button _redeem;
    /// <summary>
    /// _selected holds the entity id of the chosen character; _busy is true while a redeem post is
    /// in flight.
    /// </summary>
    private string? _selected; private bool _busy;
    public DonatePage() : base("") {
        // The base header is removed, so the banner card below becomes the top of the page.
        Body.Children.Remove(Header); Body.Margin = new Thickness(36, 0, 36, 32);
        var hero = Ui.Column(8, Ui.Tag("DONASI"), Ui.Display("Dukung Server NeverFade"));
        // The no-op click handler plus the arrow cursor on the next line leave the banner inert.
        var art = Cards.ArtCard(img => img.Source = Ui.Asset("bg_launcher.jpg"), hero, height: 230, onClick: () => { }, radius: 20);
        art.Cursor = System.Windows.Input.Cursors.Arrow;
        Body.Children.Add(art);

        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        // Two equal star columns with an 18px gutter; the steps card stays in column 0 by default.
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new() { Width = new GridLength(18) }); grid.ColumnDefinitions.Add(new());
        var steps = new StackPanel();
        string[] lines = ["Donasi lewat Sociabuzz.", "Kirim bukti donasi dan email login akunmu ke pengurus di Discord. Kode redeem dikirim lewat DM.", "Masukkan kodenya di sini, pilih karakter, lalu Redeem. Hadiah masuk ke kotak surat karakter itu."];
        for (var i = 0; i < lines.Length; i++) {
            var num = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(3), Background = Ui.Hex("#29F2B630"),
                Child = new TextBlock { Text = (i + 1).ToString(), FontFamily = Ui.Res<System.Windows.Media.FontFamily>("DisplayFont"), FontSize = 13,
                    Foreground = Ui.Brush("GoldLight"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            var text = Ui.Text(lines[i], 14, "TextSoft", wrap: true); text.Margin = new Thickness(12, 4, 0, 0);
            var row = new DockPanel { Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0) };
            DockPanel.SetDock(num, Dock.Left); row.Children.Add(num); row.Children.Add(text); steps.Children.Add(row);
        }
        var donate = Ui.Button("DONASI LEWAT SOCIABUZZ", "GhostButton", (_, _) => Ui.OpenUrl(Feed.Donate));
        donate.Margin = new Thickness(0, 20, 0, 0); donate.Height = 46; steps.Children.Add(donate);
        grid.Children.Add(Ui.Card(steps));

        _redeem = Ui.Button("REDEEM", "GoldButton", async (_, _) => await RedeemAsync()); _redeem.Height = 48; _redeem.Margin = new Thickness(0, 14, 0, 0);
        // Pressing Enter in the code box takes the same path as the button, and the _busy check in
        // RedeemAsync stops overlapping calls.
        _code.KeyDown += async (_, e) => { if (e.Key == Key.Return) await RedeemAsync(); };
        _account.Margin = new Thickness(0, 10, 0, 0);
        var redeem = Ui.Card(Ui.Column(0,
            Label("KODE REDEEM"), _code, Label("KIRIM KE KARAKTER", 14),
            new ScrollViewer { Content = _chars, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled },
            _redeem, _account, Ui.SectionLabel("RIWAYAT"), _history));
        Grid.SetColumn(redeem, 2); grid.Children.Add(redeem);
        Body.Children.Add(grid);
        // The initial render with null data shows the dash placeholder, a disabled button and the
        // empty-history text until LoadAsync runs.
        Render(null);
    }
    private static TextBlock Label(string text, double top = 0) =>
        new() { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextMuted"), Margin = new Thickness(0, top, 0, 6) };
    public override void Shown(object? arg) => _ = LoadAsync();
    private async Task LoadAsync() {
        // When signed out, null data keeps the redeem button disabled and puts the sign-in message
        // in the account line.
        if (!AppState.SignedIn) { Render(null, "Masuk dulu dengan email akunmu untuk redeem kode."); return; }
        var result = await Api.GetAsync("/launcher/redeem", auth: true);
        Render(result.Ok ? result.Json : null, result.Ok ? null : AppState.LoadError(result, "redeem"));
    }
    private void Render(JObject? data, string? error = null) {
        // Entries without an entity_id are dropped; a missing name falls back to "Survivor" and a
        // missing level to 1.
        var characters = (data?["characters"] as JArray ?? []).OfType<JObject>()
            .Select(c => (id: (string?)c["entity_id"] ?? "", name: (string?)c["name"] ?? "Survivor", level: (int?)c["level"] ?? 1))
            .Where(c => c.id.Length > 0).ToList();
        // The current choice is kept if it is still listed. Otherwise the active character is
        // preferred, then the first one. For example, with ids [A, B] and active B, B is chosen;
        // with no characters the default tuple yields a null id.
        if (_selected == null || characters.All(c => c.id != _selected)) _selected = characters.Any(c => c.id == AppState.ActiveCharacter?.EntityId) ? AppState.ActiveCharacter!.EntityId : characters.FirstOrDefault().id;
        _chars.Children.Clear();
        foreach (var character in characters) {
            var pick = new RadioButton { Content = $"{character.name} · Lv.{character.level}", GroupName = "redeem-char", Style = Ui.Res<Style>("PillTab"), IsChecked = character.id == _selected };
            // Copying the id into a local gives each handler its own character id.
            var id = character.id; pick.Checked += (_, _) => _selected = id; _chars.Children.Add(pick);
        }
        if (characters.Count == 0) _chars.Children.Add(Ui.Text(data == null ? "—" : "Akun ini belum punya karakter. Buat karakter di game dulu; kodemu tetap berlaku.", 12.5, "TextDim", wrap: true));
        // The button is enabled only when no redeem is running, data loaded and at least one
        // character exists.
        _redeem.IsEnabled = !_busy && data != null && characters.Count > 0;
        var email = (string?)data?["email"];
        // An error message takes priority; otherwise the note appears only when the response has
        // an email, with valid_days defaulting to 30.
        _account.Text = error ?? (email == null ? "" : $"Kode hanya bisa dipakai oleh email {email}, sekali pakai, berlaku {(int?)data?["valid_days"] ?? 30} hari sejak dibuat.");
        _history.Children.Clear();
        var lines = (data?["history"] as JArray ?? []).OfType<JObject>().ToList();
        if (lines.Count == 0) _history.Children.Add(Ui.Text("Belum ada kode yang diredeem.", 13.5, "TextDim", wrap: true));
        // Each entry shows its label, then code → character · relative time, and a missing
        // redeemed_at is passed to Fmt.Ago as 0.
        foreach (var line in lines) _history.Children.Add(Ui.Column(2,
            Ui.Text((string?)line["label"] ?? "", 13.5, "TextSoft", true, true),
            Ui.Text((string?)line["code"] + " → " + (string?)line["character"] + " · " + Fmt.Ago((double?)line["redeemed_at"] ?? 0, false), 12, "TextDim", wrap: true)).Let(s => s.Margin = new Thickness(0, 0, 0, 10)));
    }
    private async Task RedeemAsync() {
        if (_busy) return;
        var code = _code.Text.Trim();
        if (code.Length == 0) { Toast("Masukkan kode redeem.", true); return; }
        if (string.IsNullOrEmpty(_selected)) { Toast("Pilih karakter yang menerima hadiah.", true); return; }
        // Disabling before the await blocks double submits; the finally block clears _busy and the
        // reload's Render re-enables the button.
        _busy = true; _redeem.IsEnabled = false;
        try {
            var result = await Api.PostFormAsync("/launcher/redeem", new Dictionary<string, string> { ["code"] = code, ["entity_id"] = _selected }, auth: true);
            // On success the field is cleared and the server message, or a default, is shown; a
            // 401 failure gets the session-expired text instead.
            if (result.Ok) { _code.Text = ""; Toast((string?)result.Json?["message"] ?? "Kode berhasil diredeem."); }
            else Toast(result.Status == 401 ? "Sesi login sudah habis. Keluar lalu masuk lagi." : result.ErrorText("Redeem gagal. Coba lagi."), true);
        } finally { _busy = false; await LoadAsync(); }
    }
}

/// <summary>
/// Runs an action on a value and returns that value, so a property can be set inside an expression,
/// as the history margin is in Render.
/// </summary>
internal static class LetExtension { public static T Let<T>(this T value, Action<T> fn) { fn(value); return value; } }
