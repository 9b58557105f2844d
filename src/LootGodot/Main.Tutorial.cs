/*
 * Holds the tutorial dialog, its current step and a transition flag.
 */
using loot.Models;

namespace LootGodot;

public partial class Main
{
    private TutorialDialog? _tutorial;
    private TutorialStep? _tutorialStep;
    private bool _tutorialTransition;
}
