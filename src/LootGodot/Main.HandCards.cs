/*
 * Tracks hand cards by instance id, compared ordinally: cards hidden during a draw animation, the
 * hand's order while drawing, and cards offered as payment.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace LootGodot;

public partial class Main
{
    private Control? _confirmationOverlay;
    private readonly HashSet<string> _hiddenDraws = new(StringComparer.Ordinal);
    /// <summary>
    /// Read by OrderedHandCards and emptied when a presentation ends.
    /// </summary>
    private readonly List<string> _drawHandOrder = [];
    /// <summary>
    /// StageUpkeep animates a payment only when this set is non-empty.
    /// </summary>
    private readonly HashSet<string> _offered = new(StringComparer.Ordinal);
}
