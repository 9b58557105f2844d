/*
 * Shows local game statistics on the menu and runs opt-in online reporting of runs and daily
 * launches. The menu summary is built once and refreshed from the same local read API the full
 * statistics view uses. Online setup creates a run client and a launch reporter unless the process
 * is suppressed, and consent changes flow through SetStatisticsChoice. During play,
 * UpdateOnlineStatistics saves a run identity before any report for that run, while
 * QuitWithStatistics commits local statistics, sends a final snapshot and waits at most 200 ms
 * before quitting. Two smoke tests drive the privacy prompt, consent, run identity, retry, offline
 * queue, launch dedupe and menu summary against a capturing HTTP handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Rules;
using loot.Services;
using LootGodot.Statistics;

namespace LootGodot;

public partial class Main : Control
{
    /// <summary>
    /// Builds the compact menu panel with three caption/value rows and a button that opens the full
    /// view. UpdateMenuStatistics dereferences the value labels stored here with the null-forgiving
    /// operator, so this must run before it.
    /// </summary>
    private void SetupMenuStatisticsSummary()
    {
        // Compact only; the stats panel owns the catalogue, charts and run list.
        _menuStatisticsSummary = new Panel { Name = "StatisticsSummary" };
        // Attached under the Menu node, so the summary shows and hides with the menu.
        N<Control>("Menu").AddChild(_menuStatisticsSummary);
        Place(_menuStatisticsSummary, 1270, 514, 350, 280);
        _menuStatisticsSummary.AddThemeStyleboxOverride("panel", NordicSkin.DarkWoodFrame());
        // Each row is two Summary calls at the same vertical offset. The result of the second call
        // is kept in a field so UpdateMenuStatistics can rewrite its text.
        Summary("Games", 44, false);
        _menuGames = Summary("", 44, true);
        Summary("Victories", 84, false);
        _menuVictories = Summary("", 84, true);
        Summary("Win rate", 124, false);
        _menuWinRate = Summary("", 124, true);
        var open = new Button { Name = "OpenStatistics", Text = "STATISTICS" };
        _menuStatisticsSummary.AddChild(open);
        Place(open, 50, 184, 250, 46);
        open.AddThemeFontSizeOverride("font_size", 26);
        // Uses the same focus style as the full statistics overview.
        open.AddThemeStyleboxOverride("focus", StatisticsOverview.StatisticsButtonFocus());
        // PersonalBestSmokeTest emits this button's Pressed signal to check that the view opens.
        open.Pressed += OpenStatistics;
        // The tooltip explains why the two figures use different bases: Games counts every started
        // run, while the rate leaves out unfinished ones.
        _menuStatisticsSummary.TooltipText =
            "Games are known games started, including ongoing and abandoned games. " +
            "Win rate excludes ongoing and abandoned games.";
    }

    /// <summary>
    /// Recomputes the three values from the same summary and run data the full view reads, so both
    /// show the same figures. PersonalBestSmokeTest checks that games and victories agree.
    /// </summary>
    private void UpdateMenuStatistics()
    {
        var data = new StatisticsOverviewData(
            _games.Statistics.ReadSummary(),
            _games.Statistics.ReadRuns());
        _menuGames!.Text = StatisticsOverviewData.Number(data.Summary.Started);
        _menuVictories!.Text = StatisticsOverviewData.Number(data.Summary.Won);
        // A null rate shows a dash. Otherwise the fraction is scaled and rounded to a whole
        // percent with invariant culture, e.g. 0.4166 → 41.66 → "42%".
        _menuWinRate!.Text = data.WinRate is null ? "—" :
            (data.WinRate.Value * 100.0)
                .ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>The editor and headless checks must not touch the network or the live identity.</summary>
    private static bool StatisticsSuppressed =>
        Engine.IsEditorHint() || DisplayServer.GetName() == "headless" ||
        OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()).Any(
            a => a is "--editor" or "-e" or "--smoke-test" or "--release-check" or
                 "--statistics-disabled");

    /// <summary>
    /// Creates the online run client and the launch reporter for a real desktop run. Any exception
    /// leaves both fields null, so the game continues purely locally.
    /// </summary>
    private void SetupOnlineStatistics()
    {
        // Editor, headless and flagged runs stop here and leave _onlineStatistics null, which
        // every online path below treats as off.
        if (StatisticsSuppressed) return;
        try
        {
            // Only the three desktop platforms map to a target. Any other OS yields an empty
            // string, and setup returns below.
            var target = OS.GetName() switch
            {
                "Windows" => "windows", "macOS" => "macos", "Linux" => "linux", _ => "",
            };
            // Lower-cased because the version check accepts only lower-case letters, e.g.
            // "1.2.0-RC" becomes "1.2.0-rc".
            var version = ProjectSettings.GetSetting("application/config/version", "")
                .AsString().ToLowerInvariant();
            // The client and the reporter both need this target and version, so neither is built
            // when either one is unusable.
            if (target.Length == 0 || !ValidStatisticsVersion(version)) return;
            var directory = FileSystem.AppDataDirectory;
            // Only an explicit true enables the client, so a never-answered null setting counts as
            // off. The smoke test passes an intercepting HttpClient in the last position, where
            // this call passes null.
            _onlineStatistics = new StatisticsClient(
                System.IO.Path.Combine(directory, "game-statistics.json"),
                version,
                target,
                _settings.ShareGameplayStatistics == true,
                null);
            _launchReporter = new LaunchReporter(
                System.IO.Path.Combine(directory, "launch-statistics.json"), version, target,
                null, null);
            // Sends or cancels the launch report according to consent before quitting is
            // intercepted.
            TryLaunchStatistics();
            // With auto-accept off, a close request no longer ends the process by itself. The quit
            // path has to call Quit, as QuitWithStatistics does.
            GetTree().AutoAcceptQuit = false;
        }
        catch (Exception)
        {
            // A damaged disabled identity must not surface or prejudice a local game.
            _onlineStatistics?.Stop();
            // With both fields null, every later online call is skipped by its null check.
            _onlineStatistics = null;
            _launchReporter?.Cancel();
            _launchReporter = null;
        }
    }

    /// <summary>
    /// Accepts 1 to 32 characters: a digit or lower-case letter first, then digits, lower-case
    /// letters, '.', '+', '_' or '-'. For example "1.1.0" passes, while "" and "V1" fail.
    /// </summary>
    private static bool ValidStatisticsVersion(string version) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            version, "^[0-9a-z][0-9a-z.+_-]{0,31}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Launch reporting runs under explicit consent or under a project setting that allows it
    /// without consent. Otherwise any pending launch work is cancelled.
    /// </summary>
    private void TryLaunchStatistics()
    {
        var withoutConsent = ProjectSettings.GetSetting(
            "game_statistics/launch_without_consent", false).AsBool();
        if (withoutConsent || _settings.ShareGameplayStatistics == true)
            _launchReporter?.TryReportAsync(true);
        else
            _launchReporter?.Cancel();
    }

    /// <summary>
    /// Applies a consent change in memory, then on the client, then on launch reporting, and saves
    /// last. A failed save is swallowed, so the choice still holds for this process. The smoke test
    /// shows that opting out clears the installation id and opting back in creates a new one.
    /// </summary>
    private void SetStatisticsChoice(bool enabled)
    {
        _settings.ShareGameplayStatistics = enabled;
        _onlineStatistics?.SetEnabled(enabled);
        TryLaunchStatistics();
        try { _settings.Save(); } catch (Exception) { }
    }

    /// <summary>Creates the run's UUID and start version only in the first consented save.</summary>
    private OnlineRunIdentity? PrepareOnlineIdentity(GameState game)
    {
        // Guid.Empty means no installation, which the client has while consent is off.
        var installation = _onlineStatistics?.InstallationId ?? Guid.Empty;
        if (_settings.ShareGameplayStatistics != true || installation == Guid.Empty ||
            game.Statistics is not { } stats) return null;
        var existing = stats.OnlineReporting;
        // An identity is reused only if it belongs to the current installation. After opt-out and
        // re-enable the installation differs, so an older identity is replaced.
        if (existing != null && existing.InstallationId == installation) return existing;
        // Missing/lost identity fails closed; never reconstruct from local history.
        var version = (stats.GameVersion ?? "").ToLowerInvariant();
        // A new identity is only made for an unfinished game, so a run that ended without one is
        // never reported.
        if (game.Outcome != GameOutcome.None || !ValidStatisticsVersion(version))
            return null;
        // The start time comes from the run's local start, converted to UTC, not from the current
        // time.
        var identity = new OnlineRunIdentity
        {
            InstallationId = installation, Id = Guid.NewGuid(),
            Version = version,
            Started = new DateTimeOffset(stats.StartedUtc.ToUniversalTime()),
        };
        // Stored on the game's statistics so it travels with the save. PersistOnlineIdentity
        // writes it to disk before the first report.
        stats.OnlineReporting = identity;
        return identity;
    }

    /// <summary>One telemetry row from the existing consequence-free summary.</summary>
    private void ReportOnlineRun(GameState game, bool snapshot = false)
    {
        // Sends nothing unless all of these hold: consent, an identity from the current
        // installation, and that identity already saved in this process.
        if (_settings.ShareGameplayStatistics != true ||
            game.Statistics is not { } stats || stats.OnlineReporting is not { } identity ||
            identity.InstallationId != _onlineStatistics?.InstallationId ||
            !_savedOnlineIdentities.Contains(identity.Id)) return;
        // Observing can only refresh this in-memory, non-persisted presentation summary.
        loot.Rules.Statistics.Observe(game);
        // Maps the local outcome to the wire status. Any outcome other than the three ended ones,
        // including None, reports as "active".
        var status = stats.Outcome switch
        {
            GameOutcome.Victory => "won", GameOutcome.Defeat => "lost",
            GameOutcome.Abandoned => "abandoned", _ => "active",
        };
        // The terminal reason is null while the run is active.
        var terminal = status switch
        {
            "won" => "completed", "lost" => "defeat",
            "abandoned" => "player_quit", _ => null,
        };
        // Round and seconds are clamped at zero. Score and end time are null while active, which
        // the smoke test checks for score.
        _onlineStatistics?.Observe(new RunObservation(
            identity.Id, identity.Version, identity.Started,
            Math.Max(0, stats.CurrentRound), Math.Max(0, stats.ActiveSeconds), status,
            status == "active" ? null : stats.FinalScore,
            status == "active" ? null : stats.EndedUtc.HasValue
                ? new DateTimeOffset(stats.EndedUtc.Value.ToUniversalTime()) : null,
            terminal), snapshot);
    }

    /// <summary>
    /// Called fire-and-forget from UpdateOnlineStatistics, and exceptions are swallowed. The
    /// _onlineIdentitySaving flag allows one save at a time; a call during a save returns, and the
    /// next update retries.
    /// </summary>
    private async void PersistOnlineIdentity(GameState game)
    {
        if (_onlineIdentitySaving) return;
        var identity = PrepareOnlineIdentity(game);
        // An identity that is already saved skips the save, so steady play writes metadata once
        // per run.
        if (identity is null || _savedOnlineIdentities.Contains(identity.Id)) return;
        _onlineIdentitySaving = true;
        try
        {
            // UUID creation/replacement is saved before any request for that run.
            await _games.PersistStatisticsMetadataAsync();
            // Marked saved only after the await succeeds. Until then ReportOnlineRun stays silent
            // for this run, and a failure leaves it to be retried.
            _savedOnlineIdentities.Add(identity.Id);
            // The first report for a newly saved identity goes out as a snapshot.
            ReportOnlineRun(game, true);
        }
        catch (Exception) { }
        finally { _onlineIdentitySaving = false; }
    }

    /// <summary>Uses the round/time already shown by the game; it never replays a save.</summary>
    private void UpdateOnlineStatistics(double activeSeconds, bool active)
    {
        // Once quitting starts, updates stop so the final report from QuitWithStatistics is the
        // last one.
        if (_onlineStatistics is null || _statisticsQuitting) return;
        if (_game is not null)
        {
            // A run identity is only created during active play.
            if (active) PersistOnlineIdentity(_game);
            ReportOnlineRun(_game);
        }
        _onlineStatistics.Tick(activeSeconds, activeSeconds > 0);
        // Activity changes are owner-process transitions; do not wait for a periodic write.
        if (_onlineWasActive && !active) _onlineStatistics.Snapshot();
        // Remembered for the next call, which snapshots on the change from active to inactive.
        _onlineWasActive = active;
    }

    /// <summary>
    /// The _statisticsQuitting flag makes repeated quit requests run once and also stops
    /// UpdateOnlineStatistics.
    /// </summary>
    private async void QuitWithStatistics()
    {
        if (_statisticsQuitting) return;
        _statisticsQuitting = true;
        // Ticked before Commit and the final report, both of which read the game's statistics.
        _playClock.Tick(_game, false);
        if (_game is not null)
        {
            _games.Statistics.Commit(_game);
            ReportOnlineRun(_game, true);
        }
        if (_onlineStatistics is not null)
            await Task.WhenAny(_onlineStatistics.CloseAsync(), Task.Delay(200));
        _onlineStatistics?.Stop();
        _launchReporter?.Cancel();
        GetTree().Quit();
    }

    /// <summary>
    /// Covers exits that bypass QuitWithStatistics. Both calls are null-safe.
    /// </summary>
    public override void _ExitTree()
    {
        _onlineStatistics?.Stop();
        _launchReporter?.Cancel();
    }

    /// <summary>
    /// An end-to-end check against a capturing handler. Each Ok throws on the first failure with
    /// its name and counts passes for the final message.
    /// </summary>
    private async Task OnlineStatisticsSmokeTest()
    {
        int checks = 0;
        void Ok(bool condition, string name)
        {
            if (!condition) throw new Exception("Online statistics check failed: " + name + ".");
            checks++;
        }
        // Uses its own subfolder so check state stays apart from the real statistics files.
        var directory = System.IO.Path.Combine(FileSystem.AppDataDirectory, "online-check");
        System.IO.Directory.CreateDirectory(directory);
        var handler = new StatisticsCaptureHandler();

        // Every test client shares one capturing handler, which is not disposed with the
        // HttpClient. The base address is the real server, but the handler receives every request.
        StatisticsClient Client(bool enabled, string version) => new(
            System.IO.Path.Combine(directory, "game-statistics.json"), version, "linux", enabled,
            new HttpClient(handler, false) { BaseAddress = StatisticsClient.Server });
        var client = Client(false, "1.1.0");
        try
        {
            // Installs the test client so the prompt and helpers act on it. A null consent means
            // never asked.
            _onlineStatistics = client;
            _settings.ShareGameplayStatistics = null;
            ShowStatisticsPrivacy();
            var panel = _statisticsPrivacyOverlay!.GetNode<Control>("Panel");
            var noThanks = panel.GetNode<Button>("NoThanks");
            var share = panel.GetNode<Button>("Share");
            Ok(panel.GetNode<Label>("Title").HasFocus() && !noThanks.HasFocus() && !share.HasFocus(),
                "neutral initial focus");
            Ok(noThanks.Size == share.Size && noThanks.FocusMode == share.FocusMode,
                "equal size and accessibility");
            Ok(panel.GetNode<Label>("Footer").Position.Y >= share.Position.Y + share.Size.Y,
                "footer below buttons");
            // Screenshots are taken only when a display renders frames.
            if (DisplayServer.GetName() != "headless")
            {
                for (int frame = 0; frame < 4; frame++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng(
                    ProjectSettings.GlobalizePath("res://../_local/game-statistics/privacy.png"));
            }
            var link = ProjectSettings.GetSetting("game_statistics/privacy_policy_url", "").AsString();
            var button = panel.GetNodeOrNull<LinkButton>("PrivacyPolicy");
            // The policy link appears only when the configured value is an absolute https URL;
            // otherwise the button must be absent.
            bool secure = Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
            Ok(secure ? button?.Uri == link : button is null, "configured policy link or hidden when absent");
            // Enter on the neutral title must not consent, and Escape must close the prompt
            // without consenting.
            panel.GetNode<Label>("Title").EmitSignal(Control.SignalName.GuiInput,
                new InputEventKey { Pressed = true, Keycode = Key.Enter });
            Ok(_settings.ShareGameplayStatistics == null, "Enter cannot consent");
            panel.GetNode<Label>("Title").EmitSignal(Control.SignalName.GuiInput,
                new InputEventKey { Pressed = true, Keycode = Key.Escape });
            Ok(_statisticsPrivacyOverlay is null && _settings.ShareGameplayStatistics == null,
                "dismissal is not consent");
            // A second prompt in the same process is a no-op. Clearing _statisticsPrivacyShown
            // allows the next prompt.
            ShowStatisticsPrivacy();
            Ok(_statisticsPrivacyOverlay is null, "one prompt per process");
            _statisticsPrivacyShown = false;
            ShowStatisticsPrivacy();
            _statisticsPrivacyOverlay!.GetNode<Button>("Panel/NoThanks").EmitSignal(Button.SignalName.Pressed);
            Ok(GameSettings.Load().ShareGameplayStatistics == false, "NO THANKS persisted");
            // A short wait lets any stray request arrive before asserting that none was sent.
            await Task.Delay(50);
            Ok(handler.Count == 0 && client.InstallationId == Guid.Empty,
                "no voluntary request or identity without consent");
            _settings.ShareGameplayStatistics = null;
            _statisticsPrivacyShown = false;
            ShowStatisticsPrivacy();
            _statisticsPrivacyOverlay!.GetNode<Button>("Panel/Share").EmitSignal(Button.SignalName.Pressed);
            // Consent must produce an installation, an active client and a captured session
            // report.
            await AwaitAsync(() => client.InstallationId != Guid.Empty && client.Active &&
                handler.Reports.Any(report => report.Contains("\"game\":\"loot-empire\"")));
            Ok(GameSettings.Load().ShareGameplayStatistics == true, "active consent persisted");
            var installation = client.InstallationId;

            _settings.ShowTutorial = false;
            // A fresh game is saved and must yield exactly one saved run identity.
            _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = "local-test-player",
                Name = "Never transmitted" } });
            await Save();
            await AwaitAsync(() => _savedOnlineIdentities.Count == 1);
            var identity = _game.Statistics!.OnlineReporting!;
            // A save/load round trip must keep the run id and start version.
            var reloaded = SaveCodec.Read(SaveCodec.Write(new[] { _game }), out _).Single();
            Ok(reloaded.Statistics!.OnlineReporting!.Id == identity.Id &&
                reloaded.Statistics.OnlineReporting.Version == "1.1.0",
                "save/load preserves run UUID and start version");
            Ok(handler.Endpoints.ToArray().Take(1).Single() == "session",
                "session registered before run");
            // The active report must carry a null score and no player field.
            using (var active = System.Text.Json.JsonDocument.Parse(
                handler.Reports.First(report => report.Contains("\"status\":\"active\""))))
            Ok(active.RootElement.GetProperty("score").ValueKind == System.Text.Json.JsonValueKind.Null &&
                !active.RootElement.TryGetProperty("player", out _),
                "active score null and no player data");

            // For each outcome, a new game starts if the last one ended, is saved unfinished so it
            // gets an identity, then is ended and saved again. Its terminal report must carry the
            // local final score and a finish time string.
            var outcomes = new[] { GameOutcome.Victory, GameOutcome.Defeat, GameOutcome.Abandoned };
            for (int index = 0; index < outcomes.Length; index++)
            {
                var outcome = outcomes[index];
                if (_game.Outcome != GameOutcome.None)
                    _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = "local-only" } });
                await Save();
                _game.Outcome = outcome;
                _game.DefeatReason = DefeatReason.SuppliesExhausted;
                await Save();
                var expected = outcome == GameOutcome.Victory ? "won" :
                    outcome == GameOutcome.Defeat ? "lost" : "abandoned";
                await AwaitAsync(() => handler.Reports.Any(report => report.Contains(expected)));
                using var payload = System.Text.Json.JsonDocument.Parse(
                    handler.Reports.Last(report => report.Contains(expected)));
                Ok(payload.RootElement.GetProperty("score").GetInt32() == _game.Statistics!.FinalScore &&
                    payload.RootElement.GetProperty("runFinishedUtc").ValueKind == System.Text.Json.JsonValueKind.String,
                    "terminal score/time from local statistics");
            }

            // With RetryOnce set, the check waits for two attempts. A tick and snapshot within 100
            // ms must not add one, and after about 5.2 s a retry must happen.
            handler.RetryOnce = true; int priorAttempts = handler.Attempts;
            _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = "local-only" } });
            await Save();
            await AwaitAsync(() => handler.Attempts == priorAttempts + 2);
            int backoffAttempts = handler.Attempts;
            client.Tick(1, true); client.Snapshot(); await Task.Delay(100);
            Ok(handler.Attempts == backoffAttempts, "503 Retry-After prevents immediate/global retry");
            await Task.Delay(5200);
            await AwaitAsync(() => handler.Attempts > backoffAttempts);

            // Offline: durable queue is saved and reloaded.
            handler.Offline = true;
            _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = "local-only" } });
            await Save();
            var continuedId = _game.Statistics!.OnlineReporting!.Id;
            var startVersion = _game.Statistics.OnlineReporting.Version;
            // Sets 125 active seconds, reports and snapshots while offline, then closes, stops and
            // awaits the client so the queue file is written.
            _game.Statistics.ActiveSeconds = 125;
            ReportOnlineRun(_game);
            client.Tick(125, true); client.Snapshot();
            await client.CloseAsync(); client.Stop(); await client.Completion;
            using (var queue = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(
                System.IO.Path.Combine(directory, "queue.json"))))
            Ok(queue.RootElement.GetProperty("pending").GetArrayLength() > 0, "offline queue persisted");
            handler.Offline = false;
            // A new client on the same files with version "1.2.0" acts as a restart after an
            // update. It must keep the installation.
            client = Client(true, "1.2.0"); _onlineStatistics = client;
            await AwaitAsync(() => client.InstallationId != Guid.Empty);
            Ok(client.InstallationId == installation, "installation retained after restart");
            await Save();
            // Updating to 1.2.0 changes only the future snapshot version.
            Ok(_game.Statistics.OnlineReporting!.Id == continuedId &&
                _game.Statistics.OnlineReporting.Version == startVersion,
                "continued run keeps identity and start version across application update");

            // The settings checkbox must reflect consent. Unchecking it and closing settings acts
            // as opt-out.
            ShowSettings();
            var sharing = _settingsOverlay!.GetNode<CheckBox>("Panel/ShareGameplayStatistics");
            Ok(sharing.ButtonPressed, "Settings reflects explicit consent");
            if (DisplayServer.GetName() != "headless")
            {
                for (int frame = 0; frame < 4; frame++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                GetViewport().GetTexture().GetImage().SavePng(
                    ProjectSettings.GlobalizePath("res://../_local/game-statistics/settings.png"));
            }
            sharing.ButtonPressed = false; CloseSettings();
            // After the installation clears, 80 ms with no new captured requests confirms that
            // requests stopped.
            await AwaitAsync(() => client.InstallationId == Guid.Empty);
            int count = handler.Count;
            await Task.Delay(80);
            Ok(handler.Count == count && client.InstallationId == Guid.Empty,
                "opt-out clears queue and stops requests");
            // Opting in again must create a different installation. It is then switched off again.
            SetStatisticsChoice(true);
            await AwaitAsync(() => client.InstallationId != Guid.Empty);
            Ok(client.InstallationId != installation, "new installation on re-enable");
            SetStatisticsChoice(false);

            // Daily launch payload, dedupe/refusal, lock, next-day retry and offline failure.
            var day = DateTimeOffset.UtcNow;
            var launchPath = System.IO.Path.Combine(directory, "launch.json");
            int start = handler.Count;
            // Reporters take a clock function, so fixed days drive the dedupe checks.
            var reporter = new LaunchReporter(launchPath, "1.1.0", "linux",
                new HttpClient(handler, false), () => day);
            // Two concurrent calls plus a new reporter on the same file and day must send one
            // request in total.
            await Task.WhenAll(reporter.TryReportAsync(true), reporter.TryReportAsync(true));
            await new LaunchReporter(launchPath, "1.1.0", "linux",
                new HttpClient(handler, false), () => day).TryReportAsync(true);
            Ok(handler.Count == start + 1, "one launch per UTC day despite duplicate calls/restart/refusal");
            // The launch payload must have exactly four properties, including game and a
            // first_start type.
            using (var launch = System.Text.Json.JsonDocument.Parse(handler.Reports.Last()))
            Ok(launch.RootElement.EnumerateObject().Count() == 4 &&
                launch.RootElement.GetProperty("game").GetString() == "loot-empire" &&
                launch.RootElement.GetProperty("type").GetString() == "first_start", "exact launch payload");
            await new LaunchReporter(launchPath, "1.1.0", "linux",
                new HttpClient(handler, false), () => day.AddDays(1)).TryReportAsync(true);
            Ok(handler.Reports.Last().Contains("daily_start"), "next UTC day daily_start");
            // While offline, the calls for days 2 and 3 together must reach the handler exactly
            // once.
            handler.Offline = true; int beforeOffline = handler.Attempts;
            await new LaunchReporter(launchPath, "1.1.0", "linux",
                new HttpClient(handler, false), () => day.AddDays(2)).TryReportAsync(true);
            await new LaunchReporter(launchPath, "1.1.0", "linux",
                new HttpClient(handler, false), () => day.AddDays(3)).TryReportAsync(true);
            Ok(handler.Attempts == beforeOffline + 1, "offline launch consumed without retry");

            GD.Print($"PASS: {checks} online statistics/privacy checks; all HTTP intercepted, no production requests.");
        }
        finally
        {
            // Ordinary refusal/shutdown must end the owner loop and any request it owns.
            client.Stop(); await client.Completion;
            // Clears the field so later code does not use the stopped test client.
            _onlineStatistics = null;
            CloseStatisticsPrivacy();
        }
    }

    /// <summary>
    /// Polls every 20 ms until ready holds; gives up after 10 s so a report that never arrives
    /// fails the check instead of hanging it.
    /// </summary>
    private static async Task AwaitAsync(Func<bool> ready)
    {
        var start = DateTime.UtcNow;
        while (!ready())
        {
            // The 10 s limit is wall-clock time measured from the first check.
            if ((DateTime.UtcNow - start).TotalSeconds > 10) throw new Exception("Online statistics check timed out.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Shows the menu and checks that its games and victories match the read API. It then presses
    /// the summary's button and requires the statistics view to open before closing it.
    /// </summary>
    private async Task PersonalBestSmokeTest()
    {
        await ShowMenu();
        var data = new StatisticsOverviewData(
            _games.Statistics.ReadSummary(),
            _games.Statistics.ReadRuns());
        if (_menuGames!.Text != StatisticsOverviewData.Number(data.Summary.Started) ||
            _menuVictories!.Text != StatisticsOverviewData.Number(data.Summary.Won))
            throw new Exception("Menu statistics summary disagrees with the read API.");
        if (DisplayServer.GetName() != "headless")
        {
            for (int frame = 0; frame < 8; frame++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Forces a draw so the saved image reflects the latest frame.
            RenderingServer.ForceDraw();
            string output = ProjectSettings.GlobalizePath(
                "res://../_local/statistics-design/menu-padding/");
            System.IO.Directory.CreateDirectory(output);
            GetViewport().GetTexture().GetImage().SavePng(output + "menu.png");
        }
        _menuStatisticsSummary!.GetNode<Button>("OpenStatistics").EmitSignal(Button.SignalName.Pressed);
        // Waits one frame for the pressed handler to create the view.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (_statisticsView is null)
            throw new Exception("Compact summary Statistics entry must open the view.");
        CloseStatistics();
        GD.Print("PASS: compact menu statistics use the same read API and open Statistics.");
    }
}
