/*
 * Lists the recorded defeat causes, with None as the zero default.
 */
namespace loot.Models
{
    public enum DefeatReason
    {
        None = 0,
        FinalTeamLost = 1,
        SuppliesExhausted = 2
    }
}
