/*
 * Shows a two-tab launcher page: one tab for inviting friends with a code, one for mentor and
 * student pairs. LoadAsync fetches both JSON documents from the API. It caches them in _referral
 * and _mentor, records a load message in _error, and calls Render. Render clears _content and
 * rebuilds the selected tab from the cached JSON, so switching tabs never triggers a request.
 * Every user action goes through PostAsync, which blocks overlapping requests with _busy, shows a
 * toast and then reloads both documents. Button handlers capture values from the render that
 * created them, and each reload replaces those buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Ajak Teman + Mentor. Dua backend independen; salah satu error tidak menutup yang lain.
/// </summary>
public sealed class ReferralPage : LauncherPage
{
    /// <summary>
    /// Selected tab: 0 is the friend-invite tab and any other value is the mentor tab. Only the
    /// pill callback changes it.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True only while PostAsync is waiting for the server. Render reads it to disable claim,
    /// invite and buy buttons. A second PostAsync call during that time returns null without
    /// sending anything.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Raw replies from the last load. Null means the data is not loaded yet, the request failed,
    /// or the user is signed out.
    /// </summary>
    private JObject _referral;
    private JObject _mentor;
    /// <summary>
    /// Message shown in place of a tab whose data is null. A referral failure takes priority over a
    /// mentor failure.
    /// </summary>
    private string _error;

    private readonly StackPanel _content = new();
    /// <summary>
    /// These input boxes are created once and reused by every render, so typed text survives the
    /// rebuilds that follow each reload.
    /// </summary>
    private readonly TextBox _bindCode = new() { CharacterCasing = CharacterCasing.Upper, MaxLength = 12 };
    private readonly TextBox _studentName = new() { MaxLength = 32 };
    /// <summary>
    /// Entity of the chosen mentor character. RenderMentor keeps it across renders while that
    /// character is still eligible, and otherwise resets it to the first eligible one or to null.
    /// </summary>
    private string _mentorChar;

    public ReferralPage() : base("Ajak Teman")
    {
        HeaderAction(RefreshButton(LoadAsync));
        // Switching pills only stores the index and re-renders from cached data. No new request is
        // made.
        var (tabs, _) = Pills("referral-tab", new[] { "AJAK TEMAN", "MENTOR" }, 0, i =>
        {
            _tab = i;
            Render();
        });
        Body.Children.Add(tabs);
        Body.Children.Add(_content);
        // Enter in the code box does the same as the PAKAI KODE button. Enter in the student-name
        // box below does the same as KIRIM UNDANGAN.
        _bindCode.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await BindAsync(); };
        _studentName.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await InviteAsync(); };
        // The first render happens before any data exists: _error and _referral are both null, so
        // the tab shows the loading placeholder.
        Render();
    }

    /// <summary>
    /// Reloads every time the page is shown. The task is discarded, so the page appears at once and
    /// fills in when the replies arrive.
    /// </summary>
    public override void Shown(object arg) => _ = LoadAsync();

    private async Task LoadAsync()
    {
        // When signed out, both datasets are cleared and the message is set, so Render shows the
        // sign-in hint on either tab.
        if (!AppState.SignedIn)
        {
            _referral = _mentor = null;
            _error = "Masuk dulu dengan email akunmu.";
            Render();
            return;
        }
        // Both requests start before either is awaited, so they run at the same time. Each reply
        // is stored on its own, so one failure does not hide the other tab.
        var referral = Api.GetAsync("/launcher/referral", auth: true);
        var mentor = Api.GetAsync("/launcher/mentor", auth: true);
        var r = await referral;
        var m = await mentor;
        _referral = r.Ok ? r.Json : null;
        _mentor = m.Ok ? m.Json : null;
        // If the referral reply is fine but the mentor reply fails, _error is set, yet the
        // referral tab still renders because Render checks only the current tab's data.
        _error = !r.Ok ? AppState.LoadError(r, "Ajak Teman")
               : !m.Ok ? AppState.LoadError(m, "Mentor") : null;
        Render();
    }

    /// <summary>
    /// Muted caption placed above a block. The optional top value adds space above it, for example
    /// the 12 used before the student-name box.
    /// </summary>
    private static TextBlock Label(string text, double top = 0) => new()
    {
        Text = text,
        FontSize = 11.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Brush("TextMuted"),
        Margin = new Thickness(0, top, 0, 6),
    };

    /// <summary>
    /// Turns a reward object into one line. For example
    /// {"tstone":1500,"items":[{"prototype":"fatigue_drug"}]} becomes Fmt.Num(1500) + " T-Stone,
    /// Obat Lelah x1". A non-object, or an object with nothing positive, gives "—".
    /// </summary>
    private static string RewardText(JToken r)
    {
        if (r is not JObject o) return "—";
        var parts = new List<string>();
        // The pattern "is > 0" on a nullable fails for null, so missing keys and zero amounts are
        // skipped.
        if ((long?)o["tstone"] is > 0) parts.Add($"{Fmt.Num((long)o["tstone"])} T-Stone");
        if ((long?)o["gem"]    is > 0) parts.Add($"{Fmt.Num((long)o["gem"])} Warp Gem");
        if ((int?)o["double_exp_days"] is > 0) parts.Add($"Double EXP {(int)o["double_exp_days"]} hari");
        // A missing or non-array "items" counts as empty, and non-object entries are skipped. A
        // missing count shows as x1.
        foreach (var x in (o["items"] as JArray ?? new JArray()).OfType<JObject>())
            parts.Add($"{ItemName((string)x["prototype"])} x{(int?)x["count"] ?? 1}");
        return parts.Count == 0 ? "—" : string.Join(", ", parts);
    }

    /// <summary>
    /// Two known prototypes get display names. Any other prototype is shown as it is, and null
    /// shows as "?".
    /// </summary>
    private static string ItemName(string proto) => proto switch
    {
        "fatigue_drug"      => "Obat Lelah",
        "hp_medicine_store" => "Obat HP",
        _ => proto ?? "?",
    };

    /// <summary>
    /// Columns 0 and 2 share the width equally, with a fixed 18-pixel gutter between them. The left
    /// element stays in column 0 because that is the default.
    /// </summary>
    private static Grid TwoColumns(UIElement left, UIElement right)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(left);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// Replaces only the top margin and keeps left, right and bottom. It changes the given element
    /// and returns the same instance so it can be nested inline.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement e, double top)
    {
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);
        return e;
    }

    /// <summary>
    /// Compact button with an 8-pixel left gap for action rows. The click handler awaits the given
    /// action.
    /// </summary>
    private static Button SmallButton(string text, string style, Func<Task> action)
    {
        var b = Ui.Button(text, style);
        b.Height = 34;
        b.Padding = new Thickness(14, 0, 14, 0);
        b.Margin = new Thickness(8, 0, 0, 0);
        b.Click += async (_, _) => await action();
        return b;
    }

    /// <summary>
    /// Shared path for every write. It returns null when another post is running, so callers test
    /// r?.Ok.
    /// </summary>
    private async Task<ApiReply> PostAsync(string path, Dictionary<string, string> form, string okFallback)
    {
        if (_busy) return null;
        _busy = true;
        try
        {
            var r = await Api.PostFormAsync(path, form, auth: true);
            // On success it prefers the server's "message" field over okFallback. A 401 reply gets
            // a fixed sign-in-again message instead of the server's error text.
            if (r.Ok) Toast((string)r.Json?["message"] ?? okFallback);
            else Toast(r.Status == 401 ? "Sesi login sudah habis. Keluar lalu masuk lagi."
                                       : r.ErrorText("Gagal. Coba lagi."), error: true);
            return r;
        }
        finally { _busy = false; await LoadAsync(); }
    }

    // ----- render -------------------------------------------------------------
    private void Render()
    {
        _content.Children.Clear();
        // The error placeholder replaces a tab only when that tab has no data. Stale data from an
        // earlier load still renders even if _error is set.
        if (_error != null && (_tab == 0 ? _referral : _mentor) == null)
        {
            _content.Children.Add(Ui.Empty(_error));
            return;
        }
        if (_tab == 0) RenderReferral(); else RenderMentor();
    }

    // ---- Ajak Teman ----
    private void RenderReferral()
    {
        var d = _referral;
        // Null data with no error means the load is still running.
        if (d == null) { _content.Children.Add(Ui.Empty("Memuat…")); return; }
        // The feature must be explicitly true. A missing or null "enabled" shows the not-open
        // message.
        if ((bool?)d["enabled"] != true)
        {
            _content.Children.Add(Ui.Empty("Ajak Teman belum dibuka. Pantau pengumuman di Berita."));
            return;
        }
        // An empty fallback makes every rule lookup return null, so the defaults of 7, 15 and 10
        // days or levels in the intro text take effect.
        var rules = d["rules"] as JObject ?? new JObject();
        var code = (string)d["code"] ?? "—";

        // Kode + cara pakai.
        var copy = SmallButton("SALIN", "GhostButton", () =>
        {
            // Any exception while writing to the clipboard becomes an error toast instead of
            // escaping the click handler.
            try { System.Windows.Clipboard.SetText(code); Toast("Kode disalin."); }
            catch { Toast("Gagal menyalin kode.", error: true); }
            return Task.CompletedTask;
        });
        // Overrides SmallButton's 8-pixel left margin to give more room next to the large code
        // display.
        copy.Margin = new Thickness(14, 0, 0, 0);
        var row = Ui.Row(Ui.Display(code, 30, "GoldLight"), copy);

        var introCard = Ui.Card(Ui.Column(0,
            Label("KODE AJAK TEMAN KAMU"),
            row,
            Spaced(Ui.Text($"Bagikan ke teman yang baru daftar. Teman memakai kodemu dalam {(int?)rules["bind_window_days"] ?? 7} hari pertama, sebelum Lv {(int?)rules["bind_max_level"] ?? 15}. " +
                    $"Kamu butuh karakter Lv {(int?)rules["referrer_min_level"] ?? 10}+. Hadiah pengajak maks {(int?)d["monthly_limit"] ?? 0} teman per bulan " +
                    $"(bulan ini {(int?)d["month_used"] ?? 0}).", 12.5, "TextDim", wrap: true), 12)));

        // Pakai kode teman.
        UIElement useBox;
        // Three cases in this order: the account may still bind a code; it is already bound
        // (referred_by present and not JSON null); otherwise the server's bind_blocked_reason or a
        // generic message is shown.
        if ((bool?)d["can_bind"] == true)
        {
            var btn = Ui.Button("PAKAI KODE", "GoldButton", async (_, _) => await BindAsync());
            btn.Height = 44;
            btn.Margin = new Thickness(0, 12, 0, 0);
            useBox = Ui.Card(Ui.Column(0,
                Label("PUNYA KODE DARI TEMAN?"),
                _bindCode, btn,
                Spaced(Ui.Text("Akun baru langsung dapat: " + RewardText(d["bind_reward"]) + ". Kode hanya bisa dipakai sekali dan tidak bisa diganti.",
                    12.5, "TextDim", wrap: true), 10)));
        }
        else if (d["referred_by"] != null && d["referred_by"].Type != JTokenType.Null)
        {
            // Sudah memakai kode.
            var info = Ui.Column(0, Label("KAMU DIAJAK TEMAN"));
            // A missing status counts as "ok". Only "review" and "rejected" have their own text,
            // and any other value shows the milestone text in dim colour.
            var boundStatus = (string)d["bound_status"] ?? "ok";
            info.Children.Add(Ui.Text(boundStatus == "review" ? "Sedang diperiksa admin. Hadiah ditahan sampai disetujui."
                      : boundStatus == "rejected" ? "Ditolak admin. Tidak ada hadiah Ajak Teman."
                      : "Hadiah milestone dikirim otomatis ke kotak surat.", 12.5,
                    boundStatus == "ok" ? "TextSoft" : "TextDim", wrap: true));
            info.Children.Add(Spaced(Ui.Text($"Hari aktif: {(int?)d["active_days"] ?? 0} (main ≥ {(int?)rules["active_day_minutes"] ?? 20} menit sehari)", 12.5, "TextDim", wrap: true), 8));
            // Each milestone reads "paid" first, so a paid entry shows as sent even if "reached"
            // is false.
            foreach (var m in (d["my_milestones"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var status = (bool?)m["paid"] == true ? "✓ terkirim"
                           : (bool?)m["reached"] == true ? "menunggu hari aktif" : "belum";
                info.Children.Add(Spaced(Ui.Text($"Lv {(int?)m["level"]}: {status}", 13,
                    (bool?)m["paid"] == true ? "Teal" : "TextSoft", wrap: true), 6));
            }
            useBox = Ui.Card(info);
        }
        else useBox = Ui.Card(Ui.Column(0,
            Label("PUNYA KODE DARI TEMAN?"),
            Ui.Text((string)d["bind_blocked_reason"] ?? "Kode teman tidak bisa dipakai di akun ini.", 12.5, "TextDim", wrap: true)));

        _content.Children.Add(TwoColumns(introCard, useBox));

        var t = Ui.Column(0, Label("HADIAH"));
        // The bind reward goes only to the new player, so the referrer column shows "—".
        // header:true removes this row's top margin.
        t.Children.Add(RewardRow("Kode dipakai", RewardText(d["bind_reward"]), "—", header: true));
        foreach (var m in (d["rewards"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A missing or zero active_days drops the suffix. Level 20 with 3 days gives "Teman Lv
            // 20 · 3 hari aktif".
            var days = (int?)m["active_days"] ?? 0;
            t.Children.Add(RewardRow($"Teman Lv {(int?)m["level"]}" + (days > 0 ? $" · {days} hari aktif" : ""),
                RewardText(m["new"]), RewardText(m["referrer"]), header: false));
        }
        // Spaced with 0 sets the card's top margin to zero, because the grid above already has an
        // 18-pixel bottom margin.
        _content.Children.Add(Spaced(Ui.Card(t), 0));

        // Saldo dapat diklaim.
        var balance = d["balance"] as JObject ?? new JObject();
        var tstone = (long?)balance["tstone"] ?? 0L;
        var gems = (long?)balance["gem"] ?? 0L;
        var dblExp = (int?)balance["double_exp_days"] ?? 0;
        // There is something to claim if any of the three balances is positive. The claim posts an
        // empty form, so the server decides what is paid out.
        var pending = tstone > 0 || gems > 0 || dblExp > 0;
        var claim = Ui.Button("KLAIM KE KOTAK SURAT", "GoldButton", async (_, _) =>
            await PostAsync("/launcher/referral/claim", new Dictionary<string, string>(), "Hadiah dikirim ke kotak surat."));
        claim.Height = 40;
        claim.IsEnabled = pending && !_busy;
        claim.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        claim.Margin = new Thickness(0, 10, 0, 0);
        var balCard = Ui.Card(Ui.Column(0,
            Label("SALDO HADIAH PENGAJAK"),
            Ui.Text(!pending ? "Belum ada saldo. Saldo bertambah saat temanmu mencapai milestone."
                 : string.Join(" · ", new[]
                   {
                       tstone > 0 ? $"{Fmt.Num(tstone)} T-Stone" : null,
                       gems > 0 ? $"{Fmt.Num(gems)} Warp Gem" : null,
                       dblExp > 0 ? $"Double EXP {dblExp} hari" : null,
                   }.Where(x => x != null)),
                14, pending ? "TextSoft" : "TextDim", pending, wrap: true),
            Spaced(Ui.Text($"Total diterima: {Fmt.Num((long?)balance["total_tstone"] ?? 0)} T-Stone · " +
                           $"{Fmt.Num((long?)balance["total_gem"] ?? 0)} Warp Gem · {(int?)balance["total_double_exp_days"] ?? 0} hari Double EXP",
                12, "TextDim", wrap: true), 6),
            claim));
        balCard.Margin = new Thickness(0, 18, 0, 0);
        _content.Children.Add(balCard);

        // Teman yang diajak + milestone-nya.
        _content.Children.Add(Ui.SectionLabel("TEMAN YANG KAMU AJAK"));
        // ToList lets the empty check and the loop share one pass over the array.
        var friends = (d["friends"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        if (friends.Count == 0)
            _content.Children.Add(Ui.Empty("Belum ada teman yang memakai kodemu."));
        foreach (var f in friends)
        {
            var status = (string)f["status"] ?? "ok";
            var marks = Ui.Row();
            foreach (var m in (f["milestones"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var s = (string)m["state"] ?? "";
                // Pill states are checked in this order: paid, hit the monthly limit, not reached
                // yet, and finally reached but unpaid, which shows "…".
                var pill = s == "paid" ? Ui.Pill($"Lv{(int?)m["level"]} ✓", "#8FBF6A", "#16240F", 12.5)
                         : s == "limit" ? Ui.Pill($"Lv{(int?)m["level"]} batas", "#A69E90", "#1A1917", 12.5)
                         : (bool?)m["reached"] != true ? Ui.Pill($"Lv{(int?)m["level"]}", "#4A453E", "#E8E0D0", 12.5)
                         : Ui.Pill($"Lv{(int?)m["level"]} …", "#F2B630", "#1A1917", 12.5);
                pill.Margin = new Thickness(0, 0, 6, 0);
                marks.Children.Add(pill);
            }
            // The milestone row is docked right and added before the text. DockPanel lets its last
            // child fill the space that remains, so the texts take the rest of the width.
            DockPanel.SetDock(marks, Dock.Right);
            marks.VerticalAlignment = VerticalAlignment.Center;
            var texts = Ui.Column(2,
                Ui.Text($"{(string)f["name"]} · Lv {(int?)f["level"] ?? 0}", 14, "TextSoft", bold: true, wrap: true),
                Ui.Text($"Pakai kode {Fmt.Ago((double?)f["bound_at"] ?? 0, false)}" +
                        (status == "review" ? " · sedang diperiksa admin" : status == "rejected" ? " · ditolak admin" : "") +
                        ((bool?)f["over_limit"] == true ? " · lewat batas bulanan" : ""), 12, "TextDim", wrap: true));
            var body = new DockPanel();
            body.Children.Add(marks);
            body.Children.Add(texts);
            var card = Ui.Card(body, padding: new Thickness(18, 12, 18, 12));
            card.Margin = new Thickness(0, 0, 0, 8);
            _content.Children.Add(card);
        }
    }

    /// <summary>
    /// One row of the reward table. The columns split the width 1.1 : 1.4 : 1.4, and the referrer's
    /// share is coloured gold.
    /// </summary>
    private static UIElement RewardRow(string when, string forNew, string forReferrer, bool header)
    {
        var g = new Grid { Margin = new Thickness(0, header ? 0 : 6, 0, 0) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        var c1 = Ui.Text(when, 13, "TextSoft", bold: true, wrap: true);
        var c2 = Ui.Text("Teman: " + forNew, 13, "TextSoft", wrap: true);
        var c3 = Ui.Text("Kamu: " + forReferrer, 13, "GoldLight", wrap: true);
        Grid.SetColumn(c2, 1); Grid.SetColumn(c3, 2);
        g.Children.Add(c1); g.Children.Add(c2); g.Children.Add(c3);
        return g;
    }

    private async Task BindAsync()
    {
        // Whitespace is trimmed before sending. The box is cleared only on success, so a rejected
        // code stays there to be corrected.
        var code = _bindCode.Text.Trim();
        if (code.Length == 0) { Toast("Masukkan kode dari temanmu.", error: true); return; }
        var r = await PostAsync("/launcher/referral/bind", new Dictionary<string, string> { ["code"] = code }, "Kode berhasil dipakai.");
        if (r?.Ok == true) _bindCode.Text = "";
    }

    // ---- Mentor ----
    private void RenderMentor()
    {
        var d = _mentor;
        if (d == null) { _content.Children.Add(Ui.Empty("Memuat…")); return; }
        if ((bool?)d["enabled"] != true)
        {
            _content.Children.Add(Ui.Empty("Mentor belum dibuka. Pantau pengumuman di Berita."));
            return;
        }
        var rules = d["rules"] as JObject ?? new JObject();
        // Defaults used in the help text when the rules lack these keys.
        var minLevel = (int?)rules["mentor_min_level"] ?? 40;
        var studentCap = (int?)rules["student_max_level"] ?? 18;

        // Undangan masuk (punya prioritas di atas semuanya).
        foreach (var p in (d["as_student"] as JArray ?? new JArray()).OfType<JObject>().Where(p => (string)p["status"] == "invited"))
        {
            // Each card's buttons capture that pair's id, so accepting one invitation does not
            // affect the others.
            var id = (string)p["id"] ?? "";
            var actions = Ui.Row(
                SmallButton("TOLAK", "BaseButton", () => RespondAsync(id, false)),
                SmallButton("TERIMA", "GoldButton", () => RespondAsync(id, true)));
            actions.VerticalAlignment = VerticalAlignment.Center;
            var body = new DockPanel();
            DockPanel.SetDock(actions, Dock.Right);
            body.Children.Add(actions);
            body.Children.Add(Ui.Column(2,
                Ui.Text($"{(string)p["mentor_name"]} (Lv {(int?)p["mentor_level"]}) mengajak {(string)p["student_name"]} jadi murid",
                    14, "TextSoft", bold: true, wrap: true),
                Ui.Text("Berlaku sampai " + Fmt.WibShort(Fmt.FromUnix((double?)p["invite_expires_at"] ?? 0)), 12, "TextDim", wrap: true)));
            var card = Ui.Card(body, gold: true, padding: new Thickness(18, 12, 18, 12));
            card.Margin = new Thickness(0, 0, 0, 12);
            _content.Children.Add(card);
        }

        // Statistik poin.
        var points = d["points"] as JObject ?? new JObject();
        var t = Ui.Column(0,
            Label("POIN MENTOR"),
            Ui.Display(Fmt.Num((long?)points["balance"] ?? 0), 30, "GoldLight"),
            Spaced(Ui.Text($"Hari ini {(int?)points["today"] ?? 0}/{(int?)points["daily_cap"] ?? 100} · total {Fmt.Num((long?)points["total"] ?? 0)}", 12.5, "TextDim", wrap: true), 4),
            Spaced(Ui.Text($"+{(int?)rules["points_per_level"]} poin tiap level murid naik saat dibimbing (Lv {(int?)rules["high_level_from"]}+: +{(int?)rules["points_per_level_high"]}).", 12.5, "TextDim", wrap: true), 8));
        var statsCard = Ui.Card(t);

        // Undang murid.
        var chars = (d["characters"] as JArray ?? new JArray()).OfType<JObject>().ToList()
            .Where(c => (bool?)c["can_mentor"] == true).ToList();
        // Keeps the earlier choice while it is still in the list. Otherwise it takes the first
        // eligible entity, or null when there is none.
        if (_mentorChar == null || chars.All(c => (string)c["entity"] != _mentorChar))
            _mentorChar = (string)chars.FirstOrDefault()?["entity"];
        var charPicker = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var c in chars)
        {
            var entity = (string)c["entity"] ?? "";
            var pill = new RadioButton
            {
                Content = $"{(string)c["name"]} · Lv.{(int?)c["level"]}",
                GroupName = "mentor-char",
                Style = Ui.Res<Style>("PillTab"),
                IsChecked = entity == _mentorChar,
            };
            // Checking a pill only updates the field. No re-render is needed because the radio
            // group already shows the selection.
            pill.Checked += (_, _) => _mentorChar = entity;
            charPicker.Children.Add(pill);
        }
        UIElement picker;
        if (chars.Count == 0)
            picker = Ui.Text($"Butuh karakter Lv {minLevel}+ untuk jadi mentor. Kalau kamu pemain baru, minta pemain senior mengundang nama karaktermu (di bawah Lv {studentCap}).",
                12.5, "TextDim", wrap: true);
        else
        {
            var send = Ui.Button("KIRIM UNDANGAN", "GoldButton", async (_, _) => await InviteAsync());
            send.Height = 42;
            send.Margin = new Thickness(0, 12, 0, 0);
            // The send button needs can_invite true and no post in progress. The hint shows the
            // cooldown first, then the invite rules, then the limit message.
            var canInvite = (bool?)d["can_invite"] == true;
            send.IsEnabled = canInvite && !_busy;
            var cooldownUntil = (long?)d["cooldown_until"] ?? 0;
            var hint = cooldownUntil > 0
              ? $"Jeda setelah putus sampai {Fmt.WibShort(Fmt.FromUnix(cooldownUntil))}."
              : canInvite ? $"Murid: karakter akun lain di bawah Lv {studentCap}. Undangan berlaku {(int?)rules["invite_hours"]} jam."
                          : $"Kamu sudah punya {(int?)rules["max_students"]} murid / undangan, atau sedang jadi murid.";
            picker = Ui.Column(0, Label("KARAKTER MENTOR"),
                new ScrollViewer { Content = charPicker, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled },
                Label("NAMA KARAKTER MURID", 12), _studentName, send,
                Spaced(Ui.Text(hint, 12, "TextDim", wrap: true), 8));
        }
        _content.Children.Add(TwoColumns(statsCard, Ui.Card(Ui.Column(0, Label("UNDANG MURID"), picker))));

        // Daftar berpasangan.
        var asStudent = (d["as_student"] as JArray ?? new JArray()).OfType<JObject>().Where(p => (string)p["status"] != "invited").ToList();
        if (asStudent.Count > 0)
        {
            _content.Children.Add(Ui.SectionLabel("MENTORKU"));
            foreach (var p in asStudent) _content.Children.Add(PairCard(p, asMentor: false, rules));
        }
        _content.Children.Add(Ui.SectionLabel("MURIDKU"));
        var asMentor = (d["as_mentor"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        if (asMentor.Count == 0) _content.Children.Add(Ui.Empty("Belum ada murid."));
        foreach (var p in asMentor) _content.Children.Add(PairCard(p, asMentor: true, rules));

        // Toko Poin Mentor.
        _content.Children.Add(Ui.SectionLabel("TOKO POIN MENTOR"));
        var wrap = new WrapPanel();
        // Each item compares the current balance with its cost. An affordable item gets the gold
        // style and is enabled unless a post is running.
        var balance = (long?)points["balance"] ?? 0;
        foreach (var s in (d["shop"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var code = (string)s["code"] ?? "";
            var cost = (int?)s["cost"] ?? 0;
            var buy = Ui.Button("BELI · " + Fmt.Num(cost) + " POIN", balance >= cost ? "GoldButton" : "BaseButton");
            buy.Height = 38;
            buy.Margin = new Thickness(0, 12, 0, 0);
            buy.IsEnabled = balance >= cost && !_busy;
            var label = (string)s["label"] ?? code;
            // Buying asks for confirmation first. The post runs from the confirm callback, and its
            // task is discarded.
            buy.Click += (_, _) => Main.Confirm("Beli di Toko Mentor", label + " seharga " + Fmt.Num(cost) +
                " Poin Mentor. Barang dikirim ke kotak surat game.", "BELI", () =>
                _ = PostAsync("/launcher/mentor/shop", new Dictionary<string, string> { ["code"] = code }, "Barang dikirim ke kotak surat."), false);
            var card = Ui.Card(Ui.Column(4,
                Ui.Text(label, 15, "TextSoft", bold: true, wrap: true),
                Ui.Text(RewardText(s["reward"]), 12.5, "TextDim", wrap: true), buy));
            card.Width = 300;
            card.Margin = new Thickness(0, 0, 12, 12);
            wrap.Children.Add(card);
        }
        _content.Children.Add(wrap);

        // Explains the mentor rules using server values. Only the EXP bonus has a fallback, 20
        // percent.
        var rulesCard = Ui.Card(Ui.Column(6,
            Label("CARA KERJA"),
            Ui.Text($"• Bimbingan Mentor: murid dapat +{(int?)rules["guidance_exp_percent"] ?? 20}% EXP karakter & skill selama mentor dan murid online, satu party, di pulau yang sama.", 12.5, "TextSoft", wrap: true),
            Ui.Text($"• Lulus di Lv {(int?)rules["graduate_level"]} setelah berpasangan ≥ {(int?)rules["graduate_min_days"]} hari dan dibimbing ≥ {(double?)rules["graduate_min_guided_hours"]} jam.", 12.5, "TextSoft", wrap: true),
            Ui.Text($"• Hadiah lulus: murid {RewardText(d["graduate_student"])}; mentor {RewardText(d["graduate_mentor"])} + {(int?)rules["graduate_points"]} poin. Satu akun hanya bisa lulus sekali.", 12.5, "TextSoft", wrap: true),
            Ui.Text($"• Mengakhiri pasangan: keduanya menunggu {(int?)rules["cooldown_days"]} hari. Mentor dan murid tidak boleh satu perangkat.", 12.5, "TextSoft", wrap: true)));
        rulesCard.Margin = new Thickness(0, 6, 0, 0);
        _content.Children.Add(rulesCard);
    }

    /// <summary>
    /// Card for one pairing, seen as mentor (showing the student's name) or as student (showing the
    /// mentor's name). An unknown status is shown upper-cased in grey.
    /// </summary>
    private UIElement PairCard(JObject p, bool asMentor, JObject rules)
    {
        var id = (string)p["id"] ?? "";
        var status = (string)p["status"] ?? "";
        var who = asMentor ? $"{(string)p["student_name"]} · Lv {(int?)p["student_level"]}"
                           : $"{(string)p["mentor_name"]} · Lv {(int?)p["mentor_level"]}";
        var (stateText, stateColor) = status switch
        {
            "invited" => ("MENUNGGU JAWABAN", "#A69E90"),
            "active" => ("AKTIF", "#8FBF6A"),
            "review" => ("DIPERIKSA ADMIN", "#F2B630"),
            "graduated" => ("LULUS", "#9FB7C9"),
            _ => (status.ToUpperInvariant(), "#A69E90"),
        };
        // Invitations show their expiry; other states show progress. For example 5 days paired of
        // 14 needed and 3 of 10 guided hours gives "5/14 hari · 3/10 jam dibimbing". Mentors also
        // see points, plus held points when there are any.
        var detail = status == "invited"
            ? "Undangan berlaku sampai " + Fmt.WibShort(Fmt.FromUnix((double?)p["invite_expires_at"] ?? 0))
            : $"{(int?)p["days_paired"] ?? 0}/{(int?)rules["graduate_min_days"]} hari · " +
              $"{(double?)p["guided_hours"] ?? 0}/{(double?)rules["graduate_min_guided_hours"]} jam dibimbing" +
              (asMentor ? $" · {(int?)p["points"] ?? 0} poin" + ((int?)p["held_points"] is > 0 ? $" ({(int?)p["held_points"]} ditahan)" : "") : "");
        var header = Ui.Row(Ui.Text(who, 14.5, "TextSoft", bold: true, wrap: true));
        var tag = Ui.Tag(stateText, stateColor, "#1A1917", 12);
        tag.Margin = new Thickness(10, 0, 0, 0);
        header.Children.Add(tag);
        var txt = Ui.Column(4,
            header,
            Ui.Text(detail, 12, "TextDim", wrap: true));
        var body = new DockPanel();
        // Only open pairings get a button. Cancelling an invitation and ending a pairing both post
        // the pair id to /launcher/mentor/end after confirmation.
        if (status is "invited" or "active" or "review")
        {
            var text = status == "invited" ? "BATALKAN" : "AKHIRI";
            var action = SmallButton(text, "DangerButton", () =>
            {
                var msg = status == "invited" ? "Batalkan undangan ini?"
                        : $"Akhiri pasangan mentor? Kalian berdua harus menunggu {(int?)rules["cooldown_days"]} hari sebelum bisa berpasangan lagi.";
                Main.Confirm(text == "AKHIRI" ? "Akhiri pasangan" : "Batalkan undangan", msg, text, () => _ = PostAsync("/launcher/mentor/end", new Dictionary<string, string> { ["pair"] = id }, "Selesai."), true);
                return Task.CompletedTask;
            });
            action.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(action, Dock.Right);
            body.Children.Add(action);
        }
        body.Children.Add(txt);
        var card = Ui.Card(body, padding: new Thickness(18, 12, 18, 12));
        card.Margin = new Thickness(0, 0, 0, 8);
        return card;
    }

    /// <summary>
    /// The character is checked before the name, so an account with no eligible character gets the
    /// level hint. That hint falls back to 40 when rules are missing.
    /// </summary>
    private async Task InviteAsync()
    {
        var name = _studentName.Text.Trim();
        if (string.IsNullOrEmpty(_mentorChar))
        {
            Toast($"Butuh karakter Lv {(int?)_mentor?["rules"]?["mentor_min_level"] ?? 40}+ untuk jadi mentor.", error: true);
            return;
        }
        if (name.Length == 0) { Toast("Tulis nama karakter murid.", error: true); return; }
        // The form sends the chosen character's entity and the typed student name. The box is
        // cleared only when the invitation succeeds.
        var r = await PostAsync("/launcher/mentor/invite", new Dictionary<string, string> { ["mentor_entity"] = _mentorChar, ["student_name"] = name }, "Undangan dikirim.");
        if (r?.Ok == true) _studentName.Text = "";
    }

    /// <summary>
    /// Accepting sends "1" and declining sends "0" for the pair id, and the toast wording follows
    /// the choice.
    /// </summary>
    private Task RespondAsync(string pair, bool accept) =>
        PostAsync("/launcher/mentor/respond", new Dictionary<string, string> { ["pair"] = pair, ["accept"] = accept ? "1" : "0" }, accept ? "Undangan diterima." : "Undangan ditolak.");
}
