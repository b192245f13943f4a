/*
 * Static helpers that turn numbers, byte counts, durations and unix timestamps into display
 * strings using the id-ID culture. Clock times are shown in the WIB zone, which is resolved once
 * at type initialisation. FromUnix feeds Ago, LocalTime and any caller of ToWib, and ToWib feeds
 * both date formatters. ParseWib works the other way, reading feed text as WIB.
 */
using System.Globalization;

namespace SolviLin.Launcher.Services;

/// <summary>Formatting helpers — everything user-facing is Indonesian and WIB, like the rest of the site.</summary>
public static class Fmt
{
    public static readonly CultureInfo Id = CultureInfo.GetCultureInfo("id-ID");
    private static readonly TimeZoneInfo Wib = FindWib();

    private static TimeZoneInfo FindWib()
    {
        // Tries the Windows zone id first and then the IANA id, so either naming scheme resolves;
        // lookup exceptions are swallowed.
        foreach (var id in new[] { "SE Asia Standard Time", "Asia/Jakarta" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        // Fallback is a fixed UTC+7 zone with no adjustment rules.
        return TimeZoneInfo.CreateCustomTimeZone("WIB", TimeSpan.FromHours(7), "WIB", "WIB");
    }

    public static string Num(long n) => n.ToString("#,0", Id);

    public static string Size(long bytes)
    {
        // Thresholds are binary: 1048576 is 1024², 1073741824 is 1024³, so 1572864 bytes gives
        // "1.5 MB". Invariant culture keeps '.' as the decimal point, unlike Num.
        if (bytes >= 1048576)
            return bytes >= 1073741824
                ? (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB"
                : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        // Integer division truncates, so 2047 bytes gives "1 KB", and negative input clamps to "0
        // KB".
        return $"{Math.Max(0, bytes) / 1024} KB";
    }

    public static string Eta(double seconds)
    {
        if (seconds < 60) return $"sisa {(int)seconds} dtk";
        var t = TimeSpan.FromSeconds(seconds);
        // For example, 3725 s gives "sisa 1 j 2 m" and 125 s gives "sisa 2:05".
        return t.TotalHours >= 1 ? $"sisa {(int)t.TotalHours} j {t.Minutes} m" : $"sisa {t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>Accepts unix time in seconds or in milliseconds.</summary>
    public static DateTimeOffset FromUnix(double unix) =>
        unix > 1e10 ? DateTimeOffset.FromUnixTimeMilliseconds((long)unix) : DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000));

    public static DateTime ToWib(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Wib).DateTime;

    public static string WibDate(DateTimeOffset t) => ToWib(t).ToString("d MMM yyyy, HH:mm", Id);
    public static string WibShort(DateTimeOffset t) => ToWib(t).ToString("dd MMM, HH:mm", Id) + " WIB";

    /// <summary>Local system time, for logs only — the UI is always WIB.</summary>
    public static string LocalTime(double unix) => FromUnix(unix).LocalDateTime.ToString("HH:mm");

    /// <summary>Parses the launcher feed's "yyyy-MM-dd HH:mm" as WIB — null when blank or malformed.
    /// <paramref name="endOfDay"/> treats a date-only value as the end of that day, not midnight.</summary>
    public static DateTimeOffset? ParseWib(string? text, bool endOfDay)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        string[] fmts = ["yyyy-MM-dd HH:mm", "yyyy-MM-dd"];
        if (!DateTime.TryParseExact(text, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return null;
        // Only the date-only format is 10 characters long, so a bare date becomes 23:59:59.999 of
        // that day.
        if (text.Length == 10 && endOfDay) dt = dt.AddDays(1).AddMilliseconds(-1);
        // The offset is looked up for that WIB wall time; the parsed DateTime has Unspecified
        // kind, so any offset is accepted.
        return new DateTimeOffset(dt, Wib.GetUtcOffset(dt));
    }

    public static string Ago(double unix, bool online)
    {
        if (online) return "sekarang";
        if (unix <= 0) return "belum diketahui";
        // A future timestamp gives a negative span, which falls into "baru saja".
        var d = DateTimeOffset.UtcNow - FromUnix(unix);
        if (d.TotalMinutes < 1) return "baru saja";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} menit lalu";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} jam lalu";
        return $"{(int)d.TotalDays} hari lalu";
    }

    public static string Countdown(TimeSpan left)
    {
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // For example, 1 day 3 h 4 m gives "1h 03:04", while 5.5 hours gives "05:30:00".
        return left.TotalDays >= 1 ? $"{(int)left.TotalDays}h {left.Hours:00}:{left.Minutes:00}" : $"{(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
    }

    /// <summary>Single-letter avatar initial.</summary>
    public static string Initial(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpper(name.Trim()[0], Id).ToString();
}
