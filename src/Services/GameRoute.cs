/*
 * Decides which gateway the game should talk to and keeps the game's clusters.json pointed at it.
 * The official-server test compares the API base host with the two fixed hosts, and RelayActive
 * adds the user's relay setting. GatewayUrl and AutoConnectTarget derive addresses from both.
 * WriteClusterFile, called before each launch, loads or creates the JSON, repoints only the
 * gateways it manages, and replaces the file through a temporary copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services
{
    public static class GameRoute
    {
        public const string GameHost = "game.playserver.example";
        public const string RelayHost = "relay.playserver.example";
        public const int GatewayPort = 5000;
        public const string ClusterKey = "lasthuman";
        public const string ClusterFile = "clusters.json";

        private static readonly string[] ManagedHosts =
        {
            GameHost,
            RelayHost,
            "203.0.113.10",
            "203.0.113.11",
            "203.0.113.12",
            "cf.playserver.example"
        };

        public static bool IsOfficialServer =>
            Uri.TryCreate(Api.Normalize(Api.BaseUrl), UriKind.Absolute, out var uri)
            && (string.Equals(uri.Host, GameHost, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, RelayHost, StringComparison.OrdinalIgnoreCase));

        public static bool RelayActive => IsOfficialServer && AppState.Settings.UseRelay;

        public static string GatewayUrl()
        {
            if (!IsOfficialServer) return Api.Normalize(Api.BaseUrl);
            // Official servers get plain HTTP on port 5000 at the relay or game host, depending on
            // the relay setting. Any other server reuses the normalized API base unchanged.
            return $"http://{(RelayActive ? RelayHost : GameHost)}:{GatewayPort}";
        }

        public static string AutoConnectTarget()
        {
            // Without the relay, the game connects to the API base even on official servers, so
            // this can differ from GatewayUrl, which returns the game host there.
            if (!RelayActive) return Api.Normalize(Api.BaseUrl);
            return GatewayUrl();
        }

        public static string? WriteClusterFile()
        {
            try
            {
                string path = Path.Combine(AppState.GameDir, ClusterFile);
                string gateway = GatewayUrl();
                var root = Load(path) ?? new JObject();

                if (!(root["clusters"] is JObject clusters))
                {
                    clusters = new JObject();
                    root["clusters"] = clusters;
                }

                // An empty clusters object gets one default entry under ClusterKey. Otherwise
                // existing entries are kept, and only those named ClusterKey or pointing at a
                // blank or managed host are repointed, leaving user-added servers alone.
                if (!clusters.HasValues)
                {
                    clusters[ClusterKey] = new JObject
                    {
                        ["gateway_url_root"] = gateway,
                        ["name"] = new JObject
                        {
                            ["ko_KR"] = "LastHuman",
                            ["th_TH"] = "LastHuman",
                            ["en_US"] = "LastHuman"
                        }
                    };
                }
                else
                {
                    foreach (var property in clusters.Properties())
                    {
                        if (property.Value is JObject cluster)
                        {
                            string? current = (string?)cluster["gateway_url_root"];
                            if (property.Name == ClusterKey || IsManaged(current))
                            {
                                cluster["gateway_url_root"] = gateway;
                            }
                        }
                    }
                }

                // An existing offline value is preserved; only a missing one is set.
                if (root["offline"] == null) root["offline"] = false;

                string json = root.ToString();
                // Identical content skips the write, so repeated launches leave the file and its
                // timestamp untouched.
                if (File.Exists(path) && File.ReadAllText(path) == json) return null;

                // Writing a temporary file and moving it over the target keeps a half-written
                // clusters.json from replacing the old one.
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                File.Move(tempPath, path, true);
                return null;
            }
            catch (Exception ex)
            {
                return "Tidak bisa menulis clusters.json: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns null for a missing or unparsable file. A bad file is first copied aside with a
        /// .broken suffix, best effort, because the caller then overwrites it with a fresh object.
        /// </summary>
        private static JObject? Load(string path)
        {
            try
            {
                return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
            }
            catch
            {
                try
                {
                    File.Copy(path, path + ".broken", true);
                }
                catch
                {
                }
                return null;
            }
        }

        private static bool IsManaged(string? gatewayUrl)
        {
            if (string.IsNullOrWhiteSpace(gatewayUrl)) return true;
            return Uri.TryCreate(gatewayUrl.Contains("://") ? gatewayUrl : "http://" + gatewayUrl, UriKind.Absolute, out var uri)
                && ManagedHosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase));
        }
    }
}
