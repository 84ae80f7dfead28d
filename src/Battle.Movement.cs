/*
 * Resolves one side's movement and attack phase on the tile board. ResolveMovement advances units
 * in waves of one tile each. PlanStep picks each unit's tile through NextStep, which searches with
 * Route, or through HealingStep for healers, and CommitMoves applies the wave and claims tiles.
 * PlanAttacks pairs attackers with victims, using Strike to estimate damage so each kill takes the
 * cheapest set of attackers, and ResolveAttacks runs a second volley only if the first had actors
 * and no winner. Fighter tiles, Owner and the Events log are shared state changed across these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        (int First, int Cost) Route(Fighter u, HashSet<Fighter> movers, HashSet<int> denied)
        {
            // Breadth-first search from u's tile, where firstSteps holds the first step out of
            // u.Tile on the way to each reached tile and cost holds the step count. The first
            // dequeued tile with any enemy within u.Range ends the search, so First is the opening
            // step of a shortest route into range.
            var enemies = Units.Where(e => e.Side != u.Side).ToArray();
            var firstSteps = Enumerable.Repeat(-1, Area).ToArray();
            var cost = new int[Area];
            var frontier = new Queue<int>();
            firstSteps[u.Tile] = u.Tile;
            frontier.Enqueue(u.Tile);
            // fallback is the first reached tile not owned by u's side; it is returned when no
            // tile in range is found, with Cost int.MaxValue so callers treat the route as out of
            // reach.
            int fallback = -1;

            while (frontier.Count > 0)
            {
                int here = frontier.Dequeue();
                if (here != u.Tile)
                {
                    if (fallback < 0 && Owner[here] != u.Side) fallback = here;
                    if (enemies.Any(e => Distance(here, e.Tile) <= u.Range))
                        return (firstSteps[here], cost[here]);
                    // With no enemies left, the search stops once an unowned tile is known.
                    if (enemies.Length == 0 && fallback >= 0) break;
                }
                var adjacent = OrthogonalNeighbours(here, u.Side);
                // Neighbours held by movers are enqueued first, so on equal distance routes
                // opening through a mover win.
                if (here == u.Tile) adjacent = adjacent.OrderByDescending(t => movers.Contains(At(t)));
                foreach (int next in adjacent)
                {
                    if (cosmicMatch && earthLock[next] && Owner[next] != u.Side) continue;
                    if (firstSteps[next] >= 0) continue;
                    // Denied tiles, already planned by other units this wave, are barred only as
                    // the first step.
                    if (here == u.Tile && denied.Contains(next)) continue;
                    var occupant = At(next);
                    // A unit in movers may step away this wave, so its tile counts as free; any
                    // other occupant blocks.
                    if (occupant != null && !movers.Contains(occupant)) continue;
                    firstSteps[next] = here == u.Tile ? next : firstSteps[here];
                    cost[next] = cost[here] + 1;
                    frontier.Enqueue(next);
                }
            }
            return (fallback < 0 ? -1 : firstSteps[fallback], int.MaxValue);
        }

        int NextStep(Fighter u, HashSet<Fighter> movers, HashSet<int> denied, List<Fighter> moved, int remaining)
        {
            var route = Route(u, movers, denied);
            // The plain route is used when it fails, fits within the movement left, or no unit has
            // moved yet.
            if (route.First < 0 || route.Cost <= remaining || moved.Count == 0) return route.First;
            var bridges = OrthogonalNeighbours(u.Tile, u.Side).Select(At).Where(a =>
                a != null && moved.Contains(a) && !movers.Contains(a) &&
                !a.Card.healingInsteadOfAttack && !a.ElectricRoot && a.FrozenThrough < Turn &&
                Target(a) == null).ToArray();
            if (bridges.Length == 0) return route.First;
            var withBridges = new HashSet<Fighter>(movers);
            withBridges.UnionWith(bridges);
            var bridgedRoute = Route(u, withBridges, denied);
            // Returns -1 to wait only if treating idle moved allies beside u as movers saves at
            // least two steps and starts on one of them. Example: route cost 8, bridged cost 6
            // gives 6 < 7, so u holds still; bridged cost 7 keeps the plain step.
            return bridgedRoute.Cost < route.Cost - 1 && bridges.Contains(At(bridgedRoute.First))
                ? -1 : route.First;
        }

        Dictionary<Fighter, int> PlanStep(Fighter[] eligible, int step, List<Fighter> moved)
        {
            var unresolved = new HashSet<Fighter>(eligible);
            // OrderBy on the healer flag puts non-healers before healers. If any unit finds no
            // step, it leaves unresolved and the round restarts from empty plans, so the others
            // replan without it.
            var nonHealersFirst = eligible.OrderBy(u => u.Card.healingInsteadOfAttack).ToArray();
            while (unresolved.Count > 0)
            {
                var plans = new Dictionary<Fighter, int>();
                var owners = new Dictionary<int, Fighter>();
                bool rejected = false;
                foreach (var u in nonHealersFirst)
                {
                    if (!unresolved.Contains(u)) continue;
                    var denied = new HashSet<int>(plans.Values);
                    int from = u.Tile;
                    while (owners.TryGetValue(from, out var blocker)) from = blocker.Tile;
                    denied.Add(from);
                    // remaining includes this wave's step: Movement 3 leaves 3 in wave 0 and 1 in
                    // wave 2.
                    int remaining = u.Movement - step;
                    int next = u.Card.healingInsteadOfAttack
                        ? HealingStep(u, unresolved, denied, plans, remaining, moved)
                        : NextStep(u, unresolved, denied, moved, remaining);
                    if (next < 0) { unresolved.Remove(u); rejected = true; break; }
                    plans.Add(u, next);
                    owners.Add(next, u);
                }
                if (!rejected) return plans;
            }
            // Reached when every unit was dropped or none were eligible; the empty result ends
            // ResolveMovement's loop.
            return new Dictionary<Fighter, int>();
        }

        void ResolveMovement()
        {
            var moved = new List<Fighter>();
            var eligible = Units.Where(u => u.Side == Side && u.SkipTurn != Turn &&
                u.CurseUntil == 0).OrderBy(u => u.Id).ToArray();
            // Each iteration is one wave in which each planned unit steps one tile.
            for (int step = 0; eligible.Any(u => u.Movement > step); step++)
            {
                // Rooted and frozen units sit out, and non-healers stop advancing once Target
                // finds something.
                var active = eligible.Where(u => !u.ElectricRoot && u.FrozenThrough < Turn &&
                    u.Movement > step && (u.Card.healingInsteadOfAttack || Target(u) == null)).ToArray();
                var plans = PlanStep(active, step, moved);
                if (plans.Count == 0) break;
                CommitMoves(plans, step);
                // A winner ends the phase at once, before movement effects are applied.
                if (Winner >= 0) return;
                // A unit is added once per wave it stepped, so ApplyMovementEffect runs once per
                // step; NextStep also reads this list.
                moved.AddRange(plans.Keys);
            }
            foreach (var u in moved)
                ApplyMovementEffect(u);
        }

        void CommitMoves(Dictionary<Fighter, int> plans, int wave)
        {
            // Every unit is moved and logged before any Claim runs, so claims see the whole wave
            // in place.
            foreach (var (unit, target) in plans)
            {
                Events.Add(new BattleAction(ActionKind.Move, unit, unit.Tile, target, null,
                    0, wave, null, false, 0, null, 0, null, null, -1, false, null));
                unit.Tile = target;
                CrossTile(unit);
                if (hasTerrain) RefreshTraits(unit.Side);
            }
            foreach (var (unit, target) in plans)
                Claim(unit, target, -1, -1, null);
        }

        Dictionary<Fighter, Fighter> PlanAttacks(IEnumerable<Fighter> ready, int mageCount,
            IEnumerable<(Fighter Attacker, Fighter Target, int Damage, bool Visible, Fighter Baseline)> shots)
        {
            var plan = new Dictionary<Fighter, Fighter>();
            var options = new Dictionary<Fighter, Fighter[]>();
            // remaining is each Canonical fighter's HP after the mitigated damage of queued shots.
            var remaining = Units.Select(Canonical).Distinct().ToDictionary(f => f, f => f.HP);
            foreach (var shot in shots) remaining[Canonical(shot.Target)] -= Mitigate(shot.Target, shot.Damage);
            foreach (var attacker in ready)
            {
                // FarShot and Repair attackers skip the sharing and take whatever Target returns,
                // if anything.
                if (attacker.Card.ability == "FarShot" || attacker.Card.ability == "Repair")
                {
                    var chase = Target(attacker);
                    if (chase != null) Commit(attacker, chase);
                    continue;
                }
                // The first entry of this order is the fallback target used at the end.
                var targets = Units
                    .Where(t => t.Side != attacker.Side && t.HP > 0 && Distance(attacker.Tile, t.Tile) <= attacker.Range)
                    .OrderByDescending(t => t.MaxHP)
                    .ThenBy(t => Distance(attacker.Tile, t.Tile))
                    .ThenBy(t => t.HP)
                    .ThenBy(t => t.Id)
                    .ToArray();
                if (targets.Length > 0) options[attacker] = targets;
            }
            var candidates = options.Values.SelectMany(t => t)
                .Distinct()
                .OrderByDescending(t => t.MaxHP)
                .ThenBy(CoverRank)
                .ThenBy(t => t.HP)
                .ThenBy(t => t.Id)
                .ToArray();
            for (int index = 0; index < candidates.Length; index++)
            {
            var victim = candidates[index];
            int hpLeft = remaining[Canonical(victim)];
            // Victims already at zero, from queued shots or earlier commits, get no attackers.
            if (hpLeft <= 0) continue;
            var attackers = options.Keys
                .Where(a => !plan.ContainsKey(a) && options[a].Any(t => t == victim))
                .OrderBy(a => a.Id)
                .ToArray();
            // state maps damage dealt, capped at hpLeft, to the cheapest attacker set reaching it.
            // Each attacker costs 1 plus 99 per other target it could hit, so flexible attackers
            // are saved for other victims; equal cost keeps the set with less overkill.
            var state = new Dictionary<int, (int Cost, int Dealt, List<Fighter> Who)>();
            state[0] = (0, 0, new List<Fighter>());
            foreach (var attacker in attackers)
            {
                int strike = Strike(attacker, victim, mageCount, false).Item1;
                int mitigated = Mitigate(victim, strike);
                if (mitigated <= 0) continue;
                int alternatives = options[attacker].Count(t => t != victim);
                foreach (var entry in state.ToArray())
                {
                    if (entry.Key == hpLeft) continue;
                    int dealt = entry.Value.Dealt + mitigated;
                    int cap = Math.Min(hpLeft, dealt);
                    int cost = entry.Value.Cost + 1 + alternatives * 99;
                    if (state.TryGetValue(cap, out var old) &&
                        (old.Cost < cost || (old.Cost == cost && old.Dealt <= dealt)))
                        continue;
                    var who = new List<Fighter>(entry.Value.Who) { attacker };
                    state[cap] = (cost, dealt, who);
                }
            }
            // The largest key is a kill when hpLeft is reachable. Example: hpLeft 30, A deals 20
            // with no other target, B deals 15 with one; after B, state[30] holds A and B at cost
            // 101, so both commit.
            var killers = state[state.Keys.Max()].Who;
            foreach (var attacker in killers)
                Commit(attacker, victim);
            }
            foreach (var pair in options)
            {
                if (plan.ContainsKey(pair.Key)) continue;
                // Unassigned attackers take their first option not tagged Captured, else their
                // first option.
                Commit(pair.Key, pair.Value.FirstOrDefault(t => !t.Card.TraitTagged("Captured")) ?? pair.Value[0]);
            }
            return plan;

            void Commit(Fighter attacker, Fighter victim)
            {
                plan.Add(attacker, victim);
                if (remaining.ContainsKey(Canonical(victim))) remaining[Canonical(victim)] = 0;
            }
        }

        (int Damage, Fighter Interceptor, int Intercepted) Strike(Fighter attacker, Fighter victim, int mageCount, bool emit)
        {
            var intercepting = Interceptor(victim);
            // Deadeye adds 10 per tile beyond the first; ArmourPierce adds a tenth of the victim's
            // MaxHP.
            int pierce = attacker.Card.ability == "Deadeye" ? 10 * (Distance(attacker.Tile, victim.Tile) - 1)
                : attacker.Card.ability == "ArmourPierce" ? victim.MaxHP / 10 : 0;
            int raw = attacker.AttackWithBonus(pierce + (attacker.Card.name == "Fire Elemental" ? 5 : 0));
            if (attacker.Card.name == "Void Hunter" && Active(victim)) raw *= 2;
            if (attacker.Side == Side && attacker.HasTrait("Mage") && mageCount >= 3)
                raw = raw * (mageCount >= 7 ? 150 : mageCount >= 5 ? 100 : 60) / 100;
            int multiplier = 1;
            // Each Multiply unit of the side taking its turn on the ranged shot path doubles
            // damage; emit false keeps planning calls from logging Amplify events.
            if (attacker.Range > 1)
                foreach (int tile in ShotPath(attacker.Tile, victim.Tile))
                {
                    var amplifier = At(tile);
                    if (amplifier?.Card.ability != "Multiply" || amplifier.Side != Side) continue;
                    if (emit) Events.Add(new BattleAction(ActionKind.Amplify, amplifier, tile,
                        victim.Tile, victim, 0, 0, null, false, 0, null, 0, null, null, -1, false, null));
                    multiplier *= 2;
                }
            // Example: raw 25 with an interceptor and one amplifier gives held 12, damage 26 and a
            // third value of 24.
            int held = intercepting == null ? 0 : raw / 2;
            return ((raw - held) * multiplier, intercepting, held * multiplier);
        }

        void ResolveAttacks(Fighter forced = null, Fighter opposing = null)
        {
            int mageCount = TraitCount(Side, "Mage");
            var fired = new HashSet<string>(Units.Where(u => u.Side == Side && u.HP > 0 && u.HasTrait("Mage")).Select(u => u.Card.ability));
            var acted = new HashSet<Fighter>();
            ResolveVolley(false, acted, mageCount, fired, forced, opposing);
            // Both volleys share the same mageCount, fired and acted, taken before the first
            // volley.
            if (acted.Count > 0 && Winner < 0) ResolveVolley(true, acted, mageCount, fired, forced, opposing);
        }
    }
}
