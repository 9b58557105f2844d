/*
 * Draws a translucent parchment-coloured ragged patch behind the badge content, with fixed
 * padding, no mouse handling, and a redraw on every resize.
 */
namespace LootGodot;
using System.Linq;
using Godot;

public partial class ResourceBadge : PanelContainer {
    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty {ContentMarginLeft = 5, ContentMarginRight = 7, ContentMarginTop = 3, ContentMarginBottom = 3});
        Resized += QueueRedraw;
    }

    public override void _Draw() {
        // Points are fractions of Size, so the outline stretches to fit; on a 100×40 badge (0.48,
        // 0.04) lands at (48, 1.6).
        var scratch = new Vector2[] {new(0.02f, 0.2f), new(0.12f, 0.1f), new(0.3f, 0.14f), new(0.48f, 0.04f), new(0.67f, 0.1f), new(0.85f, 0.07f), new(0.98f, 0.25f), new(0.94f, 0.45f), new(1.0f, 0.7f), new(0.87f, 0.89f), new(0.66f, 0.85f), new(0.48f, 0.96f), new(0.29f, 0.88f), new(0.09f, 0.94f), new(0.01f, 0.72f), new(0.06f, 0.48f)};
        DrawColoredPolygon(scratch.Select(point => point * Size).ToArray(), new Color(0.94f, 0.87f, 0.71f, 0.94f));
    }
}
