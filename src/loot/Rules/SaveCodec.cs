/*
 * Reads and writes saved games as indented JSON with case-insensitive property names. Reading
 * drops games below balance version 2 and reports how many were dropped, then checks each kept
 * game and reconciles each of its players.
 */
using loot.Models;
namespace loot.Rules;
public static class SaveCodec
{
 public static readonly System.Text.Json.JsonSerializerOptions Options=new(){WriteIndented=true,PropertyNameCaseInsensitive=true};
 public static List<GameState> Read(string json,out int removedLegacyCount){var all=System.Text.Json.JsonSerializer.Deserialize<List<GameState>>(json,Options)??[];removedLegacyCount=all.Count(g=>g.BalanceVersion<2);var v2=all.Where(g=>g.BalanceVersion>=2).ToList();foreach(var g in v2){BalanceRules.RequireV2(g);foreach(var player in g.PlayerStates){BalanceRules.Reconcile(player);}}return v2;}
 public static string Write(IEnumerable<GameState> games)=>System.Text.Json.JsonSerializer.Serialize(games,Options);
}
