using System;
using System.Collections.Generic;

namespace Valrerex
{
    /// <summary>
    /// A unit on the board. Spell casters are transient fighters with a negative Id.
    /// </summary>
    public sealed class Fighter
    {
        public Card Card;
        public readonly int Id, HomeSide;
        public int Side, Tile, HP;
        public Fighter Ward, WallPartner, BurnSource;
        public readonly HashSet<string> Blessings = new();
        public int Kills, GrowthKills, PermanentHP, BonusHP, ManaPower, AttackModifier, BonusAttack, FuryBonus, FuryUntil,
            CurseUntil, FrozenThrough, BurnDue, BurnDamage, FirePercent, FireThrough, SkipTurn, EvolveAfter,
            MarksmanPercent, HealPercent, EarthGrowthTurn;
        public bool Reloading, ElectricRoot, OnElectric, WaterCrossed, Revived, TitanBlessed;
        internal int infusion, deathmarks, representedTraits, extraRange, extraMove, taken, playedTurn;
        internal bool echo;

        public Fighter(Card card, int side, int tile, int id = -1)
        {
            Card = card; Side = HomeSide = side; Tile = tile; Id = id;
            HP = MaxHP;
        }

        public bool HasTrait(string trait) => Card.trait == trait || Card.TraitTagged(trait) || Blessings.Contains(trait);
        public bool Immune => Card.ability == "Immune";

        /// <summary>
        /// Base HP plus permanent, mana, growth (20 per kill) and team bonuses.
        /// </summary>
        public int MaxHP => Card.hp + PermanentHP + ManaPower + 20 * GrowthKills + BonusHP;

        public int Attack => AttackWithBonus(0);

        /// <summary>
        /// Flat bonuses come before the Marksman multiplier, and standing on Electric halves the
        /// result.
        /// </summary>
        public int AttackWithBonus(int bonus)
        {
            int raw = Math.Max(0, Card.attack + AttackModifier + BonusAttack + FuryBonus + ManaPower + 10 * GrowthKills + bonus);
            raw = raw * (100 + MarksmanPercent) / 100;
            return OnElectric ? raw / 2 : raw;
        }

        /// <summary>
        /// A share of the unit's Attack, raised by its Fire percent: share 2 gives half.
        /// </summary>
        public int FireDamage(int share) => Attack * (100 + FirePercent) / 100 / share;

        public int Range => Card.range + extraRange + (MarksmanPercent == 150 ? 3 : 0);
        public int Movement => Card.movement + extraMove;

        /// <summary>
        /// A cannon faces the enemy's edge; other units face no column, so they fire no shot.
        /// </summary>
        public int FacingX => Card.ability == "Cannon" ? (HomeSide == 0 ? 1 : -1) : 2;
    }
}
