using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using LethalLevelLoader;
using UnityEngine;

namespace RallaVel
{
    /// <summary>
    /// What LethalLevelLoader, when the game has it, tells of the moons. It is a soft dependency, so
    /// its types are touched only once it is known to be loaded.
    /// </summary>
    internal static class LevelLoaderDetails
    {
        internal static bool Installed
        {
            get
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == "LethalLevelLoader")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A line for each moon whose clock runs at its own speed, with its minutes from landing to
        /// midnight at this day length.
        /// </summary>
        // Not inlined, so LethalLevelLoader's types are only reached when this runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string MoonClocks(int dayLengthPercent)
        {
            var lines = new List<string>();
            foreach (ExtendedLevel moon in PatchedContent.ExtendedLevels)
            {
                float speed = moon.SelectableLevel.DaySpeedMultiplier;
                if (Mathf.Approximately(speed, 1f))
                {
                    continue;
                }

                float minutes = GameSetup.NormalDaySeconds * (100 + dayLengthPercent) / 100f / speed / 60f;
                lines.Add($"{moon.NumberlessPlanetName}: clock x{speed.ToString("0.##", CultureInfo.InvariantCulture)}, " +
                          $"{minutes.ToString("0.#", CultureInfo.InvariantCulture)} min");
            }

            return lines.Count > 0 ? string.Join("\n", lines) : "Every moon runs at normal clock speed.";
        }
    }
}
