using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

// Writes through a temp file so a crash can't corrupt the settings. A corrupt file
// is kept as .broken and replaced by empty defaults, rather than refusing to start.
public sealed class Settings
{
    private readonly string _path;
    private JObject _data = new();

    public Settings(string path)
    {
        _path = path;
        Load();
    }

    private void Load()
    {
        try
        {
            // A missing file leaves the empty defaults. Text that does not parse as a JSON object
            // throws and goes to the catch below.
            if (File.Exists(_path)) _data = JObject.Parse(File.ReadAllText(_path));
        }
        catch
        {
            // Overwrites any earlier .broken copy. A failed copy is ignored so startup still
            // continues.
            try { File.Copy(_path, _path + ".broken", true); } catch { }
            _data = new JObject();
        }
        // Retire previously-defaulted servers.
        string current = Server;
        // Server never returns null, so Trim is safe. The match ignores case, surrounding spaces
        // and trailing slashes.
        if (LauncherEnvironment.LegacyServers.Any(a => string.Equals(current.Trim().TrimEnd('/'), a, StringComparison.OrdinalIgnoreCase)))
            Server = "https://game.example";

        // The token used to live as plaintext here ("session_token"); move it into
        // the protected slot and drop the clear copy.
        string legacy = (string)_data["session_token"];
        if (!string.IsNullOrEmpty(legacy))
        {
            SessionToken = legacy;
            _data.Remove("session_token");
            // Saves at once so the plaintext token leaves the disk on this run rather than at the
            // next save.
            Save();
        }
    }

    public void Save()
    {
        try
        {
            string tmp = _path + ".tmp";
            // Writes no byte-order mark.
            File.WriteAllText(tmp, _data.ToString(), new UTF8Encoding(false));
            // Replaces the old file in one move. Any failure is swallowed, so Save never throws.
            File.Move(tmp, _path, true);
        }
        catch { }
    }

    private string Str(string key) => (string)_data[key];
    private void Set(string key, JToken value)
    {
        // A null string arrives as a JValue of type Null. Removing the key lets each getter fall
        // back to its default.
        if (value == null || value.Type == JTokenType.Null) _data.Remove(key);
        else _data[key] = value;
    }

    public string Server
    {
        // An empty or whitespace-only value also falls back to the default.
        get => !string.IsNullOrWhiteSpace(Str("server")) ? Str("server") : "https://game.example";
        set => Set("server", value);
    }
    public string Email { get => Str("saved_email"); set => Set("saved_email", value); }
    public string AccountOwner { get => Str("account_owner"); set => Set("account_owner", value); }
    public string CharacterName { get => Str("character_name"); set => Set("character_name", value); }
    public string PortalUrl => Str("portal_url");
    public bool RememberMe { get => (bool?)_data["remember_me"] ?? true; set => Set("remember_me", value); }
    public bool MinimizeToTray { get => (bool?)_data["minimize_to_tray"] ?? true; set => Set("minimize_to_tray", value); }
    public bool CloseOnPlay { get => (bool?)_data["close_on_play"] ?? false; set => Set("close_on_play", value); }
    public bool Fullscreen { get => (bool?)_data["fullscreen"] ?? false; set => Set("fullscreen", value); }
    public bool UseRelay { get => (bool?)_data["use_relay"] ?? false; set => Set("use_relay", value); }
    public string Resolution { get => Str("resolution") ?? "1600x900"; set => Set("resolution", value); }

    // Picks the news/changelog translation.
    public string LanguageChoice { get => Str("news_lang") ?? "auto"; set => Set("news_lang", value); }

    public string ActiveCharId { get => Str("active_char_id"); set => Set("active_char_id", value); }
    public string ActiveCharName { get => Str("active_char_name"); set => Set("active_char_name", value); }

    // Generated once and kept.
    public string InstallId
    {
        get
        {
            string id = Str("install_id");
            if (string.IsNullOrEmpty(id))
            {
                // The "N" format gives 32 hex digits without hyphens. The first read persists it.
                id = Guid.NewGuid().ToString("N");
                Set("install_id", id);
                Save();
            }
            return id;
        }
    }

    // The session token is a bearer credential: used to live here in plain text and
    // is now encrypted to the current Windows user. Not an isolation boundary
    // against malware already running as that user, but enough to stop a casual
    // read of the settings file.
    public string SessionToken
    {
        get
        {
            string blob = Str("session_token_protected");
            if (string.IsNullOrEmpty(blob)) return null;
            try
            {
                // Decryption fails under another Windows user or machine, or on damaged base64.
                // The token then reads as null.
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(blob), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }
        set
        {
            // Neither branch saves, so callers must call Save themselves.
            if (string.IsNullOrEmpty(value)) { _data.Remove("session_token_protected"); return; }
            var sealed_ = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Set("session_token_protected", Convert.ToBase64String(sealed_));
        }
    }

    public HashSet<string> StringSet(string key) =>
        (_data[key] as JArray)?.Select(t => (string)t).Where(s => !string.IsNullOrEmpty(s)).ToHashSet() ?? new HashSet<string>();
    public void SetStringSet(string key, IEnumerable<string> values) =>
        Set(key, new JArray(values.Take(500)));

    public bool Flag(string key, bool fallback) => (bool?)_data["flags"]?[key] ?? fallback;
    public void SetFlag(string key, bool value)
    {
        JObject flags = _data["flags"] as JObject;
        // The flags object is created on demand. A non-object value is replaced.
        if (flags == null) _data["flags"] = flags = new JObject();
        flags[key] = value;
    }

    public long Long(string key, long fallback) => (long?)_data[key] ?? fallback;
    public void SetLong(string key, long value) => Set(key, value);

    // Small local cache.
    public string Cache(string key) => Str("cache_" + key);
    /// <summary>
    /// Keys are namespaced, so key "x" is stored as "cache_x". A null value removes it.
    /// </summary>
    public void SetCache(string key, string value) => Set("cache_" + key, value);
}
