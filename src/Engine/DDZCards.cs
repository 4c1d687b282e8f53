/*
 * Pure functions that turn card ids into rank, suit, display text and colour, following the id
 * scheme in the summary below. Ids out of range get fixed fallback values (0, −1, an empty string
 * or "?"), so callers never get an exception.
 */
namespace DouDizhuMod.Engine
{
    /// <summary>
    /// 纯规则牌体系（无 UI / 无 Unity 依赖）。
    /// 牌 ID 约定：
    ///   0..51  ：3..A、2 的花色牌，id = suit*13 + (rank-3)，suit 0..3 = 黑桃红桃梅花方块
    ///   52     ：小王
    ///   53     ：大王
    /// rank 含义：3..15 为普通牌面，15 = 2，16 = 小王，17 = 大王
    /// </summary>
    public static class DDZCards
    {
        public const int SJOKER_ID = 52;
        public const int BJOKER_ID = 53;

        // -------- 牌值 / 花色 / 名称 --------
        public static int RankOf(int id)
        {
            if (id < 0 || id > BJOKER_ID) return 0;
            // 52 maps to 16 and 53 maps to 17, matching the rank slots the AI uses for the two
            // jokers.
            if (id >= SJOKER_ID) return id == SJOKER_ID ? 16 : 17;
            // Example: id 27 gives 27 % 13 = 1, so rank 4 in suit 27 / 13 = 2.
            return 3 + (id % 13);
        }

        public static int SuitIndex(int id)
        {
            // Jokers have no suit and return −1, like invalid ids.
            if (id < 0 || id >= SJOKER_ID) return -1;
            return id / 13;
        }

        public static string SuitSymbol(int id)
        {
            switch (SuitIndex(id))
            {
                case 0: return "♠";
                case 1: return "♥";
                case 2: return "♣";
                case 3: return "♦";
                default: return "";
            }
        }

        public static string RankName(int rank)
        {
            switch (rank)
            {
                case 3: return "3";
                case 4: return "4";
                case 5: return "5";
                case 6: return "6";
                case 7: return "7";
                case 8: return "8";
                case 9: return "9";
                case 10: return "10";
                case 11: return "J";
                case 12: return "Q";
                case 13: return "K";
                case 14: return "A";
                case 15: return "2";
                case 16: return "小王";
                case 17: return "大王";
                default: return "?";
            }
        }

        public static string CardText(int id)
        {
            if (id < 0 || id > BJOKER_ID) return "?";
            // Jokers have no suit symbol, so only their name is shown.
            if (id >= SJOKER_ID) return RankName(RankOf(id));
            return SuitSymbol(id) + RankName(RankOf(id));
        }

        public static bool IsRed(int id)
        {
            // The big joker counts as red and the small joker does not; an invalid id gives suit
            // −1 and so false.
            if (id == BJOKER_ID) return true;
            if (id == SJOKER_ID) return false;
            int s = SuitIndex(id);
            return s == 1 || s == 3;
        }

        /// <summary>把"花色下标+牌值"转为牌 ID；非法参数返回 -1。</summary>
        public static int IdOf(int suitIndex, int rank)
        {
            // Inverse of SuitIndex and RankOf for ids 0–51. Jokers cannot be built here because
            // rank is capped at 15. Example: IdOf(2, 4) = 27.
            if (suitIndex < 0 || suitIndex > 3 || rank < 3 || rank > 15) return -1;
            return suitIndex * 13 + (rank - 3);
        }
    }
}
