/*
 * Thin async wrapper that fills, returns and refills a caravan of loot cards and hands trades to
 * the balance rules; every method finishes synchronously and returns an already completed task.
 * Filling is done by LootCardCollection.FillUniqueCaravan up to GameConstants.CARAVAN_LOOT_CARDS,
 * from the deck alone at setup and from the deck plus discard pile on refill.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using loot.Models;

namespace loot.Services;

public class CaravanService
{
    public Task<List<LootCard>> InitializeCaravanAsync(List<LootCard> lootDeck)
    {
        var collection = new LootCardCollection();
        var caravan = new List<LootCard>();
        // A new empty list is passed as the discard pile, so the opening caravan can only draw
        // from the deck.
        collection.FillUniqueCaravan(caravan, lootDeck, [], GameConstants.CARAVAN_LOOT_CARDS);
        return Task.FromResult(caravan);
    }

    public Task<List<LootCard>> GetCaravanAsync(List<LootCard> caravan)
    {
        return Task.FromResult(caravan);
    }

    public Task RefillCaravanAsync(List<LootCard> caravan, List<LootCard> lootDeck, List<LootCard> lootDiscardPile)
    {
        new LootCardCollection().FillUniqueCaravan(caravan, lootDeck, lootDiscardPile, GameConstants.CARAVAN_LOOT_CARDS);
        return Task.CompletedTask;
    }

    public Task<bool> TradeLootCardsAsync(GameState game, List<string> targetIds, List<string> tradedIds, PlayerState player)
    {
        // BalanceRules.Trade takes the player first and the traded ids before the target ids, so
        // the arguments are reordered from this method's parameter list.
        return Task.FromResult(Rules.BalanceRules.Trade(game, player, tradedIds, targetIds));
    }
}
