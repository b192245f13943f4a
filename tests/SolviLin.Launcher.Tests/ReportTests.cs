/*
 * Checks problem reports sent to the test server: trimming of the note, a placeholder for a blank
 * note, false on an unreachable server, and a remembered crash that is sent only once.
 */
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Tests;

public class ReportTests
{
    [Fact]
    public async Task ProblemReportArrivesWithTheNoteTrimmed()
    {
        await using var s = await Server.StartAsync();
        Assert.True(await ProblemReport.SendAsync(new string('x', 400)));
        Assert.True(await ProblemReport.SendAsync("  "));
        // A 400-character note arrives cut to 300 characters and a blank note as a placeholder
        // text. Each is followed by " | " and then platform details, which the split drops.
        Assert.Equal([new string('x', 300) + " | ", "(tanpa catatan) | "],
            s.World.Reports.Select(r => ((string)r["note"]!).Split("platform=pc")[0]));

        Api.BaseUrl = CannedServer.ClosedUrl();
        Assert.False(await ProblemReport.SendAsync("Launcher macet."));
    }

    [Fact]
    public async Task RememberedCrashIsSentOnceAndDeleted()
    {
        await using var s = await Server.StartAsync();
        var crashFile = Path.Combine(s.GameDir, "launcher-crash.txt");
        ProblemReport.RememberCrash(new InvalidOperationException("Launcher jatuh"));
        Assert.True(File.Exists(crashFile));

        ProblemReport.SendPendingCrash(); // fire and forget, as on start
        // The crash file is deleted before the call returns while the send runs in the background,
        // hence the polling below for up to 5 seconds.
        Assert.False(File.Exists(crashFile));
        for (int i = 0; i < 100 && s.World.Reports.Count == 0; i++) await Task.Delay(50);
        var exit = s.World.Reports.Single()["exits"]![0]!;
        Assert.Equal("LAUNCHER_EXCEPTION", (string?)exit["reason"]);
        Assert.Contains("Launcher jatuh", (string?)exit["trace"]);

        // With the file gone, the second call has nothing to send; the 300 ms pause gives any
        // stray send time to show up.
        ProblemReport.SendPendingCrash();
        await Task.Delay(300);
        Assert.Single(s.World.Reports);
    }
}
