/*
 * Shows the tutorial guide one step at a time over the game board and verifies the whole flow.
 * CheckTutorial runs MaybeShowTutorial, which picks the next wanted step for the current phase, or
 * Buildings while the building browser is open. It marks that step shown, saves, and fades in a
 * TutorialDialog whose highlights come from TutorialTargets. Dismissing records skip or
 * completion, saves, fades the guide out and calls CheckTutorial again, so steps chain one after
 * another. _tutorialTransition is shared by the show and dismiss paths, and any call that arrives
 * while it is set returns early. TutorialSmokeTest drives the flow through settings, reloads, skip
 * and window sizes, asserting each stage and saving screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Rules;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
    /// <summary>
    /// Fire-and-forget entry point: a failure anywhere in MaybeShowTutorial is logged, any
    /// half-built guide is torn down and the message is shown, so the error does not escape this
    /// async void method.
    /// </summary>
    private async void CheckTutorial()
    {
        try { await MaybeShowTutorial(); }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            CloseTutorial();
            ShowNotice(error.Message);
        }
    }

    private async Task MaybeShowTutorial()
    {
        // Bails out unless the board is idle and visible, no other overlay or guide is up, the
        // game is still running and at least one round briefing has happened.
        if (_busy || _presenting || _introducing || _roundStartPending || _tutorialTransition || _tutorial != null
            || _game == null || _game.Outcome != GameOutcome.None || !N<Control>("Board").Visible
            || _confirmationOverlay != null || _helpOverlay != null || _game.LastRoundBriefingRound < 1) return;
        var progress = _game.Tutorial;
        TutorialStep? step = null;
        // While the browser is open only the Buildings step can appear, so phase steps wait until
        // it closes.
        if (_buildingBrowser != null)
        {
            if (WantsStep(TutorialStep.Buildings)) step = TutorialStep.Buildings;
        }
        else switch (_game.CurrentPhase)
        {
            // Two steps share this phase: Goal is picked first, and once it is marked shown the
            // next check picks Trade.
            case GamePhase.Caravan: if (WantsStep(TutorialStep.Goal)) step = TutorialStep.Goal; else if (WantsStep(TutorialStep.Trade)) step = TutorialStep.Trade; break;
            case GamePhase.Assignments: if (WantsStep(TutorialStep.Assignments)) step = TutorialStep.Assignments; else if (WantsStep(TutorialStep.Construction)) step = TutorialStep.Construction; break;
            // The Crisis guide waits until the reveal reaches stage 3, so it never covers the
            // crisis presentation itself.
            case GamePhase.Crisis: if (_crisisRevealStage == 3 && WantsStep(TutorialStep.Crisis)) step = TutorialStep.Crisis; break;
            case GamePhase.Upkeep: if (WantsStep(TutorialStep.Upkeep)) step = TutorialStep.Upkeep; break;
        }
        if (step == null) return;
        // Set before the first await so that overlapping checks or dismissals return at their
        // guards instead of stacking a second dialog.
        _tutorialTransition = true;
        try
        {
            var copy = TutorialCopy(step.Value);
            // Targets is a callback rather than a list, so the dialog can recompute highlight
            // positions when the layout changes.
            var dialog = new TutorialDialog { Targets = () => TutorialTargets(step.Value), AllowedControl = TutorialAllowedControl };
            _tutorial = dialog;
            _tutorialStep = step;
            AddChild(dialog);
            dialog.Configure(copy.Title, copy.Body, copy.Progress);
            // Both buttons stay disabled until the fade-in finishes, so a double click cannot
            // dismiss a guide that is still appearing.
            dialog.ContinueButton.Disabled = dialog.SkipButton.Disabled = true;
            dialog.Dismiss = (skip) => DismissTutorial(dialog, step.Value, skip);
            // Marked shown before saving so a reload does not repeat the step; if the save fails
            // the mark is removed, the dialog is closed and the error is rethrown to
            // CheckTutorial.
            progress.Shown.Add(step.Value);
            try { await Save(); } catch { progress.Shown.Remove(step.Value); CloseTutorial(); throw; }
            RenderTutorialState(); dialog.Panel.Modulate = Colors.Transparent;
            // The dialog can be freed while the animation runs, so every frame checks that it is
            // still valid before touching it.
            await Motion(0.16, t => { if (GodotObject.IsInstanceValid(dialog)) dialog.Panel.Modulate = new Color(1, 1, 1, t); });
            if (GodotObject.IsInstanceValid(dialog)) { dialog.ContinueButton.Disabled = dialog.SkipButton.Disabled = false; dialog.ContinueButton.GrabFocus(); }
        }
        finally { _tutorialTransition = false; }
    }

    /// <summary>
    /// Invoked through dialog.Dismiss. A stale dialog, or a dismissal during another transition, is
    /// ignored.
    /// </summary>
    private async void DismissTutorial(TutorialDialog dialog, TutorialStep step, bool skip)
    {
        if (_tutorialTransition || _tutorial != dialog) return;
        _tutorialTransition = true;
        try
        {
            var game = _game;
            // Skip affects only this game's progress; the global setting is left alone.
            if (skip) game.Tutorial.Skipped = true;
            // Continuing past the final Upkeep step turns the tutorial off in settings for future
            // games and marks this game complete.
            if (!skip && step == TutorialStep.Upkeep) { _settings.ShowTutorial = false; _settings.Save(); game.Tutorial.Completed = true; }
            await Save();
            dialog.Closing = true;
            await Motion(0.13, t => { if (GodotObject.IsInstanceValid(dialog)) dialog.Panel.Modulate = new(1, 1, 1, 1 - t); });
            CloseTutorial(); Render();
            // Waits one frame after re-rendering so the chained check below runs against the
            // refreshed board.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        catch (Exception error)
        {
            CloseTutorial();
            GD.PushError(error.ToString());
            ShowNotice(error.Message);
        }
        finally { _tutorialTransition = false; }
        // Runs after the finally block has cleared the flag; otherwise the next check would hit
        // its guard and return.
        CheckTutorial();
    }

    /// <summary>
    /// Returns the title, body and progress label for a step. Buildings is optional and Assignments
    /// and Construction share "4 / 6", so six numbered stages cover seven steps.
    /// </summary>
    private (string Title, string Body, string Progress) TutorialCopy(TutorialStep step)
    {
        switch (step)
        {
            case TutorialStep.Goal: return ("Your goal", "Reach 10 victory points to win. Buildings help you earn points, but you must keep your Teams supplied and survive the crises along the way.", "1 / 6");
            case TutorialStep.Trade: return ("Trade with a purpose", "Open Buildings to see what you can build and which materials you need. Trade your loot for what you’re missing—but keep some supplies for upkeep.\n\nYou can open Buildings while this guide is visible.", "2 / 6");
            case TutorialStep.Buildings: return ("Plan your settlement", "Use the filters to find buildings that support your plans. Food production helps keep your Teams supplied. More loot provides materials for future construction and trade.", "3 / 6 · OPTIONAL");
            // The wording depends on whether TutorialTargets finds any slot, so the text always
            // matches what is highlighted.
            case TutorialStep.Assignments: return ("Put your Teams to work", "Assign Teams to buildings to produce resources. " + (TutorialTargets(step).Any() ? "Click a building’s assignment slot to send a Team there. " : "No assignment slots are available for working Teams right now. ") + "Some buildings provide benefits without an assigned Team.", "4 / 6 · TEAMS");
            case TutorialStep.Construction: return ("Build for your plans", (TutorialTargets(step).Any() ? "Click Build in an empty settlement slot to choose a construction project. " : "Your settlement has no empty slots right now. You can also upgrade existing buildings from Buildings. ") + "You need the required loot and working Teams to reserve a project. Construction finishes after Assignments.\n\nChoose buildings that produce supplies, help you survive, or earn victory points.", "4 / 6 · CONSTRUCTION");
            case TutorialStep.Crisis: return ("Prepare for the unexpected", "A crisis strikes every round. Defense can stop attacks; Storage protects loot from storage-related losses. Food reserves absorb food losses. Some crises cannot be defended against.\n\nReview this crisis’s result before continuing.", "5 / 6");
            default: return ("Keep your Teams supplied", "Each Team needs 1 supply at upkeep. Food is used first; select loot cards to cover a shortage with their value. Unsupplied Teams are exhausted next round. Supplying them at a later upkeep restores them.\n\nYou lose if no Teams remain, or if all are exhausted and both Food and loot are empty.", "6 / 6");
        }
    }

    /// <summary>
    /// Lazy iterator: the controls are looked up again on each enumeration, which lets highlights
    /// follow layout and state changes.
    /// </summary>
    private IEnumerable<Control> TutorialTargets(TutorialStep step)
    {
        switch (step)
        {
            case TutorialStep.Goal: { var target = MetricTarget("VP"); if (target != null) yield return target; break; }
            case TutorialStep.Trade:
                yield return N<Button>("BuildingsToggle");
                foreach (var card in N<Control>("LootCards").GetChildren(false).OfType<Control>()) yield return card;
                break;
            case TutorialStep.Buildings:
                // With no browser open the Buildings step yields nothing.
                var panel = _buildingBrowser?.GetNodeOrNull<Control>("Panel");
                if (panel != null) foreach (var filter in panel.GetChildren(false).OfType<Control>().Where(c => c.Name.ToString().StartsWith("Filter"))) yield return filter;
                break;
            case TutorialStep.Assignments:
                // With no free Teams there is nothing to assign, so no slot is highlighted.
                if (Player.AvailableTeamTokens == 0) break;
                // Candidates are constructed buildings that are not fully staffed and are not the
                // source of a pending upgrade project.
                foreach (var building in Player.Buildings.Where(b => b.IsConstructed && b.AssignedTeamTokens < b.RequiredTeamTokens && !Player.Buildings.Any(project => project.PendingUpgradeSourceId == b.Id)))
                    if (building.SettlementSlotIndex is int slotIndex)
                    {
                        var slot = N<Control>("Settlement").GetChild<Control>(slotIndex).GetNode<Control>("Rings");
                        // Skips the rings already filled. For example, a building needing 3 Teams
                        // with 1 assigned yields its ring buttons after the first.
                        foreach (var token in slot.GetChildren(false).OfType<Button>().Skip(building.AssignedTeamTokens)) yield return token;
                    }
                break;
            case TutorialStep.Construction:
                foreach (var slot in N<Control>("Settlement").GetChildren(false).OfType<Control>())
                {
                    var build = slot.GetNode<Control>("Rings").GetChildren(false).OfType<Button>().FirstOrDefault(b => b.Text == "Build");
                    // Only the first slot with a Build button is highlighted; the break stops the
                    // scan of later slots.
                    if (build != null) { yield return build; break; }
                }
                break;
            case TutorialStep.Crisis: foreach (var id in new[] { "FOOD", "DEFENSE", "STORAGE" }) { var target = MetricTarget(id); if (target != null) yield return target; } break;
            case TutorialStep.Upkeep: { var target = MetricTarget("FOOD"); if (target != null) yield return target; var teamPool = MetricTarget("TeamPool"); if (teamPool != null) yield return teamPool; break; }
        }
    }

    /// <summary>
    /// Eligibility, including skip, completion, already-shown steps and turn limits, is decided by
    /// the game's tutorial progress for the current turn.
    /// </summary>
    private bool WantsStep(TutorialStep step) => _game!.Tutorial.CanShow(step, _game.Turn);

    /// <summary>
    /// The only control that takes clicks through a guide: Buildings during the Trade step, whose
    /// copy says it can be opened while the guide is visible.
    /// </summary>
    private Control? TutorialAllowedControl() => _tutorialStep == TutorialStep.Trade ? N<Button>("BuildingsToggle") : null;

    /// <summary>
    /// Shows a step again: the current guide closes and the step is no longer marked shown. With
    /// closeBrowser the building browser closes too, since only the Buildings step appears over it.
    /// </summary>
    private void ReopenTutorialStep(TutorialStep step, bool closeBrowser)
    {
        // The open guide is closed first so the check queued below is not blocked by an existing
        // dialog.
        CloseTutorial();
        if (closeBrowser) CloseBuildingBrowser(false);
        // Removing the mark lets WantsStep accept the step again.
        _game!.Tutorial.Shown.Remove(step);
        QueueTutorialCheck();
    }

    /// <summary>
    /// Short alias so the smoke test can wait for a step in the same way it waits for a phase.
    /// </summary>
    private Task Until(TutorialStep step) => VerifyTutorialStep(step);

    /// <summary>
    /// Walks the tutorial end to end through the real UI, asserting each expectation and saving
    /// screenshots along the way.
    /// </summary>
    private async Task TutorialSmokeTest()
    {
        void Expect(bool ok, string message) => AssertTutorial(ok, message);
        Task Shot(string name) => SaveTutorialScreenshot(name);
        Task Click(Control control) => ClickControl(control);
        Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../_local/tutorial-verification/"));
        Expect(_settings.ShowTutorial, "default enabled with no settings file");
        // A settings file that has only an unknown field checks that a missing checkbox value
        // defaults to on and that unknown fields survive later saves.
        File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, "settings.json"), "{\"futureOption\":42}");
        _settings = GameSettings.Load();
        Expect(_settings.ShowTutorial, "missing checkbox defaults on");
        // Unchecking has to persist by itself, because the next assertion reads the file back with
        // no explicit save.
        ShowSettings(); var checkbox = _settingsOverlay.GetNode<CheckBox>("Panel/ShowTutorial"); checkbox.ButtonPressed = false;
        Expect(!GameSettings.Load().ShowTutorial && GameSettings.Load().Other.ContainsKey("futureOption"), "settings save preserves unknown fields");
        checkbox.ButtonPressed = true; Expect(GameSettings.Load().ShowTutorial, "checkbox can be re-enabled");
        await Shot("settings"); CloseSettings();
        await Start(false); Expect(_tutorial == null, "disabled new game has no tutorial");
        await Start(true); await Until(TutorialStep.Goal);
        Expect(!N<Control>("PhasePanel").Visible, "goal before Trade"); await Shot("goal");
        // Shifts the VP metric 30 pixels, waits two frames and expects the first highlight to have
        // moved by the same amount.
        var vp = _modernHeader.GetNode<Control>("VP"); var previousTarget = _tutorial.HighlightRects[0]; vp.Position += new Vector2(30, 0);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var moved = _tutorial.HighlightRects[0]; Expect(Mathf.IsEqualApprox(moved.Position.X, previousTarget.Position.X + 30), "highlight follows target layout"); vp.Position -= new Vector2(30, 0);
        // Tries the Trade skip button both by a click and by emitting its signal directly; the
        // phase must stay Caravan while the guide is up.
        await Click(N<Button>("SkipTrade")); N<Button>("SkipTrade").EmitSignal(BaseButton.SignalName.Pressed);
        Expect(_game.CurrentPhase == GamePhase.Caravan, "background action blocked"); await Finish(false); await Until(TutorialStep.Trade);
        await Shot("trade"); await Click(N<Button>("BuildingsToggle")); await Until(TutorialStep.Buildings);
        Expect(_buildingBrowser != null, "Buildings opens directly from Trade guide"); await Shot("buildings"); await Finish(false);
        CloseBuildingBrowser(true); Expect(_game.CurrentPhase == GamePhase.Caravan && N<Control>("PhasePanel").Visible, "normal return to Trade");
        OpenBuildingBrowser(null); await MaybeShowTutorial(); Expect(_tutorial == null, "Buildings guide only once");
        // Discards the in-memory game list and continues from disk to check that shown steps
        // persist.
        CloseBuildingBrowser(true); await Save(); await ShowMenu(); _games = new(_data, new()); await ContinueGame();
        await MaybeShowTutorial(); Expect(_tutorial == null && _game.Tutorial.Shown.Contains(TutorialStep.Trade), "shown steps survive disk reload");
        Expect(GameSettings.Load().ShowTutorial, "aborting before final Continue keeps setting enabled");
        await Until(GamePhase.Assignments); await Until(TutorialStep.Assignments);
        await Shot("assignments"); Expect(TutorialTargets(TutorialStep.Assignments).Any(), "available assignment targets");
        // Reloads while a guide is pending, then checks that exactly one dialog exists afterwards.
        await Save(); await ShowMenu(); _games = new(_data, new()); await ContinueGame(); await Until(TutorialStep.Construction);
        Expect(GetChildren(false).OfType<TutorialDialog>().Count() == 1 && _game.Tutorial.Shown.Contains(TutorialStep.Assignments), "active guide reload keeps progress and no duplicate overlay");
        Expect(TutorialTargets(TutorialStep.Construction).Any(), "empty-slot Build target"); await Shot("construction"); await Finish(false); Expect(_tutorial == null, "Assignments starts after two explanations");
        await Until(GamePhase.Crisis); Expect(_tutorial == null, "no guide before crisis presentation"); await RevealCrisis();
        await MaybeShowTutorial(); await Until(TutorialStep.Crisis); await Shot("crisis"); Expect(_crisisRevealStage == 3 && N<Control>("PhasePanel").Visible, "normal result visible with guide");
        await Finish(false); await Until(GamePhase.Upkeep); await Until(TutorialStep.Upkeep); await Shot("upkeep");
        // At each window size the guide panel must fit inside the main control's bounds.
        foreach (var size in new[] { new Vector2I(1024, 768), new Vector2I(1280, 720), new Vector2I(1920, 1080) })
        { GetWindow().Size = size; await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); Expect(_tutorial.Panel.GetRect().End.X <= Size.X && _tutorial.Panel.GetRect().End.Y <= Size.Y, "scaled layout " + size); await Shot("upkeep-" + size.X + "x" + size.Y); }
        await Finish(false); Expect(_game.Tutorial.Completed && !GameSettings.Load().ShowTutorial, "final Continue persists checkbox off");
        await Start(true); await Until(TutorialStep.Goal); await Finish(true);
        Expect(_game.Tutorial.Skipped && GameSettings.Load().ShowTutorial && _tutorial == null, "Skip affects current game only");
        await Until(GamePhase.Assignments); Expect(_tutorial == null, "Skip suppresses future explanations");
        await Start(true); await Until(TutorialStep.Goal); await Finish(false); await Until(TutorialStep.Trade); await Finish(false);
        // Fills every building so the Assignments step has no targets and must fall back to its
        // alternate text.
        foreach (var building in Player.Buildings) building.AssignedTeamTokens = building.RequiredTeamTokens;
        await Until(GamePhase.Assignments); await Until(TutorialStep.Assignments);
        Expect(!TutorialTargets(TutorialStep.Assignments).Any() && TutorialCopy(TutorialStep.Assignments).Body.Contains("No assignment slots"), "missing assignment target fallback"); await Finish(false);
        await Until(TutorialStep.Construction); Expect(TutorialTargets(TutorialStep.Construction).ToArray().Length == 1, "only the first empty Build target is highlighted");
        // Renaming the Build buttons hides them from TutorialTargets, which matches only the text
        // "Build".
        foreach (var slot in N<Control>("Settlement").GetChildren(false).OfType<Control>()) foreach (var build in slot.GetNode<Control>("Rings").GetChildren(false).OfType<Button>().Where(b => b.Text == "Build")) build.Text = "Unavailable";
        Expect(!TutorialTargets(TutorialStep.Construction).Any() && TutorialCopy(TutorialStep.Construction).Body.Contains("no empty slots"), "missing Build target fallback"); await Finish(false);
        await Until(GamePhase.Crisis); await RevealCrisis(); await Until(TutorialStep.Crisis); await Finish(false);
        await Until(GamePhase.Upkeep); await Until(TutorialStep.Upkeep); await Finish(false);
        Expect(_game.Tutorial.Completed && !_game.Tutorial.Shown.Contains(TutorialStep.Buildings), "optional Buildings is not required for completion");
        // Serializes the game without its Tutorial field to stand in for an older save, which must
        // load with the tutorial disabled.
        var withoutTutorial = JsonSerializer.SerializeToNode(_game).AsObject(); withoutTutorial.Remove("Tutorial");
        var loaded = SaveCodec.Read("[" + withoutTutorial.ToJsonString() + "]", out _).Single();
        Expect(!loaded.Tutorial.Enabled && loaded.CurrentPhase == _game.CurrentPhase, "older save compatibility");
        await ShowMenu(); Expect(_tutorial == null && _buildingBrowser == null, "menu cleanup");
        GD.Print("PASS: tutorial settings/defaults, full flow, optional Buildings, double clicks, background input, skip, interrupted reload, final disable, re-enable, old saves and three window sizes.");
    }
}
