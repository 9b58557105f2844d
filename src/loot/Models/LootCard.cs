/*
 * Models loot cards and operations on card piles. A LootCardCollection holds the catalog, where
 * each entry's Quantity sets its copy count in a fresh deck. The collection builds shuffled decks,
 * draws from the front of a list, refills an empty deck from its discard pile, and fills a caravan
 * with distinct card ids. All shuffles and random picks of one collection share a single Random.
 * LootCard raises PropertyChanged for its three selection flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace loot.Models
{
    public class LootCard : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Every object gets a new 32-digit hex id, so copies of one catalog card share Id but can
        /// still be told apart.
        /// </summary>
        public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public int Value { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Rarity { get; set; } = "common";
        public int Quantity { get; set; }

        private bool _isSelectedForTrade;
        public bool IsSelectedForTrade
        {
            get => _isSelectedForTrade;
            set { if (_isSelectedForTrade == value) return; _isSelectedForTrade = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelectedForTrade))); }
        }

        private bool _isSelectedForUpkeep;
        public bool IsSelectedForUpkeep
        {
            get => _isSelectedForUpkeep;
            set { if (_isSelectedForUpkeep == value) return; _isSelectedForUpkeep = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelectedForUpkeep))); }
        }

        private bool _isSelectedAsTradeTarget;
        public bool IsSelectedAsTradeTarget
        {
            get => _isSelectedAsTradeTarget;
            set { if (_isSelectedAsTradeTarget == value) return; _isSelectedAsTradeTarget = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelectedAsTradeTarget))); }
        }
    }

    public class LootCardCollection
    {
        private readonly Random _random = new();
        public List<LootCard> AllCards { get; set; } = [];
        public List<LootCard> CreateShuffledDeck()
        {
            // Each catalog card becomes Quantity separate copies, each with Quantity 1 and its own
            // InstanceId. A Quantity of 0 adds none, and a negative one makes Enumerable.Range
            // throw.
            var deck = AllCards.SelectMany(card => Enumerable.Range(0, card.Quantity).Select(_ => new LootCard
            {
                Id = card.Id, Name = card.Name, Value = card.Value, Description = card.Description, Rarity = card.Rarity, Quantity = 1
            })).ToList();
            // Fisher–Yates shuffle: each position, from the end down, swaps with a random index at
            // or below it.
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = _random.Next(i + 1);
                (deck[i], deck[j]) = (deck[j], deck[i]);
            }
            return deck;
        }

        public List<LootCard> DrawCards(List<LootCard> deck, int count)
        {
            // Index 0 is the top of the deck. A count of 0 returns an empty list, and a count
            // above the deck size throws before anything is removed.
            if (count < 0 || count > deck.Count) throw new InvalidOperationException($"Cannot draw {count} cards from a deck containing {deck.Count} cards.");
            var drawn = deck.Take(count).ToList();
            deck.RemoveRange(0, count);
            return drawn;
        }

        public List<LootCard> DrawCardsWithRecycle(List<LootCard> deck, List<LootCard> discardPile, int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            var drawn = new List<LootCard>();
            for (int index = 0; index < count; index++)
            {
                // When the deck runs out, the discard pile moves into it and is shuffled. If both
                // are empty the loop stops and returns fewer than count. Example: with 1 card in
                // the deck, 3 in discard and count 3, it draws one, recycles, draws two and leaves
                // one.
                if (deck.Count == 0) { deck.AddRange(discardPile); discardPile.Clear(); Shuffle(deck); }
                if (deck.Count == 0) break;
                drawn.Add(deck[0]); deck.RemoveAt(0);
            }
            return drawn;
        }

        public void FillUniqueCaravan(List<LootCard> caravan, List<LootCard> deck, List<LootCard> discard, int target)
        {
            var seen = caravan.Select(card => card.Id).ToHashSet();
            while (caravan.Count < target)
            {
                // Takes the first deck card whose Id is not yet in the caravan, and duplicates
                // stay in place. Discards are recycled only if they hold an unseen id. The loop
                // ends when no new id remains, so the caravan can finish below target.
                int index = deck.FindIndex(card => !seen.Contains(card.Id));
                if (index < 0 && discard.Any(card => !seen.Contains(card.Id))) { deck.AddRange(discard); discard.Clear(); Shuffle(deck); index = deck.FindIndex(card => !seen.Contains(card.Id)); }
                if (index < 0) break;
                var card = deck[index]; deck.RemoveAt(index); caravan.Add(card); seen.Add(card.Id);
            }
        }

        private void Shuffle(List<LootCard> deck)
        {
            for (int i = deck.Count - 1; i > 0; i--) { int j = _random.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
        }

        public LootCard? GetCardById(string id) => AllCards.FirstOrDefault(c => c.Id == id);
        public List<LootCard> GetRandomCards(int count, List<string>? excludeIds = null)
        {
            // Picks with replacement, so a card can repeat. The results are catalog objects, not
            // deck copies, and an empty list comes back when the exclusions leave nothing.
            var availableCards = excludeIds?.Any() == true ? AllCards.Where(c => !excludeIds.Contains(c.Id)).ToList() : AllCards;
            if (!availableCards.Any()) return [];
            var selected = new List<LootCard>();
            for (int i = 0; i < count; i++)
            {
                var card = availableCards[_random.Next(availableCards.Count)];
                selected.Add(card);
            }
            return selected;
        }
        public List<LootCard> GetRandomCardsByRarity(int count)
        {
            if (!AllCards.Any()) return [];
            var selected = new List<LootCard>();
            for (int i = 0; i < count; i++)
            {
                // A roll of 0-49 picks common, 50-79 uncommon and 80-99 rare, a 50/30/20 split. If
                // no card has that rarity, the whole catalog is used instead.
                int roll = _random.Next(100);
                string targetRarity;
                if (roll < 50)
                    targetRarity = "common";
                else if (roll < 80)
                    targetRarity = "uncommon";
                else
                    targetRarity = "rare";
                var cardsOfRarity = AllCards.Where(c => c.Rarity == targetRarity).ToList();
                if (!cardsOfRarity.Any())
                    cardsOfRarity = AllCards;
                var card = cardsOfRarity[_random.Next(cardsOfRarity.Count)];
                selected.Add(card);
            }
            return selected;
        }
    }
}
