/*
 * Runs the Dou Dizhu mini-game plugin on BepInEx and Unity. Awake binds three config values, each
 * limited to a range, then builds ThreatGuard and DDZUI, hooks the Nebula bridge and applies the
 * Harmony patches; the hook and the patches each sit in their own try, so if one fails the other
 * still runs. Every frame, Update first tells VFInputBlock whether the UI is open, then ticks the
 * guard and the UI, then handles the Left Alt+P toggle. OnGUI draws the UI, and OnDestroy closes
 * it without pausing. The postfix patches read that flag after the game refreshes input, so clicks
 * on the UI are not passed to the world.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using DouDizhuMod.Engine;
using DouDizhuMod.Net;

namespace DouDizhuMod
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class DouDizhuPlugin : BaseUnityPlugin
    {
        public const string GUID = "dspdoudizhu.zalsalio";
        public const string NAME = "斗地主讨伐黑雾";
        public const string VERSION = "2.3.3";

        /// <summary>
        /// Static so other classes can reach the logger and the plugin; both stay null until Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static DouDizhuPlugin Instance;

        internal ConfigEntry<float> CfgAiThink;     // AI 每步思考延迟（秒）
        internal ConfigEntry<float> CfgGuardSeconds; // 胜利后威胁度守卫时长
        internal ConfigEntry<float> CfgDeathCountdown; // 失败后距离机甲摧毁的倒计时（秒）

        private DDZUI _ui;
        private ThreatGuard _guard;
        private bool _loggedError;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Each Bind carries an AcceptableValueRange, so the value is limited to that range,
            // here 0.1–3 seconds.
            CfgAiThink = Config.Bind("General", "AiThinkSeconds", 0.9f,
                new ConfigDescription("斗地主 AI 每步思考延迟（秒）",
                    new AcceptableValueRange<float>(0.1f, 3.0f)));
            CfgGuardSeconds = Config.Bind("General", "ThreatGuardSeconds", 25.0f,
                new ConfigDescription("胜利全灭后，威胁度/进化快照回写守卫的持续秒数",
                    new AcceptableValueRange<float>(5f, 120f)));
            CfgDeathCountdown = Config.Bind("General", "DeathCountdownSeconds", 5.0f,
                new ConfigDescription("斗地主失败后，距离机甲摧毁的倒计时（秒）",
                    new AcceptableValueRange<float>(1f, 15f)));

            // The guard gets the float value once, so changing ThreatGuardSeconds later does not
            // change this guard.
            _guard = new ThreatGuard(CfgGuardSeconds.Value);
            _ui = new DDZUI(this);

            // 挂载 Nebula 联机桥（未装 Nebula 时静默跳过，单机不受影响）
            try
            {
                // Any exception from the hook is taken to mean Nebula is absent, and the game
                // carries on single-player.
                DDZNetBridge.TryHook();
                Log.LogInfo($"[{NAME}] Nebula 联机桥已挂载");
            }
            catch (Exception)
            {
                Log.LogInfo($"[{NAME}] 未检测到 Nebula（联机功能停用，单机不受影响）");
            }

            // UI 开启时给 VFInput 的输入刷新打后置补丁，把输入占用标志钉死，
            // 防止点击穿透到游戏世界造成建造误操作。
            try
            {
                // Passing typeof(VFInputBlock) applies only the patches declared on that class.
                new Harmony(GUID).PatchAll(typeof(VFInputBlock));
                Log.LogInfo($"[{NAME}] VFInput 穿透屏蔽补丁已挂载");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[{NAME}] 穿透屏蔽补丁挂载失败（点击可能穿透 UI）：" + ex.Message);
            }

            Log.LogInfo($"[{NAME}] v{VERSION} 已加载：降落到有黑雾的星球后按 左Alt+P 开局（联机时仅主机可开局）");
        }

        void Update()
        {
            // 每帧按 UI 开关状态设置输入屏蔽标志
            bool open = _ui != null && _ui.IsOpen;
            // Set before the UI ticks, so if Tick or the hotkey opens or closes the UI this frame,
            // the patches see the change on the next frame.
            VFInputBlock.BlockNow = open;

            try { _guard.Tick(); }
            catch (Exception ex) { LogErrorOnce(ex, "ThreatGuard.Tick"); }

            try { _ui.Tick(Time.deltaTime); }
            catch (Exception ex) { LogErrorOnce(ex, "DDZUI.Tick"); }

            // UI 已开 → 左 Alt+P 总是关闭；UI 未开只有在主机/单机才弹，弹不开时给提示。
            try
            {
                // Left Alt must already be held when P goes down; GetKeyDown fires once per press.
                if (Input.GetKeyDown(KeyCode.P) && Input.GetKey(KeyCode.LeftAlt))
                {
                    // 联机：只有主机能开局
                    try
                    {
                        // A network guest can only close the UI; trying to open it shows a toast.
                        // If the bridge throws, the empty catch falls through to the single-player
                        // path.
                        if (DDZNetBridge.NetActive && !DDZNetBridge.IsHost)
                        {
                            // 已开着就让它关掉
                            if (_ui.IsOpen) _ui.Close();
                            else { _ui.ShowToast("联机模式：只有主机才能开局斗地主（等待主机邀请）"); }
                            return;
                        }
                    }
                    catch (Exception) { }

                    // 已开着就直接关掉
                    if (_ui.IsOpen) { _ui.Close(); }
                    else
                    {
                        // CanOpenHere gives the reason shown when opening is refused.
                        if (!_ui.CanOpenHere(out string reason)) { _ui.ShowToast(reason); }
                        else _ui.HostOpenRequested();
                    }
                }
            }
            catch (Exception ex) { LogErrorOnce(ex, "左Alt+P"); }
        }

        void OnGUI()
        {
            try { _ui.Draw(); }
            catch (Exception ex) { LogErrorOnce(ex, "DDZUI.Draw"); }
        }

        void OnDestroy()
        {
            // Errors on shutdown are swallowed so teardown can go on.
            try { _ui.ForceCloseNoPause(); } catch (Exception) { }
        }

        internal ThreatGuard Guard { get { return _guard; } }

        /// <summary>
        /// Only the first exception from any call site is ever logged, so a fault that repeats
        /// every frame cannot flood the log; every later error, even a different one, is dropped.
        /// </summary>
        void LogErrorOnce(Exception ex, string where)
        {
            if (_loggedError) return;
            _loggedError = true;
            Log.LogError($"[{NAME}] {where} 异常：{ex}");
        }
    }

    [HarmonyPatch]
    internal static class VFInputBlock
    {
        // 由插件 Update() 每帧设置；后置补丁在输入刷新后读取。
        internal static volatile bool BlockNow;

        /// <summary>
        /// Runs after UpdateGameStates and overwrites the flags it just worked out, so the game
        /// treats input as taken by the GUI while BlockNow is set.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFInput), "UpdateGameStates")]
        public static void AfterUpdateGameStates()
        {
            if (!BlockNow) return;
            VFInput.onGUI = true;
            VFInput.onGUIOperate = true;
            VFInput.inputing = true;
            VFInput.readyToBuild = false;
            VFInput.readyToPlant = false;
        }

        /// <summary>
        /// UpdateCommandState runs separately and can set the build and plant flags again, so they
        /// are cleared here a second time.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerController), "UpdateCommandState")]
        public static void AfterUpdateCommandState()
        {
            if (!BlockNow) return;
            VFInput.readyToBuild = false;
            VFInput.readyToPlant = false;
        }
    }
}
