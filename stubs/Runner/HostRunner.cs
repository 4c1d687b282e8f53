// Stand-in for the host program: it loads the plug-in as BepInEx would, runs its frames as Unity
// would, and plays the game's part through typed commands (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using NebulaAPI;
using UnityEngine;

namespace DouDizhuRunner
{
    public sealed class HostRunner
    {
        public const float FrameSeconds = 0.1f;
        private const int BaseThreat = 100, BaseMaxThreat = 1000, HiveThreat = 100, HiveMaxThreat = 100000;

        private readonly TextWriter _out;
        private readonly BaseUnityPlugin _plugin;
        private readonly PlayerController _controller = new PlayerController();
        private bool _altP;
        private Vector2? _click;

        public BaseUnityPlugin Plugin { get { return _plugin; } }

        public HostRunner(TextWriter output)
        {
            _out = output;
            ManualLogSource.Output = output;
            NebulaLink.Close();
            GameMain.data = null; GameMain.isRunning = false; GameMain.localPlanet = null; GameMain.mainPlayer = null; GameMain.gameTick = 0;
            Time.deltaTime = 0f; Time.realtimeSinceStartup = 0f;
            GUI.Drawn.Clear();
            GameObject.Live.Clear();

            // As BepInEx: the BaseUnityPlugin marked [BepInPlugin] in DouDizhuMod.dll is created and woken.
            Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DouDizhuMod.dll"));
            // BepInEx adds the plug-in as a component to its manager GameObject, but this creates
            // it with Activator, so it never appears in GameObject.Live and its gameObject field
            // stays null.
            Type type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            _plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            // Only Awake is called, so OnEnable and Start, which Unity calls before the first
            // Update, never run here.
            Call("Awake");
        }

        private void Call(string method)
        {
            MethodInfo m = _plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(_plugin, null);
        }

        /// <summary>Runs one command line; false once the run is over.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            try
            {
                switch (w[0])
                {
                    case "load": Load(w.Length > 1 && w[1] == "peace"); break;
                    case "unload": GameMain.data = null; GameMain.isRunning = false; break;
                    case "land": Land(int.Parse(w[1]), w[2], w.Length > 3 && w[3] == "unloaded"); break;
                    case "fog": Fog(w.Skip(1).Select(int.Parse).ToArray()); break;
                    case "key":
                        if (rest != "alt+p") { Fail("only 'key alt+p' is known"); break; }
                        _altP = true; Frame(); break;
                    case "click": _click = new Vector2(Num(w[1]), Num(w[2])); Frame(); break;
                    case "press": Press(rest); break;
                    case "wait": for (int i = Frames(Num(w[1])); i > 0; i--) Frame(); break;
                    case "until": Until(w[1], Num(w[2])); break;
                    case "look": Look(); break;
                    case "host": NebulaLink.Host(int.Parse(w[1]), w[2]); break;
                    case "join": NebulaLink.Join(int.Parse(w[1]), w[2]); break;
                    case "quit": Quit(); return false;
                    default: Fail("unknown command: " + w[0]); break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
            {
                Fail("bad command: " + line);
            }
            return true;
        }

        public void Quit()
        {
            Call("OnDestroy");
            NebulaLink.Close();
        }

        private void Fail(string message) { _out.WriteLine(message); }

        private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        private static int Frames(float seconds) { return Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); }

        private void Load(bool peace)
        {
            GameMain.data = new GameData { gameDesc = new GameDesc { isCombatMode = !peace }, spaceSector = new SpaceSector() };
            GameMain.isRunning = true;
            GameMain.localPlanet = null;
            GameMain.mainPlayer = new Player();
        }

        private void Land(int id, string name, bool unloaded)
        {
            if (GameMain.data == null) { Fail("land: no save loaded"); return; }
            var star = new StarData { id = 1 };
            GameMain.data.localStar = star;
            GameMain.localPlanet = new PlanetData { id = id, displayName = name, star = star, factory = new PlanetFactory(), factoryLoaded = !unloaded };
        }

        private void Fog(int[] n)
        {
            if (n.Length != 5) { Fail("fog takes B U D R O"); return; }
            if (GameMain.localPlanet == null) { Fail("fog: not landed"); return; }
            PlanetFactory f = GameMain.localPlanet.factory;
            var b = new DFGBaseComponent { factory = f, dormantUnits = n[2], evolve = new EvolveData { threat = BaseThreat, threatshr = BaseThreat, maxThreat = BaseMaxThreat } };
            b.id = f.enemySystem.bases.cursor;
            f.enemySystem.bases.Add(b);
            // The first building is the base's core; the others stand around it.
            for (int i = 0; i < n[0]; i++) f.AddEnemy(new EnemyData { dfGBaseId = i == 0 ? b.id : 0, owner = b.id });
            for (int i = 0; i < n[1]; i++) f.AddEnemy(new EnemyData { @dynamic = true, unitId = i + 1, owner = b.id });
            SpaceSector space = GameMain.data.spaceSector;
            space.dfHives = new[] { Hive(1, n[3]), Hive(2, n[4]) };
        }

        private EnemyDFHiveSystem Hive(int starId, int relays)
        {
            var h = new EnemyDFHiveSystem
            {
                hiveAstroId = 1000000 + starId, starData = starId == 1 ? GameMain.data.localStar : new StarData { id = starId },
                evolve = new EvolveData { threat = HiveThreat, threatshr = HiveThreat, maxThreat = HiveMaxThreat }
            };
            for (int i = 0; i < relays; i++)
                GameMain.data.spaceSector.AddEnemy(new EnemyData { dfRelayId = i + 1, originAstroId = h.hiveAstroId });
            return h;
        }

        /// <summary>One frame as Unity runs it: game tick, the input refresh, Update, then OnGUI.</summary>
        public void Frame()
        {
            // Every frame lasts exactly FrameSeconds, where Unity's deltaTime varies with the real
            // frame time.
            Time.deltaTime = FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            Input.Held.Clear(); Input.Pressed.Clear();
            // P goes into Pressed but not Held, so GetKey(KeyCode.P) stays false on that frame,
            // whereas in Unity a key reported by GetKeyDown also reads as held.
            if (_altP) { Input.Held.Add(KeyCode.LeftAlt); Input.Pressed.Add(KeyCode.P); }
            NebulaLink.Poll();
            GameMain.gameTick++;
            if (GameMain.data != null && GameMain.data.spaceSector != null) GameMain.data.spaceSector.GameTick();
            VFInput.UpdateGameStates();
            _controller.UpdateCommandState();
            Call("Update");
            GUI.BeginFrame(_click);
            // OnGUI runs once per frame here, while Unity calls it at least for the layout and
            // repaint events and again for each input event.
            Call("OnGUI");
            _altP = false; _click = null;
            if (NebulaLink.Linked) Thread.Sleep(10);
        }

        private void Press(string text)
        {
            GUIItem b = text.Length == 0 ? null : GUI.Drawn.FirstOrDefault(i => i.IsButton && i.Enabled && i.Text.StartsWith(text, StringComparison.Ordinal));
            if (b == null) { Fail("press: no enabled button '" + text + "'"); return; }
            _click = b.Rect.center;
            Frame();
        }

        private void Until(string text, float seconds)
        {
            for (int i = Frames(seconds); i > 0; i--)
            {
                Frame();
                if (GUI.Drawn.Any(d => !d.IsButton && d.Text.Contains(text))) return;
            }
            Fail("until: '" + text + "' not seen in " + seconds.ToString(CultureInfo.InvariantCulture) + " s");
        }

        private void Look()
        {
            var sb = new StringBuilder("screen:\n");
            foreach (GUIItem d in GUI.Drawn)
                sb.AppendFormat(CultureInfo.InvariantCulture, "  {0} [{1:0},{2:0},{3:0},{4:0}]{5} {6}\n", d.IsButton ? "button" : "label ",
                    d.Rect.x, d.Rect.y, d.Rect.width, d.Rect.height, d.IsButton ? (d.Enabled ? " on" : " off") : "", d.Text.Replace("\n", "\\n"));
            sb.AppendFormat("input: onGUI={0} onGUIOperate={1} inputing={2} readyToBuild={3} readyToPlant={4}\n",
                VFInput.onGUI, VFInput.onGUIOperate, VFInput.inputing, VFInput.readyToBuild, VFInput.readyToPlant);
            sb.Append("objects: ").Append(string.Join(", ", GameObject.Live.Select(o => o.name))).Append('\n');
            PlanetFactory f = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            SpaceSector space = GameMain.data != null ? GameMain.data.spaceSector : null;
            int buildings = 0, units = 0, dormant = 0;
            if (f != null)
            {
                for (int i = 1; i < f.enemyCursor; i++)
                    if (f.enemyPool[i].id == i) { if (f.enemyPool[i].@dynamic) units++; else buildings++; }
                for (int i = 1; i < f.enemySystem.bases.cursor; i++) dormant += f.enemySystem.bases.buffer[i].dormantUnits;
            }
            sb.AppendFormat("world: buildings={0} units={1} dormant={2}", buildings, units, dormant);
            if (space != null)
                foreach (EnemyDFHiveSystem h in space.dfHives)
                {
                    int relays = 0;
                    for (int i = 1; i < space.enemyCursor; i++)
                        if (space.enemyPool[i].id == i && space.enemyPool[i].dfRelayId > 0 && space.enemyPool[i].originAstroId == h.hiveAstroId) relays++;
                    sb.AppendFormat(" relays(star {0})={1}", h.starData.id, relays);
                }
            sb.Append('\n');
            if (f != null)
                for (int i = 1; i < f.enemySystem.bases.cursor; i++)
                {
                    DFGBaseComponent b = f.enemySystem.bases.buffer[i];
                    sb.AppendFormat("base {0}: threat {1}/{2}{3}\n", b.id, b.evolve.threat, b.evolve.maxThreat, b.underAttack ? " under attack" : "");
                }
            if (space != null)
                foreach (EnemyDFHiveSystem h in space.dfHives)
                    sb.AppendFormat("hive of star {0}: threat {1}/{2}, relays neutralized {3}{4}\n", h.starData.id,
                        h.evolve.threat, h.evolve.maxThreat, h.relayNeutralizedCounter, h.underAttack ? " under attack" : "");
            sb.Append("mech: ").Append(GameMain.mainPlayer == null ? "none" : GameMain.mainPlayer.isAlive ? "alive" : "dead").Append('\n');
            _out.Write(sb.ToString());
        }
    }
}
