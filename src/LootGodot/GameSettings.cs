/*
 * Persists player preferences and the best victory round as JSON in the app data folder. Load
 * falls back to defaults on any read or parse failure. Save writes a temporary file and then moves
 * it over the real one. RecordVictory keeps the lower round count and saves it, restoring the old
 * value if saving throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using loot.Models;
using loot.Services;

namespace LootGodot;

public sealed class GameSettings
{
    public bool ShowTutorial { get; set; } = true;
    public bool? ShareGameplayStatistics { get; set; }
    public int? BestVictoryRound { get; set; }
    /// <summary>
    /// Unknown JSON keys land here on load and are written back on save, so they survive a round
    /// trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Other { get; set; }
    private static string SavePath => Path.Combine(FileSystem.AppDataDirectory, "settings.json");

    public static GameSettings Load()
    {
        try
        {
            return File.Exists(SavePath) ? JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(SavePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new GameSettings() : new GameSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new GameSettings();
        }
    }

    public void Save()
    {
        File.WriteAllText(SavePath + ".tmp", JsonSerializer.Serialize(this));
        File.Move(SavePath + ".tmp", SavePath, true);
    }

    public bool RecordVictory(GameState game)
    {
        // Only a win from round 1 onward that beats the stored best counts; with best 8, round 6
        // is recorded, round 8 is not.
        if (game.Outcome != GameOutcome.Victory || game.Turn < 1 || (BestVictoryRound is > 0 and var best && game.Turn >= best)) return false;
        var previous = BestVictoryRound;
        BestVictoryRound = game.Turn;
        try { Save(); }
        catch { BestVictoryRound = previous; throw; }
        return true;
    }
}
