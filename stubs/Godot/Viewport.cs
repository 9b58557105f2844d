// Stands in for the Godot engine's Viewport and Window: focus owner, input routing, windows and dialogs.
namespace Godot;

/// <summary>Routes pushed input as the engine does: to the window popped up inside it if one is shown, else
/// _Input on its nodes (top nodes first), then the gui: keys to the focus owner, mouse buttons to the topmost
/// visible control under the point (then its parents while their filter passes); unhandled Tab / Shift+Tab /
/// arrows move the focus (FocusNext / FocusPrevious / FocusNeighbor*, else tree order).</summary>
public class Viewport : Node
{
    internal Viewport() { }
    internal Control? FocusOwner;
    internal bool InputHandled;
    internal Vector2 MousePosition;
    Control? _mouseFocus, _hovered;

    public bool Disable3D { get; set; }
    public bool TransparentBg { get; set; }
    public event Action? SizeChanged;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal == "size_changed") { SizeChanged?.Invoke(); return true; }
        return base.RaiseSignal(signal, args);
    }

    internal virtual Vector2I ViewportSize => new(0, 0);
    public Rect2 GetVisibleRect() => new(0, 0, ViewportSize.X, ViewportSize.Y);
    public ViewportTexture GetTexture() => new(this);
    public Control GuiGetFocusOwner() => FocusOwner!;
    public void SetInputAsHandled() => InputHandled = true;

    internal void SizeWasChanged()
    {
        Emit("size_changed");
        foreach (var child in Children) if (child is Control control) control.Relayout();
    }

    internal void SetFocus(Control? control)
    {
        if (FocusOwner == control) return;
        var previous = FocusOwner;
        FocusOwner = control;
        if (previous != null && !previous.Freed) previous.Emit("focus_exited");
        control?.Emit("focus_entered");
    }

    internal void ControlLeaving(Control control)
    {
        if (FocusOwner == control) SetFocus(null);
        if (_mouseFocus == control) _mouseFocus = null;
        if (_hovered == control) _hovered = null;
    }

    /// <summary>The nodes of this viewport (not of windows inside it), in tree order.</summary>
    IEnumerable<Node> OwnNodes()
    {
        IEnumerable<Node> Walk(Node node)
        {
            yield return node;
            foreach (var child in node.Children.ToArray())
                if (child is not Viewport) foreach (var n in Walk(child)) yield return n;
        }
        foreach (var child in Children.ToArray())
            if (child is not Viewport) foreach (var n in Walk(child)) yield return n;
    }

    /// <summary>The shown window inside this viewport that takes input, if any: the last one popped up.</summary>
    Window? FocusedSubwindow()
    {
        Window? found = null;
        foreach (var window in Window.Popups)
            if (window != this && window.Shown && window.Tree != null && !window.Freed && window.GetParent() is { } p && (p == this || p.GetViewport() == this))
                found = window;
        return found;
    }

    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (@event == null || Tree == null) return;
        if (FocusedSubwindow() is { } window) { window.PushInput(@event, inLocalCoords); return; }
        InputHandled = false;
        if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
        foreach (var node in OwnNodes().Reverse().ToArray())
        {
            if (node.Freed || node.Tree == null || !node.CanProcess()) continue;
            SceneTree.Guard(() => node._Input(@event));
            if (InputHandled) return;
        }
        switch (@event)
        {
            case InputEventMouseButton button: MouseButtonInput(button); break;
            case InputEventMouseMotion motion: MouseMotionInput(motion); break;
            default: KeyInput(@event); break;
        }
        if (!InputHandled) Unhandled(@event);
    }

    void KeyInput(InputEvent @event)
    {
        if (FocusOwner is { } focus && !focus.Freed && !focus.IsVisibleInTree()) SetFocus(null);
        if (FocusOwner is { } owner && owner.CanProcess()) SceneTree.Guard(() => owner.CallGuiInput(@event));
        if (InputHandled || !@event.IsPressed()) return;
        // Focus navigation the engine does for unhandled ui_focus_next / prev and the arrows.
        var from = FocusOwner;
        Control? to = null;
        // With no FocusNeighbor path set, the left and right arrows move nowhere, and up and down
        // take the previous or next focusable control in tree order. Godot instead picks the
        // nearest control lying in that direction on screen.
        if (@event.IsActionPressed("ui_focus_next", true, true)) to = Neighbour(from, n => n.FocusNext, +1);
        else if (@event.IsActionPressed("ui_focus_prev", true, true)) to = Neighbour(from, n => n.FocusPrevious, -1);
        else if (from != null && @event.IsActionPressed("ui_left", true)) to = Neighbour(from, n => n.FocusNeighborLeft, 0);
        else if (from != null && @event.IsActionPressed("ui_right", true)) to = Neighbour(from, n => n.FocusNeighborRight, 0);
        else if (from != null && @event.IsActionPressed("ui_up", true)) to = Neighbour(from, n => n.FocusNeighborTop, -1);
        else if (from != null && @event.IsActionPressed("ui_down", true)) to = Neighbour(from, n => n.FocusNeighborBottom, +1);
        else return;
        if (to != null) { to.GrabFocus(); InputHandled = true; }
    }

    /// <summary>The control's neighbour by its path, else the next / previous focusable control in tree order.</summary>
    Control? Neighbour(Control? from, Func<Control, NodePath> path, int step)
    {
        if (from != null && !path(from).IsEmpty && from.Find(path(from).ToString()) is Control named && named.Focusable) return named;
        if (step == 0) return null;
        var focusable = OwnNodes().OfType<Control>().Where(c => c.Focusable && c.CanProcess()).ToList();
        if (focusable.Count == 0) return null;
        var index = from == null ? -1 : focusable.IndexOf(from);
        if (index < 0) return step > 0 ? focusable[0] : focusable[^1];
        return focusable[(index + step + focusable.Count) % focusable.Count];
    }

    void MouseButtonInput(InputEventMouseButton button)
    {
        var target = button.Pressed ? ControlAt(button.Position) : _mouseFocus ?? ControlAt(button.Position);
        if (button.Pressed) _mouseFocus = target;
        else if (button.ButtonMask == 0) _mouseFocus = null;
        if (target == null) return;
        if (button.Pressed && button.ButtonIndex == MouseButton.Left && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
        Bubble(target, button);
    }

    void MouseMotionInput(InputEventMouseMotion motion)
    {
        var under = ControlAt(motion.Position);
        if (under != _hovered)
        {
            var old = _hovered;
            _hovered = under;
            if (old != null && !old.Freed) old.Emit("mouse_exited");
            under?.Emit("mouse_entered");
        }
        var target = _mouseFocus ?? under;
        if (target != null) Bubble(target, motion);
    }

    internal bool IsHovered(Control control) => _hovered == control;

    /// <summary>Gives a mouse event to the control and then its parents, until accepted or a Stop filter.</summary>
    void Bubble(Control control, InputEventMouse mouse)
    {
        for (Node? n = control; n is Control c; n = n.Parent)
        {
            if (c.Freed) break;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore && c.CanProcess())
            {
                var local = mouse.Local(c.GetGlobalTransformWithCanvas().AffineInverse() * mouse.Position);
                SceneTree.Guard(() => c.CallGuiInput(local));
            }
            if (InputHandled) return;
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) { InputHandled = true; return; }
        }
    }

    /// <summary>The topmost visible control under the point that takes the mouse (filter other than Ignore).</summary>
    internal Control? ControlAt(Vector2 point)
    {
        Control? Search(Node node)
        {
            for (var i = node.Children.Count - 1; i >= 0; i--)
            {
                var child = node.Children[i];
                if (child is Viewport) continue;
                if (child is CanvasItem { Visible: false }) continue;
                if (child is Control c && c.ClipContents && !c._HasPoint(c.GetGlobalTransformWithCanvas().AffineInverse() * point)) continue;
                if (Search(child) is { } found) return found;
                if (child is Control control && control.MouseFilter != Control.MouseFilterEnum.Ignore
                    && control._HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * point))
                    return control;
            }
            return null;
        }
        return Search(this);
    }

    /// <summary>
    /// Only an AcceptDialog's own Unhandled sees input that neither _Input nor the gui handled; no
    /// node's _UnhandledInput, _UnhandledKeyInput or _ShortcutInput is called in this stub, unlike
    /// Godot, which passes such input on to them.
    /// </summary>
    internal virtual void Unhandled(InputEvent @event) { }
}

public class SubViewport : Viewport
{
    /// <summary>
    /// Only Always is defined here, with Godot's value 4. The property's default is 0, whereas
    /// Godot's default is WhenVisible. The property is only stored and changes nothing.
    /// </summary>
    public enum UpdateMode { Always = 4 }
    public SubViewport() { }
    Vector2I _size = new(512, 512);
    public UpdateMode RenderTargetUpdateMode { get; set; }
    public Vector2I Size { get => _size; set { _size = value; SizeWasChanged(); } }
    internal override Vector2I ViewportSize => _size;
}

/// <summary>A window: the tree's root, or one inside it (shown or hidden, popped up centred).</summary>
public class Window : Viewport
{
    internal static readonly List<Window> Popups = [];
    internal bool Shown = true;
    Vector2I _size = new(100, 100);
    internal readonly ThemeOverrides Overrides = new();

    /// <summary>The root window's size: project.godot's display/window/size/viewport_*, else the game's 1920 x 1080.</summary>
    internal static Vector2I RootSize() => new(
        ProjectSettings.GetSetting("display/window/size/viewport_width", 1920).AsInt32(),
        ProjectSettings.GetSetting("display/window/size/viewport_height", 1080).AsInt32());

    public Vector2I MinSize { get; set; }
    public Vector2I Size { get => _size; set { if (_size == value) return; _size = value; SizeWasChanged(); } }
    internal override Vector2I ViewportSize => _size;
    public bool Borderless { get; set; }
    public bool Exclusive { get; set; }
    public bool Transient { get; set; }
    public bool Transparent { get; set; }
    public string Title { get; set; } = "";

    public event Action? CloseRequested;
    public event Action? MouseEntered;
    public event Action? MouseExited;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "close_requested": CloseRequested?.Invoke(); return true;
            case "mouse_entered": MouseEntered?.Invoke(); return true;
            case "mouse_exited": MouseExited?.Invoke(); return true;
            default: return base.RaiseSignal(signal, args);
        }
    }

    public Color GetThemeColor(StringName name, StringName? themeType = null) => ThemeLookup.Color(this, Overrides, name, themeType);
    public Font GetThemeFont(StringName name, StringName? themeType = null) => ThemeLookup.Font(this, Overrides, name, themeType);
    public int GetThemeFontSize(StringName name, StringName? themeType = null) => ThemeLookup.FontSize(this, Overrides, name, themeType);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Overrides.Styleboxes[name] = stylebox;

    /// <summary>The root window has the focus unless a window popped up inside it is shown.</summary>
    public bool HasFocus()
    {
        if (!Shown || Tree == null) return false;
        var top = Popups.LastOrDefault(w => w.Shown && w.Tree == Tree && !w.Freed);
        return top == null ? Tree.Root == this : top == this;
    }

    public void Hide()
    {
        if (!Shown) return;
        // Hiding or showing raises no visibility_changed here, unlike Godot's Window.
        Shown = false;
        Popups.Remove(this);
        SetFocus(null);
    }

    /// <summary>Shows the window centred, at least minsize big.</summary>
    public void PopupCentered(Vector2I? minsize = null)
    {
        // Only the size grows to at least minsize. The stub keeps no position, so nothing is
        // actually centred, unlike Godot, which places the window in the middle of its parent.
        if (minsize is { } min) _size = new(Math.Max(_size.X, min.X), Math.Max(_size.Y, min.Y));
        Show();
    }

    internal void Show()
    {
        Shown = true;
        Popups.Remove(this);
        Popups.Add(this);
        foreach (var child in Children) if (child is Control control) control.Relayout();
    }

    internal override void ExitedTree() { Popups.Remove(this); base.ExitedTree(); }
}

/// <summary>A dialog with an OK button: Enter (ui_accept) presses OK, Escape (ui_cancel) cancels. A host
/// may also press them by raising the signals "confirmed" or "canceled" (EmitSignal).</summary>
public class AcceptDialog : Window
{
    public AcceptDialog() { Shown = false; Exclusive = true; Transient = true; Size = new(200, 100); }
    public bool DialogHideOnOk { get; set; } = true;
    public string DialogText { get; set; } = "";
    public string OkButtonText { get; set; } = "OK";
    public event Action? Canceled;
    public event Action? Confirmed;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "canceled": Canceled?.Invoke(); return true;
            case "confirmed": Confirmed?.Invoke(); return true;
            default: return base.RaiseSignal(signal, args);
        }
    }

    internal override void Unhandled(InputEvent @event)
    {
        if (!CanProcess()) return;
        if (@event.IsActionPressed("ui_accept")) { SetInputAsHandled(); PressOk(); }
        else if (@event.IsActionPressed("ui_cancel")) { SetInputAsHandled(); PressCancel(); }
    }

    internal void PressOk()
    {
        if (DialogHideOnOk) Hide();
        Emit("confirmed");
    }

    internal void PressCancel()
    {
        Hide();
        Emit("canceled");
    }
}
