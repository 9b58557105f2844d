/*
 * Nested helper classes of Main keep state for closures used by smoke and animation checks and by
 * two modal dialogs. SmokeTestDriver presses a button, then pumps frames until Main stops being
 * busy, dealing with the welcome and round-start overlays that can open during the action. The
 * check classes get their fields set by a caller and are then polled, usually once per frame.
 * Their result flags (visible, stable, staged, replayed) are combined with &= or |=, so a single
 * deciding frame fixes the outcome. AboutDialog and StatisticsPrivacyDialog build panel content
 * and route keyboard and controller input for their overlays.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using loot.Models;

namespace LootGodot;

public partial class Main : Control
{
    private sealed partial class SmokeTestDriver
    {
        public Main main = default!;
        internal async Task SaveScreenshot(string name)
        {
            // Waits 16 process frames so layout and tweens settle before capture. The wait happens
            // in headless runs too, but nothing is saved there because no image is rendered.
            for (var frame = 0; frame < 16; frame++)
                await main.ToSignal(main.GetTree(), SceneTree.SignalName.ProcessFrame);
            if (DisplayServer.GetName() == "headless") return;
            // FramePostDraw makes sure the viewport texture holds a fully drawn frame before it is
            // read back.
            await main.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var directory = ProjectSettings.GlobalizePath("res://../_local/godot-verification/");
            System.IO.Directory.CreateDirectory(directory);
            main.GetViewport().GetTexture().GetImage().SavePng(directory + name + ".png");
        }

        internal async Task PressAndComplete(Button button)
        {
            // EmitSignal fires Pressed even on a disabled button, so the enabled state has to be
            // asserted before emitting.
            Main.AssertSmoke(!button.Disabled, "click target is enabled");
            button.EmitSignal(BaseButton.SignalName.Pressed);
            // These flags make each overlay get handled once per press, even if it stays open
            // across many frames of the loop.
            var welcomed = false;
            var briefed = false;
            // The 30000-frame cap ends a stuck action so the final assertion fails instead of the
            // test hanging.
            for (var frames = 0; main._busy && frames < 30000; frames++)
            {
                if (main._welcomeOverlay != null && !welcomed)
                {
                    welcomed = true;
                    Main.AssertSmoke(main._introducing && !main.N<Control>("PhasePanel").Visible && !main._phaseTrack.MarkerVisible, "welcome shows board before Trade and marker");
                    Main.AssertSmoke(main._displayStorage == 0 && main._displayFood == 0 && main._displayAvailableTeams == 0 && main._introducedSlots.Count == 0, "welcome starts before buildings and supplies");
                    Main.AssertSmoke(main.Player.LootCards.Count == GameConstants.STARTING_LOOT_CARDS && main._hiddenDraws.Count == GameConstants.STARTING_LOOT_CARDS, "four starting cards wait for the introduction");
                    await SaveScreenshot("welcome");
                    var begin = main._welcomeOverlay.GetNode<Button>("Panel/Begin");
                    begin.EmitSignal(BaseButton.SignalName.Pressed);
                    // Begin is emitted twice in a row, so the overlay's press handler must
                    // tolerate a repeated press.
                    begin.EmitSignal(BaseButton.SignalName.Pressed);
                }
                if (main._roundStartOverlay != null && !briefed)
                {
                    briefed = true;
                    await main.AcceptRoundBriefingForTest(null);
                }
                await main.ToSignal(main.GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            // If the action ends in Upkeep with a confirmation open, Yes is pressed through this
            // same routine, so its busy wait and assertions apply as well.
            if (main._game?.CurrentPhase == GamePhase.Upkeep && main._confirmationOverlay != null)
                await PressAndComplete(main._confirmationOverlay.GetNode<Button>("Panel/Yes"));
            Main.AssertSmoke(!main._busy, "UI action completes");
        }
    }
    /// <summary>
    /// Captures a building so IsSame can serve as a predicate; matching uses Id, not reference
    /// equality.
    /// </summary>
    private sealed class BuildingMatch
    {
        public loot.Models.Building building = default!;
        internal bool IsSame(loot.Models.Building owned) { return owned.Id == building.Id; }
    }
    private sealed class MetaNodeSearch
    {
        public List<Godot.Node> nodes = default!;
        public string key = default!;
        /// <summary>
        /// Pre-order, depth-first walk: a node is added before its descendants. nodes must be
        /// assigned before the call.
        /// </summary>
        internal void Collect(Godot.Node node) { nodes.Add(node); foreach (var child in node.GetChildren()) Collect(child); }
        internal bool HasKey(Godot.Node node) { return node.HasMeta(key); }
    }
    private sealed class SequenceCheck
    {
        public Main main = default!;
        public List<loot.Models.LootCard> extra = default!;
        public Godot.Node host = default!;
        public loot.Models.Building upgrade = default!;
        public ulong? holdStart;
        public ulong holdEnd;
        internal async Task PresentExtraCards()
        {
            var phase = main._game.CurrentPhase;
            // Next is pressed during a running sequence, and the phase read just before it must
            // stay unchanged.
            main.N<Button>("Next").EmitSignal(BaseButton.SignalName.Pressed);
            Main.AssertAnimation(main._game.CurrentPhase == phase, "phase clicks are ignored during a sequence");
            // A throwaway prop checks that the requested 120x160 size wins over the texture's own
            // minimum. It is freed right after the check.
            var sample = main.Prop("lootcard_back.png", new Vector2(100, 100), new Vector2(120, 160));
            var size = sample.Size;
            Main.AssertAnimation(size.IsEqualApprox(new Vector2(120, 160)), "temporary cards use board size rather than source texture minimum");
            sample.QueueFree();
            await main.DrawPresentation(extra);
        }
        internal async Task PauseDetached()
        {
            // The pause starts before main is detached from host and is awaited afterward, so it
            // has to finish while main is outside the tree.
            var pause = main.Pause(0.5);
            host.RemoveChild(main);
            await pause;
        }
        internal void TrackUpgradeHold()
        {
            // Only counts frames in Construction once the upgrade is built and the displayed team
            // count has caught up with the player's real count.
            if (main._game.CurrentPhase != GamePhase.Construction||!upgrade.IsConstructed||main._displayAvailableTeams!=main.Player.AvailableTeamTokens)return;
            var settlement=main.N<GridContainer>("Settlement");
            // Reads the slot at SettlementSlotIndex, ignoring internal children. .Value throws if
            // the index is null.
            if(!settlement.GetChild<Control>(upgrade.SettlementSlotIndex.Value,false).Scale.IsEqualApprox(Vector2.One))return;
            // holdStart is set on the first qualifying frame only, while holdEnd moves forward
            // every time. With a first hit at 1000 ms and a last at 1600 ms, the span is 600 ms.
            holdStart ??= Time.GetTicksMsec();
            holdEnd=Time.GetTicksMsec();
        }
        internal bool IsOwnProduction(loot.Models.ResourcePhaseUpdateItem r) { return r.PlayerId == main.Player.Player.Id; }
    }
    private sealed class ProductionCheck
    {
        public Main main = default!;
        public List<Godot.Control> rows = default!;
        public HashSet<int> seen = default!;
        public ScrollContainer scroll = default!;
        public string rowFailure = default!;
        public bool visible;
        public List<loot.Models.ResourcePhaseUpdateItem> production = default!;
        public float peak;
        public bool stable;
        public Godot.Control upkeep = default!;
        public Dictionary<Label,string> upkeepText = default!;
        public Dictionary<Godot.Control,Color> teamVisuals = default!;
        /// <summary>
        /// For i = 0 this yields "Producer 1", owned by the local player, gaining one food.
        /// </summary>
        internal ResourcePhaseUpdateItem CreateProducer(int i) { return new ResourcePhaseUpdateItem { PlayerId = main.Player.Player.Id, BuildingName = "Producer " + (i + 1), BuildingImageSource = "building_farmplot.png", ResourceGains = new() { new() { ResourceIconSource = "icon_food.png", Quantity = 1 } } }; }
        /// <summary>
        /// Only rows whose "presenting" meta is true are checked. A row must lie inside the scroll
        /// viewport with 1 pixel of slack while the phase panel shows. Just the first failure's
        /// details are kept, and visible is AND-ed so it stays false after any miss.
        /// </summary>
        internal void CheckPresentingRows() { foreach (var r in rows.Where(r => r.HasMeta("presenting")&&r.GetMeta("presenting").AsBool())) { seen.Add(r.GetIndex()); var ok = main.N<Control>("PhasePanel").Visible && r.GlobalPosition.Y >= scroll.GlobalPosition.Y - 1 && r.GlobalPosition.Y + r.Size.Y <= scroll.GlobalPosition.Y + scroll.Size.Y + 1; if (!ok && rowFailure.Length == 0) rowFailure = $"row={r.GetIndex()} y={r.GlobalPosition.Y} h={r.Size.Y}, viewportY={scroll.GlobalPosition.Y} h={scroll.Size.Y}, scroll={scroll.ScrollVertical}, panel={main.N<Control>("PhasePanel").Visible}"; visible &= ok; } }
        /// <summary>
        /// Production is presented with an empty loot card list.
        /// </summary>
        internal Task Present() { return main.PresentProduction(production, new List<loot.Models.LootCard>()); }
        /// <summary>
        /// Keeps the highest marker lift seen across all polls.
        /// </summary>
        internal void TrackMarkerLift() { peak = Math.Max(peak, main._phaseTrack.MarkerLift); }
        internal void CheckUpkeepStable()
        {
            var previous = stable;
            // Because previous is AND-ed in, one unstable frame keeps stable false. Children must
            // be nearly opaque (alpha above 0.99), and label texts and team modulates must still
            // equal their recorded snapshots.
            stable = previous & (main.N<Control>("PhasePanel").Visible && upkeep.IsVisibleInTree() && upkeep.GetChildren().OfType<Control>().All(c => c.Modulate.A>.99f) && upkeepText.All(item => item.Key.Text == item.Value) && teamVisuals.All(item => item.Key.Modulate == item.Value));
        }
    }
    private sealed class OutcomeWatch
    {
        public Label outcome = default!;
        public bool replayed;
        public string displayed = default!;
        /// <summary>
        /// Skips the check once the label is freed. |= makes replayed stay true after the text
        /// differs from the displayed value even once.
        /// </summary>
        internal void Check() { if (GodotObject.IsInstanceValid(outcome)) replayed |= outcome.Text != displayed; }
    }
    private sealed class CrisisRevealCheck
    {
        public HashSet<int> revealedStages = default!;
        public bool staged;
        public Main main = default!;
        internal void Check()
        {
            // Checks only during Crisis, before base effects are applied, and only while the
            // result panel exists.
            if (main._game.CurrentPhase != GamePhase.Crisis || main._game.CrisisProgress.BaseEffectsApplied) return;
            var result = main.GetNodeOrNull<Control>("Board/Center/PhasePanel/CrisisResult"); if (result == null) return;
            revealedStages.Add(main._crisisRevealStage);
            // The title must be fully opaque from stage 3 onward and fully transparent before it.
            // At stage 2, for example, it needs alpha 0 and a disabled OK button.
            staged &= result.GetNode<Label>("ResultTitle").Modulate.A == (main._crisisRevealStage >= 3 ? 1 : 0);
            if (main._crisisRevealStage < 3) staged &= main.N<Button>("CrisisOk").Disabled;
            // At stage 1, a missing LeftValue passes just like one with alpha 0.
            if (main._crisisRevealStage == 1) staged &= result.GetNodeOrNull<Label>("LeftValue")?.Modulate.A is null or 0;
        }
    }
    private sealed class AboutDialog
    {
        public Control panel = default!;
        public List<Godot.Control> focus = default!;
        public Main main = default!;
        public Godot.Control overlay = default!; public Godot.Control previousFocus = default!; public Godot.Button opener = default!;
        public Control.GuiInputEventHandler inputHandler = default!;
        /// <summary>
        /// Labels share a fixed column at x 110 and 680 wide, with only y and height varying.
        /// </summary>
        internal void AddText(string text, float y, float height, int size = 24) { var child = HelpLabel(text, size); panel.AddChild(child); Place(child, 110, y, 680, height); }
        /// <summary>
        /// The same color is applied to every font state so the link doesn't change hue on hover or
        /// focus. The link is added to the focus list.
        /// </summary>
        internal void AddLink(string name, string text, string url, float y) { var link = new LinkButton { Name = name, Text = text, Uri = url, TooltipText = url }; link.AddThemeFontSizeOverride("font_size", 24); foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" }) link.AddThemeColorOverride(color, new("5b351b")); link.AddThemeStyleboxOverride("focus", StatisticsOverview.StatisticsButtonFocus()); panel.AddChild(link); Place(link, 110, y, 680, 42); focus.Add(link); }
        /// <summary>
        /// Does nothing unless this overlay is still the current one, so stale or repeated closes
        /// are harmless. Focus goes back to the earlier control if it is still valid and visible,
        /// and to the opener otherwise.
        /// </summary>
        internal void Close() { if (main._aboutOverlay != overlay) return; main.RemoveChild(overlay); overlay.QueueFree(); main._aboutOverlay = null; if (GodotObject.IsInstanceValid(previousFocus) && previousFocus.IsVisibleInTree()) previousFocus.GrabFocus(); else opener.GrabFocus(); }
        /// <summary>
        /// Reacts only to the first press of Escape, not key repeats, and consumes the event.
        /// </summary>
        internal void OnInput(Godot.InputEvent input) { if (input is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape) { main.GetViewport().SetInputAsHandled(); Close(); } }
    }
    private sealed class StatisticsPrivacyDialog
    {
        public Control panel = default!;
        public Main main = default!;
        public Label title = default!; public Button no = default!, yes = default!;
        internal void AddLabel(string name, string text, int fontSize, float y, float height) { var l = HelpLabel("", fontSize); l.Name = name; panel.AddChild(l); Place(l, 110, y, 900, height); l.Text = text; }
        /// <summary>
        /// Each state's stylebox scales the tint by a factor. For the enabled hover state that
        /// gives 1.1×1.12 ≈ 1.23, 1.24×1.12 ≈ 1.39, 1.02×1.12 ≈ 1.14. Pressing records the choice
        /// and then closes the dialog.
        /// </summary>
        internal Button AddChoice(string name, string text, float x, bool enabled) { var b = new Button { Name = name, Text = text }; panel.AddChild(b); Place(b, x, 578, 390, 72); b.AddThemeFontSizeOverride("font_size", 31); foreach (var state in new[] { "normal", "hover", "pressed", "disabled" }) { var tex = NordicSkin.Button(); var tint = enabled ? new Color(1.1f, 1.24f, 1.02f) : new Color(.78f, .78f, .75f); float mul; switch(state){case "hover":mul=1.12f;break;case "pressed":mul=.85f;break;case "disabled":mul=.65f;break;default:mul=1;break;} tex.ModulateColor = new(tint.R * mul, tint.G * mul, tint.B * mul); b.AddThemeStyleboxOverride(state, tex); } b.AddThemeStyleboxOverride("focus",StatisticsOverview.StatisticsButtonFocus()); b.Pressed += () => { main.SetStatisticsChoice(enabled); main.CloseStatisticsPrivacy(); }; return b; }
        internal void OnInput(Godot.InputEvent input)
        {
            if (input is InputEventJoypadButton or InputEventJoypadMotion)
            {
                // Keep Godot's normal Button activation for the controller's A button.
                // The secondary button leaves without recording a consent choice.
                if (input.IsActionPressed("ui_cancel")) { main.GetViewport().SetInputAsHandled(); main.CloseStatisticsPrivacy(); return; }
                // When the title holds focus, a direction picks a button. Any other controller
                // input is still consumed while the title is focused.
                if (title.HasFocus())
                {
                    if (input.IsActionPressed("ui_left") || input.IsActionPressed("ui_down")) no.GrabFocus();
                    else if (input.IsActionPressed("ui_right") || input.IsActionPressed("ui_up")) yes.GrabFocus();
                    main.GetViewport().SetInputAsHandled();
                }
                return;
            }
            // Other keyboard handling sees only fresh key presses; releases and repeats pass
            // through.
            if (input is not InputEventKey key || !key.Pressed || key.Echo) return;
            if (key.Keycode == Key.Escape) { main.GetViewport().SetInputAsHandled(); main.CloseStatisticsPrivacy(); return; }
            if (title.HasFocus())
            {
                if (key.Keycode is Key.Tab or Key.Left or Key.Up or Key.Right or Key.Down)
                {
                    // Shift+Tab, Up and Right go to yes; Tab, Left and Down go to no.
                    if (key.ShiftPressed||key.Keycode is Key.Up or Key.Right) yes.GrabFocus(); else no.GrabFocus();
                }
                // Every fresh key press is swallowed while the title has focus, not just the
                // navigation keys.
                main.GetViewport().SetInputAsHandled();
            }
        }
    }
}
