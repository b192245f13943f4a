using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>
/// Port of CrashReporter.kt. Sends user problem reports, and keeps a launcher
/// crash on disk for the next launch to send.
/// </summary>
public static class ProblemReport
{
    private static string CrashFile => Path.Combine(AppState.GameDir, "launcher-crash.txt");

    /// <summary>
    /// The key names are the ones the crash-report endpoint receives, so "android" carries the
    /// Windows major and build (for example "Win 10.19045") and "sdk" is always 0.
    /// </summary>
    private static JObject Device()
    {
        string mfg = "", model = "";
        try
        {
            // A missing BIOS key gives null through ?. and leaves both values empty; a registry
            // exception does the same.
            using var bios = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            mfg = bios?.GetValue("SystemManufacturer") as string ?? "";
            model = bios?.GetValue("SystemProductName") as string ?? "";
        }
        catch { }

        long ramMb = 0;
        // Whole mebibytes, so 17179869184 bytes gives 16384.
        try { ramMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024); }
        catch { }

        var os = Environment.OSVersion.Version;
        return new JObject
        {
            ["manufacturer"] = mfg,
            ["model"] = model,
            ["android"] = $"Win {os.Major}.{os.Build}",
            ["sdk"] = 0,
            ["ram_mb"] = ramMb,
            ["abi"] = Environment.Is64BitOperatingSystem ? "x64" : "x86",
        };
    }

    private static string Extras()
    {
        long freeMb = 0;
        // This is the free space on the drive that holds GameDir. Any failure leaves it at 0.
        try { freeMb = new DriveInfo(Path.GetPathRoot(AppState.GameDir)!).AvailableFreeSpace / (1024 * 1024); }
        catch { }
        return $"platform=pc storage_free_mb={freeMb} cpu={Environment.ProcessorCount} " +
               $"launcher=pc-{Api.LauncherVersion} client={GameClient.LocalVersion}";
    }

    private static JObject Payload(string note) => new()
    {
        ["source"] = "launcher",
        ["install_id"] = AppState.Settings.InstallId,
        ["device"] = Device(),
        ["app"] = new JObject
        {
            ["package"] = "pc-client",
            ["version_code"] = 0,
            ["version_name"] = GameClient.LocalVersion,
        },
        ["note"] = note,
    };

    /// <summary>Sends a user problem report. Returns false if it couldn't be
    /// delivered (no network, rejected) so the caller can say so.</summary>
    public static async Task<bool> SendAsync(string userNote)
    {
        var note = string.IsNullOrWhiteSpace(userNote) ? "(tanpa catatan)" : userNote.Trim();
        // The note is cut to 300 characters before Extras is appended, so the device details are
        // never lost.
        if (note.Length > 300) note = note[..300];
        var res = await Api.PostFormAsync("/email/crash-report",
            new Dictionary<string, string> { ["payload"] = Payload(note + " | " + Extras()).ToString(Formatting.None) },
            auth: false);
        return res.Status == 200;
    }

    /// <summary>Called from the global exception handler: keep the crash so the
    /// next launcher run can report it. Synchronous and dependency-free so it
    /// works even when everything else is what crashed.</summary>
    public static void RememberCrash(Exception e)
    {
        try
        {
            var text = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}\n{e}";
            // The first line is the Unix millisecond timestamp that SendPendingCrash splits off.
            // The text is capped at 4000 characters.
            File.WriteAllText(CrashFile, text[..Math.Min(4000, text.Length)]);
        }
        catch { }
    }

    /// <summary>Send a previously remembered launcher crash, if any. Best-effort:
    /// the file is removed even on failure so a crashing launcher can't loop it.</summary>
    public static void SendPendingCrash()
    {
        if (!File.Exists(CrashFile)) return;
        string text;
        try
        {
            text = File.ReadAllText(CrashFile);
            File.Delete(CrashFile);
        }
        catch { return; }

        // Splitting at most once keeps the newlines inside the trace.
        var split = text.Split('\n', 2);
        // An unparsable first line leaves the timestamp at 0.
        _ = long.TryParse(split[0], out long at);
        var payload = Payload("launcher crash | " + Extras());
        payload["exits"] = new JArray
        {
            new JObject
            {
                ["kind"] = "java_crash",
                ["reason"] = "LAUNCHER_EXCEPTION",
                ["timestamp"] = at,
                ["description"] = "pc launcher " + Api.LauncherVersion,
                ["trace"] = split.Length > 1 ? split[1] : "",
            },
        };
        // Fire-and-forget; failure here is silent by design.
        _ = Api.PostFormAsync("/email/crash-report",
            new Dictionary<string, string> { ["payload"] = payload.ToString(Formatting.None) }, auth: false);
    }
}
