/*
 * Holds the full state of one match: tile ownership, per-side terrain, hands, decks, mana, units
 * on the board and an event log that records every visible change. The constructor seeds one
 * random stream for shuffles and draws and a second for decisions, builds any given decks, splits
 * the board by column and deals opening hands. Cast validates a spell play, charges mana and
 * discarded cards, then either bounces the spell off an enemy reflection or resolves it through
 * ResolveSpell or ResolveCosmic. Spell effects run through SpellDamage, KillWithSpell and
 * Withdraw, which keep Units and Events in step. FinishSpellTurn and StartSpellTurn expire timed
 * effects and evolve units at turn boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Names of spells each side has cast; these and the set below are filled only in a cosmic
        /// match, and a first-time entry in the second set triggers a trait refresh.
        /// </summary>
        private readonly HashSet<string>[] played = { new(), new() };
        private readonly HashSet<string>[] spells = { new(), new() };
        private readonly int[] shifted = { -1, -1 };
        private readonly int[] lastTurn = { -1, -1 };
        private readonly List<Card>[] fallen = { new(), new() };
        private readonly List<Card> losses = new();
        /// <summary>
        /// Terrain is kept per side and per tile, so one side's terrain on a tile does not show for
        /// the other side.
        /// </summary>
        private readonly string[,] terrain = new string[2, Area];
        private readonly List<Card>[] graveyard = { new(), new() };
        /// <summary>
        /// Reflection charges per side; each spell the opposing side casts uses up one charge
        /// instead of resolving.
        /// </summary>
        private readonly int[] reflections = new int[2];
        /// <summary>
        /// Earth-locked tiles; a locked tile refuses Quantum-trait units, whatever its owner.
        /// </summary>
        private readonly bool[] earthLock = new bool[Area];
        internal int ScoreTurn { get; private set; } = 40;
        public readonly int[] Owner = new int[Area];
        public readonly int[] Mana = { 5, 5 };
        public readonly List<Card>[] Hands = { new(), new() };
        public readonly List<Fighter> Units = new();
        public readonly List<BattleAction> Events = new();
        /// <summary>
        /// Draws left per side, counted apart from the queue, which can be refilled from the pool;
        /// reaching zero ends the match on the next draw.
        /// </summary>
        private readonly int[] remaining = { DeckSize, DeckSize };
        private readonly Queue<Card>[] decks = { new(), new() };
        public int Turn { get; private set; } = 1;
        public int Winner { get; private set; } = -1;
        public int LastClaim { get; private set; } = -1;
        public int MastermindTile { get; private set; } = -1;
        private readonly MatchTotals[] totals = { new(), new() };
        private readonly Dictionary<(int side, int id), Standout> stars = new();

        internal int StrategyLevel = -1;
        private readonly Dictionary<string, int>[] composition = { new(), new() };

        public Battle(Card[] cards, int seed, bool conquest = false, int firstSide = 0, Card[] playerDeck = null, PracticeDifficulty difficulty = PracticeDifficulty.Normal, Card[] opponentDeck = null)
        {
            openingSeed = seed;
            Difficulty = difficulty;
            // A second generator seeded from a different value, so decision rolls never shift the
            // shuffle and draw sequence produced by random.
            DecisionRandom = new Random(seed ^ 0x53A9B);
            this.firstSide = firstSide;
            pool = cards;
            cosmicMatch = cards.Any(c => c.setName == Cosmic);
            random = new Random(seed);
            if (playerDeck is not null)
            {
                if (playerDeck.Length != DeckSize) throw new ArgumentException("Practice decks require 40 cards.", nameof(playerDeck));
                RememberList(0, playerDeck);
                ShuffleInto(0, playerDeck);
            }
            if (opponentDeck is not null)
            {
                if (opponentDeck.Length != DeckSize) throw new ArgumentException("Opponent deck size");
                RememberList(1, opponentDeck);
                ShuffleInto(1, opponentDeck);
            }
            else if (difficulty != PracticeDifficulty.Normal)
            {
                var engine = Tactician.PracticeCards(cards, difficulty);
                RememberList(1, engine);
                ShuffleInto(1, engine);
            }
            // Columns 0 to 6 of each row start as side 0's territory; the remaining columns go to
            // side 1.
            for (int i = 0; i < Area; i++) Owner[i] = i % Width < 7 ? 0 : 1;
            if (conquest) Mana[1] = 0;
            // Opening hands are dealt alternately, one card each per round, so the order of
            // shuffle calls stays fixed for a given seed.
            for (int i = 0; i < 5; i++) { Draw(0); Draw(1); }
        }

        public int DeckCount(int side) => remaining[side];
        public bool DeckExhausted { get; private set; }

        public Card TurnDraw { get; private set; }
        public int ManaGained { get; private set; }

        /// <summary>
        /// Turn 1 belongs to firstSide and play alternates from then on; with firstSide 1, turn 2
        /// is side 0's.
        /// </summary>
        public int Side => (firstSide + Turn - 1) % 2;
        public int BlueTiles => Owner.Count(x => x == 0);

        private static bool GeneratesMana(Fighter u) => u.Card.ability == "Income" || u.Card.name == "Water Elemental";
        private bool WaterIncome(Fighter u) => u.WaterCrossed || terrain[u.Side, u.Tile] == "Water";
        /// <summary>
        /// Stepped income by turn: turn 1 gives 0, turns 2 and 3 give 1 and 2, turns 4 to 12 give
        /// 3, and so on up to 10 from turn 39; turn 20 gives 5.
        /// </summary>
        internal static int BaseIncome(int turn) => turn <= 1 ? 0 : turn <= 3 ? turn - 1 : turn <= 12 ? 3 : turn <= 18 ? 4 : turn <= 24 ? 5 : turn <= 28 ? 6 : turn <= 32 ? 7 : turn <= 36 ? 8 : turn <= 38 ? 9 : 10;

        /// <summary>
        /// Counts a side's mana bonuses without changing any state. Water Elementals go to the
        /// water count rather than the income count, and the terrain count is separate, so an
        /// Elemental on Water adds to both water and terrain.
        /// </summary>
        internal (int Income, int Water, int Terrain) ForecastBonuses(int side)
        {
            int income = 0, water = 0, terrain = 0;
            foreach (var u in Units.Where(u => u.Side == side))
            {
                if (u.Card.name == "Water Elemental") water++;
                else if (GeneratesMana(u)) income++;
                if (WaterIncome(u)) terrain++;
            }
            return (income, water, terrain);
        }

        /// <summary>
        /// Drawing with no draws left sets DeckExhausted and hands the win to the other side.
        /// Otherwise the card goes to the hand and OnDraw is raised.
        /// </summary>
        private Card Draw(int side)
        {
            if (remaining[side] == 0) { DeckExhausted = true; Winner = 1 - side; return null; }
            // An empty queue is refilled with a fresh shuffle of the whole pool, leaving out
            // Cosmic-set cards in a cosmic match.
            if (decks[side].Count == 0) ShuffleInto(side, cosmicMatch ? pool.Where(c => c.setName != Cosmic).ToArray() : pool);
            var card = decks[side].Dequeue();
            remaining[side]--;
            Hands[side].Add(card);
            OnDraw?.Invoke(side, card);
            return card;
        }

        /// <summary>
        /// Fisher–Yates shuffle of a cloned array, so the caller's array keeps its order; the
        /// result is appended behind anything already queued.
        /// </summary>
        private void ShuffleInto(int side, Card[] source)
        {
            var copy = (Card[])source.Clone();
            for (int i = copy.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (copy[i], copy[j]) = (copy[j], copy[i]);
            }
            foreach (var card in copy) decks[side].Enqueue(card);
        }

        /// <summary>
        /// Returns the first unit on the tile, or null if the tile is empty.
        /// </summary>
        public Fighter At(int tile) => Units.Find(u => u.Tile == tile);

        public bool UniqueInPlay(int side, Card card) => card.unique && Units.Any(u => u.Side == side && u.Card.name == card.name);

        /// <summary>
        /// Seven or more Water-trait units make every card free. Otherwise a spell costs one less
        /// per friendly Astral Sovereign, never below zero, so a 3-cost spell with two Sovereigns
        /// costs 1.
        /// </summary>
        public int HandCost(int side, Card card)
            => TraitCount(side, "Water") >= 7
                ? 0
                : Math.Max(0, card.cost - (card.IsSpell ? Team(side).Count(x => x.Card.name == "Astral Sovereign") : 0));

        private bool SetupPlacement => false;

        internal int WallExtension(int tile) => WallExtension(tile, Side);
        /// <summary>
        /// Picks the empty, friendly orthogonal neighbour a linked wall would extend into,
        /// preferring the tile in the same column and then the lowest index; returns -1 when there
        /// is none.
        /// </summary>
        private int WallExtension(int tile, int viewer)
            => OrthogonalNeighbours(tile, viewer).Where(t => Owner[t] == viewer && At(t) is null)
                .OrderBy(t => t % Width == tile % Width ? 0 : 1).ThenBy(t => t).DefaultIfEmpty(-1).First();

        private bool CanPlaceUnit(Card card, int tile, int viewer)
        {
            var occupant = At(tile);
            if (SetupPlacement) return occupant is null && !(card.ability == "LinkedWall" && WallExtension(tile, viewer) < 0);
            // Quantum-trait units ignore ownership and are refused only on earth-locked tiles; any
            // other unit needs a tile its side owns.
            if (card.trait == "Quantum" ? earthLock[tile] : Owner[tile] != viewer) return false;
            // A Titan needs forging to be ready and may go onto an empty tile or replace one of
            // the side's own living part units.
            if (card.name == Titan) return ReadyToForgeFor(viewer) && (occupant is null || occupant.Side == viewer && occupant.HP > 0 && parts.Contains(occupant.Card.name));
            return occupant is null && !(card.ability == "LinkedWall" && WallExtension(tile, viewer) < 0);
        }

        public bool CanPlay(int index, int tile) => CanAffordAndPlay(index, tile, Mana[Side]);

        /// <summary>
        /// Checks, in order, that the match is still running, the indices are in range, a unique
        /// card is not already in play and the budget covers the cost. A spell also needs a valid
        /// target and enough other cards to discard: with a discard cost of 2, the hand must hold
        /// at least 3 cards.
        /// </summary>
        internal bool CanAffordAndPlay(int index, int tile, int budget)
            => Winner < 0 && index >= 0 && index < Hands[Side].Count && tile >= 0 && tile < Area && !UniqueInPlay(Side, Hands[Side][index]) && budget >= HandCost(Side, Hands[Side][index])
            && (!Hands[Side][index].IsSpell
                ? CanPlaceUnit(Hands[Side][index], tile, Side)
                : ValidSpellTarget(Hands[Side][index], tile) && Hands[Side].Count > DiscardCost(Hands[Side][index]));

        internal string HandRequirement(int index) => HandRequirement(index, Side);

        public bool Cast(int index, int tile, int destination, params int[] payments)
        {
            if (!CanPlay(index, tile)) return false;
            int side = Side; var hand = Hands[side];
            var spell = hand[index];
            // Payments are hand indices to discard. They must match the discard cost exactly,
            // contain no repeats and never point at the spell itself.
            if (!spell.IsSpell || payments == null || payments.Length != DiscardCost(spell)
                || payments.Distinct().Count() != payments.Length
                || payments.Any(i => i < 0 || i >= hand.Count || i == index)) return false;
            if (NeedsDestination(spell) && !Destinations(spell, tile).Contains(destination)) return false;
            // The caster is a temporary Fighter standing on the target tile, and the target is
            // captured before any effect changes the board.
            var caster = new Fighter(spell, side, tile);
            var target = At(tile);
            // The cost is taken before discards and trait refreshes, so it uses the hand's current
            // trait counts.
            Mana[side] -= HandCost(side, spell);
            foreach (int payment in payments) Discarded(hand[payment]);
            if (cosmicMatch) { played[side].Add(spell.name); if (spells[side].Add(spell.name)) RefreshTraits(side); }
            // Removing from the highest index down keeps the lower indices in the list valid while
            // earlier entries are removed.
            foreach (int discard in payments.Append(index).OrderByDescending(i => i)) hand.RemoveAt(discard);
            // The logged amount records the graveyard size for Resurrection and the mana about to
            // be spent for Arcane Overload; enhanced marks a cast that will be reflected.
            Events.Add(new(ActionKind.SpellCast, caster, tile, tile, enhanced: reflections[1 - side] > 0, amount: spell.name == "Resurrection" ? graveyard[side].Count : spell.name == "Arcane Overload" ? Mana[side] : 0, destination: destination));
            // A reflected spell never resolves; an Arcane Overload still loses its mana. The
            // reflecting side spends one charge and deals 20 spell damage to a random unit of the
            // caster's side, if it has any.
            if (reflections[1 - side] > 0)
            {
                if (spell.name == "Arcane Overload") Mana[side] = 0;
                reflections[1 - side]--;
                var mirror = new Fighter(pool.First(p => p.name == "Spell Reflection"), 1 - side, tile);
                Events.Add(new(ActionKind.SpellCast, mirror, tile, tile, healthChange: 1));
                // Sorting by random.Next draws from the shared game stream, so a reflection also
                // shifts every later shuffle.
                var mirrorTarget = Units.Where(u => u.Side == side).OrderBy(u => random.Next()).FirstOrDefault();
                if (mirrorTarget is not null) SpellDamage(mirror, mirrorTarget, 20);
            }
            else if (spell.setName == Cosmic) ResolveCosmic(caster, target, destination);
            else ResolveSpell(caster, target, destination);
            // Traits are refreshed for both sides because a spell can add, move or remove units on
            // either side.
            RefreshTraits(0);
            RefreshTraits(1);
            return true;
        }

        /// <summary>
        /// Logs a visual effect on a tile, noting the target's current HP, or 0 when there is no
        /// target.
        /// </summary>
        private void Impact(Fighter caster, int tile, Fighter target = null, string trait = null, bool enhanced = false, int healthChange = 0)
            => Events.Add(new(ActionKind.CosmicEnhancement, caster, caster.Tile, tile, target, target?.HP ?? 0, healthChange: healthChange, trait: trait, enhanced: enhanced));

        /// <summary>
        /// When an interceptor covers the target, it takes half the damage rounded down and the
        /// target takes the rest, so 25 splits into 13 on the target and 12 on the shield.
        /// </summary>
        private void SpellDamage(Fighter caster, Fighter target, int amount)
        {
            void Hit(Fighter victim, int raw)
            {
                // Units already removed or immune take nothing; this also spares a shield that
                // died earlier in the same spell.
                if (!Units.Contains(victim) || victim.Immune) return;
                int mitigated = Mitigate(victim, raw);
                {
                    // Damage credit and the taken total are capped at the victim's remaining HP so
                    // overkill is not counted, while the logged change carries the full mitigated
                    // amount.
                    Dealt(caster, victim, Math.Min(mitigated, victim.HP));
                    victim.taken += Math.Min(mitigated, victim.HP);
                    victim.HP = Math.Max(0, victim.HP - mitigated);
                    Impact(caster, victim.Tile, victim, healthChange: -mitigated);
                    // A unit at zero HP is removed only if Rescue fails; a unit that survives a
                    // positive hit triggers ElementSurvived.
                    if (victim.HP == 0) { if (!Rescue(victim)) { DefeatedBy(caster, victim); Remove(victim); } }
                    else if (mitigated > 0) ElementSurvived(victim, caster);
                }
            }

            var shield = Interceptor(target);
            int share = shield == null ? 0 : amount / 2;
            Hit(target, amount - share);
            if (share > 0) Hit(shield, share);
        }
        /// <summary>
        /// Sets HP straight to zero with no mitigation and no damage credit, then follows the same
        /// rescue-or-remove path as lethal spell damage.
        /// </summary>
        private void KillWithSpell(Fighter caster, Fighter victim)
        {
            if (!Units.Contains(victim) || victim.Immune) return;
            victim.HP = 0;
            Impact(caster, victim.Tile, victim);
            if (!Rescue(victim)) { DefeatedBy(caster, victim); Remove(victim); }
        }

        /// <summary>
        /// Any unit warding the withdrawn unit loses its ward. A wall partner is unlinked on both
        /// sides before its own withdrawal, so the recursive call stops instead of coming back.
        /// </summary>
        private void Withdraw(Fighter u)
        {
            Units.Remove(u);
            Events.Add(new(ActionKind.Withdraw, u, u.Tile, u.Tile));
            foreach (var other in Units.Where(v => v.Ward == u)) other.Ward = null;
            if (u.WallPartner != null) { var partner = u.WallPartner; partner.WallPartner = u.WallPartner = null; Withdraw(partner); }
        }

        private void ResolveSpell(Fighter caster, Fighter u, int destination)
        {
            var c = caster.Card;
            int side = caster.Side, tile = caster.Tile, foeSide = 1 - side;
            var hand = Hands[side];
            // Enemy units are copied to an array before any effect runs, so removals during the
            // loops below do not disturb the iteration.
            var foeUnits = Units.Where(v => v.Side != side).ToArray();
            switch (c.name)
            {
                // The unit leaves the board and its original card returns to its home side's hand,
                // even while it is mind-controlled.
                case "Banishment": case "Tactical Retreat": Withdraw(u); Hands[u.HomeSide].Add(Original(u.Card)); break;
                case "Death Sentence": KillWithSpell(caster, u); break;
                case "Blood Offering": KillWithSpell(caster, u); DrawExtra(2); break;
                case "Inferno Strike": case "Easy Prey": SpellDamage(caster, u, 40); break;
                case "Against All Odds": Stats(30, 30); break;
                // Deals 10 damage per mana held and then empties the pool; 6 mana gives 60 damage.
                case "Arcane Overload": int overload = Mana[side]; Mana[side] = 0; SpellDamage(caster, u, 10 * overload); break;
                case "Desperate Measures": SpellDamage(caster, u, 30); break;
                // Stores the first word of the spell name, e.g. "Marksman", as the blessing.
                case "Brawler Blessing": case "Mage Blessing": case "Marksman Blessing": case "Vanguard Blessing": u.Blessings.Add(c.name.Split(' ')[0]); Impact(caster, tile, u); break;
                case "Potion of Life": Heal(30, false); break;
                case "Potion of Clarity": DrawExtra(1); break;
                case "Potion of Fortitude": Stats(0, 10); break;
                // Fury expires in FinishSpellTurn once Turn + 1 equals the stored turn, i.e. at
                // the end of the following turn. A Curse set to Turn + 1 is cleared when Turn
                // reaches that value.
                case "Potion of Fury": u.FuryBonus += 30; u.FuryUntil = Turn + 2; Impact(caster, tile, u); break;
                case "Renewed Hope": Heal(50, false); DrawExtra(1); break;
                case "Curse of Weakness": u.CurseUntil = Turn + 1; Impact(caster, tile, u); break;
                case "Mind Control": ChangeSide(u, side); break;
                case "Protective Ward": Heal(20, true); break;
                case "Titan’s Blessing": u.TitanBlessed = true; Stats(80, 20); break;
                // Restores full HP and credits the amount restored, then passes stats built from
                // base values, permanent modifiers and growth kills: 10 attack and 20 HP per kill.
                case "Ascension": int before = u.HP; u.HP = u.MaxHP; Restored(caster, u.HP - before); Healed(u, before); Stats(Math.Max(0, u.Card.attack + u.AttackModifier + 10 * u.GrowthKills), u.Card.hp + u.PermanentHP + 20 * u.GrowthKills); break;
                case "Spell Reflection": reflections[side]++; break;
                case "Resurrection": hand.AddRange(graveyard[side]); break;
                case "Greed": DrawExtra(2); break;
                // Adds 2 mana, capped at 10 unless the side has three or more Water-trait units; 9
                // mana becomes 10.
                case "Recycling": Mana[side] = Math.Min(TraitCount(side, "Water") >= 3 ? int.MaxValue : 10, Mana[side] + 2); break;
                // Each hand card is replaced by a copy whose cost is one lower, never below zero.
                case "Mana Efficiency": for (int i = 0; i < hand.Count; i++) { var h = hand[i].Copy(); h.cost = Math.Max(0, h.cost - 1); hand[i] = h; } break;
                case "Volcanic Evolution": var lizard = pool.First(p => p.name == "Magma Lizard"); SpawnTimed(lizard, tile, Turn + 4); SpawnTimed(lizard, destination, Turn + 4); break;
                // Iterates a snapshot because each kill can remove units from the list.
                case "Nuke": foreach (var v in Units.ToArray()) KillWithSpell(caster, v); break;
                case "Rockets": foreach (var v in foeUnits) SpellDamage(caster, v, 20); break;
                case "Expanding Dominion": foreach (int t in AdjacentTiles(tile)) Claim(caster, t, tile); break;
                case "Bomb":
                    var cells = AdjacentTiles(tile).Prepend(tile).ToArray();
                    var seized = cells.Where(t => Owner[t] == foeSide).ToArray();
                    var victims = foeUnits.Where(v => cells.Contains(v.Tile)).ToArray();
                    // Splits 50 damage across enemy units in the blast and gives the remainder to
                    // the first victims: three victims take 17, 17 and 16. With no victims the
                    // loop never runs, so there is no division by zero.
                    for (int i = 0; i < victims.Length; i++) SpellDamage(caster, victims[i], 50 / victims.Length + (i < 50 % victims.Length ? 1 : 0));
                    foreach (int t in seized) Claim(caster, t, tile);
                    break;
                case "Shifting Borders": case "Unbreakable Earth":
                    // The seven enemy-owned tiles closest to the cast tile, ties broken by the
                    // lowest index as ordered by Range.
                    var cells7 = Enumerable.Range(0, Area).Where(t => Owner[t] == foeSide).OrderBy(t => Distance(t, tile)).Take(7).ToArray();
                    // Unbreakable Earth also locks each claimed tile and wipes both sides' terrain
                    // there.
                    foreach (int t in cells7) { Claim(caster, t, tile); if (c.name == "Unbreakable Earth") { earthLock[t] = true; terrain[side, t] = terrain[foeSide, t] = null; hasTerrain = true; Impact(caster, t); } }
                    break;
                // Neighbours are chosen before the main hit: up to three enemies one orthogonal
                // step away, lowest HP first, then lowest Id. They take 10 each after the target
                // takes 30.
                case "Chain Lightning": var jolted = foeUnits.Where(v => Math.Abs(v.Tile % Width - tile % Width) + Math.Abs(v.Tile / Width - tile / Width) == 1).OrderBy(v => v.HP).ThenBy(v => v.Id).Take(3).ToArray(); SpellDamage(caster, u, 30); foreach (var v in jolted) SpellDamage(caster, v, 10); break;
                case "Thunderstorm":
                    // Candidate tiles are the caster's home edge column (column 0 for side 0, the
                    // last column for side 1), sorted by distance from the cast tile.
                    var electricApproach = Enumerable.Range(0, Area).Where(x => x % Width == 0 && side == 0 || x % Width == Width - 1 && side == 1).OrderBy(x => Distance(x, tile)).ToArray();
                    // The two nearest edge tiles the caster owns come first, then the other edge
                    // tiles by distance, up to seven tiles in all; only the caster's terrain layer
                    // turns Electric.
                    var electricFront = electricApproach.Where(x => Owner[x] == side).Take(2).ToArray();
                    foreach (int x in electricFront.Concat(electricApproach.Except(electricFront)).Take(7)) { terrain[side, x] = "Electric"; hasTerrain = true; Impact(caster, x); }
                    break;
                // Counts the caster's Crystal units plus every Titan Heart on either side, since
                // && binds tighter than ||; two Crystals and one Heart give 30 HP.
                case "Crystal Infusion": Stats(0, 10 * Units.Count(x => x.Card.trait == "Crystal" && x.Side == side || x.Card.name == "Titan Heart")); break;
                // Heals 10 per mana held without spending that mana.
                case "Healing Rain": Heal(10 * Mana[side], false); break;
                // A wall partner moves by the same offset as the target so the pair keeps its
                // shape. Each move is logged as a Push and runs CrossTile.
                case "Phase Shift": if (u.WallPartner != null) { var partner = u.WallPartner; int old = partner.Tile; partner.Tile += destination - tile; CrossTile(partner); Events.Add(new(ActionKind.Push, partner, old, partner.Tile)); } u.Tile = destination; CrossTile(u); Events.Add(new(ActionKind.Push, u, tile, destination)); Impact(caster, destination, u); break;
                default: throw new InvalidOperationException("Unknown spell " + c.name);
            }

            // Stats raises the target's attack and HP for good. Heal restores the target; a
            // warding heal may take it past MaxHP.
            void Stats(int attack, int hp)
            {
                u.AttackModifier += attack; u.PermanentHP += hp; u.HP += hp;
                Events.Add(new(ActionKind.Stats, u, tile, tile, u, u.HP));
            }
            void Heal(int amount, bool ward)
            {
                if (!ward) { Restore(caster, u, amount); return; }
                int before = u.HP; u.HP += amount * HealingPercent(side) / 100;
                Impact(caster, tile, u, healthChange: u.HP - before); Restored(caster, u.HP - before); Healed(u, before);
            }
        }

        private void ChangeSide(Fighter unit, int side)
        {
            unit.Side = side;
            // In a cosmic match, tile ownership follows the unit to its new side.
            if (cosmicMatch) TransferTile(unit.Tile, side);
            Events.Add(new(ActionKind.Deploy, unit, unit.Tile, unit.Tile, side: cosmicMatch ? side : -1));
        }

        /// <summary>
        /// Iterates a snapshot; reverts mind-controlled units to their home side and clears curses
        /// and fury that expire this turn.
        /// </summary>
        private void FinishSpellTurn()
        {
            foreach (var u in Units.ToArray())
            {
                if (u.Side != u.HomeSide) ChangeSide(u, u.HomeSide);
                if (u.CurseUntil == Turn) u.CurseUntil = 0;
                if (u.FuryUntil == Turn + 1) { u.FuryBonus = 0; u.FuryUntil = 0; }
            }
        }

        /// <summary>
        /// A unit whose EvolveAfter matches this turn, belongs to the active side and is alive
        /// becomes an Evolved Lizard; the Withdraw and Deploy events record the swap.
        /// </summary>
        private void StartSpellTurn()
        {
            foreach (var u in Units)
                if (u.EvolveAfter == Turn && u.Side == Side && u.HP > 0)
                {
                    int old = u.Card.hp;
                    Events.Add(new(ActionKind.Withdraw, u, u.Tile, u.Tile, trait: "Volcanic Evolution"));
                    u.Card = pool.First(c => c.name == "Evolved Lizard"); u.EvolveAfter = 0;
                    // HP shifts by the change in base HP, never below 1: 20 HP with a base going
                    // from 40 to 60 becomes 40.
                    u.HP = Math.Max(1, u.HP + u.Card.hp - old);
                    Events.Add(new(ActionKind.Deploy, u, u.Tile, u.Tile));
                }
        }

        /// <summary>
        /// Builds a fixed tutorial match: a constant seed, a scoring turn of 10 and decks that
        /// cycle through a scripted list of 14 names.
        /// </summary>
        internal static Battle Guided(Card[] cards)
        {
            var battle = new Battle(cards, 0x6C1, difficulty: PracticeDifficulty.Normal) { ScoreTurn = 10 };
            string[] names = { "Recruit", "Soldier", "Healer", "Archer", "Expanding Dominion", "Potion of Life", "Potion of Fury", "Recycling", "Shieldbearer", "Street Fighter", "Pit Fighter", "Field Engineer", "Battering Ram", "Musketeer" };
            for (int side = 0; side < 2; side++)
            {
                // Throws away the hands and queues the constructor dealt and resets the draw
                // count, so every card comes from the scripted order.
                battle.Hands[side].Clear(); battle.decks[side].Clear(); battle.remaining[side] = DeckSize;
                for (int i = 0; i < DeckSize; i++)
                {
                    int slot = i % names.Length;
                    // Side 1 swaps entries 2 and 9, so its opening hand holds Street Fighter where
                    // side 0 holds Healer.
                    if (side == 1) slot = slot == 9 ? 2 : slot == 2 ? 9 : slot;
                    string name = names[slot];
                    // Single throws unless exactly one card in the pool has the name.
                    battle.decks[side].Enqueue(cards.Single(c => c.name == name));
                }
                // Each side draws its first five scripted cards; the constructor's random draws
                // leave no trace beyond having advanced the generator.
                for (int i = 0; i < 5; i++) battle.Draw(side);
            }
            return battle;
        }
    }
}
