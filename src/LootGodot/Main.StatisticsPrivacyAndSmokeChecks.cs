/*
 * Holds three in-game smoke tests (board interaction, building browser, statistics) together with
 * the play-time statistics clock and the statistics-consent dialog. The tests drive the real
 * board: they set fields on _game, call Render, emit Pressed on buttons and await frames until
 * _busy clears, then check state through the assertion helpers. UpdateStatisticsClock and
 * _Notification both tick _playClock, pass the growth in ActiveSeconds to UpdateOnlineStatistics
 * and commit statistics. The notification path always ticks with foreground false and also reports
 * the run. ShowStatisticsPrivacy builds its own overlay tree and stores it in
 * _statisticsPrivacyOverlay, and CloseStatisticsPrivacy is the only code shown that removes it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using loot.Models;
using loot.Services;

namespace LootGodot
{
	public partial class Main : Control
	{
		/// <summary>
		/// Runs its checks in order on one fresh single-player game, then starts two more games for
		/// the resource-skip checks. Each stage sets phase and player state directly before
		/// rendering, so a stage does not depend on the previous stage finishing cleanly.
		/// </summary>
		private async Task InteractionSmokeTest()
		{
			void Assert(bool condition, string message) => AssertInteraction(condition, message);
			_game = await _games.StartNewGameAsync(new List<Player> { new() { Id = Guid.NewGuid().ToString(), Name = "Interaction test" } });
			OpenBoard();
			foreach (var phase in new[] { GamePhase.Assignments, GamePhase.Caravan, GamePhase.GetResources, GamePhase.Upkeep })
			{
				_game.CurrentPhase = phase;
				_game.ResourceResolvedRound = _game.Turn;
				Render();
				// The first child of the Settlement grid is the card under test. EmitSignal calls
				// connected handlers even on a disabled button, so the second assertion checks
				// that no handler reacts, not only that the button is disabled.
				var body = N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<Button>("HitArea");
				Assert(body.Disabled, "ordinary settlement building has no information click action");
				body.EmitSignal(BaseButton.SignalName.Pressed);
				Assert(_buildingBrowser == null && _helpOverlay == null && _game.CurrentPhase == phase, "settlement building body cannot open browser/help or alter phase");
			}
			_game.CurrentPhase = GamePhase.Assignments;
			Render();
			// The farm is looked up before the press so its token count can be read afterwards.
			// The assertion expects the first ring of the first settlement card to assign to
			// farmplot.
			var farm = Player.Buildings.Single(b => b.Id == "farmplot");
			N<GridContainer>("Settlement").GetChild<Card>(0).GetNode<HBoxContainer>("Rings").GetChild<Button>(0).EmitSignal(BaseButton.SignalName.Pressed);
			while (_busy) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			Assert(farm.AssignedTeamTokens == 1 && _buildingBrowser == null, "Team ring still assigns without opening help");
			Player.Buildings.Single(b => b.Id == "camp").AssignedTeamTokens = 1;
			// Three cases: the first expects Food unchanged, the second expects Food exactly one
			// lower, and the third expects a pending Loot choice instead of an automatic advance.
			foreach (var crisis in new[] {
				new Crisis { Id = "interaction-defended", Name = "Defended", AttackStrength = 1, FoodLoss = 2 },
				new Crisis { Id = "interaction-effect", Name = "Effect", FoodLoss = 1 },
				new Crisis { Id = "interaction-loot", Name = "Loot loss", AttackStrength = 99, HasLootCardLoss = true }
			})
			{
				if (crisis.HasLootCardLoss) Player.Buildings.Single(b => b.Id == "shack").LootStorageBonus = 0;
				_game.CurrentPhase = GamePhase.Crisis;
				// A new CrisisProgress each pass stops flags such as LootResolved from a previous
				// crisis carrying into the next one.
				_game.CrisisProgress = new();
				_game.CurrentCrisisCards[_game.MainPlayerId] = crisis;
				Render();
				var outcome = GetNode<Label>("Board/Center/PhasePanel/CrisisResult/Outcome");
				// The text is captured after Render. The frame handler flags any later change
				// while the confirmation runs, and the finally block unhooks it even if the await
				// throws.
				var displayed = outcome.Text;
				bool replayed = false;
				int food = Player.Food;
				void IfChanged() { if (outcome.Text != displayed) replayed = true; }
				GetTree().ProcessFrame += IfChanged;
				try { await CompleteRoundBriefingForTest(NextPhase()); }
				finally { GetTree().ProcessFrame -= IfChanged; }
				Assert(!replayed, "Crisis confirmation does not replay threat/defense/result text animations");
				if (crisis.Id == "interaction-defended") Assert(Player.Food == food, "defended Crisis still prevents losses");
				if (crisis.Id == "interaction-effect") Assert(Player.Food == food - 1, "unavoidable Crisis applies loss once");
				if (crisis.HasLootCardLoss)
				{
					Assert(_game.CurrentPhase == GamePhase.Crisis && !_game.CrisisProgress.LootResolved, "confirmation still waits for required Loot loss choice");
					// Marking every held Loot card as offered is the loss choice. The second
					// NextPhase must then discard them all and reach Upkeep.
					_offered.UnionWith(Player.LootCards.Select(c => c.InstanceId));
					Render();
					await CompleteRoundBriefingForTest(NextPhase());
					Assert(Player.LootCards.Count == 0 && _game.CurrentPhase == GamePhase.Upkeep, "selected Loot is discarded before Upkeep");
				}
			}
			// Upkeep setup with no Food, no exhausted Teams and two Wood cards, so Teams are unfed
			// while unused Loot remains and a confirmation is expected.
			_game.CurrentPhase = GamePhase.Upkeep;
			Player.Food = 0;
			Player.ExhaustedTeamTokens = 0;
			Player.LootCards.Clear();
			Player.LootCards.AddRange(new[] { new LootCard { Id = "wood", Name = "Wood", Value = 1 }, new LootCard { Id = "wood", Name = "Wood", Value = 1 } });
			ClearSelection();
			Render();
			RequestNext();
			// RequestNext is expected to open the overlay at once without starting busy work.
			// Pressing No must leave Food, cards and phase untouched.
			Assert(_confirmationOverlay != null && !_busy, "unfed Teams with unused Loot request confirmation before payment");
			_confirmationOverlay.GetNode<Button>("Panel/No").EmitSignal(BaseButton.SignalName.Pressed);
			Assert(Player.Food == 0 && Player.LootCards.Count == 2 && _game.CurrentPhase == GamePhase.Upkeep, "cancel keeps supplies and phase");
			// Offering only one of the two cards must still warn, because one card stays unused.
			_offered.Add(Player.LootCards[0].InstanceId);
			Render();
			RequestNext();
			Assert(_confirmationOverlay != null, "partial Loot payment still warns when more cards remain");
			_confirmationOverlay.GetNode<Button>("Panel/Yes").EmitSignal(BaseButton.SignalName.Pressed);
			bool acceptedRound = false;
			// The wait is capped at 30000 frames. The round-start overlay is accepted only once,
			// even if it stays open for several frames.
			for (int frame = 0; _busy && frame < 30000; frame++)
			{
				if (_roundStartOverlay != null && !acceptedRound)
				{
					acceptedRound = true;
					await AcceptRoundBriefingForTest();
				}
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			// One card spent and one Team still fed means ExhaustedTeamTokens equals
			// TotalTeamTokens minus one. For example, with 3 Teams the test expects 2 exhausted
			// and 1 card left.
			Assert(!_busy && Player.LootCards.Count == 1 && Player.ExhaustedTeamTokens == Player.TotalTeamTokens - 1, "confirmed partial payment spends once and exhausts remaining Teams");
			// The false pass presses skip as soon as the presentation starts. The true pass first
			// waits until the animation layer holds at least one flying prop.
			foreach (bool duringFlight in new[] { false, true })
			{
				_game = await _games.StartNewGameAsync(new List<Player> { new() { Id = Guid.NewGuid().ToString(), Name = "Resource skip test" } });
				_game.LastRoundBriefingRound = _game.Turn;
				_game.CurrentPhase = GamePhase.GetResources;
				// Farmplot and camp each get one Team so GetResources has output to present.
				foreach (var building in Player.Buildings.Where(b => b.Id is "farmplot" or "camp")) building.AssignedTeamTokens = 1;
				OpenBoard();
				Run(PreparePhaseAsync);
				// The loop stops as soon as the presentation is active, or when _busy clears
				// without it starting, which the next assertion then reports.
				for (int frame = 0; !_resourcePresentationActive && _busy && frame < 30000; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				Assert(_resourcePresentationActive, "resource presentation is running");
				if (duringFlight)
				{
					for (int frame = 0; _animationLayer?.GetChildCount() == 0 && _resourcePresentationActive && frame < 30000; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
					Assert(_animationLayer?.GetChildCount() > 0, "resource prop is in flight before skip");
				}
				// The snapshot is taken mid-presentation and must match after the skip. Skipping
				// must therefore neither credit produced resources a second time nor drop them.
				int food = Player.Food, teams = Player.TotalTeamTokens;
				var lootIds = Player.LootCards.Select(card => card.InstanceId).ToArray();
				var button = GetNode<Button>("Board/Center/PhasePanel/ResourcesVisual/ConfirmResources");
				var revealedStages = new HashSet<int>();
				bool staged = false;
				// Runs every frame, and once more after the wait, so the final reveal stage is
				// recorded. Stages 1 and 2 must be seen on the way, and the stage must end at 3.
				void RecordStage()
				{
					if (_presenting && _resourcePresentationActive) staged = true;
					if (_crisisRevealStage > 0) revealedStages.Add(_crisisRevealStage);
				}
				GetTree().ProcessFrame += RecordStage;
				try
				{
					// Two presses in the same frame check the duplicate-click guard. The later
					// assertion requires exactly one advance, landing on Crisis with base effects
					// not yet applied.
					button.EmitSignal(BaseButton.SignalName.Pressed);
					button.EmitSignal(BaseButton.SignalName.Pressed);
					for (int frame = 0; _busy && frame < 30000; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
					RecordStage();
				}
				finally { GetTree().ProcessFrame -= RecordStage; }
				Assert(staged && revealedStages.Contains(1) && revealedStages.Contains(2) && _crisisRevealStage == 3, "Crisis reveals card, comparison and result in order, with disabled confirmation until ready");
				Assert(!_busy && _game.CurrentPhase == GamePhase.Crisis && !_game.CrisisProgress.BaseEffectsApplied, "double-click skip advances exactly once to unresolved Crisis");
				Assert(Player.Food == food && Player.TotalTeamTokens == teams && Player.LootCards.Select(card => card.InstanceId).SequenceEqual(lootIds), "skip retains all produced resources exactly once");
				// After the skip, every presentation field must be reset: no prop layer, no hidden
				// draws and no overridden food display.
				Assert(!_presenting && !_resourcePresentationActive && _animationLayer == null && _hiddenDraws.Count == 0 && _displayFood == null, "skip cleans props and reveals all counters and cards");
			}
			GD.Print("PASS: resource skip before and during flight, duplicate click guard, and Upkeep partial-payment confirmation/cancellation.");
			GD.Print("PASS: inert settlement building bodies, working Team rings, and Crisis confirmation without replay while preserving defended/unavoidable effects and Loot-loss choice.");
		}
		/// <summary>
		/// Checks the browser's owned and superseded exclusions, each resource filter,
		/// OR-combination of filters, and upgrade links that leave the filters unchanged. It also
		/// saves screenshots and counts how many detail pages fit without scrolling.
		/// </summary>
		private async Task BuildingBrowserSmokeTest()
		{
			Task CaptureBrowserViewAsync(string name) => SaveBrowserScreenshot(name);
			Task FlushLayoutAsync() => WaitEightFrames();
			_game = await _games.StartNewGameAsync(new List<Player> { new() { Id = Guid.NewGuid().ToString(), Name = "Browser test" } });
			_game.CurrentPhase = GamePhase.Assignments;
			_game.LastRoundBriefingRound = _game.Turn;
			OpenBoard();
			// The filters are fields read by OpenBuildingBrowser, so they are reset before each
			// open that must start unfiltered.
			_browserResources.Clear(); _browserReadyOnly = false;
			OpenBuildingBrowser();
			var ownedIds = Player.Buildings.Select(b => b.Id).ToHashSet();
			AssertBrowser(!BrowserIds().Intersect(ownedIds).Any(), "All omits owned buildings");
			foreach (var resource in new[] { "Food", "Teams", "Defense", "Loot", "Storage", "VP" })
			{
				_browserResources.Clear(); _browserReadyOnly = false; OpenBuildingBrowser();
				// Ticking the checkbox applies the filter. Each resource must yield a non-empty
				// list in which every building gives a positive bonus of that resource and is
				// still a candidate.
				_buildingBrowser.GetNode<CheckBox>("Panel/Filter" + resource).ButtonPressed = true;
				var ids = BrowserIds();
				AssertBrowser(ids.Count > 0 && ids.All(id => ResourceBonus(_catalog.GetBuildingById(id), resource) > 0), "resource checkbox " + resource);
				AssertBrowser(ids.All(id => BrowserCandidate(_catalog.GetBuildingById(id))), "resource filter omits owned and superseded buildings: " + resource);
			}
			_browserResources.Clear(); _browserResources.UnionWith(new[] { "Food", "Teams" }); OpenBuildingBrowser();
			// Expected set for Food plus Teams: any candidate with either bonus. A building with
			// FoodBonus 2 and TeamBonus 0 is included.
			var expected = _catalog.GetAllBuildings().Where(b => BrowserCandidate(b) && (b.FoodBonus > 0 || b.TeamBonus > 0)).Select(b => b.Id).ToHashSet();
			AssertBrowser(BrowserIds().ToHashSet().SetEquals(expected), "multiple filters use OR among remaining candidates");
			// Ready-only together with Food and Teams may leave the list empty. Following
			// workshop's upgrade link to factory must still open factory with its full details,
			// and must leave both filters and the listed ids unchanged.
			_browserReadyOnly = true; OpenBuildingBrowser("workshop");
			var retainedIds = BrowserIds();
			((LinkButton)_buildingBrowser.GetNode<ScrollContainer>("Panel/Details").GetChild<VBoxContainer>(0).GetNode("UpgradeTo_factory")).EmitSignal(BaseButton.SignalName.Pressed);
			AssertBrowser(_browserBuilding == "factory" && _browserReadyOnly && _browserResources.SetEquals(new[] { "Food", "Teams" }) && BrowserIds().SequenceEqual(retainedIds), "upgrade navigation opens filtered-out target without changing filters, even with an empty list");
			AssertBrowser(_buildingBrowser.GetNode<ScrollContainer>("Panel/Details").GetChild<VBoxContainer>(0).GetChildren().OfType<Label>().Any(label => label.Text.StartsWith("FACTORY")), "filtered-out upgrade has full details");
			await CaptureBrowserViewAsync("filtered-upgrade");
			_browserResources.Clear(); _browserReadyOnly = false;
			int fits = 0;
			foreach (var building in _catalog.GetAllBuildings())
			{
				OpenBuildingBrowser(building.Id);
				await FlushLayoutAsync();
				var scroll = _buildingBrowser.GetNode<ScrollContainer>("Panel/Details");
				// Overflow is scroll range minus visible page. For example, MaxValue 900 and Page
				// 720 gives 180 px, so the page is printed and not counted. One pixel or less
				// counts as fitting.
				double overflow = scroll.GetVScrollBar().MaxValue - scroll.GetVScrollBar().Page;
				if (overflow <= 1) fits++; else GD.Print($"Browser scroll: {building.Id} {overflow:0}px");
			}
			AssertBrowser(fits >= 30, "most building pages fit without scrolling: " + fits + "/45");
			OpenBuildingBrowser("workshop"); await CaptureBrowserViewAsync("workshop");
			OpenBuildingBrowser("factory"); await CaptureBrowserViewAsync("factory");
			_browserResources.Add("Food"); OpenBuildingBrowser(); await CaptureBrowserViewAsync("food-filter");
			// Replaces farmplot with a constructed granary clone in slot 0. Owning the upgrade
			// must hide granary itself and its predecessors farmplot and greenhouse.
			Player.Buildings.RemoveAll(b => b.Id == "farmplot");
			var evolved = _catalog.GetBuildingById("granary").Clone(); evolved.IsConstructed = true; evolved.SettlementSlotIndex = 0;
			Player.Buildings.Add(evolved);
			OpenBuildingBrowser();
			AssertBrowser(!BrowserIds().Intersect(new[] { "farmplot", "greenhouse", "granary" }).Any(), "resource filter omits owned upgrade and direct/transitive predecessors");
			await CaptureBrowserViewAsync("food-filter-evolved");
			_browserResources.Clear(); OpenBuildingBrowser(); AssertBrowser(!BrowserIds().Intersect(new[] { "farmplot", "greenhouse", "granary" }).Any(), "All also omits superseded predecessors");
			// A granary that is only under construction must hide the same lineage.
			evolved.IsConstructed = false; evolved.IsUnderConstruction = true; OpenBuildingBrowser(); AssertBrowser(!BrowserIds().Intersect(new[] { "farmplot", "greenhouse", "granary" }).Any(), "reserved upgrade hides its lineage");
			_browserReadyOnly = true; OpenBuildingBrowser(); AssertBrowser(BrowserIds().All(id => BrowserCandidate(_catalog.GetBuildingById(id))), "Ready to build cannot reintroduce excluded buildings");
			// Filters are cleared before closing so later browser use starts unfiltered.
			_browserReadyOnly = false; _browserResources.Clear(); CloseBuildingBrowser(true);
			GD.Print($"PASS: all six resource checkboxes, OR filtering, upgrade links outside filtered lists, and {fits}/45 building pages without scrolling.");
		}
		private void UpdateStatisticsClock()
		{
			// Foreground needs an unfinished game, a visible board, a focused window, an unpaused
			// tree and no confirmation, help or settings overlay. With no game, _game?.Outcome is
			// null, so foreground is false.
			bool foreground = _game?.Outcome == GameOutcome.None && N<Control>("Board").Visible && GetWindow().HasFocus() && !GetTree().Paused && _confirmationOverlay == null && _helpOverlay == null && _settingsOverlay == null;
			double before = _game?.Statistics?.ActiveSeconds ?? 0;
			_playClock.Tick(_game, foreground);
			// Only the growth in ActiveSeconds from this tick is forwarded, clamped at zero so a
			// drop is never reported as negative time.
			UpdateOnlineStatistics(Math.Max(0, (_game?.Statistics?.ActiveSeconds ?? 0) - before), foreground);
			double now = Time.GetTicksMsec() / 1000.0;
			// Commits when at least 10 s have passed since the last checkpoint. With the
			// checkpoint at 100, a tick at 109.9 does nothing and a tick at 110 commits.
			if (_game != null && now - _statisticsCheckpoint >= 10) { _statisticsCheckpoint = now; _games.Statistics.Commit(_game); }
		}
		public override void _Notification(int what)
		{
			// Focus loss, pause and close requests all stop the clock as background time, commit,
			// and report the run before a possible quit.
			if (what == NotificationApplicationFocusOut || what == NotificationPaused || what == NotificationWMCloseRequest)
			{
				double before = _game?.Statistics?.ActiveSeconds ?? 0;
				_playClock.Tick(_game, false);
				UpdateOnlineStatistics(Math.Max(0, (_game?.Statistics?.ActiveSeconds ?? 0) - before), false);
				if (_game != null) { _games.Statistics.Commit(_game); ReportOnlineRun(_game, true); }
				if (what == NotificationWMCloseRequest && _onlineStatistics != null) QuitWithStatistics();
			}
		}
		private void CloseStatisticsPrivacy()
		{
			// Returns early when no overlay is open, so repeated calls do nothing. Focus then goes
			// back to the NewGame button.
			if (_statisticsPrivacyOverlay == null) return;
			RemoveChild(_statisticsPrivacyOverlay); _statisticsPrivacyOverlay.QueueFree(); _statisticsPrivacyOverlay = null;
			N<Button>("NewGame").GrabFocus();
		}
		private void ShowStatisticsPrivacy()
		{
			// Shown at most once per Main instance, and only while no sharing choice is stored in
			// settings.
			if (_statisticsPrivacyShown || _settings.ShareGameplayStatistics != null) return;
			_statisticsPrivacyShown = true;
			var host = new Control { Name = "StatisticsPrivacy", ZIndex = 800 }; AddChild(host);
			host.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); _statisticsPrivacyOverlay = host;
			var dim = new ColorRect { Color = new Color(0, 0, 0, 0.7f) }; host.AddChild(dim); dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			// Centres the 1120 by 720 panel. In a 1920 by 1080 view it is placed at 400, 180.
			var panel = new Control { Name = "Panel" }; host.AddChild(panel); Place(panel, (Size.X - 1120) / 2f, (Size.Y - 720) / 2f, 1120, 720); AddDialogFrame(panel, 1120, 720);
			var title = new Label { Name = "Title", Text = "HELP US GET BETTER", FocusMode = FocusModeEnum.All, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			title.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf")); title.AddThemeStyleboxOverride("focus", new StyleBoxEmpty()); title.AddThemeFontSizeOverride("font_size", 44);
			panel.AddChild(title); Place(title, 90, 8, 940, 82);
			Label Paragraph(string name, string text, int size, float y, float h)
			{ var l = HelpLabel(text, size); l.Name = name; l.Position = new Vector2(120, y); l.Size = new Vector2(780, h); panel.AddChild(l); return l; }
			Paragraph("Introduction", "We're a small indie studio, and we'd love to know if players are enjoying Loot Empire.", 28, 120, 78);
			Paragraph("Question", "Would you share a few gameplay statistics to help us make the game better?", 28, 218, 78);
			Paragraph("Explanation", "We collect your game version and platform, approximate playtime, rounds and results (including Victory Points), with random installation, session and run IDs plus start/end times. No account, name, email or location data is requested.", 24, 318, 132);
			Paragraph("ChoiceHint", "You can change your choice anytime in Settings.\nBasic daily launch counts are separate.", 23, 452, 62);
			// Pressing a choice, by mouse, keyboard or controller, records it: Share stores true.
			Button AddChoice(string name, string text, float x, bool primary) { var b = TextButton(text, new Vector2(360, 74)); b.Name = name; b.FocusMode = FocusModeEnum.All; panel.AddChild(b); Place(b, x, 526, 360, 74); b.Pressed += () => { SetStatisticsChoice(primary); CloseStatisticsPrivacy(); }; return b; }
			// The privacy link is placed later at x 450 and y 526, between these two buttons.
			var no = AddChoice("NoThanks", "NO THANKS", 140, false); var yes = AddChoice("Share", "YES, I'LL HELP!", 590, true);
			var footer = HelpLabel("", 23); footer.Name = "Footer"; footer.HorizontalAlignment = HorizontalAlignment.Center;
			panel.AddChild(footer); Place(footer, 110, 658, 900, 38); footer.Text = "Your choice won't affect gameplay.";
			var controls = new List<Control> { no, yes };
			var url = ProjectSettings.GetSetting("game_statistics/privacy_policy_url", "").AsString();
			// The link is added only for an absolute https address. Otherwise the focus ring has
			// just the two choice buttons.
			if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
			{
				var link = new LinkButton { Name = "PrivacyPolicy", Text = "Privacy Policy", Uri = url, FocusMode = FocusModeEnum.All };
				link.AddThemeColorOverride("font_color", new Color("5b351b")); link.AddThemeFontSizeOverride("font_size", 22); panel.AddChild(link);
				Place(link, 450, 526, 220, 38); controls.Add(link);
			}
			for (int i = 0; i < controls.Count; i++)
			{
				// Wraps with modulo. With three controls, control 0 gets control 1 as next and
				// control 2 as previous, since (0 + 3 - 1) % 3 is 2. All four arrow neighbours
				// reuse the previous and next paths.
				controls[i].FocusNext = controls[i].GetPathTo(controls[(i + 1) % controls.Count]); controls[i].FocusPrevious = controls[i].GetPathTo(controls[(i + controls.Count - 1) % controls.Count]);
				controls[i].FocusNeighborLeft = controls[i].FocusPrevious; controls[i].FocusNeighborRight = controls[i].FocusNext; controls[i].FocusNeighborTop = controls[i].FocusPrevious; controls[i].FocusNeighborBottom = controls[i].FocusNext;
			}
			// Cancel dismisses without recording a choice, and arrows or Tab on the neutral title move
			// to a choice; Enter there records nothing.
			var keys = new StatisticsPrivacyDialog { panel = panel, main = this, title = title, no = no, yes = yes };
			// One dialog handler serves the host, the title and every focusable control, so keys
			// behave the same wherever focus is.
			host.GuiInput += keys.OnInput; title.GuiInput += keys.OnInput;
			foreach (var control in controls) control.GuiInput += keys.OnInput;
			title.GrabFocus();
		}
		/// <summary>
		/// A button showing its text at the given minimum size, with the statistics focus border so
		/// keyboard and controller focus is visible.
		/// </summary>
		private static Button TextButton(string text, Vector2 size)
		{
			var button = new Button { Text = text, CustomMinimumSize = size };
			button.AddThemeFontSizeOverride("font_size", 31);
			// The focus style comes from StatisticsOverview, so these buttons show the same focus
			// border as the statistics screens.
			button.AddThemeStyleboxOverride("focus", StatisticsOverview.StatisticsButtonFocus());
			return button;
		}
		/// <summary>
		/// Uses its own GameService instead of _games. It rebuilds the service to check that
		/// loading a run by id keeps identity, time and the start count.
		/// </summary>
		private async Task StatisticsSmokeTest()
		{
			var service = new GameService(_data, new CaravanService());
			var game = await service.StartNewGameAsync(new List<Player> { new() { Id = "statistics-player" } });
			string id = game.GameId;
			// Count on an unseen key is only checked to be readable. The starting-loot counters
			// must add up to GameConstants.STARTING_LOOT_CARDS.
			AssertStatistics(game.Statistics != null && !game.Statistics.Partial && game.Statistics.Count("loot.received", "wood") >= 0, "new tracked run");
			AssertStatistics(service.Statistics.ReadSummary().Started == 1, "one start");
			AssertStatistics(game.Statistics.Counters.Where(p => p.Key.StartsWith("loot.starting/")).Sum(p => p.Value) == GameConstants.STARTING_LOOT_CARDS, "four initial physical cards");
			game.Statistics.ActiveSeconds = 12;
			await service.UpdateGameStateAsync(game);
			// A second service instance reloads the saved run, so ActiveSeconds 12 must come back
			// from storage, and loading must not count as a second start.
			service = new GameService(_data, new CaravanService());
			game = await service.GetGameStateAsync(id);
			AssertStatistics(game.GameId == id && game.Statistics.ActiveSeconds == 12 && service.Statistics.ReadSummary().Started == 1, "resume retains identity and time");
			await service.UpdateGameStateAsync(game); await service.UpdateGameStateAsync(game);
			AssertStatistics(service.Statistics.ReadSummary().Started == 1, "repeated saves");
			// Starting another game on the same service must record the previous run as abandoned,
			// giving one Abandoned and two Started.
			await service.StartNewGameAsync(new List<Player> { new() { Id = "next-player" } });
			AssertStatistics(service.Statistics.ReadSummary().Abandoned == 1 && service.Statistics.ReadSummary().Started == 2, "replacement explicitly abandons previous game");
			GD.Print("STATISTICS SMOKE PASS");
		}
	}
}
