namespace LootGodot;

using System;
using System.Collections.Generic;
using loot.Models;
using loot.Rules;
using loot.Services;
using loot.Utilities;
using Godot;

public partial class Main : Control
{
    private Control? _aboutOverlay, _animationLayer;
    private bool _presenting, _resourcePresentationActive, _skipResourcesRequested;
    private bool _advanceAfterResources;
    private int _animationCapture;
    /// <summary>
    /// True while either presentation is still running; reads as one flag so input and phase checks
    /// need not test both fields.
    /// </summary>
    private bool PresentationAlive => _presenting || _resourcePresentationActive;
    private readonly HashSet<string> _hiddenDraws = new();
    private readonly List<string> _drawHandOrder = new();
    private bool _betaBlocked;
    private Control? _modernHeader;
    private PhaseTrack? _phaseTrack;
    private Control? _buildingBrowser;
    private string? _browserBuilding;
    private int _browserScroll;
    private bool _browserReadyOnly;
    private readonly HashSet<string> _browserResources = new();
    private Control? _confirmationOverlay;
    /// <summary>
    /// Starts at 3 rather than 0, so a crisis shown before any reveal sequence runs appears fully
    /// revealed.
    /// </summary>
    private int _crisisRevealStage = 3;
    private readonly DataLoaderService _data = new();
    private bool _busy;
    private bool _hasOngoingSavedGame;
    private string _message = "";
    private string? _buildingsSignature, _lootSignature;
    private bool _handAuto;
    private float _handLeave;
    private readonly HashSet<string> _offered = new(), _requested = new();
    private bool _crisisLootNeeded;
    private readonly PackedScene _cardScene = GD.Load<PackedScene>("res://Scenes/UI/Card.tscn");
    /// <summary>
    /// Assumed true at start, before any pointer enter or exit notification arrives.
    /// </summary>
    private bool _pointerInsideWindow = true;
    private Control? _endOverlay;
    private Button? _abandonButton;
    private Control? _helpOverlay;
    private string _helpTopic = "Introduction";
    private List<Crisis> _helpCrises = new();
    /// <summary>
    /// The last two entries differ from the title rule: "Trade" reuses the "gameflow" rules key, so
    /// both topics open the same rules text.
    /// </summary>
    private readonly (string title, string resource, string rules)[] _helpTopics =
    {
     ("Introduction", "Introduction", "introduction"),
     ("Overview", "Game Overview", "gameoverview"),
     ("GameFlow", "Game Flow", "gameflow"),
     ("Phases", "Phases", "phases"),
     ("Buildings", "Buildings", "buildings"),
     ("Resources", "Resources", "resources"),
     ("Upkeep", "Upkeep", "upkeep"),
     ("CrisisCards", "Crisis Cards", "crisiscards"),
     ("Scoring", "Scoring", "scoring"),
     ("AboutUs", "About Us", "aboutus"),
     ("Trade", "Trade", "gameflow")
    };
    private bool _introducing, _introDealing, _introMarker;
    private readonly HashSet<int> _introducedSlots = new();
    private Control? _welcomeOverlay;
    private Panel? _menuStatisticsSummary;
    private Label? _menuGames, _menuVictories;
    private Label? _menuWinRate;
    private bool _onlineIdentitySaving, _onlineWasActive, _statisticsQuitting;
    /// <summary>
    /// Guards against saving the same online identity twice in one session.
    /// </summary>
    private readonly HashSet<Guid> _savedOnlineIdentities = new();
    private Control? _roundStartOverlay;
    private bool _roundStartPending;
    /// <summary>
    /// Parsed as _game != null &amp;&amp; _winner == null &amp;&amp; (_phase is D or R1), since the
    /// pattern combinator binds tighter than &amp;&amp;; no briefing is wanted once a winner
    /// exists.
    /// </summary>
    private bool NeedsRoundBriefing => _game != null && _winner == null
     && _phase is GamePhase.D or GamePhase.R1;
    private Control? _settingsOverlay;
    private GameSettings _settings = new();
    private double _statisticsCheckpoint;
    private Control? _statisticsPrivacyOverlay;
    private bool _statisticsPrivacyShown;
    private StatisticsOverview? _statisticsView;
    private Button? _statisticsButton;
    private Control? _statisticsReturnFocus;
    private readonly ActivePlayClock _playClock = new();
    private TutorialDialog? _tutorial;
    private bool _tutorialTransition;
    /// <summary>
    /// Derived from the dialog reference, so clearing _tutorial is what releases blocked actions.
    /// </summary>
    private bool TutorialBlocksActions => _tutorial != null;
    private Control? _victoryOverlay;
}
