/*
 * Defines the statistics state kept on disk: an installation id, the next upload time, an optional
 * tracked run, and pending sessions with their run reports and upload bookkeeping. It also defines
 * the records passed into and returned from an upload. StatisticsJson serializes that state with
 * one shared options object, loads it from disk or gives null, writes it through a temp file, and
 * copies it by a round trip. Times are taken in whole UTC seconds and durations are reported in
 * whole minutes.
 */
using System.Text.Json;

namespace LootGodot.Statistics;
public sealed record RunReport(Guid InstallationId, Guid SessionId, Guid RunId, string GameVersion, DateTimeOffset RunStartedUtc,
    string Status, int ProgressValue, int? Score, int PlaytimeMinutes, DateTimeOffset? RunFinishedUtc, string EndReason)
{
    /// <summary>
    /// Every report carries the same fixed game id; it is not a constructor value, but as a public
    /// getter it is still written out when the record is serialized.
    /// </summary>
    public string GameId => "loot-empire";
}

internal sealed class StatisticsState
{
    public int Version { get; set; } = 1;
    public Guid InstallationId { get; set; }
    public DateTimeOffset NextUploadUtc { get; set; }
    public TrackedRun? Run { get; set; }
    public List<PendingSession> Pending { get; set; } = [];
}

internal sealed class TrackedRun
{
    public Guid Id { get; set; }
    public string Version { get; set; } = "";
    public DateTimeOffset Started { get; set; }
    public string Status { get; set; } = "active";
    public double ActiveSeconds { get; set; }
    public int Progress { get; set; }
    public DateTimeOffset? Finished { get; set; }
    public string? EndReason { get; set; }
    public int? Score { get; set; }
    public bool Rejected { get; set; }
}

internal sealed class PendingSession
{
    public SessionReport? Session { get; set; }
    public List<RunReport> Runs { get; set; } = [];
    public double CapturedActiveSeconds { get; set; }
    public long Revision { get; set; }
    public long AcknowledgedRevision { get; set; }
    public bool Registered { get; set; }
    public DateTimeOffset LastAccepted { get; set; }
    public DateTimeOffset NextAttempt { get; set; }
    public int Failures { get; set; }
}

internal sealed record Upload(Guid SessionId, long Revision, SessionReport Session, RunReport[] Runs, int Generation);
internal sealed record UploadResult(bool Success, bool Changed, string Code = "", TimeSpan RetryAfter = default, bool GlobalBackoff = false, bool Retry = false, bool Pause = false);

public readonly record struct RunObservation(Guid Id, string Version, DateTimeOffset Started, int Round, double ActiveSeconds,
    string Status, int? Score, DateTimeOffset? Finished, string? EndReason);

internal static class StatisticsJson
{
    internal static DateTimeOffset Now()
    {
        var value = DateTimeOffset.UtcNow;
        // Subtracting the remainder of ticks drops the sub-second part, so 12:00:05.7 becomes
        // 12:00:05, and the offset is zero because UtcNow is already UTC.
        return new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
    }

    /// <summary>
    /// Flooring drops partial minutes, so 119.9 seconds gives 1, and clamping to int.MaxValue
    /// before the cast keeps very long totals from overflowing.
    /// </summary>
    internal static int Minutes(double seconds) => (int)Math.Min(int.MaxValue, Math.Floor(seconds / 60.0));
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; every read, write and
    /// clone here goes through this one instance.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    internal static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// A missing, unreadable or malformed file gives null, which the client replaces with empty state.
    /// </summary>
    internal static async Task<StatisticsState?> LoadAsync(string path, string version, string platform)
    {
        // A file that holds only the JSON literal null also yields null.
        try { return JsonSerializer.Deserialize<StatisticsState>(await File.ReadAllTextAsync(path).ConfigureAwait(false), Options); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Writes a temp file and moves it over the real one, so a crash never leaves half a file;
    /// false when the write fails.
    /// </summary>
    internal static async Task<bool> PersistAsync(string path, StatisticsState state)
    {
        try
        {
            // Resolving the full path first means a bare file name still has a parent directory,
            // and CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path + ".tmp", Serialize(state)).ConfigureAwait(false);
            // Overwrite is true so the move replaces an existing state file; if it throws, the
            // temp file is left behind and false is returned.
            File.Move(path + ".tmp", path, true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A JSON round trip gives a detached copy, so the worker can write it outside the lock.
    /// </summary>
    internal static StatisticsState CloneState(StatisticsState state) => JsonSerializer.Deserialize<StatisticsState>(Serialize(state), Options)!;

    /// <summary>
    /// Reports are immutable records, so copying the list is enough.
    /// </summary>
    internal static RunReport[] CloneRuns(List<RunReport> runs) => runs.ToArray();
}
