/*
 * Every tile change goes through Claim, which checks Eligible, moves ownership and sets Winner
 * once one side holds every tile; siege captures, charges and Dispatch departures all end in
 * Claim. Remove takes a unit out of Units and then runs Depart, which can remove a wall partner
 * and claim tiles before the unit's own Destroy event is recorded. Rescue decides whether a
 * falling unit survives, by its own once-only revival or by a living guardian spending itself.
 * Stat hooks feed per-side totals and per-unit Standout records, which Results ranks.
 */
using System;
using System.Linq;

namespace Valrerex {
public sealed partial class Battle {
    private static readonly string[] parts = { "Titanforge Striker", "Titanforge Bulwark", "Titanforge Conduit" };
    internal static readonly string[] LinkTraits = {
        "Earth", "Water", "Fire", "Electric", "Swarm", "Vanguard",
        "Brawler", "Support", "Siege", "Mage", "Marksman"
    };
    internal static readonly string[] ElementTraits = { "Earth", "Water", "Fire", "Electric" };

    /// <summary>
    /// Support count sets a heal multiplier in percent: 0–1 gives 100, 2–3 gives 150, 4 or more
    /// gives 200.
    /// </summary>
    int HealingPercent(int side) {
        int supports = TraitCount(side, "Support");
        return supports >= 4 ? 200 : supports >= 2 ? 150 : 100;
    }

    /// <summary>
    /// random.Next(100) yields 0–99, so the roll succeeds when it is below chance; at 8 or more
    /// Siege units the capture always happens.
    /// </summary>
    void SiegeCapture(Fighter unit) {
        if (Winner >= 0 || !unit.HasTrait("Siege")) return;
        int siege = TraitCount(unit.Side, "Siege");
        int chance = siege >= 8 ? 100 : siege >= 6 ? 50 : siege >= 4 ? 25 : siege >= 2 ? 10 : 0;
        if (chance == 0 || random.Next(100) >= chance) return;
        int[] covered = AdjacentTiles(unit.Tile).Where(t => Eligible(unit.Side, t)).ToArray();
        if (covered.Length > 0) Claim(unit, covered[random.Next(covered.Length)], trait: "Siege");
    }

    /// <summary>
    /// Returns -1 when the target is off the board or not at distance 1 from tile, and callers
    /// treat -1 as a blocked step.
    /// </summary>
    static int Step(int tile, int delta) {
        int next = tile + delta;
        return next < 0 || next >= Area || Distance(tile, next) != 1 ? -1 : next;
    }

    /// <summary>
    /// Revival is checked before immunity and works once per unit through Revived; otherwise the
    /// first living unit warding the victim or its wall partner spends itself, leaving the victim
    /// at half MaxHP rounded up (7 gives 4).
    /// </summary>
    bool Rescue(Fighter victim) {
        if (victim.Card.name == "Ash Phoenix" && !victim.Revived) {
            victim.Revived = true;
            victim.HP = victim.MaxHP;
            ElementEvent(victim, victim, 0, 0, null, false);
            return true;
        }
        if (victim.Immune) return false;
        var guardian = Units.FirstOrDefault(u => (ReferenceEquals(u.Ward, victim) || (victim.WallPartner != null && ReferenceEquals(u.Ward, victim.WallPartner))) && u.HP > 0);
        if (guardian == null) return false;
        guardian.Ward = null;
        victim.HP = (victim.MaxHP + 1) / 2;
        // The Rescue event is added before Remove so it precedes the guardian's Destroy event.
        Events.Add(new BattleAction(ActionKind.Rescue, guardian, guardian.Tile, victim.Tile, victim, victim.HP));
        Remove(guardian);
        return true;
    }

    /// <summary>
    /// A unit not in Units makes this a no-op, so a repeat call never runs Depart twice; a
    /// non-negative forge tags the event "Titanforge".
    /// </summary>
    void Remove(Fighter unit, int forge = -1) {
        if (!Units.Remove(unit)) return;
        unit.HP = 0;
        Depart(unit);
        Events.Add(new BattleAction(ActionKind.Destroy, unit, unit.Tile, unit.Tile, null, 0, 0, null, false, 0, null, 0, null,
            forge < 0 ? null : "Titanforge", forge));
    }

    /// <summary>
    /// Graveyard entries go to HomeSide rather than the current Side.
    /// </summary>
    void Depart(Fighter unit) {
        if (cosmicMatch) losses.Add(Original(unit.Card));
        if (unit.deathmarks > 0) TakeTiles(unit, 5 * unit.deathmarks, "Deathmark");
        graveyard[unit.HomeSide].Add(Original(unit.Card));
        // Both partner links are cleared before Remove(partner), so the partner's own Depart does
        // not come back to this unit.
        if (unit.WallPartner != null) {
            var partner = unit.WallPartner;
            unit.WallPartner = partner.WallPartner = null;
            Remove(partner);
        }
        // ToArray fixes up to three random tiles before Claim changes ownership; Claim stops once
        // a winner exists.
        if (unit.Card.ability == "Dispatch")
            foreach (int t in AdjacentTiles(unit.Tile).Where(t => Eligible(unit.Side, t)).OrderBy(_ => random.Next()).Take(3).ToArray())
                Claim(unit, t, unit.Tile);
    }

    /// <summary>
    /// The rider moves at most two tiles and stops at the board edge, at an earth-locked enemy tile
    /// in cosmic matches, or at an occupied tile, whose occupant is still credited.
    /// </summary>
    void Charge(Fighter rider, int direction, Fighter[] flanks) {
        if (rider.ElectricRoot) return;
        int limit = 4;
        for (int step = 0; step < 2; step++) {
            int next = Step(rider.Tile, direction);
            if (next < 0 || (cosmicMatch && earthLock[next] && Owner[next] != rider.Side)) break;
            if (At(next) != null) { Credit(At(next)); break; }
            foreach (var flank in flanks) Credit(flank);
            Events.Add(new BattleAction(ActionKind.Move, rider, rider.Tile, next, null, 0, step, null, true));
            rider.Tile = next;
            CrossTile(rider);
            // Each step onto a gainable tile uses up one of the four follow-up claims, so two such
            // steps leave two.
            if (Eligible(rider.Side, next)) limit--;
            Claim(rider, next);
            if (Winner >= 0) return;
            if (rider.ElectricRoot) break;
        }
        foreach (int t in AdjacentTiles(rider.Tile).Where(t => Eligible(rider.Side, t))
                     .OrderBy(_ => random.Next()).Take(limit).ToArray())
            Claim(rider, t, rider.Tile);
    }

    /// <summary>
    /// A tile can be gained when the side does not own it, it is not earth-locked and no living
    /// enemy stands on it.
    /// </summary>
    bool Eligible(int side, int tile) => Owner[tile] != side && !earthLock[tile] &&
                                         !Units.Exists(unit => unit.Tile == tile && unit.Side != side && unit.HP > 0);

    void Claim(Fighter u, int tile, int origin = -1, int conquestIndex = -1, string trait = null) {
        if (Winner >= 0 || !Eligible(u.Side, tile)) return;
        var standout = Star(u);
        if (standout != null) standout.captures++;
        LastClaim = tile;
        TransferTile(tile, u.Side);
        Events.Add(new BattleAction(conquestIndex < 0 ? ActionKind.Claim : ActionKind.Conquest, u, origin < 0 ? tile : origin, tile,
            null, conquestIndex, 0, null, false, 0, null, 0, null, trait, u.Tile));
        // Winner is set here, and every claim path stops once it is non-negative.
        if (Owner.All(side => side == u.Side)) Winner = u.Side;
    }

    void ApplyMovementEffect(Fighter u) {
        if (Winner >= 0 || u.Card.healOnMove <= 0) return;
        // The heal goes to the nearest other non-immune ally that is hurt or has HealPercent above
        // zero, with ties broken by lower Id.
        var target = Units.Where(v => v != u && !v.Immune && v.Side == u.Side && (v.HP < v.MaxHP || v.HealPercent > 0)).OrderBy(v => Distance(v.Tile, u.Tile)).ThenBy(v => v.Id).FirstOrDefault();
        if (target == null) return;
        int amount = u.Card.healOnMove * HealingPercent(u.Side) / 100;
        int old = target.HP;
        // With HealPercent above zero, HP may go past MaxHP.
        target.HP = target.HealPercent > 0 ? target.HP + amount : Math.Min(target.MaxHP, target.HP + amount);
        Restored(u, target.HP - old);
        Healed(target, old);
        // over marks a gain larger than the card's base heal, which happens when Support raises
        // the percent.
        Events.Add(new BattleAction(ActionKind.Heal, u, u.Tile, target.Tile, target, target.HP, over: target.HP - old > u.Card.healOnMove));
    }

    Standout Star(Fighter u) {
        // Negative Ids and spells get no Standout, so their stats count only in side totals.
        if (u.Id < 0 || u.Card.IsSpell) return null;
        var key = (u.Side, u.Id);
        if (!stars.TryGetValue(key, out var standout)) stars[key] = standout = new Standout();
        standout.name = u.Card.name;
        return standout;
    }

    void Entered(Fighter u) {
        totals[u.Side].deployed++;
        Star(u);
    }

    void Dealt(Fighter source, Fighter target, int amount) {
        if (source == null || source.Side == target.Side || amount <= 0) return;
        totals[source.Side].damage += amount;
        var standout = Star(source);
        if (standout != null) standout.damage += amount;
    }

    void Restored(Fighter source, int amount) {
        if (source == null || amount <= 0) return;
        totals[source.Side].healing += amount;
        var standout = Star(source);
        if (standout != null) standout.healing += amount;
    }

    void DefeatedBy(Fighter source, Fighter target) {
        if (source == null || source.Side == target.Side) return;
        totals[source.Side].defeated++;
        var standout = Star(source);
        if (standout != null) standout.defeated++;
    }

    /// <summary>
    /// Living units are registered first, then each side's best is its highest Score with the
    /// lowest id winning ties, or null if it has none.
    /// </summary>
    public MatchTotals[] Results() {
        foreach (var unit in Units) Star(unit);
        for (int side = 0; side < 2; side++)
            totals[side].best = stars.Where(p => p.Key.side == side).OrderByDescending(p => p.Value.Score).ThenBy(p => p.Key.id).Select(p => p.Value).FirstOrDefault();
        return totals;
    }

    /// <summary>
    /// Counts the distinct card names per trait, with a null trait grouped under "".
    /// </summary>
    void RememberList(int side, Card[] list) => composition[side] =
        list.GroupBy(c => c.trait ?? "").ToDictionary(g => g.Key, g => g.Select(c => c.name).Distinct().Count());

    internal int FamilySize(int side, string trait) =>
        composition[side].TryGetValue(trait ?? "", out int count) ? count : 0;

    internal bool CanGain(int t) => Eligible(Side, t);
    internal bool HasMirror => reflections[Side] > 0;
    internal bool CanRecover => graveyard[Side].Count > 0;
    /// <summary>
    /// Returns the hand indices to discard down to 8: a 10-card hand drops two, the lowest attack
    /// at negative StrategyLevel and otherwise the lowest Keep score, with ties kept in hand order.
    /// </summary>
    internal int[] Overflow() {
        int extra = Math.Max(0, Hands[Side].Count - 8);
        return StrategyLevel < 0
            ? Enumerable.Range(0, Hands[Side].Count).OrderBy(i => Hands[Side][i].attack).Take(extra).ToArray()
            : Enumerable.Range(0, Hands[Side].Count).OrderBy(i => Strategist.Keep(this, Hands[Side][i])).Take(extra).ToArray();
    }
}
}
