namespace loot.Models;

/// <summary>
/// Setup runs once; the turn then cycles through the later phases in the order RoundFlow.Phases
/// gives. Saves store the numeric values, so members keep their order.
/// </summary>
public enum GamePhase
{
    /// <summary>
    /// Initial setup — construct starter buildings and deal hand.
    /// </summary>
    Setup,

    /// <summary>
    /// Turn step 4 — gather resources from loot/building triggers.
    /// </summary>
    GetResources,

    /// <summary>
    /// Turn step 1 — adventurers explore shared caravan loot cards.
    /// </summary>
    Caravan,

    /// <summary>
    /// Turn step 2 — assign team tokens to buildings and special actions.
    /// </summary>
    Assignments,

    /// <summary>
    /// Turn step 3 — use teams for land rights and/or construction build actions.
    /// </summary>
    Construction,

    /// <summary>
    /// Turn step 5 — resolve the active crisis card against defender strength.
    /// </summary>
    Crisis,

    /// <summary>
    /// Turn step 6 — player chooses upkeep loot and resolves upkeep costs.
    /// </summary>
    Upkeep,
}

/// <summary>
/// None is the default value, so a fresh or unset outcome reads as a game still in progress.
/// </summary>
public enum GameOutcome
{
    // Game is still in progress
    None,

    // Player reached the winning points
    Victory,

    // Player did not reach the winning points
    Defeat,

    // Player chose to abandon the run
    Abandoned,
}
