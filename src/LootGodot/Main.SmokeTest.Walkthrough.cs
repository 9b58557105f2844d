/*
 * Runs a scripted walkthrough of the game UI as a smoke test, driving real buttons and synthetic
 * input and asserting on node state and game state after each step. Command-line user arguments
 * can select a single scenario, which runs and then quits the tree. Without one of those flags,
 * one game is played from the main menu through trade, assignments, construction, resources,
 * crisis and upkeep, a second round, save and resume, and victory. Game state on _game and Player
 * is often edited directly to stage a situation and later restored, so each step depends on what
 * the earlier steps left behind.
 */
using loot.Models;
using loot.Rules;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
    async Task SmokeTest()
    {
        // The driver's screenshot and press-and-complete helpers act on this Main instance, and
        // the local wrappers below keep the scenario lines short.
        var ui = new SmokeTestDriver { main = this };
        Task Shot(string name) => ui.SaveScreenshot(name);
        Task Click(Button button) => ui.PressAndComplete(button);
        // Require forwards to AssertSmoke, so every check in this walkthrough goes through the
        // same assertion path.
        void Require(bool condition, string message) => AssertSmoke(condition, message);
        _busy = false;
        // The flags are checked in order and the first match wins, so if several are given only
        // the earliest scenario runs.
        if (OS.GetCmdlineUserArgs().Contains("--consent-ui-only"))
        {
            await ConsentUiSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--online-statistics-only"))
        {
            await OnlineStatisticsSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--statistics-ui-only"))
        {
            await StatisticsUiSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--statistics-only"))
        {
            await StatisticsSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--tutorial-only"))
        {
            await TutorialSmokeTest();
            GetTree().Quit();
            return;
        }
        // Tutorial tests opt in explicitly
        _settings.ShowTutorial = false;
        // Only this branch and the next one catch exceptions; they report the error and quit with
        // exit code 1, while the other branches let a failure propagate out of SmokeTest.
        if (OS.GetCmdlineUserArgs().Contains("--menu-best-only"))
        {
            try
            {
                await PersonalBestSmokeTest();
                await BuildingBrowserSmokeTest();
                GetTree().Quit();
            }
            catch (Exception exception)
            {
                GD.PushError(exception.ToString());
                GetTree().Quit(1);
            }
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--ui-refinements-only"))
        {
            try
            {
                await UiRefinementSmokeTest();
                GetTree().Quit();
            }
            catch (Exception exception)
            {
                GD.PushError(exception.ToString());
                GetTree().Quit(1);
            }
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--browser-only"))
        {
            await BuildingBrowserSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--endgame-only"))
        {
            await EndGameSmokeTest();
            GetTree().Quit();
            return;
        }
        if (OS.GetCmdlineUserArgs().Contains("--round-start-only"))
        {
            await RoundStartSmokeTest();
            GetTree().Quit();
            return;
        }
        // Runs the animation, flow-presentation and interaction scenarios in that fixed order, the
        // same three that the full walkthrough runs after resuming a saved game.
        if (OS.GetCmdlineUserArgs().Contains("--flow-only"))
        {
            await AnimationSmokeTest();
            await FlowPresentationSmokeTest();
            await InteractionSmokeTest();
            GetTree().Quit();
            return;
        }
        // Everything below is the full walkthrough, and it only runs when no scenario flag
        // matched.
        await Shot("menu");
        await Click(N<Button>("MenuHelp"));
        Require(_helpTopic == "Introduction" && _helpOverlay != null, "main menu help opens introduction");
        // Waits one process frame so the help overlay's dialog has been placed before its position
        // is read.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The overlay's second child is taken as the draggable dialog panel.
        Control dialog = _helpOverlay!.GetChild<Control>(1);
        Vector2 oldPosition = dialog.Position;
        // The grip point is 700 pixels right and 30 pixels down from the dialog's top-left corner,
        // which the check below treats as the header area.
        Vector2 grip = dialog.GlobalPosition + new Vector2(700, 30);
        // The input is a motion to the grip, a left press, a motion carrying the held left-button
        // mask and a Relative of 80,30, and then a release at the target.
        GetViewport().PushInput(new InputEventMouseMotion { Position = grip, GlobalPosition = grip });
        GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = grip, GlobalPosition = grip, ButtonMask = MouseButtonMask.Left });
        Vector2 target = grip + new Vector2(80, 30);
        GetViewport().PushInput(new InputEventMouseMotion { Position = target, GlobalPosition = target, Relative = new Vector2(80, 30), ButtonMask = MouseButtonMask.Left });
        GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = target, GlobalPosition = target });
        // After a drag of 80,30 the panel must sit within one pixel of its old position plus
        // 80,30; for example, a dialog at 100,50 should end at 180,80.
        Require(dialog.Position.DistanceTo(oldPosition + new Vector2(80, 30)) < 1, "dragging dialog header moves panel");
        CloseHelp();
        // No game exists yet, so New Game must start at once without a replace warning.
        await Click(N<Button>("NewGame"));
        Require(_confirmationOverlay == null, "first game starts without a save replacement warning");
        Require(!_introducing && _welcomeOverlay == null && _phaseTrack.MarkerVisible && N<Control>("PhasePanel").Visible, "introduction completes before Trade opens");
        // Every starting building must have been introduced, and the storage, food and team
        // display overrides used during the introduction must be cleared.
        Require(_introducedSlots.Count == Player.Buildings.Count && _displayStorage == null && _displayFood == null && _displayAvailableTeams == null,
            "introduction reveals all starting components and clears display overrides");
        await Shot("introduction-trade");
        // Back at the menu, the game just started counts as a save, so Continue should be enabled
        // and emphasised.
        await ShowMenu();
        Require(!N<Button>("Continue").Disabled && N<Button>("Continue").GetNode<Panel>("SaveEmphasis").Visible, "saved game enables highlighted Continue");
        await Shot("menu-saved");
        await Click(N<Button>("NewGame"));
        // A second New Game must now ask first; answering No keeps the game, and Continue then
        // resumes it with the three starter buildings.
        Require(_confirmationOverlay != null, "new game warns before replacing an ongoing game");
        await Click(_confirmationOverlay!.GetNode<Button>("Panel/No"));
        await Click(N<Button>("Continue"));
        Require(Player.Buildings.Count == 3, "starter buildings");
        // The team count is raised to seven only to check the HUD pool layout, and the original
        // count is restored a few lines down.
        int starterTeams = Player.TotalTeamTokens;
        Player.TotalTeamTokens = 7;
        Render();
        Panel sevenPool = _modernHeader.GetNode<Panel>("TeamPool");
        // The pool must show one icon per team, seven here, with each icon at least 32 pixels wide
        // so the miniatures are not cropped.
        Require(sevenPool.GetChildren(false).OfType<TextureRect>().Count() == 7, "seven available teams fit in the HUD pool");
        Require(sevenPool.GetChildren(false).OfType<TextureRect>().All(icon => icon.Size.X >= 32f), "team pool does not crop miniatures");
        await Shot("board-seven-teams");
        // Reads the top-left pixel of the exhausted-team texture, which must have alpha 0.
        Require(Card.LoadImage("team_down.png").GetImage().GetPixel(0, 0).A == 0, "imported exhausted team preserves transparent background");
        Player.ExhaustedTeamTokens = 2;
        Render();
        await Shot("teams-exhausted");
        Player.ExhaustedTeamTokens = 0;
        Player.TotalTeamTokens = starterTeams;
        Render();
        Require(_handAuto, "trade opens the loot hand automatically");
        // With the pointer marked outside the window, one process tick of 0.016 seconds must leave
        // every loot card's ZIndex below 100.
        _pointerInsideWindow = false;
        _Process(0.016);
        Require(N<Control>("LootCards").GetChildren(false).OfType<Card>().All(card => card.ZIndex != 100), "pointer outside window cannot hover a loot card");
        _pointerInsideWindow = true;
        await Click(N<Button>("BuildingsToggle"));
        Require(_buildingBrowser != null && _buildingBrowser.GetNodeOrNull<Button>("Panel/BuildSelected") == null, "trade allows planning without build actions");
        await Shot("building-planning");
        await Click(_buildingBrowser!.GetNode<Button>("Panel/BuildingsHelp"));
        Require(_helpTopic == "Buildings" && _buildingBrowser != null, "building context help keeps browser open");
        CloseHelp();
        // Opens the browser on the greenhouse entry while still in trade; this must not offer a
        // build action, and its labels must name Farm Plot as the building it replaces.
        OpenBuildingBrowser("greenhouse");
        Require(_buildingBrowser!.GetNodeOrNull<Button>("Panel/BuildSelected") == null, "upgrade browsing is read-only during trade");
        // CollectNodes gathers the whole browser subtree so label text can be searched at any
        // depth.
        List<Node> planningNodes = [];
        CollectNodes(_buildingBrowser, planningNodes);
        Require(planningNodes.OfType<Label>().Any(label => label.Text.Contains("Farm Plot → Greenhouse")), "upgrade browser identifies replaced building");
        await Click(_buildingBrowser.GetNode<Button>("Panel/Close"));
        Require(_buildingBrowser == null && _game.CurrentPhase == GamePhase.Caravan, "closing browser preserves trade phase");
        _handAuto = true;
        await Shot("caravan");
        await Click(N<Button>("PhaseClose"));
        Require(_helpTopic == "Trade" && _game.CurrentPhase == GamePhase.Caravan, "caravan context help does not skip trade");
        CloseHelp();
        // Offers the whole hand and requests the cheapest caravan card; the trade is only tried
        // when the hand's total value covers it, for example hand values 2 and 3 (total 5) against
        // a lowest card of 4.
        _offered.UnionWith(Player.LootCards.Select(c => c.InstanceId));
        LootCard lowest = _game.Caravan.OrderBy(c => c.Value).First();
        if (Player.LootCards.Sum(c => c.Value) >= lowest.Value)
        {
            _requested.Add(lowest.InstanceId);
            Render();
            await Shot("trade-selection");
            await Click(N<Button>("Trade"));
            Require(_game.CurrentPhase == GamePhase.Assignments, "successful trade advances automatically");
            // A second trade attempt in the same round with the whole hand and the first caravan
            // card must be refused.
            Require(!BalanceRules.Trade(_game, Player, Player.LootCards.Select(c => c.InstanceId), [_game.Caravan[0].InstanceId]), "one trade per round");
        }
        // If the trade was skipped because the hand was too weak, the phase is advanced through
        // the briefing helper instead, so both paths reach Assignments.
        if (_game.CurrentPhase == GamePhase.Caravan)
        {
            await CompleteRoundBriefingForTest(NextPhase());
        }
        Require(_game.CurrentPhase == GamePhase.Assignments, "caravan to assignments");
        // Next with idle teams and free assignment capacity must show a confirmation, and
        // answering No must keep Assignments open.
        await Click(N<Button>("Next"));
        Require(_confirmationOverlay != null && _game.CurrentPhase == GamePhase.Assignments, "idle teams with assignment capacity require confirmation");
        await Shot("assignment-warning");
        await Click(_confirmationOverlay!.GetNode<Button>("Panel/No"));
        Require(_game.CurrentPhase == GamePhase.Assignments && _confirmationOverlay == null, "cancel idle team warning keeps assignments open");
        // Picks the first basic template that needs exactly two loot cards and scores points, then
        // moves each required card from the loot deck into the hand; First throws if the deck
        // lacks one.
        Building project = _catalog.Basic.First(template => template.RequiredLootCards.Count == 2 && template.Points > 0);
        foreach (string materialId in project.RequiredLootCards)
        {
            LootCard material = _game.LootDeck.First(c => c.Id == materialId);
            _game.LootDeck.Remove(material);
            Player.LootCards.Add(material);
        }
        Render();
        // Settlement child index 3 is the first slot after the three starter buildings, and
        // clicking its first ring opens the building browser for that empty slot.
        Card constructionSlot = N<GridContainer>("Settlement").GetChild<Card>(3);
        await Click(constructionSlot.GetNode<HBoxContainer>("Rings").GetChild<Button>(0));
        VBoxContainer list = _buildingBrowser!.GetNode<ScrollContainer>("Panel/List").GetChild<VBoxContainer>(0);
        await Click(list.GetNode<Button>("Choose_" + project.Id));
        await Shot("building-build");
        await Click(_buildingBrowser!.GetNode<Button>("Panel/BuildSelected"));
        Require(Player.Buildings.Any(building => building.Id == project.Id), "construction selected through UI");
        // For each material, the free count must equal the copies in hand minus those the project
        // reserves; a recipe of two wood with three wood in hand should leave one free.
        foreach (var material in project.RequiredLootCards.GroupBy(card => card))
        {
            Require(FreeLoot(material.Key) == Player.LootCards.Count(card => card.Id == material.Key) - material.Count(), "browser subtracts reserved physical loot");
        }
        // The number of hand cards showing a visible RESERVED badge must equal the length of the
        // project's recipe.
        Require(N<Control>("LootCards").GetChildren(false).OfType<Card>().Count(card => card.GetNode<Label>("Badge").Text == "RESERVED" && card.GetNode<Label>("Badge").Visible) == project.RequiredLootCards.Count, "physical recipe cards marked reserved");
        await Shot("construction-preview");
        // Clicking the same ring again removes the only construction token, which must cancel the
        // project; the check relies on no building with exactly two assignment slots remaining.
        await Click(N<GridContainer>("Settlement").GetChild<Card>(3).GetNode<HBoxContainer>("Rings").GetChild<Button>(0));
        Require(!Player.Buildings.Any(building => building.AssignmentSlots == 2), "last construction token cancels project");
        Require(!N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<HBoxContainer>("Actions").GetChildren(false).OfType<Button>().Any(button => button.TooltipText == "Choose an upgrade"),
            "settlement upgrade icon removed");
        // Tops up the hand until each greenhouse material has enough unreserved copies; if
        // greenhouse needs two of one card and one is free, exactly one card moves from the deck.
        foreach (var material in _catalog.GetAllBuildings().Single(building => building.Id == "greenhouse").RequiredLootCards.GroupBy(card => card))
        {
            while (FreeLoot(material.Key) < material.Count())
            {
                LootCard upgrade = _game.LootDeck.First(card => card.Id == material.Key);
                _game.LootDeck.Remove(upgrade);
                Player.LootCards.Add(upgrade);
            }
        }
        Render();
        await Click(N<Button>("BuildingsToggle"));
        OpenBuildingBrowser("greenhouse");
        // The upgrade must be buildable straight from the browser, with no board slot selected.
        Require(_slot == null && !_buildingBrowser.GetNode<Button>("Panel/BuildSelected").Disabled,
            "upgrade is available directly from browser without selecting board slot");
        await Shot("building-upgrade");
        ScrollContainer details = _buildingBrowser.GetNode<ScrollContainer>("Panel/Details");
        // Scrolls the details pane to its maximum so the second screenshot shows the bottom of the
        // upgrade details.
        details.ScrollVertical = (int)details.GetVScrollBar().MaxValue;
        await Shot("building-upgrade-details");
        await Click(_buildingBrowser.GetNode<Button>("Panel/BuildSelected"));
        // The upgrade must be reserved as a greenhouse under construction in slot 0, with farmplot
        // recorded as the source it will replace.
        Require(Player.Buildings.Any(building => building.Id == "greenhouse" && building.IsUnderConstruction && building.PendingUpgradeSourceId == "farmplot" && building.SettlementSlotIndex == 0),
            "browser reserves upgrade against existing source slot");
        // Clicking slot 0's first ring cancels the pending upgrade; the farm plot must stay
        // constructed and no greenhouse may remain.
        await Click(N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<HBoxContainer>("Rings").GetChild<Button>(0));
        Require(Player.Buildings.Any(building => building.Id == "farmplot" && building.IsConstructed) && !Player.Buildings.Any(building => building.Id == "greenhouse"), "cancelling upgrade preserves original building");
        Require(_slot == null && !N<Button>("CancelSelection").Visible, "browser upgrade leaves no board selection");
        // Destruction asks for confirmation and cancel keeps the building.
        Button raze = N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<HBoxContainer>("Actions").GetChildren(false).OfType<Button>().First(b => b.TooltipText == "Raze this building");
        await Click(raze);
        Require(_confirmationOverlay != null && Player.Buildings.Count == 3, "raze asks before removing a building");
        await Shot("confirmation");
        await Click(_confirmationOverlay!.GetNode<Button>("Panel/No"));
        Require(Player.Buildings.Count == 3, "cancel raze retains building");
        // These first children are kept so the identity checks below can confirm the lists were
        // not rebuilt by the assignment click.
        Node listBefore = N<VBoxContainer>("AvailableBuildings").GetChild(0);
        Node lootBefore = N<Control>("LootCards").GetChild(0);
        await Click(N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<HBoxContainer>("Rings").GetChild<Button>(0));
        Require(Player.Buildings[0].AssignedTeamTokens == 1, "working ring click assigns Team");
        Require(listBefore == N<VBoxContainer>("AvailableBuildings").GetChild(0) && lootBefore == N<Control>("LootCards").GetChild(0), "assignment preserves unrelated card instances and scroll position");
        // Staffs each building toward its required team count while teams remain; each successful
        // assignment uses up one available token.
        foreach (Building building in Player.Buildings)
        {
            while (Player.AvailableTeamTokens > 0 && building.AssignedTeamTokens < building.RequiredTeamTokens)
                Require(BalanceRules.TryAssign(Player, building, 1), "assignment");
        }
        // Unstaffing the second building frees its teams so that a copy of the project can be
        // reserved in slot 3 with full staffing.
        Player.Buildings[1].AssignedTeamTokens = 0;
        Require(BalanceRules.ReserveConstruction(Player, project.Clone(), 3), "reserve a fully staffed construction project");
        Render();
        // The pointer is moved outside and the automatic hand is turned off just for the board
        // screenshot, then the pointer flag is put back.
        bool pointerBeforeBoardCapture = _pointerInsideWindow;
        _pointerInsideWindow = false;
        _handAuto = false; _handLeave = 0f;
        await Shot("assignments");
        _pointerInsideWindow = pointerBeforeBoardCapture;
        GridContainer settlement = N<GridContainer>("Settlement");
        Control board = settlement.GetParent<Control>();
        // The grid's horizontal centre must be within one pixel of the board's; for a 1200-wide
        // board, an 800-wide grid must start at x 200, since 200 + 400 = 600.
        Require(Math.Abs(settlement.Position.X + settlement.Size.X / 2f - board.Size.X / 2f) < 1, "actual settlement grid is horizontally centered");
        // Each card's bottom-right corner must fall within the grid's own size.
        foreach (Control column in settlement.GetChildren(false).OfType<Control>())
            Require(column.Position.X + column.Size.X <= settlement.Size.X && column.Position.Y + column.Size.Y <= settlement.Size.Y,
                "settlement card stays inside its centered area: " + column.Position + " / " + column.Size);
        // The discard pile size before construction is the baseline for both checks that the
        // recipe is consumed only once.
        int discardedBeforeConstruction = _game.LootDiscardPile.Count;
        await CompleteRoundBriefingForTest(NextPhase());
        // Leaving Assignments must run construction and land directly in first-round Resources,
        // shown in phase-track slot 3.
        Require(_game.CurrentPhase == GamePhase.GetResources && _game.ResourceResolvedRound == 1, "construction automatically opens first-round Resources");
        Require(_phaseTrack.PhaseIndex == 3, "Resources occupies the fourth phase slot");
        Require(Player.Buildings.Single(building => building.Id == project.Id).AssignedTeamTokens == 0 &&
                !_game.ResourceResults.Any(item => item.BuildingName == project.Name), "new construction produces nothing this round");
        await Shot("resources-first-round");
        Require(Player.Buildings.Any(building => building.Id == project.Id), "automatic construction builds the reserved project");
        Require(_game.LootDiscardPile.Count == discardedBeforeConstruction + project.RequiredLootCards.Count,
            "automatic construction consumes the recipe once");
        // Forces the phase back to Construction, saves, and reloads through a fresh GameService;
        // resuming must reach Resources again with the discard pile unchanged, for example 5 + 2 =
        // 7 both times.
        _game.CurrentPhase = GamePhase.Construction;
        await Save();
        _games = new GameService(_data, new CaravanService());
        await ContinueGame();
        Require(_game.CurrentPhase == GamePhase.GetResources && _game.LootDiscardPile.Count == discardedBeforeConstruction + project.RequiredLootCards.Count,
            "Construction opens Resources without double consumption");
        await Click(GetNode<Button>("Board/Center/PhasePanel/ResourcesVisual/ConfirmResources"));
        Require(_game.CurrentPhase == GamePhase.Crisis && _phaseTrack.PhaseIndex == 4, "Resources confirmation opens Crisis");
        await Shot("crisis");
        // The real crisis and its preview are kept so they can be put back after the staged
        // variants below.
        Crisis originalCrisis = _game.CurrentCrisisCards[_game.MainPlayerId];
        CrisisEffectPreview realPreview = _game.CrisisProgress.Preview!;
        // The three staged crises cover the defense, storage and plain-effect layouts; the
        // screenshot name tests defense first, then storage, and falls back to effect.
        foreach (Crisis variant in new[]
        {
            new Crisis { Id = "t3-marauder-attack", Name = "Marauder Attack", AttackStrength = 7, FoodLoss = 2, HasLootCardLoss = true },
            new Crisis { Id = "t1-thieves-in-the-night", Name = "Thieves in the Night", HasLootCardLoss = true },
            new Crisis { Id = "t1-harsh-winter", Name = "Harsh Winter", FoodLoss = 2, TeamTokenLoss = 1 }
        })
        {
            _game.CurrentCrisisCards[_game.MainPlayerId] = variant;
            // Each staged preview starts from six cards in hand against a storage of two, and
            // discards four loot only when the variant has loot loss.
            _game.CrisisProgress.Preview = new CrisisEffectPreview { HandCountBefore = 6, StorageBefore = 2, LootToDiscard = variant.HasLootCardLoss ? 4 : 0, FoodLost = variant.FoodLoss, TeamsLost = variant.TeamTokenLoss };
            Render();
            await Shot(variant.RequiresDefense ? "crisis-defense" : variant.IsStorageResolution ? "crisis-storage" : "crisis-effect");
            Control result = GetNode<Control>("Board/Center/PhasePanel/CrisisResult");
            Require(!result.GetChildren(false).OfType<Panel>().Any(),
                "crisis result has no inner frames");
            HBoxContainer losses = result.GetNode<HBoxContainer>("Losses");
            // A loot-losing variant that needs defense shows two loss entries, a loot-only one
            // shows one, and any other shows two; for example, Harsh Winter shows food 2 and teams
            // 1.
            Require(losses.GetChildCount() == (variant.HasLootCardLoss ? variant.RequiresDefense ? 2 : 1 : 2),
                "crisis only displays resources actually lost");
            // An entry without an amount meta falls back to an empty Variant, which reads as 0 and
            // fails the check.
            Require(losses.GetChildren(false).All(pair => pair.GetMeta("amount", new Variant()).AsInt32() > 0),
                "crisis omits zero loss values");
            Require((result.GetNodeOrNull<Label>("Versus") == null) == variant.IsEffectResolution,
                "unavoidable crises have no comparison");
            if (variant.IsStorageResolution)
            {
                Require(result.GetNode<Label>("LeftValue").Text == "6" && result.GetNode<Label>("RightValue").Text == "2",
                    "storage compares carried loot against capacity");
            }
        }
        // Gives the first constructed building with no assignment slots a defense bonus of 3
        // against an attack strength of 2, so the previewed attack is fully prevented; the bonus
        // is restored afterwards.
        Building passiveDefense = Player.Buildings.First(building => building.IsConstructed && building.AssignmentSlots == 0);
        int originalDefenseBonus = passiveDefense.DefenseBonus;
        passiveDefense.DefenseBonus = 3;
        Crisis preventedAttack = new()
        {
            Id = "t1-wild-animal-attack", Name = "Wild Animal Attack", AttackStrength = 2, FoodLoss = 2
        };
        _game.CurrentCrisisCards[_game.MainPlayerId] = preventedAttack;
        _game.CrisisProgress.Preview = BalanceRules.PreviewCrisis(Player, preventedAttack);
        Render();
        Control avertedPanel = GetNode<Control>("Board/Center/PhasePanel/CrisisResult");
        Require(avertedPanel.GetNodeOrNull<HBoxContainer>("Losses") == null &&
                avertedPanel.GetNode<Label>("Outcome").Text == "All effects prevented.",
                "averted crisis replaces losses with success status");
        await Shot("crisis-averted");
        await Click(avertedPanel.GetNode<Button>("CrisisHelp"));
        Require(_helpTopic == "CrisisCards" && _game.CurrentPhase == GamePhase.Crisis, "crisis contextual help preserves the current phase");
        CloseHelp();
        passiveDefense.DefenseBonus = originalDefenseBonus;
        _game.CurrentCrisisCards[_game.MainPlayerId] = new Crisis { Id = "t3-raider-ambush", Name = "Raider Ambush", AttackStrength = 5, FoodLoss = 2, HasLootCardLoss = true };
        // The zero-loss preview has three cards in hand against a storage of four and default food
        // and team losses; the label must explain that nothing was lost even though defense
        // failed.
        _game.CrisisProgress.Preview = new CrisisEffectPreview { HandCountBefore = 3, StorageBefore = 4 };
        Render();
        Require(GetNode<Control>("Board/Center/PhasePanel/CrisisResult").GetChildren(false).OfType<Label>().Any(label =>
            label.Text.Contains("No losses.") && label.Text.Contains("Food empty") && label.Text.Contains("Loot protected")),
            "failed defense with zero actual losses explains why");
        await Shot("crisis-no-losses");
        _game.CrisisProgress.Preview = realPreview;
        // Overwrites the saved crisis description; rendering must replace it with the catalog's
        // text for the same id.
        originalCrisis.Description = "Unavoidable effects";
        _game.CurrentCrisisCards[_game.MainPlayerId] = originalCrisis;
        Render();
        Require(originalCrisis.Description == _helpCrises.Single(card => card.Id == originalCrisis.Id).Description
                && originalCrisis.Description != "Unavoidable effects",
            "saved crisis restores narrative description from catalog");
        Require(!N<Button>("Next").Visible && !N<Label>("Message").Visible, "crisis actions stay inside dialog");
        Require(N<Label>("CrisisDescription").Visible && N<Label>("CrisisDescription").Text == originalCrisis.Description, "crisis description is displayed");
        // Stages a crisis that destroys a building and clears the preview; after OK, the loot and
        // building steps are each resolved only if the crisis left them unresolved.
        _game.CurrentCrisisCards[_game.MainPlayerId] = new Crisis { Id = "building-loss-test", Name = "Building loss", Description = "A building is destroyed.", LoseBuilding = true };
        _game.CrisisProgress.Preview = null;
        Render();
        await Click(N<Button>("CrisisOk"));
        if (!_game.CrisisProgress.LootResolved)
        {
            _offered.UnionWith(Player.LootCards.Take(_game.CrisisProgress.Preview!.LootToDiscard).Select(card => card.InstanceId));
            await CompleteRoundBriefingForTest(NextPhase());
        }
        if (!_game.CrisisProgress.BuildingResolved)
        {
            // Uses the first constructed building's slot, clicks its card, and confirms the raze
            // through the relabelled Next button, which must remove exactly one building.
            int slot = Player.Buildings.First(b => b.IsConstructed).SettlementSlotIndex!.Value;
            await Click(N<GridContainer>("Settlement").GetChild<Card>(slot).GetNode<Button>("HitArea"));
            Require(N<Button>("Next").Visible && !N<Button>("Next").Disabled && N<Button>("Next").Text == "Raze building",
                "crisis building selection can be confirmed on board");
            Require(N<GridContainer>("Settlement").GetChild<Card>(slot).GetNodeOrNull<RazeMark>("RazeMark") != null,
                "selected crisis building has fire overlay");
            await Shot("crisis-raze");
            int beforeRaze = Player.Buildings.Count;
            await Click(N<Button>("Next"));
            Require(Player.Buildings.Count == beforeRaze - 1, "crisis raze removes exactly one building");
        }
        // Upkeep and the second round are only exercised while the game has no outcome, since the
        // building loss above could end it.
        if (_game.Outcome == GameOutcome.None)
        {
            Require(_game.CurrentPhase == GamePhase.Upkeep, "crisis to upkeep");
            await Shot("upkeep");
            await Click(GetNode<Button>("Board/Center/PhasePanel/UpkeepVisual/UpkeepHelp"));
            Require(_helpTopic == "Upkeep" && _helpOverlay != null, "context help opens upkeep");
            await Shot("help-upkeep");
            CloseHelp();
            await Click(N<Button>("Help"));
            Require(_helpTopic == "Introduction", "global help opens introduction");
            await Shot("help-introduction");
            // Opens every help topic; only some get screenshots, and the two reference topics are
            // also checked for completeness.
            foreach ((string topic, string name, string title) in _helpTopics)
            {
                OpenHelp(topic);
                Require(_helpOverlay != null, "individual help page opens " + name);
                if (topic is "Overview" or "Resources" or "Trade" or "GameFlow")
                    await Shot("help-" + topic.ToLowerInvariant());
                if (topic is "Buildings" or "CrisisCards")
                {
                    List<Node> nodes = [];
                    CollectNodes(_helpOverlay, nodes);
                    // Catalog entries are counted by meta key rather than by text, and their count
                    // must match the full building catalog or the full crisis list.
                    string key = topic == "Buildings" ? "building_id" : "crisis_id";
                    int entries = nodes.Count(node => node.HasMeta(key));
                    Require(entries == (topic == "Buildings" ? _catalog.GetAllBuildings().Count() : _helpCrises.Count),
                        "help reference contains entire catalog");
                    Require(!nodes.OfType<Label>().Any(label => label.Text.Contains("{Binding")),
                        "help contains no binding placeholders");
                    ScrollContainer article = nodes.OfType<ScrollContainer>().First(node => node.Name == "HelpArticleScroll");
                    if (topic == "Buildings")
                    {
                        // The required_loot image count must equal the sum of all recipe lengths;
                        // two buildings needing 2 and 3 cards need 5 images.
                        Require(nodes.Count(node => node.HasMeta("required_loot")) == _catalog.GetAllBuildings().Sum(b => b.RequiredLootCards.Count),
                            "all required loot images shown");
                        Require(nodes.OfType<GridContainer>().All(table => table.Columns == 6), "separate defense storage and VP columns");
                        // Waits two frames before reading global positions below.
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        Label chainLabel = nodes.OfType<Label>().First(label => label.Text.StartsWith("Storage Shack →"));
                        // A tall article can exceed ScrollContainer's maximum, so scroll through
                        // the actual global offset instead of selecting by vertical fraction.
                        article.ScrollVertical = (int)(chainLabel.GlobalPosition.Y - article.GlobalPosition.Y + article.ScrollVertical);
                        await Shot("help-building-chain");
                    }
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    article.ScrollVertical = (int)article.GetVScrollBar().MaxValue;
                    await Shot("help-" + topic.ToLowerInvariant());
                }
            }
            CloseHelp();
            Require(!N<Button>("Next").Visible, "upkeep confirms within its dialog");
            // Food is zeroed only for the shortage screenshot and payment check, then restored
            // together with clearing the offered cards.
            int foodBeforeShortage = Player.Food;
            Player.Food = 0;
            Render();
            await Shot("upkeep-shortage");
            // Paying with loot is only tried when the hand is not empty; clicking the first card
            // must mark a team as fed with loot.
            if (Player.LootCards.FirstOrDefault() != null)
            {
                await Click(N<Control>("LootCards").GetChild<Card>(0).GetNode<Button>("HitArea"));
                HBoxContainer supply = GetNode<ScrollContainer>("Board/Center/PhasePanel/UpkeepVisual/TeamSupplyScroll").GetChild<HBoxContainer>(0);
                Require(supply != null, "team supply row exists");
                Require(supply.GetChildren(false).SelectMany(tile => tile.GetChildren(false)).OfType<Label>().Any(label => label.Text == "FED WITH LOOT"), "loot payment updates team status");
                await Shot("upkeep-payment");
            }
            // Clearing the offered set keeps the loot selection from carrying into the upkeep
            // confirmation.
            _offered.Clear(); Player.Food = foodBeforeShortage; Render();
            await Click(GetNode<Button>("Board/Center/PhasePanel/UpkeepVisual/ConfirmSupplies"));
            // Confirming upkeep must start round 2 in Trade with all assignments returned, while
            // the resolved-resources round stays at 1.
            Require(_game.Turn == 2 && _game.CurrentPhase == GamePhase.Caravan, "upkeep begins the next round with Trade");
            Require(Player.Buildings.All(b => b.AssignedTeamTokens == 0), "upkeep returns every assignment");
            Require(_game.ResourceResolvedRound == 1 && _phaseTrack.PhaseIndex == 0, "new round starts before its production");
            await CompleteRoundBriefingForTest(NextPhase());
            Require(_game.CurrentPhase == GamePhase.Assignments, "second round Trade to Assignments");
            // In the second round, constructed buildings are filled up to their assignment slots
            // rather than to the required team count used in round one.
            foreach (Building building in Player.Buildings.Where(b => b.IsConstructed))
            {
                while (Player.AvailableTeamTokens > 0 && building.AssignedTeamTokens < building.AssignmentSlots)
                    Require(BalanceRules.TryAssign(Player, building, 1), "second round staffing");
            }
            await CompleteRoundBriefingForTest(NextPhase());
            Require(_game.CurrentPhase == GamePhase.GetResources && _game.ResourceResolvedRound == 2, "second round Construction opens Resources");
            // Swaps in synthetic production from the first three catalog buildings with any bonus,
            // to check the summary layout; the real results are put back afterwards.
            List<ResourcePhaseUpdateItem> originalProduction = _game.ResourceResults;
            _game.ResourceResults = _catalog.GetAllBuildings().Where(b => b.FoodBonus > 0 || b.LootBonus > 0 || b.TeamBonus > 0).Take(3).Select(building => new ResourcePhaseUpdateItem
            {
                PlayerId = _game.MainPlayerId, BuildingName = building.Name, BuildingImageSource = building.ImageFileName,
                ResourceGains = new List<ResourcePhaseGainItem>
                {
                    new() { Quantity = building.FoodBonus, ResourceIconSource = "food.png" },
                    new() { Quantity = building.LootBonus, ResourceIconSource = "loot.png" },
                    new() { Quantity = building.TeamBonus, ResourceIconSource = "team.png" }
                }
            }).ToList();
            Render();
            await Shot("resources");
            // Only buildings with a positive gain count; each must get one summary row.
            List<ResourcePhaseUpdateItem> previewedProduction = _game.ResourceResults.Where(p => p.ResourceGains.Any(g => g.Quantity > 0)).ToList();
            Require(GetNode<VBoxContainer>("Board/Center/PhasePanel/ResourcesVisual/ProductionScroll/ProductionRows").GetChildren(false).OfType<PanelContainer>().Count()
                    == previewedProduction.Count(p => p.ResourceGains.Any(g => g.Quantity > 0)), "one summary row per productive building");
            List<Node> summaryBadges = GetNode<PanelContainer>("Board/Center/PhasePanel/ResourcesVisual/ProductionTotal").GetChild<HBoxContainer>(0).GetChildren(false)
                .Where(node => node.HasMeta("resource")).ToList();
            // Gains are grouped by icon, and each total badge must equal its group's sum; food
            // gains of 2 and 1 need a food badge of 3.
            foreach (IGrouping<string, ResourcePhaseGainItem> gainGroup in previewedProduction.SelectMany(p => p.ResourceGains).Where(g => g.Quantity > 0).GroupBy(g => g.ResourceIconSource))
            {
                Node badge = summaryBadges.Single(node => node.GetMeta("resource").AsString() == gainGroup.Key);
                Require(badge.GetMeta("quantity").AsInt32() == gainGroup.Sum(g => g.Quantity), "resource total matches building rows");
            }
            _game.ResourceResults = originalProduction;
            Render();
            // Saves and reloads while still in Resources; resuming must not produce again, so food
            // stays equal to its value before the save.
            int previousFood = Player.Food;
            await Save();
            _games = new GameService(_data, new CaravanService());
            await ContinueGame();
            Require(Player.Food == previousFood, "resume cannot duplicate automatic production");
            await Click(GetNode<Button>("Board/Center/PhasePanel/ResourcesVisual/ConfirmResources"));
            Require(_game.ResourceResolvedRound == 2 && _game.CurrentPhase == GamePhase.Crisis,
                "resource summary Ok opens Crisis");
        }
        // Saves, returns to the menu, and resumes through a fresh GameService; the same game id
        // must come back.
        string id = _game.GameId; await Save(); await ShowMenu(); _games = new GameService(_data, new CaravanService()); await ContinueGame();
        Require(_game.GameId == id, "resume saved game");
        await AnimationSmokeTest();
        await FlowPresentationSmokeTest();
        await InteractionSmokeTest();
        // Victory is staged by setting a building's points to the winning total and the outcome
        // directly, then rendering.
        Player.Buildings.First(building => building.IsConstructed).Points = GameConstants.WINNING_POINTS;
        _game.Outcome = GameOutcome.Victory;
        Render();
        Require(_victoryOverlay != null && !N<Control>("PhasePanel").Visible, "victory has a dedicated dialog instead of phase result");
        await Shot("victory");
        await Click(_victoryOverlay!.GetNode<Button>("Panel/ReturnToMenu"));
        Require(_victoryOverlay == null && N<Control>("Menu").Visible, "victory return to menu closes the overlay");
        // A won save must hide and disable Continue, both right away and after the service is
        // recreated and the menu reloaded.
        Require(!N<Button>("Continue").Visible && N<Button>("Continue").Disabled, "won saved game hides Continue");
        _games = new GameService(_data, new CaravanService());
        await ShowMenu();
        Require(!N<Button>("Continue").Visible, "won saved game hides Continue after reload");
        GD.Print("PASS: Godot menu, trade, assignments, construction, crisis, upkeep, production, save/resume, layout, UI construction/cancellation, ring clicks and stable card lists, automatic phase entry, centered settlement, and resume idempotency.");
        GetTree().Quit();
    }

    /// <summary>
    /// Collects the node and all its descendants depth-first, parent before children; GetChildren
    /// with no argument leaves out internal children.
    /// </summary>
    private static void CollectNodes(Node node, List<Node> nodes) { nodes.Add(node); foreach (var child in node.GetChildren()) CollectNodes(child, nodes); }
}
