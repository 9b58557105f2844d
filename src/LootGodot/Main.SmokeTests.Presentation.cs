/*
 * Smoke tests that drive the running Main control through its real presentation sequences and
 * check its fields and scene nodes, not only the rules. Each test sets up or edits `_game`
 * directly, jumps to a phase, awaits the sequence or phase preparation, and reports through a
 * local Ok helper that forwards to a per-suite assert method. Several checks sample state once per
 * frame by hooking a probe onto SceneTree.ProcessFrame, and they unhook it in finally so a failing
 * await cannot leave the probe running into later tests. The round briefing helpers poll frames
 * while an operation runs, press the overlay's button once it appears, and then await the
 * operation so its exceptions surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Rules;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
	/// <summary>
	/// Starts its own single-player game, so it does not rely on earlier tests. Its later sections
	/// build on each other: the construction section supplies the upgraded building that the
	/// production and upkeep sections then run with, so keep the steps in order.
	/// </summary>
	private async Task AnimationSmokeTest()
	{
		void Ok(bool condition, string message) => AssertAnimation(condition, message);
		_game = await _games.StartNewGameAsync([
			new Player { Id = System.Guid.NewGuid().ToString(), Name = "Animation test" }
		]);
		await PreparePhaseAsync();
		OpenBoard();

		// Take(7) moves fewer cards if the deck holds fewer than seven. The check below only
		// compares the hand count before and after an empty sequence, so the exact number does not
		// matter.
		var extra = _game.LootDeck.Take(7).ToList();
		foreach (var card in extra)
		{
			_game.LootDeck.Remove(card);
			Player.LootCards.Add(card);
		}
		Render();
		var before = Player.LootCards.Count;
		// `_busy` is held true only around this call; the assertion then needs no animation layer
		// and `_presenting` cleared once the empty sequence finishes.
		_busy = true;
		await Present(async () => await Task.CompletedTask);
		_busy = false;
		Ok(Player.LootCards.Count == before && _animationLayer == null && !_presenting, "seven-card draw changes no rules state and cleans up");

		// The thrown exception is swallowed here so the next check can confirm that cleanup ran on
		// the failure path; any other exception type escapes and fails the test.
		try { await Present(() => throw new System.InvalidOperationException("test interruption")); }
		catch (System.InvalidOperationException) { }
		Ok(_animationLayer == null && !_presenting && !_displayFood.HasValue, "failed sequence restores presentation and input");

		var host = GetParent();
		var cancelledOnExit = false;
		try
		{
			// The sequence takes the node out of the tree while a pause is pending.
			await Present(async () => { host.RemoveChild(this); await Pause(); });
		}
		catch (System.OperationCanceledException)
		{
			cancelledOnExit = true;
		}
		finally
		{
			// Re-adds the node only if the sequence really detached it, so an earlier failure does
			// not add it twice. Without this step the remaining sections would run outside the
			// tree, where GetTree() has nothing to return.
			if (GetParent() == null)
			{
				host.AddChild(this);
			}
		}
		Ok(cancelledOnExit && _animationLayer == null && !_presenting, "scene removal cancels pending animation without leaving a lock");
		Render();

		// Deterministic construction proof: 7 Teams and a reserved Greenhouse upgrade.
		_game.CurrentPhase = GamePhase.Assignments;
		// Fixed Team count and cleared assignments give the reservation a known starting point
		// whatever the earlier sections left behind.
		Player.TotalTeamTokens = 7;
		foreach (var building in Player.Buildings) { building.AssignedTeamTokens = 0; }
		var upgrade = _catalog.GetAllBuildings().Single(b => b.Id == "greenhouse").Clone();
		// Each required card is moved from the deck into the hand by id; First throws if a
		// required id is no longer in the deck.
		foreach (var id in upgrade.RequiredLootCards)
		{
			var card = _game.LootDeck.First(c => c.Id == id);
			_game.LootDeck.Remove(card);
			Player.LootCards.Add(card);
		}
		var source = Player.Buildings.First(b => b.Id == "farmplot");
		// The `!` and `.Value` throw if the farm plot has no settlement slot, so the source must
		// already be placed.
		Ok(BalanceRules.ReserveConstruction(Player, upgrade, source.SettlementSlotIndex!.Value, source, _catalog.GetAllBuildings()), "reserve upgrade");
		Render();
		_game.CurrentPhase = GamePhase.Construction;
		// Timing proof: the completed Upgrade must remain readable after the
		// last finite Team arrives and before the Resources label appears.
		ulong? holdStart = null;
		ulong holdEnd = 0;
		// Records the tick of the first frame and of the latest frame in which an "Upgraded!"
		// label exists under the animation layer. For example, first seen at 5000 ms and last at
		// 6100 ms gives 1100, which passes the 1050 check below.
		Action holdProbe = () =>
		{
			if (_animationLayer == null) return;
			foreach (var node in Descendants(_animationLayer)) if (node is Label label && label.Text == "Upgraded!")
				{ holdStart ??= Time.GetTicksMsec(); holdEnd = Time.GetTicksMsec(); }
		};
		GetTree().ProcessFrame += holdProbe;
		try { await PreparePhaseAsync(); }
		finally { GetTree().ProcessFrame -= holdProbe; }
		Ok(holdStart.HasValue && holdEnd - holdStart.Value >= 1050, "completed construction remains visible after the final Team returns before Resources begins");
		Ok(upgrade.IsConstructed && !Player.Buildings.Contains(source), "animated upgrade replaces its source");
		var discardCount = _game.LootDiscardPile.Count;
		// A second preparation of the same phase; an unchanged discard pile count shows the
		// construction cost was not charged again.
		await PreparePhaseAsync();
		Ok(_game.LootDiscardPile.Count == discardCount, "resume does not repeat construction payment");

		// Repeated entry and all-producer cumulative settlement.
		_game.Turn += 1;
		// Filling every building's slots lets each building that can produce do so in this round.
		foreach (var building in Player.Buildings) building.AssignedTeamTokens = building.AssignmentSlots;
		_game.CurrentPhase = GamePhase.GetResources;
		var foodBefore = Player.Food;
		await PreparePhaseAsync();
		var producing = _game.ResourceResults.Where(r => r.ResourceGains.Count > 0).ToList();
		Ok(producing.Count >= 2, "multiple producing buildings animated in one phase");
		// Only gains with the food icon are summed across all producing results. Gains of 2 and 1
		// food plus 3 of another resource therefore expect Food to rise by exactly 3.
		Ok(Player.Food == foodBefore + producing.SelectMany(r => r.ResourceGains).Where(g => g.ResourceIconSource == "icon_food.png").Sum(g => g.Quantity), "food arrival display matches actual production");
		Ok(!_displayFood.HasValue && !_displayAvailableTeams.HasValue && _hiddenDraws.Count == 0, "production presentation restores all counters and cards");

		// Exhaustion in an otherwise maximal upkeep.
		_game.CurrentPhase = GamePhase.Upkeep;
		// With no food, upkeep cannot be paid, so every Team is expected to end up exhausted.
		Player.Food = 0;
		_offered.Clear();
		Render();
		var teams = Player.TotalTeamTokens;
		// NextPhase's task goes through the briefing helper, so if a round briefing appears while
		// it runs it is accepted rather than blocking the task.
		await CompleteRoundBriefingForTest(NextPhase());
		Ok(_game.LastUpkeepResult?.Exhausted == teams && Player.ExhaustedTeamTokens == teams, "animated unpaid upkeep exhausts the exact team count");
		Ok(_animationLayer == null && !_presenting && _hiddenDraws.Count == 0, "all temporary props cleaned up");

		GD.Print("PASS: animation seven-card batch, click guard, interrupted sequence cleanup, scene removal, completed upgrade, repeated phase entry, multiple producers and unpaid upkeep.");
	}

	/// <summary>
	/// Reuses the game and player left by the previous test rather than starting a new game.
	/// </summary>
	private async Task FlowPresentationSmokeTest()
	{
		void Ok(bool condition, string message) => AssertFlowPresentation(condition, message);
		// Production table: jump to the resources phase, grant the settled amount
		// as the already-advanced real state, then verify the distribution
		// animation keeps every producing row visible.
		_game.CurrentPhase = GamePhase.GetResources;
		var foodBefore = Player.Food;
		// Eight synthetic producers of the main player each add one food.
		var production = Enumerable.Range(0, 8).Select(i => new ResourcePhaseUpdateItem
		{
			PlayerId = _game.MainPlayerId,
			ResourceGains = [new ResourcePhaseGainItem
			{
				ResourceIconSource = "icon_food.png", Quantity = 1
			}]
		}).ToList();
		_game.ResourceResults = production;
		_game.ResourceResolvedRound = _game.Turn;
		Player.Food += 8;
		_displayFood = foodBefore;
		Render();
		var scroll = GetNode<ScrollContainer>("Board/Center/PhasePanel/ResourcesVisual/ProductionScroll");
		var rows = GetNode<VBoxContainer>("Board/Center/PhasePanel/ResourcesVisual/ProductionScroll/ProductionRows").GetChildren(false).OfType<Control>().ToList();
		var seen = new HashSet<int>();
		var visible = true;
		var rowFailure = "";
		// Each frame, this adds the producer_index of every visible row inside the scroll area to
		// a set and flags any visible row outside it; hidden rows are ignored. Because `seen` is a
		// set, reaching 8 needs each index at least once, not eight sightings.
		Action probe = () =>
		{
			foreach (var row in rows.Where(r => r.Visible && r.GetGlobalRect().Intersects(scroll.GetGlobalRect(), true)))
			{ seen.Add((int)row.GetMeta("producer_index")); }
			foreach (var row in rows.Where(r => r.Visible && !r.GetGlobalRect().Intersects(scroll.GetGlobalRect(), true))) { visible = false; RecordRowFailure(row, seen.Count); }
		};
		// Only the last failing row is kept, so the message shows the most recent failure rather
		// than all of them.
		void RecordRowFailure(Control row, int count) { rowFailure = "row=" + (int)row.GetMeta("producer_index") + " visible=" + row.Visible + " rect=" + row.GetGlobalRect() + " scroll=" + scroll.GetGlobalRect() + " seen=" + count; }
		GetTree().ProcessFrame += probe;
		try { await Present(() => Task.CompletedTask); }
		finally { GetTree().ProcessFrame -= probe; }
		Ok(visible && seen.Count == 8, "every active producer row is visible before and during distribution: seen=" + seen.Count + " " + rowFailure);
		Ok(Player.Food == foodBefore + 8 && !_displayFood.HasValue, "presentation cannot award production twice");

		// Fixed dialog layout and moving phase marker.
		_game.CurrentPhase = GamePhase.Upkeep;
		Render();
		var peak = 0f;
		Action collisionProbe = () =>
		{
			// Keeps the largest absolute lift seen; the check needs a peak above 20 during the
			// move and exactly 0 once arrival finishes.
			if (_phaseTrack != null) peak = Mathf.Max(peak, Mathf.Abs(_phaseTrack.MarkerLift));
		};
		GetTree().ProcessFrame += collisionProbe;
		try { await PhaseArrival(GamePhase.Upkeep); }
		finally { GetTree().ProcessFrame -= collisionProbe; }
		Ok(peak > 20 && _phaseTrack.MarkerLift == 0, "phase marker lifts in an arc and lands on the track");

		var stable = true;
		var upkeep = GetNode<Control>("Board/Center/PhasePanel/UpkeepVisual");
		// Snapshots every label's text and every Team supply control's Modulate before resolution.
		// The probe ANDs equality each frame, so a single changed frame fails the check even if
		// the value is later restored.
		var upkeepText = Descendants(upkeep).OfType<Label>().ToDictionary(label => label, label => label.Text);
		var teamVisuals = Descendants(upkeep.GetNode<ScrollContainer>("TeamSupplyScroll")).OfType<Control>().ToDictionary(control => control, control => control.Modulate);
		Action textProbe = () =>
		{
			foreach (var pair in upkeepText) stable &= pair.Key.Text == pair.Value;
			foreach (var pair in teamVisuals) stable &= pair.Key.Modulate == pair.Value;
		};
		GetTree().ProcessFrame += textProbe;
		try { await StageUpkeep(BalanceRules.PreviewUpkeep(Player, [], _game.Turn), false); }
		finally { GetTree().ProcessFrame -= textProbe; }
		Ok(stable, "upkeep keeps dialog text and Team status stable throughout resolution");

		// Filter the recipe browser deterministically with Workshop's required cards.
		_game.CurrentPhase = GamePhase.Assignments;
		Player.ExhaustedTeamTokens = 0;
		foreach (var building in Player.Buildings) building.AssignedTeamTokens = 0;
		// Fresh cards with the workshop's required ids make the workshop buildable whatever the
		// hand held before.
		foreach (var id in _catalog.GetAllBuildings().First(b => b.Id == "workshop").RequiredLootCards)
		{ Player.LootCards.Add(new LootCard { Id = id, Name = id, Value = 1 }); }
		Render();
		OpenBuildingBrowser("workshop");
		// Emitting Pressed stands in for a click on the filter button.
		_buildingBrowser.GetNode<Button>("Panel/FilterReady").EmitSignal(BaseButton.SignalName.Pressed);
		var cards = _buildingBrowser.GetNode<ScrollContainer>("Panel/List").GetChild<VBoxContainer>(0).GetChildren(false).OfType<Button>().ToList();
		Ok(cards.Count > 0 && cards.All(c => (bool)c.GetMeta("ready")), "Ready to build includes only currently buildable recipes");
		Ok(cards.Any(c => c.Name == "Choose_workshop"), "available recipe remains selectable in Ready to build");
		await CaptureAnimation("ready-to-build");
		// Browser filter state is reset before closing so later tests open an unfiltered browser.
		_browserReadyOnly = false;
		_browserResources.Clear();
		CloseBuildingBrowser(true);

		GD.Print("PASS: visible scrolling production rows, stable Upkeep dialog, arcing phase marker and Ready to build filter.");
	}

	/// <summary>
	/// Test the real modal, not only the descriptor: accept it through its
	/// button, assert the wrapped copy stays inside the parchment,
	/// and verify that an extra click cannot duplicate the acknowledgement.
	/// </summary>
	private async Task AcceptRoundBriefingForTest(Action<Control> inspect = null)
	{
		// The overlay must exist, a briefing must be pending and the phase panel must be hidden;
		// otherwise the test throws.
		var overlay = _roundStartOverlay ?? throw new System.Exception("Round briefing missing");
		var panel = overlay.GetNode<Control>("Panel");
		if (!_roundStartPending || N<Control>("PhasePanel").Visible)
		{
			throw new System.Exception("Trade must wait for round briefing");
		}
		// Waits a few frames so container layout has updated label sizes before the bounds checks
		// read them.
		for (var frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		inspect?.Invoke(panel);
		foreach (var label in panel.GetChildren(false).OfType<Label>())
		{
			// The bottom of each label must stay at least 40 pixels above the bottom of the panel.
			if (label.Position.Y + label.Size.Y > panel.Size.Y - 40)
			{
				throw new System.Exception("Round briefing text extends outside parchment: " + label.Name + " " + label.GetRect());
			}
		}
		var round = panel.GetNode<Label>("Round");
		if (round.Position.Y + round.Size.Y > 273 + 13)
		{
			throw new System.Exception("Round title overlaps the body");
		}
		// A screenshot is only taken with a real display server; in headless runs this block is
		// skipped.
		if (DisplayServer.GetName() != "headless")
		{ await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		  var directory = ProjectSettings.GlobalizePath("res://../_local/round-start/");
		  System.IO.Directory.CreateDirectory(directory);
		  GetViewport().GetTexture().GetImage().SavePng(directory + $"round-{_game.Turn}-in-game.png"); }

		var button = panel.GetNode<Button>("BeginRound");
		button.EmitSignal(BaseButton.SignalName.Pressed);
		// The second press is sent on purpose; the callers' checks on acknowledgement and cleanup
		// expect it to have no further effect.
		button.EmitSignal(BaseButton.SignalName.Pressed); // stale repeated event
	}

	private async Task CompleteRoundBriefingForTest(Task operation, Action<Control> inspect = null)
	{
		var handled = false;
		// If the operation has not completed within 30 seconds of frame polling, the helper throws
		// instead of hanging.
		var deadline = Time.GetTicksMsec() + 30_000;
		while (!operation.IsCompleted)
		{
			// `handled` limits the helper to accepting one overlay per operation, even if the
			// overlay field stays set for several frames.
			if (_roundStartOverlay != null && !handled)
			{
				handled = true;
				await AcceptRoundBriefingForTest(inspect);
			}
			if (Time.GetTicksMsec() > deadline) throw new System.Exception("Timed out waiting for round briefing completion");
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		// Awaiting the completed task rethrows any exception from the operation.
		await operation;
	}

	private async Task RoundStartSmokeTest()
	{
		void Ok(bool condition, string message) => AssertRoundStart(condition, message);
		// Direct new-game entry point with a fresh game.
		_game = await _games.StartNewGameAsync([new Player { Id = System.Guid.NewGuid().ToString(), Name = "Round test" }]);
		await PreparePhaseAsync();
		OpenBoard();
		// These rounds sit on each side of the tier changes checked below: a notice only in rounds
		// 6 and 11, and 25 as a round in the final tier.
		var boundaries = new[] { 1, 2, 5, 6, 7, 10, 11, 12, 25 };
		for (var index = 0; index < boundaries.Length; index++)
		{
			var round = boundaries[index];
			_game.Turn = round;
			// Marking the previous round as briefed makes this round's briefing due. The active
			// tier is taken from the previous round, clamped to at least 1, so rounds 6 and 11
			// start one tier lower than the briefing shows.
			_game.LastRoundBriefingRound = round - 1;
			_game.ActiveCrisisTier = BalanceRules.TierForRound(Math.Max(1, round - 1));
			var food = Player.Food;
			var teams = Player.TotalTeamTokens;
			var loot = Player.LootCards.Select(c => c.InstanceId).ToList();
			var tier = BalanceRules.TierForRound(round);
			await CompleteRoundBriefingForTest(ShowRoundBriefing(false), panel =>
			{
				Ok(panel.GetNode<Label>("Round").Text == $"ROUND {round}", "round number");
				Ok(panel.GetNode<Label>("Level").Text == $"LEVEL {tier} OF 3", "upcoming tier even before drawing Crisis");
				Ok((panel.GetNode<Label>("Notice").Text == "CRISIS LEVEL INCREASED") == (round is 6 or 11), "escalation only at actual tier boundaries");
				Ok(panel.GetNode<Label>("NextEscalation").Text == (tier == 1 ? "Next escalation: Round 6" : tier == 2 ? "Next escalation: Round 11" : "Highest crisis level reached"), "next escalation / final tier");
			});
			Ok(_game.LastRoundBriefingRound == round && !NeedsRoundBriefing && !_roundStartPending && _roundStartOverlay == null,
				"acknowledgement and cleanup");
			Ok(Player.Food == food && Player.TotalTeamTokens == teams && Player.LootCards.Select(c => c.InstanceId).SequenceEqual(loot) && _game.Turn == round,
				"briefing changes no rules or resources");
			// A second call after acknowledgement must not open a new overlay.
			await ShowRoundBriefing(false);
			Ok(_roundStartOverlay == null, "no duplicate briefing");
		}

		// Reload with a pending briefing, then with it acknowledged, then mid-round.
		_game.Turn = 6;
		_game.LastRoundBriefingRound = 5;
		_game.CurrentPhase = GamePhase.Caravan;
		await Save();
		// The service is replaced before each ContinueGame, so the state is loaded through a new
		// instance.
		_games = new GameService(_data, new CaravanService());
		await CompleteRoundBriefingForTest(ContinueGame(), panel =>
			Ok(panel.GetNode<Label>("Level").Text == "LEVEL 2 OF 3", "pending briefing survives reload"));
		_games = new GameService(_data, new CaravanService());
		// The inspect callback throws, so any briefing shown after the acknowledged reload fails
		// the test.
		await CompleteRoundBriefingForTest(ContinueGame(), _ => throw new System.Exception("Acknowledged briefing replayed after reload"));
		Ok(_game.LastRoundBriefingRound == 6, "acknowledgement persisted to disk");
		_game.CurrentPhase = GamePhase.Assignments;
		// Round 5 is marked as briefed while the phase is mid-round; the test expects ContinueGame
		// to resume without a briefing.
		_game.LastRoundBriefingRound = 5;
		await Save();
		_games = new GameService(_data, new CaravanService());
		await CompleteRoundBriefingForTest(ContinueGame(), _ => throw new System.Exception("Mid-round resume showed a start briefing"));
		Ok(_game.CurrentPhase == GamePhase.Assignments, "mid-round resume is unchanged");

		GD.Print("PASS: round briefings 1/2/5/6/7/10/11/12/25, escalation boundaries, final tier, double-click guard, pending/acknowledged reload, and mid-round resume.");
	}
}
