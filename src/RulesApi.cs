using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RallaVel
{
    /// <summary>
    /// Where other mods add their own rules to the rules panel, while they load.
    /// </summary>
    public static class RulesApi
    {
        public static readonly List<ExtraRule> ExtraRules = new List<ExtraRule>();

        /// <summary>One rule row of another mod's, under its heading.</summary>
        public class ExtraRule
        {
            /// <summary>"" for none.</summary>
            public string Heading = "";
            public string Label;
            public string Description;

            /// <summary>The rule's setting for a save slot, counted from 0.</summary>
            public Func<int, ConfigEntry<int>> Entry;

            public int Step = 1;
            public int Min;
            public int Max;

            /// <summary>The value as the row shows it.</summary>
            public Func<int, string> Format;

            /// <summary>Null for a number, or the names of the values Min to Max.</summary>
            public string[] Options;

            /// <summary>Kept as it was once the save has started.</summary>
            public bool LockedOnceStarted;
        }
    }
}
