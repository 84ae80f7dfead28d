using System;
using System.Collections.Generic;
using System.Linq;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class BattleTests
    {
        static readonly Card[] Cards = CardCatalog.Load();
        static Card C(string name) => Cards.Single(c => c.name == name);
        static int T(int column, int row) => row * Battle.Width + column;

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

        [Fact]
        public void RangedPracticeOpensAtTurnThreeWithFourUnits()
        {
            var battle = Battle.RangedPractice(Cards, 3);
            Assert.Equal(3, battle.Turn);
            Assert.Equal(0, battle.Side);
            Assert.Equal("Bounty Hunter", battle.At(T(5, 3)).Card.name);
            Assert.Equal(0, battle.At(T(6, 3)).Side);
            Assert.Equal("Tidal Ray", battle.At(T(7, 3)).Card.name);
            Assert.Equal(1, battle.At(T(6, 4)).Side);
            Assert.Equal(1, battle.Owner[T(6, 4)]);
            Assert.Equal(48, battle.BlueTiles);
            Assert.Equal("Bounty Hunter", battle.Hands[0][0].name);
            Assert.Equal(5, battle.Hands[1].Count);
            Assert.Equal(35, battle.DeckCount(0));
        }

        [Fact]
        public void GuidedMatchDealsTheScriptedHands()
        {
            var battle = Battle.Guided(Cards);
            Assert.Equal(new[] { "Recruit", "Soldier", "Healer", "Archer", "Expanding Dominion" }, battle.Hands[0].Select(c => c.name));
            Assert.Equal(new[] { "Recruit", "Soldier", "Street Fighter", "Archer", "Expanding Dominion" }, battle.Hands[1].Select(c => c.name));
            Assert.Equal(10, battle.ScoreTurn);
            Assert.Equal(35, battle.DeckCount(1));
            Assert.Empty(battle.Units);
            // Side 0 ends turn 1 and side 1 draws the sixth scripted card.
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal("Potion of Life", battle.TurnDraw.name);
        }

        [Fact]
        public void ConquestMatchStartsTheSecondSideWithoutMana()
        {
            var battle = new Battle(Cards, 5, conquest: true);
            Assert.Equal(new[] { 5, 0 }, battle.Mana);
            Assert.All(battle.Hands, h => Assert.Equal(5, h.Count));
            Assert.Equal(49, battle.BlueTiles);
            Assert.Equal(35, battle.DeckCount(0));
        }

        [Theory]
        [InlineData(PracticeDifficulty.Easy)]
        [InlineData(PracticeDifficulty.Hard)]
        public void PracticeAtOtherDifficultiesDealsTheEngineDeck(PracticeDifficulty difficulty)
        {
            var battle = new Battle(Cards, 11, difficulty: difficulty);
            var picks = Tactician.PracticeCards(Cards, difficulty);
            Assert.Equal(40, picks.Length);
            Assert.Equal(10, picks.Distinct().Count());
            Assert.Equal(difficulty == PracticeDifficulty.Easy,
                picks.Any(c => c.name == "Arcane Overload"));
            Assert.Equal(difficulty == PracticeDifficulty.Hard, picks.Any(c => c.name == "Bastion"));
            Assert.All(battle.Hands[1], c => Assert.Contains(c, picks));
            Assert.Equal(5, battle.Hands[1].Count);
            Assert.Equal(35, battle.DeckCount(1));
            Assert.Equal(difficulty, battle.Difficulty);
        }

        [Fact]
        public void GuardianDeploysWithAChosenOrDefaultWard()
        {
            var battle = Battle.Practice(Cards, 7);
            var soldier = battle.At(T(5, 2));
            var pit = battle.At(T(5, 4));
            battle.Hands[0].Add(C("Guardsman"));
            battle.Hands[0].Add(C("Guardsman"));
            battle.Mana[0] = 8;
            // A ward on an enemy, or a ward for a card without Guardian, is refused untouched.
            Assert.False(battle.Play(5, T(2, 3), battle.At(T(8, 2))));
            Assert.False(battle.Play(0, T(2, 3), soldier));
            Assert.Equal(7, battle.Hands[0].Count);
            Assert.Equal(8, battle.Mana[0]);

            Assert.True(battle.Play(6, T(2, 3), soldier));
            var first = battle.At(T(2, 3));
            Assert.Same(soldier, first.Ward);
            Assert.Equal(5, battle.Mana[0]);
            var bond = battle.Events.Last(e => e.Kind == ActionKind.Bond);
            Assert.Equal(soldier.Id, bond.Target);
            Assert.Equal(T(5, 2), bond.To);

            // Without a ward the highest-cost ally is taken, the lower HP breaking the tie: the
            // Pit Fighter (70) before the first Guardsman (80 plus 10% Vanguard).
            Assert.True(battle.Play(5, T(2, 4)));
            Assert.Same(pit, battle.At(T(2, 4)).Ward);
            Assert.Equal(88, first.HP);
            Assert.Equal(2, battle.Mana[0]);
        }

        [Fact]
        public void CastMovesToADestinationAndPaysDiscards()
        {
            var battle = Battle.Practice(Cards, 7);
            var soldier = battle.At(T(5, 2));
            var foe = battle.At(T(8, 2));
            battle.Hands[0].Add(C("Phase Shift"));
            battle.Hands[0].Add(C("Desperate Measures"));

            Assert.True(battle.Cast(5, T(5, 2), T(9, 0)));
            Assert.Equal(T(9, 0), soldier.Tile);
            Assert.Null(battle.At(T(5, 2)));
            Assert.Equal(1, battle.Owner[T(9, 0)]);
            Assert.Equal(3, battle.Mana[0]);
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Push && e.Id == soldier.Id && e.From == T(5, 2) && e.To == T(9, 0));

            // Desperate Measures costs 2 and one discard: the Recruit at index 0 pays.
            Assert.True(battle.Cast(5, T(8, 2), -1, 0));
            Assert.Equal(30, foe.HP);
            Assert.Equal(1, battle.Mana[0]);
            Assert.Equal(new[] { "Street Fighter", "Soldier", "Pit Fighter", "Recruit" }, battle.Hands[0].Select(c => c.name));
            Assert.Equal(2, battle.Events.Count(e => e.Kind == ActionKind.SpellCast));
        }

        [Fact]
        public void EndTurnMovesAttacksKillsClaimsAndPaysIncome()
        {
            var battle = Battle.Practice(Cards, 7);
            var (soldier, pit, foeSoldier, foePit) = (battle.At(T(5, 2)), battle.At(T(5, 4)), battle.At(T(8, 2)), battle.At(T(8, 4)));
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal((2, 1, 6, 1), (battle.Turn, battle.Side, battle.Mana[1], battle.ManaGained));
            Assert.Equal(6, battle.Hands[1].Count);

            // Side 1 steps one tile towards the enemy, staying on its own half.
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal((T(7, 2), T(7, 4)), (foeSoldier.Tile, foePit.Tile));
            Assert.Equal(49, battle.BlueTiles);
            Assert.Equal(7, battle.Mana[0]);

            // Side 0 closes in and strikes at once: 20 and 30.
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal((T(6, 2), T(6, 4)), (soldier.Tile, pit.Tile));
            Assert.Equal((40, 40, 60, 70), (foeSoldier.HP, foePit.HP, soldier.HP, pit.HP));
            var attack = battle.Events.Last(e => e.Kind == ActionKind.Attack);
            Assert.Equal((pit.Id, foePit.Id, 40), (attack.Id, attack.Target, attack.Value));

            for (int i = 0; i < 4; i++) Assert.True(battle.EndTurn(new int[0]));
            // Turn 7: both enemies fall, their tiles are claimed and the winners step in.
            Assert.Equal(8, battle.Turn);
            Assert.DoesNotContain(foeSoldier, battle.Units);
            Assert.DoesNotContain(foePit, battle.Units);
            Assert.Equal(2, battle.Events.Count(e => e.Kind == ActionKind.Destroy));
            Assert.Equal((T(7, 2), T(7, 4)), (soldier.Tile, pit.Tile));
            Assert.Equal((20, 10), (soldier.HP, pit.HP));
            Assert.Equal(51, battle.BlueTiles);
            Assert.Equal(new[] { 10, 10 }, battle.Mana);
            Assert.Equal(-1, battle.Winner);
        }
    }
}
