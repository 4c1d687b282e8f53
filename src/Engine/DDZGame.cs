/*
 * Runs one three-seat card round as a state machine: dealing, bidding, playing tricks and
 * settling. Bidding and playing both enter through SubmitBid, SubmitPlay and SubmitPass, which
 * validate the seat and phase, update the shared trick fields (LastPlay, LastPlaySeat, PassCount,
 * CurrentSeat, Multiplier) and append to Log. Tick lets DDZAI act for every seat that is neither
 * HumanSeat nor RemoteSeat, sending its choices through those same submit methods after a
 * countdown. EnumeratePlays lists candidate plays from a hand's per-rank counts, and HintCards
 * picks the cheapest of them. StartNetworkRound deals and names a landlord directly, without
 * bidding.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DouDizhuMod.Engine
{
    /// <summary>
    /// Bidding moves to Playing once a landlord is set, and Playing moves to Settled when a hand
    /// empties; Tick and EnumeratePlays do nothing once Settled.
    /// </summary>
    public enum Phase { Bidding, Playing, Settled }

    /// <summary>
    /// Bomb and Rocket are the only types that double Multiplier in SubmitPlay and that
    /// EnumeratePlays offers over a different last type.
    /// </summary>
    public enum ComboType
    {
        Single = 0,
        Pair = 1,
        Triple = 2,
        TripleOne = 3,
        TripleTwo = 4,
        Straight = 5,
        PairStraight = 6,
        Plane = 7,
        PlaneSingle = 8,
        PlanePair = 9,
        FourTwoSingle = 10,
        FourTwoPair = 11,
        Bomb = 12,
        Rocket = 13,
    }

    /// <summary>斗地主核心规则引擎（座位索引：0=你,1=黑雾A,2=黑雾B）。
    /// 叫分0-3、倍数、炸弹x2、春天x2、重发、底分=叫分×倍数。</summary>
    public sealed class DDZGame
    {
        public Phase Phase;
        public PlayerState[] Seats;
        public int HumanSeat = 0;
        public int DealerSeat;
        public int CurrentSeat;
        /// <summary>
        /// -1 until SetLandlord or StartNetworkRound assigns a seat.
        /// </summary>
        public int LandlordSeat = -1;
        /// <summary>
        /// Highest positive bid so far; 0 means nobody has bid above zero.
        /// </summary>
        public int BidScore;
        /// <summary>
        /// Per-seat bid, where -1 means the seat has not bid yet and 0 means it declined.
        /// </summary>
        public int[] Bids;
        /// <summary>
        /// Set to the bid (minimum 1) when the landlord is fixed, then doubled for each bomb or
        /// rocket and once more for spring.
        /// </summary>
        public int Multiplier = 1;
        public int[] BottomCards;
        public bool BottomRevealed;
        /// <summary>
        /// Combo to beat in the current trick; null means the current seat leads freely and may not
        /// pass.
        /// </summary>
        public Combo LastPlay;
        public int LastPlaySeat = -1;
        /// <summary>
        /// Consecutive passes since LastPlay; two passes hand the lead back to LastPlaySeat.
        /// </summary>
        public int PassCount;
        public List<string> Log = new List<string>();
        public int WinnerSeat = -1;
        public string SettleText = "";
        public bool LandlordWon;
        public bool HumanWon;
        public bool Spring;
        public int BombsPlayed;
        public int RedealCount;
        public float AiThinkSeconds = 0.9f;
        /// <summary>
        /// Tick also skips this seat, so its moves must arrive through the submit methods.
        /// </summary>
        public int RemoteSeat = -1;   // 联机对手座位（-1=无），与 HumanSeat 一样不由 AI 代打

        private readonly System.Random _rand = new System.Random();
        private float _aiTimer;
        /// <summary>
        /// Counts bids submitted this round; bidding closes after three bids unless someone bids 3
        /// first.
        /// </summary>
        private int _bidMoves;
        /// <summary>
        /// Seat holding BidScore, or -1 if every bid so far was 0.
        /// </summary>
        private int _bidWinnerSeat = -1;
        /// <summary>
        /// AddLog trims Log to this many newest entries.
        /// </summary>
        private const int MaxLog = 80;

        public DDZGame()
        {
            Seats = new PlayerState[3];
            for (int i = 0; i < 3; i++) { Seats[i] = new PlayerState { Seat = i }; Seats[i].Name = i == 1 ? "黑雾A" : i == 0 ? "你" : "黑雾B"; }
            Bids = new int[3];
            DealerSeat = 0;
            // Dealer 0 means seat 0 bids first in the very first round.
            NewRound(0);
        }

        /// <summary>
        /// A negative dealerSeat rotates the dealer one seat on from the previous DealerSeat; the
        /// dealer also bids first.
        /// </summary>
        public void NewRound(int dealerSeat = -1)
        {
            if (dealerSeat < 0) dealerSeat = (DealerSeat + 1) % 3;
            Phase = Phase.Bidding; DealerSeat = dealerSeat; LandlordSeat = -1;
            BidScore = 0; Bids = new[] { -1, -1, -1 }; Multiplier = 1; BottomRevealed = false;
            LastPlaySeat = -1; LastPlay = null; PassCount = 0;
            WinnerSeat = -1; LandlordWon = HumanWon = Spring = false; BombsPlayed = 0; SettleText = ""; _bidMoves = 0; _bidWinnerSeat = -1;
            for (int i = 0; i < 3; i++) { Seats[i].Hand.Clear(); Seats[i].IsLandlord = false; Seats[i].PlayCount = 0; }
            Deal();
            CurrentSeat = dealerSeat;
            AddLog("新一局开始（先叫分：" + Seats[dealerSeat].Name + "）");
            ResetAiTimer();
        }

        /// <summary>
        /// True whenever the round is not settled and the turn sits at HumanSeat, in either bidding
        /// or playing.
        /// </summary>
        public bool HumanCanAct => Phase != Phase.Settled && CurrentSeat == HumanSeat;

        // ---------- 联机对局 ----------
        /// <summary>联机开局：先发牌，再定地主（地主收底牌，地主先出；跳过叫分）。
        /// <paramref name="seatNames"/> 为各座位玩家名（null=保留默认）。</summary>
        public void StartNetworkRound(int landlordSeat, string[] seatNames)
        {
            // Clears hands and round state but leaves DealerSeat unchanged, because this path has
            // no bidding order.
            ResetForNewDeal();
            if (seatNames != null)
                for (int i = 0; i < 3; i++)
                    if (i < seatNames.Length && !string.IsNullOrEmpty(seatNames[i])) Seats[i].Name = seatNames[i];
            Deal();
            LandlordSeat = landlordSeat;
            Seats[landlordSeat].IsLandlord = true;
            // The landlord takes the three bottom cards exactly as SetLandlord does, but
            // Multiplier stays 1 because no bid was made.
            foreach (int c in BottomCards) Seats[landlordSeat].Hand.Add(c);
            Seats[landlordSeat].Hand.Sort((a, b) => CompareCard(a, b));
            BottomRevealed = true;
            Multiplier = 1;
            Phase = Phase.Playing;
            CurrentSeat = landlordSeat;
            LastPlay = null; LastPlaySeat = -1; PassCount = 0;
            var farmers = new StringBuilder();
            for (int i = 0; i < 3; i++) if (i != landlordSeat) { if (farmers.Length > 0) farmers.Append("、"); farmers.Append(Seats[i].Name); }
            AddLog("联机对局开始：黑雾地主=" + Seats[landlordSeat].Name + "，农民=" + farmers + "，地主先出");
            ResetAiTimer();
        }

        private void ResetForNewDeal()
        {
            Phase = Phase.Bidding; LandlordSeat = -1;
            BidScore = 0; Bids = new[] { -1, -1, -1 }; Multiplier = 1; BottomRevealed = false;
            LastPlaySeat = -1; LastPlay = null; PassCount = 0;
            WinnerSeat = -1; LandlordWon = HumanWon = Spring = false; BombsPlayed = 0; SettleText = ""; _bidMoves = 0; _bidWinnerSeat = -1;
            for (int i = 0; i < 3; i++) { Seats[i].Hand.Clear(); Seats[i].IsLandlord = false; Seats[i].PlayCount = 0; }
        }

        // ---------------- 帧推进 ----------------
        public void Tick(float dt)
        {
            if (Phase == Phase.Settled) return;
            // Keeps the countdown full while a human or remote seat is to act, so an AI seat that
            // gets the turn next always waits the full AiThinkSeconds.
            if (CurrentSeat == HumanSeat || CurrentSeat == RemoteSeat) { _aiTimer = AiThinkSeconds; return; }
            _aiTimer -= dt;
            if (_aiTimer > 0) return;
            int seat = CurrentSeat;
            if (Phase == Phase.Bidding)
            {
                int score = DDZAI.ChooseBid(this, seat);
                // An invalid AI bid (for example, one not above BidScore) falls back to 0, which
                // is always accepted during bidding on the current seat.
                if (!SubmitBid(seat, score)) SubmitBid(seat, 0);
            }
            else if (Phase == Phase.Playing)
            {
                int[] play = DDZAI.ChoosePlay(this, seat);
                // Falls back from play to pass to lowest single; the pass fails only on a free
                // lead, where any single is a legal play.
                if (play == null) { if (!SubmitPass(seat)) ForcePlaySingle(seat); }
                else if (!SubmitPlay(seat, play)) { if (!SubmitPass(seat)) ForcePlaySingle(seat); }
            }
            // Resets the countdown even after a valid submit, which already reset it, so the next
            // AI turn always waits.
            ResetAiTimer();
        }

        // ---------------- 出招 ----------------
        public bool SubmitBid(int seat, int score)
        {
            if (Phase != Phase.Bidding || seat != CurrentSeat) return false;
            if (score < 0 || score > 3) return false;
            // A 0 is always a valid decline; a positive bid must exceed BidScore, e.g. after a 2
            // only 3 is accepted.
            if (score > 0 && score <= BidScore) return false;
            Bids[seat] = score;
            if (score > BidScore) { BidScore = score; _bidWinnerSeat = seat; }
            AddLog(Seats[seat].Name + (score == 0 ? " 不叫" : " 叫 " + score + " 分"));
            _bidMoves++;
            // A bid of 3 is the maximum and ends bidding at once, even before all three seats have
            // bid.
            if (score == 3) { SetLandlord(seat); return true; }
            if (_bidMoves >= 3)
            {
                // Example: bids 1, 0, 2 end with the seat that bid 2 as landlord; bids 0, 0, 0
                // count a redeal and restart with the next dealer.
                if (_bidWinnerSeat >= 0) SetLandlord(_bidWinnerSeat);
                else { RedealCount++; AddLog("全员不叫，重新发牌"); NewRound((DealerSeat + 1) % 3); }
                return true;
            }
            CurrentSeat = (CurrentSeat + 1) % 3;
            ResetAiTimer();
            return true;
        }

        /// <summary>
        /// Called only from SubmitBid. It gives the bottom cards to the winner, re-sorts that hand,
        /// and starts play with the landlord leading on an empty trick.
        /// </summary>
        private void SetLandlord(int seat)
        {
            LandlordSeat = seat;
            Seats[seat].IsLandlord = true;
            foreach (var c in BottomCards) Seats[seat].Hand.Add(c);
            Seats[seat].Hand.Sort((a, b) => CompareCard(a, b));
            BottomRevealed = true;
            Multiplier = Math.Max(1, BidScore);
            Phase = Phase.Playing;
            CurrentSeat = seat;
            LastPlay = null; LastPlaySeat = -1; PassCount = 0;
            AddLog(Seats[seat].Name + " 成为地主（底分 " + Multiplier + "），底牌 " + JoinIds(BottomCards));
            ResetAiTimer();
        }

        public bool SubmitPlay(int seat, int[] cards)
        {
            if (Phase != Phase.Playing || seat != CurrentSeat) return false;
            if (cards == null || cards.Length == 0) return false;
            // Rejects repeated ids, so one card cannot be counted twice toward a combo.
            if (new HashSet<int>(cards).Count != cards.Length) return false;
            var hand = Seats[seat].Hand;
            foreach (int c in cards)
            {
                if (c < 0 || c > DDZCards.BJOKER_ID) return false;
                if (!hand.Contains(c)) return false;
            }
            Combo combo = Combo.Parse(cards);
            if (combo == null) return false;
            // When LastPlay is null any parseable combo may lead; otherwise Combo.CanBeat alone
            // decides the legality of a follow.
            if (LastPlay != null && !combo.CanBeat(LastPlay)) return false;
            // 出牌
            foreach (int c in cards) hand.Remove(c);
            Seats[seat].PlayCount++;
            LastPlay = combo; LastPlaySeat = seat; PassCount = 0;
            // Example: a bid of 2 followed by one bomb and one rocket gives Multiplier 2 × 2 × 2 =
            // 8.
            if (combo.Type == ComboType.Bomb || combo.Type == ComboType.Rocket)
            {
                Multiplier *= 2; BombsPlayed++;
                AddLog("炸弹！倍数翻倍至 x" + Multiplier);
            }
            AddLog(Seats[seat].Name + " 出牌 [" + combo.Describe() + "] " + JoinIds(cards));
            // An emptied hand settles the round at once, so CurrentSeat is not advanced.
            if (hand.Count == 0) { Settle(seat); return true; }
            CurrentSeat = (seat + 1) % 3;
            ResetAiTimer();
            return true;
        }

        public bool SubmitPass(int seat)
        {
            if (Phase != Phase.Playing || seat != CurrentSeat) return false;
            // Passing is refused on a free lead, because the leader must play.
            if (LastPlay == null) return false; // 没有可压制的牌，不能不出
            AddLog(Seats[seat].Name + " 不出");
            PassCount++;
            // Both other seats passed, so the trick ends and the seat that made LastPlay leads a
            // fresh trick.
            if (PassCount >= 2)
            {
                PassCount = 0; LastPlay = null;
                CurrentSeat = LastPlaySeat;
                AddLog(Seats[LastPlaySeat].Name + " 获得出牌权");
            }
            else CurrentSeat = (seat + 1) % 3;
            ResetAiTimer();
            return true;
        }

        /// <summary>
        /// Settles on the first hand to empty. The win goes to the landlord if that seat emptied
        /// it, otherwise to the farmers.
        /// </summary>
        private void Settle(int winnerSeat)
        {
            Phase = Phase.Settled;
            WinnerSeat = winnerSeat;
            LandlordWon = winnerSeat == LandlordSeat;
            bool spring;
            // Landlord spring means neither farmer played a card all round.
            if (LandlordWon) { bool allFarm = true; for (int i = 0; i < 3; i++) if (i != LandlordSeat && Seats[i].PlayCount > 0) allFarm = false; spring = allFarm; }
            else { spring = Seats[LandlordSeat].PlayCount <= 1; }
            Spring = spring;
            if (spring) Multiplier *= 2;
            // The human shares the farmers' result whenever the human is not the landlord.
            HumanWon = HumanSeat == LandlordSeat ? LandlordWon : !LandlordWon;
            SettleText = (LandlordWon ? "地主胜利" : "农民胜利")
                + " · 底分" + Math.Max(1, BidScore) + " × 倍数" + Multiplier + (Spring ? (LandlordWon ? " · 春天！" : " · 反春天！") : "");
            AddLog("结算：" + SettleText + "（" + Seats[winnerSeat].Name + " 出完）");
        }

        // ---------------- 提示/枚举 ----------------
        public List<int[]> EnumeratePlays(int seat)
        {
            var plays = new List<int[]>();
            if (Phase == Phase.Settled) return plays;
            if (seat < 0 || seat >= 3) return plays; // 观战空座位：无手牌可出
            var hand = Seats[seat].Hand;
            int[] cnt = Counts(hand);
            int[][] rep = RepIds(hand);
            // On a free lead every shape is listed; otherwise only same-type plays with a higher
            // MainRank (and the same Length for runs) plus bombs and rocket are listed.
            if (LastPlay == null)
            {
                for (int r = 3; r <= 17; r++)
                {
                    if (cnt[r] >= 1) plays.Add(new[] { rep[r][0] });
                    if (cnt[r] >= 2) plays.Add(Slice(rep[r], 2));
                    if (cnt[r] >= 3)
                    {
                        int[] t = Slice(rep[r], 3);
                        plays.Add(t);
                        var s1 = LowestSingles(hand, new[] { r }, 1);
                        if (s1 != null) plays.Add(Combine(t, s1));
                        var p1 = LowestPairs(hand, new[] { r }, 1);
                        if (p1 != null) plays.Add(Combine(t, p1));
                    }
                }
                // Straights of 5 to 12 ranks may not extend past rank 14; e.g. length 5 starts at
                // 3 through 10.
                for (int l = 5; l <= 12; l++)
                    for (int start = 3; start + l - 1 <= 14; start++)
                        if (HasRun(cnt, start, l, 1)) plays.Add(TakeRun(rep, start, l, 1));
                for (int l = 3; l <= 10; l++)
                    for (int start = 3; start + l - 1 <= 14; start++)
                        if (HasRun(cnt, start, l, 2)) plays.Add(TakeRun(rep, start, l, 2));
                // Planes of 2 to 6 triples take as many wing singles or wing pairs as triples,
                // drawn from ranks outside the run.
                for (int l = 2; l <= 6; l++)
                    for (int start = 3; start + l - 1 <= 14; start++)
                        if (HasRun(cnt, start, l, 3))
                        {
                            int[] trips = TakeRun(rep, start, l, 3);
                            plays.Add(trips);
                            int[] excl = RankRange(start, l);
                            var wingSingles = LowestSingles(hand, excl, l); if (wingSingles != null) plays.Add(Combine(trips, wingSingles));
                            var wingPairs = LowestPairs(hand, excl, l); if (wingPairs != null) plays.Add(Combine(trips, wingPairs));
                        }
                for (int r = 3; r <= 15; r++) if (cnt[r] >= 4) plays.Add(Slice(rep[r], 4));
                // Ranks 16 and 17 are paired as the rocket using the two fixed joker ids.
                if (cnt[16] >= 1 && cnt[17] >= 1) plays.Add(new[] { DDZCards.SJOKER_ID, DDZCards.BJOKER_ID });
                return plays;
            }
            var lp = LastPlay;
            switch (lp.Type)
            {
                case ComboType.Single:
                    // Singles may go up to rank 17, while pairs and larger groups stop at 15.
                    for (int r = lp.MainRank + 1; r <= 17; r++) if (cnt[r] >= 1) plays.Add(new[] { rep[r][0] });
                    break;
                case ComboType.Pair:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 2) plays.Add(Slice(rep[r], 2));
                    break;
                case ComboType.Triple:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 3) plays.Add(Slice(rep[r], 3));
                    break;
                case ComboType.TripleOne:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 3)
                        { int[] t = Slice(rep[r], 3); var s = LowestSingles(hand, new[] { r }, 1); if (s != null) plays.Add(Combine(t, s)); }
                    break;
                case ComboType.TripleTwo:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 3)
                        { int[] t = Slice(rep[r], 3); var p = LowestPairs(hand, new[] { r }, 1); if (p != null) plays.Add(Combine(t, p)); }
                    break;
                case ComboType.Straight:
                    for (int start = lp.MainRank + 1; start + lp.Length - 1 <= 14; start++)
                        if (HasRun(cnt, start, lp.Length, 1)) plays.Add(TakeRun(rep, start, lp.Length, 1));
                    break;
                case ComboType.PairStraight:
                    for (int start = lp.MainRank + 1; start + lp.Length - 1 <= 14; start++)
                        if (HasRun(cnt, start, lp.Length, 2)) plays.Add(TakeRun(rep, start, lp.Length, 2));
                    break;
                case ComboType.Plane:
                case ComboType.PlaneSingle:
                case ComboType.PlanePair:
                    for (int start = lp.MainRank + 1; start + lp.Length - 1 <= 14; start++)
                        if (HasRun(cnt, start, lp.Length, 3))
                        {
                            int[] trips = TakeRun(rep, start, lp.Length, 3);
                            if (lp.Type == ComboType.Plane) plays.Add(trips);
                            else
                            {
                                int[] excl = RankRange(start, lp.Length);
                                if (lp.Type == ComboType.PlaneSingle) { var s = LowestSingles(hand, excl, lp.Length); if (s != null) plays.Add(Combine(trips, s)); }
                                else { var p = LowestPairs(hand, excl, lp.Length); if (p != null) plays.Add(Combine(trips, p)); }
                            }
                        }
                    break;
                case ComboType.FourTwoSingle:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 4)
                        { int[] f = Slice(rep[r], 4); var s = LowestSingles(hand, new[] { r }, 2); if (s != null) plays.Add(Combine(f, s)); }
                    break;
                case ComboType.FourTwoPair:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 4)
                        { int[] f = Slice(rep[r], 4); var p = LowestPairs(hand, new[] { r }, 2); if (p != null) plays.Add(Combine(f, p)); }
                    break;
                case ComboType.Bomb:
                    for (int r = lp.MainRank + 1; r <= 15; r++) if (cnt[r] >= 4) plays.Add(Slice(rep[r], 4));
                    break;
                case ComboType.Rocket: break;
            }
            // Bombs are offered over any non-bomb play, a bomb over a bomb needs a higher rank,
            // and nothing is listed against a rocket except that search.
            if (lp.Type != ComboType.Rocket)
            {
                if (lp.Type != ComboType.Bomb) for (int r = 3; r <= 15; r++) if (cnt[r] >= 4) plays.Add(Slice(rep[r], 4));
                if (cnt[16] >= 1 && cnt[17] >= 1) plays.Add(new[] { DDZCards.SJOKER_ID, DDZCards.BJOKER_ID });
            }
            return plays;
        }

        /// <summary>
        /// Picks the cheapest enumerated play and returns null when nothing is playable.
        /// </summary>
        public int[] HintCards(int seat)
        {
            var plays = EnumeratePlays(seat);
            if (plays == null || plays.Count == 0) return null;
            int[] best = null;
            double bestScore = double.PositiveInfinity;
            foreach (var p in plays)
            {
                var c = Combo.Parse(p);
                if (c == null) continue;
                // Scores rank plus 0.01 per card, so a rank-5 single (5.01) beats a rank-5 pair
                // (5.02). Bombs score 1000 + rank and the rocket 2000, so they are chosen only
                // when nothing else is available.
                double score = c.Type == ComboType.Rocket ? 2000 : (c.Type == ComboType.Bomb ? 1000 + c.MainRank : c.MainRank + c.Cards.Length * 0.01);
                // Strict comparison keeps the first play in enumeration order on an exact tie.
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }

        // ---------------- 工具 ----------------
        private void Deal()
        {
            // 发牌：54 张洗牌，每人 17 张 + 底牌 3 张
            int[] all = new int[54];
            for (int i = 0; i < 54; i++) all[i] = i;
            // Fisher–Yates shuffle of ids 0 to 53.
            for (int i = 53; i > 0; i--) { int j = _rand.Next(i + 1); int t = all[i]; all[i] = all[j]; all[j] = t; }
            for (int s = 0; s < 3; s++)
            {
                var h = Seats[s].Hand;
                // Seat s receives shuffled positions s×17 through s×17+16, leaving positions 51 to
                // 53 for the bottom.
                for (int i = 0; i < 17; i++) h.Add(all[s * 17 + i]);
                h.Sort((a, b) => CompareCard(a, b));
            }
            BottomCards = new[] { all[51], all[52], all[53] };
        }
        /// <summary>
        /// Orders by rank, then by id within a rank, so hand order is deterministic.
        /// </summary>
        private static int CompareCard(int a, int b) { int ra = DDZCards.RankOf(a), rb = DDZCards.RankOf(b); int d = ra - rb; return d != 0 ? d : a - b; }

        private void ResetAiTimer() { _aiTimer = AiThinkSeconds; }
        /// <summary>
        /// Plays the card with the lowest rank, keeping the earliest-listed card on ties. A
        /// non-empty hand on a free lead always makes a legal move this way.
        /// </summary>
        private void ForcePlaySingle(int seat)
        {
            var h = Seats[seat].Hand;
            if (h.Count == 0) return;
            int id = h[0];
            for (int i = 1; i < h.Count; i++) if (DDZCards.RankOf(h[i]) < DDZCards.RankOf(id)) id = h[i];
            SubmitPlay(seat, new[] { id });
        }
        /// <summary>
        /// Drops the oldest entries so at most MaxLog remain.
        /// </summary>
        private void AddLog(string s) { Log.Add(s); if (Log.Count > MaxLog) Log.RemoveRange(0, Log.Count - MaxLog); }
        private static string JoinIds(int[] ids) { if (ids == null) return ""; var sb = new StringBuilder(); for (int i = 0; i < ids.Length; i++) { if (i > 0) sb.Append(' '); sb.Append(DDZCards.CardText(ids[i])); } return sb.ToString(); }

        /// <summary>
        /// Indexed by rank, so the array size 18 covers ranks 0 to 17.
        /// </summary>
        internal static int[] Counts(List<int> hand) { int[] cnt = new int[18]; foreach (int c in hand) cnt[DDZCards.RankOf(c)]++; return cnt; }
        /// <summary>
        /// For each rank, the hand's ids of that rank sorted ascending, so rep[r][0] is the lowest
        /// id.
        /// </summary>
        private static int[][] RepIds(List<int> hand)
        {
            var groups = new List<int>[18]; for (int i = 0; i < 18; i++) groups[i] = new List<int>();
            foreach (int c in hand) groups[DDZCards.RankOf(c)].Add(c);
            var rep = new int[18][];
            for (int r = 0; r < 18; r++) { groups[r].Sort(); rep[r] = groups[r].ToArray(); }
            return rep;
        }
        /// <summary>
        /// Callers check counts first, so arr has at least count entries when these are used.
        /// </summary>
        private static int[] Slice(int[] arr, int count) { var o = new int[count]; for (int i = 0; i < count && i < arr.Length; i++) o[i] = arr[i]; return o; }
        private static int[] Combine(int[] a, int[] b) { var o = new int[a.Length + b.Length]; for (int i = 0; i < a.Length; i++) o[i] = a[i]; for (int i = 0; i < b.Length; i++) o[a.Length + i] = b[i]; return o; }
        private static bool HasRun(int[] cnt, int start, int len, int per) { for (int i = start; i <= start + len - 1; i++) if (cnt[i] < per) return false; return true; }
        /// <summary>
        /// Assumes HasRun already confirmed at least per cards at every rank of the run; takes the
        /// lowest ids of each rank.
        /// </summary>
        private static int[] TakeRun(int[][] rep, int start, int len, int per) { var l = new List<int>(); for (int i = start; i <= start + len - 1; i++) for (int k = 0; k < per; k++) l.Add(rep[i][k]); return l.ToArray(); }
        private static int[] RankRange(int start, int len) { var o = new int[len]; for (int i = 0; i < len; i++) o[i] = start + i; return o; }

        /// <summary>
        /// Lowest k cards by rank outside the excluded ranks, or null if too few exist. The cards
        /// chosen may share a rank with each other.
        /// </summary>
        private static int[] LowestSingles(List<int> hand, int[] excl, int k)
        {
            var ban = new HashSet<int>(excl);
            var cand = new List<int>();
            foreach (int c in hand) if (!ban.Contains(DDZCards.RankOf(c))) cand.Add(c);
            if (cand.Count < k) return null;
            cand.Sort((a, b) => CompareCard(a, b));
            int[] o = new int[k]; for (int i = 0; i < k; i++) o[i] = cand[i];
            return o;
        }
        /// <summary>
        /// Lowest k distinct pair ranks from 3 to 15 outside the excluded ranks, two lowest ids
        /// each, or null if too few exist.
        /// </summary>
        private static int[] LowestPairs(List<int> hand, int[] excl, int k)
        {
            var ban = new HashSet<int>(excl);
            int[] cnt = Counts(hand);
            var cand = new List<int>();
            for (int r = 3; r <= 15; r++) if (!ban.Contains(r) && cnt[r] >= 2) cand.Add(r);
            if (cand.Count < k) return null;
            cand.Sort();
            var o = new List<int>(); int[][] rep = RepIds(hand);
            for (int i = 0; i < k; i++) { int[] two = Slice(rep[cand[i]], 2); o.Add(two[0]); o.Add(two[1]); }
            return o.ToArray();
        }
    }
}
