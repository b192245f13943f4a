/*
 * Builds the launcher's settings page as a two-column grid that is thrown away and rebuilt from
 * current state on each render. The left column holds the account card and game options, and the
 * right holds launcher options, help links, sign-out and version text. Each switch or pill writes
 * straight into AppState.Settings and saves at once, and some also rewrite the cluster file,
 * update the API address or reload the feed. Render runs when the page is shown and on every
 * AppState change, but on GameClient changes only while the page is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Pages;

/// <summary>Settings page, in two columns.</summary>
public sealed class SettingsPage : LauncherPage
{
    /// <summary>
    /// Single child of Body that Render clears and refills, so no control from an earlier render
    /// survives.
    /// </summary>
    private readonly StackPanel _view = new();
    /// <summary>
    /// Values stored in settings; the pill labels are derived by replacing "x" with " × ", so
    /// "1920x1080" is shown as "1920 × 1080".
    /// </summary>
    private static readonly string[] Resolutions = ["1280x720", "1600x900", "1920x1080", "2560x1440"];

    public SettingsPage() : base("Pengaturan")
    {
        Body.Children.Add(_view);
        AppState.Changed += Render;
        GameClient.Changed += () =>
        {
            if (IsVisible) Render();
        };
    }

    public override void Shown(object? arg) => Render();

    private void Render()
    {
        // Clearing first means the page is rebuilt purely from the saved settings, with no
        // leftover controls or selection.
        _view.Children.Clear();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 18-unit gutter between two default star columns, which split the remaining width
        // equally.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        // Only the right panel needs a column set, because the left panel stays in column 0 by
        // default.
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        _view.Children.Add(grid);

        // === Left: account / game ===
        var account = Ui.Column(2, new[]
        {
            Ui.Display(AppState.DisplayName, 20, "Cream"),
            Ui.Text(AppState.Email ?? "", 13, "TextMuted", false, false)
        });
        account.Margin = new Thickness(14, 0, 0, 0);
        account.VerticalAlignment = VerticalAlignment.Center;
        var accountRow = new DockPanel();
        var initialBadge = Ui.Avatar(AppState.DisplayName, 56);
        DockPanel.SetDock(initialBadge, Dock.Left);
        accountRow.Children.Add(initialBadge);
        var activePill = Ui.Pill("AKTIF", "#248FBF6A", "#8FBF6A");
        DockPanel.SetDock(activePill, Dock.Right);
        accountRow.Children.Add(activePill);
        accountRow.Children.Add(account);
        left.Children.Add(Ui.Card(accountRow, gold: true));

        left.Children.Add(Ui.SectionLabel("GAME"));
        var gameBox = new StackPanel();
        // IndexOf gives -1 for a saved value not in the list, and Math.Max clamps it to 0, so an
        // unknown resolution preselects the first pill, 1280x720.
        var resIndex = Math.Max(0, Array.IndexOf(Resolutions, AppState.Settings.Resolution));
        // The callback gets a pill index that is mapped back through Resolutions, because the
        // displayed labels differ from the stored strings.
        var (resRow, _) = Pills("resolution", Resolutions.Select(r => r.Replace("x", " × ")), resIndex, i =>
        {
            AppState.Settings.Resolution = Resolutions[i];
            AppState.Settings.Save();
        });
        resRow.Margin = new Thickness(0, 10, 0, 4);
        gameBox.Children.Add(Ui.Column(2, [
            Ui.Text("Resolusi jendela game", 14.5, "Text", true),
            Ui.Text("Dipakai saat game dibuka berikutnya.", 12, "TextMuted"),
            resRow
        ]));
        gameBox.Children.Add(Ui.Divider());
        gameBox.Children.Add(SettingRow.Switch("Layar penuh", "Buka game dalam mode layar penuh.",
            AppState.Settings.Fullscreen, on =>
            {
                AppState.Settings.Fullscreen = on;
                AppState.Settings.Save();
            }));
        gameBox.Children.Add(Ui.Divider());
        // The help text depends on whether the official server is in use, because the relay route
        // applies only there.
        var routeHelp = GameRoute.IsOfficialServer
            ? "Hubungkan game lewat relay.portal.example (bukan game.portal.example). Matikan kalau koneksi normal. Berlaku saat Play berikutnya."
            : "Hanya untuk server resmi. Alamat server sekarang diubah manual, jadi game mengikuti alamat itu.";
        gameBox.Children.Add(SettingRow.Switch("Jalur Relay", routeHelp,
            AppState.Settings.UseRelay, on =>
            {
                AppState.Settings.UseRelay = on;
                AppState.Settings.Save();
                // The cluster file is rewritten right after saving, so it reflects the new
                // UseRelay value.
                GameRoute.WriteClusterFile();
                // Three outcomes: relay on with the official server, relay on but saved unused for
                // a custom server, and relay off.
                Toast(on && GameRoute.IsOfficialServer ? "Jalur Relay aktif untuk game." :
                    on ? "Jalur Relay disimpan, tapi server custom tidak memakainya." :
                    "Jalur Relay mati, game lewat server utama.", false);
            }));
        gameBox.Children.Add(Ui.Divider());
        // A default LastCheck means no check has run yet, so no time note is shown.
        var checkedNote = GameClient.LastCheck == default ? "" : AgoText(GameClient.LastCheck);
        gameBox.Children.Add(SettingRow.Link("\uE72C", "Cek ulang update", $"Client terpasang v{GameClient.LocalVersion}",
            () => GameClient.RunAsync(false), "#34302B", "TextSoft", checkedNote));
        gameBox.Children.Add(SettingRow.Link("\uE90F", "Periksa & perbaiki file game",
            "Cocokkan semua file dengan server, unduh yang rusak", () => GameClient.RunAsync(true), "#34302B", "TextSoft"));
        gameBox.Children.Add(SettingRow.Link("\uE8A5", "Catatan rilis",
            GameClient.RemoteVersion != null ? "v" + GameClient.RemoteVersion : null,
            () => Main.ShowNotes("Belum ada catatan rilis."), "#34302B", "TextSoft"));
        gameBox.Children.Add(SettingRow.Link("\uE838", "Buka folder game", AppState.GameDir, () =>
        {
            // UseShellExecute lets the shell open the folder path, and any failure, such as a
            // missing folder, is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppState.GameDir) { UseShellExecute = true }); }
            catch { }
        }, "#34302B", "TextSoft"));
        left.Children.Add(Ui.Card(gameBox));

        // === Right: launcher / help ===
        right.Children.Add(Ui.SectionLabel("LAUNCHER"));
        var launcherBox = new StackPanel();
        launcherBox.Children.Add(SettingRow.Switch("Tetap jalan di tray", "Tutup = sembunyikan ke tray, pengingat Raid dan pesan tetap aktif.",
            AppState.Settings.MinimizeToTray, on =>
            {
                AppState.Settings.MinimizeToTray = on;
                AppState.Settings.Save();
            }));
        launcherBox.Children.Add(Ui.Divider());
        launcherBox.Children.Add(SettingRow.Switch("Tutup launcher saat main", "Launcher ditutup penuh setelah game dibuka.",
            AppState.Settings.CloseOnPlay, on =>
            {
                AppState.Settings.CloseOnPlay = on;
                AppState.Settings.Save();
            }));
        launcherBox.Children.Add(Ui.Divider());
        launcherBox.Children.Add(LanguageRow());
        launcherBox.Children.Add(Ui.Divider());
        launcherBox.Children.Add(SettingRow.Link("\uE774", "Alamat server", Api.Normalize(Api.BaseUrl), EditServer, "#34302B", "TextSoft"));
        launcherBox.Children.Add(SettingRow.Link("\uEA8F", "Notifikasi", "Raid, Alpha Elite, berita, pesan pribadi",
            () => Main.Navigate("notify"), "#34302B", "TextSoft"));
        right.Children.Add(Ui.Card(launcherBox));

        right.Children.Add(Ui.SectionLabel("BANTUAN"));
        var helpBox = new StackPanel();
        helpBox.Children.Add(SettingRow.Link("\uE7C1", "Laporkan masalah", "Kirim info PC otomatis ke tim", Report, "#1FE3604E", "Red"));
        // The Discord row appears only when the feed supplied a link.
        if (Feed.Discord != null)
            helpBox.Children.Add(SettingRow.Link("\uE8A7", "Komunitas Discord", null, () => Ui.OpenUrl(Feed.Discord!), "#34302B", "TextSoft"));
        helpBox.Children.Add(SettingRow.Link("\uE774", "Web portal", "game.portal.example",
            () => Ui.OpenUrl(AppState.Settings.PortalUrl ?? "https://game.portal.example/"), "#34302B", "TextSoft"));
        right.Children.Add(Ui.Card(helpBox));

        // Sign-out runs only if the user accepts the confirmation dialog.
        var logout = Ui.Button("KELUAR", "DangerButton", (_, _) => Main.Confirm(
            "Keluar dari akun?", "Kamu perlu masuk lagi sebelum bermain. Karakter tetap aman di server.",
            "Keluar", Main.SignOut, danger: true));
        logout.Height = 46;
        logout.Margin = new Thickness(0, 18, 0, 0);
        right.Children.Add(logout);

        var about = Ui.Text(
            $"Launcher v{Api.LauncherVersion} · Client v{GameClient.LocalVersion}\n" +
            "Project NeverFade · PC Edition", 12, "TextDim");
        about.Margin = new Thickness(2, 14, 0, 0);
        right.Children.Add(about);
    }

    // Translate the news & release notes
    private StackPanel LanguageRow()
    {
        // FindIndex gives -1 when the saved code matches no choice, which is clamped to the first
        // choice.
        var idx = Math.Max(0, Array.FindIndex(Translation.Choices, c => c.Code == Translation.Choice));
        var desc = Ui.Text(LanguageDescription(), 12, "TextMuted");
        var (pills, _) = Pills("newslang", Translation.Choices.Select(c => c.Label), idx, async i =>
        {
            // The effective language is captured before the change, so the toast and feed reload
            // happen only when it really changes; switching to "auto" when Windows resolves to the
            // same language only updates the description.
            var before = Translation.Current;
            Translation.Choice = Translation.Choices[i].Code;
            desc.Text = LanguageDescription();
            if (Translation.Current == before) return;
            Toast(Translation.Active ? $"Berita & catatan rilis: {Translation.Label(Translation.Current)}." : "Berita & catatan rilis kembali ke Bahasa Indonesia.");
            await Feed.ReloadForLanguageAsync(AppState.Settings);
        });
        pills.Margin = new Thickness(0, 10, 0, 4);
        return Ui.Column(2, [Ui.Text("Bahasa berita & catatan rilis", 14.5, "Text", true), desc, pills]);
    }

    /// <summary>
    /// Picks one of three texts: an explicit choice with translation active, an explicit choice
    /// that keeps the original Indonesian, or "auto", which names the language resolved from
    /// Windows.
    /// </summary>
    internal static string LanguageDescription() =>
        Translation.Choice != "auto" ? (Translation.Active ? "Berita, event dan catatan rilis diterjemahkan otomatis dari Bahasa Indonesia." : "Teks asli Bahasa Indonesia, tanpa terjemahan.") :
            $"Otomatis ikut bahasa & wilayah Windows (sekarang: {Translation.Label(Translation.Current)}). Terjemahan otomatis dari Bahasa Indonesia.";

    private static string AgoText(DateTime t)
    {
        // Under a minute gives "baru saja", under an hour gives truncated whole minutes, and
        // otherwise truncated whole hours, so 95 minutes gives "1 jam lalu". The time t must be
        // local time for this difference to be right.
        var d = DateTime.Now - t;
        return d.TotalMinutes < 1 ? "baru saja" : d.TotalHours < 1 ? $"{(int)d.TotalMinutes} menit lalu" : $"{(int)d.TotalHours} jam lalu";
    }

    private void EditServer()
    {
        Main.ShowDialog(close =>
        {
            var box = new TextBox { Text = AppState.Settings.Server };
            // Pressing Enter saves exactly as the Simpan button does.
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) Save(); };
            // Runs once the box is loaded into the dialog, so the current address can be replaced
            // by typing straight away.
            box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            void Save()
            {
                var value = box.Text.Trim();
                // Empty input is ignored and the dialog stays open.
                if (value.Length == 0) return;
                // The order matters: the setting is saved, then Api.BaseUrl is updated, so the
                // cluster file is written from the new address before the dialog closes.
                AppState.Settings.Server = value;
                AppState.Settings.Save();
                Api.BaseUrl = value;
                GameRoute.WriteClusterFile();
                close();
                // The server refresh is started without awaiting it, and the re-render that
                // follows shows the new normalized address in the server row.
                Main.RefreshServerAsync();
                Render();
            }
            // The Default button only fills the box; nothing is stored until Simpan or Enter.
            return Ui.Column(10,
                Ui.Display("Alamat server", 20, "Cream"),
                Ui.Text("Biarkan default kecuali diminta admin. Default: https://game.portal.example", 12.5, "TextMuted"),
                box,
                MainWindow.DialogButtons(
                    ("Default", "BaseButton", () => box.Text = "https://game.portal.example"),
                    ("Batal", "BaseButton", close),
                    ("Simpan", "GoldButton", Save)));
        });
    }

    private void Report()
    {
        Main.ShowDialog(close =>
        {
            // The note is capped at 300 characters and may contain line breaks.
            var note = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 96,
                MaxLength = 300,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            return Ui.Column(10,
                Ui.Display("Laporkan masalah", 20, "Cream"),
                Ui.Text("Yang dikirim hanya: merek & model PC, versi Windows, RAM, versi launcher & client, dan catatan Anda. Tidak ada email, password, atau nama karakter.", 13, "TextSoft"),
                Ui.Text("Kapan & di mana game bermasalah? (opsional)", 12, "TextMuted"),
                note,
                MainWindow.DialogButtons(
                    ("Batal", "BaseButton", close),
                    ("Kirim", "GoldButton", async () =>
                    {
                        // The dialog closes before the send is awaited, and the toast then reports
                        // the result, flagged as an error when sending failed.
                        close();
                        var ok = await ProblemReport.SendAsync(note.Text);
                        Toast(ok ? "Laporan terkirim. Terima kasih!" : "Gagal mengirim laporan. Coba lagi nanti.", error: !ok);
                    })));
        });
    }
}
