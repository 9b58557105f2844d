/*
 * Defines a player's identity and the per-player game state: buildings, loot cards, food and team
 * tokens. Defense, points, loot storage and free tokens are recomputed from the building list on
 * every read rather than stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace loot.Models
{
    public class Player
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AvatarColor { get; set; } = "#8B4513";
    }
    public class PlayerState
    {
        public Player Player { get; set; } = new();
        public List<Building> Buildings { get; set; } = [];
        public List<LootCard> LootCards { get; set; } = [];
        public int Food { get; set; }
        public int TotalTeamTokens { get; set; }
        public int ExhaustedTeamTokens { get; set; }
        public int WorkingTeamTokens => TotalTeamTokens - ExhaustedTeamTokens;
        /// <summary>
        /// Subtracts exhausted tokens and tokens placed on any building, whether constructed or
        /// not. Example: 5 total, 1 exhausted and 2 assigned leaves 2.
        /// </summary>
        public int AvailableTeamTokens => WorkingTeamTokens - CalculateAssignedTeamTokens();
        public int Defense => CalculateDefense();
        public int Points => CalculatePoints();
        public int LootStorage => CalculateLootStorage();

        /// <summary>
        /// Counts a constructed building's defense bonus when it has no assignment slots, or when
        /// the balance rule accepts its assigned tokens.
        /// </summary>
        public int CalculateDefense() => Buildings.Where(b => b.IsConstructed && (b.AssignmentSlots == 0 || loot.Rules.BalanceRules.ValidAssignedDefense(this, b))).Sum(b => b.DefenseBonus);
        public int CalculatePoints() => Buildings.Where(b => b.IsConstructed).Sum(b => b.Points);
        public int CalculateAssignedTeamTokens() => Buildings.Sum(b => b.AssignedTeamTokens);
        public int CalculateLootStorage() => Buildings.Where(b => b.IsConstructed).Sum(b => b.LootStorageBonus);

        public void AddLootCard(LootCard card)
        {
            if (card != null) LootCards.Add(card);
        }
        public bool RemoveLootCard(string cardId)
        {
            // Matches the catalog Id, not InstanceId, and removes only the first matching copy.
            var card = LootCards.FirstOrDefault(c => c.Id == cardId);
            return card != null && LootCards.Remove(card);
        }
        public void AddBuilding(Building building)
        {
            // Null or not-yet-constructed buildings are ignored without error.
            if (building != null && building.IsConstructed) Buildings.Add(building);
        }
        public bool RemoveBuilding(Building building) => building != null && Buildings.Remove(building);
    }
}
