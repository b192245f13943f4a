/*
 * Checks the launcher's pure formatting and scheduling helpers: parsing times in WIB (UTC+7),
 * countdowns, byte sizes, relative ages, emoticon tags and the next raid slot.
 */
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class RulesTests
{
    private static readonly TimeSpan Wib = TimeSpan.FromHours(7);

    [Fact]
    public void ParseWibReadsWibTimesAndDatesAsEndOfDay()
    {
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 21, 0, 0, Wib), Fmt.ParseWib("2026-03-01 21:00", true));
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 0, 0, 0, Wib), Fmt.ParseWib(" 2026-03-01 ", false));
        // A bare date with the end-of-day flag becomes its last millisecond, 23:59:59.999. Without
        // the flag it becomes midnight, and surrounding spaces are ignored.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 23, 59, 59, 999, Wib), Fmt.ParseWib("2026-03-01", true));
        Assert.Null(Fmt.ParseWib("01/03/2026", true));
        Assert.Null(Fmt.ParseWib(" ", true));
    }

    [Fact]
    public void CountdownShowsDaysOrAClockAndNeverGoesNegative()
    {
        // Two days, 3 hours, 4 minutes and 5 seconds show as days plus hours:minutes, dropping the
        // seconds; under a day the full clock is shown.
        Assert.Equal("2h 03:04", Fmt.Countdown(new TimeSpan(2, 3, 4, 5)));
        Assert.Equal("23:04:05", Fmt.Countdown(new TimeSpan(23, 4, 5)));
        Assert.Equal("00:00:00", Fmt.Countdown(TimeSpan.FromMinutes(-5)));
    }

    [Fact]
    public void SizeSwitchesFromKilobytesToMegabytesToGigabytes()
    {
        Assert.Equal("0 KB", Fmt.Size(-1));
        // 1048575 bytes is one byte short of 1 MiB, so it stays in kilobytes and 1023.999 is shown
        // as 1023. 1572864 is 1.5 × 1048576, and 2415919104 is 2.25 × 1073741824.
        Assert.Equal("1023 KB", Fmt.Size(1048575));
        Assert.Equal("1.5 MB", Fmt.Size(1572864));
        Assert.Equal("2.25 GB", Fmt.Size(2415919104));
    }

    [Fact]
    public void AgoCountsFromUnixSecondsOrMilliseconds()
    {
        var now = DateTimeOffset.UtcNow;
        // A zero timestamp has no age, so the text is chosen by the online flag instead.
        Assert.Equal("sekarang", Fmt.Ago(0, online: true));
        Assert.Equal("belum diketahui", Fmt.Ago(0, online: false));
        Assert.Equal("baru saja", Fmt.Ago(now.AddSeconds(-20).ToUnixTimeSeconds(), false));
        // This value is in milliseconds while its neighbours are in seconds, so both units must be
        // accepted and told apart.
        Assert.Equal("5 menit lalu", Fmt.Ago(now.AddMinutes(-5).ToUnixTimeMilliseconds(), false));
        Assert.Equal("3 jam lalu", Fmt.Ago(now.AddHours(-3).ToUnixTimeSeconds(), false));
        Assert.Equal("2 hari lalu", Fmt.Ago(now.AddDays(-2).ToUnixTimeSeconds(), false));
    }

    [Fact]
    public void EmoticonTagsInRangeBecomePlainTextOrFillAMessage()
    {
        // Only numbers 001 to 024 count, with case and spaces inside the brackets ignored; 000 and
        // 025 are left as they are.
        Assert.Equal("hai (emoticon) (emoticon)!", Emoticons.Plain("hai [icon=emoticon_001] [ ICON = emoticon_24 ]!"));
        Assert.Equal("[icon=emoticon_000][icon=emoticon_025]", Emoticons.Plain("[icon=emoticon_000][icon=emoticon_025]"));

        // A message qualifies only when it holds at least one in-range tag and nothing but
        // whitespace besides.
        Assert.True(Emoticons.OnlyEmoticons(" [icon=emoticon_001] [icon=emoticon_002] "));
        Assert.False(Emoticons.OnlyEmoticons("hai [icon=emoticon_001]"));
        Assert.False(Emoticons.OnlyEmoticons("[icon=emoticon_025]"));
        Assert.False(Emoticons.OnlyEmoticons(""));
    }

    [Fact]
    public void NextRaidSlotIsTuesdaySaturdayOrSundayAt21Wib()
    {
        var sunday = new DateTimeOffset(2026, 3, 1, 20, 59, 0, Wib);
        // At Sunday 20:59 WIB the same evening's slot is next. At exactly 21:00 that slot no
        // longer counts, and the following Tuesday is returned.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 21, 0, 0, Wib), Notifier.NextRaidSlot(sunday));
        Assert.Equal(new DateTimeOffset(2026, 3, 3, 21, 0, 0, Wib), Notifier.NextRaidSlot(sunday.AddMinutes(1)));
        // Wednesday 03:00 WIB, still Tuesday in UTC
        Assert.Equal(new DateTimeOffset(2026, 3, 7, 21, 0, 0, Wib), Notifier.NextRaidSlot(new DateTimeOffset(2026, 3, 3, 20, 0, 0, TimeSpan.Zero)));
    }
}
