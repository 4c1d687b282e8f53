/*
 * Drives DDZGame through bidding, redeals, play checks, passes, multipliers, settlement and hints.
 * AiTests checks DDZAI.ChoosePlay on small hands. Rigged skips dealing and bidding by filling the
 * seats directly, and cards are named through the static Ids helper from ComboTests.
 */
using System.Collections.Generic;
using DouDizhuMod.Engine;
using Xunit;
using static DouDizhuMod.Tests.ComboTests;

namespace DouDizhuMod.Tests
{
    public class GameTests
    {
        /// <summary>A game in play with the given hands; the landlord leads.</summary>
        internal static DDZGame Rigged(int landlord, int[] h0, int[] h1, int[] h2)
        {
            var g = new DDZGame();
            int[][] hands = { h0, h1, h2 };
            // Each hand is copied into a new List, so cards the game removes do not change the
            // caller's arrays. The tests keep indexing those arrays to name cards.
            for (int i = 0; i < 3; i++) { g.Seats[i].Hand = new List<int>(hands[i]); g.Seats[i].IsLandlord = i == landlord; }
            g.Phase = Phase.Playing;
            g.LandlordSeat = landlord;
            g.CurrentSeat = landlord;
            // Bid score and multiplier both start at 1, so a settle text or doubling can be
            // checked from a known base.
            g.BidScore = 1;
            g.Multiplier = 1;
            return g;
        }

        [Fact]
        public void BidsAcceptPassesAndHigherBidsOnlyFromTheSeatToBid()
        {
            var g = new DDZGame();
            // Seat 0 bids first, so seat 1 is refused. A bid that does not exceed the current one
            // (2, then 1) is refused even from the right seat, while passes are accepted. The only
            // bidder becomes landlord with 17 + 3 cards, and the multiplier takes the winning bid
            // of 2.
            Assert.False(g.SubmitBid(1, 1));
            Assert.True(g.SubmitBid(0, 2));
            Assert.False(g.SubmitBid(1, 2));
            Assert.False(g.SubmitBid(1, 1));
            Assert.True(g.SubmitBid(1, 0));
            Assert.True(g.SubmitBid(2, 0));
            Assert.Equal(Phase.Playing, g.Phase);
            Assert.Equal(0, g.LandlordSeat);
            Assert.Equal(2, g.Multiplier);
            Assert.Equal(20, g.Seats[0].Hand.Count);
        }

        [Fact]
        public void ABidOfThreeEndsTheBiddingAtOnce()
        {
            var g = new DDZGame();
            // A bid of 3 ends bidding before seat 2 speaks. The bidder leads, the bottom cards are
            // shown and put into its hand, and the multiplier becomes 3.
            Assert.True(g.SubmitBid(0, 0));
            Assert.True(g.SubmitBid(1, 3));
            Assert.Equal(Phase.Playing, g.Phase);
            Assert.Equal(1, g.LandlordSeat);
            Assert.Equal(1, g.CurrentSeat);
            Assert.True(g.BottomRevealed);
            Assert.Equal(3, g.Multiplier);
            foreach (int c in g.BottomCards) Assert.Contains(c, g.Seats[1].Hand);
        }

        [Fact]
        public void WhenAllPassTheCardsAreDealtAgain()
        {
            var g = new DDZGame();
            // Three passes deal again: the redeal count rises, bidding starts one seat later,
            // every bid resets to -1 and hands are back to 17.
            g.SubmitBid(0, 0); g.SubmitBid(1, 0); g.SubmitBid(2, 0);
            Assert.Equal(Phase.Bidding, g.Phase);
            Assert.Equal(1, g.RedealCount);
            Assert.Equal(1, g.CurrentSeat);
            Assert.Equal(new[] { -1, -1, -1 }, g.Bids);
            Assert.Equal(17, g.Seats[0].Hand.Count);
        }

        [Fact]
        public void PlaysAreRefusedForTheWrongSeatForeignOrDoubledCardsAndWeakerCombos()
        {
            int[] h0 = Ids(3, 3, 5, 9), h1 = Ids(4, 4, 6, 6), h2 = Ids(7, 8);
            DDZGame g = Rigged(0, h0, h1, h2);
            // The leader may not pass when there is no last play.
            Assert.False(g.SubmitPass(0));
            // Refused in turn: the wrong seat, a card from another hand, the same id twice, and 3
            // with 5, which is no combination. The single 5 is then accepted.
            Assert.False(g.SubmitPlay(1, new[] { h1[0] }));
            Assert.False(g.SubmitPlay(0, new[] { h1[0] }));
            Assert.False(g.SubmitPlay(0, new[] { h0[0], h0[0] }));
            Assert.False(g.SubmitPlay(0, new[] { h0[0], h0[2] }));
            Assert.True(g.SubmitPlay(0, new[] { h0[2] }));
            // Seat 1 cannot follow a single 5 with a single 4 or with a pair of 4s. A single 6 is
            // accepted, leaving 3 cards and passing the turn to seat 2.
            Assert.False(g.SubmitPlay(1, new[] { h1[0] }));
            Assert.False(g.SubmitPlay(1, new[] { h1[0], h1[1] }));
            Assert.True(g.SubmitPlay(1, new[] { h1[2] }));
            Assert.Equal(3, g.Seats[1].Hand.Count);
            Assert.Equal(2, g.CurrentSeat);
        }

        [Fact]
        public void TwoPassesGiveTheLeadBackAndABombDoublesTheMultiplier()
        {
            int[] h0 = Ids(9, 9, 9, 9, 3), h1 = Ids(4, 5), h2 = Ids(6, 7);
            DDZGame g = Rigged(0, h0, h1, h2);
            // Playing a bomb doubles the multiplier from 1 to 2.
            Assert.True(g.SubmitPlay(0, new[] { h0[0], h0[1], h0[2], h0[3] }));
            Assert.Equal(2, g.Multiplier);
            // Two passes after a play give the lead back to the player, clear LastPlay and reset
            // PassCount, so that seat may not pass again.
            Assert.True(g.SubmitPass(1));
            Assert.True(g.SubmitPass(2));
            Assert.Equal(0, g.CurrentSeat);
            Assert.Null(g.LastPlay);
            Assert.Equal(0, g.PassCount);
            Assert.False(g.SubmitPass(0));
        }

        [Fact]
        public void SpringAndReverseSpringDoubleTheMultiplier()
        {
            int[] h0 = Ids(3, 3), h1 = Ids(4, 5), h2 = Ids(6, 7);
            DDZGame g = Rigged(0, h0, h1, h2);
            // The landlord goes out in one play, so spring doubles the multiplier to 2. HumanWon
            // is true because seat 0 is on the winning side.
            Assert.True(g.SubmitPlay(0, h0));
            Assert.Equal(Phase.Settled, g.Phase);
            Assert.True(g.LandlordWon && g.Spring && g.HumanWon);
            Assert.Equal(2, g.Multiplier);
            Assert.Equal("地主胜利 · 底分1 × 倍数2 · 春天！", g.SettleText);

            // Reverse spring: the landlord played only once, and then farmer seat 2 went out with
            // a 14 over the 3.
            g = Rigged(0, Ids(3, 10), Ids(4, 5), Ids(14));
            Assert.True(g.SubmitPlay(0, new[] { g.Seats[0].Hand[0] }));
            Assert.True(g.SubmitPass(1));
            Assert.True(g.SubmitPlay(2, new[] { g.Seats[2].Hand[0] }));
            Assert.True(g.Spring && !g.LandlordWon && !g.HumanWon);
            Assert.Contains("反春天", g.SettleText);

            // The landlord plays 3 and then 10, after 4 and 6 from the farmers. A second landlord
            // play means no spring, and the multiplier stays 1.
            g = Rigged(0, Ids(3, 10), Ids(4, 5), Ids(6, 14));
            g.SubmitPlay(0, new[] { g.Seats[0].Hand[0] }); g.SubmitPlay(1, new[] { g.Seats[1].Hand[0] });
            g.SubmitPlay(2, new[] { g.Seats[2].Hand[0] }); g.SubmitPlay(0, new[] { g.Seats[0].Hand[0] });
            Assert.Equal(Phase.Settled, g.Phase);
            Assert.False(g.Spring);
            Assert.Equal(1, g.Multiplier);
        }

        [Fact]
        public void HintsLeadTheLowestAndFollowWithTheCheapestThatBeats()
        {
            int[] h0 = Ids(4, 4, 7, 7, 11, 11, 11, 11, 5), h1 = Ids(3), h2 = Ids(13, 13, 3);
            DDZGame g = Rigged(0, h0, h1, h2);
            // On a free lead the hint is the lowest single, h0[0] (a 4), not the pair of 4s.
            Assert.Equal(new[] { h0[0] }, g.HintCards(0));
            Assert.Contains(g.EnumeratePlays(0), p => p.Length == 4 && Combo.Parse(p).Type == ComboType.Bomb);

            g.CurrentSeat = 2;
            // Against a pair of 13s, seat 0's pairs of 4s and 7s are too low, so the hint falls
            // back to the bomb of 11s.
            Assert.True(g.SubmitPlay(2, new[] { h2[0], h2[1] }));
            g.CurrentSeat = 0;
            Assert.Equal(new[] { h0[4], h0[5], h0[6], h0[7] }, g.HintCards(0));
            // Against a pair of 5s, the cheapest pair that beats it is 7s, and the 11s are kept as
            // a bomb. Against a bomb of 12s nothing beats it, so the hint is null.
            g.LastPlay = Combo.Parse(Ids(5, 5));
            Assert.Equal(new[] { h0[2], h0[3] }, g.HintCards(0));
            g.LastPlay = Combo.Parse(Ids(12, 12, 12, 12));
            Assert.Null(g.HintCards(0));
        }
    }

    public class AiTests
    {
        [Fact]
        public void AHandThatCanGoOutInOnePlayDoes()
        {
            int[] straight = Ids(3, 4, 5, 6, 7);
            DDZGame g = GameTests.Rigged(1, Ids(8), straight, Ids(9));
            // Seat 1 holds exactly one straight, which can be played out at once, so the AI plays
            // it whole.
            Assert.Equal(straight, DDZAI.ChoosePlay(g, 1));
        }

        [Fact]
        public void AFarmerDoesNotCoverItsPartnersLeadButAnswersTheLandlord()
        {
            // h2 holds 10, 3 and 9. In the first deal farmer seat 1 leads a 6, and partner seat 2
            // passes (null) even though it could beat it.
            int[] h2 = Ids(10, 3, 9);
            DDZGame g = GameTests.Rigged(0, Ids(8, 8), Ids(6, 13), h2);
            g.CurrentSeat = 1;
            Assert.True(g.SubmitPlay(1, new[] { g.Seats[1].Hand[0] }));
            Assert.Null(DDZAI.ChoosePlay(g, 2));

            // In the second deal the landlord leads a 6, and seat 2 answers with the cheapest
            // single above it: 9 (h2[2]), not 10.
            g = GameTests.Rigged(0, Ids(6, 8), Ids(4, 13), h2);
            Assert.True(g.SubmitPlay(0, new[] { g.Seats[0].Hand[0] }));
            g.CurrentSeat = 2;
            Assert.Equal(new[] { h2[2] }, DDZAI.ChoosePlay(g, 2));
        }
    }
}
