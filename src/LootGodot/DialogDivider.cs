/*
 * Draws a centred diamond flanked by two thin Ink lines and redraws it on every resize.
 */
using Godot;

namespace LootGodot;

public partial class DialogDivider : Control
{
    public Color Ink { get; set; } = new Color(.43f, .31f, .19f, .55f);
    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; Resized += QueueRedraw; }
    public override void _Draw()
    {
        float y = Size.Y / 2;
        // Each line stops 17 px from the centre, leaving a 12 px gap beside the 5 px diamond tips.
        DrawLine(new Vector2(0, y), new Vector2(Size.X / 2 - 17, y + .4f), Ink, 1, true);
        DrawLine(new Vector2(Size.X / 2 + 17, y + .4f), new Vector2(Size.X, y), Ink, 1, true);
        var c = new Vector2(Size.X / 2, y);
        DrawColoredPolygon(new[] { c + new Vector2(0, -5), c + new Vector2(5, 0), c + new Vector2(0, 5), c + new Vector2(-5, 0) }, Ink);
    }
}
