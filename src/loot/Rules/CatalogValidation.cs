/*
 * Checks the building, loot and crisis catalogs against fixed counts and cross-references, and
 * throws InvalidOperationException with a message at the first rule that fails. The checks run in
 * order, so later ones rely on earlier ones: ids are unique and upgrade sources exist before the
 * graph walk looks buildings up with Single. The upgrade graph must have no cycles, and each
 * forward link must be mirrored by a source entry on its target.
 */
using loot.Models;

namespace loot.Rules;

public static class CatalogValidation
{
    public static void Validate(BuildingDataCollection buildings, List<LootCard> loot, List<Crisis> crises)
    {
        Require(loot.Count == 17 && loot.Sum(c => c.Quantity) == 122 && loot.Select(c => c.Id).Distinct().Count() == 17, "Invalid v2 Loot catalog.");
        var all = buildings.GetAllBuildings();
        Require(all.Count == 45 && all.Select(b => b.Id).Distinct().Count() == 45, "Invalid v2 building catalog.");
        Require(crises.Count == 27 && crises.Select(c => c.Id).Distinct().Count() == 27 && Enumerable.Range(1, 3).All(t => crises.Where(c => c.Tier == t).Sum(c => c.Quantity) == 10), "Invalid v2 Crisis tiers.");
        var ids = loot.Select(c => c.Id).ToHashSet();
        var buildingIds = all.Select(b => b.Id).ToHashSet();
        Require(!ids.Overlaps(["disc", "circuitboard", "fuel_cell"]) && !buildingIds.Overlaps(["cannon", "prison", "battlemech", "graveyard", "broadcasttower"]), "Shelved content is active.");
        Require(loot.All(c => c.Quantity > 0 && c.Value > 0 && !string.IsNullOrEmpty(c.Name)), "Invalid Loot values.");
        // A recipe may name only loot ids from the catalog, and a building counts as an upgrade
        // exactly when it lists at least one source.
        Require(all.All(b => b.RequiredLootCards.All(ids.Contains) && b.BuildSlots is >= 1 and <= 3 && b.AssignmentSlots >= 0 && b.UpgradeSources.All(buildingIds.Contains) && b.IsUpgrade == b.UpgradeSources.Count > 0), "Invalid recipe, worker requirement or upgrade source.");
        // A building's UpgradesTo target must exist and must list that building among its own
        // sources.
        Require(all.All(b => b.UpgradesTo == null || all.Any(t => t.Id == b.UpgradesTo && t.UpgradeSources.Contains(b.Id))), "Invalid reverse upgrade link.");
        Require(all.Single(b => b.Id == "fort").UpgradeSources.ToHashSet().SetEquals(["guardtower", "barracks"]), "Missing alternative Fortress source.");
        Require(all.Single(b => b.Id == "market").UpgradeSources.Contains("tradingstation") && all.Single(b => b.Id == "tradepost").UpgradeSources.Contains("market"), "Invalid trade chain.");
        var visiting = new HashSet<string>(); var visited = new HashSet<string>();
        // Dag is a depth-first walk: reaching a building still in visiting means a cycle and
        // yields false, while an already finished building yields true without being walked again.
        bool Dag(string id) => !visiting.Contains(id) && !visited.Contains(id) ? Visit(id) : visited.Contains(id);
        bool Visit(string id)
        {
            visiting.Add(id);
            var ok = all.Single(b => b.Id == id).UpgradeSources.All(Dag);
            visiting.Remove(id); visited.Add(id);
            return ok;
        }
        // For example, if a lists b as a source and b lists a, visiting a reaches b, which reaches
        // a while a is still in visiting, so the check fails.
        Require(all.All(b => Dag(b.Id)), "Cyclic upgrade graph.");
        Require(crises.All(c => c.Tier is >= 1 and <= 3 && c.Quantity > 0 && c.AttackStrength >= 0 && c.FoodLoss >= 0 && c.TeamTokenLoss >= 0), "Invalid Crisis effects.");
    }
    internal static void Require(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
}
