using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The board's scene object: the world position of each tile of the 14x7 board (columns along
    /// x, rows along z, centred on the origin), each side's colour, the camera, and the element
    /// shown on each tile as read from the Battle.
    /// </summary>
    public sealed class Arena : MonoBehaviour
    {
        internal Battle Match;
        public Camera View;
        /// <summary>
        /// Bumped whenever Refresh finds a tile whose element changed.
        /// </summary>
        public int SurfaceRevision;
        readonly string[] shown = new string[Battle.Area];

        public static Vector3 Point(int tile) =>
            new Vector3(tile % Battle.Width - (Battle.Width - 1) / 2f, 0f, tile / Battle.Width - (Battle.Height - 1) / 2f);

        public static string Team(int side) => side == 0 ? "4C86E0" : "D9573F";

        public string DisplayedElement(int tile) => shown[tile];

        void Awake()
        {
            View = new GameObject("View").AddComponent<Camera>();
            View.transform.SetParent(transform, false);
            View.transform.position = new Vector3(0f, 8.5f, -7.5f);
            View.transform.rotation = Quaternion.LookRotation(-View.transform.position);
        }

        /// <summary>
        /// Reads each tile's element, the owner's mark before the other side's, and bumps
        /// SurfaceRevision when any changed.
        /// </summary>
        internal void Refresh()
        {
            bool changed = false;
            for (int tile = 0; tile < Battle.Area; tile++)
            {
                string now = null;
                foreach (int side in new[] { Match.Owner[tile], 1 - Match.Owner[tile] })
                    foreach (var e in TraitStage.elements)
                        if (now == null && Match.MarkedBy(side, tile, e)) now = e;
                if (now == shown[tile]) continue;
                shown[tile] = now;
                changed = true;
            }
            if (changed) SurfaceRevision++;
        }
    }
}
