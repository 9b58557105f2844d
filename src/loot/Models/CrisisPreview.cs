/*
 * Tracks which steps of resolving a crisis are done, plus a preview of its effects with hand and
 * storage counts from beforehand.
 */
namespace loot.Models;
/// <summary>
/// Statistics.RecordCrisis sets StatisticsRecorded once and records nothing while Preview is null.
/// </summary>
public class CrisisProgress{public bool StatisticsRecorded{get;set;}public bool StatisticsHadLoss{get;set;}public bool BaseEffectsApplied{get;set;}public bool LootResolved{get;set;}public bool BuildingResolved{get;set;}public bool Completed{get;set;}public CrisisEffectPreview?Preview{get;set;}}
public class CrisisEffectPreview{public int HandCountBefore{get;set;}public int StorageBefore{get;set;}public bool WasAverted{get;set;}public int FoodLost{get;set;}public int TeamsLost{get;set;}public int LootToDiscard{get;set;}public bool ChooseBuilding{get;set;}}
