/*
 * Helper methods for the Main control. Some build labels, cards and images on a parent node and
 * size them with Place; the header cards take their node names from their titles so they can be
 * looked up again. Many small Assert methods throw an exception whose message starts with a fixed
 * prefix when a condition fails. Async helpers drive the tutorial and new-game flow from code:
 * they press buttons by emitting Pressed and poll until the shared state fields settle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
	sealed class ResourcePresentationSkippedException : Exception;

	/// <summary>
	/// Plain settable bag; the string members start empty, so a new instance never holds null text.
	/// </summary>
	sealed class HelpBlock
	{
		public int size { get; set; }
		public string kind { get; set; } = "";
		public string text { get; set; } = "";
		public string style { get; set; } = "";
	}

	/// <summary>
	/// Adds one 195 by 98 card to _modernHeader at horizontal offset x and fixed top 30, with an
	/// icon on the left and the title, amount and optional note stacked at left 78. The card's Name
	/// is the title, so MetricTarget(title) can find it later.
	/// </summary>
	void ModernTile(string asset, string title, string value, float x, string? note = null)
	{
		var card = new Panel { Name = title, MouseFilter = MouseFilterEnum.Ignore };
		_modernHeader.AddChild(card); Place(card, x, 30, 195, 98);
		card.AddThemeStyleboxOverride("panel", PaperFrame());
		var icon = HelpImage(asset, 58, 58); card.AddChild(icon); Place(icon, 10, 20, 58, 58);
		var label = HelpLabel(title, 22);
		label.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
		card.AddChild(label); Place(label, 78, 7, 112, 28);
		// Named "Amount" so the value label can be reached as a child path under the card.
		var total = new Label { Name = "Amount", Text = value, MouseFilter = MouseFilterEnum.Ignore };
		total.AddThemeFontSizeOverride("font_size", 34); total.AddThemeColorOverride("font_color", new Color("302418"));
		card.AddChild(total); Place(total, 78, 32, 112, 45);
		// Only a null note skips the extra line; an empty string still adds an empty label at top
		// 69, inside the amount label's 32 to 77 band.
		if (note != null)
		{
			var delta = new Label { Text = note, MouseFilter = MouseFilterEnum.Ignore };
			delta.AddThemeFontSizeOverride("font_size", 16); delta.AddThemeColorOverride("font_color", new Color("5b462e"));
			card.AddChild(delta); Place(delta, 78, 69, 112, 20);
		}
	}

	/// <summary>
	/// Appends one row to section: a 38 by 30 image followed by the value text, centred vertically
	/// against the image.
	/// </summary>
	internal static void BrowserStat(VBoxContainer section, string asset, string value, bool miniature = false)
	{
		var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 18);
		section.AddChild(row); row.AddChild(HelpImage(asset, 38, 30));
		var label = HelpLabel(value, 20); label.SizeFlagsVertical = SizeFlags.ShrinkCenter; row.AddChild(label);
	}

	static void AssertConsentUi(bool value, string message, ref int checks)
	{
		// Counted before the test, so the tally includes a check that fails.
		checks++;
		if (!value) throw new Exception("Consent UI: " + message);
	}

	/// <summary>
	/// Creates a centred, click-through label, adds it to panel and places it. The condensed option
	/// swaps in the Bebas Neue font.
	/// </summary>
	static Label AddCenteredLabel(string name, string text, float x, float y, float w, float h, Node panel, int size = 23, string color = "302418", bool condensed = false)
	{
		var label = new Label { Name = name, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
		label.AddThemeFontSizeOverride("font_size", size); label.AddThemeColorOverride("font_color", new Color(color));
		if (condensed) label.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
		// Size is set again after the text and wrap mode so the label keeps the w by h box passed
		// to Place.
		panel.AddChild(label); Place(label, x, y, w, h); label.Text = text; label.AutowrapMode = TextServer.AutowrapMode.WordSmart; label.Size = new Vector2(w, h);
		return label;
	}

	/// <summary>
	/// Same as AddCenteredLabel, with the panel first and every style argument required.
	/// </summary>
	static Label AddBriefingLabel(Node panel, string name, string text, float x, float y, float w, float h, int size, bool condensed, string color) => AddCenteredLabel(name, text, x, y, w, h, panel, size, color, condensed);

	static void AddFittedImage(Texture2D texture, float x, float y, float w, float h, Node panel)
	{
		// IgnoreSize lets the rect shrink below the texture's own size, and KeepAspectCentered
		// fits the image inside the box without distortion.
		var rect = new TextureRect{Texture=texture,ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore};
		panel.AddChild(rect); Place(rect,x,y,w,h);
	}

	internal static void AssertEndGame(bool value, string message)
	{
		if (!value) throw new Exception("End-game: " + message);
	}

	void OnAbandon()
	{
		// Does nothing if there is no game, the game has already ended, or any busy, presenting or
		// round-start flag is set.
		if (_game == null || _game.Outcome != GameOutcome.None || _busy || _presenting || _roundStartPending) return;
		// The outcome change is saved before Render, and EndDialogAcknowledged is cleared so the
		// end state counts as not yet acknowledged.
		Confirm("Abandon this settlement? Your current game will end. This cannot be undone.", () => Run(async () => { _game.Outcome = GameOutcome.Abandoned; _game.EndDialogAcknowledged = false; ClearSelection(); await Save(); Render(); }));
	}

	/// <summary>
	/// Same change as OnAbandon but with no guards and no prompt, so _game must already be
	/// non-null.
	/// </summary>
	void AbandonWithoutConfirmation() { Run(async () => { _game.Outcome = GameOutcome.Abandoned; _game.EndDialogAcknowledged = false; ClearSelection(); await Save(); Render(); }); }

	/// <summary>
	/// True if either building names the other as its upgrade: the target lists the source, or the
	/// source points at the target.
	/// </summary>
	internal static bool IsUpgradeLink(Building source, Building target) => target.UpgradeSources.Contains(source.Id) || source.UpgradesTo == target.Id;

	Label Summary(string text, int y, bool value = false)
	{
		var label = new Label { Text = text, ClipText = true, HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
		label.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf"));
		label.AddThemeFontSizeOverride("font_size", 25); label.AddThemeColorOverride("font_color", new Color("efdfbd"));
		// Value cells are right-aligned at x 190 with width 110, and caption cells are
		// left-aligned at x 50 with width 135. ClipText cuts off overflowing text.
		_menuStatisticsSummary.AddChild(label); Place(label, value ? 190 : 50, y, value ? 110 : 135, 40); return label;
	}

	internal static void AssertSmoke(bool condition, string message)
	{
		if (!condition) throw new Exception("Smoke test: " + message);
	}

	internal static void AssertAnimation(bool condition, string message) { if (!condition) throw new Exception("Animation smoke: " + message); }

	internal static void AssertFlowPresentation(bool condition, string message) { if (!condition) throw new Exception("Flow presentation: " + message); }

	/// <summary>
	/// Lazy, depth-first pre-order walk: each child comes before its own descendants, and the root
	/// itself is not included.
	/// </summary>
	internal static IEnumerable<Node> Descendants(Node node) => node.GetChildren().SelectMany(child => new[] { child }.Concat(Descendants(child)));

	internal static void AssertRoundStart(bool condition, string message) { if (!condition) throw new Exception("Round start: " + message); }

	internal static void AssertInteraction(bool condition, string message) { if (!condition) throw new Exception("Interaction: " + message); }

	internal static void AssertBrowser(bool value, string message) { if (!value) throw new Exception("Building browser: " + message); }

	/// <summary>
	/// Reads the buttons in the first child of Panel/List and strips "Choose_" from each name;
	/// Replace removes every occurrence, not just the prefix.
	/// </summary>
	List<string> BrowserIds() => _buildingBrowser.GetNode<ScrollContainer>("Panel/List").GetChild<VBoxContainer>(0).GetChildren().OfType<Button>().Select(b => b.Name.ToString().Replace("Choose_", "")).ToList();

	internal static void AssertStatistics(bool value, string message) { if (!value) throw new Exception("Statistics smoke: " + message); }

	internal static void AssertStatisticsUi(bool value, string message) { if (!value) throw new Exception("Statistics UI: " + message); }

	/// <summary>
	/// Maps each top-level file path in the app data directory to its full text. Subdirectories are
	/// not read.
	/// </summary>
	internal static Dictionary<string, string> Snapshot() => Directory.GetFiles(FileSystem.AppDataDirectory).ToDictionary(p => p, File.ReadAllText);

	/// <summary>
	/// Null when no header card has that name.
	/// </summary>
	Control? MetricTarget(string name) => _modernHeader.GetNodeOrNull<Control>(name);

	internal static void AssertTutorial(bool ok, string message) { if (!ok) throw new Exception("Tutorial: " + message); }

	async Task WaitUntilTutorial(Func<bool> ready, string message)
	{
		var start = DateTime.UtcNow;
		// The condition is checked before any wait, so an already-true condition costs only the
		// single frame at the end.
		while (!ready())
		{
			// The time limit is wall-clock, so 4000 ms is about 130 polls at 0.03 s each.
			if ((DateTime.UtcNow - start).TotalMilliseconds > 4000) throw new Exception("TUTORIAL_TIMEOUT: " + message);
			await ToSignal(GetTree().CreateTimer(0.03), SceneTreeTimer.SignalName.Timeout);
		}
		// One extra process frame lets deferred UI work run before the caller continues.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
	}

	async Task Finish(bool skip = false)
	{
		var previous = _tutorial;
		AssertTutorial(previous != null, "tutorial exists before dismissal");
		var button = skip ? previous!.SkipButton : previous!.ContinueButton;
		button.EmitSignal(BaseButton.SignalName.Pressed);
		// Pressing twice checks that a double click dismisses only once.
		button.EmitSignal(BaseButton.SignalName.Pressed);
		// Finishes when no transition is running and _tutorial is no longer the same overlay,
		// whether it was replaced or cleared.
		await WaitUntilTutorial(() => !_tutorialTransition && !ReferenceEquals(_tutorial, previous), "dismissal / double click");
	}

	async Task Start(bool enabled)
	{
		await ShowMenu();
		_settings.ShowTutorial = enabled;
		_settings.Save();
		var operation = Task.CompletedTask;
		// operation is reassigned inside Run, so the predicate below sees the NewGame task once it
		// starts.
		Run(async () => { operation = NewGame(); await operation; });
		bool welcome = false, briefing = false;
		await WaitUntilTutorial(() =>
		{
			// Each overlay's button is pressed only the first time that overlay appears during
			// polling.
			if (_welcomeOverlay != null && !welcome)
			{
				welcome = true;
				_welcomeOverlay.GetNode<Button>("Panel/Begin").EmitSignal(BaseButton.SignalName.Pressed);
			}
			if (_roundStartOverlay != null && !briefing)
			{
				briefing = true;
				_roundStartOverlay.GetNode<Button>("Panel/BeginRound").EmitSignal(BaseButton.SignalName.Pressed);
			}
			return operation.IsCompleted && !_busy;
		}, "new game introduction and round briefing");
		await operation;
		await MaybeShowTutorial();
		AssertTutorial(_game.Tutorial.Enabled == enabled, "setting copied into new game");
	}

	async Task Until(GamePhase phase)
	{
		_game.CurrentPhase = phase;
		// Entering Crisis restarts the reveal at stage 0 before the phase is prepared.
		if (phase == GamePhase.Crisis) _crisisRevealStage = 0;
		// The phase is prepared, then saved, rendered and checked for a tutorial, in that order.
		await PreparePhaseAsync();
		await Save();
		Render();
		await MaybeShowTutorial();
	}

	internal static void Check(bool value, string message) { if (!value) throw new Exception("UI refinements: " + message); }

	/// <summary>
	/// Like AddCenteredLabel but unnamed and without a font option. It is added to the parent
	/// before styling, and its size is reset to w by h after the text is set.
	/// </summary>
	internal static Label Text(Node parent, string value, float x, float y, float w, float h, int size = 22, string color = "302418")
	{
		var label = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
		parent.AddChild(label);
		label.AddThemeFontSizeOverride("font_size", size); label.AddThemeColorOverride("font_color", new Color(color));
		Place(label, x, y, w, h); label.Text = value; label.AutowrapMode = TextServer.AutowrapMode.WordSmart; label.Size = new Vector2(w, h);
		return label;
	}
}
