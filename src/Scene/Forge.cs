using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// Builds the scene's plain parts: named nodes, mesh parts with a material, metal materials
    /// by colour, the gem mesh, lathed profiles and colours from hex strings.
    /// </summary>
    public static class Forge
    {
        static readonly Dictionary<string, Material> metals = new Dictionary<string, Material>();
        static Mesh gem;

        /// <summary>
        /// "RRGGBB" or "RRGGBBAA" as a colour; alpha is 1 when not given.
        /// </summary>
        public static Color Hex(string hex)
        {
            float Channel(int i) => System.Convert.ToInt32(hex.Substring(i, 2), 16) / 255f;
            return new Color(Channel(0), Channel(2), Channel(4), hex.Length >= 8 ? Channel(6) : 1f);
        }

        public static Transform Node(string name, Transform parent)
        {
            var node = new GameObject(name).transform;
            node.SetParent(parent, false);
            return node;
        }

        public static Transform Part(Transform parent, string name, Mesh mesh, Vector3 position, Vector3 scale, Material material)
        {
            var part = Node(name, parent);
            part.localPosition = position;
            part.localScale = scale;
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part;
        }

        /// <summary>
        /// A copy of the Metal material in the given colour, metallic and smoothness, shared by
        /// every caller that asks for the same three.
        /// </summary>
        public static Material Metal(string hex, float metallic, float smoothness)
        {
            string key = hex + "/" + metallic + "/" + smoothness;
            if (!metals.TryGetValue(key, out var metal) || !metal)
            {
                metals[key] = metal = new Material(Resources.Load<Material>("Metal")) { name = "Metal " + key, color = Hex(hex) };
                metal.SetFloat("_Metallic", metallic);
                metal.SetFloat("_Smoothness", smoothness);
            }
            return metal;
        }

        /// <summary>
        /// A unit octahedron with flat faces.
        /// </summary>
        public static Mesh Gem
        {
            get
            {
                if (gem) return gem;
                Vector3[] tips = { Vector3.right, Vector3.forward, -Vector3.right, Vector3.back };
                var v = new List<Vector3>(); var t = new List<int>();
                for (int i = 0; i < 4; i++)
                    foreach (var pole in new[] { Vector3.up * .5f, Vector3.down * .5f })
                    {
                        Vector3 a = tips[i] * .5f, b = tips[(i + 1) % 4] * .5f;
                        t.AddRange(pole.y > 0 ? new[] { v.Count, v.Count + 1, v.Count + 2 } : new[] { v.Count, v.Count + 2, v.Count + 1 });
                        v.Add(pole); v.Add(b); v.Add(a);
                    }
                gem = new Mesh { name = "Gem" };
                gem.SetVertices(v); gem.SetTriangles(t, 0); gem.RecalculateNormals();
                return gem;
            }
        }

        /// <summary>
        /// Turns the profile (x the radius, y the height) about the y axis in count slices.
        /// </summary>
        public static Mesh Profile(int count, params Vector2[] points)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= count; s++)
            {
                float a = 2 * Mathf.PI * s / count;
                for (int p = 0; p < points.Length; p++)
                {
                    v.Add(new Vector3(points[p].x * Mathf.Cos(a), points[p].y, points[p].x * Mathf.Sin(a)));
                    uv.Add(new Vector2((float)s / count, (float)p / (points.Length - 1)));
                }
            }
            for (int s = 0; s < count; s++)
                for (int p = 0; p + 1 < points.Length; p++)
                {
                    int i = s * points.Length + p, j = i + points.Length;
                    t.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 });
                }
            var mesh = new Mesh { name = "Profile" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0); mesh.RecalculateNormals();
            return mesh;
        }
    }
}
