using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RallaVel;

/// <summary>
///     One file's numbers before the player touches them. Easy gives the crew a lower quota, more time and
///     more credits; Brutal gives them no credits. The percentages sit at 100.
/// </summary>
sealed class PresetValues
{
    internal int Credits = 60;
    internal int Quota = 130;
    internal int Growth = 100;
    internal int Days = 3;
    internal int DayLength = 0;
    internal int ScrapAmount = 100;
    internal int ScrapValue = 100;
    internal int Enemies = 100;
    internal int SpawnRate = 100;
    internal int Mines = 100;
    internal int Turrets = 100;
    internal int Traps = 100;

    internal static PresetValues For(Difficulty preset)
    {
        switch (preset)
        {
            case Difficulty.Easy:
                return new PresetValues { Credits = 150, Quota = 100, Growth = 75, Days = 4, DayLength = 20,
                    Enemies = 75, SpawnRate = 75, Mines = 50, Turrets = 50, Traps = 50 };
            case Difficulty.Hard:
                return new PresetValues { Credits = 30, Quota = 200, Growth = 150, Days = 3, DayLength = -10,
                    Enemies = 125, SpawnRate = 125, Mines = 150, Turrets = 150, Traps = 150 };
            case Difficulty.Brutal:
                return new PresetValues { Credits = 0, Quota = 250, Growth = 200, Days = 3, DayLength = -20,
                    Enemies = 200, SpawnRate = 200, Mines = 200, Turrets = 200, Traps = 200 };
            default:
                // Normal and Custom both land here, with the game's own values.
                return new PresetValues();
        }
    }
}

/// <summary>
///     One save file's worth of the shell's settings. Every file gets its own so a new game can be
///     balanced without touching the ones already working. <c>ScaledFor</c> sets the number of people
///     the save is balanced for.
/// </summary>
sealed class SlotSetup
{
    internal readonly int Slot;

    internal readonly ConfigEntry<Difficulty> Preset;
    internal readonly ConfigEntry<int> Credits;
    internal readonly ConfigEntry<int> Quota;
    internal readonly ConfigEntry<int> GrowthPercent;
    internal readonly ConfigEntry<int> DaysPerQuota;
    internal readonly ConfigEntry<int> DayLengthPercent;
    internal readonly ConfigEntry<int> ScrapAmountPercent;
    internal readonly ConfigEntry<int> ScrapValuePercent;
    internal readonly ConfigEntry<int> EnemyPercent;
    internal readonly ConfigEntry<int> SpawnRatePercent;
    internal readonly ConfigEntry<int> MinesPercent;
    internal readonly ConfigEntry<int> TurretsPercent;
    internal readonly ConfigEntry<int> TrapsPercent;
    internal readonly ConfigEntry<int> ScaledFor;

    /// <summary>
    /// A value in the file outside 1 to 10 counts as the nearer end.
    /// </summary>
    internal int Crew => Mathf.Clamp(ScaledFor.Value, GameSetup.MinCrew, GameSetup.MaxCrew);

    internal SlotSetup(ConfigFile file, int slot)
    {
        Slot = slot;
        var scope = $"File {slot + 1}";

        // Difficulty is bound first because the other defaults are read from it. Defaults apply
        // only to entries the file lacks, so a later change of difficulty reaches them only
        // through Choose.
        Preset = file.Bind(scope, "Difficulty", Difficulty.Normal,
            "Easy, Normal, Hard, Brutal or Custom. Normal leaves the game's values alone.");

        // Fresh entries start from the chosen difficulty's values.
        var w = PresetValues.For(Preset.Value);
        Credits = file.Bind(scope, "Starting credits", w.Credits, "Credits on a new save.");
        Quota = file.Bind(scope, "Starting quota", w.Quota, "First quota on a new save.");
        GrowthPercent = file.Bind(scope, "Quota growth percent", w.Growth,
            "How fast the quota grows. 100 is the game's speed.");
        DaysPerQuota = file.Bind(scope, "Days per quota", w.Days,
            "Days the crew gets to reach each quota.");
        DayLengthPercent = file.Bind(scope, "Day length percent", w.DayLength,
            "How much longer or shorter each day is. 0 is the game's length, 20 is 20% longer, -20 is "
            + "20% shorter. On a longer day the monsters inside keep the game's own pace and the ones "
            + "outside come only a little later.");
        ScrapAmountPercent = file.Bind(scope, "Scrap amount percent", w.ScrapAmount,
            "How much scrap spawns, on top of weather bonuses. 100 is normal.");
        ScrapValuePercent = file.Bind(scope, "Scrap value percent", w.ScrapValue,
            "What scrap sells for, on top of weather bonuses. 100 is normal.");
        EnemyPercent = file.Bind(scope, "Enemies percent", w.Enemies,
            "How many enemies a moon can hold at once. 100 is normal.");
        SpawnRatePercent = file.Bind(scope, "Enemy spawn rate percent", w.SpawnRate,
            "How many enemies come out each hour, so attacks start sooner. Enemies percent still caps how "
            + "many a moon holds. 100 is normal.");
        MinesPercent = file.Bind(scope, "Mines percent", w.Mines,
            "How many mines an interior gets. 0 is none, 100 is normal.");
        TurretsPercent = file.Bind(scope, "Turrets percent", w.Turrets,
            "How many turrets an interior gets. 0 is none, 100 is normal.");
        TrapsPercent = file.Bind(scope, "Other traps percent", w.Traps,
            "How many spike traps an interior gets, and traps from mods that the game counts as hazards. "
            + "0 is none, 100 is normal.");
        ScaledFor = file.Bind(scope, "Scaled for players", GameSetup.BaseCrew,
            "How many players this save is balanced for, 1 to 10, on top of the difficulty. Each player "
            + "under 4 makes scrap worth 10% more and brings 10% fewer enemies and traps. Each player over "
            + "4 adds 10% more scrap and 5% more enemies and traps. 4 changes nothing.");
    }

    internal void Choose(Difficulty preset)
    {
        Preset.Value = preset;

        // Custom is the player's own numbers. Every other name fills in its own values.
        if (preset == Difficulty.Custom)
            return;

        // Custom has returned before this point, so its numbers survive a switch to Custom. Every
        // other choice overwrites all twelve values.
        var w = PresetValues.For(preset);
        Credits.Value = w.Credits;
        Quota.Value = w.Quota;
        GrowthPercent.Value = w.Growth;
        DaysPerQuota.Value = w.Days;
        DayLengthPercent.Value = w.DayLength;
        ScrapAmountPercent.Value = w.ScrapAmount;
        ScrapValuePercent.Value = w.ScrapValue;
        EnemyPercent.Value = w.Enemies;
        SpawnRatePercent.Value = w.SpawnRate;
        MinesPercent.Value = w.Mines;
        TurretsPercent.Value = w.Turrets;
        TrapsPercent.Value = w.Traps;
    }
}

public static class GameSetup
{
    // The game's own values for a fresh save: 60 credits, a quota of 130 and 3 days.
    internal const int NormalCredits = 60;
    internal const int NormalQuota = 130;
    internal const int NormalDays = 3;

    // How long the game's own day is, so a longer or shorter one can be expressed as a percentage.
    internal const int NormalDaySeconds = 700;
    private const string DaySpeedMessage = "BaconFixer.DaySpeed";
    private const float MinDaySpeed = 0.2f;
    private const float MaxDaySpeed = 4f;

    // How often a day that was changed is sent again after the game has set its own speed, so a
    // client that joined mid-day is not stuck in the day it met.
    private const float SendInterval = 5f;

    // ---- Balance for the number of people playing -----------------------------------------

    // The crew size is the host's, set per save file, and applies on top of the difficulty, Normal
    // included.

    /// <summary>The number of players the balance was built for. Everything is neutral here.</summary>
    internal const int BaseCrew = 4;
    internal const int MinCrew = 1;
    internal const int MaxCrew = 10;
    private const float CrewValueStep = 0.1f;
    private const float CrewAmountStep = 0.1f;
    private const float CrewFewerDanger = 0.1f;
    private const float CrewMoreDanger = 0.05f;

    private static bool _presetActive;
    private static bool _hosting;
    private static bool _dayLengthChanged;
    private static int _daysPerQuota;
    private static float _nextSend;

    /// <summary>
    /// There are three save files, indexed 0 to 2.
    /// </summary>
    private static readonly SlotSetup[] Slots = new SlotSetup[3];

    // Indexed by <see cref="Rule" />. A factor counts only while hosting, so nothing of a save file's
    // affects the shell.
    private static readonly float[] SaveFactors = NewFactors();
    private static readonly List<Func<SelectableLevel, float>>[] ExtraFactors = NewExtraFactors();

    // The methods that read a moon's enemy spawn curves. Each is wrapped so the curves are scaled for
    // its run and put back afterwards, which keeps them from compounding across rounds.
    private static readonly string[] SpawnRateMethods =
    {
        "PlotOutEnemiesForNextHour",
        "SpawnEnemiesOutside",
        "SpawnDaytimeEnemiesOutside",
        "PredictAllOutsideEnemies",
    };

    // The trap curves changed for the current placement, with the game's own to put back.
    private static readonly List<KeyValuePair<IndoorMapHazard, AnimationCurve>> TrapCurves =
        new List<KeyValuePair<IndoorMapHazard, AnimationCurve>>();

    /// <summary>
    /// ScaleTraps keeps these for the log line in RestoreTraps.
    /// </summary>
    private static Vector3 _trapFactors = Vector3.one;
    private static Dictionary<string, int> _spawnedBefore;

    public static float ScrapAmountFactor => Factor(Rule.ScrapAmount, CurrentLevel());
    public static float ScrapValueFactor => Factor(Rule.ScrapValue, CurrentLevel());

    private static float[] NewFactors()
    {
        // There is one slot per Rule, indexed by (int)rule, so Rule's values must run from 0 with
        // no gaps.
        var w = new float[Enum.GetValues(typeof(Rule)).Length];
        for (var i = 0; i < w.Length; i++)
            w[i] = 1f;
        return w;
    }

    private static List<Func<SelectableLevel, float>>[] NewExtraFactors()
    {
        var w = new List<Func<SelectableLevel, float>>[Enum.GetValues(typeof(Rule)).Length];
        for (var i = 0; i < w.Length; i++)
            w[i] = new List<Func<SelectableLevel, float>>();
        return w;
    }

    internal static void AddFactor(Rule rule, Func<SelectableLevel, float> factor)
        => ExtraFactors[(int)rule].Add(factor);

    /// <summary>
    ///     A value's adjustment for one crew size, neutral at <see cref="BaseCrew" />.
    /// </summary>
    internal static float CrewFactor(Rule rule, int crew)
    {
        // At most one of extra and more is above zero. A crew of 2 gives scrap value 1.2, scrap
        // amount 1 and danger 0.8. A crew of 6 gives value 1, amount 1.2 and danger 1.1. A crew of
        // 10 gives amount 1.6 and danger 1.3.
        var extra = Mathf.Max(0, BaseCrew - crew);
        var more = Mathf.Max(0, crew - BaseCrew);
        switch (rule)
        {
            case Rule.ScrapValue:
                return 1f + (CrewValueStep * extra);
            case Rule.ScrapAmount:
                return 1f + (CrewAmountStep * more);

            // Quota growth does not change with the crew.
            case Rule.QuotaGrowth:
                    return 1f;

            default:
                // This covers Enemies, SpawnRate, Mines, Turrets and Traps. A crew of 1 gives 0.7.
                return 1f - (CrewFewerDanger * extra) + (CrewMoreDanger * more);
        }
    }

    internal static SelectableLevel CurrentLevel()
        => StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;

    /// <summary>
    ///     The product of a value's per-save factor and whatever other mods have asked for on top. A
    ///     mod whose factor throws is dropped from then on.
    /// </summary>
    internal static float Factor(Rule rule, SelectableLevel level)
    {
        // Off the host every value is 1, the save's own factors included, so a client and the
        // shell are never scaled.
        if (!_hosting)
            return 1f;

        var value = SaveFactors[(int)rule];
        var extras = ExtraFactors[(int)rule];
        // This walks backwards so that removing a failing factor does not skip the next one. A
        // negative result counts as 0, so a mod can zero a value but cannot flip its sign.
        for (var i = extras.Count - 1; i >= 0; i--)
        {
            try
            {
                value *= Mathf.Max(0f, extras[i](level));
            }
            catch (Exception thrown)
            {
                Plugin.Log.LogWarning($"GameSetup: a mod's {rule} factor failed and is now ignored: "
                                      + thrown.Message);
                extras.RemoveAt(i);
            }
        }

        return value;
    }

    internal static void Apply(Harmony h, ConfigFile config)
    {
        // This runs before the slots bind, so their entries read the carried-over values.
        CarryOverFromBaconFixer(config);

        for (var i = 0; i < Slots.Length; i++)
            Slots[i] = new SlotSetup(config, i);

        h.PatchAll(typeof(GameSetup));

        // Priority.Last makes the scaling prefix run after the other prefixes, so it saves and
        // scales the curves they left.
        var scale = new HarmonyMethod(typeof(GameSetup), nameof(ScaleSpawnRate)) { priority = Priority.Last };
        var restore = new HarmonyMethod(typeof(GameSetup), nameof(RestoreSpawnRate));
        foreach (var name in SpawnRateMethods)
        {
            var target = AccessTools.Method(typeof(RoundManager), name);
            // A method the game lacks is skipped with a warning rather than failing the whole
            // patch.
            if (target != null)
                h.Patch(target, prefix: scale, finalizer: restore);
            else
                Plugin.Log.LogWarning($"GameSetup: the game has no RoundManager.{name}, so enemy spawn "
                                      + "rate leaves it alone");
        }

        // The hour between spawn rounds.
        SpawnPace.Apply(h);
    }

    /// <summary>
    ///     Settings from the older baconfixer.gamesetup.cfg carry over once, when this mod has no file of
    ///     its own yet. The old file is copied and left in place.
    /// </summary>
    private static void CarryOverFromBaconFixer(ConfigFile config)
    {
        var old = Path.Combine(Paths.ConfigPath, "baconfixer.gamesetup.cfg");
        // The copy happens only when this mod's file is missing and the old one exists, so it
        // happens once and never overwrites anything.
        if (File.Exists(config.ConfigFilePath) || !File.Exists(old))
            return;

        File.Copy(old, config.ConfigFilePath);
        config.Reload();
    }

    internal static SlotSetup ForSlot(int slot)
        => slot >= 0 && slot < Slots.Length ? Slots[slot] : null;

    // ---- The numbers ----------------------------------------------------------------------

    /// <summary>
    ///     Sets the save's quota terms, clock speed and factors when the day wakes, on the host only.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.Awake))]
    private static void ApplyRules(TimeOfDay __instance)
    {
        // Everything is reset before the host check, so a save played earlier in the session, or a
        // client session, leaves no factors behind. Returning early keeps _hosting false.
        _dayLengthChanged = false;
        _hosting = false;
        _presetActive = false;
        SpawnPace.Stretch = 1f;

        for (var i = 0; i < SaveFactors.Length; i++)
            SaveFactors[i] = 1f;

        var network = GameNetworkManager.Instance;
        // Only a host gets a setup. ForSlot gives null for any save number outside 0 to 2, and the
        // game then plays unchanged.
        var setup = network != null && network.isHostingGame ? ForSlot(network.saveFileNum) : null;
        var variables = __instance.quotaVariables;
        if (setup == null || variables == null)
            return;

        _hosting = true;
        var preset = setup.Preset.Value != Difficulty.Normal;

        // Normal lets every percentage pass through untouched. A save set to a real difficulty bases
        // each of them on 100.
        float Percent(ConfigEntry<int> percent) => preset ? percent.Value / 100f : 1f;

        if (preset)
        {
            variables.startingCredits = setup.Credits.Value;
            variables.startingQuota = setup.Quota.Value;
            // This is applied when the day wakes. 150 makes each increase 1.5 times the game's.
            variables.baseIncrease *= setup.GrowthPercent.Value / 100f;
            variables.deadlineDaysAmount = setup.DaysPerQuota.Value;
            _daysPerQuota = setup.DaysPerQuota.Value;
            _dayLengthChanged = setup.DayLengthPercent.Value != 0;
            // Day length works through the clock speed. +20 gives 100/120, about 0.833, which
            // makes the day 20% longer. -20 gives 1.25. 0 leaves the speed as it is.
            __instance.globalTimeSpeedMultiplier *= 100f / (100 + setup.DayLengthPercent.Value);

            // Only a longer day stretches the spawn pace.
            if (setup.DayLengthPercent.Value > 0)
                SpawnPace.Stretch = (100 + setup.DayLengthPercent.Value) / 100f;
            _presetActive = true;
        }

        var crew = setup.Crew;
        var worth = CrewFactor(Rule.ScrapValue, crew);
        var amount = CrewFactor(Rule.ScrapAmount, crew);

        // Scrap keeps the game's own weather numbers underneath, so its settings are factors on top of
        // what is already there.
        var enemies = CrewFactor(Rule.Enemies, crew);
        // On Normal, Percent is 1, so only the crew changes these. Hard with a crew of 2 gives
        // enemies 1.25 × 0.8 = 1.0.
        SaveFactors[(int)Rule.ScrapAmount] = Percent(setup.ScrapAmountPercent) * amount;
        SaveFactors[(int)Rule.ScrapValue] = Percent(setup.ScrapValuePercent) * worth;
        SaveFactors[(int)Rule.Enemies] = Percent(setup.EnemyPercent) * enemies;

        // Spawn rate is a factor on top of the game's own, and shares the enemy count's crew factor.
        SaveFactors[(int)Rule.SpawnRate] = Percent(setup.SpawnRatePercent) * enemies;

        // Trap counts, likewise, so a number the map or another mod already set stays there.
        SaveFactors[(int)Rule.Mines] = Percent(setup.MinesPercent) * enemies;
        SaveFactors[(int)Rule.Turrets] = Percent(setup.TurretsPercent) * enemies;
        SaveFactors[(int)Rule.Traps] = Percent(setup.TrapsPercent) * enemies;

        var staffing = $"scaled for {crew} (scrap value {worth * 100f:0}%, scrap amount {amount * 100f:0}%, "
                           + $"enemies and traps {enemies * 100f:0}%)";
        if (preset)
            Plugin.Log.LogInfo($"GameSetup: {setup.Preset.Value} on file {network.saveFileNum + 1}, "
                               + $"{staffing}: {variables.startingCredits} credits, {variables.startingQuota}"
                               + $" quota, {setup.GrowthPercent.Value}% growth, {variables.deadlineDaysAmount}"
                               + $" days, day length {setup.DayLengthPercent.Value:+0;-0;0}% (clock speed "
                               + $"{__instance.globalTimeSpeedMultiplier:0.###}), scrap {setup.ScrapAmountPercent.Value}"
                               + $"% amount {setup.ScrapValuePercent.Value}% value, enemies"
                               + $" {setup.EnemyPercent.Value}% at a {setup.SpawnRatePercent.Value}% spawn "
                               + $"rate, mines {setup.MinesPercent.Value}%, turrets "
                               + $"{setup.TurretsPercent.Value}%, other traps {setup.TrapsPercent.Value}%");
        else if (crew != BaseCrew)
            Plugin.Log.LogInfo($"GameSetup: {Difficulty.Normal} on file {network.saveFileNum + 1}, {staffing}");
    }

    /// <summary>
    ///     Scales the round's scrap multipliers for the save, and keeps the game's own to put back.
    /// </summary>
    /// <remarks>
    ///     Priority.Last runs this after the other prefixes, so the values it keeps are the ones they
    ///     set.
    /// </remarks>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    private static void ApplyScrapRules(RoundManager __instance, out Vector2 __state)
    {
        // These are the multipliers as the other prefixes left them, x for amount and y for value.
        // The postfix puts them back, so the scaling does not compound round after round.
        __state = new Vector2(__instance.scrapAmountMultiplier, __instance.scrapValueMultiplier);

        var amount = Factor(Rule.ScrapAmount, __instance.currentLevel);
        var value = Factor(Rule.ScrapValue, __instance.currentLevel);
        __instance.scrapAmountMultiplier *= amount;
        __instance.scrapValueMultiplier *= value;

        if (_hosting && (!Mathf.Approximately(amount, 1f) || !Mathf.Approximately(value, 1f)))
            Plugin.Log.LogInfo($"GameSetup: scrap on {__instance.currentLevel?.PlanetName} at {amount * 100f:0}% "
                               + $"amount and {value * 100f:0}% value");
    }

    /// <summary>
    ///     Puts the game's own scrap multipliers back. Priority.First runs this before the other
    ///     postfixes.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    private static void RestoreScrapRules(RoundManager __instance, Vector2 __state)
    {
        __instance.scrapAmountMultiplier = __state.x;
        __instance.scrapValueMultiplier = __state.y;
    }

    /// <summary>
    ///     Scales the moon's enemy power limits after the game has set them for the round.
    /// </summary>
    /// <remarks>
    ///     Priority.Last puts this after the other postfixes that set the limits.
    /// </remarks>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.RefreshEnemiesList))]
    private static void ApplyEnemyRules(RoundManager __instance)
    {
        if (!_hosting || !__instance.IsServer)
            return;

        var factor = Factor(Rule.Enemies, __instance.currentLevel);
        if (Mathf.Approximately(factor, 1f))
            return;

        __instance.currentMaxInsidePower *= factor;
        __instance.currentMaxOutsidePower *= factor;
    }

    private static int _spawnRateDepth;
    private static SelectableLevel _spawnRateLevel;
    private static AnimationCurve _insideRate;
    private static AnimationCurve _outsideRate;
    private static AnimationCurve _daytimeRate;

    private static void ScaleSpawnRate(RoundManager __instance, System.Reflection.MethodBase __originalMethod)
    {
        // The counter rises on every call and falls in every finalizer. Only the outermost of
        // nested wrapped calls scales the curves, so an inner call can neither scale them a second
        // time nor put them back early.
        if (_spawnRateDepth++ > 0 || !_hosting)
            return;

        var level = __instance.currentLevel;
        if (level == null)
            return;

        var factor = Factor(Rule.SpawnRate, level);
        if (Mathf.Approximately(factor, 1f))
            return;

        _spawnRateLevel = level;
        _insideRate = level.enemySpawnChanceThroughoutDay;
        _outsideRate = level.outsideEnemySpawnChanceThroughDay;
        _daytimeRate = level.daytimeEnemySpawnChanceThroughDay;
        level.enemySpawnChanceThroughoutDay = Scaled(_insideRate, factor);
        level.outsideEnemySpawnChanceThroughDay = Scaled(_outsideRate, factor);
        level.daytimeEnemySpawnChanceThroughDay = Scaled(_daytimeRate, factor);

        // Only one of the four wrapped methods writes this log line.
        if (__originalMethod.Name == "PredictAllOutsideEnemies")
            Plugin.Log.LogInfo($"GameSetup: enemies on {level.PlanetName} come out at a {factor * 100f:0}% rate, "
                               + $"up to {Factor(Rule.Enemies, level) * 100f:0}% of the moon's limit");
    }

    private static void RestoreSpawnRate()
    {
        // Calls that returned early in the prefix still pass through here, which keeps the depth
        // balanced. _spawnRateLevel is set only when the curves were swapped, so otherwise nothing
        // is put back.
        if (--_spawnRateDepth > 0 || _spawnRateLevel == null)
            return;

        _spawnRateLevel.enemySpawnChanceThroughoutDay = _insideRate;
        _spawnRateLevel.outsideEnemySpawnChanceThroughDay = _outsideRate;
        _spawnRateLevel.daytimeEnemySpawnChanceThroughDay = _daytimeRate;
        _spawnRateLevel = null;
    }

    /// <summary>
    ///     Scales this moon's trap counts for the round, once, before the game places them.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects))]
    private static void ScaleTraps(RoundManager __instance)
    {
        // The list is cleared first, so entries left from an earlier placement are never restored
        // onto this one.
        TrapCurves.Clear();

        var level = __instance.currentLevel;
        var hazards = level != null ? level.indoorMapHazards : null;
        if (!_hosting || hazards == null)
            return;

        _trapFactors = new Vector3(Factor(Rule.Mines, level), Factor(Rule.Turrets, level),
            Factor(Rule.Traps, level));

        foreach (var hazard in hazards)
        {
            var prefab = hazard?.hazardType != null ? hazard.hazardType.prefabToSpawn : null;
            if (prefab == null || hazard.numberToSpawn == null)
                continue;

            // The first match wins, so a prefab holding both a Landmine and a Turret counts as a
            // mine. Anything else keeps its count.
            var factor = prefab.GetComponentInChildren<Landmine>(true) != null ? _trapFactors.x
                : prefab.GetComponentInChildren<Turret>(true) != null ? _trapFactors.y
                : prefab.GetComponentInChildren<IIndoorMapHazard>(true) != null ? _trapFactors.z
                : 1f;
            // Only curves that change are kept, so RestoreTraps has nothing to do when every
            // factor is 1.
            if (Mathf.Approximately(factor, 1f))
                continue;

            TrapCurves.Add(new KeyValuePair<IndoorMapHazard, AnimationCurve>(hazard, hazard.numberToSpawn));
            hazard.numberToSpawn = Scaled(hazard.numberToSpawn, factor);
        }

        // What is already in the scene, so the log counts only what this placement adds.
        if (TrapCurves.Count> 0)
            _spawnedBefore = SpawnedByName();
    }

    /// <summary>
    ///     Restored in a finalizer rather than after the method, so an exception thrown in placement
    ///     cannot leave one difficulty reshaping another save's moon.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects))]
    private static void RestoreTraps(RoundManager __instance)
    {
        // An empty list means nothing was changed. It also means _spawnedBefore was not taken for
        // this placement, so it is not read.
        if (TrapCurves.Count== 0)
            return;

        var spawned = SpawnedByName();
        var parts = new List<string>();
        foreach (var saved in TrapCurves)
        {
            saved.Key.numberToSpawn = saved.Value;

            var name = saved.Key.hazardType.prefabToSpawn.name;
            // Unity names an instance after its prefab with "(Clone)" added. The count from before
            // placement is subtracted, so only what this placement added is logged.
            spawned.TryGetValue(name + "(Clone)", out var pass);
            _spawnedBefore.TryGetValue(name + "(Clone)", out var natural);
            parts.Add($"{pass - natural} {name}");
        }

        TrapCurves.Clear();
        Plugin.Log.LogInfo($"GameSetup: traps on {__instance.currentLevel.PlanetName} at "
                          + $"{_trapFactors.x * 100f:0}% mines, {_trapFactors.y * 100f:0}% turrets, "
                          + $"{_trapFactors.z * 100f:0}% other traps: {string.Join(", ", parts)}");
    }

    /// <summary>What is in the scene, per prefab, for the log and for <see cref="RestoreTraps"/>.</summary>
    private static Dictionary<string, int> SpawnedByName()
    {
        var counts = new Dictionary<string, int>();
        foreach (var thing in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
        {
            // A name not yet seen reads as 0.
            counts.TryGetValue(thing.name, out var seen);
            counts[thing.name] = seen + 1;
        }

        return counts;
    }

    private static AnimationCurve Scaled(AnimationCurve curve, float factor)
    {
        // A missing curve stays missing.
        if (curve == null)
            return null;

        // Unity hands back a copy of the keys and a new curve is returned, so the original stays
        // untouched and can be put back. Tangents are scaled with the values, so the shape between
        // keys scales too.
        var keys = curve.keys;
        for (var i = 0; i < keys.Length; i++)
        {
            keys[i].value *= factor;
            keys[i].inTangent *= factor;
            keys[i].outTangent *= factor;
        }

        return new AnimationCurve(keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
    }

    // ---- Keeping the day the right speed ---------------------------------------------------

    /// <summary>
    ///     Listens for the day speed the host sends, so every client's day runs at the host's speed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.Start))]
    private static void ListenForDaySpeed()
        => NetworkManager.Singleton?.CustomMessagingManager
            ?.RegisterNamedMessageHandler(DaySpeedMessage, ReceiveDaySpeed);

    /// <summary>
    ///     Sends the host's day speed after the game syncs the time, at most once every
    ///     <see cref="SendInterval" /> seconds, so a client that joined in the middle of a day gets it too.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SyncTimeClientRpc))]
    private static void SendDaySpeed(TimeOfDay __instance)
    {
        // Only a host whose save changed the day length sends. It sends at most once per
        // SendInterval of unscaled time, which keeps running when the game's time scale changes.
        if (!_dayLengthChanged || !__instance.IsServer || Time.unscaledTime < _nextSend)
            return;

        _nextSend = Time.unscaledTime + SendInterval;
        var speed = __instance.globalTimeSpeedMultiplier;
        // The buffer holds exactly one float. "using" disposes the Temp buffer when the method
        // ends.
        using var writer = new FastBufferWriter(sizeof(float), Allocator.Temp);
        writer.WriteValueSafe(speed);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(DaySpeedMessage, writer);
    }

    private static void ReceiveDaySpeed(ulong sender, FastBufferReader message)
    {
        message.ReadValueSafe(out float speed);
        var now = TimeOfDay.Instance;
        // The host hears its own message too and ignores it. The clamp to 0.2–4 keeps a stray
        // value from freezing a client's clock or making it race.
        if (now != null && !now.IsServer)
            now.globalTimeSpeedMultiplier = Mathf.Clamp(speed, MinDaySpeed, MaxDaySpeed);
    }

    /// <summary>
    ///     Scales the quota's growth for this call by what other mods ask for, and keeps the game's own
    ///     to put back.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    private static void ScaleQuotaGrowth(TimeOfDay __instance, out float __state)
    {
        // NaN marks that nothing was scaled, so the finalizer puts back only what this prefix
        // changed.
        __state = float.NaN;

        var variables = __instance.quotaVariables;
        if (!__instance.IsServer || variables == null)
            return;

        // ApplyRules never sets a QuotaGrowth factor, so only other mods' factors count here. The
        // save's own growth went into baseIncrease when the day woke.
        var factor = Factor(Rule.QuotaGrowth, null);
        if (Mathf.Approximately(factor, 1f))
            return;

        __state = variables.baseIncrease;
        variables.baseIncrease *= factor;
        Plugin.Log.LogInfo($"GameSetup: the quota grows at {factor * 100f:0}% this time");
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    private static void RestoreQuotaGrowth(TimeOfDay __instance, float __state)
    {
        // As a finalizer, this restores the base increase even when the game's method throws.
        if (!float.IsNaN(__state) && __instance.quotaVariables != null)
            __instance.quotaVariables.baseIncrease = __state;
    }

    /// <summary>
    ///     Sends every client the deadline for the save's days per quota once a new quota is set.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
    private static void SyncDeadline(TimeOfDay __instance)
    {
        if (_presetActive && __instance.IsServer)
            __instance.SyncTimeClientRpc(__instance.globalTime, (int)(__instance.totalTime * _daysPerQuota));
    }

    /// <summary>
    ///     Sends every client the company's buying rate once the host has set it for the day.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetBuyingRateForDay))]
    private static void SyncBuyingRate(TimeOfDay __instance)
    {
        var round = StartOfRound.Instance;
        // The ClientRpc is sent only while the round object is spawned on the network.
        if (_presetActive && round != null && __instance.IsServer && round.IsSpawned)
            round.SyncCompanyBuyingRateClientRpc(round.companyBuyingRate);
    }

    /// <summary>
    ///     Builds the settings panel on the main menu.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.Start))]
    private static void BuildPanel(MenuManager __instance)
        => GameSetupPanel.Build(__instance);

    /// <summary>
    ///     Closes the panel when the host button is clicked.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.ClickHostButton))]
    private static void RefreshOnHostScreen()
        => GameSetupPanel.Close();

    /// <summary>
    ///     Opens the panel when a save file is chosen.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SaveFileUISlot), nameof(SaveFileUISlot.SetFileToThis))]
    private static void OpenOnFileChosen()
        => GameSetupPanel.Open();
}
