// Stands in for the Godot engine's Node: the scene tree's names, children, paths, unique names and lifecycle.
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    public const long NotificationApplicationFocusOut = 2017;
    public const long NotificationPaused = 14;
    public const long NotificationWMCloseRequest = 1006;
    internal const int NotificationEnterTree = 10, NotificationExitTree = 11, NotificationReady = 13, NotificationUnpaused = 15,
        NotificationPredelete = 1;

    public enum InternalMode { Disabled = 0 }
    public enum ProcessModeEnum { Always = 3, Disabled = 4 }
    internal const ProcessModeEnum Inherit = 0, Pausable = (ProcessModeEnum)1, WhenPaused = (ProcessModeEnum)2;

    public new class SignalName : GodotObject.SignalName { }
    public new class PropertyName : GodotObject.PropertyName { }

    static long _serial;
    readonly List<Node> _children = [];
    Node? _parent;
    StringName _name = "";
    bool _ready;
    internal SceneTree? Tree;
    internal bool QueuedForDeletion;
    /// <summary>The root of the scene this node was built in (StandIn sets it for registered scenes and the run's root).</summary>
    internal Node? Owner;
    /// <summary>Found by "%Name" from its owner (StandIn.Unique).</summary>
    internal bool UniqueName;
    internal readonly Dictionary<string, Node> OwnedUnique = [];

    public Node() { }

    public ProcessModeEnum ProcessMode { get; set; } = Inherit;

    public StringName Name
    {
        get => _name;
        set
        {
            // An empty or null name is accepted here, and Godot refuses an empty name with an
            // error. Under a parent, FreeName (readable) then swaps an empty name for the type's
            // name, such as "Label", or "Label2" when a sibling already has that name.
            var name = Validate(value ?? "");
            _name = _parent == null ? name : _parent.FreeName(name, this, true);
        }
    }

    public event Action? TreeExiting;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal == "tree_exiting") { TreeExiting?.Invoke(); return true; }
        return base.RaiseSignal(signal, args);
    }

    // ---- children ----
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        if (idx < 0 || idx >= _children.Count) { GD.PushError($"Index p_index = {idx} is out of bounds (child count = {_children.Count})."); return null!; }
        return _children[idx];
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    public Node GetParent() => _parent!;
    public T GetParent<T>() where T : class => (T)(object)_parent!;

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("Parameter \"p_child\" is null."); return; }
        if (node == this) { GD.PushError($"Can't add child '{node.Name}' to itself."); return; }
        if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        if (node.Freed) { GD.PushError("Can't add a freed node."); return; }
        node._name = FreeName(node._name, node, forceReadableName);
        node._parent = this;
        _children.Add(node);
        if (Tree != null) node.EnterTree(Tree);
        ChildrenChanged();
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError($"Cannot remove child node '{node?.Name}' as it is not a child of this node."); return; }
        if (node.Tree != null) node.ExitTree();
        _children.Remove(node);
        node._parent = null;
        ChildrenChanged();
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode == null || childNode._parent != this) { GD.PushError("Child is not a child of this node."); return; }
        if (toIndex < 0) toIndex += _children.Count;
        toIndex = Math.Clamp(toIndex, 0, _children.Count - 1);
        _children.Remove(childNode);
        _children.Insert(toIndex, childNode);
        ChildrenChanged();
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        if (_parent == null) { GD.PushError("Node needs a parent to be reparented."); return; }
        var global = (this as Control)?.GlobalPosition;
        _parent.RemoveChild(this);
        newParent.AddChild(this);
        if (keepGlobalTransform && global is { } g && this is Control control) control.GlobalPositionSet(g);
    }

    internal virtual void ChildrenChanged() { }

    /// <summary>Keeps sibling names unique, as the engine does ("@Label@12" for an unnamed node, "Name2" when readable).</summary>
    string FreeName(string name, Node node, bool readable)
    {
        bool Taken(string candidate) => _children.Any(c => c != node && c._name == candidate);
        if (name.Length == 0) name = readable ? node.GetType().Name : $"@{node.GetType().Name}@{++_serial}";
        if (!Taken(name)) return name;
        if (!readable) return $"@{name}@{++_serial}";
        var stem = name.TrimEnd("0123456789".ToCharArray());
        for (var n = 2; ; n++) if (!Taken(stem + n)) return stem + n;
    }

    static string Validate(string name)
    {
        foreach (var bad in ".:@/\"%") name = name.Replace(bad, '_');
        return name;
    }

    // ---- paths ----
    public Node GetNode(NodePath path)
    {
        var node = Find(path.ToString());
        if (node == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{(Tree != null ? GetPath() : Name)}\").");
        return node!;
    }
    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public T? GetNodeOrNull<T>(NodePath path) where T : class => Find(path.ToString()) as T;

    internal Node? Find(string path)
    {
        if (path.Length == 0) return null;
        Node? current = this;
        if (path.StartsWith('/'))
        {
            if (Tree == null) return null;
            current = null;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0] != Tree.Root.Name) return null;
            current = Tree.Root;
            path = string.Join('/', parts.Skip(1));
            if (path.Length == 0) return current;
        }
        foreach (var part in path.Split('/'))
        {
            if (current == null) return null;
            if (part.Length == 0 || part == ".") continue;
            if (part == "..") { current = current._parent; continue; }
            if (part.StartsWith('%')) { current = current.FindUnique(part[1..]); continue; }
            current = current._children.FirstOrDefault(c => c._name == part);
        }
        return current;
    }

    /// <summary>"%Name": a node marked unique in the scene this node roots, or else in the scene it belongs to.</summary>
    Node? FindUnique(string name) => UniqueIn(this, name) ?? (Owner != null ? UniqueIn(Owner, name) : null);

    static Node? UniqueIn(Node owner, string name)
    {
        if (owner.OwnedUnique.TryGetValue(name, out var known) && !known.Freed && known.Owner == owner && known._name == name && owner.IsAncestorOf(known))
            return known;
        foreach (var child in owner._children)
        {
            var found = Search(child);
            if (found != null) return found;
        }
        return null;
        Node? Search(Node node)
        {
            if (node.UniqueName && node.Owner == owner && node._name == name) return owner.OwnedUnique[name] = node;
            foreach (var child in node._children) if (Search(child) is { } found) return found;
            return null;
        }
    }

    public NodePath GetPath()
    {
        if (Tree == null) { GD.PushError("Cannot get path of node as it is not in a scene tree."); return ""; }
        var names = new List<string>();
        for (var node = this; node != null; node = node._parent) names.Add(node._name);
        names.Reverse();
        return "/" + string.Join('/', names);
    }

    /// <summary>
    /// useUniquePath is ignored, so the path is built only from ".." steps and plain names. When it
    /// is true, Godot shortens the path through %unique names.
    /// </summary>
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        if (node == this) return ".";
        var common = this;
        var ups = 0;
        while (common != null && common != node && !common.IsAncestorOf(node)) { common = common._parent; ups++; }
        if (common == null) { GD.PushError("Nodes are not in the same tree."); return ""; }
        var down = new List<string>();
        for (var n = node; n != common; n = n._parent!) down.Add(n._name);
        down.Reverse();
        return string.Join('/', Enumerable.Repeat("..", ups).Concat(down));
    }

    public bool IsAncestorOf(Node node)
    {
        for (var n = node?._parent; n != null; n = n._parent) if (n == this) return true;
        return false;
    }

    // ---- tree ----
    public SceneTree GetTree()
    {
        if (Tree == null) GD.PushError("Parameter \"data.tree\" is null.");
        return Tree!;
    }
    public bool IsInsideTree() => Tree != null;
    public Viewport GetViewport()
    {
        for (var n = _parent; n != null; n = n._parent) if (n is Viewport viewport) return viewport;
        return (this as Viewport)!;
    }
    public Window GetWindow()
    {
        for (var n = _parent; n != null; n = n._parent) if (n is Window window) return window;
        return (this as Window)!;
    }
    public double GetProcessDeltaTime() => StandIn.FrameStep;
    public Tween CreateTween() => new(this);

    public void QueueFree()
    {
        if (Freed || QueuedForDeletion) return;
        QueuedForDeletion = true;
        SceneTree.DeleteQueue.Add(this);
    }

    /// <summary>Frees the node now: it leaves its parent (and the tree), and its children are freed with it.</summary>
    internal void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        FreeSubtree();
    }

    void FreeSubtree()
    {
        foreach (var child in _children.ToArray()) { child._parent = null; child.FreeSubtree(); }
        _children.Clear();
        SceneTree.Guard(() => _Notification(NotificationPredelete));
        Freed = true;
        Freeing();
    }
    internal virtual void Freeing() { }

    /// <summary>
    /// No _EnterTree callback exists or runs here, and no tree_entered signal is raised. Godot
    /// calls _EnterTree on each node as it enters the tree, but here only NotificationEnterTree and
    /// EnteredTree run.
    /// </summary>
    internal void EnterTree(SceneTree tree)
    {
        Propagate(this);
        Ready();
        void Propagate(Node node)
        {
            node.Tree = tree;
            SceneTree.Guard(() => node._Notification(NotificationEnterTree));
            node.EnteredTree();
            foreach (var child in node._children.ToArray()) if (child._parent == node) Propagate(child);
        }
    }

    void Ready()
    {
        foreach (var child in _children.ToArray()) if (child._parent == this && child.Tree != null) child.Ready();
        if (_ready || Tree == null || Freed) return;
        _ready = true;
        SceneTree.Guard(_Ready);
        SceneTree.Guard(() => _Notification(NotificationReady));
    }

    /// <summary>
    /// Only tree_exiting is raised here. Godot also raises tree_exited after the node has left the
    /// tree, and this stub never does.
    /// </summary>
    internal void ExitTree()
    {
        for (var i = _children.Count - 1; i >= 0; i--) if (i < _children.Count) _children[i].ExitTree();
        SceneTree.Guard(_ExitTree);
        Emit("tree_exiting");
        SceneTree.Guard(() => _Notification(NotificationExitTree));
        ExitedTree();
        Tree = null;
    }

    internal virtual void EnteredTree() { }
    internal virtual void ExitedTree() { }

    /// <summary>Whether the node runs this frame: its own mode, or its parent's when it inherits.</summary>
    internal bool CanProcess()
    {
        if (Tree == null) return false;
        var mode = ProcessMode;
        for (Node? n = this; mode == Inherit; ) { n = n?._parent; mode = n?.ProcessMode ?? Pausable; }
        return mode switch
        {
            ProcessModeEnum.Always => true,
            ProcessModeEnum.Disabled => false,
            WhenPaused => Tree.Paused,
            _ => !Tree.Paused,
        };
    }

    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var child in _children.ToArray())
            if (child._parent == this) foreach (var node in child.Subtree()) yield return node;
    }

    internal IReadOnlyList<Node> Children => _children;
    internal Node? Parent => _parent;

    internal virtual void Process(double delta) { }

    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _Process(double delta) { }
    public virtual void _Ready() { }
}

/// <summary>Counts down its wait time each frame it runs and raises Timeout, again and again.</summary>
public class Timer : Node
{
    /// <summary>
    /// _left stays -1 until Autostart sets it when the timer enters the tree. Unlike Godot's Timer,
    /// this one has no Start, Stop, OneShot or TimeLeft, so a timer without Autostart never fires
    /// and one with it repeats for as long as it is processed.
    /// </summary>
    double _left = -1;
    public Timer() { }
    public bool Autostart { get; set; }
    public double WaitTime { get; set; } = 1;
    public event Action? Timeout;
    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal == "timeout") { Timeout?.Invoke(); return true; }
        return base.RaiseSignal(signal, args);
    }
    internal override void EnteredTree() { if (Autostart && _left < 0) _left = WaitTime; }
    internal override void Process(double delta)
    {
        if (_left < 0) return;
        _left -= delta;
        if (_left > 1e-9) return;
        _left = Math.Max(_left + WaitTime, 1e-9);
        Emit("timeout");
    }
}

/// <summary>Plays nothing: there is no audio here.</summary>
public class AudioStreamPlayer : Node
{
    public AudioStreamPlayer() { }
    public AudioStream Stream { get; set; } = null!;
    public void Play(float fromPosition = 0) { }
}
