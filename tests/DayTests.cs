/*
 * Hosts files through the example host and checks that their rules reach the game. On hosting that
 * means the quota settings and clock speed; once landed, it means scrap, enemy power, spawn
 * curves, traps, time syncs and quota growth. Game keeps one Host with its clock, round and
 * settings for the whole run, so tests that alter shared state, such as a level's curves or the
 * growth factor, restore it in finally blocks. Game.Hosting picks the file and preset at crew size
 * 4 before its changes, so the crew share stays out of the numbers unless a test sets another
 * size.
 */
using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RallaVel.Tests
{
    public class DayTests
    {
        private static float _growth = 1f;

        /// <summary>
        /// Registered once per run, since GameSetup keeps its factors for the whole process. The
        /// lambda reads _growth on each call, and _growth stays 1 except in the quota test.
        /// </summary>
        static DayTests()
        {
            GameSetup.AddFactor(Rule.QuotaGrowth, level => _growth);
        }

        private static TimeOfDay Clock => Game.Host.Clock;
        private static RoundManager Round => Game.Host.Round;

        /// <summary>
        /// Packs the four quota settings a file's rules set into one tuple, so one assert compares
        /// them all.
        /// </summary>
        private static (int, int, float, int) Quota(TimeOfDay clock)
            => (clock.quotaVariables.startingCredits, clock.quotaVariables.startingQuota, clock.quotaVariables.baseIncrease,
                clock.quotaVariables.deadlineDaysAmount);

        /// <summary>
        /// The same value at both ends and between, so a scaled count is easy to predict.
        /// </summary>
        private static AnimationCurve Flat(float value) => new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, value));

        /// <summary>
        /// Hard at crew 4 gives credits 30, quota 200, increase 150, 3 days and mines at 150%. Its
        /// shorter day gives a clock multiplier of 100/90.
        /// </summary>
        [Fact]
        public void AHostedFilesRulesReachTheGamesQuotaSettingsAndClock()
        {
            string hosted = Game.Hosting(1, "HARD");
            Assert.Equal((30, 200, 150f, 3), Quota(Clock));
            Assert.Equal(100f / 90f, Clock.globalTimeSpeedMultiplier, 4);
            Assert.Equal(1.5f, GameSetup.Factor(Rule.Mines, null));
            Assert.Contains("GameSetup: Hard on file 1, scaled for 4", hosted);
        }

        /// <summary>
        /// At crew 2 the quota settings stay the game's own 60, 130, 100 and 3. Only the crew share
        /// moves scrap value to 120% and turrets to 80%.
        /// </summary>
        [Fact]
        public void ANormalFileGetsTheCrewsShareAlone()
        {
            string hosted = Game.Hosting(1, "NORMAL", "type Scaled for 2");
            Assert.Equal((60, 130, 100f, 3), Quota(Clock));
            Assert.Equal(1f, Clock.globalTimeSpeedMultiplier);
            Assert.Equal(1.2f, GameSetup.ScrapValueFactor, 4);
            Assert.Equal(0.8f, GameSetup.Factor(Rule.Turrets, null), 4);
            Assert.Contains("GameSetup: Normal on file 1, scaled for 2 (scrap value 120%, scrap amount 100%, enemies and traps 80%)", hosted);
        }

        /// <summary>
        /// One player gets scrap value 130%, amount unchanged and enemies 70%. Ten players get
        /// scrap amount 160% and traps 130%, with value and quota growth unchanged.
        /// </summary>
        [Fact]
        public void TheCrewsShareFollowsTheCrewsSize()
        {
            Assert.Equal((1.3f, 1f, 0.7f), (GameSetup.CrewFactor(Rule.ScrapValue, 1), GameSetup.CrewFactor(Rule.ScrapAmount, 1),
                GameSetup.CrewFactor(Rule.Enemies, 1)));
            Assert.Equal((1f, 1.6f, 1.3f, 1f), (GameSetup.CrewFactor(Rule.ScrapValue, 10), GameSetup.CrewFactor(Rule.ScrapAmount, 10),
                GameSetup.CrewFactor(Rule.Traps, 10), GameSetup.CrewFactor(Rule.QuotaGrowth, 10)));
        }

        /// <summary>
        /// The entries are set directly rather than typed, so these are the limits applied when
        /// hosting: credits -5 become 0, quota 5 becomes 20, and growth 5000% becomes an increase
        /// of 1000. Likewise 99 days become 30, a 900% day gives a multiplier of 0.2, and 5000%
        /// scrap amount gives a factor of 20.
        /// </summary>
        [Fact]
        public void ValuesPastALimitInTheSettingsFileComeClamped()
        {
            Game.Run("hostscreen", "file 1", "click CUSTOM");
            SlotSetup file1 = GameSetup.ForSlot(0);
            file1.Credits.Value = -5;
            file1.Quota.Value = 5;
            file1.GrowthPercent.Value = 5000;
            file1.DaysPerQuota.Value = 99;
            file1.DayLengthPercent.Value = 900;
            file1.ScrapAmountPercent.Value = 5000;
            Game.Run("host");
            Assert.Equal((0, 20, 1000f, 30), Quota(Clock));
            Assert.Equal(0.2f, Clock.globalTimeSpeedMultiplier, 4);
            Assert.Equal(20f, GameSetup.ScrapAmountFactor, 4);
        }

        /// <summary>
        /// While not hosting, a new TimeOfDay keeps the game's quota settings even right after
        /// Brutal was hosted, and factors read 1. Save number 3 gets the same.
        /// </summary>
        [Fact]
        public void AClientOrAFileOutOfRangeGetsNothing()
        {
            Game.Hosting(1, "BRUTAL");
            GameNetworkManager.Instance.isHostingGame = false;
            var client = new GameObject("Client").AddComponent<TimeOfDay>();
            Assert.Equal((60, 130, 100f, 3), Quota(client));
            Assert.Equal(1f, GameSetup.Factor(Rule.Enemies, null));

            GameNetworkManager.Instance.isHostingGame = true;
            GameNetworkManager.Instance.saveFileNum = 3;
            Game.Run("host");
            Assert.Equal((60, 130, 100f, 3), Quota(Clock));
            Assert.Equal(1f, GameSetup.Factor(Rule.Enemies, null));
        }

        /// <summary>
        /// With 200% amount and 150% value, landing gives 26 pieces worth $1950. The game's own
        /// multipliers are printed back at 1 after spawning.
        /// </summary>
        [Fact]
        public void ScrapSpawnsAtTheDaysFactorsAndTheMultipliersGoBack()
        {
            Game.Hosting(1, "NORMAL", "type Scrap amount 200", "type Scrap value 150");
            Assert.Contains("scrap: 26 pieces worth $1950; multipliers back at 1 amount, 1 value", Game.Run("land"));
        }

        /// <summary>
        /// At 150% the powers print as 15 and 12. A max of 300 would become 450 and stops at 400,
        /// while 500, already above 400, is left as it is.
        /// </summary>
        [Fact]
        public void EnemyPowerIsMultipliedButRaisedNoHigherThan400()
        {
            Game.Hosting(1, "NORMAL", "type Enemies 150");
            Assert.Contains("enemy power: 15 inside, 12 outside", Game.Run("land"));

            Round.currentLevel.maxEnemyPowerCount = 300f;
            Round.currentLevel.maxOutsideEnemyPowerCount = 500f;
            Round.RefreshEnemiesList();
            Assert.Equal((400f, 500f), (Round.currentMaxInsidePower, Round.currentMaxOutsidePower));
        }

        /// <summary>
        /// The rate applies only while a spawn method runs: once landing is over, the inside curve
        /// reads its own 2 at its middle.
        /// </summary>
        [Fact]
        public void SpawnChanceCurvesAreScaledWhileEachSpawnMethodRuns()
        {
            Game.Hosting(1, "NORMAL", "type Enemy spawn rate 150");
            Assert.Contains("12 enemies inside, 14 outside and 14 by day (28 outside foretold)", Game.Run("land"));
            Assert.Equal(2f, Round.currentLevel.enemySpawnChanceThroughoutDay.Evaluate(0.5f));
        }

        /// <summary>
        /// Flat curves of 2 at 150% predict 3 an hour on each of the two curves over 7 hours, 42 in
        /// all; scaling twice would give 4.5 an hour. After the null curve makes prediction throw,
        /// the inside and daytime curves are still the same objects. The next hour still adds 2 ×
        /// 1.5 = 3 inside.
        /// </summary>
        [Fact]
        public void NestedSpawnMethodsScaleOnceAndTheCurvesGoBackWhenOneThrows()
        {
            Game.Hosting(1, "NORMAL", "type Enemy spawn rate 150");
            Game.Run("land");
            SelectableLevel level = Round.currentLevel;
            level.outsideEnemySpawnChanceThroughDay = level.daytimeEnemySpawnChanceThroughDay = Flat(2f);
            Round.PredictAllOutsideEnemies();
            Assert.Equal(7 * (3 + 3), Round.predictedOutsideEnemies);

            AnimationCurve inside = level.enemySpawnChanceThroughoutDay, daytime = level.daytimeEnemySpawnChanceThroughDay;
            level.outsideEnemySpawnChanceThroughDay = null;
            Assert.Throws<NullReferenceException>(() => Round.PredictAllOutsideEnemies());
            Assert.Same(inside, level.enemySpawnChanceThroughoutDay);
            Assert.Same(daytime, level.daytimeEnemySpawnChanceThroughDay);
            int before = Round.insideEnemies;
            Round.PlotOutEnemiesForNextHour();
            Assert.Equal(before + 3, Round.insideEnemies);
        }

        /// <summary>
        /// 3 mines at 150% is 4.5, which comes out as 4; 2 turrets or 2 spike traps give 3.
        /// </summary>
        [Fact]
        public void TrapCountsFollowTheirFactors()
        {
            Game.Hosting(1, "NORMAL");
            Assert.Contains("traps: 3 Landmine, 2 TurretContainer, 2 SpikeRoofTrapHazard", Game.Run("land"));
            Game.Hosting(1, "NORMAL", "type Mines 150", "type Turrets 150", "type Other traps 150");
            Assert.Contains("GameSetup: traps on Example at 150% mines, 150% turrets, 150% other traps: " +
                "4 Landmine, 3 TurretContainer, 3 SpikeRoofTrapHazard", Game.Run("land"));
        }

        [Fact]
        public void AboveTwiceTheCountMinesAndTurretsSpreadApartFromEachOtherAndTheEntrance()
        {
            Game.Hosting(1, "NORMAL", "type Mines 500", "type Turrets 500");
            Assert.Contains("10 Landmine at its spots and 5 spread out, 0 TurretContainer at its spots and 10 spread out", Game.Run("land"));

            Vector3 door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Single().entrancePoint.position;
            foreach (string kind in new[] { "Landmine(Clone)", "TurretContainer(Clone)" })
            {
                Vector3[] placed = UnityEngine.Object.FindObjectsOfType<NetworkObject>().Where(trap => trap.name == kind)
                    .Select(trap => trap.transform.position).ToArray();
                Assert.All(placed, at => Assert.True(Vector3.Distance(at, door) >= 8f));
                // The predicate also matches at itself, so Single means no other trap of its kind
                // lies within 5 units.
                Assert.All(placed, at => Assert.Single(placed, other => Vector3.Distance(at, other) < 5f));
            }
        }

        /// <summary>
        /// A flat 5 at 10000% asks for 500 spikes, and 400 spots leave room past 300. So the 300
        /// seen is the cap, not the spots running out.
        /// </summary>
        [Fact]
        public void NoMoreThan300OfAKindAndTheCurvesGoBackEvenWhenPlacementThrows()
        {
            Game.Hosting(1, "NORMAL", "type Other traps 10000");
            Game.Run("land");
            IndoorMapHazard spikes = Round.currentLevel.indoorMapHazards[2];
            AnimationCurve original = spikes.numberToSpawn;
            try
            {
                spikes.numberToSpawn = Flat(5f);
                Round.trapSpots = Enumerable.Range(0, 400).Select(i => new GameObject("Spot").transform).ToArray();
                int before = Spikes();
                Round.SpawnMapObjects();
                Assert.Equal(300, Spikes() - before);

                // Assert.Same shows the first spawn already set this curve back. The hazard added
                // next makes the spawn throw, and the curve must come back then too.
                AnimationCurve five = spikes.numberToSpawn;
                var broken = new IndoorMapHazard { hazardType = new IndoorMapHazardType(), numberToSpawn = Flat(1f) };
                Round.currentLevel.indoorMapHazards = Round.currentLevel.indoorMapHazards.Append(broken).ToArray();
                Assert.Throws<ArgumentException>(() => Round.SpawnMapObjects());
                Assert.Same(five, spikes.numberToSpawn);
            }
            finally
            {
                spikes.numberToSpawn = original;
            }
        }

        private static int Spikes()
            => UnityEngine.Object.FindObjectsOfType<NetworkObject>().Count(trap => trap.name == "SpikeRoofTrapHazard(Clone)");

        /// <summary>
        /// A day 100% longer sends the day speed after each time sync; the usual length sends none.
        /// </summary>
        [Fact]
        public void ALongerDaysClockSpeedGoesWithTheTimeSyncs()
        {
            Game.Hosting(1, "NORMAL", "type Day length 100");
            Assert.Contains("SyncTimeClientRpc(100, 2100), BaconFixer.DaySpeed, SyncTimeClientRpc(200, 2100), BaconFixer.DaySpeed", Game.Run("land"));
            Game.Hosting(1, "NORMAL");
            Assert.DoesNotContain("BaconFixer.DaySpeed", Game.Run("land"));
        }

        /// <summary>
        /// At most one send goes out per 5 unscaled seconds. On receiving one, the host keeps its
        /// own 0.5 from a day twice as long, while a client takes the speed clamped to 0.2 to 4.
        /// </summary>
        [Fact]
        public void TheDaySpeedGoesOnceIn5SecondsAndOnlyAClientTakesItClamped()
        {
            Game.Hosting(1, "NORMAL", "type Day length 100");
            var sent = NetworkManager.Singleton.Sent;
            sent.Clear();
            Time.unscaledTime += 10f;
            Clock.SyncTimeClientRpc(0f, 0);
            Clock.SyncTimeClientRpc(0f, 0);
            Assert.Single(sent, "BaconFixer.DaySpeed");
            Time.unscaledTime += 5f;
            Clock.SyncTimeClientRpc(0f, 0);
            Assert.Equal(2, sent.Count(message => message == "BaconFixer.DaySpeed"));

            Send(3f);
            Assert.Equal(0.5f, Clock.globalTimeSpeedMultiplier);
            Clock.IsServer = false;
            Send(10f);
            Assert.Equal(4f, Clock.globalTimeSpeedMultiplier);
            Send(0.01f);
            Assert.Equal(0.2f, Clock.globalTimeSpeedMultiplier);
            Clock.IsServer = true;
        }

        /// <summary>
        /// The 4-byte writer holds the one float, and using frees its Temp allocation.
        /// </summary>
        private static void Send(float speed)
        {
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            writer.WriteValueSafe(speed);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll("BaconFixer.DaySpeed", writer);
        }

        /// <summary>
        /// The game plots inside rounds every other hour of 7. On a day twice as long they come
        /// each hour, while outside spawns stay at 7 either way.
        /// </summary>
        [Fact]
        public void OnALongerDayTheInsideRoundsKeepTheGamesPace()
        {
            Game.Hosting(1, "NORMAL");
            string normal = Game.Run("land");
            Assert.Contains("inside rounds at hours 0, 2, 4, 6 of 7", normal);
            Game.Hosting(1, "NORMAL", "type Day length 100");
            string longer = Game.Run("land");
            Assert.Contains("inside rounds at hours 0, 1, 2, 3, 4, 5, 6 of 7", longer);
            Assert.Contains("7 outside", normal);
            Assert.Contains("7 outside", longer);

            // At +20% the rounds come 5/3 hours apart, whole hours kept on each day alike.
            Game.Hosting(1, "EASY");
            Assert.Contains("inside rounds at hours 0, 1, 3, 5, 6 of 7", Game.Run("land"));
            Assert.Contains("inside rounds at hours 0, 1, 3, 5, 6 of 7", Game.Run("land"));
        }

        /// <summary>
        /// Hard with a mod's growth factor of 2 gives a $500 quota, and baseIncrease is back at 150
        /// afterwards, so the factor did not stay in the settings. Hard also sends its deadline
        /// time and buying rate to the clients, which Normal does not.
        /// </summary>
        [Fact]
        public void ANewQuotaGrowsByOtherModsFactorsOnceAndAPresetsDeadlineAndRateReachTheClients()
        {
            Game.Hosting(1, "HARD");
            // Read by the factor from the static constructor; the finally block puts it back so
            // later quotas see 1.
            _growth = 2f;
            string quota;
            try
            {
                quota = Game.Run("quota");
            }
            finally
            {
                _growth = 1f;
            }
            Assert.Contains("new quota $500", quota);
            Assert.Equal(150f, Clock.quotaVariables.baseIncrease);
            Assert.Contains("SyncTimeClientRpc(0, 2100)", quota);
            Assert.Contains("SyncCompanyBuyingRateClientRpc(0.3)", quota);

            Game.Hosting(1, "NORMAL");
            Assert.DoesNotContain("to the clients", Game.Run("quota"));
        }
    }
}
