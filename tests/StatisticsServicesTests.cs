using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Godot;
using LootGodot;
using LootGodot.Statistics;
using loot.Models;
using loot.Rules;

namespace LootEmpire.Tests;

/// <summary>
/// The statistics services as Main joins them, each against a fresh user:// folder and, for the
/// network, the project's StatisticsCaptureHandler.
/// </summary>
public sealed class StatisticsServicesTests : IDisposable
{
    /// <summary>
    /// The base address is read from the project settings, so the expected URIs follow whatever the
    /// project configures.
    /// </summary>
    static readonly string Address = ProjectSettings.GetSetting("game_statistics/server_url").AsString();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and state file.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("loot-statistics-").FullName;
    /// <summary>
    /// Clients are kept here only so that Dispose can stop them.
    /// </summary>
    readonly List<StatisticsClient> _clients = [];

    /// <summary>
    /// Pointing the user directory at the folder makes code that resolves its own paths, such as
    /// GameSettings.Load, read and write inside it.
    /// </summary>
    public StatisticsServicesTests() => StandIn.UserDirectory = _folder;

    public void Dispose()
    {
        // Waiting up to five seconds for each worker keeps a late state write from racing the
        // folder deletion.
        foreach (var client in _clients) { client.Stop(); client.Completion.Wait(5000); }
        Directory.Delete(_folder, true);
    }

    /// <summary>Records every address asked for and can answer with another status, or hold each request
    /// until it is cancelled.</summary>
    sealed class Server(HttpStatusCode? status = null, bool hold = false) : DelegatingHandler(new StatisticsCaptureHandler())
    {
        public readonly ConcurrentQueue<string> Uris = new();
        public StatisticsCaptureHandler Capture => (StatisticsCaptureHandler)InnerHandler!;

        /// <summary>
        /// The address is queued before any hold, so a held request is still counted. A held
        /// request never reaches the capture handler and ends only when its token is cancelled.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Uris.Enqueue(request.RequestUri!.ToString());
            if (hold) await Task.Delay(Timeout.Infinite, token);
            var response = await base.SendAsync(request, token);
            // An overriding status replaces the response only after the capture handler has seen
            // the request.
            return status is { } code ? new HttpResponseMessage(code) : response;
        }
    }

    string StatePath => Path.Combine(_folder, "game-statistics.json");

    StatisticsClient Client(Server server)
    {
        // The third argument is passed as true in every test here, and opting out is done later
        // through SetEnabled.
        var client = new StatisticsClient(StatePath, "1.1.0", "linux", true,
            new HttpClient(server) { BaseAddress = new Uri(Address) });
        _clients.Add(client);
        return client;
    }

    JsonElement Stored() => JsonDocument.Parse(File.ReadAllText(StatePath)).RootElement;

    /// <summary>
    /// Polls every 20 milliseconds and fails the test once the deadline passes.
    /// </summary>
    static async Task Until(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task EnabledClientSendsSessionAndRunUnderTheSetAddress()
    {
        var server = new Server();
        var client = Client(server);
        // Observations are sent only after the client reports itself active, so the test waits for
        // that first.
        await Until(() => client.Active);
        var run = Guid.NewGuid();
        client.Observe(new RunObservation(run, "1.1.0", DateTimeOffset.UtcNow, 1, 0, "active", null, null, null), true);
        await Until(() => server.Capture.Reports.Any(report => report.Contains(run.ToString())));
        // Distinct collapses repeated sends, so only the order of the endpoints matters: the
        // session first, then the run.
        Assert.Equal([Address + "/statistics/session", Address + "/statistics/run"], server.Uris.Distinct());
    }

    [Fact]
    public async Task UnavailableServerIsRetried()
    {
        var server = new Server();
        server.Capture.RetryOnce = true;
        Client(server);
        // The first answer is a 503; the retry follows after its backoff of 5 to 8 seconds.
        await Until(() => server.Capture.Attempts == 2, 15);
        Assert.Equal(["session", "session"], server.Capture.Endpoints);
    }

    [Fact]
    public async Task UnauthorizedPausesUploadsAndKeepsTheSession()
    {
        var server = new Server(HttpStatusCode.Unauthorized);
        var client = Client(server);
        // Every answer is 401, and this waits for the first request, the session.
        await Until(() => server.Uris.Count == 1);
        client.Observe(new RunObservation(Guid.NewGuid(), "1.1.0", DateTimeOffset.UtcNow, 1, 0, "active", null, null, null), true);
        // Paused, the worker neither retries nor writes the state again once the run is stored.
        await Until(() => Stored().GetProperty("run").ValueKind == JsonValueKind.Object);
        var written = File.GetLastWriteTimeUtc(StatePath);
        await Task.Delay(300);
        // An unchanged write time after 300 milliseconds shows the worker is idle and is not
        // rewriting the file.
        Assert.Equal(written, File.GetLastWriteTimeUtc(StatePath));
        client.Stop();
        await client.Completion;
        // Only the session request was ever sent: the pause stopped the retry and the run upload.
        Assert.Single(server.Uris);
        Assert.Equal(1, Stored().GetProperty("pending").GetArrayLength());
    }

    [Fact]
    public async Task StoppingDuringAnUploadSavesTheStateAndLeavesTheSessionUnacknowledged()
    {
        var server = new Server(hold: true);
        var client = Client(server);
        await Until(() => server.Uris.Count == 1);
        // The 30 active seconds are added while the session upload is still held.
        client.Tick(30, true);
        // Stopping cancels the held request, and the client still saves its state before
        // Completion ends.
        client.Stop();
        await client.Completion;
        var session = Stored().GetProperty("pending")[0];
        Assert.Equal(30, session.GetProperty("capturedActiveSeconds").GetDouble());
        // The revision stays ahead of the acknowledged one, which shows the session was not
        // confirmed.
        Assert.True(session.GetProperty("acknowledgedRevision").GetInt64() < session.GetProperty("revision").GetInt64());
    }

    [Fact]
    public async Task OptingOutWipesTheStoredState()
    {
        var server = new Server();
        var client = Client(server);
        await Until(() => server.Uris.Count > 0);
        // Before opting out, the stored state carries a non-empty installation id.
        Assert.NotEqual(Guid.Empty, Stored().GetProperty("installationId").GetGuid());
        client.SetEnabled(false);
        // Opting out rewrites the state with an empty id and no pending items, rather than
        // deleting the file.
        await Until(() => Stored().GetProperty("installationId").GetGuid() == Guid.Empty);
        Assert.Equal(0, Stored().GetProperty("pending").GetArrayLength());
    }

    [Fact]
    public async Task LaunchReporterSendsOneReportAUtcDay()
    {
        var server = new Server();
        var path = Path.Combine(_folder, "launch-statistics.json");
        // The first two launches fall on the same UTC day, at 22:00 and 23:00. The third, at
        // 01:00, falls on the next day.
        var evening = new DateTimeOffset(2026, 3, 1, 22, 0, 0, TimeSpan.Zero);
        // One client of the caller's serves every launch.
        var http = new HttpClient(server, false);
        Task Launch(DateTimeOffset now) =>
            new LaunchReporter(path, "1.1.0", "linux", http, () => now).TryReportAsync(true);
        await Launch(evening);
        await Launch(evening.AddHours(1));
        await Launch(evening.AddHours(3));
        // Three launches give two reports: one for the first start, none for the second launch
        // that day, and a daily start after midnight UTC.
        Assert.Equal(["first_start", "daily_start"],
            server.Capture.Reports.Select(report => JsonDocument.Parse(report).RootElement.GetProperty("type").GetString()));
    }

    /// <summary>
    /// Builds release JSON with a fixed note and publication time, so that only the version and URL
    /// vary between cases.
    /// </summary>
    static BetaRelease? Release(string version, string url) => BetaReleaseContract.Parse(JsonDocument.Parse(
        JsonSerializer.Serialize(new { version, downloadUrl = url, releaseNotes = "Fixes", publishedAt = "2026-03-01T12:00:00Z" })).RootElement);

    [Fact]
    public void UpdateContractParsesAReleaseAndRefusesAnUntrustedDownload()
    {
        // An https URL on the expected host parses into a full BetaRelease.
        Assert.Equal(new BetaRelease("1.2.0", "https://updates.example/loot-empire-1.2.0.zip", "Fixes",
            new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero)), Release("1.2.0", "https://updates.example/loot-empire-1.2.0.zip"));
        // A different host or plain http makes Parse return null.
        Assert.Null(Release("1.2.0", "https://updates.example.net/loot-empire-1.2.0.zip"));
        Assert.Null(Release("1.2.0", "http://updates.example/loot-empire-1.2.0.zip"));
    }

    /// <summary>
    /// A prerelease of the current version compares as not newer, so only a higher release number
    /// is offered.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", true)]
    [InlineData("1.1.0", false)]
    [InlineData("1.1.0-beta.3", false)]
    public void UpdateContractOffersOnlyANewerVersion(string available, bool offered) =>
        Assert.Equal(offered, BetaReleaseContract.Compare(available, "1.1.0") > 0);

    [Fact]
    public void SavingSettingsKeepsUnknownKeys()
    {
        var path = Path.Combine(_folder, "settings.json");
        // The file uses camelCase keys and holds a key that GameSettings does not know.
        File.WriteAllText(path, """{"showTutorial":false,"laterOption":{"level":2}}""");
        var settings = GameSettings.Load();
        settings.ShareGameplayStatistics = true;
        settings.Save();
        // Saving writes the unknown key back unchanged.
        Assert.Contains("\"laterOption\":{\"level\":2}", File.ReadAllText(path));
        // The camelCase showTutorial key is still honoured on load.
        Assert.False(GameSettings.Load().ShowTutorial);
    }

    [Fact]
    public void RecordVictoryKeepsTheBestRound()
    {
        var settings = new GameSettings();
        foreach (var round in new[] { 9, 12, 7 })
            settings.RecordVictory(new GameState { Outcome = GameOutcome.Victory, Turn = round });
        // A defeat, even in an earlier round, does not change the best round.
        settings.RecordVictory(new GameState { Outcome = GameOutcome.Defeat, Turn = 3 });
        // The value is read back through Load, so RecordVictory must have saved it.
        Assert.Equal(7, GameSettings.Load().BestVictoryRound);
    }

    [Fact]
    public void OverviewTotalsAndWinRateFromTheStore()
    {
        var path = Path.Combine(_folder, "statistics.json");
        var store = new StatisticsStore(path);
        foreach (var outcome in new[] { GameOutcome.Victory, GameOutcome.Defeat, GameOutcome.Abandoned })
        {
            var game = new GameState();
            Statistics.Attach(game, "1.1.0", false);
            game.Statistics.Add("buildings.built", "farmplot", 2);
            game.Outcome = outcome;
            store.Commit(game);
        }
        // A second store on the same path shows that the commits were written to disk.
        var reopened = new StatisticsStore(path);
        var data = new StatisticsOverviewData(reopened.ReadSummary(), reopened.ReadRuns());
        Assert.Equal((3, 1, 1, 1), (data.Summary.Started, data.Summary.Won, data.Summary.Lost, data.Summary.Abandoned));
        // Two buildings in each of three games total six.
        Assert.Equal(6, data.Total("buildings.built"));
        // The win rate counts only decided games: one win out of one win and one loss gives 0.5,
        // while counting the abandoned game would give a third.
        Assert.Equal(0.5, data.WinRate);
    }
}
