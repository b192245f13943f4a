using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Controls;

/// <summary>News, event & release-notes images share ONE pool per category (info · event ·
/// patch · update · raid · maintenance), three pieces each.
/// The pick is deterministic — a given article always gets the same picture.
/// An administrator can still attach their own image (a key from the same pool, or a
/// full https URL, which wins); only URLs under the portal's own host are ever fetched.</summary>
public static class Art
{
    private static readonly string[] Categories = ["info", "event", "patch", "update", "raid", "maintenance"];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "NeverFadeLauncher", "art");
    private static readonly Dictionary<string, ImageSource?> Memory = [];

    /// <summary>Java's String.hashCode, so the same id always maps to the same bundled art.</summary>
    private static int JavaHash(string s)
    {
        unchecked
        {
            int h = 0;
            foreach (char c in s) h = 31 * h + c;
            return h;
        }
    }

    public static string BundledKey(string? category, string id)
    {
        var cat = Categories.Contains(category) ? category! : "info";
        var variant = ((JavaHash(id) % 3 + 3) % 3) + 1; // 1..3
        return $"{cat}_{variant}";
    }

    private static ImageSource? Bundled(string key)
    {
        if (!Memory.TryGetValue(key, out var img))
            Memory[key] = img = Ui.Asset($"art/art_{key}.jpg") ?? Ui.Asset("bg_launcher.jpg");
        return img;
    }

    /// <summary>Show the administrator's own image when it points at this portal,
    /// otherwise the bundled art of the article's type. Remote art is cached locally.</summary>
    public static void Apply(System.Windows.Controls.Image target, string? image, string? category, string id)
    {
        var key = image?.Trim().ToLowerInvariant();
        if (key != null && Categories.Any(c => key == $"{c}_1" || key == $"{c}_2" || key == $"{c}_3"))
        {
            target.Source = Bundled(key);
            return;
        }
        target.Source = Bundled(BundledKey(category, id));

        var root = Api.Normalize(Api.BaseUrl) + "/";
        if (image != null && image.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && image.Length < 512 && root.StartsWith("https://"))
            _ = LoadRemoteAsync(target, image);
    }

    private static async Task LoadRemoteAsync(System.Windows.Controls.Image target, string url)
    {
        if (Memory.TryGetValue(url, out var cached))
        {
            if (cached != null) target.Source = cached;
            return;
        }
        var file = Path.Combine(CacheDir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".img");
        try
        {
            Directory.CreateDirectory(CacheDir);
            if (!File.Exists(file))
            {
                var bytes = await Http.GetByteArrayAsync(url);
                if (bytes.Length > 2 * 1024 * 1024) return; // refuse oversized
                var part = file + "." + Guid.NewGuid().ToString("N"); // own file per load, moved in whole
                await File.WriteAllBytesAsync(part, bytes);
                File.Move(part, file, true);
            }
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(file);
            img.DecodePixelWidth = 960;
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            Memory[url] = img;
            target.Source = img;
        }
        catch
        {
            Memory.TryAdd(url, null);
            File.Delete(file); // an undecodable file is fetched again next time
        }
    }
}
