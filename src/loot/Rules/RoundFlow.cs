using loot.Models;
namespace loot.Rules;
public static class RoundFlow
{
 public static IReadOnlyList<GamePhase> Phases{get;}=Array.AsReadOnly([GamePhase.Caravan,GamePhase.Assignments,GamePhase.Construction,GamePhase.GetResources,GamePhase.Crisis,GamePhase.Upkeep]);
 /// <summary>
 /// Phases outside the list, such as Setup, map to index 0.
 /// </summary>
 public static int Index(GamePhase phase)=>Math.Max(0,Phases.ToList().IndexOf(phase));
 /// <summary>
 /// After Upkeep the order wraps to Caravan, and Setup also restarts at Caravan.
 /// </summary>
 public static GamePhase Next(GamePhase phase)=>phase==GamePhase.Setup?GamePhase.Caravan:Phases[(Index(phase)+1)%Phases.Count];
 public static string Name(GamePhase phase)=>phase==GamePhase.Caravan?"Trade":phase==GamePhase.GetResources?"Resources":phase.ToString();
}
