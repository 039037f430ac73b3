/*
 * Checks how rules from other mods show on the host screen and act in the game. This covers moons
 * with their own clock, other mods' rules in the panel and locked once a save starts, extra rules
 * placed by column, and factors added through GameSetup. Settings persist across tests, so each
 * test puts back file 2's values, the save's started state and any added rules when done.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace RallaVel.Tests
{
    public class OtherModsTests
    {
        private static float _amount = 1f;

        /// <summary>
        /// Quickday runs its clock at 1.5, so the usual 11.7-minute day becomes 7.8 minutes, and
        /// 15.6 when Day length 100 doubles it.
        /// </summary>
        [Fact]
        public void TheMoonsWithTheirOwnClockShowAtTheFilesDayLength()
        {
            string longer = Game.Run("hostscreen", "file 2", "click NORMAL", "point Day length", "type Day length 100", "leave", "show");
            Assert.Contains("MOONS WITH THEIR OWN CLOCK\nQuickday: clock x1.5, 15.6 min\nSEEDS", longer);
            Assert.Contains("Quickday: clock x1.5, 7.8 min", Game.Run("point Day length", "type Day length 0", "leave", "show"));
        }

        /// <summary>
        /// Other mods' rules edit without turning Normal into Custom. Once the save has started, a
        /// step leaves the value as it was and shows it locked.
        /// </summary>
        [Fact]
        public void OtherModsRulesShowUnderTheirHeadingAndEditWithoutTurningTheFileCustom()
        {
            Game.Started(2, false);
            string shown = Game.Run("hostscreen", "file 2", "click NORMAL", "step Loot bonus +", "step Ship paint <", "show");
            // In the column with fewer rows, the quota's.
            Assert.Matches(new Regex("Day length .*\nEXAMPLE MOD\nLoot bonus  \\[-\\]  \\[\\+5%\\]  \\[\\+\\]\nShip paint  \\[<\\]  Black  \\[>\\]\nCREW SIZE"), shown);
            Assert.Equal(Difficulty.Normal, GameSetup.ForSlot(1).Preset.Value);
            Assert.Contains("Ship paint  [<]  Orange  [>]", Game.Run("step Ship paint >", "show"));

            Game.Started(2, true);
            string locked = Game.Run("step Ship paint >", "show");
            Assert.Contains("Ship paint  [<]  LOCKED Orange  [>]", locked);
            Assert.Contains("Locked: this save has started", locked);
            Game.Started(2, false);
            // Undoes the Loot bonus step from above.
            Game.Run("step Loot bonus -", "leave");
        }

        [Fact]
        public void EachModsGroupGoesToTheColumnWithFewerRowsHeadingsCountedAndALockedNumberReadsLocked()
        {
            // After the example mod's group, groups of 2, 1 and 1 rows: the last comes when both columns
            // hold 12 rows with their headings, so it goes left, above CREW SIZE. They lock once started.
            var added = new[] { "B MOD", "B MOD", "C MOD", "D MOD" }.Select((heading, i) => new RulesApi.ExtraRule
            {
                Heading = heading, Label = $"Added {i}", Entry = slot => GameSetup.ForSlot(slot).Credits, Format = value => $"{value}",
                LockedOnceStarted = true,
            }).ToList();
            // ExtraRules is a shared list the panel reads when built, so the rules go in before
            // Rebuilt and come out in finally.
            RulesApi.ExtraRules.AddRange(added);
            try
            {
                Game.Started(2, true);
                string shown = Rebuilt("hostscreen", "file 2", "show");
                Assert.Contains("Added 3  [-]  [LOCKED ", shown);
                Assert.True(shown.IndexOf("D MOD") < shown.IndexOf("CREW SIZE") && shown.IndexOf("CREW SIZE") < shown.IndexOf("C MOD"));
            }
            finally
            {
                Game.Started(2, false);
                RulesApi.ExtraRules.RemoveAll(added.Contains);
                Rebuilt();
            }
        }

        // The panel built anew, as when the menu starts again, with the rules that the mods have now.
        private static string Rebuilt(params string[] actions)
        {
            Transform screen = Game.Host.Screen.transform;
            // Walks from the last child so indices stay valid if a destroyed child leaves the list
            // at once.
            for (int i = screen.childCount - 1; i >= 0; i--)
            {
                if (screen.GetChild(i).name.StartsWith("RallaVel"))
                {
                    UnityEngine.Object.Destroy(screen.GetChild(i).gameObject);
                }
            }
            // Start builds the panel anew once the old ones are gone.
            UnityEngine.Object.FindObjectsOfType<MenuManager>()[0].Start();
            return Game.Run(actions);
        }

        /// <summary>
        /// The working factor doubles scrap amount to the 26 pieces of a 200% setting. The failing
        /// one is reported on the first landing only and then ignored, leaving the factor at 2.
        /// Both stay registered for the run, so _amount goes back to 1.
        /// </summary>
        [Fact]
        public void AModsFactorMultipliesARuleOnTheHostAndOneThatFailsIsDroppedOnce()
        {
            GameSetup.AddFactor(Rule.ScrapAmount, level => _amount);
            GameSetup.AddFactor(Rule.ScrapAmount, level => throw new InvalidOperationException("broken"));
            _amount = 2f;
            try
            {
                Game.Hosting(1, "NORMAL");
                string landed = Game.Run("land", "land");
                Assert.Contains("scrap: 26 pieces", landed);
                Assert.Single(Regex.Matches(landed, "a mod's ScrapAmount factor failed and is now ignored: broken"));
                Assert.Equal(2f, GameSetup.ScrapAmountFactor);
            }
            finally
            {
                _amount = 1f;
            }
        }
    }
}
