/*
 * Runs the game's top-level flow for this control: wiring buttons at startup, funnelling
 * button-triggered async work through one guarded runner, and moving between the menu and the
 * board. A player's advance goes from RequestNext to Run(NextPhase), which applies the current
 * phase's action. PreparePhaseAsync then steps through phases that need no input, and the game is
 * saved and rendered. The flags _busy, _presenting, _roundStartPending and TutorialBlocksActions
 * are checked at most entry points, so input is ignored while another action or presentation is in
 * progress. Save persists the game through GameService and reports the run after each change.
 */
using Godot;
using loot.Models;
using loot.Rules;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
    public override void _Ready()
    {
        // When the check returns true, setup stops before any service or UI exists. The timer
        // below repeats the check every 30 seconds and discards its result.
        if (BlockExpiredBeta()) return;
        Godot.Timer betaCheck = new() { WaitTime = 30, Autostart = true };
        AddChild(betaCheck);
        betaCheck.Timeout += () => _ = BlockExpiredBeta();
        // ShowMenu, reached from the load task at the end of this method, reads saves through
        // _games, so the service is created before it.
        _games = new GameService(_data, new CaravanService());
        SetupDrawers();
        SetupBoardVisuals();
        SetupMainMenu(); SetupSettings(); SetupOnlineStatistics(); SetupStatisticsMenu(); SetupAbandonButton();
        // The label starts hidden with a high ZIndex and MouseFilter Ignore, so when shown it
        // draws above the board without taking clicks meant for the buildings beneath it.
        var raze = new Label { Name = "RazeInstruction", Text = "Select building to raze", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false, ZIndex = 100 };
        raze.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        raze.AddThemeFontSizeOverride("font_size", 34);
        raze.AddThemeColorOverride("font_color", new Color("8b2922"));
        GetNode<Control>("Board/Center").AddChild(raze);
        Place(raze, 140, -30, 1150, 36);
        GetNode<Label>("Board/Sidebar/BuildingTitle").AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        // The guard is repeated here so the confirmation dialog cannot open while another action
        // runs. Confirmation is asked only when ShowMenu found an unfinished saved game.
        N<Button>(nameof(NewGame)).Pressed += () => { if (_busy || _presenting || _roundStartPending || TutorialBlocksActions) return; if (_hasOngoingSavedGame) Confirm("Starting a new game will replace your current game. Are you sure?", () => Run(NewGame)); else Run(NewGame); };
        N<Button>("Continue").Pressed += () => Run(ContinueGame);
        N<Button>("MenuHelp").Pressed += ShowHelp;
        ConfigureHelpButton(N<Button>("Help"), "Introduction");
        // Cancelling only clears the chosen slot and resets the prompt, so it renders directly
        // instead of going through Run.
        N<Button>("CancelSelection").Pressed += () => { if (_busy || _presenting || _roundStartPending || TutorialBlocksActions) return; _slot = null; _message = "Choose a settlement ring to build."; Render(); };
        N<Button>("Quit").Pressed += QuitWithStatistics;
        // Saving first ensures ShowMenu reads the latest state when deciding how the Continue
        // button looks.
        N<Button>("Leave").Pressed += () => Run(async () => { await Save(); await ShowMenu(); });
        N<Button>("Next").Pressed += RequestNext;
        ConfigureHelpButton(N<Button>("PhaseClose"), "Trade");
        // Skip Trade and Crisis OK share RequestNext with Next, so they pass through the same
        // phase confirmations.
        N<Button>("SkipTrade").Pressed += RequestNext;
        N<Button>("CrisisOk").Pressed += RequestNext;
        N<Button>(nameof(BalanceRules.Trade)).Pressed += () => Run(async () =>
        {
            // A failed trade becomes an InvalidOperationException, which Run shows to the player
            // as a notice instead of logging as an error.
            if (!BalanceRules.Trade(_game!, Player, _offered, _requested)) throw new InvalidOperationException("Select cards from your hand and the caravan. Your offered value must cover the requested value; only one trade is allowed per round.");
            // A successful trade moves straight to Assignments. PreparePhaseAsync then plays the
            // phase arrival before the game is saved.
            ClearSelection(); _game!.CurrentPhase = GamePhase.Assignments; _message = "Trade complete. Assign your Teams."; Play("playcard"); await PreparePhaseAsync(); await Save(); Render();
        });
        N<Window>("HelpWindow").CloseRequested += () => N<Window>("HelpWindow").Hide();
        // _catalog must be loaded before ContinueGame applies it. With --release-check the
        // resources are checked and the app exits with code 0, never showing the menu.
        Run(async () => { _catalog = await _data.LoadBuildingsAsync(); await _data.LoadLootCardsAsync(); _helpCrises = await _data.LoadCrisisCardsAsync(); if (OS.GetCmdlineUserArgs().Contains("--release-check")) { CheckReleaseResources(); GetTree().Quit(0); return; } await ShowMenu(); if (!StatisticsSuppressed) ShowStatisticsPrivacy(); if (OS.GetCmdlineUserArgs().Contains("--smoke-test")) await SmokeTest(); });
    }

    /// <summary>
    /// The runner is async void, so every exception is caught inside it rather than reaching the
    /// caller.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        // Calls made while any action or presentation is active are dropped silently rather than
        // queued.
        if (BlockExpiredBeta() || _busy || _presenting || _roundStartPending || TutorialBlocksActions) return;
        // _busy is set before the first await, so clicks during the action hit the guard above.
        _busy = true;
        // Cancellation is swallowed only once the presentation is gone. InvalidOperationException
        // becomes a notice, or quits with code 1 under --release-check. Other errors are logged
        // and either shown or, under test flags, quit with 1. The finally block clears _busy
        // before re-entering Run(NextPhase) for a skipped resource presentation, which otherwise
        // would be rejected.
        try { await action(); }
        catch (OperationCanceledException) when (!PresentationAlive) { }
        catch (InvalidOperationException error) when (OS.GetCmdlineUserArgs().Contains("--release-check")) { GD.PushError(error.ToString()); GetTree().Quit(1); return; }
        catch (InvalidOperationException error) { ShowNotice(error.Message); }
        catch (Exception error) { GD.PushError(error.ToString()); if (OS.GetCmdlineUserArgs().Contains("--smoke-test") || OS.GetCmdlineUserArgs().Contains("--release-check")) { GetTree().Quit(1); return; } ShowNotice(error.Message); }
        finally { _busy = false; try { await MaybeShowTutorial(); } catch (Exception error) { CloseTutorial(); GD.PushError(error.ToString()); ShowNotice(error.Message); } if (_advanceAfterResources) { _advanceAfterResources = false; if (PresentationAlive && _game is { CurrentPhase: GamePhase.GetResources, Outcome: GameOutcome.None }) Run(NextPhase); } }
    }
    private void Confirm(string text, Action action) { ShowConfirmation(text, action); }

    private async Task ShowMenu()
    {
        // Closes every overlay, stops the play clock, and commits statistics and the online report
        // for any loaded game before showing the menu.
        CloseTutorial(); CloseSettings(); CloseBuildingBrowser(false); CloseVictory(); CloseEndGame(); _playClock.Tick(_game, false); if (_game is not null) { _games.Statistics.Commit(_game); ReportOnlineRun(_game, true); } N<Control>("Menu").Show(); N<Control>("Board").Hide();
        // The result is null when there is no last game id or no state for it.
        var saved = await _games.GetLastGameIdAsync() is { } id ? await _games.GetGameStateAsync(id) : null;
        if (saved != null) _settings.RecordVictory(saved);
        UpdateMenuStatistics();
        // This is true only for a save with no outcome, no winner and an unacknowledged end
        // dialog. It decides whether New Game asks for confirmation.
        _hasOngoingSavedGame = saved is { Outcome: GameOutcome.None, EndDialogAcknowledged: false } && !saved.HasWinner();
        // With no save at all the button stays visible but is disabled by the next line. A won or
        // acknowledged save hides it.
        N<Button>("Continue").Visible = saved?.HasWinner() != true && saved?.EndDialogAcknowledged != true;
        N<Button>("Continue").Disabled = saved is null || saved.HasWinner() || saved.EndDialogAcknowledged;
        N<Button>("Continue").GetNode<Panel>("SaveEmphasis").Visible = !N<Button>("Continue").Disabled;
    }
    private async Task NewGame()
    {
        CloseTutorial(); CloseBuildingBrowser(false);
        // The previous game is read before StartNewGameAsync and reported afterwards as a finished
        // run.
        var previous = await _games.GetLastGameIdAsync() is { } id ? await _games.GetGameStateAsync(id) : null;
        _game = await _games.StartNewGameAsync([new loot.Models.Player { Id = Guid.NewGuid().ToString(), Name = "Player", AvatarColor = "#4CAF50" }]);
        if (previous != null) ReportOnlineRun(previous, true);
        // The tutorial setting is copied once, at game start.
        _game.Tutorial.Enabled = _settings.ShowTutorial;
        await PreparePhaseAsync(); await Save(); await IntroduceSettlement(); await ShowRoundBriefing(false);
    }
    private async Task ContinueGame()
    {
        CloseTutorial(); CloseBuildingBrowser(false);
        // A missing save throws, which Run shows as the notice text.
        _game = await _games.GetLastGameIdAsync() is { } id ? await _games.GetGameStateAsync(id) : null; if (_game == null) throw new InvalidOperationException("No saved game is available.");
        BalanceRules.RequireV2(_game);
        // The catalog's production values and each player's reconciled state are applied before
        // phase preparation, so the loaded save is brought into line before play resumes.
        BalanceRules.ApplyLootProductionCatalog(_game, _catalog);
        foreach (var player in _game.PlayerStates) BalanceRules.Reconcile(player);
        // Resetting to stage 0 makes RevealCrisis below replay the reveal from the start for a
        // crisis whose base effects are still pending.
        if (_game.CurrentPhase == GamePhase.Crisis && !_game.CrisisProgress.BaseEffectsApplied) _crisisRevealStage = 0;
        await PreparePhaseAsync(); await Save(); OpenBoard();
        if (_game.CurrentPhase == GamePhase.Crisis && !_game.CrisisProgress.BaseEffectsApplied) await RevealCrisis();
        await ShowRoundBriefing(false);
    }
    private void OpenBoard() { ClearSelection(); _message = ""; N<Control>("Menu").Hide(); N<Control>("Board").Show(); Render(); }
    private async Task Save()
    {
        // The statistics clock updates even when no game is loaded.
        UpdateStatisticsClock(); if (_game == null) return;
        var identity = PrepareOnlineIdentity(_game);
        await _games.UpdateGameStateAsync(_game);
        // The identity is recorded only after the save call completes without throwing.
        if (identity != null) _savedOnlineIdentities.Add(identity.Id);
        ReportOnlineRun(_game, false);
    }
    private void ClearSelection() { _offered.Clear(); _requested.Clear(); _slot = null; _selectedLoss = null; }
    /// <summary>
    /// RemoveChild detaches each child at once, while QueueFree frees it at the end of the frame.
    /// New children added now do not share the parent with the old ones.
    /// </summary>
    private static void Clear(Node parent) { foreach (Node child in parent.GetChildren()) { parent.RemoveChild(child); child.QueueFree(); } }
    private Card AddCard(Node parent) { var card = _cardScene.Instantiate<Card>(); parent.AddChild(card); return card; }
    /// <summary>
    /// Add returns false for an id already selected, so a second tap removes it.
    /// </summary>
    private void Toggle(HashSet<string> selection, string id) { if (_busy || _presenting || _roundStartPending || TutorialBlocksActions) return; if (!selection.Add(id)) selection.Remove(id); Play("tap"); Render(); }
    private void Play(string name) { var player = N<AudioStreamPlayer>("Sound"); player.Stream = GD.Load<AudioStream>($"res://Assets/Audio/{name}{(name == "playcard" ? ".mp3" : ".wav")}"); player.Play(); }

    private void ShowHelp() { OpenHelp("Introduction"); }

    private void RequestNext()
    {
        // This is checked before the busy guard because the resource presentation runs inside Run.
        // Run's finally block then starts NextPhase once the presentation ends.
        if (_resourcePresentationActive && _game?.CurrentPhase == GamePhase.GetResources) { _skipResourcesRequested = true; _advanceAfterResources = true; return; }
        
        if (_busy || _presenting || _roundStartPending || TutorialBlocksActions || _confirmationOverlay != null || N<Button>("Next").Disabled) { return; }
        // Advancing is refused until the crisis reveal reaches stage 3.
        if (_game?.CurrentPhase == GamePhase.Crisis && !_game.CrisisProgress.BaseEffectsApplied && _crisisRevealStage < 3) { return; }
        if (_game?.CurrentPhase == GamePhase.Upkeep)
        {
            var supply = BalanceRules.PreviewUpkeep(Player, _offered, _game.Turn);
            // A warning is shown only when some Team would be exhausted while at least one Loot
            // card is not offered.
            if (supply.Exhausted > 0 && Player.LootCards.Any(card => !_offered.Contains(card.InstanceId)))
            {
                Confirm($"{supply.Exhausted} Team(s) will be exhausted, but you still have unused Loot cards.\n\nContinue without supplying all Teams?", () => Run(NextPhase));
                return;
            }
        }
        if (_game?.CurrentPhase == GamePhase.Assignments)
        {
            List<string> warnings = [];
            var unusedTeams = Player.AvailableTeamTokens;
            // A slot counts as unfilled when a constructed or in-progress building lacks Team
            // tokens and is not the source of a pending upgrade project.
            bool unfilledReusable = Player.Buildings.Any(b =>
                (b.IsConstructed || b.IsUnderConstruction) &&
                b.AssignedTeamTokens < b.RequiredTeamTokens &&
                !Player.Buildings.Any(project => project.PendingUpgradeSourceId == b.Id));
            if (unusedTeams > 0 && unfilledReusable)
                warnings.Add($"{unusedTeams} working Team(s) are still unassigned and assignment slots are available.");
            if (Player.Buildings.Any(b => b.IsUnderConstruction && !b.IsFullyAssigned))
                warnings.Add("Incomplete construction projects will be cancelled.");
            if (warnings.Count > 0) { Confirm(string.Join("\n\n", warnings) + "\n\nFinish assignments?", () => Run(NextPhase)); return; }
        }
        Run(NextPhase);
    }

    /// <summary>
    /// Called after every phase change. It returns early on defeat, then advances phases that need
    /// no input. Setup goes to Caravan, and Caravan is skipped once the main player has finished
    /// it. Construction completes all players' projects and moves on to GetResources, GetResources
    /// produces resources, and a fully resolved Crisis is completed.
    /// </summary>
    private async Task PreparePhaseAsync()
    {
        var game = _game!;
        if (BalanceRules.CheckDefeat(game) || game.Outcome != GameOutcome.None) return;
        if (game.CurrentPhase == GamePhase.Setup) game.CurrentPhase = GamePhase.Caravan;
        if (game.CurrentPhase == GamePhase.Caravan && game.CompletedCaravanPlayers.Contains(game.MainPlayerId)) game.CurrentPhase = GamePhase.Assignments;
        // The arrival animation plays only when the board is visible and the phase track shows a
        // different phase.
        if (N<Control>("Board").Visible && _phaseTrack.PhaseIndex != RoundFlow.Index(game.CurrentPhase)) await PhaseArrival(game.CurrentPhase);
        if (game.CurrentPhase == GamePhase.Construction)
        {
            foreach (var playerState in game.PlayerStates)
                foreach (var building in playerState.Buildings.Where(b => b.IsUnderConstruction).ToList())
                    BalanceRules.CompleteConstruction(game, playerState, building);
            game.CurrentPhase = GamePhase.GetResources;
            if (N<Control>("Board").Visible) await PhaseArrival(GamePhase.GetResources);
        }
        if (game.CurrentPhase == GamePhase.Caravan) BalanceRules.PrepareCaravan(game);
        if (game.CurrentPhase == GamePhase.GetResources)
        {
            // These snapshots let the presentation animate from the values held before production.
            var oldCards = Player.LootCards.Select(c => c.InstanceId).ToHashSet();
            int foodBefore = Player.Food, availableBefore = Player.AvailableTeamTokens;
            // fresh is false when this round's resources were already resolved, for example after
            // loading a save, so the presentation is skipped.
            bool fresh = game.ResourceResolvedRound != game.Turn;
            BalanceRules.ProduceResources(game);
            await Save();
            if (fresh && N<Control>("Board").Visible)
            {
                _displayFood = foodBefore; _displayAvailableTeams = availableBefore;
                // Newly drawn cards stay hidden until the presentation reveals them.
                _hiddenDraws.UnionWith(Player.LootCards.Where(c => !oldCards.Contains(c.InstanceId)).Select(c => c.InstanceId));
                Render(); ApplyDrawVisibility();
                _resourcePresentationActive = true; _skipResourcesRequested = false;
                // The finally block resets the skip flags even if the presentation throws or is
                // cancelled.
                try { await Present(() => PresentResourcePhaseResults(oldCards), false); }
                finally { _resourcePresentationActive = false; _skipResourcesRequested = false; }
            }
        }
        if (game.CurrentPhase == GamePhase.Crisis)
        {
            CurrentCrisis();
            // Crisis completes only after base effects, loot and building loss are all resolved.
            // Upkeep follows unless the completion ended the game.
            if (game.CrisisProgress.BaseEffectsApplied && game.CrisisProgress.LootResolved && game.CrisisProgress.BuildingResolved) { BalanceRules.CompleteCrisis(game); if (game.Outcome == GameOutcome.None) game.CurrentPhase = GamePhase.Upkeep; }
        }
        // This second check animates any phase change made earlier in this method.
        if (N<Control>("Board").Visible && _phaseTrack.PhaseIndex != RoundFlow.Index(game.CurrentPhase)) await PhaseArrival(game.CurrentPhase);
    }

    /// <summary>
    /// Applies the player's action for the current phase and advances it. Upkeep returns early
    /// because it starts a new round through ShowRoundBriefing instead of PreparePhaseAsync.
    /// </summary>
    private async Task NextPhase()
    {
        var game = _game!;
        // A finished game is saved and returns to the menu instead of advancing.
        if (game.Outcome != GameOutcome.None) { await Save(); await ShowMenu(); return; }
        _message = "";
        var previousPhase = game.CurrentPhase;
        if (previousPhase == GamePhase.Upkeep)
        {
            UpkeepResult result;
            // The finally block clears the food display override and refreshes the header even if
            // staging throws.
            try { await StageUpkeep(BalanceRules.PreviewUpkeep(Player, _offered, game.Turn), true); result = BalanceRules.ResolveUpkeep(game, _offered, game.Turn); }
            finally { _displayFood = null; if (PresentationAlive) RenderModernHeader(); }
            // If upkeep ended the game, the board is re-rendered and no new round starts.
            if (game.Outcome != GameOutcome.None) { ClearSelection(); await Save(); Render(); return; }
            N<Control>("PhasePanel").Hide(); _message = $"{result.Supplied} Teams supplied; {result.Exhausted} exhausted. A new round begins with Trade.";
            ClearSelection(); await ShowRoundBriefing(true); return;
        }
        switch (game.CurrentPhase)
        {
            case GamePhase.Setup: game.CurrentPhase = GamePhase.Caravan; break;
            case GamePhase.GetResources: game.CurrentPhase = GamePhase.Crisis; break;
            case GamePhase.Caravan: game.CompletedCaravanPlayers.Add(Player.Player.Id); game.CurrentPhase = GamePhase.Assignments; break;
            case GamePhase.Assignments: game.CompletedAssignmentPlayers.Add(Player.Player.Id); game.CurrentPhase = GamePhase.Construction; break;
            case GamePhase.Construction:
                // Only the main player's projects are completed here, while PreparePhaseAsync
                // completes them for every player.
                foreach (var b in Player.Buildings.Where(b => b.IsUnderConstruction).ToList()) BalanceRules.CompleteConstruction(game, Player, b);
                game.CurrentPhase = GamePhase.GetResources; break;
            case GamePhase.Crisis:
                // Each press resolves the first unfinished crisis step in order. Base effects come
                // first, then discarding the loot offered in _offered, then losing the building in
                // _selectedLoss.
                if (!game.CrisisProgress.BaseEffectsApplied)
                {
                    var crisis = CurrentCrisis();
                    var result = BalanceRules.BeginCrisis(game, Player, crisis);
                    _message = result.WasAverted ? "Crisis averted!" : $"Lost {result.FoodLost} Food and {result.TeamsLost} Teams.";
                    Play(result.WasAverted ? "crisisgood" : "crisisbad");
                }
                else if (!game.CrisisProgress.LootResolved)
                {
                    BalanceRules.DiscardCrisisLoot(game, Player, _offered);
                }
                else if (!game.CrisisProgress.BuildingResolved)
                {
                    if (_selectedLoss == null) throw new InvalidOperationException("Select a building to lose.");
                    BalanceRules.LoseCrisisBuilding(game, Player, _selectedLoss);
                    Play("losebuilding");
                }
                break;
        }
        // Entering Crisis from another phase restarts the reveal, which runs after the save and
        // render below.
        if (game.CurrentPhase == GamePhase.Crisis && previousPhase != GamePhase.Crisis) _crisisRevealStage = 0;
        // The selection is cleared before preparation, so offered cards or a chosen loss do not
        // carry into the next phase.
        ClearSelection(); await PreparePhaseAsync(); await Save(); Render();
        if (game.CurrentPhase == GamePhase.Crisis && previousPhase != GamePhase.Crisis) await RevealCrisis();
    }

    private Crisis CurrentCrisis()
    {
        // The crisis is drawn on first request and cached under the main player's id. A new draw
        // resets the reveal stage.
        if (!_game!.CurrentCrisisCards.TryGetValue(_game.MainPlayerId, out var crisis)) { _crisisRevealStage = 0; crisis = BalanceRules.DrawCrisis(_game, null); _game.CurrentCrisisCards[_game.MainPlayerId] = crisis; }
        // The description is replaced with the loaded help crisis text whose id matches, when one
        // exists.
        var data = _helpCrises.FirstOrDefault(item => item.Id == crisis.Id);
        if (data != null) crisis.Description = data.Description;
        return crisis;
    }
}
