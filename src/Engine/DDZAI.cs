/*
 * Picks bids and plays for computer seats in a DDZGame using simple scores. ChooseBid rates hand
 * strength from jokers, twos, bombs and how many ranks are present, adds random noise, and turns
 * the total into a bid of 0–3. ChoosePlay starts from the plays returned by EnumeratePlays and
 * parses each into a Combo. When following, it plays the cheapest play that is not a bomb, or
 * spends its weakest bomb when an enemy is nearly out; when leading, it plays the candidate
 * ScoreFree rates highest. The shared Random makes results vary from run to run.
 */
using System;
using System.Collections.Generic;

namespace DouDizhuMod.Engine
{
    public static class DDZAI
    {
        /// <summary>
        /// One instance shared by all calls in this class.
        /// </summary>
        private static readonly Random Rand = new Random();

        // ================================================================
        //  叫/抢地主（多档位分值出价：1/2/3 分）
        // ================================================================
        public static int ChooseBid(DDZGame game, int seat)
        {
            // Counts is indexed by rank, so slots 15, 16 and 17 hold twos, the small joker and the
            // big joker.
            int[] c = DDZGame.Counts(game.Seats[seat].Hand);
            double s = 0;
            if (c[17] > 0) s += 3;        // 大王
            if (c[16] > 0) s += 2;        // 小王
            s += c[15] * 1.5;             // 二
            for (int r = 3; r <= 15; r++)
                if (c[r] >= 4) s += 2;    // 炸弹
            int distinctRanks = 0;
            for (int r = 3; r <= 14; r++)
                if (c[r] > 0) distinctRanks++;
            if (distinctRanks >= 5) s += 1; // 牌型丰富
            s += Rand.NextDouble() * 1.5; // 随机扰动
            // Example: big joker 3 + small joker 2 + two 2s 3 + six ranks 1 = 9, which bids 3
            // whatever the noise; one bomb 2 + one 2 1.5 + variety 1 = 4.5, and adding at most 1.5
            // of noise keeps that below 7, so it bids 1.
            int v = s >= 9 ? 3 : s >= 7 ? 2 : s >= 4 ? 1 : 0;
            // 已重发三次及以上时至少叫 1 分（防流局）
            if (game.RedealCount >= 3) v = Math.Max(v, 1);
            // 0 means pass.
            if (v <= game.BidScore) return 0; // 必须严格高于已有出价才叫
            return v;
        }

        public static int[] ChoosePlay(DDZGame game, int seat)
        {
            List<int> hand = game.Seats[seat].Hand;
            int n = hand.Count;
            List<int[]> legal = game.EnumeratePlays(seat);
            // A null result means pass.
            if (legal == null || legal.Count == 0) return null;

            // 一手能出完 → 立即出掉
            foreach (var combo in legal)
                if (combo.Length == n) return combo;

            bool iAmLandlord = seat == game.LandlordSeat;
            // True only for a farmer whose fellow farmer made the last play.
            bool partnerLeads = !iAmLandlord && game.LastPlay != null &&
                                game.LastPlaySeat != seat && game.LastPlaySeat != game.LandlordSeat;
            if (partnerLeads) return null; // 同伴领牌，不跟

            // 解析候选牌型
            var cands = new List<Cand>(legal.Count);
            foreach (var cards in legal)
            {
                Combo c = Combo.Parse(cards);
                // Sets that Combo.Parse rejects are dropped from the candidates.
                if (c == null) continue;
                var cand = new Cand();
                cand.Cards = cards; cand.Combo = c;
                cand.Nuke = c.Type == ComboType.Bomb || c.Type == ComboType.Rocket;
                cands.Add(cand);
            }

            if (game.LastPlay != null) // ========== 跟牌 ==========
            {
                Cand cheapest = null;
                foreach (var cd in cands)
                {
                    if (cd.Nuke) continue;
                    if (cheapest == null || FollowBetter(cd.Combo, cheapest.Combo)) cheapest = cd;
                }
                if (cheapest != null)
                {
                    // 会拆炸弹的牌只在手牌不多时才用来跟
                    if (!BreaksBomb(hand, cheapest.Cards) || n <= 6) return cheapest.Cards;
                }

                int enemyMin = EnemyMinHand(game, seat);
                Cand nuke = null;
                foreach (var cd in cands)
                {
                    if (!cd.Nuke) continue;
                    // The weakest bomb is chosen by MainRank; the rocket counts as 99, so it is
                    // used last.
                    if (nuke == null || NukeRank(cd.Combo) < NukeRank(nuke.Combo)) nuke = cd;
                }
                if (nuke != null)
                    if (enemyMin <= 2 || n <= 4) return nuke.Cards;

                return null; // 不要
            }

            // ========== 领牌 ==========
            Cand bestFree = null;
            double bestSc = double.NegativeInfinity;
            foreach (var cd in cands)
            {
                double sc = ScoreFree(game, seat, cd);
                if (sc > bestSc) { bestSc = sc; bestFree = cd; }
            }
            if (bestFree == null) return null;
            return bestFree.Cards;
        }

        private static double ScoreFree(DDZGame game, int seat, Cand cd)
        {
            Combo c = cd.Combo;
            List<int> hand = game.Seats[seat].Hand;
            // More cards and lower ranks score higher. Example: a pair of 3s scores 4 − 3 = 1, a
            // single 3 scores 2 − 3 = −1.
            double s = cd.Cards.Length * 2 - AverageRank(c);
            if (c.Type == ComboType.Straight || c.Type == ComboType.PairStraight ||
                c.Type == ComboType.Plane || c.Type == ComboType.PlaneSingle ||
                c.Type == ComboType.PlanePair) s += 2;
            // MainRank 15 or more means twos and jokers, which are kept back.
            if (c.MainRank >= 15) s -= 5;
            if (c.Type == ComboType.Single && c.MainRank >= 16) s -= 3;
            if (BreaksBomb(hand, cd.Cards)) s -= 6;
            if (c.Type == ComboType.Bomb) s -= 8;
            if (c.Type == ComboType.Rocket) s -= 12;
            // When an enemy is nearly out, high singles and bombs get a bonus, so the AI is less
            // likely to lead a small card they can beat.
            if (EnemyMinHand(game, seat) <= 2)
            {
                if (c.Type == ComboType.Single) s += c.MainRank * 0.5;
                if (cd.Nuke) s += 6;
            }
            // With 4 or fewer cards left, longer plays get extra weight to empty the hand.
            if (hand.Count <= 4) s += cd.Cards.Length * 2;
            s += Rand.NextDouble() * 0.5;
            return s;
        }

        private static bool FollowBetter(Combo a, Combo b)
        {
            // Lower main rank wins first; fewer cards break ties.
            if (a.MainRank != b.MainRank) return a.MainRank < b.MainRank;
            return a.Cards.Length < b.Cards.Length;
        }

        private static double AverageRank(Combo c)
        {
            double s = 0;
            for (int i = 0; i < c.Cards.Length; i++) s += DDZCards.RankOf(c.Cards[i]);
            // An empty combo averages to 0 rather than dividing by zero.
            return c.Cards.Length == 0 ? 0 : s / c.Cards.Length;
        }

        private sealed class Cand { public int[] Cards; public Combo Combo; public bool Nuke; }

        /// <summary>
        /// True when the play uses some, but not all, of a four-of-a-kind in ranks 3–15; playing
        /// all four is not counted as breaking it.
        /// </summary>
        private static bool BreaksBomb(List<int> hand, int[] cards)
        {
            int[] hc = DDZGame.Counts(hand);
            int[] cc = new int[18];
            for (int i = 0; i < cards.Length; i++) cc[DDZCards.RankOf(cards[i])]++;
            for (int r = 3; r <= 15; r++)
                if (hc[r] >= 4 && cc[r] > 0 && cc[r] < hc[r]) return true;
            return false;
        }

        private static int EnemyMinHand(DDZGame game, int seat)
        {
            int min = int.MaxValue;
            for (int o = 0; o < 3; o++)
            {
                if (o == seat) continue;
                // The landlord's enemies are both farmers; a farmer's only enemy is the landlord.
                bool enemy = seat == game.LandlordSeat ? o != game.LandlordSeat : o == game.LandlordSeat;
                if (enemy)
                {
                    int hc = game.Seats[o].Hand.Count;
                    if (hc < min) min = hc;
                }
            }
            // 20 is returned when no enemy seat is found.
            return min == int.MaxValue ? 20 : min;
        }

        private static int NukeRank(Combo c)
        {
            // 99 is above any rank a bomb can have, so the rocket sorts after every bomb.
            if (c.Type == ComboType.Rocket) return 99;
            return c.MainRank;
        }
    }
}
