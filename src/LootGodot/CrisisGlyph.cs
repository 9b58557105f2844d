/*
 * Draws a small emblem that scales with the control. When Warning is set it draws a framed
 * triangle with a bar and a dot inside. Otherwise it draws two mirrored shapes, each a shaft with
 * a five-sided head. All geometry is given in fractions of Size through Point.
 */
using Godot;

namespace LootGodot;

public partial class CrisisGlyph : Control
{
    public bool Warning { get; set; }
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Every point depends on Size, so a resize must trigger a redraw.
        Resized += QueueRedraw;
    }

    /// <summary>
    /// Maps fractional coordinates (0..1) to pixels, so the glyph scales with the control; e.g.
    /// Point(.5f, .5f) on a 40x40 control is (20, 20).
    /// </summary>
    Vector2 Point(float x, float y) => new Vector2(x * Size.X, y * Size.Y);

    public override void _Draw()
    {
        if (Warning)
        {
            DrawColoredPolygon(new[] { Point(.5f, .03f), Point(.98f, .94f), Point(.02f, .94f) }, Color.FromHtml("923529"));
            DrawColoredPolygon(new[] { Point(.5f, .15f), Point(.86f, .86f), Point(.14f, .86f) }, Color.FromHtml("eadbbd"));
            DrawLine(Point(.5f, .35f), Point(.5f, .62f), Color.FromHtml("302418"), 4, true);
            DrawCircle(Point(.5f, .76f), 2.5f, Color.FromHtml("302418"));
            return;
        }
        Color shaft = Color.FromHtml("3d3023"), metal = Color.FromHtml("916c40"), edge = Color.FromHtml("7c8077");
        foreach (bool mirror in new[] { false, true })
        {
            // Mirroring maps x to 1 - x, for example .18 to .82, so the second pass reflects the
            // first and the two shafts cross.
            Vector2 Axe(float x, float y) => Point(mirror ? 1f - x : x, y);
            DrawLine(Axe(.18f, .85f), Axe(.68f, .16f), shaft, 7, true);
            DrawLine(Axe(.18f, .85f), Axe(.68f, .16f), metal, 4, true);
            DrawColoredPolygon(new[] { Axe(.54f, .1f), Axe(.8f, .05f), Axe(.94f, .22f), Axe(.82f, .4f), Axe(.59f, .29f) }, shaft);
            DrawColoredPolygon(new[] { Axe(.59f, .14f), Axe(.78f, .1f), Axe(.88f, .22f), Axe(.79f, .33f), Axe(.63f, .25f) }, edge);
        }
    }
}
