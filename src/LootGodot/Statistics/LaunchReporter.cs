/*
 * Sends at most one launch report per instance, and at most one per UTC day among runs that share
 * the marker path. TryReportAsync gates the single attempt and runs ReportOnceAsync on the thread
 * pool, and Cancel stops that attempt through the shared token. ReportOnceAsync holds a lock file
 * while it reads the JSON marker, picks first or daily start, and rewrites the marker. Only then
 * does it post the report, and any failure ends the attempt silently.
 */
using System.Text;
using System.Text.Json;

namespace LootGodot.Statistics;

public sealed class LaunchReporter
{
    private readonly string _path;
    private readonly string _version;
    private readonly string _platform;
    private readonly HttpClient? _http;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Set to one by the first allowed TryReportAsync call and never reset.
    /// </summary>
    private int _attempted;
    private readonly CancellationTokenSource _cancel = new();

    public LaunchReporter(
        string path,
        string version,
        string platform,
        HttpClient? http = null,
        Func<DateTimeOffset>? utcNow = null
    )
    {
        _path = path;
        _version = version;
        _platform = platform;
        _http = http;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A call with allowed false leaves _attempted untouched, so a later allowed call can still
    /// start the attempt.
    /// </summary>
    public Task TryReportAsync(bool allowed)
    {
        return allowed && Interlocked.CompareExchange(ref _attempted, 1, 0) == 0
            ? Task.Run(() => ReportOnceAsync(_cancel.Token))
            : Task.CompletedTask;
    }

    public void Cancel()
    {
        if (Volatile.Read(ref _attempted) != 0)
        {
            _cancel.Cancel();
        }
    }

    private async Task ReportOnceAsync(CancellationToken token)
    {
        // Every exception, cancellation included, is swallowed, so the returned task never faults.
        try
        {
            DateOnly today = DateOnly.FromDateTime(_utcNow().UtcDateTime);
            _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string type;
            // FileShare.None makes the lock exclusive. If another process holds it, the
            // constructor throws and no report is sent.
            using (FileStream lockFile = new(
                _path + ".lock",
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                useAsync: false
            ))
            {
                LaunchMarker marker = new() { FirstStartConsumed = false, LastConsumedUtcDay = null };
                if (File.Exists(_path))
                {
                    if (new FileInfo(_path).Length > 4096)
                    {
                        return;
                    }

                    LaunchMarker? parsed = JsonSerializer.Deserialize<LaunchMarker>(
                        await File.ReadAllTextAsync(_path, token).ConfigureAwait(false),
                        StatisticsJson.Options
                    );
                    // A marker must have both fields unset or both set. A mixed one ends the
                    // attempt and is left as is.
                    if (parsed is null || parsed.FirstStartConsumed != parsed.LastConsumedUtcDay.HasValue)
                    {
                        return;
                    }

                    marker = parsed;
                }

                // A stored day on or after today counts as already reported, which includes a
                // clock that has moved backwards.
                if (marker.LastConsumedUtcDay.HasValue &&
                    marker.LastConsumedUtcDay.Value >= today)
                {
                    return;
                }

                // Example: with no marker file the type is first_start, and with a marker from
                // yesterday it is daily_start.
                type = marker.FirstStartConsumed ? "daily_start" : "first_start";
                LaunchMarker next = new()
                {
                    FirstStartConsumed = true,
                    LastConsumedUtcDay = today
                };
                using (FileStream output = new(
                    _path + ".tmp",
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    useAsync: true
                ))
                {
                    await JsonSerializer.SerializeAsync(
                        output,
                        next,
                        StatisticsJson.Options,
                        token
                    ).ConfigureAwait(false);
                    await output.FlushAsync(token).ConfigureAwait(false);
                    output.Flush(flushToDisk: true);
                }

                // The marker is replaced whole by the move and is updated before the post, so a
                // failed send still consumes the day.
                File.Move(_path + ".tmp", _path, overwrite: true);
            }

            // Cancellation during the file work stops the send here, after the lock is released.
            token.ThrowIfCancellationRequested();
            HttpClient http = _http ?? new HttpClient(
                new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
            ) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 8192 };
            // A client handed in is the caller's: it is neither reconfigured nor disposed here.
            using HttpClient? owned = _http is null ? http : null;
            LaunchReport report = new(
                "loot-empire",
                _version,
                _platform,
                type
            );
            using StringContent body = new(
                JsonSerializer.Serialize(report, StatisticsJson.Options),
                Encoding.UTF8,
                "application/json"
            );
            using HttpResponseMessage ignored = await http.PostAsync(
                "https://launch-stats.example/api/v1/stats/launch",
                body,
                token
            ).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}

public sealed record LaunchReport(string Game, string Version, string Platform, string Type);

internal sealed class LaunchMarker
{
    public required bool FirstStartConsumed { get; init; }
    public required DateOnly? LastConsumedUtcDay { get; init; }
}
