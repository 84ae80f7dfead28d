using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The start: creates the Battle for its mode, the board and the visuals, and every frame
    /// plays the battle's new events through them. Modes: practice, ranged, guided, conquest,
    /// easy, hard, and ranked (room states read from RoomFile through the ranked stand-in).
    /// </summary>
    public sealed class BattleDirector : MonoBehaviour
    {
        public string Mode = "practice";
        public int Seed = 7;
        public string RoomFile;
        internal Battle Match;
        internal Arena Arena;
        internal TraitStage Stage;
        internal BattleEffects Effects;
        internal readonly Dictionary<int, Miniature> Pieces = new Dictionary<int, Miniature>();
        internal Dictionary<string, Card> Catalog;
        readonly Dictionary<Vector3, CourtInlay> stamps = new Dictionary<Vector3, CourtInlay>();
        // Cannon victims, hit once the Siege cue fired at them has landed.
        readonly List<(Miniature victim, Vector3 direction, float fired)> shells = new List<(Miniature, Vector3, float)>();
        RankedServer.RoomServer room;
        int played;

        void Start()
        {
            var cards = CardCatalog.Load();
            Catalog = cards.GroupBy(c => c.name).ToDictionary(g => g.Key, g => g.First());
            Match = Mode switch
            {
                "practice" => Battle.Practice(cards, Seed),
                "ranged" => Battle.RangedPractice(cards, Seed),
                "guided" => Battle.Guided(cards),
                "conquest" => new Battle(cards, Seed, conquest: true),
                "easy" => new Battle(cards, Seed, difficulty: PracticeDifficulty.Easy),
                "hard" => new Battle(cards, Seed, difficulty: PracticeDifficulty.Hard),
                "ranked" => new Battle(cards, Seed),
                _ => throw new System.ArgumentException("unknown mode " + Mode)
            };
            // A unit's tile element taking effect gives that element's cue on the tile.
            Match.VisualTile = (element, unit, amount) => Cue(element, unit.Tile, unit.Tile, amount > 0);
            if (Mode == "ranked") room = new RankedServer.RoomServer(RoomFile);
            Arena = new GameObject("Arena").AddComponent<Arena>();
            Arena.transform.SetParent(transform, false);
            Arena.Match = Match;
            Effects = gameObject.AddComponent<BattleEffects>();
            Stage = gameObject.AddComponent<TraitStage>();
            Stage.Init(this, Effects);
            gameObject.AddComponent<CourtAmbience>();
            var air = new GameObject("Court air");
            air.transform.SetParent(transform, false);
            air.AddComponent<CourtAtmosphere>().Build(Battlefields.Layout());
            CourtReflections.Install();
            Arena.Refresh();
            // The opening's units are placed at once; only later events are played.
            played = Match.Events.Count;
            Sync();
        }

        void Update()
        {
            if (room != null && room.Poll() is string state)
            {
                var next = System.Text.Json.JsonSerializer.Deserialize<RankedRoom>(state, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
                Match.ReadRankedBoard(next, Catalog);
                if (Match.Winner >= 0) Match.SetRankedMastermind();
                Sync();
            }
            while (played < Match.Events.Count) Play(Match.Events[played++]);
            foreach (var shell in shells.Where(s => TraitStage.SiegeLanded(Time.time - s.fired)).ToList())
            {
                shells.Remove(shell);
                if (shell.victim) { shell.victim.Hit(shell.direction); shell.victim.DisplayHP = shell.victim.Unit.HP; }
            }
            // A tile's new element bumps SurfaceRevision, and TraitStage then cues it and calls TraitStamp.
            Arena.Refresh();
        }

        /// <summary>
        /// Brings the pieces in line with the living units: new units get a piece, and pieces
        /// whose unit has gone fall.
        /// </summary>
        void Sync()
        {
            var living = Match.Units.Where(u => u.HP > 0).ToList();
            foreach (var u in living) if (!Pieces.ContainsKey(u.Id)) Piece(u);
            foreach (var id in Pieces.Keys.Where(id => living.All(u => u.Id != id)).ToList()) Remove(id);
        }

        static Vector3 Lifted(int tile) => Arena.Point(tile) + Vector3.up * .5f;

        // A cue runs from one tile to another; a card with no trait gives none.
        void Cue(string key, int from, int to, bool peak = false) { if (key != null) Stage.CueAt(key, Lifted(from), Lifted(to), peak); }

        void Play(BattleAction a)
        {
            Pieces.TryGetValue(a.Id, out var actor);
            Pieces.TryGetValue(a.Target, out var victim);
            // Events named as a kind that a cast's impact draws get that accent.
            if (a.Kind is ActionKind.Burn or ActionKind.Freeze or ActionKind.RuneHeal) SpellRadiance.For(gameObject).Accent(a.Kind.ToString(), Lifted(a.To), null, a.Unit.Card.name);
            switch (a.Kind)
            {
                case ActionKind.Deploy:
                    if (!actor) Piece(a.Unit); else actor.Walk(Arena.Point(a.To));
                    Cue(a.Unit.Card.trait, a.To, a.To, true);
                    break;
                case ActionKind.Withdraw: Remove(a.Id); break;
                case ActionKind.Move: case ActionKind.Push: case ActionKind.Fork:
                    // A move with a cue (a Quantum shift, an Event Horizon swap) leaves afterimages.
                    if (a.Cue != null) Stage.Echo(actor, a.Cue, Arena.Point(a.To) - Arena.Point(a.From), .74f);
                    if (actor) actor.Walk(Arena.Point(a.To));
                    break;
                case ActionKind.Attack: case ActionKind.Retaliation:
                    if (actor && victim)
                    {
                        // Ranged and elemental attacks deliver a cast of the attacker's tag or trait.
                        var card = a.Unit.Card;
                        actor.Strike(victim, a.Unit.Range > 1 || card.elemental ? card.tags?.FirstOrDefault() ?? (card.trait == "Electric" ? "StormFork" : card.trait) : null);
                        Vector3 incoming = (victim.transform.position - actor.transform.position).normalized;
                        SpellRadiance.For(gameObject).Clash(a.Unit.Card, victim.Unit.Card, Lifted(a.To), incoming, false, a.Unit.Range > 1);
                    }
                    if (victim) victim.DisplayHP = a.Value;
                    break;
                case ActionKind.CannonShot:
                    Cue("Siege", a.From, a.To, true);
                    if (victim) shells.Add((victim, Arena.Point(a.To) - Arena.Point(a.From), Time.time));
                    break;
                case ActionKind.SpellCast:
                    string spell = a.Unit.Card.name;
                    Vector3 from = Lifted(a.To / Battle.Width * Battle.Width + (a.Unit.Side == 0 ? 0 : Battle.Width - 1)) + Vector3.up;
                    Stage.SpellCue(spell, from, Lifted(a.To), true);
                    SpellRadiance.For(gameObject).Begin(spell, from, Lifted(a.Destination >= 0 ? a.Destination : a.To), TraitStage.SpellInk(spell), spell).Send();
                    break;
                case ActionKind.Burn: Cue("Fire", a.To, a.To, true); break;
                case ActionKind.Freeze: case ActionKind.Thaw: Cue("Water", a.To, a.To, a.Kind == ActionKind.Freeze); break;
                case ActionKind.Heal: case ActionKind.RuneHeal: case ActionKind.Rescue:
                    Cue("Support", a.From, a.To, true);
                    if (victim) victim.DisplayHP = a.Value;
                    break;
                case ActionKind.TraitLink: case ActionKind.Amplify: case ActionKind.Bond: case ActionKind.Dominion:
                    Cue(a.Trait ?? a.Unit.Card.trait, a.From, a.To);
                    break;
                case ActionKind.Claim: case ActionKind.Conquest:
                    CourtInlay.Capture(Arena.transform, Arena.Point(a.From), Arena.Point(a.To), a.Unit.Side);
                    Cue(a.Unit.Card.trait, a.From, a.To);
                    break;
                case ActionKind.Stats: case ActionKind.Growth: case ActionKind.ManaScale: case ActionKind.Element: case ActionKind.CosmicEnhancement:
                    if (victim) victim.DisplayHP = victim.Unit.HP;
                    if (actor) actor.DisplayHP = actor.Unit.HP;
                    break;
                case ActionKind.Destroy: Remove(a.Id); break;
            }
        }

        void Remove(int id)
        {
            if (Pieces.TryGetValue(id, out var piece) && piece) piece.Die();
            Pieces.Remove(id);
        }

        /// <summary>
        /// Makes the piece of a unit: a figure with the bones and named parts CompanyMotion reads
        /// (blank placeholders, no art), its Miniature, and a ring for the cards Showcase marks.
        /// </summary>
        Miniature Piece(Fighter u)
        {
            var card = u.Card;
            var root = new GameObject(card.name + " #" + u.Id);
            root.transform.SetParent(Arena.transform, false);
            var piece = root.AddComponent<Miniature>();
            piece.Place(u, Arena.Point(u.Tile));
            piece.Radiance = SpellRadiance.For(gameObject);
            piece.UsesTimber = u.HasTrait("Siege");
            if (card.name.EndsWith(" Elemental") || card.name == "Evolved Lizard")
            {
                var rig = piece.Character = root.AddComponent<CosmicRig>();
                rig.MovingCrest = !(rig.GrownReptile = card.name == "Evolved Lizard"); rig.SpiritPhase = u.Id * .37f; rig.SpiritPower = 1f; rig.SkyEnergy = 1f;
            }
            var figure = new GameObject("Figure");
            figure.transform.SetParent(root.transform, false);
            figure.SetActive(false);
            // Pelvis, two spine bones, left arm, left leg, right arm, right leg, neck, head and a
            // fourth leg for four-legged mounts; arms hang from the chest and legs from the pelvis.
            int[] parents = { -1, 0, 1, 2, 3, 4, 0, 6, 7, 2, 9, 10, 0, 12, 13, 2, 15, 0 };
            Vector3[] offsets = {
                new Vector3(0, .45f, 0), new Vector3(0, .12f, 0), new Vector3(0, .14f, 0),
                new Vector3(-.12f, .08f, 0), new Vector3(0, -.14f, 0), new Vector3(0, -.13f, 0),
                new Vector3(-.07f, -.03f, 0), new Vector3(0, -.2f, 0), new Vector3(0, -.19f, 0),
                new Vector3(.12f, .08f, 0), new Vector3(0, -.14f, 0), new Vector3(0, -.13f, 0),
                new Vector3(.07f, -.03f, 0), new Vector3(0, -.2f, 0), new Vector3(0, -.19f, 0),
                new Vector3(0, .12f, 0), new Vector3(0, .06f, 0), new Vector3(0, -.03f, -.2f) };
            var bones = new Transform[parents.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = Forge.Node("Bone " + i, parents[i] < 0 ? figure.transform : bones[parents[i]]);
                bones[i].localPosition = offsets[i];
            }
            // A blank body stands in for the figure's missing art.
            Forge.Part(bones[1], "Body", Forge.Gem, Vector3.zero, new Vector3(.14f, .22f, .1f), Forge.Metal("8C8C8C", 0f, .2f));
            var motion = figure.AddComponent<CompanyMotion>();
            motion.unitName = card.name;
            motion.bones = bones;
            var grips = new List<FingerGrip>();
            foreach (int hand in new[] { 5, 11 }) grips.Add(bones[hand].gameObject.AddComponent<FingerGrip>());
            motion.grips = grips.ToArray();
            Transform Held(Transform at, string name) => Forge.Part(at, name, Forge.Gem, Vector3.zero, new Vector3(.03f, .4f, .03f), Forge.Metal("B8B8B8", .08f, 0f));
            if (card.name == "Soldier") { Held(bones[11], "Sword"); Held(bones[5], "Shield"); }
            if (card.name == "Villager") Held(bones[11], "Club");
            if (card.name == "Valen the Bezerker") Held(bones[11], "Valen Axe");
            if (card.name == "Bastion") { motion.mace = Held(bones[11], "Mace"); motion.guard = Held(bones[5], "Guard"); }
            if (u.HasTrait("Marksman"))
            {
                motion.weapon = Held(figure.transform, card.name == "Archer" ? "Bow" : "Gun");
                if (card.name == "Archer") foreach (var part in new[] { "String top", "String bottom", "Arrow" }) Held(motion.weapon, part);
            }
            figure.SetActive(true);
            piece.Performer = motion;
            Pieces[u.Id] = piece;
            if (CourtInlay.Showcase(card)) CourtInlay.Ground(piece);
            piece.Mark("Arrival", piece.transform.position, piece.transform.forward);
            return piece;
        }

        /// <summary>
        /// Lays an element's inlay on the tile at the point, replacing the one before.
        /// </summary>
        internal void TraitStamp(string element, Vector3 point)
        {
            if (stamps.TryGetValue(point, out var old) && old) Destroy(old.gameObject);
            var inlay = CourtInlay.Enchant(Arena.transform, point);
            inlay.SetElement(element);
            stamps[point] = inlay;
        }
    }
}
