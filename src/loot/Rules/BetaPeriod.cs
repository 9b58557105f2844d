/*
 * Reports whether a given moment is at or after a fixed end instant.
 */
namespace loot.Rules;

public static class BetaPeriod
{
    public static readonly DateTimeOffset EndsAt = new(2026, 12, 1, 0, 0, 0, TimeSpan.FromHours(1));
    public static bool HasExpired(DateTimeOffset now) => now >= EndsAt;
}
