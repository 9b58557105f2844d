// Stands in for the Godot engine's CanvasItem and Control: visibility, layout by anchors and offsets, theme, focus.
namespace Godot;

/// <summary>Nothing is drawn: Draw* calls do nothing, but a queued redraw still calls _Draw at the end of the frame.</summary>
public class CanvasItem : Node
{
    internal CanvasItem() { }
    public enum TextureFilterEnum { LinearWithMipmaps = 4 }
    public new class SignalName : Node.SignalName { }
    public new class PropertyName : Node.PropertyName { }

    internal static readonly HashSet<CanvasItem> RedrawQueue = [];
    bool _visible = true;

    public TextureFilterEnum TextureFilter { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public bool ShowBehindParent { get; set; }
    public int ZIndex { get; set; }
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityChanged();
            if (value) QueueRedraw();
        }
    }

    internal virtual void VisibilityChanged() { }
    internal override void EnteredTree() { QueueRedraw(); base.EnteredTree(); }

    public void Hide() => Visible = false;
    public void Show() => Visible = true;
    public void QueueRedraw() { if (Tree != null) RedrawQueue.Add(this); }

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();

    /// <summary>This item's transform within its viewport: the parent items' transforms and its own.</summary>
    public Transform2D GetGlobalTransformWithCanvas()
    {
        var transform = LocalTransform();
        for (var n = Parent; n is CanvasItem item; n = n.Parent) transform = item.LocalTransform() * transform;
        return transform;
    }
    internal virtual Transform2D LocalTransform() => Transform2D.Identity;

    public Vector2 GetLocalMousePosition() => GetGlobalTransformWithCanvas().AffineInverse() * (GetViewport()?.MousePosition ?? Vector2.Zero);

    public bool IsVisibleInTree()
    {
        if (Tree == null) return false;
        for (Node? n = this; n != null; n = n.Parent)
        {
            if (n is CanvasItem { Visible: false }) return false;
            if (n is Window { Shown: false }) return false;
        }
        return true;
    }

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1, float dash = 2, bool aligned = true, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

    public virtual void _Draw() { }

    /// <summary>Calls _Draw on the items queued for a redraw that are visible.</summary>
    internal static void DrawQueued()
    {
        if (RedrawQueue.Count == 0) return;
        var items = RedrawQueue.ToArray();
        RedrawQueue.Clear();
        foreach (var item in items)
            if (!item.Freed && item.IsVisibleInTree()) SceneTree.Guard(item._Draw);
    }
}

public class Node2D : CanvasItem { internal Node2D() { } }

public class Sprite2D : Node2D
{
    public Sprite2D() { }
    public Texture2D Texture { get; set; } = null!;
    public bool Centered { get; set; } = true;
}

public class Control : CanvasItem
{
    public enum CursorShape { PointingHand = 2, Drag = 6 }
    public enum FocusModeEnum { None = 0, All = 2 }
    public enum LayoutPreset { TopRight = 1, FullRect = 15 }
    public enum LayoutPresetMode { Minsize = 0 }
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, ExpandFill = 3, ShrinkCenter = 4 }
    public delegate void GuiInputEventHandler(InputEvent @event);
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
    }
    public new class PropertyName : CanvasItem.PropertyName { }

    // Left, top, right, bottom, as the engine keeps them.
    readonly float[] _anchor = new float[4];
    readonly float[] _offset = new float[4];
    Vector2 _customMinimumSize, _scale = Vector2.One, _lastSize;
    Theme? _theme;
    internal readonly ThemeOverrides Overrides = new();

    public Control() { }

    public CursorShape MouseDefaultCursorShape { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = (SizeFlags)1;
    public SizeFlags SizeFlagsVertical { get; set; } = (SizeFlags)1;
    public NodePath FocusNeighborBottom { get; set; } = "";
    public NodePath FocusNeighborLeft { get; set; } = "";
    public NodePath FocusNeighborRight { get; set; } = "";
    public NodePath FocusNeighborTop { get; set; } = "";
    public NodePath FocusNext { get; set; } = "";
    public NodePath FocusPrevious { get; set; } = "";
    public Theme Theme { get => _theme!; set => _theme = value; }
    public Vector2 PivotOffset { get; set; }
    public bool ClipContents { get; set; }
    public float Rotation { get; set; }
    public string TooltipText { get; set; } = "";

    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "focus_entered": FocusEntered?.Invoke(); return true;
            case "focus_exited": FocusExited?.Invoke(); return true;
            case "mouse_entered": MouseEntered?.Invoke(); return true;
            case "mouse_exited": MouseExited?.Invoke(); return true;
            case "resized": Resized?.Invoke(); return true;
            case "gui_input": GuiInput?.Invoke((Arg(args, 0).Obj as InputEvent)!); return true;
            default: return base.RaiseSignal(signal, args);
        }
    }

    // ---- layout: position and size follow from the anchors (fractions of the parent's rect) and offsets ----
    internal Vector2 ParentSize() => Parent switch
    {
        Control control => control.Size,
        Viewport viewport => viewport.GetVisibleRect().Size,
        _ => Tree != null ? GetViewportRect().Size : Vector2.Zero,
    };

    public Vector2 Position
    {
        get { var p = ParentSize(); return new(_anchor[0] * p.X + _offset[0], _anchor[1] * p.Y + _offset[1]); }
        set => SetRect(value, Size);
    }

    public Vector2 Size
    {
        get
        {
            var p = ParentSize();
            var position = Position;
            var size = new Vector2(_anchor[2] * p.X + _offset[2] - position.X, _anchor[3] * p.Y + _offset[3] - position.Y);
            var min = GetCombinedMinimumSize();
            return new(MathF.Max(size.X, min.X), MathF.Max(size.Y, min.Y));
        }
        set
        {
            var min = GetCombinedMinimumSize();
            SetRect(Position, new Vector2(MathF.Max(value.X, min.X), MathF.Max(value.Y, min.Y)));
        }
    }

    void SetRect(Vector2 position, Vector2 size)
    {
        var p = ParentSize();
        _offset[0] = position.X - _anchor[0] * p.X;
        _offset[1] = position.Y - _anchor[1] * p.Y;
        _offset[2] = position.X + size.X - _anchor[2] * p.X;
        _offset[3] = position.Y + size.Y - _anchor[3] * p.Y;
        Relayout();
    }

    public Vector2 Scale { get => _scale; set => _scale = value; }
    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set { _customMinimumSize = value; Relayout(); }
    }
    /// <summary>
    /// GlobalPosition has no setter in this stub, unlike Godot's Control, where assigning it moves
    /// the control; GlobalPositionSet does that move here by mapping the point through the inverse
    /// of the parent's transform.
    /// </summary>
    public Vector2 GlobalPosition => GetGlobalTransformWithCanvas().Origin;
    internal void GlobalPositionSet(Vector2 global)
    {
        var parent = Parent is CanvasItem item ? item.GetGlobalTransformWithCanvas() : Transform2D.Identity;
        Position = parent.AffineInverse() * global;
    }
    internal override Transform2D LocalTransform() => Transform2D.Make(Position, Rotation, _scale, PivotOffset);

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(Side.Left, value, true); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(Side.Top, value, true); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(Side.Right, value, true); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(Side.Bottom, value, true); }
    public float OffsetLeft { get => _offset[0]; set { _offset[0] = value; Relayout(); } }
    public float OffsetTop { get => _offset[1]; set { _offset[1] = value; Relayout(); } }
    public float OffsetRight { get => _offset[2]; set { _offset[2] = value; Relayout(); } }
    public float OffsetBottom { get => _offset[3]; set { _offset[3] = value; Relayout(); } }

    /// <summary>As the anchor_* properties: the offsets stay, and a crossing anchor pushes the opposite one.</summary>
    void SetAnchor(Side side, float anchor, bool pushOpposite)
    {
        int s = (int)side, o = (s + 2) % 4;
        _anchor[s] = anchor;
        if ((s < 2 && _anchor[s] > _anchor[o]) || (s >= 2 && _anchor[s] < _anchor[o]))
        {
            if (pushOpposite) _anchor[o] = _anchor[s]; else _anchor[s] = _anchor[o];
        }
        Relayout();
    }

    public void SetAnchorAndOffset(Side side, float anchor, float offset, bool pushOppositeAnchor = false)
    {
        SetAnchor(side, anchor, pushOppositeAnchor);
        _offset[(int)side] = offset;
        Relayout();
    }

    static readonly Dictionary<int, float[]> PresetAnchors = new()
    {
        [0] = [0, 0, 0, 0], [1] = [1, 0, 1, 0], [2] = [0, 1, 0, 1], [3] = [1, 1, 1, 1],
        [4] = [0, .5f, 0, .5f], [5] = [.5f, 0, .5f, 0], [6] = [1, .5f, 1, .5f], [7] = [.5f, 1, .5f, 1],
        [8] = [.5f, .5f, .5f, .5f], [9] = [0, 0, 0, 1], [10] = [0, 0, 1, 0], [11] = [1, 0, 1, 1],
        [12] = [0, 1, 1, 1], [13] = [0, .5f, 1, .5f], [14] = [.5f, 0, .5f, 1], [15] = [0, 0, 1, 1],
    };

    /// <summary>Places the control in its parent's rect by the preset; Minsize mode sizes it to its minimum size.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        if (!PresetAnchors.TryGetValue((int)preset, out var anchors)) return;
        var size = Size;
        var min = GetCombinedMinimumSize();
        var mode = (int)resizeMode;
        if (mode is 0 or 2) size.X = min.X;
        if (mode is 0 or 1) size.Y = min.Y;
        for (var side = 0; side < 4; side++)
        {
            _anchor[side] = anchors[side];
            var extent = side % 2 == 0 ? size.X : size.Y;
            var category = anchors[side];
            _offset[side] = side < 2
                ? (category == 0 ? margin : category == 1 ? -extent - margin : -extent / 2)
                : (category == 0 ? extent + margin : category == 1 ? -margin : extent / 2);
        }
        Relayout();
    }

    public Rect2 GetRect() => new(Position, Size);
    public Rect2 GetGlobalRect() => new(GlobalPosition, Size * GlobalScale());
    Vector2 GlobalScale()
    {
        var scale = _scale;
        for (var n = Parent; n is Control control; n = n.Parent) scale *= control._scale;
        return scale;
    }
    /// <summary>
    /// This is always zero in this stub, unlike Godot, where a Label or a Button reports a minimum
    /// size from its text, font and style; here only CustomMinimumSize keeps Size from shrinking.
    /// </summary>
    public Vector2 GetMinimumSize() => Vector2.Zero;
    public Vector2 GetCombinedMinimumSize()
    {
        var own = GetMinimumSize();
        return new(MathF.Max(own.X, _customMinimumSize.X), MathF.Max(own.Y, _customMinimumSize.Y));
    }

    /// <summary>Raises Resized when the size changed, and lets the children follow.</summary>
    internal void Relayout()
    {
        if (Tree == null) return;
        var size = Size;
        if (size == _lastSize) return;
        _lastSize = size;
        Emit("resized");
        QueueRedraw();
        foreach (var child in Children) if (child is Control control) control.Relayout();
    }

    internal override void EnteredTree() { _lastSize = Size; base.EnteredTree(); }
    internal override void ExitedTree()
    {
        var viewport = GetViewport();
        if (viewport != null) viewport.ControlLeaving(this);
        base.ExitedTree();
    }
    internal override void VisibilityChanged()
    {
        if (!Visible && GetViewport() is { } viewport && viewport.FocusOwner is { } focus && (focus == this || IsAncestorOf(focus)))
            viewport.SetFocus(null);
    }

    // ---- focus ----
    public bool HasFocus() => GetViewport()?.FocusOwner == this;
    public void GrabFocus()
    {
        if (Tree == null) { GD.PushError("Condition \"!is_inside_tree()\" is true."); return; }
        if (FocusMode == FocusModeEnum.None) { GD.PushWarning("This control can't grab focus. Use set_focus_mode() to allow a control to get focus."); return; }
        GetViewport().SetFocus(this);
    }
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    // ---- theme ----
    public void AddThemeColorOverride(StringName name, Color color) { Overrides.Colors[name] = color; QueueRedraw(); }
    public void AddThemeConstantOverride(StringName name, int constant) { Overrides.Constants[name] = constant; QueueRedraw(); }
    public void AddThemeFontOverride(StringName name, Font font) { Overrides.Fonts[name] = font; QueueRedraw(); }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { Overrides.FontSizes[name] = fontSize; QueueRedraw(); }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { Overrides.Styleboxes[name] = stylebox; QueueRedraw(); }
    public Color GetThemeColor(StringName name, StringName? themeType = null) => ThemeLookup.Color(this, Overrides, name, themeType);
    public Font GetThemeFont(StringName name, StringName? themeType = null) => ThemeLookup.Font(this, Overrides, name, themeType);
    public int GetThemeFontSize(StringName name, StringName? themeType = null) => ThemeLookup.FontSize(this, Overrides, name, themeType);
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) => ThemeLookup.Stylebox(this, Overrides, name, themeType);

    // ---- input ----
    public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, Size).HasPoint(point);
    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>The engine's gui input of this control: the GuiInput event, then _GuiInput, then its own handling.</summary>
    internal void CallGuiInput(InputEvent @event)
    {
        Emit("gui_input", @event);
        if (GetViewport() is { InputHandled: true }) return;
        _GuiInput(@event);
        if (GetViewport() is { InputHandled: true }) return;
        OwnGuiInput(@event);
    }
    internal virtual void OwnGuiInput(InputEvent @event) { }
    internal bool Focusable => FocusMode != FocusModeEnum.None && IsVisibleInTree();
}

/// <summary>Theme overrides a control or window keeps.</summary>
internal sealed class ThemeOverrides
{
    internal readonly Dictionary<string, Color> Colors = [];
    internal readonly Dictionary<string, int> Constants = [];
    internal readonly Dictionary<string, Font> Fonts = [];
    internal readonly Dictionary<string, int> FontSizes = [];
    internal readonly Dictionary<string, StyleBox> Styleboxes = [];
}

/// <summary>The engine's theme lookup: the control's overrides, then the Theme of it or its ancestors for its
/// class (and base classes) or the given type, then the default.</summary>
internal static class ThemeLookup
{
    internal static readonly Font DefaultFont = new();
    internal static readonly StyleBox DefaultStylebox = new StyleBoxFlat();

    static IEnumerable<string> Types(Node node, StringName? themeType)
    {
        if (themeType is not null && themeType.ToString().Length > 0) { yield return themeType; yield break; }
        for (var type = node.GetType(); type != null && type != typeof(GodotObject); type = type.BaseType)
            if (type.Namespace == "Godot") yield return type.Name;
    }

    static bool OwnType(Node node, StringName? themeType) =>
        themeType is null || themeType.ToString().Length == 0 || Types(node, null).FirstOrDefault() == themeType.ToString();

    static T Find<T>(Node node, ThemeOverrides overrides, Func<ThemeOverrides, Dictionary<string, T>> pick, string kind, string name, StringName? themeType, T fallback)
    {
        if (OwnType(node, themeType) && pick(overrides).TryGetValue(name, out var own)) return own;
        var types = Types(node, themeType).ToArray();
        for (Node? n = node; n != null; n = n.Parent)
        {
            // Only the Theme of Control ancestors is read here, while Godot also uses a Window's
            // theme. When nothing is found, the fixed fallback is returned without looking in the
            // project's or the engine's default theme, which Godot does.
            var theme = n switch { Control c => c.Theme, _ => null };
            if (theme == null) continue;
            foreach (var type in types)
                if (theme.Items.TryGetValue((kind, name, type), out var item) && item is T found) return found;
        }
        return fallback;
    }

    internal static Color Color(Node node, ThemeOverrides o, string name, StringName? type) =>
        Find(node, o, x => x.Colors, "color", name, type, name.Contains("font") ? new Color(0.875f, 0.875f, 0.875f) : new Color(0, 0, 0));
    internal static Font Font(Node node, ThemeOverrides o, string name, StringName? type) => Find(node, o, x => x.Fonts, "font", name, type, DefaultFont);
    internal static int FontSize(Node node, ThemeOverrides o, string name, StringName? type) => Find(node, o, x => x.FontSizes, "font_size", name, type, 16);
    internal static StyleBox Stylebox(Node node, ThemeOverrides o, string name, StringName? type) => Find(node, o, x => x.Styleboxes, "stylebox", name, type, DefaultStylebox);
}

public class Theme : Resource
{
    internal readonly Dictionary<(string Kind, string Name, string Type), object> Items = [];
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Items[("stylebox", name, themeType)] = texture;
}
