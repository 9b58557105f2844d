namespace loot.Models;

/// <summary>
/// Sequential tutorial states displayed to first-time players.
/// </summary>
public enum TutorialStep
{
    /// <summary>
    /// Explains the goal and victory condition.
    /// </summary>
    Goal,

    /// <summary>
    /// Teaches resource gathering and caravan exploration.
    /// </summary>
    Trade,

    /// <summary>
    /// Teaches building assignments and special actions.
    /// </summary>
    Buildings,

    /// <summary>
    /// Teaches team token assignment and worker placement.
    /// </summary>
    Assignments,

    /// <summary>
    /// Teaches land rights and building construction.
    /// </summary>
    Construction,

    /// <summary>
    /// Teaches crisis resolution mechanics.
    /// </summary>
    Crisis,

    /// <summary>
    /// Teaches upkeep selection and food cost strategy.
    /// </summary>
    Upkeep,
}
