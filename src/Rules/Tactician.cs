using System.Linq;

namespace Valrerex
{
    /// <summary>
    /// Chooses the cards of the engine's side in practice matches.
    /// </summary>
    public static class Tactician
    {
        /// <summary>
        /// Builds a 40-card deck from ten cards of the pool, leaving out cosmic and unique cards:
        /// the cheapest units and spells for Easy, the strongest units for any other level.
        /// </summary>
        public static Card[] PracticeCards(Card[] cards, PracticeDifficulty difficulty)
        {
            var eligible = cards.Where(c => c.setName != Battle.Cosmic && !c.unique);
            var picks = (difficulty == PracticeDifficulty.Easy
                ? eligible.OrderBy(c => c.cost).ThenBy(c => c.name)
                : eligible.Where(c => !c.IsSpell).OrderByDescending(c => c.attack + c.hp).ThenBy(c => c.name)).Take(10).ToArray();
            return Enumerable.Range(0, 40).Select(i => picks[i % picks.Length]).ToArray();
        }
    }

    /// <summary>
    /// Scores hand cards for the engine's side.
    /// </summary>
    public static class Strategist
    {
        /// <summary>
        /// Cards the side can afford now are kept first; among the rest stronger and dearer cards
        /// score higher.
        /// </summary>
        public static int Keep(Battle battle, Card card)
            => (battle.HandCost(battle.Side, card) <= battle.Mana[battle.Side] ? 1000 : 0) + card.attack + card.hp + 10 * card.cost;
    }
}
