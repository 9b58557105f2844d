/*
 * Loads the building, crisis and loot card catalogs from embedded JSON and keeps each one in
 * memory after its first successful load. Each loader opens its resource through FileSystem, reads
 * the whole text, deserializes it case-insensitively and wraps any failure in an
 * InvalidOperationException that names the file. ValidateDataIntegrityAsync runs all three
 * loaders, then CatalogValidation, and turns any exception into a false result. IsInitialized only
 * becomes true after a validation has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using loot.Models;

namespace loot.Services;

public class DataLoaderService
{
    /// <summary>
    /// Each cache stays null until its catalog has loaded, so a failed load is tried again on the
    /// next call.
    /// </summary>
    private BuildingDataCollection? _buildingsCache;
    private List<Crisis>? _crisisCache;
    private List<LootCard>? _lootCardsCache;
    /// <summary>
    /// Set once validation passes; a later failed validation does not clear it.
    /// </summary>
    private bool _isInitialized;

    public async Task<BuildingDataCollection> LoadBuildingsAsync()
    {
        // Every caller after the first gets the same cached instance, so changes made to it are
        // seen by later callers.
        if (_buildingsCache != null)
            return _buildingsCache;

        try
        {
            using (var stream = await FileSystem.OpenAppPackageFileAsync("Buildings.json"))
            {
                using (var reader = new StreamReader(stream))
                {
                    string json = await reader.ReadToEndAsync();
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // The result is stored before the null check, but a null result leaves the
                    // cache null and the next call loads again.
                    _buildingsCache = JsonSerializer.Deserialize<BuildingDataCollection>(json, jsonOptions);
                    
                    if (_buildingsCache == null)
                        throw new InvalidOperationException("Failed to deserialize Buildings.json");

                    return _buildingsCache;
                }
            }
        }
        catch (Exception ex)
        {
            // The catch also wraps the exceptions thrown above, so a null result gives a message
            // like "Error loading Buildings.json: Failed to deserialize Buildings.json".
            throw new InvalidOperationException($"Error loading Buildings.json: {ex.Message}", ex);
        }
    }

    public async Task<List<Crisis>> LoadCrisisCardsAsync()
    {
        if (_crisisCache != null)
            return _crisisCache;

        try
        {
            using (var stream = await FileSystem.OpenAppPackageFileAsync("Crisis.json"))
            {
                using (var reader = new StreamReader(stream))
                {
                    string json = await reader.ReadToEndAsync();
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var loaded = JsonSerializer.Deserialize<List<Crisis>>(json, jsonOptions);
                    
                    // Unlike the building catalog, an empty crisis list is rejected, so the cache
                    // only ever holds a non-empty list.
                    if (loaded == null || loaded.Count == 0)
                        throw new InvalidOperationException("Failed to deserialize Crisis.json or no crisis cards found");

                    return _crisisCache = loaded;
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Error loading Crisis.json: {ex.Message}", ex);
        }
    }

    public async Task<List<LootCard>> LoadLootCardsAsync()
    {
        if (_lootCardsCache != null)
            return _lootCardsCache;

        try
        {
            using (var stream = await FileSystem.OpenAppPackageFileAsync("LootCards.json"))
            {
                using (var reader = new StreamReader(stream))
                {
                    string json = await reader.ReadToEndAsync();
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var loaded = JsonSerializer.Deserialize<List<LootCard>>(json, jsonOptions);
                    
                    // Same rule as the crisis cards: an empty array such as "[]" is treated as a
                    // failure and is not cached.
                    if (loaded == null || loaded.Count == 0)
                        throw new InvalidOperationException("Failed to deserialize LootCards.json or no loot cards found");

                    return _lootCardsCache = loaded;
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Error loading LootCards.json: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Calling this again after a success costs little, because all three loaders return their
    /// caches.
    /// </summary>
    public async Task<bool> ValidateDataIntegrityAsync()
    {
        try
        {
            var buildings = await LoadBuildingsAsync();
            var crisis = await LoadCrisisCardsAsync();
            var loot = await LoadLootCardsAsync();
            Rules.CatalogValidation.Validate(buildings, loot, crisis);
            _isInitialized = true;
            return true;
        }
        catch (Exception ex)
        {
            // The error is written to the console and swallowed; callers only see the false
            // result.
            Console.WriteLine($"Error validating data integrity: {ex.Message}");
            return false;
        }
    }

    public bool IsInitialized => _isInitialized;
}
