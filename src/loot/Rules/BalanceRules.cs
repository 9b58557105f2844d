/*
 * Applies the rules of the game's round loop to GameState and PlayerState: upkeep feeding, staged
 * crisis resolution, team assignment, construction, caravan trading and resource production.
 * Reconcile redistributes each player's working teams over buildings in AssignmentOrder, so it
 * runs before checks and after losses. A crisis resolves in a fixed order tracked in
 * game.CrisisProgress: BeginCrisis, DiscardCrisisLoot, LoseCrisisBuilding, then CompleteCrisis,
 * and each stage returns early once marked done. ResolveUpkeep, PrepareCaravan and
 * ProduceResources remember the round they handled, so repeating them in that round changes
 * nothing. Most mutations are followed by Statistics calls.
 */
using Game = loot.Models.GameState;
using System;
using System.Collections.Generic; using System.Linq; using System.Text.Json;
using loot.Models;

namespace loot.Rules;

public static class BalanceRules {
 /// <summary>
 /// Maps catalog Id to LootBonus and copies it onto every owned building with a matching Id;
 /// buildings missing from the catalog keep their current bonus, and duplicate catalog Ids make
 /// ToDictionary throw.
 /// </summary>
 public static void ApplyLootProductionCatalog(Game game, BuildingDataCollection catalog) {
  var loot = catalog.GetAllBuildings().ToDictionary(building=>building.Id, building=>building.LootBonus);
  foreach (var building in game.PlayerStates.SelectMany(player=>player.Buildings)) if (loot.TryGetValue(building.Id, out var gain)) building.LootBonus = gain;
 }
 /// <summary>
 /// Both BalanceVersion and SchemaVersion must equal 2; any other pair throws before the caller
 /// changes anything.
 /// </summary>
 public static void RequireV2(Game game) { if (game.BalanceVersion != 2 || game.SchemaVersion != 2) throw new InvalidOperationException("This save is not a supported Balance v2 save. Old saves are removed on load under the approved save policy; unknown future versions are not migrated."); }

 public static bool CheckDefeat(Game game) {
  // Once an outcome is set it is final: the stored result is returned without re-evaluating, and a
  // Victory reports false.
  if (game.Outcome != GameOutcome.None) return game.Outcome == GameOutcome.Defeat;
  var p = game.GetPlayerState(game.MainPlayerId) ?? throw new InvalidOperationException("Missing active player.");
  // Defeat has two causes, checked in this order: no team tokens at all, or no food, no loot cards
  // and no working teams together.
  if (p.TotalTeamTokens == 0) game.DefeatReason = DefeatReason.FinalTeamLost;
  else if (p.Food == 0 && p.LootCards.Count == 0 && p.WorkingTeamTokens == 0) game.DefeatReason = DefeatReason.SuppliesExhausted;
  else return false;
  game.Outcome = GameOutcome.Defeat; return true;
 }

 public static void ValidatePopulation(PlayerState player) {
  // A save passes only with total teams from 0 to MAX_TEAM_TOKENS, exhausted teams from 0 to the
  // total, and food not negative.
  if (player.TotalTeamTokens is < 0 or > GameConstants.MAX_TEAM_TOKENS || player.ExhaustedTeamTokens < 0 || player.ExhaustedTeamTokens > player.TotalTeamTokens || player.Food < 0) throw new InvalidOperationException("Invalid population, Exhaustion or Food in saved state.");
 }
 /// <summary>
 /// Food-producing buildings are staffed first, then by slot index with unplaced buildings last,
 /// and finally by ordinal Id so the order is deterministic.
 /// </summary>
 public static IEnumerable<Building> AssignmentOrder(PlayerState player) => player.Buildings
  .OrderBy(b => b.FoodBonus <= 0 ? 1 : 0)
  .ThenBy(b => b.SettlementSlotIndex ?? int.MaxValue)
  .ThenBy(b => b.Id, StringComparer.Ordinal);
 public static void Reconcile(PlayerState player) {
  ValidatePopulation(player);
  var remaining = player.WorkingTeamTokens;
  // Each building keeps at most its current assignment, capped by its requirement and by the teams
  // still left; with 3 working teams and two buildings each needing and holding 2, the first keeps
  // 2 and the second drops to 1. Assignments are only ever lowered here, never raised.
  foreach (var building in AssignmentOrder(player)) { building.AssignedTeamTokens = Math.Min(Math.Max(0, building.AssignedTeamTokens), Math.Min(remaining, building.RequiredTeamTokens)); remaining -= building.AssignedTeamTokens; }
 }
 /// <summary>
 /// Replays the Reconcile clamping without changing anything and reports whether the given building
 /// would still hold a team; a building the player does not own yields false.
 /// </summary>
 public static bool ValidAssignedDefense(PlayerState player, Building building){
  var alive = Math.Max(0, player.WorkingTeamTokens);
  foreach (var b in AssignmentOrder(player)) {
   var assigned = Math.Min(Math.Max(0, b.AssignedTeamTokens), Math.Min(alive, b.RequiredTeamTokens));
   if (ReferenceEquals(b, building)) return assigned > 0;
   alive -= assigned;
  }
  return false;
 }

 public static List<LootCard> OwnedCards(PlayerState player, IEnumerable<string> instanceIds) {
  var ids = instanceIds.ToList();
  // Blank or repeated instance ids are rejected before lookup; the returned cards follow the order
  // of the ids.
  if (ids.Any(string.IsNullOrWhiteSpace) || ids.Distinct().Count() != ids.Count) throw new InvalidOperationException("Select unique physical cards.");
  // SingleOrDefault also throws if the hand holds two cards with the same InstanceId.
  return ids.Select(id => player.LootCards.SingleOrDefault(c => c.InstanceId == id) ?? throw new InvalidOperationException("A selected card is not owned.")).ToList();
 }

 /// <summary>
 /// Each team needs one supply. Food is used first, up to the team count, and selected loot values
 /// cover the rest. For 5 teams, 2 food and loot worth 2: 2 food used, shortage 3, supplied 4,
 /// exhausted 1. Loot beyond the shortage is lost, and Shortage ignores loot.
 /// </summary>
 public static UpkeepResult PreviewUpkeep(PlayerState player, IEnumerable<string> selectedIds, int round) {
  ValidatePopulation(player);
  var cards = OwnedCards(player, selectedIds);
  var food = Math.Min(player.TotalTeamTokens, player.Food);
  var loot = cards.Sum(c => c.Value);
  var supplied = Math.Min(player.TotalTeamTokens, food + loot);
  return new UpkeepResult { Round = round, PlayerId = player.Player.Id, TotalTeams = player.TotalTeamTokens, FoodAvailable = player.Food, FoodUsed = food, Shortage = player.TotalTeamTokens - food, SelectedLootValue = loot, Supplied = supplied, Exhausted = player.TotalTeamTokens - supplied, WorkingTeams = supplied };
 }

 public static UpkeepResult ResolveUpkeep(Game game, IEnumerable<string> selectedIds, int expectedRound) {
  RequireV2(game);
  // A repeated call for an already resolved round returns the stored result before the phase
  // checks, even after the turn has advanced.
  if (game.LastUpkeepResult?.Round == expectedRound) return game.LastUpkeepResult;
  if (game.CurrentPhase != GamePhase.Upkeep || game.Turn != expectedRound || game.Outcome != GameOutcome.None) throw new InvalidOperationException("Upkeep is not available for this round.");
  var player = game.GetPlayerState(game.MainPlayerId) ?? throw new InvalidOperationException("Missing active player.");
  // Cards are resolved before any mutation, so an invalid selection throws while the state is
  // untouched.
  var cards = OwnedCards(player, selectedIds);
  var result = PreviewUpkeep(player, cards.Select(c => c.InstanceId), game.Turn);
  player.Food -= result.FoodUsed;
  foreach (var card in cards) { player.LootCards.Remove(card); game.LootDiscardPile.Add(card); }
  player.ExhaustedTeamTokens = result.Exhausted;
  // Every building of every player is emptied, so the Reconcile that follows leaves all of them
  // unstaffed; teams must then be placed again through TryAssign.
  foreach (var playerState in game.PlayerStates) foreach (var building in playerState.Buildings) building.AssignedTeamTokens = 0;
  Reconcile(player);
  game.LastUpkeepResult = result;
  Statistics.Cards(game, "loot.upkeep", cards);
  game.Statistics?.Add("food", "upkeep", result.FoodUsed); if (game.Statistics != null) game.Statistics.CompletedRounds++;
  Statistics.Observe(game);
  // On defeat the round is not advanced and the phase stays Upkeep.
  if (CheckDefeat(game)) return result;
  // Unbought caravan cards go to the loot discard, and per-round crisis and completion state is
  // cleared before the next main player's turn opens in the Caravan phase.
  game.LootDiscardPile.AddRange(game.Caravan);
  game.Caravan.Clear(); game.CurrentCrisisCards.Clear(); game.CrisisProgress = new(); game.CompletedCaravanPlayers.Clear(); game.CompletedAssignmentPlayers.Clear();
  game.AdvanceMainPlayer(); game.Turn++; game.CurrentPhase = GamePhase.Caravan; PrepareCaravan(game); Statistics.Observe(game);
  return result;
 }

 /// <summary>
 /// Rounds 1 to 5 use tier 1, 6 to 10 tier 2, and later rounds tier 3; round 0 or lower also maps
 /// to tier 1.
 /// </summary>
 public static int TierForRound(int round) => round <= 5 ? 1 : round <= 10 ? 2 : 3;
 public static void InitializeCrisisDecks(Game game, IEnumerable<Crisis> catalog, Random? random = null) {
  random ??= new Random();
  // Each crisis is added Quantity times as the same instance, grouped into one deck per tier.
  game.CrisisTierDecks = catalog.GroupBy(c => c.Tier).ToDictionary(g => g.Key, g => g.SelectMany(c => Enumerable.Range(0, c.Quantity).Select(_ => c)).ToList());
  foreach (var deck in game.CrisisTierDecks.Values) Shuffle(deck, random);
  // Discard piles always exist for tiers 1 to 3, whatever tiers the catalog holds.
  game.CrisisTierDiscards = Enumerable.Range(1, 3).ToDictionary(t => t, _ => new List<Crisis>());
 }
 public static Crisis DrawCrisis(Game game, Random? random = null) {
  RequireV2(game);
  var tier = TierForRound(game.Turn); game.ActiveCrisisTier = tier;
  var deck = game.CrisisTierDecks[tier]; var discard = game.CrisisTierDiscards[tier];
  // An empty deck is refilled from that tier's discard and reshuffled; if both are empty the draw
  // throws.
  if (deck.Count == 0) { deck.AddRange(discard); discard.Clear(); Shuffle(deck, random ?? new Random()); }
  if (deck.Count == 0) throw new InvalidOperationException("Active Crisis tier has no cards.");
  var card = deck[0]; deck.RemoveAt(0); return card;
 }
 /// <summary>
 /// Fisher–Yates shuffle: each position from the end swaps with a random index at or below it.
 /// </summary>
 public static void Shuffle<T>(List<T> cards, Random random) { for (var i=cards.Count-1;i>0;i--){var j=random.Next(i+1);(cards[i],cards[j])=(cards[j],cards[i]);} }
 /// <summary>
 /// Only attacks can be averted, when Defense is at least AttackStrength. Otherwise losses are
 /// capped by what the player holds, and the loot to discard is the hand's overflow over
 /// LootStorage; 7 cards with storage 5 means 2 discards.
 /// </summary>
 public static CrisisEffectPreview PreviewCrisis(PlayerState player, Crisis crisis){var averted=crisis.AttackStrength>0&&player.Defense>=crisis.AttackStrength;return new(){WasAverted=averted,HandCountBefore=player.LootCards.Count,StorageBefore=player.LootStorage,FoodLost=averted?0:Math.Min(player.Food,crisis.FoodLoss),TeamsLost=averted?0:Math.Min(player.TotalTeamTokens,crisis.TeamTokenLoss),LootToDiscard=averted||!crisis.HasLootCardLoss?0:Math.Max(0,player.LootCards.Count-player.LootStorage),ChooseBuilding=!averted&&crisis.LoseBuilding&&player.Buildings.Any(b=>b.IsConstructed)};}
 /// <summary>
 /// Teams lost come out of the exhausted pool first: with 2 exhausted and 3 lost, exhaustion drops
 /// to 0. Stages with nothing to do are marked resolved at once, and a defeat closes every later
 /// stage and records the crisis.
 /// </summary>
 public static CrisisEffectPreview BeginCrisis(Game game, PlayerState player, Crisis crisis){ RequireV2(game); if(game.CrisisProgress.BaseEffectsApplied)return game.CrisisProgress.Preview;Reconcile(player);var p=PreviewCrisis(player,crisis);player.Food-=p.FoodLost;game.Statistics?.Add("food","crisis",p.FoodLost);game.Statistics?.Add("teams.lost",crisis.AttackStrength>0?"attack":"crisis",p.TeamsLost);player.TotalTeamTokens-=p.TeamsLost;player.ExhaustedTeamTokens=Math.Max(0,player.ExhaustedTeamTokens-p.TeamsLost);Reconcile(player);game.CrisisProgress=new(){BaseEffectsApplied=true,Preview=p,StatisticsHadLoss=p.FoodLost>0||p.TeamsLost>0,LootResolved=p.LootToDiscard==0,BuildingResolved=!p.ChooseBuilding};if(CheckDefeat(game)){game.CrisisProgress.LootResolved=game.CrisisProgress.BuildingResolved=true;Statistics.RecordCrisis(game);}return p;}
 /// <summary>
 /// The selection must match the overflow count exactly; fewer or more cards throw.
 /// </summary>
 public static void DiscardCrisisLoot(Game game, PlayerState player, IEnumerable<string> selectedIds){ if(!game.CrisisProgress.BaseEffectsApplied)throw new InvalidOperationException("Resolve Food and Teams first.");if(game.CrisisProgress.LootResolved)return;var cards=OwnedCards(player,selectedIds);if(cards.Count!=game.CrisisProgress.Preview.LootToDiscard)throw new InvalidOperationException("Select all overflow cards.");foreach(var c in cards){player.LootCards.Remove(c);game.LootDiscardPile.Add(c);}game.CrisisProgress.StatisticsHadLoss|=cards.Count>0;Statistics.Cards(game,"loot.crisis",cards);game.CrisisProgress.LootResolved=true;if(CheckDefeat(game)){game.CrisisProgress.BuildingResolved=true;Statistics.RecordCrisis(game);} }
 /// <summary>
 /// Runs only after the loot stage and can remove only a constructed building the player owns.
 /// </summary>
 public static void LoseCrisisBuilding(Game game, PlayerState player, Building building){ if(!game.CrisisProgress.BaseEffectsApplied||!game.CrisisProgress.LootResolved)throw new InvalidOperationException("Resolve Food, Teams and Loot before Building Loss.");if(game.CrisisProgress.BuildingResolved)return;if(!building.IsConstructed||!player.Buildings.Contains(building))throw new InvalidOperationException("Choose an owned constructed building.");player.Buildings.Remove(building);Reconcile(player);game.CrisisProgress.StatisticsHadLoss=true;game.Statistics?.Add("buildings.lost",building.Id,1);Statistics.Observe(game);game.CrisisProgress.BuildingResolved=true; }
 /// <summary>
 /// Victory is granted only when the defeat check fails and the main player has reached
 /// WINNING_POINTS; each current crisis card then returns to the discard of its own tier.
 /// </summary>
 public static void CompleteCrisis(Game game){ if(game.CrisisProgress.Completed)return;if(!game.CrisisProgress.BaseEffectsApplied||!game.CrisisProgress.LootResolved||!game.CrisisProgress.BuildingResolved)throw new InvalidOperationException("Crisis choices are incomplete.");var main=game.GetPlayerState(game.MainPlayerId);if(!CheckDefeat(game)&&game.Outcome==GameOutcome.None&&main.Points>=GameConstants.WINNING_POINTS)game.Outcome=GameOutcome.Victory;foreach(var c in game.CurrentCrisisCards.Values)game.CrisisTierDiscards[c.Tier].Add(c);Statistics.RecordCrisis(game);game.CrisisProgress.Completed=true;Statistics.Observe(game); }

 /// <summary>
 /// Fails without changes when the building is the source of a pending upgrade, when too few teams
 /// are available, or when the count would exceed the building's requirement.
 /// </summary>
 public static bool TryAssign(PlayerState player, Building building, int count){Reconcile(player);if(count<=0||!player.Buildings.Contains(building)||player.AvailableTeamTokens<count||building.AssignedTeamTokens+count>building.RequiredTeamTokens||player.Buildings.Any(b=>b.PendingUpgradeSourceId==building.Id))return false;building.AssignedTeamTokens+=count;return true;}
 /// <summary>
 /// The recipe is a multiset of card Ids: a recipe of [wood, wood, stone] needs two wood cards and
 /// one stone card in the hand.
 /// </summary>
 public static bool HasRecipe(PlayerState player, Building building){var c=player.LootCards.GroupBy(x=>x.Id).ToDictionary(g=>g.Key,g=>g.Count());return building.RequiredLootCards.GroupBy(x=>x).All(g=>c.GetValueOrDefault(g.Key)>=g.Count());}
 public static bool HasUpgradeOf(PlayerState player, string id, IEnumerable<Building> catalog){
  var definitions=catalog.ToDictionary(building=>building.Id);
  // Follows UpgradeSources links through the catalog, direct or indirect, back to id; visited
  // stops cycles and repeated visits.
  bool Reaches(string candidate,HashSet<string> visited){if(!visited.Add(candidate)||!definitions.TryGetValue(candidate,out var building))return false;return building.UpgradeSources.Any(source=>source==id||Reaches(source,visited));}
  // True when the player already has, or is building, anything that upgrades from id.
  return player.Buildings.Any(building=>(building.IsConstructed||building.IsUnderConstruction)&&Reaches(building.Id,new HashSet<string>()));
 }
 /// <summary>
 /// Upgrades must use their source's slot and take over its assigned teams, while new buildings
 /// need an empty slot. Loot must cover this recipe together with all projects already under
 /// construction, but no card is removed until completion. The project starts staffed with
 /// BuildSlots teams.
 /// </summary>
 public static bool ReserveConstruction(PlayerState player,Building project,int slot,Building? source=null,IEnumerable<Building>? catalog=null){Reconcile(player);if(slot<0||slot>=GameConstants.SETTLEMENT_SLOTS||project.BuildSlots<=0||player.Buildings.Any(b=>b.Id==project.Id)||catalog!=null&&HasUpgradeOf(player,project.Id,catalog)||!HasRecipe(player,project)||project.UpgradeSources.Count>0&&(source==null||!source.IsConstructed||!player.Buildings.Contains(source)||!project.UpgradeSources.Contains(source.Id))||project.UpgradeSources.Count==0&&source!=null)return false;if(source!=null&&(source.SettlementSlotIndex!=slot||player.Buildings.Any(b=>b.PendingUpgradeSourceId==source.Id)))return false;if(source==null&&player.Buildings.Any(b=>b.SettlementSlotIndex==slot))return false;if(player.AvailableTeamTokens+(source?.AssignedTeamTokens??0)<project.BuildSlots)return false;if(player.Buildings.Where(b=>b.IsUnderConstruction).SelectMany(b=>b.RequiredLootCards).Concat(project.RequiredLootCards).GroupBy(x=>x).Any(g=>player.LootCards.Count(c=>c.Id==g.Key)<g.Count()))return false;if(source!=null)source.AssignedTeamTokens=0;project.PendingUpgradeSourceId=source?.Id;project.IsConstructed=false;project.IsUnderConstruction=true;project.SettlementSlotIndex=slot;project.AssignedTeamTokens=project.BuildSlots;player.Buildings.Add(project);return true;}
 /// <summary>
 /// A project that fails any check at completion is removed, which cancels the reservation. Recipe
 /// cards are discarded by first matching Id, an upgrade's source is removed, and ConstructedRound
 /// keeps the new building from producing this round.
 /// </summary>
 public static bool CompleteConstruction(Game game,PlayerState player,Building project){Reconcile(player);var source=project.PendingUpgradeSourceId==null?null:player.Buildings.FirstOrDefault(b=>b.Id==project.PendingUpgradeSourceId&&b.IsConstructed);if(!project.IsUnderConstruction||!player.Buildings.Contains(project))return false;if(!project.IsFullyAssigned||!HasRecipe(player,project)||project.UpgradeSources.Count>0&&(source==null||!project.UpgradeSources.Contains(source.Id)||source.SettlementSlotIndex!=project.SettlementSlotIndex)){player.Buildings.Remove(project);return false;}foreach(var id in project.RequiredLootCards){var card=player.LootCards.First(c=>c.Id==id);player.LootCards.Remove(card);game.LootDiscardPile.Add(card);}game.Statistics?.Add(source==null?"buildings.built":"buildings.upgraded",project.Id,1);if(source != null)player.Buildings.Remove(source);project.IsConstructed=true;project.ConstructedRound=game.Turn;project.IsUnderConstruction=false;project.AssignedTeamTokens=0;project.PendingUpgradeSourceId=null;Statistics.Observe(game);return true;}
 public static bool Trade(Game game, PlayerState player, IEnumerable<string> offeredIds, IEnumerable<string> requestedIds){
  RequireV2(game);
  if(game.CurrentPhase!=GamePhase.Caravan||game.GetPlayerState(player.Player.Id)!=player||game.CompletedCaravanPlayers.Contains(player.Player.Id))return false;
  // Each player gets one trade per caravan phase, which needs at least one offered card and unique
  // requested ids.
  var offered=OwnedCards(player,offeredIds);var ids=requestedIds.ToList();if(offered.Count==0||ids.Count==0||ids.Distinct().Count()!=ids.Count)return false;
  var requested=ids.Select(id=>game.Caravan.SingleOrDefault(c=>c.InstanceId==id)).ToList();
  // The offer must be worth at least the request, so offering 5 for 3 succeeds and the surplus is
  // not returned.
  if(requested.Any(c=>c==null)||offered.Sum(c=>c.Value)<requested.Sum(c=>c!.Value))return false;
  foreach(var c in requested!){game.Caravan.Remove(c);player.LootCards.Add(c);}
  foreach(var c in offered){player.LootCards.Remove(c);game.Caravan.Add(c);}
  Statistics.Cards(game,"loot.trade",offered); Statistics.Cards(game,"loot.received",requested);
  game.CompletedCaravanPlayers.Add(player.Player.Id);
  return true;
 }
 /// <summary>
 /// Buildings under construction or acting as a pending upgrade source cannot be razed; statistics
 /// are recorded only when a game is given and the removal succeeded.
 /// </summary>
 public static bool Raze(PlayerState player,Building building, Game? game=null){if(!building.IsConstructed||player.Buildings.Any(b=>b.PendingUpgradeSourceId==building.Id))return false;bool removed=player.Buildings.Remove(building);if(removed&&game!=null){game.Statistics?.Add("buildings.razed",building.Id,1);Statistics.Observe(game);}return removed;}

 /// <summary>
 /// Runs at most once per turn; LootCardCollection fills the caravan from the loot deck and discard
 /// using CARAVAN_LOOT_CARDS.
 /// </summary>
 public static void PrepareCaravan(Game game){ RequireV2(game); if(game.CurrentPhase!=GamePhase.Caravan||game.Outcome!=GameOutcome.None)throw new InvalidOperationException("Trade phase unavailable."); if(game.CaravanPreparedRound==game.Turn)return; new LootCardCollection().FillUniqueCaravan(game.Caravan,game.LootDeck,game.LootDiscardPile,GameConstants.CARAVAN_LOOT_CARDS); game.CaravanPreparedRound=game.Turn; }
 /// <summary>
 /// A building produces only when its owner has teams and it is constructed, not built this turn
 /// and fully staffed. Team gains are capped at MAX_TEAM_TOKENS, so a total of 9 with a cap of 10
 /// and a bonus of 2 gains 1. Result rows are kept only for buildings that gained something.
 /// </summary>
 public static List<ResourcePhaseUpdateItem> ProduceResources(Game game){ RequireV2(game);if(game.ResourceResolvedRound==game.Turn)return game.ResourceResults;if(game.CurrentPhase!=GamePhase.GetResources||game.Outcome!=GameOutcome.None)throw new InvalidOperationException("Resources phase unavailable.");foreach(var p in game.PlayerStates)Reconcile(p);var loot=new LootCardCollection();var results=new List<ResourcePhaseUpdateItem>();foreach(var player in game.PlayerStates)foreach(var building in player.Buildings){if(player.TotalTeamTokens<=0||!building.IsConstructed||building.ConstructedRound==game.Turn||!building.IsFullyAssigned)continue;player.Food+=building.FoodBonus;var cards=loot.DrawCardsWithRecycle(game.LootDeck,game.LootDiscardPile,building.LootBonus);player.LootCards.AddRange(cards);var granted=Math.Min(building.TeamBonus,GameConstants.MAX_TEAM_TOKENS-player.TotalTeamTokens);player.TotalTeamTokens+=granted;game.Statistics?.Add("food","produced",building.FoodBonus);game.Statistics?.Add("teams.received","production",granted);Statistics.Cards(game,"loot.received",cards);var gains=new List<ResourcePhaseGainItem>();if(building.FoodBonus>0)gains.Add(new(){ResourceIconSource="icon_food.png",Quantity=building.FoodBonus});if(cards.Count>0)gains.Add(new(){ResourceIconSource="icon_loot.png",Quantity=cards.Count});if(granted>0)gains.Add(new(){ResourceIconSource="icon_teams.png",Quantity=granted});if(gains.Count>0)results.Add(new(){PlayerId=player.Player.Id,BuildingImageSource=building.ImageFileName,BuildingName=building.Name,ResourceGains=gains});}Statistics.Observe(game);game.ResourceResolvedRound=game.Turn;game.ResourceResults=results;return results; }
}
