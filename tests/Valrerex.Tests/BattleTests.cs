using System.Linq;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class BattleTests
    {
        static readonly Card[] Cards = CardCatalog.Load();

        [Fact]
        public void PracticeOpensAndDeploysAUnit()
        {
            var battle = Battle.Practice(Cards, 7);
            Assert.All(battle.Hands, hand => Assert.Equal(new[] { "Recruit", "Street Fighter", "Soldier", "Pit Fighter", "Recruit" }, hand.Select(c => c.name)));
            Assert.Equal(49, battle.BlueTiles);
            Assert.Equal(0, battle.Owner[6]);
            Assert.Equal(1, battle.Owner[7]);
            Assert.Equal(4, battle.Units.Count);

            int tile = 3 * Battle.Width + 2;
            Assert.True(battle.CanPlay(0, tile));
            Assert.True(battle.Play(0, tile));
            Assert.Equal("Recruit", battle.At(tile).Card.name);
            Assert.Equal(4, battle.Mana[0]);
            Assert.Equal(4, battle.Hands[0].Count);
        }
    }
}
