/*
 * Holds the settings and statistics overlay state; a non-null _settingsOverlay or _statisticsView
 * makes ShowAbout refuse to open.
 */
using Godot;

namespace LootGodot;

public partial class Main
{
    private Control? _settingsOverlay;
    private double _statisticsCheckpoint;
    private Control? _statisticsPrivacyOverlay;
    private bool _statisticsPrivacyShown;
    private StatisticsOverview? _statisticsView;
    private Button? _statisticsButton;
    private Control? _statisticsReturnFocus;
}
