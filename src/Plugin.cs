using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RallaVel
{
    /// <summary>The plugin that BepInEx loads: it binds the save files' rules and patches the game.</summary>
    [BepInPlugin(Guid, Guid, "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "RallaVel";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Not written on creation, so the earlier mod's file can still be carried over.
            string path = Path.Combine(Paths.ConfigPath, Guid.ToLowerInvariant() + ".gamesetup.cfg");
            GameSetup.Apply(new Harmony(Guid), new ConfigFile(path, false));
        }
    }
}
