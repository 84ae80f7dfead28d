namespace Valrerex
{
    /// <summary>
    /// A ranked room's state as the server sends it. Arrays are in seat order; board arrays are in
    /// server tile order, which Tile maps to local tiles.
    /// </summary>
    public sealed class RankedRoom
    {
        public int turn, winner = -1, seat;
        public string reason;
        public int? namedCards;
        public bool? recentDeaths;
        public bool canShift;
        public RankedHandCard[] hand, search;
        public RankedHandPreview handPreview;
        public int[] spellCounts, mana, deckCounts, tiles;
        public bool[] lockedEarth;
        public string[] terrain;

        /// <summary>
        /// The server numbers tiles from seat 0's view; seat 1 sees the board mirrored left to
        /// right, so its own territory lies on the left as side 0's does.
        /// </summary>
        public int Tile(int index) => seat == 0 ? index : index / Battle.Width * Battle.Width + Battle.Width - 1 - index % Battle.Width;
    }

    public sealed class RankedHandCard
    {
        public string name, variantId;
        public int cost;
    }

    /// <summary>
    /// What the server shows of the opponent's turn.
    /// </summary>
    public sealed class RankedHandPreview
    {
        public int? namedCards;
        public bool? recentDeaths;
        public bool? hasForgeCard;
    }
}
