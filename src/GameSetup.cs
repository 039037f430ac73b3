using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace RallaVel
{
    /// <summary>
    /// <para>Game settings per save file for the amount and value of scrap, the enemies, the traps,
    /// the quota, the deadline and the day length, all scaled by the size of the crew.</para>
    /// <para>With Normal chosen, only the crew's share applies. Otherwise the file's credits, quota,
    /// quota growth, days per quota and day length are written into the game's quota settings when
    /// the day's clock wakes up on the host, and the file's percentages multiply scrap, enemies,
    /// the spawn rate, mines, turrets and other traps.</para>
    /// <para>Other mods can add their own factors to a rule with <see cref="AddFactor"/>.</para>
    /// </summary>
    public static class GameSetup
    {
        // The vanilla values.
        internal const int NormalCredits = 60;
        internal const int NormalQuota = 130;
        internal const int NormalDays = 3;
        // The full length of a day in seconds at a multiplier of one.
        internal const int NormalDaySeconds = 700;

        // The named message that tells the clients how fast the clock runs.
        private const string DaySpeedMessage = "BaconFixer.DaySpeed";

        // The limits a client accepts for the clock speed the host sends.
        private const float MinDaySpeed = 0.2f;
        private const float MaxDaySpeed = 4f;

        // The least time between two sends of the clock speed.
        private const float SendInterval = 5f;

        internal const int MaxMoney = 1000000;

        internal const int MaxGrowth = 1000;

        // The upper limit of days per quota.
        internal const int MaxDays = 30;

        // The limits of the day length change, in percent.
        internal const int MinDayLength = -75;
        internal const int MaxDayLength = 400;

        // Caps on the percentages, so a mistake does not spawn a field of scrap or enemies.
        internal const int MaxScrapAmount = 2000;
        internal const int MaxPercent = 10000;

        // Traps spread beyond the game's own spots only when their factor is above this, and then
        // kept apart from one another and from the inside of the entrances.
        private const float SpreadAbove = 2.01f;
        private const float SpreadSpacing = 5f;
        private const float SpreadFromEntrance = 8f;

        internal const int MaxTrapsEach = 300;

        // The cap on an enemy power limit raised by the enemies rule.
        internal const int MaxEnemyPower = 400;

        // At this crew the day is as the settings say; a smaller crew gets more valuable scrap and
        // fewer enemies, a larger one more scrap and more enemies.
        internal const int BaseCrew = 4;
        internal const int MinCrew = 1;
        internal const int MaxCrew = 10;
        private const float CrewValueStep = 0.1f;
        private const float CrewAmountStep = 0.1f;

        private const float CrewFewerDanger = 0.1f, CrewMoreDanger = 0.05f;

        private static bool _presetActive;
        private static bool _hosting;
        private static bool _dayLengthChanged;
        private static int _daysPerQuota;
        private static float _nextSend;

        // The level whose spawn chance curves are scaled while a spawn method runs, and their
        // values before that, put back once it is done.
        private static SelectableLevel _spawnRateLevel;
        private static AnimationCurve _insideRate, _outsideRate, _daytimeRate;

        // Nested spawn methods are wrapped only once.
        private static int _spawnRateDepth;

        // The mines, turrets and other traps factors of the current day.
        private static Vector3 _trapFactors = Vector3.one;

        // The trap curves changed for the current day, with their originals.
        private static readonly List<KeyValuePair<IndoorMapHazard, AnimationCurve>> TrapCurves = new();

        // The factor by which each trap spawn's count was scaled.
        private static readonly Dictionary<IndoorMapHazard, float> TrapFactors = new();

        /// <summary>
        /// The day's scrap amount multiplier, as it stands while the game computes a day's scrap on the host.
        /// </summary>
        public static float ScrapAmountFactor => Factor(Rule.ScrapAmount, CurrentLevel());

        /// <summary>
        /// The day's scrap value multiplier, as it stands while the game computes a day's scrap on the host.
        /// </summary>
        public static float ScrapValueFactor => Factor(Rule.ScrapValue, CurrentLevel());

        private static float[] NewFactors()
        {
            var factors = new float[Enum.GetValues(typeof(Rule)).Length];
            for (int i = 0; i < factors.Length; i++)
            {
                factors[i] = 1f;
            }
            return factors;
        }

        private static List<Func<SelectableLevel, float>>[] NewExtraFactors()
        {
            var factors = new List<Func<SelectableLevel, float>>[Enum.GetValues(typeof(Rule)).Length];
            for (int i = 0; i < factors.Length; i++)
            {
                factors[i] = new List<Func<SelectableLevel, float>>();
            }
            return factors;
        }

        /// <summary>
        /// Adds a mod's factor to a rule, multiplied over the others. One that throws while asked is
        /// logged once and removed from the list.
        /// </summary>
        public static void AddFactor(Rule rule, Func<SelectableLevel, float> factor)
        {
            ExtraFactors[(int)rule].Add(factor);
        }

        private static readonly List<Func<SelectableLevel, float>>[] ExtraFactors = NewExtraFactors();
        private static readonly float[] SaveFactors = NewFactors();

        // The spawn methods around which the spawn rate is scaled.
        private static readonly string[] SpawnRateMethods =
        {
            "PlotOutEnemiesForNextHour", "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside", "PredictAllOutsideEnemies",
        };

        /// <summary>The crew's multiplier for a rule: 1 at the middle, below fewer and above more.</summary>
        internal static float CrewFactor(Rule rule, int crew)
        {
            int down = Math.Max(0, BaseCrew - crew), up = Math.Max(0, crew - BaseCrew);
            switch (rule)
            {
                // A smaller crew finds scrap worth more.
                case Rule.ScrapValue:
                    return 1f + CrewValueStep * down;
                // A larger crew finds more scrap.
                case Rule.ScrapAmount:
                    return 1f + CrewAmountStep * up;
                // The quota grows the same whatever the crew.
                case Rule.QuotaGrowth:
                    return 1f;
                // Enemies and traps: fewer for a smaller crew, more for a larger one.
                default:
                    return 1f - CrewFewerDanger * down + CrewMoreDanger * up;
            }
        }

        /// <summary>The level being generated for, from StartOfRound.</summary>
        internal static SelectableLevel CurrentLevel()
            => StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;

        /// <summary>
        /// A rule's day multiplier on the host: the save file's factor, including the crew's share,
        /// times every mod's factor for <paramref name="level"/>, each clamped to zero below.
        /// 1 when not hosting.
        /// </summary>
        internal static float Factor(Rule rule, SelectableLevel level)
        {
            if (!_hosting)
            {
                return 1f;
            }

            float factor = SaveFactors[(int)rule];
            var extras = ExtraFactors[(int)rule];
            for (int i = extras.Count - 1; i >= 0; i--)
            {
                try
                {
                    factor *= Mathf.Max(0f, extras[i](level));
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"GameSetup: a mod's {rule} factor failed and is now ignored: {error.Message}");
                    extras.RemoveAt(i);
                }
            }
            return factor;
        }

        internal static void Apply(Harmony harmony, ConfigFile config)
        {
            CarryOverFromBaconFixer(config);
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                Slots[slot] = new SlotSetup(config, slot);
            }
            harmony.PatchAll(typeof(GameSetup));

            // The spawn rate patches go after PatchAll, aimed at the game's spawn methods one at a time.
            var scaleSpawnRate = new HarmonyMethod(typeof(GameSetup), nameof(ScaleSpawnRate)) { priority = Priority.Last };
            var restoreSpawnRate = new HarmonyMethod(typeof(GameSetup), nameof(RestoreSpawnRate));
            foreach (string name in SpawnRateMethods)
            {
                MethodInfo original = AccessTools.Method(typeof(RoundManager), name);
                if (original != null)
                {
                    harmony.Patch(original, prefix: scaleSpawnRate, finalizer: restoreSpawnRate);
                }
                else
                {
                    Plugin.Log.LogWarning($"GameSetup: the game has no RoundManager.{name}, so enemy spawn rate leaves it alone");
                }
            }

            SpawnPace.Apply(harmony);
        }

        // Takes over the settings file of the earlier mod when this one has none of its own yet.
        private static void CarryOverFromBaconFixer(ConfigFile config)
        {
            string old = Path.Combine(Paths.ConfigPath, "baconfixer.gamesetup.cfg");
            if (File.Exists(config.ConfigFilePath) || !File.Exists(old))
            {
                return;
            }

            File.Copy(old, config.ConfigFilePath);
            config.Reload();
        }

        // One setup per save file.
        private static readonly SlotSetup[] Slots = new SlotSetup[3];

        internal static SlotSetup ForSlot(int slot)
            => slot >= 0 && slot < Slots.Length ? Slots[slot] : null;

        // Brings the quota, the deadline, the day length and the day's factors to what the host
        // chose for the save file being hosted.
        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "Awake")]
        static void ApplyRules(TimeOfDay __instance)
        {
            _dayLengthChanged = _hosting = _presetActive = false;
            SpawnPace.Stretch = 1f;
            for (int i = 0; i < SaveFactors.Length; i++)
            {
                SaveFactors[i] = 1f;
            }

            var network = GameNetworkManager.Instance;
            var slot = network != null && network.isHostingGame ? ForSlot(network.saveFileNum) : null;
            var quota = __instance.quotaVariables;
            if (slot == null || quota == null)
            {
                return;
            }

            _hosting = true;
            bool preset = slot.Preset.Value != Difficulty.Normal;
            if (preset)
            {
                int dayLength = Mathf.Clamp(slot.DayLengthPercent.Value, MinDayLength, MaxDayLength);
                quota.startingCredits = Mathf.Clamp(slot.Credits.Value, 0, MaxMoney);
                quota.startingQuota = Mathf.Clamp(slot.Quota.Value, 20, MaxMoney);
                quota.baseIncrease *= Mathf.Clamp(slot.GrowthPercent.Value, 0, MaxGrowth) / 100f;
                quota.deadlineDaysAmount = Mathf.Clamp(slot.DaysPerQuota.Value, 1, MaxDays);
                _daysPerQuota = quota.deadlineDaysAmount;
                _dayLengthChanged = dayLength != 0;
                __instance.globalTimeSpeedMultiplier *= 100f / (100 + dayLength);
                // A longer day stretches the spawn pacing along with it.
                if (dayLength > 0)
                {
                    SpawnPace.Stretch = (100 + dayLength) / 100f;
                }
                _presetActive = true;
            }

            // The crew's share applies whether or not a preset is on.
            int crew = slot.Crew;
            float valueCrew = CrewFactor(Rule.ScrapValue, crew);
            float amountCrew = CrewFactor(Rule.ScrapAmount, crew);
            float enemiesCrew = CrewFactor(Rule.Enemies, crew);
            SaveFactors[(int)Rule.ScrapAmount] = Host(slot.ScrapAmountPercent, MaxScrapAmount) * amountCrew;
            SaveFactors[(int)Rule.ScrapValue] = Host(slot.ScrapValuePercent) * valueCrew;
            SaveFactors[(int)Rule.Enemies] = Host(slot.EnemyPercent) * enemiesCrew;
            SaveFactors[(int)Rule.SpawnRate] = Host(slot.SpawnRatePercent) * enemiesCrew;
            SaveFactors[(int)Rule.Mines] = Host(slot.MinesPercent) * enemiesCrew;
            SaveFactors[(int)Rule.Turrets] = Host(slot.TurretsPercent) * enemiesCrew;
            SaveFactors[(int)Rule.Traps] = Host(slot.TrapsPercent) * enemiesCrew;
            string crewNote = $"scaled for {crew} (scrap value {valueCrew * 100f:0}%, scrap amount {amountCrew * 100f:0}%, enemies and traps {enemiesCrew * 100f:0}%)";

            if (preset)
            {
                Plugin.Log.LogInfo($"GameSetup: {slot.Preset.Value} on file {network.saveFileNum + 1}, {crewNote}: {quota.startingCredits} credits, " +
                    $"{quota.startingQuota} quota, {slot.GrowthPercent.Value}% growth, " +
                    $"{quota.deadlineDaysAmount} days, day length {slot.DayLengthPercent.Value:+0;-0;0}% " +
                    $"(clock speed {__instance.globalTimeSpeedMultiplier:0.###}), scrap {slot.ScrapAmountPercent.Value}% amount " +
                    $"{slot.ScrapValuePercent.Value}% value, enemies {slot.EnemyPercent.Value}% at a " +
                    $"{slot.SpawnRatePercent.Value}% spawn rate, mines {slot.MinesPercent.Value}%, " +
                    $"turrets {slot.TurretsPercent.Value}%, other traps {slot.TrapsPercent.Value}%");
            }
            else if (crew != BaseCrew)
            {
                Plugin.Log.LogInfo($"GameSetup: Normal on file {network.saveFileNum + 1}, {crewNote}");
            }

            // The multiplier a host's percent gives a rule, 1 unless a preset is on.
            float Host(ConfigEntry<int> percent, int max = MaxPercent)
                => preset ? Mathf.Clamp(percent.Value, 0, max) / 100f : 1f;
        }

        /// <summary>
        /// Multiplies the game's scrap amount and value by the day's factors while the scrap is
        /// spawned; the original values are put back afterward.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        static void ApplyScrapRules(RoundManager __instance, out Vector2 __state)
        {
            __state = new Vector2(__instance.scrapAmountMultiplier, __instance.scrapValueMultiplier);
            float amount = Factor(Rule.ScrapAmount, __instance.currentLevel);
            float value = Factor(Rule.ScrapValue, __instance.currentLevel);
            __instance.scrapAmountMultiplier *= amount;
            __instance.scrapValueMultiplier *= value;

            if (_hosting && (!Mathf.Approximately(amount, 1f) || !Mathf.Approximately(value, 1f)))
            {
                Plugin.Log.LogInfo($"GameSetup: scrap on {__instance.currentLevel?.PlanetName} at {amount * 100f:0}% amount and {value * 100f:0}% value");
            }
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        static void RestoreScrapRules(RoundManager __instance, Vector2 __state)
        {
            __instance.scrapAmountMultiplier = __state.x;
            __instance.scrapValueMultiplier = __state.y;
        }

        /// <summary>
        /// Multiplies the inside and outside enemy power limits on the host by the enemies rule,
        /// raising them no further than <see cref="MaxEnemyPower"/> unless they were already above it.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
        static void ApplyEnemyRules(RoundManager __instance)
        {
            if (!_hosting || !__instance.IsServer)
            {
                return;
            }

            float enemies = Factor(Rule.Enemies, __instance.currentLevel);
            if (Mathf.Approximately(enemies, 1f))
            {
                return;
            }

            __instance.currentMaxInsidePower = Mathf.Min(__instance.currentMaxInsidePower * enemies, Mathf.Max(__instance.currentMaxInsidePower, MaxEnemyPower));
            __instance.currentMaxOutsidePower = Mathf.Min(__instance.currentMaxOutsidePower * enemies, Mathf.Max(__instance.currentMaxOutsidePower, MaxEnemyPower));
        }

        static void ScaleSpawnRate(RoundManager __instance, MethodBase __originalMethod)
        {
            if (_spawnRateDepth++ > 0 || !_hosting)
            {
                return;
            }

            SelectableLevel level = __instance.currentLevel;
            if (level == null)
            {
                return;
            }

            float rate = Factor(Rule.SpawnRate, level);
            if (Mathf.Approximately(rate, 1f))
            {
                return;
            }

            _spawnRateLevel = level;
            _insideRate = level.enemySpawnChanceThroughoutDay;
            _outsideRate = level.outsideEnemySpawnChanceThroughDay;
            _daytimeRate = level.daytimeEnemySpawnChanceThroughDay;

            // Scaled copies while the spawn method runs; the originals go back once it is done.
            level.enemySpawnChanceThroughoutDay = Scaled(_insideRate, rate);
            level.outsideEnemySpawnChanceThroughDay = Scaled(_outsideRate, rate);
            level.daytimeEnemySpawnChanceThroughDay = Scaled(_daytimeRate, rate);

            if (__originalMethod.Name == "PredictAllOutsideEnemies")
            {
                Plugin.Log.LogInfo($"GameSetup: enemies on {level.PlanetName} come out at a {rate * 100f:0}% rate, up to {Factor(Rule.Enemies, level) * 100f:0}% of the moon's limit");
            }
        }

        private static void RestoreSpawnRate()
        {
            if (--_spawnRateDepth > 0 || _spawnRateLevel == null)
            {
                return;
            }

            _spawnRateLevel.enemySpawnChanceThroughoutDay = _insideRate;
            _spawnRateLevel.outsideEnemySpawnChanceThroughDay = _outsideRate;
            _spawnRateLevel.daytimeEnemySpawnChanceThroughDay = _daytimeRate;
            _spawnRateLevel = null;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects))]
        static void ScaleTraps(RoundManager __instance)
        {
            TrapCurves.Clear();
            SelectableLevel level = __instance.currentLevel;
            IndoorMapHazard[] hazards = level != null ? level.indoorMapHazards : null;
            if (!_hosting || hazards == null)
            {
                return;
            }

            _trapFactors = new Vector3(Factor(Rule.Mines, level), Factor(Rule.Turrets, level), Factor(Rule.Traps, level));
            foreach (IndoorMapHazard spawn in hazards)
            {
                GameObject trap = spawn?.hazardType != null ? spawn.hazardType.prefabToSpawn : null;
                if (trap == null || spawn.numberToSpawn == null)
                {
                    continue;
                }

                // Mines by the mines setting, turrets by the turrets setting, and other hazards by
                // the other traps setting.
                float factor = trap.GetComponentInChildren<Landmine>(true) != null ? _trapFactors.x
                    : trap.GetComponentInChildren<Turret>(true) != null ? _trapFactors.y
                    : trap.GetComponentInChildren<IIndoorMapHazard>(true) != null ? _trapFactors.z : 1f;
                if (Mathf.Approximately(factor, 1f))
                {
                    continue;
                }

                TrapCurves.Add(new KeyValuePair<IndoorMapHazard, AnimationCurve>(spawn, spawn.numberToSpawn));
                TrapFactors[spawn] = factor;
                spawn.numberToSpawn = Capped(Scaled(spawn.numberToSpawn, factor), MaxTrapsEach);
            }

            if (TrapCurves.Count > 0)
            {
                _spawnedBefore = SpawnedByName();
            }
        }

        // The number of each networked object by name before the traps were spawned, so the ones
        // spawned this time can be told apart.
        static Dictionary<string, int> _spawnedBefore;

        // The trap curves are put back once the game has spawned the traps, even if it threw partway
        // through, after spreading more where a large factor could not be met at the game's own spots.
        [HarmonyFinalizer, HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects))]
        static void RestoreTraps(RoundManager __instance)
        {
            if (TrapCurves.Count == 0)
            {
                return;
            }

            var spawnedNow = SpawnedByName();
            var report = new List<string>();
            var random = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 0x24F);
            foreach (var item in TrapCurves)
            {
                IndoorMapHazard spawn = item.Key;
                string name = spawn.hazardType.prefabToSpawn.name;
                spawnedNow.TryGetValue(name + "(Clone)", out int placed);
                _spawnedBefore.TryGetValue(name + "(Clone)", out int existing);
                int spawned = placed - existing;

                int spreadTo = 0;
                TrapFactors.TryGetValue(spawn, out float factor);
                int wanted = Mathf.Min(MaxTrapsEach, Mathf.RoundToInt(Average(item.Value) * factor));
                if (factor > SpreadAbove && spawned < wanted)
                {
                    try
                    {
                        spreadTo = Spread(__instance, spawn, wanted - spawned, random);
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogWarning($"GameSetup: spreading {name} failed: {error.Message}");
                    }
                }

                spawn.numberToSpawn = item.Value;
                report.Add(spreadTo > 0 ? $"{spawned} {name} at its spots and {spreadTo} spread out" : $"{spawned} {name}");
            }

            TrapCurves.Clear();
            TrapFactors.Clear();
            Plugin.Log.LogInfo($"GameSetup: traps on {__instance.currentLevel.PlanetName} at {_trapFactors.x * 100f:0}% mines, " +
                $"{_trapFactors.y * 100f:0}% turrets, {_trapFactors.z * 100f:0}% other traps: {string.Join(", ", report)}");
        }

        /// <summary>
        /// Places up to <paramref name="count"/> more mines or turrets of a hazard at the inside AI
        /// nodes, in an order shuffled by <paramref name="random"/>: on the navmesh, apart from the
        /// traps of the same kind and from the inside of the entrances, turned and set against a
        /// wall the way the hazard type asks for. Returns the number placed.
        /// </summary>
        static int Spread(RoundManager round, IndoorMapHazard hazard, int count, System.Random random)
        {
            var trap = hazard.hazardType;
            GameObject prefab = trap.prefabToSpawn;
            bool landmine = prefab.GetComponentInChildren<Landmine>(true) != null;
            bool turret = prefab.GetComponentInChildren<Turret>(true) != null;
            if (!landmine && !turret || count <= 0 || round.insideAINodes == null || round.insideAINodes.Length == 0)
            {
                return 0;
            }

            // Not in a mineshaft unless the hazard type allows it.
            if (round.currentDungeonType == 4 && !trap.allowInMineshaft)
            {
                return 0;
            }

            var taken = new List<Vector3>();
            foreach (var existing in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (existing.name == prefab.name + "(Clone)")
                {
                    taken.Add(existing.transform.position);
                }
            }

            // Kept away from the inside of the entrances.
            var doors = new List<Vector3>();
            foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (entrance != null && !entrance.isEntranceToBuilding && entrance.entrancePoint != null)
                {
                    doors.Add(entrance.entrancePoint.position);
                }
            }

            var props = round.mapPropsContainer != null ? round.mapPropsContainer.transform : null;
            int placed = 0;
            var nodes = new List<GameObject>(round.insideAINodes);
            for (int i = nodes.Count - 1; i > 0; i--)
            {
                int j = random.Next(0, i + 1);
                (nodes[i], nodes[j]) = (nodes[j], nodes[i]);
            }
            foreach (GameObject node in nodes)
            {
                if (placed >= count)
                {
                    break;
                }

                if (node == null || !NavMesh.SamplePosition(node.transform.position, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                {
                    continue;
                }

                Vector3 spot = hit.position;
                if (taken.Exists(other => Vector3.Distance(other, spot) < SpreadSpacing) ||
                    doors.Exists(door => Vector3.Distance(door, spot) < SpreadFromEntrance))
                {
                    continue;
                }

                GameObject spawned = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity, props);
                if (trap.spawnFacingAwayFromWall)
                {
                    spawned.transform.eulerAngles = new Vector3(0f, round.YRotationThatFacesTheFarthestFromPosition(spot + Vector3.up * 0.2f, 25f, 6));
                }
                else if (trap.spawnFacingWall)
                {
                    spawned.transform.eulerAngles = new Vector3(0f, round.YRotationThatFacesTheNearestFromPosition(spot + Vector3.up * 0.2f, 25f, 6));
                }
                else
                {
                    spawned.transform.eulerAngles = new Vector3(spawned.transform.eulerAngles.x, random.Next(0, 360), spawned.transform.eulerAngles.z);
                }

                // Moved back against the wall behind it when the hazard type asks for that, and
                // turned flush with it when it asks for that too.
                if (trap.spawnWithBackToWall && Physics.Raycast(spawned.transform.position, -spawned.transform.forward, out RaycastHit hitWall, 100f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    spawned.transform.position = hitWall.point;
                    if (trap.spawnWithBackFlushAgainstWall)
                    {
                        spawned.transform.forward = hitWall.normal;
                        spawned.transform.eulerAngles = new Vector3(0f, spawned.transform.eulerAngles.y, 0f);
                    }
                }

                var networked = spawned.GetComponent<NetworkObject>();
                if (networked == null)
                {
                    UnityEngine.Object.Destroy(spawned);
                    break;
                }

                networked.Spawn(true);
                taken.Add(spot);
                placed++;
            }

            return placed;
        }

        /// <summary>Mean value of a curve over its range, the count it asks for on average.</summary>
        private static float Average(AnimationCurve curve)
        {
            float sum = 0f;
            const int samples = 64;
            for (int i = 0; i < samples; i++)
            {
                sum += Mathf.Max(0f, curve.Evaluate((i + 0.5f) / samples));
            }

            return sum / samples;
        }

        private static Dictionary<string, int> SpawnedByName()
        {
            var counts = new Dictionary<string, int>();
            foreach (var existing in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                counts.TryGetValue(existing.name, out int n);
                counts[existing.name] = n + 1;
            }

            return counts;
        }

        /// <summary>
        /// Clamps a curve's keys at a cap, with flat tangents where clamped, which changes nothing of
        /// a curve that never rises this high.
        /// </summary>
        private static AnimationCurve Capped(AnimationCurve curve, float cap)
        {
            if (curve == null)
            {
                return null;
            }

            var keys = curve.keys;
            bool changed = false;
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i].value > cap)
                {
                    keys[i].value = cap;
                    keys[i].inTangent = keys[i].outTangent = 0f;
                    changed = true;
                }
            }

            return changed ? new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode } : curve;
        }

        private static AnimationCurve Scaled(AnimationCurve curve, float factor)
        {
            if (curve == null)
            {
                return null;
            }

            var keys = curve.keys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].value *= factor;
                keys[i].inTangent *= factor;
                keys[i].outTangent *= factor;
            }

            return new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), "Start")]
        static void ListenForDaySpeed()
        {
            NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(DaySpeedMessage, ReceiveDaySpeed);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SyncTimeClientRpc))]
        static void SendDaySpeed(TimeOfDay __instance)
        {
            // Sent along with the game's time syncs, at most once per interval, while the day length is changed.
            if (!_dayLengthChanged || !__instance.IsServer || Time.unscaledTime < _nextSend)
            {
                return;
            }

            _nextSend = Time.unscaledTime + SendInterval;
            using FastBufferWriter writer = new(4, Allocator.Temp);
            writer.WriteValueSafe(__instance.globalTimeSpeedMultiplier);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(DaySpeedMessage, writer, NetworkDelivery.Reliable);
        }

        static void ReceiveDaySpeed(ulong sender, FastBufferReader message)
        {
            message.ReadValueSafe(out float speed);
            TimeOfDay time = TimeOfDay.Instance;
            if (time != null && !time.IsServer)
            {
                time.globalTimeSpeedMultiplier = Mathf.Clamp(speed, MinDaySpeed, MaxDaySpeed);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        static void ScaleQuotaGrowth(TimeOfDay __instance, out float __state)
        {
            __state = float.NaN;
            QuotaSettings quota = __instance.quotaVariables;
            if (!__instance.IsServer || quota == null)
            {
                return;
            }

            float growth = Factor(Rule.QuotaGrowth, null);
            if (Mathf.Approximately(growth, 1f))
            {
                return;
            }

            __state = quota.baseIncrease;
            quota.baseIncrease *= growth;
            Plugin.Log.LogInfo($"GameSetup: the quota grows at {growth * 100f:0}% this time");
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        static void RestoreQuotaGrowth(TimeOfDay __instance, float __state)
        {
            if (!float.IsNaN(__state) && __instance.quotaVariables != null)
            {
                __instance.quotaVariables.baseIncrease = __state;
            }
        }

        // Sends the clients the deadline of the new quota at the file's days per quota.
        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
        static void SyncDeadline(TimeOfDay __instance)
        {
            if (_presetActive && __instance.IsServer)
            {
                __instance.SyncTimeClientRpc(__instance.globalTime, (int)(__instance.totalTime * _daysPerQuota));
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetBuyingRateForDay))]
        static void SyncBuyingRate(TimeOfDay __instance)
        {
            var round = StartOfRound.Instance;
            if (_presetActive && round != null && __instance.IsServer && round.IsSpawned)
            {
                round.SyncCompanyBuyingRateClientRpc(round.companyBuyingRate);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), "Start")]
        static void BuildPanel(MenuManager __instance)
        {
            GameSetupPanel.Build(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MenuManager), nameof(MenuManager.ClickHostButton))]
        static void RefreshOnHostScreen()
        {
            GameSetupPanel.Close();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SaveFileUISlot), nameof(SaveFileUISlot.SetFileToThis))]
        static void OpenOnFileChosen()
        {
            GameSetupPanel.Open();
        }
    }
}
