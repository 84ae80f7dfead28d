/*
 * Builds the courtyard's ambient effects at runtime from settings and a layout string.
 * CourtAmbience makes a leaf mesh and a leaf particle system, then synthesizes a looping wind clip
 * and plays it. CourtAtmosphere packs stair light, torch shafts, mast glows and motes into one
 * mesh of tagged quads for a custom shader, then feeds it per-frame settings and per-side ripple
 * times. CourtPlume starts droplet, smoke and ash emitters at a hit point and rescales their rates
 * whenever the leaf setting changes. CourtAmbience and CourtAtmosphere destroy the meshes,
 * materials and clip they create when they are destroyed.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    /// Courtyard ambience: leaves falling and turning over the court, and a looping wind sound
    /// generated at start.
    public sealed class CourtAmbience : MonoBehaviour
    {
        /// <summary>
        /// Runtime-created assets, kept so OnDestroy can release them.
        /// </summary>
        Mesh leaf;
        Material leafMat;
        AudioClip wind;

        void Start()
        {
            LeafFall();
            // Twelve seconds of wind, faded in and out at the ends, played as a loop.
            float[] buffer = new float[264600];
            // The fixed seed gives the same noise, and so the same clip, on every run.
            System.Random random = new System.Random(378);
            float smooth = 0, pressure = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                float t = i / 22050f;
                // fold rises from 0 at the first sample to 1 at the midpoint and falls back to 0,
                // so the loop seam joins silence to silence without a click.
                float fold = Mathf.Sin(i / (float)buffer.Length * Mathf.PI);
                float noise = (float)random.NextDouble() * 2 - 1;
                // Two one-pole low-pass filters run on the same white noise: smooth (0.013) keeps
                // a slow rumble, and pressure (0.085) follows faster and is mixed in at 0.073 as a
                // light hiss.
                smooth += (noise - smooth) * 0.013f;
                pressure += (noise - pressure) * 0.085f;
                // gust swings the rumble between 0.08 and 0.92 (0.5 ± 0.26 ± 0.16); at t = 0 it is
                // 0.5.
                float gust = 0.5f + 0.26f * Mathf.Sin(t * 0.91f) + 0.16f * Mathf.Sin(t * 2.17f);
                buffer[i] = (smooth * gust + pressure * 0.073f) * fold;
            }
            // The clip is mono and not streamed, so SetData fills it from the whole buffer at
            // offset 0.
            wind = AudioClip.Create("Wind in the cloister", buffer.Length, 1, 22050, false);
            wind.SetData(buffer, 0);

            var voice = gameObject.AddComponent<AudioSource>();
            voice.clip = wind;
            voice.loop = true;
            voice.volume = 0.13f;
            voice.Play();
        }

        void LeafFall()
        {
            leaf = new Mesh { name = "Autumn leaf" };
            // Rim points 0 to 5 run around the outline with small y offsets so the leaf is not
            // flat; index 6 is the centre.
            leaf.vertices = new[]
            {
                new Vector3(0f, 0f, -.5f),          // tail
                new Vector3(-.26f, .07f, -.12f),
                new Vector3(-.23f, 0f, .22f),
                new Vector3(0f, -.035f, .5f),       // point
                new Vector3(.23f, 0f, .21f),
                new Vector3(.24f, .06f, -.10f),
                Vector3.zero
            };
            // Each triple joins two neighbouring rim points to centre 6, and the last closes back
            // to 0.
            leaf.triangles = new[] { 0, 1, 6, 1, 2, 6, 2, 3, 6, 3, 4, 6, 4, 5, 6, 5, 0, 6 };
            leaf.RecalculateNormals();

            // new Material copies the loaded one, so the colour and cull changes leave the shared
            // asset untouched.
            leafMat = new Material(Resources.Load<Material>("Metal"));
            leafMat.color = Forge.Hex("BDA16A");
            // Culling is off so both faces draw; a single-sided leaf would vanish whenever its
            // back turned to the camera.
            leafMat.SetFloat("_Cull", (float)CullMode.Off);

            var stage = Forge.Node("Courtyard leaves", transform);
            stage.localPosition = new Vector3(-2, 2.8f, 2.4f);
            var drift = stage.gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first, so it runs only with the settings below
            // once Play is called.
            drift.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = drift.main;
            main.loop = true;
            main.startLifetime = 4;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.13f);
            // Start speed is zero, so all motion comes from the velocity, rotation and noise
            // modules below.
            main.startSpeed = 0;
            // The alive count is the rate times the 4 s lifetime, so any leaf rate above 9 per
            // second reaches this cap of 36.
            main.maxParticles = 36;
            main.prewarm = true;
            // World space leaves falling leaves in place if the court object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = drift.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(17f, 0.3f, 7);
            var emission = drift.emission;
            // LeafRate is read once here, so later changes to it do not reach this emitter.
            emission.rateOverTime = CourtSettings.LeafRate;
            var velocity = drift.velocityOverLifetime;
            velocity.enabled = true;
            // Over its 4 s life a leaf drifts 2.4 units in x, falls 2.84 in y and moves 0.72
            // toward -z.
            velocity.x = 0.6f;
            velocity.y = -0.71f;
            velocity.z = -0.18f;
            var spin = drift.rotationOverLifetime;
            spin.enabled = true;
            spin.separateAxes = true;
            spin.x = 1.8f;
            spin.y = 1.05f;
            spin.z = 1.3f;
            var flutter = drift.noise;
            flutter.enabled = true;
            flutter.strength = 0.20f;
            flutter.frequency = 0.62f;

            var meshRenderer = drift.GetComponent<ParticleSystemRenderer>();
            meshRenderer.renderMode = ParticleSystemRenderMode.Mesh;
            meshRenderer.mesh = leaf;
            meshRenderer.sharedMaterial = leafMat;

            // The layout letters fold into two classes: C and R become R, and A and T become I.
            string sides = "-court=" + Battlefields.Layout().Replace("C", "R");
            sides = sides.Replace("A", "I").Replace("T", "I");

            // When both sides are I, emission is turned off and the system is never played.
            if (sides == "-court=II")
            {
                emission.enabled = false;
                return;
            }

            // With one R side, the box narrows from 17 to 6 wide and moves to local x = 7 for "IR"
            // or -8 for "RI". Any other string keeps the full box at x = -2.
            if (sides == "-court=IR" || sides == "-court=RI")
            {
                stage.localPosition = new Vector3(sides == "-court=IR" ? 7f : -8f, 2.8f, 2.4f);
                shape.scale = new Vector3(6f, 0.3f, 7);
            }
            drift.Play();
        }

        void OnDestroy()
        {
            // Unity's object checks skip any asset that was never created.
            if (leaf) Destroy(leaf);
            if (leafMat) Destroy(leafMat);
            if (wind) Destroy(wind);
        }
    }

    /// Light slabs over the stair treads, shafts from the torches, glows on the masts and a band of
    /// motes, merged into one mesh and drawn with the CourtAtmosphere shader.
    internal sealed class CourtAtmosphere : MonoBehaviour
    {
        Mesh geometry;
        Material material;
        MeshRenderer surface;

        /// <summary>
        /// layout needs at least two characters: the first themes the side at negative x and the
        /// second the side at positive x. If the shader is missing or unsupported, the component
        /// disables itself and leaves material and surface null, which makes Ripple and LateUpdate
        /// return early.
        /// </summary>
        internal void Build(string layout)
        {
            var shader = Resources.Load<Shader>("CourtAtmosphere");
            if (!shader || !shader.isSupported) { enabled = false; return; }

            // Each side adds 143 quads (2 floor slabs, 4 steps, 26 tread slabs, 3 shafts, 40 mast
            // glows and spokes, up to 2 plinths and 66 motes). Both sides give 286 quads, 1144
            // vertices and 1716 indices, all within these capacities.
            var weave = new Weave
            {
                vertices = new System.Collections.Generic.List<Vector3>(1536),
                basis = new System.Collections.Generic.List<Vector2>(1536),
                settings = new System.Collections.Generic.List<Vector4>(1536),
                triangles = new System.Collections.Generic.List<int>(2304)
            };
            addSide(-1, layout[0], ref weave);
            addSide(1, layout[1], ref weave);

            geometry = new Mesh { name = "Stair light and air" };
            geometry.SetVertices(weave.vertices);
            geometry.SetUVs(0, weave.basis);
            geometry.SetUVs(1, weave.settings);
            geometry.SetTriangles(weave.triangles, 0);
            // Expand adds to the size, so the culling bounds widen by 1 unit each way in x and z
            // and by 3.5 each way in y.
            var bounds = geometry.bounds;
            bounds.Expand(new Vector3(2, 7, 2));
            geometry.bounds = bounds;
            // Passing true frees the CPU copy, so the mesh cannot be read or edited afterwards.
            geometry.UploadMeshData(true);

            material = new Material(shader);
            gameObject.AddComponent<MeshFilter>().sharedMesh = geometry;
            surface = gameObject.AddComponent<MeshRenderer>();
            surface.sharedMaterial = material;
            surface.shadowCastingMode = ShadowCastingMode.Off;
            surface.receiveShadows = false;
            surface.lightProbeUsage = LightProbeUsage.Off;
            surface.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // The initial ripple times of -5 lie in the past, so no ripple shows at start.
            material.SetVector(Echo, ripples);
            // Applies visibility and _Illumination now instead of waiting for the first frame.
            LateUpdate();
        }

        /// <summary>
        /// The sign of point picks the side. Within 0.32 s of that side's last ripple, only a
        /// stronger one replaces it: after power 0.5 at 10.0 s, power 0.4 at 10.2 s is dropped and
        /// 0.8 is taken. At 10.4 s any power is taken.
        /// </summary>
        internal void Ripple(float point, float power)
        {
            if (!material || CourtSettings.LeafRate <= 0) return;
            int side = point < 0 ? 0 : 1;
            if (Time.time - ripples[side] < 0.32f && power <= ripples[side + 2]) return;
            ripples[side] = Time.time;
            ripples[side + 2] = Mathf.Clamp01(power);
            material.SetVector(Echo, ripples);
        }

        void LateUpdate()
        {
            if (!surface) return;
            // Accent level 0 hides the mesh. Level 2 sends full intensity 1, and any other
            // positive level sends 0.62.
            surface.enabled = CourtSettings.KeepAccents > 0;
            if (surface.enabled)
            {
                float leaves = CourtSettings.LeafRate;
                // x carries time only while leaves fall, so a leaf rate of 0 pins it at 0. w is 1
                // only with FullWind.
                material.SetVector(Illumination, new Vector4(leaves > 0 ? Time.time : 0, leaves,
                    CourtSettings.KeepAccents == 2 ? 1 : 0.62f, CourtSettings.FullWind ? 1 : 0));
            }
        }

        void OnDestroy()
        {
            if (material) Destroy(material);
            if (geometry) Destroy(geometry);
        }

        /// <summary>
        /// x and y hold the last ripple time on the negative and positive side; z and w hold their
        /// clamped powers. The indexer writes them in place.
        /// </summary>
        Vector4 ripples = new Vector4(-5, -5, 0, 0);
        static readonly int Illumination = Shader.PropertyToID("_Illumination");
        static readonly int Echo = Shader.PropertyToID("_Echo");

        static void addSide(int side, char theme, ref Weave weave)
        {
            // Palette codes are R 1, A 2, I 3, T 4 and 0 for anything else. side is -1 or 1 and
            // mirrors every x coordinate.
            SideStyle style = new SideStyle { side = side, palette = theme == 'R' ? 1 : theme == 'A' ? 2 : theme == 'I' ? 3 : theme == 'T' ? 4 : 0 };
            // mastCentre is the x centre between this side's two masts.
            float mastCentre = style.side * 3.5f;
            // Both floor slabs sit at height 0.035: a strip from z -4.44 to -3.62, then an area
            // from z -3.62 to 3.644 between x 7.12 and 8.17.
            slab(0.06f * style.side, style.side * 8.17f, 0.035f, -4.44f, -3.62f, ref weave, ref style);
            slab(style.side * 7.12f, style.side * 8.17f, 0.035f, -3.62f, 3.644f, ref weave, ref style);
            for (int step = 0; step < 4; step++)
            {
                // Four steps climb from z 3.655 in 0.21 strides at heights 0.125 to 0.635; only
                // the last is 0.432 deep instead of 0.202.
                float trailing = 3.655f + 0.21f * step;
                slab(style.side * 0.02f, style.side * 8.23f, .125f + .17f * step, trailing, trailing + (step == 3 ? .432f : .202f), ref weave, ref style);
            }
            for (int tread = 0; tread < 13; tread++)
            {
                // Each tread lies 0.5 further along -z and 0.15 lower: tread 0 spans z -4.955 to
                // -4.469 at height -0.115, and tread 12 starts at z -10.955 at -1.915. Two slabs
                // per tread leave x 2.37 to 4.63 (mirrored) unlit.
                float north = -4.455f - 0.500f * (tread + 1), raise = .035f - .150f * (tread + 1);
                slab(.268f * style.side, style.side * 2.37f, raise, north, north + .486f, ref weave, ref style);
                slab(style.side * 4.63f, style.side * 8.06f, raise, north, north + .486f, ref weave, ref style);
            }
            for (int shaft = 0; shaft < 3; shaft++)
            {
                // Each shaft rises from a floor point to a torch at height 4.63 and z 5.89. It is
                // 0.91 wide at the base and 0.376 at the top, and successive torches step 0.65
                // outward.
                float across = style.side * (6.64f + shaft * 0.65f);
                Vector3 torch = new Vector3(across, 4.63f, 5.89f);
                trapezoid(new Vector3(across - style.side * (2.10f - shaft * 0.57f), 0.21f, 3.96f - shaft * 0.102f), torch, 0.91f, .376f, 1, style.side * 3 + shaft * 2.13f, ref weave, ref style);
            }
            for (int mast = -1; mast <= 1; mast += 2)
            {
                float mastX = mastCentre + mast * 1.42f;
                // level takes 0, 4 and 8, giving levels at z -4.135 (height 0.029), z -6.705
                // (-0.721) and z -8.705 (-1.321).
                for (int level = 0; level < 12; level += 4)
                {
                    float north = level == 0 ? -4.135f : -4.705f - level * 0.500f;
                    float raise = level == 0 ? .029f : .029f - .150f * (level + 1);
                    float taper = level == 0 ? .760f : .710f, twist = (level * 3 + mast * 5 + side) * .521f;
                    Vector3 cap = new Vector3(mastX, raise + .435f * taper, north);
                    // Equal ends and widths make the corners coincide in pairs, so the quad has no
                    // area in the mesh. Its corners differ only in their basis UVs.
                    trapezoid(cap, cap, .44f * taper, .44f * taper, 2, twist, ref weave, ref style);
                    // The ground-level cap gets 9 spokes and higher caps get 4. Each spoke is
                    // turned 2.619 further in seed and is 0.022 to 0.037 long.
                    int spokes = level == 0 ? 9 : 4;
                    for (int arm = 0; arm < spokes; arm++)
                    {
                        float length = .022f + .015f * Mathf.Abs(Mathf.Cos(2 * arm + mast));
                        trapezoid(cap, cap, length, length, 3, twist + 2.619f * arm, ref weave, ref style);
                    }
                }
                Vector3 plinth = new Vector3(mastCentre + mast * 1.72f, 1.990f, 5.12f);
                // A side themed T gets no plinth glows.
                if (theme != 'T') trapezoid(plinth, plinth, .49f, .49f, 2, mast*2.740f, ref weave, ref style);
            }
            for (int mote = 0; mote < 66; mote++)
            {
                // side × 11.773 offsets the seeds so the two sides' motes differ; bloom ranges
                // from 0.019 to 0.05.
                float arc = mote * 2.417730f + side * 11.773f, bloom = .019f + .031f * Mathf.Abs(Mathf.Sin(mote * 172.9f));
                float phase = (mote + .5f) / 66;
                // phase × 8 wraps eight times over the 66 motes, so x sweeps from 0.52 to 8.02
                // eight times. Mote 0 has phase 0.0076 and x 0.97 × side, while z wavers ±0.18
                // around 4.83.
                Vector3 grain = new Vector3((.52f + 7.5f * Mathf.Repeat(phase * 8, 1)) * side, .64f,
                    4.830f + .180f * Mathf.Cos(mote));
                trapezoid(grain, grain, bloom, bloom, 4, arc, ref weave, ref style);
            }
        }

        static void trapezoid(Vector3 low, Vector3 high, float bottom, float top, int kind, float seed, ref Weave weave, ref SideStyle style)
        {
            // Builds an x-aligned trapezoid with the bottom edge at low (half-width bottom) and
            // the top edge at high (half-width top).
            Vector3 topHalf = Vector3.right * top, bottomHalf = Vector3.right * bottom;
            quad(low - bottomHalf, low + bottomHalf, high + topHalf, high - topHalf, kind, seed, ref weave, ref style);
        }

        static void slab(float x0, float x1, float raise, float z0, float z1, ref Weave weave, ref SideStyle style)
        {
            // Builds a horizontal quad at height raise covering x from x0 to x1 and z from z0 to
            // z1.
            quad(new Vector3(x0, raise, z0), new Vector3(x1, raise, z0), new Vector3(x1, raise, z1), new Vector3(x0, raise, z1), 0, 0, ref weave, ref style);
        }

        static void quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int kind, float seed, ref Weave weave, ref SideStyle style)
        {
            // origin is the vertex count before appending, so the indices address this quad's own
            // four vertices.
            int origin = weave.vertices.Count;
            weave.vertices.Add(a); weave.vertices.Add(b); weave.vertices.Add(c); weave.vertices.Add(d);
            // UV0 runs -1 to 1 along the a–b edge and 0 to 1 from edge a–b to edge d–c.
            weave.basis.Add(new Vector2(-1,0)); weave.basis.Add(new Vector2(1,0)); weave.basis.Add(new Vector2(1,1)); weave.basis.Add(new Vector2(-1,1));
            // UV1 carries kind, palette, side and seed, the same on all four corners.
            Vector4 value = new Vector4(kind, style.palette, style.side, seed);
            for (int i = 0; i < 4; i++) weave.settings.Add(value);
            // Triangles (a,b,c) and (a,c,d) share the a–c diagonal and keep one winding.
            weave.triangles.Add(origin); weave.triangles.Add(origin+1); weave.triangles.Add(origin+2); weave.triangles.Add(origin); weave.triangles.Add(origin+2); weave.triangles.Add(origin+3);
        }

        /// <summary>
        /// The first three lists hold one entry per vertex and must stay the same length for
        /// SetVertices and SetUVs.
        /// </summary>
        struct Weave {
            public System.Collections.Generic.List<Vector3> vertices;
            public System.Collections.Generic.List<Vector2> basis;
            public System.Collections.Generic.List<Vector4> settings;
            public System.Collections.Generic.List<int> triangles;
        }
        struct SideStyle { public int palette, side; }
    }

    /// Molten droplets, smoke and drifting ash around a hit point, their emission following the
    /// courtyard's leaf rate.
    public sealed class CourtPlume : MonoBehaviour
    {
        /// <summary>
        /// Holds the leaf rate last applied; starting at -1 makes the first Update apply.
        /// </summary>
        float last = -1;
        ParticleSystem drops, mist, ash;
        GameObject heatObject;

        /// <summary>
        /// Must run before Update, which reads heat and the three systems set here. Droplets and
        /// ash sit at world position hit, smoke at nose.
        /// </summary>
        public void Bind(Vector3 hit, Vector3 nose, Material hot, Material smoke, GameObject heat)
        {
            ParticleSystem Make(string label, Vector3 at, Material m, int kind)
            {
                var stage = Forge.Node(label, transform);
                stage.position = at;
                // A cone emits along local +z; rotating -90° about x turns that to world +y, so
                // each emitter sprays upward.
                stage.rotation = Quaternion.Euler(-90, 0, 0);
                var fx = stage.gameObject.AddComponent<ParticleSystem>();
                fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // kind 0 is sparks, 1 is smoke and 2 is ash.
                bool spark = kind == 0, residue = kind == 2;
                var main = fx.main;
                main.prewarm = true;
                main.maxParticles = 48;
                main.gravityModifier = spark ? 0.94f : 0;
                main.startLifetime = spark ? 0.62f : residue ? 3.40f : 1.64f;
                main.startSpeed = new ParticleSystem.MinMaxCurve(spark ? 1.10f : .19f, spark ? 2.83f : .62f);
                main.startSize = new ParticleSystem.MinMaxCurve(spark ? .021f : residue ? .012f : .36f, spark ? .086f : residue ? .038f : .89f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
                var shape = fx.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.radius = spark ? 0.23f : residue ? 1.35f : 0.18f;
                shape.angle = spark ? 49 : 19;
                var eddy = fx.noise;
                eddy.enabled = !spark;
                eddy.strength = 0.23f; eddy.frequency = .58f; eddy.quality = ParticleSystemNoiseQuality.Low;
                var bloom = fx.sizeOverLifetime;
                bloom.enabled = true;
                // Sparks shrink from full size to 0, while smoke and ash grow from 0.28 to 1.45
                // times their start size.
                bloom.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0, spark ? 1 : .28f, 1, spark ? 0 : 1.45f));
                var glow = fx.colorOverLifetime;
                glow.enabled = true;
                Gradient fade = new Gradient();
                // Alpha rises from 0 to a peak at 22% of life (0.70 for ash, 0.26 otherwise) and
                // fades back to 0.
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(residue ? .70f : .26f, .22f), new GradientAlphaKey(0, 1) });
                glow.color = fade;
                var sprite = fx.GetComponent<ParticleSystemRenderer>();
                sprite.sharedMaterial = m;
                sprite.shadowCastingMode = ShadowCastingMode.Off; sprite.receiveShadows = false;
                if (spark) { sprite.renderMode = ParticleSystemRenderMode.Mesh; sprite.mesh = Forge.Gem; }
                fx.Play();
                return fx;
            }
            heatObject = heat;
            drops = Make("Molten droplets", hit, hot, 0);
            mist = Make("Smoke", nose, smoke, 1);
            ash = Make("Drifting ash", hit, smoke, 2);
            Update();
        }

        void Update()
        {
            float leafRate = CourtSettings.LeafRate;
            // Emission is rewritten only when the setting changes.
            if (last == leafRate) return;
            last = leafRate;
            // The heat object shows only above leaf rate 0.2.
            heatObject.SetActive(leafRate > 0.2f);
            // At leaf rate 1 about 25 droplets stay alive (41 × 0.62 s), ash about 41 (12 × 3.4)
            // and smoke about 13; at rate 2, droplets and ash hit the 48 cap.
            var burst = drops.emission; burst.rateOverTime = leafRate * 41;
            var cloud = mist.emission; cloud.rateOverTime = leafRate * 8;
            var settling = ash.emission; settling.rateOverTime = leafRate * 12;
        }
    }
}
