/*
 * Declares the instance state of the partial Main control: sets of strings, ints and Guids for
 * membership checks, a preloaded card scene, a fixed help-topic table, and data, settings and
 * play-clock objects created with each Main.
 */
namespace LootGodot;

using System;
using System.Collections.Generic;
using loot.Models;
using loot.Rules;
using loot.Services;
using Godot;

public partial class Main : Control
{
    private readonly HashSet<string> _browserResources = new();
    private int _crisisRevealStage = 3;
    private readonly DataLoaderService _data = new();
    private string _message = "";
    private readonly HashSet<string> _requested = new();
    /// <summary>
    /// GD.Load runs in the field initializer, so the card scene is loaded once as each Main is
    /// constructed, before any of its methods run.
    /// </summary>
    private readonly PackedScene _cardScene = GD.Load<PackedScene>("res://Scenes/UI/Card.tscn");
    private bool _pointerInsideWindow = true;
    /// <summary>
    /// Equals the first Id in the help-topic table, so the starting topic names an existing entry.
    /// </summary>
    private string _helpTopic = "Introduction";
    private List<Crisis> _helpCrises = new();
    /// <summary>
    /// The last entry differs from the naming rule: "Trade" reuses the "gameflow" icon, so both
    /// topics show the same icon.
    /// </summary>
    private readonly (string Id, string Title, string Icon)[] _helpTopics =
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
    /// <summary>
    /// As a HashSet, this keeps each slot number once; adding a slot that is already present
    /// changes nothing.
    /// </summary>
    private readonly HashSet<int> _introducedSlots = new();
    private readonly HashSet<Guid> _savedOnlineIdentities = new();
    private GameSettings _settings = new();
    private readonly ActivePlayClock _playClock = new();
}
