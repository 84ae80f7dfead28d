/*
 * Builds and animates flat decorations on the board floor, plus a generated reflection cubemap.
 * Every decoration is a CourtInlay quad made by Make from one shared mesh and one shared material.
 * Each one carries its own shader inputs in a MaterialPropertyBlock: _Ink for colour and _Design,
 * whose x picks the kind (0 unit ring, 2 capture flash, 3 elemental tile). Ground rings follow
 * their Miniature every frame, capture flashes run on a timer and then destroy themselves, and
 * elemental tiles are set once and then stop updating. CourtReflections bakes a small sky cubemap
 * once and installs it as the scene's custom reflection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    public sealed class CourtInlay : MonoBehaviour
    {
        /// <summary>
        /// Matched exactly against Card.name, so entries must match character for character,
        /// including the curly apostrophe and the degree sign.
        /// </summary>
        static readonly HashSet<string> RareCards = new HashSet<string>
        {
            "Aldous the Archmage", "Ascension", "Aurelius the Warden", "Bastion",
            "Valen the Bezerker", "Brawler Blessing", "Kaelen the Conqueror",
            "360° Control Cannon", "Vespera the Deadeye", "Field Engineer", "Mage Blessing",
            "Malachar the Mastermind", "Marksman Blessing", "Mind Control", "Nuke",
            "Resurrection", "Seraphine, Guardian Angel", "Elara the Stormcaller",
            "Titan’s Blessing", "Vanguard Blessing", "Aetherion the Arbiter",
            "Earth Elemental", "Earth Titan", "Electric Elemental", "Electric Titan",
            "Fire Elemental", "Fire Titan", "Obsidian Behemoth", "Unbreakable Earth",
            "Water Elemental", "Water Titan"
        };
        /// <summary>
        /// Built lazily on first use and shared by every inlay: plane is the base quad, setting the
        /// ring mesh.
        /// </summary>
        static Mesh plane, setting;
        /// <summary>
        /// One material for all inlays, so anything set on it applies to every inlay at once.
        /// </summary>
        static Material enamel;
        /// <summary>
        /// Indexed by Fighter.Side, so sides must be 0 or 1.
        /// </summary>
        static readonly Color[] TeamInk =
        {
            Forge.Hex(Arena.Team(0)), Forge.Hex(Arena.Team(1))
        };
        MaterialPropertyBlock block;
        MeshRenderer surface;
        Miniature miniature;
        Color tint;
        /// <summary>
        /// Packed _Design input. For rings, y is rarity, z is motion and w is status; for flashes,
        /// y is progress and z is the direction angle; for tiles, y is a position seed, z is the
        /// element and w is the storm flag.
        /// </summary>
        Vector4 design;
        /// <summary>
        /// A duration of zero marks a ring that tracks a miniature; a nonzero duration marks a
        /// timed flash.
        /// </summary>
        float born, duration;
        static Mesh enchanted;

        internal static bool Showcase(Card c)
        {
            // A card counts as rare either by name or by being a unique card that costs 10.
            return RareCards.Contains(c.name) || (c.cost == 10 && c.unique);
        }

        static CourtInlay Make(Transform parent, Vector3 pos, float diameter)
        {
            if (!plane)
            {
                // A 1x1 quad centred on the origin in XZ, so the localScale set below equals the
                // diameter in world units.
                plane = new Mesh { name = "Paving inlay" };
                plane.vertices = new[]{
                    new Vector3(-.5f,0,-.5f), new Vector3(.5f,0,-.5f),
                    new Vector3(.5f,0,.5f), new Vector3(-.5f,0,.5f) };
                plane.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                plane.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                plane.RecalculateBounds();
            }
            if (!enamel) enamel = new Material(Resources.Load<Shader>("CourtInlay"));
            // This is set on the shared material on every call, so it affects all inlays.
            enamel.SetFloat("_Contact", .78f);
            Transform piece = Forge.Node("Paving inlay", parent);
            piece.position = pos;
            piece.localScale = Vector3.one * diameter;
            piece.gameObject.AddComponent<MeshFilter>().sharedMesh = plane;
            CourtInlay result = piece.gameObject.AddComponent<CourtInlay>();
            // The per-object block lets each inlay keep its own colour and design while sharing
            // one material.
            result.block = new MaterialPropertyBlock();
            result.surface = piece.gameObject.AddComponent<MeshRenderer>();
            result.surface.sharedMaterial = enamel;
            result.surface.shadowCastingMode = ShadowCastingMode.Off;
            result.surface.receiveShadows = false;
            return result;
        }

        internal static void Ground(Miniature model)
        {
            CourtInlay piece = Make(model.transform.parent,
                model.transform.position, .94f);
            piece.miniature = model;
            // Rarity is fixed at creation; only position, motion and status are refreshed per
            // frame.
            piece.design.y = Showcase(model.Unit.Card) ? 1 : 0;
            if (!setting) setting = ForgeSetting();
            piece.GetComponent<MeshFilter>().sharedMesh = setting;
            // Runs one update immediately so the ring has its position, colour and status before
            // its first rendered frame.
            piece.LateUpdate();
        }

        /// <summary>
        /// Keeps the base quad's four vertices, with clear colours, then appends three arcs and
        /// three spear caps. Each vertex colour stores the value, enamel and cap arguments in r, g
        /// and b.
        /// </summary>
        static Mesh ForgeSetting()
        {
            List<Vector3> v = new List<Vector3>(plane.vertices);
            List<Vector2> uv = new List<Vector2>(plane.uv);
            List<int> tris = new List<int>(plane.triangles);
            List<Color> finish = new List<Color>
            { Color.clear, Color.clear, Color.clear, Color.clear };
            // Places a point at angle a and the given radius in XZ, and maps it into the quad's
            // 0..1 UV space: radius .392 at angle 0 gives UV (.892, .5).
            void Vertex(float a, float radius, float y, float value,
                float enamel, float cap = 0)
            {
                Vector3 p = new Vector3(
                    Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
                v.Add(p);
                uv.Add(new Vector2(.5f + p.x, .5f + p.z));
                finish.Add(new Color(value, enamel, cap, 1));
            }
            // Stitches two consecutive rows of stride vertices into stride-1 quads of two
            // triangles each, so stride 8 gives 14 triangles per step.
            void Quad(int first, int stride)
            {
                for (int i = 0; i < stride - 1; i++)
                {
                    int k = first + i, row = k + stride;
                    tris.Add(k); tris.Add(k + 1); tris.Add(row);
                    tris.Add(k + 1); tris.Add(row + 1); tris.Add(row);
                }
            }
            for (int part = 0; part < 3; part++)
            {
                // Arc centres fall at -π/2, π/6 and 5π/6 radians (-1.571, .524, 2.618).
                float center = -1.57079633f + part * Mathf.PI * 2 / 3;
                const int segments = 18;
                // Each arc spans 2 × .9425 = 1.885 rad of its 2.094 rad share, leaving gaps of
                // about .209 rad for the spears.
                const float halfArc = .9425f;
                for (int i = 0; i <= segments; i++)
                {
                    float u = i / (float)segments;
                    float a = center + (u - .5f) * halfArc * 2;
                    // Tapers the ends. At i=0 the bevel is .46; at i=1, edge = (1/18)·8 ≈ .44, so
                    // the bevel is about .70; from i=3 on, edge is capped at 1 and the bevel is 1.
                    float edge = Mathf.Min(1, Mathf.Min(u, 1 - u) * 8);
                    float bevel = .46f + .54f * Mathf.Clamp01(edge);
                    // Each row is eight vertices, a cross-section running from the inner to the
                    // outer radius; top is the index of this row's first vertex.
                    int top = v.Count;
                    Vertex(a, .392f - .047f * bevel, 0, .06f, 0);             // chamfer
                    Vertex(a, .392f - .034f * bevel, .017f * bevel, .67f, 0); // bright upper chase
                    Vertex(a, .392f - .026f * bevel, .016f * bevel, .16f, 0); // deep groove
                    Vertex(a, .392f - .022f * bevel, .012f * bevel, .53f, 1); // companion stripe
                    Vertex(a,  .392f + .009f * bevel, .012f * bevel, .86f, 1);
                    Vertex(a,  .392f + .013f * bevel, .021f * bevel, 1f, 0);  // broad gilding
                    Vertex(a,  .392f + .023f * bevel, .013f * bevel, .27f, 0);
                    Vertex(a,  .392f + .034f * bevel, 0, .04f, 0);            // antiqued valley
                    // The first row has no previous row to stitch to.
                    if (i > 0) Quad(top - 8, 8);
                }
                // The spear sits at the middle of the gap. For part 0 it is at -.524, between arc
                // 0 ending at -.628 and arc 1 starting at -.419.
                float spear = center + Mathf.PI / 3;
                int cap = v.Count;
                Vertex(spear,         .322f, .001f, .32f, 0, 1);
                Vertex(spear - .092f, .389f, .014f, .84f, 0, 1);
                Vertex(spear,         .458f, .001f, .12f, 0, 1);
                Vertex(spear + .092f, .389f, .016f, .41f, 0, 1);
                Vertex(spear,         .388f, .041f, 1f, 1, 1);
                // Fans the four diamond corners to the raised apex at cap+4.
                for (int j = 0; j < 4; j++)
                { tris.Add(cap + j); tris.Add(cap + (j + 1) % 4); tris.Add(cap + 4); }
            }
            Mesh mesh = new Mesh { name = "Three chased arcs and contact shadow" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv);
            mesh.SetColors(finish); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static CourtInlay Enchant(Transform parent, Vector3 at)
        {
            // Raised .009 above the given point.
            CourtInlay piece = Make(parent, at + Vector3.up * .009f, .98f);
            if (!enchanted)
            {
                List<Vector3> v = new List<Vector3>(plane.vertices);
                List<Vector2> uv = new List<Vector2>(plane.uv);
                List<int> tris = new List<int>(plane.triangles);
                // Adds two upright panels, .32 high, across the tile at z = -.31 and .31. Their
                // UVs are shifted by 2 and 4 in u, so the floor keeps 0..1 and the panels use 2..3
                // and 4..5.
                for (int side = 1; side <= 2; side++)
                {
                    int first = v.Count;
                    float z = side == 1 ? -.31f : .31f;
                    v.AddRange(new[]{
                        new Vector3(-.5f,0,z), new Vector3(.5f,0, z),
                        new Vector3(.5f,.32f,z), new Vector3(-.5f,.32f,z) });
                    foreach (Vector2 u in plane.uv) uv.Add(u + Vector2.right * (2 * side));
                    foreach (int t in plane.triangles) tris.Add(first + t);
                }
                enchanted = new Mesh { name = "Elemental paving and relief" };
                enchanted.SetVertices(v); enchanted.SetUVs(0, uv);
                enchanted.SetTriangles(tris, 0);
            }
            piece.GetComponent<MeshFilter>().sharedMesh = enchanted;
            return piece;
        }

        internal void SetElement(string element)
        {
            // Any other name, including Thunderstorm, becomes kind 3.
            int kind = element == "Earth" ? 0 : element == "Fire" ? 1
                : element == "Water" ? 2 : 3;
            Vector3 pos = transform.position;
            // The seed comes from position. For (1, 0, 2): 17.37 + 63.46 = 80.83, and Repeat by 19
            // gives 4.83.
            design = new Vector4(3, Mathf.Repeat(pos.x * 17.37f + pos.z * 31.73f,
                19), kind, element == "Thunderstorm" ? 1 : 0);
            tint = Forge.Hex(kind == 2 ? "9DD8DE" : kind == 1 ? "F4A967"
                : kind == 0 ? "D6CB96" : "D7C6EA");
            block.SetVector("_Design", design);
            block.SetColor("_Ink", tint);
            surface.SetPropertyBlock(block);
            // Stops LateUpdate so the block set here stays fixed. This must run before the tile's
            // first LateUpdate, which would otherwise destroy a piece that has no miniature and
            // zero duration.
            enabled = false;
        }

        internal static void Capture(Transform parent, Vector3 from, Vector3 to,
            int side)
        {
            // The angle is the move direction in XZ, in radians: moving from (0,0,0) to (0,0,1)
            // gives π/2.
            Make(parent, to + Vector3.up * .015f, .98f).Begin(2,
                Mathf.Atan2(to.z - from.z, to.x - from.x), Arena.Team(side), .34f);
        }


        void Begin(int kind, float angle, string color, float seconds)
        {
            design = new Vector4(kind, 0, angle, 0); duration = seconds;
            // Calls LateUpdate at once so the block is set before the first render.
            born = Time.time; tint = Forge.Hex(color); LateUpdate();
        }

        void LateUpdate()
        {
            if (duration == 0)
            {
                // Unity's null check is also true for a destroyed miniature, so the ring removes
                // itself along with its unit.
                if (!miniature) { Destroy(gameObject); return; }
                surface.enabled = miniature.gameObject.activeInHierarchy;
                if (!surface.enabled) return;
                Fighter unit = miniature.Unit;
                // Subtracting the attack and recoil offsets keeps the ring at the unit's rest spot
                // while the model lunges or recoils.
                Vector3 at = miniature.transform.position
                    - miniature.AttackOffset - miniature.RecoilOffset;
                at.y = Arena.Point(0).y + .012f;
                transform.position = at;
                // Takes the largest motion cue. With Arrival at .9, the arrival term is .4; at .75
                // or below it clamps to 1.
                design.z = Mathf.Clamp01(Mathf.Max(miniature.Recoil,
                    .86f * Mathf.Abs(miniature.Swing),
                    4 * (1 - miniature.Arrival)));
                tint = TeamInk[unit.Side];
                // Opacity is a product, so any zero factor hides the ring.
                tint.a = miniature.SurfaceOpacity * miniature.Fade * miniature.Arrival;
                // Checked in order: rooted or frozen beats ward, and ward beats overheal.
                design.w = unit.ElectricRoot || unit.FrozenThrough > 0 ? 1
                    : unit.Ward != null ? 2
                    : miniature.DisplayHP > unit.MaxHP ? 3 : 0;
            }
            else
            {
                // Normalised age: .17 s into a .34 s flash gives .5.
                design.y = (Time.time - born) / duration;
                if (design.y >= 1) { Destroy(gameObject); return; }
            }
            block.SetColor("_Ink", tint);
            block.SetVector("_Design", design);
            surface.SetPropertyBlock(block);
        }
    }

    internal static class CourtReflections
    {
        static Cubemap court;

        /// <summary>
        /// Maps a face index and u, v in -1..1 to an unnormalised direction, in Unity's CubemapFace
        /// order +X, -X, +Y, -Y, +Z, -Z.
        /// </summary>
        static Vector3 Direction(int face, float u, float v)
        {
            switch (face)
            {
                case 0: return new Vector3(1, -v, -u);      // +X
                case 1: return new Vector3(-1, -v, u);      // -X
                case 2: return new Vector3(u, 1, v);        // +Y
                case 3: return new Vector3(u, -1, -v);      // -Y
                case 4: return new Vector3(u, -v, 1);       // +Z
                default: return new Vector3(-u, -v, -1);    // -Z
            }
        }

        internal static void Install()
        {
            if (!court)
            {
                // Size 32 with a mip chain gives six levels, from 32 down to 1.
                court = new Cubemap(32, TextureFormat.RGBAHalf, true)
                { name = "Court sky and limestone", filterMode = FilterMode.Trilinear };
                Vector3 light = new Vector3(-.62f, .58f, .53f).normalized,
                        warm = new Vector3(.74f, .26f, -.61f).normalized;
                for (int mip = 0; mip < court.mipmapCount; mip++)
                {
                    int n = 32 >> mip;
                    // Runs from 0 at the base level to 1 at the last, so mip 1 gives .2.
                    float coarse = (float)mip / (court.mipmapCount - 1);
                    for (int face = 0; face < 6; face++)
                    {
                        Color[] pixels = new Color[n * n];
                        for (int y = 0; y < n; y++)
                            for (int x = 0; x < n; x++)
                            {
                                // Samples pixel centres: with n=32, x=0 gives u = -.969.
                                Vector3 dir = Direction(face,
                                    2 * (x + .5f) / n - 1, 2 * (y + .5f) / n - 1).normalized;
                                // Directions with y below -.16 get the brown ground colour, those
                                // above .53 the blue sky, with a smooth blend between.
                                float height = Mathf.SmoothStep(0, 1,
                                    Mathf.InverseLerp(-.16f, .53f, dir.y));
                                Color sky = Color.Lerp(new Color(.19f, .135f, .085f),
                                    new Color(.40f, .49f, .61f), height);
                                // The exponent falls from 48 at mip 0 to 2 at the last level,
                                // widening the highlight on coarser levels.
                                float key = Mathf.Pow(Mathf.Max(0, Vector3.Dot(dir, light)),
                                    Mathf.Lerp(48, 2, coarse));
                                float soft = Mathf.Pow(Mathf.Max(0, Vector3.Dot(dir, warm)),
                                    Mathf.Lerp(10, 2, coarse));
                                // Highlights are scaled by 1-coarse, so the 1x1 level holds only
                                // the sky gradient.
                                pixels[y * n + x] = sky + (1 - coarse) * (key
                                    * new Color(2.7f, 2.1f, 1.43f)
                                    + soft * new Color(.38f, .47f, .58f));
                            }
                        court.SetPixels(pixels, (CubemapFace)face, mip);
                    }
                }
                // Keeps the hand-built mips instead of regenerating them, and makes the texture
                // unreadable, so it is filled only once.
                court.Apply(false, true);
            }
            // Reapplied on every call, even when the cubemap already exists.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = court;
            RenderSettings.reflectionIntensity = .82f;
        }
    }
}
