/*
 * Turns a statistics summary and its runs into values and text for a statistics screen. The
 * constructor stores both and precomputes the longest run and whether any run is partial. Counters
 * are read by keys such as "buildings.built/" plus a building id. Static helpers format outcomes,
 * local dates, counts, large numbers and durations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public sealed class StatisticsOverviewData
{
    public StatisticsSummary Summary { get; }
    public IReadOnlyList<RunStatistics> Runs { get; }
    /// <summary>
    /// Unfinished runs come first, then the newest start, with game id as an ordinal tie-breaker;
    /// each read builds a new array.
    /// </summary>
    public IReadOnlyList<RunStatistics> History =>
        Runs.OrderBy(r => r.Outcome == GameOutcome.None ? 0 : 1)
            .ThenByDescending(r => r.StartedUtc)
            .ThenBy(r => r.GameId, StringComparer.Ordinal)
            .ToArray();
    public string EmptyRecord(bool victory)
    {
        var filtered = Runs.Where(r => victory ? r.Outcome == GameOutcome.Victory : r.Outcome is GameOutcome.Victory or GameOutcome.Defeat).ToArray();
        // If every run, or every run passing the filter, is partial, the eligibility message wins
        // over the victory or completion wording.
        if (Runs.Count > 0 && Runs.All(r => r.Partial) || filtered.Length > 0 && filtered.All(r => r.Partial))
            return "No eligible records yet";
        return victory ? "No victories yet" : "No completed games yet";
    }
    public IReadOnlyList<StatisticsBuildingRow> Buildings(IEnumerable<Building> catalog, bool mostBuilt) =>
        (mostBuilt ? catalog.Select(b => new StatisticsBuildingRow(b, Count("buildings.built/" + b.Id), Count("buildings.upgraded/" + b.Id))).OrderByDescending(b => b.Built).ThenBy(b => b.Building.Name, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.Building.Id, StringComparer.Ordinal)
            : catalog.Select(b => new StatisticsBuildingRow(b, Count("buildings.built/" + b.Id), Count("buildings.upgraded/" + b.Id))).OrderBy(b => b.Building.Name, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.Building.Id, StringComparer.Ordinal)).ToArray();
    public static string Outcome(GameOutcome outcome) => outcome switch { GameOutcome.Victory => "Victory", GameOutcome.Defeat => "Defeat", GameOutcome.Abandoned => "Abandoned", _ => "In progress" };
    public static string Date(DateTime? utc) => utc is { } d && d != default ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) : "—";
    public static string RunRounds(RunStatistics run) => run.Partial ? "—" : Exact(run.CompletedRounds);
    /// <summary>
    /// A missing counter reads as 0 for a full run but as a dash for a partial one.
    /// </summary>
    public static string RecordedCount(RunStatistics run, string key) => run.Counters.TryGetValue(key, out var v) ? Exact(v) : run.Partial ? "—" : "0";
    public int? LongestRun { get; }
    public bool HasPartialRuns { get; }

    /// <summary>
    /// The sum is taken as long before dividing; with no wins or losses the rate is null, e.g. 3
    /// won and 1 lost gives 0.75.
    /// </summary>
    public double? WinRate => (long)Summary.Won + Summary.Lost == 0 ? null : Summary.Won / (double)((long)Summary.Won + Summary.Lost);

    public StatisticsOverviewData(StatisticsSummary summary, IReadOnlyList<RunStatistics> runs)
    {
        Summary = summary;
        Runs = runs;
        // Max over nullable ints gives null when no non-partial victory or defeat exists.
        LongestRun = runs.Where(r => !r.Partial && r.Outcome is GameOutcome.Victory or GameOutcome.Defeat).Select(r => (int?)r.CompletedRounds).Max();
        HasPartialRuns = runs.Any(r => r.Partial);
    }

    /// <summary>
    /// The slash keeps "buildings.built" from also matching keys like "buildings.builtx/a".
    /// </summary>
    public long Total(string category) => Summary.Counters.Where(p => p.Key.StartsWith(category + "/", StringComparison.Ordinal)).Sum(p => p.Value);
    public long Count(string key) => Summary.Counters.GetValueOrDefault(key);
    public static string Exact(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
    public static string Number(long value)
    {
        (double Value, string Suffix)[] scale = [(1e18, "Qi"), (1e15, "Qa"), (1e12, "T"), (1e9, "B"), (1e6, "M")];
        // Scales are tried largest first, so 2,500,000 matches M and becomes "2.5 M"; anything
        // below a million falls through to Exact.
        foreach (var s in scale)
            if (Math.Abs((double)value) >= s.Value)
                return (value / s.Value).ToString("0.#", CultureInfo.InvariantCulture) + " " + s.Suffix;
        return Exact(value);
    }
    public static string Time(double seconds)
    {
        seconds = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        var h = (long)Math.Min(long.MaxValue, Math.Floor(seconds / 3600));
        // Minutes are the remainder within the hour, e.g. 3725 seconds gives h = 1, m = 2 and "1 h
        // 02 m".
        var m = (int)(seconds / 60 % 60);
        return h > 0 ? $"{Number(h)} h {m:00} m" : $"{m} min";
    }
}

public sealed record StatisticsBuildingRow(loot.Models.Building Building, long Built, long Upgraded);
