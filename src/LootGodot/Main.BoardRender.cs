/*
 * Redraws the player's board from the current game state, and is called again after every change.
 * Render fills the header labels, resource boxes, phase marker and buttons, then hands off to
 * RenderSettlement, RenderBuildings and RenderLoot. Settlement slots are rebuilt on every call,
 * and their click handlers change the player's state, save and call Render again. The building
 * list and the hand are rebuilt only when a signature string built from the state they depend on
 * differs from the cached one. The choosingLoss flag, worked out once in Render, drives slot
 * selection, button text and button placement.
 */
using Godot;
using loot.Models;
using loot.Rules;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LootGodot;

public partial class Main : Control
{
    private void Render()
    {
        GameState game = _game;
        PlayerState me = Player;
        RenderModernHeader();
        N<Label>("Stats").Text = $"{me.Player.Name} · {me.AvailableTeamTokens} available Teams · {me.ExhaustedTeamTokens} exhausted";
        N<ResourceBox>("DefenseBox").SetCount(me.Defense);
        N<ResourceBox>("FoodBox").SetCount(me.Food);
        N<ResourceBox>("PointsBox").SetCount(me.Points);
        N<ResourceBox>("StorageBox").SetCount(me.LootStorage);
        N<ResourceBox>("TeamsBox").SetTeams(me.AvailableTeamTokens, me.ExhaustedTeamTokens);
        int phaseIndex = RoundFlow.Index(game.CurrentPhase);
        TextureRect marker = N<TextureRect>("PhaseMarker");
        marker.Size = new Vector2(44, 44);
        // Fractions of the 900-wide phase meter, one for each of six phases, so phaseIndex must be
        // 0 to 5. Subtracting 22, half the marker's 44 width, centres the marker. For example,
        // index 0 gives 900 × 0.0953 − 22 ≈ 63.8.
        float[] phaseX = { 0.0953f, 0.2555f, 0.4175f, 0.5777f, 0.7400f, 0.9006f };
        marker.Position = new Vector2(900.0f * phaseX[phaseIndex] - 22.0f, 96.007997f);
        string phaseHeading = game.CurrentPhase == GamePhase.GetResources ? "GET RESOURCES" : RoundFlow.Name(game.CurrentPhase).ToUpperInvariant();
        N<Label>("PhaseTitle").Text = $"ROUND {game.Turn}  ·  {phaseHeading}";
        N<Label>("Message").Text = _message;
        // True only during a crisis after the base effects and the loot discards are resolved but
        // before the building loss is.
        bool choosingLoss = game.CurrentPhase == GamePhase.Crisis && game.CrisisProgress.BaseEffectsApplied && game.CrisisProgress.LootResolved && !game.CrisisProgress.BuildingResolved;
        N<Control>("Settlement").Visible = true;
        // Hidden during setup and while a loss is being chosen. During GetResources it is hidden
        // until resources have been resolved for the current turn.
        N<Control>("PhasePanel").Visible = game.CurrentPhase is not GamePhase.Setup && !choosingLoss && (game.CurrentPhase != GamePhase.GetResources || game.ResourceResolvedRound == game.Turn);
        N<Button>("Trade").Visible = game.CurrentPhase == GamePhase.Caravan;
        // Disabled once this player has finished the caravan, when either side is empty, or when
        // the offered value is below the requested value. Offering 3+2=5 against a request of 6
        // disables it, while 6 against 6 is allowed.
        N<Button>("Trade").Disabled = game.CompletedCaravanPlayers.Contains(me.Player.Id) || _offered.Count == 0 || _requested.Count == 0 ||
                                      me.LootCards.Where(c => _offered.Contains(c.InstanceId)).Sum(c => c.Value) <
                                      game.Caravan.Where(c => _requested.Contains(c.InstanceId)).Sum(c => c.Value);
        N<Button>("Next").Text = game.CurrentPhase switch { GamePhase.Caravan => "Finish caravan", GamePhase.Assignments => "Finish assignments", GamePhase.Construction => "Constructing…", GamePhase.Crisis => choosingLoss ? "Confirm building loss" : game.CrisisProgress.BaseEffectsApplied ? "Confirm discarded cards" : "Continue", GamePhase.Upkeep => "Supply teams", _ => "Continue to caravan" };
        // In loss mode a building must be picked first. During the crisis discard step exactly
        // Preview.LootToDiscard cards must be selected.
        N<Button>("Next").Disabled = (choosingLoss && _selectedLoss == null) || (game.CurrentPhase == GamePhase.Crisis && game.CrisisProgress.BaseEffectsApplied && !game.CrisisProgress.LootResolved && _offered.Count != game.CrisisProgress.Preview.LootToDiscard);
        N<Button>("CancelSelection").Visible = _slot.HasValue;
        RenderSettlement(choosingLoss);
        RenderBuildings();
        RenderLoot();
        RenderPhase();
        UpdateDrawerPhase();
        GetNode<Label>("Board/Center/RazeInstruction").Visible = choosingLoss;
        GetNode<Control>("Board/Center/SettlementFrame").Position = new Vector2(0, 0);
        GetNode<Control>("Board/Center/PhaseMeter").Position = new Vector2(265.0f, 720.0f);
        // Loss mode replaces the text chosen by the switch above and moves the button to a
        // different spot.
        if (choosingLoss)
        {
            N<Button>("Next").Show();
            N<Button>("Next").Text = "Raze building";
            Place(N<Button>("Next"), 1466.0f, 72.0f, 210, 62);
        }
        else Place(N<Button>("Next"), 1630.0f, 102.0f, 210, 60);
        // Shown only during assignments and only when there is text. This keeps the loss-mode text
        // written by RenderSettlement hidden, because that mode happens in the crisis phase.
        N<Label>("Message").Visible = game.CurrentPhase == GamePhase.Assignments && N<Label>("Message").Text.Length > 0;
        // Runs after all the visibility settings above, so a finished game always hides these
        // controls.
        if (game.Outcome != GameOutcome.None)
        {
            N<Control>("PhasePanel").Hide();
            if (game.Outcome == GameOutcome.Victory) ShowVictory(); else ShowEndGame();
            N<Button>("Next").Hide();
            N<Button>("Trade").Hide();
        }
        RenderIntroduction();
        RenderRoundStartState();
        RenderTutorialState();
        QueueTutorialCheck();
    }
    private void RenderSettlement(bool chooseBuilding)
    {
        GridContainer g = N<GridContainer>("Settlement"); Clear(g);
        bool assignments = _game.CurrentPhase == GamePhase.Assignments;
        for (int index = 0; index < GameConstants.SETTLEMENT_SLOTS; index++)
        {
            int slot = index;
            // A slot can hold both a constructed building and one under construction. Sorting by
            // IsUnderConstruction descending puts the one under construction first, so that is the
            // one shown.
            Building b = Player.Buildings.Where(r => r.SettlementSlotIndex == slot).OrderByDescending(y => y.IsUnderConstruction).FirstOrDefault();
            Card c = AddCard(g); c.CustomMinimumSize = new Vector2(270, 226);
            // Empty slots respond only during assignments. Clicking the selected slot again clears
            // the selection.
            if (b == null) c.ConfigureEmpty(assignments ? () =>
            {
                // Clicks are ignored while an action runs, a presentation plays, a round start is
                // pending or the tutorial blocks input.
                if (_busy || _presenting || _roundStartPending || TutorialBlocksActions) return;
                _slot = _slot == slot ? null : slot;
                _message = _slot.HasValue ? "Choose a blueprint from the building list." : "Choose a settlement ring to build.";
                Render();
            } : null, _slot == slot);
            else
            {
                Action select = chooseBuilding && b.IsConstructed ? () =>
                {
                    if (_busy || _presenting || _roundStartPending || TutorialBlocksActions) return;
                    // Selecting the same building again clears the choice. ReferenceEquals
                    // compares instances, not values.
                    _selectedLoss = ReferenceEquals(_selectedLoss, b) ? null : b;
                    Render();
                } : null;
                // idx is the clicked pip. A pip below the assigned count removes one token, and
                // taking the last token from a building under construction removes the building
                // itself. Any other pip tries to add one token through TryAssign and throws with a
                // message if that fails.
                Action<int> pips = assignments ? idx => Run(async () =>
                {
                    if (idx < b.AssignedTeamTokens)
                    {
                        b.AssignedTeamTokens--;
                        if (b.IsUnderConstruction && b.AssignedTeamTokens == 0) { Player.Buildings.Remove(b); _message = "Construction cancelled. Recipe cards are available again."; }
                    }
                    else if (!BalanceRules.TryAssign(Player, b, 1)) throw new InvalidOperationException("No working Team available, or this building is reserved for an upgrade.");
                    Play("placetoken");
                    await Save();
                    Render();
                }) : null;
                // Offered only for constructed buildings during assignments, and only after the
                // player confirms.
                Action raze = assignments && b.IsConstructed ? () => Confirm($"Raze {b.Name}? This removes the building without a refund.", () => Run(async () =>
                {
                    if (!BalanceRules.Raze(Player, b, _game)) throw new InvalidOperationException("This building is reserved for an upgrade.");
                    _slot = null;
                    await Save();
                    Render();
                })) : null;
                c.ConfigureBuilding(b, b.IsUnderConstruction, Player, select, pips, null, raze, _slot == slot);
                c.ApplySettlementStyle();
                if (chooseBuilding && ReferenceEquals(_selectedLoss, b)) c.ShowRazeSelection();
            }
        }
        // Overwrites the label text that Render set from _message earlier in the same pass.
        if (chooseBuilding) N<Label>("Message").Text = "Choose a constructed building to lose from the settlement.";
    }
    private void RenderBuildings()
    {
        // Concatenates the game id, phase, selected slot, hand instance ids and building ids. The
        // list is rebuilt only when one of these changes.
        string signature = _game.GameId + _game.CurrentPhase + _slot + string.Join(",", Player.LootCards.Select(c => c.InstanceId)) + string.Join(",", Player.Buildings.Select(b => b.Id));
        if (signature == _buildingsSignature) return;
        _buildingsSignature = signature;
        VBoxContainer box = N<VBoxContainer>("AvailableBuildings"); Clear(box);
        foreach (Building source in _catalog.GetAllBuildings())
        {
            Button b = new() { Text = source.Name, TooltipText = source.Description };
            box.AddChild(b);
            b.Pressed += () => OpenBuildingBrowser(source.Id);
        }
    }
    private void RenderLoot()
    {
        // Covers everything that changes which cards appear, their order, whether they are
        // selectable and whether they are marked as relevant.
        string signature = _game.GameId + _game.CurrentPhase + _game.CrisisProgress.BaseEffectsApplied + _game.CrisisProgress.LootResolved + _game.CompletedCaravanPlayers.Contains(Player.Player.Id) + string.Join(",", _drawHandOrder) + string.Join(",", Player.LootCards.Select(c => c.InstanceId)) + string.Join(",", Player.Buildings.Where(b => b.IsUnderConstruction).SelectMany(b => b.RequiredLootCards));
        if (signature == _lootSignature)
        {
            // With an unchanged signature the existing cards stay, and only their selection
            // highlight is refreshed from _offered.
            foreach (Card c in N<Control>("LootCards").GetChildren().OfType<Card>()) c.UpdateLootSelection(_offered.Contains((string)c.GetMeta("loot_instance")));
            return;
        }
        _lootSignature = signature;
        Control hand = N<Control>("LootCards");
        // Keyed by loot instance id, so a redrawn card starts where its old one was. ToDictionary
        // throws if two cards share an id.
        Dictionary<string, Vector2> previousPositions = hand.GetChildren().OfType<Card>().ToDictionary(card => (string)card.GetMeta("loot_instance"), card => card.Position);
        Clear(hand);
        // Counts how many copies of each loot id the buildings under construction still need. Each
        // matching card uses up one count, so if a recipe needs two copies and the hand holds
        // three, only the first two in hand order are marked relevant.
        Dictionary<string, int> needed = Player.Buildings.Where(b => b.IsUnderConstruction).SelectMany(b => b.RequiredLootCards).GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        foreach (LootCard loot in OrderedHandCards())
        {
            bool relevant = needed.GetValueOrDefault(loot.Id) > 0;
            if (relevant) needed[loot.Id]--;
            // Cards can be selected in upkeep, in the caravan until this player finishes it, and
            // during the crisis discard step.
            bool select = _game.CurrentPhase == GamePhase.Upkeep || (_game.CurrentPhase == GamePhase.Caravan && !_game.CompletedCaravanPlayers.Contains(Player.Player.Id)) || (_game.CurrentPhase == GamePhase.Crisis && _game.CrisisProgress.BaseEffectsApplied && !_game.CrisisProgress.LootResolved);
            Card c = AddCard(hand); c.CustomMinimumSize = new Vector2(150, 200); c.Size = new Vector2(150, 200);
            c.SetMeta("loot_instance", loot.InstanceId);
            if (previousPositions.TryGetValue(loot.InstanceId, out Vector2 previousPosition)) c.Position = previousPosition;
            c.ConfigureLoot(loot, select ? () => Toggle(_offered, loot.InstanceId) : null, _offered.Contains(loot.InstanceId), relevant);
        }
    }
    /// <summary>
    /// Sets the position and the size together, so each layout call fully decides where the control
    /// is and how big it is.
    /// </summary>
    private static void Place(Control control, float x, float y, float width, float height)
    {
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(width, height);
    }
}
