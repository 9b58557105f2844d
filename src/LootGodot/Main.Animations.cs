/*
 * Plays the board's short scripted animations on a temporary overlay layer: the phase marker
 * moving, loot cards being drawn, the crisis card reveal, and upkeep food and payment. Each
 * sequence runs through Present. Present refuses to start while another sequence plays or the
 * board is hidden. Otherwise it creates the layer, awaits the sequence, and in its finally block
 * clears draw bookkeeping, resets display overrides, removes the layer and re-renders. Inside a
 * sequence, Motion drives eased per-frame updates and unwinds by exception on a skip request or a
 * closed scene. Props are image copies placed on the layer and moved with Fly, while real hand
 * cards stay hidden through _hiddenDraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class Main
{
    /// <summary>
    /// Set only while Present runs and nulled in its finally block; Prop dereferences it with !, so
    /// props can only be created while it is set.
    /// </summary>
    private Control? _animationLayer;
    /// <summary>
    /// Food value shown during StageUpkeep, starting at the preview's available food and lowered
    /// once the food icon lands; Present resets it to null unless retainFoodDisplay is passed.
    /// </summary>
    private int? _displayFood;
    /// <summary>
    /// Cleared to null at the end of every presentation.
    /// </summary>
    private int? _displayAvailableTeams;
    /// <summary>
    /// Re-entrancy guard: while true, a second Present call returns at once without running its
    /// sequence.
    /// </summary>
    private bool _presenting;
    /// <summary>
    /// CheckResourceSkip throws only when both this and _skipResourcesRequested are true.
    /// </summary>
    private bool _resourcePresentationActive;
    private bool _skipResourcesRequested;
    private bool _advanceAfterResources;
    /// <summary>
    /// Numbers smoke-test screenshots; it is pre-incremented, so the first capture is numbered 001.
    /// </summary>
    private int _animationCapture;

    /// <summary>
    /// With no recorded draw order, cards sort by Id (ordinal), then by InstanceId. Otherwise each
    /// card sorts by its index in _drawHandOrder; a card missing from that list gets -1, so it
    /// sorts first, and the stable sort keeps such cards in their original order.
    /// </summary>
    private IEnumerable<LootCard> OrderedHandCards()
    {
        if (_drawHandOrder.Count == 0)
        {
            return Player.LootCards.OrderBy(c => c.Id, StringComparer.Ordinal).ThenBy(c => c.InstanceId);
        }
        return Player.LootCards.OrderBy(c => _drawHandOrder.IndexOf(c.InstanceId));
    }

    /// <summary>
    /// The exception is caught and swallowed by Present, so the rest of the sequence is abandoned
    /// while Present's cleanup still runs.
    /// </summary>
    private void CheckResourceSkip()
    {
        if (_resourcePresentationActive && _skipResourcesRequested)
        {
            throw new ResourcePresentationSkippedException();
        }
    }

    /// <summary>
    /// Becomes false once Main is freed or leaves the scene tree; Motion checks it around every
    /// frame wait.
    /// </summary>
    private bool PresentationAlive =>
        GodotObject.IsInstanceValid(this) && IsInsideTree();

    /// <summary>
    /// Only runs when "--smoke-test" is among the user arguments and the display server is not
    /// headless, since a headless run has no rendered frame to read back.
    /// </summary>
    private async Task CaptureAnimation(string name)
    {
        if (!OS.GetCmdlineUserArgs().Contains("--smoke-test") ||
            DisplayServer.GetName() == "headless")
        {
            return;
        }

        // Waits for FramePostDraw so the viewport texture holds the finished frame. The file name
        // comes out like sequence-003-loot-arrival.png for the third capture.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = GetViewport().GetTexture().GetImage();
        var directory = ProjectSettings.GlobalizePath(
            "res://../_local/godot-verification/");
        image.SavePng(directory + $"sequence-{++_animationCapture:D3}-{name}.png");
    }

    /// <summary>
    /// Each frame it checks for a skip, passes the smoothstep-eased progress to update, waits one
    /// process frame and then adds the frame delta. Because the delta is added after the wait, the
    /// first update always receives 0.
    /// </summary>
    private async Task Motion(double seconds, Action<float> update)
    {
        var elapsed = 0.0;
        while (PresentationAlive && elapsed < seconds)
        {
            CheckResourceSkip();
            var value = (float)Math.Min(1, elapsed / seconds);
            // Smoothstep 3t² − 2t³: for example, a raw 0.25 gives 0.0625 × 2.5 = 0.15625, so
            // motion starts and ends slowly.
            value = value * value * (3 - 2 * value);
            update(value);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!PresentationAlive)
            {
                // A closed scene unwinds the whole sequence; Present does not catch this
                // exception, so it reaches the caller after cleanup.
                throw new OperationCanceledException("Presentation scene closed.");
            }

            elapsed += GetProcessDeltaTime();
        }

        if (!PresentationAlive)
        {
            throw new OperationCanceledException("Presentation scene closed.");
        }

        // The final update(1) guarantees the end state even when frame deltas overshoot the
        // duration. With seconds ≤ 0 the loop is skipped and only this call happens.
        CheckResourceSkip();
        update(1);
    }

    /// <summary>
    /// A pause is a Motion with a no-op update, so it still honors skip requests and scene closure.
    /// </summary>
    private Task Pause(double seconds = Tempo.Consequence) => Motion(seconds, _ => { });

    private async Task Present(
        Func<Task> sequence,
        bool retainFoodDisplay = false)
    {
        if (_presenting || !N<Control>("Board").Visible)
        {
            return;
        }

        // The layer is drawn at ZIndex 200 above the board, and MouseFilter Ignore lets clicks
        // pass through to the controls beneath.
        _presenting = true;
        var layer = _animationLayer = new Control
        {
            Name = "AnimationLayer",
            ZIndex = 200,
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(layer);
        // Anchors are set after AddChild so the layer fills Main; OnLayer's coordinates rely on
        // the layer and Main sharing an origin.
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        try
        {
            await sequence();
        }
        catch (ResourcePresentationSkippedException)
        {
        }
        finally
        {
            // Clearing the draw bookkeeping returns the hand to its normal Id/InstanceId order and
            // unhides every card, even if the sequence stopped halfway.
            _drawHandOrder.Clear();
            _hiddenDraws.Clear();
            // ApplyDrawVisibility and Render look up board nodes and game data, so they are
            // skipped once the scene is gone or no game is loaded.
            if (PresentationAlive && _game is not null)
            {
                ApplyDrawVisibility();
            }

            if (GodotObject.IsInstanceValid(_phaseTrack))
            {
                // Resets the marker arc in case PhaseArrival was interrupted mid-lift.
                _phaseTrack.MarkerLift = 0;
                _phaseTrack.QueueRedraw();
            }

            if (!retainFoodDisplay)
            {
                _displayFood = null;
            }
            _displayAvailableTeams = null;
            _presenting = false;
            _animationLayer = null;
            if (GodotObject.IsInstanceValid(layer))
            {
                // Detaching the layer right away removes its props from view this frame; QueueFree
                // then releases the node and its children later.
                layer.GetParent()?.RemoveChild(layer);
                layer.QueueFree();
            }

            if (PresentationAlive && _game is not null)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Maps the control's global centre back into Main's local space through the inverse canvas
    /// transform. Because the layer covers Main exactly, the result is a centre point on the layer.
    /// </summary>
    private Vector2 OnLayer(Control control) =>
        GetGlobalTransformWithCanvas().AffineInverse() *
        control.GetGlobalRect().GetCenter();

    private TextureRect Prop(string asset, Vector2 center, Vector2 size)
    {
        var prop = new TextureRect
        {
            Texture = Card.LoadImage(asset),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The size is set before PivotOffset so the pivot sits at the centre, which lets
        // RevealCrisis's x-scale flip shrink around the middle. Position is the top-left corner: a
        // 120×160 prop centred at (500, 300) lands at (440, 220).
        _animationLayer!.AddChild(prop);
        prop.Size = size;
        prop.PivotOffset = size / 2;
        prop.Position = center - size / 2;
        return prop;
    }

    /// <summary>
    /// The destination is a centre point; it is converted to a top-left corner using the prop's
    /// size at the start. The validity check covers props freed mid-flight.
    /// </summary>
    private async Task Fly(Control prop, Vector2 destination, double duration = Tempo.Move)
    {
        var from = prop.Position;
        var to = destination - prop.Size / 2;
        await Motion(duration, t =>
        {
            if (GodotObject.IsInstanceValid(prop))
            {
                prop.Position = from.Lerp(to, t);
            }
        });
    }

    /// <summary>
    /// Inside a presentation, the marker slides from the current phase index to the new one along a
    /// sine arc that peaks 24 px high at the midpoint. The fractional MarkerIndex is then committed
    /// as the integer PhaseIndex.
    /// </summary>
    private async Task PhaseArrival(GamePhase phase)
    {
        await Present(async () =>
        {
            var previous = _phaseTrack.PhaseIndex;
            var target = RoundFlow.Index(phase);
            await Motion(Tempo.Move, t =>
            {
                _phaseTrack.MarkerIndex = Mathf.Lerp(previous, target, t);
                _phaseTrack.MarkerLift = Mathf.Sin(t * Mathf.Pi) * 24;
                _phaseTrack.QueueRedraw();
            });
            _phaseTrack.MarkerLift = 0;
            _phaseTrack.PhaseIndex = target;
            await Pause(Tempo.Reaction);
        });
    }

    /// <summary>
    /// With no cards, it returns before touching any state or playing anything.
    /// </summary>
    private async Task DrawPresentation(IReadOnlyList<LootCard> cards)
    {
        if (cards.Count == 0)
        {
            return;
        }

        // On the first draw of a presentation, the order is seeded with cards already shown (not
        // hidden and not among the new cards), so existing cards keep their places and the new
        // ones are appended after them.
        if (_drawHandOrder.Count == 0)
        {
            var previous = OrderedHandCards()
                .Where(c => !_hiddenDraws.Contains(c.InstanceId) &&
                    !cards.Any(d => d.InstanceId == c.InstanceId))
                .Select(c => c.InstanceId)
                .ToList();
            _drawHandOrder.AddRange(previous);
        }

        // New cards are hidden before the hand is re-rendered so they never flash in before their
        // prop arrives.
        _hiddenDraws.UnionWith(cards.Select(c => c.InstanceId));
        RenderLoot();
        ApplyDrawVisibility();
        _handAuto = true;
        await Pause(Tempo.Reaction);

        // The draw pile rests 130 px from the right edge at 55% of the height; it enters from 300
        // px further right and leaves the same way.
        var pileCenter = new Vector2(Size.X - 130, Size.Y * 0.55f);
        var pile = Prop("lootcard_back.png", pileCenter + new Vector2(300, 0),
            new Vector2(120, 160));
        await Fly(pile, pileCenter);

        // Cards fly in batches of five: seven cards become one batch of 5 and one of 2.
        for (var start = 0; start < cards.Count; start += 5)
        {
            var batch = cards.Skip(start).Take(5).ToList();
            _drawHandOrder.AddRange(batch.Select(c => c.InstanceId));
            RenderLoot();
            ApplyDrawVisibility();
            var handNodes = N<Control>("LootCards").GetChildren().OfType<Card>()
                .ToList();
            foreach (var node in handNodes)
            {
                // Show turns Visible back on for this batch, but ApplyDrawVisibility just left
                // their Modulate transparent. The cards therefore take their layout slots and can
                // be measured without being seen.
                if (batch.Any(c => c.InstanceId ==
                    (string)node.GetMeta("loot_instance", default)))
                {
                    node.Show();
                }
            }

            await Pause(Tempo.Reaction);
            // Destination centres are keyed by instance id, read after the pause, so positions
            // reflect the re-rendered hand.
            var destinations = handNodes.ToDictionary(
                node => (string)node.GetMeta("loot_instance", default),
                OnLayer
            );
            var batchProps = batch.Select((card, i) =>
            {
                var prop = Prop("lootcard_back.png", pileCenter,
                    new Vector2(112, 150));
                return (card, prop, i);
            }).ToList();
            // Staggered arrival: each prop's progress is 1.4t − 0.09i, clamped to the range 0 to
            // 1. Card 0 lands at t ≈ 0.71 and card 4 at t ≈ 0.97, so even a full batch lands
            // within the motion.
            await Motion(Tempo.Move + Tempo.Stagger * (batchProps.Count - 1), t =>
            {
                foreach (var (card, prop, i) in batchProps)
                {
                    var timed = Mathf.Clamp(t * 1.4f - i * 0.09f, 0, 1);
                    prop.Position = (pileCenter - prop.Size / 2).Lerp(
                        destinations[card.InstanceId] - prop.Size / 2, timed);
                }
            });
            await CaptureAnimation("loot-arrival");
            foreach (var (card, prop, _) in batchProps)
            {
                // Flips each prop face-up; hyphens in the Id become underscores, so an Id "a-b"
                // loads loot_a_b.png.
                prop.Texture = Card.LoadImage(
                    "loot_" + card.Id.Replace('-', '_') + ".png");
            }
            await Pause(Tempo.Reaction);
            foreach (var (card, prop, _) in batchProps)
            {
                // Once the props are freed and their ids unhidden, ApplyDrawVisibility reveals the
                // real cards in the same spots.
                prop.QueueFree();
                _hiddenDraws.Remove(card.InstanceId);
            }
            ApplyDrawVisibility();
            RenderModernHeader();
        }

        await Fly(pile, pileCenter + new Vector2(300, 0));
        pile.QueueFree();
    }

    /// <summary>
    /// Sets both Visible and Modulate, so cards that are no longer hidden return to full white even
    /// if they were dimmed or made transparent earlier.
    /// </summary>
    private void ApplyDrawVisibility()
    {
        foreach (var node in N<Control>("LootCards").GetChildren().OfType<Card>())
        {
            var hidden = _hiddenDraws.Contains(
                (string)node.GetMeta("loot_instance", default));
            node.Visible = !hidden;
            node.Modulate = hidden ? Colors.Transparent : Colors.White;
        }
    }

    /// <summary>
    /// A crisis card slides off a pile onto the phase art and flips over by shrinking its x-scale
    /// to zero, swapping in the art's texture and growing back. The crisis reveal stage is then
    /// advanced from 1 to 3 with pauses between.
    /// </summary>
    private async Task RevealCrisis()
    {
        await Present(async () =>
        {
            var art = N<TextureRect>("PhaseArt");
            var description = N<Label>("CrisisDescription");
            // The real art and description stay transparent during the flight; the finally block
            // restores them even if the sequence is skipped or the scene closes.
            art.Modulate = Colors.Transparent;
            description.Modulate = Colors.Transparent;
            try
            {
                var center = new Vector2(Size.X - 130, Size.Y * 0.5f);
                var pile = Prop("crisiscard_back.png", center + new Vector2(300, 0),
                    new Vector2(140, 186));
                await Fly(pile, center);
                var top = Prop("crisiscard_back.png", center, art.Size);
                await Fly(top, OnLayer(art));
                await CaptureAnimation("crisis-draw");
                await Motion(Tempo.Reaction, t => top.Scale = new Vector2(1 - t, 1));
                top.Texture = art.Texture;
                await Motion(Tempo.Reaction, t => top.Scale = new Vector2(t, 1));
                await Fly(pile, center + new Vector2(300, 0));
                pile.QueueFree();
                top.QueueFree();
            }
            finally
            {
                if (GodotObject.IsInstanceValid(art))
                {
                    art.Modulate = Colors.White;
                }
                if (GodotObject.IsInstanceValid(description))
                {
                    description.Modulate = Colors.White;
                }
            }

            // These stage steps run only if the animation above finished; a skip thrown there
            // jumps straight out of the sequence.
            _crisisRevealStage = 1;
            ApplyCrisisRevealState();
            await Pause();
            _crisisRevealStage = 2;
            ApplyCrisisRevealState();
            await Pause();
            _crisisRevealStage = 3;
            ApplyCrisisRevealState();
        });
    }

    /// <summary>
    /// The food icon flies from a fixed point near the top to the team supply list only when food
    /// is actually used. The shown food is lowered after it lands: 10 available and 3 used shows 7.
    /// Payment animation follows when any cards were offered.
    /// </summary>
    private async Task StageUpkeep(
        UpkeepResult preview,
        bool retainFoodDisplay = false)
    {
        await Present(async () =>
        {
            var supply = GetNode<Control>(
                "Board/Center/PhasePanel/UpkeepVisual");
            _displayFood = preview.FoodAvailable;
            if (preview.FoodUsed > 0)
            {
                var food = Prop("icon_food.png", new Vector2(980, 80),
                    new Vector2(60, 60));
                await Fly(food, OnLayer(supply.GetNode<Control>(
                    "TeamSupplyScroll")));
                food.QueueFree();
                _displayFood = _displayFood - preview.FoodUsed;
                RenderModernHeader();
            }
            if (_offered.Count > 0)
            {
                await AnimatePayment(_offered);
            }
            await Pause(Tempo.Reaction);
        }, retainFoodDisplay);
    }

    /// <summary>
    /// Cards are paired with Card nodes by position: the n-th card in Id/InstanceId order is
    /// matched with the n-th child of LootCards, and only the first min(card count, node count)
    /// pairs are used. Selected nodes are dimmed, copied as props, hidden, and the props rise 45 px
    /// while fading out.
    /// </summary>
    private async Task AnimatePayment(IEnumerable<string> ids)
    {
        _handAuto = true;
        await Pause(Tempo.Reaction);
        var selected = ids.ToHashSet();
        var cards = Player.LootCards.OrderBy(c => c.Id, StringComparer.Ordinal)
            .ThenBy(c => c.InstanceId).ToList();
        var nodes = N<Control>("LootCards").GetChildren().OfType<Card>().ToList();
        for (var index = 0; index < Math.Min(cards.Count, nodes.Count); index++)
        {
            if (selected.Contains(cards[index].InstanceId))
            {
                nodes[index].Modulate = new Color(0.65f, 0.55f, 0.4f, 0.7f);
            }
        }
        await Pause(Tempo.Reaction);
        var props = cards.Select((card, i) => (card, i))
            .Where(x => selected.Contains(x.card.InstanceId) && x.i < nodes.Count)
            .Select(x => Prop("loot_" + x.card.Id.Replace('-', '_') + ".png",
                OnLayer(nodes[x.i]), new Vector2(120, 160))).ToList();
        for (var index = 0; index < Math.Min(cards.Count, nodes.Count); index++)
        {
            if (selected.Contains(cards[index].InstanceId))
            {
                nodes[index].Modulate = Colors.Transparent;
            }
        }
        // Start positions are captured once so every frame offsets from the origin instead of
        // compounding the movement.
        var starts = props.Select(prop => prop.Position).ToArray();
        await Motion(Tempo.Move, t =>
        {
            for (var i = 0; i < props.Count; i++)
            {
                props[i].Position = starts[i] - new Vector2(0, 45 * t);
                props[i].Modulate = new Color(1, 1, 1, 1 - t);
            }
        });
        foreach (var prop in props)
        {
            prop.QueueFree();
        }
    }
}
