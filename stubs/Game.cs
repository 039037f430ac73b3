// Stand-in for the game's own classes, which are not here: only what the plugin reads and patches,
// each method doing the least of the game's part that shows what a patch changed. The host (the
// example) builds the menu, hosts a file and runs a day with them. Patched methods are kept from
// being inlined, so the patches hold.
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class QuotaSettings
{
    public int startingCredits;
    public int startingQuota;
    public float baseIncrease;
    public int deadlineDaysAmount;
}

public class SelectableLevel
{
    public string PlanetName;
    public float DaySpeedMultiplier = 1f;
    public int minScrap, maxScrap;
    public float maxEnemyPowerCount, maxOutsideEnemyPowerCount;
    public AnimationCurve enemySpawnChanceThroughoutDay;
    public AnimationCurve outsideEnemySpawnChanceThroughDay;
    public AnimationCurve daytimeEnemySpawnChanceThroughDay;
    public IndoorMapHazard[] indoorMapHazards;
}

public class IndoorMapHazardType
{
    public GameObject prefabToSpawn;
    public bool allowInMineshaft;
    public bool spawnFacingAwayFromWall;
    public bool spawnFacingWall;
    public bool spawnWithBackToWall;
    public bool spawnWithBackFlushAgainstWall;
}

public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    public AnimationCurve numberToSpawn;
}

public interface IIndoorMapHazard
{
}

public class Landmine : NetworkBehaviour
{
}

public class Turret : NetworkBehaviour
{
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public bool isHostingGame;
    // No file chosen yet.
    public int saveFileNum = -1;
    public string currentSaveFileName = "";

    private void Awake() => Instance = this;

    // Writes the chosen save's file.
    public void SaveGame()
    {
        File.WriteAllText(Path.Combine(Application.persistentDataPath, currentSaveFileName), $"saved file {saveFileNum + 1}");
    }
}

public class SaveFileUISlot : MonoBehaviour
{
    public int fileNum;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFileToThis()
    {
        GameNetworkManager.Instance.saveFileNum = fileNum;
        GameNetworkManager.Instance.currentSaveFileName = $"SaveFile{fileNum + 1}";
    }
}

public class MenuManager : MonoBehaviour
{
    public GameObject HostSettingsScreen;
    public TMP_InputField lobbyNameInputField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClickHostButton()
    {
        HostSettingsScreen.SetActive(true);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public int collidersAndRoomMaskAndDefault;
    public float companyBuyingRate = 1f;

    private void Awake() => Instance = this;

    public void SyncCompanyBuyingRateClientRpc(float buyingRate)
    {
        companyBuyingRate = buyingRate;
        NetworkManager.Singleton?.Sent.Add($"SyncCompanyBuyingRateClientRpc({buyingRate:0.##})");
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public QuotaSettings quotaVariables;
    public float globalTimeSpeedMultiplier;
    // The clock: a day of numberOfHours hours of lengthOfHours seconds each.
    public float globalTime, lengthOfHours, totalTime;
    public int numberOfHours, hour;
    public float timeUntilDeadline;
    public int profitQuota;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        quotaVariables = new QuotaSettings { startingCredits = 60, startingQuota = 130, baseIncrease = 100f, deadlineDaysAmount = 3 };
        globalTimeSpeedMultiplier = 1f;
        lengthOfHours = 100f;
        numberOfHours = 7;
        totalTime = lengthOfHours * numberOfHours;
    }

    // A new save's first quota and deadline.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        profitQuota = quotaVariables.startingQuota;
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
    }

    // One frame of the given real seconds; the host syncs the clients' clocks each new hour.
    public void MoveGlobalTime(float seconds)
    {
        globalTime = Mathf.Min(globalTime + seconds * globalTimeSpeedMultiplier, totalTime);
        int now = (int)(globalTime / lengthOfHours);
        if (now != hour)
        {
            hour = now;
            if (IsServer)
            {
                SyncTimeClientRpc(globalTime, (int)timeUntilDeadline);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncTimeClientRpc(float time, int deadline)
    {
        globalTime = time;
        timeUntilDeadline = deadline;
        NetworkManager.Singleton?.Sent.Add($"SyncTimeClientRpc({time:0.#}, {deadline})");
    }

    // The quota goes up by the base increase, with a full deadline.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        profitQuota += Mathf.RoundToInt(quotaVariables.baseIncrease);
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
    }

    // The company pays more as the deadline nears: 30% on its first day, all of it at the end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBuyingRateForDay()
    {
        float daysLeft = timeUntilDeadline / totalTime;
        StartOfRound.Instance.companyBuyingRate = 1f - 0.7f * Mathf.Clamp01(daysLeft / quotaVariables.deadlineDaysAmount);
    }
}

public class RoundManager : NetworkBehaviour
{
    public SelectableLevel currentLevel;
    public float scrapAmountMultiplier = 1f, scrapValueMultiplier = 1f;
    public float currentMaxInsidePower, currentMaxOutsidePower;
    public GameObject[] insideAINodes;
    public Transform[] trapSpots;
    public GameObject mapPropsContainer;
    public int currentDungeonType;
    // The hour of the next round of enemies inside, and the hours from one round to the next.
    public int currentHour;
    public int hourTimeBetweenEnemySpawnBatches = 2;

    // What the round got.
    public int scrapSpawned, scrapValue;
    public int insideEnemies, outsideEnemies, daytimeEnemies, predictedOutsideEnemies;
    private int _lastHour = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshEnemiesList()
    {
        currentMaxInsidePower = currentLevel.maxEnemyPowerCount;
        currentMaxOutsidePower = currentLevel.maxOutsideEnemyPowerCount;
    }

    // The moon's scrap count times the amount multiplier, each piece worth $50 times the value multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        scrapSpawned = Mathf.RoundToInt(random.Next(currentLevel.minScrap, currentLevel.maxScrap + 1) * scrapAmountMultiplier);
        scrapValue = scrapSpawned * Mathf.RoundToInt(50f * scrapValueMultiplier);
    }

    // Each hazard's count from its curve, one at a trap spot while spots last.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMapObjects()
    {
        var random = new System.Random(StartOfRound.Instance.randomMapSeed);
        int spot = 0;
        foreach (IndoorMapHazard hazard in currentLevel.indoorMapHazards)
        {
            int count = Mathf.RoundToInt(hazard.numberToSpawn.Evaluate((float)random.NextDouble()));
            for (int i = 0; i < count && spot < trapSpots.Length; i++, spot++)
            {
                GameObject trap = Object.Instantiate(hazard.hazardType.prefabToSpawn, trapSpots[spot].position, Quaternion.identity,
                    mapPropsContainer.transform);
                trap.GetComponent<NetworkObject>().Spawn(true);
            }
        }
    }

    // One frame of the day: each new hour spawns outside, and inside once the clock reaches currentHour.
    public void Update()
    {
        TimeOfDay time = TimeOfDay.Instance;
        if (time.hour == _lastHour)
        {
            return;
        }

        _lastHour = time.hour;
        SpawnEnemiesOutside();
        SpawnDaytimeEnemiesOutside();
        if (time.hour >= currentHour)
        {
            AdvanceHourAndSpawnNewBatchOfEnemies();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        currentHour += hourTimeBetweenEnemySpawnBatches;
        PlotOutEnemiesForNextHour();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlotOutEnemiesForNextHour()
        => insideEnemies += SpawnChance(currentLevel.enemySpawnChanceThroughoutDay);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside()
        => outsideEnemies += SpawnChance(currentLevel.outsideEnemySpawnChanceThroughDay);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside()
        => daytimeEnemies += SpawnChance(currentLevel.daytimeEnemySpawnChanceThroughDay);

    // Runs the day's outside spawns ahead to count them, then takes them back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PredictAllOutsideEnemies()
    {
        int outside = outsideEnemies, daytime = daytimeEnemies;
        for (int hour = 0; hour < TimeOfDay.Instance.numberOfHours; hour++)
        {
            SpawnEnemiesOutside();
            SpawnDaytimeEnemiesOutside();
        }
        predictedOutsideEnemies = outsideEnemies - outside + daytimeEnemies - daytime;
        outsideEnemies = outside;
        daytimeEnemies = daytime;
    }

    // Turned to any side: a flat world has no walls to face.
    public float YRotationThatFacesTheFarthestFromPosition(Vector3 pos, float maxDistance, int resolution) => 0f;

    public float YRotationThatFacesTheNearestFromPosition(Vector3 pos, float maxDistance, int resolution) => 0f;

    // The enemies a spawn curve gives at this time of day.
    private static int SpawnChance(AnimationCurve curve)
        => Mathf.RoundToInt(curve.Evaluate(TimeOfDay.Instance.globalTime / TimeOfDay.Instance.totalTime));
}
