/*
 * Drives one-player games end to end through the game service, the save codec, the statistics
 * store and the balance rules. GameTestBase gives each test its own temporary user folder: its
 * constructor points StandIn.UserDirectory there and Dispose deletes it, so saves and statistics
 * written during a test land in that folder. Its helpers start a game, take catalogue buildings
 * into chosen slots, look up crisis cards and deal fresh loot cards. The tests set CurrentPhase
 * themselves and call the rule steps in a round's order: trade, assignments and reservations,
 * construction, resources, crisis, then upkeep. Building a second GameService reads state back
 * from disk, which checks what was persisted.
 */
using loot.Models;
using loot.Rules;
using loot.Services;

// Godot.StandIn.UserDirectory is static, so tests that save must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LootEmpire.Tests;

/// <summary>Points user:// at a fresh temporary folder for each test and deletes it afterwards.</summary>
public abstract class GameTestBase : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so each test gets a new folder
    /// here and Dispose removes it afterwards.
    /// </summary>
    protected readonly string UserDir = Directory.CreateTempSubdirectory("loot-tests-").FullName;
    protected readonly DataLoaderService Data = new();

    protected GameTestBase() => Godot.StandIn.UserDirectory = UserDir;
    /// <summary>
    /// Deletes recursively, taking the save file and the statistics store the test wrote with it.
    /// </summary>
    public void Dispose() => Directory.Delete(UserDir, true);

    /// <summary>
    /// The tests read and overwrite this file directly, to inspect saves or to plant old ones.
    /// </summary>
    protected string SavePath => Path.Combine(UserDir, "saved-games.json");
    /// <summary>
    /// Each call gives a service with no state in memory over the same data loader, so whatever it
    /// reports must come from the files in UserDir.
    /// </summary>
    protected GameService NewService() => new(Data, new CaravanService());

    protected async Task<(GameService Service, GameState Game, PlayerState Player)> StartAsync()
    {
        var service = NewService();
        var game = await service.StartNewGameAsync([new Player { Id = "p1", Name = "Ada" }]);
        // Single fails the test unless the new game holds exactly one player state.
        return (service, game, game.PlayerStates.Single());
    }

    protected async Task<Building> BuildingAsync(string id, bool constructed = false, int? slot = null)
    {
        var building = (await Data.LoadBuildingsAsync()).GetBuildingById(id)!.Clone();
        building.IsConstructed = constructed;
        building.SettlementSlotIndex = slot;
        return building;
    }

    protected async Task<List<Building>> CatalogAsync() => (await Data.LoadBuildingsAsync()).GetAllBuildings();

    /// <summary>
    /// Single fails if the id is missing from the crisis deck data or appears more than once.
    /// </summary>
    protected async Task<Crisis> CrisisAsync(string id) => (await Data.LoadCrisisCardsAsync()).Single(c => c.Id == id);

    /// <summary>Fresh physical cards of the catalogue definitions, as the deck deals them.</summary>
    protected async Task<List<LootCard>> CardsAsync(params string[] ids)
    {
        var all = await Data.LoadLootCardsAsync();
        // Each id maps to its definition, so a repeated id, such as wood twice, gives two separate
        // cards, each with Quantity 1.
        return ids.Select(id => all.Single(c => c.Id == id))
            .Select(c => new LootCard { Id = c.Id, Name = c.Name, Value = c.Value, Description = c.Description, Rarity = c.Rarity, Quantity = 1 })
            .ToList();
    }

    /// <summary>Adds constructed catalogue buildings worth exactly 10 points in free slots.</summary>
    protected async Task AddTenPointsAsync(PlayerState player)
    {
        // Slots 5 to 7 lie beyond the starting slots 0 to 2 and slot 3, which other tests fill.
        player.Buildings.Add(await BuildingAsync("cathedral", true, 5));
        player.Buildings.Add(await BuildingAsync("observatory", true, 6));
        player.Buildings.Add(await BuildingAsync("academy", true, 7));
        // The starting three buildings must then give no points, so any catalogue change to these
        // values fails here first.
        Assert.Equal(10, player.Points);
    }
}

public class GameFlowTests : GameTestBase
{
    [Fact]
    public async Task NewGameDealsTheStartingSettlementAndSavesIt()
    {
        var (service, game, player) = await StartAsync();

        Assert.Equal((5, 4, 3, 0), (player.Food, player.LootCards.Count, player.TotalTeamTokens, player.ExhaustedTeamTokens));
        Assert.Equal(["farmplot", "camp", "shack"], player.Buildings.Select(b => b.Id));
        Assert.Equal([0, 1, 2], player.Buildings.Select(b => b.SettlementSlotIndex!.Value));
        Assert.All(player.Buildings, b => Assert.True(b.IsConstructed));
        // Counts distinct ids: the five caravan cards have five different definitions.
        Assert.Equal(5, game.Caravan.Select(c => c.Id).Distinct().Count());
        Assert.Equal((GamePhase.Caravan, 1, 2, 2), (game.CurrentPhase, game.Turn, game.BalanceVersion, game.SchemaVersion));
        Assert.Equal("p1", game.MainPlayerId);
        // Hands and caravan come out of the one shuffled deck of 122 cards.
        Assert.Equal(122 - 4 - 5, game.LootDeck.Count);
        Assert.Equal(10, game.CrisisTierDecks[1].Count);

        // The file holds this game alone, and the out count of legacy saves is 0.
        var saved = SaveCodec.Read(File.ReadAllText(SavePath), out var legacy);
        Assert.Equal((0, game.GameId), (legacy, Assert.Single(saved).GameId));
        // Starting a game records one start in the statistics store.
        Assert.Equal(1, service.Statistics.ReadSummary().Started);
    }

    [Fact]
    public async Task ContinueReadsTheSaveBackAndDropsLegacySaves()
    {
        var (_, game, player) = await StartAsync();

        // A fresh service, so every value checked below was read from the save file.
        var service = NewService();
        var id = await service.GetLastGameIdAsync();
        Assert.Equal(game.GameId, id);
        var loaded = (await service.GetGameStateAsync(id!))!;
        var loadedPlayer = loaded.PlayerStates.Single();
        // Matching InstanceIds show each physical card keeps its identity through a save and load.
        Assert.Equal(player.LootCards.Select(c => c.InstanceId), loadedPlayer.LootCards.Select(c => c.InstanceId));
        Assert.Equal(game.Caravan.Select(c => c.InstanceId), loaded.Caravan.Select(c => c.InstanceId));
        Assert.Equal(["farmplot", "camp", "shack"], loadedPlayer.Buildings.Select(b => b.Id));
        Assert.Equal((5, 3, GamePhase.Caravan), (loadedPlayer.Food, loadedPlayer.TotalTeamTokens, loaded.CurrentPhase));
        Assert.Equal((game.LootDeck.Count, 10), (loaded.LootDeck.Count, loaded.CrisisTierDecks[2].Count));

        // Plants a save with BalanceVersion 1 and SchemaVersion 1 beside the current game, which
        // the first test shows is at 2 and 2.
        File.WriteAllText(SavePath, SaveCodec.Write([loaded, new GameState { GameId = "legacy", BalanceVersion = 1, SchemaVersion = 1 }]));
        service = NewService();
        Assert.Null(await service.GetGameStateAsync("legacy"));
        Assert.NotNull(await service.GetGameStateAsync(game.GameId));
        // By the time both lookups have run, the file has been rewritten without the legacy entry.
        var rewritten = SaveCodec.Read(File.ReadAllText(SavePath), out var legacy);
        Assert.Equal((0, game.GameId), (legacy, Assert.Single(rewritten).GameId));
    }

    [Fact]
    public async Task OneRoundRunsFromTradeToTheNextRound()
    {
        var (service, game, player) = await StartAsync();
        // Replaces the dealt hand with six known cards, so the recipe payments below can be
        // counted.
        player.LootCards = await CardsAsync("gears", "wood", "stone", "scrap", "tools", "rope");
        var (farm, camp) = (player.Buildings[0], player.Buildings[1]);

        // Trade: gears (3) covers any caravan card.
        var offered = player.LootCards[0];
        var wanted = game.Caravan[0];
        // The trade is by instance id: the offered card moves into the caravan, which stays at
        // five cards.
        Assert.True(BalanceRules.Trade(game, player, [offered.InstanceId], [wanted.InstanceId]));
        Assert.Contains(wanted, player.LootCards);
        Assert.DoesNotContain(offered, player.LootCards);
        Assert.Contains(offered, game.Caravan);
        Assert.Equal(5, game.Caravan.Count);

        // Assignments and reservations: a hut in a free slot, a salvage yard replacing the camp.
        game.CurrentPhase = GamePhase.Assignments;
        // One team each on farm and camp; of the three teams, one stays free, and the hut takes
        // it.
        Assert.True(BalanceRules.TryAssign(player, farm, 1));
        Assert.True(BalanceRules.TryAssign(player, camp, 1));
        var hut = await BuildingAsync("hut");
        var yard = await BuildingAsync("salvageyard");
        // The hut goes into slot 3; null names no building to replace.
        Assert.True(BalanceRules.ReserveConstruction(player, hut, 3, null, await CatalogAsync()));
        // No team is free now: the yard is staffed by the camp's freed team.
        Assert.True(BalanceRules.ReserveConstruction(player, yard, 1, camp, await CatalogAsync()));
        Assert.Equal((0, 1, 0), (camp.AssignedTeamTokens, yard.AssignedTeamTokens, player.AvailableTeamTokens));
        // Razing is refused for the camp at this point, once it has become the yard's source.
        Assert.False(BalanceRules.Raze(player, camp, game));

        // Construction pays the recipes and the upgrade replaces its source in slot 1.
        game.CurrentPhase = GamePhase.Construction;
        // The recipes take wood, stone, scrap, tools and rope from the hand: of the six cards,
        // only the one traded in remains, and five go to the discard pile.
        Assert.True(BalanceRules.CompleteConstruction(game, player, hut));
        Assert.True(BalanceRules.CompleteConstruction(game, player, yard));
        Assert.Equal(["farmplot", "salvageyard", "shack", "hut"], player.Buildings.OrderBy(b => b.SettlementSlotIndex).Select(b => b.Id));
        Assert.True(yard.IsConstructed && !yard.IsUnderConstruction && yard.ConstructedRound == 1);
        Assert.Equal(wanted.Id, Assert.Single(player.LootCards).Id);
        Assert.Equal(5, game.LootDiscardPile.Count);
        // 2 here and 1 once the hut is razed below, so the hut and the yard give one point each.
        Assert.Equal(2, player.Points);
        Assert.Equal((1, 1), (game.Statistics.Count("buildings.built", "hut"), game.Statistics.Count("buildings.upgraded", "salvageyard")));

        Assert.True(BalanceRules.Raze(player, hut, game));
        Assert.Equal((1, 1), (player.Points, game.Statistics.Count("buildings.razed", "hut")));

        // Resources: the staffed farm feeds 3; the new yard has no team yet.
        game.CurrentPhase = GamePhase.GetResources;
        var gains = BalanceRules.ProduceResources(game);
        Assert.Equal("Farm Plot", Assert.Single(gains).BuildingName);
        // Food 5 + 3 = 8; the hand stays at the one traded card, so production gave no loot.
        Assert.Equal((8, 1), (player.Food, player.LootCards.Count));

        // Crisis: the shack's defence of 1 meets the raiders' attack of 1.
        game.CurrentPhase = GamePhase.Crisis;
        var crisis = await CrisisAsync("t1-raider-ambush");
        game.CurrentCrisisCards[game.MainPlayerId] = crisis;
        Assert.True(BalanceRules.BeginCrisis(game, player, crisis).WasAverted);
        BalanceRules.CompleteCrisis(game);
        // An averted crisis takes no food and no teams.
        Assert.Equal((8, 3, GameOutcome.None), (player.Food, player.TotalTeamTokens, game.Outcome));
        Assert.Contains(crisis, game.CrisisTierDiscards[1]);
        Assert.Equal(1, game.Statistics.Count("crises.averted", crisis.Id));

        // Upkeep feeds the three teams and opens round 2 with a fresh caravan.
        game.CurrentPhase = GamePhase.Upkeep;
        var oldCaravan = game.Caravan.ToList();
        var upkeep = BalanceRules.ResolveUpkeep(game, [], 1);
        // Three teams eat one food each: 8 − 3 = 5, and no team is exhausted.
        Assert.Equal((3, 0, 5), (upkeep.FoodUsed, upkeep.Exhausted, player.Food));
        Assert.Equal((2, GamePhase.Caravan, 1), (game.Turn, game.CurrentPhase, game.Statistics.CompletedRounds));
        Assert.All(oldCaravan, c => Assert.Contains(c, game.LootDiscardPile));
        Assert.Equal(5, game.Caravan.Select(c => c.Id).Distinct().Count());
        // The old caravan went to the discard pile, and five fresh cards, all different, were
        // drawn.
        Assert.DoesNotContain(game.Caravan, oldCaravan.Contains);
        Assert.Empty(game.CurrentCrisisCards);
        Assert.Empty(game.CompletedCaravanPlayers);
        Assert.False(game.CrisisProgress.BaseEffectsApplied);
        // Teams come off every building when the new round opens.
        Assert.All(player.Buildings, b => Assert.Equal(0, b.AssignedTeamTokens));
        // A retried upkeep for the same round returns the stored result and charges nothing.
        Assert.Same(upkeep, BalanceRules.ResolveUpkeep(game, [], 1));
        Assert.Equal(5, player.Food);

        await service.UpdateGameStateAsync(game);
        var reloaded = (await NewService().GetGameStateAsync(game.GameId))!;
        // The reload keeps round 2 and the yard's single point.
        Assert.Equal((2, GamePhase.Caravan, 1), (reloaded.Turn, reloaded.CurrentPhase, reloaded.PlayerStates.Single().Points));
    }

    [Fact]
    public async Task CrisisWithLossesTakesFoodTeamsLootAndABuilding()
    {
        var (_, game, player) = await StartAsync();
        var (camp, shack) = (player.Buildings[1], player.Buildings[2]);
        var windmill = await BuildingAsync("windmill", true, 3);
        player.Buildings.Add(windmill);
        Assert.True(BalanceRules.TryAssign(player, camp, 1));
        Assert.True(BalanceRules.TryAssign(player, windmill, 1));
        // Camp and windmill hold one team each, and the third team is exhausted, so no team is
        // idle.
        player.ExhaustedTeamTokens = 1;
        player.LootCards = await CardsAsync("wood", "wood", "stone", "stone", "rope", "glass");
        game.CurrentPhase = GamePhase.Crisis;
        // The raiders' food and loot losses, with team and building losses added to the same card.
        var crisis = await CrisisAsync("t3-raider-ambush");
        crisis.TeamTokenLoss = 2;
        crisis.LoseBuilding = true;
        game.CurrentCrisisCards[game.MainPlayerId] = crisis;

        var effect = BalanceRules.BeginCrisis(game, player, crisis);
        // Food 5 − 2 = 3. Teams 3 − 2 = 1: the exhausted team goes first, then the camp's, so the
        // windmill keeps the last one.
        Assert.Equal((false, 2, 2, 2, true), (effect.WasAverted, effect.FoodLost, effect.TeamsLost, effect.LootToDiscard, effect.ChooseBuilding));
        // Lost teams come off the exhausted one first; food buildings keep the last team before
        // lower slots do.
        Assert.Equal((3, 1, 0), (player.Food, player.TotalTeamTokens, player.ExhaustedTeamTokens));
        Assert.Equal((1, 0), (windmill.AssignedTeamTokens, camp.AssignedTeamTokens));
        // A repeated BeginCrisis returns the stored effect and takes no more food.
        Assert.Same(effect, BalanceRules.BeginCrisis(game, player, crisis));
        Assert.Equal(3, player.Food);

        // Until the loot discard is resolved, the building loss and the crisis completion both
        // throw.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.LoseCrisisBuilding(game, player, shack));
        Assert.Throws<InvalidOperationException>(() => BalanceRules.CompleteCrisis(game));
        // Discarding one card when two are owed throws and leaves the hand unchanged.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.DiscardCrisisLoot(game, player, [player.LootCards[0].InstanceId]));
        var discarded = player.LootCards.Take(2).ToList();
        BalanceRules.DiscardCrisisLoot(game, player, discarded.Select(c => c.InstanceId));
        // 6 − 2 = 4 cards remain.
        Assert.Equal(4, player.LootCards.Count);
        Assert.All(discarded, c => Assert.Contains(c, game.LootDiscardPile));

        // A building the player does not hold cannot be the lost one.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.LoseCrisisBuilding(game, player, new Building { Id = "hut", IsConstructed = true }));
        BalanceRules.LoseCrisisBuilding(game, player, shack);
        Assert.Equal(["farmplot", "camp", "windmill"], player.Buildings.Select(b => b.Id));
        BalanceRules.CompleteCrisis(game);
        Assert.Equal(GameOutcome.None, game.Outcome);
        Assert.Contains(crisis, game.CrisisTierDiscards[3]);
        // teams.lost counts each of the two lost teams under "attack".
        Assert.Equal((1, 2, 1), (game.Statistics.Count("crises.loss", crisis.Id), game.Statistics.Count("teams.lost", "attack"), game.Statistics.Count("buildings.lost", "shack")));
    }

    [Fact]
    public async Task TenPointsWinOnceTheCrisisIsOver()
    {
        var (service, game, player) = await StartAsync();
        await AddTenPointsAsync(player);
        game.CurrentPhase = GamePhase.Crisis;
        var crisis = await CrisisAsync("t1-severe-storm");
        game.CurrentCrisisCards[game.MainPlayerId] = crisis;

        // Victory is not declared at BeginCrisis; only CompleteCrisis ends the game with a win.
        BalanceRules.BeginCrisis(game, player, crisis);
        Assert.Equal(GameOutcome.None, game.Outcome);
        BalanceRules.CompleteCrisis(game);
        Assert.Equal(GameOutcome.Victory, game.Outcome);
        Assert.True(game.HasWinner());
        Assert.Same(player, Assert.Single(game.GetWinners()));
        Assert.NotNull(game.Statistics.EndedUtc);
        game.CurrentPhase = GamePhase.Caravan;
        // A finished game refuses to prepare a caravan for a further round.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.PrepareCaravan(game));

        await service.UpdateGameStateAsync(game);
        var summary = NewService().Statistics.ReadSummary();
        Assert.Equal((1, 1, 0), (summary.Started, summary.Won, summary.Lost));
        // 0 completed rounds: the game was won inside round 1, before any upkeep ended a round.
        Assert.Equal(0, summary.FastestVictoryCompletedRounds);
    }

    [Fact]
    public async Task LosingTheLastTeamIsDefeatEvenAtTenPoints()
    {
        var (service, game, player) = await StartAsync();
        await AddTenPointsAsync(player);
        // With one team left, this crisis ends the game with FinalTeamLost even at 10 points.
        player.TotalTeamTokens = 1;
        game.CurrentPhase = GamePhase.Crisis;
        var crisis = await CrisisAsync("t3-worker-rebellion");
        game.CurrentCrisisCards[game.MainPlayerId] = crisis;

        BalanceRules.BeginCrisis(game, player, crisis);
        Assert.Equal((GameOutcome.Defeat, DefeatReason.FinalTeamLost), (game.Outcome, game.DefeatReason));
        // Defeat marks the loot and building steps as resolved, so CompleteCrisis goes through
        // without the discard the previous test needed first.
        Assert.True(game.CrisisProgress.LootResolved && game.CrisisProgress.BuildingResolved);
        BalanceRules.CompleteCrisis(game);
        Assert.Equal(GameOutcome.Defeat, game.Outcome);
        Assert.Empty(game.GetWinners());
        Assert.Equal(1, game.Statistics.Count("crises.loss", crisis.Id));

        await service.UpdateGameStateAsync(game);
        Assert.Equal(1, NewService().Statistics.ReadSummary().Lost);
    }

    [Fact]
    public async Task RunningOutOfSuppliesAtUpkeepIsDefeat()
    {
        var (_, game, player) = await StartAsync();
        player.Food = 0;
        player.LootCards.Clear();
        game.CurrentPhase = GamePhase.Upkeep;

        var result = BalanceRules.ResolveUpkeep(game, [], 1);
        // No food and no loot leaves nothing to feed the teams with: all three are exhausted and
        // none works.
        Assert.Equal((3, 0), (result.Exhausted, player.WorkingTeamTokens));
        Assert.Equal((GameOutcome.Defeat, DefeatReason.SuppliesExhausted), (game.Outcome, game.DefeatReason));
        // The lost game stays in its final round.
        Assert.Equal((1, GamePhase.Upkeep, 5), (game.Turn, game.CurrentPhase, game.Caravan.Count));
    }

    [Fact]
    public async Task AbandonedGameIsCountedAndACorruptStoreRecoversFromItsBackup()
    {
        var (_, first, _) = await StartAsync();
        // The program restarts and the player starts over.
        var service = NewService();
        var second = await service.StartNewGameAsync([new Player { Id = "p1", Name = "Ada" }]);
        // Starting the second game drops the first from the save store.
        Assert.Null(await service.GetGameStateAsync(first.GameId));

        var summary = service.Statistics.ReadSummary();
        // The second start marks the earlier unfinished game as abandoned.
        Assert.Equal((2, 1, 0, 0), (summary.Started, summary.Abandoned, summary.Won, summary.Lost));
        // Each start records 5 food and 4 loot cards, so two starts give 10 and 8.
        Assert.Equal(10, summary.Counters["food/starting"]);
        Assert.Equal(8, summary.Counters.Where(c => c.Key.StartsWith("loot.starting/")).Sum(c => c.Value));
        var runs = service.Statistics.ReadRuns();
        Assert.Equal(GameOutcome.Abandoned, runs.Single(r => r.GameId == first.GameId).Outcome);
        Assert.Equal(GameOutcome.None, runs.Single(r => r.GameId == second.GameId).Outcome);

        var path = Path.Combine(UserDir, "statistics.json");
        // Makes the store unreadable, so the next read must fall back to the backup.
        File.WriteAllText(path, "{ not json");
        // The backup is the store as it stood before the last commit: the abandoned game alone.
        var recovered = NewService().Statistics.ReadSummary();
        Assert.Equal((1, 1), (recovered.Started, recovered.Abandoned));
        // The unreadable file is kept aside under a corrupt- name, not deleted.
        Assert.Single(Directory.GetFiles(UserDir, "statistics.json.corrupt-*"));
    }
}
