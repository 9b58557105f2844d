/*
 * Holds the victory overlay reference for Main.
 */
using Godot;

namespace LootGodot;

public partial class Main
{
    private Control? _victoryOverlay;
}
