// Stand-in for the game's own classes that the plug-in reads and calls: plain data that the runner
// fills, and the few game actions the plug-in uses (killing dark fog, waking a base's units,
// marking an attack, killing the mech), each doing what the game does to that data.
using System;
using System.Runtime.CompilerServices;

public static class GameMain
{
    public static GameData data;
    public static bool isRunning;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
    public static long gameTick;
}

public class GameData
{
    public GameDesc gameDesc;
    public StarData localStar;
    public SpaceSector spaceSector;
}

public class GameDesc { public bool isCombatMode; }

public class StarData { public int id; }

public class PlanetData
{
    public int id;
    public string displayName;
    public StarData star;
    public PlanetFactory factory;
    public bool factoryLoaded;
}

public struct EvolveData
{
    public int threat;
    public int threatshr;
    public int maxThreat;

    /// <summary>What one dark-fog death adds to the threat of the base or hive it belongs to.</summary>
    public void AddThreat(int amount)
    {
        threat = Math.Min(maxThreat, threat + amount);
        threatshr = threat;
    }
}

public struct EnemyData
{
    public int id;
    public bool @dynamic;
    public int unitId;
    public int dfGBaseId;
    public int dfRelayId;
    public int originAstroId;
    /// <summary>The base (on a planet) or hive astro id (in space) that the enemy belongs to.</summary>
    public int owner;
}

/// <summary>Holds values only; the plug-in passes it to each kill.</summary>
public struct CombatStat
{
    public int hp;
    public void Reset() { hp = 0; }
}

public class ObjectPool<T> where T : class
{
    public T[] buffer = new T[8];
    public int cursor = 1;

    public void Add(T item)
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        buffer[cursor++] = item;
    }
}

public class EnemyDFGroundSystem
{
    public ObjectPool<DFGBaseComponent> bases = new ObjectPool<DFGBaseComponent>();
}

public class DFGBaseComponent
{
    public int id;
    public EvolveData evolve;
    public PlanetFactory factory;
    /// <summary>Units the base holds asleep, not yet in the factory's enemy pool.</summary>
    public int dormantUnits;
    public bool underAttack;

    /// <summary>Wakes every unit the base holds: each goes into the factory's enemy pool.</summary>
    public void ActiveAllUnit(long time)
    {
        for (; dormantUnits > 0; dormantUnits--)
            factory.AddEnemy(new EnemyData { @dynamic = true, unitId = 1, owner = id });
    }

    public void UnderAttack() { underAttack = true; }
}

public class PlanetFactory
{
    public const int ThreatPerKill = 10;
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;
    public EnemyDFGroundSystem enemySystem = new EnemyDFGroundSystem();

    public int AddEnemy(EnemyData e)
    {
        if (enemyCursor >= enemyPool.Length) Array.Resize(ref enemyPool, enemyPool.Length * 2);
        e.id = enemyCursor++;
        enemyPool[e.id] = e;
        return e.id;
    }

    /// <summary>Frees the slot; the base the enemy belongs to gains threat, as in the game.</summary>
    public void KillEnemyFinally(int enemyId, ref CombatStat stat)
    {
        if (enemyId <= 0 || enemyId >= enemyCursor || enemyPool[enemyId].id != enemyId)
            throw new ArgumentException("no enemy #" + enemyId);
        int owner = enemyPool[enemyId].owner;
        enemyPool[enemyId] = default(EnemyData);
        var bases = enemySystem.bases;
        if (owner > 0 && owner < bases.cursor && bases.buffer[owner] != null)
            bases.buffer[owner].evolve.AddThreat(ThreatPerKill);
    }
}

public class EnemyDFHiveSystem
{
    public int hiveAstroId;
    public StarData starData;
    public bool isAlive = true;
    public EvolveData evolve;
    public int relayNeutralizedCounter;
    public bool underAttack;

    public void UnderAttack() { underAttack = true; }
}

public class SpaceSector
{
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[0];
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;

    public int AddEnemy(EnemyData e)
    {
        if (enemyCursor >= enemyPool.Length) Array.Resize(ref enemyPool, enemyPool.Length * 2);
        e.id = enemyCursor++;
        enemyPool[e.id] = e;
        return e.id;
    }

    public EnemyDFHiveSystem GetHiveByAstroId(int astroId)
    {
        foreach (var h in dfHives) if (h != null && h.hiveAstroId == astroId) return h;
        return null;
    }

    /// <summary>
    /// Frees the slot; the hive the enemy came from gains threat, and a relay also counts in its
    /// relayNeutralizedCounter, as in the game.
    /// </summary>
    public void KillEnemyFinal(int enemyId, ref CombatStat stat)
    {
        if (enemyId <= 0 || enemyId >= enemyCursor || enemyPool[enemyId].id != enemyId)
            throw new ArgumentException("no enemy #" + enemyId);
        EnemyData e = enemyPool[enemyId];
        enemyPool[enemyId] = default(EnemyData);
        EnemyDFHiveSystem hive = GetHiveByAstroId(e.originAstroId);
        if (hive == null) return;
        hive.evolve.AddThreat(PlanetFactory.ThreatPerKill);
        if (e.dfRelayId > 0) hive.relayNeutralizedCounter++;
    }

    public void RemoveEnemyWithComponents(int id)
    {
        if (id > 0 && id < enemyCursor) enemyPool[id] = default(EnemyData);
    }

    /// <summary>One game tick: each living hive's threat grows by one, up to its max.</summary>
    public void GameTick()
    {
        foreach (var h in dfHives)
            if (h != null && h.isAlive && h.evolve.threat < h.evolve.maxThreat) h.evolve.AddThreat(1);
    }
}

public class Player
{
    public bool isAlive = true;
    public int invincibleTicks;
    public void Kill() { isAlive = false; }
}

/// <summary>The game's input state; UpdateGameStates sets the game's own values each frame.</summary>
public static class VFInput
{
    public static bool onGUI, onGUIOperate, inputing, readyToBuild, readyToPlant;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        onGUI = false;
        onGUIOperate = false;
        inputing = false;
        readyToBuild = true;
        readyToPlant = true;
    }
}

public class PlayerController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCommandState()
    {
        VFInput.readyToBuild = true;
        VFInput.readyToPlant = true;
    }
}
