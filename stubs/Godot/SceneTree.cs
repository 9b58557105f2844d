// Stands in for the Godot engine's main loop: SceneTree frames of a fixed step, timers, tweens, the clock.
using System.Collections.Concurrent;

namespace Godot;

public class MainLoop : GodotObject
{
    internal MainLoop() { }
    public new class SignalName : GodotObject.SignalName { }
}

/// <summary>Runs frames of StandIn.FrameStep: posted continuations, ProcessFrame, _Process, timers, tweens,
/// deferred calls, the delete queue, then FramePostDraw.</summary>
public class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    internal static SceneTree? Current;
    internal static readonly List<Action> Deferred = [];
    internal static readonly List<Node> DeleteQueue = [];
    internal readonly Window Root;
    internal readonly List<SceneTreeTimer> Timers = [];
    internal readonly List<Tween> Tweens = [];
    internal int? ExitCode;
    internal bool Finished;

    internal SceneTree()
    {
        Root = new Window { Name = "root", Size = Window.RootSize() };
        Root.Shown = true;
        Root.Tree = this;
        Current = this;
    }

    public bool AutoAcceptQuit { get; set; } = true;
    /// <summary>
    /// The setter is internal here, so game code cannot pause the tree, whereas in Godot Paused can
    /// be set publicly.
    /// </summary>
    public bool Paused { get; internal set; }
    public event Action? ProcessFrame;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal == "process_frame") { ProcessFrame?.Invoke(); return true; }
        return base.RaiseSignal(signal, args);
    }

    /// <summary>
    /// processInPhysics and ignoreTimeScale are ignored here; in Godot they make the timer count
    /// physics frames or real time.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer(timeSec, processAlways);
        Timers.Add(timer);
        return timer;
    }

    /// <summary>Ends the loop after this frame; the last code given is the exit code.</summary>
    public void Quit(int exitCode = 0) => ExitCode = exitCode;

    internal static void Defer(Action action) { lock (Deferred) Deferred.Add(action); }

    internal static void FlushDeferred()
    {
        for (var round = 0; round < 1000; round++)
        {
            Action[] batch;
            lock (Deferred) { if (Deferred.Count == 0) return; batch = [.. Deferred]; Deferred.Clear(); }
            foreach (var action in batch) Guard(action);
        }
    }

    internal static void FlushDeletes()
    {
        while (DeleteQueue.Count > 0)
        {
            var batch = DeleteQueue.ToArray();
            DeleteQueue.Clear();
            foreach (var node in batch) node.Free();
        }
    }

    /// <summary>Runs game code the way the engine does: an exception is reported and the frame goes on.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { GD.PushError(error.ToString()); }
    }

    internal void Frame()
    {
        var delta = StandIn.FrameStep;
        Current = this;
        Clock.Seconds += delta;
        Guard(() => Emit("process_frame"));
        FlushDeferred();
        foreach (var node in Root.Subtree())
        {
            if (node.Freed || !node.CanProcess()) continue;
            Guard(() => node.Process(delta));
            Guard(() => node._Process(delta));
        }
        FlushDeferred();
        foreach (var timer in Timers.ToArray())
            if (timer.ProcessAlways || !Paused)
                if (timer.Advance(delta)) { Timers.Remove(timer); Guard(() => timer.Emit("timeout")); }
        foreach (var tween in Tweens.ToArray())
            if (tween.Advance(delta)) Tweens.Remove(tween);
        FlushDeferred();
        FlushDeletes();
        Context.Run();
        FlushDeferred();
        CanvasItem.DrawQueued();
        Guard(() => RenderingServer.Singleton.Emit("frame_post_draw"));
        FlushDeferred();
        FlushDeletes();
    }

    /// <summary>The end of the run: the root's children leave the tree and are freed.</summary>
    internal void Finish()
    {
        if (Finished) return;
        Finished = true;
        foreach (var child in Root.Children.Reverse().ToArray()) Guard(child.Free);
        FlushDeletes();
        if (Current == this) Current = null;
    }

    /// <summary>Runs posted continuations (await) on the frame loop's thread, once per frame, as the engine does.</summary>
    internal sealed class Context : SynchronizationContext
    {
        static readonly ConcurrentQueue<(SendOrPostCallback, object?)> Posted = new();
        internal static readonly Context Instance = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object? state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
        internal static void Install() { if (Current != Instance) SetSynchronizationContext(Instance); }
        internal static void Run()
        {
            Install();
            for (var count = Posted.Count; count > 0 && Posted.TryDequeue(out var item); count--)
                Guard(() => item.Item1(item.Item2));
        }
    }
}

internal static class Clock
{
    internal static double Seconds;
}

public class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
    double _left;
    internal readonly bool ProcessAlways;
    internal SceneTreeTimer(double time, bool processAlways) { _left = time; ProcessAlways = processAlways; }
    internal bool Advance(double delta) => (_left -= delta) <= 1e-9;
    internal override bool RaiseSignal(string signal, Variant[] args) => signal == "timeout" || base.RaiseSignal(signal, args);
}

public class Tweener : RefCounted { internal Tweener() { } }

public class PropertyTweener : Tweener
{
    internal readonly GodotObject Target;
    internal readonly string Property;
    internal readonly Variant Final;
    internal readonly double Duration;
    internal Tween.EaseType Ease = (Tween.EaseType)2;
    internal Tween.TransitionType Trans = 0;
    internal object? Start;
    internal double Elapsed;
    internal bool Done;
    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    { Target = target; Property = property; Final = final; Duration = duration; }
    public PropertyTweener SetEase(Tween.EaseType ease) { Ease = ease; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }

    /// <summary>Moves the property towards its final value; true once it is there.</summary>
    internal bool Advance(double delta)
    {
        if (Done || !GodotObject.IsInstanceValid(Target)) return Done = true;
        Start ??= Properties.Get(Target, Property);
        Elapsed += delta;
        var t = Duration <= 0 ? 1 : Math.Min(1, Elapsed / Duration);
        var w = (float)Shape(t);
        object? value = (Start, Final.Obj) switch
        {
            (float a, float b) => Mathf.Lerp(a, b, w),
            (float a, int b) => Mathf.Lerp(a, b, w),
            (double a, _) => a + (Final.AsSingle() - a) * w,
            (Vector2 a, Vector2 b) => a.Lerp(b, w),
            (Color a, Color b) => a.Lerp(b, w),
            _ => t >= 1 ? Final.Obj : Start,
        };
        Properties.Set(Target, Property, Variant.From(value));
        return Done = t >= 1;
    }

    double Shape(double t)
    {
        if ((int)Trans != 7) return t; // linear (the only other transition the stand-in knows)
        return (int)Ease switch
        {
            0 => t * t * t,
            1 => 1 - Math.Pow(1 - t, 3),
            3 => t < 0.5 ? 0.5 * (1 - Math.Pow(1 - 2 * t, 3)) : 0.5 + 0.5 * Math.Pow(2 * t - 1, 3),
            _ => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2,
        };
    }
}

/// <summary>Runs its property tweeners one after another (or together once SetParallel) from the next frame,
/// then raises "finished". It stops when its node is freed, and waits while its node cannot process.</summary>
public class Tween : RefCounted
{
    public enum EaseType { Out = 1 }
    public enum TransitionType { Cubic = 7 }
    readonly List<List<PropertyTweener>> _steps = [];
    readonly Node? _node;
    bool _parallel;
    internal Tween(Node? node)
    {
        _node = node;
        var tree = node?.Tree ?? SceneTree.Current;
        tree?.Tweens.Add(this);
    }
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var tweener = new PropertyTweener(@object, property.ToString(), finalVal, duration);
        if (_parallel && _steps.Count > 0) _steps[^1].Add(tweener); else _steps.Add([tweener]);
        return tweener;
    }
    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    internal override bool RaiseSignal(string signal, Variant[] args) => signal == "finished" || base.RaiseSignal(signal, args);

    internal bool Advance(double delta)
    {
        if (_node != null && !GodotObject.IsInstanceValid(_node)) return true;
        if (_node != null && !_node.CanProcess()) return false;
        while (_steps.Count > 0)
        {
            var step = _steps[0];
            var done = true;
            foreach (var tweener in step) done &= Step(tweener, delta);
            if (!done) return false;
            _steps.RemoveAt(0);
            delta = 0;
        }
        SceneTree.Guard(() => Emit("finished"));
        return true;
    }

    static bool Step(PropertyTweener tweener, double delta)
    {
        if (tweener.Done) return true;
        var done = true;
        SceneTree.Guard(() => done = tweener.Advance(delta));
        return done;
    }
}

public static class Time
{
    /// <summary>Milliseconds of frames run so far (frames times the frame step).</summary>
    public static ulong GetTicksMsec() => (ulong)(Clock.Seconds * 1000);
}

public class RenderingServerInstance : GodotObject
{
    internal RenderingServerInstance() { }
    internal override bool RaiseSignal(string signal, Variant[] args) => signal == "frame_post_draw" || base.RaiseSignal(signal, args);
}

public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }
    public static RenderingServerInstance Singleton { get; } = new();
    /// <summary>Nothing is drawn; the frame counts as drawn, so FramePostDraw is raised.</summary>
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) => Singleton.Emit("frame_post_draw");
}

public static class Engine
{
    /// <summary>
    /// Always false here, while in Godot it is true when code runs inside the editor.
    /// </summary>
    public static bool IsEditorHint() => false;
}

public static class DisplayServer
{
    public enum WindowMode { Windowed = 0 }
    /// <summary>
    /// Fixed here, whereas Godot returns the name of the display server in use.
    /// </summary>
    public static string GetName() => "headless";
    /// <summary>
    /// An empty body here; Godot changes the window's mode.
    /// </summary>
    public static void WindowSetMode(WindowMode mode, int windowId = 0) { }
}
