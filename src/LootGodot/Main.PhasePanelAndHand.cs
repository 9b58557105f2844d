/*
 * Builds the phase dialog for whichever phase the game is in, animates the loot hand as a fan each
 * frame, and runs a scripted end-game check that drives the UI. RenderPhase first resets every
 * phase-specific node: it clears the card rows, removes temporary decor children and hides
 * optional widgets. A switch on CurrentPhase then shows and lays out only what that phase uses.
 * UpdateDrawerPhase sets _handAuto, and _Process reads it with the pointer position to slide the
 * hand in or out and place each card. EndGameSmokeTest sets fields on _game and Player directly,
 * re-renders, taps buttons and checks overlays and outcomes.
 */
using Godot;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class Main : Control
{
    /// <summary>
    /// Can run many times per phase, so each call rebuilds its card rows from empty instead of
    /// adding to what a previous render left behind.
    /// </summary>
    private void RenderPhase()
    {
        var game = _game;
        var label = N<Label>("PhaseText");
        var art = N<TextureRect>("PhaseArt");
        var caravan = N<HBoxContainer>("CaravanCards");
        Clear(caravan);
        var offeredCards = N<HBoxContainer>("OfferedCards");
        Clear(offeredCards);
        var resources = N<GridContainer>("UpkeepSummary");
        Clear(resources);
        var phaseBackground = N<TextureRect>("PhaseBackground");
        // With paperLayout fixed at true, the textured background is always hidden and the paper
        // header is always shown.
        const bool paperLayout = true;
        phaseBackground.Visible = !paperLayout;
        // The panel is moved back to its home position only when the phase changes, so a drag made
        // through MakeDraggable survives re-renders within the same phase.
        if (_phaseDialogLayout != game.CurrentPhase) { N<Panel>("PhasePanel").Position = new Vector2(240, 0); _phaseDialogLayout = game.CurrentPhase; }
        N<Panel>("PhasePanel").Size = new Vector2(950, game.CurrentPhase == GamePhase.Upkeep ? 700 : 634);
        // The header is created once, on the first render, and moved to child index 0 so the
        // panel's other children draw over it. Every render after that, including the first,
        // replaces its stylebox with an empty one.
        var paper = GetNodeOrNull<Panel>("Board/Center/PhasePanel/PaperHeader");
        if (paper is null)
        {
            N<Panel>("PhasePanel").AddThemeStyleboxOverride("panel", NordicSkin.Dialog());
            paper = new Panel { Name = "PaperHeader", MouseFilter = MouseFilterEnum.Ignore };
            N<Panel>("PhasePanel").AddChild(paper); N<Panel>("PhasePanel").MoveChild(paper, 0);
            paper.AddThemeStyleboxOverride("panel", PaperFrame(true));
            Place(paper, 0, 0, 950, 96);
        }
        paper.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        N<Panel>("PhasePanel").ZIndex = 10;
        MakeDraggable(N<Panel>("PhasePanel"));
        paper.Visible = paperLayout;
        var heading = N<Label>("PhaseHeading");
        heading.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf")); heading.AddThemeFontSizeOverride("font_size", 44);
        Place(heading, 100, 0, 750, 96);
        N<Button>("Next").Visible = game.CurrentPhase == GamePhase.Assignments;
        N<Button>("SkipTrade").Hide(); N<Button>("CrisisOk").Hide();
        // Each temporary decor node is detached before QueueFree so it leaves the tree at once
        // instead of at frame end, and a lookup later in this render cannot find the old node.
        var upkeep = GetNodeOrNull<Control>("Board/Center/PhasePanel/UpkeepVisual");
        if (upkeep is not null) { upkeep.GetParent().RemoveChild(upkeep); upkeep.QueueFree(); }
        var trade = GetNodeOrNull<Control>("Board/Center/PhasePanel/TradeDecor");
        if (trade is not null) { trade.GetParent().RemoveChild(trade); trade.QueueFree(); }
        var resourceDecor = GetNodeOrNull<Control>("Board/Center/PhasePanel/ResourcesVisual");
        if (resourceDecor is not null) { resourceDecor.GetParent().RemoveChild(resourceDecor); resourceDecor.QueueFree(); }
        label.Show();
        var crisisResult = GetNodeOrNull<Control>("Board/Center/PhasePanel/CrisisResult");
        if (crisisResult is not null) { crisisResult.GetParent().RemoveChild(crisisResult); crisisResult.QueueFree(); }
        // All optional widgets start hidden, so each phase case has to show whatever it needs.
        heading.Hide(); art.Hide(); N<Label>("CrisisDescription").Hide(); N<Control>("OfferedScroll").Hide(); resources.Hide();
        GetNode<Control>("Board/Center/PhasePanel/CaravanScroll").Hide();
        N<Button>("PhaseClose").Visible = game.CurrentPhase == GamePhase.Caravan;
        label.AddThemeFontSizeOverride("font_size", 23);
        label.AddThemeColorOverride("font_color", new Color("302418"));
        label.HorizontalAlignment = HorizontalAlignment.Left;
        switch (game.CurrentPhase)
        {
            case GamePhase.Caravan:
                heading.Text = "TRADE";
                heading.Show();
                RenderTradeDecor();
                label.AddThemeColorOverride("font_color", new Color("302418"));
                caravan.AddThemeConstantOverride("separation", 27); offeredCards.AddThemeConstantOverride("separation", 27);
                Place(label, 80, 520, 790, 30); label.HorizontalAlignment = HorizontalAlignment.Center;
                // Sums the Value of selected cards on each side. For example, offering hand cards
                // worth 2 and 3 and requesting a caravan card worth 4 shows "Offered value 5  ·
                // Requested value 4".
                label.Text = $"Offered value {Player.LootCards.Where(c => _offered.Contains(c.InstanceId)).Sum(c => c.Value)}"
                    + $"  ·  Requested value {game.Caravan.Where(c => _requested.Contains(c.InstanceId)).Sum(c => c.Value)}";
                Place(GetNode<Control>("Board/Center/PhasePanel/CaravanScroll"), 72, 118, 806, 162); GetNode<Control>("Board/Center/PhasePanel/CaravanScroll").Show();
                N<Control>("OfferedScroll").Show(); Place(N<Control>("OfferedScroll"), 72, 360, 806, 162);
                Place(N<Button>("Trade"), 465, 558, 260, 50); N<Button>("Trade").Text = "Confirm trade"; N<Button>("SkipTrade").Show(); Place(N<Button>("SkipTrade"), 270, 558, 170, 50);
                // Both rows sort by Id with ordinal comparison and then by InstanceId, so the
                // order stays fixed across re-renders. Tapping a caravan card toggles it in
                // _requested. The offered row lists only cards already in _offered, so tapping one
                // there removes it.
                foreach (var loot in game.Caravan.OrderBy(card => card.Id, StringComparer.Ordinal).ThenBy(card => card.InstanceId)) { var c = AddCard(caravan); c.CustomMinimumSize = new Vector2(112, 150); c.ConfigureLoot(loot, () => Toggle(_requested, loot.InstanceId), _requested.Contains(loot.InstanceId), false); }
                foreach (var loot in Player.LootCards.Where(c => _offered.Contains(c.InstanceId)).OrderBy(card => card.Id, StringComparer.Ordinal).ThenBy(card => card.InstanceId)) { var c = AddCard(offeredCards); c.CustomMinimumSize = new Vector2(112, 150); c.ConfigureLoot(loot, () => Toggle(_offered, loot.InstanceId), false, false); }
                break;
            case GamePhase.Assignments:
                // The hint is written only when no other message is pending, so an existing
                // message is never overwritten.
                if (_message.Length == 0) N<Label>("Message").Text = "Tap a ring to assign a Team; tap a miniature to return it. Empty settlement rings start construction.";
                break;
            case GamePhase.Crisis:
                heading.Text = "CRISIS";
                heading.Show();
                var crisis = CurrentCrisis();
                art.Texture = Card.LoadImage(crisis.ImageFileName);
                art.Show();
                Place(art, 65, 126, 300, 400);
                var crisisText = N<Label>("CrisisDescription");
                // Wrapping stays off while the label is placed. It is turned on only after the
                // text is set, and the size is then pinned to 250x100 so the description wraps
                // inside that box.
                crisisText.Text = "";
                crisisText.AutowrapMode = TextServer.AutowrapMode.Off;
                crisisText.AddThemeFontSizeOverride("font_size", 18);
                Place(crisisText, 90, 402, 250, 100);
                crisisText.Text = crisis.Description;
                crisisText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                crisisText.Size = new Vector2(250, 100);
                crisisText.Show();
                // The button is disabled only while the game has no outcome and Next is disabled.
                // Once an outcome exists, it is always clickable.
                N<Button>("CrisisOk").Disabled = game.Outcome == GameOutcome.None && N<Button>("Next").Disabled;
                N<Button>("CrisisOk").Show();
                Place(N<Button>("CrisisOk"), 305, 559, 340, 48);
                // Uses the preview stored in the crisis progress when there is one, and otherwise
                // computes a fresh preview from the player and the crisis.
                var crisisPreview = game.CrisisProgress.Preview ?? BalanceRules.PreviewCrisis(Player, crisis);
                label.Hide();
                // Shows "Resolve" when the player still has to pick loot to discard or a building,
                // and "OK" otherwise.
                N<Button>("CrisisOk").Text = crisisPreview.LootToDiscard > 0 || crisisPreview.ChooseBuilding ? "Resolve" : "OK";
                RenderCrisisResult(crisis, crisisPreview);
                ApplyCrisisRevealState();
                break;
            case GamePhase.Upkeep:
                phaseBackground.Texture = Card.LoadImage("modal.png");
                heading.Text = "Upkeep";
                heading.Show();
                label.Hide();
                N<Button>("Next").Hide();
                RenderUpkeepPanel(BalanceRules.PreviewUpkeep(Player, _offered, game.Turn));
                offeredCards.AddThemeConstantOverride("separation", 10);
                Place(N<Control>("OfferedScroll"), 95, 445, 510, 122);
                N<Control>("OfferedScroll").Show();
                foreach (var loot in Player.LootCards.Where(c => _offered.Contains(c.InstanceId))
                    .OrderBy(card => card.Id, StringComparer.Ordinal).ThenBy(card => card.InstanceId))
                {
                    // Scale does not change container layout, so the wrapper reserves the visible
                    // footprint. A 150x200 card scaled by 0.54 shows as 81x108, which matches the
                    // wrapper's minimum size.
                    var wrap = new Control { CustomMinimumSize = new Vector2(81, 108), SizeFlagsVertical = SizeFlags.ShrinkBegin };
                    offeredCards.AddChild(wrap);
                    var c = AddCard(wrap);
                    c.CustomMinimumSize = new Vector2(150, 200); c.Size = new Vector2(150, 200);
                    c.Scale = new Vector2(.54f, .54f);
                    c.ConfigureLoot(loot, () => Toggle(_offered, loot.InstanceId), false, false);
                }
                break;
            default:
                phaseBackground.Texture = Card.LoadImage("modal.png");
                heading.Text = "RESOURCE PHASE";
                heading.Show();
                label.Hide();
                N<Button>("Next").Hide();
                // Only the main player's resource results appear in the summary.
                RenderResourceSummary(game.ResourceResults.Where(r => r.PlayerId == game.MainPlayerId).ToList());
                break;
        }
    }

    /// <summary>
    /// Window enter and exit events keep _pointerInsideWindow current for the hover test in
    /// _Process. The loot scroll starts at y 180, which is the same y as its hidden target there.
    /// </summary>
    private void SetupDrawers()
    {
        GetWindow().MouseEntered += () => _pointerInsideWindow = true;
        GetWindow().MouseExited += () => _pointerInsideWindow = false;
        N<Button>("BuildingsToggle").Pressed += () => OpenBuildingBrowser(null);
        N<Control>("Sidebar").Position = new Vector2(1890, 154);
        N<Control>("LootScroll").Position = new Vector2(236, 180);
    }

    /// <summary>
    /// Runs the auto-reveal rules only on changes: a new phase, a new crisis loot need, or a new
    /// slot. Nothing is reapplied on every call.
    /// </summary>
    private void UpdateDrawerPhase()
    {
        if (_drawerPhase != _game.CurrentPhase)
        {
            _drawerPhase = _game.CurrentPhase;
            // When the phase changes, the hand opens by itself in Caravan and Upkeep and closes by
            // itself in every other phase.
            _handAuto = _drawerPhase is GamePhase.Caravan or GamePhase.Upkeep;
        }
        var needed = _game.CurrentPhase == GamePhase.Crisis && _game.CrisisProgress.BaseEffectsApplied && !_game.CrisisProgress.LootResolved;
        // The hand is forced open only at the moment a crisis starts needing a loot choice (base
        // effects applied, loot not yet resolved). Later calls leave _handAuto as it is.
        if (needed && !_crisisLootNeeded) _handAuto = true;
        _crisisLootNeeded = needed;
        if (_drawerSlot != _slot)
        {
            _drawerSlot = _slot;
            // A slot changing to a value opens the building browser. A slot changing to null only
            // records the change.
            if (_slot.HasValue) OpenBuildingBrowser(null);
        }
    }

    public override void _Process(double delta)
    {
        UpdateStatisticsClock();
        UpdateAbandonButton();
        // Clock and abandon-button updates run on every frame. Everything after this point stops
        // while the round start is pending, during the intro, while any overlay or the building
        // browser is open, or while the board is hidden.
        if (_roundStartPending) { RenderRoundStartState(); return; }
        if (_introducing && !_introDealing) { N<Button>("BuildingsToggle").Hide(); return; }
        if (_game is null || _victoryOverlay is not null || _endOverlay is not null || _confirmationOverlay is not null || _helpOverlay is not null || _buildingBrowser is not null || !N<Control>("Board").Visible) return;
        float animationDelta = (float)delta;
        Vector2 mouse = GetLocalMousePosition();
        // Hover counts only when not presenting, the pointer is inside the window, the window has
        // focus and the mouse is within this control's rectangle.
        bool insideWindow = !_presenting && _pointerInsideWindow && GetWindow().HasFocus() && GetGlobalRect().HasPoint(mouse);
        N<Control>("Sidebar").Hide();
        N<Button>("BuildingsToggle").Visible = !_introducing;
        var scroll = N<ScrollContainer>("LootScroll");
        // The hover zone is a 1400x40 strip along the bottom edge (x 260–1660, y 1040–1080) plus
        // the scroll area itself.
        bool overHand = insideWindow && ((new Rect2(260, 1040, 1400, 40).HasPoint(mouse)) || scroll.GetGlobalRect().HasPoint(mouse));
        // Gives a 0.35 s grace period: the timer refills while the pointer is over the hand and
        // counts down by frame time once it leaves, so the hand stays open briefly after the
        // pointer exits.
        _handLeave = overHand ? .35f : Mathf.Max(0, _handLeave - animationDelta);
        bool revealed = _handAuto || _handLeave > 0;
        // Targets y 180 when hidden, −230 when revealed in Assignments and −20 when revealed in
        // other phases. The weight delta×12, capped at 1, covers about a fifth of the remaining
        // distance per frame at 60 fps.
        scroll.Position = scroll.Position.Lerp(new Vector2(236, revealed ? _game.CurrentPhase == GamePhase.Assignments ? -230 : -20 : 180), Mathf.Min(1, animationDelta * 12));
        var loot = N<Control>("LootCards");
        Card[] shown = loot.GetChildren().OfType<Card>().Where(card => card.Visible).ToArray();
        // Spacing is 1000/n clamped to 65–125. Ten cards give 100, a width of 9×100+150 = 1050 and
        // firstX = 175. Twenty-five cards give 65 and a width of 1710, which widens the minimum
        // size past 1400 and sets firstX to 0 so the row scrolls.
        float spacing = Mathf.Clamp(1000f / Mathf.Max(1, shown.Length), 65, 125);
        float ownWidth = Mathf.Max(1, (shown.Length - 1) * spacing + 150);
        loot.CustomMinimumSize = new Vector2(Mathf.Max(1400, ownWidth), 280);
        float firstX = Mathf.Max(0, (1400 - ownWidth) / 2);
        int hoveredIndex = -1;
        // Searches from the last card back because later cards have higher ZIndex and draw over
        // earlier ones, so the topmost card under the pointer wins.
        for (int index = shown.Length - 1; index >= 0; index--)
        {
            if (insideWindow && revealed && new Rect2(loot.GlobalPosition + new Vector2(firstX + index * spacing, 20), new Vector2(150, 220)).HasPoint(mouse))
            {
                hoveredIndex = index;
                break;
            }
        }
        for (int index = 0; index < shown.Length; index++)
        {
            var card = shown[index];
            float arc = _game.CurrentPhase is GamePhase.Crisis or GamePhase.Upkeep ? 0 : 45;
            // Maps each index to a value from −1 to 1 across the fan. With 5 cards, index 0 gives
            // (0−2)/2 = −1, index 2 gives 0 and index 4 gives 1. This value drives the tilt
            // (offset×0.07 rad) and the downward dip of |offset|×18 at the edges.
            float offset = shown.Length <= 1 ? 0 : (index - (shown.Length - 1) / 2f) / Mathf.Max(1, (shown.Length - 1) / 2f);
            // A visible Badge counts as selected, and outside Crisis a selected card is raised 18
            // pixels.
            bool selected = card.GetNode<Label>("Badge").Visible;
            card.PivotOffset = new Vector2(75, 200);
            card.Rotation = revealed && hoveredIndex != index ? offset * .07f : 0;
            // The hovered card rises by arc, which is 45 pixels in most phases and 0 in Crisis and
            // Upkeep.
            card.Position = card.Position.Lerp(new Vector2(
                firstX + index * spacing,
                20 + Mathf.Abs(offset) * 18 - (revealed && hoveredIndex == index ? arc : selected && _game.CurrentPhase != GamePhase.Crisis ? 18 : 0)), Mathf.Min(1, animationDelta * 16));
            // The hovered card gets ZIndex 100 so it draws above its neighbours, which otherwise
            // stack by index.
            card.ZIndex = hoveredIndex == index ? 100 : index;
        }
    }

    /// <summary>
    /// Runs several scenarios one after another on fresh or modified games. Each scenario sets
    /// state directly, re-renders, taps controls through PressAndWait and checks the result with
    /// AssertEndGame. Screenshots are saved at key steps.
    /// </summary>
    private async Task EndGameSmokeTest()
    {
        void Require(bool condition, string message) => AssertEndGame(condition, message);
        Task Tap(Button button) => PressAndWait(button);
        Task Capture(string name) => SaveEndgameScreenshot(name);
        _game = await _games.StartNewGameAsync(new List<Player>
        {
            new() { Id = Guid.NewGuid().ToString(), Name = "End test" }
        });
        _game.LastRoundBriefingRound = _game.Turn;
        _game.CurrentPhase = GamePhase.Assignments;
        // With no Team tokens, tapping the first settlement ring must show the error in the
        // standard confirmation dialog.
        Player.TotalTeamTokens = 0;
        OpenBoard();
        await Tap((((Card)N<GridContainer>("Settlement").GetChild(0)).GetNode<HBoxContainer>("Rings"))
            .GetChild<Button>(0));
        Require(_confirmationOverlay is not null, "working Team error uses standard dialog");
        await Capture("notice");
        await Tap(_confirmationOverlay.GetNode<Button>("Panel/OK"));
        Player.TotalTeamTokens = 3;
        Player.Buildings.Single(b => b.Id == "shack").LootStorageBonus = 0;
        _game.CurrentPhase = GamePhase.Crisis;
        _game.CrisisProgress = new();
        // This crisis only makes the player lose loot cards. The first CrisisOk press moves into
        // loot selection, and tapping every hand card's HitArea selects all of them.
        _game.CurrentCrisisCards[_game.MainPlayerId] = new Crisis
        {
            Id = "test-loot", Name = "Loot loss", HasLootCardLoss = true, AttackStrength = 99
        };
        Render();
        await Tap(N<Button>("CrisisOk"));
        var cards = N<Control>("LootCards").GetChildren().OfType<Card>().ToArray();
        var lostIds = Player.LootCards.Select(c => c.InstanceId).ToArray();
        foreach (var card in cards) await Tap(card.GetNode<Button>("HitArea"));
        // Selection has to reuse the same hand Card nodes and must not remove cards from
        // LootCards. Only the second CrisisOk may move them to the discard pile.
        Require(cards.SequenceEqual(N<Control>("LootCards").GetChildren().OfType<Card>()), "selection keeps physical hand nodes");
        Require(Player.LootCards.Count == lostIds.Length, "selection does not discard early");
        await Tap(N<Button>("CrisisOk"));
        Require(Player.LootCards.Count == 0 && lostIds.All(id => _game.LootDiscardPile.Any(c => c.InstanceId == id)), "confirmed cards discarded once");
        Player.TotalTeamTokens = 1;
        Player.ExhaustedTeamTokens = 0;
        _game.Turn = 7;
        _game.LastRoundBriefingRound = 7;
        _game.CurrentPhase = GamePhase.Crisis;
        _game.CrisisProgress = new();
        // With one Team and a crisis that removes one Team token, rendering the preview must not
        // end the game. Confirming must set Defeat, hide the phase panel and report round 7.
        _game.CurrentCrisisCards[_game.MainPlayerId] = new Crisis
        {
            Id = "test-death", Name = "Final winter", TeamTokenLoss = 1
        };
        Render();
        Require(_endOverlay is null, "preview does not end game");
        await Tap(N<Button>("CrisisOk"));
        Require(_game.Outcome == GameOutcome.Defeat && _endOverlay is not null
            && !N<Control>("PhasePanel").Visible,
            "crisis confirmation opens separate ending");
        Require(_endOverlay.GetNode<Label>("Panel/Rounds").Text.StartsWith("7"), "round statistics");
        await Capture("defeat");
        // Reloading through the menu and Continue must bring back the pending ending. Finishing it
        // must hide Continue.
        await ShowMenu();
        await ContinueGame();
        Require(_endOverlay is not null, "pending ending resumes from save");
        await Tap(_endOverlay.GetNode<Button>("Panel/Finish"));
        Require(!N<Button>("Continue").Visible, "finished defeat cannot continue");
        _game = await _games.StartNewGameAsync(new List<Player>
        {
            new() { Id = Guid.NewGuid().ToString(), Name = "Abandon test" }
        });
        _game.LastRoundBriefingRound = _game.Turn;
        OpenBoard();
        UpdateAbandonButton();
        await Capture("abandon-button");
        // The first confirmation is cancelled with No and the outcome must stay None. The second
        // is accepted with Yes and must end as Abandoned without changing the Team count.
        await Tap(_abandonButton!);
        await Tap(_confirmationOverlay!.GetNode<Button>("Panel/No"));
        Require(_game.Outcome == GameOutcome.None, "cancel abandon preserves game");
        UpdateAbandonButton();
        await Tap(_abandonButton!);
        int teams = Player.TotalTeamTokens;
        await Tap(_confirmationOverlay!.GetNode<Button>("Panel/Yes"));
        Require(_game.Outcome == GameOutcome.Abandoned && Player.TotalTeamTokens == teams
            && _endOverlay is not null, "abandon ends without applying crisis losses");
        await Capture("abandoned");
        await Tap(_endOverlay.GetNode<Button>("Panel/Finish"));
        Require(!N<Button>("Continue").Visible, "acknowledged abandon cannot continue");

        // Reaching the end of Upkeep with no food and no loot must end the game with
        // SuppliesExhausted while still on turn 4, before any round-start overlay. The saved cause
        // must survive a reload.
        _game = await _games.StartNewGameAsync(new List<Player> { new() { Id = Guid.NewGuid().ToString(), Name = "Exhaustion test" } });
        _game.Turn = 4;
        _game.LastRoundBriefingRound = 4;
        _game.CurrentPhase = GamePhase.Upkeep;
        Player.Food = 0;
        Player.LootCards.Clear();
        OpenBoard();
        await Tap(N<Button>("Next"));
        Require(_game.Outcome == GameOutcome.Defeat
            && _game.DefeatReason == DefeatReason.SuppliesExhausted,
            "unfed Teams and empty Loot end game after Upkeep");
        Require(_game.Turn == 4 && _roundStartOverlay is null && _endOverlay is not null,
            "defeat precedes next round briefing");
        Require(_endOverlay.GetNode<Label>("Panel/Farewell").Text.Contains("every Team is exhausted"),
            "exhaustion ending explains actual cause");
        await Capture("exhaustion-defeat");
        await ShowMenu();
        await ContinueGame();
        Require(_endOverlay is not null && _game.DefeatReason == DefeatReason.SuppliesExhausted,
            "exhaustion ending resumes with saved cause");
        await Tap(_endOverlay.GetNode<Button>("Panel/Finish"));
        Require(!N<Button>("Continue").Visible, "acknowledged exhaustion defeat cannot continue");

        GD.Print("PASS: styled Team notice, stable Crisis selection and discard, separate defeat with saved statistics, and confirmed/cancelled Abandon.");
    }
}
