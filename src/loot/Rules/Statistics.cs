/*
 * Gathers per-run counters, score extremes and outcome on a game's RunStatistics, keeps them in a
 * JSON file keyed by game id, and times active play. Attach creates the statistics once, and
 * Observe refreshes them until an outcome is set, when EndedUtc is stamped and the run freezes.
 * StatisticsStore holds an in-memory document that Commit updates and then writes through a temp
 * file and a backup. ActivePlayClock adds time to ActiveSeconds only between consecutive active
 * ticks on the same game.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using loot.Models;
namespace loot.Rules;
public sealed class RunStatistics
{
 public int Version{get;set;}=1; public string GameId{get;set;}=""; public string GameVersion{get;set;}="";
 public OnlineRunIdentity? OnlineReporting{get;set;} public DateTime StartedUtc{get;set;} public DateTime? EndedUtc{get;set;} public int BalanceVersion{get;set;} public bool Partial{get;set;} public GameOutcome Outcome{get;set;} public DefeatReason DefeatReason{get;set;} public int CompletedRounds{get;set;} public int CurrentRound{get;set;} public double ActiveSeconds{get;set;} public int FinalScore{get;set;} public int HighestScore{get;set;} public int LowestScore{get;set;} public int PeakTeams{get;set;}
 public Dictionary<string,long> Counters{get;set;}=new();
 /// <summary>
 /// Keys take the form "category/id", and a missing key counts from zero: adding "crises.loss" and
 /// "x" twice leaves "crises.loss/x" at 2.
 /// </summary>
 public void Add(string category,string id,long count=1L)=>Counters[category+"/"+id]=Counters.GetValueOrDefault(category+"/"+id)+count;
 public long Count(string category,string id)=>Counters.GetValueOrDefault(category+"/"+id);
}
public sealed class OnlineRunIdentity{public Guid InstallationId{get;set;} public string Version{get;set;}=""; public Guid Id{get;set;} public DateTimeOffset Started{get;set;}}
public static class Statistics
{
 /// <summary>
 /// Returns at once if statistics exist, so a repeated call never resets a run. Partial runs start
 /// their clock now rather than at the game's start.
 /// </summary>
 public static void Attach(GameState game,string version,bool partial){if(game.Statistics!=null){return;}if(string.IsNullOrEmpty(game.GameId)){game.GameId=Guid.NewGuid().ToString();}
  // Highest and lowest start at the current total, so the Max and Min in Observe move from a real
  // score rather than from zero.
  game.Statistics=new RunStatistics{GameId=game.GameId,StartedUtc=partial?DateTime.UtcNow:game.StartedAt.ToUniversalTime(),GameVersion=version,BalanceVersion=game.BalanceVersion,Partial=partial,HighestScore=game.PlayerStates.Sum(p=>p.Points),LowestScore=game.PlayerStates.Sum(p=>p.Points)};Observe(game);}
 public static void Cards(GameState game,string category,IEnumerable<LootCard> cards){foreach(var card in cards){game.Statistics?.Add(category,card.Id);}}
 public static void RecordCrisis(GameState game)
 {
  if(game.CrisisProgress.StatisticsRecorded){return;}
  var preview=game.CrisisProgress.Preview; if(preview==null){return;}
  // Each current crisis card is counted once under averted when the preview says so, and otherwise
  // under loss or no_loss according to StatisticsHadLoss.
  foreach(var card in game.CurrentCrisisCards.Values){game.Statistics?.Add("crises."+(preview.WasAverted?"averted":(game.CrisisProgress.StatisticsHadLoss?"loss":"no_loss")),card.Id);}
  game.CrisisProgress.StatisticsRecorded=true;
 }
 /// <summary>
 /// Once EndedUtc is set, the early return keeps the final figures from changing.
 /// </summary>
 public static void Observe(GameState game){var s=game.Statistics;if(s==null||s.EndedUtc!=null){return;}var total=game.PlayerStates.Sum(p=>p.Points);s.FinalScore=total;s.HighestScore=Math.Max(s.HighestScore,total);s.LowestScore=Math.Min(s.LowestScore,total);s.PeakTeams=Math.Max(s.PeakTeams,game.PlayerStates.Sum(p=>p.TotalTeamTokens));s.CurrentRound=game.Turn;s.Outcome=game.Outcome;s.DefeatReason=game.DefeatReason;if(game.Outcome!=GameOutcome.None){s.EndedUtc=DateTime.UtcNow;}}
}
public sealed class StatisticsSummary
{
 public int Started{get;init;} public int Won{get;init;} public int Lost{get;init;} public int Abandoned{get;init;} public double ActiveSeconds{get;init;} public int? FastestVictoryCompletedRounds{get;init;} public Dictionary<string,long> Counters{get;init;}=new();
}
public sealed class StatisticsStore
{
 /// <summary>
 /// _writable turns false only when recovery from an unreadable file throws; after that, commits
 /// update memory only.
 /// </summary>
 readonly string _path;readonly Document _document=new();readonly bool _writable=true;
 /// <summary>
 /// An unreadable file is copied aside under a unique corrupt name, then the .bak file is tried. If
 /// there is no backup, the store starts empty and stays writable.
 /// </summary>
 public StatisticsStore(string path){_path=path;if(!File.Exists(path)){return;}try{_document=Read(path);}catch(Exception ex) when(ex is IOException||ex is JsonException||ex is InvalidDataException||ex is UnauthorizedAccessException){try{File.Copy(path,path+".corrupt-"+Guid.NewGuid().ToString("N"));if(File.Exists(path+".bak")){_document=Read(path+".bak");}}catch{_writable=false;}}}
 /// <summary>
 /// Rejects any version other than 1, a null run map, and entries whose key differs from their
 /// GameId or whose counters are null.
 /// </summary>
 static Document Read(string path){var document=JsonSerializer.Deserialize<Document>(File.ReadAllText(path))??throw new InvalidDataException("Empty statistics");if(document.Version!=1||document.Runs==null||document.Runs.Any(p=>p.Value==null||p.Value.Version!=1||p.Value.GameId!=p.Key||p.Value.Counters==null)){throw new InvalidDataException("Unsupported statistics format");}return document;}
 /// <summary>
 /// A JSON round trip gives a separate object, so stored rows and live game statistics never share
 /// state.
 /// </summary>
 static RunStatistics Copy(RunStatistics s)=>JsonSerializer.Deserialize<RunStatistics>(JsonSerializer.Serialize(s))!;
 public IReadOnlyList<RunStatistics> ReadRuns()=>_document.Runs.Values.Select(Copy).ToArray();
 /// <summary>
 /// The fastest victory counts only non-partial wins and is null if there are none. Counters are
 /// summed key by key across all runs.
 /// </summary>
 public StatisticsSummary ReadSummary(){var rows=_document.Runs.Values.ToArray();return new(){Started=rows.Length,Won=rows.Count(s=>s.Outcome==GameOutcome.Victory),Lost=rows.Count(s=>s.Outcome==GameOutcome.Defeat),Abandoned=rows.Count(s=>s.Outcome==GameOutcome.Abandoned),ActiveSeconds=rows.Sum(s=>s.ActiveSeconds),FastestVictoryCompletedRounds=rows.Where(s=>!s.Partial&&s.Outcome==GameOutcome.Victory).Select(s=>(int?)s.CompletedRounds).Min(),Counters=rows.SelectMany(s=>s.Counters).GroupBy(p=>p.Key).ToDictionary(g=>g.Key,g=>g.Sum(p=>p.Value))};}
 /// <summary>
 /// A run already stored as ended is never overwritten. ActiveSeconds keeps the larger of the
 /// stored and live values, so a reloaded game with a lower count does not shrink the total. The
 /// new file goes to .tmp, the old one is copied to .bak, and the move then replaces it; IO and
 /// permission errors are ignored.
 /// </summary>
 public void Commit(GameState game){Statistics.Observe(game);var s=game.Statistics;if(s==null){return;}_document.Runs.TryGetValue(game.GameId,out var old);if(old?.EndedUtc!=null){return;}if(old!=null){s.ActiveSeconds=Math.Max(s.ActiveSeconds,old.ActiveSeconds);}_document.Runs[game.GameId]=Copy(s);if(!_writable){return;}try{Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);File.WriteAllText(_path+".tmp",JsonSerializer.Serialize(_document));if(File.Exists(_path)){File.Copy(_path,_path+".bak",true);}File.Move(_path+".tmp",_path,true);}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){}}
 sealed class Document{public int Version{get;set;}=1;public Dictionary<string,RunStatistics> Runs{get;set;}=new();}
}
public sealed class ActivePlayClock
{
 /// <summary>
 /// The default clock is Stopwatch ticks converted to seconds.
 /// </summary>
 readonly Func<double> _now;double _last;GameState? _previous;bool _active;public ActivePlayClock(Func<double>? now=null){_now=now??(()=>Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency);_last=_now();}
 /// <summary>
 /// Time is credited only when the previous tick was active and on the same game instance. Ticks at
 /// 10.0 and 10.5 on one game give 0.5 seconds, and a clock that moves backwards adds nothing.
 /// </summary>
 public void Tick(GameState?game,bool active){var now=_now();if(_active&&ReferenceEquals(_previous,game)){var s=game?.Statistics;if(s!=null&&s.EndedUtc==null){s.ActiveSeconds+=Math.Max(0d,now-_last);}}_last=now;_previous=game;_active=active;}
}
