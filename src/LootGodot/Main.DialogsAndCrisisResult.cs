/*
 * Builds the modal confirmation and notice dialogs, checks the statistics-consent screen, and
 * draws the crisis result panel, all on the main Control. A standard dialog replaces any open one
 * and keeps its pending action in _confirmAction until Yes takes it. The consent check swaps in a
 * statistics client whose HTTP goes through a capturing handler. It resizes the window and sends
 * synthetic input, then restores its state in a finally block. The crisis result is built once as
 * fixed-position children. ApplyCrisisRevealState later fades those children in by stage, using
 * their vertical position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Services;
using LootGodot.Statistics;

namespace LootGodot;

public partial class Main : Control
{
    private void CloseConfirmation()
    {
        if (_confirmationOverlay is null) { return; }
        // The overlay is detached at once, because QueueFree only deletes it later. The field is
        // cleared so the next dialog starts fresh and a second call returns early.
        RemoveChild(_confirmationOverlay);
        _confirmationOverlay.QueueFree();
        _confirmationOverlay = null;
    }
    // The pending action is taken before closing, so it runs at most once even if Yes is pressed
    // again, and any dialog it opens is not closed with this one.
    private void ConfirmationYes() { var action = _confirmAction; _confirmAction = null; CloseConfirmation(); action?.Invoke(); }
    /// <summary>
    /// No only closes the overlay, so the stored action is dropped without running.
    /// </summary>
    private void ShowConfirmation(string message, Action action) =>
        ShowStandardDialog("CONFIRM", message, action, true);
    /// <summary>
    /// A null action means OK (ConfirmationYes) just closes the notice.
    /// </summary>
    private void ShowNotice(string message) =>
        ShowStandardDialog("NOTICE", message, null, false);

    private void ShowStandardDialog(string title, string message, Action? action, bool choice)
    {
        // Closing first keeps at most one overlay. A replaced dialog's action is overwritten and
        // never invoked.
        CloseConfirmation(); _confirmAction = action;
        Control overlay = new() { Name = "GameConfirmation", ZIndex = 600 };
        // Full-rect anchoring is applied after AddChild so the overlay and its dim layer span the
        // whole Main control and catch clicks meant for the UI behind it.
        AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _confirmationOverlay = overlay;
        var dim = new ColorRect { Color = new Color(0, 0, 0, .65f) };
        overlay.AddChild(dim); dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = new Control { Name = "Panel" }; overlay.AddChild(panel);
        // Reading the arguments as position then size, a 900 by 520 panel at 510, 280 leaves 510
        // on each side of a 1920-wide canvas and 280 above and below within 1080.
        Place(panel, 510, 280, 900, 520);
        AddDialogFrame(panel, 900, 520);
        Label heading = new() { Text = title, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        heading.AddThemeFontOverride("font", GD.Load<FontFile>(
            "res://Assets/Fonts/BebasNeue-Regular.ttf")); heading.AddThemeFontSizeOverride("font_size", 42);
        // At x 120 with width 660, the heading is centered in the 900-wide panel (120 + 660 +
        // 120).
        panel.AddChild(heading); Place(heading, 120, 0, 660, 96);
        Label label = new() { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", GD.Load<FontFile>(
            "res://Assets/Fonts/BebasNeue-Regular.ttf")); label.AddThemeFontSizeOverride("font_size", 32);
        label.AddThemeColorOverride("font_color", new Color("302418"));
        // The message box runs from y 130 to 358, which stays clear of the buttons placed at y
        // 382.
        panel.AddChild(label); Place(label, 100, 130, 700, 228);
        // Size is set again after the text and wrap mode change, so the label keeps its fixed 700
        // by 228 box instead of its content size.
        label.Text = message; label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.Size = new Vector2(700, 228);

        // The text argument names the button but is not displayed. The button shows only the sprite art.
        void AddButton(string text, string art, float x, Action click)
        {
            // Flat with no text, so only the sprite art shows. FocusMode All lets keyboard and
            // controller navigation reach the button.
            var button = new Button { Name=text, FocusMode=FocusModeEnum.All, Flat=true };
            // With Centered false, the sprite's top-left corner sits at the button origin, so the
            // art covers the button from its corner.
            var sprite = new Sprite2D { Texture = GD.Load<Texture2D>("res://Art/Menu/" + art), Centered=false };
            button.AddChild(sprite); button.Pressed += () => click(); panel.AddChild(button);
            Place(button, x, 382, 190, 70);
        }
        // The single OK button reuses the Yes art and handler, so a notice closes through the same
        // path as a confirmation.
        if (choice) { AddButton("Yes", "btn_yes.png", 200, ConfirmationYes); AddButton("No", "btn_no.png", 470, CloseConfirmation); }
        else AddButton("OK", "btn_yes.png", 335, ConfirmationYes);
    }

    /// <summary>
    /// Runs each UI assertion through AssertConsentUi with a shared counter and prints the total at
    /// the end. The finally block stops the test client, awaits its completion, clears
    /// _onlineStatistics and closes the overlay on any exit path.
    /// </summary>
    private async Task ConsentUiSmokeTest()
    {
        int checks = 0;
        // The counter is passed by ref so every check adds to the same count printed on success.
        void Check(bool ok, string message) => AssertConsentUi(ok, message, ref checks);
        var capture = new StatisticsCaptureHandler();
        string queue = Path.Combine(FileSystem.AppDataDirectory, "consent-queue.json");
        // Every request from this client goes through the capture handler, whose Count the later
        // checks read to see whether anything was sent.
        var client = new StatisticsClient(queue, (string)ProjectSettings.GetSetting("application/config/version"),
            "macos", false, new HttpClient(capture) { BaseAddress = StatisticsClient.Server });
        try
        {
            // The test client is installed only after confirming that real reporting is suppressed
            // and that no client or launch reporter already exists.
            Check(StatisticsSuppressed && _onlineStatistics is null && _launchReporter is null, "Real network reporting suppressed");
            Check(DisplayServer.GetName() != "headless", "Native UI check");
            // Clearing the stored choice makes the overlay open as undecided.
            _onlineStatistics = client; _settings.ShareGameplayStatistics = null; ShowStatisticsPrivacy();
            await PaintedAsync();
            // The controls are found by fixed node names, so renaming them where the overlay is
            // built makes these lookups fail.
            var panel = _statisticsPrivacyOverlay!.GetNode<Control>("Panel");
            var title = panel.GetNode<Label>("Title");
            var no = panel.GetNode<Button>("NoThanks");
            var yes = panel.GetNode<Button>("Share");
            var link = panel.GetNode<LinkButton>("PrivacyPolicy");
            foreach (var size in new[] { new Vector2I(1280, 720), new Vector2I(1920, 1080) })
            {
                // Contract sizes are logical windowed content sizes. A manual resizable window
                // still needs exact logical canvases, so exercise that path without pretending a
                // maximized desktop window has the same guarantee.
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                GetWindow().Size = size;
                await PaintedAsync();
                GD.Print($"Consent bounds: requested {size}, native {GetWindow().Size}, logical canvas {Size}.");
                // Both window sizes must leave the logical canvas at 1920x1080. Only the 1280x720
                // pass also demands an exact native window size.
                Check(Size == new Vector2(1920, 1080), "1920x1080 design canvas retained by existing stretch mode");
                if (size.X == 1280) Check(GetWindow().Size == size, "Exact native 720p window");
                var canvas = GetGlobalRect();
                Check(canvas.Encloses(panel.GetGlobalRect()), "Dialog fits canvas " + size);
                // Only direct Label and BaseButton children take part in the fit and overlap
                // checks. Decorative children are left out.
                var controls = panel.GetChildren(false).OfType<Control>().Where(c => c is Label or BaseButton).ToArray();
                foreach (var c in controls)
                {
                    Check(panel.GetGlobalRect().Encloses(c.GetGlobalRect()), $"Control fits panel: {c.Name} {c.GetGlobalRect()} panel={panel.GetGlobalRect()}");
                    if (c is Label label) Check(label.Size.Y >= label.GetMinimumSize().Y, "Text fits: " + label.Name);
                }
                // Every pair is tested once, so 5 controls give 10 checks. Passing false to
                // Intersects means edges that only touch do not count as overlap.
                for (int i = 0; i < controls.Length; i++) for (int j = i + 1; j < controls.Length; j++)
                        Check(!controls[i].GetGlobalRect().Intersects(controls[j].GetGlobalRect(), false), $"No text/control overlap: {controls[i].Name} {controls[i].GetGlobalRect()} / {controls[j].Name} {controls[j].GetGlobalRect()}");
                Check(title.Text == "HELP US GET BETTER" && title.GetThemeStylebox("focus") is StyleBoxEmpty, "Heading without border");
                // Focus starts on the title, so an accept press cannot choose either answer by
                // accident.
                Check(title.HasFocus() && !yes.HasFocus() && !no.HasFocus(), "Neutral initial focus");
                Check(yes.Size == no.Size && yes.FocusMode == no.FocusMode && !no.Disabled && !yes.Disabled, "Equally accessible choices");
                Check(yes.Text == "YES, I'LL HELP!" && no.Text == "NO THANKS", "Requested labels");
                // The tint check compares only the green channel of each button's normal
                // StyleBoxTexture modulate.
                Check(((StyleBoxTexture)yes.GetThemeStylebox("normal")).ModulateColor.G > ((StyleBoxTexture)no.GetThemeStylebox("normal")).ModulateColor.G, "Richer affirmative tint, neutral decline");
                Check(link.Uri == "https://www.studio.example/privacy" && link.MouseFilter != MouseFilterEnum.Ignore && link.FocusMode == FocusModeEnum.All, "Policy destination and interaction preserved");
                // Events are emitted straight onto the title's gui_input signal, so they reach its
                // handlers without going through the viewport.
                title.EmitSignal(Control.SignalName.GuiInput, new InputEventKey { Keycode = Key.Enter, Pressed = true });
                Check(!_settings.ShareGameplayStatistics.HasValue, "Enter does not auto-consent");
                title.EmitSignal(Control.SignalName.GuiInput, new InputEventJoypadButton { ButtonIndex = JoyButton.A, Pressed = true });
                Check(!_settings.ShareGameplayStatistics.HasValue, "Controller accept does not auto-consent");
                title.EmitSignal(Control.SignalName.GuiInput, new InputEventKey { Keycode = Key.Tab, Pressed = true });
                Check(no.HasFocus(), "Keyboard can select decline");
                // Focus goes back to the title after each navigation test, so the next window size
                // starts from the neutral state again.
                title.GrabFocus();
                title.EmitSignal(Control.SignalName.GuiInput, new InputEventJoypadButton { ButtonIndex = JoyButton.DpadRight, Pressed = true });
                Check(yes.HasFocus(), "Controller can select affirmative");
                title.GrabFocus();
            }
            // An empty installation id shows that no installation was created while the choice was
            // open.
            Check(capture.Count == 0 && client.InstallationId == Guid.Empty, "No optional HTTP or installation before consent");
            GetWindow().Size = new Vector2I(1280, 720); await PaintedAsync();
            // The screenshot is taken only when the --capture-consent user argument is given,
            // after one more drawn frame.
            if (OS.GetCmdlineUserArgs().Contains("--capture-consent"))
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using var image = GetViewport().GetTexture().GetImage();
                Check(image.GetSize() == new Vector2I(1280, 720), "720p screenshot dimensions");
                Check(image.SavePng(ProjectSettings.GlobalizePath("res://../_local/telemetry-consent-ui-v1/consent-720.png")) == Error.Ok, "One screenshot saved");
            }
            // Escape must close the overlay without recording a choice.
            title.EmitSignal(Control.SignalName.GuiInput, new InputEventKey { Keycode = Key.Escape, Pressed = true });
            Check(_statisticsPrivacyOverlay == null && _settings.ShareGameplayStatistics == null, "Dismissal leaves choice unset");
            // The shown flag is reset so the overlay can be opened again in the same session.
            _statisticsPrivacyShown = false; ShowStatisticsPrivacy();
            _statisticsPrivacyOverlay!.GetNode<Button>("Panel/NoThanks").EmitSignal(BaseButton.SignalName.Pressed);
            // Settings are reloaded from storage to prove the decline was saved, not just held in
            // memory.
            var settings = GameSettings.Load();
            Check(settings.ShareGameplayStatistics == false && _game == null && N<Control>("Menu").Visible, "Decline persists; menu/game unchanged");
            // The 80 ms wait gives any background send time to happen before checking that none
            // did.
            await Task.Delay(80); Check(capture.Count == 0 && client.InstallationId == Guid.Empty, "Decline sends no optional reports");
            _settings.ShareGameplayStatistics = null;
            _statisticsPrivacyShown = false; ShowStatisticsPrivacy();
            _statisticsPrivacyOverlay!.GetNode<Button>("Panel/Share").EmitSignal(BaseButton.SignalName.Pressed);
            // Polls up to 100 times at 20 ms, about two seconds, for the first captured request
            // after consent.
            for (int i = 0; i < 100 && capture.Count == 0; i++) await Task.Delay(20);
            Check(GameSettings.Load().ShareGameplayStatistics == true && capture.Count > 0, "Affirmative persists and enables existing client; HTTP intercepted");
            ShowSettings();
            var option = _settingsOverlay!.GetNode<CheckBox>("Panel/ShareGameplayStatistics");
            // Unchecking the box and closing settings must write false back to storage, as the
            // reload below confirms.
            Check(option.ButtonPressed, "Settings reflects consent"); option.ButtonPressed = false; CloseSettings();
            settings = GameSettings.Load(); Check(settings.ShareGameplayStatistics == false, "Settings can revoke consent");
            string launchKey = "game_statistics/launch_without_consent";
            Check((bool)ProjectSettings.GetSetting(launchKey), "Separate basic launch configuration unchanged");
            GD.Print($"PASS: {checks} focused consent UI checks at 720p/1080p; all HTTP intercepted. Human visual review: PENDING.");
        }
        finally { client.Stop(); await client.Completion; _onlineStatistics = null; CloseStatisticsPrivacy(); }
    }

    /// <summary>
    /// Stage 1 shows the phase art and description. Result children above y 109 appear at stage 2,
    /// and those at or below the divider appear at stage 3. For example, LeftValue at y 33 needs
    /// stage 2 and ResultTitle at y 133 needs stage 3. Once base effects are applied, stage 3 is
    /// forced. The help button keeps its own modulate.
    /// </summary>
    private void ApplyCrisisRevealState()
    {
        int stage = _game.CrisisProgress.BaseEffectsApplied ? 3 : _crisisRevealStage;
        N<TextureRect>("PhaseArt").Modulate = stage >= 1 ? Colors.White : Colors.Transparent;
        N<Label>("CrisisDescription").Modulate = stage >= 1 ? Colors.White : Colors.Transparent;
        var result = GetNode<Control>("Board/Center/PhasePanel/CrisisResult");
        foreach (var control in result.GetChildren(false).OfType<Control>())
            if (control.Name != "CrisisHelp")
                control.Modulate = stage >= (control.Position.Y >= 109 ? 3 : 2) ? Colors.White : Colors.Transparent;
        // OK becomes usable only at full reveal, and only while Next is enabled.
        N<Button>("CrisisOk").Disabled = stage < 3 || N<Button>("Next").Disabled;
    }

    /// <summary>
    /// Builds the result under the phase panel as CrisisResult, the name ApplyCrisisRevealState
    /// looks up. Y positions matter because the reveal uses y 109 as the line between stage 2 and
    /// stage 3 content.
    /// </summary>
    private void RenderCrisisResult(Crisis crisis, CrisisEffectPreview preview)
    {
        var result = new Control { Name = "CrisisResult", MouseFilter = MouseFilterEnum.Ignore};
        N<Panel>("PhasePanel").AddChild(result);
        Place(result, 412, 125, 470, 420);
        Label Text(string name, string text, float x, float y, float w, float h, int size = 23, string color = "302418", bool condensed = false) => AddCenteredLabel(name, text, x, y, w, h, result, size, color, condensed);
        void Image(Texture2D texture, float x, float y, float w, float h) => AddFittedImage(texture, x, y, w, h, result);
        var help = new Button { Name = "CrisisHelp" }; result.AddChild(help);
        // At y -116 the help button sits above the result area and is left out of the staged fade.
        Place(help, 430, -116, 70, 70); ConfigureHelpButton(help, "CrisisCards");
        // Effect-resolution crises show a warning header and no attack or storage comparison.
        if (crisis.IsEffectResolution)
        {
            var glyph = new CrisisGlyph { Warning = true }; result.AddChild(glyph); Place(glyph, 18, 8, 58, 58);
            Text("Type", "UNDEFENDABLE", 80, 0, 366, 60, 38, "923529", true);
            Text("ComparisonNote", "This effect cannot be prevented.", 0, 66, 470, 38, 20);
        }
        else
        {
            // Defense crises compare attack strength with the main player's Defense. Other crises
            // compare loot in hand with storage.
            if (crisis.RequiresDefense) { var glyph = new CrisisGlyph(); result.AddChild(glyph); Place(glyph, 10, 15, 62, 62); }
            else Image(Card.LoadImage("icon_loot.png"), 10, 15, 62, 62);
            Image(Card.LoadImage(crisis.RequiresDefense ? "icon_defense.png" : "icon_storage.png"), 266, 15, 62, 62);
            Text("LeftCaption", crisis.RequiresDefense ? "ATTACK" : "LOOT CARRIED", 77, 0, 136, 34, 25, "302418", true);
            Text("RightCaption", crisis.RequiresDefense ? "DEFENSE" : "STORAGE", 330, 0, 136, 34, 25, "302418", true);
            Text("LeftValue", (crisis.RequiresDefense ? crisis.AttackStrength : preview.HandCountBefore).ToString(),
                77, 33, 136, 64, 56, crisis.RequiresDefense ? "ae3025" : "302418", true);
            Text("RightValue", (crisis.RequiresDefense ? Player.Defense : preview.StorageBefore).ToString(),
                330, 33, 136, 64, 56, crisis.RequiresDefense ? "397329" : "302418", true);
            Text("Versus", "VS", 218, 23, 40, 48, 25, "302418", true);
        }
        // Everything placed from this divider down, at y 109 or more, is revealed only at stage 3.
        var divider = new DialogDivider(); result.AddChild(divider); Place(divider, 0, 109, 470, 12);
        bool averted = preview.WasAverted;
        // Priority order: averted, then a defense crisis, then a storage resolution (STORAGE
        // EXCEEDED when loot must be discarded, else LOOT PROTECTED), then the crisis name
        // upper-cased.
        string heading = averted ? "CRISIS AVERTED" : crisis.RequiresDefense ? "DEFENSE BREACHED" :
            crisis.IsStorageResolution ? preview.LootToDiscard > 0 ? "STORAGE EXCEEDED" : "LOOT PROTECTED" : crisis.Name.ToUpperInvariant();
        Text("ResultTitle", heading, 0, 133, 470, 47, 38, averted ? "397329" : "923529", true);
        // Losses are kept in the order loot, food, teams, building. A building always counts as 1.
        var losses = new List<(string File, int Amount)>();
        if (preview.LootToDiscard > 0) losses.Add(("icon_loot.png", preview.LootToDiscard));
        if (preview.FoodLost > 0) losses.Add(("icon_food.png", preview.FoodLost));
        if (preview.TeamsLost > 0) losses.Add(("icon_teams.png", preview.TeamsLost));
        if (preview.ChooseBuilding) losses.Add(("icon_building.png", 1));
        string outcome;
        if (averted) outcome = "All effects prevented.";
        else if (crisis.IsStorageResolution && losses.Count > 0) outcome = "Loot above your Storage capacity will be lost.";
        else if (losses.Count > 0)
            outcome = _game.CrisisProgress.BaseEffectsApplied ? "The crisis takes effect." :
                crisis.RequiresDefense ? "The attack will break through your defenses." :
                "These effects will apply when confirmed.";
        else
        {
            // With nothing lost, each note explains why a possible loss came to nothing. For
            // example, a food crisis and a team crisis give "No losses." then a new line with
            // "Food empty; No Teams to lose."
            var notes = new List<string>();
            if (crisis.FoodLoss > 0) notes.Add("Food empty");
            // Loot counts as protected only when the hand fits within storage.
            if (crisis.HasLootCardLoss && preview.HandCountBefore <= preview.StorageBefore) notes.Add("Loot protected");
            if (crisis.TeamTokenLoss > 0) notes.Add("No Teams to lose");
            if (crisis.LoseBuilding) notes.Add("No building to lose");
            outcome = "No losses." + (notes.Count == 0 ? "" : "\n" + string.Join("; ", notes) + ".");
        }
        Text("Outcome", outcome, 8, 180, 454, 65, 21);
        if (averted) Image(NordicSkin.Symbol("check"), 200, 275, 70, 70);
        else
        {
            if (crisis.HasLootCardLoss)
            {
                // With 7 loot in hand and storage 5, five cards are counted as protected. The line
                // moves down to y 367 when the loss row is shown, and otherwise takes its place at
                // 267 with double height.
                int considered = Math.Min(preview.HandCountBefore, preview.StorageBefore);
                Text("StorageEffect", $"Storage {preview.StorageBefore}: {considered} of {preview.HandCountBefore} loot protected · {preview.LootToDiscard} lost",
                    0, losses.Count > 0 ? 367 : 267, 470, losses.Count > 0 ? 32 : 64, 18, preview.LootToDiscard > 0 ? "302418" : "397329");
            }
            if (losses.Count > 0)
            {
                divider = new DialogDivider(); result.AddChild(divider); Place(divider, 0, 252, 470, 12);
                Text("LossesTitle", _game.CrisisProgress.BaseEffectsApplied ? "LOSSES" : "EXPECTED LOSSES", 0, 267, 470, 32, 25, "302418", true);
                var row = new HBoxContainer { Name = "Losses", Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
                // Four loss icons get 8 spacing instead of 24 so the row fits the 470 width.
                row.AddThemeConstantOverride("separation", losses.Count == 4 ? 8 : 24); result.AddChild(row); Place(row, 0, 308, 470, 54);
                foreach (var loss in losses)
                {
                    var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; box.AddThemeConstantOverride("separation", 7);
                    // Each box stores its amount and icon file as metadata on the node.
                    box.SetMeta("amount", loss.Amount); box.SetMeta("resource", loss.File); row.AddChild(box);
                    box.AddChild(HelpImage(loss.File, 46, 54));
                    var label = new Label { Text = "−" + loss.Amount, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
                    label.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
                    label.AddThemeFontSizeOverride("font_size", 43); label.AddThemeColorOverride("font_color", new Color("ae3025")); box.AddChild(label);
                }
                // The building instruction moves down to y 402 when the storage line occupies y
                // 367.
                if (preview.LootToDiscard > 0) Text("NextInstruction", $"{(_game.CrisisProgress.BaseEffectsApplied?"Select":"Choose")} {preview.LootToDiscard} loot cards to discard.", 0, 402, 470, 25, 19);
                else if (preview.ChooseBuilding) Text("NextInstruction", "Choose a building to raze next.", 0, crisis.HasLootCardLoss ? 402 : 380, 470, 25, 19);
            }
        }
    }
    /// <summary>
    /// Waits until the next frame has been drawn, so layout read afterwards is what is on screen.
    /// </summary>
    private async Task PaintedAsync()
    {
        // Waiting for a processed frame and then a finished draw means layout and screenshots read
        // afterwards match the screen.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
    }
    /// <summary>
    /// The main player's state is looked up again on every access.
    /// </summary>
    private PlayerState Player => _game.GetPlayerState(_game.MainPlayerId);
    /// <summary>
    /// The % prefix makes GetNode find a scene-unique node by name, wherever it sits in the scene.
    /// </summary>
    private T N<T>(string name) where T : Node => GetNode<T>("%" + name);
}
