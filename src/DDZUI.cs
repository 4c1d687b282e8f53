/*
 * Runs a Dou Dizhu table window played against the dark fog. It checks that a combat save with
 * dark fog is loaded, then either starts a single-player game or invites one player from
 * DDZNetBridge.SamePlanetModdedPlayers. It draws the whole table with IMGUI from textures it
 * generates itself. Tick advances the DDZGame on the host or in single player and runs each
 * finished round's settlement once: a win wipes that round's dark fog target and keeps sweeping
 * for leftovers, and a loss starts a countdown that ends in DarkFogBridge.KillPlayer. In a network
 * game the host owns the game, broadcasts its state when it changes and applies the guest's moves
 * to seat 1; the guest only mirrors that state and sends requests. Draw has to run inside the GUI
 * pass, because EnsureResources reads GUI.skin.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DouDizhuMod.Engine;
using DouDizhuMod.Net;
using UnityEngine;
using UnityEngine.UI;

namespace DouDizhuMod
{
    /// <summary>
    /// 讨伐黑雾斗地主 IMGUI 窗口。
    /// </summary>
    internal sealed class DDZUI
    {
        /// <summary>
        /// Fixed window size, used both for the initial rect and for centering the window whenever
        /// a game starts.
        /// </summary>
        private const float WIN_W = 1140f;
        private const float WIN_H = 700f;
        /// <summary>
        /// Id handed to GUI.Window; IMGUI tells windows apart by it, so it has to stay the same
        /// from frame to frame.
        /// </summary>
        private const int WindowId = 3538;

        private readonly DouDizhuPlugin _plugin;
        private DDZGame _game;
        /// <summary>
        /// Set once the Settled phase has been acted on, so rewards or the death countdown run only
        /// once per round; StartRound clears it.
        /// </summary>
        private bool _settleHandled;
        /// <summary>
        /// While true, the flip dialog is drawn over the table and the flip button in the top bar
        /// is disabled.
        /// </summary>
        private bool _flipConfirm;
        /// <summary>
        /// True after a won round 1 or 2. It enables the next-round button, keeps the post-win
        /// sweep running, and is the only state in which the host accepts a guest's Advance packet.
        /// </summary>
        private bool _awaitNextRound;
        private NetRole _net;
        /// <summary>
        /// Network id of the other player; the host accepts Move and Advance packets only from this
        /// id.
        /// </summary>
        private ushort _partnerId;
        /// <summary>
        /// Seat whose hand is drawn face up and whose avatar is shown at the bottom: 0 for the host
        /// and for single player, 1 for the guest. On the guest, ApplyState overwrites it from the
        /// host's state.
        /// </summary>
        private int _viewSeat;
        /// <summary>
        /// Guest-side latch, so that the settled loss in the mirrored state and the Defeat packet
        /// start just one countdown.
        /// </summary>
        private bool _guestDeathStarted;
        /// <summary>
        /// Post-win sweep state: _sweepTimer counts down to the next check, and _sweepQuiet counts
        /// consecutive checks that found nothing to wipe.
        /// </summary>
        private bool _sweeping;
        private float _sweepTimer;
        private int _sweepQuiet;
        private float _toastUntil;
        /// <summary>
        /// Expiry time and round of the cached stake text, used by RoundStakeText.
        /// </summary>
        private float _stakeCacheUntil;
        private int _stakeCacheRound;
        /// <summary>
        /// Full-screen click-blocking canvas. It exists only while the window is open and is
        /// destroyed by RestoreGui.
        /// </summary>
        private GameObject _blockPanel;
        private Font _font;
        /// <summary>
        /// Set after EnsureResources has built the textures and styles, so they are generated only
        /// once.
        /// </summary>
        private bool _ready;
        private Texture2D _texFelt;
        private Texture2D _texRounded;
        private Texture2D _texPill;
        private Texture2D _texCircle;
        private Texture2D _texCardFace;
        private Texture2D _texCardBack;
        private Texture2D _texWhite;
        private GUIStyle _txt;
        private GUIStyle _btnPill;
        private GUIStyle _btnClear;
        private Rect _win = new Rect(210f, 90f, WIN_W, WIN_H);
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// A value of -1 means no countdown is running. A positive value is reduced by dt in Tick,
        /// and reaching zero kills the player.
        /// </summary>
        private float _deathCountdown = -1f;
        private string _wipeResult = "";
        private int _round = 1;
        /// <summary>
        /// One result line per won round, shown on the final victory card; it is cleared only when
        /// a new game starts, not between rounds.
        /// </summary>
        private readonly List<string> _roundResults = new List<string>(3);
        private string _partnerName = "";
        /// <summary>
        /// Guest only: card counts per seat from the host's state, because ApplyState clears the
        /// hands of the seats the guest can't see.
        /// </summary>
        private readonly int[] _netHandCounts = new int[3];
        /// <summary>
        /// Last state fingerprint broadcast by the host; a new packet is sent only when the
        /// fingerprint differs.
        /// </summary>
        private string _lastStateFp = "";
        private float _guestDeathCountdown = -1f;
        private string _toast = "";
        private string _stakeCache = "";
        /// <summary>
        /// Last combo drawn on the table for each seat, so a play stays visible after the turn
        /// moves on; it is cleared during bidding and by StartRound.
        /// </summary>
        private readonly Combo[] _tableCombo = new Combo[3];

        private static readonly Color CardRed = new Color(0.82f, 0.13f, 0.12f);
        private static readonly Color CardBlack = new Color(0.13f, 0.13f, 0.16f);
        private static readonly Color BtnBlue = new Color(0.18f, 0.49f, 0.85f);
        private static readonly Color BtnGreen = new Color(0.2f, 0.66f, 0.36f);
        private static readonly Color BtnOrange = new Color(0.92f, 0.6f, 0.18f);
        private static readonly Color BtnRed = new Color(0.86f, 0.26f, 0.22f);
        private static readonly Color BtnGray = new Color(0.55f, 0.58f, 0.62f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        /// <summary>
        /// Indexed by absolute seat number (0, 1, 2) for avatar colors, not by the seat's position
        /// on screen.
        /// </summary>
        private static readonly Color[] SeatColors =
        {
            new Color(0.85f, 0.68f, 0.25f),
            new Color(0.8f, 0.36f, 0.42f),
            new Color(0.3f, 0.55f, 0.85f)
        };

        /// <summary>
        /// Role in the current game. Host runs the DDZGame and settlement, Guest only mirrors the
        /// host's state, and None means single player.
        /// </summary>
        internal enum NetRole
        {
            None = 0,
            Host = 1,
            Guest = 2
        }

        /// <summary>
        /// Tries the listed OS fonts in order and keeps the first one for which
        /// CreateDynamicFontFromOSFont returns a non-null font. If none works, _font stays null and
        /// the styles fall back to the default font.
        /// </summary>
        public DDZUI(DouDizhuPlugin plugin)
        {
            _plugin = plugin;
            // 优先找支持中文的系统字体
            try
            {
                string[] names = {"Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun"};
                for (int i = 0; i < names.Length && _font == null; i++)
                {
                    try { _font = Font.CreateDynamicFontFromOSFont(names[i], 15); } catch (Exception) { }
                }
            }
            catch (Exception) { }
            try
            {
                // The subscription is made once and is never removed; HandleNetPacket filters
                // packets by role and by whether the window is open.
                DDZNetBridge.Received += HandleNetPacket;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Checks in order: a running save, combat mode, a local planet, a loaded factory, and at
        /// least one dark fog target. The first failing check puts its message in why and returns
        /// false. Ground dark fog on the planet or relays in the local star are each enough to
        /// pass. An exception in any check also returns false, with its message.
        /// </summary>
        public bool CanOpenHere(out string why)
        {
            why = null;
            try
            {
                if (GameMain.data == null || !GameMain.isRunning)
                {
                    why = "需要先进入游戏存档";
                    return false;
                }
                if (GameMain.data.gameDesc == null || !GameMain.data.gameDesc.isCombatMode)
                {
                    why = "当前存档未启用黑雾（需要战斗模式存档）";
                    return false;
                }
                PlanetData planet = GameMain.localPlanet;
                if (planet == null)
                {
                    why = "请先降落到星球";
                    return false;
                }
                if (planet.factory == null || !planet.factoryLoaded)
                {
                    why = "星球工厂尚未加载，请稍候";
                    return false;
                }
                int groundDarkFog = DarkFogBridge.CountGroundDarkFog(planet.factory);
                int relays = DarkFogBridge.CountRelays(GameMain.data != null ? GameMain.data.localStar : null);
                if (groundDarkFog <= 0 && relays <= 0)
                {
                    why = "本星球与附近星域都没有黑雾，无处对局";
                    return false;
                }
            }
            catch (Exception ex)
            {
                why = "状态检测失败: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as HostOpenRequested, which already closes an open window; this path just closes it
        /// without the extra checks.
        /// </summary>
        public void Toggle()
        {
            if (_open) { Close(); return; }
            HostOpenRequested();
        }

        /// <summary>
        /// An open window is closed instead. Otherwise the open checks run, a toast shows the
        /// reason on failure, and a network host tries to invite a random same-planet player before
        /// falling back to single player.
        /// </summary>
        public void HostOpenRequested()
        {
            if (_open)
            {
                Close();
                return;
            }
            string why;
            if (!CanOpenHere(out why))
            {
                ShowToast(why);
                return;
            }
            bool asNetHost = false;
            List<KeyValuePair<ushort, string>> players = null;
            try
            {
                if (DDZNetBridge.NetActive && DDZNetBridge.IsHost)
                {
                    players = DDZNetBridge.SamePlanetModdedPlayers();
                    asNetHost = true;
                }
            }
            catch (Exception) { }
            // Picks one player at random with Random.Range(0, Count); the upper bound is
            // exclusive, so each index from 0 to Count-1 can be chosen.
            if (asNetHost && players != null && players.Count > 0)
            {
                KeyValuePair<ushort, string> pick = players[UnityEngine.Random.Range(0, players.Count)];
                bool invited = false;
                try
                {
                    // The invite packet is sent before the local game starts. If either call
                    // throws, invited stays false and the single-player path below runs.
                    DDZNetBridge.SendStart(pick.Key, UnityEngine.Random.Range(1, int.MaxValue));
                    BeginNetGame(NetRole.Host, pick.Key, pick.Value);
                    ShowToast("已邀请 " + pick.Value + " 加入讨伐黑雾对局！");
                    invited = true;
                }
                catch (Exception ex)
                {
                    DouDizhuPlugin.Log.LogWarning("[联机] 邀请玩家失败：" + ex.Message);
                }
                if (invited) return;
            }
            // Also reached when the invite threw, not only when no players were found.
            if (asNetHost) ShowToast("本星球没有其他斗地主玩家，按单机对局处理");
            StartSinglePlayer();
        }

        /// <summary>
        /// Resets every per-game field, centers the window, starts at the round AutoPickRound
        /// chooses and puts up the click blocker. A failure to create the blocker is logged and
        /// does not stop the game.
        /// </summary>
        public void StartSinglePlayer()
        {
            _net = NetRole.None;
            _viewSeat = 0;
            _roundResults.Clear();
            _flipConfirm = false;
            _deathCountdown = -1f;
            _guestDeathStarted = false;
            _guestDeathCountdown = -1f;
            _lastStateFp = "";
            _open = true;
            // Example: on a 1920x1080 screen the window lands at (390, 190). On a screen smaller
            // than 1140x700 the position clamps to 0, so the top-left corner stays visible.
            _win = new Rect(
                Mathf.Max(0f, (Screen.width - WIN_W) * 0.5f),
                Mathf.Max(0f, (Screen.height - WIN_H) * 0.5f),
                WIN_W, WIN_H);
            StartRound(AutoPickRound());
            try
            {
                CreateBlockPanel();
            }
            catch (Exception ex)
            {
                DouDizhuPlugin.Log.LogWarning("[穿透屏蔽] 遮挡板创建失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Same resets as StartSinglePlayer plus the partner fields. The view seat is chosen before
        /// StartRound, which reads _net to set up a network round.
        /// </summary>
        private void BeginNetGame(NetRole role, ushort partnerId, string partnerName)
        {
            _net = role;
            _partnerId = partnerId;
            _partnerName = partnerName;
            // The host always sits at seat 0 and the guest at seat 1; seat 2 is the dark fog
            // landlord named in StartRound.
            _viewSeat = (role == NetRole.Guest) ? 1 : 0;
            _roundResults.Clear();
            _flipConfirm = false;
            _deathCountdown = -1f;
            _guestDeathStarted = false;
            _guestDeathCountdown = -1f;
            _lastStateFp = "";
            _open = true;
            _win = new Rect(
                Mathf.Max(0f, (Screen.width - WIN_W) * 0.5f),
                Mathf.Max(0f, (Screen.height - WIN_H) * 0.5f),
                WIN_W, WIN_H);
            StartRound(AutoPickRound());
            try
            {
                CreateBlockPanel();
            }
            catch (Exception) { }
            ShowToast(role == NetRole.Host ? "联机对局开始！队友：" + partnerName : "已加入主机的讨伐黑雾对局！（地主：黑雾AI）");
        }

        /// <summary>
        /// Clears all per-round UI state, then creates a fresh DDZGame. Both sides of a network
        /// game build their own DDZGame with the seat names in the same order; the host marks seat
        /// 1 as remote, and the guest marks seat 1 as its human seat.
        /// </summary>
        private void StartRound(int round)
        {
            // The round is kept in 1..3, so an out-of-range request such as 4 still starts round
            // 3.
            _round = Mathf.Clamp(round, 1, 3);
            _selected.Clear();
            _settleHandled = false;
            _awaitNextRound = false;
            _sweeping = false;
            _sweepQuiet = 0;
            _wipeResult = "";
            _lastStateFp = "";
            // Clears the cached table plays so no combo from the previous round is drawn.
            for (int i = 0; i < 3; i++) _tableCombo[i] = null;
            if (_net != NetRole.None)
            {
                _game = new DDZGame();
                // The configured AI think time is clamped to 0.1..3 seconds; for example, 5
                // becomes 3 and 0 becomes 0.1.
                _game.AiThinkSeconds = Mathf.Clamp(_plugin.CfgAiThink.Value, 0.1f, 3f);
                string localName = "主机";
                try { localName = DDZNetBridge.LocalName; } catch (Exception) { }
                // The host puts its own name at seat 0. The guest builds the same order with the
                // host's name first and its own second, so the seat indices match on both
                // machines.
                string[] names = _net == NetRole.Host
                    ? new string[] { localName, _partnerName, "黑雾·地主" }
                    : new string[] { _partnerName, localName, "黑雾·地主" };
                _game.StartNetworkRound(2, names);
                if (_net == NetRole.Host) _game.RemoteSeat = 1;
                else _game.HumanSeat = 1;
                return;
            }
            _game = new DDZGame();
            _game.AiThinkSeconds = Mathf.Clamp(_plugin.CfgAiThink.Value, 0.1f, 3f);
        }

        /// <summary>按本星球现存目标自动选择起始局：有建筑打第1局，有小兵打第2局，否则第3局。</summary>
        private int AutoPickRound()
        {
            try
            {
                PlanetData planet = GameMain.localPlanet;
                PlanetFactory factory = planet != null ? planet.factory : null;
                if (DarkFogBridge.CountGroundBuildings(factory) > 0) return 1;
                if (DarkFogBridge.CountGroundUnits(factory) > 0) return 2;
            }
            catch (Exception) { }
            // Also reached when counting throws, so an error starts at round 3.
            return 3;
        }

        private string RoundStakeText(int round)
        {
            // The stake text costs several dark fog counts, so it is rebuilt at most once a second
            // while drawing the same round.
            if (round == _stakeCacheRound && Time.realtimeSinceStartup < _stakeCacheUntil && !string.IsNullOrEmpty(_stakeCache)) return _stakeCache;
            _stakeCacheRound = round;
            _stakeCache = BuildRoundStake(round);
            _stakeCacheUntil = Time.realtimeSinceStartup + 1f;
            return _stakeCache;
        }

        /// <summary>
        /// Counts the target for the round and formats the stake line. Round 1 counts ground
        /// buildings, round 2 counts ground units, and any other round counts relays in the local
        /// star. Any exception gives a generic line instead.
        /// </summary>
        private string BuildRoundStake(int round)
        {
            try
            {
                PlanetData planet = GameMain.localPlanet;
                PlanetFactory factory = planet != null ? planet.factory : null;
                if (round == 1)
                {
                    int buildings = DarkFogBridge.CountGroundBuildings(factory);
                    return string.Format("赌注(第1局)：本星球黑雾建筑 ×{0} —— 胜则建筑全清(+0威胁度)，败则机毁", buildings);
                }
                if (round == 2)
                {
                    int units = DarkFogBridge.CountGroundUnits(factory);
                    return string.Format("赌注(第2局)：本星球黑雾小兵 ×{0} —— 胜则小兵全灭，败则机毁", units);
                }
                int relays = DarkFogBridge.CountRelays(GameMain.data != null ? GameMain.data.localStar : null);
                return string.Format("赌注(第3局)：主机所在星系中继站 ×{0} —— 胜则中继站全灭(+0威胁度)，败则机毁", relays);
            }
            catch (Exception)
            {
                return "赌注：本星球黑雾";
            }
        }

        /// <summary>
        /// True while the window is shown. Tick can still run death countdowns after it turns
        /// false.
        /// </summary>
        private bool _open;
        public bool IsOpen { get { return _open; } }

        /// <summary>
        /// Does nothing if already closed; a running death countdown keeps going.
        /// </summary>
        public void Close()
        {
            if (!_open) return;
            _open = false;
            RestoreGui();
        }

        /// <summary>
        /// Unlike Close, this also cancels both death countdowns, so closing after the save unloads
        /// can't kill the player later.
        /// </summary>
        public void ForceCloseNoPause()
        {
            _open = false;
            _deathCountdown = -1f;
            _guestDeathCountdown = -1f;
            RestoreGui();
        }

        /// <summary>
        /// Destroys the click blocker; the window itself stops drawing because Draw checks _open.
        /// </summary>
        private void RestoreGui()
        {
            try
            {
                if (_blockPanel != null)
                {
                    UnityEngine.Object.Destroy(_blockPanel);
                    _blockPanel = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>全屏透明遮挡板，防止点击穿透到游戏界面。</summary>
        private void CreateBlockPanel()
        {
            if (_blockPanel != null) return;
            GameObject go = new GameObject("DSPDouDizhu_ClickBlocker");
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // A very high sorting order puts the overlay canvas above the game's other
            // screen-space canvases, so the raycaster and fully transparent image catch clicks
            // everywhere on screen.
            canvas.sortingOrder = 30000;
            go.AddComponent<GraphicRaycaster>();
            Image img = go.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;
            _blockPanel = go;
        }

        /// <summary>
        /// Replaces any current toast; Draw shows it for 2.6 seconds of real time, so pausing the
        /// game does not freeze it.
        /// </summary>
        public void ShowToast(string msg)
        {
            _toast = msg;
            _toastUntil = Time.realtimeSinceStartup + 2.6f;
        }

        public void Tick(float dt)
        {
            // A death countdown keeps running after the window is closed.
            if (!_open && _deathCountdown <= 0f && _guestDeathCountdown <= 0f) return;
            try
            {
                // If the save is unloaded while the window is open or a countdown runs, the window
                // closes and the countdown ends before anything reads game data.
                if (GameMain.data == null) { ForceCloseNoPause(); return; }
            }
            catch (Exception) { }
            // On a guest the state comes from the host, so its local copy is never ticked. A
            // settled game is no longer ticked either.
            if (_net != NetRole.Guest && _game != null && _game.Phase != Phase.Settled)
                _game.Tick(dt);
            // Settlement runs once per round, and never on a guest: the host runs the rewards and
            // tells it through WipeNotify, and a guest's loss runs its own countdown below.
            if (_net != NetRole.Guest && _game != null && _game.Phase == Phase.Settled && !_settleHandled)
            {
                // Set before the reward runs, so an exception in the reward can't make it run
                // again on the next frame.
                _settleHandled = true;
                if (_game.HumanWon)
                {
                    PlanetFactory factory = null;
                    StarData star = null;
                    try { PlanetData planet = GameMain.localPlanet; factory = planet != null ? planet.factory : null; star = GameMain.data != null ? GameMain.data.localStar : null; } catch (Exception) { }
                    try
                    {
                        // The round picks the target: 1 wipes ground buildings, 2 wipes ground
                        // units, and 3 wipes relays in the local star. The returned text is kept
                        // for the settled card and the top bar.
                        if (_round == 1)
                            _wipeResult = DarkFogBridge.WipeGroundBuildings(factory, _plugin.Guard);
                        else if (_round == 2)
                            _wipeResult = DarkFogBridge.WipeGroundUnits(factory, _plugin.Guard);
                        else
                            _wipeResult = DarkFogBridge.WipeRelays(star, _plugin.Guard);
                        _roundResults.Add(string.Format("第{0}局：", _round) + _wipeResult);
                        // Only the host tells the guest what the reward did; the guest shows it as
                        // a toast.
                        if (_net == NetRole.Host) DDZNetBridge.SendWipeNotify(_wipeResult);
                    }
                    catch (Exception ex)
                    {
                        _wipeResult = "执行异常: " + ex.Message;
                        DouDizhuPlugin.Log.LogError(string.Format("[结算] 第{0}局奖励异常：{1}", _round, ex));
                    }
                    // 第1/2局胜后等待进入下一局；清空后在本局内巡检补刀
                    if (_round < 3) _awaitNextRound = true;
                    // The first sweep check comes 0.8 s after the win and later checks every 0.7 s
                    // (see below).
                    _sweeping = true;
                    _sweepTimer = 0.8f;
                    _sweepQuiet = 0;
                    if (_round == 2 || _round == 3)
                    {
                        // 第2局/第3局赢时，强制激活全部休眠单位
                        try { PlanetData sp = GameMain.localPlanet; DarkFogBridge.ActivateAllGroundUnits(sp != null ? sp.factory : null); } catch (Exception) { }
                    }
                }
                else
                {
                    // The countdown is at least 1 second; for example, a configured 0 gives 1 s
                    // and a configured 10 gives 10 s.
                    _deathCountdown = Mathf.Max(1f, _plugin.CfgDeathCountdown.Value);
                }
            }
            // This branch runs on host and single player only, because a guest's loss uses
            // _guestDeathCountdown instead.
            if (_deathCountdown > 0f)
            {
                _deathCountdown -= dt;
                if (_deathCountdown <= 0f)
                {
                    // The host tells the guest about the defeat before closing. The Defeat packet
                    // then starts the guest's own countdown.
                    if (_net == NetRole.Host)
                    {
                        try { DDZNetBridge.SendDefeat(); } catch (Exception) { }
                    }
                    // The window is closed before the player is killed, so the loss card is gone
                    // when the kill happens.
                    Close();
                    DarkFogBridge.KillPlayer();
                }
            }
            // 清空后的巡检清剿：连续 3 次巡检都无新增目标才停
            if (_net != NetRole.Guest && _sweeping && _deathCountdown <= 0f && (_awaitNextRound || _round == 3))
            {
                // The sweep runs only while no death countdown is active and after a win, which is
                // either a round 1/2 win (awaiting the next round) or a round 3 win.
                _sweepTimer -= dt;
                if (_sweepTimer <= 0f)
                {
                    // Example of stopping: checks at 0.8 s, 1.5 s and 2.2 s that all find nothing
                    // raise _sweepQuiet to 3 and end the sweep. Any check that finds targets
                    // resets the count to 0.
                    _sweepTimer = 0.7f;
                    try
                    {
                        PlanetData plSw = GameMain.localPlanet;
                        PlanetFactory facSw = plSw != null ? plSw.factory : null;
                        StarData starSw = GameMain.data != null ? GameMain.data.localStar : null;
                        if (_round == 2)
                        {
                            // 地表小兵：激活休眠单位，若仍有目标则再清一波
                            DarkFogBridge.ActivateAllGroundUnits(facSw);
                            if (DarkFogBridge.CountGroundUnits(facSw) > 0)
                            {
                                _wipeResult = DarkFogBridge.WipeGroundUnits(facSw, _plugin.Guard);
                                // Finding targets again restarts the quiet count, so the sweep
                                // lasts until three checks in a row come up empty.
                                _sweepQuiet = 0;
                                if (_game != null && _game.Log != null) _game.Log.Add("巡检补刀：" + _wipeResult);
                            }
                            else
                            {
                                _sweepQuiet++;
                                if (_sweepQuiet >= 3) _sweeping = false;  // 连续 3 次无目标 → 停止巡检
                            }
                        }
                        else if (_round == 3)
                        {
                            // 太空中继：若仍有目标则再清一波
                            if (DarkFogBridge.CountRelays(starSw) > 0)
                            {
                                _wipeResult = DarkFogBridge.WipeRelays(starSw, _plugin.Guard);
                                _sweepQuiet = 0;
                                if (_game != null && _game.Log != null) _game.Log.Add("巡检补刀：" + _wipeResult);
                            }
                            else
                            {
                                _sweepQuiet++;
                                if (_sweepQuiet >= 3) _sweeping = false;
                            }
                        }
                        else if (_round == 1)
                        {
                            // 地面黑雾建筑：若仍有目标则再清一波
                            if (DarkFogBridge.CountGroundBuildings(facSw) > 0)
                            {
                                _wipeResult = DarkFogBridge.WipeGroundBuildings(facSw, _plugin.Guard);
                                _sweepQuiet = 0;
                                if (_game != null && _game.Log != null) _game.Log.Add("巡检补刀：" + _wipeResult);
                            }
                            else
                            {
                                _sweepQuiet++;
                                if (_sweepQuiet >= 3) _sweeping = false;
                            }
                        }
                        else { _sweeping = false; }
                    }
                    catch (Exception ex)
                    {
                        DouDizhuPlugin.Log.LogError(string.Format("[巡检清剿] 异常：{0}", ex));
                        // Any exception ends the sweep at once instead of retrying every 0.7 s.
                        _sweeping = false;
                    }
                }
            }
            // The guest reacts to a settled loss seen in the host's state. _guestDeathStarted
            // makes sure this and the Defeat packet start only one countdown.
            if (_net == NetRole.Guest && _game != null && _game.Phase == Phase.Settled && !_game.HumanWon && !_guestDeathStarted)
            {
                // Setting _settleHandled as well keeps the guest's state in line with a settled
                // round, even though guests never run the host's settlement branch.
                _guestDeathStarted = true;
                _settleHandled = true;
                _guestDeathCountdown = Mathf.Max(1f, _plugin.CfgDeathCountdown.Value);
            }
            // The guest's countdown ends the same way as the host's, but sends no packet.
            if (_net == NetRole.Guest && _guestDeathStarted && _guestDeathCountdown > 0f)
            {
                _guestDeathCountdown -= dt;
                if (_guestDeathCountdown <= 0f)
                {
                    Close();
                    DarkFogBridge.KillPlayer();
                }
            }
            // The host compares a compact fingerprint each tick and broadcasts the full state only
            // when the fingerprint changes. A failed send is logged, and _lastStateFp already
            // holds the new value.
            if (_net == NetRole.Host && _game != null)
            {
                string fp = StateFingerprint(_game);
                if (fp != _lastStateFp)
                {
                    _lastStateFp = fp;
                    try { SendNetState(_game); } catch (Exception ex) { DouDizhuPlugin.Log.LogWarning("[联机] 状态广播失败：" + ex.Message); }
                }
            }
        }

        // ---------------------------------------------------------------
        // 联机：状态编码 / 广播 / 接收
        // ---------------------------------------------------------------
        private static string JoinCsv(IEnumerable<int> ids)
        {
            // Joins ids with commas and no spaces; an empty sequence gives an empty string.
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (int id in ids)
            {
                if (!first) sb.Append(',');
                sb.Append(id);
                first = false;
            }
            return sb.ToString();
        }

        private static List<int> ParseCsv(string csv)
        {
            // Skips pieces that don't parse, so "3,x,7" gives [3, 7]; null or empty input gives an
            // empty list.
            List<int> res = new List<int>();
            if (string.IsNullOrEmpty(csv)) return res;
            string[] parts = csv.Split(',');
            foreach (string part in parts)
            {
                int v;
                if (int.TryParse(part, out v)) res.Add(v);
            }
            return res;
        }

        private static string Inv(int v)
        {
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private string StateFingerprint(DDZGame g)
        {
            // Phase, turn, multiplier, passes, landlord, last play seat and type, the three hand
            // counts, round flags, bottom-card visibility, win flag and settle text are joined
            // with "|". Card identities are not included, so a change shows only through these
            // fields.
            return string.Join("|", new string[]
            {
                ((int)g.Phase).ToString(),
                g.CurrentSeat.ToString(),
                g.Multiplier.ToString(),
                g.PassCount.ToString(),
                g.LandlordSeat.ToString(),
                g.LastPlaySeat.ToString(),
                g.LastPlay != null ? ((int)g.LastPlay.Type).ToString() : "-",
                SeatHandCount(g, 0).ToString(),
                SeatHandCount(g, 1).ToString(),
                SeatHandCount(g, 2).ToString(),
                _round.ToString(),
                _awaitNextRound?"1":"0",
                _sweeping?"1":"0",
                g.BottomRevealed?"1":"0",
                g.HumanWon?"1":"0",
                g.SettleText ?? ""
            });
        }
        /// <summary>
        /// Reads the real hand size; only the host calls this, on the game it runs.
        /// </summary>
        private int SeatHandCount(DDZGame g, int i) { return g.Seats[i].Hand.Count; }

        /// <summary>
        /// Packs the host's game for the guest. Only seat 1's hand is sent in full; the other seats
        /// are sent as counts. At most the last five log lines are joined into one string.
        /// </summary>
        private void SendNetState(DDZGame g)
        {
            string playCsv = g.LastPlay != null ? JoinCsv(g.LastPlay.Cards) : "";
            string handCsv = JoinCsv(g.Seats[1].Hand);
            string bottomCsv = g.BottomCards != null ? JoinCsv(g.BottomCards) : "";
            List<string> log = g.Log;
            int start = (log == null) ? 0 : Mathf.Max(0, log.Count - 5);
            StringBuilder sb = new StringBuilder();
            for (int i = start; log != null && i < log.Count; i++)
            {
                if (sb.Length > 0) sb.Append('\x01');
                // Pipes become "/" and \x01 becomes a space, so a log line can't contain the
                // separators used by the pipe-split state or by the \x01 line split in ApplyState.
                sb.Append(log[i].Replace("|", "/").Replace('\x01', ' '));
            }
            // The argument order has to match the field order ApplyState reads. By that order, the
            // literal 1 is the guest's view seat (t[21]).
            DDZNetBridge.SendState(
                _round, _awaitNextRound, _sweeping,
                (int)g.Phase, g.CurrentSeat, g.Multiplier, g.PassCount, g.LandlordSeat, g.LastPlaySeat,
                g.LastPlay != null ? (int)g.LastPlay.Type : 0,
                g.LastPlay != null ? g.LastPlay.MainRank : 0,
                g.LastPlay != null ? g.LastPlay.Length : 0,
                playCsv,
                g.Seats[0].Hand.Count, g.Seats[1].Hand.Count, g.Seats[2].Hand.Count,
                handCsv,
                g.BottomRevealed, bottomCsv,
                g.HumanWon, g.SettleText, 1,
                _net == NetRole.Host ? DDZNetBridge.LocalName : _partnerName,
                _net == NetRole.Host ? _partnerName : DDZNetBridge.LocalName,
                sb.ToString());
        }

        /// <summary>
        /// Dispatches one packet by type and checks the local role and window state for each type.
        /// Any exception is logged instead of escaping to DDZNetBridge.
        /// </summary>
        private void HandleNetPacket(DDZNetPacket p)
        {
            try
            {
                if (p == null) return;
                // Packets echoed from this machine are ignored.
                if (p.FromId == DDZNetBridge.LocalId) return;
                switch (p.Type)
                {
                    case DDZNetType.Hello:
                        // Hello marks the sender as having this mod, which is how a host later
                        // finds players to invite.
                        DDZNetBridge.MarkModded(p.FromId);
                        break;
                    case DDZNetType.Start:
                        // A Start packet opens a guest game only when it is addressed to this
                        // machine and no window is open. S1 carries the host's name, defaulting to
                        // "主机" when it is null.
                        if (p.TargetId == DDZNetBridge.LocalId && !_open)
                            BeginNetGame(NetRole.Guest, p.FromId, p.S1 ?? "主机");
                        break;
                    case DDZNetType.State:
                        // State is applied only by an open guest; a host or closed window ignores
                        // it.
                        if (_net == NetRole.Guest && _open) ApplyState(p);
                        break;
                    case DDZNetType.Move:
                        // The host applies a guest move to seat 1 only when it comes from the
                        // invited partner. "PASS" passes. A card list that the game rejects also
                        // becomes a pass. An empty or unparsable list does nothing.
                        if (_net == NetRole.Host && _open && p.FromId == _partnerId && _game != null)
                        {
                            if (p.S1 == "PASS") _game.SubmitPass(1);
                            else
                            {
                                List<int> cardIds = ParseCsv(p.S1);
                                if (cardIds.Count > 0)
                                {
                                    if (!_game.SubmitPlay(1, cardIds.ToArray())) _game.SubmitPass(1);
                                }
                            }
                        }
                        break;
                    case DDZNetType.Defeat:
                        // The Defeat packet and the settled-loss check in Tick both use
                        // _guestDeathStarted, so whichever comes first starts the single
                        // countdown.
                        if (_net == NetRole.Guest && _open && !_guestDeathStarted)
                        {
                            _guestDeathStarted = true;
                            _settleHandled = true;
                            _guestDeathCountdown = Mathf.Max(1f, _plugin.CfgDeathCountdown.Value);
                        }
                        break;
                    case DDZNetType.WipeNotify:
                        if (_net == NetRole.Guest && _open) ShowToast("主机执行胜利奖励：" + p.S1);
                        break;
                    case DDZNetType.Advance:
                        // An Advance request is honored only while the host is waiting for the
                        // next round, so repeated or late requests can't skip a round.
                        if (_net == NetRole.Host && _open && p.FromId == _partnerId && _awaitNextRound)
                            StartRound(_round + 1);
                        break;
                    case DDZNetType.Toast:
                        // Target id 0 addresses every receiver; otherwise only the addressed
                        // machine shows the toast.
                        if (p.TargetId == 0 || p.TargetId == DDZNetBridge.LocalId) ShowToast(p.S1);
                        break;
                    case DDZNetType.FlipNotify:
                        if (_net == NetRole.Guest && _open) ShowToast("主机掀桌：" + p.S1);
                        break;
                }
            }
            catch (Exception ex)
            {
                DouDizhuPlugin.Log.LogError(string.Format("[联机] 包处理异常：{0}", ex));
            }
        }

        /// <summary>
        /// Overwrites the guest's local DDZGame with the host's fields by position. A parse error
        /// is caught and logged, and fields read before the failing one keep their new values.
        /// </summary>
        private void ApplyState(DDZNetPacket p)
        {
            if (_game == null || string.IsNullOrEmpty(p.S1)) return;
            string[] t = p.S1.Split('|');
            // Fields are positional and must match the order SendNetState passes to SendState.
            // Fewer than 24 fields drops the whole packet, so no half-applied state.
            if (t.Length < 24) return;
            try
            {
                _round = int.Parse(t[0]);
                _awaitNextRound = (t[1] == "1");
                _sweeping = (t[2] == "1");
                _game.Phase = (Phase)int.Parse(t[3]);
                _game.CurrentSeat = int.Parse(t[4]);
                _game.Multiplier = int.Parse(t[5]);
                _game.PassCount = int.Parse(t[6]);
                _game.LandlordSeat = int.Parse(t[7]);
                int lastPlaySeat = int.Parse(t[8]);
                int playType = int.Parse(t[9]);
                int playMainRank = int.Parse(t[10]);
                int playLength = int.Parse(t[11]);
                string playCsv = t[12];
                _netHandCounts[0] = int.Parse(t[13]);
                _netHandCounts[1] = int.Parse(t[14]);
                _netHandCounts[2] = int.Parse(t[15]);
                List<int> myHand = ParseCsv(t[16]);
                _game.BottomRevealed = (t[17] == "1");
                List<int> bottom = ParseCsv(t[18]);
                _game.HumanWon = (t[19] == "1");
                _game.SettleText = t[20];
                // The guest's view seat comes from the host's state on every packet.
                _viewSeat = int.Parse(t[21]);
                // Bottom cards are replaced only when exactly three ids arrive, because
                // DrawBottomCards indexes 0..2.
                if (bottom.Count == 3) _game.BottomCards = bottom.ToArray();
                for (int i = 0; i < 3; i++)
                {
                    // Other seats' hands are emptied, so the guest never holds their cards;
                    // HandCountFor draws their sizes from _netHandCounts instead.
                    if (i != _viewSeat) _game.Seats[i].Hand.Clear();
                }
                myHand.Sort(CompareCardDesc);
                _game.Seats[_viewSeat].Hand = myHand;
                // Selected ids no longer in the hand, such as cards just played, are dropped from
                // the selection.
                _selected.RemoveWhere(id => !_game.Seats[_viewSeat].Hand.Contains(id));
                if (lastPlaySeat >= 0 && !string.IsNullOrEmpty(playCsv))
                {
                    // Combo.Parse rebuilds the card list, and then type, main rank and length are
                    // taken from the host. If Parse returns null, the previous last play is kept
                    // unchanged.
                    Combo combo = Combo.Parse(ParseCsv(playCsv));
                    if (combo != null)
                    {
                        combo.Type = (ComboType)playType;
                        combo.MainRank = playMainRank;
                        combo.Length = playLength;
                        _game.LastPlay = combo;
                        _game.LastPlaySeat = lastPlaySeat;
                    }
                }
                else
                {
                    _game.LastPlay = null;
                    _game.LastPlaySeat = -1;
                }
                // An empty log field leaves the current log as it is.
                if (!string.IsNullOrEmpty(p.S2))
                {
                    string[] lines = p.S2.Split('\x01');
                    _game.Log = new List<string>(lines);
                }
            }
            catch (Exception ex)
            {
                DouDizhuPlugin.Log.LogWarning("[联机] 状态应用异常：" + ex.Message);
            }
        }

        /// <summary>圆角矩形纹理（可带描边）。</summary>
        private static Texture2D GenRounded(int w, int h, float radius, Color fill, Color borderCol, float border)
        {
            // Builds a rounded rectangle from a signed distance d to its outline: d is negative
            // inside and positive outside. Pixels with d < -border get the fill color, the rest
            // get the border color, and pixels within about one pixel of the edge fade out.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] pix = new Color[w * h];
            float halfW = w * 0.5f, halfH = h * 0.5f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float cx = Mathf.Abs(px - halfW) - (halfW - radius);
                    float cy = Mathf.Abs(py - halfH) - (halfH - radius);
                    float ax = Mathf.Max(cx, 0f), ay = Mathf.Max(cy, 0f);
                    // Example for 32x32 with radius 8: the center pixel has d = -15.5 (fill), and
                    // the corner pixel (0,0) has d ≈ 2.61 (clear). The edge pixel (0,16) has d =
                    // -0.5, so its alpha becomes 1 * 0.5.
                    float d = Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(cx, cy), 0f) - radius;
                    float alpha = Mathf.Clamp01(0.5f - d);
                    int idx = y * w + x;
                    if (alpha <= 0f) { pix[idx] = Color.clear; continue; }
                    pix[idx] = (d < -border) ? fill : borderCol;
                    // For d between -1 and 0 the alpha is scaled by -d. Pixels with 0 <= d < 0.5
                    // end up with alpha 0 while keeping their color.
                    if (d > -1f) pix[idx].a *= Mathf.Clamp01(d * -1f);
                }
            }
            t.SetPixels(pix);
            t.filterMode = FilterMode.Bilinear;
            t.Apply();
            return t;
        }

        /// <summary>圆形渐变纹理（用于头像 / 桌面渐变）。</summary>
        private static Texture2D GenCircle(int d, Color center, Color edge)
        {
            // Builds a disc whose color blends from center to edge by dist / radius, with an edge
            // about one pixel wide. Example for d = 64: the pixel at (0,32) is 31.5 from the
            // center, so its alpha is 1 and its color is about 98% edge.
            Texture2D t = new Texture2D(d, d, TextureFormat.RGBA32, false);
            Color[] pix = new Color[d * d];
            float c = d * 0.5f;
            for (int y = 0; y < d; y++)
            {
                for (int x = 0; x < d; x++)
                {
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls from 1 to 0 as the distance goes from radius - 0.5 to radius +
                    // 0.5.
                    float alpha = Mathf.Clamp01(c - dist + 0.5f);
                    int idx = y * d + x;
                    pix[idx] = Color.Lerp(center, edge, Mathf.Clamp01(dist / c));
                    pix[idx].a *= alpha;
                }
            }
            t.SetPixels(pix);
            t.filterMode = FilterMode.Bilinear;
            t.Apply();
            return t;
        }

        /// <summary>牌背纹理（白边 + 蓝色斜纹）。</summary>
        private static Texture2D GenCardBack(int w, int h)
        {
            // Uses the same rounded outline as GenRounded with a fixed 4-pixel radius. The band
            // outside the radius inset is near-white, and the inside has diagonal stripes made
            // from (x + y) % 8.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] pix = new Color[w * h];
            Color blue = new Color(0.16f, 0.36f, 0.70f);
            Color light = new Color(0.24f, 0.48f, 0.82f);
            float radius = 4f;
            float halfW = w * 0.5f, halfH = h * 0.5f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float cx = Mathf.Abs(px - halfW) - (halfW - radius);
                    float cy = Mathf.Abs(py - halfH) - (halfH - radius);
                    float ax = Mathf.Max(cx, 0f), ay = Mathf.Max(cy, 0f);
                    float d = Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(cx, cy), 0f) - radius;
                    float alpha = Mathf.Clamp01(0.5f - d);
                    int idx = y * w + x;
                    if (alpha <= 0f) { pix[idx] = Color.clear; continue; }
                    Color c = blue;
                    if (px > radius && px < w - radius && py > radius && py < h - radius)
                    {
                        c = light;
                        // Stripe phases 0 and 1 are dark blue, and the rest are light blue. Deeper
                        // than 6 pixels in, phases 4 and 5 take a third, lighter shade; for
                        // example, pixel (10,10) has phase 4 and gets that shade.
                        int stripe = (x + y) % 8;
                        if (stripe < 2) c = blue;
                        if (px > 6f && px < w - 6f && py > 6f && py < h - 6f && stripe >= 4 && stripe < 6)
                            c = new Color(0.32f, 0.56f, 0.88f);
                    }
                    else c = new Color(0.92f, 0.95f, 0.99f);
                    pix[idx] = c;
                    pix[idx].a = alpha;
                }
            }
            t.SetPixels(pix);
            t.filterMode = FilterMode.Bilinear;
            t.Apply();
            return t;
        }

        private void EnsureResources()
        {
            // The flag is set first, so a failure partway through is not retried every frame.
            if (_ready) return;
            _ready = true;
            _texFelt = GenCircle(128, new Color(0.19f, 0.50f, 0.31f), new Color(0.06f, 0.22f, 0.14f));
            _texRounded = GenRounded(32, 32, 8f, Color.white, Color.white, 0f);
            _texPill = GenRounded(48, 24, 12f, Color.white, Color.white, 0f);
            _texCircle = GenCircle(64, Color.white, new Color(0.72f, 0.72f, 0.72f));
            _texCardFace = GenRounded(40, 56, 5f, new Color(0.99f, 0.99f, 0.985f), new Color(0.62f, 0.62f, 0.64f), 1.4f);
            _texCardBack = GenCardBack(44, 60);
            _texWhite = Texture2D.whiteTexture;
            _txt = new GUIStyle();
            _txt.font = _font;
            // Built from GUI.skin.button, which is valid only inside the GUI pass, so this method
            // must run from Draw.
            _btnPill = new GUIStyle(GUI.skin.button);
            _btnPill.normal.background = _texPill;
            _btnPill.hover.background = _texPill;
            _btnPill.active.background = _texPill;
            _btnPill.focused.background = _texPill;
            _btnPill.onNormal.background = _texPill;
            _btnPill.onHover.background = _texPill;
            _btnPill.onActive.background = _texPill;
            _btnPill.onFocused.background = _texPill;
            // A 12-pixel border on every side lets the 48x24 pill texture stretch to any button
            // size without distorting its round ends.
            _btnPill.border = new RectOffset(12, 12, 12, 12);
            _btnPill.font = _font;
            _btnPill.fontSize = 17;
            _btnPill.alignment = TextAnchor.MiddleCenter;
            _btnPill.normal.textColor = Color.white;
            _btnPill.hover.textColor = new Color(1f, 0.96f, 0.8f);
            _btnPill.active.textColor = new Color(0.9f, 0.9f, 0.9f);
            _btnPill.focused.textColor = Color.white;
            // A style with no backgrounds makes buttons invisible; DrawHumanHand uses it for click
            // areas over cards.
            _btnClear = new GUIStyle();
            _btnClear.normal.background = null;
            _btnClear.hover.background = null;
            _btnClear.active.background = null;
            _btnClear.focused.background = null;
            _btnClear.onNormal.background = null;
            _btnClear.onHover.background = null;
            _btnClear.onActive.background = null;
        }

        private void Text(Rect r, string s, int size, Color color, TextAnchor anchor)
        {
            // Text and TextBold share the single _txt style and reset its size, color and anchor
            // on every call, so one call's settings never leak into the next.
            _txt.fontSize = size;
            _txt.normal.textColor = color;
            _txt.alignment = anchor;
            _txt.fontStyle = FontStyle.Normal;
            GUI.Label(r, s, _txt);
        }

        private void TextBold(Rect r, string s, int size, Color color, TextAnchor anchor)
        {
            _txt.fontSize = size;
            _txt.normal.textColor = color;
            _txt.alignment = anchor;
            _txt.fontStyle = FontStyle.Bold;
            GUI.Label(r, s, _txt);
            // Bold is switched off again so later calls that only set size and color still draw
            // normal text.
            _txt.fontStyle = FontStyle.Normal;
        }

        private void Tinted(Rect r, Texture2D tex, Color tint)
        {
            // Multiplies the tint into the current GUI.color instead of replacing it, so an outer
            // tint or alpha still applies, and then restores the old value.
            Color old = GUI.color;
            GUI.color = old * tint;
            GUI.DrawTexture(r, tex);
            GUI.color = old;
        }

        /// <summary>胶囊按钮：禁用时显示灰色，只在启用状态下返回点击。</summary>
        private bool PillButton(Rect r, string label, Color col, bool enabled, int fontSize)
        {
            // Temporarily sets background color and GUI.enabled and restores both afterwards. A
            // disabled button gets gray.
            Color oldBg = GUI.backgroundColor;
            bool oldEnabled = GUI.enabled;
            GUI.backgroundColor = enabled ? col : BtnGray;
            GUI.enabled = enabled;
            _btnPill.fontSize = fontSize;
            bool hit = GUI.Button(r, label, _btnPill);
            GUI.enabled = oldEnabled;
            GUI.backgroundColor = oldBg;
            // The enabled check is repeated so a click can never count on a disabled button.
            return hit && enabled;
        }

        public void Draw()
        {
            // GUI state is reset before and after drawing, so tints, matrix or disabled state from
            // other IMGUI code can't affect this window, and this window's settings can't leak
            // out.
            EnsureResources();
            ResetGuiState();
            try
            {
                if (_open && _game != null)
                    _win = GUI.Window(WindowId, _win, DrawWindow, "", GUIStyle.none);
                if (!string.IsNullOrEmpty(_toast))
                {
                    if (Time.realtimeSinceStartup < _toastUntil)
                    {
                        Rect tr = new Rect((Screen.width - 560f) * 0.5f, Screen.height - 100f, 560f, 34f);
                        Tinted(tr, _texRounded, new Color(0f, 0f, 0f, 0.72f));
                        Text(tr, _toast, 15, new Color(1f, 0.95f, 0.85f), TextAnchor.MiddleCenter);
                        // The return only skips clearing the toast; the finally block still resets
                        // GUI state.
                        return;
                    }
                    // An expired toast is cleared, so later frames skip this block.
                    _toast = "";
                }
            }
            finally
            {
                ResetGuiState();
            }
        }

        private static void ResetGuiState()
        {
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;
        }

        private void DrawWindow(int id)
        {
            // Draws back to front: felt and border, top bar, bottom cards, multiplier, the other
            // two seats, table or bid bubbles, log, action buttons, hand, avatar, and the modal
            // dialogs last so they cover everything.
            DDZGame g = _game;
            float W = _win.width, H = _win.height;

            // 桌布 + 木质边框
            GUI.DrawTexture(new Rect(0, 0, W, H), _texFelt);
            Tinted(new Rect(0, 0, W, 10f), _texWhite, new Color(0.38f, 0.24f, 0.12f));
            Tinted(new Rect(0, H - 10f, W, 10f), _texWhite, new Color(0.30f, 0.19f, 0.10f));
            Tinted(new Rect(0, 0, 10f, H), _texWhite, new Color(0.34f, 0.22f, 0.11f));
            Tinted(new Rect(W - 10f, 0, 10f, H), _texWhite, new Color(0.34f, 0.22f, 0.11f));

            DrawTopBar(g, W);
            DrawBottomCards(g, W);
            DrawMultiplierBadge(g, W);

            int me = _viewSeat;                  // 本地真人座位（主机0/队员1）
            int nextSeat = (me + 1) % 3;         // 下家
            int prevSeat = (me + 2) % 3;         // 上家
            // The next seat is drawn on the left and the previous seat on the right. Example for
            // the guest (_viewSeat 1): seat 2 is on the left and seat 0 is on the right.
            DrawAiSeat(g, nextSeat, new Vector2(92f, 176f));
            DrawAiSeat(g, prevSeat, new Vector2(W - 92f, 176f));

            if (g.Phase != Phase.Bidding)
            {
                DrawTableZone(g, nextSeat, new Rect(196f, 236f, 330f, 158f));
                DrawTableZone(g, prevSeat, new Rect(W - 196f - 330f, 236f, 330f, 158f));
                DrawTableZone(g, me, new Rect((W - 330f) * 0.5f, 388f, 330f, 100f));
            }
            else
            {
                // Cached table plays are cleared during bidding, so the first play of the round
                // starts on an empty table.
                for (int i = 0; i < 3; i++) _tableCombo[i] = null;
                DrawBiddingBubbles(g);
            }

            DrawLogStrip(g, new Rect(W - 262f, 404f, 238f, 128f));
            DrawActionRow(g, W);
            DrawHumanHand(g, W, H);
            DrawHumanAvatar(g);

            if (g.Phase == Phase.Settled) DrawSettled(g, W, H);
            if (_flipConfirm) DrawFlipConfirm(g, W, H);

            // DragWindow is called last so the buttons drawn earlier handle clicks first. The drag
            // strip stops 60 pixels short of the right edge, leaving the close button outside it.
            GUI.DragWindow(new Rect(0, 0, W - 60f, 40));
        }

        private void DrawTopBar(DDZGame g, float W)
        {
            // Draws the title by role, the stake line, and the phase, turn, multiplier and guard
            // status. The flip button appears only for host or single player before settlement,
            // and is disabled while the dialog is open.
            Rect bar = new Rect(0, 0, W, 52f);
            Tinted(bar, _texWhite, new Color(0f, 0f, 0f, 0.35f));
            TextBold(new Rect(18f, 4f, 420f, 26), _net == NetRole.None ? "欢乐斗地主 · 讨伐黑雾" : (_net == NetRole.Host ? "欢乐斗地主 · 讨伐黑雾（联机·主机）" : "欢乐斗地主 · 讨伐黑雾（联机·队员）"), 19, Gold, TextAnchor.UpperLeft);
            Text(new Rect(18f, 28f, 640f, 20), StakeText(g), 12, new Color(0.92f, 0.95f, 0.92f, 0.95f), TextAnchor.UpperLeft);
            string phase = g.Phase == Phase.Bidding ? "叫分" : g.Phase == Phase.Playing ? "出牌" : "结算";
            string turn = g.Phase == Phase.Settled ? "-" : SeatName(g, g.CurrentSeat);
            string guardTxt = "";
            ThreatGuard guard = _plugin.Guard;
            // The guard's remaining seconds are shown only while it reports itself active.
            if (guard != null && guard.Active) guardTxt = string.Format(" · 威胁度守卫 {0:0}s", guard.Remaining);
            Text(new Rect(W - 500f, 6f, 420f, 20), string.Format("第{0}局/3 · 阶段:{1} · 轮到:{2} · 倍数 x{3}{4}", _round, phase, turn, g.Multiplier, guardTxt), 13, new Color(0.95f, 0.95f, 0.9f), TextAnchor.UpperRight);
            Text(new Rect(W - 500f, 28f, 420f, 18), "左Alt+P 开关窗口", 11, new Color(0.85f, 0.88f, 0.85f, 0.7f), TextAnchor.UpperRight);
            if (g.Phase != Phase.Settled && _net != NetRole.Guest && PillButton(new Rect(W * 0.5f - 62f, 9f, 124, 32), "掀 桌", BtnOrange, !_flipConfirm, 15)) _flipConfirm = true;
            // The close button is always enabled, even during a death countdown, which keeps
            // running after Close.
            if (PillButton(new Rect(W - 56f, 8f, 44f, 28f), "✕", BtnRed, true, 15)) Close();
        }

        private string StakeText(DDZGame g)
        {
            // Picks the stake line by state: the round's reward after a win, the final-victory
            // text after round 3, the loss text, or the cached stake of the current round while
            // playing.
            string planetName = "?";
            try { PlanetData p = GameMain.localPlanet; if (p != null) planetName = p.displayName; } catch (Exception) { }
            string stake;
            if (g.Phase == Phase.Settled && g.HumanWon)
            {
                // _awaitNextRound tells a round 1 or 2 win apart from the round 3 win, after which
                // no next round follows.
                if (_awaitNextRound) stake = string.Format("第{0}局胜利：", _round) + _wipeResult; else stake = "三局全胜！建筑 / 小兵 / 中继站已全部清除（太空威胁度 +0）";
            }
            else if (g.Phase == Phase.Settled)
            {
                stake = "败局：机甲将被摧毁（玩家建筑保留）";
            }
            else
            {
                stake = RoundStakeText(_round);
            }
            // Redeals are appended only when DDZGame reports at least one.
            if (g.RedealCount > 0) stake += string.Format(" · 第{0}次重发", g.RedealCount);
            return string.Format("星球:{0} · {1}", planetName, stake);
        }

        private string SeatName(DDZGame g, int seat)
        {
            // Out-of-range seats such as -1 show "?" instead of throwing.
            if (seat < 0 || seat >= g.Seats.Length) return "?";
            string s = g.Seats[seat].Name;
            if (g.LandlordSeat == seat) s += "★地主";
            return s;
        }

        private void DrawBottomCards(DDZGame g, float W)
        {
            // Three bottom cards are centered: 3 * 52 + 2 * 8 = 172 pixels wide, face down until
            // the game reveals them.
            float cw = 52f, ch = 74f, gap = 8f;
            float total = 3 * cw + 2 * gap;
            float x0 = (W - total) * 0.5f;
            Text(new Rect(x0, 58f, total, 16), "底牌", 12, new Color(0.95f, 0.95f, 0.9f, 0.85f), TextAnchor.MiddleCenter);
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(x0 + i * (cw + gap), 76f, cw, ch);
                if (g.BottomRevealed && g.BottomCards != null) DrawCardFace(r, g.BottomCards[i]);
                else GUI.DrawTexture(r, _texCardBack);
            }
        }

        private void DrawMultiplierBadge(DDZGame g, float W)
        {
            // Two stacked discs, an outer ring and an inner fill, with the multiplier text on top.
            float s = 74f;
            Rect r = new Rect((W - s) * 0.5f, 168f, s, s);
            Tinted(r, _texCircle, new Color(0.16f, 0.42f, 0.72f));
            Tinted(new Rect(r.x + 3f, r.y + 3f, s - 6f, s - 6f), _texCircle, new Color(0.13f, 0.35f, 0.62f));
            TextBold(new Rect(r.x, r.y + 10f, s, 30), "x" + g.Multiplier, 22, Color.white, TextAnchor.MiddleCenter);
            Text(new Rect(r.x, r.y + 44f, s, 18), "倍数", 12, new Color(0.9f, 0.95f, 1f, 0.9f), TextAnchor.MiddleCenter);
        }

        private int HandCountFor(int seat, PlayerState ps)
        {
            // 队员端只知道其他座位的张数
            if (_net == NetRole.Guest && seat != _viewSeat) return _netHandCounts[seat];
            return ps.Hand.Count;
        }

        private void DrawAiSeat(DDZGame g, int seat, Vector2 center)
        {
            // Draws a seat that isn't the viewer's: a colored disc with the last character of the
            // name, a glow and "thinking" label on its turn, a landlord or farmer tag once a
            // landlord exists, and a fanned row of card backs with the count.
            PlayerState ps = g.Seats[seat];
            float s = 72f;
            Rect r = new Rect(center.x - s * 0.5f, center.y - s * 0.5f, s, s);
            bool turn = (g.CurrentSeat == seat && g.Phase != Phase.Settled);
            // 座位配色
            Tinted(r, _texCircle, SeatColors[seat]);
            if (turn) Tinted(new Rect(r.x - 4f, r.y - 4f, s + 8f, s + 8f), _texCircle, new Color(1f, 0.9f, 0.4f, 0.35f));
            TextBold(r, ps.Name.Substring(ps.Name.Length - 1, 1), 30, Color.white, TextAnchor.MiddleCenter);
            Rect nameR = new Rect(center.x - 70f, center.y + s * 0.5f + 4f, 140, 20);
            TextBold(nameR, ps.Name + (turn ? "（思考中…）" : ""), 13, turn ? Gold : Color.white, TextAnchor.MiddleCenter);
            // 地主标记
            if (g.LandlordSeat >= 0)
            {
                bool isLord = (g.LandlordSeat == seat);
                Rect lordR = new Rect(r.x + s - 20f, r.y - 8f, 26, 26);
                Tinted(lordR, _texCircle, isLord ? new Color(0.88f, 0.22f, 0.18f) : new Color(0.22f, 0.52f, 0.88f));
                TextBold(lordR, isLord ? "地" : "农", 14, Color.white, TextAnchor.MiddleCenter);
            }
            int cnt = HandCountFor(seat, ps);
            if (cnt > 0)
            {
                float cardW = 30f, cardH = 42f;
                // The overlap shrinks so the fan is at most about 200 pixels wide. Example: 17
                // cards give 170 / 16 = 10.6 pixels each, 200 pixels in all; 5 cards are capped at
                // 11 pixels, 74 pixels in all.
                float ov = cnt > 1 ? Mathf.Min(11f, 170f / (cnt - 1)) : 0f;
                float total = cardW + ov * (cnt - 1);
                float x0 = center.x - total * 0.5f;
                // The fan is clamped to 16 pixels from either window edge, so the seats near the
                // left and right edges don't spill out.
                x0 = Mathf.Clamp(x0, 16f, _win.width - 16f - total);
                float backY = center.y + s * 0.5f + 28f;
                Rect backR = new Rect(center.x - 70f, backY + cardH + 4f, 140, 18);
                for (int i = 0; i < cnt; i++)
                    GUI.DrawTexture(new Rect(x0 + i * ov, backY, cardW, cardH), _texCardBack);
                Text(backR, "剩 " + cnt + " 张", 12, new Color(0.95f, 0.95f, 0.9f, 0.9f), TextAnchor.MiddleCenter);
            }
        }

        private void DrawHumanAvatar(DDZGame g)
        {
            // Same avatar drawing as DrawAiSeat, for the viewer's own seat in the bottom-left
            // corner, without the card fan because the hand is drawn face up.
            int me = _viewSeat;
            PlayerState ps = g.Seats[me];
            float s = 64f;
            Rect r = new Rect(20f, _win.height - s - 26f, s, s);
            bool turn = (g.CurrentSeat == me && g.Phase != Phase.Settled);
            Tinted(r, _texCircle, SeatColors[me]);
            if (turn) Tinted(new Rect(r.x - 4f, r.y - 4f, s + 8f, s + 8f), _texCircle, new Color(1f, 0.9f, 0.4f, 0.35f));
            TextBold(r, ps.Name.Substring(ps.Name.Length - 1, 1), 26, Color.white, TextAnchor.MiddleCenter);
            Rect nameR = new Rect(r.x + s + 6f, r.y + 10f, 160, 20);
            TextBold(nameR, ps.Name + "（你）" + (turn ? " ← 轮到你" : ""), 13, turn ? Gold : Color.white, TextAnchor.UpperLeft);
            if (g.LandlordSeat >= 0)
            {
                bool isLord = (g.LandlordSeat == me);
                Rect lordR = new Rect(r.x + s - 18f, r.y - 8f, 26, 26);
                Tinted(lordR, _texCircle, isLord ? new Color(0.88f, 0.22f, 0.18f) : new Color(0.22f, 0.52f, 0.88f));
                TextBold(lordR, isLord ? "地" : "农", 14, Color.white, TextAnchor.MiddleCenter);
            }
        }

        private void DrawBiddingBubbles(DDZGame g)
        {
            // Anchors are indexed by absolute seat: seat 0 bottom-left, seat 1 left and seat 2
            // right. This matches the seat layout of DrawWindow when _viewSeat is 0.
            Vector2[] anchors = { new Vector2(52f, _win.height - 58f), new Vector2(92f, 176f), new Vector2(_win.width - 92f, 176f) };
            for (int i = 0; i < 3; i++)
            {
                int b = g.Bids[i];
                // A negative bid means the seat hasn't bid yet; 0 is shown as a pass.
                if (b < 0) continue;
                Vector2 a = anchors[i];
                Rect r = new Rect(a.x - 34, a.y - 66, 68f, 30f);
                Tinted(r, _texRounded, new Color(1f, 0.98f, 0.92f, 0.95f));
                TextBold(r, b == 0 ? "不叫" : b + " 分", 14, b == 0 ? new Color(0.4f, 0.4f, 0.45f) : new Color(0.75f, 0.25f, 0.15f), TextAnchor.MiddleCenter);
            }
            if (!g.HumanCanAct)
            {
                Rect waitR = new Rect((_win.width - 300f) * 0.5f, 300f, 300f, 26);
                Text(waitR, "等待其他玩家叫分…", 15, new Color(1f, 0.97f, 0.9f, 0.9f), TextAnchor.MiddleCenter);
            }
        }

        private void DrawTableZone(DDZGame g, int seat, Rect zone)
        {
            // When this seat made the last play and the cached combo is a different object, the
            // cache is replaced. Otherwise the seat's older play stays on the table until it plays
            // again.
            Combo combo = _tableCombo[seat];
            if (g.LastPlay != null && g.LastPlaySeat == seat && g.LastPlay != combo)
            {
                _tableCombo[seat] = g.LastPlay;
                combo = _tableCombo[seat];
            }
            if (g.Phase == Phase.Bidding) combo = null;
            if (combo == null) return;
            int[] ids = combo.Cards;
            float cardW = 58f, cardH = 82f;
            // Example for a 330-pixel zone: 6 cards get min(30, 272 / 5) = 30 pixels of spacing
            // and span 208 pixels; 20 cards get 272 / 19 ≈ 14.3 pixels.
            float ov = ids.Length > 1 ? Mathf.Min(30f, (zone.width - cardW) / (ids.Length - 1)) : 0f;
            float total = cardW + ov * (ids.Length - 1);
            float x0 = zone.x + (zone.width - total) * 0.5f;
            float y = zone.y + (zone.height - cardH) * 0.5f;
            for (int i = 0; i < ids.Length; i++)
                DrawCardFace(new Rect(x0 + i * ov, y, cardW, cardH), ids[i]);
            Text(new Rect(zone.x, zone.y - 20f, zone.width, 18), SeatName(g, seat) + "：" + combo.Describe(), 12, new Color(1f, 0.97f, 0.9f, 0.8f), TextAnchor.MiddleCenter);
        }

        private void DrawCardFace(Rect r, int id)
        {
            GUI.DrawTexture(r, _texCardFace);
            int rank = DDZCards.RankOf(id);
            // Ranks 16 and above are drawn as jokers, with 17 as the red "大" one and 16 as the
            // dark "小" one; no suit is drawn for them.
            if (rank >= 16)
            {
                Color jokerCol = rank == 17 ? new Color(0.8f, 0.12f, 0.12f) : new Color(0.12f, 0.12f, 0.16f);
                TextBold(new Rect(r.x + 3f, r.y + 2f, r.width - 6f, r.height * 0.16f), rank == 17 ? "大" : "小", Mathf.Max(10, Mathf.RoundToInt(r.height * 0.15f)), jokerCol, TextAnchor.UpperLeft);
                TextBold(new Rect(r.x, r.y + r.height * 0.22f, r.width, r.height * 0.48f), "王", Mathf.RoundToInt(r.height * 0.4f), jokerCol, TextAnchor.MiddleCenter);
                Text(new Rect(r.x, r.y + r.height * 0.7f, r.width, r.height * 0.2f), "★", Mathf.RoundToInt(r.height * 0.17f), jokerCol, TextAnchor.MiddleCenter);
                return;
            }
            Color col = DDZCards.IsRed(id) ? CardRed : CardBlack;
            string rk = DDZCards.RankName(rank);
            string suit = DDZCards.SuitSymbol(id);
            // The corner font scales with card height, with a minimum of 11: hand cards (124) get
            // 24, table cards (82) get 16, and bottom cards (74) get 14.
            int fs = Mathf.Max(11, Mathf.RoundToInt(r.height * 0.19f));
            float tw = r.width - 6f;
            TextBold(new Rect(r.x + 3f, r.y + 2f, tw, fs + 3), rk, fs, col, TextAnchor.UpperLeft);
            Text(new Rect(r.x + 3f, r.y + 2f + fs, tw, fs), suit, Mathf.RoundToInt(fs * 0.82f), col, TextAnchor.UpperLeft);
            Text(new Rect(r.x + r.width * 0.12f, r.y + r.height * 0.22f, r.width * 0.76f, r.height * 0.56f), suit, Mathf.RoundToInt(r.height * 0.46f), col, TextAnchor.MiddleCenter);
            // 右下角倒置角标
            Vector2 pv = r.center;
            Matrix4x4 oldM = GUI.matrix;
            // Translates the card center to the origin, rotates 180 degrees and moves it back, on
            // top of the current matrix. Drawing the top-left corner rect again then lands upside
            // down in the bottom-right corner.
            GUI.matrix = Matrix4x4.TRS(pv, Quaternion.Euler(0f, 0f, 180f), Vector3.one) * Matrix4x4.TRS(new Vector3(-pv.x, -pv.y, 0f), Quaternion.identity, Vector3.one) * oldM;
            try
            {
                TextBold(new Rect(r.x + 3f, r.y + 2f, tw, fs + 3f), rk, fs, col, TextAnchor.UpperLeft);
                Text(new Rect(r.x + 3f, r.y + 2f + fs, tw, fs), suit, Mathf.RoundToInt(fs * 0.82f), col, TextAnchor.UpperLeft);
            }
            finally { GUI.matrix = oldM; }
        }

        private void DrawActionRow(DDZGame g, float W)
        {
            // No buttons are shown after settlement; the settled card has its own.
            if (g.Phase == Phase.Settled) return;
            float btnH = 42f;
            float rowY = 496f;
            bool can = g.HumanCanAct;
            if (g.Phase == Phase.Bidding)
            {
                float bw = 104f, gap = 14f;
                float x0 = (W - (bw * 4f + gap * 3f)) * 0.5f;
                // Bid buttons always submit for seat 0, which is the human seat in single player
                // and on the host.
                if (PillButton(new Rect(x0, rowY, bw, btnH), "不叫", BtnGray, can, 17)) { if (!g.SubmitBid(0, 0)) ShowToast("无法不叫"); }
                for (int i = 1; i <= 3; i++)
                {
                    // Only bids above the current highest are enabled; with BidScore 1, only the 2
                    // and 3 buttons can be pressed.
                    bool en = can && i > g.BidScore;
                    if (PillButton(new Rect(x0 + i * (bw + gap), rowY, bw, btnH), i + " 分", BtnBlue, en, 17)) { if (!g.SubmitBid(0, i)) ShowToast("叫分无效"); }
                }
            }
            else
            {
                float bw = 118f, gap = 18f;
                float x0 = (W - (bw * 3f + gap * 2f)) * 0.5f;
                if (PillButton(new Rect(x0, rowY, bw, btnH), "💡 提示", BtnOrange, can, 17))
                {
                    // The hint replaces the whole selection; no hint leaves the selection empty
                    // and suggests passing.
                    int[] hint = g.HintCards(_viewSeat);
                    _selected.Clear();
                    if (hint == null || hint.Length == 0) ShowToast("没有能压住的牌，建议不出");
                    else foreach (int id in hint) _selected.Add(id);
                }
                // Passing is allowed only when there is a last play to pass on; leading a trick
                // requires playing cards.
                if (PillButton(new Rect(x0 + bw + gap, rowY, bw, btnH), "不出", BtnGreen, can && g.LastPlay != null, 17))
                {
                    // 队员的出牌/不出交给主机执行
                    if (_net == NetRole.Guest) DDZNetBridge.SendMove(null);
                    else if (!g.SubmitPass(0)) ShowToast("当前不能不出");
                    _selected.Clear();
                }
                string playText = _selected.Count == 0 ? "出 牌" : "出 牌 (" + _selected.Count + ")";
                if (PillButton(new Rect(x0 + (bw + gap) * 2f, rowY, bw, btnH), playText, BtnBlue, can && _selected.Count > 0, 17))
                {
                    int[] cards = new int[_selected.Count];
                    _selected.CopyTo(cards);
                    // The guest only sends the chosen ids and clears its selection. The host
                    // decides whether the play is legal, and a rejected play becomes a pass there.
                    if (_net == NetRole.Guest) { DDZNetBridge.SendMove(JoinCsv(cards)); _selected.Clear(); }
                    else if (g.SubmitPlay(0, cards)) _selected.Clear(); else ShowToast("牌型不合法或压不过上一手");
                }
                string txt = SelectedText(g);
                if (!string.IsNullOrEmpty(txt))
                {
                    Text(new Rect((W - 520f) * 0.5f, rowY - 24, 520, 20), txt, 13, Color.white, TextAnchor.MiddleCenter);
                }
            }
        }

        private string SelectedText(DDZGame g)
        {
            // Previews the selection: it sorts the cards like the hand, parses them into a combo,
            // and checks the combo against the last play. With no last play, any legal combo is
            // playable.
            if (_selected.Count == 0) return "";
            List<int> ids = new List<int>(_selected);
            ids.Sort(CompareCardDesc);
            Combo c = Combo.Parse(ids);
            if (c == null) return "已选 " + _selected.Count + " 张（不是合法牌型）";
            bool ok = (g.LastPlay == null) || c.CanBeat(g.LastPlay);
            return "已选: " + c.Describe() + (ok ? " ✓可出" : " ✗压不上");
        }

        private static int CompareCardDesc(int a, int b)
        {
            // Higher rank first, and equal ranks by ascending id. Example: with ranks 14 and 3,
            // the 14 comes first; two cards of the same rank with ids 5 and 9 keep 5 before 9.
            int ra = DDZCards.RankOf(b) - DDZCards.RankOf(a);
            if (ra != 0) return ra;
            return a - b;
        }

        private void DrawHumanHand(DDZGame g, float W, float H)
        {
            // Sorts a copy of the viewer's hand so the game's list is not reordered, then fans it
            // across the bottom with selected cards raised by 20 pixels.
            List<int> hand = new List<int>(g.Seats[_viewSeat].Hand);
            hand.Sort(CompareCardDesc);
            int n = hand.Count;
            if (n == 0) return;
            float cw = 88f, ch = 124f;
            float maxWidth = W - 260f;
            // Spacing is at most 46 pixels and shrinks to fit W - 260. In the 1140-wide window, 20
            // cards get 792 / 19 ≈ 41.7 pixels and 10 cards get the full 46.
            float ov = n > 1 ? Mathf.Min(46f, (maxWidth - cw) / (n - 1)) : 0f;
            float total = cw + ov * (n - 1);
            float x0 = (W - total) * 0.5f;
            float y = H - ch - 18f;
            for (int i = 0; i < n; i++)
            {
                int id = hand[i];
                bool sel = _selected.Contains(id);
                Rect r = new Rect(x0 + i * ov, y - (sel ? 20f : 0f), cw, ch);
                DrawCardFace(r, id);
                // Only the left half of each card (44 pixels) is clickable, roughly the strip left
                // uncovered by the next card, so one click selects one card.
                Rect clickR = new Rect(r.x, r.y, cw * 0.5f, ch);
                if (GUI.Button(clickR, "", _btnClear))
                {
                    // A click toggles the card, and new selections stop at 20 cards.
                    if (_selected.Contains(id)) _selected.Remove(id); else if (_selected.Count < 20) _selected.Add(id);
                }
            }
        }

        private void DrawFlipConfirm(DDZGame g, float W, float H)
        {
            Color oldColor = GUI.color;
            // Darkens the whole table behind the dialog, then restores GUI.color so the dialog
            // itself is drawn untinted.
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(new Rect(0f, 0f, W, H), _texWhite);
            GUI.color = oldColor;
            float dw = 520f, dh = 256f;
            Rect card = new Rect((W - dw) * 0.5f, (H - dh) * 0.5f - 30f, dw, dh);
            Tinted(card, _texRounded, new Color(0.16f, 0.1f, 0.08f, 0.97f));
            Tinted(new Rect(card.x + 2f, card.y + 2f, dw - 4f, dh - 4f), _texRounded, new Color(0.2f, 0.13f, 0.1f, 0.97f));
            TextBold(new Rect(card.x, card.y + 24f, dw, 46f), "掀  桌  ？", 34, new Color(1f, 0.45f, 0.30f), TextAnchor.MiddleCenter);
            Text(new Rect(card.x + 34f, card.y + 86f, dw - 68f, 70f), "确定掀桌？后果自负！\n当前星球全部地面黑雾基地 + 全部太空黑雾巢穴\n威胁度将立刻拉满 100%，它们会疯狂集结兵力报复。", 15, Color.white, TextAnchor.UpperCenter);
            float bw = 176f;
            if (PillButton(new Rect(card.x + dw * 0.5f - bw - 14f, card.y + dh - 66f, bw, 44f), "掀了！", BtnRed, true, 18))
            {
                _flipConfirm = false;
                string result = "";
                // The enrage call runs on the local planet's factory. An exception is logged and
                // leaves result empty, which counts as something flipped in the check below.
                try { PlanetData p = GameMain.localPlanet; result = DarkFogBridge.EnrageDarkFog(p != null ? p.factory : null, _plugin.Guard); } catch (Exception ex) { DouDizhuPlugin.Log.LogError(string.Format("[掀桌] 执行异常：{0}", ex)); }
                // The result text starting with "0 座" and containing "0 个" is read as nothing to
                // flip, and only then is the nothing-found toast shown.
                bool allZero = !string.IsNullOrEmpty(result) && result.StartsWith("0 座") && result.Contains("0 个");
                if (!allZero)
                {
                    ShowToast("已掀桌！" + result + "威胁度 100%，它们怒了！");
                    if (_game != null && _game.Log != null) _game.Log.Add("你掀桌了！" + result + "威胁度拉满 100%！");
                    // Only the host notifies the guest, who shows it as a toast.
                    if (_net == NetRole.Host) { try { DDZNetBridge.SendFlipNotify("已掀桌！" + result + "，全星区威胁度100%"); } catch (Exception) { } }
                }
                else { ShowToast("附近没有可掀的黑雾"); }
            }
            if (PillButton(new Rect(card.x + dw * 0.5f + 14f, card.y + dh - 66f, bw, 44f), "算了", BtnGray, true, 17)) _flipConfirm = false;
        }

        private void DrawLogStrip(DDZGame g, Rect r)
        {
            // Shows at most the last five log lines, 22 pixels apart, over a dark rounded backing.
            List<string> log = g.Log;
            Tinted(r, _texRounded, new Color(0f, 0f, 0f, 0.42f));
            if (log == null || log.Count == 0) return;
            int start = Mathf.Max(0, log.Count - 5);
            float lh = 22f;
            for (int i = start; i < log.Count; i++)
            {
                Rect lr = new Rect(r.x + 8f, r.y + 6f + (i - start) * lh, r.width - 14f, lh);
                Text(lr, log[i], 12, new Color(0.88f, 0.95f, 0.88f, 0.92f), TextAnchor.UpperLeft);
            }
        }

        private void DrawSettled(DDZGame g, float W, float H)
        {
            // Covers the table and shows one of three cards: a round 1 or 2 win with a next-round
            // button, the final win with all round results, or a loss with the death countdown.
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.62f);
            GUI.DrawTexture(new Rect(0, 0, W, H), _texWhite);
            GUI.color = oldColor;
            float dw = 560f, dh = 320f;
            Rect card = new Rect((W - dw) * 0.5f, (H - dh) * 0.5f - 20f, dw, dh);
            Tinted(card, _texRounded, new Color(0.1f, 0.16f, 0.12f, 0.97f));
            Tinted(new Rect(card.x + 2f, card.y + 2f, dw - 4f, dh - 4f), _texRounded, new Color(0.13f, 0.22f, 0.16f, 0.97f));
            if (g.HumanWon)
            {
                if (_awaitNextRound)
                {
                    TextBold(new Rect(card.x, card.y + 22f, dw, 56f), string.Format("第 {0} 局  胜 利 ！", _round), 38, Gold, TextAnchor.MiddleCenter);
                    string what = (_round == 1) ? "本星球黑雾建筑已全部清除（小兵保留）—— 太空威胁度 +0"
                                : (_round == 2) ? "本星球黑雾小兵已全部清除 —— 太空威胁度 +0"
                                : "本星系中继站已全部清除 —— 太空威胁度 +0";
                    Text(new Rect(card.x, card.y + 88f, dw, 24), what, 16, Color.white, TextAnchor.MiddleCenter);
                    if (!string.IsNullOrEmpty(_wipeResult)) Text(new Rect(card.x, card.y + 116f, dw, 22), "战果: " + _wipeResult, 14, new Color(0.9f, 0.95f, 0.9f), TextAnchor.MiddleCenter);
                    Text(new Rect(card.x, card.y + 142f, dw, 22), g.SettleText, 14, new Color(0.85f, 0.9f, 0.85f), TextAnchor.MiddleCenter);
                    // The next round's stake is fetched through the cache with _round + 1, which
                    // is at most 3 here because _awaitNextRound is set only after rounds 1 and 2.
                    Text(new Rect(card.x, card.y + 168f, dw, 22), "下一局：" + RoundStakeText(_round + 1), 13, new Color(1f, 0.8f, 0.5f), TextAnchor.MiddleCenter);
                    if (_sweeping) Text(new Rect(card.x, card.y + 192f, dw, 20), "巡检清剿残留中…（激活休眠单位并补刀）", 12, new Color(0.75f, 0.9f, 0.75f), TextAnchor.MiddleCenter);
                    Rect nextBtn = new Rect(card.x + (dw - 300f) * 0.5f, card.y + dh - 66f, 300f, 44f);
                    if (PillButton(nextBtn, string.Format("进入第{0}局", _round + 1), BtnGreen, true, 18))
                    {
                        // 队员只请求，由主机推进到下一局
                        if (_net == NetRole.Guest) { try { DDZNetBridge.SendAdvance(); ShowToast("已请求主机进入下一局"); } catch (Exception) { } }
                        else StartRound(_round + 1);
                    }
                }
                else
                {
                    TextBold(new Rect(card.x, card.y + 22f, dw, 56f), "大 获 全 胜 ！", 40, Gold, TextAnchor.MiddleCenter);
                    // At most three lines are shown, one per won round of this game.
                    for (int i = 0; i < _roundResults.Count && i < 3; i++)
                        Text(new Rect(card.x, card.y + 92f + i * 26f, dw, 24), _roundResults[i], 15, Color.white, TextAnchor.MiddleCenter);
                    Text(new Rect(card.x, card.y + 178f, dw, 24), "建筑 / 小兵 / 中继站 已全部清除 —— 太空威胁度 +0", 15, new Color(0.95f, 1f, 0.95f), TextAnchor.MiddleCenter);
                    Rect backBtn = new Rect(card.x + (dw - 300f) * 0.5f, card.y + dh - 66f, 300f, 44f);
                    if (PillButton(backBtn, "领取全部战果，返回星球", BtnGreen, true, 18))
                    {
                        Close();
                    }
                }
            }
            else
            {
                // The guest shows its own countdown, and host or single player show theirs.
                float cd = (_net == NetRole.Guest) ? _guestDeathCountdown : _deathCountdown;
                TextBold(new Rect(card.x, card.y + 22f, dw, 56f), "你 输 了 …", 42, new Color(1f, 0.35f, 0.30f), TextAnchor.MiddleCenter);
                Text(new Rect(card.x, card.y + 88f, dw, 24), "庄家笑纳赌注 —— 你的机甲即将解体（玩家建筑保留）", 16, Color.white, TextAnchor.MiddleCenter);
                Text(new Rect(card.x, card.y + 116f, dw, 22), g.SettleText, 14, new Color(0.85f, 0.9f, 0.85f), TextAnchor.MiddleCenter);
                if (_net != NetRole.None) Text(new Rect(card.x, card.y + 142f, dw, 22), "联机对局：全部参战玩家共同承受失败惩罚", 13, new Color(1f, 0.75f, 0.6f), TextAnchor.MiddleCenter);
                if (cd > 0f) TextBold(new Rect(card.x, card.y + 168f, dw, 30), string.Format("机甲解体倒计时：{0:0} 秒", cd), 20, new Color(1f, 0.6f, 0.3f), TextAnchor.MiddleCenter);
                Rect giveUp = new Rect(card.x + (dw - 240f) * 0.5f, card.y + dh - 66f, 240f, 44f);
                // Both countdowns are cancelled before killing, so Tick can't run the kill a
                // second time.
                if (PillButton(giveUp, "立即受死（任务失败）", BtnRed, true, 17))
                {
                    _deathCountdown = -1f;
                    _guestDeathCountdown = -1f;
                    Close();
                    DarkFogBridge.KillPlayer();
                }
            }
        }
    }
}
