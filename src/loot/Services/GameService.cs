/*
 * Holds the saved games in memory, keyed by game id, and writes the whole set to saved-games.json
 * in the app data directory after each change. The file is read lazily on the first public call
 * and stays in memory after that. Starting a game loads and validates the catalogs, deals cards,
 * starter buildings and the caravan, and replaces every existing game with the new one. Updates
 * record statistics, stamp the save time and persist the games. Writes to the statistics store
 * always happen after the game file has been written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using loot.Models;
using loot.Rules;

namespace loot.Services;

public class GameService
{
    private static string SavePath => Path.Combine(FileSystem.AppDataDirectory, "saved-games.json");
    private StatisticsStore? _statistics;
    /// <summary>
    /// Created on first use, so the statistics file path is resolved only when it is needed.
    /// </summary>
    public StatisticsStore Statistics => _statistics ??= new StatisticsStore(Path.Combine(FileSystem.AppDataDirectory, "statistics.json"));
    /// <summary>
    /// Falls back to "unknown" when the project setting is missing.
    /// </summary>
    private static string GameVersion => Godot.ProjectSettings.GetSetting("application/config/version", "unknown").AsString();

    private readonly DataLoaderService _dataLoader;
    private readonly CaravanService _caravan;
    private readonly Dictionary<string, GameState> _games = [];
    private readonly Random _random = new();
    /// <summary>
    /// A gate of size one, so only one write of the save file runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private bool _isLoaded;

    public GameService(DataLoaderService dataLoader, CaravanService caravan)
    {
        _dataLoader = dataLoader;
        _caravan = caravan;
    }

    /// <summary>
    /// Each public method calls this first; the file is read at most once per service after a
    /// successful load.
    /// </summary>
    private async Task EnsureGamesLoadedAsync()
    {
        if (_isLoaded)
            return;

        string savePath = SavePath;
        if (!File.Exists(savePath))
        {
            _isLoaded = true;
            return;
        }

        try
        {
            int rejected;
            // SaveCodec returns the games it accepted and reports how many entries it rejected.
            var loaded = SaveCodec.Read(await File.ReadAllTextAsync(savePath), out rejected);
            if (loaded is not null)
                foreach (var game in loaded)
                {
                    StatisticsAttach(game);
                    _games[game.GameId] = game;
                }
            // The file is rewritten from the accepted games only, so rejected entries are dropped
            // from disk.
            if (rejected > 0)
                await PersistGamesAsync();
            // Only set on success; if reading or rewriting throws, the next call tries to load
            // again.
            _isLoaded = true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to load saved games from {savePath}: {ex.Message}", ex);
        }
    }

    private void StatisticsAttach(GameState game)
    {
        // Each loaded game is attached to statistics and committed to the statistics store as it
        // is loaded.
        Rules.Statistics.Attach(game, GameVersion, true);
        Statistics.Commit(game);
    }

    private async Task PersistGamesAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            string path = SavePath;
            string json = SaveCodec.Write(_games.Values);
            string temporaryPath = path + ".tmp";
            // Writing to a ".tmp" file and then moving it over the target means a failed write
            // leaves the previous save file in place.
            await File.WriteAllTextAsync(temporaryPath, json);
            File.Move(temporaryPath, path, true);
        }
        catch (Exception ex)
        {
            throw new IOException("Failed to persist games.", ex);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Persists every game, not only the statistics.
    /// </summary>
    public Task PersistStatisticsMetadataAsync() => PersistGamesAsync();

    public async Task<GameState> StartNewGameAsync(List<Player> players)
    {
        if (players == null || players.Count == 0)
        {
            throw new ArgumentException("Must have at least one player", nameof(players));
        }

        // Games are loaded before the new one is created, so saved games can be collected as
        // replaced below.
        await EnsureGamesLoadedAsync();

        string gameId = Guid.NewGuid().ToString();

        var buildingData = await _dataLoader.LoadBuildingsAsync();
        // This also reloads buildings, crisis and loot, but those come from the loader caches.
        if (!await _dataLoader.ValidateDataIntegrityAsync())
            throw new InvalidOperationException("Invalid Balance v2 catalog.");
        var crisisCards = await _dataLoader.LoadCrisisCardsAsync();
        var loadedLootCards = await _dataLoader.LoadLootCardsAsync();
        var lootCardData = new LootCardCollection { AllCards = loadedLootCards };
        var lootDeck = lootCardData.CreateShuffledDeck();

        // Ordering by random keys shuffles the turn order; the first shuffled player becomes
        // MainPlayerId.
        var shuffledPlayers = players.OrderBy(_ => _random.Next()).ToList();

        var playerStates = new List<PlayerState>();
        foreach (var player in shuffledPlayers)
        {
            var playerState = new PlayerState
            {
                Player = player,
                Food = GameConstants.STARTING_FOOD,
                LootCards = lootCardData.DrawCards(lootDeck, GameConstants.STARTING_LOOT_CARDS),
                TotalTeamTokens = GameConstants.STARTING_TEAM_TOKENS,
                Buildings = []
            };

            var startingBuildings = buildingData.GetStarterBuildings();
            foreach (var building in startingBuildings)
            {
                // Each player gets clones, so no two settlements share a building instance.
                var startingBuilding = building.Clone();
                startingBuilding.IsConstructed = true;
                // Slot indexes follow insertion order: the first starter goes to slot 0, the
                // second to slot 1, and so on.
                startingBuilding.SettlementSlotIndex = playerState.Buildings.Count;
                playerState.Buildings.Add(startingBuilding);
            }

            playerStates.Add(playerState);
        }

        // The caravan is filled from what is left of the deck after all hands are dealt.
        var caravan = await _caravan.InitializeCaravanAsync(lootDeck);

        var gameState = new GameState
        {
            GameId = gameId,
            SchemaVersion = 2,
            BalanceVersion = 2,
            Players = shuffledPlayers,
            MainPlayerId = shuffledPlayers[0].Id,
            StartedAt = DateTime.Now,
            LastSavedAt = DateTime.Now,
            Turn = 1,
            CurrentPhase = GamePhase.Caravan,
            Caravan = caravan,
            CaravanPreparedRound = 1,
            LootDeck = lootDeck,
            PlayerStates = playerStates
        };
        BalanceRules.InitializeCrisisDecks(gameState, crisisCards, null);

        // Taken before the clear so the games being replaced can still be closed out below.
        var replacedGames = _games.Values.ToArray();
        Rules.Statistics.Attach(gameState, GameVersion, false);
        foreach (var startedPlayer in playerStates)
        {
            gameState.Statistics.Add("food", "starting", startedPlayer.Food);
            gameState.Statistics.Add("teams.received", "starting", startedPlayer.TotalTeamTokens);
            Rules.Statistics.Cards(gameState, "loot.starting", startedPlayer.LootCards);
            Rules.Statistics.Cards(gameState, "loot.received", startedPlayer.LootCards);
            foreach (var startingBuilding in startedPlayer.Buildings)
                gameState.Statistics.Add("buildings.starting", startingBuilding.Id, 1);
        }
        // Only one game is kept; starting a game drops every other game from memory and from the
        // save file.
        _games.Clear();
        _games[gameId] = gameState;

        await PersistGamesAsync();
        // Replaced games are committed after the save, and any game without an outcome is recorded
        // as abandoned.
        foreach (var replaced in replacedGames)
        {
            if (replaced.Outcome == GameOutcome.None) replaced.Outcome = GameOutcome.Abandoned;
            Statistics.Commit(replaced);
        }
        Statistics.Commit(gameState);
        return gameState;
    }

    public async Task<GameState?> GetGameStateAsync(string gameId)
    {
        await EnsureGamesLoadedAsync();
        // Returns null for an unknown id instead of throwing.
        return _games.TryGetValue(gameId, out var game) ? game : null;
    }

    public async Task<GameState> UpdateGameStateAsync(GameState gameState)
    {
        // Checked before loading, so an empty id never reaches the dictionary or the save file.
        if (string.IsNullOrEmpty(gameState.GameId))
        {
            throw new ArgumentException("GameId cannot be empty");
        }

        await EnsureGamesLoadedAsync();
        // Statistics are observed before the save time is stamped and the game is stored, so the
        // observed state is the one written to disk.
        Rules.Statistics.Observe(gameState);
        gameState.LastSavedAt = DateTime.Now;
        _games[gameState.GameId] = gameState;

        await PersistGamesAsync();
        Statistics.Commit(gameState);

        return gameState;
    }

    public async Task<string?> GetLastGameIdAsync()
    {
        await EnsureGamesLoadedAsync();

        // A game never saved has LastSavedAt equal to MinValue, so its StartedAt is used instead;
        // games with equal keys fall back to the later StartedAt. For example, a game saved at
        // 10:00 ranks above one started at 11:00 that was never saved only if 10:00 is later,
        // which it is not, so the never-saved game wins.
        var lastGame = _games.Values
            .OrderByDescending(gs => gs.LastSavedAt == DateTime.MinValue ? gs.StartedAt : gs.LastSavedAt)
            .ThenByDescending(gs => gs.StartedAt)
            .FirstOrDefault();

        // Returns null when no games exist.
        return lastGame?.GameId;
    }
}
