/*
 * Checks DarkFogBridge's counting and wiping of Dark Fog ground buildings, ground units and relays
 * on a world set up by Table.Landed. It also checks ThreatGuard, which snapshots threat, restores
 * it during its window after a wipe, and then pins space threat so it cannot rise until
 * UnpinSpaceThreat or an unload. The helper properties reach into the local planet's factory, the
 * hive of a given star and ground base 1.
 */
using Xunit;

namespace DouDizhuMod.Tests
{
    public class DarkFogTests
    {
        private static PlanetFactory Factory { get { return GameMain.localPlanet.factory; } }
        /// <summary>
        /// Star numbers are 1-based, so star 1 reads dfHives[0].
        /// </summary>
        private static EnemyDFHiveSystem Hive(int star) { return GameMain.data.spaceSector.dfHives[star - 1]; }
        private static DFGBaseComponent Base { get { return Factory.enemySystem.bases.buffer[1]; } }

        [Fact]
        public void BuildingsUnitsAndRelaysAreCountedAndWipedApart()
        {
            // The staging string gives 3 buildings, 2 active units, 1 dormant unit and 2 and 4
            // relays on stars 1 and 2. CountGroundDarkFog is 5 (buildings plus active units), so
            // the dormant unit is not counted.
            Table.Landed("3 2 1 2 4");
            StarData star1 = GameMain.data.localStar;
            Assert.Equal(5, DarkFogBridge.CountGroundDarkFog(Factory));
            Assert.Equal(3, DarkFogBridge.CountGroundBuildings(Factory));
            Assert.Equal(2, DarkFogBridge.CountGroundUnits(Factory));
            Assert.Equal(2, DarkFogBridge.CountRelays(star1));
            // A null star counts relays over every star: 2 + 4 = 6.
            Assert.Equal(6, DarkFogBridge.CountRelays(null));

            Assert.Contains("已清除 3/3 座建筑", DarkFogBridge.WipeGroundBuildings(Factory, null));
            Assert.Equal(0, DarkFogBridge.CountGroundBuildings(Factory));
            Assert.Equal(2, DarkFogBridge.CountGroundUnits(Factory));

            // Waking the one dormant unit is why the unit wipe that follows reports 3/3, not 2/2.
            Assert.Equal(1, DarkFogBridge.ActivateAllGroundUnits(Factory));
            Assert.Contains("已清除 3/3 个小兵", DarkFogBridge.WipeGroundUnits(Factory, null));
            Assert.Equal(0, DarkFogBridge.CountGroundDarkFog(Factory));

            Assert.Contains("已清除 2/2 个中继站", DarkFogBridge.WipeRelays(star1, null));
            Assert.Equal(0, DarkFogBridge.CountRelays(star1));
            // Only star 1's relays were wiped, so star 2's 4 remain.
            Assert.Equal(4, DarkFogBridge.CountRelays(null));
        }

        [Fact]
        public void TheGuardRestoresThreatInItsWindowThenPinsItUntilTheFlip()
        {
            Table.Landed("3 0 0 2 0");
            var guard = new ThreatGuard(5f);
            int hiveBefore = Hive(1).evolve.threat, baseBefore = Base.evolve.threat;
            // The snapshot must come before the wipes, since wiping raises base threat, as the
            // next assertion shows.
            guard.SnapshotAll(Factory);
            DarkFogBridge.WipeRelays(GameMain.data.localStar, null);
            DarkFogBridge.WipeGroundBuildings(Factory, null);
            Assert.True(Base.evolve.threat > baseBefore);
            // BeginGuard puts base threat back to the snapshot and clears the hive's
            // relay-neutralised counter at once.
            guard.BeginGuard();
            Assert.Equal(baseBefore, Base.evolve.threat);
            Assert.Equal(0, Hive(1).relayNeutralizedCounter);
            Assert.True(guard.Active);

            // Sixty steps of 0.1 s each pass the 5-second window, so the guard goes inactive. Hive
            // threat still equals its snapshot, even though the sector ticked 60 times.
            for (int i = 0; i < 60; i++) { GameMain.data.spaceSector.GameTick(); UnityEngine.Time.realtimeSinceStartup += 0.1f; guard.Tick(); }
            Assert.False(guard.Active);
            Assert.Equal(hiveBefore, Hive(1).evolve.threat);

            // After the window the pin only stops rises: a lower threat is left alone, and a
            // higher one is pulled back to the snapshot.
            Hive(1).evolve.threat = hiveBefore - 50;
            guard.Tick();
            Assert.Equal(hiveBefore - 50, Hive(1).evolve.threat);
            Hive(1).evolve.threat = hiveBefore + 50;
            guard.Tick();
            Assert.Equal(hiveBefore, Hive(1).evolve.threat);

            // Once unpinned, one sector tick raises hive threat by 1 and Tick no longer undoes it.
            guard.UnpinSpaceThreat();
            GameMain.data.spaceSector.GameTick();
            guard.Tick();
            Assert.Equal(hiveBefore + 1, Hive(1).evolve.threat);
        }

        [Fact]
        public void AnUnloadEndsTheGuardAndItsPin()
        {
            Table.Landed("1 0 0 1 0");
            GameData save = GameMain.data;
            var guard = new ThreatGuard(5f);
            guard.SnapshotAll(Factory);
            guard.BeginGuard();
            // With no game data, Tick ends the guard. The two later ticks add 2 to threat, which
            // shows the space pin ended with it.
            GameMain.data = null;
            guard.Tick();
            Assert.False(guard.Active);
            GameMain.data = save;
            int threat = Hive(1).evolve.threat;
            for (int i = 0; i < 2; i++) { GameMain.data.spaceSector.GameTick(); guard.Tick(); }
            Assert.Equal(threat + 2, Hive(1).evolve.threat);
        }
    }
}
