/*
 * Builds the notification settings page from three parts: one switch per entry in
 * `Notifier.Kinds`, a tray-on-close switch stored in the app settings, and a test button. Each
 * switch reads its current state when the page is constructed and writes changes back as soon as
 * it is toggled.
 */
using System.Windows.Controls;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Pages
{
    /// <summary>Notifikasi — pilih pengingat apa saja.</summary>
    public sealed class NotifyPage : LauncherPage
    {
        public NotifyPage() : base("Notifikasi")
        {
            Body.Children.Add(Ui.SectionLabel("KIRIM NOTIFIKASI UNTUK"));
            var list = new StackPanel();
            // A divider goes before every row except the first, giving n−1 dividers for n kinds.
            for (int i = 0; i < Notifier.Kinds.Length; i++)
            {
                var k = Notifier.Kinds[i];
                if (list.Children.Count > 0) list.Children.Add(Ui.Divider());
                // `k` is declared inside the loop body, so each toggle callback writes to its own
                // kind's key.
                list.Children.Add(SettingRow.Switch(k.Title, k.Description,
                    Notifier.Enabled(k.Key), on => Notifier.SetEnabled(k.Key, on)));
            }
            Body.Children.Add(Ui.Card(list));

            Body.Children.Add(Ui.SectionLabel("SAAT LAUNCHER DITUTUP"));
            Body.Children.Add(Ui.Card(SettingRow.Switch("Tetap jalan di tray",
                "Tombol tutup menyembunyikan launcher ke tray (pojok kanan bawah) supaya pengingat dan " +
                "pesan tetap muncul. Keluar lewat klik kanan ikon tray.",
                AppState.Settings.MinimizeToTray, on =>
                {
                    // The setting is saved immediately on each toggle rather than when the page
                    // closes.
                    AppState.Settings.MinimizeToTray = on;
                    AppState.Settings.Save();
                })));
            var note = Ui.Card(Ui.Text(
                "Pengingat Raid hanya muncul saat jadwal Raid otomatis aktif di server. " +
                "Notifikasi dikirim selama launcher berjalan, termasuk saat disembunyikan di tray. " +
                "Berita baru dicek kira-kira setiap 30 menit, pesan pribadi setiap 20 detik.",
                13, "TextSoft", false, true));
            note.Margin = new System.Windows.Thickness(0, 16, 0, 0);
            Body.Children.Add(note);

            // The test button calls `Notifier.Show` with a null third argument.
            var test = Ui.Button("COBA NOTIFIKASI", "GhostButton",
                (_, _) => Notifier.Show("Notifikasi aktif", "Begini tampilan pengingat dari Project D Launcher.", null));
            test.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            test.Margin = new System.Windows.Thickness(0, 14, 0, 0);
            Body.Children.Add(test);
        }
    }
}
