using System.Reflection;
using Godot;
using loot.Models;
using loot.Services;
using LootGodot;

namespace LootEmpire.Tests;

/// <summary>
/// Starts Main as examples/Play does. The beta has ended, so _Ready shows that dialog and stops; the dialog is
/// hidden, Main set to process again, and what _Ready does after its check is done by reflection. Run stays
/// blocked: the tests call the screens' own methods and press only controls whose handlers bypass it. What the
/// stand-in prints as an error (a missing resource, an exception in a callback) fails the test.
/// </summary>
public sealed class Screen : IDisposable
{
    public readonly Main Main;
    public readonly SceneTree Tree;
    /// <summary>The welcome and round briefing buttons pressed away while waiting, in order.</summary>
    public readonly List<string> Pressed = [];
    readonly HashSet<Button> _answered = [];
    public readonly string UserDir = Directory.CreateTempSubdirectory("loot-screens-").FullName;
    readonly StringWriter _errors = new();
    readonly TextWriter _stderr = Console.Error;

    public Screen()
    {
        StandIn.UserDirectory = UserDir;
        StandIn.RegisterScene(Play.Scenes.CardPath, Play.Scenes.CardScene);
        Console.SetError(_errors);
        Main = Play.Scenes.MainScene();
        Tree = StandIn.Start(Main);
        var dialog = Main.GetChildren().OfType<AcceptDialog>().Single(StandIn.IsShown);
        Assert.Equal("Loot Empire — Beta ended", dialog.Title);
        dialog.Hide();
        Main.ProcessMode = 0; // Inherit, as before the check disabled it

        var data = Get<DataLoaderService>("_data");
        Set("_games", new GameService(data, new CaravanService()));
        foreach (var setup in new[] { "SetupDrawers", "SetupBoardVisuals", "SetupMainMenu", "SetupSettings", "SetupOnlineStatistics", "SetupStatisticsMenu", "SetupAbandonButton" })
            Call(setup);
        Main.GetNode("Board/Center").AddChild(new Label { Name = "RazeInstruction", Visible = false });
        Set("_catalog", Wait(data.LoadBuildingsAsync()));
        Set("_helpCrises", Wait(data.LoadCrisisCardsAsync()));
        Await("ShowMenu");
    }

    /// <summary>A new game with the tutorial off and its first crisis one that takes a food and asks nothing.</summary>
    public void StartGame()
    {
        Get<GameSettings>("_settings").ShowTutorial = false;
        Await("NewGame");
        Game.CurrentCrisisCards[Game.MainPlayerId] = Get<List<Crisis>>("_helpCrises").Single(c => c.Id == "t1-severe-storm");
    }

    public GameState Game => Get<GameState>("_game");
    public PlayerState Player => Game.PlayerStates.Single();

    static FieldInfo Field(string name) => typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
    public T Get<T>(string name) => (T)Field(name).GetValue(Main)!;
    public void Set(string name, object? value) => Field(name).SetValue(Main, value);
    public object? Call(string name, params object[] args) =>
        typeof(Main).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, args.Select(a => a.GetType()).ToArray())!.Invoke(Main, args);

    /// <summary>Calls one of Main's async methods and runs frames until its task ends, answering each overlay
    /// that waits for the player with its button (Begin, BeginRound).</summary>
    public void Await(string name, params object[] args) => Wait((Task)Call(name, args)!);

    public void Wait(Task task)
    {
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public T Wait<T>(Task<T> task) { Wait((Task)task); return task.Result; }

    /// <summary>Runs frames until done, pressing away the welcome and round briefing as they appear.</summary>
    public void Until(Func<bool> done, int frames = 20000)
    {
        for (var i = 0; i < frames && !done(); i++)
        {
            foreach (var name in new[] { "Begin", "BeginRound" })
                if (Find<Button>(name) is { Disabled: false } button && button.IsVisibleInTree())
                {
                    if (_answered.Add(button)) Pressed.Add(name);
                    button.EmitSignal(BaseButton.SignalName.Pressed);
                }
            StandIn.Step(Tree);
        }
        Assert.True(done(), "timed out");
    }

    public static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(All).Prepend(node);
    public T? Find<T>(string name, Node? under = null) where T : Node =>
        All(under ?? Main).OfType<T>().FirstOrDefault(n => n.Name == name && n is not CanvasItem { Visible: false });
    public T Visible<T>(string name, Node? under = null) where T : Node
    {
        var node = All(under ?? Main).OfType<T>().FirstOrDefault(n => n.Name == name && (n as CanvasItem)?.IsVisibleInTree() != false);
        Assert.True(node != null, $"{name} is not visible");
        return node!;
    }
    public IEnumerable<string> Texts(Node under) => All(under).OfType<Label>().Where(l => l.IsVisibleInTree()).Select(l => l.Text);

    /// <summary>Presses a control as the player would: a check box flips, then Pressed is raised.</summary>
    public void Press(BaseButton button)
    {
        if (button is CheckBox box) box.ButtonPressed = !box.ButtonPressed;
        button.EmitSignal(BaseButton.SignalName.Pressed);
        StandIn.Step(Tree);
    }

    /// <summary>What a button's handler hands to Main.Run, which stays blocked: the one Task-returning body
    /// of the handler's closure, run to its end.</summary>
    public void RunBody(BaseButton button)
    {
        var handler = (Delegate)typeof(BaseButton).GetField("Pressed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(button)!;
        var body = handler.Target!.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .Single(m => m.ReturnType == typeof(Task) && m.GetParameters().Length == 0);
        Wait((Task)body.Invoke(handler.Target, null)!);
    }

    /// <summary>The ids of the buildings listed in the building browser.</summary>
    public List<string> Choices(Node browser) =>
        All(browser).OfType<Button>().Where(b => b.Name.ToString().StartsWith("Choose_")).Select(b => b.Name.ToString()["Choose_".Length..]).ToList();

    public void Dispose()
    {
        // The tree is torn down first, so no work of this game runs on in the next test.
        Tree.Quit();
        StandIn.Step(Tree);
        Console.SetError(_stderr);
        Directory.Delete(UserDir, true);
        Assert.True(_errors.ToString() == "", _errors.ToString());
    }
}

public class ScreenTests
{
    [Fact]
    public void ARoundGoesFromTradeThroughUpkeepIntoTheNext()
    {
        using var s = new Screen();
        s.StartGame();
        Assert.Equal(["Begin", "BeginRound"], s.Pressed);
        Assert.Equal("TRADE", s.Visible<Label>("PhaseHeading").Text);
        s.Visible<Button>("SkipTrade");
        s.Visible<Button>("Trade");

        foreach (var (phase, control) in new[] { (GamePhase.Assignments, "Next"), (GamePhase.GetResources, "ConfirmResources"), (GamePhase.Crisis, "CrisisOk"), (GamePhase.Upkeep, "ConfirmSupplies") })
        {
            s.Await("NextPhase");
            Assert.Equal(phase, s.Game.CurrentPhase);
            s.Visible<Control>("PhasePanel");
            s.Visible<Button>(control);
        }
        s.Visible<Control>("UpkeepVisual");

        s.Pressed.Clear();
        s.Await("NextPhase");
        Assert.Equal(["BeginRound"], s.Pressed);
        Assert.Equal((2, GamePhase.Caravan, 1), (s.Game.Turn, s.Game.CurrentPhase, s.Player.Food));
        Assert.Equal("TRADE", s.Visible<Label>("PhaseHeading").Text);
    }

    [Fact]
    public void TheBuildingBrowserFiltersAndReservesForAnEmptyRing()
    {
        using var s = new Screen();
        s.StartGame();
        s.Await("NextPhase");
        // The hut's recipe, wood and stone, from the deck into the hand.
        foreach (var id in new[] { "wood", "stone" })
        {
            var card = s.Game.LootDeck.First(c => c.Id == id);
            s.Game.LootDeck.Remove(card);
            s.Player.LootCards.Add(card);
        }

        s.Press(s.Visible<Button>("BuildingsToggle"));
        var browser = s.Visible<Control>("BuildingBrowser");
        var all = s.Choices(browser);
        s.Press(s.Visible<CheckBox>("FilterFood", browser));
        browser = s.Visible<Control>("BuildingBrowser");
        var food = s.Choices(browser);
        Assert.NotEmpty(food);
        Assert.True(food.Count < all.Count);
        Assert.All(food, id => Assert.True(s.Get<BuildingDataCollection>("_catalog").GetBuildingById(id)!.FoodBonus > 0));
        s.Press(s.Visible<CheckBox>("FilterFood", browser));
        browser = s.Visible<Control>("BuildingBrowser");
        Assert.Equal(all, s.Choices(browser));
        s.Press(s.Visible<Button>("Close", browser));
        Assert.Null(s.Find<Control>("BuildingBrowser"));

        var slot = s.Main.GetNode("%Settlement").GetChild<Card>(3);
        s.Press(slot.GetNode("Rings").GetChild<Button>(0));
        browser = s.Visible<Control>("BuildingBrowser");
        s.Press(s.Visible<Button>("Choose_hut", browser));
        var build = s.Visible<Button>("BuildSelected", s.Visible<Control>("BuildingBrowser"));
        Assert.Equal("Build Hut", build.Text);
        s.RunBody(build);
        var hut = s.Player.Buildings.Single(b => b.Id == "hut");
        Assert.Equal((true, 3), (hut.IsUnderConstruction, hut.SettlementSlotIndex));
        Assert.Null(s.Find<Control>("BuildingBrowser"));
        Assert.Equal("Hut", s.Main.GetNode("%Settlement").GetChild<Card>(3).GetNode<Label>("Title").Text);
    }

    [Fact]
    public void VictoryAndDefeatShowTheirEndings()
    {
        using (var s = new Screen())
        {
            s.StartGame();
            // Ten points of buildings, and a crisis that spares them: the victory is checked once it is over.
            var catalog = s.Get<BuildingDataCollection>("_catalog");
            foreach (var (id, slot) in new[] { ("cathedral", 5), ("observatory", 6), ("academy", 7) })
            {
                var building = catalog.GetBuildingById(id)!.Clone();
                (building.IsConstructed, building.SettlementSlotIndex) = (true, slot);
                s.Player.Buildings.Add(building);
            }
            while (s.Game.CurrentPhase != GamePhase.Crisis) s.Await("NextPhase");
            s.Await("NextPhase");
            Assert.Equal(GameOutcome.Victory, s.Game.Outcome);
            Assert.Contains("VICTORY", s.Texts(s.Visible<Control>("Victory")));
        }
        using (var s = new Screen())
        {
            s.StartGame();
            while (s.Game.CurrentPhase != GamePhase.Upkeep) s.Await("NextPhase");
            // Nothing left to feed the teams with.
            s.Player.Food = 0;
            s.Player.LootCards.Clear();
            s.Await("NextPhase");
            Assert.Equal((GameOutcome.Defeat, DefeatReason.SuppliesExhausted), (s.Game.Outcome, s.Game.DefeatReason));
            Assert.Contains("SETTLEMENT LOST", s.Texts(s.Visible<Control>("EndGame")));
        }
    }

    [Fact]
    public void TheMenusScreensShowHelpSettingsStatisticsAndAbout()
    {
        using var s = new Screen();
        s.Call("OpenHelp", "Scoring");
        var article = s.Texts(s.Visible<ScrollContainer>("HelpArticleScroll")).ToList();
        Assert.Equal(["Scoring", "Victory points come from buildings. Every finished building counts its points for as long as it stands."], article.Take(2));
        s.Call("CloseHelp");

        s.Press(s.Visible<Button>("Settings"));
        var tutorial = s.Visible<CheckBox>("ShowTutorial");
        Assert.True(tutorial.ButtonPressed);
        s.Press(tutorial);
        Assert.Contains("\"ShowTutorial\":false", File.ReadAllText(Path.Combine(s.UserDir, "settings.json")));
        s.Press(s.Visible<Button>("Close", s.Visible<Control>("SettingsDialog")));
        s.Press(s.Visible<Button>("Settings"));
        Assert.False(s.Visible<CheckBox>("ShowTutorial").ButtonPressed);
        s.Call("CloseSettings");

        var store = s.Get<GameService>("_games").Statistics;
        foreach (var outcome in new[] { GameOutcome.Victory, GameOutcome.Defeat })
        {
            var game = new GameState { Outcome = outcome };
            loot.Rules.Statistics.Attach(game, "1.1.0", false);
            store.Commit(game);
        }
        s.Call("OpenStatistics");
        var view = s.Visible<StatisticsOverview>("StatisticsOverview");
        Assert.Equal(("2", "1", "50%"), (s.Visible<Label>("games_played", view).Text, s.Visible<Label>("victories", view).Text, s.Visible<Label>("win_rate", view).Text));
        s.Press(s.Visible<Button>("Back", view));
        Assert.Null(s.Find<StatisticsOverview>("StatisticsOverview"));

        s.Press(s.Visible<Button>("MenuAbout"));
        Assert.Contains("Version 1.1.0 · Please include this when reporting a bug.", s.Texts(s.Visible<Control>("AboutDialog")));
    }

    [Fact]
    public void TheTutorialGuidesTheFirstRound()
    {
        using var s = new Screen();
        s.Await("NewGame");
        var guide = s.Visible<TutorialDialog>("Tutorial");
        Assert.Contains("FIRST ROUND GUIDE  ·  1 / 6", s.Texts(guide));
        s.Until(() => !guide.ContinueButton.Disabled);
        s.Press(guide.ContinueButton);
        s.Until(() => s.Find<TutorialDialog>("Tutorial") is { } shown && shown != guide);
        var next = s.Visible<TutorialDialog>("Tutorial");
        Assert.Contains("FIRST ROUND GUIDE  ·  2 / 6", s.Texts(next));
        s.Until(() => !next.ContinueButton.Disabled);
    }
}
