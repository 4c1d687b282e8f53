/*
 * Clears Dark Fog enemies from the game world through the game's own kill calls while holding
 * threat values where they were, and also offers helpers that max out threat and kill the player.
 * ThreatGuard is the shared state. Each wipe method calls SnapshotAll before any kill, which
 * copies every hive's EvolveData and relay counter and every local base's EvolveData, then calls
 * BeginGuard once the kills are done. BeginGuard writes the copies back and starts a real-time
 * window, and Tick, run every frame, keeps writing them back until the window ends. After that it
 * switches to a clamp that keeps each hive's threat at or below its recorded value, until
 * EnrageDarkFog lifts the clamp through UnpinSpaceThreat.
 */
using System;
using System.Collections.Generic;

namespace DouDizhuMod
{
    // ─────────────────────────────────────────────────────────────────
    //  威胁度快照守卫
    //
    //  清除黑雾建筑、小兵或中继站会改动威胁度数据。
    //
    //  做法：快照-恢复 ① 清除前抓下数据真实拷贝；② 击杀后把它灌回去。
    //    蜂巢    —— EnemyDFHiveSystem.evolve（EvolveData 结构体）+ relayNeutralizedCounter
    //    本地基地 —— DFGBaseComponent.evolve
    //  窗口期结束后转入永久钳制：太空威胁度只降不升，掀桌时解除。
    // ─────────────────────────────────────────────────────────────────

    // 蜂巢快照：存 evolve（威胁度）和中继计数。
    internal sealed class HiveThreatSnapshot
    {
        /// <summary>
        /// Live hive object, so Apply writes straight into the game's hive.
        /// </summary>
        public EnemyDFHiveSystem Hive;
        /// <summary>
        /// Value copy of the hive's EvolveData at snapshot time, so later changes on the hive do
        /// not reach it.
        /// </summary>
        public EvolveData        Evolve;
        /// <summary>
        /// Restored together with Evolve, so relays killed during the window do not advance this
        /// counter.
        /// </summary>
        public int               RelayNeutralizedCounter;
    }

    // 本地基地快照：存 evolve（威胁度 + 累计统计）。
    internal sealed class BaseThreatSnapshot
    {
        /// <summary>
        /// Live base object that Apply writes back into.
        /// </summary>
        public DFGBaseComponent Base;
        /// <summary>
        /// Copy of the whole EvolveData, so threat and the accumulated stats are restored together.
        /// </summary>
        public EvolveData       Evolve;
    }

    /// <summary>
    /// Holds one snapshot at a time and has two phases: a timed window of full restores, then an
    /// open-ended ceiling on hive threat. SnapshotAll must run before the kills and BeginGuard
    /// after them, and Tick must be driven every frame by the caller.
    /// </summary>
    internal sealed class ThreatGuard
    {
        /// <summary>
        /// Cleared and refilled by each SnapshotAll, so only the latest snapshot is ever restored.
        /// </summary>
        private readonly List<HiveThreatSnapshot> _hives = new List<HiveThreatSnapshot>(16);
        private readonly List<BaseThreatSnapshot> _bases = new List<BaseThreatSnapshot>(64);

        // 快照钳制：威胁度只降不升，掀桌时解除。
        private float _seconds;
        /// <summary>
        /// Absolute realtimeSinceStartup deadline while a window runs, and -1 when none is running.
        /// </summary>
        private float _until = -1f;
        /// <summary>
        /// Set when a window ends. While true, Tick clamps hive threat every frame.
        /// </summary>
        private bool  _pinActive;
        /// <summary>
        /// Per-hive threat ceiling, keyed by the hive object itself.
        /// </summary>
        private readonly Dictionary<EnemyDFHiveSystem, int> _hiveThreatPin =
            new Dictionary<EnemyDFHiveSystem, int>();

        /// <summary>
        /// Window length in real seconds.
        /// </summary>
        public ThreatGuard(float seconds) { _seconds = seconds; }

        /// <summary>
        /// Only affects the next BeginGuard, because the deadline is computed there.
        /// </summary>
        public void Configure(float seconds) { _seconds = seconds; }

        // 在实际清除建筑 / 中继之前调用，抓下当前威胁度状态。
        public void SnapshotAll(PlanetFactory factory)
        {
            // Old entries are dropped rather than merged, so a second wipe replaces the earlier
            // snapshot.
            _hives.Clear();
            _bases.Clear();

            var gd = GameMain.data;
            var spaceSector = gd != null ? gd.spaceSector : null;
            if (spaceSector != null && spaceSector.dfHives != null)
            {
                foreach (var h in spaceSector.dfHives)
                {
                    if (h == null) continue;
                    var hs = new HiveThreatSnapshot();
                    hs.Hive  = h;
                    // EvolveData is a struct, so this stores a copy, not a link to the live value.
                    hs.Evolve = h.evolve;
                    hs.RelayNeutralizedCounter = h.relayNeutralizedCounter;
                    _hives.Add(hs);
                }
            }

            if (factory != null && factory.enemySystem != null
                && factory.enemySystem.bases != null)
            {
                var pool = factory.enemySystem.bases;
                // Slot 0 is skipped, and a slot only counts as live when its stored id equals its
                // index. With cursor 5, slots 1 to 4 are checked, and a slot at index 3 holding id
                // 0 is passed over.
                int cur = pool.cursor;
                DFGBaseComponent[] buf = pool.buffer;
                for (int i = 1; i < cur && i < buf.Length; i++)
                {
                    var b = buf[i];
                    if (b == null || b.id != i) continue;
                    var bs = new BaseThreatSnapshot();
                    bs.Base = b;
                    bs.Evolve = b.evolve;
                    _bases.Add(bs);
                }
            }

            DouDizhuPlugin.Log.LogInfo(string.Format(
                "[威胁度守卫] 快照完成：蜂巢 {0} 个，本地基地 {1} 座",
                _hives.Count, _bases.Count));
        }

        // 清除动作已经做完，开始守卫窗口期。
        public void BeginGuard()
        {
            // Restores at once, so changes made by the kills that just ran are undone before the
            // next frame.
            Apply();
            _until = UnityEngine.Time.realtimeSinceStartup + _seconds;
        }

        // 每帧调用；窗口内持续把威胁度灌回快照，窗口结束后转入永久钳制。
        public void Tick()
        {
            // A window is running.
            if (_until >= 0f)
            {
                // When the save data is gone, the window ends without arming pins. ClampHiveThreat
                // then sees the null data in the same call and turns the clamp off again, so the
                // guard goes idle.
                bool stale = GameMain.data == null;
                if (stale)
                {
                    _until = -1f;
                    _pinActive = true;
                }
                else
                {
                    // Restores every frame, because the game can keep changing threat after the
                    // kill calls return.
                    Apply();
                    if (UnityEngine.Time.realtimeSinceStartup >= _until)
                    {
                        _until = -1f;
                        // Pins are taken from the snapshot values. Apply has just restored those,
                        // so they equal the current values.
                        ArmPinFromSnapshot();
                        _pinActive = true;
                        DouDizhuPlugin.Log.LogInfo(
                            "[威胁度守卫] 窗口期结束 → 转入永久钳制（太空威胁度只降不升）");
                    }
                }
            }
            // Runs every frame once the window is over, until UnpinSpaceThreat or a lost save
            // clears the flag.
            if (_pinActive) ClampHiveThreat();
        }

        private void ArmPinFromSnapshot()
        {
            // Only hives in the snapshot get pins here. Others get one the first time
            // ClampHiveThreat sees them.
            _hiveThreatPin.Clear();
            for (int i = 0; i < _hives.Count; i++)
                if (_hives[i].Hive != null)
                    _hiveThreatPin[_hives[i].Hive] = _hives[i].Evolve.threat;
        }

        private void ClampHiveThreat()
        {
            if (GameMain.data == null)
            {
                _pinActive = false;
                _hiveThreatPin.Clear();
                return;
            }
            var spaceSector = GameMain.data.spaceSector;
            if (spaceSector == null || spaceSector.dfHives == null) return;
            for (int i = 0; i < spaceSector.dfHives.Length; i++)
            {
                var h = spaceSector.dfHives[i];
                if (h == null) continue;
                int pin;
                // A hive with no pin, for example one added after the snapshot, gets its current
                // threat as its ceiling and is left alone this frame.
                if (!_hiveThreatPin.TryGetValue(h, out pin))
                {
                    _hiveThreatPin[h] = h.evolve.threat;
                    continue;
                }
                // Only raises are undone. With a pin of 500, threat that climbs to 620 is set back
                // to 500, while a drop to 300 stays, and the pin stays at 500, so threat may rise
                // back up to 500.
                if (h.evolve.threat > pin)
                {
                    // Copy the struct, change it, and assign it back, so the change lands on the
                    // hive.
                    var e = h.evolve;
                    e.threat = pin;
                    h.evolve = e;
                }
            }
        }

        // 掀桌：解除威胁度钳制，允许按「威胁 100%」。
        public void UnpinSpaceThreat()
        {
            // Does not touch _until. If a window is still running, Tick re-arms the pins when it
            // ends.
            _pinActive = false;
            _hiveThreatPin.Clear();
            DouDizhuPlugin.Log.LogInfo("[威胁度守卫] 掀桌 → 解除太空威胁度钳制");
        }

        /// <summary>
        /// True only inside a window, since _until is -1 otherwise.
        /// </summary>
        public bool Active { get { return _until > 0f; } }

        // 剩余秒数（仅守卫窗口期间有意义）。
        public float Remaining
        {
            // Returns 0 outside a window, and also between the deadline passing and the next Tick.
            get { return _until <= 0f ? 0f : UnityEngine.Mathf.Max(0f, _until - UnityEngine.Time.realtimeSinceStartup); }
        }

        /// <summary>
        /// Overwrites the whole EvolveData of each snapshotted hive and base, so any other field
        /// changed since the snapshot is rolled back too. Null entries are skipped.
        /// </summary>
        private void Apply()
        {
            for (int i = 0; i < _hives.Count; i++)
            {
                var s = _hives[i];
                if (s.Hive == null) continue;
                s.Hive.evolve = s.Evolve;
                s.Hive.relayNeutralizedCounter = s.RelayNeutralizedCounter;
            }
            for (int i = 0; i < _bases.Count; i++)
            {
                var s = _bases[i];
                if (s.Base == null) continue;
                s.Base.evolve = s.Evolve;
            }
        }
    }

    /// <summary>
    /// Static helpers that scan the game's enemy pools, where a slot is live only when its id
    /// equals its index, starting from 1.
    /// </summary>
    internal static class DarkFogBridge
    {
        // ──────── 行星级 · 清除建筑（威胁度不动） ────────
        public static int CountGroundDarkFog(PlanetFactory factory)
        {
            // Counts every live ground enemy, buildings and units alike.
            if (factory == null || factory.enemyPool == null) return 0;
            int n = 0;
            int cursor = factory.enemyCursor;
            EnemyData[] pool = factory.enemyPool;
            for (int i = 1; i < cursor && i < pool.Length; i++)
                if (pool[i].id == i) n++;
            return n;
        }

        /// <summary>
        /// Kills every ground building on the planet and keeps units. It returns a result text, or
        /// an error text when the factory or the save is not loaded, in which case nothing is
        /// snapshotted or killed.
        /// </summary>
        public static string WipeGroundBuildings(PlanetFactory factory, ThreatGuard guard)
        {
            if (factory == null || factory.enemyPool == null) return "工厂未加载";
            if (GameMain.data == null) return "存档未加载";

            // 必须在 KillEnemyFinally 之前抓下快照。
            if (guard != null) guard.SnapshotAll(factory);

            EnemyData[] pool = factory.enemyPool;
            int cursor = factory.enemyCursor;

            // Ids are collected first and killed afterwards, so slots freed by kills do not change
            // the scan.
            var buildingIds = new List<int>(cursor > 16 ? cursor : 16);
            int units = 0;
            for (int i = 1; i < cursor && i < pool.Length; i++)
            {
                if (pool[i].id != i) continue;
                // An entry that is dynamic or has a unitId above 0 counts as a unit. Anything else
                // counts as a building.
                if (pool[i].@dynamic || pool[i].unitId > 0) units++;
                else buildingIds.Add(i);
            }

            // One zeroed CombatStat is shared by reference across every kill call.
            CombatStat empty = new CombatStat();
            empty.Reset();

            int killed = 0;
            // Two passes: the first kills buildings with dfGBaseId 0, and the second kills those
            // with dfGBaseId above 0.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int j = 0; j < buildingIds.Count; j++)
                {
                    int id = buildingIds[j];
                    // The id is checked again, because an earlier kill may have freed or reused
                    // this slot.
                    if (id <= 0 || id >= pool.Length || pool[id].id != id) continue;
                    bool isRelay = pool[id].dfGBaseId > 0;
                    if (pass == 0 && isRelay) continue;
                    if (pass == 1 && !isRelay) continue;
                    // Each kill is isolated, so one failure is logged and the rest still run.
                    // killed counts only calls that returned.
                    try { factory.KillEnemyFinally(id, ref empty); killed++; }
                    catch (Exception e)
                    {
                        DouDizhuPlugin.Log.LogWarning($"[全灭] 摧毁建筑 #{id} 失败：{e.Message}");
                    }
                }
            }

            // The guard starts even if some kills failed.
            if (guard != null) guard.BeginGuard();

            // For example, 40 of 42 buildings killed with 7 units left reads "已清除 40/42 座建筑 · 保留小兵
            // 7 个".
            string r = $"已清除 {killed}/{buildingIds.Count} 座建筑 · 保留小兵 {units} 个";
            DouDizhuPlugin.Log.LogInfo($"[全灭] 当前星球黑雾建筑清除完成：{r}（威胁度快照守卫已启动）");
            return r;
        }

        // ──────── 行星级 · 清剿小兵（威胁度不动） ────────
        public static int CountGroundBuildings(PlanetFactory factory)
        {
            // Same building test as WipeGroundBuildings, so this count matches its total.
            if (factory == null || factory.enemyPool == null) return 0;
            int n = 0;
            for (int i = 1; i < factory.enemyCursor && i < factory.enemyPool.Length; i++)
            {
                if (factory.enemyPool[i].id != i) continue;
                if (factory.enemyPool[i].@dynamic || factory.enemyPool[i].unitId > 0) continue;
                n++;
            }
            return n;
        }

        public static int CountGroundUnits(PlanetFactory factory)
        {
            // Same unit test as WipeGroundUnits, so this count matches its total.
            if (factory == null || factory.enemyPool == null) return 0;
            int n = 0;
            for (int i = 1; i < factory.enemyCursor && i < factory.enemyPool.Length; i++)
            {
                if (factory.enemyPool[i].id != i) continue;
                if (!(factory.enemyPool[i].@dynamic || factory.enemyPool[i].unitId > 0)) continue;
                n++;
            }
            return n;
        }

        // 把当前星球的黑雾基地全部激活（ActiveAllUnit），让建筑附近刷出对应小兵。
        public static int ActivateAllGroundUnits(PlanetFactory factory)
        {
            // Calls ActiveAllUnit with the current game tick on each live base. A base whose call
            // throws is silently skipped and not counted.
            if (factory == null || factory.enemySystem == null
                || factory.enemySystem.bases == null) return 0;
            var pool = factory.enemySystem.bases;
            int count = 0;
            for (int i = 1; i < pool.cursor && i < pool.buffer.Length; i++)
            {
                var b = pool.buffer[i];
                if (b == null || b.id != i) continue;
                try { b.ActiveAllUnit(GameMain.gameTick); count++; }
                catch (Exception) { }
            }
            return count;
        }

        /// <summary>
        /// Kills every ground unit on the planet and keeps buildings, with the same snapshot, kill
        /// and guard order as WipeGroundBuildings.
        /// </summary>
        public static string WipeGroundUnits(PlanetFactory factory, ThreatGuard guard)
        {
            if (factory == null || factory.enemyPool == null) return "工厂未加载";
            if (GameMain.data == null) return "存档未加载";

            // 同上：必须在 KillEnemyFinally 之前抓下快照。
            if (guard != null) guard.SnapshotAll(factory);

            EnemyData[] pool = factory.enemyPool;
            int cursor = factory.enemyCursor;

            // All unit ids are collected before any kill.
            var unitIds = new List<int>(cursor > 16 ? cursor : 16);
            for (int i = 1; i < cursor && i < pool.Length; i++)
                if (pool[i].id == i && (pool[i].@dynamic || pool[i].unitId > 0))
                    unitIds.Add(i);

            CombatStat empty = new CombatStat();
            empty.Reset();
            int killed = 0;
            for (int j = 0; j < unitIds.Count; j++)
            {
                int id = unitIds[j];
                // Skips slots that an earlier kill has already emptied or reused.
                if (id <= 0 || id >= pool.Length || pool[id].id != id) continue;
                try { factory.KillEnemyFinally(id, ref empty); killed++; }
                catch (Exception e)
                {
                    DouDizhuPlugin.Log.LogWarning($"[清剿] 击杀小兵 #{id} 失败：{e.Message}");
                }
            }

            if (guard != null) guard.BeginGuard();

            string r = $"已清除 {killed}/{unitIds.Count} 个小兵";
            DouDizhuPlugin.Log.LogInfo($"[清剿] 当前星球黑雾小兵清除完成：{r}（威胁度快照守卫已启动）");
            return r;
        }

        // ──────── 太空级 · 中继站（威胁度不动） ────────
        public static int CountRelays(StarData star)
        {
            // With a null star, every live relay in the sector is counted. Otherwise a relay
            // counts only when the hive found from its originAstroId belongs to that star.
            if (GameMain.data == null || GameMain.data.spaceSector == null) return 0;
            var spaceSector = GameMain.data.spaceSector;
            if (spaceSector.enemyPool == null) return 0;
            int n = 0;
            EnemyData[] pool = spaceSector.enemyPool;
            for (int i = 1; i < spaceSector.enemyCursor && i < pool.Length; i++)
            {
                if (pool[i].id != i || pool[i].dfRelayId <= 0) continue;
                if (star != null)
                {
                    var hive = spaceSector.GetHiveByAstroId(pool[i].originAstroId);
                    if (hive == null || hive.starData == null || hive.starData.id != star.id) continue;
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Same two-pass building kill as WipeGroundBuildings, but with no snapshot or guard and no
        /// result text. total is the number of ids collected.
        /// </summary>
        private static void KillBuildingsInFactory(PlanetFactory f, CombatStat empty, out int killed, out int total)
        {
            killed = 0; total = 0;
            if (f == null || f.enemyPool == null) return;
            EnemyData[] pool = f.enemyPool;
            int cursor = f.enemyCursor;
            var buildingIds = new List<int>(cursor > 16 ? cursor : 16);
            for (int i = 1; i < cursor && i < pool.Length; i++)
            {
                if (pool[i].id != i) continue;
                if (pool[i].@dynamic || pool[i].unitId > 0) continue;
                buildingIds.Add(i);
            }
            for (int pass = 0; pass < 2; pass++)
            {
                for (int j = 0; j < buildingIds.Count; j++)
                {
                    int id = buildingIds[j];
                    if (id <= 0 || id >= pool.Length || pool[id].id != id) continue;
                    bool isRelay = pool[id].dfGBaseId > 0;
                    if (pass == 0 && isRelay) continue;
                    if (pass == 1 && !isRelay) continue;
                    try { f.KillEnemyFinally(id, ref empty); killed++; }
                    catch (Exception e)
                    {
                        DouDizhuPlugin.Log.LogWarning($"[全灭] 摧毁建筑 #{id} 失败：{e.Message}");
                    }
                }
            }
            total = buildingIds.Count;
        }

        /// <summary>
        /// Kills units while scanning, with no prior id list. total counts every attempt, killed
        /// counts only those that returned.
        /// </summary>
        private static void KillUnitsInFactory(PlanetFactory f, CombatStat empty, out int killed, out int total)
        {
            killed = 0; total = 0;
            if (f == null || f.enemyPool == null) return;
            EnemyData[] pool = f.enemyPool;
            int cursor = f.enemyCursor;
            for (int i = 1; i < cursor && i < pool.Length; i++)
            {
                if (pool[i].id != i) continue;
                if (!(pool[i].@dynamic || pool[i].unitId > 0)) continue;
                total++;
                try { f.KillEnemyFinally(i, ref empty); killed++; }
                catch (Exception e)
                {
                    DouDizhuPlugin.Log.LogWarning($"[清剿] 击杀小兵 #{i} 失败：{e.Message}");
                }
            }
        }

        /// <summary>
        /// Kills relays in space, filtered to one star system or the whole sector, with the same
        /// snapshot-before and guard-after order.
        /// </summary>
        public static string WipeRelays(StarData star, ThreatGuard guard)
        {
            if (GameMain.data == null || GameMain.data.spaceSector == null)
                return "星域未加载";
            var spaceSector = GameMain.data.spaceSector;
            if (spaceSector.enemyPool == null) return "星域未加载";

            // 必须在 KillEnemyFinal 之前抓下快照。
            if (guard != null) guard.SnapshotAll(null);

            CombatStat empty = new CombatStat();
            empty.Reset();

            EnemyData[] pool = spaceSector.enemyPool;
            string scopeName = star == null ? "全星区" : "本星系";

            var relayIds = new List<int>(64);
            for (int i = 1; i < spaceSector.enemyCursor && i < pool.Length; i++)
            {
                if (pool[i].id != i || pool[i].dfRelayId <= 0) continue;
                if (star != null)
                {
                    var hive = spaceSector.GetHiveByAstroId(pool[i].originAstroId);
                    if (hive == null || hive.starData == null || hive.starData.id != star.id) continue;
                }
                relayIds.Add(i);
            }

            int killed = 0, removed = 0;
            for (int j = 0; j < relayIds.Count; j++)
            {
                int id = relayIds[j];
                if (id <= 0 || id >= pool.Length || pool[id].id != id) continue;
                // Skips a slot that no longer holds a relay.
                if (pool[id].dfRelayId <= 0) continue;
                try { spaceSector.KillEnemyFinal(id, ref empty); killed++; }
                catch (Exception e)
                {
                    DouDizhuPlugin.Log.LogWarning($"[清剿] 击杀中继站 #{id} 失败：{e.Message}");
                }
                // If the slot still holds the same id after the kill call, the enemy is also
                // removed directly. Failures of that removal are ignored.
                if (id >= pool.Length || pool[id].id != id) continue;
                try { spaceSector.RemoveEnemyWithComponents(id); removed++; }
                catch (Exception) { }
            }

            if (guard != null) guard.BeginGuard();

            // The suffix appears only when at least one direct removal ran. For example, 3 kills
            // of 5 relays with 2 removals gives "已清除 3/5 个中继站（本星系） · 兜底移除 2".
            string tail = removed > 0 ? $" · 兜底移除 {removed}" : "";
            string r = $"已清除 {killed}/{relayIds.Count} 个中继站（{scopeName}）{tail}";
            DouDizhuPlugin.Log.LogInfo($"[清剿] {scopeName}中继站清除完成：{r}（威胁度快照守卫已启动）");
            return r;
        }

        // ──────── 掀桌 · 威胁度拉满 100% ────────
        public static string EnrageDarkFog(PlanetFactory factory, ThreatGuard guard)
        {
            // 掀桌：解除威胁度钳制，允许按「威胁 100%」按钮拉满。
            if (guard != null) guard.UnpinSpaceThreat();

            // Bases and hives are counted even when their threat is not raised.
            int baseCount = 0, hiveCount = 0;
            if (factory != null && factory.enemySystem != null
                && factory.enemySystem.bases != null)
            {
                var pool = factory.enemySystem.bases;
                int cur = pool.cursor;
                DFGBaseComponent[] buf = pool.buffer;
                for (int i = 1; i < cur && i < buf.Length; i++)
                {
                    var b = buf[i];
                    if (b == null || b.id != i) continue;
                    var ev = b.evolve;
                    // Threat and threatshr are raised only where maxThreat is above 0. Entries
                    // with 0 are left unchanged.
                    if (ev.maxThreat > 0)
                    {
                        ev.threat = ev.maxThreat;
                        ev.threatshr = ev.maxThreat;
                        b.evolve = ev;
                    }
                    baseCount++;
                    // Errors from UnderAttack are swallowed, so one failing base does not stop the
                    // loop.
                    try { b.UnderAttack(); } catch (Exception) { }
                }
            }

            var gd = GameMain.data;
            var spaceSector = gd != null ? gd.spaceSector : null;
            if (spaceSector != null && spaceSector.dfHives != null)
            {
                foreach (var h in spaceSector.dfHives)
                {
                    // Dead hives are skipped and not counted.
                    if (h == null || !h.isAlive) continue;
                    var ev = h.evolve;
                    if (ev.maxThreat > 0)
                    {
                        ev.threat = ev.maxThreat;
                        ev.threatshr = ev.maxThreat;
                        h.evolve = ev;
                    }
                    hiveCount++;
                    try { h.UnderAttack(); } catch (Exception) { }
                }
            }

            // Reports how many bases and hives were processed, not how many had their threat
            // raised.
            string r = baseCount + " 座黑雾基地、 " + hiveCount + " 个黑雾巢穴";
            DouDizhuPlugin.Log.LogInfo("[掀桌] 威胁度拉满 100%：" + r);
            return r;
        }

        // ──────── 处决 · 玩家 GG ────────
        public static void KillPlayer()
        {
            // Does nothing but log when there is no player or the player is already dead.
            var p = GameMain.mainPlayer;
            if (p == null)
            {
                DouDizhuPlugin.Log.LogWarning("[处决] 找不到玩家对象");
                return;
            }
            if (!p.isAlive)
            {
                DouDizhuPlugin.Log.LogInfo("[处决] 玩家已处于死亡状态，跳过");
                return;
            }
            try
            {
                // 清掉无敌帧，保证 Kill 一定生效
                p.invincibleTicks = 0;
                // Invincibility ticks are set to 0 just before this call. Any exception is logged
                // with its full details.
                p.Kill();
                DouDizhuPlugin.Log.LogInfo("[处决] 玩家已死亡（任务失败），建筑保留");
            }
            catch (Exception e)
            {
                DouDizhuPlugin.Log.LogError($"[处决] Player.Kill 异常：{e}");
            }
        }
    }
}
