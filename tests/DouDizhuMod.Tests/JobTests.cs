/*
 * Runs the plug-in through Table's scripted commands (load, land, fog, key, press, wait, look).
 * Each test then checks the drawn interface through Shows, Enabled, TopBar and Labels, and checks
 * the engine through t.Game and world state. Each test covers one job as a player meets it, from
 * opening the window to a win, a loss or a flipped table.
 */
using System.Linq;
using Xunit;
using static DouDizhuMod.Tests.Table;

namespace DouDizhuMod.Tests
{
    /// <summary>Jobs 2–11 of the plug-in, each through the runner as a player would use it.</summary>
    public class JobTests
    {
        private static string World(Table t)
        {
            // The output buffer is cleared first, so the text returned holds only this look dump.
            t.Output.GetStringBuilder().Clear();
            t.Run("look");
            return t.Output.ToString();
        }

        [Fact]
        public void Job02_AltPOpensAndClosesWhereAllowedAndRefusalsComeAsToasts()
        {
            var t = new Table();
            // Each refusal is checked in turn: no save loaded, a peaceful save, not landed,
            // factory not loaded, and no Dark Fog. Each appears as a toast, and no window with a
            // phase line opens.
            t.Run("key alt+p");
            Assert.True(Shows("需要先进入游戏存档"));
            t.Run("load peace", "land 5 Alpha", "key alt+p");
            Assert.True(Shows("需要战斗模式存档"));
            t.Run("load", "key alt+p");
            Assert.True(Shows("请先降落到星球"));
            t.Run("land 5 Alpha unloaded", "key alt+p");
            Assert.True(Shows("星球工厂尚未加载"));
            t.Run("land 5 Alpha", "key alt+p");
            Assert.True(Shows("都没有黑雾"));
            Assert.False(Shows("阶段"));

            // One building is enough to open the window. The window then closes with Alt+P again,
            // with the ✕ button, and when the save is unloaded.
            t.Run("fog 1 0 0 0 0", "key alt+p");
            Assert.True(Shows("阶段:叫分"));
            t.Run("key alt+p");
            Assert.False(Shows("阶段"));
            t.Run("key alt+p", "press ✕", "wait 0.1");
            Assert.False(Shows("阶段"));
            t.Run("key alt+p", "unload", "wait 0.1");
            Assert.False(Shows("阶段"));
            // Relays alone, with no ground Dark Fog, are also enough to open the window.
            t.Run("load", "land 5 Alpha", "fog 0 0 0 1 0", "key alt+p");
            Assert.True(Shows("阶段"));
            // After quitting, no GameObject the plug-in created may remain alive.
            t.Runner.Quit();
            Assert.Empty(UnityEngine.GameObject.Live);
        }

        [Fact]
        public void Job03_TheOpenWindowBlocksGameInputAndClosingGivesItBack()
        {
            var t = Landed();
            // While the window is open the game's GUI and typing flags are set, building and
            // planting are off, and a click-blocker object exists. Closing reverses all three.
            t.Run("key alt+p", "wait 0.2");
            Assert.True(VFInput.onGUI && VFInput.onGUIOperate && VFInput.inputing);
            Assert.False(VFInput.readyToBuild || VFInput.readyToPlant);
            Assert.Contains(UnityEngine.GameObject.Live, o => o.name == "DSPDouDizhu_ClickBlocker");
            t.Run("key alt+p", "wait 0.2");
            Assert.False(VFInput.onGUI || VFInput.onGUIOperate || VFInput.inputing);
            Assert.True(VFInput.readyToBuild && VFInput.readyToPlant);
            Assert.Empty(UnityEngine.GameObject.Live);
        }

        /// <summary>
        /// The first round's stake is the first category the planet holds: buildings give round 1,
        /// units round 2 and relays round 3.
        /// </summary>
        [Theory]
        [InlineData("3 2 1 2 1", "赌注(第1局)：本星球黑雾建筑 ×3")]
        [InlineData("0 2 1 2 1", "赌注(第2局)：本星球黑雾小兵 ×2")]
        [InlineData("0 0 0 2 1", "赌注(第3局)：主机所在星系中继站 ×2")]
        public void Job04_TheFirstRoundFollowsWhatThePlanetHolds(string fog, string stake)
        {
            Landed(fog).Run("key alt+p");
            Assert.True(Shows("星球:Alpha · " + stake));
            // Index 4 of the stake text is the round digit: in "赌注(第1局)" the characters run 赌, 注,
            // (, 第, 1.
            string round = stake.Substring(4, 1);
            Assert.StartsWith("第" + round + "局/3 · 阶段:叫分 · 轮到:你 · 倍数 x1", TopBar);
        }

        [Fact]
        public void Job05_BiddingOffersOnlyHigherBidsAndTheLandlordTakesTheBottomCards()
        {
            // AI think time is 1 s. Setting BidScore to 2 directly shows that the next frame
            // offers only a pass and bids above 2.
            var t = Landed(config: "AiThinkSeconds = 1").Run("key alt+p");
            Assert.True(Enabled("不叫") && Enabled("1 分") && Enabled("3 分"));
            t.Game.BidScore = 2;
            t.Run("wait 0.1");
            Assert.True(Enabled("不叫") && !Enabled("1 分") && !Enabled("2 分") && Enabled("3 分"));
            t.Game.BidScore = 0;
            // After the human passes, the AI's bid is not shown at 0.5 s but is shown by 1.1 s,
            // which checks the think delay.
            t.Run("press 不叫", "wait 0.5");
            Assert.False(Shows("黑雾A 叫") || Shows("黑雾A 不叫"));
            t.Run("wait 0.6");
            Assert.True(Shows("黑雾A 叫") || Shows("黑雾A 不叫"));
            // Bids 3 as soon as that is offered, else waits. It is capped at 50 passes, so a stuck
            // bidding phase fails the test instead of hanging.
            for (int i = 0; i < 50 && TopBar.Contains("叫分"); i++)
            {
                if (Enabled("3 分")) t.Run("press 3 分");
                else t.Run("wait 0.5");
            }
            Assert.Contains("阶段:出牌", TopBar);
            // The bottom cards revealed to the landlord appear as at least three narrow labels
            // between y 260 and 340.
            Assert.True(Labels.Count(l => l.Rect.y > 260 && l.Rect.y < 340 && l.Rect.width <= 52) >= 3);
            Assert.True(Shows("成为地主") && Shows("底牌 "));
        }

        [Fact]
        public void Job06_SelectedCardsAreNamedIllegalPlaysRefusedAndHintsPlayed()
        {
            // Bidding 3 at once makes the human landlord with 20 cards. Card 19 alone names a
            // playable single, and adding card 0 makes an illegal pair.
            var t = Landed(config: "AiThinkSeconds = 1").Run("key alt+p", "press 3 分", "wait 0.1");
            t.ClickCard(19).Run("wait 0.1");
            Assert.True(Shows("已选: 单张") && Shows("✓可出"));
            t.ClickCard(0).Run("wait 0.1");
            Assert.True(Shows("已选 2 张（不是合法牌型）"));
            // The refused play leaves all 20 cards in hand.
            t.Run("press 出 牌", "wait 0.1");
            Assert.True(Shows("牌型不合法或压不过上一手"));
            Assert.Equal(20, t.Game.Seats[0].Hand.Count);

            // The hint selects the cards HintCards returns, and the play button shows their count.
            // Playing them shrinks the hand by that count and logs the play.
            t.Run("press 💡", "wait 0.1");
            int[] hint = t.Game.HintCards(0);
            Assert.True(Shows("已选: ") && Enabled("出 牌 (" + hint.Length + ")"));
            t.Run("press 出 牌", "wait 0.1");
            Assert.Equal(20 - hint.Length, t.Game.Seats[0].Hand.Count);
            Assert.True(Shows("你 出牌 [") && Shows("你★地主："));
            t.Run("wait 1");
            Assert.True(Shows("黑雾A 出牌") || Shows("黑雾A 不出"));
        }

        [Fact]
        public void Job07_TheFirstHandToEmptyWinsForItsSideAndTheSettleTextShowsBaseAndMultiplier()
        {
            var t = Landed().PlayRound();
            DouDizhuMod.Engine.DDZGame g = t.Game;
            Assert.Contains(g.Seats, p => p.Hand.Count == 0);
            Assert.Equal(g.Seats[g.WinnerSeat].IsLandlord, g.LandlordWon);
            // The base shown is at least 1, even when BidScore is 0.
            Assert.True(Shows((g.LandlordWon ? "地主胜利" : "农民胜利") + " · 底分" + System.Math.Max(1, g.BidScore) + " × 倍数" + g.Multiplier));
        }

        [Fact]
        public void Job08_WinsClearBuildingsThenUnitsThenTheLocalRelays()
        {
            // Until is given a factory for fresh tables and yields one whose round ended in a win,
            // as the win banner shows. Round 1 wipes only buildings, so the active and dormant
            // units remain.
            var t = Until(true, () => Landed("3 2 1 2 1"));
            Assert.True(Shows("第 1 局  胜 利"));
            Assert.Contains("buildings=0 units=2 dormant=1", World(t));
            t.Run("press 进入第2局", "wait 0.1");
            Assert.StartsWith("第2局/3 · 阶段:叫分", TopBar);

            // Round 2's win clears the active and dormant units within a second.
            t = Until(true, () => Landed("0 2 1 2 1")).Run("wait 1");
            Assert.Contains("buildings=0 units=0 dormant=0", World(t));

            // Round 3 wipes star 1's two relays only, star 2 keeps its one, and the final win
            // banner appears. Claiming the rewards closes the window.
            t = Until(true, () => Landed("0 0 0 2 1"));
            Assert.Contains("relays(star 1)=0 relays(star 2)=1", World(t));
            Assert.True(Shows("大 获 全 胜") && Shows("第3局：已清除 2/2 个中继站（本星系）"));
            t.Run("press 领取全部战果", "wait 0.1");
            Assert.False(Shows("阶段"));
        }

        [Fact]
        public void Job09_AWipeHoldsThreatForTheGuardWindowThenPinsSpaceThreat()
        {
            // The wipe starts a 5-second guard. At 2 s the top bar shows it, hive threat is held,
            // and base 1's threat is back at 100. At 6 s the guard is gone, but hive threat still
            // holds because it is pinned.
            var t = Until(true, () => Landed("3 0 0 1 0", "AiThinkSeconds = 0.1\nThreatGuardSeconds = 5"));
            EnemyDFHiveSystem hive = GameMain.data.spaceSector.dfHives[0];
            int held = hive.evolve.threat;
            t.Run("wait 2");
            Assert.Contains("威胁度守卫", TopBar);
            Assert.Equal(held, hive.evolve.threat);
            Assert.Equal(100, GameMain.localPlanet.factory.enemySystem.bases.buffer[1].evolve.threat);
            t.Run("wait 4");
            Assert.DoesNotContain("威胁度守卫", TopBar);
            Assert.Equal(held, hive.evolve.threat);
        }

        [Fact]
        public void Job10_ALossCountsDownThenKillsTheMechOrAtOnceOnRequest()
        {
            // With a 2-second countdown, the mech is still alive right after the loss and dead
            // once the countdown passes.
            var t = Until(false, () => Landed(config: "AiThinkSeconds = 0.1\nDeathCountdownSeconds = 2"));
            Assert.True(Shows("机甲解体倒计时"));
            Assert.True(GameMain.mainPlayer.isAlive);
            t.Run("wait 2.1");
            Assert.False(Shows("阶段"));
            Assert.False(GameMain.mainPlayer.isAlive);

            t = Until(false, () => Landed());
            // Pressing the give-up button kills the mech at once without waiting for the
            // countdown.
            t.Run("press 立即受死", "wait 0.1");
            Assert.False(Shows("阶段"));
            Assert.False(GameMain.mainPlayer.isAlive);

            // Closing the window does not stop the countdown.
            t = Until(false, () => Landed(config: "AiThinkSeconds = 0.1\nDeathCountdownSeconds = 2"));
            // Closing the window leaves the countdown running: the mech dies after it all the
            // same.
            t.Run("press ✕", "wait 0.1");
            Assert.False(Shows("阶段"));
            Assert.True(GameMain.mainPlayer.isAlive);
            t.Run("wait 2.1");
            Assert.False(GameMain.mainPlayer.isAlive);
        }

        [Fact]
        public void Job11_FlippingTheTableRaisesEveryThreatAfterAConfirm()
        {
            // Flipping the table asks for a confirmation first. Cancelling leaves base threat at
            // 100/1000.
            var t = Landed().Run("key alt+p", "press 掀 桌", "wait 0.1");
            Assert.True(Shows("掀  桌  ？"));
            t.Run("press 算了", "wait 0.1");
            Assert.False(Shows("掀  桌  ？"));
            Assert.Contains("base 1: threat 100/1000\n", World(t));

            // Confirming raises base 1 to its threat maximum of 1000 and every hive to 100000,
            // clears relay neutralisation and sets both under attack. The toast counts 1 base and
            // 2 hives.
            t.Run("press 掀 桌", "wait 0.1", "press 掀了！", "wait 0.1");
            Assert.True(Shows("已掀桌！1 座黑雾基地、 2 个黑雾巢穴"));
            string world = World(t);
            Assert.Contains("base 1: threat 1000/1000 under attack", world);
            Assert.Contains("hive of star 2: threat 100000/100000, relays neutralized 0 under attack", world);

            // With the ground system and hive list emptied, the flip finds nothing and reports so.
            GameMain.localPlanet.factory.enemySystem = new EnemyDFGroundSystem();
            GameMain.data.spaceSector.dfHives = new EnemyDFHiveSystem[0];
            t.Run("press 掀 桌", "wait 0.1", "press 掀了！", "wait 0.1");
            Assert.True(Shows("附近没有可掀的黑雾"));
        }
    }
}
