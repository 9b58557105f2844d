/*
 * Lets the left mouse button drag this control's parent panel, keeping the panel inside the
 * viewport.
 */
using Godot;

namespace LootGodot;

public partial class DialogDrag : Control
{
    bool _dragging;
    public override void _Ready() => MouseDefaultCursorShape = CursorShape.Drag;
    public override void _GuiInput(InputEvent input)
    {
        if (input is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            _dragging = b.Pressed;
            AcceptEvent();
        }
        else if (_dragging && input is InputEventMouseMotion motion)
        {
            var panel = GetParent<Control>();
            var root = panel.GetParent<Control>();
            var offset = panel.Position + motion.Relative;
            var viewport = GetViewportRect().Size;
            var global = root.GlobalPosition;
            // The bounds subtract the root's global position so the panel's screen edges stay
            // inside the viewport, and Max pins an oversize panel to the top-left. For example, a
            // 1280 viewport, a 400-wide panel and a root at x 100 give X in -100..780.
            panel.Position = new Vector2(
                Mathf.Clamp(offset.X, -global.X, Mathf.Max(-global.X, viewport.X - panel.Size.X - global.X)),
                Mathf.Clamp(offset.Y, -global.Y, Mathf.Max(-global.Y, viewport.Y - panel.Size.Y - global.Y)));
            AcceptEvent();
        }
    }
    public override void _Input(InputEvent input)
    {
        if (input is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left && !b.Pressed) _dragging = false;
    }
}
