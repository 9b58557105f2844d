/*
 * Draws a thin inset rectangle with a short diagonal stroke inside each corner, redraws on every
 * resize and lets mouse input pass through.
 */
using Godot;

namespace LootGodot;

/// <summary>Subtle inset border with corner accents.</summary>
public partial class StatisticsField : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var c = new Color("725c3e");
        DrawRect(new Rect2(Vector2.One, Size - Vector2.One * 2f), c, false, 1.6f, true);
        foreach (var corner in new[] { new Vector2(1, 1), new Vector2(Size.X - 1, 1), new Vector2(1, Size.Y - 1), Size - Vector2.One })
        {
            // A corner on the left or top edge (coordinate 1) gets +1 so its stroke points inward,
            // while the bottom-right corner gets -1 on both axes.
            var sx = corner.X < 2f ? 1 : -1;
            var sy = corner.Y < 2f ? 1 : -1;
            DrawLine(corner + new Vector2(sx * 3, sy * 10), corner + new Vector2(sx * 10, sy * 3), c, 1f, true);
        }
    }
}
