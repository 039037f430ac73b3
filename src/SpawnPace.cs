using HarmonyLib;
using UnityEngine;

namespace RallaVel
{
    /// <summary>
    /// On a longer day the clock runs slower, so the hours between the game's rounds of enemies
    /// inside are shortened by <see cref="Stretch"/>: inside they keep the game's own pace in real
    /// time, while the outside spawns keep the clock.
    /// </summary>
    internal static class SpawnPace
    {
        /// <summary>How many times longer the day is; 1 leaves the pace alone.</summary>
        internal static float Stretch = 1f;

        // The part of an hour that the last round's whole hours could not hold, carried to the next.
        private static float _carry;

        internal static void Apply(Harmony harmony)
        {
            harmony.PatchAll(typeof(SpawnPace));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AdvanceHourAndSpawnNewBatchOfEnemies))]
        static void KeepHour(RoundManager __instance, out int __state)
        {
            __state = __instance.currentHour;
            // A day's first round starts without the part of an hour that the day before left.
            if (__state == 0)
            {
                _carry = 0f;
            }
        }

        // The game has moved the next round on by its hours; on the host, that many shortened by Stretch.
        [HarmonyPostfix, HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AdvanceHourAndSpawnNewBatchOfEnemies))]
        static void ShortenHours(RoundManager __instance, int __state)
        {
            if (Stretch <= 1f || !__instance.IsServer)
            {
                return;
            }

            float hours = (__instance.currentHour - __state) / Stretch + _carry;
            // Sums such as 5/3 + 1/3 fall a hair short of the whole hour that they make.
            int whole = Mathf.Max(1, Mathf.FloorToInt(hours + 0.001f));
            _carry = Mathf.Max(0f, hours - whole);
            __instance.currentHour = __state + whole;
        }
    }
}
