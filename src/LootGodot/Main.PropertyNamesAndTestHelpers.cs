/*
 * Test support for the Main control: StringName keys for its members, plus async helpers that
 * drive the UI from scripted checks. The helpers yield on SceneTree ProcessFrame or
 * RenderingServer FramePostDraw signals, so they must be awaited from code running on the scene
 * tree, and each hands control back to the engine between frames. The screenshot helpers write
 * PNGs into folders one level above the project root, but only when the display server is not
 * headless. PressAndWait and ClickControl trigger buttons in two different ways, and the tutorial
 * helpers poll a condition until it holds or a limit is reached.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;
using loot.Models;

namespace LootGodot
{
	public partial class Main : Control
	{
		public new partial class PropertyName : Control.PropertyName
		{
			/// <summary>
			/// Each key wraps a member name as a StringName once, when the class is loaded, so
			/// name-based lookups of these members reuse one instance instead of converting a
			/// string each time.
			/// </summary>
			public static readonly StringName PresentationAlive = (StringName)"PresentationAlive";
			public static readonly StringName NeedsRoundBriefing = (StringName)"NeedsRoundBriefing";
			public static readonly StringName TutorialBlocksActions = (StringName)"TutorialBlocksActions";
			public static readonly StringName _aboutOverlay = (StringName)"_aboutOverlay";
			public static readonly StringName _animationLayer = (StringName)"_animationLayer";
			public static readonly StringName _presenting = (StringName)"_presenting";
			public static readonly StringName _resourcePresentationActive = (StringName)"_resourcePresentationActive";
			public static readonly StringName _skipResourcesRequested = (StringName)"_skipResourcesRequested";
			public static readonly StringName _advanceAfterResources = (StringName)"_advanceAfterResources";
			public static readonly StringName _animationCapture = (StringName)"_animationCapture";
			public static readonly StringName _betaBlocked = (StringName)"_betaBlocked";
			public static readonly StringName _modernHeader = (StringName)"_modernHeader";
			public static readonly StringName _phaseTrack = (StringName)"_phaseTrack";
			public static readonly StringName _buildingBrowser = (StringName)"_buildingBrowser";
			public static readonly StringName _browserBuilding = (StringName)"_browserBuilding";
			public static readonly StringName _browserScroll = (StringName)"_browserScroll";
			public static readonly StringName _browserReadyOnly = (StringName)"_browserReadyOnly";
			public static readonly StringName _confirmationOverlay = (StringName)"_confirmationOverlay";
			public static readonly StringName _crisisRevealStage = (StringName)"_crisisRevealStage";
			public static readonly StringName _cardScene = (StringName)"_cardScene";
			public static readonly StringName _busy = (StringName)"_busy";
			public static readonly StringName _hasOngoingSavedGame = (StringName)"_hasOngoingSavedGame";
			public static readonly StringName _message = (StringName)"_message";
			public static readonly StringName _buildingsSignature = (StringName)"_buildingsSignature";
			public static readonly StringName _lootSignature = (StringName)"_lootSignature";
			public static readonly StringName _handAuto = (StringName)"_handAuto";
			public static readonly StringName _handLeave = (StringName)"_handLeave";
			public static readonly StringName _crisisLootNeeded = (StringName)"_crisisLootNeeded";
			public static readonly StringName _pointerInsideWindow = (StringName)"_pointerInsideWindow";
			public static readonly StringName _endOverlay = (StringName)"_endOverlay";
			public static readonly StringName _abandonButton = (StringName)"_abandonButton";
			public static readonly StringName _helpOverlay = (StringName)"_helpOverlay";
			public static readonly StringName _helpTopic = (StringName)"_helpTopic";
			public static readonly StringName _introducing = (StringName)"_introducing";
			public static readonly StringName _introDealing = (StringName)"_introDealing";
			public static readonly StringName _introMarker = (StringName)"_introMarker";
			public static readonly StringName _welcomeOverlay = (StringName)"_welcomeOverlay";
			public static readonly StringName _menuStatisticsSummary = (StringName)"_menuStatisticsSummary";
			public static readonly StringName _menuGames = (StringName)"_menuGames";
			public static readonly StringName _menuVictories = (StringName)"_menuVictories";
			public static readonly StringName _menuWinRate = (StringName)"_menuWinRate";
			public static readonly StringName _onlineIdentitySaving = (StringName)"_onlineIdentitySaving";
			public static readonly StringName _onlineWasActive = (StringName)"_onlineWasActive";
			public static readonly StringName _statisticsQuitting = (StringName)"_statisticsQuitting";
			public static readonly StringName _roundStartOverlay = (StringName)"_roundStartOverlay";
			public static readonly StringName _roundStartPending = (StringName)"_roundStartPending";
			public static readonly StringName _settingsOverlay = (StringName)"_settingsOverlay";
			public static readonly StringName _statisticsCheckpoint = (StringName)"_statisticsCheckpoint";
			public static readonly StringName _statisticsPrivacyOverlay = (StringName)"_statisticsPrivacyOverlay";
			public static readonly StringName _statisticsPrivacyShown = (StringName)"_statisticsPrivacyShown";
			public static readonly StringName _statisticsView = (StringName)"_statisticsView";
			public static readonly StringName _statisticsButton = (StringName)"_statisticsButton";
			public static readonly StringName _statisticsReturnFocus = (StringName)"_statisticsReturnFocus";
			public static readonly StringName _tutorial = (StringName)"_tutorial";
			public static readonly StringName _tutorialTransition = (StringName)"_tutorialTransition";
			public static readonly StringName _victoryOverlay = (StringName)"_victoryOverlay";
		}
		/// <summary>
		/// Declares no signal names of its own, so Main exposes only those inherited from
		/// Control.SignalName.
		/// </summary>
		public new class SignalName : Control.SignalName
		{
		}
		private async Task SaveBrowserScreenshot(string name)
		{
			// Frame is awaited before the display check, so even a headless run yields to the
			// engine at least once.
			await Frame();
			if (DisplayServer.GetName() != "headless")
			{
				// Waiting for FramePostDraw means the viewport texture holds a fully drawn frame
				// when it is read. In headless mode nothing is saved, and the method returns once
				// Frame completes.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				Directory.CreateDirectory(ProjectSettings.GlobalizePath("res://../_local/loot-building-browser/"));
				GetViewport().GetTexture().GetImage().SavePng(ProjectSettings.GlobalizePath("res://../_local/loot-building-browser/") + name + ".png");
			}
		}

		private async Task WaitEightFrames()
		{
			// Returns after eight ProcessFrame signals, because each await resumes on the next
			// process frame.
			for (int frame = 0; frame < 8; frame += 1)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}

		private async Task WaitTwelveFrames()
		{
			// Works like WaitEightFrames but waits twelve process frames.
			for (int frame = 0; frame < 12; frame += 1)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}

		private async Task SaveEndgameScreenshot(string name)
		{
			// Twelve process frames pass before the capture, which then waits for FramePostDraw in
			// the same way as SaveBrowserScreenshot.
			for (int frame = 0; frame < 12; frame += 1)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			if (DisplayServer.GetName() != "headless")
			{
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				GetViewport().GetTexture().GetImage().SavePng(ProjectSettings.GlobalizePath("res://../_local/endgame-fixes/") + name + ".png");
			}
		}

		/// <summary>
		/// Presses an enabled button and waits for the action it starts to clear _busy. The frame
		/// cap (30000) keeps a stuck action from hanging the check forever, and the final
		/// AssertEndGame reports that case.
		/// </summary>
		private async Task PressAndWait(Button button)
		{
			// Emitting Pressed directly does not check Disabled, so this assertion is what stops a
			// disabled button from being pressed here.
			AssertEndGame(!button.Disabled, "enabled button " + button.Name);
			button.EmitSignal(BaseButton.SignalName.Pressed);
			// If the action never sets _busy, or has already cleared it by this line, the loop
			// body never runs. At 60 frames per second, the 30000-frame cap is about 500 seconds.
			for (int frame = 0; _busy && frame < 30000; frame += 1)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			AssertEndGame(!_busy, "action completed");
		}

		private async Task SaveTutorialScreenshot(string name)
		{
			// Unlike the other capture helpers, this one waits for no process frames first, only
			// for the next FramePostDraw.
			if (DisplayServer.GetName() != "headless")
			{
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				GetViewport().GetTexture().GetImage().SavePng(ProjectSettings.GlobalizePath("res://../_local/tutorial-verification/") + name + ".png");
			}
		}

		private async Task ClickControl(Control control)
		{
			// The click targets the centre of the control's global rect, so it reaches whichever
			// control is topmost at that point, as a real click would.
			Vector2 position = control.GetGlobalRect().GetCenter();
			// A motion event first moves the pointer over the target, so hover state is set before
			// the press arrives.
			InputEventMouseMotion motion = new InputEventMouseMotion();
			motion.Position = position;
			motion.GlobalPosition = position;
			// Passing true marks the positions as already in the viewport's own coordinates, so
			// PushInput does not transform them again.
			GetViewport().PushInput(motion, true);
			InputEventMouseButton button = new InputEventMouseButton();
			button.Position = position;
			button.GlobalPosition = position;
			button.ButtonIndex = MouseButton.Left;
			button.Pressed = true;
			GetViewport().PushInput(button, true);
			// Press and release are one frame apart, so the press is handled on its own before the
			// release. A Button with the default action mode emits Pressed on the release.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			button = new InputEventMouseButton();
			button.Position = position;
			button.GlobalPosition = position;
			button.ButtonIndex = MouseButton.Left;
			button.Pressed = false;
			GetViewport().PushInput(button, true);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		private async Task VerifyTutorialStep(TutorialStep step)
		{
			// MaybeShowTutorial runs first so that the tutorial overlay can appear before the wait
			// starts polling for it.
			await MaybeShowTutorial();
			// WaitUntilTutorial waits until the condition holds, using the step name as the failure
			// message. AssertTutorial then asserts the same condition once it has been reached.
			await WaitUntilTutorial(() => _tutorial != null && _tutorialStep == step && !_tutorial.ContinueButton.Disabled, step.ToString());
			AssertTutorial(_tutorial != null && _tutorialStep == step && !_tutorial.ContinueButton.Disabled, "step is interactive");
			// One more frame passes before the panel's rect is read. Only the left edge and the
			// bottom edge are checked against the canvas; the top and right edges are not.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			AssertTutorial(_tutorial.Panel.Position.X >= 0.0f && _tutorial.Panel.GetRect().End.Y <= Size.Y, "panel within canvas: " + step.ToString());
		}

		private async Task WaitForTutorial(Func<bool> ready, string message)
		{
			// The deadline is 45 seconds after the call: a call made at tick 1000 ms gets a
			// deadline of 46000, and the first failed check after tick 46000 throws. If ready is
			// already true, the method returns without waiting a frame.
			for (ulong deadline = Godot.Time.GetTicksMsec() + 45000UL; !ready(); )
			{
				if (Godot.Time.GetTicksMsec() > deadline)
				{
					throw new Exception("Tutorial timeout: " + message);
				}
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}

	}
}
