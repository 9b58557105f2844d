/*
 * Holds the round-start overlay reference and a pending flag for Main.
 */
using Godot;

namespace LootGodot;

public partial class Main
{
    private Control? _roundStartOverlay;
    private bool _roundStartPending;
}
