/*
 * Runs the launcher's tray icon and shows balloon notifications for raids, elite respawns, news,
 * private messages and updates, each gated by a per-kind setting. Start must run first: it creates
 * the icon, wires the menu and chat event, and starts a 20-second timer for raid and elite checks
 * plus a 30-minute news poll. Show is the common exit point; it applies quiet hours and remembers
 * the click target that Activated reports. Fired raid alerts and elite timers live in memory only,
 * while news and update dedupe state is saved in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using SolviLin.Launcher.Controls;

namespace SolviLin.Launcher.Services
{
    public static class Notifier
    {
        /// <summary>
        /// Each Default applies while no notify_ flag is stored; elite is the only kind off by
        /// default.
        /// </summary>
        public static readonly NotifyKind[] Kinds =
        {
            new NotifyKind("raidSoon", "Raid segera dimulai", "10 menit sebelum Raid Selasa, Sabtu & Minggu 21:00 WIB", true),
            new NotifyKind("raidLive", "Raid sedang berjalan", "Saat boss muncul", true),
            new NotifyKind("news", "Berita & event baru", "Saat ada pengumuman baru di tab Berita", true),
            new NotifyKind("elite", "Alpha Elite muncul lagi", "Untuk pulau yang kamu ikuti di Event › Alpha Elite", false),
            new NotifyKind("pm", "Pesan pribadi baru", "Saat ada pesan pribadi untuk karaktermu", true),
            new NotifyKind("update", "Update tersedia", "Client game atau launcher versi baru", true),
            new NotifyKind("quiet", "Jam tenang 23:00 – 07:00", "Tidak ada notifikasi di jam istirahat", true)
        };

        private static readonly DispatcherTimer Clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private static readonly DispatcherTimer NewsPoll = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Keyed as island|boss, so an island's entries can be dropped by prefix and the boss name
        /// recovered after the first bar.
        /// </summary>
        private static readonly Dictionary<string, DateTimeOffset> EliteRespawn = new Dictionary<string, DateTimeOffset>();
        /// <summary>
        /// Raid alerts already shown, stored as "soon" or "live" plus the slot's Unix seconds, so
        /// each alert fires once per slot per launcher run.
        /// </summary>
        private static readonly HashSet<string> Fired = new HashSet<string>();

        private static NotifyIcon? _tray;
        private static string? _pendingTarget;

        public static event Action<string?>? Activated;

        public static bool Enabled(string key)
        {
            // Unknown keys default to enabled.
            return AppState.Settings.Flag("notify_" + key, Kinds.FirstOrDefault(k => k.Key == key)?.Default ?? true);
        }

        public static void SetEnabled(string key, bool on)
        {
            AppState.Settings.SetFlag("notify_" + key, on);
            AppState.Settings.Save();
        }

        public static bool FollowsElite(string islandId)
        {
            return AppState.Settings.StringSet("elite_follow").Contains(islandId);
        }

        public static void SetEliteFollow(string islandId, bool on)
        {
            var follows = AppState.Settings.StringSet("elite_follow");
            if (on) follows.Add(islandId);
            else follows.Remove(islandId);
            AppState.Settings.SetStringSet("elite_follow", follows);
            AppState.Settings.Save();
            // Unfollowing also cancels that island's pending respawn alerts. ToList copies the
            // keys first so the dictionary can change inside the loop.
            if (!on) foreach (var key in EliteRespawn.Keys.Where(k => k.StartsWith(islandId + "|")).ToList()) EliteRespawn.Remove(key);
        }

        public static void ArmElite(string islandId, string boss, DateTimeOffset respawn)
        {
            // Past or current respawn times are ignored. A later call for the same island and boss
            // replaces the earlier time.
            if (respawn <= DateTimeOffset.UtcNow) return;
            EliteRespawn[islandId + "|" + boss] = respawn;
        }

        public static void Start(System.Drawing.Icon icon)
        {
            _tray = new NotifyIcon { Icon = icon, Text = "Project D Launcher", Visible = true };
            _tray.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left) Activated?.Invoke(null);
            };
            // A balloon click reports the target of the most recent balloon, since each Show
            // overwrites it.
            _tray.BalloonTipClicked += (_, _) => Activated?.Invoke(_pendingTarget);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Buka launcher", null, (_, _) => Activated?.Invoke(null));
            menu.Items.Add("Keluar", null, (_, _) => System.Windows.Application.Current.Shutdown());
            _tray.ContextMenuStrip = menu;

            ChatService.PrivateMessage += (from, text, more) =>
            {
                if (Enabled("pm"))
                {
                    Show("Pesan dari " + from + (more > 0 ? $" (+{more})" : ""), Emoticons.Plain(text), "chat");
                }
            };

            Clock.Tick += (_, _) => CheckTimers();
            Clock.Start();

            NewsPoll.Tick += async (_, _) => await CheckNewsAsync();
            NewsPoll.Start();
            // Checks news once right away instead of waiting 30 minutes for the first tick.
            _ = CheckNewsAsync();
        }

        public static void Dispose()
        {
            if (_tray == null) return;
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }

        public static void Show(string title, string text, string? target)
        {
            if (_tray == null) return;
            // Quiet hours use local time: from 23:00 through 06:59 the notification is dropped,
            // not delayed.
            if (Enabled("quiet"))
            {
                int hour = DateTime.Now.Hour;
                if (hour >= 23 || hour < 7) return;
            }
            _pendingTarget = target;
            _tray.ShowBalloonTip(8000, title, text, ToolTipIcon.None);
        }

        /// <summary>
        /// Scans eight days from the date of Fmt.ToWib(after) and returns the first Sunday, Tuesday
        /// or Saturday 21:00 at UTC+7 strictly after the given time. The eighth day covers a slot
        /// already passed today. For example, after Monday 22:00 at UTC+7, Monday is skipped and
        /// Tuesday 21:00 is returned.
        /// </summary>
        public static DateTimeOffset NextRaidSlot(DateTimeOffset after)
        {
            DateTime wib = Fmt.ToWib(after);
            for (int i = 0; i < 8; i++)
            {
                DateTime day = wib.Date.AddDays(i);
                bool raidDay = day.DayOfWeek == DayOfWeek.Sunday
                    || day.DayOfWeek == DayOfWeek.Tuesday
                    || day.DayOfWeek == DayOfWeek.Saturday;
                if (raidDay)
                {
                    var slot = new DateTimeOffset(day.AddHours(21), TimeSpan.FromHours(7));
                    if (slot > after) return slot;
                }
            }
            return after.AddDays(7);
        }

        private static void CheckTimers()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;

            if (AppState.Settings.Flag("raid_schedule_on", false))
            {
                // Looking up from two minutes ago keeps the current slot for two minutes after it
                // starts. At 21:01 the lookup from 20:59 still returns 21:00, so the live alert
                // can fire; from 21:02 the next slot takes over.
                DateTimeOffset slot = NextRaidSlot(now.AddMinutes(-2));
                string slotId = slot.ToUnixTimeSeconds().ToString();

                // Fired.Add comes last, so a slot is marked only once the other checks pass. With
                // 20-second ticks, both the 10-minute and 2-minute windows get several chances.
                if (Enabled("raidSoon") && now >= slot.AddMinutes(-10) && now < slot && Fired.Add("soon" + slotId))
                {
                    Show("Raid dimulai 10 menit lagi!", "Siapkan tim dan perlengkapan, lalu masuk ke Volcano Lv.60.", "raid");
                }

                if (Enabled("raidLive") && now >= slot && now < slot.AddMinutes(2) && Fired.Add("live" + slotId))
                {
                    Show("RAID DIMULAI", "Boss sudah muncul. Ikut Raid untuk lencana dan quest mingguan Partisipasi Raid.", "raid");
                }
            }

            if (Enabled("elite"))
            {
                // Copied with ToList so due entries can be removed while iterating; each respawn
                // alerts once and is then dropped.
                foreach (var (key, respawn) in EliteRespawn.ToList())
                {
                    if (now < respawn) continue;
                    EliteRespawn.Remove(key);
                    int start = key.IndexOf('|') + 1;
                    Show(key.Substring(start) + " muncul lagi!", "Alpha di pulau elite yang kamu ikuti sudah respawn. Siapkan tim untuk berburu.", "elite");
                }
            }
        }

        /// <summary>
        /// A first run with an empty told set only records ids, without a balloon. After that, only
        /// the first listed item neither told nor seen is announced, and every listed id is marked
        /// told first. While news is disabled, told is left unchanged.
        /// </summary>
        private static async Task CheckNewsAsync()
        {
            await Feed.RefreshNewsAsync(AppState.Settings, false);
            if (!Enabled("news") || Feed.News.Count == 0) return;

            var told = AppState.Settings.StringSet("news_told");
            var seen = AppState.Settings.StringSet("news_seen");
            bool firstRun = told.Count == 0;
            var fresh = Feed.News.FirstOrDefault(n => !told.Contains(n.Id) && !seen.Contains(n.Id));

            foreach (var item in Feed.News)
            {
                told.Add(item.Id);
            }
            AppState.Settings.SetStringSet("news_told", told);
            AppState.Settings.Save();

            if (!firstRun && fresh != null)
            {
                Show("Berita baru: " + fresh.Title, "Klik untuk membaca di tab Berita.", "news");
            }
        }

        /// <summary>
        /// Caches the last announced text in settings, so repeating the same text stays silent
        /// until a different one arrives.
        /// </summary>
        public static void UpdateAvailable(string what)
        {
            if (!Enabled("update")) return;
            string cacheKey = "update_told";
            if (AppState.Settings.Cache(cacheKey) == what) return;
            AppState.Settings.SetCache(cacheKey, what);
            AppState.Settings.Save();
            Show("Update siap", what + " Buka launcher untuk memasang.", "home");
        }
    }
}
