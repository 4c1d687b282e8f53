/*
 * Connects the mini-game to the Nebula multiplayer API. TryHook registers this assembly's packets
 * and subscribes to join, leave and session-start events; these keep Players up to date and send a
 * Hello when a session starts. MarkModded records which ids run this mod, and
 * SamePlanetModdedPlayers crosses both sets with the local planet. Every outgoing message is one
 * DDZNetPacket built by New, whose generic int, bool and string slots each Send helper fills for
 * its message type. Incoming packets pass through DDZNetPacketProcessor into the Received event.
 * The session getters and Send catch exceptions and return fallback values instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NebulaAPI;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;

namespace DouDizhuMod.Net
{
    /// <summary>
    /// Nebula 联机桥。未装 Nebula 时 NetActive=false，单机功能完全不受影响。
    /// </summary>
    public static class DDZNetBridge
    {
        /// <summary>
        /// Filled only from join events and cleared on leave, so it lists only players whose join
        /// was seen.
        /// </summary>
        private static readonly Dictionary<ushort, IPlayerData> Players =
            new Dictionary<ushort, IPlayerData>();
        /// <summary>
        /// Ids marked as running this mod; an entry is removed when that player leaves.
        /// </summary>
        private static readonly HashSet<ushort> Modded = new HashSet<ushort>();

        public static event Action<DDZNetPacket> Received;
        private static bool hooked;

        internal static void Raise(DDZNetPacket p)
        {
            // The delegate is copied to a local first, so an unsubscribe between the null check
            // and the call cannot cause a null call. A handler's exception is not caught here.
            Action<DDZNetPacket> a = Received;
            if (a != null) a(p);
        }

        public static void TryHook()
        {
            // hooked is set only after every step has succeeded, so if the first call throws, a
            // later call tries again.
            if (hooked) return;
            // Registers this assembly's packet types, so DDZNetPacket and its processor are known
            // to Nebula.
            NebulaModAPI.RegisterPackets(Assembly.GetExecutingAssembly());
            NebulaModAPI.OnPlayerJoinedGame += OnPlayerJoined;
            NebulaModAPI.OnPlayerLeftGame += OnPlayerLeft;
            NebulaModAPI.OnMultiplayerGameStarted += OnGameStarted;
            hooked = true;
        }

        private static void OnPlayerJoined(IPlayerData data)
        {
            if (data == null) return;
            // The indexer overwrites any earlier entry with the same id instead of throwing.
            Players[data.PlayerId] = data;
        }

        private static void OnPlayerLeft(IPlayerData data)
        {
            if (data == null) return;
            Players.Remove(data.PlayerId);
            Modded.Remove(data.PlayerId);
        }

        private static void OnGameStarted()
        {
            // Announces this player's planet and name when the session starts.
            SendHello();
        }

        public static bool NetActive
        {
            get
            {
                // Any exception is reported as not networked.
                try { return NebulaModAPI.NebulaIsInstalled && NebulaModAPI.IsMultiplayerActive; }
                catch (Exception) { return false; }
            }
        }

        public static bool IsHost
        {
            get
            {
                try
                {
                    var s = NebulaModAPI.MultiplayerSession;
                    return s != null && s.LocalPlayer != null && s.LocalPlayer.IsHost;
                }
                catch (Exception) { return false; }
            }
        }

        public static ushort LocalId
        {
            get
            {
                try
                {
                    var s = NebulaModAPI.MultiplayerSession;
                    // 0 when there is no session or local player. New also stamps this into
                    // FromId.
                    return s != null && s.LocalPlayer != null ? s.LocalPlayer.Id : (ushort)0;
                }
                catch (Exception) { return 0; }
            }
        }

        public static string LocalName
        {
            get
            {
                try
                {
                    var s = NebulaModAPI.MultiplayerSession;
                    // Falls back to the string "主机" when no username is available.
                    return s != null && s.LocalPlayer != null && s.LocalPlayer.Data != null
                        ? s.LocalPlayer.Data.Username : "主机";
                }
                catch (Exception) { return "主机"; }
            }
        }

        /// <summary>本地玩家当前所在星球 id。未知返回 0。</summary>
        public static int LocalPlanetId
        {
            get
            {
                try
                {
                    var s = NebulaModAPI.MultiplayerSession;
                    return s != null && s.LocalPlayer != null && s.LocalPlayer.Data != null
                        ? s.LocalPlayer.Data.LocalPlanetId : 0;
                }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// 和我在同一星球的、已标记装了本 mod 的玩家（不含自己）。
        /// 键 = 玩家 id（ushort），值 = 玩家名。
        /// </summary>
        public static List<KeyValuePair<ushort, string>> SamePlanetModdedPlayers()
        {
            var list = new List<KeyValuePair<ushort, string>>();
            // Read once, so every player is compared against the same planet id; it is 0 when
            // unknown.
            int planet = LocalPlanetId;
            foreach (var kv in Players)
            {
                // LocalId is read again on each pass; it skips this player's own entry.
                if (kv.Key == LocalId) continue;
                if (!Modded.Contains(kv.Key)) continue;
                var d = kv.Value;
                if (d != null && d.LocalPlanetId == planet)
                    list.Add(new KeyValuePair<ushort, string>(kv.Key, d.Username));
            }
            return list;
        }

        public static void MarkModded(ushort id)
        {
            // HashSet.Add ignores duplicates, so marking an id twice does nothing.
            try { Modded.Add(id); }
            catch (Exception) { }
        }

        public static string PlayerName(ushort id)
        {
            try
            {
                IPlayerData d;
                if (Players.TryGetValue(id, out d) && d != null) return d.Username;
            }
            catch (Exception) { }
            // Fallback name, e.g. id 3 gives "玩家3".
            return "玩家" + id;
        }

        public static void Send(DDZNetPacket p)
        {
            try
            {
                var s = NebulaModAPI.MultiplayerSession;
                // With no session or network the packet is dropped without notice, and send errors
                // are swallowed too, so callers are never told of a failure.
                if (s != null && s.Network != null)
                    s.Network.SendPacket(p);
            }
            catch (Exception) { }
        }

        public static DDZNetPacket New(int type, ushort target, int int1, int int2,
            bool b1, string s1, string s2)
        {
            // FromId always comes from LocalId. Of these helpers, only Start and Toast can set a
            // TargetId other than 0.
            return new DDZNetPacket
            {
                Type = type,
                FromId = LocalId,
                TargetId = target,
                Int1 = int1,
                Int2 = int2,
                Bool1 = b1,
                S1 = s1,
                S2 = s2
            };
        }

        public static void SendHello()
        {
            // Int1 carries the planet id and S1 the sender name.
            Send(New(DDZNetType.Hello, 0, LocalPlanetId, 0, false, LocalName, null));
        }
        public static void SendStart(ushort guestId, int seed)
        {
            // Int1 carries the shuffle seed and TargetId the invited guest.
            Send(New(DDZNetType.Start, guestId, seed, 0, false, LocalName, null));
        }
        // 联机广播：主机 → 对方，携带完整对局状态
        public static void SendState(int round, bool awaitNext, bool sweeping,
            int phase, int curSeat, int multiplier, int passCount,
            int landlordSeat, int lastSeat, int lastType, int lastRank,
            int lastLen, string lastCards,
            int hand0, int hand1, int hand2, string guestCards,
            bool bottomRevealed, string bottomCards,
            bool humanWon, string settleText, int viewSeat,
            string hostName, string guestName, string logTail)
        {
            // Builds 24 fields joined by '|' in a fixed order, which is the wire format; the
            // receiver must split them in the same order. Null strings become empty. Only
            // settleText has '|' replaced, by '/', so a '|' in the card strings or names would
            // shift the fields after it.
            string meta = string.Join("|", new string[] {
                round.ToString(), awaitNext ? "1":"0", sweeping ? "1":"0",
                phase.ToString(), curSeat.ToString(), multiplier.ToString(), passCount.ToString(),
                landlordSeat.ToString(), lastSeat.ToString(), lastType.ToString(),
                lastRank.ToString(), lastLen.ToString(), lastCards ?? "",
                hand0.ToString(), hand1.ToString(), hand2.ToString(), guestCards ?? "",
                bottomRevealed ? "1":"0", bottomCards ?? "",
                humanWon ? "1":"0", (settleText ?? "").Replace("|", "/"), viewSeat.ToString(),
                hostName ?? "", guestName ?? "" });
            // The log tail goes in S2, outside meta, so it is never split on '|'.
            Send(New(DDZNetType.State, 0, 0, 0, false, meta, logTail));
        }

        public static void SendMove(string cardsCsv)
        {
            // A null card list is sent as "PASS".
            Send(New(DDZNetType.Move, 0, 0, 0, false, cardsCsv ?? "PASS", null));
        }
        public static void SendAdvance()
        {
            Send(New(DDZNetType.Advance, 0, 0, 0, false, null, null));
        }
        public static void SendDefeat()
        {
            // Defeat is the only message here that sets Bool1 true.
            Send(New(DDZNetType.Defeat, 0, 0, 0, true, null, null));
        }
        public static void SendWipeNotify(string summary)
        {
            Send(New(DDZNetType.WipeNotify, 0, 0, 0, false, summary, null));
        }
        public static void SendFlipNotify(string summary)
        {
            Send(New(DDZNetType.FlipNotify, 0, 0, 0, false, summary, null));
        }
        public static void SendToast(string text, ushort target = 0)
        {
            // target defaults to 0 when left out.
            Send(New(DDZNetType.Toast, target, 0, 0, false, text, null));
        }
    }

    /// <summary>
    /// One payload shape shared by every message; which slots matter depends on Type, as the Send
    /// helpers above fill them.
    /// </summary>
    public class DDZNetPacket
    {
        public int Type { get; set; }
        public ushort FromId { get; set; }
        public ushort TargetId { get; set; }
        public int Int1 { get; set; }
        public int Int2 { get; set; }
        public bool Bool1 { get; set; }
        public string S1 { get; set; }
        public string S2 { get; set; }
    }

    [RegisterPacketProcessor]
    public class DDZNetPacketProcessor : BasePacketProcessor<DDZNetPacket>
    {
        public override void ProcessPacket(DDZNetPacket packet, INebulaConnection conn)
        {
            // Passes every packet on unchanged to the Received event; TargetId is not checked
            // here.
            DDZNetBridge.Raise(packet);
        }
    }
}
