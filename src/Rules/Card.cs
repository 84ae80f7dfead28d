using System;

namespace Valrerex
{
    /// <summary>
    /// One card of the catalog, read from cards.json. A spell is a card with a spellTarget.
    /// </summary>
    public sealed class Card
    {
        public string name, ability, setName, trait, spellTarget, variantId;
        public string[] tags;
        public int cost, hp, attack, range, movement, healOnMove, discard;
        public bool unique, elemental, healingInsteadOfAttack;

        public bool IsSpell => spellTarget != null;

        /// <summary>
        /// True when the card carries the tag beside its main trait.
        /// </summary>
        public bool TraitTagged(string tag) => tags != null && Array.IndexOf(tags, tag) >= 0;

        public bool HasTrait(string t) => trait == t || TraitTagged(t);

        public Card Copy() => (Card)MemberwiseClone();
    }
}
