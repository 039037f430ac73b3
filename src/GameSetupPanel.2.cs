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

namespace RallaVel;

// The host's Game Rules page, shown on the host settings screen: a bar with what the selected
// save runs with, and a window to change it.

internal static class GameSetupPanel {
	private static readonly Color Orange = new(1f, 0.42f, 0.13f);
	private static readonly Color Dim = new(1f, 0.55f, 0.32f, 0.85f);
	private static readonly Color Fill = new(0.085f, 0.012f, 0.01f, 0.98f);
	private static readonly Color Border = new(0.72f, 0.05f, 0.04f);
	private static readonly Color Shade = new(0f, 0f, 0f, 0.6f);
	private static readonly Color ButtonOff = new(1f, 0.42f, 0.13f, 0.14f);
	private static readonly Color ButtonHover = new(1f, 0.42f, 0.13f, 0.38f);
	private static readonly Color TypedSelection = new(1f, 0.85f, 0.6f, 0.45f);
	private static readonly Color RowHover = new(1f, 0.42f, 0.13f, 0.08f);

	private const string LockedText = "Locked: this save has started, and it keeps what it began with until the crew gets fired. A new save can pick it.";

	const float WindowWidth = 880f;
	const float ColumnGap = 18f;
	const float RulesWidth = 286f;
	const float ButtonHeight = 17f;
	const float StepperWidth = 18f;
	const float ValueWidth = 92f;
	const float PresetWidth = 64f;
	const float ScreenMargin = .95f;
	const float TitleSize = 15f, HeadingSize = 11.5f, TextSize = 10.5f, SmallSize = 9f, ValueSize = 15f;
	static readonly Dictionary<Difficulty, Button> PresetButtons = new();
	static readonly List<Action<SlotSetup>> RowUpdates = new();

	static GameObject _window, _bar;
	static RectTransform _frame;
	static TMP_FontAsset _font;
	static TextMeshProUGUI _title, _summary, _note, _moons;
	static TextMeshProUGUI _ruleTitle, _ruleValue, _ruleText, _ruleDetails;
	static GameObject _infoRule, _infoGeneral;
	static Action<SlotSetup> _showRule;

	// The rules of the save file selected in the menu.
	static SlotSetup Current => GameSetup.ForSlot(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : -1);

	// Called once the game's menus exist.
	internal static void Build(MenuManager menu) {
		if (menu.HostSettingsScreen == null || menu.lobbyNameInputField == null) return;
		// These lists are static and outlive the menu. Each build starts them empty, because
		// entries from an earlier build would point at destroyed objects.
		PresetButtons.Clear();
		RowUpdates.Clear();
		// This borrows the lobby name field's font, so the page uses the game's own text font.
		_font = menu.lobbyNameInputField.textComponent.font;
		BuildBar(menu.HostSettingsScreen.transform);
		BuildWindow(menu.HostSettingsScreen.transform);
		Close();
	}

	internal static void Open() {
		// Without a window or a selected save, this only hides the window and updates the bar.
		if (_window == null || Current == null) {
			Close();
			return;
		}
		_window.SetActive(true);
		_window.transform.SetAsLastSibling(); // Drawn above the rest of its own menu.
		Refresh();
		FitOnScreen();
	}

	// Scales the page down where it would not fit on the screen; it is never made larger.
	static void FitOnScreen() {
		var canvas = _frame.GetComponentInParent<Canvas>();
		if (canvas == null) return;
		var screen = (RectTransform)canvas.rootCanvas.transform;
		// A scale left from the last opening would be part of lossyScale. Measuring at 1 keeps the
		// result from shrinking on each open.
		_frame.localScale = Vector3.one; // Measure the page at its own size; this cannot grow it.
		LayoutRebuilder.ForceRebuildLayoutImmediate(_frame);
		// This turns the page size into root canvas units. An 880x700 page on a 1280x720 canvas
		// has room of 1216x684 (95%), so the scale is min(1, 1.38, 0.977) = 0.977.
		var size = _frame.rect.size * (_frame.lossyScale.x / screen.lossyScale.x);
		var room = screen.rect.size * ScreenMargin;
		// This skips scaling until layout has given the page a size, which also avoids dividing by
		// zero.
		if (size.x <= 0 || size.y <= 0) return;
		var scale = Mathf.Min(1f, room.x / size.x, room.y / size.y);
		_frame.localScale = new(scale, scale, 1);
	}

	internal static void Close() {
		if (_window != null) _window.SetActive(false);
		Refresh();
	}

	// ---- Page --------------------------------------------------------------------------------

	static void Refresh() {
		if (_bar == null) return;
		var setup = Current;
		// With no save selected, the bar is hidden and nothing below it is filled.
		_bar.SetActive(setup != null);
		if (setup == null) return;
		// The save number is shown counting from 1.
		int file = GameNetworkManager.Instance.saveFileNum + 1;
		_summary.text = $"FILE {file} RULES: {setup.Preset.Value.ToString().ToUpperInvariant()}, SCALED FOR {setup.Crew}   ${setup.Credits.Value}   " +
			$"Quota ${setup.Quota.Value}   {setup.DaysPerQuota.Value} days   Day {DayLengthText(setup.DayLengthPercent.Value)}";
		_title.text = $"GAME RULES: FILE {file}";
		foreach (var button in PresetButtons)
			Paint(button.Value, button.Key == setup.Preset.Value);
		foreach (var update in RowUpdates) update(setup);
		_moons.text = LevelLoaderDetails.Installed
			? LevelLoaderDetails.MoonClocks(setup.DayLengthPercent.Value)
			: "Needs LethalLevelLoader to list them.";
		bool started = Started;
		_note.text = started
			? "THIS SAVE HAS STARTED. Crew size, day length, scrap, enemies and traps apply right away, and quota growth and days from its next quota. Starting credits and quota only apply if the crew gets fired."
			: "NEW SAVE. All of these apply when you host it. You can change them again each time you host.";
		ShowInfo();
	}

	/// <summary>
	/// A save counts as started once its file exists in the persistent data folder.
	/// </summary>
	static bool Started => GameNetworkManager.Instance != null &&
		File.Exists(Path.Combine(Application.persistentDataPath, GameNetworkManager.Instance.currentSaveFileName));

	static void ShowInfo() {
		if (_infoRule == null) return;
		var setup = Current;
		// The rule text needs both a hovered rule and a selected save. Otherwise the general text
		// shows.
		bool showingRule = _showRule != null && setup != null;
		_infoRule.SetActive(showingRule);
		_infoGeneral.SetActive(!showingRule);
		if (showingRule) _showRule(setup);
	}

	// One line at the bottom right of the host screen: what this save is running with,
	// and a way to change it.
	static void BuildBar(Transform parent) {
		_bar = NewObject("RallaVel Rules Bar", parent);
		var rect = (RectTransform)_bar.transform;
		rect.pivot = rect.anchorMin = rect.anchorMax = new(1f, 0f);
		rect.anchoredPosition = new(-36f, 6f);
		MakeFrame(_bar);
		var layout = _bar.AddComponent<HorizontalLayoutGroup>();
		layout.padding = new(8, 6, 4, 4);
		layout.spacing = 10;
		layout.childAlignment = TextAnchor.MiddleLeft;
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = layout.childForceExpandHeight = false;
		var fit = _bar.AddComponent<ContentSizeFitter>();
		fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
		_summary = NewText(_bar.transform, "", SmallSize + .5f, Orange);
		NewButton(_bar.transform, "EDIT RULES", 66, Open);
	}

	static void BuildWindow(Transform parent) {
		_window = NewObject("RallaVel Window", parent);
		var screen = (RectTransform)_window.transform;
		screen.anchorMin = Vector2.zero;
		screen.anchorMax = Vector2.one;
		// The shade reaches 100 units past each edge of the host screen, so its borders are
		// covered too.
		screen.offsetMin = new(-100, -100);
		screen.offsetMax = new(100, 100);
		_window.AddComponent<Image>().color = Shade;

		var panel = NewObject("Window", _window.transform);
		var frame = (RectTransform)panel.transform;
		_frame = frame;
		frame.pivot = frame.anchorMin = frame.anchorMax = new(0.5f, 0.5f);
		// The width is fixed, and the height starts at 0 for the ContentSizeFitter to set.
		frame.sizeDelta = new(WindowWidth, 0f);
		MakeFrame(panel);
		var layout = NewVertical(panel, 7);
		layout.padding = new(14, 14, 10, 10);
		panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		// Top row: what this sets, then the preset buttons.
		var top = NewRow(panel.transform, 4);
		_title = NewText(top, "GAME RULES", TitleSize, Orange);
		// The title takes the spare width, which pushes the preset buttons to the right.
		_title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
		foreach (Difficulty preset in Enum.GetValues(typeof(Difficulty))) {
			var choice = preset;
			PresetButtons[preset] = NewButton(top, preset.ToString().ToUpperInvariant(), PresetWidth, () => { Current?.Choose(choice); Refresh(); });
		}

		// Left to right: quota and time, then crew size and the moon, then what a rule does.
		var row = NewRow(panel.transform, 18);
		row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
		// The 36 is the two gaps of 18 between the three columns. For example 880 - 28 padding -
		// 36 - 572 leaves 244 for the info column.
		float rightWidth = WindowWidth - layout.padding.horizontal - 36 - (RulesWidth * 2);
		var timeColumn = NewColumn(row, RulesWidth, 4);
		var crewColumn = NewColumn(row, RulesWidth, 4);
		var infoColumn = NewColumn(row, rightWidth, 5);

		NewText(timeColumn, "QUOTA AND TIME", HeadingSize, Orange);
		AddRule(timeColumn, "Starting credits", "Credits a new save starts with.", s => s.Credits, 20, 0, 100000, v => $"${v}", details: NewSaveOnly);
		AddRule(timeColumn, "Starting quota", "The first quota on a new save.", s => s.Quota, 20, 20, 100000, v => $"${v}", details: NewSaveOnly);
		AddRule(timeColumn, "Quota growth", "How fast the quota rises after each deadline. 100% is the game's own growth.",
			s => s.GrowthPercent, 5, 25, 500, Percent, details: FromNextQuota);
		AddRule(timeColumn, "Days per quota", "Days you get to reach each quota before the deadline. The game's own is 3.",
			s => s.DaysPerQuota, 1, 1, 10, v => v.ToString(), details: FromNextQuota);
		AddRule(timeColumn, "Day length", "How long each day lasts in real time.", s => s.DayLengthPercent, 10, -50, 200, DayLengthText, details: DayLengthDetails);

		NewText(crewColumn, "CREW SIZE", HeadingSize, Orange);
		AddRule(crewColumn, "Scaled for", "Players this save is balanced for. Under 4: scrap is worth more, and there are fewer enemies and traps. Over 4: more scrap, and more enemies and traps.",
			s => s.ScaledFor, 1, 1, 10, Players, makesCustom: false, details: s => CrewText(s.Crew));

		NewText(crewColumn, "ON THE MOON", HeadingSize, Orange);
		AddRule(crewColumn, "Scrap amount", "How much scrap spawns, on top of weather bonuses.",
			s => s.ScrapAmountPercent, 10, 10, 500, Percent, details: Effective(Rule.ScrapAmount, s => s.ScrapAmountPercent));
		AddRule(crewColumn, "Scrap value", "What scrap sells for, on top of weather bonuses.",
			s => s.ScrapValuePercent, 10, 10, 500, Percent, details: Effective(Rule.ScrapValue, s => s.ScrapValuePercent));
		AddRule(crewColumn, "Enemies", "How many enemies a moon can hold at once.",
			s => s.EnemyPercent, 25, 25, 400, Percent, details: Effective(Rule.Enemies, s => s.EnemyPercent));
		AddRule(crewColumn, "Enemy spawn rate", "How many come out each hour, so attacks start sooner.",
			s => s.SpawnRatePercent, 25, 25, 400, Percent, details: Effective(Rule.SpawnRate, s => s.SpawnRatePercent));
		AddRule(crewColumn, "Mines", "How many mines each interior gets.",
			s => s.MinesPercent, 25, 0, 500, Percent, details: Effective(Rule.Mines, s => s.MinesPercent));
		AddRule(crewColumn, "Turrets", "How many turrets each interior gets.",
			s => s.TurretsPercent, 25, 0, 500, Percent, details: Effective(Rule.Turrets, s => s.TurretsPercent));
		AddRule(crewColumn, "Other traps", "Spike traps, and traps from other mods.",
			s => s.TrapsPercent, 25, 0, 500, Percent, details: Effective(Rule.Traps, s => s.TrapsPercent));

		// Rules from other mods, split between two columns and balanced by height.
		AddOtherModsRules(timeColumn, 5, crewColumn, 8);

		// Right: what the hovered rule does.
		_infoRule = NewObject("Rule info", infoColumn);
		NewVertical(_infoRule, 6);
		_ruleTitle = NewText(_infoRule.transform, "", ValueSize - 2, Orange);
		_ruleValue = NewText(_infoRule.transform, "", ValueSize, Orange);
		_ruleText = NewWrappedText(_infoRule.transform, "");
		_ruleText.color = Orange;
		_ruleDetails = NewWrappedText(_infoRule.transform, "");
		_infoRule.SetActive(false);

		// Right: what the page is for, while nothing is being pointed at. Once a rule is,
		// this part hands over to that rule for as long as the pointer stays on it.
		_infoGeneral = NewObject("General info", infoColumn);
		NewVertical(_infoGeneral, 5);
		var info = _infoGeneral.transform;
		NewWrappedText(info, "Point at a rule to see what it does.").color = Orange;

		NewText(info, "HOW TIME WORKS", HeadingSize, Orange);
		NewWrappedText(info, "A normal day is " + Minutes(0) + " minutes from landing to midnight at +0%. Day length makes the clock run slower or faster, and the ship still leaves at the same clock time. On a longer day the monsters inside keep the game's own pace, and the ones outside come only a little later.");

		NewText(info, "MOONS WITH THEIR OWN CLOCK", HeadingSize, Orange);
		_moons = NewWrappedText(info, "");

		NewText(info, "SEEDS", HeadingSize, Orange);
		NewWrappedText(info, "Every landing's map seed is saved. In the terminal, SEED shows it and the last ones, and the host can type SEED and a number to land on that seed next time.");

		NewText(info, "THIS SAVE", HeadingSize, Orange);
		_note = NewWrappedText(info, "");

		// Close button
		var bottom = NewRow(panel.transform, 4);
		bottom.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
		// This spacer takes the spare width, which pushes DONE to the right.
		NewObject("Space", bottom).AddComponent<LayoutElement>().flexibleWidth = 1;
		NewButton(bottom, "DONE", 80, Close);
	}

	static string Percent(int value) => $"{value}%";
	static string NewSaveOnly(SlotSetup setup) => "Used when a new save starts, and again when the crew gets fired.";
	static string FromNextQuota(SlotSetup setup) => "On a save that has started, it counts from the next quota.";

	static string DayLengthDetails(SlotSetup setup) => $"This file: {Minutes(setup.DayLengthPercent.Value)} minutes from landing to midnight. The game's own day is {Minutes(0)} minutes.\n\n" +
		"The clock runs slower or faster, and the ship still leaves at the same clock time. Scrap doesn't change. On a longer day the monsters inside come at the game's own pace and the ones outside only a little later, " +
		"so it's more time to loot, not a calmer facility. On a shorter day they come sooner, by the clock.";

	static string CrewText(int crew) {
		if (crew == 4)
			return $"Scaled for {crew}: the game's own balance, so nothing changes.";
		return $"Scaled for {crew}:\nScrap value {Signed(GameSetup.CrewFactor(Rule.ScrapValue, crew))}\n" +
			$"Scrap amount {Signed(GameSetup.CrewFactor(Rule.ScrapAmount, crew))}\n" +
			$"Enemies and traps {Signed(GameSetup.CrewFactor(Rule.Enemies, crew))}\n\nThe quota, the days and the length of a day never change with crew size.";
	}

	// Shows the crew size adjustment on the value itself, rather than expecting the player to
	// combine it with a percentage they may not be reading.
	static Func<SlotSetup, string> Effective(Rule rule, Func<SlotSetup, ConfigEntry<int>> entry) => setup => {
		float factor = GameSetup.CrewFactor(rule, setup.Crew);
		// The factor is a float, so it is compared with a tolerance rather than ==.
		if (Mathf.Approximately(factor, 1)) return $"Scaled for {setup.Crew}: crew size leaves it as it is.";
		// This uses the stored value, not the clamped one. For example 150% at a factor of 0.8
		// comes to 120%.
		int effective = Mathf.RoundToInt(entry(setup).Value * factor);
		return $"Scaled for {setup.Crew}, it comes to {effective}% in the end.";
	};

	static string Signed(float factor) {
		int percent = Mathf.RoundToInt((factor - 1) * 100);
		// For example a factor of 1.25 reads "+25%" and 0.8 reads "-20%". Anything that rounds to
		// 0% reads "unchanged".
		return percent == 0 ? "unchanged" : $"{percent:+0;-0}%";
	}

	static string Players(int value) => value == 1 ? "1 player" : $"{value} players";

	// Rules from other mods, split between two columns and balanced by height: each heading
	// goes to whichever column has fewer rows so far.
	static void AddOtherModsRules(Transform left, int leftRows, Transform right, int rightRows) {
		var headings = new List<string>();
		// Headings keep the order they are first seen in, and rules sharing a heading stay
		// together.
		foreach (var rule in RulesApi.ExtraRules)
			if (!headings.Contains(rule.Heading)) headings.Add(rule.Heading);
		foreach (var heading in headings) {
			var rules = RulesApi.ExtraRules.FindAll(item => item.Heading == heading);
			// A tie goes to the left column. Each group counts its rules plus one for the heading,
			// even when the heading is empty and not drawn.
			bool toLeft = leftRows <= rightRows;
			var side = toLeft ? left : right;
			if (toLeft) leftRows += rules.Count + 1;
			else rightRows += rules.Count + 1;
			if (heading.Length > 0) NewText(side, heading, HeadingSize, Orange);
			foreach (var rule in rules) AddExtraRule(side, rule);
		}
	}

	static void AddExtraRule(Transform column, RulesApi.ExtraRule rule) {
		var entry = rule.Entry;
		var options = rule.Options;
		Func<SlotSetup, string> details = options != null ? _ => "Options: " + string.Join(", ", options) + "." : null;
		if (rule.LockedOnceStarted) {
			var plain = details;
			// plain holds the earlier function. Calling details inside this lambda would call the
			// lambda itself, because it captures the variable, not its value. ?? binds tighter
			// than ?:, so a rule without options shows "" until the save starts.
			details = setup => Started ? LockedText : plain?.Invoke(setup) ?? "";
		}
		AddRule(column, rule.Label, rule.Description, s => entry(s.Slot), rule.Step, rule.Min, rule.Max, rule.Format,
			makesCustom: false, details: details, options: options, locked: rule.LockedOnceStarted);
	}

	// ---- Rows --------------------------------------------------------------------------------

	static string DayLengthText(int percent) => $"{percent:+0;-0;+0}% ({Minutes(percent)} min)";
	/// <summary>
	/// Minutes of a day at a given percent, always with "." as the decimal sign. For example 0%
	/// gives 700 / 60 = 11.7, +50% gives 17.5, and -50% gives 5.8.
	/// </summary>
	static string Minutes(int percent) => (700 * (100 + percent) / 100f / 60f).ToString("0.#", CultureInfo.InvariantCulture);

	// One rule: its label, a minus and a plus, and the current value between them. A value is
	// clamped to the band each time it is drawn, so a preset a player wrote for themselves can
	// never put the value outside the menu's range. A locked rule cannot be changed once the
	// save has started.
	static void AddRule(Transform parent, string label, string description, Func<SlotSetup, ConfigEntry<int>> entry,
		int step, int min, int max, Func<int, string> format, bool makesCustom = true,
		Func<SlotSetup, string> details = null, string[] options = null, bool locked = false) {
		var row = NewObject("Rule", parent);
		var column = NewVertical(row, 0);
		var hover = row.AddComponent<Image>();
		hover.color = Color.clear;

		void Preview(SlotSetup setup) {
			_ruleTitle.text = label.ToUpperInvariant();
			_ruleValue.text = format(Mathf.Clamp(entry(setup).Value, min, max));
			_ruleText.text = description;
			_ruleDetails.text = details != null ? details(setup) : "";
		}

		var events = row.AddComponent<EventTrigger>();
		AddTrigger(events, EventTriggerType.PointerEnter, () => {
			hover.color = RowHover;
			// Refresh calls ShowInfo, so the hovered rule's text also updates after a click on
			// that row.
			_showRule = Preview;
			ShowInfo();
		});
		AddTrigger(events, EventTriggerType.PointerExit, () => {
			hover.color = Color.clear;
			_showRule = null;
			ShowInfo();
		});

		var values = NewRow(row.transform, 3);
		NewText(values, label, TextSize, Orange).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

		if (options != null) {
			int range = max - min + 1;
			void Cycle(int direction) {
				var setup = Current;
				// C#'s % keeps the sign of the left side, so the range is added back before the
				// second %. With min 0, max 2 (range 3), pressing < on 0 gives (-1 % 3 + 3) % 3 =
				// 2, wrapping to max; a stored value outside the band, say 7, still lands inside:
				// (7 + 1) % 3 = 2. Set is a local function declared further down, and it applies
				// the lock and the clamp here too.
				if (setup != null) Set(min + ((entry(setup).Value - min + direction) % range + range) % range);
				Refresh();
			}
			NewButton(values, "<", StepperWidth, () => Cycle(-1));
			var shown = NewValueBox(values);
			NewButton(values, ">", StepperWidth, () => Cycle(1));
			RowUpdates.Add(setup => shown.text = (locked && Started ? "LOCKED " : "") + format(Mathf.Clamp(entry(setup).Value, min, max)));
			return;
		}

		void Set(int value) {
			var setup = Current;
			// A locked rule on a started save ignores every change, whether from stepping, typing
			// or cycling.
			if (setup == null || (locked && Started)) return;
			value = Mathf.Clamp(value, min, max);
			// An unchanged value is not written. Pressing + at the top of the range then leaves
			// the preset as it is instead of turning it Custom.
			if (entry(setup).Value == value) return;
			entry(setup).Value = value;
			if (makesCustom) setup.Preset.Value = Difficulty.Custom;
		}

		NewButton(values, "-", StepperWidth, () => {
			if (Current != null) Set(entry(Current).Value - step);
			Refresh();
		});
		var field = NewNumberField(values);
		NewButton(values, "+", StepperWidth, () => {
			if (Current != null) Set(entry(Current).Value + step);
			Refresh();
		});
		RowUpdates.Add(setup => field.text = format(Mathf.Clamp(entry(setup).Value, min, max)));
		// While editing, the box shows the plain stored number without "$" or "%", and without
		// clamping.
		field.onSelect.AddListener(_ => { if (Current != null) field.text = entry(Current).Value.ToString(CultureInfo.InvariantCulture); });
		field.onEndEdit.AddListener(typed => {
			// Take the first number in what was typed, so "2%" or "per4" count as 2 and 4.
			// A number too long for an int goes to the nearer end of the range.
			var match = Regex.Match(typed ?? "", @"-?\d+");
			// The regex only matches digits with an optional minus sign, so TryParse fails here
			// only on overflow. For example "-99999999999" goes to min and "99999999999" goes to
			// max. Set then clamps every value.
			if (match.Success && int.TryParse(match.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)) Set(value);
			else if (match.Success) Set(match.Value.StartsWith("-") ? min : max);
			Refresh();
		});
	}

	// Runs an action on a pointer event of the row.
	static void AddTrigger(EventTrigger trigger, EventTriggerType type, Action action) {
		var entry = new EventTrigger.Entry { eventID = type };
		entry.callback.AddListener(_ => action());
		trigger.triggers.Add(entry);
	}

	// A value that is shown but not typed into, for rules that cycle through options.
	static TextMeshProUGUI NewValueBox(Transform parent) {
		var box = NewObject("Value", parent);
		var element = box.AddComponent<LayoutElement>();
		element.preferredWidth = element.minWidth = ValueWidth;
		element.preferredHeight = element.minHeight = ButtonHeight;
		box.AddComponent<Image>().color = ButtonOff;
		var text = NewText(box.transform, "", TextSize, Orange);
		text.alignment = TextAlignmentOptions.Center;
		text.enableAutoSizing = true;
		text.fontSizeMin = TextSize * 0.7f;
		text.fontSizeMax = TextSize;
		Stretch((RectTransform)text.transform, 2);
		return text;
	}

	// A number text box. It shows the formatted value, and the plain number while it is being edited.
	static TMP_InputField NewNumberField(Transform parent) {
		var box = NewObject("Value", parent);
		// The box stays inactive while it is built, so the input field's enable logic first runs
		// with its viewport and text component already set.
		box.SetActive(false);
		var element = box.AddComponent<LayoutElement>();
		element.preferredWidth = element.minWidth = ValueWidth;
		element.preferredHeight = element.minHeight = ButtonHeight;
		var frame = box.AddComponent<Image>();
		var area = NewObject("Text Area", box.transform);
		// Clips text that scrolls past the edges of the box.
		area.AddComponent<RectMask2D>();
		Stretch((RectTransform)area.transform, 2);
		var text = NewText(area.transform, "", TextSize, Orange);
		text.alignment = TextAlignmentOptions.Center;
		Stretch((RectTransform)text.transform, 0);
		var field = box.AddComponent<TMP_InputField>();
		field.textViewport = (RectTransform)area.transform;
		field.textComponent = text;
		field.fontAsset = _font;
		field.pointSize = TextSize;
		// With this off, a typed "<" is kept as text instead of being read as a tag.
		field.richText = false;
		field.lineType = TMP_InputField.LineType.SingleLine;
		field.customCaretColor = true;
		field.caretColor = Orange;
		// A light selection, so the selected text still reads against it.
		field.selectionColor = TypedSelection;
		field.targetGraphic = frame;
		var colors = field.colors;
		colors.normalColor = ButtonOff;
		colors.highlightedColor = colors.selectedColor = colors.pressedColor = ButtonHover;
		// A multiplier of 1 applies the tints exactly as given.
		colors.colorMultiplier = 1;
		field.colors = colors;
		box.SetActive(true);
		return field;
	}

	// Fills the parent, inset on the left and right.
	static void Stretch(RectTransform rect, float inset) {
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = new(inset, 0);
		rect.offsetMax = new(-inset, 0);
	}
	// ---- Building ----------------------------------------------------------------------------

	static GameObject NewObject(string name, Transform parent) {
		// The object takes its parent's layer, since a new GameObject starts on the default layer.
		var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
		// false keeps the local layout values instead of keeping a world position.
		go.transform.SetParent(parent, false);
		return go;
	}

	static void MakeFrame(GameObject target) {
		target.AddComponent<Image>().color = Fill;
		var outline = target.AddComponent<Outline>();
		outline.effectColor = Border;
		outline.effectDistance = new(1, -1);
	}

	static VerticalLayoutGroup NewVertical(GameObject target, float spacing) {
		var group = target.AddComponent<VerticalLayoutGroup>();
		group.spacing = spacing;
		group.childControlWidth = group.childControlHeight = true;
		group.childForceExpandWidth = true;
		group.childForceExpandHeight = false;
		return group;
	}

	static Transform NewColumn(Transform parent, float width, float spacing) {
		var go = NewObject("Column", parent);
		NewVertical(go, spacing);
		var element = go.AddComponent<LayoutElement>();
		element.preferredWidth = element.minWidth = width;
		return go.transform;
	}

	static Transform NewRow(Transform parent, float spacing) {
		var go = NewObject("Row", parent);
		var group = go.AddComponent<HorizontalLayoutGroup>();
		group.spacing = spacing;
		group.childAlignment = TextAnchor.MiddleLeft;
		group.childControlWidth = group.childControlHeight = true;
		group.childForceExpandWidth = group.childForceExpandHeight = false;
		return go.transform;
	}

	static TextMeshProUGUI NewText(Transform parent, string text, float size, Color color) {
		var t = NewObject("Text", parent).AddComponent<TextMeshProUGUI>();
		t.font = _font;
		t.fontSize = size;
		t.color = color;
		t.text = text;
		// Text doesn't catch the pointer, so clicks and hovers reach the button or row beneath it.
		t.raycastTarget = false;
		t.enableWordWrapping = false;
		return t;
	}

	static TextMeshProUGUI NewWrappedText(Transform parent, string text) {
		var t = NewText(parent, text, SmallSize, Dim);
		t.enableWordWrapping = true;
		return t;
	}

	static Button NewButton(Transform parent, string text, float width, Action onClick) {
		var go = NewObject("Button", parent);
		var button = go.AddComponent<Button>();
		button.targetGraphic = go.AddComponent<Image>();
		button.onClick.AddListener(() => onClick());
		var element = go.AddComponent<LayoutElement>();
		element.preferredHeight = element.minHeight = ButtonHeight;
		element.preferredWidth = element.minWidth = width;
		var label = NewText(go.transform, text, TextSize, Orange);
		label.alignment = TextAlignmentOptions.Center;
		var rect = (RectTransform)label.transform;
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = rect.offsetMax = Vector2.zero;
		Paint(button, false);
		return button;
	}

	static void Paint(Button button, bool selected) {
		var colors = button.colors;
		colors.normalColor = selected ? Orange : ButtonOff;
		colors.highlightedColor = colors.selectedColor = selected ? Orange : ButtonHover;
		colors.pressedColor = Orange;
		colors.colorMultiplier = 1;
		button.colors = colors;
		// A selected button's label takes the fill colour, so it reads against the orange.
		button.GetComponentInChildren<TextMeshProUGUI>().color = selected ? Fill : Orange;
	}
}
