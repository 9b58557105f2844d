/*
 * Collects gameplay session and run statistics into one shared state, saves it to a file and
 * uploads it to a statistics server from a single background worker. The public methods change the
 * state under one lock and then wake the worker, which the constructor starts. Only the worker
 * loads the file, writes it and sends HTTP requests. Each change raises a write revision so the
 * worker knows a save is due. Each pending session carries a revision that is compared with the
 * revision the server has acknowledged, to decide what still needs sending. A generation counter,
 * raised whenever enabling is toggled, lets loads and uploads that are already running see that
 * the state they started from was discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LootGodot.Statistics;

public sealed class StatisticsClient
{
    /// <summary>
    /// Trim and Valid both cap the pending sessions at 32, and Trim removes the oldest first.
    /// </summary>
    private const int MaxSessions = 32;
    /// <summary>
    /// Cap on the total number of run reports across all pending sessions, not per session.
    /// </summary>
    private const int MaxRuns = 128;
    private readonly object _gate = new();
    /// <summary>
    /// The maximum count is 1, so several Wake calls made before the worker waits collapse into one
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly string _path;
    private readonly string _version;
    private readonly string _platform;
    private readonly HttpClient _http;
    private readonly Task _worker;
    /// <summary>
    /// Guarded by _gate. SetEnabled replaces it entirely, and so does the worker after loading.
    /// </summary>
    private StatisticsState _state = new();
    /// <summary>
    /// Guid.Empty means there is no current session, so Current() returns null and Tick starts a
    /// new session when allowed.
    /// </summary>
    private Guid _sessionId;
    /// <summary>
    /// Active seconds of the current session. _heartbeat queues reports every 300 s and _checkpoint
    /// marks a write every 30 s.
    /// </summary>
    private double _sessionSeconds;
    private double _heartbeat;
    private double _checkpoint;
    /// <summary>
    /// _loaded is set by the worker after the first load; until then Observe, Tick and Snapshot do
    /// nothing.
    /// </summary>
    private bool _enabled, _loaded, _writePending, _stopping;
    /// <summary>
    /// _uploadsBlocked is set by pause results (401, 403, a bad host) and is only cleared by
    /// SetEnabled. _sessionRejected keeps Tick from opening a new session after the server dropped
    /// the current one.
    /// </summary>
    private bool _uploadsBlocked, _sessionRejected;
    private int _generation;
    /// <summary>
    /// PersistAsync clears _writePending only when this value has not moved during the write, so
    /// changes made mid-write are saved later.
    /// </summary>
    private long _writeRevision;
    /// <summary>
    /// Token of the one request in flight, so SetEnabled, CloseAsync and Stop can cancel it.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Shared by every CloseAsync call and completed only at the very end of WorkAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _flush;

    /// <summary>
    /// The statistics server that the relative upload paths are sent to (project setting).
    /// </summary>
    internal static Uri Server=>new(Godot.ProjectSettings.GetSetting("game_statistics/server_url","").AsString());

    public StatisticsClient(string path, string version, string platform, bool enabled, HttpClient? http = null)
    {
        _path = path;
        _version = version;
        _platform = platform;
        _enabled = enabled;
        // The default handler follows no redirects and keeps no cookies. Its base address resolves
        // the relative "/statistics/..." paths, and a client passed in keeps its own base address.
        _http = http ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect=false,
            UseCookies=false
        }) { BaseAddress=Server };
        _http.Timeout=TimeSpan.FromSeconds(10);
        // With this limit, a response body over 8192 bytes makes the request throw, which
        // SendAsync turns into a retryable transport result.
        _http.MaxResponseContentBufferSize=8192;
        // Started last, so every field is assigned before the worker reads it.
        _worker=Task.Run(WorkAsync);
    }

    /// <summary>
    /// Toggling discards all collected state, including the installation id. MarkWrite makes the
    /// worker save that reset state over the file, so disabling also empties the file.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock(_gate)
        {
            if(_enabled==enabled)return;
            _request?.Cancel();
            _enabled=enabled;
            _generation++;
            _uploadsBlocked=_sessionRejected=false;
            _state=new();
            _sessionId=Guid.Empty;
            _sessionSeconds=_heartbeat=_checkpoint=0;
            // If loading has not finished, the worker starts the session once the file is read.
            if(enabled&&_loaded)
                StartSession();
            MarkWrite();
        }
        Wake();
    }

    /// <summary>
    /// Returns Guid.Empty while disabled or before the state is loaded.
    /// </summary>
    public Guid InstallationId { get { lock(_gate) return _enabled&&_loaded?_state.InstallationId:Guid.Empty; } }

    /// <summary>
    /// Enabled, with its state loaded and not stopped, so it is collecting and sending reports.
    /// </summary>
    public bool Active { get { lock(_gate) return _enabled&&_loaded&&!_stopping; } }

    public void Observe(RunObservation observation,bool snapshot=false)
    {
        lock(_gate)
        {
            // Observations arriving before the load completes are dropped rather than buffered.
            if(!_enabled||_stopping||!_loaded)return;
            ApplyObservation(observation);
            if(snapshot)QueueReports();
        }
        Wake();
    }

    /// <summary>
    /// Called with the elapsed seconds. For example, with 0.5 s ticks a checkpoint write happens
    /// every 60 ticks and a report is queued every 600 ticks.
    /// </summary>
    public void Tick(double seconds,bool active)
    {
        lock(_gate)
        {
            if(!_enabled||!_loaded||_stopping||!active)return;
            if(Current()==null)
            {
                // A session the server rejected with a non-expiry code stays closed until
                // SetEnabled resets this flag.
                if(_sessionRejected)return;
                StartSession();
                QueueReports();
            }
            // A session may still have been started above even when the elapsed time is unusable.
            if(!double.IsFinite(seconds)||seconds<=0)return;
            _sessionSeconds+=seconds;
            var entry=Current();
            // Stored on the entry so the active time survives in the saved file.
            if(entry!=null)entry.CapturedActiveSeconds=_sessionSeconds;
            _heartbeat+=seconds;
            _checkpoint+=seconds;
            if(_checkpoint>=30)
            {
                _checkpoint=0;
                MarkWrite();
            }
            if(_heartbeat>=300)
            {
                _heartbeat=0;
                QueueReports();
            }
        }
    }

    public void Snapshot()
    {
        lock(_gate)
            if(_enabled&&_loaded&&!_stopping)QueueReports();
        Wake();
    }

    /// <summary>
    /// Marks the current session closed and raises its revision, so it is uploaded once more. After
    /// it is acknowledged at that revision, UploadAsync removes it. The returned task completes
    /// only when the worker loop ends.
    /// </summary>
    public Task CloseAsync()
    {
        lock(_gate)
        {
            if(_enabled&&_loaded&&_sessionId!=Guid.Empty)
            {
                QueueReports();
                var entry=Current();
                if(entry!=null&&!entry.Session.IsClosed)
                {
                    entry.Session=entry.Session with { IsClosed=true };
                    entry.Revision++;
                }
                // The cancelled request comes back from SendAsync as a retryable "cancelled"
                // result.
                _request?.Cancel();
            }
            MarkWrite();
            // Repeated calls return the same task.
            _flush??=new(TaskCreationOptions.RunContinuationsAsynchronously);
            Wake();
            return _flush.Task;
        }
    }

    public Task Completion=>_worker;
    public void Stop()
    {
        lock(_gate)
        {
            // The worker leaves its loop at the next check and then makes one final save.
            _stopping=true;
            _request?.Cancel();
        }
        Wake();
    }

    /// <summary>
    /// The caller holds _gate. An installation id is created on first use. The new entry gets
    /// revision 1, so it counts as unsent until it is acknowledged at that revision.
    /// </summary>
    private void StartSession()
    {
        if(_state.InstallationId==Guid.Empty)_state.InstallationId=Guid.NewGuid();
        _sessionId=Guid.NewGuid();
        _sessionSeconds=_heartbeat=_checkpoint=0;
        _state.Pending.Add(new PendingSession
        {
            Session=new(_state.InstallationId,_sessionId,_version,_platform,
                StatisticsJson.Now(),0,false),
            Revision=1
        });
        // Can drop the oldest sessions, or runs from them, once the caps are exceeded.
        Trim();
        MarkWrite();
    }

    private PendingSession? Current()=>_state.Pending.FirstOrDefault(x=>x.Session.SessionId==_sessionId);

    /// <summary>
    /// Folds one observation into the tracked run and queues reports when a run changes, crosses a
    /// five-round checkpoint, ends, or is missing from the current session.
    /// </summary>
    private void ApplyObservation(RunObservation observation)
    {
        var run=_state.Run;
        if(run?.Id!=observation.Id)
        {
            // Records the old run's last state in the current session before it is replaced.
            if(run!=null)QueueReports();
            _state.Run=run=new()
            {
                Id=observation.Id,
                Version=observation.Version,
                Started=observation.Started,
                Progress=observation.Round
            };
            MarkWrite();
        }
        // A checkpoint happens when the round crosses a multiple of 5. For example, Progress 9 and
        // Round 10 give 10/5=2 > 9/5=1, while Progress 14 and Round 12 give 2 > 2, which is false.
        // A new run starts with Progress equal to Round, so it never checkpoints here.
        bool checkpoint=observation.Round/5>run.Progress/5;
        // Taking the maximum means out-of-order observations never move progress or time
        // backwards.
        run.Progress=Math.Max(run.Progress,observation.Round);
        run.ActiveSeconds=Math.Max(run.ActiveSeconds,observation.ActiveSeconds);
        // Only a run still marked "active" takes a terminal status, so later terminal observations
        // do not overwrite the first result.
        bool terminal=run.Status=="active"&&
            observation.Status is "won" or "lost" or "abandoned";
        if(terminal)
        {
            run.Status=observation.Status;
            run.Finished=observation.Finished;
            run.EndReason=observation.EndReason;
            run.Score=observation.Score;
        }
        // The comparison with false means that, with no current session, the missing-run case does
        // not queue anything.
        if(checkpoint||terminal||(!run.Rejected&&
           Current()?.Runs.Any(x=>x.RunId==run.Id)==false))
            QueueReports();
    }

    /// <summary>
    /// Copies the session's active minutes and the tracked run's report into the current entry.
    /// Records compare by value, so the revision is raised only when something actually differs.
    /// </summary>
    private void QueueReports()
    {
        var entry=Current();
        if(entry==null)return;
        var session=entry.Session with
        {
            ActiveMinutes=Math.Max(entry.Session.ActiveMinutes,
                StatisticsJson.Minutes(_sessionSeconds))
        };
        bool changed=session!=entry.Session;
        entry.Session=session;
        var run=_state.Run;
        if(run!=null&&!run.Rejected)
        {
            var report=new RunReport(_state.InstallationId,_sessionId,run.Id,
                run.Version,run.Started,run.Status,run.Progress,run.Score,
                StatisticsJson.Minutes(run.ActiveSeconds),run.Finished,run.EndReason);
            // A session keeps at most one report per run id, and newer reports replace older ones.
            int index=entry.Runs.FindIndex(x=>x.RunId==run.Id);
            if(index<0)
            {
                entry.Runs.Add(report);
                changed=true;
            }
            else if(entry.Runs[index]!=report)
            {
                entry.Runs[index]=report;
                changed=true;
            }
        }
        if(changed)entry.Revision++;
        Trim();
        MarkWrite();
    }

    private void Trim()
    {
        // Removes from the front, which may include the current session.
        while(_state.Pending.Count>MaxSessions)
            _state.Pending.RemoveAt(0);
        // Removes the oldest run of the earliest session that has any runs. For example, with 129
        // runs, one run goes.
        while(_state.Pending.Sum(x=>x.Runs.Count)>MaxRuns)
            _state.Pending.First(x=>x.Runs.Count>0).Runs.RemoveAt(0);
    }

    private void MarkWrite()
    {
        _writePending=true;
        _writeRevision++;
    }

    private void Wake()
    {
        try{_wake.Release();}catch(SemaphoreFullException){}
    }

    /// <summary>
    /// Each pass does at most one step, in priority order: save, first load, one upload, then wait.
    /// After every step it loops again without waiting.
    /// </summary>
    private async Task WorkAsync()
    {
        while(!_stopping)
        {
            double wait=1;
            StatisticsState? saved=null;
            long revision=0;
            lock(_gate)
            {
                if(_writePending)
                {
                    // This copy only signals that a write is due; PersistAsync takes its own copy.
                    saved=StatisticsJson.CloneState(_state);
                    revision=_writeRevision;
                    wait=0;
                }
            }
            if(saved!=null)
            {
                if(await PersistAsync())
                    lock(_gate)if(_writeRevision==revision)_writePending=false;
                continue;
            }
            if(!_loaded&&_enabled)
            {
                // Compared after the load to see whether SetEnabled ran meanwhile.
                int generation=_generation;
                var loaded=await StatisticsJson.LoadAsync(_path,_version,_platform);
                lock(_gate)
                {
                    // A SetEnabled during the load has reset the state, which the file must not undo.
                    if(_generation==generation)_state=loaded!;
                    _loaded=true;
                    // Valid returns false for null, so a missing, failed or malformed file is
                    // replaced with a fresh state and written back.
                    if(!Valid(_state))
                    {
                        _state=new();
                        MarkWrite();
                    }
                    if(_enabled)StartSession();
                }
                continue;
            }
            var pending=new List<Upload>();
            lock(_gate)
            {
                var now=StatisticsJson.Now();
                if(_state.NextUploadUtc>now)wait=(_state.NextUploadUtc-now).TotalSeconds;
                if(_enabled&&!_stopping&&!_uploadsBlocked)
                {
                    // Sends at most one due entry per pass. The generation is captured so results
                    // for discarded state are ignored.
                    foreach(var entry in _state.Pending.Where(x=>x.Revision>
                            x.AcknowledgedRevision&&x.NextAttempt<=now))
                    {
                        pending.Add(new(entry.Session.SessionId,entry.Revision,entry.Session,
                            StatisticsJson.CloneRuns(entry.Runs),_generation));
                        break;
                    }
                }
            }
            if(pending.Count>0)
            {
                await UploadAsync(pending[0]);
                continue;
            }
            bool done;
            lock(_gate)done=_stopping&&(_flush!=null||!_writePending)&&
                _state.Pending.All(x=>x.AcknowledgedRevision>=x.Revision);
            if(done)break;
            // Waits 0 when a save or upload is ready, until NextUploadUtc during a global backoff,
            // and 1 s while entries are pending (for example, still in their retry delay).
            // Otherwise it waits 300–1200 s at random.
            lock(_gate)
            {
                if(_writePending||!_uploadsBlocked&&_state.Pending.Any(x=>x.Revision>
                      x.AcknowledgedRevision&&x.NextAttempt<=StatisticsJson.Now()))wait=0;
                else if(_state.NextUploadUtc>StatisticsJson.Now())
                    wait=(_state.NextUploadUtc-StatisticsJson.Now()).TotalSeconds;
                else if(_state.Pending.Count>0)wait=1;
                else wait=300+Random.Shared.NextDouble()*900;
            }
            // Wake cuts the wait short.
            await _wake.WaitAsync(TimeSpan.FromSeconds(wait));
        }
        // Stop ends the loop at once; a state change it has not written yet is written now.
        await PersistAsync();
        TaskCompletionSource<bool>? flush;
        lock(_gate)flush=_flush;
        // Lets every CloseAsync caller finish once the final save is done.
        flush?.TrySetResult(true);
    }

    /// <summary>
    /// Checks loaded state: version 1, a set installation id, at most 32 sessions and 128 runs,
    /// every session and run belonging to this installation and their own session, finite
    /// non-negative seconds and progress, and a known run status.
    /// </summary>
    private static bool Valid(StatisticsState? state)=>state is {
        Version:1,
        Pending:not null
    }&&state.InstallationId!=Guid.Empty&&state.Pending.Count<=MaxSessions&&state.Pending.All(x=>
        x?.Session!=null&&x.Session.SessionId!=Guid.Empty&&x.Session.InstallationId==state.InstallationId&&
       double.IsFinite(x.CapturedActiveSeconds)&&x.CapturedActiveSeconds>=0&&
       x.Runs!=null&&x.Runs.All(r=>r!=null&&r.InstallationId==state.InstallationId&&
        r.SessionId==x.Session.SessionId))&&state.Pending.Sum(x=>x.Runs.Count)<=MaxRuns&&
       (state.Run==null||state.Run.Id!=Guid.Empty&&state.Run is {
        Status:"active" or "won" or "lost" or "abandoned"
    }&&double.IsFinite(state.Run.ActiveSeconds)&&state.Run.ActiveSeconds>=0&&
       state.Run.Progress>=0);

    /// <summary>
    /// Returns false when nothing is due or the write failed. The file is written outside the lock.
    /// </summary>
    private async Task<bool> PersistAsync()
    {
        long revision;
        StatisticsState saved;
        lock(_gate)
        {
            if(!_writePending)return false;
            revision=_writeRevision;
            saved=StatisticsJson.CloneState(_state);
        }
        bool ok=await StatisticsJson.PersistAsync(_path,saved);
        lock(_gate)
        {
            if(ok&&_writeRevision==revision)_writePending=false;
            return ok;
        }
    }

    /// <summary>
    /// Sends the session and then each of its runs in order. The last result decides whether the
    /// entry is acknowledged, retried, paused or dropped.
    /// </summary>
    private async Task UploadAsync(Upload upload)
    {
        var result=await SendAsync("session",upload.Session,upload.Generation).ConfigureAwait(false);
        bool changed=result.Changed;
        if(result.Success)
        {
            lock(_gate)
            {
                if(_generation!=upload.Generation||!_enabled)return;
                var entry=_state.Pending.FirstOrDefault(x=>x.Session.SessionId==upload.SessionId);
                if(entry==null)return;
                entry.Registered=true;
                // When the server reports no change, LastAccepted falls back to the session's
                // start time the first time.
                if(result.Changed)entry.LastAccepted=StatisticsJson.Now();
                else if(entry.LastAccepted==default)entry.LastAccepted=entry.Session.SessionStartedUtc;
                MarkWrite();
            }
            foreach(var run in upload.Runs)
            {
                result=await SendAsync("run",run,upload.Generation).ConfigureAwait(false);
                changed|=result.Changed;
                // A run rejected outright is removed from every entry and marked Rejected so
                // QueueReports stops re-adding it. Sending then continues as if that run had
                // succeeded.
                if(!result.Success&&!result.Retry&&!result.Pause)
                {
                    lock(_gate)
                    {
                        if(_generation!=upload.Generation||!_enabled)return;
                        foreach(var entry in _state.Pending)
                            if(entry.Runs.RemoveAll(x=>x.RunId==run.RunId)>0)
                                entry.Revision++;
                        if(_state.Run?.Id==run.RunId)_state.Run.Rejected=true;
                        MarkWrite();
                    }
                    // Keeps a rejected last run from leaving the whole upload counted as failed.
                    result=new(true,false);
                    continue;
                }
                // A retry or pause stops the remaining runs, which are sent again on the next
                // attempt.
                if(!result.Success)break;
            }
        }
        lock(_gate)
        {
            if(_generation!=upload.Generation||!_enabled)return;
            var entry=_state.Pending.FirstOrDefault(x=>x.Session.SessionId==upload.SessionId);
            if(entry==null)return;
            if(changed)entry.LastAccepted=StatisticsJson.Now();
            if(result.Success)
            {
                // Taking the maximum keeps the acknowledged revision from going backwards.
                entry.AcknowledgedRevision=Math.Max(
                    entry.AcknowledgedRevision,upload.Revision);
                entry.Failures=0;
                entry.NextAttempt=default;
                // A closed entry is removed only when no newer revision appeared after this upload
                // was taken.
                if(entry.Revision==upload.Revision&&entry.Session.IsClosed)
                    _state.Pending.Remove(entry);
            }
            else if(result.Pause)_uploadsBlocked=true;
            else if(result.Retry)
            {
                // Backoff is 5·2^(Failures−1) seconds, capped at 300, plus up to 3 s of jitter.
                // For example, 1 failure waits 5 s, 3 wait 20 s, and 7 would be 320 s, so 300 s. A
                // longer Retry-After wins, and Failures stops at 10.
                entry.Failures=Math.Min(entry.Failures+1,10);
                var wait=TimeSpan.FromSeconds(Math.Min(
                    5*Math.Pow(2,entry.Failures-1),300)+Random.Shared.NextDouble()*3);
                if(result.RetryAfter>wait)wait=result.RetryAfter;
                entry.NextAttempt=StatisticsJson.Now()+wait;
                if(result.GlobalBackoff)_state.NextUploadUtc=entry.NextAttempt;
            }
            else
                DropSession(entry,result.Code is "session_expired" or "session_too_old");
            MarkWrite();
        }
    }

    /// <summary>
    /// Removing the current session clears its id. Only session_expired or session_too_old let Tick
    /// open a new one. A finished run is marked Rejected so it is not reported again into the next
    /// session.
    /// </summary>
    private void DropSession(PendingSession entry,bool allowNewSession)
    {
        _state.Pending.Remove(entry);
        if(entry.Session.SessionId==_sessionId)
        {
            _sessionId=Guid.Empty;
            _sessionRejected=!allowNewSession;
            if(_state.Run is {Status:not "active"})
                _state.Run.Rejected=true;
        }
    }

    /// <summary>
    /// Checks the shared state under the lock, then posts outside it. Status 401, 403 and a bad
    /// host pause all uploads; 429 and 5xx retry; 409 counts as success; a 400 carries the body's
    /// error code.
    /// </summary>
    private async Task<UploadResult> SendAsync<T>(string endpoint,T payload,int generation)
    {
        CancellationTokenSource cts;
        lock(_gate)
        {
            // Outdated requests report success with no change so callers stop without scheduling
            // retries; after Stop the request is left unsent and retried later.
            if(_stopping)return new(false,true,"stopped",TimeSpan.Zero,false,true,false);
            if(!_enabled||_generation!=generation)return new(true,false);
            if(_uploadsBlocked)return new(false,false,"paused",TimeSpan.Zero,false,false,true);
            var now=StatisticsJson.Now();
            // During a global backoff it returns a retry result carrying the remaining time.
            if(_state.NextUploadUtc>now)
                return new(false,false,"retry_wait",_state.NextUploadUtc-now,false,true,false);
            cts=new CancellationTokenSource();
            // Registered so SetEnabled, CloseAsync and Stop can cancel this request.
            _request=cts;
        }
        try
        {
            using var content=new StringContent(
                StatisticsJson.Serialize(payload),System.Text.Encoding.UTF8,
                "application/json");
            using var response=await _http.PostAsync("/statistics/"+endpoint,
                content,cts.Token).ConfigureAwait(false);
            string body=await response.Content.ReadAsStringAsync(
                cts.Token).ConfigureAwait(false);
            int status=(int)response.StatusCode;
            UploadResult result=status switch
            {
                201=>new(true,true),
                200=>new(true,false),
                401 =>new(false,false,"token",TimeSpan.Zero,false,false,true),
                403 =>new(false,false,"origin",TimeSpan.Zero,false,false,true),
                409=>new(true,false),
                429=>new(false,true,"rate",response.Headers.RetryAfter is { Delta:{} d }?d:TimeSpan.FromSeconds(30),true,true,false),
                >=500 =>new(false,true,"server",TimeSpan.Zero,false,true,false),
                _=>new(false,false,status==400?ErrorCode(body):"http error")
            };
            lock(_gate)
            {
                // A Retry-After only extends NextUploadUtc and never shortens it.
                if(result.RetryAfter>TimeSpan.Zero)
                {
                    var until=StatisticsJson.Now()+result.RetryAfter;
                    if(until>_state.NextUploadUtc)_state.NextUploadUtc=until;
                }
                // Saves the new global backoff time.
                if(!result.Success&&result.GlobalBackoff)MarkWrite();
            }
            return result;
        }
        catch(OperationCanceledException) when(cts.IsCancellationRequested){return new(false,true,"cancelled",TimeSpan.Zero,false,true,false);}
        catch(OperationCanceledException){return new(false,true,"transport",TimeSpan.Zero,false,true,false);}
        catch(IOException){return new(false,true,"transport",TimeSpan.Zero,false,true,false);}
        catch(HttpRequestException){return new(false,true,"transport",TimeSpan.Zero,false,true,false);}
        catch(UriFormatException)
        {
            // An unusable server address pauses uploads instead of retrying.
            return new(false,false,"host",TimeSpan.Zero,false,false,true);
        }
        catch(InvalidOperationException)
        {
            // HttpClient throws this when the relative path has no base address to resolve
            // against.
            return new(false,false,"host",TimeSpan.Zero,false,false,true);
        }
        finally
        {
            lock(_gate)
            {
                // A newer request may have replaced the token; only this request's own token is
                // cleared.
                if(_request==cts)_request=null;
            }
            cts.Dispose();
        }

        // Returns the body's string "error" property, or "http error" when the body is not JSON or
        // lacks that string.
        static string ErrorCode(string body)
        {
            try{using var document=System.Text.Json.JsonDocument.Parse(body);
                return document.RootElement.TryGetProperty("error",out var value)&&
                    value.ValueKind==System.Text.Json.JsonValueKind.String?value.GetString()??"http error":"http error";}
            catch(Exception){return "http error";}
        }
    }
}

public sealed record SessionReport(Guid InstallationId,Guid SessionId,
    string GameVersion,string Platform,DateTimeOffset SessionStartedUtc,
    int ActiveMinutes,bool IsClosed)
{
    /// <summary>
    /// A computed property with no backing field, so it does not affect the record's value equality
    /// used by QueueReports.
    /// </summary>
    public string GameId=>"loot-empire";
}
