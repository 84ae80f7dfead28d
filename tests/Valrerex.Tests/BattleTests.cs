/*
 * Exercises the Battle rules engine through its public surface, building each match from the
 * shared card catalogue and checking hands, mana, tile ownership, unit state and the recorded
 * event list. Most tests start from a seeded practice, ranged, guided, conquest or plain match,
 * then set mana or hands directly. They drive it with Play, Cast, Shift and EndTurn and compare
 * the outcome with hand-traced numbers. The helpers C, T, PracticeWith and TurnThreeWith keep
 * setup short; T flattens a column and row into the row-major tile index the engine uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class BattleTests
    {
        /// <summary>
        /// Loaded once and shared by every test in the class; tests copy cards out of it into hands
        /// but none writes to the array.
        /// </summary>
        static readonly Card[] Cards = CardCatalog.Load();
        /// <summary>
        /// Single throws unless exactly one catalogue card has the name, so a misspelt or
        /// duplicated name fails at setup rather than yielding a wrong card.
        /// </summary>
        static Card C(string name) => Cards.Single(c => c.name == name);
        /// <summary>
        /// Row-major index: T(2, 3) is 3 * Width + 2, the same tile the first test spells out by
        /// hand.
        /// </summary>
        static int T(int column, int row) => row * Battle.Width + column;

        // A practice match where side 0, with 10 mana, has deployed the given units.
        static Battle PracticeWith(params (string name, int tile)[] units)
        {
            // Seed 7 gives the opening the other practice tests rely on: side 0's Soldier and Pit
            // Fighter at (5,2) and (5,4), side 1's pair at (8,2) and (8,4).
            var battle = Battle.Practice(Cards, 7);
            battle.Mana[0] = 10;
            // Every named card is appended before any play, so the five opening cards keep indices
            // 0 to 4 and the added cards queue up from index 5.
            foreach (var (name, _) in units) battle.Hands[0].Add(C(name));
            // Each play takes index 5; the played card leaves the hand, so the next appended card
            // slides into index 5 and the units deploy in the order given.
            foreach (var (_, tile) in units) Assert.True(battle.Play(5, tile));
            return battle;
        }

        [Fact]
        public void PracticeOpensAndDeploysAUnit()
        {
            var battle = Battle.Practice(Cards, 7);
            // Both sides open with the same five cards in the same order.
            Assert.All(battle.Hands, hand => Assert.Equal(new[] { "Recruit", "Street Fighter", "Soldier", "Pit Fighter", "Recruit" }, hand.Select(c => c.name)));
            // Half the board starts blue, and tiles 6 and 7 straddle the boundary between side 0's
            // and side 1's halves.
            Assert.Equal(49, battle.BlueTiles);
            Assert.Equal(0, battle.Owner[6]);
            Assert.Equal(1, battle.Owner[7]);
            Assert.Equal(4, battle.Units.Count);

            // Tile (2,3), on side 0's half.
            int tile = 3 * Battle.Width + 2;
            Assert.True(battle.CanPlay(0, tile));
            Assert.True(battle.Play(0, tile));
            Assert.Equal("Recruit", battle.At(tile).Card.name);
            // The deployed card leaves the hand, which drops from five to four, and mana falls to
            // 4.
            Assert.Equal(4, battle.Mana[0]);
            Assert.Equal(4, battle.Hands[0].Count);
        }

        [Fact]
        public void RangedPracticeOpensAtTurnThreeWithFourUnits()
        {
            // Unlike Practice, this opening jumps ahead to turn 3 with side 0 to move.
            var battle = Battle.RangedPractice(Cards, 3);
            Assert.Equal(3, battle.Turn);
            Assert.Equal(0, battle.Side);
            // Side 0 holds (5,3) and (6,3) and the Tidal Ray stands at (7,3), while a side-1 unit
            // already stands on (6,4) and owns it.
            Assert.Equal("Bounty Hunter", battle.At(T(5, 3)).Card.name);
            Assert.Equal(0, battle.At(T(6, 3)).Side);
            Assert.Equal("Tidal Ray", battle.At(T(7, 3)).Card.name);
            Assert.Equal(1, battle.At(T(6, 4)).Side);
            Assert.Equal(1, battle.Owner[T(6, 4)]);
            // One fewer blue tile than the plain opening's 49, matching the side-1 claim at (6,4).
            Assert.Equal(48, battle.BlueTiles);
            Assert.Equal("Bounty Hunter", battle.Hands[0][0].name);
            Assert.Equal(5, battle.Hands[1].Count);
            // Side 0's deck still holds 35 cards, as if only the five opening cards had been drawn
            // from 40.
            Assert.Equal(35, battle.DeckCount(0));
        }

        [Fact]
        public void GuidedMatchDealsTheScriptedHands()
        {
            var battle = Battle.Guided(Cards);
            Assert.Equal(new[] { "Recruit", "Soldier", "Healer", "Archer", "Expanding Dominion" }, battle.Hands[0].Select(c => c.name));
            Assert.Equal(new[] { "Recruit", "Soldier", "Street Fighter", "Archer", "Expanding Dominion" }, battle.Hands[1].Select(c => c.name));
            // The board is scored on turn 10; ScoringAtTheGuidedScoreTurnGivesTheMajorityTheWin
            // reaches exactly that turn.
            Assert.Equal(10, battle.ScoreTurn);
            // 40 cards less the five dealt.
            Assert.Equal(35, battle.DeckCount(1));
            Assert.Empty(battle.Units);
            // Side 0 ends turn 1 and side 1 draws the sixth scripted card.
            Assert.True(battle.EndTurn(new int[0]));
            // TurnDraw exposes the card just drawn by the side now to move.
            Assert.Equal("Potion of Life", battle.TurnDraw.name);
        }

        [Fact]
        public void ConquestMatchStartsTheSecondSideWithoutMana()
        {
            // With conquest set, side 1 opens with no mana while side 0 has 5; hands, tiles and
            // deck counts match the other openings.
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
            // PracticeCards yields the 40-card engine deck for the difficulty, built from ten
            // distinct cards.
            var picks = Tactician.PracticeCards(Cards, difficulty);
            Assert.Equal(40, picks.Length);
            Assert.Equal(10, picks.Distinct().Count());
            // Arcane Overload belongs only to the easy deck and Bastion only to the hard one.
            Assert.Equal(difficulty == PracticeDifficulty.Easy,
                picks.Any(c => c.name == "Arcane Overload"));
            Assert.Equal(difficulty == PracticeDifficulty.Hard, picks.Any(c => c.name == "Bastion"));
            // Side 1's opening hand is dealt from that engine deck, leaving 35 in it.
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
            // The two Guardsmen sit at indices 5 and 6 behind the opening five; 8 mana pays for
            // both.
            battle.Mana[0] = 8;
            // A ward on an enemy, or a ward for a card without Guardian, is refused untouched.
            Assert.False(battle.Play(5, T(2, 3), battle.At(T(8, 2))));
            // Index 0 is a Recruit, which has no Guardian ability, so naming a ward is refused.
            Assert.False(battle.Play(0, T(2, 3), soldier));
            // The refusals above cost neither a card nor mana.
            Assert.Equal(7, battle.Hands[0].Count);
            Assert.Equal(8, battle.Mana[0]);

            // Index 6, the second Guardsman, deploys warding the chosen Soldier; mana falls from 8
            // to 5.
            Assert.True(battle.Play(6, T(2, 3), soldier));
            var first = battle.At(T(2, 3));
            Assert.Same(soldier, first.Ward);
            Assert.Equal(5, battle.Mana[0]);
            // The Bond event records the ward's id as Target and the ward's tile as To.
            var bond = battle.Events.Last(e => e.Kind == ActionKind.Bond);
            Assert.Equal(soldier.Id, bond.Target);
            Assert.Equal(T(5, 2), bond.To);

            // Without a ward the highest-cost ally is taken, the lower HP breaking the tie: the
            // Pit Fighter (70) before the first Guardsman (80 plus 10% Vanguard).
            Assert.True(battle.Play(5, T(2, 4)));
            Assert.Same(pit, battle.At(T(2, 4)).Ward);
            // 88 is 80 raised by 10%, the first Guardsman's HP with the Vanguard bonus.
            Assert.Equal(88, first.HP);
            // The second Guardsman also costs 3: 5 falls to 2.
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

            // Phase Shift at index 5 moves the unit on (5,2) to (9,0) on side 1's half; the
            // destination stays side 1's, so moving claims nothing.
            Assert.True(battle.Cast(5, T(5, 2), T(9, 0)));
            Assert.Equal(T(9, 0), soldier.Tile);
            Assert.Null(battle.At(T(5, 2)));
            Assert.Equal(1, battle.Owner[T(9, 0)]);
            Assert.Equal(3, battle.Mana[0]);
            // The move is logged as a Push carrying the unit's id and both tiles.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Push && e.Id == soldier.Id && e.From == T(5, 2) && e.To == T(9, 0));

            // Desperate Measures costs 2 and one discard: the Recruit at index 0 pays.
            Assert.True(battle.Cast(5, T(8, 2), -1, 0));
            // The foe Soldier starts at 60, so the spell dealt 30.
            Assert.Equal(30, foe.HP);
            Assert.Equal(1, battle.Mana[0]);
            // The leading Recruit went as the discard and both spells left the hand.
            Assert.Equal(new[] { "Street Fighter", "Soldier", "Pit Fighter", "Recruit" }, battle.Hands[0].Select(c => c.name));
            Assert.Equal(2, battle.Events.Count(e => e.Kind == ActionKind.SpellCast));
        }

        [Fact]
        public void EndTurnMovesAttacksKillsClaimsAndPaysIncome()
        {
            var battle = Battle.Practice(Cards, 7);
            var (soldier, pit, foeSoldier, foePit) = (battle.At(T(5, 2)), battle.At(T(5, 4)), battle.At(T(8, 2)), battle.At(T(8, 4)));
            // An empty discard array is accepted while the hand is within its limit.
            Assert.True(battle.EndTurn(new int[0]));
            // Turn 2 passes to side 1, which gains 1 mana, reaching 6.
            Assert.Equal((2, 1, 6, 1), (battle.Turn, battle.Side, battle.Mana[1], battle.ManaGained));
            // Side 1's hand grows to six after its turn draw.
            Assert.Equal(6, battle.Hands[1].Count);

            // Side 1 steps one tile towards the enemy, staying on its own half.
            Assert.True(battle.EndTurn(new int[0]));
            // Both foes moved from column 8 to 7; BlueTiles staying at 49 shows nothing of side
            // 0's was claimed.
            Assert.Equal((T(7, 2), T(7, 4)), (foeSoldier.Tile, foePit.Tile));
            Assert.Equal(49, battle.BlueTiles);
            Assert.Equal(7, battle.Mana[0]);

            // Side 0 closes in and strikes at once: 20 and 30.
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal((T(6, 2), T(6, 4)), (soldier.Tile, pit.Tile));
            // The foe Soldier fell from 60 to 40 and the foe Pit Fighter from 70 to 40; side 0's
            // units are still unhurt.
            Assert.Equal((40, 40, 60, 70), (foeSoldier.HP, foePit.HP, soldier.HP, pit.HP));
            var attack = battle.Events.Last(e => e.Kind == ActionKind.Attack);
            // The Attack event's Value is 40, the target's HP after the blow, not the 30 dealt.
            Assert.Equal((pit.Id, foePit.Id, 40), (attack.Id, attack.Target, attack.Value));

            // Four more turns bring the match to turn 8.
            for (int i = 0; i < 4; i++) Assert.True(battle.EndTurn(new int[0]));
            // Turn 7: both enemies fall, their tiles are claimed and the winners step in.
            Assert.Equal(8, battle.Turn);
            Assert.DoesNotContain(foeSoldier, battle.Units);
            Assert.DoesNotContain(foePit, battle.Units);
            Assert.Equal(2, battle.Events.Count(e => e.Kind == ActionKind.Destroy));
            Assert.Equal((T(7, 2), T(7, 4)), (soldier.Tile, pit.Tile));
            Assert.Equal((20, 10), (soldier.HP, pit.HP));
            // 49 plus the two tiles claimed where the foes fell.
            Assert.Equal(51, battle.BlueTiles);
            Assert.Equal(new[] { 10, 10 }, battle.Mana);
            // -1 means no side has won yet.
            Assert.Equal(-1, battle.Winner);
        }

        [Fact]
        public void OverflowDiscardsTheLowestKeepScore()
        {
            var battle = Battle.Practice(Cards, 7);
            foreach (var name in new[] { "Bastion", "Valen the Bezerker", "Kaelen the Conqueror", "Primal Warrior" }) battle.Hands[0].Add(C(name));
            // Nine cards, one over the limit the hand is trimmed to, so one discard is owed.
            Assert.Equal(1, battle.RequiredDiscards());
            // By attack the first Recruit goes; by Keep the unaffordable Valen (230) goes.
            Assert.Equal(new[] { 0 }, battle.Overflow());
            battle.StrategyLevel = 0;
            // At strategy level 0 it picks index 6, Valen the Bezerker, the card after Bastion.
            Assert.Equal(new[] { 6 }, battle.Overflow());
            // EndTurn refuses no discard when one is owed, a repeated index and an index past the
            // nine-card hand.
            Assert.False(battle.EndTurn(new int[0]));
            Assert.False(battle.EndTurn(new[] { 6, 6 }));
            Assert.False(battle.EndTurn(new[] { 9 }));
            // The suggestion is accepted and the hand ends at eight.
            Assert.True(battle.EndTurn(battle.Overflow()));
            Assert.Equal(8, battle.Hands[0].Count);
            Assert.DoesNotContain(battle.Hands[0], c => c.name == "Valen the Bezerker");
        }

        [Fact]
        public void FourQuantumUnitsShiftOncePerTurn()
        {
            var battle = new Battle(Cards, 2);
            battle.Mana[0] = 20;
            foreach (var name in new[] { "Rift Marauder", "Phase Stalker", "Entangled Warden", "Void Skipper" }) battle.Hands[0].Add(C(name));
            // Quantum units may land on enemy tiles, which they claim.
            for (int i = 0; i < 4; i++) Assert.True(battle.Play(5, T(10, i)));
            // 49 plus the four enemy tiles claimed on deployment.
            Assert.Equal(53, battle.BlueTiles);
            // Shifting becomes available once these four units are on the board.
            Assert.True(battle.CanShift);
            var stalker = battle.At(T(10, 1));
            // A shift onto a tile another unit holds is refused, as is one to -1.
            Assert.False(battle.Shift(stalker, T(10, 0)));
            Assert.False(battle.Shift(battle.At(T(10, 0)), -1));
            // (13,6) lies on side 1's half; the shift claims it for side 0, making 54.
            Assert.True(battle.Shift(stalker, T(13, 6)));
            Assert.Equal(T(13, 6), stalker.Tile);
            Assert.Equal(0, battle.Owner[T(13, 6)]);
            Assert.Equal(54, battle.BlueTiles);
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Push && e.Cue == "Quantum" && e.From == T(10, 1));
            // After one shift CanShift is false and a second shift is refused in the same turn.
            Assert.False(battle.CanShift);
            Assert.False(battle.Shift(stalker, T(12, 6)));
        }

        [Fact]
        public void ResultsRankStandoutsAndConcedeKeepsTheResult()
        {
            var battle = Battle.Practice(Cards, 7);
            // The Recruit's deployment result is not checked; the results below rely on it,
            // counting one unit deployed by side 0.
            battle.Play(0, T(2, 3));
            // Seven turns end without discards, reaching turn 8.
            for (int i = 0; i < 7; i++) battle.EndTurn(new int[0]);
            var results = battle.Results();
            // Results are indexed by side: side 0 deployed one unit, dealt 130 and defeated two;
            // side 1 deployed none, dealt 100 and defeated none.
            Assert.Equal((1, 130, 2), (results[0].deployed, results[0].damage, results[0].defeated));
            Assert.Equal((0, 100, 0), (results[1].deployed, results[1].damage, results[1].defeated));
            // Pit Fighter: 70 damage, one defeat and one capture score 130.
            Assert.Equal(("Pit Fighter", 70, 1, 1, 130), (results[0].best.name, results[0].best.damage, results[0].best.defeated, results[0].best.captures, results[0].best.Score));
            Assert.Equal(("Pit Fighter", 60), (results[1].best.name, results[1].best.Score));

            // After conceding, side 1 is the winner and the match is frozen: EndTurn and CanPlay
            // both refuse.
            battle.Concede();
            Assert.Equal(1, battle.Winner);
            Assert.False(battle.EndTurn(new int[0]));
            Assert.False(battle.CanPlay(0, T(1, 1)));
        }

        [Fact]
        public void ScoringAtTheGuidedScoreTurnGivesTheMajorityTheWin()
        {
            var battle = Battle.Guided(Cards);
            // Expanding Dominion, index 4 of the guided hand, cast on (9,3) with no destination
            // lifts blue tiles from 49 to 57.
            Assert.True(battle.Cast(4, T(9, 3), -1));
            Assert.Equal(57, battle.BlueTiles);
            // At most 20 turns, each discarding whatever Overflow suggests, stopping as soon as a
            // winner is set.
            for (int i = 0; i < 20 && battle.Winner < 0; i++) Assert.True(battle.EndTurn(battle.Overflow()));
            // The win comes on turn 10, the guided ScoreTurn, and goes to side 0, which holds the
            // majority.
            Assert.Equal((0, 10), (battle.Winner, battle.Turn));
        }

        [Fact]
        public void ForecastCountsIncomeAndWaterUnits()
        {
            var battle = PracticeWith(("Mana Generator", T(0, 0)), ("Water Elemental", T(0, 6)), ("Magma Lizard", T(0, 3)));
            // ForecastBonuses reports side 0's expected bonuses from its deployed units; side 1
            // has none.
            Assert.Equal((1, 1, 0), battle.ForecastBonuses(0));
            Assert.Equal((0, 0, 0), battle.ForecastBonuses(1));
            // Side 0's Earth unit gives side 1 nothing; side 0 is paid for it and both generators.
            Assert.True(battle.EndTurn(new int[0]));
            // Side 1 gains only its base 1 and no Income event is logged for it.
            Assert.Equal(1, battle.ManaGained);
            Assert.DoesNotContain(battle.Events, e => e.Kind == ActionKind.Income);
            Assert.True(battle.EndTurn(new int[0]));
            Assert.Equal(2 + 3, battle.ManaGained);
            // The three Income events all belong to side 0's units.
            Assert.Equal(3, battle.Events.Count(e => e.Kind == ActionKind.Income && e.Unit.Side == 0));
        }

        [Fact]
        public void RankedRoomIsReadFromTheSeatAndMastermindFound()
        {
            // The room is read into a fresh seed-1 match.
            var battle = new Battle(Cards, 1);
            var room = new RankedRoom
            {
                seat = 1, turn = 5, winner = 0, canShift = false,
                hand = new[] { new RankedHandCard { name = "Soldier", cost = 1, variantId = "v" } },
                mana = new[] { 3, 7 }, deckCounts = new[] { 20, 30 }, spellCounts = new[] { 1, 2 },
                tiles = Enumerable.Range(0, Battle.Area).Select(i => i == 0 ? 1 : 0).ToArray(),
                terrain = Enumerable.Range(0, Battle.Area).Select(i => i == 0 ? "Electric" : "").ToArray(),
            };
            // Seat 1 is read as side 0, so every per-side array in the room comes back swapped.
            battle.ReadRankedBoard(room, CardCatalog.ByName(Cards));
            // The room's winner 0 becomes side 1 once the seat is turned into side 0.
            Assert.Equal((5, 0, 1), (battle.Turn, battle.Side, battle.Winner));
            // mana [3, 7] and deckCounts [20, 30] come out as [7, 3] and [30, 20].
            Assert.Equal(new[] { 7, 3 }, battle.Mana);
            Assert.Equal((30, 20), (battle.DeckCount(0), battle.DeckCount(1)));
            // Room tile 0, owned by the seat, reappears as tile 13 owned by side 0, the only blue
            // tile.
            Assert.Equal(1, battle.BlueTiles);
            Assert.Equal(0, battle.Owner[13]);
            // Room tile 0's Electric terrain reappears on tile 13, read as marked by side 1.
            Assert.True(battle.MarkedBy(1, 13, "Electric"));
            // The seat's single hand card becomes side 0's hand with cost and variantId kept; side
            // 1's hand is left empty.
            Assert.Equal(("Soldier", 1, "v"), (battle.Hands[0].Single().name, battle.Hands[0][0].cost, battle.Hands[0][0].variantId));
            Assert.Empty(battle.Hands[1]);
            Assert.Equal((2, 1), (battle.SpellCount(0), battle.SpellCount(1)));

            battle.SetRankedMastermind();
            // With no units on the board MastermindTile is -1.
            Assert.Equal(-1, battle.MastermindTile);
            battle.Units.Add(new Fighter(C("Kaelen the Conqueror"), 1, 20, 9));
            battle.SetRankedMastermind();
            // Once a Kaelen the Conqueror Fighter built with 20 among its arguments is added, the
            // search reports tile 20.
            Assert.Equal(20, battle.MastermindTile);
        }

        [Fact]
        public void DecksOfOtherThanFortyCardsThrow()
        {
            var short39 = Enumerable.Repeat(C("Recruit"), 39).ToArray();
            // A 39-card deck throws ArgumentException for either side.
            Assert.Throws<ArgumentException>(() => new Battle(Cards, 1, playerDeck: short39));
            Assert.Throws<ArgumentException>(() => new Battle(Cards, 1, opponentDeck: short39));
            var deck = new Battle(Cards, 1, playerDeck: Enumerable.Repeat(C("Soldier"), 40).ToArray());
            // A 40-card deck is accepted and dealt from: a deck of only Soldiers opens with only
            // Soldiers.
            Assert.All(deck.Hands[0], c => Assert.Equal("Soldier", c.name));
        }

        [Fact]
        public void UnaffordableUniqueOrMisplacedPlaysAreRefused()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Hands[0].Add(C("Valen the Bezerker"));
            // Valen, at index 5, cannot be afforded with the opening mana.
            Assert.False(battle.CanPlay(5, T(1, 1)));
            Assert.False(battle.Play(5, T(1, 1)));
            // Refused in turn: a tile on side 1's half, the occupied (5,2), tile -1 and hand index
            // 9, past the end.
            Assert.False(battle.Play(0, T(9, 3)));
            Assert.False(battle.Play(0, T(5, 2)));
            Assert.False(battle.Play(0, -1));
            Assert.False(battle.Play(9, T(1, 1)));
            battle.Mana[0] = 20;
            // With 20 mana Valen deploys, costing 6 (20 to 14).
            Assert.True(battle.Play(5, T(1, 1)));
            battle.Hands[0].Add(C("Valen the Bezerker"));
            // A second Valen is refused while the first is on the board, and HandRequirement names
            // the reason.
            Assert.False(battle.CanPlay(5, T(1, 2)));
            Assert.Equal("Unique", battle.HandRequirement(5));
            Assert.Equal(14, battle.Mana[0]);
            // Five opening cards, one Valen played and one added: six.
            Assert.Equal(6, battle.Hands[0].Count);
        }

        [Fact]
        public void SpellsWithoutALegalTargetOrPaymentAreRefused()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Hands[0].Clear();
            battle.Hands[0].Add(C("Desperate Measures"));
            Assert.False(battle.CanPlay(0, T(8, 2)));
            // With Desperate Measures alone in hand it cannot pay its one discard, and
            // HandRequirement says so.
            Assert.Equal("Need 1 more card", battle.HandRequirement(0));
            battle.Hands[0].Add(C("Recruit"));
            // Hand is now Desperate Measures (0), Recruit (1), Phase Shift (2).
            battle.Hands[0].Add(C("Phase Shift"));
            // Refused: targeting side 0's own Soldier, the empty (1,1), paying no discard,
            // discarding the spell itself, and naming index 1 twice.
            Assert.False(battle.Cast(0, T(5, 2), -1, 1));
            Assert.False(battle.Cast(0, T(1, 1), -1, 1));
            Assert.False(battle.Cast(0, T(8, 2), -1));
            Assert.False(battle.Cast(0, T(8, 2), -1, 0));
            Assert.False(battle.Cast(0, T(8, 2), -1, 1, 1));
            // Phase Shift cannot send the Soldier onto the occupied (8,2), and Cast on index 1,
            // the Recruit, is refused as it is not a spell.
            Assert.False(battle.Cast(2, T(5, 2), T(8, 2)));
            Assert.False(battle.Cast(1, T(5, 2), -1));
            // Every refusal left mana, hand and the foe's HP as they were.
            Assert.Equal(5, battle.Mana[0]);
            Assert.Equal(3, battle.Hands[0].Count);
            Assert.Equal(60, battle.At(T(8, 2)).HP);
        }

        [Fact]
        public void ThreeMagesStrikeAgainInAnEchoVolley()
        {
            var battle = Battle.RangedPractice(Cards, 3);
            battle.Mana[0] = 20;
            battle.Hands[0].Clear();
            foreach (var name in new[] { "Pyromancer", "Frostweaver", "Mage Blessing" }) battle.Hands[0].Add(C(name));
            // Index 0 each time: the Pyromancer goes to (6,2), then the Frostweaver slides to
            // index 0 and goes to (5,4).
            Assert.True(battle.Play(0, T(6, 2)));
            Assert.True(battle.Play(0, T(5, 4)));
            // The blessed Soldier is the third Mage.
            Assert.True(battle.Cast(0, T(6, 3), -1));
            Assert.Equal(3, battle.TraitCount(0, "Mage"));
            Assert.True(battle.EndTurn(new int[0]));
            // At three Mages the end of turn adds an Echo volley in which Mage units attack again.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Attack && e.Trigger == "Echo" && e.Unit.Card.trait == "Mage");
            // The Bounty Hunter strikes in the first volley only.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Attack && e.Unit.Card.name == "Bounty Hunter");
            // No unit without the Mage trait attacks under the Echo trigger.
            Assert.DoesNotContain(battle.Events, e => e.Trigger == "Echo" && !e.Unit.HasTrait("Mage"));
        }

        // Turn 3 of a practice match, where side 0 has moved nothing yet, side 1 stands a tile
        // closer and side 0 has deployed the given unit.
        static Battle TurnThreeWith(string name, int tile)
        {
            var battle = Battle.Practice(Cards, 7);
            // Two empty turns: side 0 ends turn 1, side 1 steps closer on turn 2, and side 0 is to
            // move on turn 3.
            Assert.True(battle.EndTurn(new int[0]) && battle.EndTurn(new int[0]));
            battle.Hands[0].Add(C(name));
            // The added card is the last in hand, so its index is Count - 1.
            Assert.True(battle.Play(battle.Hands[0].Count - 1, tile));
            return battle;
        }

        [Fact]
        public void StormForkOnTheLastEnemyHasNoForkHit()
        {
            var battle = TurnThreeWith("Aldous the Archmage", T(6, 3));
            // Removing the foe from (7,4) leaves the Archmage a single target, so its fork has
            // nowhere to go.
            battle.Units.Remove(battle.At(T(7, 4)));
            Assert.True(battle.EndTurn(new int[0]));
            // The Archmage still attacks the one remaining enemy.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Attack && e.Unit.Card.name == "Aldous the Archmage");
        }

        [Fact]
        public void ChargeRunsOnOntoAnEmptyTile()
        {
            var battle = TurnThreeWith("Battering Ram", T(6, 2));
            var (ram, foe) = (battle.At(T(6, 2)), battle.At(T(7, 2)));
            // At 10 HP the foe in front of the ram dies to its blow.
            foe.HP = 10;
            Assert.True(battle.EndTurn(new int[0]));
            Assert.DoesNotContain(foe, battle.Units);
            // The ram charges on over the emptied tile and one more.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Move && e.Unit == ram && (e.From, e.To) == (T(7, 2), T(8, 2)));
        }

        [Fact]
        public void ForcedCollisionPitsOnlyTheTwoUnits()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Hands[0].Add(C("Forced Collision"));
            var (soldier, foe) = (battle.At(T(5, 2)), battle.At(T(8, 2)));
            // Forced Collision at index 5 names the foe's tile as target and the Soldier's tile as
            // the second tile.
            Assert.True(battle.Cast(5, foe.Tile, soldier.Tile));
            var strikers = battle.Events.Where(e => e.Kind == ActionKind.Attack).Select(e => (e.Unit, e.Target)).ToArray();
            // Exactly two attacks result: the foe strikes the Soldier first, then the Soldier
            // strikes back, and no other unit joins in.
            Assert.Equal(new[] { (foe, soldier.Id), (soldier, foe.Id) }, strikers);
        }

        [Fact]
        public void ClaimingTheLastTileWinsTheMatch()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Hands[0].Add(C("Expanding Dominion"));
            // Every tile but (13,6) is handed to side 0 directly, bypassing play.
            for (int t = 0; t < Battle.Area; t++) battle.Owner[t] = t == T(13, 6) ? 1 : 0;
            // Expanding Dominion cast on (12,5) claims the last enemy tile.
            Assert.True(battle.Cast(5, T(12, 5), -1));
            // LastClaim records the tile whose claim ended the match.
            Assert.Equal((0, T(13, 6)), (battle.Winner, battle.LastClaim));
            // Once there is a winner EndTurn refuses.
            Assert.False(battle.EndTurn(new int[0]));
        }

        [Fact]
        public void MastermindWithFiveTraitsWinsByDominion()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Mana[0] = 60;
            battle.Hands[0].Clear();
            // 60 mana and a cleared hand hold the seven cards played below.
            foreach (var name in new[] { "Healer", "Villager", "Battering Ram", "Battering Ram", "Archer", "Musketeer", "Kaelen the Conqueror" }) battle.Hands[0].Add(C(name));
            // Vanguard (Soldier, Recruit) is still missing, so four traits do not win yet.
            for (int i = 0; i < 6; i++) Assert.True(battle.Play(0, T(i, 0)));
            Assert.True(battle.Play(0, T(0, 6)));
            Assert.Equal(-1, battle.Winner);
            battle.Hands[0].Add(C("Recruit"));
            // The Recruit adds Vanguard as the fifth trait, and the Dominion win takes every tile
            // with Kaelen's tile as MastermindTile.
            Assert.True(battle.Play(0, T(1, 6)));
            Assert.Equal((0, T(0, 6), Battle.Area), (battle.Winner, battle.MastermindTile, battle.BlueTiles));
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.Dominion);
        }

        [Fact]
        public void DrawingFromAnEmptyDeckLosesTheMatch()
        {
            var deck = Enumerable.Repeat(C("Recruit"), 40).ToArray();
            // Both sides get forty Recruits, so no side can outscore the other on the board.
            var battle = new Battle(Cards, 4, playerDeck: deck, opponentDeck: deck);
            // Up to 200 turns, each paying the suggested overflow, stopping at the first winner.
            for (int i = 0; i < 200 && battle.Winner < 0; i++) Assert.True(battle.EndTurn(battle.Overflow()));
            // Turn 40 scores nothing on an even split; side 1 draws its 36th card on turn 72.
            Assert.Equal((0, 72, true), (battle.Winner, battle.Turn, battle.DeckExhausted));
            // Side 1's deck is empty when it loses.
            Assert.Equal(0, battle.DeckCount(1));
        }

        [Fact]
        public void InterceptorSharesAndArmourBlocksSpellDamage()
        {
            var battle = PracticeWith(("Bastion", T(4, 2)), ("Shieldbearer", T(1, 5)));
            var (soldier, bastion, shield) = (battle.At(T(5, 2)), battle.At(T(4, 2)), battle.At(T(1, 5)));
            // Three Vanguard names give 25% more HP.
            Assert.Equal((75, 175, 112), (soldier.HP, bastion.HP, shield.HP));
            Assert.True(battle.EndTurn(new int[0]));
            battle.Hands[1].Add(C("Desperate Measures"));
            battle.Hands[1].Add(C("Desperate Measures"));
            // Side 1 casts the first added Desperate Measures (index 6 after its turn draw),
            // discarding index 0, on side 0's Soldier.
            Assert.True(battle.Cast(6, T(5, 2), -1, 0));
            // Both the Soldier and the Bastion lose 15, so the 30 damage seen elsewhere is shared
            // between them.
            Assert.Equal((60, 160), (soldier.HP, bastion.HP));
            // Removing index 6 and the discarded index 0 shifts the second Desperate Measures from
            // 7 to 5.
            Assert.True(battle.Cast(5, T(1, 5), -1, 0));
            // The Shieldbearer loses only 20 of the 30, from 112 to 92.
            Assert.Equal(92, shield.HP);
            // Side 1 paid for both casts, leaving 2 mana.
            Assert.Equal(2, battle.Mana[1]);
        }

        [Fact]
        public void SpellReflectionTurnsTheNextEnemySpellBack()
        {
            var battle = new Battle(Cards, 7);
            battle.Hands[0].Add(C("Soldier"));
            battle.Hands[0].Add(C("Spell Reflection"));
            Assert.True(battle.Play(5, T(5, 2)));
            // Spell Reflection at index 5 is cast on (0,0) with no destination, setting up the
            // mirror for side 0.
            Assert.True(battle.Cast(5, T(0, 0), -1));
            Assert.True(battle.EndTurn(new int[0]));
            battle.Hands[1].Add(C("Soldier"));
            battle.Hands[1].Add(C("Desperate Measures"));
            Assert.True(battle.Play(6, T(8, 2)));
            // Side 1 deploys its own Soldier and then targets side 0's Soldier, paying with index
            // 0.
            Assert.True(battle.Cast(6, T(5, 2), -1, 0));
            // The spell never resolves; the mirror hits the caster's only unit for 20.
            Assert.Equal((60, 40), (battle.At(T(5, 2)).HP, battle.At(T(8, 2)).HP));
            // The reflection is logged as a SpellCast from a side-0 unit with HealthChange 1.
            Assert.Contains(battle.Events, e => e.Kind == ActionKind.SpellCast && e.HealthChange == 1 && e.Unit.Side == 0);
            // Side 1's mana is spent although its spell never resolved.
            Assert.Equal(2, battle.Mana[1]);
        }

        [Fact]
        public void MindControlLastsUntilTheTurnEnds()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Mana[0] = 10;
            var foe = battle.At(T(8, 2));
            battle.Hands[0].Add(C("Mind Control"));
            // Mind Control at index 5 on (8,2), paying with indices 0 and 1; mana falls from 10 to
            // 2.
            Assert.True(battle.Cast(5, T(8, 2), -1, 0, 1));
            // The foe fights for side 0 while HomeSide keeps its owner.
            Assert.Equal((0, 1, 2), (foe.Side, foe.HomeSide, battle.Mana[0]));
            // Vanguard still counts 1 though two Soldiers now fight for side 0, in line with
            // traits being counted by name.
            Assert.Equal(1, battle.TraitCount(0, "Vanguard"));
            Assert.True(battle.EndTurn(new int[0]));
            // Ending the turn returns the unit to side 1.
            Assert.Equal(1, foe.Side);
        }

        [Fact]
        public void HealerTendsBrawlersAfterTheVolley()
        {
            var battle = Battle.Practice(Cards, 7);
            battle.Hands[0].Add(C("Healer"));
            // The Healer goes to (0,0), far from the fighting.
            Assert.True(battle.Play(5, T(0, 0)));
            var (soldier, pit) = (battle.At(T(5, 2)), battle.At(T(5, 4)));
            // Five turns bring the match to turn 6, past the two the comment below traces.
            for (int i = 0; i < 5; i++) Assert.True(battle.EndTurn(new int[0]));
            // Turn 4 left both at 40; on turn 5 only the Brawler is healed, by 10.
            Assert.Equal((40, 50), (soldier.HP, pit.HP));
            var heal = battle.Events.Last(e => e.Kind == ActionKind.Heal);
            // The Heal event's Value is the target's HP after healing, 50, like Value on attacks.
            Assert.Equal(("Healer", pit.Id, 50), (heal.Unit.Card.name, heal.Target, heal.Value));
            // The 10 healed is credited to side 0's results.
            Assert.Equal(10, battle.Results()[0].healing);
        }

        [Fact]
        public void LinkedWallDeploysAPairThatFallsTogether()
        {
            var battle = new Battle(Cards, 7);
            battle.Hands[0].Add(C("Stone Wall"));
            Assert.True(battle.Play(5, T(3, 3)));
            // The extension prefers the same column, then the lower index: the tile above.
            var wall = battle.At(T(3, 3));
            // The two wall halves point at each other as WallPartner.
            Assert.Same(battle.At(T(3, 2)), wall.WallPartner);
            Assert.Same(wall, wall.WallPartner.WallPartner);
            Assert.True(battle.EndTurn(new int[0]));
            battle.Hands[1].Add(C("Death Sentence"));
            // Death Sentence at index 6 on the upper half, discarding index 0, removes both
            // halves, the only units on this plain board.
            Assert.True(battle.Cast(6, T(3, 2), -1, 0));
            Assert.Empty(battle.Units);
            Assert.Equal(2, battle.Events.Count(e => e.Kind == ActionKind.Destroy));
            // Side 1 spends all its mana on the cast.
            Assert.Equal(0, battle.Mana[1]);
        }

        [Fact]
        public void AWallHalfMarkedForTheKillSparesItsPartner()
        {
            var battle = new Battle(Cards, 7);
            battle.Mana[0] = 10;
            battle.Hands[0].Add(C("Stone Wall"));
            battle.Hands[0].Add(C("Stone Wall"));
            // Two walls, at (3,3) and (3,5), each with its own partner tile.
            Assert.True(battle.Play(5, T(3, 3)) && battle.Play(5, T(3, 5)));
            var (wall, other) = (battle.At(T(3, 3)), battle.At(T(3, 5)));
            // The first wall's upper half is weakened so one blow kills it.
            battle.At(T(3, 2)).HP = 10;
            Assert.True(battle.EndTurn(new int[0]));
            battle.Mana[1] = 10;
            battle.Hands[1].Add(C("Soldier"));
            battle.Hands[1].Add(C("Archer"));
            Assert.True(battle.Play(6, T(7, 1)) && battle.Play(6, T(7, 5)));
            // The Soldier reaches only the weak half; the Archer reaches the first wall's other half and
            // the second wall.
            battle.At(T(7, 1)).Tile = T(3, 1);
            var archer = battle.At(T(7, 5));
            archer.Tile = T(3, 6);
            // Ending side 1's turn runs its attacks: the Soldier before the Archer.
            Assert.True(battle.EndTurn(new int[0]));
            // The Soldier's kill takes the whole first wall, so the Archer shoots the other.
            var shot = battle.Events.First(e => e.Kind == ActionKind.Attack && e.Unit == archer);
            // The Archer shoots the second wall, as the first is already gone.
            Assert.Equal(other.Id, shot.Target);
            // The first wall is gone whole, though only its weak half was struck.
            Assert.DoesNotContain(wall, battle.Units);
        }

        [Fact]
        public void SecondSideCanOpenTheMatch()
        {
            // firstSide 1 gives side 1 the opening turn.
            var battle = new Battle(Cards, 3, firstSide: 1);
            Assert.Equal(1, battle.Side);
            battle.Hands[1].Add(C("Recruit"));
            // Side 1 may not deploy on side 0's half at (1,1), but may at (12,1).
            Assert.False(battle.CanPlay(5, T(1, 1)));
            Assert.True(battle.Play(5, T(12, 1)));
            // The Recruit costs side 1 one mana, 5 to 4, and the unit is its own.
            Assert.Equal((4, 1), (battle.Mana[1], battle.At(T(12, 1)).Side));
            Assert.True(battle.EndTurn(new int[0]));
            // The turn passes to side 0 as turn 2, with mana 6.
            Assert.Equal((2, 0, 6), (battle.Turn, battle.Side, battle.Mana[0]));
            Assert.Equal("Recruit", battle.At(T(12, 1)).Card.name);
        }
    }
}
