// Does the engine's part: creates the root object with a BattleDirector, steps the stand-in's
// frame loop, and plays both sides' turns through the Battle's calls, printing what happens.
// Usage: dotnet run --project example -- <practice|ranged|guided|conquest|easy|hard|ranked> [seed] [room file]
using System;
using System.Linq;
using UnityEngine;
using Valrerex;

// Mode defaults to practice and seed to 7; int.Parse throws when the second argument is not a
// number.
string mode = args.Length > 0 ? args[0] : "practice";
int seed = args.Length > 1 ? int.Parse(args[1]) : 7;
var root = new GameObject("Valrerex");
var director = root.AddComponent<BattleDirector>();
director.Mode = mode;
director.Seed = seed;
director.RoomFile = args.Length > 2 ? args[2] : System.IO.Path.Combine(AppContext.BaseDirectory, "room.json");
// Mode, Seed and RoomFile are all set before this first frame step, and Match is read only after
// it.
Engine.Step(1 / 30f);
var match = director.Match;
Console.WriteLine($"{mode} match, seed {seed}: {match.Units.Count} units, hands {match.Hands[0].Count} and {match.Hands[1].Count}, mana {match.Mana[0]} and {match.Mana[1]}");
// seen counts the events already printed, so each Report prints only the entries added since the
// last one.
int seen = match.Events.Count;

void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(.05f); }
void Report()
{
    // Target is -1 when an entry names no affected unit, so the target Id and its HP (Value) are
    // printed only when there is one.
    foreach (var e in match.Events.Skip(seen)) Console.WriteLine($"    event {e.Kind} {e.Unit?.Card.name} {e.From}->{e.To}" + (e.Target >= 0 ? $" target #{e.Target} hp {e.Value}" : ""));
    seen = match.Events.Count;
    // Each Report lets 4 frames of .05 s pass before sampling radiance, then 36 more before the
    // visuals line: 40 frames, two seconds, in all.
    Frames(4);
    var radiance = SpellRadiance.For(root);
    Console.WriteLine($"    radiance alive: {string.Join(", ", radiance.Alive.GroupBy(k => k).Select(g => $"{g.Key} x{g.Count()}"))}");
    var echoes = root.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "Trait afterimage").ToList();
    if (echoes.Count > 0) Console.WriteLine($"    echoes: {echoes.Count} made, {echoes.Count(r => r.enabled)} alive");
    Frames(36);
    Console.WriteLine($"    visuals: {director.Pieces.Count} pieces, {director.Stage.Active} cues, {root.GetComponentsInChildren<Renderer>().Length} renderers, trait sounds {director.Effects.Played.Count}");
    // The Where filter drops pieces whose Unity objects have been destroyed, which test false.
    foreach (var p in director.Pieces.Values.Where(p => p).Take(4))
        Console.WriteLine($"      {p.name} at {p.transform.position} hp {p.DisplayHP}");
}

// Ranked plays no turns here: it steps three single frames, printing the match state after each,
// and the turn loop below skips itself for this mode.
if (mode == "ranked")
{
    for (int poll = 0; poll < 3; poll++) { Frames(1); Console.WriteLine($"  room read: turn {match.Turn}, mana {match.Mana[0]}/{match.Mana[1]}, hand {string.Join(", ", match.Hands[0].Select(c => c.name))}, winner {match.Winner}"); }
    Report();
}
// At most 8 turns, ending early once Winner is set, since it stays below 0 until then.
for (int turn = 0; turn < 8 && match.Winner < 0 && mode != "ranked"; turn++)
{
    int side = match.Side;
    Console.WriteLine($"turn {match.Turn}, side {side}, mana {match.Mana[side]}");
    // First throws if the side owns every tile; deploying on a foe tile checks how Play answers
    // such a tile.
    int foe = Enumerable.Range(0, Battle.Area).First(t => match.Owner[t] != side);
    if (match.Hands[side].Count > 0 && !match.Hands[side][0].IsSpell)
        Console.WriteLine($"  deploy {match.Hands[side][0].name} on foe tile {foe}: {(match.Play(0, foe) ? "played" : "refused")}");
    for (int i = 0; i < match.Hands[side].Count; i++)
    {
        var card = match.Hands[side][i];
        // The first tile CanPlay accepts for card i, or -1 when it accepts none.
        int tile = Enumerable.Range(0, Battle.Area).Where(t => match.CanPlay(i, t)).DefaultIfEmpty(-1).First();
        if (tile < 0) continue;
        bool done;
        if (card.IsSpell)
        {
            // Pays with the cheapest other cards, up to the spell's discard count: with the spell
            // at 0 and the other cards costing 4, 1 and 2 at indices 1 to 3, a discard of 2 pays
            // with 2 and 3.
            int[] payments = Enumerable.Range(0, match.Hands[side].Count).Where(j => j != i).OrderBy(j => match.Hands[side][j].cost).Take(card.discard).ToArray();
            done = match.Cast(i, tile, -1, payments);
            Console.WriteLine($"  cast {card.name} on {tile}: {(done ? "cast" : "refused")}");
            if (!done) { done = match.Play(i, tile); Console.WriteLine($"  play {card.name} on {tile} with a destination: {(done ? "cast" : "refused")}"); }
        }
        else
        {
            done = match.Play(i, tile);
            Console.WriteLine($"  deploy {card.name} on {tile}: {(done ? "played" : "refused")}");
        }
        // A success changes the hand, so i = -1 restarts the scan at index 0 after the loop's
        // increment.
        if (done) { Report(); i = -1; }
    }
    int[] discard = match.RequiredDiscards() > 0 ? match.Overflow() : new int[0];
    Console.WriteLine($"  end turn, discarding {discard.Length}: {(match.EndTurn(discard) ? "ended" : "refused")}");
    Report();
}
// Hovers the trait of side 0's first unit for a frame, as a pointer over its banner would.
string hovered = match.Units.FirstOrDefault(u => u.Side == 0)?.Card.trait ?? "Vanguard";
Frames(1);
// Vertex count from a frame without the hover, set against the count after it.
int plain = director.Stage.Vertices;
director.Stage.Hover(hovered, 0);
Frames(1);
Console.WriteLine($"hover {hovered} of side 0: the stage drew {director.Stage.Vertices} vertices, {plain} without the hover");
// Side 0 concedes when no winner came out of the loop.
if (match.Winner < 0) { Console.WriteLine("side 0 concedes"); match.Concede(); }
Console.WriteLine($"winner: side {match.Winner}");
var results = match.Results();
for (int s = 0; s < results.Length; s++)
    Console.WriteLine($"  side {s}: deployed {results[s].deployed}, damage {results[s].damage}, healing {results[s].healing}, defeated {results[s].defeated}, best {results[s].best?.name ?? "none"}");
