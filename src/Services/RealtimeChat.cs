using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Services;

/// <summary>Satu entri chat sebagaimana ditampilkan di panel launcher. Record agar
/// otomatis memiliki nilai-equality + deconstruction + ToString.</summary>
public sealed record ChatEntry(long Seq, double At, string Channel, string From, string To, string Text)
{
    /// <summary>
    /// Both "whisper" and "pm" count as private; the match is exact and case-sensitive, so "PM"
    /// does not.
    /// </summary>
    public bool IsPm => Channel is "whisper" or "pm";
    /// <summary>
    /// These channel names never overlap the private ones, so an entry is never both.
    /// </summary>
    public bool IsSystem => Channel is "admin" or "system";
}

/// <summary>Satu pemain online. Record agar dua entri yang memuat info sama
/// dapat dibandingkan nilainya.</summary>
public sealed record OnlinePlayer(string EntityId, string Name, int Level, string Region, string Title);
