namespace Valrerex
{
    public enum PracticeDifficulty { Easy, Normal, Hard }

    /// <summary>
    /// One side's match totals, as Results returns them; best is its standout unit, if any.
    /// </summary>
    public sealed class MatchTotals
    {
        public int deployed, damage, healing, defeated;
        public Standout best;
    }

    /// <summary>
    /// One unit's record over the match.
    /// </summary>
    public sealed class Standout
    {
        public string name;
        public int damage, healing, defeated, captures;
        public int Score => damage + healing + 50 * defeated + 10 * captures;
    }
}
