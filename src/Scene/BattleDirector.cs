using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// The start: creates the Battle, the board and the visuals, and plays each new entry of the
    /// battle's events through them.
    /// </summary>
    public sealed class BattleDirector : MonoBehaviour
    {
        internal Battle Match;
        internal Arena Arena;
        internal readonly Dictionary<int, Miniature> Pieces = new Dictionary<int, Miniature>();
        readonly Dictionary<int, CourtInlay> stamps = new Dictionary<int, CourtInlay>();

        /// <summary>
        /// Lays an element's inlay on the tile at the point, replacing the one before.
        /// </summary>
        internal void TraitStamp(string element, Vector3 point)
        {
            int tile = Mathf.RoundToInt(point.z + (Battle.Height - 1) / 2f) * Battle.Width + Mathf.RoundToInt(point.x + (Battle.Width - 1) / 2f);
            if (stamps.TryGetValue(tile, out var old) && old) Destroy(old.gameObject);
            var inlay = CourtInlay.Enchant(Arena.transform, point);
            inlay.SetElement(element);
            stamps[tile] = inlay;
        }
    }
}
