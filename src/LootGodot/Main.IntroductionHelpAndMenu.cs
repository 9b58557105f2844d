/*
 * Stages a new game's opening: a blocking welcome dialog, then an animated tour of the starting
 * settlement. It also builds a help overlay from per-topic JSON files and styles the main menu.
 * IntroduceSettlement sets the intro flags, the hidden-card set and the display counters that
 * RenderIntroduction and the header redraws run against. It then animates buildings, food, team
 * tokens, cards and the phase marker in a fixed order, and restores all of that state in a finally
 * block. OpenHelp tears down any open help overlay and rebuilds it for one topic; each topic row
 * reopens it with its own id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using loot.Rules;

namespace LootGodot;

/// <summary>Main game screen: board, settlement, phase track, cards.</summary>
public partial class Main : Control
{
	private async Task IntroduceSettlement()
	{
		// Flags and counters are set before the board opens and renders; the finally block resets
		// them even if the presentation throws or is cancelled.
		_introducing = true;
		_introDealing = false;
		_introMarker = false;
		_introducedSlots.Clear();
		_displayStorage = 0; _displayFood = 0; _displayAvailableTeams = 0;
		// Every starting loot card's instance id is marked hidden; the set is cleared in the
		// finally block.
		_hiddenDraws.UnionWith(Player.LootCards.Select(c => c.InstanceId));
		try
		{
			OpenBoard();ApplyDrawVisibility();
			await Pause(.5);await Welcome();
			await Present(async () =>
			{
				await Pause(Tempo.Reaction);
				// Buildings are visited in slot order, and any building without a slot index is
				// skipped.
				foreach (var building in Player.Buildings.OrderBy(b => b.SettlementSlotIndex))
				if (building.SettlementSlotIndex is int slot)
				{
					// The slot index doubles as the child index in the Settlement grid.
					var card = N<GridContainer>("Settlement").GetChild<Control>(slot);
					var target = OnLayer(card);
					// The prop starts 50 px above its card and flies down onto it.
					var prop = Prop(building.ImageFileName, target - new Vector2(0,50), new(220,185));
					await Fly(prop,target,Tempo.Move);prop.QueueFree();
					// Recording the slot makes RenderIntroduction draw this card white instead of
					// transparent.
					_introducedSlots.Add(slot);card.Modulate = Colors.White;
					Play("playcard");
					// Storage counts up from the value already shown by this building's bonus,
					// capped at the player's real storage. With storage 6 and two buildings of
					// bonus 4, the first goes 0→4 and the second 4→min(6,8)=6.
					int from = _displayStorage.GetValueOrDefault(); int to = System.Math.Min(Player.LootStorage,from+building.LootStorageBonus);
					// Each step interpolates by t and rounds to whole units before the header is
					// redrawn.
					await Motion(.2,t =>{_displayStorage=Mathf.RoundToInt(Mathf.Lerp(from,to,t));RenderModernHeader();});
					await CaptureAnimation("starter-building");
				}
				// Food ramps from zero to Player.Food by scaling with t over half a second.
				await Motion(.5,t => {_displayFood=Mathf.RoundToInt(Player.Food*t);RenderModernHeader();});
				await CaptureAnimation("starting-food");
				// One token flies per available team. The image cycles team_1 to team_10 through
				// i%10+1, so an eleventh token reuses team_1. Targets step 78 px right from x
				// 1155, so i=2 uses team_3 and lands at x 1311.
				for (int i=0;i<Player.AvailableTeamTokens;i++)
				{
					var prop = Prop($"team_{i%10+1}.png",new(960,410),new(55,70));
					await Fly(prop,new(1155+i*78,89),Tempo.Move);prop.QueueFree();
					_displayAvailableTeams = i + 1;RenderModernHeader();
					Play("placetoken");
				}
				await CaptureAnimation("starting-teams");
				_introDealing = true;await DrawPresentation(Player.LootCards.ToList());
				var marker = Prop("plupp.png",OnLayer(_phaseTrack) - new Vector2(0,90),new(26,26));
				// The target subtracts half the track's size from its layer position, then adds a
				// twelfth of its width and 27 px.
				var markerTarget = OnLayer(_phaseTrack)-_phaseTrack.Size/2+new Vector2(_phaseTrack.Size.X/12,27);
				// The real marker only appears once the prop lands; _introMarker keeps
				// RenderIntroduction showing it for the rest of the intro.
				await Fly(marker,markerTarget,Tempo.Move);marker.QueueFree();_introMarker=true;_phaseTrack.MarkerVisible=true;_phaseTrack.QueueRedraw();
				await CaptureAnimation("starting-marker");await Pause(Tempo.Reaction);
			},false);
		}
		finally
		{
			// The restore runs on every exit path, so a failed intro does not leave the screen in
			// intro mode.
			_introducing=false;_introDealing=false;
			// The counters return to null, their state outside the introduction.
			_displayStorage=null;_displayFood=null;_displayAvailableTeams=null;
			_hiddenDraws.Clear();
			// Re-rendering happens only when PresentationAlive is true, so nothing is drawn onto a
			// screen that is gone.
			if(PresentationAlive){Render();ApplyDrawVisibility();}
		}
	}
	/// <summary>
	/// Shows a modal welcome panel over a light scrim and returns only after Begin is pressed. The
	/// overlay is removed on every exit path.
	/// </summary>
	private async Task Welcome()
	{
		var overlay = new Control { Name="WelcomeOverlay", ZIndex=600 };
		_welcomeOverlay=overlay;
		AddChild(overlay);overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var scrim = new ColorRect { Color=new Color(0,0,0,.28f) };overlay.AddChild(scrim);scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// The 1300x900 panel is centred; on a 1920x1080 screen it sits at (310, 90).
		var panel = new Control { Name="Panel" };overlay.AddChild(panel);Place(panel,(Size.X-1300)/2,(Size.Y-900)/2,1300,900);
		AddDialogFrame(panel, 1300, 900);
		Label title = new() { Text="Welcome", HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, MouseFilter=MouseFilterEnum.Ignore };
		title.AddThemeFontOverride("font",GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
		title.AddThemeFontSizeOverride("font_size",42);panel.AddChild(title);Place(title,90,0,1120,96);
		var art = new Control { Name="SettlementArt",ClipContents=true,MouseFilter=MouseFilterEnum.Ignore };panel.AddChild(art);Place(art,12,96,1276,440);
		var settlementArt = HelpImage("Nordic/welcome-settlement.png",0,0);settlementArt.StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered;
		art.AddChild(settlementArt);settlementArt.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var copy = HelpLabel("",26);panel.AddChild(copy);Place(copy,100,560,1100,210);
		copy.Text="This is your settlement — a small foothold in a broken world. Protect it, keep your people fed, and turn scavenged supplies into a place worth calling home.\n\nFind more survivors to join your Teams, build for the future, and prepare for the dangers beyond your walls. Your settlement's survival starts here.";
		copy.Size=new Vector2(1100,210);
		Button begin = new() { Name="Begin",Text="Begin" };panel.AddChild(begin);Place(begin,505,810,290,60);
		bool begun=false;
		// The begun guard and the disabled button make repeated presses do nothing.
		begin.Pressed+=()=>{if(begun)return;begun=true;begin.Disabled=true;};
		begin.GrabFocus();
		// Polling every 0.1 s ends the wait. If the wait is abandoned, the finally block still
		// removes the overlay.
		try { while(!begun) await Pause(.1); }
		finally
		{
			_welcomeOverlay=null;
			// The overlay is checked for validity before it is detached from its parent and queued
			// for freeing.
			if(GodotObject.IsInstanceValid(overlay)){if(overlay.GetParent()!=null)overlay.GetParent().RemoveChild(overlay);overlay.QueueFree();}
		}
	}
	private void OpenHelp(string topic)
	{
		// Closing first keeps at most one help overlay alive.
		CloseHelp();_helpTopic=topic;
		var overlay = new Control { Name="GameHelp", ZIndex=500 };
		AddChild(overlay);overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);_helpOverlay=overlay;
		ColorRect scrim=new() { Color=new Color(0,0,0,.65f) };overlay.AddChild(scrim);scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var panel = new Control();overlay.AddChild(panel);Place(panel,320,60,1280,960);
		var art = HelpImage("help_modal.png",0,0);panel.AddChild(art);art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);art.StretchMode=TextureRect.StretchModeEnum.Scale;
		MakeDraggable(panel);
		// Rows sit 57.5 px apart from y 111, so i=3 lands at 283.5. Only the current topic gets a
		// visible fill and bottom border; the others get zero alpha.
		for(int i=0;i<_helpTopics.Length;i++)
		{
			var item=_helpTopics[i];var row=new Button{Text="",TooltipText=item.Title};
			foreach(var state in new[]{"normal","hover","pressed"}) row.AddThemeStyleboxOverride(state,new StyleBoxEmpty());
			panel.AddChild(row);Place(row,42,111+i*57.5f,340,54);
			var style=new StyleBoxFlat{BgColor=new Color(.97f,.84f,.5f,item.Id==topic?.35f:0),BorderColor=new Color(.63f,.46f,.23f,item.Id==topic?.40f:0),BorderWidthBottom=item.Id==topic?1:0};
			row.AddThemeStyleboxOverride("normal",style);row.AddThemeStyleboxOverride("hover",style);
			var icon=new TextureRect{Texture=Card.LoadImage($"help_icon_{item.Icon}.png"),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore};
			row.AddChild(icon);Place(icon,15,12,28,28);
			Label label=new(){VerticalAlignment=VerticalAlignment.Center,MouseFilter=MouseFilterEnum.Ignore};label.AddThemeFontSizeOverride("font_size",27);
			label.AddThemeColorOverride("font_color",new Color("5b462e"));row.AddChild(label);Place(label,62,0,265,54);label.Text=item.Title;
			// item is declared inside the loop, so each row's handler keeps its own topic id and
			// rebuilds the whole overlay for it.
			row.Pressed+=()=>OpenHelp(item.Id);
		}
		var back=new Button{Text="Back",TooltipText="Back to game"};panel.AddChild(back);Place(back,42,871,220,58);
		back.Pressed+=CloseHelp;
		var scroll=new ScrollContainer{Name="HelpArticleScroll",HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled};panel.AddChild(scroll);Place(scroll,435,75,778,807);
		var content=new VBoxContainer{CustomMinimumSize=new Vector2(745,0),SizeFlagsHorizontal=SizeFlags.ExpandFill};content.AddThemeConstantOverride("separation",16);scroll.AddChild(content);
		using var file = Godot.FileAccess.Open($"res://Data/Help/{topic}.json",Godot.FileAccess.ModeFlags.Read);
		var blocks=JsonSerializer.Deserialize<List<HelpBlock>>(file.GetAsText())!;
		// blocks[0] is always the heading and blocks[1] the lead text, so every topic file needs
		// at least two blocks.
		var heading=HelpLabel(blocks[0].text,48);
		heading.AddThemeFontOverride("font",new FontVariation{BaseFont=GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf"),VariationEmbolden=.5f});
		heading.HorizontalAlignment=HorizontalAlignment.Center;content.AddChild(heading);
		var lead=new HBoxContainer();lead.AddThemeConstantOverride("separation",20);content.AddChild(lead);
		var leadText=HelpLabel(blocks[1].text,23);leadText.CustomMinimumSize=new Vector2(360,0);leadText.SizeFlagsHorizontal=SizeFlags.ExpandFill;lead.AddChild(leadText);
		// The first block ending in this file name becomes the image beside the lead and is
		// excluded from the remaining blocks.
		var heroBlock=blocks.FirstOrDefault(b=>b.text.EndsWith("ForsetiOverview.png"));
		if(heroBlock!=null)lead.AddChild(HelpImage(heroBlock.text,345,225));
		var remaining=blocks.Skip(2).Where(b=>b!=heroBlock).ToList();
		for(int i=0;i<remaining.Count;i++)
		{
			var block=remaining[i];
			// A phaseflow block is replaced by one numbered row per RoundFlow phase. The icons
			// array holds six entries indexed by phase.
			if(block.kind=="phaseflow")
			{
				var flow=new VBoxContainer();flow.AddThemeConstantOverride("separation",7);content.AddChild(flow);
				string[] icons={"icon_loot.png","icon_teams.png","icon_building.png","icon_food.png","icon_defense.png","icon_teams.png"};
				for(int phase=0;phase<RoundFlow.Phases.Count;phase++)
				{
					var rowPanel=new PanelContainer{CustomMinimumSize=new Vector2(720,58)};rowPanel.AddThemeStyleboxOverride("panel",BrowserOutline(false));flow.AddChild(rowPanel);
					var numberedRow=new HBoxContainer();numberedRow.AddThemeConstantOverride("separation",18);rowPanel.AddChild(numberedRow);
					var number=HelpLabel((phase+1).ToString(),25);number.CustomMinimumSize=new Vector2(32,0);number.SizeFlagsHorizontal=SizeFlags.ShrinkBegin;number.VerticalAlignment=VerticalAlignment.Center;numberedRow.AddChild(number);
					numberedRow.AddChild(HelpImage(icons[phase],42,42));
					var name=ReferenceHeading(RoundFlow.Name(RoundFlow.Phases[phase]).ToUpperInvariant(),28);name.VerticalAlignment=VerticalAlignment.Center;numberedRow.AddChild(name);
				}
				continue;
			}
			// The is-pattern binds before &&, so this requires the Resources or Overview topic and
			// a small image (size ≤ 68). Overview images get 150x130; Resources images get 72x72.
			if(topic is "Resources" or "Overview" && block.kind=="image" && block.size<=68)
			{
				var row=new HBoxContainer();row.AddThemeConstantOverride("separation",22);content.AddChild(row);
				row.AddChild(HelpImage(block.text,topic=="Overview"?150:72,topic=="Overview"?130:72));
				var labels=new VBoxContainer{SizeFlagsHorizontal=SizeFlags.ExpandFill};row.AddChild(labels);
				// Following text blocks are pulled into the label column, and i advances so they
				// are not rendered twice. For Overview, a heading stops the loop. Otherwise one
				// text block is taken, building stats are appended from the catalog entry whose
				// name equals the image text, and the loop ends.
				while (i+1<remaining.Count && remaining[i+1].kind=="text")
				{
					var child=remaining[i+1];
					if(topic=="Overview"&&child.style.Contains("Heading"))break;
					i++;labels.AddChild(HelpLabel(child.text,child.style.Contains("Heading")?27:22));
					if(topic=="Overview")
					{
						var building=_catalog.GetAllBuildings().FirstOrDefault(b=>b.Name==block.text);
						if(building!=null)labels.AddChild(HelpLabel($"{building.Description}. Assign {building.AssignmentSlots} team(s): Food +{building.FoodBonus}, Loot +{building.LootBonus}. Defense {building.DefenseBonus}, Storage {building.LootStorageBonus}.",21));
						break;
					}
				}
				continue;
			}
			if(block.kind=="image")
			{
				var texture=Card.LoadImage(block.text);
				// Width is capped at 720 and height keeps the texture's aspect ratio, falling back
				// to 230 when no texture loads. A size of 900 with a 1600x900 texture gives
				// 720x405.
				int width=System.Math.Min(720,block.size);int height=texture==null?230:(int)(width*(float)texture.GetHeight()/texture.GetWidth());
				content.AddChild(HelpImage(block.text,width,height));
			}
			else content.AddChild(HelpLabel(block.text,block.style.Contains("Heading")||block.style.Contains("Lead")?27:21));
		}
		// These two topics get generated reference sections appended after the JSON content.
		if(topic=="Buildings")BuildBuildingReference(content);
		if(topic=="CrisisCards")BuildCrisisReference(content);
		back.FocusMode=FocusModeEnum.None;
	}
	/// <summary>
	/// Builds a word-wrapping, full-width label in the help text colour that ignores the mouse.
	/// </summary>
	private static Label HelpLabel(string text,int size)
	{ Label l=new Label{Text=text,AutowrapMode=TextServer.AutowrapMode.WordSmart,SizeFlagsHorizontal=SizeFlags.ExpandFill,MouseFilter=MouseFilterEnum.Ignore};l.AddThemeColorOverride("font_color",new Color("5b462e"));l.AddThemeFontSizeOverride("font_size",size);return l; }
	/// <summary>
	/// The minimum size reserves the layout space, and the texture is fitted inside it with its
	/// aspect ratio kept.
	/// </summary>
	private static TextureRect HelpImage(string source,int width,int height)
	{ return new TextureRect{Texture=Card.LoadImage(source),CustomMinimumSize=new Vector2(width,height),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,SizeFlagsHorizontal=SizeFlags.ShrinkCenter,MouseFilter=MouseFilterEnum.Ignore}; }
	/// <summary>
	/// Keeps intro-only visibility in step with each render.
	/// </summary>
	private void RenderIntroduction()
	{
		// Outside the intro the marker is always shown; during it, only after the marker animation
		// ends.
		_phaseTrack.MarkerVisible=!_introducing||_introMarker;_phaseTrack.QueueRedraw();
		if(!_introducing)return;
		N<Control>("PhasePanel").Hide();N<Control>("Sidebar").Hide();
		foreach(var control in new[]{"Next","Trade","SkipTrade","BuildingsToggle"}) N<Control>(control).Hide();
		N<Label>("PhaseTitle").Text="YOUR SETTLEMENT";
		// Slots not yet introduced are transparent rather than hidden, so the grid layout does not
		// shift.
		foreach(var building in Player.Buildings)
		if(building.SettlementSlotIndex is int slot)
			N<GridContainer>("Settlement").GetChild<Control>(slot).Modulate=_introducedSlots.Contains(slot)?Colors.White:Colors.Transparent;
	}
	/// <summary>
	/// Styles the main menu: crops the logo, orders and skins the buttons, and adds a divider, a
	/// glow on Continue, a version label, a statistics summary and an update notification.
	/// </summary>
	private void SetupMainMenu()
	{
		var logo=GetNode<TextureRect>("Menu/Logo");var logoImage=logo.Texture.GetImage();
		// The logo is cropped to the bounding rectangle of its used pixels by wrapping the
		// original texture in an atlas region.
		logo.Texture=new AtlasTexture{Atlas=logo.Texture,Region=logoImage.GetUsedRect()};
		Place(logo,750,110,420,330);
		var buttons=GetNode<VBoxContainer>("Menu/MenuButtons");
		Place(buttons,760,474,400,360);
		buttons.AddThemeConstantOverride("separation", 18);
		buttons.MoveChild(N<Button>("Continue"),0);
		foreach(var item in new[]{("Continue","CONTINUE"),("NewGame","NEW GAME"),("MenuHelp","HOW TO PLAY"),("Quit","EXIT")})
		{
			var button=N<Button>(item.Item1);
			button.Text=item.Item2;
			button.CustomMinimumSize=new Vector2(400,72);
			button.AddThemeFontSizeOverride("font_size",35);
			foreach(var state in new[]{"normal","hover","pressed","disabled"})
			{
				var box=NordicSkin.Button();
				// Only the normal state reaches the default arm, where Continue is slightly
				// brightened and the other buttons use plain white.
				box.ModulateColor=state switch{
					"hover"=>new Color(1.2f,1.18f,1.08f),"pressed"=>new Color(.8f,.8f,.8f),"disabled"=>new Color(.5f,.5f,.5f,.8f),
					_=>item.Item1=="Continue" ? new Color(1.1f,1.1f,1.02f,1f) : Colors.White};
				button.AddThemeStyleboxOverride(state,box);
			}
		}
		// Child index 3 places the divider after the first three children.
		var divider=new DialogDivider{CustomMinimumSize=new Vector2(400,12),Ink=new Color(.83f,.73f,.51f,.75f)};buttons.AddChild(divider);buttons.MoveChild(divider,3);
		var glow=new Panel{MouseFilter=MouseFilterEnum.Ignore,ShowBehindParent=true};var glowStyle=new StyleBoxFlat{BgColor=Colors.Transparent,BorderColor=new Color(.92f,.76f,.4f,.65f),ShadowColor=new Color(.93f,.7f,.22f,.3f),ShadowSize=7};
		// ShowBehindParent draws the glow frame behind the Continue button instead of over its
		// text.
		glowStyle.SetBorderWidthAll(1);glowStyle.SetCornerRadiusAll(7);glow.AddThemeStyleboxOverride("panel",glowStyle);N<Button>("Continue").AddChild(glow);glow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);glow.Name="SaveEmphasis";
		// The container is placed again, 12 px taller, to fit the added divider.
		Place(buttons,760,474,400,372);

		var versionLabel=new Label { Name="Version" };
		// The version comes from the project setting, with "1.1.0" used when the setting is
		// absent.
		versionLabel.Text="v"+ProjectSettings.GetSetting("application/config/version",
			"1.1.0").AsString();
		versionLabel.HorizontalAlignment=HorizontalAlignment.Center;
		versionLabel.MouseFilter=MouseFilterEnum.Ignore;
		versionLabel.CustomMinimumSize=new Vector2(400,28);
		versionLabel.AddThemeFontSizeOverride("font_size",18);
		versionLabel.AddThemeColorOverride("font_color",new Color("d8cbb4"));
		buttons.AddChild(versionLabel);
		SetupMenuStatisticsSummary();
		N<Control>("Menu").AddChild(new BetaUpdateNotification());
	}
}
