/*
 * Holds the menu statistics labels, the online statistics and launch reporting clients, and their
 * flags. The null! fields are unassigned at construction and must be set before use.
 */
using Godot;
using LootGodot.Statistics;

namespace LootGodot;

public partial class Main
{
    private int? _displayStorage;
    private Control? _welcomeOverlay;
    private Panel _menuStatisticsSummary = null!;
    private Label _menuGames = null!;
    private Label _menuVictories = null!;
    private Label _menuWinRate = null!;
    private StatisticsClient _onlineStatistics = null!;
    private LaunchReporter _launchReporter = null!;
    private bool _onlineIdentitySaving;
    private bool _onlineWasActive;
    private bool _statisticsQuitting;
}
