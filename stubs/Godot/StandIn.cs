// Stands in for the Godot engine: no engine runs here. These are the stand-in's own hooks, the few
// calls through which a host (the example that does the engine's part, or a test) sets it up.
//
//   StandIn.ProjectDirectory, UserDirectory   the folders res:// and user:// name
//   StandIn.CommandLine                       the engine's command line (OS.GetCmdlineUserArgs: those after "--")
//   StandIn.FrameStep                         seconds per frame (1/60): the _Process delta, timers, tweens, Time
//   StandIn.RegisterScene(path, build)        GD.Load<PackedScene>(path).Instantiate<T>() calls build()
//   StandIn.Unique(node)                      marks a node as the scene's "%Name" (unique name); returns it
//   StandIn.Run(root, eachFrame)              root into a fresh tree, frames until Quit; returns the exit code
//   StandIn.Start(root), StandIn.Step(tree)   the same one frame at a time (tests); Step gives the code once quit
//   StandIn.IsShown(window)                   whether a Window (an AcceptDialog once popped up) is shown
//   StandIn.CloseRequest(tree)                the user closes the window: NotificationWMCloseRequest to every
//                                             node, then Quit(0) if AutoAcceptQuit
//
// A scene built in code: make the nodes as the .tscn would, wrapping the nodes it marks unique in
// StandIn.Unique. The root given to Run / Start, and each registered scene's root, owns the nodes under it
// (so "%Name" from it, or from a node of its scene, finds them; nodes the game adds later belong to no scene).
//
// Frames run back to back, as fast as the host lets them; the clock (Time.GetTicksMsec, timers, tweens)
// counts frames, never wall time. A frame: ProcessFrame, _Process (as ProcessMode allows), SceneTreeTimers,
// tweens, deferred calls (SetDeferred / CallDeferred), the delete queue (QueueFree), await continuations
// (the loop's thread has a SynchronizationContext, as under the engine), _Draw of queued redraws,
// FramePostDraw; Run then calls eachFrame. Exceptions in game callbacks are printed (GD.PushError) and the
// frame goes on, as under the engine.
//
// Driving the game from a host: push input to the root's viewport, e.g.
// root.GetViewport().PushInput(new InputEventKey { Keycode = Key.Enter, Pressed = true }) (and the release,
// Pressed = false: buttons press on release), or a left mouse press + release at a point; or raise a
// signal: button.EmitSignal(BaseButton.SignalName.Pressed). A shown AcceptDialog takes the input: Enter
// (ui_accept) presses its OK (hides it, raises Confirmed), Escape (ui_cancel) cancels it (hides it, raises
// Canceled); dialog.EmitSignal("confirmed") / ("canceled") only raise the event, as in Godot.
namespace Godot;

public static class StandIn
{
    /// <summary>The game's project folder, the one holding project.godot, that res:// names.</summary>
    public static string ProjectDirectory { get; set; } = FindProjectDirectory();

    /// <summary>The per-user data folder that user:// names.</summary>
    public static string UserDirectory
    {
        // As the engine on Linux: ~/.local/share/godot/app_userdata/<application/config/name>.
        get => _userDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "godot", "app_userdata", ProjectSettings.GetSetting("application/config/name", "Unnamed project").AsString());
        set => _userDirectory = value;
    }
    static string? _userDirectory;

    /// <summary>Command-line arguments of the process, as the engine would have received them.</summary>
    public static string[] CommandLine { get; set; } = System.Environment.GetCommandLineArgs().Skip(1).ToArray();

    /// <summary>The length of a frame in seconds.</summary>
    public static double FrameStep { get; set; } = 1.0 / 60;

    internal static readonly Dictionary<string, Func<Node>> Scenes = [];

    /// <summary>Registers the builder of the scene at a res:// path: it makes the scene's nodes as the .tscn would
    /// (marking its unique nodes with Unique); Instantiate calls it for each instance.</summary>
    public static void RegisterScene(string path, Func<Node> build) => Scenes[GD.Normalize(path)] = build;

    /// <summary>Marks the node as the scene marks a unique name (%Name): the scene's root (or a node of that
    /// scene) finds it by GetNode("%" + its name). Returns the node.</summary>
    public static T Unique<T>(T node) where T : Node
    {
        node.UniqueName = true;
        return node;
    }

    /// <summary>Adds root to a fresh scene tree (its _Ready runs) and runs frames until the tree quits, calling
    /// eachFrame after every frame; the tree is then torn down and its exit code returned.</summary>
    public static int Run(Node root, Action<SceneTree>? eachFrame = null)
    {
        var tree = Start(root);
        while (true)
        {
            if (Step(tree) is { } code) return code;
            eachFrame?.Invoke(tree);
            if (tree.ExitCode is { } quit) { tree.Finish(); return quit; }
        }
    }

    /// <summary>Adds root to a fresh scene tree, under its root window, and returns the tree.</summary>
    public static SceneTree Start(Node root)
    {
        SceneTree.Context.Install();
        var tree = new SceneTree();
        Own(root);
        tree.Root.AddChild(root);
        return tree;
    }

    /// <summary>Runs one frame. Returns null while the tree runs, its exit code once it has quit (the tree is
    /// then torn down: its nodes leave it and are freed).</summary>
    public static int? Step(SceneTree tree)
    {
        if (tree.Finished) return tree.ExitCode;
        if (tree.ExitCode == null) tree.Frame();
        if (tree.ExitCode is { } code) { tree.Finish(); return code; }
        return null;
    }

    /// <summary>Whether the window is shown (the root always is; an AcceptDialog once popped up, until hidden).</summary>
    public static bool IsShown(Window window) => window.Shown;

    /// <summary>As when the user closes the game's window: every node gets NotificationWMCloseRequest; the tree quits
    /// (code 0) if AutoAcceptQuit is on.</summary>
    public static void CloseRequest(SceneTree tree)
    {
        foreach (var node in tree.Root.Subtree().ToArray()) SceneTree.Guard(() => node._Notification((int)Node.NotificationWMCloseRequest));
        if (tree.AutoAcceptQuit) tree.Quit(0);
    }

    /// <summary>Makes root the owner of its scene: the nodes under it that belong to no scene yet.</summary>
    internal static void Own(Node root)
    {
        foreach (var node in root.Subtree().Skip(1))
        {
            if (node.Owner != null) continue;
            node.Owner = root;
            if (node.UniqueName) root.OwnedUnique[node.Name] = node;
        }
    }

    static string FindProjectDirectory()
    {
        // Walks up from the program's folder to the first folder holding project.godot or src/project.godot.
        for (var directory = new System.IO.DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "project.godot"))) return directory.FullName;
            if (File.Exists(Path.Combine(directory.FullName, "src", "project.godot"))) return Path.Combine(directory.FullName, "src");
        }
        return Directory.GetCurrentDirectory();
    }
}
