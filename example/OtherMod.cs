/*
 * Registers a second mod's settings the way it would at load time. It binds a loot bonus and a
 * ship paint for each of three file sections, adds both as rules to RulesApi, and adds a scrap
 * value factor that reads the hosted file's bonus.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RallaVel.Example
{
    // Another installed mod, as it adds its rules to the panel and a factor to a rule when it loads.
    public static class OtherMod
    {
        private static readonly string[] Paints = { "Orange", "Teal", "Black" };

        public static void Load()
        {
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "example.othermod.cfg"), false);
            var bonus = new ConfigEntry<int>[3];
            var paint = new ConfigEntry<int>[3];
            for (int slot = 0; slot < 3; slot++)
            {
                // Sections "File 1" to "File 3" are indexed by slot, from 0.
                bonus[slot] = config.Bind($"File {slot + 1}", "Loot bonus percent", 0, "Scrap sells for this much more.");
                paint[slot] = config.Bind($"File {slot + 1}", "Ship paint", 0, "The ship's colour, chosen for a new save.");
            }

            RulesApi.ExtraRules.Add(new RulesApi.ExtraRule
            {
                Heading = "EXAMPLE MOD", Label = "Loot bonus", Description = "Scrap sells for this much more.",
                Entry = slot => bonus[slot], Step = 5, Min = 0, Max = 100, Format = value => $"+{value}%",
            });
            RulesApi.ExtraRules.Add(new RulesApi.ExtraRule
            {
                Heading = "EXAMPLE MOD", Label = "Ship paint", Description = "The ship's colour.",
                Entry = slot => paint[slot], Min = 0, Max = Paints.Length - 1, Format = value => Paints[value],
                Options = Paints, LockedOnceStarted = true,
            });
            GameSetup.AddFactor(Rule.ScrapValue,
                level => 1f + bonus[Mathf.Clamp(GameNetworkManager.Instance.saveFileNum, 0, 2)].Value / 100f);
        }
    }
}
