/*
 * Checks the refusal branches of BalanceRules: trades, construction reservations, upkeep, resource
 * production and crisis draws. Each test starts a game through the shared base, then rewrites the
 * player's hand, buildings, team counts or phase so that one rule is hit. It then asserts both the
 * return value or exception and that the state stayed as it was. Several tests move the phase
 * forward by hand, because each rule checks the current phase before acting.
 */
using loot.Models;
using loot.Rules;

namespace LootEmpire.Tests;

public class RuleBranchTests : GameTestBase
{
    [Fact]
    public async Task TradeIsRefusedWhenTheValueIsShortOrTheRoundIsTraded()
    {
        var (_, game, player) = await StartAsync();
        // The hand is replaced outright, so the three instance ids below are the only cards the
        // player holds.
        player.LootCards = await CardsAsync("wood", "wood", "gears");
        var (wood, wood2, gears) = (player.LootCards[0].InstanceId, player.LootCards[1].InstanceId, player.LootCards[2].InstanceId);
        // Caravan slot 0 becomes a known glass card, so the wanted side of each trade is fixed.
        game.Caravan[0] = (await CardsAsync("glass"))[0];
        var glass = game.Caravan[0].InstanceId;

        Assert.False(BalanceRules.Trade(game, player, [wood], [glass]));
        // The wanted card is one of the player's own, not a caravan card.
        Assert.False(BalanceRules.Trade(game, player, [gears], [wood2]));
        // Offering the same instance twice throws instead of returning false.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.Trade(game, player, [wood, wood], [glass]));
        game.CurrentPhase = GamePhase.Assignments;
        // The same trade is refused outside the caravan phase, and a refused trade does not mark
        // the player as done.
        Assert.False(BalanceRules.Trade(game, player, [gears], [glass]));
        Assert.Empty(game.CompletedCaravanPlayers);

        game.CurrentPhase = GamePhase.Caravan;
        game.CompletedCaravanPlayers.Add(player.Player.Id);
        // A player already listed as done for this caravan round is refused even in the right
        // phase.
        Assert.False(BalanceRules.Trade(game, player, [gears], [glass]));
        // All three cards are still in hand, so no refused or thrown trade moved a card.
        Assert.Equal(3, player.LootCards.Count);
    }

    [Fact]
    public async Task ReserveConstructionRefusesProjectsTheRulesForbid()
    {
        var (_, game, player) = await StartAsync();
        var (farm, camp) = (player.Buildings[0], player.Buildings[1]);
        player.LootCards = await CardsAsync("wood", "stone", "rope", "cloth", "glass", "water", "herbs");
        // This commits one of the three teams to the farm, which leaves the two free teams the
        // later reservations count on.
        Assert.True(BalanceRules.TryAssign(player, farm, 1));
        var catalog = await CatalogAsync();
        async Task<bool> Reserve(string id, int slot, Building? source = null) =>
            BalanceRules.ReserveConstruction(player, await BuildingAsync(id), slot, source, catalog);

        // Slots past the ring and negative slots are both refused rather than thrown.
        Assert.False(await Reserve("hut", 15));
        Assert.False(await Reserve("hut", -1));
        Assert.False(await Reserve("hut", 0));             // slot taken
        Assert.False(await Reserve("garden", 3));          // no grain
        Assert.False(await Reserve("camp", 3));            // already owned
        Assert.False(await Reserve("hut", 0, farm));       // not an upgrade
        Assert.False(await Reserve("greenhouse", 3));      // upgrade without its source
        Assert.False(await Reserve("greenhouse", 1, camp));
        Assert.False(await Reserve("greenhouse", 4, farm)); // not in the source's slot

        // A camp whose upgrade already stands cannot be built again.
        player.Buildings.Remove(camp);
        // The salvage yard stands in slot 1, where the camp stood.
        player.Buildings.Add(await BuildingAsync("salvageyard", true, 1));
        Assert.False(await Reserve("camp", 6));

        // A hut is already reserved in slot 3, staffed by one of the two free teams.
        var hut = await BuildingAsync("hut", false, 3);
        (hut.IsUnderConstruction, hut.AssignedTeamTokens) = (true, 1);
        player.Buildings.Add(hut);
        Assert.False(await Reserve("watchtower", 4));      // its wood is already promised to the hut
        Assert.False(await Reserve("infirmary", 4));       // needs 2 teams, 1 is free
        // Only the hand-built hut is under construction, so none of the refused reservations added
        // a building.
        Assert.Equal(1, player.Buildings.Count(b => b.IsUnderConstruction));

        // A project whose recipe is gone by Construction is dropped, not built.
        player.RemoveLootCard("stone");
        // With the stone gone, the hut's recipe can no longer be paid, so completion returns
        // false.
        Assert.False(BalanceRules.CompleteConstruction(game, player, hut));
        Assert.DoesNotContain(hut, player.Buildings);
        // The wood stays in hand, so a dropped project spends nothing.
        Assert.Contains(player.LootCards, c => c.Id == "wood");
    }

    [Fact]
    public async Task UpkeepShortageExhaustsTheTeamsItCannotFeed()
    {
        var (_, game, player) = await StartAsync();
        player.TotalTeamTokens = 5;
        player.Food = 2;
        player.LootCards = await CardsAsync("wood", "stone", "gears");
        var (wood, stone) = (player.LootCards[0].InstanceId, player.LootCards[1].InstanceId);
        // One of the five teams goes to the farm before upkeep, so not all five are idle.
        Assert.True(BalanceRules.TryAssign(player, player.Buildings[0], 1));

        Assert.Throws<InvalidOperationException>(() => BalanceRules.ResolveUpkeep(game, [], 1)); // still Trade
        game.CurrentPhase = GamePhase.Upkeep;
        // Selecting the same instance twice throws.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.ResolveUpkeep(game, [wood, wood], 1));
        // Selecting a card that sits in the caravan and not in the hand throws.
        Assert.Throws<InvalidOperationException>(() => BalanceRules.ResolveUpkeep(game, [game.Caravan[0].InstanceId], 1));

        var result = BalanceRules.ResolveUpkeep(game, [wood, stone], 1);
        // Five teams against two food leave a shortage of three. The wood and stone are worth two
        // together, so four teams are supplied and one is exhausted.
        Assert.Equal((2, 3, 2, 4, 1), (result.FoodUsed, result.Shortage, result.SelectedLootValue, result.Supplied, result.Exhausted));
        Assert.Equal((0, 1, 4), (player.Food, player.ExhaustedTeamTokens, player.WorkingTeamTokens));
        // Only selected cards are spent, so the gears stay in hand.
        Assert.Equal("gears", Assert.Single(player.LootCards).Id);
        // Upkeep closes the round: the turn moves to 2, and the exhausted team does not end the
        // game.
        Assert.Equal((2, GameOutcome.None), (game.Turn, game.Outcome));
        Assert.Equal(4, player.AvailableTeamTokens);
    }

    [Fact]
    public async Task ResourcesAreProducedOncePerRoundAndTeamsStopAtSeven()
    {
        var (_, game, player) = await StartAsync();
        var house = await BuildingAsync("house", true, 3);
        var hall = await BuildingAsync("meetinghall", true, 4);
        var garden = await BuildingAsync("garden", true, 5);
        // A building constructed in the current round does not produce yet.
        garden.ConstructedRound = 1;
        player.Buildings.AddRange([house, hall, garden]);
        // Six teams leave room for exactly one more under the cap of seven.
        player.TotalTeamTokens = 6;
        // The hall is staffed and the house is not, yet both still produce a team.
        Assert.True(BalanceRules.TryAssign(player, hall, 1));

        Assert.Throws<InvalidOperationException>(() => BalanceRules.ProduceResources(game)); // still Trade
        game.CurrentPhase = GamePhase.GetResources;
        var results = BalanceRules.ProduceResources(game);
        // House and hall each give a team, but only one fits under the cap; the unstaffed farm and
        // camp and the garden built this round give nothing.
        Assert.Equal((7, 5, 4), (player.TotalTeamTokens, player.Food, player.LootCards.Count));
        Assert.Equal("House", Assert.Single(results).BuildingName);
        // Only one team is recorded, so the one lost to the cap is not counted as received.
        Assert.Equal(1, game.Statistics.Count("teams.received", "production"));

        // A second call in the same phase returns the same result list and changes no totals.
        Assert.Same(results, BalanceRules.ProduceResources(game));
        Assert.Equal((7, 5, 4), (player.TotalTeamTokens, player.Food, player.LootCards.Count));
    }

    [Theory]
    [InlineData(5, 1)]
    [InlineData(6, 2)]
    [InlineData(11, 3)]
    public async Task CrisisComesFromTheRoundsTierAndRefillsFromItsDiscards(int round, int tier)
    {
        var (_, game, _) = await StartAsync();
        game.Turn = round;
        // The deck object is kept so that the test can see it being refilled in place.
        var deck = game.CrisisTierDecks[tier];
        game.CrisisTierDiscards[tier].AddRange(deck);
        deck.Clear();

        // The tier comes from the round alone, for example round 6 gives tier 2 and round 11 gives
        // tier 3.
        var drawn = BalanceRules.DrawCrisis(game);
        Assert.Equal((tier, tier), (drawn.Tier, game.ActiveCrisisTier));
        // The empty deck is refilled from the discards before the draw, so nine cards remain after
        // one is taken and the discard pile is left empty.
        Assert.Equal(9, deck.Count);
        Assert.Empty(game.CrisisTierDiscards[tier]);
    }
}
