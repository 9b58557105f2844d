/*
 * One player's upkeep tally for a round: teams, food used against food available, shortage, and
 * how the teams ended up.
 */
namespace loot.Models;
public class UpkeepResult{public string PlayerId{get;set;}=string.Empty;public int Round{get;set;}public int TotalTeams{get;set;}public int FoodAvailable{get;set;}public int FoodUsed{get;set;}public int Shortage{get;set;}public int SelectedLootValue{get;set;}public int Supplied{get;set;}public int Exhausted{get;set;} public int WorkingTeams{get;set;}}
