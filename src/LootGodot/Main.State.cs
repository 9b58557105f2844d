/*
 * Holds Main's core state: the game service and building catalog, the current game and save slot,
 * and UI flags. Present calls ApplyDrawVisibility and Render only while _game is non-null.
 */
using System;
using Godot;
using loot.Models;
using loot.Services;

namespace LootGodot;

public partial class Main : Control
{
    private GameService _games = null!;
    private BuildingDataCollection _catalog = null!;
    private GameState? _game;
    private int? _slot;
    /// <summary>
    /// While set, ShowAbout returns without opening the dialog.
    /// </summary>
    private bool _busy;
    private bool _hasOngoingSavedGame;
    private Building? _selectedLoss;
    private Action? _confirmAction;
    private string _buildingsSignature = "";
    private string _lootSignature = "";
    private bool _handAuto;
    private float _handLeave;
    private GamePhase? _drawerPhase;
    private bool _crisisLootNeeded;
    private int? _drawerSlot;
}
