/*
 * Renders one game tile as an empty settlement slot, a building or blueprint, a production result,
 * or a loot card, depending on which Configure method is called. Each Configure method edits child
 * nodes the scene is expected to provide (Paper, Title, Art, Bonuses, Recipe, Rings, Actions,
 * Badge, Value, HitArea), adds generated controls, and connects the caller's callbacks to HitArea
 * and the ring buttons. The flags set along the way carry the mode into _Draw and _Process.
 * ApplySettlementStyle only moves the bonus rows that already exist when it runs. Image names
 * resolve through a JSON map loaded once into a static field.
 */
using Godot;
using loot.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LootGodot;

public partial class Card : Control {
	/// <summary>
	/// Looked up by node path on every access instead of being cached.
	/// </summary>
	TextureRect Art => GetNode<TextureRect>("Art");
	/// <summary>
	/// _empty and _selected drive _Draw, _settlementTile drives _Process, and _lootCard stops _Draw
	/// from adding the building selection fill on loot cards.
	/// </summary>
	bool _empty, _selected, _settlementTile, _lootCard;
	readonly Color _ink = new("302418"), _highlight = new("64814b"), _missing = new("a25037");
	static readonly Dictionary<string,string> ImagePaths = JsonSerializer.Deserialize<Dictionary<string,string>>(Godot.FileAccess.GetFileAsString("res://Assets/image-paths.json"));
	/// <summary>
	/// _Draw sizes its outlines from Size, so any resize must trigger a redraw.
	/// </summary>
	public override void _Ready() => Resized += QueueRedraw;
	/// <summary>
	/// Forces the Actions row visible on every frame once a tile has been given the settlement
	/// style.
	/// </summary>
	public override void _Process(double delta) { if (_settlementTile) GetNode<HBoxContainer>("Actions").Visible = true; }
	/// <summary>
	/// Hides the paper and recipe, then puts a skinned Panel behind everything. Each existing bonus
	/// row is moved into its own ResourceBadge inside a new horizontal strip.
	/// </summary>
	public void ApplySettlementStyle() {
		_settlementTile = true;
		GetNode<TextureRect>("Paper").Hide(); GetNode<VBoxContainer>("Recipe").Hide();
		var background = new Panel { MouseFilter = MouseFilterEnum.Ignore };
		background.AddThemeStyleboxOverride("panel", NordicSkin.Panel());
		// Index 0 makes the background draw first, behind the title, art and rings.
		AddChild(background); MoveChild(background, 0); background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var title = GetNode<Label>("Title"); title.AnchorLeft = .06f; title.AnchorRight = .94f; title.AnchorTop = .02f; title.AnchorBottom = .15f; title.AddThemeFontSizeOverride("font_size", 23);
		Art.AnchorLeft = .06f; Art.AnchorRight = .94f; Art.AnchorTop = .14f; Art.AnchorBottom = .82f;
		var bonuses = GetNode<VBoxContainer>("Bonuses"); bonuses.Hide();
		var badges = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; AddChild(badges);
		badges.AnchorLeft = .04f; badges.AnchorRight = .96f; badges.AnchorTop = .66f; badges.AnchorBottom = .85f;
		badges.AddThemeConstantOverride("separation", 3);
		// Assumes the row shape built in ConfigureBuilding, with the icon at child 0 and the value
		// label at child 1.
		foreach (HBoxContainer line in bonuses.GetChildren()) {
			line.GetChild<TextureRect>(0).CustomMinimumSize = new Vector2(34f, 34f); line.GetChild<Label>(1).AddThemeFontSizeOverride("font_size", 25);
			var badge = new ResourceBadge { CustomMinimumSize = new Vector2(0, 43) }; badges.AddChild(badge); line.Reparent(badge);
		}
		// The badge strip reaches down to 0.85 while the rings start at 0.83, so ZIndex keeps the
		// rings drawn over the overlap.
		var rings = GetNode<HBoxContainer>("Rings"); rings.ZIndex = 5; rings.AnchorLeft = .04f; rings.AnchorRight = .96f; rings.AnchorTop = .83f; rings.AnchorBottom = .99f;
		var actions = GetNode<HBoxContainer>("Actions"); actions.AnchorLeft = .70f; actions.AnchorRight = .97f; actions.AnchorTop = .14f; actions.AnchorBottom = .33f;
	}
	/// <summary>
	/// Each call adds another full-size RazeMark overlay on top of the card.
	/// </summary>
	public void ShowRazeSelection() {
		var mark = new RazeMark { Name = "RazeMark" };
		AddChild(mark);
		mark.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
	}
	/// <summary>
	/// A null build hides the Build button, disables HitArea and switches the tooltip. Otherwise
	/// both the button and HitArea call build.
	/// </summary>
	public void ConfigureEmpty(Action build, bool selected) {
		_empty = true; _selected = selected;
		GetNode<TextureRect>("Paper").Hide(); GetNode<Label>("Title").Hide(); Art.Hide();
		var rings = GetNode<HBoxContainer>("Rings");
		// Centres the rings box in the middle 40% of the width and 32% of the height, where the
		// Build button sits.
		rings.SetAnchorAndOffset(Side.Left, .30f, 0f); rings.SetAnchorAndOffset(Side.Top, .34f, 0f);
		rings.SetAnchorAndOffset(Side.Right, .70f, 0f); rings.SetAnchorAndOffset(Side.Bottom, .66f, 0f);
		rings.Alignment = BoxContainer.AlignmentMode.Center;
		// Reuses Ring for its invisible, hover-brightening style, then restyles it as a text
		// button below.
		var buildButton = Ring(0, false, build); buildButton.CustomMinimumSize = new Vector2(108, 42);
		rings.AddChild(buildButton); buildButton.Visible = build != null;
		buildButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		buildButton.Text = "Build";
		buildButton.AddThemeFontSizeOverride("font_size", 22);
		foreach (string state in new[]{"normal","hover","pressed","disabled"}) buildButton.AddThemeStyleboxOverride(state, NordicSkin.Button());
		// Child 0 is Ring's shadow image; no team image exists because assigned was false.
		buildButton.GetChild<TextureRect>(0).Hide();
		GetNode<Button>("HitArea").Disabled = build == null;
		if (build != null) GetNode<Button>("HitArea").Pressed += () => build();
		TooltipText = build == null ? "Empty settlement slot" : "Build in this settlement slot";
		// Needed so _Draw paints the dashed slot border.
		QueueRedraw();
	}
	public void ConfigureBuilding(Building b, bool blueprint, PlayerState player, Action select, Action<int> toggle, Action upgrade = null, Action raze = null, bool selected = false) {
		_selected = selected;
		GetNode<TextureRect>("Paper").Texture = LoadImage(blueprint ? "buildingcard_back.png" : "buildingcard_front.png");
		GetNode<Label>("Title").Text = b.Name;
		// The larger title font only applies to wide cards, 260 pixels or more.
		if (CustomMinimumSize.X >= 260f) GetNode<Label>("Title").AddThemeFontSizeOverride("font_size", 22);
		Art.Texture = LoadImage(b.ImageFileName);
		// Narrows the art to the left 77% of the card on blueprints.
		if (blueprint) Art.AnchorRight = .77f;
		TooltipText = $"{b.Name}\n{b.Description}{(blueprint ? "\nRecipe: " + string.Join(", ", b.RequiredLootCards) : "")}\nConstruction Teams: {b.BuildSlots}; working Teams: {b.AssignmentSlots}";
		var bonuses = GetNode<VBoxContainer>("Bonuses");
		// Only nonzero bonuses get a row. A negative value is drawn in the _missing colour, so a
		// food bonus of -1 shows "-1" in that colour.
		foreach (var (kind,value) in new[] {("defense",b.DefenseBonus),("points",b.Points),("food",b.FoodBonus),("loot",b.LootBonus),("teams",b.TeamBonus),("storage",b.LootStorageBonus)}) {
			if (value == 0) continue;
			var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 1);
			row.AddChild(Picture($"icon_{kind}.png", new Vector2(21, 21)));
			var label = new Label { Text = value.ToString() };
			label.AddThemeFontSizeOverride("font_size", 18); label.AddThemeColorOverride("font_color", value < 0 ? _missing : _ink);
			row.AddChild(label);
			bonuses.AddChild(row);
		}
		if (blueprint) {
			// Counts owned cards per Id. Each requirement below uses up one, so a recipe needing
			// the same card twice with one owned shows the first as owned and the second as
			// missing.
			var owned = player.LootCards.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.Count());
			foreach (string id in b.RequiredLootCards) {
				bool present = owned.GetValueOrDefault(id) > 0; if (present) owned[id]--;
				var requirement = new PanelContainer { CustomMinimumSize = new Vector2(28, 28), TooltipText = id + (present ? " · owned" : " · missing"), MouseFilter = MouseFilterEnum.Stop };
				requirement.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
				requirement.AddThemeStyleboxOverride("panel", Outline(present ? _highlight : _missing, 14, new Color(1,.94f,.78f,.65f)));
				// Loot art file names use underscores where ids use hyphens.
				requirement.AddChild(Picture($"loot_{id.Replace('-', '_')}.png", new Vector2(22,22)));
				GetNode<VBoxContainer>("Recipe").AddChild(requirement);
			}
		}
		var hit = GetNode<Button>("HitArea");
		hit.Disabled = select == null;
		if (select != null) hit.Pressed += () => select();
		// An unstarted blueprint shows one ring per BuildSlots; otherwise RequiredTeamTokens. With
		// 3 required and 2 assigned, rings 0 and 1 show teams and ring 2 is empty.
		int count = blueprint && !b.IsUnderConstruction ? b.BuildSlots : b.RequiredTeamTokens;
		for (int i = 0; i < count; i++) {
			// The for variable is shared across iterations, so the lambda captures this copy;
			// without it every ring would pass count.
			int index = i;
			GetNode<HBoxContainer>("Rings").AddChild(Ring(index, i < b.AssignedTeamTokens, toggle == null ? null : () => toggle(index)));
		}
		if (upgrade != null) GetNode<HBoxContainer>("Actions").AddChild(IconAction("overlay_upgrade.png", "Choose an upgrade", upgrade));
		if (raze != null) GetNode<HBoxContainer>("Actions").AddChild(RazeAction(raze));
		if (b.IsUnderConstruction) { GetNode<Label>("Badge").Text = "BUILDING"; GetNode<Label>("Badge").Show(); }
		// Adds the outline panel for a selected card; _Draw adds the tinted fill separately.
		SelectionVisual();
		QueueRedraw();
	}
	/// <summary>
	/// A read-only card: HitArea is disabled and each resource gain becomes an icon row with a
	/// "+quantity" label.
	/// </summary>
	public void ConfigureProduction(ResourcePhaseUpdateItem result) {
		GetNode<Label>("Title").Text = result.BuildingName;
		Art.Texture = LoadImage(result.BuildingImageSource);
		GetNode<Button>("HitArea").Disabled = true;
		foreach (var gain in result.ResourceGains) {
			var line = new HBoxContainer(); line.AddChild(Picture(gain.ResourceIconSource, new Vector2(24,24)));
			var label = new Label { Text = "+" + gain.Quantity };
			label.AddThemeFontSizeOverride("font_size", 21); label.AddThemeColorOverride("font_color", _ink);
			line.AddChild(label);
			GetNode<VBoxContainer>("Bonuses").AddChild(line);
		}
	}
	/// <summary>
	/// A reserved card counts as selected. Its reserved state is kept only as the badge text, which
	/// UpdateLootSelection reads back.
	/// </summary>
	public void ConfigureLoot(LootCard loot, Action select, bool selected, bool reserved = false) {
		_lootCard = true;
		Art.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		_selected = selected || reserved;
		GetNode<TextureRect>("Paper").Hide();
		// Replaces the hidden paper with the loot paper at child index 0, so it draws behind the
		// art.
		var card = new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/UI/Nordic/loot-paper.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(card); MoveChild(card, 0); card.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var title = GetNode<Label>("Title");
		title.Text = loot.Name; title.AnchorLeft = .10f; title.AnchorRight = .90f; title.AnchorTop = .77f; title.AnchorBottom = .94f;
		// Cards narrower than 130 pixels get smaller title and value fonts.
		title.AddThemeFontSizeOverride("font_size", CustomMinimumSize.X < 130 ? 14 : 18);
		Art.AnchorLeft = .14f; Art.AnchorRight = .86f; Art.AnchorTop = .18f; Art.AnchorBottom = .77f;
		Art.Texture = LoadImage("loot_" + loot.Id.Replace('-', '_') + ".png");
		GetNode<Label>("Value").Text = loot.Value.ToString(); GetNode<Label>("Value").Show();
		var hit = GetNode<Button>("HitArea"); hit.Disabled = select == null; if (select != null) hit.Pressed += () => select();
		var badge = GetNode<Label>("Badge");
		badge.Text = reserved ? "RESERVED" : "SELECTED";
		badge.AnchorTop = .45f; badge.AnchorBottom = .63f;
		badge.Visible = _selected;
		TooltipText = $"{loot.Name} · Value {loot.Value}\n{loot.Description}{(reserved ? "\nReserved for construction" : "")}";
		var value = GetNode<Label>("Value");
		value.AddThemeStyleboxOverride("normal", new StyleBoxTexture{Texture=NordicSkin.Symbol("value-badge")});
		value.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
		value.AddThemeFontSizeOverride("font_size", CustomMinimumSize.X < 130 ? 22 : 28);
		badge.SetAnchorAndOffset(Side.Left, .08f, 0); badge.SetAnchorAndOffset(Side.Right, .92f, 0); badge.SetAnchorAndOffset(Side.Top, .43f, 0); badge.SetAnchorAndOffset(Side.Bottom, .62f, 0);
		badge.AddThemeColorOverride("font_color", Colors.White); badge.AddThemeFontSizeOverride("font_size", 14);
		badge.AddThemeStyleboxOverride("normal", Outline(_highlight, 4, new Color("4c6539e8")));
		// Moving the badge to the last child makes it draw over the art and the paper added above.
		MoveChild(badge, GetChildCount() - 1);
		QueueRedraw();
	}
	/// <summary>
	/// A badge reading "RESERVED" keeps the card selected whatever selected is.
	/// </summary>
	public void UpdateLootSelection(bool selected) {
		var badge = GetNode<Label>("Badge");
		_selected = selected || badge.Text == "RESERVED"; badge.Visible = _selected;
		QueueRedraw();
	}
	/// <summary>
	/// Empty slots get no panel, because their selection shows in the dashed border colour instead.
	/// </summary>
	private void SelectionVisual() {
		if (!_selected || _empty) return;
		var ring = new Panel { MouseFilter = MouseFilterEnum.Ignore };
		ring.AddThemeStyleboxOverride("panel", Outline(_highlight, 3, Colors.Transparent));
		ring.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(ring);
	}
	/// <summary>
	/// Builds a team slot button. The shadow covers its lower 60%, and an assigned slot adds a team
	/// figure that extends above the button's top edge. A null click handler disables the button.
	/// </summary>
	Button Ring(int index, bool assigned, Action clicked) {
		var button = new Button { CustomMinimumSize = new Vector2(54, 50), Disabled = clicked == null, TooltipText = assigned ? "Return this Team" : "Assign a Team" };
		InvisibleButton(button);
		var shadow = Picture("pluppspot.png", Vector2.Zero); shadow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); shadow.AnchorTop = .40f; shadow.AnchorBottom = 1f; button.AddChild(shadow);
		// Team art cycles through ten images: index 0 uses team_1 and index 12 uses team_3.
		if (assigned) { var team = Picture($"team_{(index % 10) + 1}.png", Vector2.Zero); team.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); team.AnchorLeft = .12f; team.AnchorRight = .88f; team.AnchorTop = -.40f; team.AnchorBottom = .88f; button.AddChild(team); }
		if (clicked != null) button.Pressed += () => clicked();
		return button;
	}
	/// <summary>
	/// A visible button with a rust border, and a different background colour while hovered.
	/// </summary>
	Button RazeAction(Action clicked) {
		var button = new Button { Text = "Raze", SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(66, 30), TooltipText = "Raze this building" };
		button.AddThemeFontSizeOverride("font_size", 19);
		foreach (string state in new[]{"normal","hover","pressed"}) button.AddThemeStyleboxOverride(state, Outline(new Color("8b4938"),4,new Color(state=="hover"?"914738":"64372d")));
		button.Pressed += () => clicked();
		return button;
	}
	Button IconAction(string image, string hint, Action clicked) {
		var button = new Button { CustomMinimumSize = new Vector2(32, 40), TooltipText = hint };
		InvisibleButton(button);
		var icon = Picture(image, Vector2.Zero);
		icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		button.AddChild(icon);
		button.Pressed += () => clicked();
		return button;
	}
	/// <summary>
	/// Empty style boxes leave only the button's children visible. Hover feedback comes from
	/// brightening Modulate, and keyboard focus still shows a green outline.
	/// </summary>
	static void InvisibleButton(Button button) {
		foreach (string state in new[]{"normal","hover","pressed","disabled"}) button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
		button.AddThemeStyleboxOverride("focus", Outline(new Color("64814b"), 5, Colors.Transparent));
		button.MouseEntered += () => button.Modulate = new Color(1.13f,1.13f,1.13f,1f);
		button.MouseExited += () => button.Modulate = Colors.White;
	}
	/// <summary>
	/// IgnoreSize lets the minimum size or the anchors decide the size. Vector2.Zero is passed when
	/// anchors are set afterwards.
	/// </summary>
	public static TextureRect Picture(string image, Vector2 minimum) => new() {
		Texture=LoadImage(image), CustomMinimumSize=minimum,
		ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,
		StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,
		MouseFilter=MouseFilterEnum.Ignore
	};
	/// <summary>
	/// A 2-pixel border on every side with equal corner radii; a transparent background gives an
	/// outline only.
	/// </summary>
	static StyleBoxFlat Outline(Color color, int radius, Color background) => new() {
		BgColor=background, BorderColor=color, BorderWidthLeft=2,
		BorderWidthRight=2, BorderWidthTop=2, BorderWidthBottom=2,
		CornerRadiusTopLeft=radius, CornerRadiusTopRight=radius,
		CornerRadiusBottomLeft=radius, CornerRadiusBottomRight=radius
	};
	/// <summary>
	/// An empty slot draws a dashed rectangle inset by 5 pixels. On a 200×300 card its corners are
	/// (5,5) and (195,295). Selected cards other than loot cards get a translucent rounded fill
	/// over the whole card.
	/// </summary>
	public override void _Draw() {
		if (_empty) {
			var color = _selected ? _highlight : new Color(.28f,.23f,.17f,.45f);
			Vector2 offset = new(5,5), size = Size - new Vector2(5,5);
			DrawDashedLine(offset, new Vector2(size.X, offset.Y), color, 2, 6);
			DrawDashedLine(new Vector2(size.X, offset.Y), size, color, 2, 6);
			DrawDashedLine(size, new Vector2(offset.X, size.Y), color, 2, 6);
			DrawDashedLine(new Vector2(offset.X, size.Y), offset, color, 2, 6);
		}
		if (_selected && !_lootCard) DrawStyleBox(Outline(_highlight, 8, new Color(.30f,.45f,.20f,.16f)), new Rect2(Vector2.Zero, Size));
	}
	public static Texture2D LoadImage(string name) {
		string path = name.StartsWith("Nordic/", StringComparison.Ordinal)
			? "res://Assets/UI/" + name
			: "res://" + ImagePaths.GetValueOrDefault(name, "Assets/UI/" + name);
		return ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
	}
}
