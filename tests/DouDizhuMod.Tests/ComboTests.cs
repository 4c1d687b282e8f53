/*
 * Checks that Combo.Parse turns a list of card ids into the right combination type, main rank and
 * length, and returns null for anything that is not a combination or holds an id outside the deck.
 * It also checks that CanBeat orders combinations by type, length and rank, with bombs and the
 * rocket above the rest. The Ids helper builds card ids from plain ranks, and GameTests imports it
 * statically.
 */
using System.Collections.Generic;
using DouDizhuMod.Engine;
using Xunit;

namespace DouDizhuMod.Tests
{
    public class ComboTests
    {
        /// <summary>Card ids for the given ranks (16, 17 = jokers); each repeat of a rank takes the next suit.</summary>
        internal static int[] Ids(params int[] ranks)
        {
            // Counts how many cards of each rank have been handed out so far, so each repeat of a
            // rank gets the next suit: Ids(9, 9) gives IdOf(0, 9) and then IdOf(1, 9). TryGetValue
            // leaves s at 0 for a rank not seen yet.
            var used = new Dictionary<int, int>();
            var ids = new int[ranks.Length];
            for (int i = 0; i < ranks.Length; i++)
            {
                int r = ranks[i], s;
                used.TryGetValue(r, out s);
                used[r] = s + 1;
                // Ranks 16 and 17 always map to the two fixed joker ids, whatever their suit
                // count, so Ids(16, 17) is the rocket.
                ids[i] = r == 16 ? DDZCards.SJOKER_ID : r == 17 ? DDZCards.BJOKER_ID : DDZCards.IdOf(s, r);
            }
            return ids;
        }

        /// <summary>
        /// Each row gives the expected type, main rank, length and the ranks played. Order in the
        /// list does not matter: the straight 14..10 reports main rank 10 and length 5. Planes
        /// report the number of triples, so 6,6,6,7,7,7 has length 2.
        /// </summary>
        [Theory]
        [InlineData(ComboType.Single, 16, 1, new[] { 16 })]
        [InlineData(ComboType.Pair, 9, 1, new[] { 9, 9 })]
        [InlineData(ComboType.Triple, 15, 1, new[] { 15, 15, 15 })]
        [InlineData(ComboType.TripleOne, 8, 1, new[] { 8, 3, 8, 8 })]
        [InlineData(ComboType.TripleTwo, 8, 1, new[] { 8, 8, 8, 4, 4 })]
        [InlineData(ComboType.Straight, 10, 5, new[] { 14, 13, 12, 11, 10 })]
        [InlineData(ComboType.PairStraight, 3, 3, new[] { 3, 3, 4, 4, 5, 5 })]
        [InlineData(ComboType.Plane, 6, 2, new[] { 6, 6, 6, 7, 7, 7 })]
        [InlineData(ComboType.PlaneSingle, 6, 2, new[] { 6, 6, 6, 7, 7, 7, 3, 17 })]
        [InlineData(ComboType.PlanePair, 6, 2, new[] { 6, 6, 6, 7, 7, 7, 3, 3, 9, 9 })]
        [InlineData(ComboType.FourTwoSingle, 5, 1, new[] { 5, 5, 5, 5, 3, 9 })]
        [InlineData(ComboType.FourTwoPair, 5, 1, new[] { 5, 5, 5, 5, 3, 3, 9, 9 })]
        [InlineData(ComboType.Bomb, 4, 1, new[] { 4, 4, 4, 4 })]
        [InlineData(ComboType.Rocket, 17, 1, new[] { 17, 16 })]
        public void EachTypeIsRecognisedFromAPlayedList(ComboType type, int mainRank, int length, int[] ranks)
        {
            Combo c = Combo.Parse(Ids(ranks));
            Assert.NotNull(c);
            Assert.Equal(type, c.Type);
            Assert.Equal(mainRank, c.MainRank);
            Assert.Equal(length, c.Length);
        }

        /// <summary>
        /// Rows that must be refused: an empty play, two different ranks, a run of only four, a run
        /// reaching rank 15, a run with a gap, two pairs, a triple with two unlike singles, triples
        /// of 14 and 15 as a plane, and the rocket with an extra card.
        /// </summary>
        [Theory]
        [InlineData(new int[0])]
        [InlineData(new[] { 3, 4 })]
        [InlineData(new[] { 3, 4, 5, 6 })]
        [InlineData(new[] { 11, 12, 13, 14, 15 })]
        [InlineData(new[] { 3, 4, 5, 6, 8 })]
        [InlineData(new[] { 3, 3, 4, 4 })]
        [InlineData(new[] { 3, 3, 3, 4, 5 })]
        [InlineData(new[] { 14, 14, 14, 15, 15, 15 })]
        [InlineData(new[] { 16, 17, 3 })]
        public void WhatIsNotACombinationIsRefused(int[] ranks)
        {
            Assert.Null(Combo.Parse(Ids(ranks)));
        }

        [Fact]
        public void IdsOutsideTheDeckAreRefused()
        {
            // An id of 54 and a negative id both make Parse return null rather than a combination.
            Assert.Null(Combo.Parse(new[] { 54 }));
            Assert.Null(Combo.Parse(new[] { -1 }));
        }

        [Fact]
        public void PlayedStraightsAndPairStraightsKeepThePlayedIds()
        {
            // ♥3 ♦4 ♣5 ♠6 ♥7, and ♥3 ♦3 ♣4 ♥4 ♦5 ♣5
            int[] straight = { DDZCards.IdOf(1, 3), DDZCards.IdOf(3, 4), DDZCards.IdOf(2, 5), DDZCards.IdOf(0, 6), DDZCards.IdOf(1, 7) };
            // The ids are in a deliberately mixed suit order, so the assertions show that Cards
            // keeps them in played order and does not re-sort them.
            int[] pairs = { DDZCards.IdOf(1, 3), DDZCards.IdOf(3, 3), DDZCards.IdOf(2, 4), DDZCards.IdOf(1, 4), DDZCards.IdOf(3, 5), DDZCards.IdOf(2, 5) };
            Assert.Equal(straight, Combo.Parse(straight).Cards);
            Assert.Equal(pairs, Combo.Parse(pairs).Cards);
        }

        [Fact]
        public void CanBeatFollowsTypeLengthRankThenBombsAndTheRocket()
        {
            // Assertion pairs: a higher pair beats a lower one but not an equal one, a different
            // type never wins, and straights of different lengths do not compare. Null (a free
            // lead) is always beaten. A bomb beats a non-bomb, a higher bomb a lower one, and the
            // rocket beats bombs.
            Combo pair9 = Combo.Parse(Ids(9, 9)), pair10 = Combo.Parse(Ids(10, 10)), single14 = Combo.Parse(Ids(14));
            Combo straight5 = Combo.Parse(Ids(3, 4, 5, 6, 7)), straight6 = Combo.Parse(Ids(4, 5, 6, 7, 8, 9));
            Combo bomb4 = Combo.Parse(Ids(4, 4, 4, 4)), bomb9 = Combo.Parse(Ids(9, 9, 9, 9)), rocket = Combo.Parse(Ids(16, 17));
            Assert.True(pair10.CanBeat(pair9));
            Assert.False(pair9.CanBeat(pair10));
            Assert.False(pair9.CanBeat(Combo.Parse(Ids(9, 9))));
            Assert.False(pair10.CanBeat(single14));
            Assert.False(straight6.CanBeat(straight5));
            Assert.True(pair10.CanBeat(null));
            Assert.True(bomb4.CanBeat(straight6));
            Assert.False(straight6.CanBeat(bomb4));
            Assert.True(bomb9.CanBeat(bomb4));
            Assert.False(bomb4.CanBeat(bomb9));
            Assert.True(rocket.CanBeat(bomb9));
            Assert.False(bomb9.CanBeat(rocket));
        }
    }
}
