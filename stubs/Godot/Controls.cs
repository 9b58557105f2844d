// Stands in for the Godot engine's controls: buttons, labels, rects and containers (which lay nothing out).
using System.Text;

namespace Godot;

/// <summary>A button presses on a left-click release or an ui_accept key release while focused (not when
/// disabled); a toggle button (CheckBox) flips ButtonPressed and raises Toggled before Pressed.</summary>
public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    bool _pressed, _pressAttempt;
    internal bool ToggleMode;

    internal BaseButton() { FocusMode = FocusModeEnum.All; }

    public bool Disabled { get; set; }
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            QueueRedraw();
            Emit("toggled", value);
        }
    }
    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        switch (signal)
        {
            case "pressed": Pressed?.Invoke(); return true;
            case "toggled": Toggled?.Invoke(Arg(args, 0).AsBool()); return true;
            default: return base.RaiseSignal(signal, args);
        }
    }

    public bool IsHovered() => GetViewport()?.IsHovered(this) == true;
    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) { _pressed = pressed; QueueRedraw(); } }

    internal override void OwnGuiInput(InputEvent @event)
    {
        if (Disabled) return;
        var mouse = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left };
        var accept = !mouse && @event.IsAction("ui_accept") && !@event.IsEcho();
        if (!mouse && !accept) return;
        if (@event.IsPressed()) _pressAttempt = true;
        else if (_pressAttempt)
        {
            _pressAttempt = false;
            var inside = @event is not InputEventMouseButton button || _HasPoint(button.Position);
            if (inside) Press();
        }
        AcceptEvent();
    }

    /// <summary>What a click does: a toggle flips first, then Pressed.</summary>
    internal void Press()
    {
        if (ToggleMode) { _pressed = !_pressed; Emit("toggled", _pressed); }
        Emit("pressed");
        Pressing();
    }
    internal virtual void Pressing() { }
}

public class Button : BaseButton
{
    public new class SignalName : BaseButton.SignalName { }
    public Button() { }
    public bool Flat { get; set; }
    public string Text { get; set; } = "";
}

public class CheckBox : Button
{
    public CheckBox() { ToggleMode = true; }
}

public class LinkButton : BaseButton
{
    public LinkButton() { MouseDefaultCursorShape = CursorShape.PointingHand; }
    public string Text { get; set; } = "";
    public string Uri { get; set; } = "";
    internal override void Pressing() { if (Uri.Length > 0) OS.ShellOpen(Uri); }
}

/// <summary>Keeps its items; Select (and Selected) shows an item's text without raising ItemSelected.</summary>
public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);
    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
    internal readonly List<(string Label, int Id)> Items = [];
    int _selected = -1;
    public OptionButton() { }
    public int Selected { get => _selected; set => Select(value); }
    public event ItemSelectedEventHandler? ItemSelected;

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal == "item_selected") { ItemSelected?.Invoke(Arg(args, 0).AsInt32()); return true; }
        return base.RaiseSignal(signal, args);
    }

    public void AddItem(string label, int id = -1)
    {
        Items.Add((label, id < 0 ? Items.Count : id));
        if (Items.Count == 1) Select(0);
    }

    public void Select(int idx)
    {
        if (idx < -1 || idx >= Items.Count) { GD.PushError($"Index p_idx = {idx} is out of bounds (items count = {Items.Count})."); return; }
        _selected = idx;
        Text = idx < 0 ? "" : Items[idx].Label;
    }
}

public class TextureButton : BaseButton
{
    public enum StretchModeEnum { KeepAspectCentered = 5 }
    public TextureButton() { }
    public Texture2D TextureDisabled { get; set; } = null!;
    public Texture2D TextureHover { get; set; } = null!;
    public Texture2D TextureNormal { get; set; } = null!;
    public Texture2D TexturePressed { get; set; } = null!;
    public StretchModeEnum StretchMode { get; set; }
    public bool IgnoreTextureSize { get; set; }
}

public class Label : Control
{
    public Label() { MouseFilter = MouseFilterEnum.Ignore; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public bool ClipText { get; set; }
    public string Text { get; set; } = "";
}

public class RichTextLabel : Control
{
    internal readonly StringBuilder Text = new();
    public RichTextLabel() { }
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public void AddText(string text) => Text.Append(text);
    /// <summary>
    /// PushFont and Pop have empty bodies in this stub, so AddText collects plain text with no font
    /// or size, while Godot keeps a stack of formatting for the text that follows.
    /// </summary>
    public void Pop() { }
    public void PushFont(Font font, int fontSize = 0) { }
}

public class ColorRect : Control
{
    public ColorRect() { }
    public Color Color { get; set; } = Colors.White;
}

public class Panel : Control
{
    public Panel() { }
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { IgnoreSize = 1 }
    public enum StretchModeEnum { Scale = 0, KeepAspectCentered = 5, KeepAspectCovered = 6 }
    public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
    public Texture2D Texture { get; set; } = null!;
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public class NinePatchRect : Control
{
    public NinePatchRect() { MouseFilter = MouseFilterEnum.Ignore; }
    public Texture2D Texture { get; set; } = null!;
    public bool DrawCenter { get; set; } = true;
    public int PatchMarginBottom { get; set; }
    public int PatchMarginLeft { get; set; }
    public int PatchMarginRight { get; set; }
    public int PatchMarginTop { get; set; }
}

/// <summary>Containers keep their children where the children put themselves: there is no layout here.</summary>
public class Container : Control
{
    public new class PropertyName : Control.PropertyName { }
    internal Container() { MouseFilter = MouseFilterEnum.Pass; }
}

public class BoxContainer : Container
{
    internal BoxContainer() { }
    public enum AlignmentMode { Center = 1 }
    public AlignmentMode Alignment { get; set; }
}

public class HBoxContainer : BoxContainer { public HBoxContainer() { } }
public class VBoxContainer : BoxContainer { public VBoxContainer() { } }
public class FlowContainer : Container { internal FlowContainer() { } }
public class HFlowContainer : FlowContainer { public HFlowContainer() { } }
public class PanelContainer : Container { public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; } }

public class GridContainer : Container
{
    public GridContainer() { }
    public int Columns { get; set; } = 1;
}

public class Range : Control
{
    internal Range() { }
    internal double Max = 100, PageSize;
    public double MaxValue => Max;
    public double Page => PageSize;
}

public class ScrollBar : Range { internal ScrollBar() { } }
public class VScrollBar : ScrollBar { internal VScrollBar() { } }

/// <summary>Keeps its scroll value; its scroll bar's range is its content's height and its page its own height.</summary>
public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled = 0, Auto = 1 }
    public new class PropertyName : Container.PropertyName
    {
        public static readonly StringName ScrollVertical = "scroll_vertical";
    }
    readonly VScrollBar _bar = new();
    int _scroll;
    public ScrollContainer() { MouseFilter = MouseFilterEnum.Stop; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    /// <summary>
    /// The value is clamped only at zero here. In Godot it also stops at the scroll bar's maximum
    /// less its page, so a large value cannot scroll past the content.
    /// </summary>
    public int ScrollVertical { get => _scroll; set => _scroll = Math.Max(0, value); }

    public VScrollBar GetVScrollBar()
    {
        var content = Children.OfType<Control>().Select(c => c.Position.Y + c.Size.Y).DefaultIfEmpty(0).Max();
        _bar.Max = Math.Max(content, Size.Y);
        _bar.PageSize = Size.Y;
        return _bar;
    }

    /// <summary>Scrolls just enough for the control (a descendant) to be in view.</summary>
    public void EnsureControlVisible(Control control)
    {
        if (!IsAncestorOf(control)) { GD.PushError("Condition \"!is_ancestor_of(p_control)\" is true."); return; }
        var top = control.GlobalPosition.Y - GlobalPosition.Y + _scroll;
        var bottom = top + control.Size.Y;
        if (top < _scroll) ScrollVertical = (int)top;
        else if (bottom > _scroll + Size.Y) ScrollVertical = (int)(bottom - Size.Y);
    }
}
