/*
 * The Table in this process hosts as Alice, and a Peer runner on a free port joins as Bob on the
 * same planet. The first test plays a whole round with Bob in seat 1, checking that his hand comes
 * from the host's state. The second test feeds DDZNetPacketProcessor packets directly to check
 * which senders the host obeys, and what the guest is told of wins, flips, toasts and losses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DouDizhuMod.Engine;
using DouDizhuMod.Net;
using Xunit;
using static DouDizhuMod.Tests.Table;

namespace DouDizhuMod.Tests
{
    /// <summary>Job 12: this process is the host, a second runner the guest Bob, both on planet 5.</summary>
    public class MultiplayerTests
    {
        private static Table Host(int port, string config)
        {
            var host = Landed(config: config);
            host.Run("host " + port + " Alice");
            // Waits up to 1000 steps of 0.1 s for the bridge to see a modded player on the same
            // planet, so the invitation can include the guest.
            for (int i = 0; i < 1000 && DDZNetBridge.SamePlanetModdedPlayers().Count == 0; i++) host.Run("wait 0.1");
            return host;
        }

        /// <summary>The rank of every card in the guest's hand as its last frame drew it.</summary>
        private static List<string> HandRanks(string look)
        {
            // Takes the text of every 82×27 label, keeps every even-indexed match and sorts them.
            // The comparison then ignores where each card sits on screen.
            return Regex.Matches(look, @"label  \[\d+,\d+,82,27\] (\S+)").Cast<Match>().Select(m => m.Groups[1].Value).Where((r, i) => i % 2 == 0).OrderBy(r => r).ToList();
        }

        [Fact]
        public void Job12_TheHostInvitesAPeerWhoPlaysItsSeatFromTheHostsState()
        {
            int port = Peer.FreePort();
            using (var guest = new Peer("load", "land 5 A", "join " + port + " Bob"))
            {
                Table host = Host(port, "AiThinkSeconds = 0.1\nDeathCountdownSeconds = 1");
                // The guest cannot open the game itself, and only the host may start it.
                Assert.Contains("只有主机才能开局斗地主", guest.Look("key alt+p"));
                host.Run("key alt+p");
                Assert.True(Shows("联机·主机") && Shows("已邀请 Bob"));
                // The turn is handed to seat 1, so the guest's window shows it as the seat to
                // move.
                host.Game.CurrentSeat = 1;
                Assert.Contains("欢乐斗地主 · 讨伐黑雾（联机·队员）", guest.Look("until 联机·队员 10"));

                bool guestPlayed = false;
                // The host plays its hint or passes whenever its hint button is live. The guest
                // acts only when its own hint button is on, for up to 3000 steps or until
                // settlement.
                for (int i = 0; i < 3000 && !Settled; i++)
                {
                    if (Enabled("💡")) { host.Run("press 💡"); host.Run(Enabled("出 牌") ? "press 出 牌" : "press 不出"); }
                    else host.Run("wait 0.1");
                    string look = guest.Look("wait 0.1");
                    if (!look.Contains(" on 💡 提示")) continue;
                    if (!guestPlayed)
                    {
                        // The first time it is Bob's turn, his drawn ranks must match seat 1's
                        // hand on the host, jokers (rank 16 and up) left out.
                        List<string> expected = host.Game.Seats[1].Hand.Where(c => DDZCards.RankOf(c) < 16).Select(c => DDZCards.RankName(DDZCards.RankOf(c))).OrderBy(r => r).ToList();
                        Assert.Equal(expected, HandRanks(look));
                        Assert.Contains("（你） ← 轮到你", look);
                    }
                    guestPlayed = true;
                    // Sends all three presses. Only the ones that apply on the guest's frame take
                    // effect: the hint's play, or a pass when nothing beats.
                    guest.Send("press 💡", "press 出 牌", "press 不出");
                }
                Assert.True(Settled && guestPlayed);
                Assert.Contains(host.Game.Log, l => l.StartsWith("Bob 出牌"));

                // On a loss the guest's mech dies after the host's 1-second countdown. On a win
                // the guest sees the win banner.
                if (Shows("你 输 了"))
                {
                    host.Run("wait 1.5");
                    Assert.Contains("mech: dead", guest.Look("wait 3"));
                }
                else Assert.Contains("第 1 局  胜 利", guest.Look("until 胜 利 10"));
            }
        }

        [Fact]
        public void TheHostTakesMovesFromItsPartnerAdvancesWhenWaitingAndTellsTheGuestOfRewardsFlipsToastsAndLosses()
        {
            int port = Peer.FreePort();
            using (var guest = new Peer("load", "land 5 A", "fog 3 2 1 2 1", "join " + port + " Bob"))
            {
                Table host = Host(port, "AiThinkSeconds = 3");
                host.Run("key alt+p");
                DDZGame g = host.Game;
                // Packets are handed straight to a processor with no connection, so the host's
                // handling can be checked without the guest sending them.
                var processor = new DDZNetPacketProcessor();
                List<int> bob = g.Seats[1].Hand;
                // A single 3 from seat 2 is the play to beat, and seat 1 (Bob, id 2) is to move.
                g.LastPlay = Combo.Parse(new[] { DDZCards.IdOf(0, 3) });
                g.LastPlaySeat = 2;
                g.CurrentSeat = 1;
                string highest = bob[bob.Count - 1].ToString();
                // Moves from ids 3 and 1 are ignored, because neither plays seat 1: the hand and
                // the turn are unchanged.
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Move, FromId = 3, S1 = highest }, null);
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Move, FromId = 1, S1 = highest }, null);
                Assert.Equal(17, bob.Count);
                Assert.Equal(1, g.CurrentSeat);
                // Bob's lowest and highest card together are no legal play. The host records a
                // pass for him and moves the turn to seat 2.
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Move, FromId = 2, S1 = bob[0] + "," + highest }, null);
                Assert.Equal(17, bob.Count);
                Assert.Equal(2, g.CurrentSeat);
                Assert.Equal("Bob 不出", g.Log.Last());

                // An Advance from Bob while the AI is thinking moves play on within one frame,
                // with the round still in the playing phase.
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Advance, FromId = 2 }, null);
                host.Run("wait 0.1");
                Assert.StartsWith("第1局/3 · 阶段:出牌", TopBar);
                // The host's hand is cut to one card and given a free lead, so the hint goes out
                // and wins round 1.
                int last = g.Seats[0].Hand[0];
                g.Seats[0].Hand.Clear(); g.Seats[0].Hand.Add(last);
                g.LastPlay = null; g.CurrentSeat = 0;
                host.Run("wait 0.1", "press 💡", "press 出 牌", "wait 0.1");
                Assert.True(Shows("第 1 局  胜 利"));
                Assert.Contains("主机执行胜利奖励：已清除 3/3 座建筑", guest.Look("until 主机执行胜利奖励 10"));
                // The reward ran only in the host's world: the guest still has 3 buildings and no
                // threat guard.
                string afterWin = guest.Look("wait 1.5");
                Assert.Contains("buildings=3", afterWin);
                Assert.DoesNotContain("威胁度守卫", afterWin);
                // An Advance from id 3 leaves the win screen up, while Bob's moves on to round 2.
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Advance, FromId = 3 }, null);
                host.Run("wait 0.1");
                Assert.True(Shows("第 1 局  胜 利"));
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Advance, FromId = 2 }, null);
                host.Run("wait 0.1");
                Assert.StartsWith("第2局/3", TopBar);
                host.Run("press 掀 桌", "wait 0.1", "press 掀了！");
                Assert.Contains("主机掀桌：已掀桌！1 座黑雾基地", guest.Look("until 主机掀桌 10"));

                // A toast packet aimed at id 3 is not shown on the host. SendToast reaches Bob
                // only when it targets his id.
                processor.ProcessPacket(new DDZNetPacket { Type = DDZNetType.Toast, FromId = 2, TargetId = 3, S1 = "给别人" }, null);
                host.Run("wait 0.1");
                Assert.False(Shows("给别人"));
                DDZNetBridge.SendToast("只给 Bob", 2);
                Assert.Contains("只给 Bob", guest.Look("until 只给 Bob 10"));
                DDZNetBridge.SendToast("给别人", 3);
                Assert.DoesNotContain("给别人", guest.Look("wait 1"));

                // The AI seat is cut to one card and goes out, so the human side loses. The
                // guest's window closes, and his mech dies after the countdown.
                int aiLast = host.Game.Seats[2].Hand[0];
                host.Game.Seats[2].Hand.Clear(); host.Game.Seats[2].Hand.Add(aiLast);
                host.Game.LastPlay = null; host.Game.CurrentSeat = 2;
                Assert.True(host.Game.SubmitPlay(2, new[] { aiLast }));
                host.Run("wait 0.1");
                Assert.True(Shows("你 输 了"));
                string lost = guest.Look("wait 6");
                Assert.DoesNotContain("联机·队员", lost);
                Assert.Contains("mech: dead", lost);
            }
        }
    }
}
