/*
 * Builds and runs a rules editor inside the host menu: a small summary bar with an edit button,
 * and a shaded window holding two columns of rule rows beside an explanation column. Build must
 * run first; it creates both pieces under the host settings screen, empties the shared
 * preset-button and row-update lists, and leaves the window closed. Every edit goes through a
 * row's Put, which clamps the value, records what changed and writes it to the current slot's
 * config entry. Refresh then repaints the bar, the preset buttons and every row from that slot
 * through the stored row callbacks. Hovering a rule or preset sets _showRule, and ShowInfo swaps
 * the explanation column between that item and the general notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RallaVel
{
    /// <summary>
    /// All state is static, so one panel exists at a time; each Build call creates fresh widgets
    /// and resets the shared lists before filling them again.
    /// </summary>
    internal static class GameSetupPanel
    {
        // Two columns of rules, the explanation beside them.
        private const float WindowWidth = 880f;
        /// <summary>
        /// The spacing of the columns row, also used to work out the explanation column's width.
        /// </summary>
        private const float ColumnGap = 18f;
        /// <summary>
        /// Each rule column's fixed width. The explanation column gets what is left: 880 − 28
        /// padding − 36 gaps − 572 = 244.
        /// </summary>
        private const float RulesWidth = 286f;
        /// <summary>
        /// Shared by buttons, value boxes and number fields, so everything in a rule line is the
        /// same height.
        /// </summary>
        private const float ButtonHeight = 17f;
        private const float StepperWidth = 18f;
        private const float ValueWidth = 92f;
        private const float PresetWidth = 64f;
        /// <summary>
        /// The share of the root canvas that the window may fill before FitOnScreen shrinks it.
        /// </summary>
        private const float ScreenMargin = 0.95f;
        private const float TitleSize  = 15f;
        private const float HeadingSize = 11.5f;
        private const float TextSize   = 10.5f;
        private const float SmallSize  = 9f;
        private const float ValueSize  = 15f;

        /// <summary>
        /// The full-screen shade that holds the window; Open and Close only toggle whether it is
        /// active.
        /// </summary>
        private static GameObject _window;
        /// <summary>
        /// The summary bar; Refresh hides it whenever there is no current slot.
        /// </summary>
        private static GameObject _bar;
        /// <summary>
        /// The window page itself, whose local scale FitOnScreen sets.
        /// </summary>
        private static RectTransform _frame;
        /// <summary>
        /// Borrowed from the lobby name field in Build. NewText and NewNumberField read it, so it
        /// must be set before any widget is made.
        /// </summary>
        private static TMP_FontAsset _font;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _summary;
        private static TextMeshProUGUI _note;
        private static TextMeshProUGUI _moons;
        /// <summary>
        /// The rule-info texts are written by whichever of a row's Show or ShowPreset ran last.
        /// </summary>
        private static TextMeshProUGUI _ruleTitle;
        private static TextMeshProUGUI _ruleValue;
        private static TextMeshProUGUI _ruleText;
        private static TextMeshProUGUI _ruleDetails;
        private static TextMeshProUGUI _ruleMeaning;
        private static TextMeshProUGUI _ruleChange;
        private static GameObject _meter;
        private static RectTransform _meterFill;
        private static RectTransform _meterNormal;
        /// <summary>
        /// The last edit made through Put. A row's Show compares _changedRule with its own label,
        /// so the label acts as the key for the "WAS … NOW …" line.
        /// </summary>
        private static string _changedRule;
        private static string _changedFrom;
        private static string _changedTo;

        /// <summary>
        /// Orange is used for text and for selected buttons; Paint also uses Fill as the letter
        /// colour on a selected button.
        /// </summary>
        private static readonly Color Orange    = new Color(1f, 0.42f, 0.13f);
        private static readonly Color Dim       = new Color(1f, 0.55f, 0.32f, 0.85f);
        private static readonly Color Fill      = new Color(0.085f, 0.012f, 0.01f, 0.98f);
        private static readonly Color Border    = new Color(0.72f, 0.05f, 0.04f);
        private static readonly Color Shade     = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color ButtonOff = new Color(1f, 0.42f, 0.13f, 0.14f);
        private static readonly Color ButtonHover = new Color(1f, 0.42f, 0.13f, 0.38f);
        /// <summary>
        /// The highlight behind selected characters while a number is being typed.
        /// </summary>
        private static readonly Color TypedSelection = new Color(1f, 0.85f, 0.6f, 0.45f);
        private static readonly Color RowHover  = new Color(1f, 0.42f, 0.13f, 0.08f);
        private static readonly Color Changed   = new Color(1f, 0.85f, 0.6f);
        /// <summary>
        /// One button per Difficulty value, filled in BuildWindow; Refresh paints only the slot's
        /// stored preset as selected.
        /// </summary>
        private static readonly Dictionary<Difficulty, Button> PresetButtons =
            new Dictionary<Difficulty, Button>();
        /// <summary>
        /// One callback per rule row that writes that row's shown value from a SlotSetup; Refresh
        /// runs them all. Build empties the list so callbacks from an earlier build are not run
        /// again.
        /// </summary>
        private static readonly List<Action<SlotSetup>> RowUpdates = new List<Action<SlotSetup>>();

        /// <summary>
        /// The two alternate contents of the explanation column; ShowInfo keeps exactly one of them
        /// active.
        /// </summary>
        private static GameObject _infoRule;
        private static GameObject _infoGeneral;
        /// <summary>
        /// The fill-in method of the hovered rule or preset, or null when nothing is hovered. Put
        /// also sets it, so the rule just edited stays on show.
        /// </summary>
        private static Action<SlotSetup> _showRule;

        /// <summary>
        /// Passes -1 when there is no network manager. Every caller reads this afresh and treats a
        /// null result as nothing to edit.
        /// </summary>
        private static SlotSetup Current =>
            GameSetup.ForSlot(GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.saveFileNum : -1);

        // ------------------------------------------------------------- building
        internal static void Build(MenuManager menu)
        {
            // The font is borrowed from the lobby field, so without it (or without the screen to
            // attach to) nothing is built.
            if (menu.HostSettingsScreen == null || menu.lobbyNameInputField == null) { return; }

            // Emptied before building, so the new buttons and rows replace any from an earlier
            // call rather than adding to them.
            PresetButtons.Clear();
            RowUpdates.Clear();
            _font = menu.lobbyNameInputField.textComponent.font;

            // The bar is created first, so the window, as a later sibling, draws over it.
            BuildBar(menu.HostSettingsScreen.transform);
            BuildWindow(menu.HostSettingsScreen.transform);

            // Close hides the window and runs Refresh, which fills the bar's summary and shows or
            // hides the bar for the current slot.
            Close();
        }

        internal static void Open()
        {
            // Without a window or a slot there is nothing to edit, so this falls back to Close,
            // which also hides the bar when there is no slot.
            if (_window == null || Current == null) { Close(); return; }
            // The last change may be another file's.
            _changedRule = null;
            _window.SetActive(true);
            // Moves the window after every other child of the host screen, so it draws over them
            // and catches the pointer first.
            _window.transform.SetAsLastSibling();
            // Refresh comes before FitOnScreen so the measured size includes the freshly written
            // texts.
            Refresh();
            FitOnScreen();
        }

        // Scale the whole window down to fit the screen, it's all one piece.
        private static void FitOnScreen()
        {
            // The window must already be active here, or the layout rebuild below would measure
            // nothing useful.
            Canvas overlay = _frame.GetComponentInParent<Canvas>();
            if (overlay == null) { return; }
            RectTransform screen = (RectTransform)overlay.rootCanvas.transform;

            // Resets to full scale and rebuilds the layout, so the measurement is the natural size
            // rather than the previous shrunken one.
            _frame.localScale = Vector3.one;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_frame);

            // Lossy scale, so the canvas turning everything's size down counts too.
            Vector2 size = _frame.rect.size * (_frame.lossyScale.x / screen.lossyScale.x);
            Vector2 fit = screen.rect.size * ScreenMargin;
            // A layout that has not been built yet gives a zero size; the scale is left at 1
            // rather than dividing by zero.
            if (size.x <= 0 || size.y <= 0) { return; }

            // Capped at 1, so the window only ever shrinks and never grows past its natural size.
            float scale = Mathf.Min(1f, fit.x / size.x, fit.y / size.y);
            _frame.localScale = new Vector3(scale, scale, 1f);
        }

        internal static void Close()
        {
            // Also safe before Build has run, because Refresh returns at once while _bar is null.
            if (_window != null) { _window.SetActive(false); }
            Refresh();
        }

        private static void Refresh()
        {
            // Nothing has been built yet.
            if (_bar == null) { return; }

            SlotSetup setup = Current;
            _bar.SetActive(setup != null);
            if (setup == null) { return; }

            // saveFileNum counts from zero, and the player sees it from one: saveFileNum 0 shows
            // as FILE 1.
            int number = GameNetworkManager.Instance.saveFileNum + 1;

            _summary.text = $"FILE {number} RULES: {setup.Preset.Value.ToString().ToUpperInvariant()}, " +
                            $"SCALED FOR {setup.Crew}   " +
                            $"${setup.Credits.Value}   Quota ${setup.Quota.Value}   {setup.DaysPerQuota.Value} days   " +
                            $"Day {DayLengthText(setup.DayLengthPercent.Value)}";
            _title.text = $"GAME RULES: FILE {number}";

            foreach (KeyValuePair<Difficulty, Button> pair in PresetButtons)
            {
                // Only the button whose preset equals the slot's stored preset is painted solid.
                Paint(pair.Value, pair.Key == setup.Preset.Value);
            }
            foreach (Action<SlotSetup> update in RowUpdates) { update(setup); }

            // When LevelLoaderDetails reports it is installed, its per-moon clock text for this
            // day length fills the section; otherwise a single fixed line does.
            _moons.text = LevelLoaderDetails.Installed
                ? LevelLoaderDetails.MoonClocks(setup.DayLengthPercent.Value)
                : $"Vanilla moons run at normal clock speed ({DayLengthText(setup.DayLengthPercent.Value)}).";

            // Read once and used to choose between the started-save and new-save notes.
            bool started = Started;
            _note.text = started
                ? "THIS SAVE HAS STARTED. Crew size, day length, scrap, enemies and traps apply " +
                  "right away, and quota growth and days from its next quota. Starting credits and " +
                  "quota only apply if the crew gets fired."
                : "NEW SAVE. All of these apply when you host it. You can change them again each " +
                  "time you host.";
            // Runs last, so a hovered rule's explanation reflects the values just written above.
            ShowInfo();
        }

        // The save's file being there is what says somebody has played it.
        private static bool Started =>
            GameNetworkManager.Instance != null
            && File.Exists(Path.Combine(Application.persistentDataPath,
                GameNetworkManager.Instance.currentSaveFileName));

        private static void ShowInfo()
        {
            // Called before BuildWindow has made the info objects.
            if (_infoRule == null) { return; }
            SlotSetup setup = Current;
            // The rule view shows only when something is hovered and a slot exists; otherwise the
            // general notes show.
            bool overRule = _showRule != null && setup != null;
            _infoRule.SetActive(overRule);
            _infoGeneral.SetActive(!overRule);
            if (overRule) { _showRule(setup); }
        }

        // A small bar in the panel's bottom right corner, smaller than the rest of the menu.
        private static void BuildBar(Transform parent)
        {
            // Anchored and pivoted at the parent's bottom-right corner, then placed 36 units left
            // and 6 units up from it.
            _bar = NewObject("RallaVel Rules Bar", parent);
            RectTransform bar = (RectTransform)_bar.transform;
            bar.pivot = new Vector2(1f, 0f);
            bar.anchorMin = bar.anchorMax = new Vector2(1f, 0f);
            bar.anchoredPosition = new Vector2(-36f, 6f);

            MakeFrame(_bar);
            HorizontalLayoutGroup layout = _bar.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 6, 4, 4);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            // Sizes the bar to its contents, so it widens or narrows with the summary text.
            ContentSizeFitter fit = _bar.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _summary = NewText(_bar.transform, "", 9.5f, Orange);
            NewButton(_bar.transform, "EDIT RULES", 66f, Open);
        }

        private static void BuildWindow(Transform parent)
        {
            // Stretched over the parent and pushed 100 units past each edge, so the shade covers
            // beyond the screen panel's own bounds.
            _window = NewObject("RallaVel Window", parent);
            RectTransform rect = (RectTransform)_window.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-100f, -100f);
            rect.offsetMax = new Vector2(100f, 100f);

            // An Image is a raycast target by default, so the shade also takes pointer hits that
            // would otherwise reach the menu behind it.
            Image shade = _window.AddComponent<Image>();
            shade.color = Shade;

            GameObject page = NewObject("Window", _window.transform);
            RectTransform pageRect = (RectTransform)page.transform;
            _frame = pageRect;
            // Centred in the shade at a fixed width; its height starts at zero and comes from the
            // size fitter below.
            pageRect.pivot = pageRect.anchorMin = pageRect.anchorMax = new Vector2(0.5f, 0.5f);
            pageRect.sizeDelta = new Vector2(WindowWidth, 0f);
            MakeFrame(page);

            VerticalLayoutGroup group = NewVertical(page, 7f);
            group.padding = new RectOffset(14, 14, 10, 10);
            // Only the height is fitted, so the width stays at WindowWidth.
            ContentSizeFitter pageFit = page.AddComponent<ContentSizeFitter>();
            pageFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Transform titleRow = NewRow(page.transform, 4f);
            _title = NewText(titleRow, "GAME RULES", TitleSize, Orange);
            // The title takes all spare width in the row, which pushes the preset buttons to the
            // right.
            _title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // One button per Difficulty value, in the enum's declared order.
            foreach (Difficulty preset in Enum.GetValues(typeof(Difficulty)))
            {
                // Each click handler and hover handler captures its own choice.
                Difficulty choice = preset;
                // A click calls Choose on the current slot, if any, and drops the change line, then
                // Refresh repaints everything, including the selected preset.
                PresetButtons[preset] = NewButton(titleRow, preset.ToString().ToUpperInvariant(),
                    PresetWidth, delegate { Current?.Choose(choice); _changedRule = null; Refresh(); });
                EventTrigger presetTrigger = PresetButtons[preset].gameObject
                    .AddComponent<EventTrigger>();
                // Hovering a preset shows ShowPreset; the lambda ignores the setup that ShowInfo
                // passes in.
                AddTrigger(presetTrigger, EventTriggerType.PointerEnter, delegate
                {
                    _showRule = _ => ShowPreset(choice);
                    ShowInfo();
                });
                AddTrigger(presetTrigger, EventTriggerType.PointerExit, delegate
                {
                    _showRule = null;
                    ShowInfo();
                });
            }

            Transform columns = NewRow(page.transform, ColumnGap);
            // The columns differ in height, so they are aligned to the top.
            columns.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;

            // The explanation column takes what the two rule columns leave.
            float rightWidth = WindowWidth - group.padding.horizontal - ColumnGap * 2f
                                - RulesWidth * 2f;
            // With these constants rightWidth is 244.
            Transform quota = NewColumn(columns, RulesWidth, 4f);
            Transform moon = NewColumn(columns, RulesWidth, 4f);
            Transform right = NewColumn(columns, rightWidth, 5f);

            NewText(quota, "QUOTA AND TIME", HeadingSize, Orange);
            // Step 20 over 0 to 1,000,000. The meaning line uses integer division: 60 gives 60/30
            // = 2 shovels and 60/25 = 2 flashlights.
            AddRule(quota, "Starting credits",
                "The credits in the terminal when a new save starts, and again after a " +
                "firing. The game gives 60.",
                setup => setup.Credits, 20, 0, GameSetup.MaxMoney,
                v => $"${v}",
                details: NewSaveOnly,
                meaning: v => v == 0 ? "Nothing to spend before the first sale."
                                     : $"About {v / 30} shovels' worth ($30 each), or {v / 25} flashlights ($25).");
            // Compared with 130 through Times: 260 reads "2x the game's own first quota" and 65
            // reads "half the game's own first quota".
            AddRule(quota, "Starting quota",
                "The first quota a new save has to sell, by its first deadline. The game asks $130.",
                setup => setup.Quota, 20, 20, GameSetup.MaxMoney,
                v => $"${v}",
                details: NewSaveOnly,
                meaning: v => Times(v, GameSetup.NormalQuota) + " the game's own first quota.");
            // normal: 100 makes the meter appear with its mark at 100%; 150 reads "1.5x the
            // game's own climb".
            AddRule(quota, "Quota growth",
                "How much the quota climbs after each deadline you make. 100% is the game's own climb; 0% keeps every quota the same.",
                setup => setup.GrowthPercent, 5, 0, GameSetup.MaxGrowth, Percent,
                details: FromNextQuota,
                meaning: v => v == 0 ? "Every quota asks the same as the first."
                                     : "Each deadline raises it by " + Times(v, 100) + " the game's own climb.",
                normal: 100);
            // 1 to 30 days. With no normal given, normal is 0, so ShowMeter gets -1 and hides the
            // meter.
            AddRule(quota, "Days per quota",
                "Moon days before each deadline. The Company day comes after them. The game gives 3.",
                setup => setup.DaysPerQuota, 1, 1, GameSetup.MaxDays, v => v.ToString(),
                details: FromNextQuota,
                meaning: v => v == 1 ? "One landing, then you sell."
                            : $"{v} landings to make the quota, then you sell.");
            // A percent change from −75 to +400. DayLengthText(50) gives "+50% (17.5 min)" and −75
            // gives "(2.9 min)"; there is no meter.
            AddRule(quota, "Day length",
                "How long each day lasts in real time, from landing to midnight. The ship " +
                "still leaves at the same clock time.",
                setup => setup.DayLengthPercent, 10, GameSetup.MinDayLength, GameSetup.MaxDayLength, DayLengthText,
                details: DayLengthDetails,
                meaning: v => v == 0 ? "The game's own day."
                                     : v > 0 ? $"{Minutes(v)} minutes a day: more time to loot."
                                             : $"{Minutes(v)} minutes a day: hurry.");

            NewText(moon, "CREW SIZE", HeadingSize, Orange);
            // makesCustom: false, so changing crew size never switches the preset to Custom. The
            // details use setup.Crew, not this entry.
            AddRule(moon, "Scaled for",
                "Players this save is balanced for, on top of the difficulty. Under 4: scrap is " +
                "worth more, and there are fewer enemies and traps. Over 4: more scrap, and more " +
                "enemies and traps.",
                setup => setup.ScaledFor, 1, GameSetup.MinCrew, GameSetup.MaxCrew, Players, makesCustom: false,
                details: setup => CrewText(setup.Crew));

            NewText(moon, "ON THE MOON", HeadingSize, Orange);
            // 10 to 2000 percent. At 200 the meaning reads "2x the scrap" with about 30 of 15
            // pieces; Effective adds the crew-scaled result.
            AddRule(moon, "Scrap amount",
                "How many pieces of scrap a moon spawns, on top of weather bonuses.",
                setup => setup.ScrapAmountPercent, 10, 10, GameSetup.MaxScrapAmount, Percent,
                details: Effective(Rule.ScrapAmount, setup => setup.ScrapAmountPercent),
                meaning: v => $"{Times(v, 100)} the scrap: a moon with 15 pieces has about " +
                             $"{Mathf.RoundToInt(15f * v / 100f)}. At most 2000%, as thousands " +
                             "of items swamp the network.",
                normal: 100);
            // At 250 a $50 piece reads as about $125.
            AddRule(moon, "Scrap value",
                "What each piece of scrap sells for, on top of weather bonuses.",
                setup => setup.ScrapValuePercent, 10, 10, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.ScrapValue, setup => setup.ScrapValuePercent),
                meaning: v => $"A $50 piece sells for about ${Mathf.RoundToInt(50f * v / 100f)}.",
                normal: 100);
            // The traps and enemy rows all step 25 over 0 to 10000 percent, with zero getting its
            // own wording.
            AddRule(moon, "Enemies",
                "How many enemies a moon can hold at once, inside and outside.",
                setup => setup.EnemyPercent, 25, 0, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.Enemies, setup => setup.EnemyPercent),
                meaning: v => v == 0 ? "No enemies at all."
                                     : $"{Times(v, 100)} the game's enemies at once, up to 400 enemy power a side (most moons hold under 20).",
                normal: 100);
            AddRule(moon, "Enemy spawn rate",
                "How many come out each hour, so attacks start sooner. Enemies still caps how many a moon holds.",
                setup => setup.SpawnRatePercent, 25, 0, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.SpawnRate, setup => setup.SpawnRatePercent),
                meaning: v => v == 0 ? "Nothing comes out after landing." : Times(v, 100) + " the game's spawns each hour.",
                normal: 100);
            AddRule(moon, "Mines",
                "How many landmines each interior gets.",
                setup => setup.MinesPercent, 25, 0, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.Mines, setup => setup.MinesPercent),
                meaning: v => Traps(v, "mines"),
                normal: 100);
            AddRule(moon, "Turrets",
                "How many turrets each interior gets.",
                setup => setup.TurretsPercent, 25, 0, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.Turrets, setup => setup.TurretsPercent),
                meaning: v => Traps(v, "turrets"),
                normal: 100);
            AddRule(moon, "Other traps",
                "Spike traps, and traps from other mods that the game counts as hazards.",
                setup => setup.TrapsPercent, 25, 0, GameSetup.MaxPercent, Percent,
                details: Effective(Rule.Traps, setup => setup.TrapsPercent),
                meaning: v => Traps(v, "other traps"),
                normal: 100);

            // Other mods' curated rules, split between the two columns by how many rows
            // each has, so one column never runs on while the other stops.
            AddOtherModsRules(quota, 6, moon, 10);

            // Children stack in this order: title, value, meter, change line, description,
            // meaning, details.
            _infoRule = NewObject("Rule info", right);
            NewVertical(_infoRule, 6f);
            _ruleTitle = NewText(_infoRule.transform, "", 12.5f, Orange);
            _ruleValue = NewText(_infoRule.transform, "", ValueSize, Orange);
            _meter = NewMeter(_infoRule.transform);
            _ruleChange = NewWrappedText(_infoRule.transform, "");
            _ruleChange.color = Changed;
            _ruleText = NewWrappedText(_infoRule.transform, "");
            _ruleText.color = Orange;
            _ruleMeaning = NewWrappedText(_infoRule.transform, "");
            _ruleMeaning.color = Orange;
            _ruleDetails = NewWrappedText(_infoRule.transform, "");
            // Starts hidden; ShowInfo decides which of the two views is active.
            _infoRule.SetActive(false);

            _infoGeneral = NewObject("General info", right);
            NewVertical(_infoGeneral, 5f);
            NewWrappedText(_infoGeneral.transform, "Point at a rule to see what it does.").color = Orange;
            NewText(_infoGeneral.transform, "HOW TIME WORKS", HeadingSize, Orange);
            // Minutes(0) gives 700/60, shown as 11.7.
            NewWrappedText(_infoGeneral.transform,
                $"A normal day is {Minutes(0)} minutes from landing to midnight at +0%. Day length " +
                "makes the clock run slower or faster, and the ship still leaves at the same clock " +
                "time. On a longer day the monsters inside keep the game's own pace, and the ones " +
                "outside come only a little later.");
            NewText(_infoGeneral.transform, "MOONS WITH THEIR OWN CLOCK", HeadingSize, Orange);
            // Written by Refresh, because it depends on the slot's day length.
            _moons = NewWrappedText(_infoGeneral.transform, "");
            NewText(_infoGeneral.transform, "SEEDS", HeadingSize, Orange);
            NewWrappedText(_infoGeneral.transform,
                "Every landing's map seed is saved. In the terminal, SEED shows it and the last ones, " +
                "and the host can type SEED and a number to land on that seed next time.");
            NewText(_infoGeneral.transform, "THIS SAVE", HeadingSize, Orange);
            // Written by Refresh with the started or new-save note.
            _note = NewWrappedText(_infoGeneral.transform, "");

            Transform footer = NewRow(page.transform, 4f);
            footer.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            // A flexible spacer that pushes DONE to the right edge.
            NewObject("Space", footer).AddComponent<LayoutElement>().flexibleWidth = 1f;
            NewButton(footer, "DONE", 80f, Close);
        }

        // ------------------------------------------------------------- explanations
        private static string Percent(int value) => $"{value}%";

        // "half" or a percent below the game's value, "1.5x" at or above it.
        private static string Times(int value, int normal)
        {
            // Divides by normal, which every caller passes as 100 or 130. For example (75, 100) →
            // "75% of", (250, 100) → "2.5x", (0, 100) → "0% of".
            if (value == normal) { return "the same as"; }
            float ratio = (float)value / normal;
            // An exact half reads as a word instead of "50% of".
            if (Mathf.Approximately(ratio, 0.5f)) { return "half"; }
            // Formats with the invariant culture, so the multiplier always uses a dot, such as
            // "1.5x".
            return ratio < 1f ? $"{ratio * 100f:0}% of" : ratio.ToString("0.##", CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>
        /// Zero gets its own sentence; any other value goes through Times against 100.
        /// </summary>
        private static string Traps(int value, string kind) =>
            value == 0
                ? $"No {kind}."
                : $"{Times(value, 100)} the game's {kind}, at most 300 of a kind " +
                  "in one interior. Above 200%, mines and turrets that don't fit at the trap spots " +
                  "go along the walking paths. A moon that usually has none still gets none.";

        // ------------------------------------------------------------- drawn pictures
        private static GameObject NewMeter(Transform parent)
        {
            // A 5-unit track holds two children: a fill whose right edge ShowMeter moves, and a
            // thin white mark at the game's own value.
            GameObject bar = NewObject("Meter", parent);
            LayoutElement size = bar.AddComponent<LayoutElement>();
            size.preferredHeight = size.minHeight = 5f;
            Image track = bar.AddComponent<Image>();
            track.color = ButtonOff;

            // The fill's width comes only from its anchors; ShowMeter sets anchorMax.x and zeroes
            // the offsets.
            _meterFill = (RectTransform)NewObject("Fill", bar.transform).transform;
            _meterFill.gameObject.AddComponent<Image>().color = Orange;
            _meterFill.anchorMin = Vector2.zero;
            _meterFill.anchorMax = new Vector2(0f, 1f);
            _meterFill.pivot = new Vector2(0f, 0.5f);

            _meterNormal = (RectTransform)NewObject("Normal", bar.transform).transform;
            _meterNormal.gameObject.AddComponent<Image>().color = Color.white;
            _meterNormal.anchorMin = _meterNormal.anchorMax = new Vector2(0f, 0.5f);
            // The mark is anchored at a single point, so this fixed size is what makes it 1.5 wide
            // and 9 tall.
            _meterNormal.sizeDelta = new Vector2(1.5f, 9f);
            return bar;
        }

        // Log scale, so small and very large values both fit; the white mark is the game's own value.
        private static void ShowMeter(int value, int low, int high, int normal)
        {
            // A log position between low and high, clamped to 0–1. With low 10 and high 2000, a
            // value of 100 sits at ln 10 / ln 200 ≈ 0.43, and 1000 sits at ≈ 0.87.
            float Place(int at) => Mathf.Clamp01(
                Mathf.Log(Mathf.Max(at, low) / (float)low) / Mathf.Log(high / (float)low));

            // A negative value hides the meter; AddRule passes -1 for rows without a normal value.
            _meter.SetActive(value >= 0);
            if (value < 0) { return; }
            // Zero or less leaves the fill empty; Max(at, low) would put it at 0 anyway.
            _meterFill.anchorMax = new Vector2(value <= 0 ? 0f : Place(value), 1f);
            // Zeroed offsets make the fill match its anchors exactly.
            _meterFill.offsetMin = _meterFill.offsetMax = Vector2.zero;
            _meterNormal.anchorMin = _meterNormal.anchorMax = new Vector2(Place(normal), 0.5f);
        }

        // ------------------------------------------------------------- explaining
        private static void ShowPreset(Difficulty preset)
        {
            // A preset has no single value, meter or change line, so those are cleared or hidden.
            _ruleTitle.text = preset.ToString().ToUpperInvariant();
            _ruleValue.text = "";
            _meter.SetActive(false);
            _ruleChange.gameObject.SetActive(false);
            _ruleMeaning.gameObject.SetActive(true);
            // Custom has no set of numbers to list.
            if (preset == Difficulty.Custom)
            {
                _ruleText.text = "Whatever you set by hand. Changing any value makes the file Custom.";
                _ruleMeaning.text = "";
                _ruleDetails.text = "";
                return;
            }
            // The preset's numbers fill the meaning and details lines.
            PresetValues v = PresetValues.For(preset);
            _ruleText.text = preset == Difficulty.Normal
                ? "The game's own rules: nothing changes."
                : "Sets every rule below at once. Crew size and other mods' rules stay as they are.";
            _ruleMeaning.text = $"${v.Credits} to start, ${v.Quota} first quota, {v.Growth}% growth, {v.Days} days, " +
                                $"day {DayLengthText(v.DayLength)}";
            _ruleDetails.text = $"Scrap {v.ScrapAmount}% amount, {v.ScrapValue}% value. Enemies {v.Enemies}% at a " +
                                $"{v.SpawnRate}% spawn rate. Mines {v.Mines}%, turrets {v.Turrets}%, other traps {v.Traps}%.";
        }

        /// <summary>
        /// Ignores the setup; it takes one only to fit the details delegate that AddRule expects.
        /// </summary>
        private static string NewSaveOnly(SlotSetup setup) =>
            "Used when a new save starts, and again when the crew gets fired.";

        private static string FromNextQuota(SlotSetup setup) =>
            "On a save that has started, it counts from the next quota.";

        private static string DayLengthDetails(SlotSetup setup) =>
            $"This file: {Minutes(setup.DayLengthPercent.Value)} minutes from landing to midnight. " +
            $"The game's own day is {Minutes(0)} minutes.\n\n" +
            "The clock runs slower or faster, and the ship still leaves at the same clock time. " +
            "Scrap doesn't change. On a longer day the monsters inside come at the game's own pace and " +
            "the ones outside only a little later, so it's more time to loot, not a calmer facility. " +
            "On a shorter day they come sooner, by the clock.";

        /// <summary>
        /// Crew 4 is the base. Any other size lists the CrewFactor results as signed changes, with
        /// the enemy factor standing for enemies and traps together.
        /// </summary>
        private static string CrewText(int crew)
        {
            if (crew == GameSetup.BaseCrew)
            {
                return $"Scaled for {crew}: the game's own balance, so nothing changes.";
            }

            return $"Scaled for {crew}:\n" +
                   $"Scrap value {Signed(GameSetup.CrewFactor(Rule.ScrapValue, crew))}\n" +
                   $"Scrap amount {Signed(GameSetup.CrewFactor(Rule.ScrapAmount, crew))}\n" +
                   $"Enemies and traps {Signed(GameSetup.CrewFactor(Rule.Enemies, crew))}\n\n" +
                   "The quota, the days and the length of a day never change with crew size.";
        }

        /// <summary>
        /// Builds one details function per rule. It multiplies the slot's set percent by the crew
        /// factor and rounds: 200% with a factor of 0.75 shows 150%.
        /// </summary>
        private static Func<SlotSetup, string> Effective(Rule rule, Func<SlotSetup, ConfigEntry<int>> entry) =>
            setup =>
            {
                float factor = GameSetup.CrewFactor(rule, setup.Crew);
                // The factor is a float, so it is compared approximately rather than exactly to 1.
                if (Mathf.Approximately(factor, 1f))
                {
                    return $"Scaled for {setup.Crew}: crew size leaves it as it is.";
                }
                return $"Scaled for {setup.Crew}, it comes to {Mathf.RoundToInt(entry(setup).Value * factor)}% in the end.";
            };

        /// <summary>
        /// A factor of 1.2 gives "+20%" and 0.8 gives "-20%".
        /// </summary>
        private static string Signed(float factor)
        {
            int percent = Mathf.RoundToInt((factor - 1f) * 100f);
            // The format has no zero section, so zero would print "+0"; it is given a word
            // instead.
            return percent == 0 ? "unchanged" : $"{percent:+0;-0}%";
        }

        private static string Players(int value) => value == 1 ? "1 player" : $"{value} players";

        /// <summary>
        /// Collects distinct headings in the order first seen, then places each heading's whole
        /// group in whichever column has fewer rows. Each group adds its rule count plus one for
        /// its heading.
        /// </summary>
        private static void AddOtherModsRules(Transform left, int leftRows, Transform right, int rightRows)
        {
            var headings = new List<string>();
            foreach (RulesApi.ExtraRule rule in RulesApi.ExtraRules)
            {
                if (!headings.Contains(rule.Heading)) { headings.Add(rule.Heading); }
            }

            foreach (string heading in headings)
            {
                List<RulesApi.ExtraRule> rules = RulesApi.ExtraRules.FindAll(
                    rule => rule.Heading == heading);

                // Whichever column has fewer rows so far, the left one on a tie.
                bool onLeft = leftRows <= rightRows;
                Transform column = onLeft ? left : right;
                if (onLeft) { leftRows += rules.Count + 1; }
                else { rightRows += rules.Count + 1; }

                // An empty heading adds no text, but it still counts as a row above.
                if (heading.Length > 0) { NewText(column, heading, HeadingSize, Orange); }
                foreach (RulesApi.ExtraRule rule in rules) { AddExtraRule(column, rule); }
            }
        }

        private static void AddExtraRule(Transform column, RulesApi.ExtraRule rule)
        {
            // Lists the options when the rule has them; otherwise there are no details.
            Func<SlotSetup, string> details = rule.Options == null ? null
                : _ => "Options: " + string.Join(", ", rule.Options) + ".";
            // A rule locked once started shows LockedText on a started save, and otherwise its
            // options text or nothing.
            if (rule.LockedOnceStarted)
            {
                Func<SlotSetup, string> plain = details;
                details = setup => Started ? LockedText : plain?.Invoke(setup) ?? "";
            }

            // The positional false is makesCustom, so extra rules leave the preset alone. No
            // meaning or normal is passed, so these rows have no meaning line and no meter.
            AddRule(column, rule.Label, rule.Description,
                setup => rule.Entry(setup.Slot), rule.Step, rule.Min, rule.Max, rule.Format,
                false, details, rule.Options, rule.LockedOnceStarted);
        }

        private const string LockedText =
            "Locked: this save has started, and it keeps what it began with until the crew gets " +
            "fired. A new save can pick it.";

        /// <summary>
        /// The third format section makes zero read "+0%". For example, −50 gives "-50% (5.8 min)".
        /// </summary>
        private static string DayLengthText(int percent) =>
            $"{percent:+0;-0;+0}% ({Minutes(percent)} min)";

        /// <summary>
        /// Scales 700 by (100 + percent)/100, then divides by 60 and keeps one decimal: 0 → 11.7,
        /// 100 → 23.3.
        /// </summary>
        private static string Minutes(int percent) =>
            (GameSetup.NormalDaySeconds * (100 + percent) / 100f / 60f)
                .ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one rule row and registers its updater. Show, Speed and Put are local functions
        /// closed over these parameters, and normal &gt; 0 turns on the meter.
        /// </summary>
        private static void AddRule(Transform parent, string label, string description,
            Func<SlotSetup, ConfigEntry<int>> entry, int step,
            int min, int max, Func<int, string> format, bool makesCustom = true,
            Func<SlotSetup, string> details = null, string[] options = null,
            bool locked = false, Func<int, string> meaning = null, int normal = 0)
        {
            GameObject row = NewObject("Rule", parent);
            NewVertical(row, 0f);

            // A clear Image still takes pointer hits, which is what lets the row's hover trigger
            // fire.
            Image background = row.AddComponent<Image>();
            background.color = Color.clear;

            EventTrigger trigger = row.AddComponent<EventTrigger>();
            // Hovering tints the row and points _showRule at this row's Show; leaving clears both.
            AddTrigger(trigger, EventTriggerType.PointerEnter, delegate
            {
                background.color = RowHover;
                _showRule = Show;
                ShowInfo();
            });
            AddTrigger(trigger, EventTriggerType.PointerExit, delegate
            {
                background.color = Color.clear;
                _showRule = null;
                ShowInfo();
            });

            Transform line = NewRow(row.transform, 3f);
            // The label takes the spare width, so the buttons and value sit at the row's right
            // end.
            NewText(line, label, TextSize, Orange).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // Rules with options get a read-only value box stepped by < and >, instead of a typed
            // number.
            if (options != null)
            {
                // A choice cycles through its options, and wraps back round at the ends.
                int count = max - min + 1;
                // The double modulo keeps a negative remainder in range. With min 0 and max 2,
                // stepping back from 0 gives ((−1 % 3) + 3) % 3 = 2.
                Func<int, int, int> next = (value, by) =>
                    min + (((value - min + by) % count) + count) % count;

                NewButton(line, "<", StepperWidth, delegate
                {
                    // The new value goes through Put, which still clamps it and refuses it on a
                    // locked started save; Refresh then repaints everything.
                    if (Current != null) { Put(label, entry, next(entry(Current).Value, -1)); }
                    Refresh();
                });
                TextMeshProUGUI shown = NewValueBox(line);
                NewButton(line, ">", StepperWidth, delegate
                {
                    if (Current != null) { Put(label, entry, next(entry(Current).Value, 1)); }
                    Refresh();
                });
                RowUpdates.Add(setup => shown.text = Shown(setup));
                // Choice rows end here, without a number field or typing handlers.
                return;
            }

            NewButton(line, "-", StepperWidth, delegate
            {
                // Uses Speed(value − 1) so stepping down from exactly a threshold takes the
                // smaller step. With step 20: 500 + 80 → 580, 580 − 80 → 500, and 500 − 20 → 480.
                if (Current != null) { Put(label, entry, entry(Current).Value - Speed(entry(Current).Value - 1)); }
                Refresh();
            });
            TMP_InputField field = NewNumberField(line);
            NewButton(line, "+", StepperWidth, delegate
            {
                if (Current != null) { Put(label, entry, entry(Current).Value + Speed(entry(Current).Value)); }
                Refresh();
            });

            // Shows the formatted value, such as "$60" or "150%".
            RowUpdates.Add(setup => field.text = Shown(setup));

            // While typing, the field holds the plain number.
            field.onSelect.AddListener(_ =>
            {
                // Selecting the field swaps in the raw number, so editing never starts from "$" or
                // "%".
                if (Current != null) { field.text = entry(Current).Value.ToString(CultureInfo.InvariantCulture); }
            });
            field.onEndEdit.AddListener(typed =>
            {
                // Takes the first run of digits, with an optional leading minus, anywhere in the
                // text: "$250" reads as 250 and "150%" as 150.
                Match number = Regex.Match(typed ?? "", @"-?\d+");
                // The match holds only digits, so parsing fails only when the number is too large
                // for an int.
                if (number.Success && int.TryParse(number.Value, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int value))
                {
                    Put(label, entry, value);
                }
                else if (number.Success)
                {
                    // Typed something too big to read as a number: the nearest end of the range.
                    Put(label, entry, number.Value.StartsWith("-") ? min : max);
                }
                // Runs even when nothing was read, so the field goes back to the stored value in
                // its formatted form.
                Refresh();
            });

            // Fills the explanation column for this row from the slot's current value, clamped to
            // the row's range.
            void Show(SlotSetup setup)
            {
                int value = Mathf.Clamp(entry(setup).Value, min, max);
                _ruleTitle.text = label.ToUpperInvariant();
                _ruleValue.text = format(value);
                _ruleText.text = description;
                _ruleMeaning.text = meaning != null ? meaning(value) : "";
                _ruleMeaning.gameObject.SetActive(meaning != null);
                _ruleDetails.text = details != null ? details(setup) : "";
                // The change line shows only when the last Put came from a row with this label.
                _ruleChange.text = _changedRule == label
                    ? $"WAS {_changedFrom}, NOW {_changedTo}" : "";
                _ruleChange.gameObject.SetActive(_changedRule == label);
                // The meter appears only when normal > 0; low is at least 1 so the log scale never
                // takes the log of zero.
                ShowMeter(normal > 0 ? value : -1, Math.Max(1, min), max, normal);
            }

            // The value is clamped only for display. A locked rule on a started save is prefixed
            // "LOCKED".
            string Shown(SlotSetup setup) =>
                (locked && Started ? "LOCKED " : "") + format(Mathf.Clamp(entry(setup).Value, min, max));

            // Larger values take bigger steps: four at a time from 500 (or twenty steps),
            // twenty at a time from ten times that.
            int Speed(int value) => value >= 10 * Math.Max(500, step * 20)
                ? step * 20
                : value >= Math.Max(500, step * 20) ? step * 4 : step;

            // Returns without writing when there is no slot, the rule is locked on a started save,
            // or the clamped value equals the stored one. Setting _showRule here keeps this rule
            // on show after a typed edit, even once the pointer has left.
            void Put(string name, Func<SlotSetup, ConfigEntry<int>> rule, int value)
            {
                SlotSetup setup = Current;
                if (setup == null || (locked && Started)) { return; }
                // For example, typing 5000 into Days per quota stores 30.
                value = Mathf.Clamp(value, min, max);
                // An unchanged value also leaves the previous change record and the preset as they
                // were.
                if (rule(setup).Value == value) { return; }
                _changedRule = name;
                _changedFrom = format(Mathf.Clamp(rule(setup).Value, min, max));
                _changedTo = format(value);
                _showRule = Show;
                rule(setup).Value = value;
                // Any manual edit to a preset-controlled rule marks the file Custom.
                if (makesCustom) { setup.Preset.Value = Difficulty.Custom; }
            }
        }

        /// <summary>
        /// Wraps a plain Action in an EventTrigger entry and drops the event data.
        /// </summary>
        private static void AddTrigger(EventTrigger trigger, EventTriggerType type,
            Action action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        // A read-only value box, for a choice that cycles with < and >.
        private static TextMeshProUGUI NewValueBox(Transform parent)
        {
            // Looks like the number field, but is just a text box; only the < and > buttons change
            // it.
            GameObject box = NewObject("Value", parent);
            LayoutElement size = box.AddComponent<LayoutElement>();
            size.preferredWidth = size.minWidth = ValueWidth;
            size.preferredHeight = size.minHeight = ButtonHeight;
            Image back = box.AddComponent<Image>();
            back.color = ButtonOff;

            TextMeshProUGUI label = NewText(box.transform, "", TextSize, Orange);
            label.alignment = TextAlignmentOptions.Center;
            // Shrinks the text down to 70% of its size so longer option labels fit the fixed
            // width.
            label.enableAutoSizing = true;
            label.fontSizeMin = TextSize * 0.7f;
            label.fontSizeMax = TextSize;
            Stretch((RectTransform)label.transform, 2f);
            return label;
        }

        // Built from scratch: disabled, then configured, then enabled, so nothing
        // initialises against half a build.
        private static TMP_InputField NewNumberField(Transform parent)
        {
            // The input field is added while the object is inactive; its viewport, text component
            // and colours are set before it is turned on.
            GameObject box = NewObject("Value", parent);
            box.SetActive(false);

            LayoutElement size = box.AddComponent<LayoutElement>();
            size.preferredWidth = size.minWidth = ValueWidth;
            size.preferredHeight = size.minHeight = ButtonHeight;

            Image back = box.AddComponent<Image>();
            GameObject area = NewObject("Text Area", box.transform);
            // Clips the typed text to the box, inset by 2 units on each side.
            area.AddComponent<RectMask2D>();
            Stretch((RectTransform)area.transform, 2f);

            TextMeshProUGUI text = NewText(area.transform, "", TextSize, Orange);
            text.alignment = TextAlignmentOptions.Center;
            Stretch((RectTransform)text.transform, 0f);

            TMP_InputField field = box.AddComponent<TMP_InputField>();
            field.textViewport = (RectTransform)area.transform;
            field.textComponent = text;
            field.fontAsset = _font;
            field.pointSize = TextSize;
            field.richText = false;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.customCaretColor = true;
            field.caretColor = Orange;
            field.selectionColor = TypedSelection;
            // The box's Image is the graphic whose tint follows the colours below.
            field.targetGraphic = back;

            ColorBlock colors = field.colors;
            colors.normalColor = ButtonOff;
            colors.selectedColor = colors.pressedColor = colors.highlightedColor = ButtonHover;
            colors.colorMultiplier = 1f;
            field.colors = colors;

            box.SetActive(true);
            return field;
        }

        /// <summary>
        /// Fills the parent rect, inset horizontally by the given amount on each side.
        /// </summary>
        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, 0f);
            rect.offsetMax = new Vector2(-inset, 0f);
        }

        // ------------------------------------------------------------- primitives
        private static GameObject NewObject(string name, Transform parent)
        {
            // Created with a RectTransform and given its parent's layer; SetParent with false
            // keeps the local layout values.
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.layer = parent.gameObject.layer;
            obj.transform.SetParent(parent, false);
            return obj;
        }

        private static void MakeFrame(GameObject target)
        {
            // A dark fill with a one-unit border offset down and to the right.
            Image fill = target.AddComponent<Image>();
            fill.color = Fill;
            Outline edge = target.AddComponent<Outline>();
            edge.effectColor = Border;
            edge.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Children are forced to the group's width but keep their own preferred heights.
        /// </summary>
        private static VerticalLayoutGroup NewVertical(GameObject target, float spacing)
        {
            VerticalLayoutGroup group = target.AddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            return group;
        }

        // A vertical stack that takes `width`, for one column of the window.
        private static Transform NewColumn(Transform parent, float width, float spacing)
        {
            // minWidth and preferredWidth both equal width, so the parent row keeps the column at
            // that width.
            GameObject column = NewObject("Column", parent);
            NewVertical(column, spacing);
            LayoutElement size = column.AddComponent<LayoutElement>();
            size.preferredWidth = size.minWidth = width;
            return column.transform;
        }

        private static Transform NewRow(Transform parent, float spacing)
        {
            // A left-to-right row where each child keeps its own preferred size.
            GameObject row = NewObject("Row", parent);
            HorizontalLayoutGroup group = row.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;
            return row.transform;
        }

        private static TextMeshProUGUI NewText(Transform parent, string text, float size, Color color)
        {
            // Labels never take pointer hits themselves, and they do not wrap; NewWrappedText
            // turns wrapping on.
            TextMeshProUGUI label = NewObject("Text", parent).AddComponent<TextMeshProUGUI>();
            label.font = _font;
            label.fontSize = size;
            label.color = color;
            label.text = text;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            return label;
        }

        private static TextMeshProUGUI NewWrappedText(Transform parent, string text)
        {
            // Wrapped explanation text is small and uses the dimmer orange.
            TextMeshProUGUI label = NewText(parent, text, SmallSize, Dim);
            label.enableWordWrapping = true;
            return label;
        }

        private static Button NewButton(Transform parent, string text, float width, Action onClick)
        {
            // A fixed-size button whose label is stretched over its whole area.
            GameObject obj = NewObject("Button", parent);
            Button button = obj.AddComponent<Button>();
            button.targetGraphic = obj.AddComponent<Image>();
            button.onClick.AddListener(delegate { onClick(); });

            LayoutElement size = obj.AddComponent<LayoutElement>();
            size.preferredHeight = size.minHeight = ButtonHeight;
            size.preferredWidth = size.minWidth = width;

            TextMeshProUGUI label = NewText(obj.transform, text, TextSize, Orange);
            label.alignment = TextAlignmentOptions.Center;
            RectTransform fill = (RectTransform)label.transform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;

            // Every button starts ghosted; Refresh paints the selected preset.
            Paint(button, false);
            return button;
        }

        // Solid orange with dark letters when selected; the rest are ghosted.
        private static void Paint(Button button, bool selected)
        {
            // The selected button stays orange when hovered or selected, and the others light up
            // on hover. colorMultiplier 1 keeps these colours as given.
            ColorBlock colors = button.colors;
            colors.normalColor = selected ? Orange : ButtonOff;
            colors.selectedColor = colors.highlightedColor = selected ? Orange : ButtonHover;
            colors.pressedColor = Orange;
            colors.colorMultiplier = 1f;
            button.colors = colors;
            // Dark letters on a selected button, orange otherwise; the label found here is the one
            // NewButton created.
            button.GetComponentInChildren<TextMeshProUGUI>().color = selected ? Fill : Orange;
        }
    }
}
