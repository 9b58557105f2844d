// Stands in for the Godot engine's input events and the built-in ui_* actions.
namespace Godot;

public enum Key : long { Escape = 4194305, Tab = 4194306, Enter = 4194309, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322 }
public enum JoyButton : long { A = 0, DpadRight = 14 }
public enum MouseButton : long { Left = 1 }
[Flags] public enum MouseButtonMask : long { Left = 1 }

/// <summary>The built-in actions: ui_accept is Enter (also keypad Enter, Space, joypad A), ui_cancel Escape (joypad B),
/// ui_focus_next Tab, ui_focus_prev Shift+Tab, ui_left/right/up/down the arrows and the d-pad.</summary>
public class InputEvent : Resource
{
    internal InputEvent() { }
    const long KpEnter = 4194310, Space = 32;
    static readonly Dictionary<string, (long[] Keys, bool Shift, long[] Joy)> Actions = new()
    {
        ["ui_accept"] = ([(long)Key.Enter, KpEnter, Space], false, [0]),
        ["ui_cancel"] = ([(long)Key.Escape], false, [1]),
        ["ui_focus_next"] = ([(long)Key.Tab], false, []),
        ["ui_focus_prev"] = ([(long)Key.Tab], true, []),
        ["ui_left"] = ([(long)Key.Left], false, [13]),
        ["ui_right"] = ([(long)Key.Right], false, [14]),
        ["ui_up"] = ([(long)Key.Up], false, [11]),
        ["ui_down"] = ([(long)Key.Down], false, [12]),
    };

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && (allowEcho || !IsEcho()) && IsAction(action, exactMatch);

    internal bool IsAction(string action, bool exactMatch = false)
    {
        // An action that is not in this table quietly gives false in this stub. Godot reports an
        // error for an action missing from the input map, then gives false.
        if (!Actions.TryGetValue(action, out var binding)) return false;
        // Only keys and joypad buttons can match here, so joypad motion never triggers ui_left,
        // ui_right, ui_up or ui_down. Godot's defaults also bind the left stick to those actions.
        return this switch
        {
            InputEventKey key => binding.Keys.Contains((long)key.Keycode) && (exactMatch ? key.ShiftPressed == binding.Shift : key.ShiftPressed || !binding.Shift),
            InputEventJoypadButton joy => binding.Joy.Contains((long)joy.ButtonIndex),
            _ => false,
        };
    }
    internal virtual bool IsPressed() => false;
    internal virtual bool IsEcho() => false;
}

public class InputEventFromWindow : InputEvent { internal InputEventFromWindow() { } }

public class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
    public bool ShiftPressed { get; internal set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public InputEventKey() { }
    public Key Keycode { get; set; }
    public bool Echo { get; internal set; }
    public bool Pressed { get; set; }
    internal override bool IsPressed() => Pressed;
    internal override bool IsEcho() => Echo;
    public override string ToString() => $"InputEventKey: keycode={Keycode}, pressed={Pressed}";
}

public class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 GlobalPosition { get; set; }
    public Vector2 Position { get; set; }
    /// <summary>A copy with the position in a control's own coordinates, as the gui hands it over.</summary>
    internal InputEventMouse Local(Vector2 position)
    {
        var copy = (InputEventMouse)MemberwiseClone();
        copy.Position = position;
        return copy;
    }
}

public class InputEventMouseButton : InputEventMouse
{
    public InputEventMouseButton() { }
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    internal override bool IsPressed() => Pressed;
    public override string ToString() => $"InputEventMouseButton: button_index={ButtonIndex}, pressed={Pressed}, position={Position}";
}

public class InputEventMouseMotion : InputEventMouse
{
    public InputEventMouseMotion() { }
    public Vector2 Relative { get; set; }
}

public class InputEventJoypadButton : InputEvent
{
    public InputEventJoypadButton() { }
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    internal override bool IsPressed() => Pressed;
}

public class InputEventJoypadMotion : InputEvent { internal InputEventJoypadMotion() { } }
