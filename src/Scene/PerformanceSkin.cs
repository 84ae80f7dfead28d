using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The asset that CompanyMotion.Frame loads for a figure: its enhanced geometry, the original
    /// mesh's vertex and bone counts, and the extra joints with their parents and rest points.
    /// </summary>
    public sealed class PerformanceSkin : ScriptableObject
    {
        public Mesh geometry;
        public int originalVertices, count;
        public string[] labels = new string[0];
        public int[] parents = new int[0];
        public Vector3[] restPoints = new Vector3[0];
    }
}
