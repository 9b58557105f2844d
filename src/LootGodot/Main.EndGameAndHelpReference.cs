/*
 * Builds the end-of-game overlay, the abandon control, the crisis and building pages of the help
 * reference, and the face of the help buttons, all on the shared partial class state (_game,
 * _endOverlay, _helpOverlay, _abandonButton and the busy/overlay flags). ShowEndGame creates its
 * overlay once, and its button closes it, marks the ending acknowledged, saves, then opens the
 * menu. The building reference gathers buildings into connected upgrade groups, lists every path
 * through each group, then lays the group out in level columns, a stats table and a description
 * per building, all in that level order. The open and close helpers keep each overlay field null
 * exactly when no overlay of that kind is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using loot.Models;

namespace LootGodot;

public partial class Main
{
    // ---------------------------------------------------------------
    // Abandonment
    // ---------------------------------------------------------------

    /// <summary>Control at the top left of the settlement column between the drawpile and Discard.</summary>
    private void SetupAbandonButton()
    {
        // Called once to create the button; UpdateAbandonButton dereferences _abandonButton
        // without a null check, so setup must run first.
        _abandonButton = new Button { Name = "Abandon", Text = "ABANDON" };
        GetNode<Control>("Board/Top").AddChild(_abandonButton);
        Place(_abandonButton, 40, 112, 205, 44);
        _abandonButton.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        _abandonButton.AddThemeFontSizeOverride("font_size", 25);
        // Each tuple pairs a Godot button theme state with a background hex color; every state
        // gets its own StyleBoxFlat with the same border color, width 2 and radius 4, so only the
        // fill changes between states.
        foreach (var (state, color) in new[] { ("normal", "7e2b25"), ("hover", "9a352b"), ("pressed", "60231f"), ("disabled", "4d3d37") })
        {
            var style = new StyleBoxFlat { BgColor = new Color(color), BorderColor = new Color("b59b68") };
            style.SetBorderWidthAll(2);
            style.SetCornerRadiusAll(4);
            _abandonButton.AddThemeStyleboxOverride(state, style);
        }
        _abandonButton.Pressed += OnAbandon;
    }

    private void UpdateAbandonButton()
    {
        // With no game, the null-conditional yields null, which is not equal to None, so the
        // button stays hidden; it also hides during the intro and while a round start is pending.
        _abandonButton.Visible = _game?.Outcome == GameOutcome.None && !_introducing && !_roundStartPending;
        // Visibility and usability are separate: the button can stay visible but disabled while
        // work is running or while any confirmation, building browser or help overlay is open, so
        // it cannot be pressed underneath a dialog.
        _abandonButton.Disabled = _busy || _presenting || _confirmationOverlay is not null || _buildingBrowser is not null || _helpOverlay is not null;
    }

    private void CloseEndGame()
    {
        // Returns early when no overlay is open, so repeated calls do nothing.
        if (_endOverlay is null) return;
        // RemoveChild detaches the overlay at once, while QueueFree only deletes it at the end of
        // the frame; clearing the field afterwards lets ShowEndGame build a fresh one.
        RemoveChild(_endOverlay);
        _endOverlay.QueueFree();
        _endOverlay = null;
    }

    private void ShowEndGame()
    {
        // Guards against a second overlay if this is called again; the lines below assume _game is
        // not null.
        if (_endOverlay is not null) return;
        bool abandoned = _game.Outcome == GameOutcome.Abandoned;
        // The farewell text below prefers abandonment, then starvation, then loss of the last
        // Team; a game with outcome Abandoned and DefeatReason SuppliesExhausted still shows the
        // abandonment text.
        bool starved = _game.DefeatReason == DefeatReason.SuppliesExhausted;
        // ZIndex 550 draws the overlay above the board, and the full-rect dim layer covers the
        // screen in black at 72% opacity.
        _endOverlay = new Control { Name = "EndGame", ZIndex = 550 };
        AddChild(_endOverlay);
        _endOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.72f) };
        _endOverlay.AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var panel = new Control { Name = "Panel" };
        _endOverlay.AddChild(panel);
        Place(panel, 310, 100, 1300, 880);
        AddDialogFrame(panel, 1300, 880);
        AddLabel(panel, "Title", abandoned ? "SETTLEMENT ABANDONED" : "SETTLEMENT LOST", 48, 80, 0, 1140, 96, true);

        // ClipContents together with KeepAspectCovered crops the art to fill the 1276 by 435 frame
        // without distorting it; Ignore lets the image take no mouse input.
        var imageFrame = new Control { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddChild(imageFrame);
        Place(imageFrame, 12, 96, 1276, 435);
        var art = HelpImage("Nordic/abandoned-settlement.png", 0, 0);
        art.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        imageFrame.AddChild(art);
        art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        AddLabel(panel, "Farewell", abandoned
            ? "You leave the settlement behind. The gates stand open, and the paths grow quiet.\nSomewhere beyond these walls, another beginning awaits."
            : starved
            ? "The food is gone, your supplies are spent, and every Team is exhausted.\nWithout strength or provisions, the settlement can no longer survive."
            : "Your final Team is gone. The fires fade, and the settlement falls silent.\nWhat you built will remain a memory of those who tried to survive.",
            29, 100, 550, 1100, 100);
        // The game's Turn counter is what is reported as rounds played.
        AddLabel(panel, "Rounds", $"{_game.Turn}\nROUNDS PLAYED", 33, 230, 670, 360, 90);
        AddLabel(panel, "Points", $"{Player.Points}\nVICTORY POINTS", 33, 710, 670, 360, 90);
        var done = new Button { Name = "Finish", Text = "END GAME" };
        panel.AddChild(done);
        Place(done, 455, 790, 390, 54);
        // The overlay is closed before the ending is acknowledged, so the save and the menu that
        // follow see no end overlay present.
        done.Pressed += () => { CloseEndGame(); Run(async () => { _game.EndDialogAcknowledged = true; await Save(); await ShowMenu(); }); };
    }

    /// <summary>
    /// Fixes the dark brown text color "302418" for every end-game label and reorders the arguments
    /// for AddCenteredLabel.
    /// </summary>
    private static Label AddLabel(Control parent, string name, string text, int size, float x, float y, float width, float height, bool condensed = false) =>
        AddCenteredLabel(name, text, x, y, width, height, parent, size, "302418", condensed);

    private static Label ReferenceHeading(string text, int size)
    {
        var label = HelpLabel(text, size);
        // Bree Serif has one weight. Keep its intended letterforms while adding
        // enough weight for readable dark-brown copy on parchment.
        label.AddThemeFontOverride("font", new FontVariation
        {
            BaseFont = GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf"),
            VariationEmbolden = 0.65f,
        });
        label.AddThemeColorOverride("font_color", new Color("382516"));
        return label;
    }

    private void BuildCrisisReference(VBoxContainer content)
    {
        content.AddChild(HelpLabel("Crisis card reference", 32));
        // Crises are listed by tier first and by name within a tier.
        foreach (var crisis in _helpCrises.OrderBy(c => c.Tier).ThenBy(c => c.Name))
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 24);
            content.AddChild(row);
            row.SetMeta("crisis_id", crisis.Id);
            row.AddChild(HelpImage(crisis.ImageFileName, 170, 226));
            var words = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddChild(words);
            words.AddChild(HelpLabel(crisis.DisplayTitle, 28));
            words.AddChild(HelpLabel(crisis.Description, 21));
            // Stat captures the current crisis's words column, so each stat row lands under that
            // crisis; the 130 pixel minimum heading width lines the values up in one column.
            void Stat(string title, string value)
            {
                var line = new HBoxContainer();
                line.AddThemeConstantOverride("separation", 12);
                words.AddChild(line);
                var heading = ReferenceHeading(title, 20);
                heading.CustomMinimumSize = new Vector2(130, 0);
                line.AddChild(heading);
                line.AddChild(HelpLabel(value, 20));
            }
            // Stats with a zero value are left out, while Copies is always shown.
            if (crisis.AttackStrength > 0) Stat("Attack", crisis.AttackStrength.ToString());
            if (crisis.FoodLoss > 0) Stat("Food loss", crisis.FoodLoss.ToString());
            if (crisis.TeamTokenLoss > 0) Stat("Team loss", crisis.TeamTokenLoss.ToString());
            if (crisis.HasLootCardLoss) Stat("Loot loss", "Cards above Storage");
            if (crisis.LoseBuilding) Stat("Building loss", "1");
            Stat("Copies", crisis.Quantity.ToString());
        }
    }

    private void BuildBuildingReference(VBoxContainer content)
    {
        var buildings = _catalog.GetAllBuildings().ToList();
        var assigned = new HashSet<string>();
        content.AddChild(HelpLabel("Buildings and upgrade chains", 32));
        content.AddChild(HelpLabel("Each arrow is a legal upgrade. Pay the target recipe and Build teams; the source is replaced in the same settlement slot. Production requires full Assign; Defense requires one working assignment unless Assign is 0. Storage and VP apply when constructed.", 21));
        // Buildings with no upgrade sources are tried first so groups start from their roots; the
        // full list follows so buildings with no root still get a group, and the assigned set
        // skips anything already placed, including the repeats that Concat produces.
        foreach (var root in buildings.Where(b => b.UpgradeSources.Count == 0).Concat(buildings))
        {
            if (assigned.Contains(root.Id)) continue;
            // Collect a connected chain, then split it into level bands so the
            // purple side-trees do not lengthen the horizontal travel.
            var group = new List<Building>();
            var queue = new Queue<Building>();
            queue.Enqueue(root);
            assigned.Add(root.Id);
            // Breadth-first walk that follows links in both directions through UpgradeSources and
            // UpgradesTo, so group ends as the whole connected set; HashSet.Add returns false for
            // ids already taken, which stops them being queued twice.
            while (queue.TryDequeue(out var current))
            {
                group.Add(current);
                foreach (var next in buildings.Where(b => current.UpgradeSources.Contains(b.Id) || b.UpgradeSources.Contains(current.Id) || current.UpgradesTo == b.Id || b.UpgradesTo == current.Id))
                    if (assigned.Add(next.Id)) queue.Enqueue(next);
            }
            var paths = new List<string>();
            // Extends a path along every link IsUpgradeLink accepts, copying the branch so sibling
            // paths do not share one list; a building with no forward link ends the path, e.g. A
            // leading to leaves B and C gives "A → B" and "A → C".
            void Add(Building building, List<Building> branch)
            {
                var copy = new List<Building>(branch) { building };
                var forward = group.Where(b => IsUpgradeLink(building, b)).Select(b => b.Id).ToList();
                if (forward.Count == 0) paths.Add(string.Join(" → ", copy.Select(b => b.Name)));
                else foreach (var id in forward) Add(group.First(b => b.Id == id), copy);
            }
            // Level is 0 for a building with no source in the group, or whose sources all point to
            // it through UpgradesTo; otherwise it is 1 plus the largest weight among its sources:
            // 1 for a production building from a listed production source, 4 for defense, 7 for
            // loot storage, else 0.
            int Level(Building building)
            {
                var incoming = building.UpgradeSources.Select(id => group.FirstOrDefault(b => b.Id == id)).Where(b => b is not null).ToList();
                if (incoming.Count == 0) return 0;
                // Side purchases start a cheapening branch, even if another side can
                // later continue that branch (via the independent Coop/Woodcutters rule).
                if (incoming.All(source => source!.UpgradesTo == building.Id)) return 0;
                var productSources = new[] { "j-hamlet", "s-fishermen", "s-woodcutters", "j-mine", "s-oilseeker", "s-crofter" };
                var defenseSources = new[] { "j-watchtower", "j-fortification", "s-stables", "s-fyrd" };
                var lootSources = new[] { "j-merchants", "s-woodcutters" };
                bool productSide = building.FoodBonus + building.LootBonus + building.TeamBonus > 0;
                bool defenseSide = building.DefenseBonus > 0;
                bool lootSide = building.LootStorageBonus > 0;
                // The production test runs first, so "s-woodcutters", which is in both the
                // production and loot lists, feeds a building with production and storage bonuses
                // at weight 1; a defense building from "j-watchtower" gets level 5.
                return 1 + incoming.Max(source => productSide && productSources.Contains(source!.Id) ? 1 : defenseSide && defenseSources.Contains(source!.Id) ? 4 : lootSide && lootSources.Contains(source!.Id) ? 7 : 0);
            }
            // Every path starts at a group member with no upgrade source inside the group.
            foreach (var entry in group.Where(b => b.UpgradeSources.All(id => group.All(g => g.Id != id))).ToList()) Add(entry, new());
            content.AddChild(ReferenceHeading(string.Join("\n", paths), 27));
            // The group is reordered by level so the table and descriptions below follow the same
            // left-to-right order as the level columns.
            var levels = group.GroupBy(b => Level(b)).OrderBy(level => level.Key).ToList();
            group = levels.SelectMany(level => level).ToList();
            // Only horizontal scrolling is enabled, so wide groups scroll sideways while the page
            // keeps its own vertical scroll.
            var scroller = new ScrollContainer { VerticalScrollMode = ScrollContainer.ScrollMode.Disabled };
            content.AddChild(scroller);
            var flow = new HBoxContainer();
            flow.AddThemeConstantOverride("separation", 14);
            scroller.AddChild(flow);
            for (int levelIndex = 0; levelIndex < levels.Count; levelIndex++)
            {
                // Arrows go between level columns, never before the first one.
                if (levelIndex > 0)
                {
                    var arrow = ReferenceHeading("→", 38);
                    arrow.CustomMinimumSize = new Vector2(38, 145);
                    arrow.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
                    arrow.VerticalAlignment = VerticalAlignment.Center;
                    flow.AddChild(arrow);
                }
                // Each linear evolution in the level is a compact vertical set.
                var levelColumn = new VBoxContainer();
                flow.AddChild(levelColumn);
                foreach (var building in levels[levelIndex])
                {
                    // "OR" separates buildings that share a level, and is skipped before the first
                    // building in the column.
                    if (levelColumn.GetChildCount() > 0) levelColumn.AddChild(HelpLabel("OR", 20));
                    var target = new VBoxContainer { CustomMinimumSize = new Vector2(145, 0) };
                    levelColumn.AddChild(target);
                    target.SetMeta("building_id", building.Id);
                    target.AddChild(HelpImage(building.ImageFileName, 145, 145));
                    target.AddChild(ReferenceHeading(building.Name, 21));
                    target.AddChild(HelpLabel("Required Loot", 18));
                    var cards = new HBoxContainer();
                    cards.AddThemeConstantOverride("separation", 5);
                    target.AddChild(cards);
                    foreach (var loot in building.RequiredLootCards)
                    {
                        // The icon filename and tooltip come from the loot id by swapping hyphens:
                        // an id "a-b" loads "loot_a_b.png" and shows the tooltip "a b".
                        var card = HelpImage($"loot_{loot.Replace('-', '_')}.png", 40, 45);
                        card.SetMeta("required_loot", loot);
                        // Stop makes the small icon take mouse hover itself, so its tooltip can
                        // appear.
                        card.MouseFilter = Control.MouseFilterEnum.Stop;
                        card.TooltipText = loot.Replace('-', ' ');
                        cards.AddChild(card);
                    }
                }
            }
            var boundary = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            var chainStyle = new StyleBoxFlat { BgColor = new Color(0.55f, 0.4f, 0.22f, 0.025f), BorderColor = new Color(0.43f, 0.31f, 0.18f, 0.65f), ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 10, ContentMarginBottom = 10 };
            chainStyle.SetBorderWidthAll(1);
            chainStyle.SetCornerRadiusAll(4);
            boundary.AddThemeStyleboxOverride("panel", chainStyle);
            content.AddChild(boundary);
            // Six columns match the six heading cells; the grid fills row by row, so every
            // building must add exactly six cells or later rows shift.
            var table = new GridContainer { Columns = 6 };
            table.AddThemeConstantOverride("h_separation", 12);
            table.AddThemeConstantOverride("v_separation", 12);
            boundary.AddChild(table);
            void Cell(string text, int width, bool heading)
            {
                var cell = HelpLabel(text, heading ? 20 : 19);
                cell.CustomMinimumSize = new Vector2(width, heading ? 52 : 82);
                // Heading cells use the same emboldened Bree Serif variation as ReferenceHeading.
                if (heading) cell.AddThemeFontOverride("font", new FontVariation { BaseFont = GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf"), VariationEmbolden = 0.65f });
                cell.AddThemeColorOverride("font_color", new Color(heading ? "382516" : "5b462e"));
                table.AddChild(cell);
            }
            Cell("Building", 145, true);
            Cell("Teams", 80, true);
            Cell("Production / turn", 170, true);
            Cell("Defense", 75, true);
            Cell("Storage", 75, true);
            Cell("VP", 40, true);
            foreach (var building in group)
            {
                Cell(building.Name, 145, false);
                Cell($"Build {building.BuildSlots}\nAssign {building.AssignmentSlots}", 80, false);
                Cell($"Food {building.FoodBonus} · Loot {building.LootBonus}\nTeams {building.TeamBonus}", 170, false);
                Cell(building.DefenseBonus.ToString(), 75, false);
                Cell(building.LootStorageBonus.ToString(), 75, false);
                Cell(building.Points.ToString(), 40, false);
            }
            foreach (var building in group)
            {
                // FitContent lets each description grow to its full height inside the scrolling
                // page; PushFont and Pop confine the bold font to the name prefix.
                var text = new RichTextLabel { FitContent = true, ScrollActive = false, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
                text.AddThemeFontSizeOverride("normal_font_size", 20);
                text.AddThemeColorOverride("default_color", new Color("5b462e"));
                content.AddChild(text);
                text.PushFont(new FontVariation { BaseFont = GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf"), VariationEmbolden = 0.65f });
                text.AddText($"{building.Name}: ");
                text.Pop();
                text.AddText(building.Description);
            }
        }
    }

    // ---------------------------------------------------------------
    // Illustrated help
    // ---------------------------------------------------------------

    private void ConfigureHelpButton(Button button, string topic)
    {
        // ZIndex 20 draws the help button above sibling controls drawn at lower indexes.
        button.ZIndex = 20;
        // Retain the functional button but draw the project rune as its face.
        button.Text = "";
        button.TooltipText = "Help · " + topic;
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled" })
            button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        var rune = new TextureRect
        {
            Texture = NordicSkin.Symbol("help"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        button.AddChild(rune);
        rune.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The topic string is captured in the closure, so each button opens its own help topic.
        button.Pressed += () => OpenHelp(topic);
    }

    private void CloseHelp()
    {
        // Matches CloseEndGame: it returns early when nothing is open, detaches the overlay at
        // once, defers its deletion and clears the field.
        if (_helpOverlay is null) return;
        RemoveChild(_helpOverlay);
        _helpOverlay.QueueFree();
        _helpOverlay = null;
    }
}
