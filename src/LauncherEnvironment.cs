/*
 * Fixed launcher configuration: build flags, default server, file names, and lists of older
 * addresses and files.
 */
namespace SolviLin.Launcher;

internal static class LauncherEnvironment
{
    public const bool IsDev = false;

    public const string Label = "";

    public const string DefaultServer = "https://play.host.example";

    /// <summary>File setelan launcher.</summary>
    public const string SettingsFile = "launcher_settings.json";

    public const string GameLogFile = "game.log";

    /// <summary>
    /// Earlier server addresses, written with and without scheme or port.
    /// </summary>
    public static readonly string[] LegacyServers =
    [
        "play.host.example:5000",
        "http://play.host.example:5000",
        "http://play.host.example",
        "203.0.113.10:5000",
        "http://203.0.113.10:5000",
        "203.0.113.20:8190",
        "http://203.0.113.20:8190"
    ];

    /// <summary>
    /// Includes SettingsFile by reference, so renaming the settings file also updates this list.
    /// </summary>
    public static readonly string[] LiveLauncherFiles =
    [
        "Project_D_Launcher.exe",
        "SolviLinLauncher.exe",
        SettingsFile
    ];
}
