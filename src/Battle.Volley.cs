/*
 * Resolves one volley for the current side by gathering every cannon shot, close strike,
 * intercepted share and fork hit into one hit list, then settling that list in stages. Each hit is
 * mitigated on its own, hits are grouped by target so every victim loses HP once, and the damage
 * and life steal are split among the firers. Repairs and heals follow, then rescues, tile claims,
 * defeats with credit and kill rewards, and the on-hit effects. The order in which entries reach
 * Events is the order of the resolution, and the method returns as soon as Winner becomes
 * non-negative. Charges run last, along with the moves of the units that won each fight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Valrerex
{
public sealed partial class Battle
{
/// <summary>
/// When second is true this is an echo pass, so visible strikes are tagged "Echo" and their hit
/// index rises by one. When forced is set, planning is skipped: forced and opposing fight each
/// other, or, with no opposing unit, every attacker strikes the whole other team.
/// </summary>
private void ResolveVolley(bool second, HashSet<Fighter> again, int mageCount, HashSet<string> sharedSpells, Fighter forced, Fighter opposing)
{
  // visible marks the primary target of a strike, which becomes an Attack event. Other hits become
  // Retaliation events. baseline holds the unit a spilled, intercepted or forked hit was taken
  // from, and is null for direct hits.
  var cannonHits = new List<(Fighter firer, Fighter target, int damage, bool visible, Fighter baseline)>();
  var charges = new List<(Fighter mover, int offset, Fighter[] trampled)>();
  var captures = new List<(Fighter firer, int tile)>();
  foreach (var cannon in Units.Where(fighter => !fighter.Reloading))
  {
    bool radial = cannon.Card.ability == "RadialBarrage";
    var shotIndex = 0;
    for (var column = -1; column <= 1; column++)
      for (var row = -1; row <= 1; row++)
      {
        // A radial cannon fires into each of its eight neighbours that stays in bounds. Otherwise
        // only the column equal to FacingX is used, so FacingX 1 fires at (1,-1), (1,0) and (1,1).
        if (radial && (cannon.Tile%Width+column<0 || cannon.Tile%Width+column>=Width || cannon.Tile/Width+row<0 || cannon.Tile/Width+row>=Height)) continue;
        if (row == 0 && column == 0 || !radial && column != cannon.FacingX) continue;
        var shot = TraceCannon(cannon, column, row, radial ? 2 : 1);
        // shotIndex counts only the shots actually fired, so their indices stay consecutive after
        // skipped neighbours.
        Events.Add(new BattleAction(ActionKind.CannonShot, cannon, cannon.Tile, shot.EndTile, shot.Victim, shotIndex++, 0, null, false, 0, shot));
        foreach (var gate in shot.Gates) Events.Add(new BattleAction(ActionKind.Amplify, At(gate), gate, shot.EndTile, shot.Victim));
        if (shot.Victim != null)
        {
          var victim = shot.Victim;
          var screen = Interceptor(victim);
          var firePower = cannon.FireDamage(radial ? 2 : 1);
          // An interceptor takes half the power, rounded down, and the victim keeps the rest, with
          // both parts multiplied by Copies. For power 7 and Copies 2, the victim takes 8 and the
          // screen takes 6.
          var spill = screen == null ? 0 : firePower/2;
          cannonHits.Add((cannon, victim, (firePower-spill)*shot.Copies, false, null));
          if (spill > 0) cannonHits.Add((cannon, screen, spill*shot.Copies, false, victim));
        }
        else if (shot.Captures) captures.Add((cannon, shot.EndTile));
      }
  }
  var forks = new List<(Fighter piece, Fighter from, Fighter onto)>();
  var attackers = Units.Where(fighter => fighter.Side == Side).ToArray();
  // Radial and reloading units are left out of the plan but still walk the loop below.
  var plan = forced == null ? PlanAttacks(attackers
    .Where(attacker => attacker.Card.ability != "RadialBarrage" && !attacker.Reloading), mageCount, cannonHits) : null;
  foreach (var fighter in forced != null && opposing != null ? new[] { forced, opposing } : attackers)
  {
    if (second && !again.Contains(fighter)) continue;
    // A unit whose SkipTurn equals Turn spends the turn reloading and clears the flag that FarShot
    // set two turns earlier.
    if (forced == null && fighter.SkipTurn == Turn)
    {
      Events.Add(new BattleAction(ActionKind.Reload, fighter, fighter.Tile, fighter.Tile));
      fighter.Reloading = false;
      continue;
    }
    var target = forced == null ? AttackTarget(fighter, plan)
      : opposing != null ? fighter == forced ? opposing : forced
      : Team(1-Side).FirstOrDefault();
    // Targets that are dead or already gone from Units are skipped.
    if (target == null || target.HP <= 0 || !Units.Contains(target)) continue;
    if (fighter.Card.ability == "FarShot")
    {
      fighter.SkipTurn = Turn+2;
      fighter.Reloading = true;
    }
    var targets = forced == null || opposing != null ? new List<Fighter> { target } : Team(1-Side).ToList();
    if (forced == null && fighter.Card.ability == "Charge")
    {
      var direction = target.Tile-fighter.Tile;
      // lateral is perpendicular to the charge: 1 for a vertical charge of ±Width, and Width
      // otherwise.
      var lateral = Math.Abs(direction)==Width ? 1 : Width;
      foreach (var offset in new[] { lateral, -lateral })
      {
        var next = Step(target.Tile, offset);
        // A negative Step result is treated as no tile.
        var blocker = next<0 ? null : At(next);
        if (blocker != null && blocker.Side != Side) targets.Add(blocker);
      }
      // Skip(1) drops the main target, so only the enemies on its flanks are stored as trampled.
      charges.Add((fighter, direction, targets.Skip(1).ToArray()));
    }
    if (!second && fighter.Side == Side && fighter.HasTrait("Mage") && mageCount >= 3) again.Add(fighter);
    foreach (var victim in targets)
    {
      var (damage, interceptor, intercepted) = Strike(fighter, victim, mageCount, true);
      cannonHits.Add((fighter, victim, damage, forced != null || victim == target, null));
      // The intercepted part lands on the interceptor, with the struck victim recorded as its
      // baseline.
      if (intercepted > 0) cannonHits.Add((fighter, interceptor, intercepted, false, victim));
      if (fighter.HasTrait("StormFork"))
      {
        var others = Units.Where(unit => unit.Side != fighter.Side && unit != victim).ToArray();
        if (others.Length == 0) continue;
        var secondary = others[random.Next(others.Length)];
        var screen = Interceptor(secondary);
        // The fork hit on a random other enemy uses power 5, with half of it spilled to that
        // enemy's interceptor.
        cannonHits.Add((fighter, secondary, fighter.FireDamage(5)-(screen==null ? 0 : fighter.FireDamage(5)/2), false, null));
        if (screen != null) cannonHits.Add((fighter, screen, fighter.FireDamage(5)/2, false, secondary));
        forks.Add((fighter, victim, secondary));
      }
    }
  }
  var blocked = new List<BattleAction>();
  for (var index = 0; index < cannonHits.Count; index++)
  {
    var hit = cannonHits[index];
    var raw = hit.damage;
    // Each hit is mitigated on its own before grouping, and any reduction is logged as a Blocked
    // action.
    hit.damage = Mitigate(hit.target, raw);
    cannonHits[index] = hit;
    if (raw > hit.damage) blocked.Add(Blocked(hit.target, raw - hit.damage));
  }
  var hits = cannonHits.GroupBy(h => h.target).ToArray();
  var lifeSteals = new List<BattleAction>();
  var retaliations = new List<BattleAction>();
  var visibleHits = new Dictionary<Fighter,int>();
  foreach (var damaged in hits)
  {
    var victim = damaged.Key;
    var incoming = damaged.Sum(h => h.damage);
    // Damage is clamped to the HP left, so overkill is neither taken nor credited.
    var dealt = Math.Min(incoming, victim.HP);
    var drained = 0L;
    victim.taken += dealt;
    victim.HP -= dealt;
    foreach (var strike in damaged)
    {
      var attacker = strike.firer;
      if (incoming > 0)
      {
        var before = drained;
        // Credit is the difference of running floor quotients, so the shares add up to exactly
        // dealt. For dealt 10 from strikes of 3 and 4 (incoming 7), the quotients are 30/7=4 and
        // 70/7=10, giving shares of 4 and 6.
        drained += (long)dealt*strike.damage;
        Dealt(attacker, victim, (int)(drained/incoming-before/incoming));
      }
      visibleHits.TryGetValue(attacker, out var hitsBefore);
      // Only visible strikes advance an attacker's count, and the count before the increment
      // becomes the hit index.
      if (strike.visible) visibleHits[attacker] = hitsBefore+1;
      var common = new BattleAction(strike.visible ? ActionKind.Attack : ActionKind.Retaliation, attacker, attacker.Tile, victim.Tile, victim, victim.HP,
        strike.visible ? hitsBefore+(second ? 1 : 0) : 0, strike.baseline, false, strike.damage, trigger: second&&strike.visible ? "Echo" : null);
      // Retaliations are held back so they follow the Fork events.
      if (strike.visible) Events.Add(common); else retaliations.Add(common);
      // Life steal is the strike's share of dealt, times HealPercent and the side's
      // HealingPercent, divided by 10000. One strike of 10 dealing 10, with 20% and 100%, restores
      // 2. The gain has no MaxHP cap.
      var restored = (int)((long)dealt*strike.damage*attacker.HealPercent*HealingPercent(Side)/(Math.Max(1,incoming)*10000L));
      if (restored > 0)
      {
        attacker.HP += restored;
        Restored(attacker, restored);
        Healed(attacker, attacker.HP-restored);
        // scaled is true when the side's healing percent raised the amount above the unscaled
        // value.
        lifeSteals.Add(new BattleAction(ActionKind.Heal, attacker, attacker.Tile, attacker.Tile, attacker, attacker.HP, trigger:"Brawler", sourceX:victim.Tile, scaled:restored>(long)dealt*strike.damage*attacker.HealPercent/(Math.Max(1,incoming)*100L)));
      }
    }
  }
  foreach (var move in forks)
  {
    Events.Add(new BattleAction(ActionKind.Fork, move.piece, move.from.Tile, move.onto.Tile, move.onto));
    var forkCells = AdjacentTiles(move.onto.Tile).Where(c => TileState(c) == 3).ToArray();
    // The forking unit claims one random qualifying tile next to the secondary target.
    if (forkCells.Length != 0) Claim(move.piece, forkCells[random.Next(forkCells.Length)], move.onto.Tile, 0);
  }
  Events.AddRange(retaliations);
  Events.AddRange(blocked);
  Events.AddRange(lifeSteals);
  foreach (var repairer in Units.Where(u => u.Side == Side)) RepairAllies(repairer);
  // Healer effects follow the turn's attack results.
  foreach (var healer in Units.Where(u => u.Side == Side && u.HasTrait("Healer")))
  {
    // A RuneHeal healer heals once per hit it fired, but only if at least one of those hits was
    // visible. Other healers heal once.
    var heals = healer.HasTrait("RuneHeal") ? cannonHits.Count(h => h.firer == healer) : 1;
    for (var heal = 0; heal < heals; heal++)
    {
      var allies = Units.Where(u => u.Side == healer.Side && u != healer);
      if (healer.HasTrait("RuneHeal"))
      {
        if (!cannonHits.Any(h => h.firer == healer && h.visible))
          continue;
        // The target is the ally with the lowest HP, with ties going to the lower Id.
        allies = allies.OrderBy(u => u.HP).ThenBy(u => u.Id).Take(1);
      }
      else
      {
        allies = allies.Where(u => u.HasTrait("Brawler"));
        // Other healers treat only Brawler allies, and Triage narrows them to the one missing the
        // most HP.
        if (healer.Card.ability == "Triage") allies = allies.OrderByDescending(u => u.MaxHP-u.HP).ThenBy(u => u.Id).Take(1);
      }
      var firstAlly = true;
      foreach (var ally in allies.ToArray())
      {
        var amount = healer.Card.ability=="Mist" ? 5 : 10;
        // The base is 5 for Mist and 10 otherwise, scaled with integer division, so 150% gives 15.
        amount = amount*HealingPercent(Side)/100;
        var before = ally.HP;
        // Allies with HealPercent above zero may go past MaxHP.
        ally.HP = ally.HealPercent > 0 ? ally.HP + amount : Math.Min(ally.MaxHP, ally.HP + amount);
        Restored(healer, ally.HP-before);
        Healed(ally, before);
        if (healer.HasTrait("RuneHeal"))
        {
          // The RuneHeal event goes right after the last Attack that left the healer at its
          // current HP. If there is none, FindLastIndex returns -1 and the event goes first.
          var lastAttack = Events.FindLastIndex(x => x.Kind==ActionKind.Attack&&x.Target==healer.Id&&x.Value==healer.HP);
          Events.Insert(lastAttack+1, new BattleAction(ActionKind.RuneHeal, healer, healer.Tile, ally.Tile, ally, ally.HP,
            scaled:ally.HP-before > 10));
        }
        else
        {
          Events.Add(new BattleAction(ActionKind.Heal, healer, healer.Tile, ally.Tile, ally, ally.HP, 0, null, firstAlly,
            scaled:HealingPercent(Side) > 100 && ally.HP-before > (healer.Card.ability == "Mist" ? 5 : 10)));
        }
        // firstAlly is true only for the first ally of each round.
        firstAlly = false;
      }
    }
  }
  // Rescue runs on every hit unit at exactly 0 HP before defeats are settled.
  foreach (var hit in hits.Select(g => g.Key).Where(u => u.HP == 0).ToArray()) Rescue(hit);
  foreach (var cell in captures) Claim(cell.firer, cell.tile, -1);
  // Visible hits from firers whose MarksmanPercent equals 150 claim every tile along the shot
  // path.
  foreach (var pierce in cannonHits.Where(h => h.visible&&h.firer.MarksmanPercent == 150))
    foreach (var cell in ShotPath(pierce.firer.Tile, pierce.target.Tile)) Claim(pierce.firer, cell, pierce.firer.Tile);
  var moves = new Dictionary<Fighter,int>();
  // Units still at 0 HP after Rescue are removed here.
  foreach (var group in hits.Where(h => h.Key.HP == 0))
  {
    var victim = group.Key;
    Remove(victim, -1);
    // The defeat goes to the largest single strike, and on a tie to the first in the group.
    DefeatedBy(group.OrderByDescending(h => h.damage).First().firer, victim);
    var conquerors = group.Select(h => h.firer).Distinct().ToArray();
    foreach (var conqueror in conquerors)
    {
      Credit(conqueror);
      if (conqueror.Card.ability == "KillGrowth")
      {
        conqueror.GrowthKills++;
        // KillGrowth adds 20 HP per defeat, once for each distinct firer holding it.
        conqueror.HP += 20;
        Events.Add(new BattleAction(ActionKind.Growth, conqueror, victim.Tile, conqueror.Tile, null, conqueror.HP));
      }
    }
    // The first firer in hit order claims the victim's tile.
    Claim(conquerors[0], victim.Tile, -1);
    var commander = Units.Find(u => u.Side == Side && u.HasTrait("Commander"));
    if (commander != null)
      foreach (var brawler in conquerors.Where(u => u.HasTrait("Brawler")))
      {
        // For each Brawler conqueror, the Commander claims up to seven qualifying tiles, nearest
        // first. A tile is moved back by 10000 if its route passes a living unit other than that
        // brawler.
        var slots = Enumerable.Range(0, Area).Where(cell => TileState(cell) == 3)
          .OrderBy(cell => DirectRoute(commander.Tile, cell) is {Count: >1} route
            && route.Skip(1).Any(node => node != brawler.Tile && At(node) is {HP:>0})
              ? 10_000+Distance(commander.Tile, cell) : Distance(commander.Tile, cell)).Take(7).ToArray();
        for (var index = 0; index < slots.Length; index++)
          Claim(commander, slots[index], commander.Tile, index);
      }
    // Only adjacent firers may step in, ranked by their HP and then by total damage, with a random
    // pick among those tied on both.
    var candidates = group.Where(h => Distance(h.firer.Tile, victim.Tile) == 1).GroupBy(h => h.firer)
      .Select(g => (fighter:g.Key, damage:g.Sum(h => h.damage))).OrderByDescending(c => c.fighter.HP).ThenByDescending(c => c.damage).ToArray();
    if (candidates.Length != 0)
    {
      var finalists = candidates.TakeWhile(c => c.fighter.HP == candidates[0].fighter.HP && c.damage == candidates[0].damage).ToArray();
      moves[finalists[random.Next(finalists.Length)].fighter] = victim.Tile;
    }
  }
  if (Winner >= 0) return;
  foreach (var hit in cannonHits)
  {
    if (hit.visible)
    {
      ElementTrigger(hit.firer, false);
      var victim = hit.target;
      if (hit.firer.Card.name == "Electric Elemental") WeakenAttack(hit.firer, victim);
      if (hit.firer.HasTrait("Astral"))
      {
        var slot = 0;
        // An Astral firer claims up to five qualifying tiles, ordered by route length from the
        // victim, with unreachable tiles last.
        foreach (var cell in Enumerable.Range(0, Area).Where(c => TileState(c)==3).OrderBy(c=>DirectRoute(victim.Tile, c)?.Count ?? int.MaxValue).Take(5).ToArray()) Claim(hit.firer, cell, victim.Tile, slot++);
      }
      if (!victim.Immune && victim.HP > 0 && hit.firer.HasTrait("Burn"))
      {
        // Burn damage builds up across hits, while the due turn and the source are reset by the
        // latest burn.
        victim.BurnDamage += hit.firer.FireDamage(5);
        victim.BurnDue = Turn+2;
        victim.BurnSource = hit.firer;
        Events.Add(new BattleAction(ActionKind.Burn, victim, victim.Tile, victim.Tile));
      }
      if (!victim.Immune && victim.HP > 0 && hit.firer.HasTrait("Freeze"))
      {
        victim.FrozenThrough = Turn + 1;
        Events.Add(new BattleAction(ActionKind.Freeze, victim, victim.Tile, victim.Tile));
      }
    }
    // AdjacentConquest triggers on any damaging hit, hidden ones included.
    if (hit.damage > 0 && hit.firer.Card.ability == "AdjacentConquest")
    {
      var adjacent = AdjacentTiles(hit.firer.Tile).Where(c => TileState(c) == 3).ToArray();
      if (adjacent.Length != 0) Claim(hit.firer, adjacent[random.Next(adjacent.Length)], hit.target.Tile, 0);
    }
    // Only direct hits, whose baseline is null, count toward SiegeCapture.
    if (hit.damage > 0 && hit.baseline == null)
      SiegeCapture(hit.firer);
    if (hit.target.HP > 0 && hit.damage > 0 && Units.Contains(hit.target)) ElementSurvived(hit.target, hit.firer);
    // A winner is checked after every hit, because claims and captures can end the battle.
    if (Winner >= 0) return;
  }
  foreach (var charge in charges)
  {
    Charge(charge.mover, charge.offset, charge.trampled);
    if (Winner >= 0) return;
  }
  RefreshTraits(0);
  RefreshTraits(1);
  foreach (var mover in moves.Keys.ToArray())
    if (!Units.Contains(mover) || At(moves[mover]) != null || Distance(mover.Tile, moves[mover]) != 1) moves.Remove(mover);
  CommitMoves(moves, 0);
  // Movement effects apply only after every move has been committed.
  foreach (var move in moves.Keys) ApplyMovementEffect(move);
}
}
}
