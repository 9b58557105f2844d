/*
 * Builds a full-screen tutorial overlay with a text panel and Skip and Continue buttons. Each
 * frame it outlines the target controls and draws an arrow from the panel to the first target.
 * Configure must run before the node processes, because _Process, _Draw and Press use the panel
 * and the buttons it creates. The overlay catches mouse input everywhere except over
 * AllowedControl's rect. It swallows key and joypad input unless focus is inside the overlay.
 * Press reports the choice once through Dismiss, passing true for skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace LootGodot;

public partial class TutorialDialog : Control {
    /// <summary>
    /// These callbacks are queried every frame, so targets can move, appear or be freed; invalid or
    /// hidden ones are skipped.
    /// </summary>
    public Func<IEnumerable<Control>> Targets { get; set; } = () => Array.Empty<Control>();
    public Func<Control?> AllowedControl { get; set; } = () => null;
    public Action<bool>? Dismiss { get; set; }
    public PanelContainer Panel { get; private set; } = null!;
    public Button ContinueButton { get; private set; } = null!;
    public Button SkipButton { get; private set; } = null!;
    public IReadOnlyList<Rect2> HighlightRects => _highlightRects;
    /// <summary>
    /// While set, presses are ignored and no pass-through area is kept.
    /// </summary>
    public bool Closing { get; set; }
    private readonly List<Rect2> _highlightRects = [];
    /// <summary>
    /// The allowed control's rect in this overlay's local space; null means mouse input is blocked
    /// everywhere.
    /// </summary>
    private Rect2? _allowed;
    /// <summary>
    /// Latches on the first press so Dismiss fires at most once.
    /// </summary>
    private bool _pressed;
    public void Configure(string title, string text, string progress) {
        Name = "Tutorial";
        ZIndex = 700;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Panel = new() { Name = "Panel", MouseFilter = MouseFilterEnum.Stop };
        AddChild(Panel);
        Panel.AddThemeStyleboxOverride("panel", NordicSkin.DarkWoodFrame());
        VBoxContainer layout = new();
        layout.AddThemeConstantOverride("separation", 16);
        Panel.AddChild(layout);
        Label progressLabel = Label("Progress", $"FIRST ROUND GUIDE  ·  {progress}", 21, true);
        progressLabel.AddThemeColorOverride("font_color", new("d9b777"));
        Label("Title", title, 38, true);
        Label("Text", text, 23);
        HBoxContainer actions = new() { Name = "Actions" };
        actions.AddThemeConstantOverride("separation", 12);
        layout.AddChild(actions);
        SkipButton = new() { Name = "Skip", Text = "Skip tutorial", SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new(0, 58) };
        ContinueButton = new() { Name = "Continue", Text = "Continue", SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new(0, 58) };
        actions.AddChild(SkipButton); actions.AddChild(ContinueButton);
        // Tab and arrow focus moves only between the two buttons, so focus stays inside the
        // overlay, which _Input relies on to let key events through.
        SkipButton.FocusNext = SkipButton.FocusPrevious = ContinueButton.GetPath();
        ContinueButton.FocusNext = ContinueButton.FocusPrevious = SkipButton.GetPath();
        SkipButton.FocusNeighborLeft = SkipButton.FocusNeighborRight = ContinueButton.GetPath();
        ContinueButton.FocusNeighborLeft = ContinueButton.FocusNeighborRight = SkipButton.GetPath();
        SkipButton.Pressed += () => Press(true);
        ContinueButton.Pressed += () => Press(false);
        ContinueButton.GrabFocus();

        // Each label is appended to the layout in call order, so progress, title and text sit
        // above the actions row added before them in code.
        Godot.Label Label(string name, string value, int size, bool condensed = false) {
            Godot.Label label = new() { Name = name, Text = value, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
            label.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/" + (condensed ? "BebasNeue-Regular.ttf" : "BreeSerif-Regular.ttf")));
            label.AddThemeFontSizeOverride("font_size", size);
            label.AddThemeColorOverride("font_color", new("f2e5cb"));
            layout.AddChild(label);
            return label;
        }
    }
    private void Press(bool skip) {
        if (_pressed || Closing || ContinueButton.Disabled) return;
        _pressed = true;
        ContinueButton.Disabled = SkipButton.Disabled = true;
        Dismiss?.Invoke(skip);
    }
    /// <summary>
    /// Returning false over the allowed rect lets clicks reach the control beneath; everywhere else
    /// the Stop filter catches them.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => _allowed is null || !_allowed.Value.HasPoint(point);
    public override void _Input(InputEvent input) {
        // Mouse events are handled through _HasPoint, so only keyboard and joypad events are
        // filtered here.
        if (input is not (InputEventKey or InputEventJoypadButton or InputEventJoypadMotion)) return;
        Control? focused = GetViewport().GuiGetFocusOwner();
        // Events meant for the overlay's own buttons pass through, and all other key and joypad
        // input is marked handled.
        if (focused is not null && IsAncestorOf(focused)) return;
        GetViewport().SetInputAsHandled();
    }
    /// <summary>
    /// Maps the target's rect through both global canvas transforms, so highlights line up even for
    /// targets inside offset or scaled parents.
    /// </summary>
    private Rect2 Local(Control target) =>
        GetGlobalTransformWithCanvas().AffineInverse() * target.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, target.Size);
    public override void _Process(double delta) {
        _highlightRects.Clear();
        foreach (Control target in Targets())
            if (GodotObject.IsInstanceValid(target) && target.IsVisibleInTree() && target.Size.X > 0)
                _highlightRects.Add(Local(target).Grow(6));
        Control? allowed = AllowedControl();
        _allowed = Closing || !GodotObject.IsInstanceValid(allowed) || !allowed!.IsVisibleInTree() ? null : Local(allowed);
        // The panel is at most 450 px wide and keeps a 16 px margin on each side of narrow
        // screens; at a width of 400, width is 368.
        float width = Mathf.Min(450, Size.X - 32);
        Panel.CustomMinimumSize = new(width, 0);
        Panel.Size = new(width, Panel.GetCombinedMinimumSize().Y);
        float x = Size.X - width - 24;
        float y = Mathf.Min(280, Size.Y - Panel.Size.Y - 24);
        // If the panel covers a highlight, it moves 24 px below the lowest one, clamped between
        // 180 and the lowest position that still fits; a highlight ending at 500 gives y = 524
        // when the screen is tall enough.
        if (_highlightRects.Any(rect => rect.Intersects(new(new(x, y), Panel.Size))))
            y = Mathf.Clamp(_highlightRects.Max(r => r.End.Y) + 24, 180, Mathf.Max(180, Size.Y - Panel.Size.Y - 24));
        // The 170 floor holds even when the screen is too short to fit the panel.
        Panel.Position = new(x, Mathf.Max(170, y));
        QueueRedraw();
    }
    public override void _Draw() {
        Vector2 Boundary(Rect2 rect, Vector2 direction) {
            // Scales the direction from the rect's centre until it meets the nearer edge; the .01
            // floor avoids division by zero for horizontal or vertical directions.
            float scale = Mathf.Min(rect.Size.X / 2 / Mathf.Max(.01f, Mathf.Abs(direction.X)), rect.Size.Y / 2 / Mathf.Max(.01f, Mathf.Abs(direction.Y)));
            return rect.GetCenter() + direction * scale;
        }
        Color gold = new("edc576");
        foreach (Rect2 rect in _highlightRects) DrawStyleBox(new StyleBoxFlat { BgColor = Colors.Transparent, BorderColor = gold, BorderWidthLeft = 3, BorderWidthRight = 3, BorderWidthTop = 3, BorderWidthBottom = 3, CornerRadiusTopLeft = 7, CornerRadiusTopRight = 7, CornerRadiusBottomLeft = 7, CornerRadiusBottomRight = 7 }, rect);
        if (_highlightRects.Count == 0) return;
        Rect2 first = _highlightRects[0], panel = Panel.GetRect();
        Vector2 between = first.GetCenter() - panel.GetCenter();
        // Centres closer than 1 px give no usable direction, so no arrow is drawn.
        if (between.LengthSquared() < 1) return;
        Vector2 direction = between.Normalized();
        Vector2 start = Boundary(panel, between) + direction * 5, end = Boundary(first, -between) - direction * 10;
        // Drops the arrow when the shaft would be shorter than 12 px along its direction, for
        // example when the panel overlaps the target.
        if ((end - start).Dot(direction) < 12) return;
        DrawLine(start, end, gold, 3, true);
        // Two 16 px strokes turned ±0.5 rad from the shaft form the arrowhead.
        DrawLine(end, end - direction.Rotated(.5f) * 16, gold, 3, true);
        DrawLine(end, end - direction.Rotated(-.5f) * 16, gold, 3, true);
    }
}
