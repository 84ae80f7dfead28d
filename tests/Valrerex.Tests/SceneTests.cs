/*
 * Drives the presentation layer: each test resets the engine, builds the objects it needs,
 * advances time with Engine.Step and checks meshes, audio, particles, render settings or the
 * director's pieces. Begin creates a BattleDirector for a mode, seed and optional room file and
 * steps once so it can set up its match. Frames then advances in fixed 0.05 s steps. Several tests
 * play the match through d.Match and check that the director's pieces follow its units, strikes,
 * spells and deaths.
 */
using System.Linq;
using UnityEngine;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class SceneTests
    {
        static BattleDirector Begin(string mode, int seed = 7, string room = null)
        {
            Engine.Reset();
            var director = new GameObject("Battle").AddComponent<BattleDirector>();
            // Mode, Seed and RoomFile are set before the first Step, the first frame in which the
            // component runs.
            director.Mode = mode; director.Seed = seed; director.RoomFile = room;
            Engine.Step(.02f);
            return director;
        }

        static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(.05f); }

        /// <summary>
        /// Sums vertices over every mesh under root; the Where drops filters whose shared mesh is
        /// missing, using Unity's object-to-bool test.
        /// </summary>
        static int Vertices(GameObject root) =>
            root.GetComponentsInChildren<MeshFilter>().Where(f => f.sharedMesh).Sum(f => f.sharedMesh.vertexCount);

        [Fact]
        public void CompanyMotionPosesAStrikeAndTheFoeRecoils()
        {
            var d = Begin("practice");
            var soldier = d.Pieces.Values.First(p => p.Unit.Card.name == "Soldier" && p.Unit.Side == 0);
            var foe = d.Pieces.Values.First(p => p.Unit.Side == 1);
            // Bone 1 of the Soldier's rig; its rest rotation is captured before the strike.
            var arm = soldier.Performer.bones[1];
            Quaternion rest = arm.localRotation;
            soldier.Strike(foe);
            // Twelve frames of 0.05 s: mid-strike, with the arm posed away from rest and the foe
            // recoiling.
            Frames(12);
            Assert.True(soldier.Performer.StrikePhase > 0);
            Assert.NotEqual(rest, arm.localRotation);
            Assert.True(foe.Recoil > 0);
            // Twenty more frames end the strike: StrikePhase returns to -1 and tracking stops.
            Frames(20);
            Assert.Equal(-1f, soldier.Performer.StrikePhase);
            Assert.False(soldier.Performer.Tracking);
        }

        [Fact]
        public void SpellRadianceBuildsACastOverFramesAndRetiresIt()
        {
            Engine.Reset();
            var root = new GameObject("Spells");
            // Begins an Inferno Strike from the origin to 3 units along x; the last two arguments
            // are null.
            var cast = SpellRadiance.For(root).Begin("Inferno Strike", Vector3.zero, Vector3.right * 3, null, null);
            // For returns the component already on root rather than adding a second one.
            Assert.Same(root.GetComponent<SpellRadiance>(), SpellRadiance.For(root));
            Assert.True(cast.Active);
            // After Send, four frames draw geometry; 200 frames (10 s) later the cast is no longer
            // active.
            cast.Send();
            Frames(4);
            Assert.True(Vertices(root) > 0);
            Frames(200);
            Assert.False(cast.Active);
        }

        [Fact]
        public void TraitStageDrawsAndSoundsItsCuesUntilTheyExpire()
        {
            var d = Begin("practice");
            d.Stage.CueAt("Fire", Arena.Point(44), Arena.Point(46), true);
            d.Stage.SpellCue("Inferno Strike", Arena.Point(44), Arena.Point(46), true);
            Assert.Equal(2, d.Stage.Active);
            // CueAt plays its sound at once, recorded in Played.
            Assert.Equal("Fire", d.Effects.Played.Last());
            Frames(1);
            Assert.True(d.Stage.Vertices > 0);
            Frames(30);
            // Thirty frames (1.5 s) later both cues have expired.
            Assert.Equal(0, d.Stage.Active);
        }

        [Fact]
        public void CourtAmbienceLoopsItsWindAndDropsLeaves()
        {
            Engine.Reset();
            var court = new GameObject("Court").AddComponent<CourtAmbience>();
            Engine.Step(.02f);
            var voice = court.GetComponent<AudioSource>();
            Assert.True(voice.isPlaying && voice.loop);
            var samples = new float[264600];
            // The loop's sample data is read into a buffer of that fixed length; it must start at
            // silence and contain some sound.
            voice.clip.GetData(samples, 0);
            Assert.Equal(0f, samples[0]);
            Assert.Contains(samples, s => s != 0);
            var leaves = court.GetComponentsInChildren<ParticleSystem>();
            Assert.NotEmpty(leaves);
            // The leaf emitter's rate comes straight from CourtSettings.LeafRate.
            Assert.Equal(CourtSettings.LeafRate, leaves[0].emission.rateOverTime.constantMax);
        }

        [Fact]
        public void CourtAtmosphereBuildsBothSidesOfTheCourt()
        {
            Engine.Reset();
            var air = new GameObject("Air").AddComponent<CourtAtmosphere>();
            // Built from the battlefield layout; the vertex count below pins the expected mesh.
            air.Build(Battlefields.Layout());
            Assert.Equal(1144, air.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.True(air.GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void CourtInlayEnchantsATileAndCaptureFlashesThenGoes()
        {
            Engine.Reset();
            var floor = new GameObject("Floor").transform;
            var inlay = CourtInlay.Enchant(floor, Arena.Point(45));
            inlay.SetElement("Fire");
            // The inlay stays disabled after its element is set.
            Assert.Equal(12, inlay.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.False(inlay.enabled);
            // Capture adds a second child under the floor, which is removed within 60 frames (3
            // s), leaving the inlay.
            CourtInlay.Capture(floor, Arena.Point(45), Arena.Point(46), 0);
            Assert.Equal(2, floor.childCount);
            Frames(60);
            Assert.Equal(1, floor.childCount);
        }

        [Fact]
        public void CourtReflectionsInstallsTheCourtCubemap()
        {
            CourtReflections.Install();
            var court = Assert.IsType<Cubemap>(RenderSettings.customReflectionTexture);
            // The installed cubemap has six mips, a non-default top-face pixel and reflection
            // intensity .82.
            Assert.Equal(6, court.mipmapCount);
            Assert.NotEqual(default, court.GetPixels(CubemapFace.PositiveY, 0)[0]);
            Assert.Equal(.82f, RenderSettings.reflectionIntensity);
        }

        [Theory]
        [InlineData("practice")]
        [InlineData("ranged")]
        [InlineData("guided")]
        [InlineData("conquest")]
        [InlineData("easy")]
        [InlineData("hard")]
        public void EachModeBuildsItsPiecesFromTheUnits(string mode)
        {
            var d = Begin(mode);
            var m = d.Match;
            // Up to eight turns, stopping early on a winner.
            for (int i = 0; i < 8 && m.Winner < 0; i++)
            {
                for (int card = 0; card < m.Hands[m.Side].Count; card++)
                {
                    // The first tile where the card can be played, or -1; spells are skipped so
                    // only units are placed.
                    int tile = Enumerable.Range(0, Battle.Area).FirstOrDefault(t => !m.Hands[m.Side][card].IsSpell && m.CanPlay(card, t), -1);
                    if (tile >= 0) m.Play(card, tile);
                }
                // Paying the suggested overflow keeps EndTurn from refusing a full hand; thirty
                // frames let the pieces settle.
                m.EndTurn(m.Overflow());
                Frames(30);
            }
            var living = m.Units.Where(u => u.HP > 0).ToList();
            Assert.NotEmpty(living);
            // Every living unit has exactly one piece, keyed by unit id, and no other pieces
            // exist.
            Assert.Equal(living.Select(u => u.Id).OrderBy(i => i), d.Pieces.Keys.OrderBy(i => i));
            // Each piece stands on the point for its unit's tile once the frames have run.
            Assert.All(living, u => Assert.Equal(Arena.Point(u.Tile), d.Pieces[u.Id].transform.position));
        }

        [Fact]
        public void PlayedMovesReachTheVisuals()
        {
            var d = Begin("ranged");
            var m = d.Match;
            int tile = Enumerable.Range(0, Battle.Area).First(t => m.CanPlay(0, t));
            string name = m.Hands[0][0].name;
            Assert.True(m.Play(0, tile));
            Frames(1);
            var piece = d.Pieces[m.At(tile).Id];
            Assert.Equal(name, piece.Performer.unitName);
            // One frame after arriving, the piece's Arrival is still below 1.
            Assert.True(piece.Arrival < 1);
            bool cast = false, recoiled = false, fell = false;
            // Plays up to 40 turns until a spell effect, a recoil and a removed piece have all
            // been seen.
            for (int turn = 0; turn < 40 && !(cast && recoiled && fell) && m.Winner < 0; turn++)
            {
                int seen = m.Events.Count;
                for (int card = 0; card < m.Hands[m.Side].Count; card++)
                {
                    int at = Enumerable.Range(0, Battle.Area).FirstOrDefault(t => m.CanPlay(card, t), -1);
                    // After a successful play the hand shifts, so card = -1 restarts the scan from
                    // index 0.
                    if (at >= 0 && m.Play(card, at)) card = -1;
                }
                m.EndTurn(m.Overflow());
                // Pieces struck or destroyed this turn are gathered before any frame runs, while
                // destroyed pieces still exist.
                var struck = m.Events.Skip(seen).Where(e => e.Kind == ActionKind.Attack && d.Pieces.ContainsKey(e.Target)).Select(e => d.Pieces[e.Target]).ToList();
                var dead = m.Events.Skip(seen).Where(e => e.Kind == ActionKind.Destroy && d.Pieces.ContainsKey(e.Id)).Select(e => d.Pieces[e.Id]).ToList();
                bool spell = m.Events.Skip(seen).Any(e => e.Kind == ActionKind.SpellCast);
                Frames(1);
                // A spell counts as shown when, one frame after the cast, the director carries a
                // SpellRadiance and meshes with vertices.
                cast |= spell && d.GetComponent<SpellRadiance>() && Vertices(d.gameObject) > 0;
                for (int f = 0; f < 30; f++)
                {
                    // Recoil is sampled on every frame since it lasts only briefly.
                    recoiled |= struck.Any(p => p && p.Recoil > 0);
                    Engine.Step(.05f);
                }
                Assert.All(dead, p => Assert.DoesNotContain(p, d.Pieces.Values));
                // Destroyed pieces compare equal to null in Unity once removed, so !p is true for
                // each.
                fell |= dead.Count > 0 && dead.All(p => !p);
            }
            // The message lists each flag and the match state to show which effect never appeared.
            Assert.True(cast && recoiled && fell, $"{cast} {recoiled} {fell} {m.Winner} {m.Turn}");
        }

        [Fact]
        public void DirectorJoinsMarksEdgesCastsAndEchoes()
        {
            var d = Begin("practice");
            var m = d.Match;
            var radiance = SpellRadiance.For(d.gameObject);
            var cards = CardCatalog.Load();
            m.Mana[0] = 30;
            foreach (var name in new[] { "Archer", "Rift Marauder", "Phase Stalker", "Entangled Warden", "Void Skipper" }) m.Hands[0].Add(cards.First(c => c.name == name));
            // Archer at index 5 goes to (5,3); its arrival effect is alive one frame later.
            Assert.True(m.Play(5, 3 * Battle.Width + 5));
            Frames(1);
            Assert.Contains("Arrival", radiance.Alive);
            // The four Quantum cards go to column 10, rows 0 to 3, and the unit on tile 10 (column
            // 10, row 0) shifts to (13,6).
            for (int i = 0; i < 4; i++) Assert.True(m.Play(5, i * Battle.Width + 10));
            Assert.True(m.Shift(m.At(10), 6 * Battle.Width + 13));
            Frames(1);
            // The shift leaves an enabled trait afterimage renderer.
            Assert.Contains(d.GetComponentsInChildren<MeshRenderer>(), r => r.name == "Trait afterimage" && r.enabled);
            // On turn 3 the Soldier's sword strikes and the Archer shoots.
            Assert.True(m.EndTurn(new int[0]) && m.EndTurn(new int[0]) && m.EndTurn(new int[0]));
            Frames(3);
            Assert.Contains("Edge", radiance.Alive);
            Assert.Contains("Marksman", radiance.Alive);
        }

        [Fact]
        public void RankedRoomStatesUpdateTheBoard()
        {
            var d = Begin("ranked", room: "room.json");
            // Before any frame the match reflects the room file's first state: turn 1 and three
            // cards in side 0's hand.
            Assert.Equal(1, d.Match.Turn);
            Assert.Equal(new[] { "Recruit", "Soldier", "Inferno Strike" }, d.Match.Hands[0].Select(c => c.name));
            // Each frame applies the next room state: turn 2 with tile 7 owned by side 0 and Fire
            // shown on tile 45.
            Frames(1);
            Assert.Equal(2, d.Match.Turn);
            Assert.Equal(0, d.Match.Owner[7]);
            Assert.Equal("Fire", d.Arena.DisplayedElement(45));
            // The next frame brings side 0's win and a second surface revision, and no pieces are
            // on the board.
            Frames(1);
            Assert.Equal(0, d.Match.Winner);
            Assert.Equal(2, d.Arena.SurfaceRevision);
            Assert.Empty(d.Pieces);
        }
    }
}
