/*
 * Runs a screenshot-driven smoke test of the crisis Storage explanation and the upkeep payment
 * panel, builds that upkeep panel from an UpkeepResult, and opens or closes the victory overlay.
 * The test sets up state through StartTestGame and DealTestLoot, forces a phase, calls Render, and
 * then finds nodes by the names RenderUpkeepPanel and the crisis panel give them (UpkeepVisual,
 * RemainingShortage, FoodCount, StorageEffect). Screenshot saves each case into the same folder
 * the test creates first. ShowVictory and CloseVictory share the _victoryOverlay field, which
 * stops a second overlay from being built and lets a closed one be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class Main : Control
{
    /// <summary>
    /// Each Check passes a condition with a message; cases run one after another on the same Main,
    /// so each case resets the player, buildings and crisis state it depends on before calling
    /// Render.
    /// </summary>
    private async Task UiRefinementSmokeTest()
    {
        string folder = ProjectSettings.GlobalizePath("res://../_local/ui-refinements/");
        // The folder is created before any screenshot, because Screenshot builds the same path and
        // saves into it without creating it.
        Directory.CreateDirectory(folder);

        var catalog = await _data.LoadLootCardsAsync();
        await StartTestGame();
        DealTestLoot(6);
        _game!.CurrentPhase = GamePhase.Crisis;
        _crisisRevealStage = 3;
        var crisis = new Crisis
        {
            Id = "t3-marauder-attack",
            Name = "Marauder Attack",
            AttackStrength = 7,
            FoodLoss = 2,
            HasLootCardLoss = true
        };
        // Six cases: a defended attack and a theft, each with Storage 0, 2 and 8. The 8 exceeds
        // the cap of 6 the label is checked against, so Math.Min(6, 8) expects "6 of 6".
        foreach (bool defendedAttack in new[] { true, false })
        {
            foreach (int storageLevel in new[] { 0, 2, 8 })
            {
                // Every building is cleared first so only the shack's Storage bonus set below
                // shapes the preview, and nothing carries over from the previous pass.
                foreach (var building in Player.Buildings)
                {
                    building.AssignedTeamTokens = 0;
                    building.LootStorageBonus = 0;
                }
                Player.Buildings.Single(b => b.Id == "shack").LootStorageBonus = storageLevel;
                // The theft card has no AttackStrength, so it checks the loot-loss path without
                // any defense roll.
                var displayedCrisis = defendedAttack
                    ? crisis
                    : new Crisis { Id = "t1-thieves-in-the-night", Name = "Thieves in the Night", HasLootCardLoss = true };
                _game!.CurrentCrisisCards[_game!.MainPlayerId] = displayedCrisis;
                // A fresh CrisisProgress keeps the previous pass's progress out of this render.
                _game!.CrisisProgress = new CrisisProgress();
                Render();
                // The expected discard comes from the same BalanceRules preview, so the label must
                // agree with the rules. For example, Storage 2 must read "Storage 2:", "2 of 6"
                // and the preview's LootToDiscard followed by " lost".
                var expectedPreview = BalanceRules.PreviewCrisis(Player, displayedCrisis);
                var result = GetNode<Control>("Board/Center/PhasePanel/CrisisResult");
                string explanation = result.GetNode<Label>("StorageEffect").Text;
                Check(explanation.Contains($"Storage {storageLevel}:") &&
                      explanation.Contains($"{Math.Min(6, storageLevel)} of 6") &&
                      explanation.Contains($"{expectedPreview.LootToDiscard} lost"),
                    "storage breakdown uses actual preview values");
                // Loss icons and the next instruction may be absent, so their layout is only
                // checked when the node exists.
                var losses = result.GetNodeOrNull<Control>("Losses");
                if (losses != null)
                {
                    var lossBounds = losses.GetRect();
                    Check(lossBounds.End.Y <= result.GetNode<Label>("StorageEffect").Position.Y,
                        "breakdown below loss icons");
                }
                var instruction = result.GetNodeOrNull<Control>("NextInstruction");
                if (instruction != null)
                {
                    var instructionBounds = instruction.GetRect();
                    // GetRect is relative to the result panel, so result.Position.Y is added
                    // before comparing against the button's Position.
                    Check(instructionBounds.End.Y + result.Position.Y < N<Button>("CrisisOk").Position.Y,
                        "instruction clears confirmation button");
                }
                await Screenshot((defendedAttack ? "attack" : "theft") + "-storage-" + storageLevel);
            }
        }
        GD.Print("PASS: crisis Storage breakdowns at zero, partial and full capacity.");

        var camp = Player.Buildings.Single(b => b.Id == "camp");
        camp.DefenseBonus = 99; camp.AssignedTeamTokens = 1; // averted, so no loot can be endangered
        // The attack card from the loop is shown again, now against the camp set up on the lines
        // above.
        _game!.CurrentCrisisCards[_game!.MainPlayerId] = crisis;
        Render();
        Check(GetNodeOrNull<Label>("Board/Center/PhasePanel/CrisisResult/StorageEffect") == null,
            "averted attacks are prevented by Defense, not Storage");
        // The food-only crisis has no HasLootCardLoss, so no Storage label is expected.
        _game!.CurrentCrisisCards[_game!.MainPlayerId] = new Crisis { Id = "t1-harsh-winter", Name = "Harsh Winter", FoodLoss = 2 };
        Render();
        Check(GetNodeOrNull<Label>("Board/Center/PhasePanel/CrisisResult/StorageEffect") == null,
            "food-only crisis has no irrelevant Storage breakdown");
        GD.Print("PASS: averted and food-only crises omit irrelevant Storage explanations.");

        await StartTestGame();
        DealTestLoot(8);
        // Seven teams against 2 food, with four of the eight cards offered, is the case expected
        // to leave a remaining shortage of 1 in red.
        Player.TotalTeamTokens = 7;
        Player.Food = 2;
        _game!.CurrentPhase = GamePhase.Upkeep;
        _offered.Clear();
        foreach (var card in Player.LootCards.Take(4)) _offered.Add(card.InstanceId);
        Render();

        var scene = GetNode<Control>("Board/Center/PhasePanel/UpkeepVisual");
        Check(N<Control>("OfferedScroll").Size.X == 510 && N<Control>("OfferedCards").GetChildCount() == 4,
            "wide selected-card area");
        var shortage = scene.GetNode<Label>("RemainingShortage");
        Check(shortage.Text.EndsWith("1") && shortage.GetThemeColor("font_color").IsEqualApprox(new Color("ae3629")),
            "remaining shortage is red when loot is still required");
        Check(!scene.GetChildren().OfType<Label>().Any(l => l.Text.Contains("Select more loot")),
            "redundant instruction removed");
        await Screenshot("upkeep-partial-payment");

        // Emitting Pressed on the first offered card's HitArea acts as a click; the card must
        // leave _offered and the row must drop from 4 to 3 cards.
        N<Control>("OfferedCards").GetChild(0).GetChild<Card>(0).GetNode<Button>("HitArea").EmitSignal(BaseButton.SignalName.Pressed);
        Check(_offered.Count == 3 && N<Control>("OfferedCards").GetChildCount() == 3,
            "selected payment cards remain clickable");

        // Some of these five cards are already offered; the check below expects a remaining
        // shortage of 0 in green.
        foreach (var card in Player.LootCards.Take(5)) _offered.Add(card.InstanceId);
        Render();
        shortage = GetNode<Label>("Board/Center/PhasePanel/UpkeepVisual/RemainingShortage");
        Check(shortage.Text.EndsWith("0") && shortage.GetThemeColor("font_color").IsEqualApprox(new Color("397329")),
            "fully supplied shortage clears warning color");
        await Screenshot("upkeep-covered-payment");
        // Demonstrate the unlimited horizontally scrollable selected-card row.
        foreach (var card in Player.LootCards) _offered.Add(card.InstanceId);
        Render();
        await Screenshot("upkeep-many-payment-cards");
        Check(N<Control>("OfferedCards").GetChildCount() == 8,
            "all selected cards remain in scrollable payment row");

        // Regression for every upkeep shortage count: the payment prompt is totalled at once,
        // while the stash must count down to its post-payment total frame by frame without exposing pre-payment totals.
        int[] shortageFoods = [5, 2, 0];
        // Food 5, 2 and 0 each start a new game. The expected result is food minus
        // STARTING_TEAM_TOKENS, floored at 0, so any food below the token count must end at 0.
        for (int scenario = 0; scenario < shortageFoods.Length; scenario++)
        {
            int food = shortageFoods[scenario];
            await StartTestGame();
            DealTestLoot(3);
            Player.Food = food; _game.CurrentPhase = GamePhase.Upkeep; _offered.Clear(); Render();
            // previous starts at the pre-payment food, so the first sample already fails monotonic
            // if the label shows more than that.
            int previous = food; bool monotonic = true; var shown = new HashSet<int>();
            void Sample() { var label = GetNode<Label>("Board/Center/PhasePanel/UpkeepVisual/FoodCount");
                // Reads the displayed food back from the label's width, not its text: 11 px per
                // digit-step past the minimum width and a 46 px margin, floored at 0. The sample
                // must track the width-driven counter animation frame by frame.
                int value = (int)Math.Max(0, (label.Size.X - label.CustomMinimumSize.X - 46) / 11);
                shown.Add(value); if (value > previous) monotonic = false; previous = value; }
            // Sample runs on every processed frame while the round briefing completes. The finally
            // block detaches it even if the briefing throws, so it cannot keep sampling in later
            // scenarios.
            GetTree().ProcessFrame += Sample;
            try { await CompleteRoundBriefingForTest(NextPhase()); } finally { GetTree().ProcessFrame -= Sample; }
            int expected = Math.Max(0, food - GameConstants.STARTING_TEAM_TOKENS);
            // The last sample, the model value and the expected total must agree, and _displayFood
            // must be cleared once the animation ends.
            Check(monotonic && Player.Food == expected && previous == expected && !_displayFood.HasValue,
                $"food stash never restores its pre-payment value: {food}");
            // Any sampled value other than the starting or final total fails this check.
            Check(shown.All(v => v == food || v == expected), "only real pre/post food totals appear");
        }
        GD.Print("PASS: Storage explains partial/full/zero protection for attacks and theft, averted/unrelated crises, expanded clickable/scrolled upkeep cards, shortage colors, and frame-by-frame food counters for full/partial/no-food upkeep.");
    }
    /// <summary>
    /// Saves the drawn frame as a PNG in the UI refinements folder; headless runs have no drawn
    /// frame, so they only wait the frame.
    /// </summary>
    private async Task Screenshot(string name)
    {
        // Waiting one processed frame lets the nodes built by Render take their layout before the
        // capture or the headless return.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (DisplayServer.GetName() == "headless") return;
        // FramePostDraw makes sure the viewport texture holds the frame just drawn, not the
        // previous one.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(ProjectSettings.GlobalizePath("res://../_local/ui-refinements/") + name + ".png");
    }

    /// <summary>
    /// A fresh game on the board with its first briefing already acknowledged.
    /// </summary>
    private async Task StartTestGame()
    {
        _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = Guid.NewGuid().ToString(), Name = "UI test" } });
        // The briefing round is set to the current turn before OpenBoard is called.
        _game.LastRoundBriefingRound = _game.Turn;
        OpenBoard();
    }

    /// <summary>
    /// Returns the hand to the Loot deck and deals exactly count cards from its top.
    /// </summary>
    private void DealTestLoot(int count)
    {
        // The hand is appended to the end of the deck, and the deal takes from the front, so the
        // returned cards are dealt last.
        _game!.LootDeck.AddRange(Player.LootCards);
        Player.LootCards.Clear();
        // ToList copies the top cards before removing them, because removing from LootDeck while
        // enumerating it would throw. If the deck holds fewer than count cards, it deals all of
        // them.
        foreach (var card in _game.LootDeck.Take(count).ToList()) { _game.LootDeck.Remove(card); Player.LootCards.Add(card); }
    }

    /// <summary>
    /// Builds the UpkeepVisual node under PhasePanel with absolute placements. It reads every
    /// number from result and uses _offered only to choose the hint text. Continue calls
    /// RequestNext.
    /// </summary>
    private void RenderUpkeepPanel(UpkeepResult result)
    {
        // IgnoreSize with KeepAspectCentered fits any texture inside the given box. Mouse Ignore
        // lets clicks pass through to controls underneath.
        TextureRect Picture(Node parent, string asset, float X, float Y, float width, float height)
        {
            var image = new TextureRect
            {
                Texture = Card.LoadImage(asset),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore
            };
            parent.AddChild(image);
            Place(image, X, Y, width, height);
            return image;
        }

        var root = new Control { Name = "UpkeepVisual", MouseFilter = MouseFilterEnum.Ignore };

        // Draws one outlined box at y 103 with an icon, a caption and a large number, and returns
        // the number label so the caller can name it.
        Label Counter(string asset, string label, int number, float X)
        {
            var box = new Panel { MouseFilter = MouseFilterEnum.Ignore };
            box.AddThemeStyleboxOverride("panel", BrowserOutline());
            root.AddChild(box);
            Place(box, X, 103, 340, 79);

            Picture(root, asset, X + 20, 110, 66, 66);
            Text(root, label, X + 105, 115, 210, 24, 17);
            return Text(root, number.ToString(), X + 105, 139, 210, 34, 30);
        }

        GetNode<Control>("Board/Center/PhasePanel").AddChild(root);
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Two broad rules separate status, loot payment and action without making the dialog look busy.
        foreach (float ruleY in new[] { 398f, 568f })
        {
            var rule = new DialogDivider();
            root.AddChild(rule);
            Place(rule, 80, ruleY, 790, 12);
        }

        var help = new Button { Name = "UpkeepHelp" };
        root.AddChild(help);
        Place(help, 853, 9, 75, 75);
        ConfigureHelpButton(help, "Upkeep");

        // The FoodCount name is what the smoke test's frame sampler looks up.
        Counter("icon_food.png", "FOOD AVAILABLE", result.FoodAvailable, 110).Name = "FoodCount";
        Counter("icon_teams.png", "TEAMS TO SUPPLY", result.TotalTeams, 490);

        // With a shortage of 0 the prompt states that no loot is needed; otherwise it splits the
        // teams into those fed with food and the remainder to cover.
        var supplyStage = Text(root, result.Shortage == 0
            ? $"Food covers all {result.TotalTeams} teams. No loot payment needed."
            : $"Food supplies {result.FoodUsed} teams. Cover the remaining {result.Shortage} with loot.",
            90, 187, 770, 34, 21);
        supplyStage.Name = "SupplyStage";

        var teamScroll = new ScrollContainer { Name = "TeamSupplyScroll", VerticalScrollMode = ScrollContainer.ScrollMode.Disabled };
        root.AddChild(teamScroll);
        Place(teamScroll, 90, 226, 770, 170);

        var teams = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        teams.AddThemeConstantOverride("separation", 24);
        teamScroll.AddChild(teams);
        // Team i counts as fed with food if i < FoodUsed and as supplied if i < Supplied. With
        // FoodUsed 3, Supplied 5 and TotalTeams 7, teams 0–2 read food, 3–4 read loot and 5–6 read
        // needs supplies.
        for (int i = 0; i < result.TotalTeams; i++)
        {
            bool fedByFood = i < result.FoodUsed;
            bool supplied = i < result.Supplied;
            var column = new Control { Name = $"SupplyTeam{i}", CustomMinimumSize = new Vector2(160, 160), MouseFilter = MouseFilterEnum.Ignore };
            teams.AddChild(column);

            // Images are drawn at a constant size and vertical baseline. Food/loot
            // status occupies one fixed rail so missing plate art cannot jump text.
            Picture(column, "pluppspot.png", 36, 95, 88, 40);
            // Art cycles through ten team images; i = 12 gives team_3.png. Unsupplied teams are
            // dimmed to grey at 75% opacity.
            Picture(column, $"team_{(i % 10) + 1}.png", 30, 0, 100, 130).Modulate = supplied ? Colors.White : new Color(0.65f, 0.65f, 0.65f, 0.75f);
            if (supplied)
            {
                var check = new TextureRect { Texture = NordicSkin.Symbol("check"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
                column.AddChild(check); Place(check, 8, 137, 21, 21);
            }
            else Text(column, "!", 8, 135, 21, 25, 24, "ae3629");
            Text(column, fedByFood ? "FED WITH FOOD" : supplied ? "FED WITH LOOT" : "NEEDS SUPPLIES",
                30, 135, 125, 25, 16, supplied ? "397329" : "ae3629");
        }

        var payment = Text(root, "LOOT PAYMENT", 95, 411, 240, 30, 26);
        payment.HorizontalAlignment = HorizontalAlignment.Left;
        payment.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        var totalValue = Text(root, $"Selected loot value: {result.SelectedLootValue}", 625, 460, 230, 44, 20);
        totalValue.Name = "SelectedLootValue";
        // Red ae3629 while any team is still exhausted, green 397329 at zero; the smoke test
        // checks these exact colors.
        var remaining = Text(root, $"Remaining shortage: {result.Exhausted}", 625, 510, 230, 44, 20,
            result.Exhausted > 0 ? "ae3629" : "397329");
        remaining.Name = "RemainingShortage";
        // The hint only appears when no cards are offered, so it never sits over the selected-card
        // row.
        if (_offered.Count == 0)
        {
            Text(root, result.Shortage == 0 ? "Keep your loot for building and trade." : "Choose payment cards from your hand below.",
                95, 467, 510, 88, 20);
        }

        var resultRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        resultRow.AddThemeConstantOverride("separation", 10);
        root.AddChild(resultRow);
        Place(resultRow, 225, 580, 500, 34);
        // The check icon is added before the label, so it sits to the label's left in the centered
        // row.
        if (result.Exhausted == 0)
            resultRow.AddChild(new TextureRect
            {
                Texture = NordicSkin.Symbol("check"), CustomMinimumSize = new Vector2(29, 29),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore
            });
        var resultLabel = new Label
        {
            Text = $"{result.Supplied} supplied · {result.Exhausted} exhausted",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        resultLabel.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        resultLabel.AddThemeFontSizeOverride("font_size", 26);
        resultLabel.AddThemeColorOverride("font_color", new Color(result.Exhausted == 0 ? "397329" : "ae3629"));
        resultRow.AddChild(resultLabel);

        var confirm = new Button { Name = "ConfirmSupplies", Text = "Continue", TooltipText = "Spend selected loot and supply your teams" };
        root.AddChild(confirm);
        Place(confirm, 305, 624, 340, 44);
        // Continue only requests the next step; the cards in _offered are not spent here.
        confirm.Pressed += RequestNext;
    }
    /// <summary>
    /// The null guard makes repeated calls harmless. RemoveChild detaches the overlay at once,
    /// QueueFree frees it later, and clearing the field lets ShowVictory build a new one.
    /// </summary>
    private void CloseVictory() { if (_victoryOverlay == null) return; RemoveChild(_victoryOverlay); _victoryOverlay.QueueFree(); _victoryOverlay = null; }
    private void ShowVictory()
    {
        // The guard also keeps RecordVictory and the menu statistics from counting the same
        // victory twice while the overlay is open.
        if (_victoryOverlay != null) return;
        _settings.RecordVictory(_game!);
        UpdateMenuStatistics();
        // ZIndex 550 draws the overlay above siblings with a lower z index.
        var overlay = new Control { Name = "Victory", ZIndex = 550 };
        AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _victoryOverlay = overlay;
        // A full-rect black shade at 65% opacity dims the board behind the dialog.
        var shade = new ColorRect { Color = new Color(0, 0, 0, .65f) };
        overlay.AddChild(shade); shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The 1300×880 dialog is placed at 310, 100 in absolute coordinates.
        var panel = new Control { Name = "Panel" }; overlay.AddChild(panel); Place(panel, 310, 100, 1300, 880);
        AddDialogFrame(panel, 1300, 880);
        var title = new Label { Text = "VICTORY", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf")); title.AddThemeFontSizeOverride("font_size", 52);
        panel.AddChild(title); Place(title, 0, 0, 1300, 96);

        // The victory art is clipped to a bounded host so it cannot overflow the dialog.
        var pictureHost = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        panel.AddChild(pictureHost); Place(pictureHost, 12, 96, 1276, 530);
        var picture = HelpImage("Nordic/victory-settlement.png", 0, 0);
        // KeepAspectCovered fills the host and may overflow it, and the host's clipping cuts that
        // overflow off.
        picture.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        pictureHost.AddChild(picture); picture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var message = HelpLabel("Your settlement has survived and thrives.", 31);
        // Autowrap is off so each line stays on one row inside its fixed 1120-pixel box.
        message.AutowrapMode = TextServer.AutowrapMode.Off;
        message.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(message); Place(message, 90, 646, 1120, 52);
        var score = HelpLabel($"{Player.Points} victory points · Round {_game!.Turn}", 24);
        score.AutowrapMode = TextServer.AutowrapMode.Off;
        score.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(score); Place(score, 90, 710, 1120, 44);

        var menu = new Button { Name = "ReturnToMenu", Text = "Return to menu" };
        panel.AddChild(menu); Place(menu, 455, 790, 390, 54);
        // Save is awaited before ShowMenu, so the game is saved before the menu opens.
        menu.Pressed += () => Run(async () => { await Save(); await ShowMenu(); });
    }
}
