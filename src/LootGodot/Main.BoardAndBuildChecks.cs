/*
 * Part of the main board control: it gates play behind a beta expiry check, builds and redraws the
 * board header, and decides whether a building can be built from the browser. SetupBoardVisuals
 * creates _phaseTrack and _modernHeader, so it must run before RenderModernHeader, which clears
 * and rebuilds the header on every call. For the browser, BrowserTarget picks an upgrade source or
 * a settlement slot, and BuildIssue checks that target in a fixed order and returns the first
 * blocking reason. An empty string from BuildIssue means buildable, and BrowseIssue combines the
 * two.
 */
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class Main : Godot.Control
{
    /// <summary>
    /// Returns true while play is blocked. After the first expiry hit, _betaBlocked short-circuits,
    /// so the dialog is created only once.
    /// </summary>
    private bool BlockExpiredBeta()
    {
        if (_betaBlocked)
        {
            return true;
        }
        if (!BetaPeriod.HasExpired(DateTimeOffset.UtcNow))
        {
            return false;
        }
        _betaBlocked = true;
        // Disabling this control stops its processing. The dialog sets ProcessMode Always so it
        // still takes input.
        ProcessMode = ProcessModeEnum.Disabled;
        var dialog = new Godot.AcceptDialog
        {
            Title = "Loot Empire — Beta ended",
            DialogText = "This beta was valid through 30 November 2026 and can no longer be played. Thank you for playing Loot Empire!",
            ProcessMode = ProcessModeEnum.Always
        };
        AddChild(dialog);
        // Confirming and cancelling both quit, so there is no way to keep playing.
        dialog.Confirmed += () => GetTree().Quit();
        dialog.Canceled += () => GetTree().Quit();
        dialog.PopupCentered(new Godot.Vector2I(620, 180));
        return true;
    }
    private static Godot.StyleBoxTexture PaperFrame(bool dark = false) => NordicSkin.Panel(dark);

    /// <summary>
    /// Adding the header is idempotent because an existing child named DragHeader ends the call.
    /// The strip spans the full width, is 96 px tall, and sits above siblings through ZIndex 5.
    /// </summary>
    private static void MakeDraggable(Godot.Control panel)
    {
        if (panel.GetNodeOrNull<DialogDrag>("DragHeader") is not null)
        {
            return;
        }
        var drag = new DialogDrag { Name = "DragHeader", ZIndex = 5 };
        panel.AddChild(drag);
        drag.AnchorRight = 1;
        drag.OffsetBottom = 96;
    }
    private void SetupBoardVisuals()
    {
        // Each button state gets its own skin stylebox tinted by ModulateColor. Hover values above
        // 1 brighten the texture, and pressed and disabled darken it.
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = NordicSkin.Button();
            style.ModulateColor = state switch
            {
                "hover" => new Godot.Color(1.18f, 1.18f, 1.10f),
                "pressed" => new Godot.Color(0.80f, 0.80f, 0.80f),
                "disabled" => new Godot.Color(0.65f, 0.65f, 0.65f, 0.8f),
                _ => Godot.Colors.White
            };
            Theme.SetStylebox(state, "Button", style);
        }
        // An empty focus stylebox removes the focus outline from buttons.
        Theme.SetStylebox("focus", "Button", new Godot.StyleBoxEmpty());
        // The scene's PhaseMeter is hidden because the tracker panel below replaces it.
        GetNode<Godot.Control>("Board/Center/PhaseMeter").Hide();
        var tracker = new Godot.Panel { MouseFilter = MouseFilterEnum.Ignore };
        GetNode<Godot.Control>("Board/Center").AddChild(tracker);
        Place(tracker, 165, 740, 1100, 90);
        tracker.AddThemeStyleboxOverride("panel", PaperFrame());
        _phaseTrack = new PhaseTrack();
        tracker.AddChild(_phaseTrack);
        _phaseTrack.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        // One label is made per entry of RoundFlow.Phases, in order, so label i lines up with
        // PhaseIndex i on the track.
        var labels = RoundFlow.Phases.Select(RoundFlow.Name).ToArray();
        for (var i = 0; i < labels.Length; i++)
        {
            var label = new Godot.Label
            {
                Text = labels[i],
                HorizontalAlignment = Godot.HorizontalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            label.AddThemeFontOverride("font", Godot.GD.Load<Godot.FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
            label.AddThemeFontSizeOverride("font_size", 25);
            label.AddThemeColorOverride("font_color", new Godot.Color("302418"));
            tracker.AddChild(label);
            // Each label is 183.33333 px wide, so six labels fill the tracker's 1100 px width.
            Place(label, i * 183.33333f, 52, 183.33333f, 30);
        }
        // These scene boxes are hidden because RenderModernHeader draws the same figures as tiles.
        foreach (var old in new[] { "DefenseBox", "FoodBox", "PointsBox", "StorageBox", "TeamsBox", "Stats" })
        {
            N<Godot.Control>(old).Hide();
        }
        Place(N<Godot.Label>("PhaseTitle"), 285, 135, 410, 35);
        _modernHeader = new Godot.Control { MouseFilter = MouseFilterEnum.Ignore };
        N<Godot.Control>("Board").AddChild(_modernHeader);
        Place(_modernHeader, 0, 0, 1920, 170);
    }

    private void RenderModernHeader()
    {
        // Clearing first keeps repeated renders from stacking duplicate tiles and panels.
        Clear(_modernHeader);
        _phaseTrack.PhaseIndex = RoundFlow.Index(_game.CurrentPhase);
        _phaseTrack.QueueRedraw();
        ModernTile("icon_defense.png", "DEFENSE", Player.Defense.ToString(), 285, null);
        ModernTile("icon_points.png", "VP", Player.Points + " / " + GameConstants.WINNING_POINTS, 490, null);
        // The _display values are nullable overrides that fall back to the player's real numbers.
        // Carried loot excludes hidden draws, so 7 cards with 2 hidden shows "5 loot carried".
        ModernTile("icon_storage.png", "STORAGE", (_displayStorage ?? Player.LootStorage).ToString(), 695, Player.LootCards.Count - _hiddenDraws.Count + " loot carried");
        ModernTile("icon_food.png", "FOOD", (_displayFood ?? Player.Food).ToString(), 900, null);
        var pool = new Godot.Panel { Name = "TeamPool", MouseFilter = MouseFilterEnum.Ignore };
        _modernHeader.AddChild(pool);
        Place(pool, 1110, 20, 650, 140);
        pool.AddThemeStyleboxOverride("panel", PaperFrame());
        var title = HelpLabel("TEAMS", 25);
        title.AddThemeFontOverride("font", Godot.GD.Load<Godot.FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        pool.AddChild(title);
        Place(title, 15, 5, 200, 30);
        var slot = 0;
        // Available icons come first and exhausted ones follow. With 3 available and 2 exhausted,
        // i = 0..2 draw team_1 to team_3 and i = 3..4 draw greyed team_down. Assigned tokens are
        // not drawn and appear only in the summary.
        for (var i = 0; i < (_displayAvailableTeams ?? Player.AvailableTeamTokens) + Player.ExhaustedTeamTokens; i++)
        {
            var exhausted = i >= (_displayAvailableTeams ?? Player.AvailableTeamTokens);
            // i % 10 cycles the coloured icons through team_1 to team_10.
            var icon = HelpImage(exhausted ? "team_down.png" : "team_" + ((i % 10) + 1) + ".png", 55, 70);
            pool.AddChild(icon);
            Place(icon, 18 + slot++ * 78, 34, 55, 70);
            if (exhausted)
            {
                icon.Modulate = new Godot.Color(0.65f, 0.65f, 0.65f, 0.85f);
            }
        }
        var summary = new Godot.Label
        {
            Text = "Available " + (_displayAvailableTeams ?? Player.AvailableTeamTokens) + " · Assigned " + Player.CalculateAssignedTeamTokens() + " · Exhausted " + Player.ExhaustedTeamTokens,
            MouseFilter = MouseFilterEnum.Ignore
        };
        summary.AddThemeFontSizeOverride("font_size", 19);
        summary.AddThemeColorOverride("font_color", new Godot.Color("302418"));
        pool.AddChild(summary);
        Place(summary, 18, 109, 620, 28);
    }
    /// <summary>
    /// Maps a resource name to the matching building bonus, and any unknown name yields 0.
    /// </summary>
    private static int ResourceBonus(Building building, string resource) => resource switch { "Food" => building.FoodBonus, "Teams" => building.TeamBonus, "Defense" => building.DefenseBonus, "Loot" => building.LootBonus, "Storage" => building.LootStorageBonus, "VP" => building.Points, _ => 0 };

    private bool BrowserCandidate(Building building)
    {
        // A building is listed only if the player does not own it and owns or reserves no upgrade
        // of it.
        return !Player.Buildings.Any(owned => owned.Id == building.Id) && !BalanceRules.HasUpgradeOf(Player, building.Id, _catalog.GetAllBuildings());
    }

    /// <summary>
    /// This is the constructed building in the selected slot. It is null when no slot is selected
    /// or the slot's building is not constructed.
    /// </summary>
    private Building? BrowserSource => _slot.HasValue ? Player.Buildings.FirstOrDefault(b => b.SettlementSlotIndex == _slot && b.IsConstructed) : null;

    private int FreeLoot(string id)
    {
        // Cards named in the requirements of buildings under construction count as reserved.
        // Holding 3 of an id with one project needing 2 leaves 1 free, and the Math.Max clamp
        // stops the result going negative.
        var reserved = Player.Buildings.Where(b => b.IsUnderConstruction).Sum(b => b.RequiredLootCards.Count(material => material == id));
        return Math.Max(0, Player.LootCards.Count(c => c.Id == id) - reserved);
    }

    /// <summary>
    /// The check order is part of the contract because BrowserTarget ranks sources by the length of
    /// this message.
    /// </summary>
    private string BuildIssue(Building b, Building? source, int? slot)
    {
        if (BalanceRules.HasUpgradeOf(Player, b.Id, _catalog.GetAllBuildings()))
        {
            return "An upgraded version is already built or reserved";
        }
        if (Player.Buildings.Any(owned => owned.Id == b.Id))
        {
            return "Already owned or under construction";
        }
        // Upgrades need a source whose id is in UpgradeSources. Plain buildings must go into an
        // empty slot, so passing a source is rejected.
        if (b.UpgradeSources.Count > 0)
        {
            if (source is null || !b.UpgradeSources.Contains(source.Id))
            {
                // If the player already owns a valid source, the message names it; otherwise it
                // lists every catalog building that can be upgraded.
                var owned = Player.Buildings.Where(candidate => candidate.IsConstructed && b.UpgradeSources.Contains(candidate.Id))
                    .Select(candidate => candidate.Name).Distinct().ToList();
                return owned.Count > 0
                    ? "Select " + string.Join(" or ", owned) + " to upgrade"
                    : "Requires " + string.Join(" or ", _catalog.GetAllBuildings().Where(candidate => b.UpgradeSources.Contains(candidate.Id)).Select(candidate => candidate.Name));
            }
        }
        else if (source is not null)
        {
            return "Choose an empty settlement slot";
        }
        if (source is not null && Player.Buildings.Any(project => project.PendingUpgradeSourceId == source.Id))
        {
            return "Source already reserved for an upgrade";
        }
        if (source is null && slot.HasValue && Player.Buildings.Any(owned => owned.SettlementSlotIndex == slot))
        {
            return "Settlement slot is occupied";
        }
        // Grouping counts duplicates, so a requirement listing one id twice needs FreeLoot of at
        // least 2. Hyphens in ids become spaces for display.
        var missing = b.RequiredLootCards.GroupBy(id => id)
            .Where(group => FreeLoot(group.Key) < group.Count())
            .Select(group => group.Key.Replace('-', ' ')).ToList();
        if (missing.Count > 0)
        {
            return "Missing: " + string.Join(", ", missing);
        }
        // The source's assigned tokens are added to the available ones. For example, 1 available
        // plus 2 on the source meets BuildSlots 3 and returns "".
        return Player.AvailableTeamTokens + (source?.AssignedTeamTokens ?? 0) < b.BuildSlots ? "Not enough working Teams" : "";
    }

    private (Building? source, int? slot) BrowserTarget(Building b)
    {
        if (b.UpgradeSources.Count > 0)
        {
            // Sources with no issue sort first because "" has length 0, and OrderBy is stable, so
            // ties keep Player.Buildings order. The result is null when no constructed source
            // exists.
            var source = Player.Buildings.Where(source => source.IsConstructed && b.UpgradeSources.Contains(source.Id))
                .OrderBy(candidate => BuildIssue(b, candidate, candidate.SettlementSlotIndex).Length)
                .FirstOrDefault();
            return (source, source?.SettlementSlotIndex);
        }
        // The selected slot is used if it is free; otherwise the lowest free index from 0 to
        // SETTLEMENT_SLOTS−1 is used. The result is null when every slot is occupied.
        var requested = _slot is not null && !Player.Buildings.Any(owned => owned.SettlementSlotIndex == _slot) ? _slot : Enumerable.Range(0, GameConstants.SETTLEMENT_SLOTS).Select(index => (int?)index).FirstOrDefault(index => !Player.Buildings.Any(owned => owned.SettlementSlotIndex == index));
        return (null, requested);
    }

    private string BrowseIssue(Building b)
    {
        var target = BrowserTarget(b);
        var issue = BuildIssue(b, target.source, target.slot);
        // With a null slot BuildIssue skips the occupancy check, so a passing building with no
        // slot is reported here instead.
        return issue.Length > 0 || target.slot is not null ? issue : "No empty settlement slots";
    }
    /// <summary>
    /// A selected card gets a 2 px gold border and a glow, while an unselected one gets a faint 1
    /// px border and no shadow.
    /// </summary>
    private static Godot.StyleBoxFlat BrowserOutline(bool selected = false) => new Godot.StyleBoxFlat
    {
        BgColor = selected ? new Godot.Color(0.98f, 0.86f, 0.57f, 0.20f) : new Godot.Color(0.55f, 0.40f, 0.22f, 0.035f),
        BorderColor = selected ? new Godot.Color("dab15e") : new Godot.Color(0.46f, 0.35f, 0.22f, 0.6f),
        BorderWidthLeft = selected ? 2 : 1,
        BorderWidthRight = selected ? 2 : 1,
        BorderWidthTop = selected ? 2 : 1,
        BorderWidthBottom = selected ? 2 : 1,
        CornerRadiusTopLeft = 5,
        CornerRadiusTopRight = 5,
        CornerRadiusBottomLeft = 5,
        CornerRadiusBottomRight = 5,
        ShadowColor = new Godot.Color(0.94f, 0.71f, 0.27f, selected ? 0.32f : 0),
        ShadowSize = selected ? 5 : 0,
        ContentMarginLeft = 12,
        ContentMarginRight = 12,
        ContentMarginTop = 10,
        ContentMarginBottom = 10
    };
    /// <summary>
    /// Closing the browser also ends the Buildings tutorial step. The selection is cleared, and the
    /// board re-rendered, only when cancelSelection is true and a slot was selected.
    /// </summary>
    private void CloseBuildingBrowser(bool cancelSelection = true)
    {
        if (_tutorialStep == TutorialStep.Buildings)
        {
            CloseTutorial();
        }
        if (_buildingBrowser is not null)
        {
            // RemoveChild takes the browser out of the tree at once, and QueueFree frees it later
            // in the frame.
            RemoveChild(_buildingBrowser);
            _buildingBrowser.QueueFree();
            _buildingBrowser = null;
        }
        if (cancelSelection && _slot.HasValue)
        {
            _slot = null;
            Render();
        }
    }

    /// <summary>
    /// The frame fills the parent and ignores the mouse, so clicks reach the parent's controls. The
    /// parent also receives a drag header.
    /// </summary>
    private static Godot.Panel AddDialogFrame(Godot.Control parent, float width, float height)
    {
        var frame = new Godot.Panel { MouseFilter = MouseFilterEnum.Ignore };
        parent.AddChild(frame);
        frame.AddThemeStyleboxOverride("panel", NordicSkin.Dialog());
        frame.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        MakeDraggable(parent);
        return frame;
    }
}
