/*
 * Holds fixed game-balance numbers (starting food, cards, team tokens and storage, board slots,
 * caravan size, the point target, food per team token) and the string ids of the three starter
 * buildings.
 */
namespace loot.Models;

public static class GameConstants
{
    // Starting resources
    public const int STARTING_FOOD = 5;
    public const int STARTING_LOOT_CARDS = 4;
    public const int STARTING_TEAM_TOKENS = 3;
    /// <summary>
    /// The starting token count of 3 sits below this cap of 7.
    /// </summary>
    public const int MAX_TEAM_TOKENS = 7;
    public const int STARTING_LOOT_STORAGE = 4;

    // Board
    public const int SETTLEMENT_SLOTS = 15;

    // Caravan
    public const int CARAVAN_LOOT_CARDS = 5;

    // Winning
    public const int WINNING_POINTS = 10;

    // Food
    public const int FOOD_PER_TEAM_TOKEN = 1;

    // Starting buildings
    public const string STARTER_FARM_ID = "farmplot";
    public const string STARTER_LOOT_STATION_ID = "camp";
    public const string STARTER_STORAGE_SHACK_ID = "shack";
}
