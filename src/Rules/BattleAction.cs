namespace Valrerex
{
    public enum ActionKind
    {
        Deploy, Withdraw, Move, Push, Fork, Attack, Retaliation, Block, CannonShot, Amplify, SpellCast, CosmicEnhancement,
        Heal, RuneHeal, Rescue, Destroy, Claim, Conquest, Dominion, Bond, Burn, Freeze, Thaw, Reload, Growth, Income,
        ManaScale, Stats, TraitLink, Element
    }

    /// <summary>
    /// One entry of Battle.Events. Unit is the acting fighter; Target holds the affected unit's
    /// Id, or -1, and Value its HP at the time of the entry.
    /// </summary>
    public sealed class BattleAction
    {
        public ActionKind Kind;
        public Fighter Unit, Baseline;
        public int Id, From, To, Target, Value, Hit, Amount, Delta, SourceX, Destination, Side, HealthChange;
        public bool Enhanced, Scaled, Over;
        public string Cue, Trait, Trigger;
        public CannonTrace Shot;

        public BattleAction(ActionKind kind, Fighter unit, int from, int to, Fighter target = null, int value = 0, int hit = 0,
            Fighter baseline = null, bool enhanced = false, int amount = 0, CannonTrace shot = null, int delta = 0,
            string cue = null, string trait = null, int sourceX = -1, bool scaled = false, string trigger = null,
            int destination = -1, int side = -1, int healthChange = 0, bool over = false)
        {
            Kind = kind; Unit = unit; Id = unit?.Id ?? -1; From = from; To = to; Target = target?.Id ?? -1; Value = value;
            Hit = hit; Baseline = baseline; Enhanced = enhanced; Amount = amount; Shot = shot; Delta = delta; Cue = cue;
            Trait = trait; SourceX = sourceX; Scaled = scaled; Trigger = trigger; Destination = destination; Side = side;
            HealthChange = healthChange; Over = over;
        }

        /// <summary>
        /// An entry on the unit's own tile, completed by Battle.Damage with the HP it leaves.
        /// </summary>
        public static BattleAction Note(ActionKind kind, Fighter unit) => new(kind, unit, unit.Tile, unit.Tile, unit);
    }

    /// <summary>
    /// The path of one cannon shot: the tile it ends on, the first enemy it meets, the Multiply
    /// gates it passes (each doubling Copies) and whether it ends on a tile it can capture.
    /// </summary>
    public sealed class CannonTrace
    {
        public int EndTile, Copies = 1;
        public Fighter Victim;
        public System.Collections.Generic.List<int> Gates = new();
        public bool Captures;
    }
}
