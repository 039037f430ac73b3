/*
 * Keeps each save file's difficulty settings in a BepInEx config file, one section per file.
 * PresetValues turns a difficulty name into a full set of starting numbers. SlotSetup binds one
 * entry per setting, seeding any key not yet in the file from the stored difficulty's numbers, and
 * Choose later overwrites the stored numbers when the player picks a named difficulty. Other code
 * reads the entries' Value properties, and Crew for the clamped player count.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RallaVel;

/// <summary>
///     One file's numbers before the player touches them. Easy gives the crew a lower quota, more time and
///     more credits; Brutal gives them no credits. The percentages sit at 100.
/// </summary>
sealed class PresetValues
{
    internal int Credits = GameSetup.NormalCredits;
    internal int Quota = GameSetup.NormalQuota;
    internal int Growth = 100;
    internal int Days = GameSetup.NormalDays;
    /// <summary>
    /// Unlike the other percentages, this is a signed change from the game's length rather than a
    /// share of it, so 0 is neutral and Hard's -10 means days 10% shorter.
    /// </summary>
    internal int DayLength = 0;
    internal int ScrapAmount = 100;
    internal int ScrapValue = 100;
    internal int Enemies = 100;
    internal int SpawnRate = 100;
    internal int Mines = 100;
    internal int Turrets = 100;
    internal int Traps = 100;

    /// <summary>
    /// Each call builds a new object, so callers can read or change the result without affecting
    /// later calls.
    /// </summary>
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
                // Normal, Custom and any other value all land here and get the field defaults
                // above.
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
    /// <summary>
    /// Zero-based: slot 0 is stored under the section "File 1", slot 2 under "File 3".
    /// </summary>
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
    /// A hand-edited value outside the allowed range is pulled back to the nearest bound, so a
    /// value above MaxCrew reads as MaxCrew. The stored entry itself is left as written.
    /// </summary>
    internal int Crew => Mathf.Clamp(ScaledFor.Value, GameSetup.MinCrew, GameSetup.MaxCrew);

    internal SlotSetup(ConfigFile file, int slot)
    {
        Slot = slot;
        var scope = $"File {slot + 1}";

        // Difficulty is bound before everything else because its stored value picks the defaults
        // for the entries below. With BepInEx, a key already in the file keeps its stored value,
        // so those defaults only matter for keys being created. A file whose difficulty is Custom
        // gets Normal's numbers for any missing key.
        Preset = file.Bind(scope, "Difficulty", Difficulty.Normal,
            "Easy, Normal, Hard, Brutal or Custom. Normal leaves the game's values alone.");

        // Fresh entries start from the chosen difficulty's values.
        var values = PresetValues.For(Preset.Value);
        Credits = file.Bind(scope, "Starting credits", values.Credits, "Credits on a new save.");
        Quota = file.Bind(scope, "Starting quota", values.Quota, "First quota on a new save.");
        GrowthPercent = file.Bind(scope, "Quota growth percent", values.Growth,
            "How fast the quota grows. 100 is the game's speed.");
        DaysPerQuota = file.Bind(scope, "Days per quota", values.Days,
            "Days the crew gets to reach each quota.");
        DayLengthPercent = file.Bind(scope, "Day length percent", values.DayLength,
            "How much longer or shorter each day is. 0 is the game's length, 20 is 20% longer, -20 is "
            + "20% shorter. On a longer day the monsters inside keep the game's own pace and the ones "
            + "outside come only a little later.");
        ScrapAmountPercent = file.Bind(scope, "Scrap amount percent", values.ScrapAmount,
            "How much scrap spawns, on top of weather bonuses. 100 is normal.");
        ScrapValuePercent = file.Bind(scope, "Scrap value percent", values.ScrapValue,
            "What scrap sells for, on top of weather bonuses. 100 is normal.");
        EnemyPercent = file.Bind(scope, "Enemies percent", values.Enemies,
            "How many enemies a moon can hold at once. 100 is normal.");
        SpawnRatePercent = file.Bind(scope, "Enemy spawn rate percent", values.SpawnRate,
            "How many enemies come out each hour, so attacks start sooner. Enemies percent still caps how "
            + "many a moon holds. 100 is normal.");
        MinesPercent = file.Bind(scope, "Mines percent", values.Mines,
            "How many mines an interior gets. 0 is none, 100 is normal.");
        TurretsPercent = file.Bind(scope, "Turrets percent", values.Turrets,
            "How many turrets an interior gets. 0 is none, 100 is normal.");
        TrapsPercent = file.Bind(scope, "Other traps percent", values.Traps,
            "How many spike traps an interior gets, and traps from mods that the game counts as hazards. "
            + "0 is none, 100 is normal.");
        // Its default comes from GameSetup rather than the preset, so neither the difficulty nor
        // Choose ever changes the player count.
        ScaledFor = file.Bind(scope, "Scaled for players", GameSetup.BaseCrew,
            "How many players this save is balanced for, 1 to 10, on top of the difficulty. Each player "
            + "under 4 makes scrap worth 10% more and brings 10% fewer enemies and traps. Each player over "
            + "4 adds 10% more scrap and 5% more enemies and traps. 4 changes nothing.");
    }

    /// <summary>
    /// Writes the new difficulty first, so Custom is remembered even though its numbers are left
    /// untouched.
    /// </summary>
    internal void Choose(Difficulty preset)
    {
        Preset.Value = preset;

        // Custom is the player's own numbers. Every other name fills in its own values.
        if (preset == Difficulty.Custom)
            return;

        // Every preset-driven entry is overwritten, including any the player edited by hand. For
        // example, choosing Hard sets Credits to 30 and Mines to 150. ScaledFor is not in this
        // list and keeps its value.
        var values = PresetValues.For(preset);
        Credits.Value = values.Credits;
        Quota.Value = values.Quota;
        GrowthPercent.Value = values.Growth;
        DaysPerQuota.Value = values.Days;
        DayLengthPercent.Value = values.DayLength;
        ScrapAmountPercent.Value = values.ScrapAmount;
        ScrapValuePercent.Value = values.ScrapValue;
        EnemyPercent.Value = values.Enemies;
        SpawnRatePercent.Value = values.SpawnRate;
        MinesPercent.Value = values.Mines;
        TurretsPercent.Value = values.Turrets;
        TrapsPercent.Value = values.Traps;
    }
}
