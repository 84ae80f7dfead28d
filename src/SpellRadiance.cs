/*
 * Keeps a pool of reusable casts on one GameObject, and each cast rebuilds its own dynamic mesh
 * from scratch on every frame it is drawn. A caller gets a cast from Begin or from an entry point
 * (Clash, Edge, Mark, Accent), then does one of three things: redraws it each frame with a drawing
 * method such as Gather, Fly or Fissure, hands it to Send for an automatic flight, or lands it at
 * once. Update ticks every active cast. A landed cast plays its impact for a duration set by its
 * kind and then deactivates, and a manually driven cast left undrawn for over a second also
 * deactivates. Every stroke ends in Vertex and Quad, and Show uploads the lists and places the
 * optional light and heat haze.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Valrerex
{
    // A small procedural language of light, drawn in one mesh.  Every stroke
    // is a strip, a tapered stem, a glow shell or a shard, so a whole cast is
    // one draw call.
    internal sealed class SpellRadiance : MonoBehaviour
    {
        /// <summary>
        /// Shared by every cast's renderer. It is created lazily on the first Begin from the
        /// SpellRadiance shader resource and destroyed in OnDestroy.
        /// </summary>
        private Material material;
        /// <summary>
        /// Heat-haze material, created the first time Begin has to grow the pool and passed to
        /// every new cast; only casts built with illumination attach it to anything.
        /// </summary>
        private Material refraction;
        /// <summary>
        /// Static, so the haze profile mesh is built by the first illuminated cast of any
        /// SpellRadiance and then reused by all later ones.
        /// </summary>
        private static Mesh envelope;
        /// <summary>
        /// Casts are added but never removed. A cast is free for reuse whenever its node is
        /// inactive, and list order decides which free cast Begin picks.
        /// </summary>
        private readonly List<Cast> pool = new List<Cast>();
        /// <summary>
        /// The kinds of the casts now active, in pool order.
        /// </summary>
        internal IEnumerable<string> Alive => pool.Where(c => c.Active).Select(c => c.Kind);

        /// <summary>
        /// Material of the struck card. Clash uses it to pick the impact ink, and Rebound uses it
        /// to choose between spinning grain chips and streaking sparks.
        /// </summary>
        internal enum Surface { Cloth, Bronze, Rock, Wood, Crystal }
        /// <summary>
        /// How a blow was delivered. Rebound draws sweeping arcs only for Cut, Cleave, Fist, Bash
        /// and Wood, draws only a flash for Bolt and Beast, and treats Touch as a soft accent with
        /// no flash.
        /// </summary>
        internal enum Force { Touch, Cut, Cleave, Fist, Bash, Wood, Bolt, Beast }

        /// <summary>
        /// The checks run top to bottom and the first match wins. The four named wood cards beat
        /// every trait, and Rock is tested before Bronze, so a card named Guardsman with the Earth
        /// trait counts as Rock. Crystal needs the elemental flag or the named set, and anything
        /// else is Cloth.
        /// </summary>
        private static Surface MaterialOf(Card c) =>
            c.name is "Recruit" or "Battering Ram" or "Grove Sentinel" or "Rootling" ? Surface.Wood :
            c.HasTrait("Earth") || c.name == "Stone Wall" ? Surface.Rock :
            c.HasTrait("Vanguard") || c.HasTrait("Siege") || c.name == "Guardsman" ? Surface.Bronze :
            (c.elemental || c.setName == "Cosmic Convergence") ? Surface.Crystal : Surface.Cloth;

        /// <summary>
        /// accent takes priority over bolt, so an accented bolt still yields Touch. Unlisted names
        /// fall to Beast, and two separate name groups both map to Fist.
        /// </summary>
        private static Force ShapeOf(Card c, bool accent, bool bolt) =>
            accent ? Force.Touch : bolt ? Force.Bolt : c.name switch
            {
                "Soldier" or "Guardsman" or "Militia Recruit" => Force.Cut,
                "Valen the Bezerker" => Force.Cleave,
                "Shieldbearer" => Force.Bash,
                "Bastion" or "Primal Warrior" => Force.Fist,
                "Recruit" or "Villager" or "Battering Ram" or "Farmhand" => Force.Wood,
                "Pit Fighter" or "Street Fighter" => Force.Fist,
                _ => Force.Beast,
            };

        /// <summary>
        /// True only when the pool already holds 18 or more casts and every one is busy. While any
        /// cast is free, Begin can reuse it, so the entry points refuse only when the pool would
        /// have to grow past that size.
        /// </summary>
        private bool AtCapacity() =>
            pool.Count >= 18 && pool.TrueForAll(c => c.Active);

        /// <summary>
        /// Starts a melee impact on the defender's card. The cast's from point sits one incoming
        /// vector behind point, so the cast axis follows the blow direction used by Rebound.
        /// </summary>
        internal void Clash(Card actor, Card defender, Vector3 point,
            Vector3 incoming, bool accent, bool bolt)
        {
            // && binds tighter than ||, so the LeafRate test applies only to accent blows; normal
            // blows are drawn even at zero detail, unless the pool is at capacity.
            if (AtCapacity() || accent && CourtSettings.LeafRate <= 0f) return;
            Surface surface = MaterialOf(defender);
            // The hex string is passed to Start as the tint, so it replaces the spell colour table
            // there for the whole impact.
            string ink = surface switch
            {
                Surface.Bronze => "FFBE54",
                Surface.Wood => "ECAA64",
                Surface.Rock => "C1C1AB",
                Surface.Crystal => "80CFFF",
                _ => "F2D1AC",
            };
            // Begin draws one charge frame, and cast.Clash replaces it within the same call by
            // setting landed and drawing Rebound at t = 0.
            var cast = Begin("Clash", point - incoming, point, ink);
            cast.Clash(ShapeOf(actor, accent, bolt), surface);
        }

        // A blade's edge leaves a short trail of light at its tip while it
        // moves.
        internal Cast Edge(Transform blade, bool heavy)
        {
            // Wake needs the mesh bounds to find the blade tip, so a blade without a MeshFilter
            // and mesh gets no trail. The caller keeps the returned cast and calls Trace on it
            // with the same blade each frame; DropEdge or an expired history ends it.
            if (!blade || CourtSettings.LeafRate <= 0f || AtCapacity() ||
                !blade.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh)
                return null;
            // sharedMesh.bounds are in the blade's local space, which is why Trace converts the
            // chosen tip with TransformPoint on every sample.
            Bounds bounds = filter.sharedMesh.bounds;
            // Both ends start at the blade position. Edge casts never fly, so from and to only
            // seed the first Aim and charge frame, which the trail replaces at once.
            var cast = Begin("Edge", blade.position, blade.position,
                heavy ? "FF8647" : "ACD6FF");
            cast.Wake(blade, bounds, heavy);
            return cast;
        }

        /// <summary>
        /// Lands a cast at once through Print. kind selects the Etch branch (Arrival, Sole, Stamp,
        /// Skid, the seals and others), and identity picks caster-specific variants. The from point
        /// lies one direction behind point, so the axis and right vectors those branches lean on
        /// follow direction.
        /// </summary>
        internal void Mark(string kind, Vector3 point, Vector3 direction,
            string color, string identity = null)
        {
            // Checks the setting before capacity, so zero detail never even scans the pool.
            if (CourtSettings.LeafRate <= 0f || AtCapacity()) return;
            Begin(kind, point - direction, point, color, identity).Print();
        }

        /// <summary>
        /// Returns the one SpellRadiance on owner, adding it the first time, so repeated calls from
        /// any caller share the same pool and materials.
        /// </summary>
        internal static SpellRadiance For(GameObject owner)
        {
            if (!owner.TryGetComponent(out SpellRadiance radiance))
                radiance = owner.AddComponent<SpellRadiance>();
            return radiance;
        }

        // A land, channel or hit accent beside a main cast.
        internal void Accent(string kind, Vector3 point, string color, string identity = null)
        {
            // Unlike Mark, this does not check LeafRate. The from point sits 0.2 above the target,
            // so Aim points the cast axis straight down.
            if (AtCapacity()) return;
            Begin(kind, point + Vector3.up * 0.2f, point, color, identity).Land(true);
        }

        /// <summary>
        /// Takes the first inactive cast in pool order or creates one. Only the first three casts
        /// ever created get a light and haze, because illuminate is pool.Count &lt; 3 at
        /// construction time. Begin does not consult AtCapacity itself. Start resets the chosen
        /// cast's timing and flags and draws its first frame.
        /// </summary>
        internal Cast Begin(string kind, Vector3 from, Vector3 to,
            string tint = null, string identity = null)
        {
            if (!material)
                material = new Material(Resources.Load<Shader>("SpellRadiance"));
            Cast cast = null;
            // An active cast is never handed out, because only casts whose node is inactive
            // qualify.
            foreach (Cast c in pool) if (!c.Active) { cast = c; break; }
            if (cast == null)
            {
                if (!refraction)
                    refraction = new Material(Resources.Load<Shader>("LocalRefraction"));
                // Reads the count before adding, so the casts created first, second and third
                // (counts 0, 1 and 2) are the illuminated ones.
                cast = new Cast(transform, material, refraction, pool.Count < 3);
                pool.Add(cast);
            }
            cast.Start(kind, from, to, tint, identity);
            return cast;
        }

        /// <summary>
        /// Only active casts are ticked. Tick may end in Stop, which only deactivates the node and
        /// leaves the pool list unchanged.
        /// </summary>
        private void Update()
        {
            foreach (Cast c in pool) if (c.Active) c.Tick();
        }

        /// <summary>
        /// Every cast is deactivated, so flights and impacts in progress do not resume if the
        /// component is enabled again.
        /// </summary>
        private void OnDisable()
        {
            foreach (Cast c in pool) c.Stop();
        }

        /// <summary>
        /// Releases each cast's mesh and the two shared materials created by Begin.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Cast c in pool) c.Dispose();
            if (material) Destroy(material);
            if (refraction) Destroy(refraction);
        }

        /// <summary>
        /// One reusable effect: a child GameObject with a MeshFilter and MeshRenderer, plus
        /// parallel vertex lists that each drawing method empties with Clear, refills and uploads
        /// with Show. Its phase lives in landed, automatic and contact, timed by age, flight and
        /// idle. Tick reads these to advance impacts and automatic flights or to retire a cast
        /// nobody redraws. Public drawing methods build a whole frame. Private helpers such as
        /// Stem, Shard, Strip and Glow only append geometry and must run between a Clear and a
        /// Show.
        /// </summary>
        internal sealed class Cast
        {
            /// <summary>
            /// One recorded blade position for the edge trail: the world tip, a world point 34% of
            /// the way from the blade pivot to the tip, and the Time.time it was taken.
            /// </summary>
            private struct Sample
            {
                internal float time;
                internal Vector3 basePoint;
                internal Vector3 tip;
            }

            /// <summary>
            /// Full turn in radians; most rings divide it by their element count.
            /// </summary>
            private const float Tau = Mathf.PI * 2f;

            /// <summary>
            /// A fixed palette in linear colour, several with components above 1. Unlike hue and
            /// hot, these do not follow the cast's ink, so a spell keeps their tones whatever tint
            /// it was started with.
            /// </summary>
            private static readonly Color moltenGold = new Color(1.47f, 0.68f, 0.068f);
            private static readonly Color coalVein = new Color(0.83f, 0.041f, 0.004f);
            private static readonly Color copperAsh = new Color(0.25f, 0.066f, 0.019f);
            private static readonly Color deepWater = new Color(0.016f, 0.126f, 0.475f);
            private static readonly Color snowcap = new Color(0.57f, 1.14f, 1.23f);
            private static readonly Color coronaBlue = new Color(0.14f, 0.29f, 1.06f);
            private static readonly Color deepViolet = new Color(0.25f, 0.095f, 0.65f);
            private static readonly Color lapis = new Color(0.035f, 0.255f, 1.49f);
            private static readonly Color amber = new Color(1.22f, 0.48f, 0.067f);
            private static readonly Color ivoryLight = new Color(1.43f, 1.11f, 0.64f);
            private static readonly Color glacier = new Color(0.23f, 0.93f, 1.38f);
            private static readonly Color frostBlue = new Color(0.036f, 0.23f, 0.93f);
            private static readonly Color coalRed = new Color(1.06f, 0.072f, 0.007f);
            private static readonly Color brass = new Color(0.88f, 0.33f, 0.039f);
            private static readonly Color plasma = new Color(0.26f, 0.51f, 1.48f);
            private static readonly Color arctic = new Color(0.65f, 1.07f, 1.25f);
            private static readonly Color grape = new Color(0.47f, 0.09f, 1.04f);
            private static readonly Color iris = new Color(1.04f, 0.54f, 1.27f);
            private static readonly Color lagoon = new Color(0.018f, 0.42f, 0.7f);
            private static readonly Color celadon = new Color(0.12f, 1.13f, 0.79f);
            private static readonly Color kiln = new Color(1.47f, 0.23f, 0.009f);
            private static readonly Color citron = new Color(0.64f, 0.98f, 0.17f);
            private static readonly Color umberGem = new Color(0.165f, 0.096f, 0.05f);
            private static readonly Color basaltGem = new Color(0.037f, 0.019f, 0.032f);
            private static readonly Color hedge = new Color(0.047f, 0.212f, 0.041f);
            private static readonly Color leafEdge = new Color(0.46f, 0.78f, 0.088f);
            private static readonly Color chartreuse = new Color(0.69f, 1.21f, 0.163f);
            private static readonly Color flower = new Color(1f, 0.79f, 0.35f);
            /// <summary>
            /// Shorthand for world axes; they stay fixed and do not turn with the cast frame that
            /// Aim builds.
            /// </summary>
            private static readonly Vector3 east = Vector3.right;
            private static readonly Vector3 up = Vector3.up;

            /// <summary>
            /// Rebuilt in full on every Show. The constructor marks it dynamic because it is
            /// rewritten each frame.
            /// </summary>
            private readonly Mesh mesh = new Mesh { name = "Magic volume" };
            /// <summary>
            /// Parallel lists: each Vertex call appends to vertices, normals, style and colors
            /// together, so index i names the same vertex in all four. The capacities are only
            /// starting sizes, and the lists grow past them.
            /// </summary>
            private readonly List<Vector3> vertices = new List<Vector3>(2048);
            private readonly List<Vector3> normals = new List<Vector3>(2048);
            private readonly List<Vector2> style = new List<Vector2>(2048);
            private readonly List<Color> colors = new List<Color>(2048);
            /// <summary>
            /// Triangle indices into the vertex lists. Quad adds six, and Crag also adds bare
            /// triangles of three.
            /// </summary>
            private readonly List<int> indices = new List<int>(8000);
            /// <summary>
            /// Set only by Clash and read only by Rebound.
            /// </summary>
            private Force force;
            private Surface struck;
            /// <summary>
            /// Local-space point on the blade mesh chosen by Wake; Trace turns it into a world tip
            /// on each recorded sample.
            /// </summary>
            private Vector3 edgeTip;
            /// <summary>
            /// The blade that owns this edge cast. Trace and DropEdge ignore any other transform,
            /// and Stop clears it.
            /// </summary>
            private Transform ownerBlade;
            /// <summary>
            /// Ring buffer of 16 samples, allocated on the first Wake and kept across reuse; cursor
            /// and samples are reset instead.
            /// </summary>
            private Sample[] history;
            /// <summary>
            /// Slot for the next write, so the newest sample sits one slot behind it, wrapping at
            /// 16.
            /// </summary>
            private int cursor;
            /// <summary>
            /// Count of valid samples, capped at the buffer length.
            /// </summary>
            private int samples;
            /// <summary>
            /// Seconds a sample stays visible: 0.117 for heavy blades and 0.086 for light ones.
            /// </summary>
            private float lifetime;
            /// <summary>
            /// Far end of Drive's trails, stored by DrawBack.
            /// </summary>
            private Vector3 pullback;
            /// <summary>
            /// Identity string of the caster or card, or null. The properties below and the
            /// signature switches compare it to fixed names.
            /// </summary>
            private string sourceName;
            /// <summary>
            /// Root of this cast; its activeSelf is the cast's Active flag.
            /// </summary>
            private readonly GameObject node;
            /// <summary>
            /// Null unless the cast was built with illumination, so every use goes through a Unity
            /// null check.
            /// </summary>
            private readonly Light light;
            private readonly Transform haze;
            private string ink;
            /// <summary>
            /// Effect kind string passed to Begin; most drawing and impact branches compare against
            /// it.
            /// </summary>
            private string kind;
            private Vector3 from;
            private Vector3 to;
            /// <summary>
            /// axis, right and top form the orthonormal frame that Aim builds from from and to.
            /// </summary>
            private Vector3 axis;
            private Vector3 right;
            private Vector3 top;
            /// <summary>
            /// hue is the ink colour in linear space, and hot is hue pushed toward white, used for
            /// cores and highlights.
            /// </summary>
            private Color hue;
            private Color hot;
            /// <summary>
            /// Seconds since landing; Tick divides it by a duration chosen by kind.
            /// </summary>
            private float age;
            /// <summary>
            /// Last flight progress from 0 to 1, advanced by Tick when automatic is set.
            /// </summary>
            private float flight;
            /// <summary>
            /// LeafRate copied at Start, so a setting change affects only casts started afterwards.
            /// Its thresholds (0, 0.4, 0.48, 0.6 and others) scale segment and particle counts.
            /// </summary>
            private float detail;
            /// <summary>
            /// Seconds since the last Clear. Tick stops a cast that is neither landed nor automatic
            /// once this passes 1.
            /// </summary>
            private float idle;
            private bool healing;
            private bool automatic;
            private bool landed;
            /// <summary>
            /// Set by Sweep. After that the impact uses ContactFan or SpiritHit and lasts 0.44
            /// seconds unless its kind has its own duration.
            /// </summary>
            private bool contact;
            /// <summary>
            /// Set by Print and by Land when it is asked for an accent. The generic impact then
            /// draws fewer motes and a small glow instead of a full core.
            /// </summary>
            private bool accentOnly;

            /// <summary>
            /// Builds the hidden child object and its renderer. With illuminate it also adds a
            /// heat-haze child and a point light. Otherwise both stay null for the life of the
            /// cast.
            /// </summary>
            internal Cast(Transform parent, Material mat, Material distortion,
                bool illuminate)
            {
                node = new GameObject("Magic cast");
                // worldPositionStays keeps the fresh node at the world origin with identity
                // rotation, which matches vertices being written in world coordinates.
                node.transform.SetParent(parent, true);
                mesh.MarkDynamic();
                node.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = mat;
                // Shadows and probe sampling are all off for the glow mesh.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Casts built after the first three stop here, so their light and haze stay null.
                if (!illuminate)
                {
                    return;
                }
                if (!envelope)
                {
                    // Forge.Profile receives a count of 20 and seven 2D points whose y runs from
                    // -0.5 to 0.5. The resulting mesh is shared by every haze.
                    envelope = Forge.Profile(
                        20,
                        new Vector2(0.001f, -0.5f),
                        new Vector2(0.3f, -0.4f),
                        new Vector2(0.46f, -0.2f),
                        new Vector2(0.5f, 0f),
                        new Vector2(0.46f, 0.2f),
                        new Vector2(0.3f, 0.4f),
                        new Vector2(0.001f, 0.5f));
                }
                // The haze sits at the node origin with unit scale until Show moves and scales it
                // by the frame's energy.
                haze = Forge.Part(node.transform, "Local heat shimmer", envelope,
                    Vector3.zero, Vector3.one, distortion);
                haze.GetComponent<MeshRenderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                // A point light parented to the node with a fixed range of 1.65. Start sets its
                // colour, and Show sets its position and intensity.
                light = new GameObject("Reflected spell light").AddComponent<Light>();
                light.transform.SetParent(node.transform, false);
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = 1.65f;
            }

            /// <summary>
            /// Releases the mesh, which Unity does not free when a GameObject goes away.
            /// </summary>
            public void Dispose()
            {
                Destroy(mesh);
            }

            internal bool Active => node.activeSelf;
            internal string Kind => kind;

            /// <summary>
            /// Clearing ownerBlade makes Trace and DropEdge refuse this cast until the next Wake.
            /// </summary>
            public void Stop()
            {
                ownerBlade = null;
                node.SetActive(false);
            }

            /// <summary>
            /// Resets a pooled cast for a new spell: identity, kind, colours, phase flags and
            /// timers. It then activates the node, configures the haze and light for the current
            /// detail, and draws one charge frame at a, so the previous use's mesh is never shown.
            /// </summary>
            internal void Start(string spell, Vector3 a, Vector3 b, string tint, string identity)
            {
                sourceName = identity;
                kind = spell;
                to = b;
                detail = CourtSettings.LeafRate;
                healing = spell is "Triage" or "Mist" or "Restore";
                // An explicit tint wins. Otherwise the spell name picks an ink, and unknown spells
                // share the last default string.
                ink = tint ?? spell switch
                {
                    "Burn" => "FF4810", "Freeze" => "42DFFF", "StormFork" => "9860FF",
                    "Astral" => "FFAD32", "Mastermind" => "C136FF", "Guardian" => "FFCB56",
                    "RuneHeal" => "268CFF", "Triage" => "9DE84D", "Mist" => "26EAC7",
                    "Restore" => "FFD261", _ => "407AFF",
                };
                hue = Forge.Hex(ink).linear;
                // Burn mixes only 32% toward white and keeps a deeper hot colour. Every other
                // spell mixes 68%.
                hot = Color.Lerp(hue, Color.white, spell == "Burn" ? 0.32f : 0.68f);
                contact = false;
                // Reset before activation, so a reused cast starts in the charge phase with no
                // impact or automatic flight pending.
                automatic = landed = false;
                age = idle = flight = 0f;
                node.SetActive(true);
                // Haze shows only when all three hold: detail above 0.6, one of the three listed
                // spells, and a URP asset whose camera opaque texture is enabled. Otherwise it is
                // hidden, and Show skips it.
                if (haze) haze.gameObject.SetActive(detail > 0.6f && (spell is "Burn" or "Mastermind" or "StormFork") && UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset { supportsCameraOpaqueTexture: true });
                if (light)
                {
                    // Below 0.48 detail the light stays off for the whole cast, and Show then
                    // leaves it untouched.
                    light.enabled = detail >= 0.48f;
                    light.color = Color.Lerp(hue, Color.white, 0.09f);
                }
                // Charge re-aims from a itself, so the Aim here only makes from valid before the
                // first frame.
                Aim(a);
                Charge(a, 0f);
            }

            /// <summary>
            /// Sets from and rebuilds the frame. axis points from from to to. right is
            /// perpendicular to axis and world up, or to world forward when axis is within about 16
            /// degrees of vertical. top completes the set. If from equals to, the normalised vector
            /// is zero and axis falls back to up. Example: from (0,0,0) to (1,0,0) gives axis
            /// (1,0,0), right (0,0,-1) and top (0,1,0).
            /// </summary>
            private void Aim(Vector3 a)
            {
                from = a;
                axis = (to - from).normalized;
                if (axis.sqrMagnitude < 0.5f) axis = Vector3.up;
                right = Vector3.Cross(Mathf.Abs(axis.y) > 0.96f ? Vector3.forward : Vector3.up, axis).normalized;
                top = Vector3.Cross(axis, right);
            }

            /// <summary>
            /// Unit vector in the plane across axis; angle 0 gives right and a quarter turn gives
            /// top.
            /// </summary>
            private Vector3 Radial(float angle) => right * Mathf.Cos(angle) + top * Mathf.Sin(angle);

            /// <summary>
            /// Unit vector on the horizontal XZ circle, independent of the cast frame.
            /// </summary>
            private static Vector3 Around(float angle) =>
                new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

            /// <summary>
            /// Deterministic value in [0,1) for an integer. The same index gives the same value
            /// every frame, so scattered elements keep their places while a cast animates.
            /// </summary>
            private static float Noise(int i) => Mathf.Repeat(Mathf.Sin(i * 12.9898f + 1.7f) * 43758.547f, 1f);

            /// <summary>
            /// Smooth 0-to-1 ramp: 0 at or below lo, 1 at or above hi, eased between. Example:
            /// Window(0.3, 0.69, 0.495) maps t to 0.5, and SmoothStep leaves 0.5.
            /// </summary>
            private static float Window(float lo, float hi, float t) =>
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lo, hi, t));

            private static readonly Vector3[] shell = MakeShell();

            /// <summary>
            /// Unit sphere as 9 rows of 13 directions (117 in all). Column 12 repeats column 0's
            /// direction so the seam closes with its own vertices. Rows 0 and 8 collapse onto the
            /// poles.
            /// </summary>
            private static Vector3[] MakeShell()
            {
                var result = new Vector3[117];
                for (int latitude = 0; latitude <= 8; latitude++)
                {
                    for (int longitude = 0; longitude <= 12; longitude++)
                    {
                        float azimuth = longitude * Tau / 12f;
                        float polar = latitude * Mathf.PI / 8f;
                        result[latitude * 13 + longitude] = new Vector3(
                            Mathf.Sin(polar) * Mathf.Cos(azimuth),
                            Mathf.Cos(polar),
                            Mathf.Sin(polar) * Mathf.Sin(azimuth));
                    }
                }
                return result;
            }

            private bool royal => sourceName == "Kaelen the Conqueror";
            private bool mount => sourceName == "Aurelius the Warden";
            private bool flameBearer => sourceName == "Pyromancer";
            private bool winter => sourceName == "Frostweaver";
            private bool archmage => sourceName == "Aldous the Archmage";
            private bool companyCaster => archmage || winter || flameBearer;

            private bool SpiritStrike =>
                kind == "Water" && sourceName == "Water Elemental" ||
                kind == "Burn" && sourceName == "Fire Elemental" ||
                kind == "StormFork" && sourceName == "Electric Elemental" ||
                kind == "Earth" && sourceName == "Earth Elemental";

            /// <summary>
            /// Appends one vertex to all four lists. power overwrites the colour's alpha, and soft
            /// and opacity go into the first UV channel, so the material reads brightness and style
            /// per vertex.
            /// </summary>
            private void Vertex(Vector3 v, Vector3 n, Color c, float power, float soft, float opacity)
            {
                vertices.Add(v);
                normals.Add(n);
                c.a = power;
                colors.Add(c);
                style.Add(new Vector2(soft, opacity));
            }

            /// <summary>
            /// Two triangles, (a,b,c) and (a,c,d), in the order given. Callers that want both faces
            /// visible add a second Quad with the order reversed.
            /// </summary>
            private void Quad(int a, int b, int c, int d)
            {
                indices.Add(a); indices.Add(b); indices.Add(c);
                indices.Add(a); indices.Add(c); indices.Add(d);
            }

            // Brightness is packed into each vertex's colour alpha and its
            // softness and opacity into its UV, so one source material serves
            // every spell and colour without per-object property blocks.
            private void Glow(Vector3 p, float radius, Color c, float strength)
            {
                // Glow vertices carry softness 1 and opacity 0, unlike the other strokes, which
                // pass softness 0 and an opacity of their own.
                int start = vertices.Count;
                foreach (Vector3 direction in shell)
                    Vertex(p + direction * radius, direction, c, strength, 1f, 0f);
                for (int latitude = 0; latitude < 8; latitude++)
                    for (int longitude = 0; longitude < 12; longitude++)
                    {
                        int a = start + latitude * 13 + longitude;
                        // a + 13 is the same column one row down and a + 14 is the next column one
                        // row down, so each Glow adds 8 × 12 = 96 quads over the 117 shell
                        // vertices.
                        Quad(a, a + 1, a + 14, a + 13);
                    }
            }

            /// <summary>
            /// Hexagonal frustum from a to b with end radii ra and rb and no caps: 12 vertices and
            /// 6 quads. A zero radius collapses that end to a point, making a cone. Nothing is
            /// drawn when a and b are within about 0.0003 of each other, because the direction
            /// would be undefined.
            /// </summary>
            private void Stem(Vector3 a, Vector3 b, float ra, float rb, Color c, float strength,
                float opacity = 0.38f)
            {
                Vector3 along = b - a;
                if (along.sqrMagnitude < 1e-7f) return;
                along.Normalize();
                // Picks a reference axis that is not nearly parallel to the stem, so the cross
                // product stays well defined for vertical stems.
                Vector3 across = Vector3.Cross(along, Mathf.Abs(along.y) > 0.94f ? Vector3.right : Vector3.up).normalized;
                Vector3 other = Vector3.Cross(along, across);
                int start = vertices.Count;
                for (int i = 0; i < 6; i++)
                {
                    Vector3 radial = across * Mathf.Cos(i * Tau / 6f) + other * Mathf.Sin(i * Tau / 6f);
                    Vertex(a + radial * ra, radial, c, strength, 0f, opacity);
                    Vertex(b + radial * rb, radial, c, strength, 0f, opacity);
                }
                for (int i = 0; i < 6; i++)
                {
                    // Vertices alternate a-ring and b-ring for each side, so j and j + 1 are one
                    // side's two ends; the modulo joins the sixth side back to the first.
                    int j = start + i * 2;
                    int k = start + ((i + 1) % 6) * 2;
                    Quad(j, k, k + 1, j + 1);
                }
            }

            /// <summary>
            /// Two cones meeting at their widest point p: 48% of span behind p and 52% ahead. That
            /// gives a double-pointed spike with opacity 0.78.
            /// </summary>
            private void Shard(Vector3 p, Vector3 span, float width, Color c, float power)
            {
                Stem(p - span * 0.48f, p, 0f, width, c, power, 0.78f);
                Stem(p, p + span * 0.52f, width, 0f, c, power, 0.78f);
            }

            /// <summary>
            /// Constant-width stem with opacity 0.74, used for fine lines.
            /// </summary>
            private void Thread(Vector3 a, Vector3 b, float w, Color c, float v = 1f) =>
                Stem(a, b, w, w, c, v, 0.74f);

            /// <summary>
            /// Flat ribbon piece from a to b, where halfA and halfB are half-width vectors at each
            /// end and start and end set the brightness there. Both windings are added so the piece
            /// shows from either side. It is skipped when the normal vanishes: when the half-widths
            /// lie along b - a, or when both are zero.
            /// </summary>
            private void Strip(Vector3 a, Vector3 b, Vector3 halfA, Vector3 halfB, Color color,
                float start, float end, float opacity = 0.38f)
            {
                Vector3 normal = Vector3.Cross(b - a, halfA + halfB);
                if (normal.sqrMagnitude < 1e-14f) return;
                normal.Normalize();
                int first = vertices.Count;
                Vertex(a - halfA, normal, color, start, 0f, opacity);
                Vertex(b - halfB, normal, color, end, 0f, opacity);
                Vertex(b + halfB, normal, color, end, 0f, opacity);
                Vertex(a + halfA, normal, color, start, 0f, opacity);
                Quad(first, first + 1, first + 2, first + 3);
                Quad(first + 3, first + 2, first + 1, first);
            }

            /// <summary>
            /// Ribbon arc of length radians starting at angle on a circle of radius about p, in the
            /// plane of x and y. Width follows sin(πu), so both ends taper to points. Example: with
            /// 20 steps, step 10 (u = 0.5) is full width.
            /// </summary>
            private void Crescent(Vector3 p, Vector3 x, Vector3 y, float angle, float length,
                float radius, float wide, Color color, float power, int steps = 20)
            {
                Vector3 previous = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                float previousWidth = 0f;
                for (int i = 1; i <= steps; i++)
                {
                    float u = (float)i / steps;
                    float a = angle + length * u;
                    Vector3 direction = x * Mathf.Cos(a) + y * Mathf.Sin(a);
                    // The square root of a square equals sin(πu) here, because u stays in (0,1],
                    // where the sine is not negative.
                    float width = wide * Mathf.Sqrt(Mathf.Sin(Mathf.PI * u) * Mathf.Sin(Mathf.PI * u));
                    Strip(p + previous * radius, p + direction * radius, previous * previousWidth,
                        direction * width, color, power, power);
                    previousWidth = width;
                    previous = direction;
                }
            }

            /// <summary>
            /// Four-faced diamond spike: foot, a waist 29% along span, and a tip, with guide
            /// setting the spin of the faces. Each face is added with both windings. Nothing is
            /// drawn for a half-width under 8e-5 or a near-zero intensity.
            /// </summary>
            private void Prism(Vector3 foot, Vector3 span, float half, Vector3 guide, float intensity)
            {
                if (half < 8e-05f || intensity <= 0.001f) return;
                Vector3 along = span.normalized;
                Vector3 side = Vector3.Cross(along, guide);
                // If guide lies along span, the cross product vanishes, so a world axis is used
                // instead.
                if (side.sqrMagnitude < 0.0001f)
                    side = Vector3.Cross(along, Mathf.Abs(along.y) > 0.85f ? Vector3.right : up);
                side.Normalize();
                Vector3 other = Vector3.Cross(along, side);
                Vector3 waist = foot + span * 0.29f;
                for (int face = 0; face < 4; face++)
                {
                    float angle = face * Mathf.PI * 0.5f;
                    // b is a rotated a quarter turn further, so each face is a kite from foot
                    // through waist + b to the tip and back through waist + a. Its normal points
                    // between the two waist corners.
                    Vector3 a = (side * Mathf.Cos(angle) + other * Mathf.Sin(angle)) * half;
                    Vector3 b = (other * Mathf.Cos(angle) - side * Mathf.Sin(angle)) * half;
                    Vector3 normal = (a + b).normalized;
                    int first = vertices.Count;
                    Vertex(foot, normal, frostBlue, intensity * 0.81f, 0f, 0.82f);
                    Vertex(waist + b, normal, face % 2 == 0 ? frostBlue : hue, intensity, 0f, 0.71f);
                    Vertex(foot + span, normal, Color.white, intensity * 1.62f, 0f, 0.57f);
                    Vertex(waist + a, normal, face % 2 == 0 ? glacier : hue, intensity * 0.96f, 0f, 0.7f);
                    Quad(first, first + 1, first + 2, first + 3);
                    Quad(first + 3, first + 2, first + 1, first);
                }
                // Thin bright stem from one waist corner to the tip, on top of the four faces.
                Stem(waist + side * half, foot + span, 0.004f, 0.0011f, glacier, 1.5f * intensity);
            }

            /// <summary>
            /// Star wheel with two counter-set arcs of 6.19 radians each, a little under Tau, the
            /// second half a turn on at 87% of the radius. Eight spokes follow at 45-degree steps.
            /// With stars set, even spokes carry a radial and a tangential shard and every spoke
            /// links to an inner point 45 degrees further on. Without stars, all eight spokes are
            /// short ticks.
            /// </summary>
            private void Sidereal(Vector3 p, Vector3 x, Vector3 y, float r, float phase, float power, bool stars)
            {
                Crescent(p, x, y, phase, 6.1889377f, r, 0.0072f, amber, power, 36);
                Crescent(p, x, y, phase + Mathf.PI, 6.1889377f, r * 0.87f, 0.004f, ivoryLight, power * 0.8f, 30);
                for (int i = 0; i < 8; i++)
                {
                    float angle = phase + i * Mathf.PI * 0.25f;
                    Vector3 outward = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                    Vector3 tangent = y * Mathf.Cos(angle) - x * Mathf.Sin(angle);
                    Vector3 point = p + outward * r;
                    if (i % 2 == 0 && stars)
                    {
                        Shard(point, outward * (r * 0.53f), 0.013f, ivoryLight, 1.4f * power);
                        Shard(point, tangent * (r * 0.25f), 0.0078f, amber, power);
                    }
                    else
                        Stem(point - outward * r * 0.15f, point + outward * r * 0.07f, 0.007f, 0.002f, ivoryLight, power);
                    if (stars)
                    {
                        float between = angle + Mathf.PI / 4f;
                        Vector3 inner = p + (x * Mathf.Cos(between) + y * Mathf.Sin(between)) * r * 0.76f;
                        Stem(point - outward * r * 0.24f, inner, 0.0033f, 0.0033f, lapis, power);
                    }
                }
            }

            /// <summary>
            /// count spiral flame tongues rising along tail from p, each a chain of ribbon pieces,
            /// with 10 steps above 0.5 detail and 6 otherwise. Each tongue turns about 3.74 radians
            /// over its length, and its reach pulses between 70% and 100% of tail. Width peaks
            /// mid-tongue and narrows toward the tip, and brightness falls along it. Every third
            /// tongue is amber and the rest are coal red.
            /// </summary>
            private void Kindle(Vector3 p, Vector3 tail, float t, float power, float radius, int count)
            {
                for (int tongue = 0; tongue < count; tongue++)
                {
                    Vector3 along = tail.normalized;
                    Vector3 side = Vector3.Cross(along, Mathf.Abs(along.y) > 0.94f ? Vector3.right : up).normalized;
                    Vector3 other = Vector3.Cross(along, side);
                    float phase = tongue * Tau / count + 2.3f * t;
                    Vector3 previous = p;
                    Vector3 previousHalf = Vector3.zero;
                    int steps = detail > 0.5f ? 10 : 6;
                    for (int i = 1; i <= steps; i++)
                    {
                        float u = (float)i / steps;
                        float turn = phase + 3.74f * u + 0.37f * Mathf.Sin(5f * u + 15f * t + 3 * tongue);
                        Vector3 radial = side * Mathf.Cos(turn) + other * Mathf.Sin(turn);
                        Vector3 point = p + tail * u * (0.7f + 0.3f * Mathf.Sin(9f * t + 3 * tongue)) +
                            radial * (radius * Mathf.Sin(u * Mathf.PI * 0.77f) *
                                (0.83f + 0.24f * Mathf.Sin(7.7f * u + 7.3f * t + tongue)));
                        Vector3 half = Vector3.Cross(along, radial) *
                            (radius * 0.64f * Mathf.Sin(Mathf.PI * u) * (1f - u * 0.54f));
                        Strip(previous, point, previousHalf, half, tongue % 3 == 0 ? amber : coalRed,
                            power * (1.71f - u), power * (1.45f - u), 0.34f);
                        previous = point;
                        previousHalf = half;
                    }
                }
            }

            /// <summary>
            /// Resetting idle here is what keeps a manually driven cast alive: each drawing method
            /// starts with Clear, so Tick stops the cast only after a second with no redraw.
            /// </summary>
            private void Clear()
            {
                vertices.Clear();
                normals.Clear();
                colors.Clear();
                style.Clear();
                indices.Clear();
                idle = 0f;
            }

            /// <summary>
            /// Uploads the lists, with bounds recalculated so culling follows the new shape. energy
            /// then sets the light intensity and the haze scale, which is capped at 0.55. Example:
            /// energy 2 gives intensity 2 and haze scale 0.55. Energy 0 collapses the haze and
            /// leaves the light at zero intensity.
            /// </summary>
            private void Show(Vector3 p, float energy)
            {
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetColors(colors);
                mesh.SetUVs(0, style);
                mesh.SetTriangles(indices, 0, true);
                if (haze && haze.gameObject.activeSelf)
                {
                    haze.position = p;
                    haze.localScale = Vector3.one * (0.55f * Mathf.Clamp01(energy));
                }
                if (light && light.enabled)
                {
                    light.transform.position = p + Vector3.up * 0.09f;
                    light.intensity = energy;
                }
            }

            /// <summary>
            /// Wide dim shell in hue at 3.4 r, then a tight bright shell in hot at 1.35 r, five
            /// times stronger per unit power.
            /// </summary>
            private void Core(Vector3 p, float r, float power)
            {
                Glow(p, r * 3.4f, hue, 0.48f * power);
                Glow(p, r * 1.35f, hot, 2.4f * power);
            }

            /// <summary>
            /// 38 shards spiral out along dir to 1.83 units. The spiral radius grows toward the
            /// tail while the shards shrink, and t spins it. Every fourth shard is hot.
            /// </summary>
            internal void Comet(Vector3 p, Vector3 dir, float t)
            {
                Clear();
                for (int i = 0; i < 38; i++)
                {
                    float u = i / 38f;
                    Vector3 point = p + dir * u * 1.83f + Around(i * 2.4f + t * 11f) * (0.29f * u);
                    Shard(point, dir * (0.67f - 0.41f * u), 0.12f * (1f - u), i % 4 == 0 ? hot : hue, 2f);
                }
                Core(p, 0.33f, 0.89f);
                Show(p, 5f);
            }

            /// <summary>
            /// 148 shards in a flattened swirl around p, with radii from Noise up to 2.43 × scale.
            /// The angle depends on radius and time, so inner and outer shards drift apart as they
            /// circle.
            /// </summary>
            internal void OrbitDust(Vector3 p, float t, float scale)
            {
                Clear();
                for (int i = 0; i < 148; i++)
                {
                    float radius = Noise(i) * 2.43f * scale;
                    float angle = i * 2.0944f + radius * 2f - t * 6f + Noise(i + 1) * 0.4f;
                    Vector3 point = p + new Vector3(Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius * 0.46f, Mathf.Sin(angle) * radius * 0.25f);
                    Shard(point, up * (0.03f + 0.09f * Noise(i + 3)), 0.019f * scale, i % 3 == 0 ? hue : hot, 2f);
                }
                Core(p, 0.39f * scale, scale);
                Show(p, 5f * scale);
            }

            /// <summary>
            /// 36 shards on a ring in the vertical XY plane. Whole, the ring sits at 1.04 × scale
            /// and turns slowly. Broken, each shard flies outward at its own Noise speed and spins
            /// faster. The vertical term 0.53t − 1.5t² lifts shards until about t = 0.18 and drops
            /// them below the start after t ≈ 0.35.
            /// </summary>
            internal void Facets(Vector3 p, float t, float scale, bool broken)
            {
                Clear();
                for (int i = 0; i < 36; i++)
                {
                    float angle = i * Tau / 36f + t * (broken ? 2f : 0.32f);
                    Vector3 ray = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    Vector3 point = p + ray * (broken ? 0.37f + t * (0.7f + Noise(i) * 1.3f) : 1.04f * scale);
                    if (broken)
                        point += up * (0.53f * t - 1.5f * t * t) + Vector3.forward * Mathf.Sin(i) * t;
                    Shard(point, ray * (broken ? 0.43f : 0.12f), scale * (broken ? 0.098f : 0.028f),
                        i % 3 == 0 ? hot : hue, 1.6f * scale);
                }
                Show(p, scale * 4f);
            }

            /// <summary>
            /// A faint column (opacity 0.07) rises 5 units from floor, with two mirrored wings of
            /// 17 feathers scaled by k. A feather tip's vertical offset runs from +0.83 k at the
            /// top feather to −0.85 k at the bottom, and t adds a small flutter. Shards climb from
            /// the floor and wrap every 2 units.
            /// </summary>
            internal void Pinions(Vector3 p, Vector3 floor, float k, float t, Vector3 side)
            {
                Clear();
                Stem(floor, floor + up * 5f, 0.31f * k, 0.58f * k, hue, 0.27f * k, 0.07f);
                for (int wing = -1; wing <= 1; wing += 2)
                    for (int feather = 0; feather < 17; feather++)
                    {
                        float u = feather / 16f;
                        Vector3 shoulder = p + (side * wing * 0.58f + up * 0.42f) * k;
                        Vector3 tip = shoulder + k * (side * wing * (1.09f - 0.69f * u) +
                            up * (0.83f - 1.68f * u + 0.18f * Mathf.Sin(t * 9f + u)));
                        Vector3 knee = Vector3.Lerp(shoulder, tip, 0.39f) + up * 0.14f * k;
                        Stem(p, shoulder, 0.028f * k, 0.045f * k, hue, 0.32f);
                        Stem(shoulder, knee, 0f, 0.058f * k, hue, 1.5f);
                        Stem(knee, tip, 0.058f * k, 0f, feather % 3 == 0 ? hot : hue, 2f);
                        Thread(knee, tip, 0.006f * k, hot, 2f);
                        Glow(tip, 0.11f * k, hue, 0.67f);
                        Shard(floor + Around(feather * 2.4f + wing) * 0.69f +
                            up * Mathf.Repeat(t * 3f + Noise(feather) * 2f, 2f), up * 0.09f, 0.013f, hot, k);
                    }
                Show(p, 2f * k);
            }

            /// <summary>
            /// grow is sin(πt), so the 11 vines sprout, peak at t = 0.5 and shrink back to nothing
            /// at t = 1. Each vine is 14 segments of dark stem with a hue thread beside it, a leaf
            /// shard every third segment and a glow at its tip.
            /// </summary>
            internal void Vines(Vector3 p, float t)
            {
                Clear();
                float grow = Mathf.Sin(Mathf.PI * t);
                for (int vine = 0; vine < 11; vine++)
                {
                    Vector3 ring = Around(vine * Tau / 11f);
                    Vector3 previous = p + ring * 0.37f;
                    for (int i = 1; i <= 14; i++)
                    {
                        float u = i / 14f;
                        Vector3 point = p + ring * (0.37f + u * grow * (0.59f + 0.24f * Mathf.Sin(u * 5f + t * 7f + vine))) +
                            up * grow * u * (1.17f + Noise(vine) * 0.61f) +
                            Around(vine + u * 5f + t * 5f) * (0.21f * u * grow);
                        Stem(previous, point, 0.062f * grow * (1.08f - u), 0.062f * grow * (1f - u),
                            new Color(0.12f, 0.25f, 0.04f), 0.83f, 0.96f);
                        Thread(previous + ring * 0.029f, point + ring * 0.029f, 0.008f * grow, hue, 2f);
                        if (i % 3 == 0)
                            Shard(point, ring * 0.15f * grow + up * 0.07f * grow, 0.03f * grow, hue, 1f);
                        previous = point;
                    }
                    Glow(previous, 0.14f * grow, hue, 1.8f);
                }
                Show(p, grow * 2f);
            }

            /// <summary>
            /// Two phases. Motes rise from a ring at start into orb, each over 0.34 of t, with
            /// starts staggered by 0.038 per index. After t = 0.71 the gathered ball launches
            /// toward target, eased in by launch² and lifted on a small arc. The ball grows with
            /// count until launch. Example: count 4 gives mote 3 moving from t = 0.114 to 0.454 and
            /// a ball size of 0.243 from t = 0.71.
            /// </summary>
            internal void Charge(Vector3 start, Vector3 orb, Vector3 target, int count, float t)
            {
                Clear();
                float launch = Mathf.Clamp01((t - 0.71f) / 0.29f);
                Vector3 ball = Vector3.Lerp(orb, target, launch * launch) + up * 0.22f * Mathf.Sin(Mathf.PI * launch);
                float size = 0.087f + 0.039f * count * Mathf.Clamp01(t / 0.71f);
                for (int i = 0; i < count; i++)
                {
                    float u = Mathf.Clamp01((t - 0.038f * i) / 0.34f);
                    // A mote that has reached the orb is dropped, so only travelling motes are
                    // drawn.
                    if (u >= 1f) continue;
                    Vector3 mote = Vector3.Lerp(start + Around(i * 2.4f) * 0.49f, orb, u) +
                        up * Mathf.Sin(Mathf.PI * u) * (0.57f + Noise(i));
                    Shard(mote, up * 0.34f, 0.105f, hue, 3f);
                    Core(mote, 0.064f, 1f);
                    Stem(mote, mote + (start - mote) * 0.15f, 0.025f, 0f, hue, 1.3f);
                }
                for (int i = 0; i < 28; i++)
                {
                    Vector3 spark = Around(i * 2.4f + t * 9f) + up * Mathf.Sin(i + t * 8f);
                    Shard(ball + spark * size, spark * 0.09f, 0.022f, hot, 1.8f);
                }
                // The tether from orb to ball appears only once launch has started.
                if (launch > 0f) Stem(orb, ball, 0f, size * 0.46f, hue, 1.4f);
                Core(ball, size, 1.6f);
                Show(ball, 5f * size);
            }

            /// <summary>
            /// Glowing head on a path from 0.5 above a to b, arched by sin(πu) with a
            /// seed-dependent height and sideways swirl. 18 tapering segments trail behind, each
            /// 0.013 of the path further back. Max keeps early trail points at the start of the
            /// path.
            /// </summary>
            internal void Wisp(Vector3 a, Vector3 b, float t, int seed)
            {
                Vector3 At(float u) => Vector3.Lerp(a + up * 0.5f, b, u) +
                    Mathf.Sin(Mathf.PI * u) * (up * (0.74f + Noise(seed)) + Around(seed + u * 4f) * 0.41f);
                Clear();
                for (int i = 0; i < 18; i++)
                {
                    float u = Mathf.Max(0f, t - i * 0.013f);
                    Stem(At(u), At(Mathf.Max(0f, u - 0.013f)), 0.063f * (1f - i / 18f),
                        0.06f * (1f - i / 18f), hue, 1.6f);
                }
                Core(At(t), 0.09f, 2f);
                Show(At(t), 0.55f);
            }

            /// <summary>
            /// open is sin(πt), so five jagged cracks open and close over t, each a five-step
            /// thread walk with a shard rising from its end. seed turns the whole pattern and
            /// shifts each crack's jitter.
            /// </summary>
            internal void Rift(Vector3 p, float t, int seed)
            {
                Clear();
                float open = Mathf.Sin(Mathf.PI * t);
                for (int crack = 0; crack < 5; crack++)
                {
                    Vector3 heading = Around(crack * 1.257f + seed);
                    Vector3 previous = p + up * 0.018f;
                    for (int i = 1; i <= 5; i++)
                    {
                        Vector3 point = p + up * 0.018f + heading * (0.093f * i) + Around(seed + crack + i) * 0.047f;
                        Thread(previous, point, 0.016f * open, hue, 2f);
                        previous = point;
                    }
                    Shard(previous + up * open * (0.18f + Noise(seed + crack) * 0.37f),
                        heading * 0.12f * open + up * 0.13f * open, 0.065f * open,
                        new Color(0.39f, 0.13f, 0.06f), 0.82f);
                }
                Glow(p, 0.53f, hue, open);
                Show(p, 0.41f * open);
            }

            /// <summary>
            /// u is a smoothed t and pulse a sine that peaks mid-cast. Three looks: a double
            /// counter-rotating chain whose rings tighten and settle toward 0.44 above p as u
            /// grows, a nine-point crown descending onto the head with threads down to it, or, for
            /// any other spell, five runes descending from 1.48 above p to 0.06 above it.
            /// </summary>
            internal void BindSign(Vector3 p, string spell, float t)
            {
                Clear();
                float u = Mathf.SmoothStep(0f, 1f, t);
                float pulse = Mathf.Sin(Mathf.PI * t);
                Vector3 Rune(float angle) => p + up * (0.06f + 1.42f * (1f - u)) + Around(angle) * (0.39f + 0.36f * pulse);
                if (spell == "Curse of Weakness")
                {
                    for (int side = -1; side <= 1; side += 2)
                        for (int link = 0; link < 28; link++)
                        {
                            float angle = link * Tau / 28f + side * t * 1.8f;
                            Vector3 center = p + up * (0.44f + side * (1f - u) * 0.34f * Mathf.Cos(angle)) +
                                Around(angle) * (0.34f + (1f - u) * 0.85f);
                            Vector3 along = Around(angle + Mathf.PI / 2f) * (0.045f + 0.11f * (1f - u));
                            Vector3 across = (link % 2 == 0 ? up : Around(angle)) * 0.043f;
                            // Each link is a diamond of four threads through center ± along and ±
                            // across, with one edge hot. Even links stand upright and odd links
                            // lie flat.
                            Thread(center - along, center + across, 0.016f, hot, 1f);
                            Thread(center + across, center + along, 0.016f, hue, 1f);
                            Thread(center + along, center - across, 0.016f, hue, 1f);
                            Thread(center - across, center - along, 0.016f, hue, 1f);
                        }
                }
                else if (spell == "Mind Control")
                {
                    Vector3 crown = p + up * (1f + 1.2f * (1f - u));
                    for (int i = 0; i < 9; i++)
                    {
                        Vector3 ring = Around(i * Tau / 9f + t * 2f);
                        Vector3 point = crown + ring * (0.22f + 0.31f * (1f - u));
                        Shard(point, up * 0.41f + ring * 0.12f, 0.065f, hot, 2f);
                        Glow(point, 0.13f, hue, 1.3f);
                        Thread(point, p + up * 0.43f + ring * 0.27f, 0.012f, hue, 2f);
                    }
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        float angle = i * Tau / 5f + t * 3f;
                        // Joining each rune to the one 0.4 of a turn ahead links every second
                        // point of five, which draws a five-pointed star.
                        Thread(Rune(angle), Rune(angle + Tau * 0.4f), 0.021f, hue, 2f);
                        Core(Rune(angle), 0.068f, 1.6f);
                        Stem(Rune(angle), Rune(angle) + up * 0.53f * pulse, 0.031f, 0f, hue, 1.3f);
                    }
                }
                Show(p + up * 0.5f, 2f * pulse);
            }

            /// <summary>
            /// Status layers that can be combined, animated by Time.time instead of a caller's t,
            /// so they turn continuously for as long as the caller redraws them. Show is given
            /// energy 0, so any light or haze collapses while only the insignia is drawn.
            /// </summary>
            internal void Insignia(Vector3 p, float height, bool mark, bool crown, bool chains)
            {
                Clear();
                float time = Time.time;
                Color ember = new Color(1f, 0.39f, 0.055f);
                Color violet = new Color(0.49f, 0.085f, 0.67f);
                if (mark)
                {
                    Vector3 floor = p + up * 0.053f;
                    for (int i = 0; i < 36; i++)
                    {
                        float angle = time + i * Tau / 36f;
                        Vector3 point = floor + Around(angle) * 0.39f;
                        Thread(point, floor + Around(angle + Tau / 36f) * 0.39f, 0.009f, hue, 2f);
                        // Spikes fall on every sixth segment, six at 60-degree steps. Each joins
                        // the point a third of a turn ahead, which traces two overlapping
                        // triangles.
                        if (i % 6 == 0)
                        {
                            Shard(point, Around(angle) * 0.15f, 0.026f, hot, 1.6f);
                            Thread(point, floor + Around(angle + Tau / 3f) * 0.39f, 0.006f, hue, 1f);
                        }
                    }
                }
                if (crown)
                {
                    Vector3 circlet = p + up * (height + 0.035f + 0.022f * Mathf.Sin(time * 4f));
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 ring = Around(i * Tau / 8f + time * 0.44f);
                        Vector3 point = circlet + ring * 0.21f;
                        Thread(point, circlet + Around((i + 1) * Tau / 8f + time * 0.44f) * 0.21f, 0.018f, ember, 2f);
                        Shard(point + up * 0.055f, up * 0.17f + ring * 0.048f, 0.036f, hue, 2f);
                        Glow(point + up * 0.13f, 0.042f, hot, 1.6f);
                        if (i % 3 == 0)
                            Thread(point, p + ring * 0.26f + up * height * 0.49f, 0.005f, hue, 1f);
                    }
                }
                if (chains)
                {
                    // 24 links ride a band whose height waves twice per turn. Each link is a
                    // six-segment loop in the plane of along and across, with even links upright
                    // and odd links flat, and one hot segment per link.
                    for (int link = 0; link < 24; link++)
                    {
                        float angle = link * Tau / 24f;
                        Vector3 ring = Around(angle);
                        Vector3 center = p + ring * 0.32f + up * (0.35f + 0.13f * Mathf.Sin(2f * angle));
                        Vector3 along = (Around(angle + Mathf.PI / 2f) + up * 0.79f * Mathf.Cos(2f * angle)) * 0.058f;
                        Vector3 across = (link % 2 == 0 ? up : ring) * 0.027f;
                        for (int s = 0; s < 6; s++)
                        {
                            float a = s * Tau / 6f;
                            Thread(center + along * Mathf.Cos(a) + across * Mathf.Sin(a),
                                center + along * Mathf.Cos(a + Tau / 6f) + across * Mathf.Sin(a + Tau / 6f),
                                0.017f, s == 1 ? hot : violet, 1.6f);
                        }
                    }
                }
                Show(p, 0f);
            }

            /// <summary>
            /// Three rings at 100%, 87% and 74% of radius. The middle ring is thicker, spins the
            /// other way and skips two of every eight segments, leaving 12 gaps. The outer ring
            /// carries a shard every eighth segment. warning drops the rising motes and dims the
            /// floor glow from 0.73 to 0.21.
            /// </summary>
            internal void Gate(Vector3 center, float radius, float time, bool warning)
            {
                Clear();
                Vector3 floor = center + up * 0.045f;
                for (int ring = 0; ring < 3; ring++)
                {
                    float r = radius * (1f - ring * 0.13f);
                    float spin = time * (ring == 1 ? -1.6f : 0.78f);
                    for (int i = 0; i < 96; i++)
                    {
                        float angle = spin + i * Tau / 96f;
                        if (ring == 1 && i % 8 < 2) continue;
                        float width = ring == 1 ? 0.024f : 0.013f;
                        Stem(floor + Around(angle) * r, floor + Around(angle + Tau / 96f) * r, width, width,
                            ring == 2 ? hot : hue, 1.7f);
                        if (ring == 0 && i % 8 == 0)
                            Shard(floor + Around(angle) * r, Around(angle) * 0.17f, 0.043f, hot, 2f);
                    }
                }
                if (!warning)
                    for (int i = 0; i < 24; i++)
                    {
                        float angle = i * 2.4f + time;
                        float rise = Mathf.Repeat(time * 0.65f + i * 0.38f, 1f);
                        Vector3 point = floor + Around(angle) * radius * (0.72f + 0.19f * Mathf.Sin(i)) + up * rise * radius;
                        Shard(point, up * 0.11f, 0.016f, hue, Mathf.Sin(Mathf.PI * rise) * 2f);
                    }
                Glow(floor, radius * 0.84f, hue, warning ? 0.21f : 0.73f);
                Show(floor, 3f * radius);
            }

            /// <summary>
            /// flash decays as exp(−8t), and the core size jumps toward 1.47 as 1 − exp(−24t) while
            /// the core rises. Example: t = 0.1 gives flash 0.45 and size about 1.37. Thirty shards
            /// race outward on an eased curve and fade out by t = 1/3.
            /// </summary>
            internal void Blast(Vector3 p, float t)
            {
                Clear();
                float flash = Mathf.Exp(-8f * t);
                float size = 0.34f + 1.13f * (1f - Mathf.Exp(-24f * t));
                Core(p + up * (0.38f + t * 1.8f), size, flash * 1.8f);
                for (int i = 0; i < 30; i++)
                {
                    float angle = i * 2.4f;
                    float u = Mathf.Min(1f, t * 3f);
                    float reach = (1f - Mathf.Pow(1f - u, 2f)) * (1.1f + 2f * Noise(i));
                    Vector3 point = p + Around(angle) * reach +
                        up * (0.16f + Mathf.Sin(u * Mathf.PI) * (0.34f + Noise(i + 7)));
                    Shard(point, Around(angle) * 0.25f, 0.024f, hot, 2f * (1f - u));
                }
                Show(p, flash * 16f);
            }

            /// <summary>
            /// One of six basalt plates around the fissure. Its foot moves outward with open and
            /// fall, and it tips outward as open and fall grow. Each side draws three dark slabs
            /// and a glowing seam stem that runs from coal vein through kiln to molten gold. At
            /// detail 0.48 or more, the negative side also gets a branching vein.
            /// </summary>
            private void Mantle(Vector3 p, int segment, float size, float rise, float open, float fall, float power)
            {
                float angle = segment * Tau / 6f + 0.12f;
                Vector3 outward = Around(angle);
                Vector3 tangent = Around(angle + Mathf.PI / 2f);
                float stretch = 0.95f + 0.15f * Mathf.Sin(segment * 2.414f);
                float tilt = (1.1f + 0.14f * Mathf.Sin(16 * segment)) * open + 0.64f * fall;
                Vector3 root = p + outward * (size * (0.13f + 0.18f * open + 0.15f * fall)) +
                    up * (size * (0.025f + 0.15f * Mathf.Sin(Mathf.PI * open) - 0.17f * fall));
                Vector3 length = (up * Mathf.Cos(tilt) + outward * Mathf.Sin(tilt)) * (rise * stretch * size);
                Vector3 side = (outward * Mathf.Cos(tilt) - up * Mathf.Sin(tilt)) * (size * (1f - 0.29f * fall));
                // Double-sided quad whose normal is flipped toward side. Degenerate slabs are
                // skipped, because the normalised normal is then zero and fails the 0.1 test.
                void Slab(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, float illumination)
                {
                    Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                    if (normal.sqrMagnitude < 0.1f) return;
                    if (Vector3.Dot(normal, side) < 0f) normal = -normal;
                    int start = vertices.Count;
                    float strength = power * illumination;
                    Vertex(a, normal, color, strength, 0f, 1f);
                    Vertex(b, normal, color, strength, 0f, 1f);
                    Vertex(c, normal, color, strength, 0f, 1f);
                    Vertex(d, normal, color, strength, 0f, 1f);
                    Quad(start, start + 1, start + 2, start + 3);
                    Quad(start + 3, start + 2, start + 1, start);
                }
                Vector3 half = tangent * size * (0.95f - 0.21f * open);
                Vector3 heel = root + side * 0.038f;
                Vector3 knee = root + length * 0.374f + side * 0.103f;
                Vector3 shin = root + length * 0.618f + side * 0.036f;
                Vector3 tip = root + length * 0.766f - side * 0.116f + half * (0.041f * Mathf.Sin(angle * 4f));
                Vector3 kneeRidge = knee + side * 0.062f;
                Vector3 shinRidge = shin + side * 0.041f;
                Color lit = basaltGem + coalVein * 0.026f;
                for (int edge = -1; edge <= 1; edge += 2)
                {
                    Vector3 heelEdge = heel + half * (0.092f * edge);
                    Vector3 kneeEdge = knee + half * (0.131f * edge) - side * 0.034f;
                    Vector3 shinEdge = shin + half * (0.085f * edge) - side * 0.01f;
                    Color color = edge == 1 ? lit : basaltGem;
                    Slab(heel, heelEdge, kneeEdge, kneeRidge, color, 1.43f);
                    Slab(kneeRidge, kneeEdge, shinEdge, shinRidge, color * 1.54f, 1.34f);
                    Slab(shinRidge, shinEdge, tip, shinRidge, color + coalVein * 0.14f, 1.54f);
                    float glow = power * (0.54f + 0.64f * open);
                    Stem(heelEdge, kneeEdge, size * 0.021f, size * 0.014f, coalVein, glow * 1.43f);
                    Stem(kneeEdge, shinEdge, size * 0.014f, size * 0.009f, kiln, glow * 1.28f);
                    Stem(shinEdge, tip, size * 0.011f, size * 0.006f, moltenGold, glow * 0.89f);
                    if (detail >= 0.48f && edge < 0)
                    {
                        Vector3 vein = Vector3.Lerp(kneeRidge, shinRidge, 0.44f);
                        Stem(kneeEdge, vein, size * 0.012f, size * 0.006f, kiln, glow);
                        Stem(vein, shinRidge, size * 0.006f, 0f, moltenGold, glow);
                    }
                }
            }

            /// <summary>
            /// Ground eruption in overlapping phases. spread opens the cracks during the first 56%
            /// of t, and lift raises the plates in the second half. Smoke plumes run from 0.38 to
            /// 0.77, and debris flies after 0.6. linger, from 0 to 1, fades everything afterwards.
            /// Example: size 1 gives a crack reach of 0.68 and a plate scale of 1.02.
            /// </summary>
            internal void Fissure(Vector3 origin, float t, float size, float linger = 0f)
            {
                Clear();
                Vector3 floor = origin + up * 0.028f;
                float spread = Window(0f, 0.56f, t);
                float lift = Window(0.5f, 1f, t);
                float fade = 1f - Window(0.08f, 0.95f, linger);
                float power = Window(0f, 0.18f, t) * fade;
                float reach = Mathf.Min(0.68f, size * 0.7f);
                float scale = size > 0.9f ? 1.02f : 0.85f;
                int cracks = detail > 0f ? 8 : 5;
                for (int crack = 0; crack < cracks; crack++)
                {
                    Vector3 previous = floor;
                    float heading = crack * Tau / cracks + Noise(crack + 177) * 0.11f;
                    for (int i = 1; i <= 5; i++)
                    {
                        // Crack points step outward by 20% of reach each. With spread 0 they stay
                        // at 9% of their final length, so a small star shows from the first frame.
                        float distance = (0.78f + 0.27f * Noise(crack * 57)) * i * 0.2f * reach * (0.09f + 0.91f * spread);
                        Vector3 point = floor + Around(heading + (Noise(crack * 11 + i) - 0.5f) * 0.38f) * distance;
                        float taper = 1.14f - i * 0.151f;
                        Vector3 across = Vector3.Cross(up, point - previous).normalized * taper;
                        Strip(previous, point, across * 0.083f, across * 0.068f, basaltGem, power * 1.45f, power * 1.39f, 0.98f);
                        Stem(previous + up * 0.009f, point + up * 0.009f, taper * 0.029f, taper * 0.019f, coalVein, 1.22f * power);
                        if (detail > 0f)
                            Stem(previous + up * 0.012f, point + up * 0.012f, taper * 0.009f, taper * 0.006f,
                                moltenGold, power * 1.54f, 0.13f);
                        previous = point;
                    }
                }
                // Plates and the inner glow wait until t passes 0.018 and vanish once linger
                // reaches 0.91.
                if (t > 0.018f && linger < 0.91f)
                {
                    Glow(floor + up * (0.18f * spread), 0.37f * scale, kiln, 0.19f * power);
                    for (int segment = 0; segment < 6; segment++)
                        Mantle(floor, segment, scale, spread, lift, linger, power);
                }
                float smoke = Window(0.38f, 0.77f, t) * (1f - Window(0f, 0.59f, linger));
                if (smoke > 0.02f)
                    for (int column = 0; column < (detail > 0f ? 7 : 4); column++)
                    {
                        // The angle step stays a seventh of a turn, so the reduced set of four
                        // columns covers only part of the circle.
                        float angle = column * Tau / 7f + 0.19f;
                        Vector3 outward = Around(angle);
                        Vector3 sideways = Around(angle + 1.57f);
                        Vector3 root = floor + outward * (0.188f * scale);
                        Vector3 crest = root + up * (0.36f + 0.21f * Noise(column + 12) + 0.23f * lift) + outward * (0.21f * lift);
                        Vector3 bend = root + up * 0.214f + sideways * (0.13f * Mathf.Sin((t + linger) * 6f + column * 3));
                        Plume(root, bend, crest, 0.048f * scale, coalVein, smoke);
                        if (detail > 0f)
                            Plume(root, bend, Vector3.Lerp(bend, crest, 0.64f), 0.014f * scale, moltenGold, smoke * 0.91f);
                    }
                float debris = Window(0.6f, 1f, t) * 0.43f + 0.57f * linger;
                if (debris > 0f && fade > 0.008f)
                    for (int i = 0; i < (detail > 0.4f ? 15 : 7); i++)
                    {
                        float angle = i * 2.4f + 0.15f;
                        Vector3 outward = Around(angle);
                        float distance = (0.27f + debris * (0.34f + Noise(i + 5) * 0.2f)) * scale;
                        Vector3 point = floor + outward * distance +
                            up * (0.045f + (0.33f + 0.58f * Noise(i + 71)) * 4f * debris * (1f - debris));
                        if (i % 3 == 0)
                        {
                            Vector3 spin = outward * Mathf.Cos(8f * debris + i) + up * Mathf.Sin(8f * debris + i);
                            Crag(point, spin * 0.095f, 0.052f, -outward, angle, fade, true);
                        }
                        else
                        {
                            Vector3 fall = outward * 0.038f + up * ((1f - 2f * debris) * 0.133f);
                            Shard(point, fall, 0.013f, moltenGold, fade * 1.53f);
                        }
                    }
                Show(floor + up * 0.21f, power * (0.52f + spread + 2.4f * smoke));
            }

            /// <summary>
            /// charge is rise times a ramp from 0.3 to 0.69 seconds, and nothing but the upload
            /// runs until it passes 0.01. Up to four bolts fork from an eye just below sky,
            /// alternating left and right along world east. Each bolt is two Lichtenberg segments
            /// through a wobbling knee. The seed changes nine times per second, so the bolts
            /// re-form in steps instead of crawling. Above rise 0.72 a bolt also joins hand to eye.
            /// </summary>
            internal void StormCrown(Vector3 hand, Vector3 sky, float seconds, float rise, float current)
            {
                Clear();
                float charge = rise * Window(0.3f, 0.69f, seconds);
                Vector3 eye = sky - up * 0.21f;
                if (charge > 0.01f)
                {
                    for (int bolt = 0; bolt < (detail > 0f ? 4 : 2); bolt++)
                    {
                        float angle = Tau * bolt / 4f + seconds * 1.82f;
                        Vector3 ring = Around(angle);
                        Vector3 end = eye + ring * (0.27f + 0.21f * Mathf.Sin(3f * seconds + bolt)) +
                            east * ((bolt % 2 == 0 ? 1 : -1) * (1.43f + 0.63f * Mathf.Sin(bolt + seconds * 3f))) +
                            up * (0.12f * Mathf.Cos(angle * 2f));
                        Vector3 knee = Vector3.Lerp(eye, end, 0.54f) + up * (0.24f * Mathf.Sin(5f * seconds + bolt));
                        float energy = charge * (0.32f + 0.47f * current + 0.09f * Mathf.Sin(8f * seconds + bolt));
                        int seed = bolt * 137 + 17 * (int)(seconds * 9f);
                        Lichtenberg(eye, knee, 0.13f, 0.016f, energy, seed, deepViolet, plasma);
                        Lichtenberg(knee, end, -0.09f, 0.012f, energy, seed + 32, coronaBlue, arctic);
                        if (detail >= 0.48f) Glow(knee, 0.46f, coronaBlue, energy * 0.23f);
                    }
                    if (rise > 0.72f)
                    {
                        Lichtenberg(hand, eye, 0.13f, 0.024f, charge * (0.24f + 0.5f * current),
                            71 + (int)(seconds * 11f), coronaBlue, arctic);
                        Glow(hand, 0.19f, plasma, 0.46f * charge);
                    }
                }
                Show(eye, charge * (1.48f + 0.8f * current));
            }

            /// <summary>
            /// Jagged strike from a to b that fades after t = 0.4. The seed changes every fifth of
            /// t and also depends on b's x and z, so different targets get different shapes. A ring
            /// of ground sparks, plus swept crescents from detail 0.48, surround the landing point.
            /// </summary>
            internal void Discharge(Vector3 a, Vector3 b, float t)
            {
                Clear();
                float energy = (1f - Window(0.4f, 0.91f, t)) * (1f - 0.41f * t);
                int seed = 31 * (int)(t * 5f) + Mathf.RoundToInt((b.x + 7f) * 63f + (b.z + 3f) * 109f);
                Vector3 ray = b - a;
                Vector3 side = Vector3.Cross(up, ray).normalized;
                // Side and vertical jitter scale with sin(πu), so the bolt leaves a and arrives at
                // b undisturbed. Being a local function, it reads side after the fallback below
                // has run.
                Vector3 Bend(int step, int count)
                {
                    float u = (float)step / count;
                    return a + ray * u +
                        side * (Mathf.Sin(Mathf.PI * u) * 0.63f * (Noise(seed + step) - 0.5f)) +
                        up * (Mathf.Sin(Mathf.PI * u) * 0.47f * (Noise(seed * 2 + step) - 0.5f));
                }
                if (side.sqrMagnitude < 0.1f) side = east;
                int segments = detail > 0f ? 5 : 3;
                Vector3 previous = a;
                for (int i = 1; i <= segments; i++)
                {
                    // The last segment ends exactly at b, whatever the jitter.
                    Vector3 point = i == segments ? b : Bend(i, segments);
                    Lichtenberg(previous, point, 0f, 0.034f, energy * 0.97f, seed + i, plasma, arctic);
                    if (i != segments && detail > 0f && i % 2 == 0)
                    {
                        Vector3 branch = point + ray * 0.21f + side * (i == 2 ? -0.4f : 0.31f);
                        // Branch tips are kept at least 0.04 above the target height so they do
                        // not dive below the ground.
                        branch.y = Mathf.Max(branch.y, b.y + 0.04f);
                        Lichtenberg(point, branch, 0.069f, 0.012f, energy * 0.81f, seed + i * 31, deepViolet, plasma);
                    }
                    previous = point;
                }
                Vector3 ground = b + up * 0.037f;
                float fade = 1f - t;
                for (int i = 0; i < (detail > 0f ? 6 : 3); i++)
                {
                    float angle = i * 2.4f;
                    Vector3 ring = Around(angle);
                    Vector3 reach = ground + ring * (0.22f + 0.23f * Window(0f, 0.58f, t));
                    Vector3 spark = reach + up * (0.085f + Mathf.Sin(t * Mathf.PI) * (0.24f + Noise(i + 11) * 0.19f));
                    Stem(ground, reach, 0.021f, 0.009f, coronaBlue, 1.21f * fade);
                    Shard(spark, up * 0.17f, 0.019f, arctic, 1.16f * fade);
                    if (detail >= 0.48f)
                        Crescent(ground, east, Vector3.forward, angle + t, 0.83f, 0.13f + t * 0.39f, 0.037f,
                            plasma, 1.7f * fade, 6);
                }
                Glow(b + up * 0.1f, 0.41f, coronaBlue, 0.73f * fade);
                Glow(b + up * 0.14f, 0.16f, arctic, 1.12f * energy);
                Show(ground, 5.38f * fade);
            }

            /// <summary>
            /// Water (rain) or lava arc from a to b: height 1.52 or 0.52. head reaches b at t ≈
            /// 0.59 (1.7t capped at 1). tail chases it with a gap of 0.8 or 0.65 that closes
            /// between t = 0.57 and 0.86. body fades in by 0.14 and out between 0.58 and 0.92, and
            /// a splash or lava burst at b peaks around 0.66.
            /// </summary>
            internal void Cascade(Vector3 a, Vector3 b, float t, bool rain)
            {
                Clear();
                float height = rain ? 1.52f : 0.52f;
                Vector3 side = Vector3.Cross(up, b - a).normalized;
                Vector3 Course(float u) => Vector3.Lerp(a, b, u) + up * (height * Mathf.Sin(Mathf.PI * u));
                // Out is the direction of Course's derivative, so strands wrap around the real
                // tangent of the arc.
                Vector3 Out(float u) => (b - a + up * (height * Mathf.PI * Mathf.Cos(Mathf.PI * u))).normalized;
                Vector3 Across(float u, float angle) =>
                    side * Mathf.Cos(angle) + Vector3.Cross(Out(u), side) * Mathf.Sin(angle);
                // Reassigning side after the local functions is safe, because they capture the
                // variable and read its current value.
                if (side.sqrMagnitude < 0.5f) side = east;
                float head = Mathf.Min(1f, 1.7f * t);
                float body = Window(0f, 0.14f, t) * (1f - Window(0.58f, 0.92f, t));
                // Example: rain at t = 0.3 gives head 0.51 and tail max(0, 0.51 − 0.8) = 0, so the
                // stream still reaches back to a.
                float tail = Mathf.Max(0f, head - (rain ? 0.8f : 0.65f) * (1f - Window(0.57f, 0.86f, t)));
                Vector3 front = Course(head);
                int steps = detail >= 0.48f ? 23 : 13;
                int strands = detail > 0f ? rain ? 4 : 5 : 2;
                if (body > 0.005f)
                {
                    for (int strand = 0; strand < strands; strand++)
                    {
                        float phase = strand * Tau / strands + t * (rain ? -6 : 9);
                        Vector3 previous = Course(tail);
                        Vector3 previousWidth = Vector3.zero;
                        float previousPower = 0f;
                        for (int i = 1; i <= steps; i++)
                        {
                            float s = (float)i / steps;
                            float u = Mathf.Lerp(tail, head, s);
                            float turn = phase + u * (rain ? 7.4f : 10.8f) + 0.38f * Mathf.Sin(strand + s * 6f + t * 7f);
                            Vector3 radial = Across(u, turn);
                            Vector3 normal = Across(u, turn + Mathf.PI / 2f);
                            float swell = Mathf.Sin(Mathf.PI * s);
                            float radius = rain ? 0.132f * (0.9f + Mathf.Sin(Mathf.PI * s) * 0.23f) : 0.065f + 0.19f * s;
                            Vector3 point = Course(u) + radial * (radius * (0.45f + 0.55f * swell)) +
                                normal * (0.04f * Mathf.Sin(11f * s + t * 22f + 3 * strand));
                            Vector3 width = normal * (rain ? 0.069f : 0.095f) * Mathf.Sqrt(Mathf.Max(0.01f, swell));
                            Color color = rain ? strand % 2 == 0 ? lagoon : deepWater : strand % 2 == 0 ? coalVein : kiln;
                            // power ramps over the first 22% of each strand from the tail end, so
                            // strands fade in behind instead of starting at full brightness.
                            float power = body * Mathf.Min(1f, s * 4.5f);
                            Strip(previous, point, previousWidth, width, color, previousPower * 1.64f, power * 1.64f, 0.67f);
                            if (strand % 2 == 0)
                                Strip(previous + previousWidth, point + width, previousWidth * 0.21f, width * 0.21f,
                                    rain ? celadon : moltenGold, previousPower * 1.24f, power * 1.24f, 0.31f);
                            previous = point;
                            previousWidth = width;
                            previousPower = power;
                        }
                    }
                    if (rain)
                    {
                        Glow(front, 0.207f, celadon, 0.43f * body);
                        for (int i = 0; i < (detail > 0f ? 9 : 4); i++)
                        {
                            float angle = i * 2.4f + t * 10f;
                            Vector3 point = front + Across(head, angle) * (0.13f * Noise(i + 85));
                            Shard(point, Out(head) * 0.17f, 0.045f, i % 2 == 0 ? snowcap : lagoon, 1.25f * body);
                        }
                    }
                    else
                    {
                        Vector3 forward = Out(head);
                        Glow(front, 0.41f, kiln, 0.43f * body);
                        Crag(front - forward * 0.279f, forward * 0.54f, 0.243f, -forward, t * 10f, body, true);
                        for (int i = 0; i < (detail > 0f ? 9 : 4); i++)
                        {
                            Vector3 radial = Across(head, i * 2.4f + 8f * t);
                            Vector3 start = front + radial * 0.16f + forward * 0.084f;
                            Vector3 end = front + radial * (0.18f + 0.13f * Noise(17 + i)) - forward * (0.31f + Noise(23 + i) * 0.5f);
                            Plume(start, front + radial * 0.3f, end, 0.034f, i % 2 == 0 ? kiln : moltenGold, body * 0.84f);
                        }
                    }
                }
                float splash = Window(0.51f, 0.66f, t) * (1f - Window(0.71f, 1f, t));
                Vector3 basin = b - up * 0.365f;
                if (rain && detail > 0f)
                    for (int i = 0; i < (detail >= 0.48f ? 38 : 17); i++)
                    {
                        // Droplets rise from below the target and wrap around, each offset by its
                        // own Noise phase.
                        float rise = Mathf.Repeat(1f - t * 2.74f + Noise(i), 1f);
                        Vector3 point = basin + Around(i * 2.4f) * (0.52f * Mathf.Sqrt(Noise(i + 9))) + up * (0.06f + 1.83f * rise);
                        Shard(point, up * 0.19f, 0.011f, snowcap, 1.16f * Mathf.Sin(Mathf.PI * t) * Mathf.Sin(Mathf.PI * rise));
                    }
                if (splash > 0.005f)
                {
                    float spread = Window(0.51f, 0.91f, t);
                    // Six burst elements below 0.4 detail and eleven above, spaced evenly around
                    // the basin.
                    for (int count = detail > 0.4f ? 11 : 6, i = 0; i < count; i++)
                    {
                        Vector3 ring = Around(i * Tau / count + 0.21f);
                        Vector3 root = basin + ring * 0.145f;
                        Vector3 crest = root + up * ((rain ? 0.65f : 0.39f) + 0.42f * Noise(i * 4)) + ring * 0.16f;
                        Vector3 landing = root + ring * (0.13f + 0.33f * spread) + up * (0.05f + 0.34f * (1f - spread));
                        if (rain)
                        {
                            Plume(root, crest, landing, 0.035f, lagoon, splash);
                            Shard(landing, ring * 0.05f - up * 0.086f, 0.023f, snowcap, 1.7f * splash);
                        }
                        else
                        {
                            Vector3 span = up * (0.14f + 0.19f * Noise(i + 2)) + ring * 0.16f;
                            Crag(root + ring * 0.09f, span, 0.089f, -ring, i, splash, true);
                            Shard(Vector3.Lerp(crest, landing, spread), span * 0.32f, 0.016f, moltenGold, splash * 1.67f);
                        }
                    }
                    Glow(basin + up * 0.16f, 0.42f, rain ? lagoon : kiln, splash * 0.48f);
                }
                Show(front, body * 3.12f + 2.53f * splash);
            }

            /// <summary>
            /// Ends the trail only if this cast is the edge of that blade, so a stale reference to
            /// a reused cast cannot stop someone else's effect.
            /// </summary>
            internal void DropEdge(Transform blade)
            {
                if (node && ownerBlade == blade && kind == "Edge") Stop();
            }

            /// <summary>
            /// Starts an edge trail. The history is reset, the lifetime set by weight, the local
            /// tip chosen from the mesh bounds, the light switched off, and one sample recorded so
            /// the trail has an anchor.
            /// </summary>
            internal void Wake(Transform blade, Bounds bounds, bool heavy)
            {
                ownerBlade = blade;
                if (history == null) history = new Sample[16];
                cursor = samples = 0;
                lifetime = heavy ? 0.117f : 0.086f;
                Vector3 extents = bounds.extents;
                Vector3 center = bounds.center;
                // The tip is the end of the bounds' longest axis on the side where the bounds
                // centre lies, with y preferred on a tie and then z. Mathf.Sign returns 1 for 0,
                // so a mesh centred on its pivot uses the positive end.
                edgeTip = center + (extents.y >= extents.z && extents.y >= extents.x
                    ? up * (extents.y * Mathf.Sign(center.y))
                    : extents.z >= extents.x
                        ? Vector3.forward * (extents.z * Mathf.Sign(center.z))
                        : east * (extents.x * Mathf.Sign(center.x)));
                if (light) light.enabled = false;
                Trace(blade, true);
            }

            /// <summary>
            /// Records the blade tip when record is set, then rebuilds the trail from newest to
            /// oldest sample. It returns false for a cast that is not this blade's active edge.
            /// When not recording and the newest sample has expired, it stops the cast and returns
            /// false, so callers can drop their reference.
            /// </summary>
            internal bool Trace(Transform blade, bool record)
            {
                if (!Active || kind != "Edge" || ownerBlade != blade) return false;
                float now = Time.time;
                // back 0 is the newest sample; adding the buffer length before the modulo keeps
                // the index non-negative.
                Sample At(int back) => history[(cursor + history.Length - 1 - back) % history.Length];
                // 1 for a sample taken now, falling linearly to 0 at lifetime seconds old.
                float Power(float time) => Mathf.Clamp01(1f - (now - time) / lifetime);
                if (record && blade)
                {
                    Vector3 tip = blade.TransformPoint(edgeTip);
                    history[cursor] = new Sample
                    {
                        time = now,
                        tip = tip,
                        basePoint = Vector3.Lerp(blade.position, tip, 0.34f),
                    };
                    cursor = (cursor + 1) % history.Length;
                    samples = Mathf.Min(samples + 1, history.Length);
                }
                Clear();
                Sample newer = At(0);
                // Starts at 1 because each step pairs a sample with the newer one before it. A
                // single sample therefore draws nothing.
                for (int i = 1; i < samples; i++)
                {
                    Sample older = At(i);
                    float newPower = Power(newer.time);
                    float oldPower = Power(older.time);
                    // Samples only get older along the loop, so once the newer one has expired
                    // every later pair would too.
                    if (newPower <= 0f) break;
                    Vector3 travel = newer.tip - older.tip;
                    // Example: the tip moved 0.05 between samples 1/60 second apart, giving 0.05 /
                    // (1/60 × 5) = 0.6. Pairs at 0.04 or below count as standing still and are
                    // skipped.
                    float speed = Mathf.Clamp01(travel.magnitude / Mathf.Max(0.001f, (newer.time - older.time) * 5f));
                    if (speed > 0.04f)
                    {
                        // Each half-width is 40% of the tip-to-base span scaled by power, and the
                        // strip is centred one half-width inside the tip. It therefore covers the
                        // last 80% × power of that span and ends exactly at the tip.
                        Vector3 newHalf = (newer.tip - newer.basePoint) * 0.4f * newPower;
                        Vector3 oldHalf = (older.tip - older.basePoint) * 0.4f * oldPower;
                        Strip(newer.tip - newHalf, older.tip - oldHalf, newHalf, oldHalf, hue,
                            1.25f * newPower * speed, 0.78f * oldPower * speed, 0.19f);
                        Stem(newer.tip, older.tip, 0.011f * newPower, 0.007f * oldPower, hot,
                            1.75f * newPower * speed, 0.57f);
                    }
                    newer = older;
                }
                if (!record && Power(At(0).time) <= 0f)
                {
                    Stop();
                    return false;
                }
                Show(At(0).tip, 0f);
                return true;
            }

            /// <summary>
            /// Starts an impact right away: records the blow and surface, marks the cast landed and
            /// draws Rebound at t = 0. Tick then runs it for 0.245 seconds.
            /// </summary>
            internal void Clash(Force movement, Surface material)
            {
                force = movement;
                struck = material;
                landed = true;
                age = 0f;
                Impact(0f);
            }

            /// <summary>
            /// spread = 1 − (1 − t)² eases out, and ebb = (1 − t)² fades fast. Cut and Cleave get
            /// one slash in a plane leaning from the blow axis toward up. Fist, Bash and Wood get
            /// two opposite arcs in the across-up plane. All but Touch get a flash, and bronze or
            /// cleave adds glint spikes. Chips fly to alternating sides and sink with t²; grain
            /// surfaces drop harder and tumble as shards, and other surfaces streak.
            /// </summary>
            private void Rebound(float t)
            {
                float fade = 1f - t;
                float spread = 1f - fade * fade;
                float ebb = fade * fade;
                bool touch = force == Force.Touch;
                bool bronze = struck == Surface.Bronze;
                bool grain = struck == Surface.Rock || struck == Surface.Wood;
                // across is horizontal and perpendicular to the blow. A vertical blow leaves it
                // near zero, so it falls back to world east.
                Vector3 across = Vector3.Cross(up, axis).normalized;
                if (across.sqrMagnitude < 0.1f) across = east;
                if (!touch)
                {
                    bool edged = force == Force.Cut || force == Force.Cleave;
                    bool blunt = force == Force.Bash || force == Force.Wood;
                    if (edged || blunt || force == Force.Fist)
                    {
                        bool cleave = force == Force.Cleave;
                        Color color = cleave ? amber : edged ? new Color(0.58f, 0.88f, 1.25f) : ivoryLight;
                        Vector3 lean = Vector3.Lerp(across, up, cleave ? 0.83f : 0.28f).normalized;
                        int steps = detail > 0.45f ? 16 : 9;
                        // Edged blows run one sweep and blunt ones two, the second starting half a
                        // turn round.
                        for (int count = edged ? 1 : 2, sweep = 0; sweep < count; sweep++)
                        {
                            Vector3 previous = to;
                            Vector3 previousEdge = to;
                            Vector3 previousHalf = default;
                            float previousPower = 0f;
                            for (int i = 0; i <= steps; i++)
                            {
                                float u = (float)i / steps;
                                float angle = edged
                                    ? Mathf.Lerp(-1.24f, 1.28f, u) + 0.61f * spread
                                    : sweep * Mathf.PI - 0.99f + u * 2.11f + 0.27f * spread;
                                float radius = edged ? 0.42f + 0.18f * spread
                                    : force == Force.Fist ? 0.08f + 0.22f * spread : 0.13f + 0.32f * spread;
                                Vector3 radial = edged
                                    ? axis * Mathf.Cos(angle) - lean * Mathf.Sin(angle)
                                    : across * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                                Vector3 center = to - (edged ? axis * 0.38f : axis * (0.028f + 0.14f * spread));
                                // Width follows sin(πu), so each arc tapers to points at both ends
                                // and thins as ebb fades.
                                float width = (cleave ? 0.058f : edged ? 0.04f : 0.023f) * Mathf.Sin(Mathf.PI * u) * ebb;
                                Vector3 point = center + radial * radius;
                                Vector3 half = radial * width;
                                Vector3 edge = point + half;
                                float power = ebb * (0.48f + Mathf.Sin(Mathf.PI * u));
                                if (i != 0)
                                {
                                    Strip(previous, point, previousHalf, half, color, previousPower, power, 0.26f);
                                    if (detail > 0f)
                                        Stem(previousEdge, edge, width * 0.28f, width * 0.18f, hot, power * 1.6f, 0.59f);
                                }
                                previous = point;
                                previousHalf = half;
                                previousEdge = edge;
                                previousPower = power;
                            }
                        }
                    }
                    Color flash = force == Force.Bolt ? ivoryLight : hot;
                    Glow(to, 0.11f + 0.09f * spread, flash, 0.85f * ebb);
                    if (bronze || force == Force.Cleave)
                    {
                        Vector3 glint = (across + 0.24f * up).normalized;
                        Shard(to, glint * (0.73f * ebb), 0.029f * ebb, flash, 2.35f * ebb);
                        Shard(to, (up - 0.24f * across) * (0.38f * ebb), 0.016f * ebb, flash, 1.93f * ebb);
                    }
                }
                // Example: detail 0.7 on bronze gives 15 chips, and 0.7 on rock gives 10. Touch
                // gets 4 at any positive detail, and zero detail gives 3 for everything.
                int chips = detail <= 0f ? 3 : touch ? 4 : detail > 0.6f ? bronze ? 15 : 10 : 6;
                for (int i = 0; i < chips; i++)
                {
                    float scatter = Noise(i + 19);
                    float height = Noise(i + 40);
                    Vector3 direction = across * ((i & 1) == 0 ? -1 : 1) * (0.19f + 0.44f * scatter) +
                        up * (height * 0.72f - 0.14f) - axis * (0.056f + 0.24f * Noise(i + 73));
                    if (touch) direction *= 0.63f;
                    float drop = (grain ? 0.56f : 0.32f) * t * t;
                    Vector3 point = to + direction * (0.19f + spread) - up * drop;
                    float size = fade * (grain ? 0.023f : bronze ? 0.014f : 0.015f);
                    if (grain)
                    {
                        float spin = i * 1.47f + t * (6f + 9f * scatter);
                        Shard(point, (across * Mathf.Sin(spin) + up * Mathf.Cos(spin)) *
                            (struck == Surface.Wood ? 0.108f : 0.073f) * fade,
                            size * (0.56f + scatter), hue, 0.47f + 0.38f * fade);
                    }
                    else
                    {
                        Vector3 tail = point - (direction * (0.36f * fade) - up * (0.17f * t * fade));
                        Stem(tail, point, 0f, size, hue, (bronze ? 2.71f : 1.41f) * fade, 0.53f);
                        if (bronze && detail > 0.4f)
                            Shard(point, direction * 0.064f * fade, size * 1.12f, hot, 2.65f * fade);
                    }
                }
                Show(to, touch ? 0f : (bronze ? 1.18f : 0.64f) * ebb);
            }

            /// <summary>
            /// Re-aims from origin each call, so the axis follows a moving hand toward to.
            /// Elemental spirit casts hand over to GatherSpirit. Otherwise a core grows with a
            /// smoothed t while six shards close in from 0.26 to 0.05 around it, brightest
            /// mid-charge.
            /// </summary>
            internal void Charge(Vector3 origin, float t)
            {
                Aim(origin);
                Clear();
                if (SpiritStrike)
                {
                    GatherSpirit(origin, t);
                    return;
                }
                float power = Mathf.SmoothStep(0f, 1f, t);
                Core(origin, 0.028f + 0.091f * power, power);
                if (detail > 0f)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        float azimuth = i * 2.4f + 4f * t;
                        Vector3 p = origin + Radial(azimuth) * (0.05f + 0.21f * (1f - power)) +
                            axis * (0.09f * Mathf.Sin(azimuth * 2f));
                        Shard(p, Radial(azimuth) * 0.056f, 0.011f, hue,
                            1.6f * Mathf.Sin(Mathf.PI * t));
                    }
                }
                Show(origin, power * 1.35f);
            }

            /// <summary>
            /// Caster-specific charge. Any caster outside the three named ones, or zero detail,
            /// falls back to the plain Charge. focus creeps up to 0.06 ahead of origin along the
            /// axis. release ramps over the last third of t and adds a hot flash at the end.
            /// </summary>
            internal void Gather(Vector3 origin, Vector3 offhand, float t)
            {
                if (!companyCaster || detail <= 0f)
                {
                    Charge(origin, t);
                    return;
                }
                Aim(origin);
                Clear();
                float grow = Window(0f, 0.8f, t);
                float release = Window(0.67f, 1f, t);
                Vector3 focus = origin + axis * (0.027f + 0.033f * grow);
                if (archmage)
                {
                    Vector3 tilt = (top + 0.24f * axis * Mathf.Sin(Mathf.PI * t)).normalized;
                    Sidereal(focus, right, tilt, 0.044f + 0.182f * grow, -1.6f + t * 1.68f, grow, true);
                    Crescent(focus, axis, tilt, 4f * t, 4.712389f, 0.071f + 0.09f * grow, 0.01f, lapis, grow * 1.48f);
                    Glow(focus, 0.19f, lapis, grow * 0.73f);
                    Glow(focus, 0.078f, ivoryLight, grow * 1.4f);
                }
                else if (flameBearer)
                {
                    float carry = Window(0.12f, 0.79f, t);
                    // The flame is carried from the off hand to the focus between t = 0.12 and
                    // 0.79 on a small arch.
                    Vector3 flame = Vector3.Lerp(offhand, focus, carry) + up * (Mathf.Sin(Mathf.PI * carry) * 0.13f);
                    Glow(offhand, 0.178f, coalRed, Mathf.Sin(Mathf.PI * t) * 0.74f);
                    Glow(flame, 0.156f, amber, grow * (1f - 0.6f * release));
                    Kindle(flame, up * (0.274f + 0.082f * grow) - axis * 0.054f, t, grow, 0.121f, 6);
                    Glow(focus, 0.114f, hue, grow * 1.45f);
                    for (int i = 0; i < 10; i++)
                    {
                        float rise = Mathf.Repeat(t * 1.42f + Noise(i), 1f);
                        Vector3 point = Vector3.Lerp(offhand, focus, carry) +
                            Around(i * 2.4f + rise) * (0.086f + 0.046f * rise) + up * (0.026f + 0.26f * rise);
                        Shard(point, up * 0.048f, 0.009f, amber, 1.7f * grow * Mathf.Sin(Mathf.PI * rise));
                    }
                }
                else
                {
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 radial = Radial(i * Mathf.PI / 3f + 0.81f * t);
                        // Each prism grows in its own window, starting 0.047 later than the one
                        // before, so the ring forms in sequence and then pulls inward as release
                        // rises.
                        float grown = Window(0.04f + 0.047f * i, 0.54f + 0.043f * i, t);
                        Vector3 foot = focus + radial * (0.12f + 0.084f * grown - 0.184f * release) - axis * 0.061f;
                        Prism(foot, (axis * 0.226f + radial * 0.082f * (1f - release)) * grown, 0.024f * grown,
                            axis + up, grown * 1.35f);
                    }
                    Crescent(focus, right, top, -2.18f * t, 5.82f, 0.178f * (1f - 0.77f * release), 0.007f, glacier, grow, 24);
                    Glow(focus, 0.135f, hue, grow * 0.7f);
                }
                Glow(focus, 0.076f + 0.035f * release, hot, 1.88f * release);
                Show(focus, 1.47f * grow);
            }

            /// <summary>
            /// Flight path with a parabolic lift of 4u(1 − u) × lift, which peaks at mid-flight.
            /// Example: the default 0.18 puts the midpoint 0.18 above the straight line. Storm and
            /// freeze stay nearly flat, and healing casts arc highest.
            /// </summary>
            private Vector3 Path(float u)
            {
                float lift = kind is "StormFork" or "Freeze" ? 0.04f : healing ? 0.3f : 0.18f;
                return Vector3.Lerp(from, to, u) + Vector3.up * (4f * u * (1f - u) * lift);
            }

            /// <summary>
            /// Jagged bolt of 14 segments. Each point is pushed 0.13 × sin(πu) in a seeded
            /// direction across the cast axis, so the ends stay fixed. A wide hue stem and a thin
            /// hot core overlap, with side sparks every fourth segment when detail is above zero.
            /// Callers pass time-stepped seeds so the shape jumps instead of crawling.
            /// </summary>
            private void Arc(Vector3 a, Vector3 b, float width, float power, int seed)
            {
                Vector3 previous = a;
                for (int segment = 1; segment <= 14; segment++)
                {
                    float u = segment / 14f;
                    Vector3 p = Vector3.Lerp(a, b, u) + Radial(Noise(seed + segment) * Tau) *
                        (0.13f * Mathf.Sin(Mathf.PI * u));
                    Stem(previous, p, width, width * 0.9f, hue, power * 0.52f, 0f);
                    Stem(previous, p, width * 0.32f, width * 0.3f, hot, power * 2f, 0f);
                    if (detail > 0f && segment % 4 == 0)
                        Stem(p, p + Radial(segment + seed) * 0.21f + axis * 0.11f, width * 0.46f, 0f,
                            hue, power, 0.38f);
                    previous = p;
                }
            }

            /// <summary>
            /// Two tilted 24-segment rings round center, or one when broken. Broken rings skip
            /// every fourth segment, and every sixth point carries an outward hot shard.
            /// </summary>
            private void Orbit(Vector3 center, float radius, float phase, float power, bool broken)
            {
                for (int ring = 0; ring < (broken ? 1 : 2); ring++)
                {
                    Vector3 rotation = Radial(phase + ring * 1.7f);
                    Vector3 tilt = (axis * 0.74f + Radial(phase + ring * 1.7f + Mathf.PI / 2f) * 0.67f).normalized;
                    Vector3 previous = center + rotation * radius;
                    for (int i = 1; i <= 24; i++)
                    {
                        float a = i * Tau / 24f;
                        Vector3 p = center + radius * (rotation * Mathf.Cos(a) + tilt * Mathf.Sin(a));
                        if (!broken || i % 4 != 0)
                            Stem(previous, p, 0.009f, 0.009f, hue, power, 0.38f);
                        if (i % 6 == 0) Shard(p, (p - center).normalized * 0.072f, 0.017f, hot, power);
                        previous = p;
                    }
                }
            }

            /// <summary>
            /// Tongues are drawn from the farthest back (i = tongues) to the nearest, each placed
            /// along the flight path at t − 0.36u and skipped while that is still 0. At t = 0 no
            /// tongue is drawn, only the ember glow at p.
            /// </summary>
            private void Flame(Vector3 p, float t)
            {
                Color ember = new Color(1f, 0.36f, 0.018f);
                int tongues = detail > 0f ? 9 : 4;
                for (int i = tongues; i >= 1; i--)
                {
                    float u = (float)i / tongues;
                    float along = Mathf.Clamp01(t - 0.36f * u);
                    if (along == 0f) continue;
                    Vector3 center = Path(along) + up * (0.14f * u * u) + Radial(i * 2.4f + t * 6f) * (0.038f * u);
                    float radius = 0.119f * (1f - 0.78f * u);
                    Glow(center, radius * 1.95f, hue, 1.04f - u * 0.69f);
                    Vector3 tip = center - axis * (0.09f + 0.14f * Noise(i)) + up * (0.05f + 0.11f * u);
                    Stem(center, tip, radius * 0.61f, 0f, Color.Lerp(ember, hue, u), 1.45f);
                    if (detail > 0f) Shard(tip + up * 0.055f, up * 0.046f, 0.01f, ember, 1.7f);
                }
                Glow(p, 0.19f, ember, 1.4f);
            }

            /// <summary>
            /// Signature flight for the three named casters. It draws a caster-specific head, then
            /// shared trailing strands and motes, and returns true. For other casters, or at zero
            /// detail, it returns false so Fly goes on to the next option.
            /// </summary>
            private bool InFlight(float t)
            {
                if (!companyCaster || detail <= 0f) return false;
                Vector3 p = Path(t);
                if (winter)
                {
                    // A Frostweaver's spell is one large prism ahead and a
                    // rotating guard of small prisms.
                    Prism(p - axis * 0.38f, axis * 0.71f, 0.094f, Vector3.up, 1.38f);
                    for (int shard = 0; shard < 5; shard++)
                    {
                        float azimuth = shard * Tau / 5f + 2.7f * t;
                        Vector3 radial = Radial(azimuth);
                        // The guard prisms orbit closer and move forward as t grows, converging on
                        // the main prism.
                        Vector3 origin = p + radial * (0.12f - 0.055f * t) - axis * (0.29f - 0.09f * t);
                        Prism(origin, axis * 0.218f - radial * 0.034f, 0.026f, radial, 1.21f);
                        Stem(origin, p - axis * 0.49f + radial * 0.121f, 0.008f, 0f, glacier, 0.95f);
                    }
                    Glow(p, 0.15f, glacier, 0.67f);
                }
                else if (flameBearer)
                {
                    Kindle(p, -axis * 0.82f + Vector3.up * 0.226f, t, 1.16f, 0.182f, detail > 0.46f ? 9 : 5);
                    Glow(p, 0.38f, hue, 0.46f);
                    Glow(p, 0.148f, amber, 2.34f);
                    Glow(p + axis * 0.061f, 0.073f, ivoryLight, 1.43f);
                }
                else
                {
                    Vector3 sigilAxis = (right + axis * 0.62f).normalized;
                    Sidereal(p, sigilAxis, top, 0.155f, -3.5f * t, 1.38f, false);
                    Crescent(p, axis, top, t * 5f, 5.2f, 0.19f, 0.01f, lapis, 1.65f);
                    Glow(p, 0.27f, lapis, 0.79f);
                    Glow(p, 0.096f, ivoryLight, 2.05f);
                    Shard(p, axis * 0.41f, 0.049f, lapis, 1.7f);
                    Shard(p, up * 0.32f, 0.022f, ivoryLight, 1.9f);
                }
                for (int strand = 0, count = detail > 0.5f ? 3 : 2; strand < count; strand++)
                {
                    Vector3 previous = p;
                    Vector3 prevTwist = Vector3.zero;
                    Color threadColor = archmage ? (strand == 1 ? lapis : amber) :
                        winter ? (strand == 1 ? glacier : frostBlue) :
                        strand == 1 ? amber : coalRed;
                    for (int i = 1; i <= 18; i++)
                    {
                        float u = i / 18f;
                        float trail = Mathf.Clamp01(t - u * 0.73f);
                        float turn = strand * Tau / count + u * (winter ? 1.6f : 6.4f) + 3.9f * t;
                        // The coil radius fades in over the first 10% of each strand's trail
                        // position, so strands leave the launch point tight instead of starting
                        // wide.
                        float coil = (winter ? 0.056f : archmage ? 0.105f : 0.144f) *
                            Mathf.Sin(u * Mathf.PI) * Window(0f, 0.1f, trail);
                        Vector3 radial = Radial(turn);
                        Vector3 center = Path(trail) + radial * coil +
                            (flameBearer ? Vector3.up * 0.138f * Mathf.Sin(u * Mathf.PI) : Vector3.zero);
                        Vector3 twist = (radial + 0.31f * top) *
                            (flameBearer ? 0.051f : 0.022f) * (1f - u);
                        Strip(previous, center, prevTwist, twist, threadColor,
                            1.71f * (1f - u), 1.7f * (1f - u));
                        if (!winter && strand == 0)
                            Stem(previous, center, 0.012f * (1f - u), 0.011f * (1f - u),
                                ivoryLight, 1.83f * (1f - u));
                        previous = center;
                        prevTwist = twist;
                    }
                }
                for (int mote = 0; mote < (detail > 0.44f ? 16 : 6); mote++)
                {
                    float y = Mathf.Repeat(t * 0.7f + Noise(4 * mote), 1f);
                    Vector3 p2 = Path(Mathf.Clamp01(t - 0.73f * y)) + Radial(mote * 2.22f + t) * (0.071f + 0.178f * y);
                    Vector3 drift = flameBearer ? Vector3.up : axis;
                    Shard(p2, drift * (0.029f + 0.09f * y), 0.015f * (1f - y),
                        mote % 3 == 0 ? hot : hue, 1.82f);
                }
                Show(p, 1.91f);
                return true;
            }

            /// <summary>
            /// Stores focus as the pullback point for Drive, re-aims from focus to to, and draws a
            /// blooming charge there. One caster draws two side stems with glowing peaks; others
            /// get two counter-rotating crescents.
            /// </summary>
            internal void DrawBack(Vector3 focus, float t)
            {
                pullback = focus;
                Aim(focus);
                Clear();
                float bloom = Window(0.08f, 0.96f, t);
                if (mount)
                {
                    Vector3 collar = focus - axis * 0.212f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 foot = collar + right * side * 0.173f;
                        Vector3 peak = foot + axis * 0.322f + Vector3.up * 0.056f;
                        Stem(foot, peak, 0.017f * bloom, 0f, amber, bloom);
                        Glow(peak, 0.1f, ivoryLight, 0.61f * bloom);
                    }
                }
                else
                {
                    Crescent(focus, right, top, t * 5.1f, 4.92f, 0.087f,
                        0.015f * bloom, amber, bloom * 1.67f);
                    Crescent(focus - axis * 0.042f, right, top, -t * 4.5f, 4.56f,
                        0.113f, 0.009f * bloom, coalRed, bloom * 1.41f);
                    Glow(focus, 0.17f, amber, 0.43f * bloom);
                }
                Show(focus, 0.72f * bloom);
            }

            /// <summary>
            /// Draws trails from focus back to the pullback point saved by DrawBack, so DrawBack
            /// must run first in the cast. It does not re-aim and uses the frame from the last Aim.
            /// presence = sin(0.88πt) peaks near t = 0.57 and is still about 0.37 at t = 1.
            /// </summary>
            internal void Drive(Vector3 focus, float t)
            {
                Clear();
                float presence = Mathf.Sin(Mathf.PI * 0.88f * t);
                if (mount)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 shoulder = focus + right * side * 0.186f - Vector3.up * 0.041f;
                        Vector3 previous = shoulder;
                        for (int i = 1; i <= 12; i++)
                        {
                            float u = i / 12f;
                            Vector3 point = Vector3.Lerp(shoulder, pullback - axis * 0.24f + right * side * 0.212f, u) - Vector3.up * (Mathf.Sin(Mathf.PI * u) * 0.078f);
                            Stem(previous, point, 0.018f * (1f - u), 0.016f * (1f - u),
                                i < 7 ? ivoryLight : amber, 1.55f * presence);
                            previous = point;
                        }
                    }
                }
                else
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 lateral = Vector3.up * 0.057f * side;
                        Vector3 previous = focus;
                        Vector3 prevTwist = Vector3.zero;
                        for (int i = 1; i <= 15; i++)
                        {
                            float u = i / 15f;
                            Vector3 center = Vector3.Lerp(focus, pullback, u) +
                                right * (Mathf.Sin(Mathf.PI * u) * 0.132f) +
                                lateral * Mathf.Sin(Mathf.PI * u);
                            Vector3 twist = lateral * Mathf.Sin(u * Mathf.PI);
                            Strip(previous, center, prevTwist, twist,
                                side == 1 ? brass : coalRed,
                                1.69f * presence, 1.53f * presence);
                            Stem(previous, center, 0.008f * (1f - u), 0.006f * (1f - u), ivoryLight,
                                0.97f * presence);
                            previous = center;
                            prevTwist = twist;
                        }
                    }
                    Glow(focus, 0.142f, amber, 0.69f * presence);
                }
                Show(focus, 0.7f * presence);
            }

            /// <summary>
            /// Retargets a cast to a new point, aims it along approach and lands it as an accent.
            /// </summary>
            internal void Meet(Vector3 point, Vector3 approach)
            {
                to = point;
                Aim(point - approach);
                Print();
            }

            /// <summary>
            /// Lands the cast as an accent at once. The light is switched off except for "Royal
            /// impact", the only Etch kind whose Show uses a nonzero energy.
            /// </summary>
            internal void Print()
            {
                landed = true;
                age = 0f;
                accentOnly = true;
                if (light && kind != "Royal impact") light.enabled = false;
                Impact(0f);
            }

            /// <summary>
            /// Two mirrored branches start at turn and run 13 steps of 0.198 radians each, about
            /// 2.57 radians per branch. Every second step carries a pair of leaf shards.
            /// </summary>
            private void Laurel(Vector3 p, float radius, float inkPower, float turn)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 previous = Around(turn) * radius + p;
                    for (int i = 1; i <= 13; i++)
                    {
                        float angle = turn + side * i * 0.198f;
                        Vector3 outward = Around(angle);
                        Vector3 point = p + outward * radius;
                        Stem(previous, point, 0.008f, 0.007f, amber, inkPower);
                        if (i % 2 == 0)
                        {
                            Vector3 leaf = Around(angle + side * 0.24f) * radius + p;
                            Shard(Vector3.Lerp(point, leaf, 0.61f) + outward * 0.026f,
                                leaf - point + outward * 0.074f, 0.019f, ivoryLight, inkPower);
                            Shard(Vector3.Lerp(point, leaf, 0.63f) - outward * 0.02f,
                                leaf - point - outward * 0.054f, 0.015f, brass, inkPower);
                        }
                        previous = point;
                    }
                }
            }

            /// <summary>
            /// Impact marks chosen by kind. Each branch draws its own shape, then Show runs and the
            /// method returns true. Any other kind returns false so Impact tries its next option.
            /// fade = (1 − t)² and grow = 1 − fade, so marks open quickly and dim smoothly. Most
            /// branches lie flat on world X and Z, while some use the cast frame from Aim.
            /// </summary>
            private bool Etch(float t)
            {
                float fade = (1f - t) * (1f - t);
                float grow = 1f - fade;
                if (kind == "Arrival")
                {
                    Vector3 x = Vector3.right;
                    Vector3 z = Vector3.forward;
                    // open runs from t = 0.005 to 0.38 and linger falls from t = 0.19 to 0.98, so
                    // the ring widens early and fades late.
                    float open = Window(0.005f, 0.38f, t);
                    float linger = 1f - Window(0.19f, 0.98f, t);
                    float radius = 0.212f + 0.196f * open;
                    float lift = Mathf.Sin(Mathf.PI * t);
                    if (archmage)
                        Sidereal(to, x, z, radius, 1.22f * grow, 0.89f * linger, true);
                    else if (royal)
                        Laurel(to, radius * 0.875f, 1.15f * linger, -0.33f);
                    else if (mount)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 hoof = to + right * (0.185f * side);
                            Crescent(hoof, right, axis, side > 0 ? -0.83f : 2.31f, 2.03f,
                                0.11f + 0.221f * grow, 0.035f * fade, amber, 0.94f * linger);
                        }
                    else
                        for (int i = 0; i < 3; i++)
                            Crescent(to, x, z, grow * 1.1f + i * Tau / 3f, 1.92f, radius, 0.032f * fade,
                                hue, 1.14f * linger);
                    for (int i = 0; i < (mount ? 15 : 9); i++)
                    {
                        Vector3 ring = Around(i * 2.4f + 0.67f * grow);
                        float chance = Noise(i + 26);
                        Vector3 point = to + ring * (radius * (0.811f + chance * 0.19f)) +
                            up * (lift * (0.093f + 0.206f * chance));
                        if (winter)
                            Prism(point, (up + 0.44f * ring) * (0.037f + 0.094f * fade), 0.024f * linger, x, 1.24f * linger);
                        else if (flameBearer)
                        {
                            if (i % 2 == 0)
                                Kindle(point, (up + ring * 0.386f) * (0.068f + 0.114f * chance), t + i,
                                    0.79f * linger, 0.063f, 2);
                            Shard(point + up * 0.053f, (up * 0.039f + ring * 0.025f) * linger, 0.015f, amber, 1.32f * linger);
                        }
                        else if (mount)
                        {
                            if (i % 3 == 0)
                                Glow(point, 0.087f + 0.091f * grow, new Color(0.43f, 0.29f, 0.11f), 0.38f * linger);
                            Shard(point, (ring + 0.5f * up) * 0.058f * linger, 0.014f, brass, 0.68f * linger);
                        }
                        else
                            Shard(point, up * (0.146f - 0.065f * open), 0.014f,
                                archmage && i % 2 == 0 ? lapis : amber, 1.04f * linger);
                    }
                }
                else if (kind == "Sole" || kind == "Stamp")
                {
                    bool stamp = kind == "Stamp";
                    int count = stamp ? 9 : 5;
                    Color dust = new Color(0.31f, 0.22f, 0.13f);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 ring = Around(2.4f * i);
                        // Each puff runs at its own speed, up to 1.53 × t, so the shards stop at
                        // different times.
                        float u = Mathf.Clamp01(t * (1.1f + 0.43f * Noise(i + 6)));
                        Vector3 point = to + ring * ((0.052f + 0.115f * grow) * (stamp ? 1.38f : 0.87f)) -
                            axis * (0.085f * grow) +
                            up * ((0.029f + 0.105f * Noise(i + 73)) * Mathf.Sin(Mathf.PI * u));
                        if (i < 3) Glow(point, 0.034f + 0.105f * grow, dust, (stamp ? 0.36f : 0.19f) * fade);
                        if (u < 1f) Shard(point, Vector3.Lerp(up, ring, u) * 0.022f, 0.008f, dust, 0.76f * fade);
                    }
                    if (stamp)
                        Crescent(to, Vector3.right, Vector3.forward, t, 5.7f, 0.074f + 0.266f * grow, 0.012f,
                            brass, 0.61f * fade);
                }
                else if (kind == "Skid")
                {
                    for (int i = 0; i < 11; i++)
                    {
                        float chance = Noise(77 + i);
                        float u = Mathf.Clamp01(t * (1.28f + 0.177f * chance));
                        Vector3 point = to + axis * (0.75f * chance * u) - right * ((Noise(5 + i) - 0.5f) * 0.32f) +
                            up * (0.083f * Mathf.Sin(u * Mathf.PI));
                        if (i < 5) Glow(point, 0.036f + grow * 0.124f, hue, 0.27f * fade);
                        Shard(point, axis * (0.037f + 0.077f * fade) - up * 0.009f, 0.014f * fade, ivoryLight, 0.81f * fade);
                    }
                }
                else if (kind == "Warden flank")
                {
                    // The sweep centre moves along the axis from 0.69 behind the mark to 0.09
                    // ahead of it over the first half of t.
                    Vector3 sweep = to - axis * (0.69f - 0.78f * Window(0f, 0.49f, t));
                    for (int i = 0; i < 2; i++)
                    {
                        float radius = 0.22f + 0.24f * grow + 0.09f * i;
                        Crescent(sweep, axis, right, -1.135f, 2.27f, radius, 0.038f * fade,
                            i == 0 ? amber : ivoryLight, 1.48f * (1f - t));
                    }
                    for (int i = 0; i < 12; i++)
                    {
                        float chance = Noise(i + 18);
                        float u = Mathf.Clamp01(t * (1.09f + 0.31f * chance));
                        Vector3 spray = axis * (0.08f + 0.3f * chance) + right * ((Noise(i + 4) - 0.5f) * 0.76f);
                        Vector3 point = to + spray * grow + up * (0.31f * Mathf.Sin(Mathf.PI * u) + 0.067f * fade);
                        if (i % 3 == 0) Glow(point, 0.038f + 0.105f * grow, brass, 0.47f * fade);
                        Shard(point, (spray + up * (0.6f - u)) * 0.146f, 0.017f * fade,
                            i % 2 == 0 ? ivoryLight : brass, 1.43f * fade);
                    }
                }
                else if (kind == "Warden seal")
                {
                    float radius = 0.264f + 0.142f * Window(0.01f, 0.31f, t);
                    Vector3 center = to + up * (fade * 0.107f);
                    for (int i = 0; i < 4; i++)
                    {
                        float angle = i * Mathf.PI * 0.5f;
                        Crescent(center, Vector3.right, Vector3.forward, angle + 0.16f + 0.24f * fade, 1.25f,
                            radius, 0.032f, amber, 1.76f * (1f - t));
                        Vector3 ring = Around(angle + 0.24f * fade);
                        Shard(center + ring * radius, ring * (0.134f + 0.086f * fade), 0.044f, ivoryLight, 1.41f * (1f - t));
                        Shard(center + ring * radius, ring * 0.11f, 0.021f, hue, 1.68f * (1f - t));
                    }
                    Glow(center, 0.31f, hue, 0.44f * fade);
                }
                else if (kind == "Court seal")
                {
                    Vector3 center = to + up * (0.11f * fade);
                    float open = Window(0f, 0.28f, t);
                    if (royal)
                        Laurel(center, 0.279f + 0.109f * open, 1.98f * (1f - t), -0.76f);
                    else
                    {
                        Sidereal(center, Vector3.right, Vector3.forward, 0.24f + 0.144f * open, 0.55f * fade,
                            1.56f * (1f - t), true);
                        Shard(center + up * 0.094f, up * (0.18f + 0.16f * fade), 0.034f, lapis, 1.96f * (1f - t));
                    }
                }
                else if (kind == "Royal impact")
                {
                    if (royal)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 center = to + axis * (0.046f + 0.075f * grow);
                            Crescent(center, right, top, side * Mathf.PI * 0.5f + grow * 1.5f, 2.62f,
                                0.112f + 0.323f * grow, 0.046f * fade, amber, 1.66f * (1f - t));
                            Crescent(center - axis * 0.026f, right, top, side * Mathf.PI * 0.5f + grow, 2.24f,
                                0.12f + 0.343f * grow, 0.029f * fade, coalRed, 1.6f * (1f - t));
                        }
                    else
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 center = to + right * (side * 0.14f);
                            Crescent(center, axis, top, -1.38f + grow * 0.96f, 2.77f, 0.094f + 0.33f * grow,
                                0.027f * fade, ivoryLight, 1.49f * (1f - t));
                        }
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 spray = Radial(i * 2.4f) + axis * Noise(i * 8 + 4) * 0.64f;
                        Vector3 point = to + spray * (0.042f + (0.23f + 0.19f * Noise(i + 5)) * grow) - up * (0.253f * t * t);
                        Shard(point, (spray - up * 0.31f * t) * (0.084f + 0.066f * fade), 0.018f * fade,
                            i % 3 == 1 ? amber : ivoryLight, 1.91f * (1f - t));
                    }
                    Glow(to, 0.186f + 0.193f * grow, amber, 0.87f * fade);
                }
                else if (kind == "Farewell")
                {
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 ring = Around(i * 2.41f + 0.67f * grow);
                        Vector3 point = to + ring * (0.08f + 0.218f * grow) + up * (t * (0.36f + 0.31f * Noise(i + 8)));
                        if (winter)
                            Prism(point, up * 0.094f - ring * 0.057f, 0.021f, Vector3.right, 1.36f * fade);
                        else if (flameBearer)
                            Glow(point, 0.097f, hue, 1.31f * fade);
                        else
                            Shard(point, (up - ring * 0.4f) * 0.087f, 0.014f,
                                i % 2 == 0 && archmage ? lapis : amber, 1.36f * (1f - t));
                    }
                }
                else
                {
                    return false;
                }
                // Only "Royal impact" feeds energy to the light, matching Print's choice to keep
                // its light on.
                Show(to, kind == "Royal impact" ? 1.58f * fade : 0f);
                return true;
            }

            /// <summary>
            /// Impact variants for the three named casters, used only when Etch has not claimed the
            /// kind. Returns false for any other caster or at zero detail. The archmage gets a
            /// widening star wheel, the frost caster shards that scatter and fall with t², and the
            /// fire caster rising flame tongues. All three end with a hot flash that dies as (1 −
            /// t)².
            /// </summary>
            private bool Resonate(float t)
            {
                if (!companyCaster || detail <= 0f) return false;
                float fade = 1f - t;
                float grow = 1f - fade * fade;
                if (archmage)
                {
                    Sidereal(to - axis * 0.046f, right, top, 0.108f + 0.279f * grow, -0.88f * grow, 1.68f * fade, true);
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 radial = Radial(i * Tau / 5f + 0.14f);
                        Vector3 point = to + radial * (0.063f + 0.426f * grow) - axis * (0.04f + 0.12f * grow);
                        Shard(point, radial * (0.28f * fade), 0.019f, ivoryLight, 1.61f * fade);
                        Shard(point, axis * (0.18f * fade), 0.011f, lapis, 1.9f * fade);
                    }
                    Glow(to, 0.29f, lapis, 0.9f * fade * fade);
                }
                else if (winter)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        float chance = Noise(i + 17);
                        Vector3 direction = Radial(i * 2.41f) - axis * (0.55f * chance);
                        Vector3 point = to + direction * (0.19f * grow + 0.08f) - up * 0.17f * t * t;
                        Prism(point, direction * (0.076f + 0.22f * chance) * (0.6f + 0.4f * fade), 0.051f * fade,
                            axis, 1.65f * fade);
                        if (i % 2 == 0) Glow(point, 0.155f, hue, 0.49f * fade * fade);
                    }
                    Crescent(to, right, top, -grow, 5.91f, 0.068f + 0.361f * grow, 0.017f * fade, glacier, 0.83f * fade);
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 ring = Around(i * 2.4f);
                        Vector3 point = to + ring * grow * 0.121f + up * (0.226f * t);
                        Kindle(point, (ring * 0.186f + up * 0.418f) * (0.48f + 0.52f * grow), t + i, fade, 0.154f, 3);
                    }
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 direction = Radial(i * 2.49f) - axis * Noise(i) * 0.38f;
                        Vector3 point = to + direction * ((0.151f + 0.239f * Noise(i + 8)) * grow) + up * (0.24f * t);
                        Shard(point, (direction + up * 0.35f) * (0.092f * fade), 0.013f,
                            i % 3 != 1 ? amber : coalRed, 1.9f * fade);
                    }
                    Glow(to, 0.42f, hue, 0.73f * fade);
                }
                Glow(to, 0.224f + 0.126f * grow, hot, 1.51f * fade * fade);
                Show(to, 2.18f * fade * fade);
                return true;
            }

            /// <summary>
            /// Rock spire with six side faces from a ring at foot (76% of radius) to a wobbling
            /// ridge near 69% of span, capped by six triangles meeting at the peak. Faces turned
            /// toward glint are lighter. molten picks basalt with kiln veins, otherwise umber with
            /// citron veins. The faces are single-sided.
            /// </summary>
            private void Crag(Vector3 foot, Vector3 span, float radius, Vector3 glint, float phase, float fade, bool molten)
            {
                if (fade < 0.002f || radius < 0.0002f || span.sqrMagnitude < 1e-07f) return;
                Vector3 along = span.normalized;
                Vector3 across = Vector3.Cross(along, Mathf.Abs(along.y) < 0.9f ? up : east).normalized;
                Vector3 across2 = Vector3.Cross(along, across);
                Vector3 Edge(int i) =>
                    across * Mathf.Cos(i * Tau / 6f + phase) + across2 * Mathf.Sin(i * Tau / 6f + phase);
                Vector3 Ridge(int i) =>
                    foot + span * (0.69f + 0.086f * Mathf.Cos(i * Tau / 3f + phase)) +
                    Edge(i) * (radius * (0.83f + 0.16f * Mathf.Cos(i * Mathf.PI)));
                Vector3 peak = foot + span + across * radius * 0.19f;
                Color stone = molten ? basaltGem : umberGem;
                Color vein = molten ? kiln : citron;
                for (int face = 0; face < 6; face++)
                {
                    Vector3 normal = (Edge(face) + Edge(face + 1)).normalized;
                    Vector3 ridge = Ridge(face);
                    Vector3 nextRidge = Ridge(face + 1);
                    float shine = Mathf.Clamp01(0.52f + 0.49f * Vector3.Dot(normal, glint));
                    Color color = stone * (0.68f + 0.72f * shine) + vein * (0.009f + 0.081f * shine * shine);
                    int first = vertices.Count;
                    Vertex(foot + Edge(face) * radius * 0.76f, normal, color, fade, 0f, 0.94f);
                    Vertex(foot + Edge(face + 1) * radius * 0.76f, normal, color, fade, 0f, 0.94f);
                    Vertex(nextRidge, normal, color, fade, 0f, 0.94f);
                    Vertex(ridge, normal, color, fade, 0f, 0.94f);
                    Quad(first, first + 1, first + 2, first + 3);
                    Vector3 capNormal = (normal + along * 0.8f).normalized;
                    Vertex(ridge, capNormal, color * 1.7f, fade, 0f, 0.92f);
                    Vertex(nextRidge, capNormal, color * 1.7f, fade, 0f, 0.92f);
                    Vertex(peak, capNormal, color + vein * 0.23f, fade, 0f, 0.9f);
                    indices.Add(first + 4);
                    indices.Add(first + 5);
                    indices.Add(first + 6);
                    // && binds tighter than ||, so face 0 always gets a seam stem and face 3 only
                    // when detail is above zero.
                    if (face == 0 || face == 3 && detail > 0f)
                        Stem(foot + Edge(face) * radius * 0.8f, ridge, radius * 0.093f, radius * 0.042f, vein,
                            fade * 1.47f, 0.15f);
                }
            }

            /// <summary>
            /// Jagged bolt from start to end in 11 segments, or 7 at zero detail. Jitter follows
            /// sin(πu), the last point sits exactly on end, and lift adds a parabolic bow. A wide
            /// stroke and a thin bright centre overlap on every segment. From detail 0.4, branches
            /// fork at segments 2, 6 and 10, and only the first forks toward +side.
            /// </summary>
            private void Lichtenberg(Vector3 start, Vector3 end, float lift, float width, float energy,
                int seed, Color stroke, Color centre)
            {
                if (energy < 0.006f || width < 0.0004f) return;
                int segments = detail > 0f ? 11 : 7;
                Vector3 span = end - start;
                Vector3 side = Vector3.Cross(up, span).normalized;
                if (side.sqrMagnitude < 0.1f) side = east;
                Vector3 normal = Vector3.Cross(span, side).normalized;
                Vector3 previous = start;
                for (int i = 1; i <= segments; i++)
                {
                    float u = (float)i / segments;
                    float wander = i == segments ? 0f : Mathf.Sin(Mathf.PI * u);
                    float offset = (Noise(seed + i) - 0.5f) * 0.17f * wander;
                    Vector3 point = start + span * u + up * (4f * lift * u * (1f - u)) + normal * offset +
                        side * ((Noise(seed + i + 11) - 0.5f) * 0.22f * wander);
                    float w = width * (0.72f + 0.4f * wander);
                    Stem(previous, point, w * 1.45f, w * 1.19f, stroke, energy * 0.68f, 0.13f);
                    Stem(previous, point, w * 0.47f, w * 0.33f, centre, energy * 2.23f, 0f);
                    if (detail >= 0.4f && i % 4 == 2 && i < segments)
                    {
                        Vector3 branch = point + side * (i == 2 ? 0.097f : -0.11f) + normal * (offset * 0.74f) + span * 0.05f;
                        Stem(point, branch, w * 0.48f, w * 0.31f, stroke, energy, 0.25f);
                        Stem(branch, branch + span * 0.052f + side * (offset * 0.78f), w * 0.31f, 0f, centre,
                            energy * 0.91f, 0.18f);
                    }
                    previous = point;
                }
            }

            /// <summary>
            /// Drains energy from victim to hand. Grasping tendrils show early, a crackling bolt
            /// runs until t = 0.69, and a carried head travels the arched path between 0.075 and
            /// 0.88 while strands trail behind it. The arch grows with distance up to a cap.
            /// Example: 2 units apart gives 0.43 + 0.22 = 0.65, the height at the midpoint.
            /// </summary>
            internal void Siphon(Vector3 victim, Vector3 hand, float t)
            {
                Clear();
                float carry = Window(0.075f, 0.88f, t);
                float fade = 1f - Window(0.76f, 1f, t);
                float power = Window(0f, 0.19f, t) * fade;
                Vector3 direction = (hand - victim).normalized;
                Vector3 side = Vector3.Cross(up, direction).normalized;
                float arch = 0.43f + Mathf.Min(0.31f, (hand - victim).magnitude * 0.11f);
                Vector3 PathOf(float u) => Vector3.Lerp(victim, hand, u) + up * (4f * arch * u * (1f - u)) +
                    side * (0.068f * Mathf.Sin(u * Tau));
                Vector3 head = PathOf(carry);
                float grip = Window(0f, 0.19f, t) * (1f - Window(0.31f, 0.8f, t));
                float arrive = Window(0.58f, 0.88f, t);
                if (grip > 0f)
                    for (int i = 0; i < 5; i++)
                    {
                        float angle = Tau * i / 5f + 0.29f * t;
                        Vector3 ring = Around(angle);
                        Vector3 root = victim + ring * (0.27f - 0.145f * carry) - up * (0.15f - 0.07f * Mathf.Cos(2f * angle));
                        Vector3 tip = root + up * (0.23f + 0.13f * Mathf.Sin(angle + 2f)) + direction * 0.09f * carry;
                        Stem(root, tip, 0.028f * grip, 0.014f * grip, grape, 1.35f * grip);
                        Shard(tip + up * 0.048f + direction * (0.186f * carry), up * 0.121f + direction * 0.047f,
                            0.038f * grip, iris, grip * 1.5f);
                    }
                // The seed changes six times per unit of t, so the bolt re-forms in steps.
                int seed = Mathf.FloorToInt(t * 6f) * 17 + 123;
                if (detail > 0f && t < 0.69f)
                    Lichtenberg(victim, hand, arch, 0.014f, 0.66f * power, seed, grape, iris);
                for (int strand = 0; strand < (detail > 0f ? 2 : 1); strand++)
                {
                    Vector3 previous = head;
                    Vector3 previousHalf = Vector3.zero;
                    for (int count = detail > 0f ? 15 : 10, i = 1; i <= count; i++)
                    {
                        float u = (float)i / count;
                        float along = Mathf.Max(0f, carry - u * 0.62f);
                        float turn = strand * Mathf.PI + along * 8f + 6f * t;
                        float swell = Mathf.Sin(Mathf.PI * u) * power;
                        Vector3 point = PathOf(along) + (side * Mathf.Cos(turn) + up * Mathf.Sin(turn)) * 0.092f * swell;
                        Vector3 half = (side * Mathf.Sin(turn) + up * Mathf.Cos(turn)) * 0.046f * swell;
                        Color color = Color.Lerp(grape, plasma, along);
                        Strip(previous, point, previousHalf, half, color, 1.87f * swell, 1.77f * swell, 0.21f);
                        Stem(previous, point, 0.011f * swell, 0.009f * swell, Color.Lerp(iris, arctic, along),
                            2.15f * swell, 0.21f);
                        previous = point;
                        previousHalf = half;
                    }
                }
                Color shade = Color.Lerp(iris, arctic, carry);
                Glow(victim, 0.36f, grape, 0.47f * grip);
                Glow(head, 0.22f, shade, 0.77f * power);
                Shard(head, direction * 0.13f + up * (0.18f - 0.34f * carry), 0.054f * power, shade, 3.3f * power);
                Glow(hand, 0.24f, plasma, 0.75f * arrive);
                Show(head, 0.68f * power);
            }

            /// <summary>
            /// A few crescents round hand shrink and dim as t runs from 0 to 1.
            /// </summary>
            internal void ResidualCharge(Vector3 hand, float t)
            {
                Clear();
                float fade = 1f - Window(0f, 1f, t);
                for (int i = 0; i < (detail > 0f ? 3 : 1); i++)
                {
                    float angle = i * Tau / 3f + 2f * t;
                    Crescent(hand, east, up, angle, 1.65f, 0.112f * fade + 0.04f, 0.014f, plasma, fade * 1.32f, 8);
                }
                Glow(hand, 0.24f, plasma, 0.75f * fade);
                Show(hand, 0.65f * fade);
            }

            /// <summary>
            /// Charge for the four elemental spirit casts: five or three short elements close in on
            /// origin, with the form chosen by spell kind.
            /// </summary>
            private void GatherSpirit(Vector3 origin, float t)
            {
                float grow = Window(0f, 0.72f, t);
                Glow(origin, 0.136f, hue, 0.51f * grow);
                for (int i = 0; i < (detail > 0f ? 5 : 3); i++)
                {
                    Vector3 radial = Radial(i * 2.4f + t * 4f);
                    Vector3 point = origin + radial * (0.15f - 0.099f * grow) + axis * 0.035f;
                    if (kind == "StormFork")
                        Stem(point, point + axis * 0.054f, 0.011f * grow, 0f, amber, grow * 2f);
                    else if (kind == "Earth")
                        Shard(point, radial * 0.086f, 0.022f * grow, citron, grow * 1.1f);
                    else
                        Shard(point, radial * 0.067f, 0.018f * grow, kind == "Burn" ? kiln : celadon, 1.45f * grow);
                }
                Show(origin, 0.27f * grow);
            }

            /// <summary>
            /// Spirit flight from origin to to, eased by travel. Storm draws a bolt, earth a line
            /// of crags, and the rest twin ribbons coloured by Burn or water.
            /// </summary>
            private void SendSpirit(Vector3 origin, float t)
            {
                float travel = Window(0f, 1f, t);
                Vector3 head = Vector3.Lerp(origin, to, travel) + up * (0.108f * Mathf.Sin(Mathf.PI * travel));
                float swell = Mathf.Sin(Mathf.PI * t);
                if (kind == "StormFork")
                {
                    Lichtenberg(origin, head, 0.064f, 0.025f, 0.9f, 28 + Mathf.FloorToInt(8f * t) * 11, plasma, arctic);
                    Shard(head, axis * 0.13f, 0.045f, amber, 1.9f);
                }
                else if (kind == "Earth")
                {
                    for (int count = detail > 0f ? 4 : 2, i = 0; i < count; i++)
                    {
                        float u = Mathf.Clamp01(travel - i * 0.17f);
                        Vector3 foot = Vector3.Lerp(origin, to, u);
                        // Crag feet are pinned at a fixed world height of 0.156 rather than
                        // following the path.
                        foot.y = 0.156f;
                        Crag(foot, axis * 0.099f + up * (0.082f + 0.19f * Mathf.Sin(Mathf.PI * u)), 0.087f,
                            -axis, i * 2.4f, swell, false);
                    }
                    Shard(head, axis * 0.17f, 0.064f, citron, 1.6f);
                }
                else
                {
                    bool burn = kind == "Burn";
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 previous = head;
                        Vector3 previousHalf = Vector3.zero;
                        for (int i = 1; i <= 12; i++)
                        {
                            float u = i / 12f;
                            float along = travel * (1f - u);
                            float turn = u * 3.22f + t * 2.1f;
                            Vector3 point = Vector3.Lerp(origin, to, along) + up * (0.108f * Mathf.Sin(Mathf.PI * along)) +
                                side * Radial(turn) * (0.102f * Mathf.Sin(Mathf.PI * u));
                            Vector3 half = Radial(turn + 0.9f) * (0.084f * Mathf.Sin(Mathf.PI * u));
                            Strip(previous, point, previousHalf, half, burn ? kiln : lagoon, 1.36f, 1.17f);
                            Stem(previous + previousHalf, point + half, 0.011f, 0.009f, burn ? amber : arctic, 1.12f, 0.08f);
                            previous = point;
                            previousHalf = half;
                        }
                    }
                }
                Glow(head, 0.16f, hue, 0.72f);
                Show(head, 0.61f);
            }

            /// <summary>
            /// Spirit impact at to. Storm bolts rise from a floor ring, earth crags burst and
            /// shrink, water reuses the inward fountain, and the rest throw plumes. The storm and
            /// earth floors are fixed world heights.
            /// </summary>
            private void SpiritHit(float t)
            {
                float fade = 1f - Window(0.27f, 1f, t);
                float spread = 1f - Mathf.Pow(1f - t, 3f);
                Vector3 center = to - axis * 0.02f;
                if (kind == "StormFork")
                {
                    Vector3 floor = new Vector3(to.x, 0.163f, to.z);
                    for (int i = 0; i < (detail > 0f ? 4 : 2); i++)
                    {
                        Vector3 ring = Around(i * 1.571f + 0.23f);
                        Vector3 point = floor + ring * (0.25f + 0.14f * spread);
                        Lichtenberg(point, center + ring * 0.071f, 0.19f * (1f - t), 0.024f * (1f - t), 1.16f * fade,
                            Mathf.FloorToInt(t * 8f) + i * 11, plasma, arctic);
                        Shard(point + up * (0.23f * spread), ring * 0.057f + up * 0.114f, 0.031f * fade, amber, 1.47f * fade);
                    }
                }
                else if (kind == "Earth")
                {
                    Vector3 floor = new Vector3(to.x, 0.153f, to.z);
                    for (int i = 0; i < (detail > 0f ? 7 : 4); i++)
                    {
                        Vector3 ring = Around(i * 2.4f);
                        Vector3 point = floor + ring * (0.21f + 0.17f * spread);
                        float height = (0.15f + 0.26f * Noise(i + 1)) * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.56f));
                        Crag(point, up * Mathf.Max(0.02f, height) + ring * 0.072f, 0.09f * fade, -ring, 0.49f * i, fade, false);
                        if (detail > 0f)
                            Shard(point + up * (height + 0.09f + 0.22f * t), ring * 0.06f + up * 0.07f, 0.033f * fade,
                                citron, 1.27f * fade);
                    }
                }
                else if (kind == "Water")
                {
                    Fountain(t, true);
                }
                else
                {
                    for (int i = 0; i < (detail > 0f ? 9 : 5); i++)
                    {
                        Vector3 ring = Around(i * 2.4f + 0.72f * t);
                        Vector3 root = center + ring * (0.12f + 0.18f * spread) - up * 0.18f;
                        Vector3 tip = root + ring * 0.092f +
                            up * ((0.23f + 0.56f * Noise(i + 1)) * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.68f)));
                        Plume(root, Vector3.Lerp(root, tip, 0.53f) + ring * 0.12f, tip, 0.11f * fade, kiln, 0.93f * fade);
                        Stem(root + up * 0.038f, tip - up * 0.062f, 0.031f * fade, 0f, amber, 1.5f * fade);
                    }
                }
                Glow(center, 0.286f, hue, 0.48f * fade);
                Show(center, 1.04f * fade);
            }

            /// <summary>
            /// Curved leaf blade from root along span, bowed by bend along its normal. Its left and
            /// right sides are built separately, the right one 87% as wide, and each face is
            /// double-sided. It uses 5 steps above 0.4 detail and 3 otherwise, and skips near-zero
            /// strength or length.
            /// </summary>
            private void Blade(Vector3 root, Vector3 span, Vector3 wing, float bend, Color edge, Color vein, float strength)
            {
                if (strength < 0.004f || span.sqrMagnitude < 3e-05f) return;
                Vector3 normal = Vector3.Cross(span, wing).normalized;
                Vector3 previousSpine = root;
                Vector3 previousLeft = root;
                Vector3 previousRight = root;
                int steps = detail > 0.4f ? 5 : 3;
                for (int i = 1; i <= steps; i++)
                {
                    float u = (float)i / steps;
                    float swell = Mathf.Sin(u * Mathf.PI);
                    Vector3 spine = root + span * u + normal * (swell * bend);
                    Vector3 middle = spine - normal * (swell * bend * 0.63f) + span * (0.071f * swell);
                    Vector3 leftSide = middle - wing * swell;
                    Vector3 rightSide = middle + wing * (swell * 0.87f);
                    for (int face = 0; face < 2; face++)
                    {
                        float power = strength * (face == 0 ? 0.88f : 1.48f);
                        int first = vertices.Count;
                        Vertex(previousSpine, normal, vein, power, 0f, 0.83f);
                        Vertex(face == 0 ? previousLeft : previousRight, normal, edge, power, 0f, 0.85f);
                        Vertex(face == 0 ? leftSide : rightSide, normal, edge, power, 0f, 0.89f);
                        Vertex(spine, normal, vein, power, 0f, 0.85f);
                        Quad(first, first + 1, first + 2, first + 3);
                        Quad(first + 3, first + 2, first + 1, first);
                    }
                    previousLeft = leftSide;
                    previousRight = rightSide;
                    previousSpine = spine;
                }
            }

            /// <summary>
            /// Shoots spiral up from the tile centre, with leaves unfolding as growth passes their
            /// heights. Flowers open after 77% of growth, and a leaf drifts upward after t = 0.35.
            /// release lifts everything slightly and fades it out over the last third of t.
            /// </summary>
            internal void Germinate(Vector3 tile, float size, float t, bool sapling)
            {
                Clear();
                int shoots = detail <= 0f ? 3 : 5;
                float grow = Window(0f, 0.6f, t);
                float release = Window(0.68f, 1f, t);
                float hold = 1f - release;
                float power = Window(0f, 0.13f, t) * hold;
                int steps = detail >= 0.48f ? 14 : 8;
                // The tile position turns the whole arrangement, so neighbouring tiles sprout
                // differently. Example: tile (2, 0, 3) turns it by 4.22 radians.
                float offset = tile.x * 0.61f + tile.z;
                Vector3 origin = tile + up * 0.027f;
                for (int shoot = 0; shoot < shoots; shoot++)
                {
                    float heading = shoot * Tau / shoots + offset;
                    float height = size * (0.74f + 0.16f * Mathf.Cos(heading * 3f));
                    float curl = 0.84f + 0.57f * Noise(shoot + 16);
                    // One shoot's centre line at fraction along of its height. Heights vary
                    // between 58% and 90% of size with the shoot's heading.
                    Vector3 StemPoint(float along)
                    {
                        float turn = heading + along * curl + 0.11f * along * Mathf.Sin(7f * t + heading);
                        float reach = 0.17f + 0.27f * Mathf.Sin(along * 2.07f) + 0.057f * release;
                        return origin + Around(turn) * reach + up * (along * height + release * 0.08f);
                    }
                    Vector3 previous = StemPoint(0f);
                    for (int i = 1; i <= steps; i++)
                    {
                        float u = grow * i / steps;
                        Vector3 point = StemPoint(u);
                        float radius = (0.033f - 0.024f * u) * hold;
                        Stem(previous, point, radius, radius * 0.93f, hedge, 1.26f * power, 0.92f);
                        if (detail > 0f)
                        {
                            Vector3 rim = Around(heading + u * curl) * radius * 0.91f;
                            Stem(previous + rim, point + rim, radius * 0.26f, radius * 0.19f, leafEdge, 1.28f * power, 0.37f);
                        }
                        previous = point;
                    }
                    for (int leaf = 0; leaf < (detail > 0f ? 4 : 2); leaf++)
                    {
                        float at = 0.23f + 0.197f * leaf;
                        // Each leaf opens in its own window of grow centred near its height on the
                        // stem, so leaves unfold from the bottom up.
                        float open = Window(at - 0.095f, at + 0.168f, grow);
                        if (open <= 0.01f) continue;
                        float angle = heading + at * curl;
                        float flip = leaf % 2 == 0 ? 1 : -1;
                        Vector3 outward = Around(angle);
                        Vector3 side = Around(angle + Mathf.PI / 2f) * flip;
                        Vector3 root = StemPoint(at);
                        Vector3 length = (side * 0.15f + outward * 0.048f + up * (0.27f - 0.18f * open)) * open;
                        Vector3 width = (up * 0.071f + outward * 0.038f) * open;
                        Blade(root, length, width, 0.031f, hedge, leaf % 2 == 0 ? chartreuse : leafEdge, power);
                    }
                    Vector3 tip = StemPoint(grow);
                    float flowering = Window(0.77f, 1f, grow);
                    if (detail > 0f && flowering > 0.02f)
                        for (int count = sapling ? 3 : 5, petal = 0; petal < count; petal++)
                        {
                            float angle = petal * Tau / count + heading;
                            Vector3 length = (up * (0.136f - 0.067f * flowering) + Around(angle) * (0.115f * flowering)) * flowering;
                            Blade(tip, length, Around(angle + 1.57f) * (0.043f * flowering), 0.036f,
                                sapling ? hedge : new Color(0.96f, 0.24f, 0.084f), sapling ? leafEdge : flower, power);
                        }
                    Shard(tip, up * 0.095f, 0.032f, flower, 1.33f * power);
                    if (detail >= 0.48f) Glow(tip, 0.093f, chartreuse, 0.4f * power);
                    if (detail > 0f && t > 0.35f)
                    {
                        float drift = Mathf.InverseLerp(0.35f, 1f, t);
                        Vector3 point = StemPoint(grow * 0.78f) + up * (0.45f * drift) + Around(heading + 7f * t) * 0.078f;
                        Blade(point, up * 0.084f + Around(heading) * 0.088f, Around(heading - 0.9f + t) * 0.038f,
                            0.019f, leafEdge, flower, Mathf.Sin(Mathf.PI * drift));
                    }
                }
                Show(tile + up * size * 0.37f, power * 1.76f);
            }

            /// <summary>
            /// Lava reaches from the tile toward the left and right points over the first 39% of t.
            /// Blades fan up at each target as rise grows, and three crescents turn at the tile.
            /// Everything fades over the last 36%.
            /// </summary>
            internal void Rekindle(Vector3 tile, Vector3 left, Vector3 right, float t)
            {
                Clear();
                float reach = Window(0f, 0.39f, t);
                float rise = Window(0.2f, 0.67f, t);
                float fade = 1f - Window(0.64f, 1f, t);
                Vector3 floor = tile + up * 0.021f;
                for (int side = 0; side < 2; side++)
                {
                    Vector3 target = side == 0 ? left : right;
                    // The reach direction is flattened onto the ground plane, so the plumes leave
                    // sideways even if the targets are higher or lower.
                    Vector3 outward = Vector3.ProjectOnPlane(target - tile, up).normalized;
                    Vector3 across = Vector3.Cross(up, outward);
                    Vector3 start = floor + outward * 0.16f;
                    Vector3 bend = Vector3.Lerp(start, target, 0.6f) + outward * 0.21f + up * 0.025f;
                    Vector3 head = Vector3.Lerp(start, target, reach);
                    float power = reach * fade;
                    if (power > 0f)
                    {
                        Plume(start, bend, head, 0.051f, kiln, power);
                        Plume(start, bend, head, 0.017f, moltenGold, power);
                        Glow(head, 0.18f, kiln, 0.58f * power);
                    }
                    for (int count = detail > 0f ? 7 : 4, i = 0; i < count; i++)
                    {
                        float u = (float)i / count;
                        float angle = 0.84f * u + i * 0.015f;
                        Vector3 radial = outward * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                        Vector3 length = (outward * 0.21f + up * (-0.16f + 0.44f * u) + radial * 0.082f) * rise;
                        Vector3 root = target - up * 0.07f + outward * (0.075f * u);
                        Vector3 wing = (up * Mathf.Cos(angle) - outward * Mathf.Sin(angle) + across * 0.31f) * 0.037f;
                        Blade(root, length, wing, 0.031f, coalVein, moltenGold, 1.28f * fade * rise);
                    }
                    for (int i = 0; i < (detail > 0.4f ? 8 : 4); i++)
                    {
                        float angle = Tau * i / 8f + 3f * t;
                        float u = Mathf.Clamp01(1.32f * t - 0.32f * Noise(i + 19));
                        Vector3 point = Vector3.Lerp(start, target, u) + Around(angle) * (0.076f + 0.26f * u) + up * (u * 0.32f);
                        Shard(point, up * (0.14f * Mathf.Sin(u * Mathf.PI)), 0.018f, i % 2 == 0 ? kiln : moltenGold, 1.34f * fade);
                    }
                }
                for (int i = 0; i < 3; i++)
                    Crescent(floor, east, Vector3.forward, i * Tau / 3f + 3f * t, 1.63f, 0.17f + 0.28f * reach,
                        0.042f, coalVein, fade);
                Show(tile + up * (0.12f + 0.48f * rise), 3.38f * fade);
            }

            /// <summary>
            /// Strands travel a parabolic arc from a to b, with the arc height growing with
            /// distance and capped at 0.75. Example: 3 units gives 0.26 + 0.279 = 0.539 at the
            /// midpoint. head arrives by t = 0.46, and a splash or rock burst at b peaks between
            /// 0.62 and 0.75.
            /// </summary>
            internal void Relay(Vector3 a, Vector3 b, float t, bool rain)
            {
                Clear();
                float head = Window(0f, 0.46f, t);
                Vector3 side = Vector3.Cross(up, b - a).normalized;
                if (side.sqrMagnitude < 0.05f) side = east;
                float arc = Mathf.Min(0.75f, 0.26f + Vector3.Distance(a, b) * 0.093f);
                Vector3 Course(float u) => Vector3.Lerp(a, b, u) + up * (arc * 4f * u * (1f - u));
                float body = Window(0f, 0.16f, t) * (1f - Window(0.46f, 0.93f, t));
                float tail = Mathf.Max(0f, head - 0.75f * (1f - Window(0.46f, 0.8f, t)));
                for (int strand = 0; strand < (detail > 0f ? 3 : 1); strand++)
                {
                    Vector3 previous = Course(tail);
                    for (int i = 1; i <= 15; i++)
                    {
                        float u = i / 15f;
                        float along = Mathf.Lerp(tail, head, u);
                        float turn = strand * Tau / 3f + u * 4f + 6f * t;
                        Vector3 radial = side * Mathf.Cos(turn) + up * Mathf.Sin(turn);
                        Vector3 point = Course(along) + radial * (0.074f * Mathf.Sin(Mathf.PI * u));
                        Color color = rain ? strand == 0 ? celadon : lagoon : strand == 0 ? moltenGold : coalVein;
                        Stem(previous, point, 0.029f * body, 0.026f * body, color, (0.32f + 0.77f * u) * body);
                        previous = point;
                    }
                }
                float splash = Window(0.38f, 0.62f, t) * (1f - Window(0.75f, 1f, t));
                Vector3 front = Course(head);
                Glow(front, 0.135f, rain ? snowcap : kiln, 0.57f * body);
                if (splash > 0.01f)
                    for (int i = 0; i < (detail > 0f ? 7 : 4); i++)
                    {
                        Vector3 ring = Around(i * 2.4f);
                        Vector3 foot = b + ring * (0.14f + 0.21f * Window(0.41f, 0.92f, t));
                        Vector3 point = foot + up * (0.06f + 0.15f * Noise(i + 31));
                        if (rain)
                            Shard(point, up * 0.101f, 0.021f, snowcap, 1.4f * splash);
                        else
                            Crag(foot - up * 0.093f, ring * 0.104f + up * 0.193f, 0.068f, -ring, i, splash, true);
                    }
                Show(front, 1.92f * Mathf.Max(body, splash));
            }

            /// <summary>
            /// Coral plumes curl from a ring round the tile and grow upward with size. tide widens
            /// the ring to 0.405 and drops the blade fronds.
            /// </summary>
            internal void Reef(Vector3 tile, float size, float t, bool tide)
            {
                Clear();
                float grow = Window(0f, 0.74f, t);
                float power = Window(0f, 0.18f, t) * (1f - Window(0.71f, 1f, t));
                float radius = tide ? 0.405f : 0.367f;
                for (int i = 0; i < (detail > 0f ? 5 : 3); i++)
                {
                    float angle = i * 2.4f + t * 2.2f;
                    Vector3 root = tile + up * 0.049f + Around(angle) * radius;
                    Vector3 bend = root + up * (size * 0.72f * grow) + Around(angle) * 0.19f;
                    Vector3 tip = tile + Around(angle + 1.42f) * radius + up * (0.09f + grow * size * 0.79f);
                    Plume(root, bend, tip, 0.067f, lagoon, power);
                    if (detail > 0f) Plume(root, bend + up * 0.03f, tip, 0.019f, celadon, power * 0.84f);
                    Shard(tip, up * 0.093f, 0.025f, snowcap, power);
                    if (detail > 0.4f) Glow(tip, 0.092f, celadon, 0.35f * power);
                    if (!tide)
                        Blade(root, up * (0.16f + 0.13f * grow) + Around(angle + 0.7f) * 0.122f,
                            Around(angle + 1.57f) * 0.054f, 0.04f, hedge, celadon, power);
                }
                Show(tile + up * (0.07f + size * 0.45f * grow), power * 1.58f);
            }

            /// <summary>
            /// Per-source path between from and to. Every offset is scaled by sin(πu) or shaped to
            /// vanish at both ends, so each strand still leaves from and arrives at to. flip and
            /// strand − 1 spread strands to either side.
            /// </summary>
            private Vector3 ThreadPoint(float u, int strand)
            {
                float arch = Mathf.Sin(Mathf.PI * u);
                float flip = strand % 2 == 0 ? 1 : -1;
                Vector3 line = Vector3.Lerp(from, to, u);
                switch (sourceName)
                {
                    case "Astral Weaver":
                        return line + arch * (up * 0.13f + Radial(u * Tau * 1.4f + strand * Mathf.PI) * 0.19f);
                    case "Astral Oracle":
                        return line + up * (0.52f * arch);
                    case "Celestial Luminary":
                        return line + arch * (up * 0.24f + right * flip * 0.26f);
                    case "Solara, the Ascendant":
                        return line + up * (0.89f * arch) + right * (strand - 1) * 0.21f * arch;
                    case "Hive Seer":
                        return line + arch * (Radial(strand * Tau / 3f + u * 2f) * 0.18f + up * 0.09f * Mathf.Sin(12f * u + strand));
                    case "Rift Marauder":
                        return line + right * (0.34f * Mathf.Sin(Tau * u) * arch) + up * (0.08f * arch);
                    case "Void Hunter":
                        return line + arch * right * (strand - 1) * 0.085f;
                    case "Dusk Owl":
                        return line + arch * (right * 0.23f + up * 0.38f);
                    case "Mist":
                        return line + arch * (up * 0.13f + Radial(strand * Tau / 3f + u * 3f) * 0.18f);
                    case "Triage":
                        return line + up * 0.35f * arch + right * flip * 0.12f * arch;
                    default:
                        return line;
                }
            }

            /// <summary>
            /// Flight for the named sources that have one. The strand count comes from the name,
            /// and zero returns false so Fly falls back. head is eased per source, and each strand
            /// trails back over a source-specific fraction of the path. Most sources add a head
            /// ornament of their own; the "Mist" source adds none. The upload centres on the middle
            /// strand (strands / 2).
            /// </summary>
            private bool SignatureFlight(float t)
            {
                int strands = sourceName switch
                {
                    "Astral Weaver" or "Celestial Luminary" or "Triage" => 2,
                    "Hive Seer" or "Solara, the Ascendant" or "Void Hunter" or "Mist" => 3,
                    "Dusk Owl" or "Rift Marauder" or "Astral Oracle" => 1,
                    _ => 0,
                };
                if (strands == 0) return false;
                float head = sourceName == "Void Hunter" ? 1f - Mathf.Pow(1f - t, 1.6f) :
                    sourceName == "Solara, the Ascendant" ? t * t : t;
                float trail = sourceName switch
                {
                    "Astral Weaver" => 0.76f,
                    "Void Hunter" => 0.28f,
                    "Hive Seer" => 0.21f,
                    _ => 0.49f,
                };
                int steps = detail > 0.4f ? 18 : 10;
                for (int strand = 0; strand < strands; strand++)
                {
                    Vector3 tip = ThreadPoint(head, strand);
                    Vector3 previous = tip;
                    for (int i = 1; i <= steps; i++)
                    {
                        float u = (float)i / steps;
                        Vector3 point = ThreadPoint(Mathf.Clamp01(head - u * trail), strand);
                        float radius = (0.014f + 0.042f * Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.48f))) * (1f - u * 0.8f);
                        if (sourceName == "Mist") radius *= 2.4f;
                        // The "Rift Marauder" strand leaves a gap between 35% and 56% of its
                        // trail.
                        if (sourceName != "Rift Marauder" || u < 0.35f || u > 0.56f)
                            Stem(previous, point, radius, radius * 0.88f, strand == 1 ? hot : hue,
                                sourceName == "Mist" ? 0.53f : 1.8f, 0.39f);
                        previous = point;
                    }
                    Vector3 heading = (tip - ThreadPoint(Mathf.Max(0f, head - 0.04f), strand)).normalized;
                    if (heading.sqrMagnitude < 0.1f) heading = axis;
                    if (sourceName == "Dusk Owl")
                    {
                        Vector3 wing = Radial(t * 3f + 0.6f);
                        for (int feather = 0; feather < 5; feather++)
                            for (int side = -1; side <= 1; side += 2)
                            {
                                Vector3 root = tip - heading * (0.048f * feather);
                                Plume(root, root + wing * side * 0.14f - heading * 0.04f,
                                    root + wing * side * (0.15f - 0.02f * feather) - heading * 0.21f, 0.022f, hue, 1f);
                            }
                    }
                    else if (sourceName == "Astral Oracle")
                    {
                        for (int ray = 0; ray < 4; ray++)
                            Shard(tip, Radial(ray * Mathf.PI / 4f + t * 2f) * (0.43f - 0.06f * ray), 0.022f, hot, 1.7f);
                    }
                    else if (sourceName == "Hive Seer")
                    {
                        for (int side = -1; side <= 1; side += 2)
                            Plume(tip, tip + up * 0.13f, tip - heading * 0.16f + right * side * 0.09f - up * 0.04f,
                                0.027f, hue, 1f);
                    }
                    else if (sourceName == "Triage")
                        Plume(tip - heading * 0.18f, tip + up * 0.18f, tip + heading * 0.06f, 0.037f, hue, 1f);
                    else if (sourceName != "Mist")
                        Shard(tip, heading * (sourceName == "Void Hunter" ? 0.41f : 0.18f), 0.037f, hot, 1.6f);
                    Glow(tip, 0.17f, hue, 0.57f);
                }
                Show(ThreadPoint(head, strands / 2), 1.7f);
                return true;
            }

            /// <summary>
            /// Bow vector for a melee swing, scaled by sin(πu) in Sweep so the swing starts and
            /// ends on the straight line. Unlisted sources bow right and up.
            /// </summary>
            private Vector3 SwingBend(float u) => sourceName switch
            {
                "Ash Phoenix" or "Tidal Ray" => up * 0.41f - right * 0.12f,
                "Rootling" or "Magma Lizard" or "Pebble Pup" => -up * 0.21f,
                "Thunder Ram" or "Granite Guard" or "Storm Golem" => up * 0.035f,
                "Cinder Fox" or "Storm Prowler" => right * (0.28f * Mathf.Cos(Mathf.PI * u)),
                "Crystal Stag" or "Grove Sentinel" => up * (0.52f * u - 0.23f),
                "The Abyssal Leviathan" => -right * 0.32f + up * 0.18f,
                _ => right * 0.19f + up * 0.12f,
            };

            /// <summary>
            /// points spikes on a ring of radius 0.25 round p; invert points them downward. Even
            /// spikes reach 0.43 and odd ones 0.27 at full swell. swell peaks early because t is
            /// raised to 0.68 before the sine.
            /// </summary>
            private void Crown(Vector3 p, float t, int points, bool invert)
            {
                float swell = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.68f));
                float flip = invert ? -1 : 1;
                for (int i = 0; i < points; i++)
                {
                    Vector3 ring = Around(Tau * i / points + 0.48f * t);
                    Vector3 root = p + ring * 0.25f + up * (flip * (0.04f + 0.14f * t));
                    Vector3 tip = root + ring * 0.13f + up * flip * (i % 2 == 0 ? 0.43f : 0.27f) * swell;
                    Shard((root + tip) * 0.5f, tip - root, 0.064f * swell, hue, 1.48f * swell);
                    if (detail > 0f) Plume(root, root + up * flip * 0.11f, tip, 0.016f * swell, hot, swell);
                }
            }

            /// <summary>
            /// Petal plumes curve from below p to tips that open outward. closing makes the petals
            /// fold back in as t grows instead of opening on an ease-out.
            /// </summary>
            private void Bloom(Vector3 p, float t, int petals, float height, bool closing)
            {
                float open = closing ? 1f - t : 1f - Mathf.Pow(1f - t, 3f);
                float swell = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f));
                for (int i = 0; i < petals; i++)
                {
                    Vector3 ring = Around(i * Tau / petals + 0.65f * t);
                    Vector3 root = p - up * 0.28f + ring * 0.12f;
                    Vector3 tip = p + ring * (0.13f + 0.36f * open) +
                        up * (height * (1f - 0.46f * open) + 0.12f * Mathf.Sin(i * 4));
                    Vector3 bend = p + ring * 0.58f + up * (0.26f * open - 0.16f);
                    Plume(root, bend, tip, 0.067f * swell, hue, swell);
                    if (detail > 0f) Plume(root, bend + up * 0.05f, tip, 0.016f * swell, hot, swell);
                }
            }

            /// <summary>
            /// Five plume crests stand across world east and travel along world forward, entering
            /// when inward is set. tall raises the crest bend from 0.18 to 0.79.
            /// </summary>
            private void SurgeFront(float t, bool inward, bool tall)
            {
                float travel = inward ? 1f - t : 1f - Mathf.Pow(1f - t, 3f);
                float fade = 1f - t;
                for (int i = -2; i <= 2; i++)
                {
                    Vector3 crest = to + east * i * 0.18f + Vector3.forward * (travel - 0.5f) * 0.71f;
                    Plume(crest - up * 0.31f, crest + up * (tall ? 0.79f : 0.18f),
                        crest + Vector3.forward * 0.32f + up * 0.04f, 0.051f * fade, i == 0 ? hot : hue, fade);
                }
            }

            /// <summary>
            /// Two fans of four plumes spread along world east from the target, opening on an
            /// ease-out and fading linearly. down lowers the tips and raises the bends.
            /// </summary>
            private void Pinions(float t, bool down)
            {
                float spread = 1f - Mathf.Pow(1f - t, 3f);
                float fade = 1f - t;
                for (int side = -1; side <= 1; side += 2)
                    for (int feather = 0; feather < 4; feather++)
                    {
                        Vector3 outward = east * side;
                        Vector3 root = to + outward * 0.11f - up * 0.13f;
                        Vector3 tip = to + outward * (0.22f + 0.39f * spread) +
                            up * ((down ? -0.15f : 0.17f) + feather * 0.14f + 0.12f * t);
                        Plume(root, root + outward * 0.42f + up * (down ? 0.55f : -0.13f), tip, 0.045f * fade,
                            feather == 3 ? hot : hue, fade);
                    }
            }

            /// <summary>
            /// count plumes and shards fan out from to, or collapse inward when inward is set.
            /// </summary>
            private void Split(float t, int count, bool inward)
            {
                float spread = inward ? Mathf.Pow(1f - t, 2f) : 1f - Mathf.Pow(1f - t, 3f);
                float fade = 1f - t;
                for (int i = 0; i < count; i++)
                {
                    Vector3 ring = Around(i * Tau / count + 0.34f);
                    Vector3 tip = to + ring * (0.13f + 0.39f * spread) + up * (0.12f + 0.24f * Mathf.Sin(i * 3.7f));
                    Plume(to + ring * 0.11f, tip + up * 0.26f, tip, 0.038f * fade, hue, fade);
                    Shard(tip, (ring + up * 0.44f) * 0.29f * fade, 0.039f * fade, hot, 1.3f * fade);
                }
            }

            /// <summary>
            /// count plumes rise round the target, lengthening as t grows or shrinking when falling
            /// is set, with a shard climbing each one.
            /// </summary>
            private void Column(float t, bool falling, int count)
            {
                float swell = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.64f));
                float height = falling ? 1f - t : t;
                for (int i = 0; i < count; i++)
                {
                    Vector3 ring = Around(i * Tau / count + 0.34f);
                    Vector3 root = to + ring * (0.14f + 0.15f * Noise(i)) - up * 0.31f;
                    Vector3 tip = root + up * (0.54f + 0.67f * height + 0.27f * Noise(i + 4));
                    Plume(root, root + up * 0.47f + ring * (falling ? 0.11f : -0.23f), tip, 0.056f * swell,
                        i % 3 == 0 ? hot : hue, swell);
                    Shard(Vector3.Lerp(root, tip, height), up * 0.23f * swell, 0.023f * swell, hue, 1.6f * swell);
                }
            }

            /// <summary>
            /// Paired plumes sweep across the target along world east, or up when vertical is set.
            /// reverse runs the sweep the other way.
            /// </summary>
            private void Fold(float t, bool vertical, bool reverse)
            {
                float travel = reverse ? 1f - t : t;
                float swell = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.68f));
                Vector3 along = vertical ? up : east;
                Vector3 across = vertical ? east : up;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 center = to + along * (travel - 0.5f) * 0.76f;
                    Vector3 edge = center + across * side * (0.07f + 0.38f * swell);
                    Plume(center - along * 0.42f, edge - along * 0.32f, edge, 0.068f * swell, hue, swell);
                    Plume(edge, edge + along * 0.19f, center + along * 0.17f, 0.031f * swell, hot, swell);
                }
            }

            /// <summary>
            /// Three plumes pull from a shrinking outer ring to a point above the target, with
            /// shards riding up when rise is set or down otherwise.
            /// </summary>
            private void Bind(float t, bool rise)
            {
                float pull = 1f - Mathf.Pow(1f - t, 3f);
                float fade = 1f - t;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ring = Around(i * Tau / 3f + 0.55f * t);
                    Vector3 low = to + ring * (0.56f - 0.32f * pull) - up * 0.28f;
                    Vector3 high = to - ring * 0.12f + up * (rise ? 0.79f : 0.38f);
                    Plume(low, to + ring * 0.51f + up * 0.38f, high, 0.058f * fade, hue, fade);
                    Shard(Vector3.Lerp(rise ? low : high, rise ? high : low, pull), up * 0.2f * fade, 0.032f * fade, hot, fade);
                }
            }

            /// <summary>
            /// Each slash starts 0.16 of t after the one before and alternates direction along
            /// world east.
            /// </summary>
            private void Crosswind(float t, int slashes)
            {
                for (int i = 0; i < slashes; i++)
                {
                    float u = Mathf.Clamp01(t * 1.45f - i * 0.16f);
                    float swell = Mathf.Sin(Mathf.PI * u);
                    Vector3 direction = east * (i % 2 == 0 ? 1 : -1);
                    Vector3 center = to + direction * (u - 0.5f) * 0.78f + up * (0.42f - 0.67f * u);
                    Plume(center - direction * 0.4f + up * 0.26f, center + up * 0.11f,
                        center + direction * 0.29f - up * 0.24f, 0.083f * swell, hue, swell);
                    Plume(center - direction * 0.38f + up * 0.28f, center + up * 0.14f,
                        center + direction * 0.28f - up * 0.2f, 0.022f * swell, hot, swell);
                }
            }

            /// <summary>
            /// Up to eight arcs leap from round the target. inward runs them backward, landing on
            /// the centre instead of leaving it.
            /// </summary>
            private void Fountain(float t, bool inward)
            {
                float travel = inward ? 1f - t : t;
                float swell = Mathf.Sin(Mathf.PI * t);
                for (int i = 0; i < (detail > 0f ? 8 : 4); i++)
                {
                    Vector3 ring = Around(i * 2.4f);
                    Vector3 Drop(float v) => to - up * 0.25f + ring * (0.49f * v) +
                        up * (Mathf.Sin(Mathf.PI * v) * (0.43f + 0.38f * Noise(i)));
                    float tail = Mathf.Clamp01(travel + (inward ? 0.33f : -0.33f));
                    Plume(Drop(tail), Drop((tail + travel) * 0.5f) + up * 0.065f, Drop(travel), 0.038f * swell, hue, swell);
                    Shard(Drop(travel), (Drop(travel) - Drop(tail)) * 0.32f, 0.018f * swell, hot, swell);
                }
            }

            /// <summary>
            /// Maps source names to the shared impact shapes and returns false for any other name,
            /// so Impact falls through to its generic effects. Some names combine two shapes.
            /// </summary>
            private bool SignatureHit(float t)
            {
                switch (sourceName)
                {
                    case "Astral Oracle": Crown(to, t, 7, false); break;
                    case "Astral Weaver": Bloom(to, t, 4, 0.7f, true); break;
                    case "Celestial Luminary": Column(t, false, 3); break;
                    case "Solara, the Ascendant": Column(t, true, 7); break;
                    case "Hive Seer": Bloom(to, t, 3, 0.48f, true); break;
                    case "Rift Marauder": Rift(t); break;
                    case "Void Hunter": Split(t, 3, true); break;
                    case "Dusk Owl": Pinions(t, true); break;
                    case "Mist": SurgeFront(t, false, false); break;
                    case "Triage": Bloom(to, t, 5, 0.65f, false); break;
                    case "Ash Phoenix": Pinions(t, false); break;
                    case "Crystal Stag": Crown(to, t, 6, false); break;
                    case "Rootling": Bloom(to, t, 3, 0.44f, false); break;
                    case "Grove Sentinel": Bloom(to, t, 6, 0.84f, true); break;
                    case "Pebble Pup": Split(t, 3, false); break;
                    case "Granite Guard": Fracture(t); break;
                    case "Magma Lizard": Fracture(t); break;
                    case "Evolved Lizard":
                        Fracture(t);
                        Column(t, false, 3);
                        break;
                    case "Cinder Fox": Split(t, 4, false); break;
                    case "Tidal Ray": Pinions(t, true); break;
                    case "Tide Otter": SurgeFront(t, false, false); break;
                    case "Coralback": Crown(to, t, 5, true); break;
                    case "The Abyssal Leviathan": SurgeFront(t, true, true); break;
                    case "Spark Hare": Arc(to + up * 0.47f + east * 0.25f, to, 0.039f, 1f - t, 17); break;
                    case "Thunder Ram":
                        Fracture(t);
                        ContactFan(t, 1f - Mathf.Pow(1f - t, 3f));
                        break;
                    case "Storm Golem": Arc(to + up * 0.92f, to, 0.063f, 1f - t, (int)(t * 7f)); break;
                    case "Storm Prowler": Split(t, 4, true); break;
                    case "Chrono Sentinel": Fold(t, false, true); break;
                    case "Celestial Guardian": Pinions(t, true); break;
                    case "Water Elemental": Fountain(t, true); break;
                    case "Coral heal": Bloom(to, t, 7, 0.48f, false); break;
                    case "Tidal heal": SurgeFront(t, false, true); break;
                    case "Storm Prowler discharge": Crosswind(t, 2); break;
                    case "Storm Golem discharge": Fracture(t); break;
                    case "Runic restoration": Crown(to, t, 4, false); break;
                    case "Blood Offering": Fountain(t, false); break;
                    case "Mind Control": Bind(t, false); break;
                    case "Greed": Fountain(t, true); break;
                    case "Potion of Fury": Column(t, false, 4); break;
                    case "Potion of Fortitude": Bloom(to, t, 5, 0.62f, true); break;
                    case "Potion of Clarity": Fountain(t, false); break;
                    case "Against All Odds": Crown(to, t, 7, false); break;
                    case "Renewed Hope": Bloom(to, t, 8, 0.63f, false); break;
                    case "Resurrection":
                        Column(t, false, 6);
                        Pinions(t, false);
                        break;
                    case "Tactical Retreat": Fold(t, true, false); break;
                    case "Phase Shift": Fold(t, false, true); break;
                    case "Spell Reflection": Fold(t, false, false); break;
                    case "Vanguard Blessing": Bind(t, true); break;
                    case "Shifting Borders": SurgeFront(t, false, false); break;
                    // The label uses a typographic apostrophe, so the identity string must contain
                    // that same character to match.
                    case "Titan’s Blessing":
                        Crown(to, t, 6, false);
                        Fracture(t);
                        break;
                    case "Death Sentence": Crosswind(t, 1); break;
                    case "Desperate Measures": Crosswind(t, 2); break;
                    case "Easy Prey": Split(t, 5, true); break;
                    case "Volcanic Evolution": Column(t, false, 5); break;
                    case "Inferno Strike": Fountain(t, false); break;
                    case "Nuke":
                        Column(t, false, 7);
                        Fracture(t);
                        break;
                    case "Thunderstorm":
                        // side runs -1, 0 and 1, so this draws three bolts.
                        for (int side = -1; side <= 1; side++)
                            Arc(to + up * 0.97f + east * side * 0.43f, to + east * side * 0.19f, 0.035f, 1f - t, side + 9);
                        break;
                    case "Arcane Overload": Split(t, 8, false); break;
                    case "Perfect Replica": Fold(t, true, false); break;
                    case "Cosmic Execution": Crosswind(t, 2); break;
                    case "Battle Resonance": SurgeFront(t, false, true); break;
                    case "Second Chance": Fountain(t, true); break;
                    case "Territorial Collapse": Split(t, 4, true); break;
                    default: return false;
                }
                return true;
            }

            /// <summary>
            /// Melee or close-range delivery from origin. It sets contact so the impact uses the
            /// contact variants, then re-aims from origin. The tip moves along a bowed path at t²,
            /// so the swing speeds up. Example: at t = 0.5 the tip has covered 25% of the path.
            /// Elemental spirit casts use SendSpirit instead.
            /// </summary>
            internal void Sweep(Vector3 origin, float t)
            {
                contact = true;
                Aim(origin);
                Clear();
                if (SpiritStrike)
                {
                    SendSpirit(origin, t);
                    return;
                }
                Vector3 Edge(float u) =>
                    Vector3.Lerp(origin, to, u) + SwingBend(u) * Mathf.Sin(Mathf.PI * u);
                float u2 = t * t;
                Vector3 tip = Edge(u2);
                float width = 0.085f + 0.035f * t;
                if (kind == "StormFork" && u2 > 0.08f) Arc(origin, tip, 0.032f, 1.2f, (int)(t * 5f));
                for (int strand = 0, count = detail > 0f ? 3 : 1; strand < count; strand++)
                {
                    Vector3 prev = origin;
                    for (int i = 1; i <= 12; i++)
                    {
                        float u = i / 12f;
                        float r = u * u2;
                        Vector3 p = Edge(r) + Radial(strand * 2.094f + r * 4f + t * 3f) * (0.08f * Mathf.Sin(Mathf.PI * u) * t);
                        Stem(prev, p, 0.006f + width * u * 0.5f, 0.006f + width * u * 0.56f,
                            strand == 0 ? hot : hue, 1.1f, 0.36f);
                        if (detail > 0f && i % 3 == 0 && strand > 0) Shard(p, Radial(i + strand) * 0.05f * t, 0.012f * t, hue, 1.25f);
                        prev = p;
                    }
                }
                if (kind == "Burn") Flame(tip, t);
                Core(tip, width, 1f);
                Show(tip, 1.6f);
            }

            /// <summary>
            /// Draws flight progress t, which Tick also reads when automatic. It tries InFlight and
            /// then SignatureFlight before the generic trail. Transfer takes its own plume head and
            /// light level, and other kinds end with a core.
            /// </summary>
            internal void Fly(float t)
            {
                Clear();
                flight = t;
                if (InFlight(t) || SignatureFlight(t)) return;
                Vector3 p = Path(t);
                bool freeze = kind == "Freeze", burn = kind == "Burn", storm = kind == "StormFork";
                float width = kind == "Spark" ? 0.083f : burn ? 0.155f : 0.12f;
                if (burn) Flame(p, t);
                else if (storm) Arc(from, p, 0.044f, 1.4f, (int)(t * 4f) * 17);
                else for (int strand = 0, count = detail <= 0f ? 1 : kind == "Astral" ? 3 : 2;
                    strand < count; strand++)
                {
                    Vector3 prev = p;
                    for (int i = 1; i <= 12; i++)
                    {
                        float u = i / 12f;
                        float trail = Mathf.Clamp01(t - u * 0.56f);
                        // "Mastermind" winds its strands the opposite way; the other kinds share
                        // one direction and twist rate.
                        float turn = Tau * strand / count + u * (kind == "Mastermind" ? -7f : 5f) + t * 4f;
                        float coil = freeze ? 0.025f : 0.074f;
                        // The coil fades in over the first eighth of trail progress, so trails
                        // leave the caster tight.
                        Vector3 center = Path(trail) + Radial(turn) * (coil * Mathf.Sin(Mathf.PI * u) * Mathf.Clamp01(trail * 8f));
                        float radius = freeze ? 0.024f : 0.019f;
                        Stem(prev, center, radius * (1.08f - u), radius * (1f - u), strand == 0 ? hot : hue,
                            1.65f * (1f - 0.7f * u));
                        prev = center;
                    }
                }
                if (freeze)
                {
                    Shard(p, axis * 0.71f, 0.093f, hue, 1.35f);
                    for (int i = 0; i < 4; i++)
                        Shard(p - axis * 0.17f + Radial(i * 1.57f) * 0.064f, axis * 0.19f, 0.027f, hot, 1.2f);
                }
                if (kind is "Astral" or "RuneHeal" or "Mastermind")
                    Orbit(p, kind == "RuneHeal" ? 0.17f : 0.19f, t * (kind == "Mastermind" ? -4f : 3f),
                        1.65f, kind == "RuneHeal");
                if (kind == "Guardian")
                    for (int i = 0, c = 4; i < c; i++)
                    {
                        Vector3 rib = Radial(Tau * i / c + t * 4f);
                        Shard(p + rib * 0.135f, axis * 0.24f + rib * 0.18f, 0.023f, hue, 1.65f);
                    }
                if (detail > 0f)
                {
                    for (int mote = 0; mote < (detail > 0.4f ? 16 : 6); mote++)
                    {
                        float y = Mathf.Repeat(Noise(mote) + t * 0.74f, 1f);
                        float trail = Mathf.Clamp01(t - y * 0.49f);
                        Vector3 rib = Radial(mote * 2.4f + t);
                        Vector3 p2 = Path(trail) + rib * (0.055f + 0.15f * y);
                        Shard(p2, (burn ? Vector3.up : axis) * (0.032f + 0.055f * y),
                            0.013f * (1f - y), mote % 3 == 0 ? hot : hue, 1.7f);
                    }
                }
                // A healing glow at the target fades out as the cast travels.
                if (healing) Glow(to + Vector3.up * 0.15f, 0.46f, hue, 0.4f * (1f - t));
                if (kind == "Transfer")
                {
                    for (int j = 0; j < 3; j++)
                    {
                        Vector3 rib = Radial(j * Tau / 3f + t * 4f);
                        Plume(p - axis * 0.28f, p + rib * 0.11f, p + axis * 0.07f, 0.031f,
                            j == 0 ? hot : hue, 1f);
                    }
                    Glow(p, 0.21f, hue, 0.41f);
                    Show(p, 1.4f);
                    return;
                }
                Core(p, freeze ? 0.066f : width, 1f);
                Show(p, 2.6f);
            }

            /// <summary>
            /// Switches to automatic flight and draws the starting frame. Tick then advances it and
            /// lands it.
            /// </summary>
            internal void Send() { automatic = true; Fly(0f); }

            /// <summary>
            /// Starts the impact phase at the current to, asking EnergySurface.Sparks for 5, 9 or
            /// 14 sparks by accent and healing, then draws Impact at t = 0.
            /// </summary>
            internal void Land(bool accent = false)
            {
                accentOnly = accent;
                landed = true;
                age = 0f;
                EnergySurface.Sparks(to, ink, accent ? 5 : healing ? 9 : 14,
                    healing ? 0.6f : 1.25f);
                Impact(0f);
            }

            /// <summary>
            /// Ground ripple expanding from 0.065 to radius on an ease-out, fading linearly. Ring 0
            /// is continuous. Rings 1 and 2 break wherever their wave falls to 0.17 or below and
            /// stand taller where it peaks.
            /// </summary>
            internal void Wave(Vector3 center, float radius, float t)
            {
                Clear();
                float r = 1f - Mathf.Pow(1f - t, 2f), fade = 1f - t;
                float near = Mathf.Lerp(0.065f, radius, r);
                for (int ring = 0; ring < (detail > 0f ? 3 : 1); ring++)
                {
                    Vector3 prev =
                        center;
                    for (int i = 0; i <= 48; i++)
                    {
                        float a = i * Tau / 48f + ring * 2.1f + t * (ring == 1 ? -1f : 1f);
                        float beat = 0.5f + 0.5f * Mathf.Sin(3f * a + ring * 2 + t * 4f);
                        float relief = ring == 0 ? 0.014f : 0.035f + (0.12f + 0.07f * ring) * beat * r;
                        Vector3 p = center + Around(a) * near * (1f - 0.08f * ring +
                            0.025f * Mathf.Sin(5f * a + t * 6f)) + Vector3.up * relief;
                        if (i > 0 && (ring == 0 || beat > 0.17f))
                        {
                            float w = (ring == 0 ? 0.034f : 0.021f) * fade * (0.32f + beat);
                            Stem(prev, p, w, w * 0.82f, ring == 1 ? hot : hue, fade * (0.52f + beat));
                        }
                        prev = p;
                    }
                }
                Glow(center + Vector3.up * 0.065f, 0.26f + 0.31f * r, hue, 0.35f * fade);
                Show(center + Vector3.up * 0.23f, 1.2f * fade);
            }

            /// <summary>
            /// Two fans at the contact point, growing with q. Storm throws bolts until t = 0.65,
            /// earth raises shards, and other kinds pour streams of 12 segments.
            /// </summary>
            private void ContactFan(float t, float q)
            {
                Vector3 across = Vector3.Cross(Vector3.up, axis).normalized;
                if (across.sqrMagnitude < 0.5f) across = Vector3.right;
                float fade = 1f - t;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 r = across * side;
                    Vector3 end = to + r * (0.18f + 0.26f * q) + Vector3.up * 0.06f;
                    Glow(end, 0.16f * fade, hue, 1.8f * fade);
                    if (kind == "StormFork")
                    {
                        if (t < 0.65f) Arc(to, end + Vector3.up * (0.32f + 0.12f * side), 0.047f,
                            1.6f * fade, side + 11 + (int)(t * 6f));
                        continue;
                    }
                    for (int prong = 0, len = detail > 0f ? 3 : 2; prong < len; prong++)
                    {
                        float height = 0.36f + 0.19f * prong + 0.055f * side;
                        if (kind == "Earth")
                        {
                            Vector3 root = to + r * (0.23f + 0.1f * prong) + axis * (prong - 1) * 0.14f - Vector3.up * 0.33f;
                            Vector3 rise = Vector3.up * (height * (0.28f + 0.72f * q)) + r * 0.19f;
                            Shard(root + rise * 0.48f, rise * fade, 0.095f * fade, hue, 1.4f);
                            Shard(root + rise * (0.55f + 0.58f * q), rise * 0.16f * fade, 0.032f * fade, hot, 1.5f);
                            continue;
                        }
                        // Water rises and falls back; other kinds keep climbing.
                        bool riseFall = kind == "Water";
                        Vector3 previous = to;
                        for (int i = 1; i <= 12; i++)
                        {
                            float u = i / 12f;
                            float distance = u * (0.34f + 0.66f * q);
                            // Example: water reaches its peak of about 0.52 × height near distance
                            // 0.58 and falls back to 0.25 × height by distance 1. Other kinds keep
                            // climbing linearly.
                            float lift = riseFall
                                ? height * (1.8f * distance - 1.55f * distance * distance)
                                : height * distance;
                            Vector3 p = to + r * ((0.43f + 0.08f * prong) * Mathf.Sin(distance * (riseFall ? 1.42f : 2.2f))) +
                                Vector3.up * (lift + 0.22f * t) + axis * ((prong - 1) * 0.14f * distance +
                                    0.05f * Mathf.Sin(7f * distance + t * 6f));
                            float radius = (0.011f + 0.055f * Mathf.Sin(Mathf.PI * u)) * fade;
                            Stem(previous, p, radius, radius * 0.75f, prong == 0 ? hot : hue,
                                1.7f * fade, 0.48f * fade);
                            previous = p;
                        }
                        Glow(previous, 0.064f * fade, hot, 1.3f * fade);
                    }
                }
            }

            /// <summary>
            /// Drops fall onto the target, each during its own window. Example: a drop whose Noise
            /// is 0.5 falls between t = 0.235 and 0.715. After 73% of its fall, each drop adds a
            /// small splash that shrinks away.
            /// </summary>
            private void Shower(float t)
            {
                int count = detail <= 0f ? 6 : detail < 0.5f ? 13 : 24;
                for (int mote = 0; mote < count; mote++)
                {
                    float u = (t - 0.47f * Noise(mote + 15)) / 0.48f;
                    if (u < 0f || u > 1f) continue;
                    Vector3 p = to + Around(mote * 2.4f) * (0.12f + 0.31f * Noise(mote + 1)) + Vector3.up * -0.29f;
                    Vector3 fall = Vector3.up * (1.25f + 0.46f * Noise(mote + 4)) + Vector3.right * 0.15f;
                    Vector3 head = p + fall * (1f - u * u);
                    float fade = Mathf.Sin(Mathf.PI * u);
                    Stem(head, head + fall * 0.17f, 0.023f * fade, 0.002f, hot, 2f, 0.65f);
                    Stem(head, head + fall * 0.11f, 0.035f * fade, 0.004f, hue, 1.1f, 0.21f);
                    if (u > 0.73f)
                    {
                        float rise = (u - 0.73f) / 0.27f;
                        Vector3 spray = Around(mote * 2.4f) * 0.09f + Vector3.up * 0.06f;
                        Stem(p, p + spray * (0.3f + rise), 0.022f * (1f - rise), 0.001f, hot, 1.4f,
                            0.5f * (1f - rise));
                    }
                }
            }

            /// <summary>
            /// Two wings of six feathers, or three at zero detail. They spread with q, rise with t
            /// and thin out to nothing at t = 1.
            /// </summary>
            private void Wings(float t, float q)
            {
                for (int side = -1; side <= 1; side += 2)
                    for (int feather = 0, count = detail > 0f ? 6 : 3; feather < count; feather++)
                    {
                        float height = feather / (detail > 0f ? 5f : 2f);
                        Vector3 origin = to + Vector3.right * side * 0.12f + Vector3.up * (t * 0.37f - 0.14f);
                        Vector3 prev = origin;
                        for (int i = 1; i <= 12; i++)
                        {
                            float u = i / 12f;
                            Vector3 p = origin + Vector3.right * side * (0.32f + 0.32f * height) * (0.32f + 0.68f * q) * u
                                + Vector3.up * (u * u * (0.11f + 0.66f * height + 0.25f * t) + 0.12f * Mathf.Sin(Mathf.PI * u))
                                + Vector3.forward * (0.24f * u * (1f - height));
                            float radius = (0.006f + 0.046f * Mathf.Sin(Mathf.PI * u)) * (1f - t);
                            Stem(prev, p, radius, radius * 0.78f, feather % 3 == 0 ? hot : hue,
                                1.6f * (1f - t), 0.55f * (1f - t));
                            prev = p;
                        }
                    }
            }

            /// <summary>
            /// Three spiral arms of 24 segments about the target, with a hot rib beside each.
            /// Energy peaks early and dies at t = 1.
            /// </summary>
            private void Rift(float t)
            {
                float energy = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.62f));
                for (int arm = 0; arm < 3; arm++)
                {
                    Vector3 prev = to;
                    for (int i = 0; i <= 24; i++)
                    {
                        float u = i / 24f;
                        float turn = (arm + u * 0.94f) * Tau / 3f + t * 4f;
                        Vector3 p = to + Vector3.right * (Mathf.Cos(turn) *
                            (0.16f + 0.052f * Mathf.Sin(turn * 5f + t * 6f)) * energy) +
                            Vector3.up * (Mathf.Sin(turn) * 0.69f + 0.18f) +
                            Vector3.forward * (0.14f * Mathf.Cos(turn) +
                                0.048f * Mathf.Sin(4f * turn + t * 5f));
                        float radius = 0.048f * energy * Mathf.Sin(Mathf.PI * u);
                        if (i > 0)
                            Stem(prev, p, radius, radius * 0.87f, hue, 2.4f * energy, 0.64f * energy);
                        if (i > 0)
                        {
                            Vector3 rib = Vector3.forward * (0.06f * Mathf.Sin(turn * 3f + t * 8f)) +
                                Vector3.right * (0.048f * Mathf.Cos(5f * turn));
                            Stem(prev + rib, p + rib, radius * 0.38f, radius * 0.22f, hot,
                                1.45f * energy, 0.45f * energy);
                        }
                        prev = p;
                    }
                }
            }

            /// <summary>
            /// Quadratic Bézier from a to b pulled toward bend, drawn as 10 or 6 stems. The radius
            /// follows sin(πu) plus a small base, so the ends stay thin but never zero.
            /// </summary>
            private void Plume(Vector3 a, Vector3 bend, Vector3 b, float width, Color color, float fade)
            {
                Vector3 prev = a;
                for (int seg = 1, len = detail > 0.4f ? 10 : 6; seg <= len; seg++)
                {
                    float u = seg / (float)len, v = 1f - u;
                    Vector3 p = a * (v * v) + bend * (2f * u * v) + b * (u * u);
                    float radius = width * (0.04f + Mathf.Sin(Mathf.PI * u));
                    Stem(prev, p, radius, radius * 0.72f, color, 1.9f * fade, 0.52f * fade);
                    prev = p;
                }
            }

            /// <summary>
            /// Strands swirl round the target. Drain pulls them in and down as t grows, Mend keeps
            /// them low and narrow, and Surge flings them wide. Mend and Surge also tip each strand
            /// with a spike.
            /// </summary>
            private void Channel(float t)
            {
                bool drain = kind == "Drain", mend = kind == "Mend", surge = kind == "Surge";
                float lift = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.72f));
                float fill = drain ? 1f - t : t;
                for (int strand = 0, count = detail <= 0f ? 3 : mend ? 4 : 6; strand < count; strand++)
                {
                    float angle = Tau * strand / count + fill * (surge ? 0.45f : 2.5f);
                    Vector3 ring = Around(angle);
                    Vector3 low = to + ring * (drain ? 0.54f : 0.32f) + Vector3.up * -0.28f;
                    Vector3 high = to + Around(angle + 0.87f) * (surge ? 0.42f : 0.075f) +
                                   Vector3.up * (0.22f + 0.53f * fill + 0.19f * Noise(strand));
                    Vector3 middle = to + Around(angle + 0.47f) * (0.53f - 0.21f * fill) + Vector3.up * (mend ? 0.12f : 0.34f * fill);
                    if (drain) high = Vector3.Lerp(to, high, fill);
                    Plume(Vector3.Lerp(low, middle, fill * 0.72f), middle, high,
                        0.056f * lift, strand % 3 == 0 ? hot : hue, lift);
                    if (mend || surge)
                    {
                        Vector3 front = (high - middle).normalized * (0.14f * lift);
                        Shard(high, front, 0.021f * lift, hot, 1.5f * lift);
                    }
                }
            }

            /// <summary>
            /// Cracked shards burst outward from below the target on an ease-out, fading as 1 − t.
            /// </summary>
            private void Fracture(float t)
            {
                float expand = 1f - Mathf.Pow(1f - t, 3f);
                float fade = 1f - t;
                for (int shard = 0; shard < (detail <= 0f ? 4 : 8); shard++)
                {
                    Vector3 ring = Around(shard * 2.4f);
                    Vector3 root = to + Vector3.up * -0.29f + ring * 0.06f;
                    Vector3 tip = root + ring * (0.19f * expand) +
                                  Around(shard * 2.4f + 1.57f) * 0.084f;
                    Vector3 high = root + ring * ((0.33f + 0.17f * Noise(shard)) * expand);
                    Stem(root, tip, 0.036f * fade, 0.024f * fade, hue, 1.8f * fade);
                    Stem(tip, high, 0.024f * fade, 0.002f, hot, 1.5f * fade);
                    Shard(high + Vector3.up * (Mathf.Sin(Mathf.PI * t) * (0.14f + 0.27f * Noise(shard + 2))),
                        ring * 0.13f * fade, 0.044f * fade, hue, fade);
                }
            }

            /// <summary>
            /// Impact dispatch at to, in a fixed order: Clash uses Rebound, a contact spirit strike
            /// uses SpiritHit, then Etch, Resonate and SignatureHit each take over if they claim
            /// the cast. Otherwise the generic layers, each chosen by kind, are stacked into one
            /// frame, followed by a burst of motes and a core, or a small glow for accents and
            /// Transfer.
            /// </summary>
            private void Impact(float t)
            {
                Clear();
                float fade = (1f - t) * (1f - t);
                float power = 1f - Mathf.Pow(1f - t, 3f);
                if (kind == "Clash") { Rebound(t); return; }
                if (contact && SpiritStrike) { SpiritHit(t); return; }
                if (Etch(t) || Resonate(t)) return;
                if (SignatureHit(t)) { Glow(to, 0.32f, hue, 0.53f * fade); Show(to, 2.1f * fade); return; }
                if (contact) ContactFan(t, power);
                if (kind == "Drain" || kind == "Mend" || kind == "Surge" || kind == "Mana") Channel(t);
                if (kind == "Fracture") Fracture(t);
                if (kind == "Rain") Shower(t);
                if (kind == "Ascent") Wings(t, power);
                if (kind == "Rift") Rift(t);
                // The is-pattern groups all five names, so contact excludes every one of them, not
                // just the first.
                if (!contact && kind is "Water" or "Earth" or "Mist" or "Triage" or "Restore")
                    for (int strand = 0; strand < 3; strand++)
                    {
                        Vector3 prev = to;
                        for (int i = 0; i <= 14; i++)
                        {
                            float u = i / 14f;
                            float a = strand * Tau / 3f + t * 4f + u * 2.5f;
                            Vector3 p = to + Vector3.up * (-0.29f + 0.66f * t + 0.32f * u) +
                                Around(a) * (0.19f + 0.09f * Mathf.Sin(Mathf.PI * u));
                            if (i > 0) Stem(prev, p, 0.018f * Mathf.Sin(Mathf.PI * u), 0.015f * Mathf.Sin(Mathf.PI * u),
                                strand == 0 ? hot : hue, 1.5f * (1f - t));
                            prev = p;
                        }
                    }
                if (kind == "StormFork" && t < 0.32f) Arc(from, to, 0.038f, 1f - t / 0.32f, 53);
                if (kind is "Astral" or "RuneHeal" or "Mastermind")
                    Orbit(to, kind == "Mastermind" ? 0.4f * (1f - power) + 0.06f : 0.11f + 0.26f * power,
                        t * 4f, 1.65f * (1f - t), kind == "RuneHeal");
                if (kind == "Shelter")
                    for (int i = 0, count = detail > 0f ? 8 : 4; i < count; i++)
                    {
                        Vector3 radial = Around(i * Tau / count + 0.33f * t);
                        Vector3 Rib(float s) => to + radial * (0.43f * Mathf.Cos(s * 1.46f)) +
                            Vector3.up * (0.78f * Mathf.Sin(s * 1.46f) - 0.31f);
                        Vector3 prev = Rib(0);
                        for (int step = 1; step <= 10; step++)
                        {
                            float along = step * 0.1f * (0.24f + 0.76f * power);
                            Vector3 p = Rib(along);
                            Stem(prev, p, 0.035f * (1f - along) + 0.009f, 0.026f * (1f - along) + 0.008f,
                                hue, 1.65f * (1f - t), 0.55f * (1f - t));
                            prev = p;
                        }
                        Glow(prev, 0.05f * (1f - t), hot, 1.2f * (1f - t));
                    }
                if (!contact && kind == "Earth")
                    for (int shard = 0; shard < 5; shard++)
                    {
                        Vector3 ring = Around(shard * Tau / 5f);
                        Shard(to + ring * 0.24f + Vector3.up * (0.09f * power),
                            (0.4f * Vector3.up + 0.14f * ring) * (1f - t), 0.065f * (1f - t), hue, 1.2f);
                    }
                if (kind == "Freeze")
                    for (int shard = 0; shard < 6; shard++)
                    {
                        Vector3 direction = (Around(shard * Tau / 6f) +
                            Vector3.up * (0.32f + Noise(shard))).normalized;
                        Shard(to + direction * (0.12f + power * 0.22f), direction * 0.31f * (1f - t),
                            0.043f * (1f - t), hue, 1.8f);
                    }
                if (kind == "Burn" && detail > 0f)
                    for (int lick = 0; lick < 5; lick++)
                    {
                        Vector3 p = to + Around(lick * 2.4f) * (0.16f * power) +
                            Vector3.up * (0.04f + 0.42f * t * Noise(lick + 2));
                        Glow(p, 0.18f * (1f - t), hue, 1.5f * (1f - t));
                    }
                // Accent impacts draw 7 motes, or 3 at zero detail. Full impacts draw 5, 10 or 21
                // by detail.
                for (int mote = 0, count = accentOnly ? detail > 0f ? 7 : 3 :
                    detail <= 0f ? 5 : detail < 0.4f ? 10 : 21; mote < count; mote++)
                {
                    Vector3 direction = Around(mote * 2.4f);
                    float lift = Noise(mote + 7);
                    direction = (direction + Vector3.up * (lift * 1.9f - 0.55f)).normalized;
                    Vector3 p = to + direction * (0.06f +
                        (kind == "Mastermind" ? 1f - power : power) * (0.15f + 0.31f * Noise(mote)));
                    // Healing motes rise with t, Burn motes rise more slowly, and all others sink
                    // with t².
                    p.y += healing ? 0.52f * t : kind == "Burn" ? 0.34f * t : -0.19f * t * t;
                    float width = kind == "Freeze" ? 0.20f : kind == "Guardian" ? 0.16f : 0.105f;
                    Shard(p, (healing ? Vector3.up : direction) * width * (1f - t),
                        width * 0.17f * (1f - t), mote % 4 == 0 ? hot : hue, 1.8f * (1f - t));
                }
                if (accentOnly || kind == "Transfer")
                {
                    Glow(to, 0.38f, hue, 0.48f * fade);
                    Show(to, 1.65f * fade);
                    return;
                }
                Core(to - axis * (healing ? 0f : 0.08f), 0.16f + 0.08f * power, fade);
                Show(to, 4f * fade);
            }

            /// <summary>
            /// Advances one frame. A landed cast runs Impact over its duration and stops at the
            /// end. An automatic cast advances its flight and lands when it reaches 1. A manually
            /// driven cast stops after more than a second with no redraw.
            /// </summary>
            internal void Tick()
            {
                if (landed)
                {
                    age += Time.deltaTime;
                    // The first matching test wins, so named kinds beat the contact and healing
                    // defaults. Example: Arrival lasts 0.385 seconds, so at age 0.1925 Impact
                    // receives u = 0.5.
                    float duration = kind == "Clash" ? 0.245f : kind is "Sole" ? 0.19f : kind is "Stamp" ? 0.28f : kind == "Arrival" ? 0.385f : kind == "Court seal" ? 0.46f : kind == "Farewell" ? 0.42f : kind is "Rain" or "Ascent" or "Rift" or "Drain" or "Mend" or "Surge" or "Mana" ? 0.62f : contact ? 0.44f : healing ? 0.55f : 0.35f;
                    float u = age / duration;
                    if (u >= 1f) { Stop(); return; }
                    Impact(u);
                    return;
                }
                if (automatic)
                {
                    // A whole automatic flight takes 0.16 seconds. Example: at 60 frames per
                    // second each frame adds about 0.104, so the cast lands on about the tenth
                    // frame.
                    float next = flight + Time.deltaTime / 0.16f;
                    if (next >= 1f) { Land(); return; }
                    Fly(next);
                }
                else if ((idle += Time.deltaTime) > 1f) Stop();
            }
        }
    }
}
