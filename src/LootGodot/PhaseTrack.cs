/*
 * Draws a row of six slots along a rule, with a marker that can sit on a slot or between slots.
 * PhaseIndex snaps the marker to a slot, while MarkerIndex and MarkerLift allow fractional and
 * raised positions.
 */
using Godot;

namespace LootGodot;

public partial class PhaseTrack : Control
{
    public bool MarkerVisible { get; set; } = true;
    public float MarkerLift { get; set; }
    public float MarkerIndex { get; set; }
    int _phaseIndex;
    public int PhaseIndex { get => _phaseIndex; set { _phaseIndex = value; MarkerIndex = value; } }
    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; Resized += QueueRedraw; }
    public override void _Draw()
    {
        // The slots sit at odd twelfths of the width, so 600 px gives centres at 50, 150, ...,
        // 550.
        float inset = Size.X / 12f, spacing = Size.X / 6f;
        DrawLine(new Vector2(inset, 27), new Vector2(Size.X - inset, 27), Color.FromHtml("89724b"), 1, true);
        for (int i = 0; i < 6; i++)
        {
            var pos = new Vector2(inset + i * spacing, 27);
            DrawTextureRect(Card.LoadImage("pluppspot.png"), new Rect2(pos - new Vector2(21, 18), new Vector2(42, 36)), false);
        }
        if (!MarkerVisible) return;
        var marker = new Vector2(inset + MarkerIndex * spacing, 27 - MarkerLift);
        DrawTextureRect(Card.LoadImage("plupp.png"), new Rect2(marker - new Vector2(13, 13), new Vector2(26, 26)), false);
    }
}
