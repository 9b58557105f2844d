/*
 * Paints fixed-position decorative linework for a round briefing: divider rules, a ringed dial,
 * and a row of three card shapes. Escalated recolours the dial in rust and adds a double rust
 * frame; a Tier of 1 to 3 highlights the matching card. Both values are set only at creation, and
 * coordinates are absolute pixels, not scaled by Size.
 */
namespace LootGodot;
using System.Linq;
using Godot;

public partial class RoundBriefingArtwork : Control {
    private static readonly Color Ink = new("695233");
    private static readonly Color Rust = new("85372a");
    public int Tier {get; init;}
    public bool Escalated {get; init;}

    public override void _Draw() {
        DrawLine(new Vector2(184, 125), new Vector2(1056, 125), new Color(0.4f, 0.31f, 0.2f, 0.45f), 1.5f, true);
        DrawLine(new Vector2(166, 286), new Vector2(1074, 286), Ink, 2, true);
        DrawLine(new Vector2(693, 320), new Vector2(693, 438), new Color(0.4f, 0.31f, 0.2f, 0.45f), 1.5f, true);
        if (Escalated) {
            var warning = new[] {new Vector2(127, 334), new Vector2(650, 318), new Vector2(652, 389), new Vector2(129, 405), new Vector2(127, 334)};
            DrawPolyline(warning, Rust, 3, true);
            DrawPolyline(new[] {new Vector2(133, 340), new Vector2(644, 324), new Vector2(646, 383), new Vector2(135, 399), new Vector2(133, 340)}, Rust, 1, true);
        }
        var center = new Vector2(790, 369);
        var outer = Escalated ? Rust : Ink;
        DrawArc(center, 65, 0, Mathf.Tau, 128, outer, 4, true);
        DrawArc(center, 58, 0, Mathf.Tau, 128, outer, 1.5f, true);
        // Fifty tick positions lie between radii 61 and 65; every index divisible by seven (0, 7,
        // …, 49) is skipped, leaving eight gaps and 42 ticks.
        for (var i = 0; i < 50; i++) {
            var angle = i * Mathf.Tau / 50;
            if (i % 7 == 0) continue;
            var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            DrawLine(center + outward * 61, center + outward * 65, new Color(outer, 0.65f), 2, true);
        }
        DrawLine(new Vector2(135, 535), new Vector2(1105, 535), Ink, 3, true);
        for (var i = 0; i < 3; i++) {
            var x = 144 + i * 337;
            // Cards sit 337 px apart, each an octagon 279 wide and 82 tall with 14 px clipped
            // corners; Append closes the outline for the border polyline.
            var card = new[] {new Vector2(x + 14, 494), new Vector2(x + 265, 494), new Vector2(x + 279, 508), new Vector2(x + 279, 562), new Vector2(x + 265, 576), new Vector2(x + 14, 576), new Vector2(x, 562), new Vector2(x, 508)};
            var selected = Tier == i + 1;
            DrawColoredPolygon(card, selected ? new Color("9b5d2c") : new Color("d5c39c"));
            DrawPolyline(card.Append(card[0]).ToArray(), selected ? new Color("4f321e") : new Color("9b8969"), selected ? 3 : 1.5f, true);
            // Round studs mark both side points of each card on the 535 baseline.
            foreach (var spike in new[] {x, x + 279}) {
                DrawCircle(new Vector2(spike, 535), 8, selected ? new Color("b1833b") : new Color("d0bd98"));
                DrawArc(new Vector2(spike, 535), 8, 0, Mathf.Tau, 24, Ink, 1.5f, true);
            }
        }
    }
}
