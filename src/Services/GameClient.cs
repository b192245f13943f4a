/*
 * Drives the game client's update check and launch for the launcher UI, keeping one shared static
 * state (phase, status text, progress, versions, pending full install) that views read after each
 * Changed event. RunAsync blocks overlapping runs and hands off to RunCoreAsync. RunCoreAsync runs
 * PatchUpdater on a worker thread, posts its status and progress callbacks back onto the UI
 * dispatcher, and then maps the result to a final phase. A result that offers a full client is
 * kept in PendingFull, so a later RunAsync with installFull set can install it. LaunchAsync checks
 * readiness, writes the files and environment the game reads, and starts the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services
{
    public static class GameClient
    {
        private const string PlayerPrefsKey = @"Software\NEXON Korea\Durango: Wild Lands";
        private const string UiModeValueName = "option:ui_mode_h2151422588";

        /// <summary>
        /// True while a run is in progress. RunAsync sets and clears it, and Busy exposes it so
        /// LaunchAsync refuses to start the game mid-update.
        /// </summary>
        private static bool _running;

        public static ClientPhase Phase { get; private set; } = ClientPhase.Checking;
        public static string Status { get; private set; } = "Memeriksa pembaruan…";
        public static bool StatusIsError { get; private set; }
        public static PatchUpdater.Progress? Progress { get; private set; }
        public static string? RemoteVersion { get; private set; }
        public static string? Notes { get; private set; }
        /// <summary>
        /// Full-client offer from the last run. Every run that does not end in a launcher restart
        /// overwrites it, so null means no full install is pending.
        /// </summary>
        public static PatchUpdater.FullClient? PendingFull { get; private set; }
        public static DateTime LastCheck { get; private set; }

        public static string GameExe => Path.Combine(AppState.GameDir, "Durango.exe");

        public static string LocalVersion
        {
            get
            {
                string? version = PatchUpdater.LocalVersion(AppState.GameDir);
                // An empty or missing local version shows as "?" in status texts.
                return string.IsNullOrEmpty(version) ? "?" : version;
            }
        }

        public static bool Busy => _running;

        public static event Action? Changed;
        public static event Action? RestartRequested;

        /// <summary>
        /// Sets phase, text and error flag before raising Changed once, so listeners read all three
        /// together.
        /// </summary>
        private static void Set(ClientPhase phase, string status, bool error = false)
        {
            Phase = phase;
            Status = status;
            StatusIsError = error;
            Changed?.Invoke();
        }

        public static async Task RunAsync(bool verify = false, bool installFull = false)
        {
            // A second call while a run is active returns at once instead of queuing. The finally
            // block clears the flag even if the run throws.
            if (_running) return;
            _running = true;
            try
            {
                await RunCoreAsync(verify, installFull);
            }
            finally
            {
                _running = false;
            }
        }

        private static async Task RunCoreAsync(bool verify, bool installFull)
        {
            // Captured here on the UI thread because the updater callbacks run on a worker thread
            // and must post their changes back through it.
            var dispatcher = Application.Current.Dispatcher;
            Progress = null;
            Set(ClientPhase.Checking, verify ? "Memeriksa file game…" : "Memeriksa pembaruan…");

            var updater = new PatchUpdater(Api.Normalize(Api.BaseUrl), AppState.GameDir,
                msg => dispatcher.BeginInvoke(new Action(() =>
                {
                    Status = msg;
                    Changed?.Invoke();
                })),
                p => dispatcher.BeginInvoke(new Action(() =>
                {
                    Progress = p;
                    // The phase switches to Updating only when a download progress report arrives,
                    // so a check that finds nothing to fetch stays in Checking until the final
                    // Set.
                    if (p.Phase == "download" && Phase != ClientPhase.Updating)
                    {
                        Phase = ClientPhase.Updating;
                    }
                    Changed?.Invoke();
                })));

            PatchUpdater.Result result;
            if (installFull && PendingFull != null)
            {
                var full = PendingFull;
                // Assigned directly without raising Changed; the next progress callback or the
                // final Set notifies listeners.
                Phase = ClientPhase.Updating;
                result = await Task.Run(() => updater.InstallFullAsync(full));
                if (result.Error == null)
                {
                    // After a successful full install, a normal non-verifying update run brings
                    // the fresh client up to the current patch. A failed install skips this, and
                    // its error is reported below.
                    result = await Task.Run(() => updater.RunAsync(false));
                }
            }
            else
            {
                result = await Task.Run(() => updater.RunAsync(verify));
            }

            LastCheck = DateTime.Now;
            Progress = null;
            if (result.Version != null) RemoteVersion = result.Version;
            if (result.Notes != null) Notes = result.Notes;

            // A launcher self-update outranks every other outcome: RestartRequested is raised and
            // PendingFull and the remaining checks are skipped.
            if (result.Error == null && result.RestartLauncher)
            {
                Set(ClientPhase.Updating, "Launcher diperbarui, memulai ulang…");
                RestartRequested?.Invoke();
                return;
            }

            PendingFull = result.FullInstall;

            // A full-install offer is reported before any error, so a missing client shows the
            // install prompt rather than the failure text.
            if (result.FullInstall != null)
            {
                // Partial means a download started but did not finish. For example, 300 MB of 2 GB
                // gives the resume text, while 0 bytes gives the fresh-install text built with
                // SizeText.
                bool partial = result.FullInstall.Downloaded > 0 && result.FullInstall.Downloaded < result.FullInstall.Size;
                Set(ClientPhase.NeedsInstall, partial
                    ? $"Unduhan game belum selesai ({Fmt.Size(result.FullInstall.Downloaded)} / {Fmt.Size(result.FullInstall.Size)})."
                    : "Game belum terpasang di folder ini. Unduh client lengkap (" + SizeText(result.FullInstall.Size) + ").");
                return;
            }

            if (result.Error != null)
            {
                Set(ClientPhase.Error, "Pembaruan gagal: " + result.Error + ". Tekan Cek ulang untuk mencoba lagi.", true);
                return;
            }

            // Offline is styled as an error, but the text tells the user the installed version
            // still runs.
            if (result.Offline)
            {
                Set(ClientPhase.Offline, "Server pembaruan tidak terjangkau. Game tetap bisa dimainkan dengan versi terpasang (v" + LocalVersion + ").", true);
                return;
            }

            string message;
            if (verify)
            {
                // Any download or deletion counts as a repair, but only Downloaded is shown. For
                // example, 0 downloads with 2 deletions reports 0 files repaired out of Checked.
                message = result.Downloaded > 0 || result.Deleted > 0
                    ? $"Periksa file selesai: {result.Downloaded} file diperbaiki dari {result.Checked} file."
                    : $"Periksa file selesai: semua {result.Checked} file cocok.";
            }
            else
            {
                message = result.Updated
                    ? $"Client diperbarui ke v{result.Version} ({result.Downloaded} file)."
                    : "Client sudah versi terbaru (v" + LocalVersion + ").";
            }

            // Missing core files turn an otherwise successful run into Error, keeping the summary
            // text and appending the file names.
            if (result.MissingCore.Count > 0)
            {
                Set(ClientPhase.Error, message + " File inti hilang: " + string.Join(", ", result.MissingCore) + ".", true);
                return;
            }

            Set(ClientPhase.Ready, message);
        }

        public static string SizeText(long bytes)
        {
            // Zero or negative sizes mean the size is unknown, so a text replaces the formatted
            // size.
            if (bytes <= 0) return "ukuran tidak diketahui";
            return Fmt.Size(bytes);
        }

        /// <summary>
        /// Returns null once the process has been started, otherwise a user-facing reason. The
        /// checks run in order, so the first failing one is reported.
        /// </summary>
        public static async Task<string?> LaunchAsync()
        {
            if (Busy) return "Tunggu pembaruan selesai…";
            if (!File.Exists(GameExe)) return "Durango.exe tidak ditemukan di folder launcher. Tekan Cek ulang untuk mengunduh game.";
            if (!AppState.SignedIn) return "Silakan masuk terlebih dahulu.";

            string owner = AppState.AccountOwner;
            // Runs only when an account owner is known. The server must authorize play first, and
            // a 401 is reported as an expired session. Only then is the owner written to
            // account.key as UTF-8 without a byte order mark.
            if (!string.IsNullOrEmpty(owner))
            {
                var reply = await Api.PostFormAsync("/email/authorize-play", new Dictionary<string, string> { ["account_id"] = owner }, true);
                if (reply.Status == 401) return "Sesi login sudah habis. Keluar lalu masuk lagi.";
                if (!reply.Ok) return reply.ErrorText("Tidak bisa mengizinkan peluncuran game.");

                try
                {
                    File.WriteAllText(Path.Combine(AppState.GameDir, "account.key"), owner, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    return "Tidak bisa menulis account.key: " + ex.Message;
                }
            }

            // A cluster file failure blocks launch only when the relay route is active; otherwise
            // the game starts with whatever file exists.
            string? clusterError = GameRoute.WriteClusterFile();
            if (clusterError != null && GameRoute.RelayActive) return clusterError;

            // A new 32-hex-digit token for each launch, written to launcher.session and passed in
            // the environment with the same value.
            string session = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(AppState.GameDir, "launcher.session"), session);

            // Expects "WIDTHxHEIGHT": "1920x1080" splits into two parts, and any other shape falls
            // back to 1600 by 900 below.
            string[] resolution = AppState.Settings.Resolution.Split('x', StringSplitOptions.None);

            // UseShellExecute must be false for the Environment entries set below to reach the
            // child process.
            var startInfo = new ProcessStartInfo
            {
                FileName = GameExe,
                WorkingDirectory = AppState.GameDir,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-force-d3d11");
            startInfo.ArgumentList.Add("-screen-fullscreen");
            startInfo.ArgumentList.Add(AppState.Settings.Fullscreen ? "1" : "0");
            startInfo.ArgumentList.Add("-screen-width");
            startInfo.ArgumentList.Add(resolution.Length == 2 ? resolution[0] : "1600");
            startInfo.ArgumentList.Add("-screen-height");
            startInfo.ArgumentList.Add(resolution.Length == 2 ? resolution[1] : "900");
            startInfo.ArgumentList.Add("-logFile");
            startInfo.ArgumentList.Add(Path.Combine(AppState.GameDir, LauncherEnvironment.GameLogFile));
            startInfo.Environment["SOLVILIN_LAUNCH"] = session;
            startInfo.Environment["DURANGO_AUTOCONNECT"] = GameRoute.AutoConnectTarget();
            if (GameRoute.RelayActive) startInfo.Environment["PELNOZO_ROUTE"] = "relay";
            // Runs on every launch and may write the registry. The force flag is left out only
            // when the stored preference is mobile.
            if (EnsurePcUiMode()) startInfo.Environment["DURANGO_FORCE_PCUI"] = "1";

            try
            {
                Process.Start(startInfo);
                return null;
            }
            catch (Exception ex)
            {
                return "Gagal membuka game: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns false only when the stored UI-mode preference reads "mobile". Any other or
        /// missing value is replaced with the fixed byte value unless it already reads "pc".
        /// Registry errors are swallowed and still yield true.
        /// </summary>
        private static bool EnsurePcUiMode()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(PlayerPrefsKey))
                {
                    // The preference is stored as raw bytes with trailing NULs, hence the UTF-8
                    // decode and trim. A value of any non-binary kind reads as null and gets
                    // overwritten.
                    string? current = key.GetValue(UiModeValueName) is byte[] raw
                        ? Encoding.UTF8.GetString(raw).TrimEnd('\0')
                        : null;

                    if (string.Equals(current, "mobile", StringComparison.OrdinalIgnoreCase)) return false;

                    if (!string.Equals(current, "pc", StringComparison.OrdinalIgnoreCase))
                    {
                        key.SetValue(UiModeValueName, new byte[] { 80, 67, 0 }, RegistryValueKind.Binary);
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        private static void WriteDevClusters(string gatewayUrl)
        {
            var root = new JObject
            {
                ["clusters"] = new JObject
                {
                    ["dev"] = new JObject
                    {
                        ["gateway_url_root"] = gatewayUrl,
                        ["name"] = new JObject
                        {
                            ["ko_KR"] = "DEV TEST",
                            ["th_TH"] = "DEV TEST",
                            ["en_US"] = "DEV TEST"
                        }
                    }
                },
                ["offline"] = false
            };
            File.WriteAllText(Path.Combine(AppState.GameDir, GameRoute.ClusterFile), root.ToString(), new UTF8Encoding(false));
        }
    }
}
