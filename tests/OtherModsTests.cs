using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RallaVel.Tests
{
    public class OtherModsTests
    {
        private static float _amount = 1f;

        [Fact]
        public void TheMoonsWithTheirOwnClockShowAtTheFilesDayLength()
        {
            string longer = Game.Run("hostscreen", "file 2", "click NORMAL", "point Day length", "type Day length 100", "leave", "show");
            Assert.Contains("MOONS WITH THEIR OWN CLOCK\nQuickday: clock x1.5, 15.6 min\nSEEDS", longer);
            Assert.Contains("Quickday: clock x1.5, 7.8 min", Game.Run("point Day length", "type Day length 0", "leave", "show"));
        }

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
            Game.Run("step Loot bonus -", "leave");
        }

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
