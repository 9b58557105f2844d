/*
 * Fills the Tokens row with pictures for either a resource count or a team roster, emptying the
 * row first each time and putting the exact figures in the tooltip.
 */
namespace LootGodot;
using Godot;

public partial class ResourceBox : Control {
    [Export] public Texture2D Background {get; set;}

    public override void _Ready() => GetNode<TextureRect>("Background").Texture = Background;

    private HBoxContainer Reset() {
        var tokens = GetNode<HBoxContainer>("Tokens");
        foreach (var child in tokens.GetChildren()) {
            tokens.RemoveChild(child);
            child.QueueFree();
        }
        return tokens;
    }

    public void SetCount(int value) {
        var tokens = Reset();
        var remaining = value;
        while (remaining > 0) {
            var visible = System.Math.Min(remaining, 10);
            remaining -= visible;
            // Each token stands for up to ten; widths share 145 px: value 25 gives tokens of 10,
            // 10, 5, each 145/3≈48 px wide, never above 65.
            var token = Card.Picture($"tokens_{visible}.png", new Vector2(System.Math.Min(65, 145.0f / System.Math.Max(1, (value + 9) / 10)), 65));
            tokens.AddChild(token);
        }
        TooltipText = value.ToString();
    }

    public void SetTeams(int available, int exhausted) {
        var tokens = Reset();
        for (var i = 0; i < available + exhausted; i++) {
            // Available teams cycle through ten pictures; exhausted ones share one picture, with
            // widths splitting 150 px up to 42.
            var team = Card.Picture(i < available ? $"team_{i % 10 + 1}.png" : "team_down.png", new Vector2(System.Math.Min(42, 150.0f / System.Math.Max(1, available + exhausted)), 65));
            tokens.AddChild(team);
        }
        TooltipText = $"{available} available working Teams; {exhausted} exhausted Teams";
    }
}
