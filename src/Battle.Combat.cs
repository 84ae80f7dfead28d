/*
 * The rules that the other parts call but do not hold: spell targeting and costs, damage and
 * mitigation, interception, terrain and element effects, cannon shots, repairs and the tile
 * helpers. Terrain is kept per side: a side's layer holds what that side laid, so Water, Fire and
 * Earth help the layer's side and Electric harms the other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        #region Spell targeting
        /// <summary>
        /// Spells have a discard cost of their own, taken from the card.
        /// </summary>
        static int DiscardCost(Card c) => c.IsSpell ? c.discard : 0;

        static bool NeedsDestination(Card c) => PairSpell(c) || CopySpell(c) || c.name == "Phase Shift" || c.name == "Volcanic Evolution";

        /// <summary>
        /// Empty, unlocked tiles that the viewer owns.
        /// </summary>
        IEnumerable<int> OpenTiles(int viewer) => Enumerable.Range(0, Area).Where(t => Owner[t] == viewer && !earthLock[t] && At(t) == null);

        bool ValidSpellTarget(Card c, int tile) => ValidSpellTarget(c, tile, Side);

        /// <summary>
        /// Checks the card's target kind, keeps immune units out of reach of all but global and
        /// tile spells, applies the cosmic rules and requires a destination where one is needed.
        /// </summary>
        bool ValidSpellTarget(Card c, int tile, int viewer)
        {
            if (tile < 0 || tile >= Area) return false;
            var u = At(tile);
            bool fits = c.spellTarget switch
            {
                "global" or "tile" => true,
                "empty" => OpenTiles(viewer).Contains(tile),
                "enemy" => u != null && u.Side != viewer,
                "ally" => u != null && u.Side == viewer,
                "damaged" => u != null && u.Side == viewer && u.HP < u.MaxHP,
                _ => u != null
            };
            if (!fits || u != null && u.Immune && c.spellTarget != "global" && c.spellTarget != "tile") return false;
            if (c.setName == Cosmic && !CosmicTarget(c, u, viewer)) return false;
            return !NeedsDestination(c) || Destinations(c, tile, viewer).Any();
        }

        IEnumerable<int> Destinations(Card c, int tile) => Destinations(c, tile, Side);

        /// <summary>
        /// Pair spells name a second unit, copies and Volcanic Evolution an open tile, and Phase
        /// Shift an empty tile that its wall partner can follow to.
        /// </summary>
        IEnumerable<int> Destinations(Card c, int tile, int viewer)
        {
            var u = At(tile);
            if (CopySpell(c) || c.name == "Volcanic Evolution") return OpenTiles(viewer).Where(t => t != tile);
            if (c.name == "Phase Shift")
                return u == null ? Enumerable.Empty<int>() : Enumerable.Range(0, Area).Where(t => At(t) == null && !earthLock[t] &&
                    (u.WallPartner == null || Step(u.WallPartner.Tile, t - tile) is var p && p >= 0 && (At(p) == null || p == tile)));
            if (u == null) return Enumerable.Empty<int>();
            return Units.Where(x => x != u && !x.Immune && c.name switch
            {
                "Event Horizon" => HorizonTarget(x),
                "Cosmic Fortification" or "Cosmic Infusion" => x.Side == u.Side,
                _ => x.Side != u.Side
            }).Select(x => x.Tile).ToArray();
        }

        /// <summary>
        /// Gives the catalog card back for a played copy, undoing cost changes made in hand.
        /// </summary>
        Card Original(Card c) => pool.FirstOrDefault(p => p.name == c.name && p.variantId == c.variantId) ?? c;

        void DrawExtra(int count)
        {
            for (int i = 0; i < count && Winner < 0; i++) Draw(Side);
        }

        /// <summary>
        /// The unit joins Side and evolves at the start of the given turn.
        /// </summary>
        void SpawnTimed(Card card, int tile, int evolveTurn) => Summon(card, Side, tile).EvolveAfter = evolveTurn;
        #endregion

        #region Damage
        /// <summary>
        /// Armour blocks 10 of each hit.
        /// </summary>
        static int Mitigate(Fighter victim, int raw) => victim.Card.ability == "Armour" ? Math.Max(0, raw - 10) : raw;

        BattleAction Blocked(Fighter target, int amount) => new(ActionKind.Block, target, target.Tile, target.Tile, target, target.HP, amount: amount);

        /// <summary>
        /// The nearest living Intercept unit beside the target on its side, lowest Id first.
        /// </summary>
        Fighter Interceptor(Fighter target) => target == null ? null : Units.Where(v => v != target && v.Side == target.Side && v.HP > 0 &&
            v.Card.ability == "Intercept" && Distance(v.Tile, target.Tile) == 1).OrderBy(v => v.Id).FirstOrDefault();

        /// <summary>
        /// The two parts of a linked wall count as one unit, the one with the lower Id.
        /// </summary>
        static Fighter Canonical(Fighter f) => f.WallPartner != null && f.WallPartner.Id < f.Id ? f.WallPartner : f;

        /// <summary>
        /// Unshielded targets are taken before those an interceptor covers.
        /// </summary>
        int CoverRank(Fighter t) => Interceptor(t) == null ? 0 : 1;

        /// <summary>
        /// Unmitigated damage outside a volley, such as a burn. The note is completed with the HP
        /// left and logged; a unit brought to zero is rescued or removed.
        /// </summary>
        void Damage(Fighter u, int amount, BattleAction note, Fighter source)
        {
            if (u.Immune) return;
            int dealt = Math.Min(amount, u.HP);
            Dealt(source, u, dealt);
            u.taken += dealt;
            u.HP -= dealt;
            note.Value = u.HP; note.HealthChange = -dealt;
            Events.Add(note);
            if (u.HP == 0 && !Rescue(u)) { DefeatedBy(source, u); Remove(u); }
        }

        /// <summary>
        /// Repairers and healers do not strike; cursed and frozen units hold still.
        /// </summary>
        Fighter AttackTarget(Fighter u, Dictionary<Fighter, Fighter> plan)
            => u.Card.ability == "Repair" || u.Card.healingInsteadOfAttack || u.CurseUntil > 0 || u.FrozenThrough >= Turn ? null
            : plan.TryGetValue(u, out var target) ? target : null;

        /// <summary>
        /// A Repair unit restores its Attack to the ally that Target picks.
        /// </summary>
        void RepairAllies(Fighter repairer)
        {
            if (repairer.Card.ability != "Repair" || repairer.HP <= 0 || Target(repairer) is not { } ally) return;
            int before = ally.HP;
            ally.HP = Math.Min(ally.MaxHP, ally.HP + repairer.Attack * HealingPercent(repairer.Side) / 100);
            Restored(repairer, ally.HP - before);
            Healed(ally, before);
            Events.Add(new(ActionKind.Heal, repairer, repairer.Tile, ally.Tile, ally, ally.HP, trigger: "Repair"));
        }

        /// <summary>
        /// Walks from the cannon one step at a time for reach times its Range, passing its side's
        /// Multiply units (each doubles the copies) and stopping at the board edge or any other
        /// unit: an enemy is the victim, a friend blocks. A shot that meets no one captures the
        /// tile it ends on when it can be gained.
        /// </summary>
        CannonTrace TraceCannon(Fighter cannon, int column, int row, int reach)
        {
            var shot = new CannonTrace { EndTile = cannon.Tile };
            for (int i = 0; i < reach * cannon.Range; i++)
            {
                int x = shot.EndTile % Width + column, y = shot.EndTile / Width + row;
                if (x < 0 || x >= Width || y < 0 || y >= Height) break;
                shot.EndTile = y * Width + x;
                var occupant = At(shot.EndTile);
                if (occupant == null) continue;
                if (occupant.Side == cannon.Side && occupant.Card.ability == "Multiply") { shot.Gates.Add(shot.EndTile); shot.Copies *= 2; continue; }
                if (occupant.Side != cannon.Side) shot.Victim = occupant;
                break;
            }
            shot.Captures = shot.Victim == null && Eligible(cannon.Side, shot.EndTile);
            return shot;
        }
        #endregion

        #region Tiles and elements
        void TransferTile(int tile, int side) => Owner[tile] = side;

        /// <summary>
        /// 3 marks a tile that Side can gain, 2 one it owns, 1 one a living unit holds and 0 an
        /// earth-locked one.
        /// </summary>
        int TileState(int tile) => earthLock[tile] ? 0 : Units.Exists(u => u.Tile == tile && u.HP > 0 && u.Side != Side) ? 1 : Owner[tile] == Side ? 2 : 3;

        /// <summary>
        /// A shortest orthogonal route from one tile to another around earth-locked tiles, both
        /// ends included, or null when there is none.
        /// </summary>
        List<int> DirectRoute(int from, int to)
        {
            var parents = Enumerable.Repeat(-1, Area).ToArray();
            var frontier = new Queue<int>();
            parents[from] = from;
            frontier.Enqueue(from);
            while (frontier.Count > 0 && parents[to] < 0)
            {
                int here = frontier.Dequeue();
                foreach (int next in OrthogonalNeighbours(here, 0))
                    if (parents[next] < 0 && !earthLock[next]) { parents[next] = here; frontier.Enqueue(next); }
            }
            if (parents[to] < 0) return null;
            var route = new List<int> { to };
            while (route[0] != from) route.Insert(0, parents[route[0]]);
            return route;
        }

        /// <summary>
        /// Entering a tile: the other side's Electric roots the unit and halves its attack, its
        /// own Water pays income, Fire adds 50% damage for a turn and Earth gives +10 HP once per
        /// turn.
        /// </summary>
        void CrossTile(Fighter u)
        {
            if (!hasTerrain || u.Immune) return;
            if (terrain[1 - u.Side, u.Tile] == "Electric") { u.OnElectric = u.ElectricRoot = true; VisualTile?.Invoke("Electric", u, 0); }
            switch (terrain[u.Side, u.Tile])
            {
                case "Water": u.WaterCrossed = true; break;
                case "Fire": u.FirePercent = 50; u.FireThrough = Turn + 1; VisualTile?.Invoke("Fire", u, 0); break;
                case "Earth" when u.EarthGrowthTurn != Turn: u.EarthGrowthTurn = Turn; u.PermanentHP += 10; u.HP += 10; VisualTile?.Invoke("Earth", u, 10); break;
            }
        }

        /// <summary>
        /// At the start of its turn a unit on the other side's Electric takes 10 damage.
        /// </summary>
        void StartTile(Fighter u)
        {
            if (hasTerrain && !u.Immune && terrain[1 - u.Side, u.Tile] == "Electric")
                Damage(u, 10, BattleAction.Note(ActionKind.Element, u), null);
        }

        /// <summary>
        /// A unit of an element with three or more on its side lays that element on its tile, at
        /// the start of its turn and when it strikes.
        /// </summary>
        void ElementTrigger(Fighter u, bool turnStart)
        {
            var element = ElementTraits.FirstOrDefault(u.HasTrait);
            if (element == null || u.Immune || earthLock[u.Tile] || TraitCount(u.Side, element) < 3 || terrain[u.Side, u.Tile] == element) return;
            terrain[u.Side, u.Tile] = element;
            hasTerrain = true;
            TraitRevision++;
            ElementEvent(u, u, 0, 0, element, turnStart);
        }

        /// <summary>
        /// A Fire unit of an active Fire side that survives a hit sets its attacker burning.
        /// </summary>
        void ElementSurvived(Fighter victim, Fighter source)
        {
            if (!victim.HasTrait("Fire") || TraitCount(victim.Side, "Fire") < 3 || source == null || source.Immune || !Units.Contains(source)) return;
            source.BurnDamage += victim.FireDamage(5);
            source.BurnDue = Turn + 2;
            source.BurnSource = victim;
            ElementEvent(victim, source, victim.FireDamage(5), 0, "Fire", false);
        }

        /// <summary>
        /// Three or more Electric units draw the side one more card each turn.
        /// </summary>
        void ElementDraw()
        {
            if (TraitCount(Side, "Electric") >= 3 && remaining[Side] > 0) Draw(Side);
        }

        void ElementHeal(Fighter from, Fighter u, int amount) => Restore(from, u, amount, "Water");

        /// <summary>
        /// An Electric Elemental's hit leaves its victim charged, halving its attack.
        /// </summary>
        static void WeakenAttack(Fighter firer, Fighter victim)
        {
            if (!victim.Immune && victim.HP > 0) victim.OnElectric = true;
        }

        void ElementEvent(Fighter source, Fighter target, int amount, int delta, string trait, bool enhanced)
            => Events.Add(new(ActionKind.Element, source, source.Tile, target.Tile, target, target.HP, 0, null, enhanced, amount, null, delta, null, trait));

        /// <summary>
        /// Healers advance as the other units do.
        /// </summary>
        int HealingStep(Fighter u, HashSet<Fighter> movers, HashSet<int> denied, Dictionary<Fighter, int> plans, int remaining, List<Fighter> moved)
            => NextStep(u, movers, denied, moved, remaining);
        #endregion
    }
}
