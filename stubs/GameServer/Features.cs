// Stand-in for the Durango community server, used to run and test the SolviLin launcher (not the real server).
// Account features: Raid badges, Alpha Elite, event shops, quests and boards, invite friends, mentor, redeem, paint board.
using Newtonsoft.Json.Linq;

public sealed partial class StandInWorld
{
    void MapFeatures()
    {
        R("GET", "/launcher/raid", Raid);
        R("POST", "/launcher/raid/buy", RaidBuy);
        R("GET", "/raid.json", _ => new
        {
            top_balances = Arr(Accounts.Where(a => Bal(a, "lifetime", "raid") > 0 && Live(a).Any()).OrderByDescending(a => Bal(a, "lifetime", "raid"))
                .Select(a => new { primary_name = Live(a).MaxBy(c => (int)c["level"]!)!["name"], lifetime = Bal(a, "lifetime", "raid") })),
        }, false);
        R("GET", "/arena.json", _ => new
        {
            leaderboard = Arr(Chars.Where(c => L(c["arena"]) > 0 && !B(c["pending_deletion"])).OrderByDescending(c => L(c["arena"]))
                .Select(c => new { name = c["name"], points = c["arena"] })),
        }, false);
        R("GET", "/launcher/elite", _ =>
        {
            var e = (JObject)C["elite"]!.DeepClone();
            foreach (var i in Kids(e["islands"])) i["alive"] = L(i["respawn_at"]) <= Now;
            e["now"] = Now;
            return e;
        });
        R("GET", "/launcher/elite/kills", Kills);
        R("GET", "/launcher/elite/drops", r =>
        {
            var d = (JObject)C["drops"]!.DeepClone();
            var mine = Names(r.Acc);
            foreach (var x in Kids(d["recent"])) x["mine"] = mine.Contains(S(x, "name"));
            d["week_drops"] = Kids(d["recent"]).Count(x => L(x["at"]) >= WeekStart);
            d["my_won"] = Kids(d["recent"]).Any(x => B(x["mine"]));
            d["my_chance"] = B(d["my_won"]) ? d["chance_repeat"] : d["chance_high"];
            return d;
        });
        foreach (var shop in new[] { "halloween", "fishing", "christmas" })
        {
            R("GET", "/launcher/" + shop, r => Shop(r.Acc, shop));
            R("POST", "/launcher/" + shop + "/buy", r => Buy(r, shop));
        }
        R("GET", "/launcher/quests", Quests);
        R("GET", "/launcher/damage", Damage);
        R("GET", "/launcher/referral", r => Referral(r.Acc));
        R("POST", "/launcher/referral/bind", Bind);
        R("POST", "/launcher/referral/claim", r =>
        {
            var b = (JObject)(r.Acc["referral"] ??= new JObject());
            string[] keys = ["tstone", "gem", "double_exp_days"];
            if (keys.All(k => L(b[k]) <= 0)) throw E(400, "Belum ada hadiah untuk diklaim.");
            foreach (var k in keys) (b["total_" + k], b[k]) = (L(b["total_" + k]) + L(b[k]), 0);
            return new { ok = true, message = "Hadiah dikirim ke kotak surat." };
        });
        R("GET", "/launcher/mentor", r => Mentor(r.Acc));
        R("POST", "/launcher/mentor/invite", Invite);
        R("POST", "/launcher/mentor/respond", Respond);
        R("POST", "/launcher/mentor/end", EndPair);
        R("POST", "/launcher/mentor/shop", r =>
        {
            var o = Kids(C["mentor"]!["shop"]).FirstOrDefault(x => S(x, "code") == r["code"]) ?? throw E(400, "Barang tidak ada di katalog.");
            Spend(r.Acc, "mentor", L(o["cost"]), "Poin Mentor");
            return new { ok = true, message = o["label"] + " dikirim ke kotak surat.", balance = Bal(r.Acc, "balance", "mentor") };
        });
        R("GET,POST", "/launcher/redeem", Redeem);
        R("POST", "/launcher/boards/ticket", r =>
        {
            var t = Hex(16);
            _tickets[t] = Now + 600; // the More page: "berlaku 10 menit"
            return new { url = "/boards/paint?ticket=" + t, expires_at = _tickets[t] };
        });
        R("GET", "/boards/paint", r => _tickets.TryGetValue(r["ticket"] ?? "", out var until) && until > Now
            ? Results.Content("<!doctype html><title>Lukis Papan</title><h1>Lukis Papan (server pengganti)</h1>", "text/html")
            : Results.Content("<!doctype html><h1>Tiket tidak berlaku.</h1>", "text/html", null, 403), false);
    }

    // ---- balances and orders ----
    static HashSet<string?> Names(JObject a) => Live(a).Select(c => S(c, "name")).ToHashSet();
    static long Bal(JObject a, string kind, string key) => L(a[kind]?[key]);
    static void Spend(JObject a, string key, long cost, string currency)
    {
        var have = Bal(a, "balance", key);
        if (have < cost) throw E(400, $"{currency} kurang: perlu {cost}, kamu punya {have}.");
        ((JObject)(a["balance"] ??= new JObject()))[key] = have - cost;
    }
    static IEnumerable<JObject> Orders(JObject a, string shop) => Kids(a["orders"]).Where(o => S(o, "shop") == shop).OrderByDescending(o => L(o["at"]));
    static int Bought(JObject a, string shop, JToken offer, long since = 0) =>
        Orders(a, shop).Count(x => S(x, "code") == S(offer, "code") && L(x["at"]) >= since);
    static JObject Order(JObject a, string shop, JToken offer, string? label = null)
    {
        var o = JObject.FromObject(new { shop, code = offer["code"], label = label ?? S(offer, "label"), cost = offer["cost"], at = Now, status = "mailed" });
        ((JArray)a["orders"]!).Add(o);
        return o;
    }
    static JObject Offer(JToken catalogue, string? code) =>
        Kids(catalogue["offers"]).FirstOrDefault(o => S(o, "code") == code) ?? throw E(400, "Barang tidak ada di katalog.");

    // ---- Raid T-Rex: Tuesday, Saturday and Sunday 21:00 WIB, 30 minutes ----
    static readonly string[] Days = ["Minggu", "Senin", "Selasa", "Rabu", "Kamis", "Jumat", "Sabtu"];
    static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "Mei", "Jun", "Jul", "Agu", "Sep", "Okt", "Nov", "Des"];
    static IEnumerable<DateTimeOffset> RaidSlots() => Enumerable.Range(-1, 9).Select(d => Midnight(Now).AddDays(d).AddHours(21))
        .Where(t => t.DayOfWeek is DayOfWeek.Tuesday or DayOfWeek.Saturday or DayOfWeek.Sunday);

    object Raid(Req r)
    {
        var a = r.Acc;
        var c = (JObject)C["raid"]!.DeepClone();
        var live = RaidSlots().FirstOrDefault(t => Now >= t.ToUnixTimeSeconds() && Now < t.ToUnixTimeSeconds() + 1800);
        var next = RaidSlots().First(t => t.ToUnixTimeSeconds() > Now);
        foreach (var o in Kids(c["offers"])) o["used"] = Bought(a, "raid", o, WeekStart);
        return new
        {
            balance = Bal(a, "balance", "raid"), lifetime = Bal(a, "lifetime", "raid"), last = a["raid_last"], points_info = c["points_info"],
            raid = new { active = live != default, tier = c["next_tier"], boss_hp_percent = live == default ? 100 : Math.Max(5, 100 - (Now - live.ToUnixTimeSeconds()) / 18) },
            schedule = new
            {
                enabled = true, next_tier = c["next_tier"], days_text = c["days_text"],
                next_text = $"{Days[(int)next.DayOfWeek]}, {next.Day} {Months[next.Month - 1]} · 21:00 WIB",
            },
            history = Arr(Kids(a["raid_history"]).OrderByDescending(h => L(h["at"]))),
            shop = new { open = true, weekly_limit = c["weekly_limit"], how_text = c["how_text"], offers = c["offers"] },
        };
    }

    object RaidBuy(Req r)
    {
        var a = r.Acc;
        var o = Offer(C["raid"]!, r["code"]);
        var label = S(o, "label")!;
        if (S(o, "kind") == "material")
        {
            var trait = o["traits"]!.FirstOrDefault(t => S(t, "code") == r["trait"]);
            var green = o["greens"]!.FirstOrDefault(t => S(t, "code") == r["green"]);
            if (trait == null || green == null) throw E(400, "Pilih trait 2 dan buff hijau dulu.");
            label += $" ({o["base_trait_label"]} + {trait["label"]}, {green["label"]})";
        }
        if (Bought(a, "raid", o, WeekStart) >= L(C["raid"]!["weekly_limit"])) throw E(400, "Kuota barang ini minggu ini sudah habis.");
        Spend(a, "raid", L(o["cost"]), "Lencana Raid");
        Order(a, "raid", o, label);
        ((JArray)a["raid_history"]!).Add(JObject.FromObject(new { delta = -L(o["cost"]), text = "Tukar " + label, at = Now }));
        return new { ok = true, message = label + " ditukar. Ambil di kotak surat game.", balance = Bal(a, "balance", "raid") };
    }

    // ---- Alpha kills: share, gem and "mine" follow from the account's characters ----
    object Kills(Req r)
    {
        var k = (JObject)C["kills"]!.DeepClone();
        var mine = Names(r.Acc);
        long gemWeek = 0;
        var kills = Kids(k["kills"]).Take(int.TryParse(r["limit"], out var n) ? n : 10).ToList();
        foreach (var kill in kills)
        {
            int rank = 0;
            foreach (var row in Kids(kill["rows"]))
            {
                var share = Math.Round(100.0 * L(row["damage"]) / L(kill["total"]), 1);
                (row["rank"], row["share"], row["mine"]) = (++rank, share, mine.Contains(S(row, "name")));
                row["gem"] = share >= (double)k["min_share"]! * 100 ? k["gem_per_kill"] : 0;
                if (B(row["mine"]) && L(kill["at"]) >= WeekStart) gemWeek += L(row["gem"]);
            }
            kill["me"] = Kids(kill["rows"]).FirstOrDefault(x => B(x["mine"]));
        }
        (k["kills"], k["gem_week"]) = (new JArray(kills), Math.Min(gemWeek, L(k["gem_cap"])));
        return k;
    }

    // ---- Halloween, fishing and Christmas shops ----
    static bool Open(JToken c) => Now >= FromText(S(c, "event_start")) && Now < FromText(S(c, "shop_end"));

    object Shop(JObject a, string shop)
    {
        var c = (JObject)C[shop]!.DeepClone();
        foreach (var o in Kids(c["offers"])) o["bought"] = Bought(a, shop, o);
        (c["balance"], c["lifetime"], c["orders"]) = (Bal(a, "balance", shop), Bal(a, "lifetime", shop), Arr(Orders(a, shop)));
        c["shop_open"] = Open(c);
        c["event_active"] = Now >= FromText(S(c, "event_start")) && Now < FromText(S(c, "event_end"));
        c["today"] = L(a[shop + "_today"]);
        foreach (var t in Kids(c["titles"])) t["progress"] = c["lifetime"];
        var w = W(Now);
        c["eve"] = w.Month == 12 && w.Day == 24 && w.Hour >= 18;
        return c;
    }

    object Buy(Req r, string shop)
    {
        var (a, c) = (r.Acc, C[shop]!);
        if (!Open(c)) throw E(400, c["title"] + " sedang tutup.");
        var o = Offer(c, r["code"]);
        long limit = L(o["limit"]), max = L(c["max_pending"]);
        if (limit > 0 && Bought(a, shop, o) >= limit) throw E(400, "Batas pembelian barang ini per akun sudah tercapai.");
        if (max > 0 && Orders(a, shop).Count(x => S(x, "status") != "claimed") >= max)
            throw E(400, $"Ambil dulu pembelianmu di kotak surat game (maks. {max} menunggu).");
        Spend(a, shop, L(o["cost"]), S(c, "currency")!);
        var order = Order(a, shop, o);
        return new { ok = true, message = o["label"] + " dibeli. Ambil di kotak surat game.", balance = Bal(a, "balance", shop), order };
    }

    // ---- quests (progress follows from character and day) and damage boards ----
    object Quests(Req r)
    {
        var me = string.IsNullOrEmpty(r["entity_id"]) ? Live(r.Acc).FirstOrDefault() ?? throw E(404, "Akun ini belum punya karakter.") : MyChar(r);
        object Period(string kind, long resetAt)
        {
            long score = 0;
            var quests = Kids(C["quests"]![kind]!["quests"]).Select(t =>
            {
                int h = Hash(me["entity_id"] + kind + t["id"] + (kind == "daily" ? Today : WeekStart.ToString()));
                int goal = (int)t["goal"]!, prog = Math.Min(goal, h % (goal * 3 / 2 + 1));
                if (prog >= goal) score += L(t["score"]);
                var v = (JObject)t.DeepClone();
                (v["progress"], v["state"]) = (prog, prog < goal ? "active" : h % 3 == 0 ? "claimed" : "ready");
                return v;
            }).ToList();
            var boxes = C["quests"]![kind]!["boxes"]!.Select(b => (long)b!).ToList();
            return new
            {
                score, reset_at = resetAt, quests, picked = kind != "daily" || Online(me) || Now - L(me["last_seen"]) < 86400,
                boxes = boxes.Select(b => new { score = b, taken = boxes.Any(b2 => b2 > b && b2 <= score) }),
            };
        }
        return new { name = me["name"], daily = Period("daily", NextMidnight), weekly = Period("weekly", WeekStart + 7 * 86400) };
    }

    object Damage(Req r)
    {
        string board = r["board"] ?? "general", period = r["period"] ?? "week", metric = r["metric"] is "best" or "dps" ? r["metric"]! : "total";
        double f = (period == "all" ? 7.4 : period == "last_week" ? 0.8 : 1) * (board == "alpha" ? 0.3 : 1);
        var mine = Names(r.Acc);
        var rows = Kids(C["damage"]).Select(p =>
        {
            double g = f * (board == "raid" ? 2 * (double)p["raid"]! : 1);
            var v = (JObject)p.DeepClone();
            foreach (var k in new[] { "total", "hits", "dps_hits" }) v[k] = (long)(L(p[k]) * g);
            (v["best"], v["dps_dino"], v["mine"]) = ((long)(L(p["best"]) * Math.Min(1, g) * (board == "raid" ? 2 : 1)), p["best_dino"], mine.Contains(S(p, "name")));
            return v;
        }).Where(v => L(v["total"]) > 0).OrderByDescending(v => L(v[metric])).ToList();
        for (int i = 0; i < rows.Count; i++) rows[i]["rank"] = i + 1;
        return new
        {
            board, period, metric, rows, me = rows.FirstOrDefault(v => B(v["mine"])),
            records = rows.GroupBy(v => S(v, "best_dino")).Select(g => g.MaxBy(v => L(v["best"]))!)
                .Select(v => new { dino = v["best_dino"], best = v["best"], player = v["name"], mine = v["mine"] }),
        };
    }

    // ---- invite friends ----
    IEnumerable<JObject> Invited(JObject a) => Accounts.Where(x => S(x, "referred_by") == S(a, "referral_code"));

    string? BindBlocked(JObject a)
    {
        var rules = C["referral"]!["rules"]!;
        if (S(a, "referred_by") != null) return "Akun ini sudah memakai kode teman.";
        if (Now - L(a["created"]) > L(rules["bind_window_days"]) * 86400) return $"Kode teman hanya bisa dipakai dalam {rules["bind_window_days"]} hari pertama.";
        if (MaxLevel(a) >= L(rules["bind_max_level"])) return $"Kode teman hanya untuk karakter di bawah Lv {rules["bind_max_level"]}.";
        return null;
    }

    IEnumerable<object> Milestones(JObject a) => Kids(C["referral"]!["rewards"]).Select(m => MaxLevel(a) >= (int)m["level"]!)
        .Zip(Kids(C["referral"]!["rewards"]), (reached, m) => new { level = m["level"], reached, paid = reached, state = reached ? "paid" : "" });

    object Referral(JObject a)
    {
        var c = C["referral"]!;
        var monthStart = new DateTimeOffset(W(Now).Year, W(Now).Month, 1, 0, 0, 0, Wib).ToUnixTimeSeconds();
        var blocked = BindBlocked(a);
        return new
        {
            enabled = true, code = a["referral_code"], rules = c["rules"], monthly_limit = c["monthly_limit"],
            month_used = Invited(a).Count(x => L(x["bound_at"]) >= monthStart), can_bind = blocked == null, bind_blocked_reason = blocked,
            referred_by = a["referred_by"], bound_status = "ok", active_days = L(a["active_days"]), my_milestones = Milestones(a),
            bind_reward = c["bind_reward"], rewards = c["rewards"], balance = a["referral"] ?? new JObject(),
            friends = Invited(a).Select(x => new
            {
                name = Live(x).FirstOrDefault()?["name"] ?? x["email"], level = MaxLevel(x), bound_at = x["bound_at"],
                status = "ok", over_limit = false, milestones = Milestones(x),
            }),
        };
    }

    object Bind(Req r)
    {
        var code = (r["code"] ?? "").Trim().ToUpperInvariant();
        if (BindBlocked(r.Acc) is { } why) throw E(400, why);
        var from = Accounts.FirstOrDefault(x => S(x, "referral_code") == code) ?? throw E(400, "Kode teman tidak ditemukan.");
        if (from == r.Acc) throw E(400, "Tidak bisa memakai kodemu sendiri.");
        (r.Acc["referred_by"], r.Acc["bound_at"]) = (code, Now);
        return new { ok = true, message = $"Kode {code} dipakai. Hadiah teman baru dikirim ke kotak surat." };
    }

    // ---- mentor: pairs between characters of two accounts ----
    JArray PairList => (JArray)Data["mentor_pairs"]!;
    IEnumerable<JObject> Pairs => Kids(PairList);
    JToken Rules => C["mentor"]!["rules"]!;
    bool In(JObject p, string role, JObject a) => Char(S(p, role)) is { } c && AccOf(c) == a;

    JObject PairView(JObject p)
    {
        var v = (JObject)p.DeepClone();
        foreach (var role in new[] { "mentor", "student" })
            if (Char(S(p, role)) is { } c) (v[role + "_name"], v[role + "_level"]) = (c["name"], c["level"]);
        v["days_paired"] = p["paired_at"] == null ? 0 : (Now - L(p["paired_at"])) / 86400;
        return v;
    }

    string? InviteBlocked(JObject a)
    {
        if (L(a["mentor_cooldown"]) > Now) return "Masih dalam jeda setelah pasangan mentor berakhir.";
        if (Pairs.Any(p => In(p, "student", a) && S(p, "status") == "active")) return "Akun yang sedang jadi murid tidak bisa jadi mentor.";
        if (Pairs.Count(p => In(p, "mentor", a)) >= L(Rules["max_students"])) return $"Maks. {Rules["max_students"]} murid / undangan.";
        return null;
    }

    object Mentor(JObject a)
    {
        var c = C["mentor"]!;
        foreach (var p in Pairs.Where(p => S(p, "status") == "invited" && L(p["invite_expires_at"]) < Now).ToList()) p.Remove();
        int min = (int)Rules["mentor_min_level"]!;
        return new
        {
            enabled = true, rules = Rules, shop = c["shop"], graduate_student = c["graduate_student"], graduate_mentor = c["graduate_mentor"],
            points = new { balance = Bal(a, "balance", "mentor"), total = Bal(a, "lifetime", "mentor"), today = L(a["mentor_today"]), daily_cap = Rules["daily_cap"] },
            characters = Live(a).Select(ch => new { entity = ch["entity_id"], name = ch["name"], level = ch["level"], can_mentor = (int)ch["level"]! >= min }),
            can_invite = InviteBlocked(a) == null && MaxLevel(a) >= min,
            cooldown_until = L(a["mentor_cooldown"]) > Now ? L(a["mentor_cooldown"]) : 0,
            as_student = Pairs.Where(p => In(p, "student", a)).Select(PairView),
            as_mentor = Pairs.Where(p => In(p, "mentor", a)).Select(PairView),
        };
    }

    object Invite(Req r)
    {
        var a = r.Acc;
        var mentor = MyChar(r, r["mentor_entity"]);
        if ((int)mentor["level"]! < (int)Rules["mentor_min_level"]!) throw E(400, $"Butuh karakter Lv {Rules["mentor_min_level"]}+ untuk jadi mentor.");
        if (InviteBlocked(a) is { } why) throw E(400, why);
        var name = (r["student_name"] ?? "").Trim();
        var s = Chars.FirstOrDefault(c => string.Equals(S(c, "name"), name, StringComparison.OrdinalIgnoreCase) && !B(c["pending_deletion"]))
            ?? throw E(400, "Karakter murid tidak ditemukan.");
        if (AccOf(s) == a) throw E(400, "Murid harus karakter dari akun lain.");
        if ((int)s["level"]! >= (int)Rules["student_max_level"]!) throw E(400, $"Murid harus di bawah Lv {Rules["student_max_level"]}.");
        if (Pairs.Any(p => S(p, "student") == S(s, "entity_id"))) throw E(400, s["name"] + " sudah punya mentor atau undangan.");
        if (L(AccOf(s)["mentor_cooldown"]) > Now) throw E(400, s["name"] + " masih dalam jeda setelah pasangan mentor berakhir.");
        PairList.Add(JObject.FromObject(new
        {
            id = "mp" + Hex(4), mentor = mentor["entity_id"], student = s["entity_id"], status = "invited",
            invite_expires_at = Now + L(Rules["invite_hours"]) * 3600, guided_hours = 0, points = 0,
        }));
        return new { ok = true, message = $"Undangan dikirim ke {s["name"]}." };
    }

    JObject PairOf(Req r, params string[] roles) =>
        Pairs.FirstOrDefault(p => S(p, "id") == r["pair"] && roles.Any(role => In(p, role, r.Acc))) ?? throw E(400, "Pasangan atau undangan tidak ditemukan.");

    object Respond(Req r)
    {
        var p = PairOf(r, "student");
        if (S(p, "status") != "invited" || L(p["invite_expires_at"]) < Now) throw E(400, "Undangan sudah tidak berlaku.");
        if (r["accept"] != "1") { p.Remove(); return new { ok = true, message = "Undangan ditolak." }; }
        if (Pairs.Any(x => S(x, "student") == S(p, "student") && S(x, "status") == "active")) throw E(400, "Kamu sudah punya mentor.");
        (p["status"], p["paired_at"]) = ("active", Now);
        return new { ok = true, message = "Undangan diterima. Selamat belajar!" };
    }

    object EndPair(Req r)
    {
        var p = PairOf(r, "mentor", "student");
        bool invited = S(p, "status") == "invited";
        if (!invited)
            foreach (var role in new[] { "mentor", "student" })
                if (Char(S(p, role)) is { } c) AccOf(c)["mentor_cooldown"] = Now + L(Rules["cooldown_days"]) * 86400;
        p.Remove();
        return new { ok = true, message = invited ? "Undangan dibatalkan." : "Pasangan mentor diakhiri." };
    }

    // ---- redeem: a code belongs to one email, works once, for a number of days ----
    object Redeem(Req r)
    {
        var a = r.Acc;
        var days = L(C["redeem_valid_days"]);
        if (!HttpMethods.IsPost(r.Http.Request.Method))
            return new
            {
                email = a["email"], valid_days = days, characters = Arr(Live(a).Select(View)),
                history = Arr(Kids(a["redeemed"]).OrderByDescending(x => L(x["redeemed_at"]))),
            };
        var ch = MyChar(r);
        var code = (r["code"] ?? "").Trim().ToUpperInvariant();
        var rc = Kids(Data["redeem_codes"]).FirstOrDefault(x => S(x, "code") == code) ?? throw E(400, "Kode tidak ditemukan.");
        if (S(rc, "email") != S(a, "email")) throw E(403, "Kode ini milik email lain.");
        if (B(rc["used"])) throw E(400, "Kode sudah dipakai.");
        if (L(rc["created"]) + days * 86400 < Now) throw E(400, "Kode sudah kedaluwarsa.");
        rc["used"] = true;
        ((JArray)a["redeemed"]!).Add(JObject.FromObject(new { code, label = rc["label"], character = ch["name"], redeemed_at = Now }));
        return new { ok = true, message = $"{rc["label"]} dikirim ke kotak surat {ch["name"]}." };
    }
}
