/*
 * Animates the end of the resource phase and shows the round-start briefing.
 * PresentResourcePhaseResults first shows the production gains, then goes through each building
 * under construction. For each one it animates paying the loot cards, completes the building
 * through BalanceRules, and flies the freed team tokens back to the header. ShowRoundBriefing can
 * optionally prepare and save the phase, then builds a modal overlay and waits for the player to
 * press Begin. It stores the briefed round, and its finally block always clears the shared overlay
 * and pending flags and re-renders.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using loot.Models;
using loot.Rules;
using Godot;

namespace LootGodot;

public partial class Main : Control
    {
        /// <summary>
        /// Durations passed to Motion, Fly and Pause. Stagger is not used in this part of the
        /// class.
        /// </summary>
        private static class Tempo
        {
            public const double Reaction = .2;
            public const double Move = .38;
            public const double Consequence = .5;
            public const double Stagger = .07;
            public const double ConstructionResult = 1.2;
        }

        /// <summary>
        /// oldLootCards holds the instance ids the player had before the phase, so only cards
        /// gained since then are presented as new.
        /// </summary>
        private async Task PresentResourcePhaseResults(HashSet<string> oldLootCards)
        {
            await PresentProduction(
                _game!.ResourceResults.Where(v => v.PlayerId == _game.MainPlayerId).ToList(),
                Player.LootCards.Where(c => !oldLootCards.Contains(c.InstanceId)).ToList());
            N<Control>("PhasePanel").Hide();
            bool constructed = false;
            // ToList fixes the set of buildings before any of them is completed inside the loop.
            foreach (var b in Player.Buildings.Where(b => b.IsUnderConstruction).ToList())
            {
                var paid = new List<string>();
                // Each required card id takes a different matching instance, so a recipe needing
                // two of the same card pays two separate cards.
                if (b.IsFullyAssigned && BalanceRules.HasRecipe(Player, b))
                    foreach (var id in b.RequiredLootCards)
                        paid.Add(Player.LootCards.First(c => c.Id == id && !paid.Contains(c.InstanceId)).InstanceId);
                else { BalanceRules.CompleteConstruction(_game!, Player, b); continue; }
                await AnimatePayment(paid);
                int slot = b.SettlementSlotIndex!.Value, tokens = b.AssignedTeamTokens;
                var card = N<GridContainer>("Settlement").GetChild<Control>(slot);
                var source = OnLayer(card);
                card.PivotOffset = card.Size / 2;
                // Squeezes the card to zero width before re-rendering, so the finished card can
                // unfold into the same slot.
                await Motion(Tempo.Reaction, t => card.Scale = new Vector2(1 - t, 1));
                // The available-token count is read before completion, so the header can count up
                // from the old value as each token lands.
                int first = Player.AvailableTeamTokens;
                if (!BalanceRules.CompleteConstruction(_game!, Player, b)) continue;
                constructed = true;
                // Pins the displayed count at the old value while RenderSettlement and RenderLoot
                // run, so the header does not jump ahead of the flying tokens.
                _displayAvailableTeams = first;
                RenderSettlement(false); RenderLoot();
                var finished = N<GridContainer>("Settlement").GetChild<Control>(slot);
                finished.PivotOffset = finished.Size / 2; finished.Scale = new Vector2(0, 1);
                await Motion(Tempo.Reaction, t => finished.Scale = new Vector2(t, 1));
                Play("playcard");
                for (int i = 0; i < tokens; i++)
                {
                    // Token art cycles through ten images, so the eleventh token (i = 10) reuses
                    // team_1.png.
                    var tokenProp = Prop("team_" + (i % 10 + 1) + ".png", source + new Vector2(70, 65), new Vector2(55, 70));
                    // Each token lands in the next header slot, 78 pixels apart; with first = 2,
                    // the first token flies to x = 1155 + 2 × 78 = 1311.
                    await Fly(tokenProp, new Vector2(1155 + (first + i) * 78, 89), Tempo.Move);
                    tokenProp.QueueFree(); _displayAvailableTeams = first + i + 1; RenderModernHeader();
                }
                await CaptureAnimation("construction-flip");
            }
            if (constructed) await Pause(Tempo.ConstructionResult);
        }

        private async Task ShowRoundBriefing(bool preparePhase)
        {
            // Skips the briefing when none is needed or when an overlay is already showing, so
            // overlapping calls do not stack panels.
            if (!NeedsRoundBriefing || _roundStartOverlay != null) return;
            _roundStartPending = true;
            Control? overlay = null;
            try
            {
                if (preparePhase)
                {
                    await PreparePhaseAsync();
                    await Save();
                }
                Render();
                int round = _game!.Turn;
                int tier = BalanceRules.TierForRound(round);
                // Escalation only counts when the tier went up from the previous round; round 1
                // never shows it.
                bool escalated = round > 1 && tier > BalanceRules.TierForRound(round - 1);
                // These round numbers match the tier ranges drawn below: tier 1 leads to round 6,
                // tier 2 to round 11, and tier 3 has no next step.
                int? nextEscalation = tier switch { 1 => 6, 2 => 11, _ => null };
                overlay = new Control { Name = "RoundStart", ZIndex = 650 };
                _roundStartOverlay = overlay;
                AddChild(overlay);
                overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                var shade = new ColorRect { Color = new Color(0, 0, 0, .48f) };
                overlay.AddChild(shade);
                shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                var panel = new Control { Name = "Panel", MouseFilter = MouseFilterEnum.Stop };
                overlay.AddChild(panel);
                Place(panel, (Size.X - 1240) / 2, (Size.Y - 775) / 2, 1240, 775);
                var paper = new TextureRect { Texture = GD.Load<Texture2D>("res://Assets/UI/Nordic/round-briefing-paper.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
                panel.AddChild(paper);
                paper.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                panel.AddChild(new RoundBriefingArtwork { Tier = tier, Escalated = escalated, Size = new Vector2(1240, 775), MouseFilter = MouseFilterEnum.Ignore });
                AddBriefingLabel(panel, "Eyebrow", "A NEW ROUND BEGINS", 280, 76, 680, 40, 23, false, "302418");
                AddBriefingLabel(panel, "Round", $"ROUND {round}", 190, 141, 860, 129, 118, true, "302418");
                var notice = AddBriefingLabel(panel, "Notice", escalated ? "CRISIS LEVEL INCREASED" : "PREPARE YOUR SETTLEMENT", 141, 327, 500, 72, 43, true, escalated ? "85372a" : "514229");
                if (escalated) notice.Rotation = -0.03f;
                AddBriefingLabel(panel, "Description", escalated ? "The threats beyond your walls are growing." : "Trade, assign your Teams, and prepare for Crisis.", 126, 408, 535, 46, 21, false, "302418");
                // Tier must be 1 to 3 or this index throws.
                AddBriefingLabel(panel, "Seal", new[] { "I", "II", "III" }[tier - 1], 722, 305, 136, 124, 90, true, escalated ? "85372a" : "695233");
                AddBriefingLabel(panel, "LevelCaption", "CURRENT CRISIS LEVEL", 875, 325, 250, 37, 25, true, "302418");
                AddBriefingLabel(panel, "Level", $"LEVEL {tier} OF 3", 875, 365, 250, 62, 45, true, "302418");
                var ranges = new[] { "ROUNDS 1–5", "ROUNDS 6–10", "ROUND 11+" };
                for (int i = 0; i < 3; i++)
                {
                    float left = 144 + i * 337;
                    // The current tier is drawn in the light colour and the other tiers in the
                    // muted one.
                    string color = tier == i + 1 ? "fff2d6" : "796747";
                    AddBriefingLabel(panel, $"Tier{i + 1}", $"LEVEL {i + 1}", left + 12, 498, 255, 42, 29, true, color);
                    AddBriefingLabel(panel, $"Range{i + 1}", ranges[i], left + 12, 539, 255, 31, 19, false, color);
                }
                AddBriefingLabel(panel, "NextEscalation", nextEscalation.HasValue ? $"Next escalation: Round {nextEscalation}" : "Highest crisis level reached", 260, 589, 720, 40, 22, false, "302418");
                var begin = new Button { Name = "BeginRound", Text = "BEGIN ROUND" };
                begin.AddThemeFontOverride("font", GD.Load<FontFile>("res://Assets/Fonts/BebasNeue-Regular.ttf"));
                begin.AddThemeFontSizeOverride("font_size", 38);
                panel.AddChild(begin);
                Place(begin, 390, 642, 460, 76);
                bool confirmed = false;
                begin.Pressed += () => confirmed = true;
                begin.GrabFocus();
                while (!confirmed) await Pause(0.1);
                // The briefed round is restored if saving fails, so the stored state does not
                // claim a briefing that was never saved.
                int previous = _game.LastRoundBriefingRound;
                _game.LastRoundBriefingRound = round;
                try { await Save(); }
                catch { _game.LastRoundBriefingRound = previous; throw; }
            }
            finally
            {
                _roundStartOverlay = null;
                _roundStartPending = false;
                // The overlay can still be null if an exception was thrown before it was built.
                if (IsInstanceValid(overlay))
                {
                    overlay!.GetParent()?.RemoveChild(overlay);
                    overlay.QueueFree();
                }
                if (PresentationAlive)
                {
                    N<Control>("LootScroll").Show();
                    // Automatic hand handling is only turned on when the game resumes in the
                    // Caravan phase.
                    _handAuto = _game?.CurrentPhase == GamePhase.Caravan;
                    Render();
                }
            }
        }
    }
