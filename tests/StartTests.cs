/*
 * Runs the game, then checks that each of three save files gets its own settings section, that
 * enemy-spawning methods are patched, and that file 3's values and section text match an older
 * config.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace RallaVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingBindsEachFilesRulesAndPatchesTheGame()
        {
            Game.Run();

            for (int file = 1; file <= 3; file++)
            {
                // Only lines containing " = " count as settings, so other text in the section is
                // skipped; each file needs exactly 14, with Difficulty first.
                string[] settings = Game.Section(file).Split('\n').Where(line => line.Contains(" = ")).ToArray();
                Assert.Equal(14, settings.Length);
                Assert.StartsWith("Difficulty = ", settings[0]);
            }
            foreach (string method in new[] { "PlotOutEnemiesForNextHour", "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside", "PredictAllOutsideEnemies" })
            {
                // Only finalizers registered under Plugin.Guid satisfy this, not patches by other
                // owners.
                Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), method)).Finalizers, patch => patch.owner == Plugin.Guid);
            }
            // Any patch on Awake passes; owner and kind are unchecked.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(TimeOfDay), "Awake")));
        }

        [Fact]
        public void TheEarlierModsSettingsAreCarriedOver()
        {
            Game.Run();

            // ForSlot is zero-based, so slot 2 is the file Section(3) reads.
            SlotSetup file3 = GameSetup.ForSlot(2);
            Assert.Equal(Difficulty.Brutal, file3.Preset.Value);
            Assert.Equal(77, file3.Credits.Value);
            // Rules the earlier file lacks start from its difficulty.
            Assert.Equal(250, file3.Quota.Value);
            Assert.Contains("Starting credits = 77", Game.Section(3));
            Assert.True(File.Exists(Path.Combine(Game.Folder, "config", "baconfixer.gamesetup.cfg")));
        }
    }
}
