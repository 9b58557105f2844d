// The engine's scenes, built in code. Under Godot the engine loads Main.tscn (the main scene) and Card.tscn;
// no .tscn is written here: these builders make the same nodes, exactly as the scenes
// hold them and no more. Nodes the scene marks unique (%Name) are wrapped in StandIn.Unique.
using Godot;
using LootGodot;

namespace Play;

public static class Scenes
{
    public const string CardPath = "res://Scenes/UI/Card.tscn";

    /// <summary>The Main scene: a full-rect root Control with the Main script and a Theme.</summary>
    public static Main MainScene()
    {
        var main = new Main { Name = "Main", Theme = new Theme(), AnchorRight = 1, AnchorBottom = 1 };

        var menu = Unique(main, "Menu", new Control());
        // Background first: it is drawn behind the logo and the buttons.
        Add(menu, "Background", new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/UI/menu-background.png") });
        Add(menu, "Logo", new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/UI/logo.png") });
        var buttons = Add(menu, "MenuButtons", new VBoxContainer());
        foreach (var name in new[] { "Continue", "NewGame", "MenuHelp", "Quit" }) Unique(buttons, name, new Button());

        var board = Unique(main, "Board", new Control());
        Add(board, "Top", new Control());
        foreach (var name in new[] { "Next", "BuildingsToggle", "CancelSelection", "Leave", "Help" }) Unique(board, name, new Button());
        var center = Add(board, "Center", new Control());
        Unique(Add(center, "PhaseMeter", new Control()), "PhaseMarker", new TextureRect());
        Unique(Add(center, "SettlementFrame", new Control()), "Settlement", new GridContainer());
        var phase = Unique(center, "PhasePanel", new Panel());
        // The two backdrops come first: the code puts its trade decor at index 2, behind the rest.
        Unique(phase, "PhaseBackground", new TextureRect());
        Unique(phase, "PhaseArt", new TextureRect());
        Unique(Add(phase, "CaravanScroll", new ScrollContainer()), "CaravanCards", new HBoxContainer());
        Unique(Unique(phase, "OfferedScroll", new ScrollContainer()), "OfferedCards", new HBoxContainer());
        Unique(phase, "PhaseHeading", new Label());
        Unique(phase, "PhaseText", new Label());
        Unique(phase, "CrisisDescription", new Label());
        Unique(phase, "UpkeepSummary", new GridContainer());
        foreach (var name in new[] { "Trade", "SkipTrade", "CrisisOk", "PhaseClose" }) Unique(phase, name, new Button());
        var sidebar = Unique(board, "Sidebar", new Control());
        Add(sidebar, "BuildingTitle", new Label());
        Unique(sidebar, "AvailableBuildings", new VBoxContainer());
        Unique(Unique(board, "LootScroll", new ScrollContainer()), "LootCards", new Control());
        foreach (var name in new[] { "PhaseTitle", "Message", "Stats" }) Unique(board, name, new Label());
        foreach (var kind in new[] { "Defense", "Food", "Points", "Storage", "Teams" })
        {
            // The box's exported Background: its icon, if the project folder has that art (missing art is tolerated).
            var art = $"res://Assets/UI/icon_{kind.ToLowerInvariant()}.png";
            var box = Unique(board, kind + "Box", new ResourceBox { Background = ResourceLoader.Exists(art) ? GD.Load<Texture2D>(art) : null! });
            Add(box, "Background", new TextureRect());
            Add(box, "Tokens", new HBoxContainer());
        }

        Unique(main, "Sound", new AudioStreamPlayer());
        // The scene holds the help window hidden; nothing in the game shows it.
        Unique(main, "HelpWindow", new Window()).Hide();
        return main;
    }

    /// <summary>The Card scene (res://Scenes/UI/Card.tscn): a Control with the Card script and its parts.</summary>
    public static Card CardScene()
    {
        var card = new Card { Name = "Card" };
        // Art, paper and hit area cover the card.
        Add(card, "Art", new TextureRect { AnchorRight = 1, AnchorBottom = 1 });
        Add(card, "Paper", new TextureRect { AnchorRight = 1, AnchorBottom = 1 });
        Add(card, "Title", new Label());
        Add(card, "Recipe", new VBoxContainer());
        Add(card, "Bonuses", new VBoxContainer());
        Add(card, "Rings", new HBoxContainer());
        Add(card, "Actions", new HBoxContainer());
        Add(card, "HitArea", new Button { AnchorRight = 1, AnchorBottom = 1 });
        Add(card, "Badge", new Label { Visible = false });
        Add(card, "Value", new Label { Visible = false });
        return card;
    }

    static T Add<T>(Node parent, string name, T node) where T : Node
    {
        node.Name = name;
        parent.AddChild(node);
        return node;
    }

    static T Unique<T>(Node parent, string name, T node) where T : Node => Add(parent, name, StandIn.Unique(node));
}
