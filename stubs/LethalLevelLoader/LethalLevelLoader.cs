// Stand-in for LethalLevelLoader, another mod that the game may have installed, which is not here:
// its list of the game's moons, each with its level and its name. The host fills it.
using System.Collections.Generic;

namespace LethalLevelLoader
{
    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel;
        public string NumberlessPlanetName;
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }
}
