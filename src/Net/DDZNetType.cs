namespace DouDizhuMod.Net
{
    /// <summary>斗地主包类型。</summary>
    public static class DDZNetType
    {
        /// <summary>
        /// Packet type codes. Each must stay unique and be identical on every peer.
        /// </summary>
        public const int Hello = 1;   // 玩家加入
        public const int Start = 2;   // 开局
        public const int State = 3;   // 状态快照
        public const int Move = 4;    // 出牌/pass
        public const int Defeat = 5;  // 暴毙回大厅
        public const int WipeNotify = 6; // 本台覆灭
        public const int Advance = 7;    // 开新局
        public const int Toast = 8;      // 文字提示
        public const int FlipNotify = 9; // 牌局翻色
    }
}
