/*
 * Drives the host screen's rules panel through typed actions and checks the printed bar and
 * window, the settings file and file 2's entries. It covers opening and closing, presets, edits,
 * steps, typed values, explanations, the meter and wording. Tests share file 2's entries and the
 * settings file, so most first pick a preset or type the values they check.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RallaVel.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// ForSlot counts from 0, so slot 1 is file 2.
        /// </summary>
        private static SlotSetup File2 => GameSetup.ForSlot(1);

        /// <summary>
        /// Includes inactive parts, so a hidden meter is still found and its activeSelf can be
        /// checked.
        /// </summary>
        private static RectTransform Meter(string part)
            => Game.Host.Screen.GetComponentsInChildren<RectTransform>(true).First(rect => rect.name == part);

        /// <summary>
        /// A save number of -1 means no file is chosen, so no bar shows. With file 2 at Normal, the
        /// bar lists the game's own $60, $130, 3 days and an 11.7-minute day.
        /// </summary>
        [Fact]
        public void TheBarSumsUpTheChosenFileAndHidesWithoutOne()
        {
            Game.Run();
            GameNetworkManager.Instance.saveFileNum = -1;
            Assert.DoesNotContain("RULES:", Game.Run("hostscreen", "show"));

            string shown = Game.Run("file 2", "click NORMAL", "type Scaled for 4", "show");
            Assert.Contains("FILE 2 RULES: NORMAL, SCALED FOR 4   $60   Quota $130   3 days   Day +0% (11.7 min)  [EDIT RULES]", shown);
        }

        /// <summary>
        /// Choosing a file opens the window and DONE closes it; EDIT RULES opens it again and the
        /// host button closes it.
        /// </summary>
        [Fact]
        public void AChosenFileOrEditRulesOpensTheWindowAndDoneOrTheHostButtonClosesIt()
        {
            string opened = Game.Run("hostscreen", "file 2", "show");
            Assert.Contains("GAME RULES: FILE 2  [EASY]", opened);
            Assert.Contains("Other traps  [-]", opened);
            Assert.Contains("HOW TIME WORKS", opened);
            Assert.DoesNotContain("GAME RULES", Game.Run("click DONE", "show"));
            Assert.Contains("[DONE]", Game.Run("click EDIT RULES", "show"));
            Assert.DoesNotContain("GAME RULES", Game.Run("hostscreen", "show"));
        }

        /// <summary>
        /// A preset's numbers are written to the file's section. Switching to Custom keeps them, so
        /// the quota stays 200.
        /// </summary>
        [Fact]
        public void APresetFillsTheFilesNumbersAndTheSettingsFileHoldsIt()
        {
            string shown = Game.Run("hostscreen", "file 2", "click HARD", "show");
            Assert.Contains("[NORMAL]  [*HARD*]  [BRUTAL]", shown);
            Assert.Contains("Starting quota  [-]  [$200]  [+]", shown);
            Assert.Contains("Difficulty = Hard", Game.Section(2));
            Assert.Contains("Other traps percent = 150", Game.Section(2));

            Game.Run("click CUSTOM");
            Assert.Contains("Difficulty = Custom", Game.Section(2));
            Assert.Contains("Starting quota = 200", Game.Section(2));
        }

        /// <summary>
        /// Stepping Hard's credits from 30 to 50 shows a change line and makes the file Custom.
        /// </summary>
        [Fact]
        public void AnEditIsSavedShownAndTurnsAPresetCustom()
        {
            string shown = Game.Run("hostscreen", "file 2", "click HARD", "step Starting credits +", "show");
            Assert.Contains("STARTING CREDITS\n$50\nWAS $30, NOW $50\n", shown);
            Assert.Contains("Starting credits = 50", Game.Section(2));
            Assert.Equal(Difficulty.Custom, File2.Preset.Value);
            // The change line belongs to the rule changed.
            Assert.DoesNotContain("WAS", Game.Run("point Starting quota", "show", "leave"));
            // A preset, or another file, leaves no change line behind.
            Assert.DoesNotContain("WAS", Game.Run("click HARD", "point Starting credits", "show", "leave"));
            Assert.DoesNotContain("WAS", Game.Run("step Starting credits +", "file 3", "point Starting credits", "show", "leave", "file 2"));

            // Crew size is not a preset's rule, and a value left as it was changes nothing.
            Game.Run("click HARD", "type Scaled for 6", "type Enemies 125", "type Enemies abc");
            // Typed abc holds no number, so the 125 typed before it stays.
            Assert.Equal(Difficulty.Hard, File2.Preset.Value);
            Assert.Equal(125, File2.EnemyPercent.Value);
        }

        /// <summary>
        /// Steps go by 20 below 500, by 80 from 500 and by 400 from 5000. A step down from a
        /// range's lower end uses the smaller step of the range below: 480 goes to 500 and 580,
        /// then back to 500 and 480. Likewise 5000 goes to 5400, then back to 5000 and 4920.
        /// </summary>
        [Fact]
        public void LargeValuesTakeLargerSteps()
        {
            Game.Run("hostscreen", "file 2", "type Starting credits 480", "step Starting credits +");
            Assert.Equal(500, File2.Credits.Value);
            Game.Run("step Starting credits +");
            Assert.Equal(580, File2.Credits.Value);
            Game.Run("step Starting credits -", "step Starting credits -");
            Assert.Equal(480, File2.Credits.Value);
            Game.Run("type Starting credits 5000", "step Starting credits +");
            Assert.Equal(5400, File2.Credits.Value);
            Game.Run("step Starting credits -", "step Starting credits -");
            Assert.Equal(4920, File2.Credits.Value);
        }

        /// <summary>
        /// $250 reads as 250, 5000 days clamp to 30, and -90 clamps to -75.
        /// </summary>
        [Fact]
        public void TypingTakesTheFirstNumberClampedToTheRowsRange()
        {
            Game.Run("hostscreen", "file 2", "click NORMAL", "type Starting credits $250");
            Assert.Equal(250, File2.Credits.Value);
            Game.Run("type Days per quota 5000", "type Day length -90");
            Assert.Equal(30, File2.DaysPerQuota.Value);
            Assert.Equal(-75, File2.DayLengthPercent.Value);
            // Too long for a number: the nearer end.
            Game.Run("type Starting quota 99999999999");
            Assert.Equal(1000000, File2.Quota.Value);
            Game.Run("type Starting quota -99999999999");
            Assert.Equal(20, File2.Quota.Value);
        }

        /// <summary>
        /// At Hard scaled for 2, Scrap value reads 100%, but the note shows the crew share raising
        /// it to 120%. Pointing at Brutal sums up its numbers, and pointing at nothing shows the
        /// notes, which change once the save has been hosted and landed.
        /// </summary>
        [Fact]
        public void PointingExplainsARuleAPresetOrTheGeneralNotes()
        {
            Game.Started(2, false);
            string rule = Game.Run("hostscreen", "file 2", "click HARD", "type Scaled for 2", "point Scrap value", "show");
            Assert.Contains("SCRAP VALUE\n100%\nWhat each piece of scrap sells for", rule);
            Assert.Contains("A $50 piece sells for about $50.\nScaled for 2, it comes to 120% in the end.", rule);
            Assert.True(Meter("Meter").gameObject.activeSelf);

            string preset = Game.Run("leave", "point BRUTAL", "show");
            Assert.Contains("$0 to start, $250 first quota, 200% growth, 3 days, day -20% (9.3 min)\n" +
                "Scrap 100% amount, 100% value. Enemies 200% at a 200% spawn rate. Mines 200%, turrets 200%, other traps 200%.", preset);

            string notes = Game.Run("leave", "show");
            Assert.Contains("Point at a rule to see what it does.", notes);
            Assert.Contains("NEW SAVE. All of these apply when you host it.", notes);
            Assert.Contains("THIS SAVE HAS STARTED.", Game.Run("host", "land", "click EDIT RULES", "show"));
            // Marks file 2's save as new again for later tests.
            Game.Started(2, false);
        }

        /// <summary>
        /// The meter runs on a log scale from 10% to 2000%. So 1000% sits at log(100)/log(200), the
        /// game's 100% at log(10)/log(200), and 10% at 0.
        /// </summary>
        [Fact]
        public void TheMeterPlacesAValueOnALogScaleWithTheGamesValueMarked()
        {
            Game.Run("hostscreen", "file 2", "click NORMAL", "type Scrap amount 1000", "point Scrap amount");
            Assert.Equal(Math.Log(100) / Math.Log(200), Meter("Fill").anchorMax.x, 3);
            Assert.Equal(Math.Log(10) / Math.Log(200), Meter("Normal").anchorMin.x, 3);
            Game.Run("type Scrap amount 10");
            Assert.Equal(0f, Meter("Fill").anchorMax.x);

            // A rule with no value of the game's to mark has no meter.
            Game.Run("leave", "point Days per quota");
            Assert.False(Meter("Meter").gameObject.activeSelf);
            Game.Run("leave");
        }

        /// <summary>
        /// The wording picks a ratio to the game's 130: 260 reads 2x, 65 half, 130 the same, and
        /// 100, which is 76.9%, shows as 77%.
        /// </summary>
        [Fact]
        public void TheWordingComparesWithTheGamesOwnValue()
        {
            Game.Run("hostscreen", "file 2", "click NORMAL");
            Assert.Contains("2x the game's own first quota.", Game.Run("type Starting quota 260", "show"));
            Assert.Contains("half the game's own first quota.", Game.Run("type Starting quota 65", "show"));
            Assert.Contains("77% of the game's own first quota.", Game.Run("type Starting quota 100", "show"));
            Assert.Contains("the same as the game's own first quota.", Game.Run("type Starting quota 130", "show"));
            Assert.Contains("Each deadline raises it by the same as the game's own climb.", Game.Run("point Quota growth", "show"));
            Assert.Contains("75% of the game's enemies at once", Game.Run("type Enemies 75", "show"));

            // At crew 6 the crew share shows scrap value unchanged, scrap amount +20%, and enemies
            // and traps +10%.
            string crew = Game.Run("type Scaled for 6", "show");
            Assert.Contains("Scrap value unchanged\nScrap amount +20%\nEnemies and traps +10%", crew);
            Game.Run("point Starting credits", "leave");
        }
    }
}
