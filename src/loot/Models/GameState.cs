/*
 * Holds the whole saved state of a run: players and their per-player states, the loot and crisis
 * piles, phase and round markers, and the outcome. Helpers look players up by id and rotate the
 * main player through the Players list. Whether someone has won depends on BalanceVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace loot.Models
{
    public class GameState
    {
        public int SchemaVersion { get; set; } = 1;
        public int BalanceVersion { get; set; } = 1;
        public string GameId { get; set; } = string.Empty;
        public List<Player> Players { get; set; } = [];
        public string MainPlayerId { get; set; } = string.Empty;
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public int Turn { get; set; } = 1;

        public List<LootCard> Caravan { get; set; } = [];
        public List<LootCard> LootDeck { get; set; } = [];
        public List<LootCard> LootDiscardPile { get; set; } = [];
        public int ActiveCrisisTier { get; set; } = 1;
        public Dictionary<int, List<Crisis>> CrisisTierDecks { get; set; } = [];
        public Dictionary<int, List<Crisis>> CrisisTierDiscards { get; set; } = [];
        public CrisisProgress CrisisProgress { get; set; } = new();
        public List<Crisis> CrisisDeck { get; set; } = [];
        public List<Crisis> CrisisDiscardPile { get; set; } = [];
        public List<PlayerState> PlayerStates { get; set; } = [];
        public Dictionary<string, Crisis> CurrentCrisisCards { get; set; } = [];
        public List<ResourcePhaseUpdateItem> ResourceResults { get; set; } = [];
        public loot.Rules.RunStatistics Statistics { get; set; } = null!;
        public UpkeepResult? LastUpkeepResult { get; set; }
        public GameOutcome Outcome { get; set; }
        public DefeatReason DefeatReason { get; set; }
        public bool EndDialogAcknowledged { get; set; }
        public HashSet<string> CompletedCaravanPlayers { get; set; } = [];
        public HashSet<string> CompletedAssignmentPlayers { get; set; } = [];
        public int ResourceResolvedRound { get; set; }
        public int LastRoundBriefingRound { get; set; }
        public int CaravanPreparedRound { get; set; }
        public TutorialProgress Tutorial { get; set; } = new();
        public DateTime LastSavedAt { get; set; }

        public GamePhase CurrentPhase { get; set; }

        public PlayerState? GetPlayerState(string playerId) => PlayerStates.FirstOrDefault(ps => ps.Player.Id == playerId);
        public Player? GetMainPlayer() => Players.FirstOrDefault(p => p.Id == MainPlayerId);
        public int GetMainPlayerIndex() => Players.FindIndex(p => p.Id == MainPlayerId);

        /// <summary>
        /// Moves to the next player in list order and wraps from last to first, so with three
        /// players index 2 goes to 0. If MainPlayerId is not in Players, which includes an empty
        /// list, nothing changes and no modulo by zero happens.
        /// </summary>
        public void AdvanceMainPlayer()
        {
            int currentIndex = GetMainPlayerIndex();
            if (currentIndex >= 0)
            {
                int nextIndex = (currentIndex + 1) % Players.Count;
                MainPlayerId = Players[nextIndex].Id;
            }
        }

        public bool HasWinner()
        {
            // Any balance version other than 2 has a winner as soon as some player's points reach
            // WINNING_POINTS. Version 2 looks only at the recorded Outcome.
            if (BalanceVersion != 2)
                return PlayerStates.Any(ps => ps.Points >= GameConstants.WINNING_POINTS);
            return Outcome == GameOutcome.Victory;
        }

        public List<PlayerState> GetWinners()
        {
            if (!HasWinner() || PlayerStates.Count == 0) return new List<PlayerState>();
            // Only players who still have team tokens compete, and DefaultIfEmpty yields 0 when
            // none do, so Max cannot throw. Players tied at the top all win. Nobody is returned if
            // the top score is below WINNING_POINTS, even when Outcome is Victory.
            int maxPoints = PlayerStates.Where(ps => ps.TotalTeamTokens > 0).Select(ps => ps.Points).DefaultIfEmpty(0).Max();
            return maxPoints >= GameConstants.WINNING_POINTS ? PlayerStates.Where(ps => ps.TotalTeamTokens > 0 && ps.Points == maxPoints).ToList() : new List<PlayerState>();
        }
    }
}
