/*
 * Builds one dynamic mesh each frame out of camera-facing ribbons, strokes and dots for trait,
 * spell and tile effects. It also keeps two pooled point lights and a pool of mesh afterimages.
 * Callers queue short-lived cues through CueAt, SpellCue and SkyContact, and afterimages through
 * Echo. LateUpdate then reads the camera axes, ages the lights, ghosts and cues, draws each live
 * cue through Draw, adds hand orbits and the standing board marks from Persistent, and uploads the
 * lists as the mesh. Every shape ends in Quad appending to the shared vertex, color, UV and index
 * lists, so geometry lasts only for the frame that built it. Init must run first, because it
 * creates the mesh and materials that LateUpdate writes to.
 */
using UnityEngine;

namespace Valrerex {
    internal sealed class TraitStage : MonoBehaviour {
        /// <summary>
        /// A full turn in radians, used wherever an angle is split evenly around a circle.
        /// </summary>
        private const float Tau = 6.2831855f;
        private BattleDirector director;
        private BattleEffects sound;
        private Mesh mesh;
        private Material silk;
        private Material echo;
        /// <summary>
        /// Per-frame geometry lists, cleared at the start of each LateUpdate and rebuilt from
        /// scratch. pos, colors and uv must grow in step, one entry per vertex, which Quad keeps.
        /// indices starts with 12288 slots because every four vertices add six indices.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> pos = new System.Collections.Generic.List<Vector3>(8192);
        private readonly System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>(8192);
        private readonly System.Collections.Generic.List<Vector2> uv = new System.Collections.Generic.List<Vector2>(8192);
        private readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>(12288);
        /// <summary>
        /// Live cues in arrival order. CueAt drops the oldest entry once 192 are queued, so the
        /// list never outgrows this capacity.
        /// </summary>
        private readonly System.Collections.Generic.List<Cue> cues = new System.Collections.Generic.List<Cue>(192);
        /// <summary>
        /// Linear colors cached by key, so Tint converts each hex string only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Color> palette = new System.Collections.Generic.Dictionary<string, Color>();
        /// <summary>
        /// Element last shown on each of the 98 tiles of the 14 by 7 board. Persistent compares
        /// against it so that only tiles whose element changed fire a cue.
        /// </summary>
        private readonly string[] paving = new string[Battle.Area];
        /// <summary>
        /// Start at -1 so the first comparison in Persistent differs from any non-negative revision
        /// and both caches fill.
        /// </summary>
        private int revision = -1;
        private int surfaceRevision = -1;
        /// <summary>
        /// Two light slots and the time each one ends. Illuminate reuses the slot that ends first,
        /// and LateUpdate fades both.
        /// </summary>
        private readonly Light[] lights = new Light[2];
        private readonly float[] expiry = new float[2];
        /// <summary>
        /// A travelling cue's reach is t times this rate, so it arrives at 1/1.38 of its life,
        /// about 72 percent. Line also multiplies its half-width by it.
        /// </summary>
        private const float TravelRate = 1.38f;
        /// <summary>
        /// Default cue life in seconds. DrawSpell also uses it as the share of distance a
        /// converging stroke closes.
        /// </summary>
        internal const float SiegeLife = 0.74f;
        /// <summary>
        /// Afterimage pool, capped at 12 entries by Echo. An entry counts as free when its renderer
        /// is disabled.
        /// </summary>
        private readonly System.Collections.Generic.List<Ghost> ghosts = new System.Collections.Generic.List<Ghost>();
        /// <summary>
        /// Hands registered by TrackSky, each with a fixed phase for its orbit. SkyHands removes an
        /// entry once either transform is destroyed.
        /// </summary>
        private readonly System.Collections.Generic.List<(CosmicRig rig, string bank, Transform left, Transform right, float phase)> skyHands = new System.Collections.Generic.List<(CosmicRig rig, string bank, Transform left, Transform right, float phase)>();
        /// <summary>
        /// The four element keys. They pick which tile changes get a cue, and let the card tested
        /// in Member count as a member of any element.
        /// </summary>
        internal static readonly string[] elements = { "Earth", "Water", "Electric", "Fire" };
        private static readonly Vector3 up = Vector3.up;
        private static readonly int[] signs = { -1, 1 };
        /// <summary>
        /// Hover state set from outside: inspect names the trait, side the team, and hoverFrame the
        /// frame it was last set. Persistent treats the hover as live only while the current frame
        /// is at most two past hoverFrame.
        /// </summary>
        internal string inspect;
        internal int side;
        internal int hoverFrame;
        internal void Hover(string trait, int team) { inspect = trait; side = team; hoverFrame = Time.frameCount; }
        /// <summary>
        /// Camera right, up and forward, copied at the start of each LateUpdate. Every billboard,
        /// line width and ribbon normal is built from these, so drawing helpers only work after
        /// that copy.
        /// </summary>
        private Vector3 right;
        private Vector3 vertical;
        private Vector3 eye;
        /// <summary>
        /// True when LeafRate is above zero. Gates extra strokes, ribbon segment counts and some
        /// effects entirely.
        /// </summary>
        private bool rich;
        /// <summary>
        /// Time.time captured once per frame, so every effect drawn in a frame shares one clock.
        /// </summary>
        private float now;
        /// <summary>
        /// Per-tile flags for the hovered Marksman reach, cleared and refilled each frame it is
        /// shown.
        /// </summary>
        private readonly bool[] range = new bool[Battle.Area];
        /// <summary>
        /// Per-side trait counts, indexed by team 0 and 1, refreshed from the match only when
        /// TraitRevision changes.
        /// </summary>
        private readonly int[] vanguard = new int[2], mages = new int[2], astral = new int[2];

        /// <summary>
        /// One afterimage: its renderer, start and end positions, scale, birth time and life, the
        /// height of its arc, and the key whose color it fades in.
        /// </summary>
        private sealed class Ghost {
            public MeshRenderer renderer;
            public Vector3 a;
            public Vector3 b;
            public Vector3 scale;
            public float born;
            public float life;
            public float hop;
            public string k;
            /// <summary>
            /// Owned by this ghost and destroyed in OnDestroy. Skinned parts are baked into it;
            /// rigid parts use their own mesh instead.
            /// </summary>
            public Mesh mesh = new Mesh { name = "Trait silhouette" };
            public MaterialPropertyBlock block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// One queued effect: key k, points a and b, birth time and life in seconds, and peak and
        /// loss flags. seed comes from the queue length when the cue was added, and varies its
        /// angles and phases.
        /// </summary>
        private struct Cue {
            public string k;
            public Vector3 a;
            public Vector3 b;
            public float born;
            public float life;
            public bool peak;
            public bool loss;
            public int seed;
        }

        /// <summary>
        /// Maps a spell name to a hex ink and a drawing-style keyword. Unknown names get a fallback
        /// ink and a null style; the null makes DrawSpell decline, so Draw uses its generic path.
        /// </summary>
        private static (string ink, string style) SpellStyle(string name) {
            switch (name) {
                case "Assembly Protocol": return ("79BCFF", "search");
                case "Astral Revelation": return ("82B6FF", "draw");
                case "Awakening Protocol": return ("B6ED43", "hatch");
                case "Celestial Judgement": return ("FFDC72", "judgement");
                case "Celestial Sacrifice": return ("FF925E", "sacrifice");
                case "Cosmic Convergence": return ("BA8CFF", "converge");
                case "Cosmic Execution": return ("B078FF", "execute");
                case "Cosmic Fortification": return ("70BEFF", "shield");
                case "Cosmic Infusion": return ("FF9B44", "power");
                case "Deathmark": return ("CD65FF", "mark");
                case "Dimensional Echo": return ("58E8FF", "echo");
                case "Event Horizon": return ("CE81FF", "horizon");
                case "Forced Collision": return ("FF8350", "collision");
                case "Hive Curse": return ("A5F13E", "hive");
                case "Meteor Barrage": return ("FF643D", "meteor");
                case "Omnistrike": return ("C89CFF", "nova");
                case "Perfect Replica": return ("5AE3FF", "copy");
                case "Quantum Spark": return ("48F7FF", "spark");
                case "Battle Resonance": return ("FFBB59", "resonate");
                case "Second Chance": return ("B891FF", "return");
                case "Temporal Replication": return ("88BBFF", "shuffle");
                case "Territorial Collapse": return ("CD82FF", "collapse");
                case "Void Needles": return ("D687FF", "needle");
                default: return ("FFE2A0", null);
            }
        }
        internal static string SpellInk(string name) { return SpellStyle(name).ink; }
        /// <summary>
        /// The light comes only from Illuminate here, since the cue is queued with audible off and
        /// so plays no sound. impact becomes the cue's peak flag and friendly its loss flag. Life
        /// is 0.87 s for Event Horizon, 0.48 s for impacts and 0.65 s otherwise.
        /// </summary>
        internal void SpellCue(string name, Vector3 from, Vector3 to, bool impact, bool friendly = false) {
            Illuminate(name, to);
            CueAt(name, from, to, impact, friendly, name == "Event Horizon" ? 0.87f : (impact ? 0.48f : 0.65f), false);
        }
        /// <summary>
        /// Draws a dark core with spiral arms whose radius rises over the first sixth of t and
        /// fades over the last quarter. At t = 0.1 the smoothstep of 0.6 is 0.648, so r is about
        /// 0.207; from t = 1/6 to 0.75 r holds at 0.32. side sets the spin direction.
        /// </summary>
        private void GravityWell(Vector3 center, float t, float side, Color rim) {
            float r = 0.32f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 6f)) * Mathf.Clamp01((1f - t) * 4f);
            var void_ = new Color(0.008f, .002f, 0.023f, rim.a);
            Dot(center, r * 1.45f, r * 1.45f, void_);
            // Arms are spaced 2.4 radians apart, so seven or four arms never line up evenly, and
            // the set turns by side times 7t.
            for (int k = 0, arm = rich ? 7 : 4; k < arm; k++) {
                float angle = k * 2.4f + side * t * 7f;
                // Point u of one arm, from 0 to 1. Its radius shrinks from 1.95r to 0.84r while
                // its angle turns 2.3 radians, giving an inward spiral on an ellipse that is
                // squashed vertically and tilted by side.
                Vector3 Arm(float u) {
                    float a = angle + side * u * 2.3f;
                    float s = r * (1.95f - u * 1.11f);
                    return center + s * (right * Mathf.Cos(a) + vertical * (0.47f * Mathf.Sin(a) + side * 0.27f * Mathf.Cos(a)) + eye * 0.26f * Mathf.Sin(a));
                }
                Silk(Arm(0f), Arm(.22f), Arm(.72f), Arm(1f), r * .22f, rim);
                Silk(Arm(.16f), Arm(.41f), Arm(.77f), Arm(.93f), r * .065f, new Color(1f, .89f, .69f, rim.a));
            }
        }
        /// <summary>
        /// Returns false when the spell has no style, leaving the cue to Draw; otherwise it draws
        /// and returns true.
        /// </summary>
        private bool DrawSpell(Cue q, float t) {
            string style = SpellStyle(q.k).style; if (style == null) return false;
            // u eases out cubically, pop fades in over the first 1/14 of life and out over the
            // last third, and velocity peaks at mid-life. At t = 0.5, u is 0.875 and pop is 1; at
            // t = 0.9, pop falls to 0.3.
            float u = 1f - Mathf.Pow(1f - t, 3f), pop = Mathf.Clamp01(t * 14f) * Mathf.Clamp01((1f - t) * 3f), velocity = Mathf.Sin(Mathf.PI * t);
            // A judgement cue flagged as loss, which SpellCue sets from friendly, takes the
            // Support color instead of its own.
            Color ink = Tint(style == "judgement" && q.loss ? "Support" : q.k, pop), white = new Color(1, .93f, .76f, pop);
            // One bent ribbon from a to b, bowed by bend at its middle. In rich mode a thin warm
            // core runs along it at about a quarter width.
            void Stream(Vector3 a, Vector3 b, Vector3 bend, float width) {
                Vector3 m = Vector3.Lerp(a, b, .5f) + bend;
                Silk(a, m, m + up * .05f, b, width, ink);
                if (rich) Silk(a, m + right * .014f, m, b, width * .26f, white);
            }
            // Both ends are lifted 0.48 and pulled 0.3 toward the camera. target is built from q.b
            // and origin from q.a.
            Vector3 target = q.b + up * .48f - eye * .3f, origin = q.a + up * .48f - eye * .3f;
            if (style == "horizon") {
                GravityWell(origin, t, -1, new Color(.27f, .76f, 1f, pop));
                // The second well is drawn only when the two points are more than 0.1 apart, so a
                // single-point cue shows one well.
                if ((origin - target).sqrMagnitude > .01f) GravityWell(target, t, 1, new Color(1, .36f, .08f, pop));
                return true;
            }
            // Peak cues of these three styles fall from above instead of using their switch case.
            if (q.peak && (style == "meteor" || style == "needle" || style == "spark")) {
                // The fall finishes at t = 0.375; for a 0.48 s impact that is 0.18 s.
                float fall = Mathf.Clamp01(t / .375f);
                Vector3 arm = style == "meteor" ? up * 1.75f - right * .73f : style == "needle" ? up * .66f + right * 1.12f : vertical * 1.14f;
                Vector3 meteor = target + arm * (1 - fall);
                // While falling, spark draws two zigzag streams and the other two draw three
                // parallel ones. The last else belongs to this fall test and draws five splash
                // streams after landing, which rise by t - 0.38 and thin with 1 - t.
                if (fall < 1)
                    if (style == "spark") {
                        Vector3 second = meteor + arm * .31f + right * (.12f * Mathf.Sin(40 * t));
                        Stream(meteor, second, -right * .12f, .058f); Stream(second, meteor + arm * .8f, right * .17f, .045f);
                    } else for (int i = -1; i <= 1; i++) {
                        Vector3 shift = right * i * (style == "meteor" ? .07f : .16f);
                        Stream(meteor + shift, meteor + arm * .75f + shift * 2, shift * .45f + eye * .08f, style == "meteor" ? .102f : .031f);
                    }
                else for (int i = 0; i < 5; i++) { Vector3 d0 = Dir(i * 2.4f); Stream(target, target + d0 * .48f + up * (t - .38f), up * .28f, .046f * (1 - t)); }
                return true;
            }
            switch (style) {
                case "search":
                    for (int j = 0; j < 4; j++) {
                        float theta = j * Mathf.PI * .5f + t * 4;
                        Vector3 a = Dir(theta), b = Dir(theta + 1.57f);
                        Silk(target + a * .48f - up * .28f, target + b * .54f, target - a * .37f + up * .33f, target + up * (.32f + .39f * u), .068f * velocity, ink);
                    }
                    break;
                case "draw": case "shuffle": {
                    // draw fans five streams open as spread goes from 0 to 1; shuffle runs the same
                    // fan closing.
                    float spread = style == "shuffle" ? 1f - u : u;
                    for (int i = -2; i <= 2; i++) {
                        Vector3 hand = target + right * i * .24f * spread + up * (.82f - .068f * i * i) + eye * i * .09f;
                        Stream(target - right * i * .07f, hand, right * i * .15f * spread + up * .18f, .074f * velocity);
                    }
                    break;
                }
                case "copy": case "echo": case "collision": case "sacrifice": {
                    Vector3 mid = (origin + target) * .5f;
                    // Runs for i = -1 and 1 only, mirroring each stream by a world-forward offset
                    // of 0.27.
                    for (int i = -1; i <= 1; i += 2) {
                        Vector3 lift = up * (.19f + .16f * velocity) + Vector3.forward * i * .27f;
                        // collision grows a stream from each end toward the midpoint. The others
                        // slide one stream from origin toward target, with its head at u leading its
                        // tail at t squared.
                        if (style == "collision") {
                            Stream(origin, Vector3.Lerp(origin, mid, u), lift, .085f);
                            Stream(target, Vector3.Lerp(target, mid, u), -lift, .085f);
                        } else
                            Stream(Vector3.Lerp(origin, target, t * t), Vector3.Lerp(origin, target, u), lift, .08f);
                        Stream(target + right * i * .43f, target + up * .52f, up * .18f + right * i * .12f, .049f * velocity);
                    }
                    break;
                }
                case "judgement":
                    for (int i = -1; i <= 1; i++)
                        Stream(target + up * 1.8f + right * i * .26f, target + right * i * .09f, right * i * .09f * velocity, .085f * velocity);
                    break;
                case "mark": case "execute":
                    for (int i = -1; i <= 1; i += 2) {
                        // mark starts at the same 0.48 spread as execute and closes to 0.12 as u
                        // reaches 1, drawing a narrowing cross.
                        Vector3 lift = right * i * (style == "mark" ? .36f * (1 - u) + .12f : .48f);
                        Stream(target + lift + vertical * .58f, target - lift * .42f - vertical * .32f, lift * .49f, .088f * velocity);
                    }
                    break;
                case "hatch": case "hive":
                    for (int i = 0; i < 6; i++) {
                        Vector3 dir = Dir(i * 2.4f + t);
                        // hatch spreads its six streams outward while hive pulls them in.
                        float motion = style == "hatch" ? u : 1f - u;
                        Stream(target - up * .32f + dir * .14f, target + dir * (.09f + .45f * motion) + up * .48f, dir * .49f + up * .13f, .068f * velocity);
                    }
                    break;
                case "collapse": case "converge":
                    for (int i = -1; i <= 1; i += 2) {
                        Color fire = Tint(i < 0 ? "Water" : "Fire", pop);
                        // Each side starts 1.35 out, or 0.48 for peak cues, and moves in by
                        // SiegeLife times u. A non-peak stroke ends at 1.35 × 0.26 = 0.351 from
                        // target.
                        Vector3 lift = right * i * (q.peak ? .48f : 1.35f), drift = target + lift * (1 - SiegeLife * u);
                        Silk(drift + lift * .53f, drift + up * .61f, target - up * .29f + eye * .24f, target, .12f * velocity, fire);
                    }
                    break;
                default:
                    // Every other style is a fan: ten streams at radius 0.71 for nova and five at
                    // 0.37 for the rest. shield starts lower and bends its streams upward.
                    int n = style == "nova" ? 10 : 5;
                    for (int i = 0; i < n; i++) {
                        Vector3 d = Dir(i * Tau / n + t * .84f);
                        float level = style == "shield" ? -.28f : .34f;
                        Vector3 y = target + d * (style == "nova" ? .71f : .37f) + up * (level + .43f * u);
                        Stream(target - up * .22f, y, d * .34f + up * (style == "shield" ? .62f : -.12f), .065f * velocity);
                    }
                    break;
            }
            return true;
        }
        /// <summary>
        /// Draws an elliptical arc around p as steps straight segments, from angle through angle +
        /// arc, on the axes x and y. A full turn with 6 steps gives a hexagon.
        /// </summary>
        private void Engrave(Vector3 p, Vector3 x, Vector3 y, float angle, float arc, float width, Color c, int steps) {
            Vector3 prev = p + Mathf.Cos(angle) * x + Mathf.Sin(angle) * y;
            for (int i = 1; i <= steps; i++) {
                float a = angle + arc * i / steps;
                Vector3 next = p + Mathf.Cos(a) * x + Mathf.Sin(a) * y;
                Line(prev, next, width, c); prev = next;
            }
        }
        /// <summary>
        /// Returns ink with its alpha scaled by amount.
        /// </summary>
        private static Color Strength(Color ink, float amount) { ink.a *= amount; return ink; }
        /// <summary>
        /// Draws a diamond split into two tones, bulging toward -outward along the normal of x and
        /// y, with a sheen line down its long axis no wider than 0.011.
        /// </summary>
        private void Lozenge(Vector3 p, Vector3 x, Vector3 y, Color c, Color sheen) {
            Vector3 outward = Vector3.Cross(x, y).normalized * (x.magnitude * .44f);
            Quad(p - y, p + x, p + y, p - outward, c);
            Quad(p - y, p - outward, p + y, p - x, sheen);
            Line(p - y, p + y, Mathf.Min(.011f, x.magnitude * .34f), sheen);
        }
        /// <summary>
        /// Draws the rising glyph for one of the eleven trait keys in its switch and returns true;
        /// any other key returns false so Draw continues. ornate needs rich mode and at most 13
        /// live cues; richest also needs LeafRate of at least 0.48.
        /// </summary>
        private bool Insignia(Cue q, float t, float alpha, Vector3 floor) {
            bool ornate = rich && cues.Count <= 13, richest = ornate && CourtSettings.LeafRate >= .48f;
            bool travels = (q.a - q.b).sqrMagnitude > .002f;
            // reveal rises over the last 40 percent of life and grow over the first 37 percent.
            float reveal = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.6f, 1f, t));
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .37f, t));
            float pulse = Mathf.Sin(Mathf.PI * t);
            // Radius of most glyphs. A non-peak glyph starts at 0.425 × 0.56 = 0.238, reaches
            // 0.425 once grown, and ends at 0.3825 when fully revealed.
            float glyphRadius = (q.peak ? .48f : .425f) * (.56f + .44f * grow - .1f * reveal);
            float lineW = q.peak ? .019f : .016f;
            // With more than 20 cues alive each glyph is drawn at 78 percent alpha.
            if (cues.Count > 20) alpha *= .78f;
            Color ink = Tint(q.k, alpha), sheen = Color.Lerp(ink, Color.white, .55f); sheen.a = alpha;
            // Glyph height follows q.b but stays 0.33 to 0.68 above the floor point.
            Vector3 center = floor + up * Mathf.Clamp(q.b.y - floor.y, .33f, .68f);
            // front is the horizontal axis at right angles to camera right, and caster sits 0.27
            // toward the camera from center.
            Vector3 front = Vector3.Cross(right, up).normalized, caster = center - eye * .27f;
            // A per-cue phase from the seed, so neighboring glyphs of one trait do not turn in
            // step.
            float phase = q.seed * .734f;
            switch (q.k) {
                case "Vanguard": {
                    int count = ornate ? 4 : 3;
                    for (int i = 0; i < count; i++) {
                        // Shields start turned 0.55 radians away, swing into place as grow
                        // finishes, then turn 0.24 more during reveal.
                        float a = -HalfPi + Tau * i / count + .55f * (1 - grow) + .24f * reveal;
                        Vector3 outward = front * Mathf.Sin(a) + right * Mathf.Cos(a);
                        Vector3 pivot = floor + up * (.085f + .26f * grow + .28f * reveal) + outward * glyphRadius;
                        Vector3 width = Vector3.Cross(up, outward) * (.115f + .083f * grow);
                        Vector3 bottom = up * (.11f + .13f * grow), fore = pivot - bottom, aft = pivot + bottom, nose = pivot + outward * .046f;
                        for (int s0 = -1; s0 <= 1; s0 += 2) {
                            Vector3 flare = pivot + bottom * .56f + width * s0 - outward * .045f;
                            Vector3 rocker = pivot - bottom * .28f + width * s0 * .8f - outward * .019f;
                            // Each shield is two kite halves, the left one drawn more opaque than
                            // the right.
                            Quad(fore, rocker, flare, aft, Strength(ink, s0 < 0 ? .45f : .28f));
                            Line(fore, rocker, lineW, ink); Line(rocker, flare, lineW, ink);
                            Line(flare, aft, lineW, sheen);
                            if (richest) Line(flare, nose, .008f, ink);
                        }
                        if (ornate) Lozenge(nose, width * .26f, bottom * .55f, ink, sheen);
                    }
                    break;
                }
                case "Marksman": {
                    // The reticle closes from 0.61 to 0.37 as grow completes, then opens to 0.50
                    // during reveal.
                    float aim = .61f - .24f * grow + .13f * reveal;
                    for (int d = 0; d < 4; d++) {
                        float heading = d * Mathf.PI * .5f + .68f * (1 - grow);
                        Vector3 along = Dir(heading), beside = Dir(heading + HalfPi), muzzle = floor + along * (aim - .093f);
                        Engrave(floor, along * aim, beside * aim, -.46f, .92f, lineW, ink, ornate ? 6 : 3);
                        Line(floor + along * (aim + .135f), muzzle, lineW, sheen);
                        if (ornate) {
                            Line(muzzle, muzzle + along * .078f - beside * .048f, .013f, ink);
                            Line(muzzle, muzzle + along * .078f + beside * .048f, .013f, ink);
                            if (richest) Engrave(floor, along * (aim + .048f), beside * (aim + .048f), -.22f, .44f, .008f, sheen, 3);
                        }
                    }
                    break;
                }
                case "Brawler": {
                    // Squared sine of 2πt, so the fists pump twice per life.
                    float fist = Mathf.Pow(Mathf.Sin(t * Mathf.PI * 2), 2);
                    for (int i = 0; i < (ornate ? 5 : 3); i++) {
                        Vector3 path = Dir(i * 2.4f + .83f * t + phase), elbow = floor + path * (.44f + .072f * fist);
                        Vector3 axis = floor + path * (.32f - .088f * grow) + up * (.14f + .6f * grow + .18f * reveal);
                        Vector3 wrist = elbow + path * .18f + up * (.34f * pulse);
                        Silk(elbow, wrist, wrist + up * .15f, axis, .057f + .022f * fist, ink);
                        if (ornate) { Silk(elbow, wrist, wrist + up * .17f, axis, .014f, sheen); Lozenge(axis, right * .031f, up * .069f, ink, sheen); }
                    }
                    // A travelling ornate Brawler cue also sends a blow along the cue path at the
                    // same reach as Draw's trail.
                    if (ornate && travels) { Vector3 blow = Path(q, Mathf.Clamp01(t * TravelRate)); Dot(blow, .124f, .135f, ink); Dot(blow, .04f, .054f, sheen); }
                    break;
                }
                case "Support": {
                    int petals = ornate ? 6 : 4;
                    for (int p = 0; p < petals; p++) {
                        Vector3 dir = Dir(p * Tau / petals + .6f * grow + phase), across = Vector3.Cross(up, dir), stem = floor + dir * .14f;
                        // Alternate petals rise an extra 0.082 at the pulse peak.
                        Vector3 tip = stem + dir * (.13f + .24f * grow) + up * (.11f + (.35f + .082f * (p % 2)) * pulse + .48f * reveal);
                        Vector3 middle = Vector3.Lerp(stem, tip, .5f) + dir * .11f - up * .058f, span = across * (.055f + .073f * grow);
                        Quad(stem, middle - span, tip, middle + span, Strength(ink, .68f));
                        Silk(stem, middle, middle + up * .16f, tip, .02f, sheen);
                        if (richest) Lozenge(tip + up * (.055f + .098f * pulse), right * .024f, vertical * .056f, ink, sheen);
                    }
                    // Peak cues add a star above the caster point.
                    if (q.peak) Star(caster + up * (.38f + .18f * grow), .1f, ink);
                    break;
                }
                case "Mage": {
                    Vector3 sigil = center + up * (.098f * pulse + .22f * reveal);
                    for (int i = 0; i < (ornate ? 3 : 2); i++) {
                        float a = phase + i * Mathf.PI / 3 + .94f * t;
                        // Each ring is an ellipse tilted alternately up and down by 0.84 of its
                        // radius.
                        Vector3 majorX = Dir(a) * glyphRadius, majorY = (Dir(a + HalfPi) * .6f + up * (i % 2 == 0 ? .84f : -.84f)) * glyphRadius;
                        // sweep moves the node around its ring, and Engrave draws a 4.97-radian
                        // trail ending at the node.
                        float sweep = 4.72f * t - 2 * i;
                        Engrave(sigil, majorX, majorY, sweep - 4.97f, 4.97f, lineW, ink, ornate ? 19 : 10);
                        Vector3 nodeAt = sigil + majorX * Mathf.Cos(sweep) + majorY * Mathf.Sin(sweep);
                        Lozenge(nodeAt, right * .045f, vertical * .091f, ink, sheen);
                        if (richest) Star(nodeAt, .056f, sheen);
                    }
                    // Six chords, each spanning 120 degrees, form two triangles that turn backward
                    // with t.
                    if (ornate) for (int i = 0; i < 6; i++) { float cut = Mathf.PI * i / 3 - t; Line(floor + Dir(cut) * glyphRadius, floor + Dir(cut + 2.0943952f) * glyphRadius, .009f, ink); }
                    break;
                }
                case "Swarm": {
                    int glyphs = ornate ? 6 : 3;
                    for (int i = 0; i < glyphs; i++) {
                        float wing = phase + Tau * i / glyphs + 3.8f * t;
                        // Each glyph bobs by its own cosine term and rises 0.54 during reveal.
                        Vector3 place = floor + Dir(wing) * glyphRadius + up * (.09f + (.22f + .17f * (1 + Mathf.Cos(2 * wing))) * pulse + .54f * reveal);
                        Vector3 arc = vertical * .079f + right * (Mathf.Sin(wing) * .027f), stroke = right * (.056f + .061f * Mathf.Abs(Mathf.Sin(24 * t + i)));
                        // Two flapping wing quads mirrored by s, their span jittering with the
                        // sine of 24t.
                        for (int s = -1; s <= 1; s += 2) Quad(place - arc * .33f, place + stroke * s - arc * .1f, place + stroke * s * 1.1f + arc, place + arc * .4f, ink);
                        Line(place - arc * .72f, place + arc * .58f, .015f, sheen);
                        if (richest) Silk(place, place - Dir(wing + 1.57f) * .038f, place - Dir(wing + 1.57f) * .12f, place - Dir(wing + 1.57f) * .15f - up * .084f, .02f, ink);
                    }
                    break;
                }
                case "Siege": {
                    // settle falls from 1 to 0: for a travelling cue it reaches 0 when the cue
                    // lands, otherwise it follows grow. At t = 0.36 settle is about 0.50, so the
                    // gear is turned 0.46 radians; descent starts once settle drops below 0.23 and
                    // is 1 at landing.
                    float settle = travels ? Mathf.Clamp01(1 - t * TravelRate) : 1 - grow, turn = settle * settle * 1.82f, descent = Mathf.InverseLerp(.23f, 0f, settle);
                    Vector3 lip = floor + up * (.045f + .092f * reveal);
                    int teeth = ornate ? 10 : 6;
                    float radius = .3f + .12f * settle + .12f * reveal;
                    // The rim is drawn with twice as many segments as there are teeth.
                    Engrave(lip, right * radius, front * radius, -turn, Tau, lineW, ink, teeth * 2);
                    for (int i = 0; i < teeth; i++) {
                        float angle = turn + Tau * i / teeth;
                        Vector3 outward = Dir(angle), tooth = Dir(angle + HalfPi) * .065f, root = lip + outward * radius, fang = root + outward * (.078f + .044f * descent);
                        Quad(root - tooth, root + tooth, fang + tooth, fang - tooth, ink);
                        Line(fang - tooth, fang + tooth, .013f, sheen);
                        // On ornate gears, every second tooth grows a spike as descent rises.
                        if (ornate && descent > .05f && (i & 1) == 0) Line(fang, fang + up * (descent * .245f), .022f, Strength(ink, descent));
                    }
                    if (richest)
                        for (int i = 0; i < 4; i++) Engrave(lip, right * .46f, front * .46f, -turn + Mathf.PI * .5f * i, .78f, .012f, sheen, 6);
                    break;
                }
                case "Hive Mind": {
                    for (int c = 0; c < 6; c++) {
                        float a = Mathf.PI * c / 3 + .14f * t;
                        Vector3 across = Dir(a + HalfPi) * (.153f * grow + .053f), vein = up * (.19f * grow + .026f);
                        Vector3 mote = floor + Dir(a) * glyphRadius + up * (.15f + .18f * grow + .32f * reveal);
                        // An Engrave of 6 steps over a full turn outlines a hexagon cell, starting
                        // at 90 degrees.
                        Engrave(mote, across, vein, HalfPi, Tau, lineW, ink, 6);
                        if (ornate) { Lozenge(mote, across * .33f, vein * .42f, ink, sheen);
                            if (richest && c % 2 == 0) Engrave(mote + up * .265f, across * .57f, vein * .58f, HalfPi, Tau, .012f, sheen, 6); }
                    }
                    break;
                }
                case "Quantum": {
                    // The cue's horizontal direction, or a fixed direction when its horizontal
                    // length is under 0.1.
                    Vector3 axis = Vector3.ProjectOnPlane(q.b - q.a, up);
                    axis = axis.sqrMagnitude > .01f ? axis.normalized : Dir(.7f);
                    Vector3 seam = Vector3.Cross(up, axis);
                    // When that axis lies within about 40 degrees of camera right, the seam gets a
                    // 0.58 share of right added, so the loops no longer lie only along the
                    // camera's depth direction.
                    if (Mathf.Abs(Vector3.Dot(axis, right)) > .77f) seam = (seam + right * (Vector3.Dot(seam, right) < 0 ? -.58f : .58f)).normalized;
                    Color blueShift = new Color(.1f, .34f, 1, alpha);
                    int pass = ornate ? 4 : 2;
                    for (int end = -1; end <= 1; end += 2) {
                        Vector3 pivot = center + axis * end * (.29f + .19f * grow - .28f * reveal), radii = seam * glyphRadius * .86f, arrow = up * (.17f + .36f * grow - .14f * reveal);
                        // The loops at the +1 end use the trait ink and the -1 end a fixed blue,
                        // and the ends spin opposite ways.
                        Color lit = end == 1 ? ink : blueShift;
                        for (int i = 0; i < pass; i++) {
                            float a = end * 3.76f * t + i * Tau / pass;
                            Engrave(pivot, radii, arrow, a, Tau / pass * .83f, lineW * 1.34f, lit, ornate ? 7 : 9);
                            Vector3 tip = pivot + radii * Mathf.Cos(a) + arrow * Mathf.Sin(a);
                            Line(tip, tip + axis * end * .068f, .013f, sheen);
                            if (richest) Engrave(pivot - axis * end * .067f, radii * .89f, arrow * .88f, a, .77f, .01f, sheen, 5);
                        }
                    }
                    break;
                }
                case "Celestial": {
                    Vector3 crown = center + up * (.34f + .21f * pulse + .24f * reveal);
                    Engrave(crown, right * glyphRadius * .72f, front * glyphRadius * .72f, 0, Tau, lineW, ink, ornate ? 24 : 12);
                    for (int s = -1; s <= 1; s += 2) {
                        Vector3 wing = right * s, shoulder = center + wing * .14f - up * .22f;
                        for (int feather = 0; feather < (ornate ? 5 : 3); feather++) {
                            // Feathers run from 0 to 1 along the wing, so the first and last sit
                            // at the shoulder and the tip.
                            float along = feather / (ornate ? 4f : 2f);
                            Vector3 root = shoulder + wing * (along * .098f) + up * (along * .205f);
                            Vector3 tip = root + wing * (.17f + .16f * grow + .046f * Mathf.Sin(Mathf.PI * along)) + up * ((.19f + .28f * along) * pulse + .34f * reveal);
                            Silk(root, root + wing * .1f, tip - up * .19f, tip, .046f, ink);
                            if (richest) Silk(root, root + wing * .08f, tip - up * .12f, tip, .021f, sheen);
                        }
                        if (ornate) Star(crown + wing * .24f, .066f, sheen);
                    }
                    break;
                }
                case "Astral": {
                    Vector3 previous = center;
                    // Eight points for seven stars: point 7 has the same angle and height as point
                    // 0, which closes the loop. Lines start from point 1 and dots stop before
                    // point 7.
                    for (int i = 0; i <= 7; i++) {
                        float angle = i * Tau / 7f + phase + t * 1.94f;
                        Vector3 peak = center + Dir(angle) * glyphRadius + up * (Mathf.Sin(angle * 3 + phase) * .19f + .12f * pulse + .31f * reveal);
                        if (i > 0) Line(previous, peak, lineW * .7f, ink);
                        if (i < 7) { Dot(peak, .079f, .078f, ink);
                            if (ornate || i % 2 == 0) Star(peak, i % 2 == 0 ? .1f : .054f, sheen);
                            if (richest && i % 2 == 0) Line(peak, peak - up * .147f, .01f, ink); }
                        previous = peak;
                    }
                    break;
                }
                case "Titanforge": {
                    int furnaces = ornate ? 8 : 5;
                    // The furnaces rise with grow, lift between t = 0.42 and 0.68, then strike
                    // once between 0.68 and 1.
                    float lift = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.42f, .68f, t)), strike = Mathf.Sin(Mathf.PI * Mathf.InverseLerp(.68f, 1f, t));
                    Color molten = new Color(1, .16f, .024f, alpha);
                    for (int i = 0; i < furnaces; i++) {
                        float angle = i * Tau / furnaces + phase + .33f * grow;
                        Vector3 lug = Dir(angle + HalfPi) * .083f, gate = floor + Dir(angle) * glyphRadius + up * (.03f + .17f * (1 - lift) + strike * .08f);
                        Vector3 wall = gate + up * (.13f + (.33f + .13f * (i % 2)) * grow - .108f * lift);
                        Quad(gate - lug, gate + lug, wall + lug, wall - lug, Strength(molten, .77f));
                        Line(gate - lug, wall - lug, .019f, ink); Line(gate + lug, wall + lug, .019f, ink); Line(wall - lug, wall + lug, .026f, sheen);
                        if (richest) { Vector3 seen = Dir(angle) * .075f; Quad(wall - lug, wall + lug, wall + lug - seen, wall - lug - seen, ink);
                            Line(gate, wall, .013f, sheen); if (strike > .01f) Line(wall, wall + seen + up * (.25f * strike), .017f, ink); }
                    }
                    Engrave(floor, right * glyphRadius, front * glyphRadius, phase, Tau, lineW, ink, furnaces);
                    break;
                }
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Draws eight flame quills along the back of a rig, skipped when the piece is nearly
        /// invisible or the rig's SkyEnergy is zero. Quill height grows with Heat and peaks at
        /// mid-back.
        /// </summary>
        private void Salamander(Miniature model) {
            CosmicRig rig = model.Character;
            float fade = model.SurfaceOpacity * model.Arrival * model.Fade;
            if (fade < .025f || rig.SkyEnergy == 0) return;
            float clock = now + rig.SpiritPhase, blaze = rig.Heat;
            Vector3 neck = Vector3.Lerp(rig.Spine(2), rig.Spine(1), .18f), tail = rig.Spine(4);
            // Path from neck to tail through Spine(1): the first half of u covers neck to
            // Spine(1), the second Spine(1) to tail, arched upward at the middle.
            Vector3 Dorsal(float u) { float seg = u * 2; return (seg < 1 ? Vector3.Lerp(neck, rig.Spine(1), seg) : Vector3.Lerp(rig.Spine(1), tail, seg - 1)) + up * (.047f + .039f * Mathf.Sin(Mathf.PI * u)); }
            Vector3 sideways = model.transform.right, behind = -model.transform.forward;
            Color quill = new Color(1, .204f, .012f, .76f * fade), sheen = new Color(1, .65f, .09f, .88f * fade);
            for (int i = 0; i < 8; i++) {
                float u = i / 7f; Vector3 root = Dorsal(u);
                float height = .057f + (.098f + .053f * blaze) * Mathf.Sin(Mathf.PI * u);
                float beat = Mathf.Sin(clock * 8.67f + u * 5.61f);
                Vector3 tipAt = root + up * (height + .021f * beat) + behind * (height * .57f) + sideways * (.022f * beat);
                Vector3 midAt = Vector3.Lerp(root, tipAt, .45f) + sideways * .034f * Mathf.Cos(clock * 10.43f + u * 4);
                // The quill's width runs across both its direction and the view, so it faces the
                // camera.
                Vector3 width = Vector3.Cross(tipAt - root, eye).normalized;
                Quad(root - width * .041f, root + width * .041f, midAt + width * .027f, midAt - width * .027f, quill, false);
                // A base quad tapers to the midpoint, and a second quad with both far corners at
                // tipAt closes it into a point.
                Quad(midAt - width * .027f, midAt + width * .027f, tipAt, tipAt, quill);
                Line(root, midAt, .012f, sheen); Line(midAt, tipAt, .006f, sheen);
                if (CourtSettings.LeafRate >= .48f && i % 2 == 0) {
                    // On higher quality, every second quill sheds an ember that rises and fades
                    // over a repeating cycle.
                    float life = Mathf.Repeat(clock * 1.62f + i * .19f, 1); Vector3 cast = tipAt + up * (.107f * life) + behind * (.046f * life);
                    Dot(cast, .012f, .023f, Strength(sheen, (1 - life) * .78f));
                }
            }
        }
        /// <summary>
        /// Draws palm and plume effects for the four elemental cards; other card names draw
        /// nothing.
        /// </summary>
        private void SpiritDetails(Miniature m) {
            CosmicRig rig = m.Character;
            float fade = Mathf.Clamp01(m.SurfaceOpacity * m.Fade * m.Arrival);
            if (fade < .08f) return;
            float plumeIntensity = rig.SpiritPower;
            // Barely powered spirits are still drawn on high quality unless more than 32 pieces
            // are on the board.
            if (plumeIntensity < .02f && (CourtSettings.LeafRate < .48f || director.Pieces.Count > 32)) return;
            bool lush = CourtSettings.LeafRate >= .48f;
            float clock = now + rig.SpiritPhase, alpha = fade * (.49f + .5f * Mathf.Clamp01(plumeIntensity));
            Vector3 tip = rig.PlumeEnd, heading = (tip - rig.Brow).normalized;
            Vector3 side = m.transform.right, behind = -m.transform.forward;
            switch (m.Unit.Card.name) {
                case "Earth Elemental": {
                    Color crest = Tint("Earth", alpha);
                    for (int s0 = -1; s0 <= 1; s0 += 2) {
                        float phase = clock * 3 + s0 * 1.54f;
                        Vector3 paw = rig.Palm(s0) + side * s0 * .048f + up * (.063f + Mathf.Sin(phase) * .035f);
                        Vector3 flick = (up * Mathf.Cos(phase) + behind * Mathf.Sin(phase)) * (.042f + .025f * plumeIntensity);
                        Vector3 span = (side * s0 + up * .54f) * .027f;
                        Vector3 root = paw - flick, heel = paw + flick;
                        Quad(root, paw - span, heel, paw + span, crest, false);
                        Line(root, heel, .005f, new Color(.91f, .87f, .4f, alpha));
                        if (lush) Dot(paw + span * 1.47f + up * Mathf.Cos(phase) * .051f, .015f, .018f, crest);
                    }
                    break;
                }
                case "Water Elemental":
                    Color fin = Tint("Water", alpha);
                    for (int s0 = -1; s0 <= 1; s0 += 2) {
                        float phase = clock * 4.5f + s0 * 1.57f;
                        Vector3 paw = rig.Palm(s0), out0 = s0 * side;
                        Vector3 close = paw - up * .048f, flair = paw + out0 * (.112f + .033f * plumeIntensity), tuft = flair + up * .1f, spar = paw + up * (.1f + plumeIntensity * .052f + .018f * Mathf.Sin(phase));
                        Silk(close, flair, tuft, spar, .019f, fin);
                        Dot(spar, .025f, .031f, new Color(.31f, .97f, 1, alpha));
                        if (lush) Dot(spar + out0 * .052f + up * .04f * Mathf.Cos(phase), .015f, .019f, fin);
                    }
                    if (lush) { float weaving = clock * 3; Vector3 bead = tip + heading * .081f + side * .046f * Mathf.Cos(weaving); Dot(bead, .029f, .026f, fin); Dot(bead + up * (.033f + Mathf.Sin(weaving) * .034f), .014f, .017f, fin); }
                    break;
                case "Fire Elemental": {
                    Color flame = Tint("Fire", alpha);
                    // Three flames: the two palms for s0 = -1 and 1, and the plume tip for 0.
                    for (int s0 = -1; s0 <= 1; s0++) {
                        float phase = clock * 9 + s0 * 1.977f; Vector3 origin = s0 == 0 ? tip : rig.Palm(s0);
                        Vector3 flutter = side * (Mathf.Sin(phase) * .039f + s0 * .02f), lick = up * ((s0 == 0 ? .15f : .116f) + .056f * plumeIntensity + .027f * Mathf.Cos(phase * .77f));
                        Vector3 peak = origin + lick + behind * .037f + flutter;
                        Silk(origin, origin + flutter * .95f + lick * .46f, origin + lick * .67f - flutter, peak, s0 == 0 ? .046f : .033f, flame);
                        if (lush) {
                            Silk(origin, origin + flutter, origin + lick * .45f, origin + lick * .68f, .023f, new Color(1, .58f, .073f, alpha)); float dust = Mathf.Repeat(phase * .21f, 1);
                            Dot(peak + up * (dust * .097f) + flutter * dust, .012f, .019f, new Color(1, .4f, .03f, alpha * (1 - dust)));
                        }
                    }
                    break;
                }
                case "Electric Elemental": {
                    // Time stepped 17 times a second, so the bolt shape jumps rather than drifts.
                    float gust = Mathf.Floor(clock * 17);
                    for (int s = -1; s <= 1; s += 2) {
                        // Each palm flickers on its own sine, overridden by plume power, and a
                        // hand at 0.05 or below is skipped.
                        float shimmer = Mathf.Max(plumeIntensity, Mathf.Clamp01((Mathf.Sin(clock * 7 + s * 1.52f) - .06f) * 1.3f)); if (shimmer <= .05f) continue;
                        Vector3 palm = rig.Palm(s), root = palm - up * .045f;
                        Color glint = new Color(1, .77f, .18f, alpha * shimmer), forkAir = new Color(.27f, .58f, 1, alpha * .8f * shimmer);
                        for (int prong = 1; prong <= 5; prong++) {
                            float height = prong * .2f, swell = Mathf.Sin(Mathf.PI * height);
                            Vector3 peak = palm + up * (.148f * height - .045f) + side * s * swell * (.071f + .043f * Mathf.Sin(gust * 18 + prong * 15)); peak += behind * .042f * Mathf.Cos(prong * 41 + gust) * swell;
                            if (lush) Line(root, peak, .021f, forkAir);
                            Line(root, peak, .009f, glint); root = peak;
                        }
                        if (lush) Star(root, .016f, glint);
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Hex color for a unit bank, trait or element key. Anything else falls through to
        /// SpellInk, whose own fallback covers unknown keys.
        /// </summary>
        internal static string Ink(string k) {
            switch (k) {
				case "WildRiftBlade": return "51EDFF";
				case "WildRiftPhantom": return "80DFFF";
				case "WildRiftReaper": return "29CAFF";
				case "WildRiftWraith": return "8BFFFF";
				case "WildRiftMarauder": return "FFBE65";
				case "WildRiftBulwark": return "4B98FF";
				case "WildRiftConduit": return "D185FF";
				case "WildRiftStriker": return "FF662A";
				case "WildRiftTitan": return "B996FF";
				case "WildRiftHunter": return "FFAB35";
				case "WildBroodDrone": return "B2FC38";
				case "WildBroodMender": return "83FF83";
				case "WildBroodSpire": return "C6F433";
				case "WildBroodOvermind": return "D37AFF";
				case "WildBroodRavager": return "BCF433";
				case "WildBroodSeer": return "B8FF63";
				case "WildBroodSentinel": return "D6F475";
				case "WildBroodStalker": return "AEF849";
				case "WildBroodWhale": return "5FDCFF";
				case "WildBroodStarfall": return "FF4534";
				case "WildSkyKing": return "D582FF";
				case "WildSkyOracle": return "A98AFF";
				case "WildSkyWeaver": return "D894FF";
				case "WildSkyWarden": return "8C94FF";
				case "WildSkyClock": return "FF992F";
				case "WildSkyLight": return "FFF5CB";
				case "WildSkySolara": return "FFCE52";
				case "WildSkyGuardian": return "FFE594";
				case "WildSkyArchon": return "FFB638";
				case "WildSkyAcolyte": return "FFF1AF";
                case "Vanguard": return "FFCD61"; case "Brawler": return "FF5931"; case "Support": return "88F6AA";
                case "Siege": return "FFC178"; case "Marksman": return "9FE963"; case "Mage": return "B386FF";
                case "Earth": return "A6D866"; case "Water": return "47CFFF"; case "Electric": return "B395FF";
                case "Fire": return "FF7622"; case "Swarm": return "CCED68"; case "Astral": return "A9B8FF";
                case "Celestial": return "FFE295"; case "Hive Mind": return "A4EF46";
                case "Quantum": return "56FFE9"; case "Titanforge": return "FF9F36";
                default: return SpellInk(k);
            }
        }
        /// <summary>
        /// True once a cue of SiegeLife has travelled its full path. Travel ends when elapsed /
        /// 0.74 × 1.38 reaches 1, so after about 0.536 s.
        /// </summary>
        internal static bool SiegeLanded(float elapsed) { return elapsed / SiegeLife * TravelRate >= 1f; }
        /// <summary>
        /// Live cue count and vertex count of the frame being built.
        /// </summary>
        internal int Active => cues.Count;
        internal int Vertices => pos.Count;
        /// <summary>
        /// Must run before the first LateUpdate. It adds the filter and renderer to this object,
        /// and loads both shaders from Resources.
        /// </summary>
        internal void Init(BattleDirector director, BattleEffects audio) {
            this.director = director; sound = audio;
            // 32-bit indices let one frame exceed 65535 vertices, which 16-bit indices cannot
            // address.
            mesh = new Mesh { name = "Trait ribbons", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.MarkDynamic(); gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
            silk = new Material(Resources.Load<Shader>("TraitSilk"));
            echo = new Material(Resources.Load<Shader>("TraitEcho"));
            meshRenderer.sharedMaterial = silk; meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; meshRenderer.receiveShadows = false;
        }
        /// <summary>
        /// Frees the mesh, both materials and every ghost mesh. The ghosts' objects are children of
        /// this one and go with it.
        /// </summary>
        private void OnDestroy() { Destroy(mesh); Destroy(silk); Destroy(echo); foreach (var ghost in ghosts) Destroy(ghost.mesh); }
        /// <summary>
        /// Caches the linear color of each key, then returns a copy with alpha clamped to 0 to 1.
        /// </summary>
        private Color Tint(string k, float alpha = 1) {
            if (!palette.TryGetValue(k, out var c)) palette[k] = c = Forge.Hex(Ink(k)).linear;
            c.a = Mathf.Clamp01(alpha); return c;
        }
        /// <summary>
        /// Flashes a short point light at point on higher quality. At most two flashes run at once,
        /// and a request is dropped when the slot chosen is still lit.
        /// </summary>
        private void Illuminate(string key, Vector3 point) {
            if (CourtSettings.LeafRate < .48f) return;
            // Picks the slot that expires first; ties go to slot 0.
            int which = expiry[0] <= expiry[1] ? 0 : 1;
            if (expiry[which] > Time.time) return;
            if (!lights[which]) {
                var source = new GameObject("Trait light"); source.transform.SetParent(transform, false);
                lights[which] = source.AddComponent<Light>(); lights[which].range = 1.85f; lights[which].shadows = LightShadows.None;
            }
            // The light takes the hex color without the linear conversion Tint applies. It starts
            // at zero intensity, and LateUpdate fades it over the next 0.48 s.
            var l = lights[which]; l.transform.position = point + Vector3.up * .66f; l.color = Forge.Hex(Ink(key)); l.enabled = true; l.intensity = 0; expiry[which] = Time.time + .48f;
        }
        /// <summary>
        /// Plays the loss sound at a fixed tile for each team, 44 for team 0 and 53 otherwise,
        /// without queuing a cue.
        /// </summary>
        internal void Lost(string k, int team) { sound.Trait(k, Arena.Point(team == 0 ? 44 : 53), false, true); }
        /// <summary>
        /// Drops the oldest cue when 192 are queued, then adds the new one with a seed of the new
        /// length, so a full queue gives seed 192. Light follows only audible, non-loss cues; sound
        /// follows every audible cue, loss ones included.
        /// </summary>
        internal void CueAt(string k, Vector3 a, Vector3 b, bool peak = false, bool loss = false, float life = SiegeLife, bool audible = true) { if (cues.Count >= 192) cues.RemoveAt(0); cues.Add(new Cue { k = k, a = a, b = b, born = Time.time, life = life, peak = peak, loss = loss, seed = cues.Count + 1 }); if (audible && !loss) Illuminate(k, b); if (audible) sound.Trait(k, b, peak, loss); }
        /// <summary>
        /// Spawns up to three afterimages of a piece's visible parts that drift by delta over life
        /// seconds, arcing hop high. Skinned renderers are used when any exist, otherwise mesh
        /// renderers.
        /// </summary>
        internal void Echo(Miniature m, string k, Vector3 delta, float life, float hop = 0) {
            if (!m || CourtSettings.LeafRate <= 0) return; int count = 0;
            Renderer[] pieces = m.GetComponentsInChildren<SkinnedMeshRenderer>(); if (pieces.Length == 0) pieces = m.GetComponentsInChildren<MeshRenderer>();
            foreach (Renderer part in pieces) {
                // Skips disabled or material-less parts, the part named Living flame, and parts
                // whose shader name contains Foil.
                if (!part.enabled || !part.sharedMaterial || part.name == "Living flame" || part.sharedMaterial.shader.name.Contains("Foil")) continue;
                // Rigid parts smaller than a bounds size with squared length 0.025 are skipped, so
                // tiny pieces leave no afterimage.
                SkinnedMeshRenderer skinned = part as SkinnedMeshRenderer; Mesh partMesh = skinned ? skinned.sharedMesh : part.GetComponent<MeshFilter>()?.sharedMesh; if (!partMesh) continue; if (!skinned && part.bounds.size.sqrMagnitude < .025f) continue;
                // Reuses the first free ghost before making a new one.
                Ghost ghost = ghosts.Find(x => !x.renderer.enabled);
                if (ghost == null) {
                    // With 12 ghosts busy the call returns, so the remaining parts get no
                    // afterimage.
                    if (ghosts.Count >= 12) return; ghost = new Ghost(); ghosts.Add(ghost);
                    var child = new GameObject("Trait afterimage"); child.transform.SetParent(transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = ghost.mesh;
                    ghost.renderer = child.AddComponent<MeshRenderer>(); ghost.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    ghost.renderer.sharedMaterial = echo;
                }
                // Skinned parts are baked into the ghost's own mesh, freezing their current pose.
                // Rigid parts share their mesh directly.
                if (skinned) skinned.BakeMesh(ghost.mesh); ghost.renderer.GetComponent<MeshFilter>().sharedMesh = skinned ? ghost.mesh : partMesh;
                ghost.a = part.transform.position; ghost.b = ghost.a + delta; ghost.scale = part.transform.lossyScale;
                ghost.renderer.transform.SetPositionAndRotation(ghost.a, part.transform.rotation); ghost.renderer.transform.localScale = ghost.scale;
                ghost.born = Time.time; ghost.life = life; ghost.k = k; ghost.hop = hop; ghost.renderer.enabled = true;
                if (++count >= 3) break;
            }
        }
        /// <summary>
        /// Appends a quad as two triangles, a-b-c and a-c-e. UV x runs from -1 to 1 across it; y is
        /// 0 for strokes and 2 to 4 for Dot quads, marking them apart.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 e, Color col, bool dot = false) {
            int i = pos.Count; pos.Add(a); pos.Add(b); pos.Add(c); pos.Add(e);
            for (int k = 0; k < 4; k++) colors.Add(col);
            uv.Add(new Vector2(-1, dot ? 2 : 0)); uv.Add(new Vector2(1, dot ? 2 : 0));
            uv.Add(new Vector2(1, dot ? 4 : 0)); uv.Add(new Vector2(-1, dot ? 4 : 0));
            indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
        }
        /// <summary>
        /// A rectangle facing the camera, w wide and h tall in half-extents.
        /// </summary>
        private void Dot(Vector3 p, float w, float h, Color c) { Vector3 x = right * w, y = vertical * h; Quad(p - x - y, p + x - y, p + x + y, p - x + y, c, true); }
        /// <summary>
        /// A quad along a to b, widened across both the segment and the view. Each side sits w ×
        /// 1.38 out, so the full width is 2.76w.
        /// </summary>
        private void Line(Vector3 a, Vector3 b, float w, Color c) { Vector3 x = Vector3.Cross(b - a, eye).normalized * w * TravelRate; Quad(a - x, a + x, b + x, b - x, c); }
        /// <summary>
        /// Unit vector on the ground plane at angle a.
        /// </summary>
        private static Vector3 Dir(float a) { return new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); }
        /// <summary>
        /// A cubic Bézier ribbon through a, b, c and end, sampled in 13 segments in rich mode or 7
        /// otherwise. Its half-width is width times sin(πu), so both ends taper to points; each
        /// segment reuses the previous edge so the strip has no gaps.
        /// </summary>
        private void Silk(Vector3 a, Vector3 b, Vector3 c, Vector3 end, float width, Color tint) {
            int segments = rich ? 13 : 7; Vector3 prev = a, prevx = Vector3.zero;
            for (int i = 1; i <= segments; i++) {
                float u = i / (float)segments, v = 1 - u;
                Vector3 next = v * v * v * a + 3 * v * v * u * b + 3 * v * u * u * c + u * u * u * end;
                Vector3 tangent = Vector3.Cross(next - prev, eye).normalized, normal = tangent * (width * Mathf.Sin(Mathf.PI * u));
                Quad(prev - prevx, prev + prevx, next + normal, next - normal, tint);
                prev = next; prevx = normal;
            }
        }
        /// <summary>
        /// A loose ring of one to three rising ribbon strands, turning with now. A span under one
        /// radian gets one strand; n of at least 18 gets three in rich mode, otherwise two. n
        /// changes nothing else.
        /// </summary>
        private void Ring(Vector3 p, float radius, float w, Color c, int n = 28, float start = 0, float span = Tau) {
            int strands = span < 1f ? 1 : (rich && n >= 18 ? 3 : 2); float sweep = span / strands;
            for (int k = 0; k < strands; k++) {
                float a = start + k * sweep + now * .93f; Vector3 x = Dir(a), y = Dir(a + sweep * .65f), knot = Dir(a + sweep * .32f);
                Vector3 lift = up * Mathf.Min(.23f, radius * .52f);
                Silk(p + x * radius, p + knot * radius * 1.18f, p + y * radius + lift * .52f, p + y * radius * .67f + lift, w * 2.4f, c);
            }
        }
        /// <summary>
        /// Outlines a square tile with corners 0.65 from p, so each side is about 0.92 long.
        /// </summary>
        private void Frame(Vector3 p, Color c, float w = .026f) { for (int k = 0; k < 4; k++) Line(p + Dir(.7853982f + k * HalfPi) * .65f, p + Dir(2.3561945f + k * HalfPi) * .65f, w, c); }
        private const float HalfPi = 1.5707964f;
        /// <summary>
        /// A two-stroke sparkle; the second stroke appears only in rich mode.
        /// </summary>
        private void Star(Vector3 p, float s, Color c) { Vector3 x = right * s, y = vertical * s; Silk(p - x * .75f - y * .33f, p - y * .23f, p + x * .21f, p + x + y * .65f, s * .37f, c); if (rich) Silk(p - y, p - x * .21f, p + x * .25f, p + y * 1.32f, s * .19f, c); }
        /// <summary>
        /// Point u along a cue's path. Siege stays 0.055 above the straight line, and Quantum and
        /// Marksman follow it exactly. The rest arc up to 0.58 for Swarm or 0.26 otherwise, with a
        /// seeded side wobble.
        /// </summary>
        private Vector3 Path(Cue q, float u) { Vector3 home = Vector3.Lerp(q.a, q.b, u); float r = Mathf.Sin(HalfPi * 2 * u); if (q.k == "Siege") return home + up * .055f; if (q.k == "Quantum" || q.k == "Marksman") return home; return home + up * (r * (q.k == "Swarm" ? .58f : .26f)) + right * (Mathf.Sin(u * 6 + q.seed) * r * .09f); }
        /// <summary>
        /// Registers a hand pair for the seven banks listed. Other banks are ignored, as are calls
        /// where either hand is missing.
        /// </summary>
        internal void TrackSky(CosmicRig rig, string bank, Transform left, Transform rightHand) {
            if (!left || !rightHand) return;
            if (bank == "WildRiftWraith" || bank == "WildSkyWeaver" || bank == "WildSkyLight" || bank == "WildSkyAcolyte" || bank == "WildSkyOracle" || bank == "WildSkySolara" || bank == "WildSkyKing") skyHands.Add((rig, bank, left, rightHand, Mathf.Repeat(left.GetInstanceID() * .139f, Tau)));
        }
        private void SkyHands() {
            // Walks backward so that removing destroyed entries does not skip the next one.
            for (int i = skyHands.Count - 1; i >= 0; i--) {
                var (rig, bank, left, rightHand, offset) = skyHands[i];
                if (!left || !rightHand) { skyHands.RemoveAt(i); continue; }
                // Hidden, powerless or low-quality entries stay registered but draw nothing this
                // frame.
                if (!rich || !left.gameObject.activeInHierarchy || rig.SkyEnergy <= 0) continue;
                float wave = now * 1.7f + offset, magnitude = rig.SkyEnergy; bool opener = bank == "WildSkyWeaver";
                bool two = opener || bank == "WildRiftWraith" || bank == "WildSkyLight" || bank == "WildSkyKing";
                for (int h = 0; h < (two ? 2 : 1); h++) {
                    // The second hand is half a turn out of phase.
                    Transform hand = h == 0 ? rightHand : left; float p = wave + h * Mathf.PI;
                    Vector3 c = hand.position + up * (.078f + .012f * Mathf.Sin(p * 1.4f)); float x = (opener ? .063f : .045f) * magnitude;
                    // A tilted orbit of radius x around the hand glow, scaled by SkyEnergy.
                    Vector3 Orbit(float t) { return c + right * (x * 1.42f * Mathf.Cos(t)) + vertical * (x * (.57f * Mathf.Sin(t) + .41f * Mathf.Cos(t) * Mathf.Sin(p))) + eye * (x * Mathf.Sin(t)); }
                    Dot(c, x * 2, x * 2, Tint(bank, .27f)); Dot(c, x * .65f, x * .65f, Tint(bank, .94f));
                    Star(c, x * .46f, new Color(1, .94f, .82f, .97f));
                    for (int s = 0; s < 14; s++) Line(Orbit(p + s * .34f), Orbit(p + (s + 1) * .34f), .005f, Tint(bank, .66f));
                    Star(Orbit(p), .013f, Tint(bank, 1));
                }
                // Weaver hands also trail threads rising 0.22 in 16 segments that fade toward
                // their tips; side here shadows the field.
                if (opener) foreach (int side in signs) {
                    Vector3 root = (side > 0 ? left : rightHand).position, previous = root;
                    for (int s = 1; s <= 16; s++) {
                        float amount = s / 16f;
                        Vector3 next = root + up * (.22f * amount) + Dir(side * wave + 7 * amount) * (.08f * Mathf.Sin(Mathf.PI * amount));
                        Line(previous, next, .008f, Tint(bank, .68f * (1 - amount))); previous = next;
                    }
                }
            }
        }
        /// <summary>
        /// A silent cue on one point, living 0.55 s for WildSkyClock and 0.42 s otherwise, with a
        /// light flash.
        /// </summary>
        internal void SkyContact(string bank, Vector3 p) { CueAt(bank, p, p, false, false, bank == "WildSkyClock" ? .55f : .42f, false); Illuminate(bank, p); }
        /// <summary>
        /// Draws a starburst for WildSky keys: the ray count comes from the key, with 5 for any
        /// other. Radius eases out from 0.045 to 0.385.
        /// </summary>
        private void SkyBurst(Cue q, float t, Color c) {
            float eased = 1 - Mathf.Pow(1 - t, 2), radius = .045f + .34f * eased; Vector3 center = q.b;
            Vector3 Axis(float a) { return right * Mathf.Cos(a) + vertical * Mathf.Sin(a); }
            int rays = q.k == "WildSkyClock" ? 12 : q.k == "WildSkyWarden" ? 4 : q.k == "WildSkyWeaver" ? 3 : q.k == "WildSkyKing" ? 7 : q.k == "WildSkyOracle" ? 5 : q.k == "WildSkyGuardian" ? 6 : q.k == "WildSkyArchon" ? 8 : q.k == "WildSkyLight" ? 10 : q.k == "WildSkySolara" ? 12 : 5;
            bool clock = q.k == "WildSkyClock", weaver = q.k == "WildSkyWeaver" || q.k == "WildSkyKing";
            Star(center, .18f * (1 - t), c);
            if (clock || q.k == "WildSkyGuardian" || q.k == "WildSkyArchon") Ring(center, radius, .024f, c, clock ? 36 : rays);
            for (int k = 0; k < rays; k++) {
                // Clock rays jump 30 degrees at each quarter of life; Weaver and King rays swirl
                // by three times eased, the rest by 0.22 times eased.
                float angle = Tau * k / rays + (clock ? Mathf.Floor(4 * t) * Mathf.PI / 6 : weaver ? eased * 3 : .22f * eased);
                Vector3 Curl(float u) { return center + Axis(angle - u * 1.8f) * radius * (1 - u * .77f); }
                Vector3 tip = center + Axis(angle) * radius;
                // Weaver and King rays are curls of 12 segments; the others are straight strokes
                // starting at 0.79 of the radius for Clock and 0.38 for the rest.
                if (weaver) for (int s = 1; s <= 12; s++) Line(Curl((s - 1) / 12f), Curl(s / 12f), .012f, c);
                else Line(center + Axis(angle) * radius * (clock ? .79f : .38f), tip, .018f, c);
                if (!clock && rich) Star(tip, k % 2 == 0 ? .053f : .026f, c);
            }
        }
        /// <summary>
        /// Styled spells go to DrawSpell. The unit bank prefixes each return after their own burst,
        /// and loss cues after a shrinking ring. Everything else gets a travel trail, then either a
        /// trait glyph from Insignia or the peak ring, element effect and sparks.
        /// </summary>
        private void Draw(Cue q, float t) {
            if (DrawSpell(q, t)) return;
            // fade fades in over the first 1/14 of life and out over the last third. At t = 0.8 it
            // is 0.6.
            float eased = 1 - Mathf.Pow(1 - t, 3); float fade = Mathf.Clamp01((1 - t) * 3) * Mathf.Clamp01(t * 14); Color c = Tint(q.k, fade); Vector3 a = q.a, b = q.b;
            // The cue's target on the board, at a fixed height of 0.166.
            Vector3 floor = new Vector3(b.x, .166f, b.z);
            if (q.k.StartsWith("WildRift", System.StringComparison.Ordinal)) {
                bool holy = q.k == "WildRiftBlade" || q.k == "WildRiftPhantom" || q.k == "WildRiftReaper" || q.k == "WildRiftWraith";
                // The four holy banks get four spinning arms with no ring, Titan twelve arms at
                // radius 0.43, and the others six.
                int arms = q.k == "WildRiftTitan" ? 12 : holy ? 4 : 6; float radius = (arms == 12 ? .43f : .28f) * eased;
                if (!holy) Ring(b, radius, .018f, c, arms);
                for (int j = 0; j < arms; j++) {
                    float angle = Tau * j / arms + (holy ? t * 1.4f : 0); Vector3 tip = b + Dir(angle) * radius + up * (.12f * Mathf.Sin(Mathf.PI * t));
                    Line(tip, tip + (holy ? vertical * .19f - right * .09f : -Dir(angle) * .067f), .017f, c); if (rich) Star(tip, .035f, c);
                }
                return;
            }
            if (q.k.StartsWith("WildBrood", System.StringComparison.Ordinal)) {
                bool whale = q.k == "WildBroodWhale", star = q.k == "WildBroodStarfall";
                int points = star ? 9 : whale ? 12 : q.k == "WildBroodOvermind" ? 10 : 6; float radius = (star ? .44f : .31f) * eased;
                if (whale || star) Ring(b, radius, .021f, c, whale ? 32 : 9);
                // Each point rises by a sine arc and sinks by 0.11t², so it ends below its peak.
                for (int j = 0; j < points; j++) { Vector3 ray = Dir(Tau * j / points + (whale ? 2f * t : .2f)), at = b + ray * radius + up * ((.18f + .04f * (j % 3)) * Mathf.Sin(Mathf.PI * t) - .11f * t * t);
                    if (star) Line(at, at - ray * .064f, .022f, c); else Dot(at, .042f, .042f, c); if (rich && j % 2 == 0) Star(at, .04f, c); }
                return;
            }
            if (q.k.StartsWith("WildSky", System.StringComparison.Ordinal)) { SkyBurst(q, t, c); return; }
            // A loss cue shows only a ring shrinking from radius 0.48 at half strength.
            if (q.loss) { Ring(floor, .48f * (1 - eased), .02f, Tint(q.k, fade * .48f)); return; }
            // Points more than about 0.045 apart count as travelling.
            if ((a - b).sqrMagnitude > .002f) {
                float reach = Mathf.Clamp01(t * TravelRate);
                // Thirteen segments trail behind the head, each starting 0.028 further back along
                // the path. Widths taper from 0.038 at the head to about 0.011, times 1.65 on peak
                // cues.
                for (int i = 0; i < 13; i++) { float u = Mathf.Clamp01(reach - i * .028f); Line(Path(q, u), Path(q, Mathf.Clamp01(u + .032f)), (.009f + .029f * (1 - i / 13f)) * (q.peak ? 1.65f : 1f), c); }
                Star(Path(q, reach), .105f, c);
                if (q.k == "Siege") Ring(Path(q, reach), .21f, .026f, c, 8);
                // Quantum and Titanforge also leave a ring at the start point that shrinks over
                // the whole life.
                if (q.k == "Quantum" || q.k == "Titanforge") Ring(new Vector3(a.x, .17f, a.z), .43f * (1 - t), .035f, c);
                if (q.k == "Swarm" && t < .7f) Dot(Path(q, reach), .19f, .23f, c);
            }
            // A recognized trait glyph ends the cue here, so the element effects and sparks below
            // only run for other keys.
            if (Insignia(q, t, fade, floor)) return;
            if (q.peak) Ring(floor, .28f + .21f * eased, .024f, c);
            switch (q.k) {
                case "Earth":
                    for (int i = 0; i < (rich ? 8 : 4); i++) {
                        // Rock slabs around the target, each with a dark and a lit face, rising
                        // and falling once over the life.
                        Vector3 p = Dir(i * 2.4f + b.x), foot = floor + p * (.22f + .13f * eased), roof = foot + p * .065f + up * ((.16f + .085f * (i % 4)) * Mathf.Sin(Mathf.PI * t)), floor2 = roof - up * .078f + right * .024f;
                        Quad(foot - right * .08f, foot, floor2, roof - right * .038f, new Color(.29f, .21f, .09f, fade)); Quad(foot, foot + right * .072f, roof + right * .04f, floor2, new Color(.56f, .64f, .19f, fade));
                        Line(foot, floor2, .009f, c); if (rich) Dot(foot + up * .04f, .15f, .07f, new Color(.52f, .38f, .15f, fade * .36f));
                    }
                    break;
                case "Water":
                    // Curling waves, each a wide deep-blue ribbon under a thin pale crest.
                    for (int i = 0; i < (rich ? 4 : 2); i++) { float theta = i * 2.4f + eased * 3; Vector3 pivot = floor + Dir(theta) * .4f, tip = floor + Dir(theta + 1.4f) * .25f + up * (.08f + (.46f + .07f * i) * Mathf.Sin(Mathf.PI * t)), flue = tip + Dir(theta + 2) * .17f - up * .08f; Silk(pivot, pivot + up * .17f, tip, flue, .13f, new Color(.02f, .38f, .76f, fade * .8f)); Silk(pivot, pivot + up * .21f, tip + up * .035f, flue, .033f, new Color(.55f, 1, 1, fade)); if (rich) Line(flue, flue + Dir(theta + 2) * .04f - up * .04f, .012f, c); }
                    break;
                case "Fire":
                    // Flames, each a wide red ribbon under a thinner yellow core, swaying with
                    // now.
                    for (int i = 0; i < (rich ? 7 : 4); i++) { Vector3 n = floor + Dir(i * 2.4f + t) * .29f, wiggle = right * (.12f * Mathf.Sin(now * 9 + i)), tip = n + up * ((.3f + .13f * (i % 3)) * Mathf.Sin(Mathf.PI * t)) + wiggle;
                        Silk(n, n + up * .18f - wiggle, tip + wiggle, tip, .12f, new Color(1, .12f, .01f, fade)); Silk(n, n + up * .13f - wiggle * .6f, tip, tip - up * .065f, .042f, new Color(1, .79f, .16f, fade));
                        if (rich) Line(tip + up * t * .3f, tip + up * (t * .3f + .044f), .009f, c); }
                    break;
                case "Electric":
                    // A bolt of ten segments drops from 0.92 above the target. Its side jitter
                    // changes 15 times a second, with a wide faint pass under a thin bright one.
                    Vector3 last = b + up * .92f;
                    for (int t0 = 1; t0 <= 10; t0++) {
                        Vector3 tp = b + up * (.92f - t0 * .092f) + right * .102f * Mathf.Sin(Mathf.Floor(now * 15) + t0 * 17 + b.x);
                        Line(last, tp, .065f, Tint(q.k, fade * .32f)); Line(last, tp, .013f, new Color(.84f, .89f, 1, fade));
                        if (rich && t0 % 3 == 0) {
                            Vector3 fork = tp + right * (t0 % 2 == 0 ? .18f : -.18f) - up * .1f;
                            Line(tp, fork, .012f, c); Line(fork, fork - up * .15f + right * .06f, .007f, c);
                        }
                        last = tp;
                    }
                    break;
            }
            // Rising sparks, 16 on peak cues and 7 otherwise, each cycling on its own phase;
            // Celestial sparks fall instead.
            if (rich) for (int s0 = 0, n = q.peak ? 16 : 7; s0 < n; s0++) { float x = Mathf.Repeat(t + s0 * .31f, 1); Vector3 dot = floor + Dir(s0 * 2.4f + q.seed + t) * (.24f + .14f * x) + up * (q.k == "Celestial" ? 1 - x : x); Line(dot, dot + up * .078f + Dir(s0 * 2.4f) * .036f, .012f, Tint(q.k, fade * Mathf.Sin(Mathf.PI * x))); }
        }
        /// <summary>
        /// Runs after Update so that cues added this frame, and final piece positions, are part of
        /// this frame's mesh.
        /// </summary>
        private void LateUpdate() {
            // Without a match, arena or view camera nothing is rebuilt, and the mesh keeps its
            // last upload.
            if (director == null || director.Match == null || !director.Arena || !director.Arena.View) return;
            // Light intensity is 1.5 × sin(π·fade) × fade as fade runs from 1 to 0. At fade 0.5 it
            // is 0.75; the light switches off at 0 or when quality drops.
            for (int k0 = 0; k0 < lights.Length; k0++) if (lights[k0] && lights[k0].enabled) { float fade = Mathf.Clamp01((expiry[k0] - Time.time) / .48f); lights[k0].intensity = 1.5f * Mathf.Sin(Mathf.PI * fade) * fade; lights[k0].enabled = fade > 0 && CourtSettings.LeafRate >= .48f; }
            // Publishes whether motion effects are on as the global _TraitMotion.
            now = Time.time; rich = CourtSettings.LeafRate > 0; Shader.SetGlobalFloat("_TraitMotion", rich ? 1 : 0);
            var view = director.Arena.View.transform; right = view.right; vertical = view.up; eye = view.forward;
            pos.Clear(); colors.Clear(); indices.Clear(); uv.Clear();
            // Ghosts glide along a smoothstep from a to b with a sine hop, Swarm ones growing from
            // 68 percent scale. Each fades from 0.67 alpha and is disabled once its life ends.
            foreach (var ghost in ghosts) if (ghost.renderer.enabled) { float t = Mathf.Clamp01((now - ghost.born) / ghost.life); if (t >= 1) { ghost.renderer.enabled = false; continue; }
                ghost.renderer.transform.position = Vector3.Lerp(ghost.a, ghost.b, Mathf.SmoothStep(0, 1, t)) + up * (ghost.hop * Mathf.Sin(Mathf.PI * t)); ghost.renderer.transform.localScale = ghost.scale * (ghost.k == "Swarm" ? Mathf.Lerp(.68f, 1, t) : 1);
                ghost.block.SetColor("_Ink", Tint(ghost.k, .67f * (1 - t))); ghost.renderer.SetPropertyBlock(ghost.block); }
            // Walks backward so expired cues can be removed in place, which draws newer cues
            // first.
            for (int i = cues.Count - 1; i >= 0; i--) { var q = cues[i]; float t = (now - q.born) / q.life; if (t >= 1) { cues.RemoveAt(i); continue; } Draw(q, t); }
            SkyHands();
            Persistent();
            // The mesh is cleared even when empty, so a frame with no geometry shows nothing.
            // Triangles are set after vertices, with bounds recomputed.
            mesh.Clear(false);
            if (pos.Count == 0) return;
            mesh.SetVertices(pos); mesh.SetColors(colors); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0, true);
        }
        /// <summary>
        /// True for a unit on side whose home side is also side, that has trait k, or that is the
        /// listed card when k is an element.
        /// </summary>
        internal static bool Member(Fighter u, string k, int side) {
            return u.Side == side && u.HomeSide == side && (u.HasTrait(k) || (System.Array.IndexOf(elements, k) >= 0 && u.Card.name == "Aetherion the Arbiter"));
        }
        /// <summary>
        /// Draws the standing marks: tile-change cues, status ornaments on each piece and, while a
        /// trait is hovered, its members, claimed tiles and Marksman reach.
        /// </summary>
        private void Persistent() {
            // The hover lapses unless hoverFrame is refreshed at least every two frames.
            var match = director.Match; bool focus = inspect != null && Time.frameCount - hoverFrame <= 2;
            // The reach overlay appears only while Marksman is hovered with at least five of them
            // on the hovered side.
            bool marks = focus && inspect == "Marksman" && match.TraitCount(side, inspect) >= 5;
            if (marks) System.Array.Clear(range, 0, range.Length);
            if (revision != match.TraitRevision) { revision = match.TraitRevision; for (int q = 0; q < 2; q++) { vanguard[q] = match.TraitCount(q, "Vanguard"); mages[q] = match.TraitCount(q, "Mage"); astral[q] = match.TraitCount(q, "Astral"); } }
            if (surfaceRevision != director.Arena.SurfaceRevision) {
                surfaceRevision = director.Arena.SurfaceRevision;
                for (int tile = 0; tile < Battle.Area; tile++) {
                    string current = director.Arena.DisplayedElement(tile);
                    // Only a change to one of the four elements fires a silent cue and a stamp; a
                    // change to anything else just updates paving.
                    if (current != paving[tile] && System.Array.IndexOf(elements, current) >= 0) { Vector3 p = Arena.Point(tile); CueAt(current, p, p, false, false, .59f, false); director.TraitStamp(current, p); }
                    paving[tile] = current;
                }
            }
            foreach (var m in director.Pieces.Values) {
                // Ornaments are drawn at a fixed height of 0.17.
                if (!m || !m.gameObject.activeInHierarchy) continue; var u = m.Unit; Vector3 p = m.transform.position; p.y = .17f;
                // Spirit and salamander details are hidden while a trait is hovered.
                if (rich && !focus) {
                    if (m.Character?.MovingCrest == true) SpiritDetails(m);
                    else if (m.Character?.GrownReptile == true) Salamander(m);
                }
                // A cross beside any unit carrying a deathmark.
                if (u.deathmarks > 0) { var x = Tint("Deathmark", .88f); Vector3 q = p + up * .07f + right * .32f; Line(q - (right + vertical) * .066f, q + (right + vertical) * .066f, .014f, x); Line(q - (right - vertical) * .066f, q + (right - vertical) * .066f, .014f, x); }
                // The echo mark is a partial arc, 45 percent of a turn, that turns with now.
                if (u.echo) Ring(p, .39f, .014f, Tint("Dimensional Echo", .78f), 20, now, Tau * .45f);
                if (u.infusion > 0) Ring(p, .34f, .014f, Tint("Cosmic Infusion", .76f), 12, 0, Mathf.PI);
                // Members get a bright ring and add every tile within their Range to the reach
                // flags; non-members are dimmed by a dark panel drawn 0.57 toward the camera.
                if (focus) { if (Member(u, inspect, side)) { Ring(p, .44f, .038f, Tint(inspect, 1), 24); if (marks) for (int cell = 0; cell < Battle.Area; cell++) if (Battle.Distance(u.Tile, cell) <= u.Range) range[cell] = true; }
                    else Dot(p + up * (.51f * m.LabelHeight) - eye * .57f, .61f, .34f + .5f * m.LabelHeight, new Color(.002f, .006f, .013f, .72f)); }
                if (vanguard[u.Side] >= 7 && u.HasTrait("Vanguard")) Ring(p, .405f, .015f, Tint("Vanguard", .72f), 12);
                if (u.ElectricRoot) for (int j = 0; j < 2; j++) Ring(p + up * (.06f + j * .087f), .32f, .021f, Tint("Electric", .82f), 10, now + j);
                // Burning units show five flickering flame dots until the match turn passes
                // FireThrough.
                if (u.FirePercent > 0 && u.FireThrough >= match.Turn) for (int j = 0; j < 5; j++) Dot(p + Dir(j * 1.257f + now) * .29f + up * .09f, .067f, .105f + .032f * Mathf.Sin(now * 11 + j), Tint("Fire", .73f));
                if (u.OnElectric) Ring(p, .36f, .016f, Tint("Electric", .77f), 8);
                // Astral units with at least two Astral allies orbit one star per spell cast, up
                // to eight. Mage units with seven Mage allies orbit at least three.
                int orbitStars = u.HasTrait("Astral") && astral[u.Side] >= 2 ? Mathf.Min(8, match.SpellCount(u.Side)) : 0; if (u.HasTrait("Mage") && mages[u.Side] >= 7) orbitStars = Mathf.Max(orbitStars, 3);
                if (orbitStars > 0) {
                    // A unit with both traits uses the Astral color.
                    string key = u.HasTrait("Astral") ? "Astral" : "Mage"; Vector3 last = Vector3.zero;
                    for (int j = 0; j < orbitStars; j++) { Vector3 star = p + up * (m.LabelHeight * .7f + .05f * Mathf.Sin(now + j)) + Dir(now * .62f + j * 2 * Mathf.PI / orbitStars) * .35f;
                        Star(star, .046f, Tint(key, .9f)); if (j > 0) Line(last, star, .006f, Tint(key, .48f)); last = star; }
                }
            }
            if (!focus) return;
            // Frames every tile MarkedBy reports for the hovered trait and side.
            for (int tile = 0; tile < Battle.Area; tile++) { Vector3 p = Arena.Point(tile) + up * .04f; if (match.MarkedBy(side, tile, inspect)) Frame(p, Tint(inspect, 1), .026f);
                if (marks && range[tile]) {
                    for (int j = 0; j < 4; j++) {
                        Vector3 v = Dir(j * Mathf.PI / 2);
                        // Neighbor in one of four directions on the 14 by 7 grid, using x = tile
                        // mod 14 and z = tile / 14.
                        int x = tile % Battle.Width + Mathf.RoundToInt(v.x), z = tile / Battle.Width + Mathf.RoundToInt(v.z);
                        // An edge is drawn wherever the neighbor is off the board or out of reach,
                        // outlining the reach area's border 0.48 from the tile center.
                        if (x < 0 || x >= Battle.Width || z < 0 || z >= Battle.Height || !range[x + Battle.Width * z]) { Vector3 e = p + v * .48f; Vector3 s = Vector3.Cross(up, v) * .48f; Line(e - s, e + s, .035f, Tint(inspect, 1)); }
                    }
                }
            }
        }
    }
}
