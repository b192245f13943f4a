namespace SolviLin.Launcher.Models;

/// <summary>Satu berita dari news.json (lihat <see cref="Services.Feed"/>).</summary>
public sealed record NewsItem(string Id, string Category, string Title, string Date, string Summary, string Body,
    string? Image, bool Pinned, string? CtaLabel, string? CtaUrl);

/// <summary>Satu event dari events.json, atau bawaan launcher.</summary>
public sealed record EventItem(string Id, string Type, string Title, string Summary, string Schedule, string? Image,
    DateTimeOffset? Start, DateTimeOffset? End, string Body, string? CtaLabel, string? CtaUrl, int Order)
{
    /// <summary>Belum dimulai.</summary>
    public bool Upcoming => Start is { } s && s > DateTimeOffset.UtcNow;
    /// <summary>Sudah berakhir.</summary>
    public bool Ended => End is { } e && e < DateTimeOffset.UtcNow;
}
