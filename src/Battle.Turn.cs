/*
 * Handles the card-play and turn-end side of a battle on a grid where tile index is row * Width +
 * column. HandRequirement explains why a hand card can't be played, and Play spends the card to
 * cast a spell or deploy units. RefreshTraits recomputes each side's trait bonuses, and a living
 * Mastermind with enough traits can win by dominion. EndTurn validates discards, resolves
 * movement, attacks and scoring, then advances Turn and applies burns, income and start-of-turn
 * effects. Units, Hands, Mana and Events are shared by all of these, and the geometry helpers at
 * the end serve targeting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Returns null when the viewer can play the card, otherwise a short reason; checks run in
        /// a fixed order and the first failure is reported.
        /// </summary>
        internal string HandRequirement(int index, int viewer)
        {
            var hand = Hands[viewer];
            Card card = hand[index];
            if (!SetupPlacement && UniqueInPlay(viewer, card)) return "Unique";
            if (!card.IsSpell)
            {
                if (!SetupPlacement && card.name == Titan && !ReadyToForgeFor(viewer)) return "Missing parts";
                for (int tile = 0; tile < Area; tile++) if (CanPlaceUnit(card, tile, viewer)) return null;
                return "No open tile";
            }
            // A spell needs DiscardCost other cards besides itself, e.g. DiscardCost 2 with a hand
            // of 2 gives 2 + 1 - 2 = 1, so "Need 1 more card".
            int missing = DiscardCost(card) + 1 - hand.Count;
            if (missing > 0) return missing == 1 ? "Need 1 more card" : "Need 2 more cards";
            switch (card.name)
            {
                case "Awakening Protocol":
                    {
                        // With 12 named cards this reports "3 cards remaining"; once none remain
                        // the card is still blocked while a Hive Overmind is on the team.
                        int needed = 15 - NamedCardsFor(viewer);
                        if (needed > 0) return needed + (needed == 1 ? " card remaining" : " cards remaining");
                        if (Team(viewer).Any(u => u.Card.name == "Hive Overmind")) return "Overmind in play";
                    }
                    break;
                case "Second Chance":
                    return RecentDeathsFor(viewer) ? null : "No recent deaths";
                case "Assembly Protocol":
                    // When remoteHasForgeCard has a value it is used in place of searching
                    // SearchableFor.
                    return (remoteHasForgeCard ?? SearchableFor(viewer).Any()) ? null : "No Titanforge";
                case "Temporal Replication":
                    return hand.Count > 1 ? null : "Need another card";
                case "Against All Odds":
                    if (Team(viewer).Count() != 1) return "Need exactly 1 ally";
                    break;
            }
            // Global and tile spells need no further target check.
            if (card.spellTarget == "global" || card.spellTarget == "tile") return null;
            if (card.spellTarget == "empty")
            {
                // Empty-tile spells need at least one open tile that also passes ValidSpellTarget.
                foreach (int tile in OpenTiles(viewer)) if (ValidSpellTarget(card, tile, viewer)) return null;
                return card.name == "Volcanic Evolution" ? "Need 2 open tiles" : "No open tile";
            }
            // Any other spell needs some unit's tile to be a valid target.
            foreach (Fighter target in Units) if (ValidSpellTarget(card, target.Tile, viewer)) return null;
            if (card.name == "Event Horizon") return "Need 2 targets";
            return card.spellTarget == "damaged" ? "No wounded ally" : "No valid target";
        }

        /// <summary>
        /// Plays the card at index for the current Side and returns false with no changes if
        /// CanPlay rejects it.
        /// </summary>
        public bool Play(int index, int tile, Fighter ward = null)
        {
            if (!CanPlay(index, tile)) return false;
            Card card = Hands[Side][index];
            if (card.IsSpell)
            {
                // Discards for a spell are picked automatically as the cheapest other cards, e.g.
                // hand costs [5, 1, 3] playing index 0 with DiscardCost 1 discards index 1.
                int[] discards = Enumerable.Range(0, Hands[Side].Count).Where(i => i != index)
                    .OrderBy(i => Hands[Side][i].cost).Take(DiscardCost(card)).ToArray();
                // When the spell needs a destination, the first of Destinations is used, otherwise
                // -1.
                return Cast(index, tile, NeedsDestination(card) ? Destinations(card, tile).First() : -1, discards);
            }
            // The ward is checked before anything changes, so a rejected ward leaves hand and mana
            // untouched; only Guardian cards take one, and it must be an own-side, non-immune unit
            // in play.
            if (ward != null && (card.ability != "Guardian" || ward.Immune || ward.Side != Side || !Units.Contains(ward))) return false;
            Hands[Side].RemoveAt(index);
            Mana[Side] -= HandCost(Side, card);
            // Outside setup, a Titan consumes its parts through SacrificeParts at the chosen tile.
            if (card.name == Titan && !SetupPlacement) SacrificeParts(tile);
            card = Original(card);
            // Each fighter gets a fresh id from nextId; Target uses Id as its final tie-break.
            var unit = new Fighter(card, Side, tile, ++nextId);
            Units.Add(unit);
            Entered(unit);
            Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile));
            // A LinkedWall card adds a second fighter of the same card at WallExtension(tile),
            // with the two partnered both ways; its Deploy event records the original tile as
            // origin.
            if (card.ability == "LinkedWall")
            {
                var other = new Fighter(card, Side, WallExtension(tile), ++nextId);
                unit.WallPartner = other;
                other.WallPartner = unit;
                Units.Add(other);
                Entered(other);
                Events.Add(new BattleAction(ActionKind.Deploy, other, tile, other.Tile));
            }
            if (card.ability == "Guardian")
            {
                // Without an explicit ward, the Guardian protects the highest-cost non-immune
                // ally, with ties going to lower HP; this can be null if none exists.
                unit.Ward = ward ?? Units.Where(u => !u.Immune && u != unit && u.Side == Side)
                    .OrderByDescending(u => u.Card.cost).ThenBy(u => u.HP).FirstOrDefault();
                if (unit.Ward != null) Events.Add(new BattleAction(ActionKind.Bond, unit, tile, unit.Ward.Tile, unit.Ward));
            }
            if (card.trait == "Quantum") Claim(unit, tile);
            if (cosmicMatch && !SetupPlacement) OnPlayed(unit);
            // Traits are refreshed last so the new units are counted in the side's bonuses.
            RefreshTraits(Side);
            return true;
        }

        /// <summary>
        /// Incremented on every RefreshTraits call, for either side.
        /// </summary>
        public int TraitRevision { get; private set; }

        /// <summary>
        /// Yields the status lines shown for a unit in a fixed order, one line per active effect.
        /// </summary>
        internal IEnumerable<string> VisibleEffects(Fighter u)
        {
            if (u.Immune) yield return "Immune to ability and spell effects.";
            if (u.FuryBonus > 0) yield return "Potion of Fury   +" + u.FuryBonus + " Attack until the caster’s next turn.";
            if (u.infusion > 0) yield return "Cosmic Infusion   +" + u.infusion + " Attack this turn.";
            if (u.CurseUntil > 0) yield return "Cursed   Cannot move or attack.";
            if (u.FrozenThrough >= Turn) yield return "Frozen through turn " + u.FrozenThrough + ".";
            if (u.SkipTurn == Turn) yield return "Skipping this turn.";
            if (u.ElectricRoot) yield return "Rooted   Cannot move.";
            if (u.OnElectric) yield return "Electric   Attack is halved.";
            if (u.FirePercent > 0) yield return "Fire   +" + u.FirePercent + "% damage through turn " + u.FireThrough + ".";
            if (u.BurnDue >= Turn) yield return "Burn   " + u.BurnDamage + " damage due on turn " + u.BurnDue + ".";
            if (u.Reloading) yield return "Reloading.";
            if (u.echo) yield return "Dimensional Echo   Expires at the start of its team’s next turn.";
            // Each deathmark adds 5 tiles, e.g. 2 deathmarks read "up to 10 tiles".
            if (u.deathmarks > 0) yield return "Deathmark   Captures up to " + 5 * u.deathmarks + " tiles on defeat.";
            if (u.Side != u.HomeSide) yield return "Temporarily controlled by the opposing team.";
            if (u.Ward != null && Units.Contains(u.Ward)) yield return "Protecting " + u.Ward.Card.name + ".";
            // Lists same-side units whose Ward is this unit.
            foreach (var guardian in Units.Where(g => g.Ward == u && g.Side == u.Side))
                yield return "Protected by " + guardian.Card.name + ".";
            var interceptor = Interceptor(u);
            if (interceptor != null) yield return "Within interception range of " + interceptor.Card.name + ".";
            if (u.Blessings.Count > 0) yield return "Granted traits   " + string.Join(", ", u.Blessings.OrderBy(t => t));
            int vanguard = VanguardPercent(TraitCount(u.Side, "Vanguard"));
            if (u.HasTrait("Vanguard") && vanguard > 0) yield return "Vanguard   +" + vanguard + "% maximum HP.";
            // 150 is the top Marksman tier, the only one that also shows +3 Range.
            if (u.MarksmanPercent > 0) yield return "Marksman   +" + u.MarksmanPercent + "% Attack" + (u.MarksmanPercent == 150 ? " and +3 Range." : ".");
            if (u.HealPercent > 0) yield return "Brawler   Heals for " + u.HealPercent + "% of damage dealt.";
            if (u.ManaPower != 0) yield return "Mana bonus   +" + u.ManaPower + " Attack and HP";
            // Each growth kill is worth +10 Attack and +20 HP, the same 20 per kill that
            // RefreshTraits feeds into the Vanguard base.
            if (u.GrowthKills > 0) yield return "Growth   +" + 10 * u.GrowthKills + " Attack and +" + 20 * u.GrowthKills + " HP";
            if (u.BonusAttack != 0) yield return "Team bonuses   +" + u.BonusAttack + " Attack before multipliers";
            if (u.PermanentHP > 0) yield return "Permanent health bonus   +" + u.PermanentHP + " HP";
            // Infusion is subtracted because it has its own line; the format string prints an
            // explicit sign.
            if (u.AttackModifier != u.infusion) yield return "Other Attack modifiers   " + (u.AttackModifier - u.infusion).ToString("+0;-0;0");
        }

        public int TraitCount(int side, string trait)
        {
            return CountTrait(Units, side, trait);
        }

        /// <summary>
        /// Counts only living units on the side that are still under their home side's control.
        /// Card names are deduplicated except for Siege, so two Vanguard Soldiers count once.
        /// Element traits gain +1 while Aetherion the Arbiter is among those units.
        /// </summary>
        internal static int CountTrait(IEnumerable<Fighter> roster, int side, string trait)
        {
            var names = roster.Where(u => u.HP > 0 && u.Side == side && u.HomeSide == side && u.HasTrait(trait)).Select(u => u.Card.name);
            int count = trait == "Siege" ? names.Count() : names.Distinct().Count();
            return Array.IndexOf(ElementTraits, trait) >= 0 && roster.Any(u => u.HP > 0 && u.Side == side && u.HomeSide == side && u.Card.name == "Aetherion the Arbiter") ? count + 1 : count;
        }

        public static int VanguardPercent(int n)
        {
            // Vanguard tiers: 2 gives 10%, 3 gives 25%, 4 to 6 give 50%, 7 or more give 250%.
            return n >= 7 ? 250 : n >= 4 ? 50 : n >= 3 ? 25 : n >= 2 ? 10 : 0;
        }

        public static int BrawlerPercent(int n)
        {
            // Brawler tiers: 2 gives 50%, 3 gives 75%, 4 or more give 100%, fewer give nothing.
            return n >= 4 ? 100 : n >= 3 ? 75 : n >= 2 ? 50 : 0;
        }

        /// <summary>
        /// Recomputes derived stats for one side's units and checks for a dominion win; called
        /// after deploys, in practice setups and twice per EndTurn.
        /// </summary>
        private void RefreshTraits(int side)
        {
            ++TraitRevision;
            var master = Units.Find(u => u.Side == side && u.Card.ability == "Mastermind" && u.HP > 0);
            // Dominion needs a living Mastermind, no winner yet, and at least 5 of these 11 traits
            // at threshold (3 for Mage, element traits and Swarm, 2 for the rest); it transfers
            // every tile to the side.
            if (master != null && Winner < 0 &&
                new[] { "Vanguard", "Brawler", "Support", "Siege", "Marksman", "Mage", "Earth", "Electric", "Fire", "Water", "Swarm" }
                .Count(t => TraitCount(side, t) >= (t == "Mage" || Array.IndexOf(ElementTraits, t) >= 0 || t == "Swarm" ? 3 : 2)) >= 5)
            {
                MastermindTile = master.Tile;
                for (int tile = 0; tile < Area; tile++) TransferTile(tile, side);
                Winner = side;
                Events.Add(new BattleAction(ActionKind.Dominion, master, master.Tile, master.Tile));
            }
            int vanguard = VanguardPercent(TraitCount(side, "Vanguard"));
            int marksmen = TraitCount(side, "Marksman"), brawlers = TraitCount(side, "Brawler");
            foreach (var u in Units.Where(u => u.Side == side).ToArray())
            {
                int links = 0;
                if (u.Card.name == "Aetherion the Arbiter")
                {
                    int represented = 0;
                    // Aetherion sets bit i for each element LinkTraits[i] with count 3 or more;
                    // each link adds +15 Attack and +30 HP below.
                    for (int i = 0; i < LinkTraits.Length; i++)
                        if (Array.IndexOf(ElementTraits, LinkTraits[i]) >= 0 && TraitCount(side, LinkTraits[i]) >= 3)
                        {
                            represented |= 1 << i;
                            links++;
                        }
                    if (represented != u.representedTraits)
                    {
                        // The event carries the full mask and the newly gained bits (represented &
                        // ~old), and fires only when the mask changes.
                        Events.Add(new BattleAction(ActionKind.TraitLink, u, u.Tile, u.Tile, u, represented, 0, null, false, 0, null, represented & ~u.representedTraits));
                        u.representedTraits = represented;
                    }
                }
                // Marksman tiers: 2 gives 25%, 3 gives 50%, 4 gives 100%, 5 or more give 150%.
                u.MarksmanPercent = u.HasTrait("Marksman") ? marksmen >= 5 ? 150 : marksmen == 4 ? 100 : marksmen == 3 ? 50 : marksmen == 2 ? 25 : 0 : 0;
                bool brawler = u.HasTrait("Brawler");
                // The Leviathan's ManaPower tracks 10 times the side's mana, and its HP shifts by
                // the difference, e.g. mana dropping from 3 to 1 takes ManaPower from 30 to 10 and
                // HP by -20.
                if (u.Card.name == "The Abyssal Leviathan" && u.ManaPower != 10 * Mana[side])
                {
                    int next = 10 * Mana[side];
                    int delta = next - u.ManaPower;
                    u.HP += delta;
                    u.ManaPower = next;
                    if (u.HP <= 0)
                    {
                        u.HP = 0;
                        // If the shift kills it, Rescue gets a chance before removal, and the rest
                        // of the loop is skipped for this unit.
                        if (!Rescue(u)) Remove(u);
                        continue;
                    }
                    Events.Add(new BattleAction(ActionKind.ManaScale, u, u.Tile, u.Tile, u, u.HP, 0, null, false, 0, null, delta));
                }
                u.HealPercent = brawler ? BrawlerPercent(brawlers) : 0;
                // Six or more Brawlers add +20 Attack and +50 HP to each Brawler.
                u.BonusAttack = (brawler && brawlers >= 6 ? 20 : 0) + 15 * links;
                int hp = (brawler && brawlers >= 6 ? 50 : 0) + 30 * links;
                if (cosmicMatch) CosmicStats(u, ref hp);
                // Vanguard percent applies to base HP plus permanent, mana, growth and the bonus
                // so far, e.g. card hp 100 at 25% with nothing else adds 25.
                if (u.HasTrait("Vanguard")) hp += (u.Card.hp + u.PermanentHP + u.ManaPower + 20 * u.GrowthKills + hp) * vanguard / 100;
                // The bonus is applied as a change from the previous BonusHP, so damage already
                // taken is kept; HP is floored at 1 here, so losing a bonus alone never kills.
                if (hp != u.BonusHP) { u.HP = Math.Max(1, u.HP + hp - u.BonusHP); u.BonusHP = hp; Events.Add(new BattleAction(ActionKind.Stats, u, u.Tile, u.Tile, null, u.HP)); }
            }
        }

        /// <summary>
        /// Builds a Brawler and Vanguard only battle in which each side holds five fixed cards and
        /// starts with a Soldier on row 2 and a Pit Fighter on row 4, in column 5 for side 0 or
        /// column 8 for side 1. Single throws unless exactly one card carries each name.
        /// </summary>
        public static Battle Practice(Card[] cards, int seed)
        {
            Card[] practiceCards = cards.Where(c => c.trait == "Brawler" || c.trait == "Vanguard").ToArray();
            var battle = new Battle(practiceCards, seed, false, 0, null, PracticeDifficulty.Normal, null);
            foreach (int side in new[] { 0, 1 })
            {
                battle.Hands[side].Clear();
                foreach (string name in new[] { "Recruit", "Street Fighter", "Soldier", "Pit Fighter", "Recruit" })
                    battle.Hands[side].Add(practiceCards.Single(c => c.name == name));
                foreach (string name in new[] { "Soldier", "Pit Fighter" })
                {
                    int tile = (name == "Soldier" ? 2 : 4) * Width + (side == 0 ? 5 : 8);
                    var fighter = new Fighter(practiceCards.Single(c => c.name == name), side, tile, ++battle.nextId);
                    battle.Units.Add(fighter);
                    battle.Events.Add(new BattleAction(ActionKind.Deploy, fighter, tile, tile));
                }
                // Refreshed per side so the prebuilt units receive their trait bonuses.
                battle.RefreshTraits(side);
            }
            return battle;
        }

        public static Battle RangedPractice(Card[] cards, int seed)
        {
            // Starts at turn 3 with four fixed units; Spawn also marks the tile as owned by the
            // unit's side.
            var battle = new Battle(cards, seed, false, 0, null, PracticeDifficulty.Normal, null) { Turn = 3 };
            void Spawn(string name, int side, int column, int row)
            {
                Card card = cards.Single(c => c.name == name);
                int tile = row * Width + column;
                var unit = new Fighter(card, side, tile, ++battle.nextId);
                battle.Units.Add(unit);
                battle.Owner[tile] = side;
                battle.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile));
            }
            Spawn("Bounty Hunter", 0, 5, 3);
            Spawn("Soldier", 0, 6, 3);
            Spawn("Tidal Ray", 1, 7, 3);
            Spawn("Soldier", 1, 6, 4);
            // Side 0's first hand card becomes a Bounty Hunter.
            battle.Hands[0][0] = cards.Single(c => c.name == "Bounty Hunter");
            battle.RefreshTraits(0);
            battle.RefreshTraits(1);
            return battle;
        }
        internal int RequiredDiscards()
        {
            // Hands above 8 cards must discard the excess, e.g. 10 cards require 2.
            return Math.Max(0, Hands[Side].Count - 8);
        }

        /// <summary>
        /// Returns false with no changes if the game is over or the discard list has the wrong
        /// count, duplicates or out-of-range indexes.
        /// </summary>
        public bool EndTurn(IEnumerable<int> discard)
        {
            if (Winner >= 0) return false;
            List<Card> hand = Hands[Side];
            // Removing in descending order keeps the remaining indexes valid, e.g. [1, 4] removes
            // 4 first.
            int[] indexes = discard.OrderByDescending(i => i).ToArray();
            if (indexes.Length != RequiredDiscards() || indexes.Distinct().Count() != indexes.Length ||
                indexes.Any(i => i < 0 || i >= hand.Count)) return false;
            foreach (int index in indexes)
            {
                Discarded(hand[index]);
                hand.RemoveAt(index);
            }
            // Movement and attacks resolve only after turn 1, and attacks are skipped if movement
            // decided the game.
            if (Turn > 1)
            {
                ResolveMovement();
                if (Winner < 0) ResolveAttacks();
                if (Winner >= 0) return true;
            }
            // Scoring runs on even turns from ScoreTurn on unless tiles are split exactly in half;
            // a BlueTiles majority wins for side 0.
            if (Turn >= ScoreTurn && Turn % 2 == 0 && BlueTiles != Area / 2)
            {
                Winner = BlueTiles > Area / 2 ? 0 : 1;
                if (Winner >= 0) return true;
            }
            // Opposing units frozen through this turn thaw now.
            foreach (var u in Units.Where(u => u.FrozenThrough == Turn && u.Side != Side))
            {
                u.FrozenThrough = 0;
                Events.Add(new BattleAction(ActionKind.Thaw, u, u.Tile, u.Tile));
            }
            foreach (var u in Units)
            {
                // The ending side's electric states clear, and fire ends once its FireThrough turn
                // passes.
                if (u.Side == Side) { u.OnElectric = false; u.ElectricRoot = false; }
                if (u.FireThrough == Turn) u.FirePercent = 0;
            }
            if (cosmicMatch) FinishCosmic();
            FinishSpellTurn();
            ++Turn;
            StartSpellTurn();
            TurnDraw = Draw(Side);
            // With the deck exhausted, the turn ends before burns and income, and ManaGained
            // reports 0.
            if (DeckExhausted) { ManaGained = 0; return true; }
            // The snapshot allows Damage to remove units mid-loop, and the Contains check skips
            // units already gone. An interceptor takes half rounded down, e.g. 15 burn deals 8 to
            // the unit and 7 to the shield.
            foreach (var u in Units.Where(u => u.BurnDue == Turn).ToArray())
            {
                if (!Units.Contains(u)) continue;
                Fighter source = u.BurnSource;
                int damage = u.BurnDamage;
                u.BurnDue = u.BurnDamage = 0;
                u.BurnSource = null;
                Fighter shield = Interceptor(u);
                int shared = shield == null ? 0 : damage / 2;
                Damage(u, damage - shared, BattleAction.Note(ActionKind.Burn, u), source);
                if (shared > 0 && Units.Contains(shield)) Damage(shield, shared, BattleAction.Note(ActionKind.Burn, shield), source);
            }
            // Both sides are refreshed since burns may have changed trait counts.
            RefreshTraits(0);
            RefreshTraits(1);
            if (cosmicMatch) StartCosmic();
            if (Winner >= 0) { ManaGained = 0; return true; }
            int before = Mana[Side];
            ElementDraw();
            // Three or more Water units lift the 10-mana cap.
            int cap = TraitCount(Side, "Water") >= 3 ? int.MaxValue : 10;
            // Legacy income is min(3, Turn - 1), e.g. 1 on turn 2 and 3 from turn 4.
            int income = LegacyIncome ? Math.Min(3, Turn - 1) : BaseIncome(Turn);
            Mana[Side] = Math.Min(cap, Mana[Side] + income);
            // Each non-immune Earth unit and each mana generator of the side adds 1 mana, uncapped,
            // and logs an Income event.
            foreach (var u in Units.Where(u => u.Side == Side && (u.HasTrait("Earth") && !u.Immune || GeneratesMana(u))))
            {
                ++Mana[Side];
                Events.Add(new BattleAction(ActionKind.Income, u, u.Tile, u.Tile));
            }
            foreach (var u in Units.Where(u => u.Side == Side).ToArray())
            {
                if (!Units.Contains(u)) continue;
                // StartTile can remove the unit, so presence is checked again before the water and
                // element effects.
                StartTile(u);
                if (!Units.Contains(u)) continue;
                if (TraitCount(Side, "Water") >= 7) ElementHeal(u, u, 25);
                if (WaterIncome(u))
                {
                    // The visual fires only if the capped gain actually raises mana.
                    if (Mana[Side] < cap) VisualTile?.Invoke("Water", u, 1);
                    Mana[Side] = Math.Min(cap, Mana[Side] + 1);
                }
                u.WaterCrossed = false;
                if (Units.Contains(u) && Winner < 0) ElementTrigger(u, true);
            }
            RefreshTraits(0);
            RefreshTraits(1);
            // Net change since before ElementDraw, including income, Earth and Water gains.
            ManaGained = Mana[Side] - before;
            return true;
        }

        /// <summary>
        /// Manhattan distance, e.g. with Width 10, tiles 12 and 35 are columns 2 and 5, rows 1 and
        /// 3, so 3 + 2 = 5.
        /// </summary>
        public static int Distance(int a, int b)
        {
            return Math.Abs(a % Width - b % Width) + Math.Abs(a / Width - b / Width);
        }

        /// <summary>
        /// Yields up to eight surrounding tiles, clipped at grid edges.
        /// </summary>
        public static IEnumerable<int> AdjacentTiles(int tile)
        {
            int x = tile % Width, y = tile / Width;
            for (int row = Math.Max(0, y - 1); row <= Math.Min(Height - 1, y + 1); row++)
                for (int column = Math.Max(0, x - 1); column <= Math.Min(Width - 1, x + 1); column++)
                    if (column != x || row != y) yield return row * Width + column;
        }

        /// <summary>
        /// Order is forward first (column +1 for side 0, -1 for side 1), then below, above and
        /// backward, each skipped at an edge.
        /// </summary>
        public static IEnumerable<int> OrthogonalNeighbours(int tile, int side)
        {
            int x = tile % Width, forward = side == 0 ? 1 : -1;
            if (x + forward >= 0 && x + forward < Width) yield return tile + forward;
            if (tile + Width < Area) yield return tile + Width;
            if (tile >= Width) yield return tile - Width;
            if (x - forward >= 0 && x - forward < Width) yield return tile - forward;
        }

        /// <summary>
        /// Walks a stepped line excluding from and including to; a step of 0 moves diagonally. For
        /// dx = 2, dy = 1 it yields (x+1, y), (x+1, y+1), (x+2, y+1).
        /// </summary>
        static IEnumerable<int> ShotPath(int from, int to)
        {
            int x = from % Width, y = from / Width;
            int dx = to % Width - x, dy = to / Width - y, nx = Math.Abs(dx), ny = Math.Abs(dy);
            for (int i = 0, j = 0; i < nx || j < ny; )
            {
                int step = (2 * i + 1) * ny - (2 * j + 1) * nx;
                if (step <= 0) { x += Math.Sign(dx); ++i; }
                if (step >= 0) { y += Math.Sign(dy); ++j; }
                yield return y * Width + x;
            }
        }

        /// <summary>
        /// Repair units pick the first damaged, non-immune ally in range. Others pick the nearest
        /// enemy in range, then lowest HP, then lowest Id.
        /// </summary>
        private Fighter Target(Fighter u)
        {
            if (u.Card.ability == "Repair") return Units.FirstOrDefault(v => !v.Immune && v != u
                && v.Side == u.Side && v.HP < v.MaxHP && Distance(u.Tile, v.Tile) <= u.Range);
            bool far = u.Card.ability == "FarShot";
            var target = Units.Where(v => v.Side != u.Side && Distance(u.Tile, v.Tile) <= u.Range)
                .OrderBy(v => (far ? -1 : 1) * Distance(u.Tile, v.Tile)).ThenBy(v => v.HP).ThenBy(v => v.Id).FirstOrDefault();
            // FarShot prefers the farthest enemy, then hits the first enemy met along ShotPath, so
            // closer enemies on the line take the shot.
            if (far && target != null)
                return ShotPath(u.Tile, target.Tile).Select(At).First(v => v != null && v.Side != u.Side);
            return target;
        }
    }
}
