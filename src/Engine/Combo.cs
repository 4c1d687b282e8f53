/*
 * Classifies a set of card ids as a typed hand and decides whether one hand beats another. Parse
 * copies the cards and hands them to ParseList, which counts cards per rank and tries each shape
 * allowed for that card count. For six or more cards the shapes are tried in a fixed order, and
 * the first match wins. Each match goes through Make, which records a type, a main rank, a chain
 * length and a copy of the cards. CanBeat compares two parsed hands using only those three values,
 * and Describe turns them into a label.
 */
using System;
using System.Collections.Generic;

namespace DouDizhuMod.Engine
{
    /// <summary>
    /// 欢乐斗地主牌型（识别与比较）。
    /// </summary>
    public sealed class Combo
    {
        public ComboType Type;
        /// <summary>
        /// Rank that decides comparisons: the lowest rank of a chain, the rank of the triple or
        /// four in hands with attached cards, and 17 for Rocket.
        /// </summary>
        public int MainRank;
        /// <summary>
        /// Number of consecutive ranks in a straight, pair chain or plane; 1 for every other type.
        /// </summary>
        public int Length;
        /// <summary>
        /// Copy of the parsed cards in input order, so later changes to the caller's list do not
        /// reach it.
        /// </summary>
        public int[] Cards;

        /// <summary>
        /// Returns null for null input; otherwise copies the sequence into a list so ParseList can
        /// count it.
        /// </summary>
        public static Combo Parse(IEnumerable<int> cards)
        {
            if (cards == null) return null;
            return ParseList(new List<int>(cards));
        }

        internal static Combo ParseList(List<int> list)
        {
            if (list == null || list.Count == 0) return null;
            int n = list.Count;
            if (n > 20) return null;

            // Counts are indexed by rank, and only ranks 3 to 17 are read.
            int[] cnt = new int[18];
            foreach (int c in list)
            {
                // Any id outside 0 through DDZCards.BJOKER_ID makes the whole hand null, so only
                // ids in that range reach RankOf.
                if (c < 0 || c > DDZCards.BJOKER_ID) return null;
                cnt[DDZCards.RankOf(c)]++;
            }

            // Checked before the size switch: two cards of ranks 16 and 17 form a Rocket, with
            // main rank 17.
            if (n == 2 && cnt[16] == 1 && cnt[17] == 1)
                return Make(ComboType.Rocket, 17, 1, list);

            switch (n)
            {
                case 1:
                    // With one card, RankOfMax returns that card's rank.
                    return Make(ComboType.Single, RankOfMax(cnt, 1), 1, list);
                case 2:
                    if (SameRank(cnt, 2)) return Make(ComboType.Pair, FirstRank(cnt, 2), 1, list);
                    return null;
                case 3:
                    if (SameRank(cnt, 3)) return Make(ComboType.Triple, FirstRank(cnt, 3), 1, list);
                    return null;
                case 4:
                {
                    // Four of a kind is tested before the triple; a four-card hand holding a
                    // triple has exactly one other card, so it is TripleOne.
                    int bomb = RankWithCount(cnt, 4);
                    if (bomb > 0) return Make(ComboType.Bomb, bomb, 1, list);
                    int tri = RankWithCount(cnt, 3);
                    if (tri > 0) return Make(ComboType.TripleOne, tri, 1, list);
                    return null;
                }
                case 5:
                {
                    // A triple plus a pair of another rank is TripleTwo; any other five cards can
                    // only be a straight.
                    int tri = RankWithCount(cnt, 3);
                    if (tri > 0 && RankWithCount(cnt, 2) > 0)
                        return Make(ComboType.TripleTwo, tri, 1, list);
                    return TryStraight(cnt, n, list);
                }
                default:
                {
                    // When several shapes could fit, the order here decides: straight, then pair
                    // chain, then four with two, then plane.
                    Combo st = TryStraight(cnt, n, list);
                    if (st != null) return st;
                    Combo pst = TryPairStraight(cnt, n, list);
                    if (pst != null) return pst;
                    Combo ft = TryFourTwo(cnt, n, list);
                    if (ft != null) return ft;
                    return TryPlane(cnt, n, list);
                }
            }
        }

        static Combo Make(ComboType type, int mainRank, int length, IList<int> cards)
        {
            var c = new Combo { Type = type, MainRank = mainRank, Length = length };
            var arr = new int[cards.Count];
            for (int i = 0; i < cards.Count; i++) arr[i] = cards[i];
            c.Cards = arr;
            return c;
        }

        /// <summary>
        /// Scans from the top rank down and returns the highest rank holding at least minCount
        /// cards, or 0 if none does.
        /// </summary>
        static int RankOfMax(int[] cnt, int minCount)
        {
            for (int r = 17; r >= 3; r--) if (cnt[r] >= minCount) return r;
            return 0;
        }
        /// <summary>
        /// Returns the lowest rank holding exactly exactCount cards, or 0; RankWithCount below does
        /// the same scan.
        /// </summary>
        static int FirstRank(int[] cnt, int exactCount)
        {
            for (int r = 3; r <= 17; r++) if (cnt[r] == exactCount) return r;
            return 0;
        }
        /// <summary>
        /// True only when exactly one rank is present and it holds exactly exactCount cards, e.g.
        /// counts {5:2} pass for a pair while {5:1, 6:1} fail.
        /// </summary>
        static bool SameRank(int[] cnt, int exactCount)
        {
            int rankCount = 0;
            for (int r = 3; r <= 17; r++)
            {
                if (cnt[r] > 0)
                {
                    rankCount++;
                    if (cnt[r] != exactCount) return false;
                }
            }
            return rankCount == 1;
        }
        static int RankWithCount(int[] cnt, int exact)
        {
            for (int r = 3; r <= 17; r++) if (cnt[r] == exact) return r;
            return 0;
        }

        /// <summary>
        /// Accepts n distinct ranks forming one unbroken run that ends at rank 14 or lower. Because
        /// no rank repeats, hi - lo + 1 == n means there is no gap: ranks 3 to 7 give lo 3, hi 7
        /// and 7 - 3 + 1 = 5, so the result is a Straight with main rank 3 and length 5.
        /// </summary>
        static Combo TryStraight(int[] cnt, int n, List<int> list)
        {
            if (n < 5) return null;
            for (int r = 3; r <= 17; r++) if (cnt[r] > 1) return null;
            int lo = -1, hi = -1;
            for (int r = 3; r <= 17; r++)
            {
                if (cnt[r] == 1) { if (lo < 0) lo = r; hi = r; }
                else if (cnt[r] > 1) return null;
            }
            if (lo < 0) return null;
            if (hi > 14) return null;
            if (hi - lo + 1 != n) return null;
            if (n < 5) return null;
            return Make(ComboType.Straight, lo, n, list);
        }

        /// <summary>
        /// Every present rank must hold exactly two cards, in a run of at least three ranks ending
        /// at 14 or lower; 3,3,4,4,5,5 gives len 3, lo 3, hi 5, so a PairStraight with main rank 3
        /// and length 3.
        /// </summary>
        static Combo TryPairStraight(int[] cnt, int n, List<int> list)
        {
            if (n < 6 || n % 2 != 0) return null;
            int len = n / 2;
            if (len < 3) return null;
            int lo = -1, hi = -1;
            for (int r = 3; r <= 17; r++)
            {
                if (cnt[r] == 2) { if (lo < 0) lo = r; hi = r; }
                else if (cnt[r] != 0) return null;
            }
            if (lo < 0) return null;
            if (hi > 14) return null;
            if (hi - lo + 1 != len) return null;
            return Make(ComboType.PairStraight, lo, len, list);
        }

        static Combo TryFourTwo(int[] cnt, int n, List<int> list)
        {
            switch (n)
            {
                case 6:
                case 8:
                    // The lowest rank with exactly four cards becomes the main rank; the other
                    // cards are attachments.
                    int four = RankWithCount(cnt, 4);
                    if (four == 0) return null;
                    // With six cards, the two remaining cards may be any ranks, including a pair.
                    if (n == 6)
                    {
                        int need = n - 4, have = 0;
                        for (int r = 3; r <= 17; r++) if (r != four && cnt[r] > 0) have += cnt[r];
                        if (have != need) return null;
                        return Make(ComboType.FourTwoSingle, four, 1, list);
                    }
                    else
                    {
                        // With eight cards, every other rank must hold an even count, adding up to
                        // two pairs; a second rank of four cards also counts as two pairs.
                        int pairs = 0;
                        for (int r = 3; r <= 17; r++)
                        {
                            if (r == four) continue;
                            if (cnt[r] % 2 != 0) return null;
                            pairs += cnt[r] / 2;
                        }
                        if (pairs != 2) return null;
                        return Make(ComboType.FourTwoPair, four, 1, list);
                    }
            }
            return null;
        }

        /// <summary>
        /// Searches chains of ranks that each hold at least three cards, within ranks 3 to 14. It
        /// tries the longest chain first (6 down to 2) and, for each length, the lowest start
        /// first, returning at the first window whose leftover cards fit. A leftover of 0 gives
        /// Plane, len cards give PlaneSingle, and 2*len cards in even counts give PlanePair.
        /// </summary>
        static Combo TryPlane(int[] cnt, int n, List<int> list)
        {
            for (int len = 6; len >= 2; len--)
            {
                for (int lo = 3; lo + len - 1 <= 14; lo++)
                {
                    bool ok = true;
                    for (int r = lo; r <= lo + len - 1; r++) if (cnt[r] < 3) { ok = false; break; }
                    if (!ok) continue;
                    int baseN = len * 3;
                    int rest = n - baseN;
                    if (rest < 0) continue;
                    int[] left = new int[18];
                    for (int r = 3; r <= 17; r++) left[r] = cnt[r];
                    // left holds the cards outside the three taken from each chain rank; a chain
                    // rank with four cards leaves one here.
                    for (int r = lo; r <= lo + len - 1; r++) left[r] -= 3;
                    if (rest == 0) return Make(ComboType.Plane, lo, len, list);
                    // E.g. 3,3,3,4,4,4,7,9: window 3-4 with len 2 leaves rest 2 == len, so the
                    // result is a PlaneSingle with main rank 3 and length 2.
                    if (rest == len)
                    {
                        int s = 0;
                        for (int r = 3; r <= 17; r++) s += left[r];
                        if (s == rest) return Make(ComboType.PlaneSingle, lo, len, list);
                    }
                    if (rest == 2 * len)
                    {
                        int pairs = 0; bool valid = true;
                        for (int r = 3; r <= 17; r++)
                        {
                            if (left[r] == 0) continue;
                            if (left[r] % 2 != 0) { valid = false; break; }
                            pairs += left[r] / 2;
                        }
                        if (valid && pairs == len) return Make(ComboType.PlanePair, lo, len, list);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when this hand may be played over prev; a null prev means there is nothing
        /// to beat. Rocket is tested first, so a Rocket returns true even against a Rocket. A Bomb
        /// beats any hand except a Rocket or a higher-or-equal Bomb. Other hands need the same type
        /// and length and a higher main rank: a straight 4-8 (main 4, length 5) beats 3-7 but not a
        /// six-card straight, and attached cards are never compared.
        /// </summary>
        public bool CanBeat(Combo prev)
        {
            if (prev == null) return true;
            if (Type == ComboType.Rocket) return true;
            if (prev.Type == ComboType.Rocket) return false;
            if (Type == ComboType.Bomb)
                return prev.Type != ComboType.Bomb || MainRank > prev.MainRank;
            if (prev.Type == ComboType.Bomb) return false;
            if (Type != prev.Type) return false;
            if (Length != prev.Length) return false;
            return MainRank > prev.MainRank;
        }

        /// <summary>
        /// Builds a label from Type, MainRank and Length; a straight's top rank is MainRank +
        /// Length - 1, and any type outside the switch gives "?".
        /// </summary>
        public string Describe()
        {
            switch (Type)
            {
                case ComboType.Single: return "单张" + DDZCards.RankName(MainRank);
                case ComboType.Pair: return "对" + DDZCards.RankName(MainRank);
                case ComboType.Triple: return "三张" + DDZCards.RankName(MainRank);
                case ComboType.TripleOne: return "三带一";
                case ComboType.TripleTwo: return "三带二";
                case ComboType.Straight: return "顺子" + DDZCards.RankName(MainRank) + "-" + DDZCards.RankName(MainRank + Length - 1);
                case ComboType.PairStraight: return "连对(" + Length + "对)";
                case ComboType.Plane: return "飞机(" + Length + "组)";
                case ComboType.PlaneSingle: return "飞机带单翅(" + Length + "组)";
                case ComboType.PlanePair: return "飞机带对翅(" + Length + "组)";
                case ComboType.FourTwoSingle: return "四带二单";
                case ComboType.FourTwoPair: return "四带二对";
                case ComboType.Bomb: return "炸弹(" + DDZCards.RankName(MainRank) + ")";
                case ComboType.Rocket: return "王炸";
            }
            return "?";
        }
    }

    /// <summary>斗地主玩家状态。</summary>
    public sealed class PlayerState
    {
        public int Seat;
        public string Name;
        public bool IsLandlord;
        /// <summary>
        /// Starts as an empty list, so Hand is non-null right after construction.
        /// </summary>
        public List<int> Hand = new List<int>();
        public int PlayCount;
    }
}
