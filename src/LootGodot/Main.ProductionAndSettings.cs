/*
 * Builds and animates the end-of-production summary, adds a settings entry and dialog to the main
 * menu, and checks that an exported release build contains its resources. RenderResourceSummary
 * creates the ResourcesVisual node under PhasePanel. PresentProduction later finds that node and
 * its ProductionScroll and ProductionRows children by path, so it must run after the summary is
 * rendered and be given the same production list. The settings dialog lives in _settingsOverlay:
 * ShowSettings sets it, and CloseSettings frees it and clears it again. The release check throws
 * on the first failed condition and prints a pass line only when every check succeeds.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Godot;
using loot.Models;

namespace LootGodot;

public partial class Main : Control
{
    private void CheckReleaseResources()
    {
        if (OS.HasFeature("editor") || OS.IsDebugBuild()) throw new Exception("Release check requires an exported release executable.");
        string version = ProjectSettings.GetSetting("application/config/version", "").AsString();
        if (string.IsNullOrWhiteSpace(version)) throw new Exception("Release version is missing.");
        using var help = DirAccess.Open("res://Data/Help");
        // If the Help folder cannot be opened, help is null and files becomes empty, so the count
        // check below fails instead of throwing a null reference.
        var files = help?.GetFiles().Where(file => file.EndsWith(".json")).ToArray() ?? Array.Empty<string>();
        if (files.Length < 10) throw new Exception("Help articles are missing from the export.");
        foreach (var file in files)
        {
            // Each help file must parse as a JSON array of objects that each have a "kind"
            // property. Blocks whose kind is "image" also need a "text" path that Card.LoadImage
            // can resolve. A missing property makes GetProperty throw.
            using var document = JsonDocument.Parse(Godot.FileAccess.GetFileAsString($"res://Data/Help/{file}"));
            foreach (var block in document.RootElement.EnumerateArray())
                if (block.GetProperty("kind").GetString() == "image" && Card.LoadImage(block.GetProperty("text").GetString()!) is null) throw new Exception($"Help image missing in {file}");
        }
        // These image paths are resolved through Card.LoadImage, the same loader the help images
        // use, and a null result for any of them aborts the check.
        string[] costumeAssets = { "Nordic_Skins/Ancient_Egypt/welcome-settlement.png", "Nordic_Skins/Ancient_Egypt/abandoned-settlement.png", "Nordic_Skins/Ancient_Egypt/victory-settlement.png", "resources/loot_wood.png", "buildings/building_camp.png", "parent_icon/team_down.png", "Nordic_Skins/Ancient_Greece/Buildings/camp.png", "Nordic_Skins/Babylonia/Buildings/house.png", "Nordic_Skins/Ghana/Buildings/temple.png", "Nordic_Skins/Maya/Buildings/storehouse.png" };
        if (costumeAssets.Any(asset => Card.LoadImage(asset) is null)) throw new Exception("An account costume image is missing from the build.");
        foreach (var asset in costumeAssets) if (Card.LoadImage(asset) is null) throw new Exception($"Release image missing: {asset}");
        // The counts must match exactly, so a catalog with more buildings or crises than expected
        // fails as well.
        if (_catalog.GetAllBuildings().Count != 45 || _helpCrises.Count != 27) throw new Exception("Embedded release catalogs are incomplete.");
        if (GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf") is null || GD.Load<AudioStream>("res://Assets/Audio/tap.wav") is null) throw new Exception("Release font/audio missing.");
        // The menu label must be "v" followed by the project version, for example version 1.4
        // requires the text "v1.4".
        if (GetNode<Label>("Menu/MenuButtons/Version").Text != $"v{version}") throw new Exception("Menu version does not match release metadata.");
        GD.Print($"PASS: release resources, {files.Length} help articles, embedded catalogs and menu version {version} (no saves accessed).");
    }

    /// <summary>
    /// Only producers with at least one positive gain get a row, and rows are added in list order.
    /// PresentProduction relies on that order to pair each row with its entry.
    /// </summary>
    private void RenderResourceSummary(List<ResourcePhaseUpdateItem> production)
    {
        // Icons ignore the mouse so clicks and scrolling pass through to the containers
        // underneath.
        TextureRect Icon(string asset, int width, int height) => new() { Texture = Card.LoadImage(asset), CustomMinimumSize = new Vector2(width, height), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        PanelContainer Frame() { var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore }; var style = BrowserOutline(false); style.ContentMarginTop = style.ContentMarginBottom = 8f; panel.AddThemeStyleboxOverride("panel", style); return panel; }
        // Zero and negative quantities are skipped. Each pair stores its icon path and quantity as
        // node metadata alongside the visible label.
        void Gains(HBoxContainer row, IEnumerable<ResourcePhaseGainItem> gains)
        {
            foreach (var gain in gains.Where(g => g.Quantity > 0))
            {
                var pair = new HBoxContainer { CustomMinimumSize = new Vector2(108, 0) };
                pair.AddThemeConstantOverride("separation", 6);
                row.AddChild(pair);
                pair.AddChild(Icon(gain.ResourceIconSource, 42, 42));
                var quantity = HelpLabel("× " + gain.Quantity, 27);
                quantity.VerticalAlignment = VerticalAlignment.Center;
                pair.AddChild(quantity);
                pair.SetMeta("resource", gain.ResourceIconSource);
                pair.SetMeta("quantity", gain.Quantity);
            }
        }
        var visual = new Control { Name = "ResourcesVisual", MouseFilter = MouseFilterEnum.Ignore };
        GetNode<Control>("Board/Center/PhasePanel").AddChild(visual);
        visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var statement = HelpLabel("Your buildings have generated the following resources:", 23);
        statement.HorizontalAlignment = HorizontalAlignment.Center;
        visual.AddChild(statement);
        Place(statement, 85, 111, 780, 44);
        var scroll = new ScrollContainer { Name = "ProductionScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        visual.AddChild(scroll);
        Place(scroll, 85, 164, 780, 316);
        var rows = new VBoxContainer { Name = "ProductionRows", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(rows);
        foreach (var producer in production.Where(p => p.ResourceGains.Any(g => g.Quantity > 0)))
        {
            var row = Frame();
            row.CustomMinimumSize = new Vector2(0, 98);
            rows.AddChild(row);
            // The stored index refers to the unfiltered list, so it can skip numbers. For example,
            // if producer 1 gained nothing, the rows carry indexes 0 and 2.
            row.SetMeta("producer_index", production.IndexOf(producer));
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 18);
            row.AddChild(line);
            line.AddChild(Icon(producer.BuildingImageSource, 115, 82));
            var name = HelpLabel(producer.BuildingName, 27);
            name.CustomMinimumSize = new Vector2(200, 0);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
            line.AddChild(name);
            Gains(line, producer.ResourceGains);
        }
        // The placeholder is a plain label, not a PanelContainer, so PresentProduction's row
        // lookup does not count it.
        if (rows.GetChildCount() == 0) rows.AddChild(HelpLabel("No buildings produced resources this round.", 23));
        // Gains are summed per icon path across all producers, in the order each icon first
        // appears. For example, food 2 and food 3 from two buildings become a single food 5 entry.
        var totals = production.SelectMany(p => p.ResourceGains).Where(g => g.Quantity > 0).GroupBy(g => g.ResourceIconSource).Select(group => new ResourcePhaseGainItem { ResourceIconSource = group.Key, Quantity = group.Sum(g => g.Quantity) }).ToList();
        var total = Frame(); total.Name = "ProductionTotal"; visual.AddChild(total);
        Place(total, 85, 487, 780, 64);
        var summary = new HBoxContainer(); summary.AddThemeConstantOverride("separation", 18); total.AddChild(summary);
        var heading = ReferenceHeading("TOTAL RESOURCES", 25); heading.CustomMinimumSize = new Vector2(255, 0); heading.VerticalAlignment = VerticalAlignment.Center; summary.AddChild(heading);
        Gains(summary, totals);
        if (totals.Count == 0) summary.AddChild(HelpLabel("None", 23));
        var next = new Button { Name = "ConfirmResources", Text = "Ok", TooltipText = "Continue to Crisis" };
        visual.AddChild(next);
        // The Ok button advances the game through RequestNext.
        Place(next, 305, 559, 340, 48); next.Pressed += RequestNext;
    }

    private async Task PresentProduction(List<ResourcePhaseUpdateItem> production, List<LootCard> drawn)
    {
        var visual = GetNode<Control>("Board/Center/PhasePanel/ResourcesVisual");
        var scroll = visual.GetNode<ScrollContainer>("ProductionScroll");
        // Rows are the PanelContainer children, matched by position to entries, which use the same
        // positive-gain filter as the render.
        var rows = scroll.GetNode<VBoxContainer>("ProductionRows").GetChildren().OfType<PanelContainer>().ToList();
        var entries = production.Where(p => p.ResourceGains.Any(g => g.Quantity > 0)).ToList();
        // dealt counts how many of the drawn cards earlier rows have already presented.
        int dealt = 0; await Pause(.5);
        var originalFilter = scroll.MouseFilter;
        var scrollbar = scroll.GetVScrollBar();
        var originalBarFilter = scrollbar.MouseFilter;
        var originalFocus = scrollbar.FocusMode;
        // Mouse and focus input on the scroll area are disabled while it scrolls itself. The
        // finally block restores the saved values even if an animation throws.
        scroll.MouseFilter = MouseFilterEnum.Ignore;
        scrollbar.MouseFilter = MouseFilterEnum.Ignore;
        scrollbar.FocusMode = FocusModeEnum.None;
        try
        {
            for (int i = 0; i < entries.Count; i++)
            {
                var item = entries[i]; var row = rows[i];
                int start = scroll.ScrollVertical;
                // The target centres the row in the viewport, clamped between 0 and MaxValue minus
                // Page. For example, a row at Y 324 with height 98 in a 316-high scroll gives 324
                // − (316 − 98)/2 = 215.
                float target = Mathf.Clamp(row.Position.Y - (scroll.Size.Y - row.Size.Y) / 2f, 0f, (float)Math.Max(0, scroll.GetVScrollBar().MaxValue - scroll.GetVScrollBar().Page));
                await Motion(Tempo.Reaction, t => scroll.ScrollVertical = Mathf.RoundToInt(Mathf.Lerp(start, target, t)));
                // EnsureControlVisible covers rows that the clamped or rounded scroll position
                // leaves partly out of view.
                scroll.EnsureControlVisible(row); await Pause(Tempo.Reaction);
                row.SetMeta("presenting", true);
                // The stylebox is duplicated so the shared original stays unchanged and can be
                // restored once the row is done. The cast expects a StyleBoxFlat and throws on any
                // other type.
                var normal = row.GetThemeStylebox("panel"); var focus = (StyleBoxFlat)normal.Duplicate();
                focus.BorderColor = new Color("9b7b42"); focus.SetBorderWidthAll(2); focus.BgColor = new Color(.76f, .67f, .39f, .3f); focus.ShadowSize = 0; row.AddThemeStyleboxOverride("panel", focus);
                // Sin(t·π) rises from 0 to 1 and back to 0, so the warm tint peaks mid-animation
                // and ends at plain white.
                await Motion(Tempo.Reaction, t => row.Modulate = Colors.White.Lerp(new Color(1.08f, 1.04f, .91f), Mathf.Sin(t * Mathf.Pi)));
                await CaptureAnimation("production-row");
                // Every non-loot gain flies a token at the same time, food to the left header spot
                // and everything else to the right one. Loot gains are shown instead as drawn
                // cards.
                await Task.WhenAll(item.ResourceGains.Where(g => g.ResourceIconSource != "icon_loot.png").Select(async gain =>
                {
                    var token = Prop(gain.ResourceIconSource, OnLayer(row), new Vector2(54, 54));
                    var destination = gain.ResourceIconSource == "icon_food.png" ? new Vector2(980, 80) : new Vector2(1370, 80);
                    await Fly(token, destination, Tempo.Move);
                    token.QueueFree();
                    // Header counters grow only when they already hold a value, and a null counter
                    // stays null. The header redraws after each token lands.
                    if (gain.ResourceIconSource == "icon_food.png") _displayFood = _displayFood.HasValue ? _displayFood.Value + gain.Quantity : null;
                    if (gain.ResourceIconSource == "icon_teams.png") _displayAvailableTeams = _displayAvailableTeams.HasValue ? _displayAvailableTeams.Value + gain.Quantity : null;
                    RenderModernHeader();
                }));
                // Loot cards are consumed from drawn in order. For example, a first row with loot
                // 2 shows cards 0–1, and a next row with loot 1 shows card 2.
                int count = item.ResourceGains.Where(g => g.ResourceIconSource == "icon_loot.png").Sum(g => g.Quantity);
                await DrawPresentation(drawn.Skip(dealt).Take(count).ToList()); dealt += count;
                row.Modulate = Colors.White; row.AddThemeStyleboxOverride("panel", normal); row.SetMeta("presenting", false);
            }
        }
        finally
        {
            // The awaits may outlive these nodes, so restoration is skipped for any node that has
            // already been freed.
            if (GodotObject.IsInstanceValid(scroll)) scroll.MouseFilter = originalFilter;
            if (GodotObject.IsInstanceValid(scrollbar))
            {
                scrollbar.MouseFilter = originalBarFilter;
                scrollbar.FocusMode = originalFocus;
            }
        }
    }
    /// <summary>
    /// False when _game is null. Otherwise true only during the Caravan phase of an undecided game
    /// whose last briefing was for an earlier round.
    /// </summary>
    private bool NeedsRoundBriefing => _game is { Outcome: GameOutcome.None, CurrentPhase: GamePhase.Caravan } && _game.LastRoundBriefingRound < _game.Turn;

    private void RenderRoundStartState()
    {
        // Hides the board controls only while a round start is pending, and does nothing
        // otherwise.
        if (!_roundStartPending) return;
        foreach (var name in new[] { "PhasePanel", "Next", "BuildingsToggle", "Sidebar", "LootScroll" })
            N<Control>(name).Hide();
    }

    /// <summary>
    /// Loads the saved settings first, because the dialog reads them, and inserts the button at
    /// child index 4 of the menu column.
    /// </summary>
    private void SetupSettings()
    {
        _settings = GameSettings.Load();
        var menu = GetNode<VBoxContainer>("Menu/MenuButtons");
        var settings = new Button { Name = "Settings", Text = "SETTINGS", CustomMinimumSize = new Vector2(400, 64) };
        settings.AddThemeFontSizeOverride("font_size", 35);
        menu.AddChild(settings); menu.MoveChild(settings, 4);
        settings.Pressed += ShowSettings;
    }
    /// <summary>
    /// Removing the overlay from its parent takes it out of the tree at once instead of waiting for
    /// QueueFree. Clearing the field lets ShowSettings open a new one.
    /// </summary>
    private void CloseSettings()
    {
        if (_settingsOverlay is null) return;
        _settingsOverlay.GetParent()?.RemoveChild(_settingsOverlay);
        _settingsOverlay.QueueFree();
        _settingsOverlay = null;
    }
    private void ShowSettings()
    {
        // Blocks a second dialog and any opening while the game is busy.
        if (_busy || _settingsOverlay is not null) return;
        var overlay = new Control { Name = "SettingsDialog", ZIndex = 700 };
        AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _settingsOverlay = overlay;
        var shade = new ColorRect { Color = new Color(0, 0, 0, .65f) };
        overlay.AddChild(shade); shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = new Control { Name = "Panel" }; overlay.AddChild(panel);
        const float settingsWidth = 760f, settingsHeight = 700f;
        // Centres the fixed 760×700 panel using Main's current size.
        Place(panel, (Size.X - settingsWidth) / 2f, (Size.Y - settingsHeight) / 2f, settingsWidth, settingsHeight);
        AddDialogFrame(panel, settingsWidth, settingsHeight);
        var title = new Label { Text = "SETTINGS", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
        title.AddThemeFontSizeOverride("font_size", 43);
        panel.AddChild(title); Place(title, 100, 14, 560, 70);
        var tutorial = new CheckBox { Name = "ShowTutorial", Text = "Show tutorial", ButtonPressed = _settings.ShowTutorial };
        tutorial.AddThemeColorOverride("font_color", new Color("302418"));
        tutorial.AddThemeColorOverride("font_hover_color", new Color("302418"));
        panel.AddChild(tutorial); Place(tutorial, 110, 132, 540, 60);
        var helpText = HelpLabel("Guide the first round of your next new game.\nSkipping a guide keeps this enabled for next time.", 22);
        panel.AddChild(helpText); Place(helpText, 110, 212, 550, 84);
        // If saving fails, the old value is restored in both the settings and the checkbox.
        // SetPressedNoSignal prevents this handler from firing again, and the error is shown as a
        // notice.
        tutorial.Toggled += enabled =>
        {
            var old = _settings.ShowTutorial;
            try { _settings.ShowTutorial = enabled; _settings.Save(); }
            catch (Exception exception) { _settings.ShowTutorial = old; tutorial.SetPressedNoSignal(old); ShowNotice(exception.Message); }
        };
        // The statistics choice compares against true, so an unset choice appears unchecked.
        var statistics = new CheckBox { Name = "ShareGameplayStatistics", Text = "Share gameplay statistics", ButtonPressed = _settings.ShareGameplayStatistics == true };
        statistics.AddThemeColorOverride("font_color", new Color("302418"));
        statistics.AddThemeColorOverride("font_hover_color", new Color("302418"));
        panel.AddChild(statistics); Place(statistics, 110, 314, 550, 60);
        var statisticsHelp = HelpLabel("Optional playtime, rounds and results, linked by a random installation ID.\nBasic daily start counts are separate from this choice.", 22);
        panel.AddChild(statisticsHelp); Place(statisticsHelp, 110, 390, 550, 116);
        statistics.Toggled += SetStatisticsChoice;
        string policy = ProjectSettings.GetSetting("game_statistics/privacy_policy_url", "").AsString();
        // The policy link appears only for an absolute https URL, so an empty or malformed setting
        // shows no link.
        if (Uri.TryCreate(policy, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            var link = new LinkButton { Name = "PrivacyPolicy", Text = "Privacy policy", Uri = policy };
            link.AddThemeColorOverride("font_color", new Color("5b351b"));
            link.AddThemeFontSizeOverride("font_size", 22);
            panel.AddChild(link); Place(link, 110, 522, 540, 38);
        }
        var close = new Button { Name = "Close", Text = "Close" };
        panel.AddChild(close); Place(close, 270, 600, 220, 58);
        close.Pressed += CloseSettings;
        // Starting focus on the first checkbox lets keyboard and controller users move through the
        // dialog.
        tutorial.GrabFocus();
    }
}
