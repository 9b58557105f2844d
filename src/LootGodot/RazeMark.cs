/*
 * Overlays a faded, aspect-preserving image that ignores the mouse.
 */
using Godot;

namespace LootGodot;

public partial class RazeMark : Control
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var fire = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Assets/UI/Nordic/raze-fire.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = new Color(1, 1, 1, .6f),
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(fire);
        fire.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect preset is narrowed to 4%-96% of the width and 14%-84% of the height, so
        // the image follows this control's size.
        fire.AnchorLeft = .04f; fire.AnchorRight = .96f; fire.AnchorTop = .14f; fire.AnchorBottom = .84f;
    }
}
