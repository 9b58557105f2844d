/*
 * Builds and runs the statistics overlay on top of the main menu, and also holds a few trade and
 * tutorial helpers. OpenStatistics refuses to open while busy or while another overlay is up,
 * remembers the focused control, then reads the summary and run list from the statistics store.
 * ShowStatistics gathers display names and adds a StatisticsOverview, whose Closed event leads to
 * CloseStatistics; that method detaches the view, clears the field and restores focus. The async
 * smoke test drives this cycle with empty, fixture, partial-only and extreme data, using signals,
 * real input and resizes, and saves screenshots along the way. At the end it checks that the game
 * and the snapshot of files are unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.IO;
using Godot;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class Main : Control
{
	private void SetupStatisticsMenu()
	{
		var menu = GetNode<VBoxContainer>("Menu/MenuButtons");
		// The statistics button is the focus fallback in OpenStatistics and CloseStatistics, and
		// the smoke test presses it directly.
		_statisticsButton = _menuStatisticsSummary.GetNode<Button>("OpenStatistics");
		var about = new Button { Name = "MenuAbout", Text = "ABOUT", CustomMinimumSize = new Vector2(400, 64) };
		about.AddThemeFontSizeOverride("font_size", 35);
		menu.AddChild(about);
		// AddChild appends the button at the end, so MoveChild then shifts it to index 3, the
		// fourth slot among the menu buttons.
		menu.MoveChild(about, 3);
		menu.AddThemeConstantOverride("separation", 14);
		about.Pressed += () => ShowAbout(about);
	}

	private void OpenStatistics()
	{
		// Only one overlay may be open at a time, so a second press while the view exists returns
		// early instead of stacking another view.
		if (_busy || _statisticsView != null || _settingsOverlay != null || _aboutOverlay != null || _helpOverlay != null)
			return;
		// The focus owner is stored so that closing can return to it; if nothing has focus, the
		// statistics button is used.
		_statisticsReturnFocus = GetViewport().GuiGetFocusOwner() ?? _statisticsButton;
		// Summary and runs are read from the store on every open, so the view reflects the latest
		// commits.
		ShowStatistics(new StatisticsOverviewData(_games.Statistics.ReadSummary(), _games.Statistics.ReadRuns()));
	}
	private void ShowStatistics(StatisticsOverviewData data)
	{
		// Keys carry a kind prefix such as "building/" or "loot/", so equal ids of different kinds
		// don't collide; a repeated key keeps the last name.
		var names = new Dictionary<string, string>();
		foreach (var building in _catalog.GetAllBuildings()) names["building/" + building.Id] = building.Name;
		foreach (var crisis in _helpCrises) names["crisis/" + crisis.Id] = crisis.Name;
		// The async loot load is waited on synchronously, so this thread blocks until the cards
		// are loaded and the view is built.
		foreach (var loot in _data.LoadLootCardsAsync().GetAwaiter().GetResult()) names["loot/" + loot.Id] = loot.Name;
		_statisticsView = new StatisticsOverview(
			data,
			_catalog.GetAllBuildings(),
			names) { ZIndex = 750 };
		_statisticsView.Closed += CloseStatistics;
		AddChild(_statisticsView);
	}
	private void CloseStatistics()
	{
		if (_statisticsView == null) return;
		// RemoveChild detaches the view now, while QueueFree frees it later. Nulling the field is
		// what lets OpenStatistics open the view again.
		RemoveChild(_statisticsView);
		_statisticsView.QueueFree();
		_statisticsView = null;
		// The remembered control may have been freed or hidden since the view opened, so it is
		// checked first; otherwise focus goes to the statistics button.
		if (GodotObject.IsInstanceValid(_statisticsReturnFocus) && _statisticsReturnFocus.IsVisibleInTree()) _statisticsReturnFocus.GrabFocus();
		else _statisticsButton.GrabFocus();
	}

	private async Task StatisticsUiSmokeTest()
	{
		void Assert(bool value, string message) => AssertStatisticsUi(value, message);
		// Screenshots and the fixture store both go into this folder under the project's parent
		// directory.
		var directory = ProjectSettings.GlobalizePath("res://../_local/statistics-design/followup/");
		Directory.CreateDirectory(directory);
		// This snapshot is compared at the end, as key-ordered pairs, to show that navigation
		// wrote no files.
		var originalFiles = Snapshot();
		var originalGame = _game;
		await SaveStatisticsScreenshot("statistics-menu");
		_statisticsButton.EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		// With no recorded games, the win rate shows a dash instead of a division by zero.
		Assert(_statisticsView != null && _statisticsView.Values["win_rate"].Text == "—", "menu entry and zero denominator");
		Assert(_statisticsView.Values["fastest_victory"].Text == "No victories yet" && _statisticsView.Values["longest_run"].Text == "No completed games yet", "empty records");
		await SaveStatisticsScreenshot("statistics-empty");
		_statisticsView.SelectTab("SETTLEMENTS");
		await Frame();
		await SaveStatisticsScreenshot("settlements-empty");
		_statisticsView.SelectTab("BUILDINGS");
		await Frame();
		await SaveStatisticsScreenshot("buildings-unused");
		GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true }, true);
		await Frame();
		Assert(_statisticsView == null && N<Control>("Menu").Visible, "Escape returns to menu");
		_statisticsButton.EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		_statisticsView.BackButton.EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		Assert(_statisticsView == null, "close button");
		// The fixture file gets a GUID name, so these commits go to a separate store and never to
		// the one the game reads.
		var fixturePath = Path.Combine(directory, "fixture-" + Guid.NewGuid().ToString("N") + ".json");
		var fixtureStore = new StatisticsStore(fixturePath);
		for (var i = 0; i < 24; i++)
		{
			// Indices 0–8 give 9 victories, 9–19 give 11 defeats, 20–22 give 3 abandoned runs and
			// 23 gives 1 ongoing run (None), for 24 in all.
			var outcome = i < 9 ? GameOutcome.Victory : (i < 20 ? GameOutcome.Defeat : (i < 23 ? GameOutcome.Abandoned : GameOutcome.None));
			// Run 8 is a partial victory of 1 round and run 10 the 32-round maximum. Run 0 is a
			// 14-round victory with counters, and the ongoing run has no EndedUtc.
			var run = new RunStatistics { GameId = "overview-" + i, Outcome = outcome, Partial = i == 8, CompletedRounds = i == 10 ? 32 : (i == 8 ? 1 : (i == 0 ? 14 : 20)), StartedUtc = DateTime.UtcNow.AddDays(-i), CurrentRound = i == 10 ? 33 : (i == 0 ? 15 : 21), FinalScore = i == 0 ? 12 : 4, GameVersion = "1.1.0", BalanceVersion = 2, ActiveSeconds = i == 0 ? 67320 : 120, EndedUtc = outcome == GameOutcome.None ? null : DateTime.UtcNow };
			if (i == 0)
				run.Counters = new Dictionary<string, long>{ ["buildings.built/farmplot"] = 186, ["buildings.upgraded/fort"] = 3, ["buildings.starting/camp"] = 1, ["loot.starting/wood"] = 4, ["food/starting"] = 5, ["food/upkeep"] = 3, ["teams.received/starting"] = 3, ["teams.received/production"] = 94, ["loot.received/wood"] = 1248, ["food/produced"] = 862, ["crises.averted/raid"] = 117, ["teams.lost/attack"] = 21 };
			fixtureStore.Commit(new GameState { GameId = run.GameId, Statistics = run, Outcome = outcome, Turn = run.CurrentRound, PlayerStates = new List<PlayerState> { new PlayerState { TotalTeamTokens = 3, Buildings = new List<Building>{ new Building { Id = "fixture", Points = 4, IsConstructed = true } } } } });
		}
		var data = new StatisticsOverviewData(fixtureStore.ReadSummary(), fixtureStore.ReadRuns());
		ShowStatistics(data);
		await Frame();
		// 9 wins / (9 wins + 11 defeats) = 0.45, so 45%. Abandoned and ongoing runs are left out
		// of the denominator, and spaces are stripped to allow "45 %".
		Assert(_statisticsView.Values["win_rate"].Text.Replace(" ", "") == "45%", "9 / (9 + 11), not all 24 games");
		// The partial 1-round victory of run 8 must not count, so the fastest victory is run 0's
		// 14 rounds, not 1; the longest run is run 10's 32.
		Assert(_statisticsView.Values["longest_run"].Text == "32 rounds" && _statisticsView.Values["fastest_victory"].Text == "14 rounds", "qualified records");
		Assert(_statisticsView.Panel.GetChildren(false).OfType<Button>().Where(b => b.Name.ToString().EndsWith("Tab")).All(b => !b.Disabled), "all three pages are active");
		foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(1280, 720), new Vector2I(2560, 1440), new Vector2I(1024, 768) })
		{
			GetWindow().Size = size;
			await Frame();
			// The panel's layout size is multiplied by its scale to get the area it really covers;
			// the checks allow 1 pixel for rounding.
			var rect = new Rect2(_statisticsView.Panel.Position, _statisticsView.Panel.Size * _statisticsView.Panel.Scale);
			Assert(rect.Position.X >= 0 && rect.Position.Y >= 0 && rect.End.X <= _statisticsView.Size.X + 1 && rect.End.Y <= _statisticsView.Size.Y + 1, "panel within viewport " + size);
			foreach (var label in _statisticsView.Values.Values)
				Assert(label.GetThemeFont("font").GetStringSize(label.Text, HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X <= label.Size.X + 1, "stat text fits: " + label.Name);
			GD.Print($"Statistics native window requested {size}; actual {GetWindow().Size}; viewport {GetViewport().GetVisibleRect().Size}.");
			await SaveStatisticsScreenshot("statistics-" + size.X + "x" + size.Y);
		}
		var buildingsTab = _statisticsView.TabButtons["BUILDINGS"];
		var tabPoint = buildingsTab.GetGlobalRect().GetCenter();
		// A press and release at the tab's centre go through real input routing, unlike the
		// EmitSignal calls elsewhere.
		GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = tabPoint, GlobalPosition = tabPoint, Pressed = true }, true);
		GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = tabPoint, GlobalPosition = tabPoint, Pressed = false }, true);
		await Frame();
		Assert(_statisticsView.ActiveTab == "BUILDINGS", "real mouse input reaches tabs");
		_statisticsView.TabButtons["SETTLEMENTS"].EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		Assert(_statisticsView.ActiveTab == "SETTLEMENTS" && _statisticsView.ContentScroll != null, "Settlements tab");
		await SaveStatisticsScreenshot("settlements");
		var historyScroll = _statisticsView.ContentScroll;
		// A scrollbar range larger than the visible height proves that the 24 rows overflow and
		// scroll.
		Assert(historyScroll.GetVScrollBar().MaxValue > historyScroll.Size.Y, "many history rows scroll");
		historyScroll.ScrollVertical = 600;
		await Frame();
		await SaveStatisticsScreenshot("settlements-scrolled");
		historyScroll.ScrollVertical = 5000;
		await Frame();
		await SaveStatisticsScreenshot("settlements-outcomes");
		historyScroll.ScrollVertical = 0;
		var historyRows = historyScroll.GetNode<VBoxContainer>("Rows");
		// overview-23 started 23 days back, the oldest date, yet is expected first because it is
		// the ongoing run.
		Assert(historyRows.GetChild<Button>(0).GetMeta("game_id").AsString() == "overview-23", "ongoing run appears first");
		historyRows.GetChildren(false).OfType<Button>().Single(b => b.GetMeta("game_id").AsString() == "overview-0").EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		Assert(_statisticsView.DetailId == "overview-0", "open run details");
		await SaveStatisticsScreenshot("settlement-detail");
		_statisticsView.ContentScroll.ScrollVertical = 5000;
		await Frame();
		await SaveStatisticsScreenshot("settlement-detail-counters");
		GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true }, true);
		await Frame();
		// In detail view, Escape first steps back to the history list; only a second Escape at 148
		// closes the view.
		Assert(_statisticsView != null && _statisticsView.DetailId == null && _statisticsView.ActiveTab == "SETTLEMENTS", "detail Escape returns to history first");
		_statisticsView.ContentScroll.GetNode<VBoxContainer>("Rows").GetChildren(false).OfType<Button>().Single(b => b.GetMeta("game_id").AsString() == "overview-8").EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		await SaveStatisticsScreenshot("settlement-detail-partial");
		_statisticsView.BackButton.EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		Assert(_statisticsView.DetailId == null, "detail Back returns to history first");
		GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true }, true);
		await Frame();
		Assert(_statisticsView == null, "Settlements Escape returns to menu");
		ShowStatistics(data);
		await Frame();
		_statisticsView.TabButtons["BUILDINGS"].EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		await SaveStatisticsScreenshot("buildings");
		// One grid child per catalog building, including types with no counters in the fixture.
		Assert(_statisticsView.ContentScroll.GetNode<VBoxContainer>("Rows").GetNode<GridContainer>("BuildingGrid").GetChildCount() == _catalog.GetAllBuildings().Count, "only active catalog, including unused types");
		// Select only changes the shown item without emitting ItemSelected, so the signal is
		// emitted by hand to apply the sort.
		_statisticsView.BuildingSort.Select(1);
		_statisticsView.BuildingSort.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
		await Frame();
		var firstBuilding = _statisticsView.ContentScroll.GetNode<VBoxContainer>("Rows").GetNode<GridContainer>("BuildingGrid").GetChild<Control>(0);
		// Only run 0 has building counters: farmplot was built 186 times, fort was only upgraded
		// and camp only a starting building. So the most-built sort should put farmplot first.
		Assert(firstBuilding.GetMeta("building_id").AsString() == "farmplot", "Most built is new construction only");
		await SaveStatisticsScreenshot("buildings-most-built");
		_statisticsView.ContentScroll.ScrollVertical = 5000;
		await Frame();
		await SaveStatisticsScreenshot("buildings-scrolled");
		Assert(_statisticsView.BackButton.GetThemeStylebox("focus") is StyleBoxTexture, "yellow flat focus border removed");
		Assert(_statisticsView.Panel.GetNodeOrNull<Button>("Close") == null, "no close cross");
		GetViewport().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true }, true);
		await Frame();
		Assert(_statisticsView == null, "Buildings Escape returns to menu");
		ShowStatistics(data);
		await Frame();
		_statisticsView.BackButton.GrabFocus();
		// Tab from the Back button must land on another control inside the view, not on the menu
		// behind it.
		GetViewport().PushInput(new InputEventKey { Keycode = Key.Tab, Pressed = true }, true);
		await Frame();
		Assert(_statisticsView.IsAncestorOf(GetViewport().GuiGetFocusOwner()), "Tab focus remains inside statistics");
		// Offscreen renders need a drawing display server, so headless runs skip this block.
		if (DisplayServer.GetName() != "headless")
		{
			foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(2560, 1440) })
			{
				// A SubViewport of the exact size renders at that resolution whatever size the
				// window really got; UpdateMode Always redraws it every frame.
				var viewport = new SubViewport { Size = size, Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
				AddChild(viewport);
				var background = new TextureRect { Texture = GetNode<TextureRect>("Menu/Background").Texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered };
				viewport.AddChild(background);
				background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
				// This preview has only building names, without the crisis and loot names that
				// ShowStatistics adds.
				var preview = new StatisticsOverview(data, _catalog.GetAllBuildings(), _catalog.GetAllBuildings().ToDictionary(b => "building/" + b.Id, b => b.Name)) { Theme = Theme };
				viewport.AddChild(preview);
				await Frame();
				// ForceDraw makes the viewport texture hold the current layout before GetImage
				// reads it.
				RenderingServer.ForceDraw();
				foreach (var tab in new[] { "OVERVIEW", "SETTLEMENTS", "BUILDINGS" })
				{
					GD.Print($"Render {tab} at {size}");
					preview.SelectTab(tab);
					await Frame();
					RenderingServer.ForceDraw();
					viewport.GetTexture().GetImage().SavePng(directory + tab.ToLowerInvariant() + "-render-" + size.X + "x" + size.Y + ".png");
				}
				GD.Print($"Render detail at {size}");
				preview.SelectTab("SETTLEMENTS");
				await Frame();
				preview.ContentScroll.GetNode<VBoxContainer>("Rows").GetChildren(false).OfType<Button>().Single(b => b.GetMeta("game_id").AsString() == "overview-0").EmitSignal(BaseButton.SignalName.Pressed);
				await Frame();
				RenderingServer.ForceDraw();
				viewport.GetTexture().GetImage().SavePng(directory + "detail-render-" + size.X + "x" + size.Y + ".png");
				// The preview and viewport are detached and freed so the next size starts from
				// scratch.
				viewport.RemoveChild(preview);
				preview.QueueFree();
				RemoveChild(viewport);
				viewport.QueueFree();
			}
		}
		var longLabel = _statisticsView.Panel.GetNode<Label>("Content/teams_lostTitle");
		longLabel.Text = "Teams lost to attacks across every recorded settlement";
		// The view is shrunk to a long title, which should trim with an ellipsis and keep the full
		// text in the tooltip.
		_statisticsView.FitLabel(longLabel, 27);
		Assert(longLabel.TextOverrunBehavior == TextServer.OverrunBehavior.TrimEllipsis && longLabel.TooltipText.Contains(longLabel.Text), "long label preserves complete tooltip");
		Assert(_statisticsView.BackButton.FocusNext.ToString().Contains("StatisticsOverview"), "keyboard focus stays in modal");
		CloseStatistics();
		// With only a partial run, the records show "No eligible records yet" rather than the
		// empty-history wording.
		var partialOnly = new RunStatistics { GameId = "partial-only", Outcome = GameOutcome.Victory, Partial = true };
		ShowStatistics(new StatisticsOverviewData(new StatisticsSummary { Started = 1, Won = 1 }, new[] { partialOnly }));
		await Frame();
		Assert(_statisticsView.Values["fastest_victory"].Text == "No eligible records yet" && _statisticsView.Values["longest_run"].Text == "No eligible records yet", "partial-only records are explained");
		await SaveStatisticsScreenshot("partial-only-overview");
		CloseStatistics();
		// The name change is made on Clone() results rather than on the catalog's own building
		// objects.
		var longName = _catalog.GetAllBuildings().Select(b => b.Clone()).ToList();
		longName[0].Name = "A very long settlement building name that must wrap without clipping its illustration or counters";
		// Built directly with a null name map, so this path bypasses the name lookup in
		// ShowStatistics.
		_statisticsView = new StatisticsOverview(data, longName, null) { ZIndex = 750 };
		_statisticsView.Closed += CloseStatistics;
		AddChild(_statisticsView);
		_statisticsView.SelectTab("BUILDINGS");
		await Frame();
		await SaveStatisticsScreenshot("buildings-long-name");
		_statisticsView.BackButton.EmitSignal(BaseButton.SignalName.Pressed);
		await Frame();
		Assert(_statisticsView == null, "Back button");
		// int.MaxValue and long.MaxValue push formatting to its limits: long.MaxValue, about 9.2 ×
		// 10^18, should show as "9.2 Qi" with the exact digits in the tooltip.
		var largeSummary = new StatisticsSummary { Started = int.MaxValue, Won = int.MaxValue, ActiveSeconds = 1e15, Counters = new Dictionary<string, long>{ ["loot.received/wood"] = long.MaxValue, ["buildings.built/hut"] = long.MaxValue, ["teams.lost/attack"] = long.MaxValue } };
		// The resize loop ended at 1024x768, so the window is set back before the fit checks.
		GetWindow().Size = new Vector2I(1920, 1080);
		ShowStatistics(new StatisticsOverviewData(largeSummary, Array.Empty<RunStatistics>()));
		await Frame();
		Assert(_statisticsView.Values["loot"].Text == "9.2 Qi" && _statisticsView.Values["loot"].TooltipText.Contains("9,223,372,036,854,775,807"), "large number retains exact tooltip");
		foreach (var label in _statisticsView.Values.Values)
			Assert(label.GetThemeFont("font").GetStringSize(label.Text, HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X <= label.Size.X + 1, "large statistic fits: " + label.Name);
		await SaveStatisticsScreenshot("statistics-large-values");
		CloseStatistics();
		await Frame();
		// Both the game reference and the file snapshot must match their values from the start of
		// the test.
		Assert(_game == originalGame && originalFiles.OrderBy(p => p.Key).SequenceEqual(Snapshot().OrderBy(p => p.Key)), "navigation never changes saved game or statistics files");
		Assert(GetViewport().GuiGetFocusOwner() == _statisticsButton, "focus returns to menu entry");
		GD.Print("PASS: Statistics tabs, history/details, partial/ongoing/abandoned outcomes, sorting, scrolling, Back/Escape/focus, empty/large/long content, qualified records, exact render sizes and unchanged save data.");
	}
	/// <summary>
	/// Completes on the next process_frame signal, giving layout and input one frame to settle.
	/// </summary>
	private async Task Frame() => await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	/// <summary>
	/// Saves the drawn frame as a PNG in the statistics follow-up folder; headless runs have no
	/// drawn frame, so they only wait the frame.
	/// </summary>
	private async Task SaveStatisticsScreenshot(string name)
	{
		await Frame();
		if (DisplayServer.GetName() == "headless") return;
		// Waiting for FramePostDraw ensures the viewport texture holds a frame that has been drawn
		// before it is read.
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		GetViewport().GetTexture().GetImage().SavePng(ProjectSettings.GlobalizePath("res://../_local/statistics-design/followup/") + name + ".png");
	}
	/// <summary>
	/// Adds a mouse-transparent layer at child index 2 of the phase panel, with two headings and
	/// two rows of six faded card holders.
	/// </summary>
	private void RenderTradeDecor()
	{
		var decor = new Control { Name = "TradeDecor", MouseFilter = Control.MouseFilterEnum.Ignore };
		N<Panel>("PhasePanel").AddChild(decor);
		N<Panel>("PhasePanel").MoveChild(decor, 2);
		decor.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		foreach (var title in new[] { ("MERCHANT OFFERS", 90f), ("YOUR OFFER", 322f) })
		{
			var label = ReferenceHeading(title.Item1, 24);
			decor.AddChild(label);
			Place(label, 72, title.Item2, 600, 28);
		}
		foreach (var y in new[] { 118f, 360f })
			for (var i = 0; i < 6; i++)
			{
				var holder = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
				decor.AddChild(holder);
				holder.AddThemeStyleboxOverride("panel", new StyleBoxTexture { Texture = GD.Load<Texture2D>("res://Assets/UI/Nordic/loot-paper.png"), ModulateColor = new Color(1, 1, 1, .45f) });
				// Holders sit 139 px apart and are 112 px wide, leaving 27 px gaps; the sixth
				// spans x 767 to 879.
				Place(holder, 72 + i * 139, y, 112, 150);
			}
	}
	/// <summary>
	/// Actions stay blocked while a tutorial node exists or a tutorial transition is pending.
	/// </summary>
	private bool TutorialBlocksActions => _tutorial != null || _tutorialTransition;
	private void CloseTutorial()
	{
		// The node may already be freed or detached, so validity and the parent are checked before
		// removal.
		if (GodotObject.IsInstanceValid(_tutorial)) { _tutorial.GetParent()?.RemoveChild(_tutorial); _tutorial.QueueFree(); }
		_tutorial = null;
		_tutorialStep = null;
	}
	private void RenderTutorialState()
	{
		// The phase panel is hidden on the goal step, and on the round-1 caravan briefing while
		// the goal step can still show.
		if (_tutorialStep == TutorialStep.Goal || (_game is { CurrentPhase: GamePhase.Caravan, LastRoundBriefingRound: 1 } && _game.Tutorial.CanShow(TutorialStep.Goal, _game.Turn)))
			N<Control>("PhasePanel").Hide();
	}
	/// <summary>
	/// The deferred call runs CheckTutorial at idle time, after the current frame's processing.
	/// </summary>
	private void QueueTutorialCheck() => Callable.From(CheckTutorial).CallDeferred();
}
