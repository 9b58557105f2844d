/*
 * Builds the building browser overlay: a dimmed full-screen panel with filter controls, a
 * scrollable list of catalogue buildings and a detail pane for the selected one. Every
 * interaction, such as choosing a building, toggling a filter or following an upgrade link, calls
 * OpenBuildingBrowser again. That call records the list scroll, closes the old overlay and
 * rebuilds everything from the shared fields _browserBuilding, _browserReadyOnly,
 * _browserResources and _browserScroll. The selection falls back step by step, ending at the
 * windmill. Construction is offered only during the Assignments phase, where BrowseBuild reserves
 * the building through the balance rules, then saves and re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using loot.Models;

namespace LootGodot {
public partial class Main {
  /// <summary>
  /// selected is a building id chosen by the player; null means rebuild while keeping the current
  /// selection where the filters allow it.
  /// </summary>
  void OpenBuildingBrowser(string selected = null) {
    // The browser cannot open while a presentation, intro, pending round start or tutorial
    // transition is running.
    if (_presenting || _introducing || _roundStartPending || _tutorialTransition) return;
    // While a tutorial is open, only its Trade step may open the browser, and that step's card is
    // closed before the overlay is built.
    if (_tutorial != null && _tutorialStep != TutorialStep.Trade) return;
    if (_tutorialStep == TutorialStep.Trade) CloseTutorial();
    if (_game == null) return;
    // Reads the sidebar offset from the overlay about to be freed, so the rebuilt list can keep
    // its scroll position.
    if (_buildingBrowser?.GetNodeOrNull<ScrollContainer>("Panel/List") is { } oldList)
      _browserScroll = oldList.ScrollVertical;
    // Each call replaces the whole previous overlay rather than updating it in place.
    CloseBuildingBrowser(false); var buildings = _catalog.GetAllBuildings().ToList();
    if (selected != null) _browserBuilding = selected;
    var source = BrowserSource;
    // When a slot is being browsed and the current selection has an issue there, the first
    // buildable non-upgrade building is selected, then any buildable one, otherwise null; an empty
    // BuildIssue string means no issue.
    if (_slot is { } browseSlot && selected == null &&
        !buildings.Where(b => BuildIssue(b,source,browseSlot).Length == 0).Any(b => b.Id == _browserBuilding)) {
      _browserBuilding = buildings.Where(b => BuildIssue(b,source,browseSlot).Length == 0).FirstOrDefault(b => b.UpgradeSources.Count == 0)?.Id
                        ?? buildings.Where(b => BuildIssue(b,source,browseSlot).Length == 0).FirstOrDefault()?.Id;
    }
    var candidates = buildings.Where(BuildingMatchesFilters).ToList();
    // If the filters hide the current selection, the first visible candidate is selected, or null
    // if there is none; an explicit selection is kept even when it is filtered out.
    if (selected == null && candidates.All(b => b.Id != _browserBuilding)) _browserBuilding = candidates.FirstOrDefault()?.Id;
    // An unknown or null selection falls back to the windmill, and First throws if the catalogue
    // has no windmill.
    var building = buildings.FirstOrDefault(b => b.Id == _browserBuilding) ?? buildings.First(b => b.Id == "windmill");
    _browserBuilding = building.Id;
    // BrowserTarget picks the slot and the building being replaced, so source is overwritten here
    // for everything below, including BrowseBuild.
    var target = BrowserTarget(building); source = target.source;
    var overlay = new Control { Name = "BuildingBrowser", ZIndex = 400 };
    AddChild(overlay); overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    _buildingBrowser = overlay; QueueTutorialCheck();
    var dim = new ColorRect { Color = new Color(0, 0, 0, .65f) };
    overlay.AddChild(dim); dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    var panel = new Control { Name = "Panel" }; overlay.AddChild(panel);
    // Place coordinates are relative to the parent; the panel sits at 170,55 and is 1580 by 970,
    // and all later positions are inside it.
    Place(panel, 170, 55, 1580, 970); AddDialogFrame(panel,1580,970);
    var help = new Button { Name = "BuildingsHelp" }; panel.AddChild(help); Place(help, 1420, 17, 95, 95); ConfigureHelpButton(help, "Buildings");
    var title = new Label { Text = "BUILDINGS", MouseFilter = Control.MouseFilterEnum.Ignore };
    title.AddThemeFontSizeOverride("font_size", 48); title.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
    title.HorizontalAlignment = HorizontalAlignment.Center; title.VerticalAlignment = VerticalAlignment.Center;
    title.AddThemeColorOverride("font_color", new Color("efe2c6")); panel.AddChild(title);
    Place(title, 350, 0, 880, 96);
    AddBrowseFilter("All", false, 100, 100); AddBrowseFilter("Ready to build", true, 210, 220);
    var resourceNames = new[] { "Food", "Teams", "Defense", "Loot", "Storage", "VP" };
    for (int f = 0; f < resourceNames.Length; f++) {
      var resource = resourceNames[f];
      // Each checkbox starts checked when its resource is already in _browserResources, so toggles
      // survive every rebuild.
      var check = new CheckBox { Name = $"Filter{resource}", Text = resource, ButtonPressed = _browserResources.Contains(resource), TooltipText = $"Show buildings providing {(resource == "VP" ? "Victory Points" : resource)}. Multiple selections match any selected resource." };
      check.AddThemeFontSizeOverride("font_size", 18);
      foreach (var style in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) check.AddThemeStyleboxOverride(style, new StyleBoxEmpty());
      foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" }) check.AddThemeColorOverride(color, new Color("302418"));
      // Three checkboxes per row: f % 3 gives the column and f / 3 the row, so f = 4 (Storage)
      // lands at x 96 + 113 = 209, y 186 + 38 = 224.
      panel.AddChild(check); Place(check, 96 + (f % 3) * 113, 186 + (f / 3) * 38, 113, 36);
      // In the Trade tutorial, Loot reopens the tutorial step and any other resource only flips
      // the set without rebuilding; outside the tutorial the set follows the checkbox state and
      // the overlay is rebuilt.
      check.Toggled += _ => {
        if (_tutorialStep == TutorialStep.Trade && resource=="Loot") ReopenTutorialStep(TutorialStep.Trade, true);
        else if (_tutorialStep == TutorialStep.Trade) { if (_browserResources.Contains(resource)) _browserResources.Remove(resource); else _browserResources.Add(resource); return; }
        else { if (check.ButtonPressed) _browserResources.Add(resource); else _browserResources.Remove(resource); OpenBuildingBrowser(); }
      };
    }
    // The name List is what the scroll lookup at the top of this method finds through
    // "Panel/List".
    var sidebar = new ScrollContainer { Name = "List", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled }; panel.AddChild(sidebar);
    Place(sidebar, 100, 273, 330, 551);
    var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; list.AddThemeConstantOverride("separation", 8); sidebar.AddChild(list);
    foreach (var candidate in candidates) {
      var choice = new Button { Name = "Choose_" + candidate.Id, CustomMinimumSize = new Vector2(310, 125), TooltipText = candidate.Description };
      // Only the selected candidate gets the selected outline; the same style is used for every
      // button state.
      var outline = BrowserOutline(candidate.Id == building.Id); foreach (var state in new[] { "normal", "hover", "pressed", "disabled" }) choice.AddThemeStyleboxOverride(state, outline);
      choice.AddThemeStyleboxOverride("focus", new StyleBoxEmpty()); list.AddChild(choice);
      var img = HelpImage(candidate.ImageFileName, 95, 95); choice.AddChild(img); Place(img, 7, 12, 95, 95);
      var name = new Label { Text = candidate.Name, MouseFilter = Control.MouseFilterEnum.Ignore };
      name.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf")); name.AddThemeFontSizeOverride("font_size", 24);
      name.AddThemeColorOverride("font_color", new Color("302418")); choice.AddChild(name); Place(name, 112, 8, 185, 30);
      name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; name.ClipText = true;
      var bonuses = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; bonuses.AddThemeConstantOverride("separation", 8); choice.AddChild(bonuses); Place(bonuses, 112, 42, 194, 30);
      // Only non-zero bonuses get an icon and number, and negative amounts are drawn in red.
      foreach (var (icon, amount) in new (string, int)[] {
        ("icon_food.png", candidate.FoodBonus), ("icon_loot.png", candidate.LootBonus),
        ("icon_teams.png", candidate.TeamBonus), ("icon_defense.png", candidate.DefenseBonus),
        ("icon_storage.png", candidate.LootStorageBonus), ("icon_points.png", candidate.Points)
      }) if (amount != 0) { var unit = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; unit.AddThemeConstantOverride("separation", 3); bonuses.AddChild(unit);
        unit.AddChild(HelpImage(icon, 24, 24)); var bonusText = new Label { Text = amount.ToString(), VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore }; bonusText.AddThemeFontSizeOverride("font_size", 18);
        bonusText.AddThemeColorOverride("font_color", new Color(amount < 0 ? "ae3629" : "302418")); unit.AddChild(bonusText); }
      // A building with no non-zero bonus still shows a line, so the row never looks empty.
      if (bonuses.GetChildCount() == 0) bonuses.AddChild(HelpLabel("No bonuses", 17));
      // The ready and upgrade flags are also stored as metadata on each choice button.
      var buildError = BrowseIssue(candidate); var ready = buildError.Length == 0; choice.SetMeta("ready", ready); choice.SetMeta("upgrade", candidate.UpgradeSources.Count > 0);
      // Known issue prefixes become short labels: text starting "Missing:" shows "Missing loot",
      // text starting "Requires " shows "Needs base building", and any other issue is shown
      // verbatim.
      var statusText = ready ? candidate.UpgradeSources.Count > 0 ? "Ready to upgrade" : "Ready to build"
        : buildError.StartsWith("Missing:") ? "Missing loot" : buildError.StartsWith("Requires ") ? "Needs base building" : buildError;
      if (ready) { var checkmark = new TextureRect { Texture = NordicSkin.Symbol("check"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore }; choice.AddChild(checkmark); Place(checkmark, 112, 82, 21, 21); }
      // When ready, the status moves 27 pixels right and narrows so it sits beside the 21-pixel
      // checkmark at x 112.
      var status = new Label { Text = statusText, MouseFilter = Control.MouseFilterEnum.Ignore, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, ClipText = true }; status.AddThemeFontSizeOverride("font_size", 17); status.AddThemeColorOverride("font_color", new Color(ready ? "397329" : "955140")); choice.AddChild(status); Place(status, ready ? 139 : 112, 80, ready ? 160 : 190, 26);
      choice.Pressed += () => OpenBuildingBrowser(candidate.Id);
    }
    // The empty-list message depends on the active filter: Ready to build suggests collecting
    // loot, while resource filters suggest clearing the checkboxes.
    if (list.GetChildCount() == 0) list.AddChild(HelpLabel(_browserReadyOnly ? "Nothing is ready to build. Collect more loot or free working Teams. Choose All to plan ahead." : "No buildings match these resource filters. Clear the checkboxes to browse all buildings.", 22));
    var selectedChoice = list.GetNodeOrNull<Button>("Choose_" + building.Id);
    if (selectedChoice != null) {
      // Each row is 125 pixels high plus the 8-pixel separation, and the viewport is 551 high; for
      // index 5, top is 665 and bottom 790, so from scroll 0 the scroll becomes 790 - 551 = 239.
      int top = selectedChoice.GetIndex() * 133, bottom = top + 125;
      if (top < _browserScroll) _browserScroll = top; else if (bottom > _browserScroll + 551) _browserScroll = bottom - 551;
    }
    // The offset is set deferred, at idle time after this call, rather than on the ScrollContainer
    // while its new content is still being added.
    sidebar.SetDeferred(ScrollContainer.PropertyName.ScrollVertical, _browserScroll);
    var detailScroll = new ScrollContainer { Name = "Details", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled }; panel.AddChild(detailScroll);
    Place(detailScroll, 480, 123, 1015, 712);
    var detail = new VBoxContainer { CustomMinimumSize = new Vector2(985, 0), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; detail.AddThemeConstantOverride("separation", 6); detailScroll.AddChild(detail);
    // With no candidates and no explicit selection, the detail pane shows only a message and a
    // Close button, and no build button is created.
    if (selected == null && candidates.Count == 0) {
      detail.AddChild(HelpLabel("No buildings match your filters. Choose All or clear the resource checkboxes to plan your next construction.", 25));
      BrowseButton("Close", 680, 853, 220, () => CloseBuildingBrowser());
      return;
    }
    var mode = building.UpgradeSources.Count > 0 ? "UPGRADE" : "";
    var headingText = building.Name.ToUpperInvariant() + (mode.Length>0?$" · {mode}":"");
    var heading = new Label { Text = headingText, MouseFilter=Control.MouseFilterEnum.Ignore }; heading.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf")); heading.AddThemeFontSizeOverride("font_size", 40); heading.AddThemeColorOverride("font_color",new Color("302418")); detail.AddChild(heading);
    detail.AddChild(HelpLabel(building.Description, 21));
    var hero = new HBoxContainer(); hero.AddThemeConstantOverride("separation",30); detail.AddChild(hero);
    hero.AddChild(HelpImage(building.ImageFileName, 230, 230));
    var stats = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; stats.AddThemeConstantOverride("separation",7); hero.AddChild(stats);
    var outputs = BrowserSection("PRODUCTION PER ROUND");
    // The +0;-0 format always shows a sign: 2 becomes "+2" and -1 becomes "-1".
    if (building.FoodBonus != 0) BrowserStat(outputs,"icon_food.png",$"{building.FoodBonus:+0;-0} Food");
    if (building.LootBonus != 0) BrowserStat(outputs,"icon_loot.png",$"{building.LootBonus:+0;-0} Loot");
    if (building.TeamBonus != 0) BrowserStat(outputs,"icon_teams.png",$"{building.TeamBonus:+0;-0} Teams");
    if (building.DefenseBonus != 0) BrowserStat(outputs,"icon_defense.png",$"Defense {building.DefenseBonus}");
    if (building.LootStorageBonus != 0) BrowserStat(outputs,"icon_storage.png",$"Storage {building.LootStorageBonus}");
    if (building.Points != 0) BrowserStat(outputs,"icon_points.png",$"VP {building.Points}");
    // Buildings with assignment slots list how many Teams they need; the rest are marked passive.
    if (building.AssignmentSlots>0) BrowserStat(outputs,"team_1.png",$"Requires {building.AssignmentSlots} assigned Team(s)",true); else outputs.AddChild(HelpLabel("Passive · no assigned Teams",21));
    // The available count adds the Teams assigned to the building being replaced to the player's
    // free Team tokens.
    var buildingCost = BrowserSection("CONSTRUCTION"); BrowserStat(buildingCost,"team_2.png",$"{building.BuildSlots} Team(s) required · {Player.AvailableTeamTokens + (source?.AssignedTeamTokens??0)} available",true);
    if (source is not null) buildingCost.AddChild(HelpLabel($"Replaces {source.Name}", 21));
    detail.AddChild(ReferenceHeading("REQUIRED LOOT",27));
    var lootBody = new HFlowContainer { SizeFlagsHorizontal=Control.SizeFlags.ExpandFill }; lootBody.AddThemeConstantOverride("h_separation",8); lootBody.AddThemeConstantOverride("v_separation",8); detail.AddChild(lootBody);
    // Required loot is grouped by card id, so duplicates become one box with a count; a list a, a,
    // b gives a needing 2 and b needing 1.
    foreach (var group in building.RequiredLootCards.GroupBy(id=>id)) {
      // A group counts as enough when the free copies reach the needed count, giving a green
      // border and a check, or otherwise a red border and a cross.
      var free = FreeLoot(group.Key); int needed = group.Count(); bool enough=free>=needed;
      var neededPanel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
      var box = new StyleBoxFlat { BgColor = new Color(.55f,.40f,.22f,.025f), BorderColor = new Color(enough?"6b8252":"a85642") }; box.ContentMarginLeft=10; box.ContentMarginRight=10; box.ContentMarginTop=8; box.ContentMarginBottom=8;
      box.SetBorderWidthAll(1); box.SetCornerRadiusAll(4); neededPanel.AddThemeStyleboxOverride("panel", box); lootBody.AddChild(neededPanel);
      var container=new VBoxContainer { CustomMinimumSize=new Vector2(145,0) }; neededPanel.AddChild(container);
      // Hyphens become spaces in the heading and underscores in the image name, so an id x-y loads
      // loot_x_y.png.
      var name=ReferenceHeading(group.Key.Replace('-',' '),19); name.HorizontalAlignment=HorizontalAlignment.Center; container.AddChild(name); container.AddChild(HelpImage($"loot_{group.Key.Replace('-','_')}.png",110,45));
      var row=new HBoxContainer(); row.AddThemeConstantOverride("separation",5); container.AddChild(row);
      if (enough) row.AddChild(new TextureRect { Texture=NordicSkin.Symbol("check"), CustomMinimumSize=new Vector2(24,24), ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize, StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter=Control.MouseFilterEnum.Ignore });
      var count=HelpLabel((enough?"":"✕ ")+$"{free}/{needed} owned",19); count.AddThemeColorOverride("font_color",new Color(enough?"397329":"ae3629")); row.AddChild(count);
    }
    detail.AddChild(HelpLabel("Available loot excludes cards reserved for other construction projects.",16));
    if (building.UpgradeSources.Count > 0) {
      detail.AddChild(ReferenceHeading("REPLACES",23));
      foreach (var predecessor in buildings.Where(b => building.UpgradeSources.Contains(b.Id))) {
        var row = new HBoxContainer(); row.AddThemeConstantOverride("separation",18); detail.AddChild(row);
        row.AddChild(HelpImage(predecessor.ImageFileName, 44, 44));
        // Only a constructed building of that id counts as owned.
        var owned=Player.Buildings.Any(b=>b.Id==predecessor.Id&&b.IsConstructed);
        row.AddChild(HelpLabel($"{predecessor.Name} → {building.Name}{(owned?" (owned)":" (not owned)")}",22));
        // Each predecessor gets a side-by-side comparison of every stat with the selected
        // building.
        detail.AddChild(HelpLabel($"Food {predecessor.FoodBonus} → {building.FoodBonus} · Loot {predecessor.LootBonus} → {building.LootBonus} · Teams {predecessor.TeamBonus} → {building.TeamBonus}\nDefense {predecessor.DefenseBonus} → {building.DefenseBonus} · Storage {predecessor.LootStorageBonus} → {building.LootStorageBonus} · VP {predecessor.Points} → {building.Points}",20));
      }
    }
    // Links forward to each building that lists this one as an upgrade source; pressing one
    // rebuilds the browser with it selected.
    foreach (var next in buildings.Where(b=>b.UpgradeSources.Contains(building.Id)).ToList()) {
      var preview = new LinkButton { Name = "UpgradeTo_"+next.Id, Text="Upgrade to "+next.Name, MouseDefaultCursorShape=Control.CursorShape.PointingHand }; preview.AddThemeFontSizeOverride("font_size", 23); preview.AddThemeColorOverride("font_color", new Color("4b6240"));
      detail.AddChild(preview); preview.Pressed += () => OpenBuildingBrowser(next.Id);
    }
    // Building is offered only in the Assignments phase; the Close button then moves left to make
    // room for the build button.
    var construction = _game.CurrentPhase == GamePhase.Assignments;
    BrowseButton("Close", construction ? 495 : 680, 853, 220, () => CloseBuildingBrowser());
    if (construction) {
      var buildError=BrowseIssue(building);
      // The label names the new building for a fresh build or the replaced source for an upgrade,
      // and the button stays disabled while BrowseIssue returns any text.
      var buildButton=BrowseButton(source==null?"Build "+building.Name:"Upgrade "+source.Name,735,853,350,BrowseBuild); buildButton.Name="BuildSelected"; buildButton.Disabled=buildError.Length>0;
      if (buildError.Length > 0) {
        // The issue text is shown under the buttons so the player can see why the button is
        // disabled.
        var error=HelpLabel(buildError,20); error.AddThemeColorOverride("font_color",new Color("955140")); panel.AddChild(error); Place(error,480,916,1000,34);
      }
    } else { var note=HelpLabel("Planning view · Build and upgrade during Assignments.",22); note.AddThemeColorOverride("font_color",new Color("5b462e")); panel.AddChild(note); Place(note,370,914,1100,35); }

    // Buttons at the foot of the panel are named by their text.
    Button BrowseButton(string text, float x, float y, float width, Action action) {
      // Footer buttons are 58 pixels high and are added to the panel, not the scrolling detail
      // pane.
      var button = new Button { Name = text, Text = text }; panel.AddChild(button); Place(button, x, y, width, 58); button.Pressed += action; return button;
    }
    // The two list filters: All, or only what is ready to build; the active one is outlined as
    // selected, and pressing one rebuilds the overlay with it.
    void AddBrowseFilter(string text, bool readyOnly, float x, float width) {
      // Fixed node names, FilterReady and FilterAll, tell the two filter buttons apart.
      var filter = new Button { Name = readyOnly ? "FilterReady" : "FilterAll", Text = text }; filter.AddThemeFontSizeOverride("font_size", 18);
      foreach (var state in new[] { "normal", "hover", "pressed" }) filter.AddThemeStyleboxOverride(state, BrowserOutline(_browserReadyOnly == readyOnly));
      foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color" }) filter.AddThemeColorOverride(color, new Color("302418"));
      panel.AddChild(filter); Place(filter, x, 130, width, 46); filter.Pressed += () => { _browserReadyOnly = readyOnly; OpenBuildingBrowser(); };
    }
    // Owned and superseded buildings never show; Ready to build keeps only buildings without an
    // issue, and checked resources match any building providing one of them.
    bool BuildingMatchesFilters(Building b) => BrowserCandidate(b) && (!_browserReadyOnly || BrowseIssue(b).Length == 0) && (_browserResources.Count == 0 || _browserResources.Any(r => ResourceBonus(b, r) > 0));
    // Sections are added to the stats column beside the hero image, each starting with its
    // heading.
    VBoxContainer BrowserSection(string heading) { var section = new VBoxContainer(); section.AddThemeConstantOverride("separation", 4); stats.AddChild(section); section.AddChild(ReferenceHeading(heading, 23)); return section; }
    // Reserves a copy of the catalogue building on the target slot, replacing the target source for
    // an upgrade.
    void BrowseBuild() => Run(async () => {
      // When the target has no slot or the reservation is refused, this throws with the current
      // issue text. Otherwise the overlay closes, the game is saved and the screen is rendered, in
      // that order.
      if (target.slot is not int slot || !loot.Rules.BalanceRules.ReserveConstruction(Player, building.Clone(), slot, source, buildings)) throw new InvalidOperationException("This construction cannot be reserved. " + BrowseIssue(building));
      CloseBuildingBrowser(); await Save(); Render();
    });
  }
}
}
