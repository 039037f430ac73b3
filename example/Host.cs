/*
 * Builds a headless scene and then plays a player's text actions against it. The constructor sets
 * the config and save folders and optionally lists the moons. It loads another mod and then the
 * plugin, and builds the network managers, a closed host screen with a lobby name field, three
 * save slots, the menu and three indoor hazards. Do sends each action either to the menu (slots,
 * buttons, steppers, fields, pointer events, printing the screen) or to a day. Run "host" before
 * "land" or "quota", because those use Round, Clock and StartOfRound.Instance, which HostFile
 * creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using LethalLevelLoader;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RallaVel.Example
{
    // A spike trap: a hazard that is neither a mine nor a turret.
    public class SpikeTrap : MonoBehaviour, IIndoorMapHazard
    {
    }

    // The host's part around the plugin, on the stand-ins in stubs/: what BepInEx does to load it,
    // and what the game does on the menu and on a day, one player action at a time.
    public class Host
    {
        /// <summary>
        /// Label and Print search only below this object, so they never find text placed anywhere
        /// else.
        /// </summary>
        public readonly GameObject Screen;
        public RoundManager Round { get; private set; }
        public TimeOfDay Clock { get; private set; }

        private readonly MenuManager _menu;
        /// <summary>
        /// Index is the 1-based N of "file N" minus one, so only 1 to 3 are valid.
        /// </summary>
        private readonly SaveFileUISlot[] _files = new SaveFileUISlot[3];
        /// <summary>
        /// Built once and reused as the level's indoorMapHazards on every land.
        /// </summary>
        private readonly IndoorMapHazard[] _hazards;
        /// <summary>
        /// Each of these is replaced on the next "host" or "land", and the old one is destroyed
        /// first.
        /// </summary>
        private GameObject _day, _moon;
        /// <summary>
        /// The trigger under the pointer, or null, in which case Fire does nothing.
        /// </summary>
        private EventTrigger _pointed;

        public Host(string configPath, string savePath, bool levelLoader)
        {
            // As BepInEx: the folders, the other mods, then the plugin.
            Paths.ConfigPath = Path.GetFullPath(configPath);
            Application.persistentDataPath = Path.GetFullPath(savePath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Application.persistentDataPath);
            // With --no-lethallevelloader, AddMoons is never called, so its types are never
            // reached.
            if (levelLoader)
            {
                AddMoons();
            }
            // Runs before the plugin component is added, so its extra rules and scrap factor are
            // already registered when the plugin starts.
            OtherMod.Load();
            new GameObject("BepInEx").AddComponent<Plugin>();

            // As the game: the network, and the main menu with its host screen, closed.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            Screen = new GameObject("HostSettingsScreen", typeof(RectTransform));
            Screen.transform.SetParent(canvas.transform);
            // Print returns at once for an inactive object, so "show" prints nothing while this
            // stays closed.
            Screen.SetActive(false);
            var lobbyName = new GameObject("LobbyName", typeof(RectTransform)).AddComponent<TMP_InputField>();
            lobbyName.transform.SetParent(Screen.transform);
            lobbyName.textComponent = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            lobbyName.textComponent.font = new TMP_FontAsset();
            lobbyName.text = "Example lobby";
            for (int file = 0; file < _files.Length; file++)
            {
                _files[file] = new GameObject($"File {file + 1}").AddComponent<SaveFileUISlot>();
                // fileNum counts from 0, while the object's name counts from 1.
                _files[file].fileNum = file;
            }

            _menu = new GameObject("MenuManager").AddComponent<MenuManager>();
            _menu.HostSettingsScreen = Screen;
            _menu.lobbyNameInputField = lobbyName;
            _menu.Start();

            _hazards = new[]
            {
                Hazard("Landmine", 3f, typeof(Landmine)),
                Hazard("TurretContainer", 2f, typeof(Turret)),
                Hazard("SpikeRoofTrapHazard", 2f, typeof(SpikeTrap)),
            };
            // Only the turret container, at index 1, is set to face away from the wall.
            _hazards[1].hazardType.spawnFacingAwayFromWall = true;
        }

        // As LethalLevelLoader would list them; one moon runs its clock 1.5 times as fast. Not inlined,
        // so that its assembly is loaded only when the game has it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddMoons()
        {
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel { NumberlessPlanetName = "Example", SelectableLevel = new SelectableLevel() });
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel { NumberlessPlanetName = "Quickday", SelectableLevel = new SelectableLevel { DaySpeedMultiplier = 1.5f } });
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel { NumberlessPlanetName = "Company", SelectableLevel = new SelectableLevel() });
        }

        private static IndoorMapHazard Hazard(string name, float count, Type kind)
        {
            // The prefab's name is what Land later counts clones of, as the name plus "(Clone)".
            var prefab = new GameObject(name, kind, typeof(NetworkObject));
            return new IndoorMapHazard
            {
                hazardType = new IndoorMapHazardType { prefabToSpawn = prefab },
                numberToSpawn = new AnimationCurve(new Keyframe(0f, count), new Keyframe(1f, count)),
            };
        }

        public void Do(string action)
        {
            // For example, "step Quota growth +" gives the words step, Quota, growth and +, so
            // rest is "Quota growth +", rule is "Quota growth" and last is "+". A one-word action
            // such as "show" leaves rule empty and sets last to "show".
            string[] words = action.Split(' ');
            string rest = string.Join(" ", words.Skip(1));
            // For step and type: the rule's label, then the button or the value.
            string rule = string.Join(" ", words.Skip(1).SkipLast(1)), last = words[words.Length - 1];
            switch (words[0])
            {
                case "file":
                    // int.Parse throws on text that is not a number, and 0 or a number over 3
                    // falls outside _files.
                    _files[int.Parse(words[1]) - 1].SetFileToThis();
                    break;
                case "click":
                    // Label's First throws InvalidOperationException when no text matches. The
                    // click goes to the nearest Button above that text.
                    Label(rest).GetComponentInParent<Button>().onClick.Invoke();
                    break;
                case "step":
                    // The label's parent is the rule's row, and the row's button whose own text
                    // equals last is clicked.
                    Label(rule).transform.parent.GetComponentsInChildren<Button>()
                        .First(button => button.GetComponentInChildren<TextMeshProUGUI>().text == last).onClick.Invoke();
                    break;
                case "type":
                    // The field is found beside the label in the same row.
                    TMP_InputField field = Label(rule).transform.parent.GetComponentInChildren<TMP_InputField>();
                    // The order copies a player's edit: select with the old text, set the new
                    // text, then end the edit with it, so both select and end-edit listeners run.
                    field.onSelect.Invoke(field.text);
                    field.text = last;
                    field.onEndEdit.Invoke(last);
                    break;
                case "point":
                    // The old trigger gets PointerExit before the new one gets PointerEnter.
                    Leave();
                    _pointed = Label(rest).GetComponentInParent<EventTrigger>();
                    Fire(EventTriggerType.PointerEnter);
                    break;
                case "leave":
                    Leave();
                    break;
                case "show":
                    // Starts as stacked, so each direct child of the screen prints on a line of
                    // its own.
                    Print(Screen.transform, new List<string>(), true);
                    break;
                case "hostscreen":
                    _menu.ClickHostButton();
                    break;
                case "host":
                    HostFile();
                    break;
                case "land":
                    Land();
                    break;
                case "quota":
                    Clock.SetNewProfitQuota();
                    // The quota is drawn first, then the day's buying rate.
                    Clock.SetBuyingRateForDay();
                    // The deadline in days is timeUntilDeadline divided by one day's totalTime.
                    Console.WriteLine($"new quota ${Clock.profitQuota}, deadline in {Clock.timeUntilDeadline / Clock.totalTime:0.#} days, " +
                        $"buying rate {StartOfRound.Instance.companyBuyingRate * 100f:0}%");
                    PrintSent();
                    break;
                default:
                    Console.WriteLine("actions: file N, click TEXT, step RULE +|-|<|>, type RULE VALUE, point NAME, leave, show, hostscreen, host, land, quota");
                    break;
            }
        }

        // The visible text on the host screen that reads so.
        private TextMeshProUGUI Label(string text)
            => Screen.GetComponentsInChildren<TextMeshProUGUI>().First(label => label.text == text);

        private void Leave()
        {
            Fire(EventTriggerType.PointerExit);
            _pointed = null;
        }

        private void Fire(EventTriggerType type)
        {
            // This makes "leave" harmless when nothing is pointed at.
            if (_pointed == null)
            {
                return;
            }
            // Every entry for the event type is called, in the trigger's order.
            foreach (EventTrigger.Entry entry in _pointed.triggers.Where(entry => entry.eventID == type))
            {
                entry.callback.Invoke(new BaseEventData());
            }
        }

        // Every visible text in order: a vertical stack's children each on a line, a row's on one.
        private static void Print(Transform at, List<string> line, bool stacked)
        {
            // Only the object's own flag is checked, but an inactive parent already returned
            // before reaching its children, so the whole branch is skipped.
            if (!at.gameObject.activeSelf)
            {
                return;
            }

            var button = at.GetComponent<Button>();
            var field = at.GetComponent<TMP_InputField>();
            var text = at.GetComponent<TextMeshProUGUI>();
            if (button != null)
            {
                // A solid button is the selected one.
                string label = at.GetComponentInChildren<TextMeshProUGUI>().text;
                // A label of "Hard" prints as "[*Hard*]" when the button's normal colour has alpha
                // 1, and as "[Hard]" at alpha 0.5.
                line.Add(button.colors.normalColor.a >= 1f ? $"[*{label}*]" : $"[{label}]");
                // Returning here means the button's own label text is not printed a second time as
                // a child.
                return;
            }
            if (field != null)
            {
                // A field prints its text in brackets, and its inner text objects are not visited.
                line.Add($"[{field.text}]");
                return;
            }
            // An empty text adds nothing, but its children are still visited.
            if (text != null && text.text.Length > 0)
            {
                line.Add(text.text);
            }

            // Children are called with false, so a row's nested items join one line unless a child
            // has its own VerticalLayoutGroup.
            stacked |= at.GetComponent<VerticalLayoutGroup>() != null;
            for (int i = 0; i < at.childCount; i++)
            {
                Print(at.GetChild(i), line, false);
                // Each child's words are flushed as one line, joined by two spaces. A child that
                // added nothing prints no blank line, and words from a row are flushed by the
                // nearest stacked ancestor.
                if (stacked && line.Count > 0)
                {
                    Console.WriteLine(string.Join("  ", line));
                    line.Clear();
                }
            }
        }

        // The chosen file is hosted: the round's objects are made, and the day's clock wakes and starts.
        private void HostFile()
        {
            if (_day != null)
            {
                UnityEngine.Object.Destroy(_day);
            }
            GameNetworkManager.Instance.isHostingGame = true;
            _day = new GameObject("Day");
            var start = _day.AddComponent<StartOfRound>();
            // The server and spawned flags are set on each component. SpawnPace.ShortenHours, for
            // one, does nothing unless IsServer is true.
            start.IsServer = start.IsSpawned = true;
            start.randomMapSeed = 1234;
            Round = _day.AddComponent<RoundManager>();
            Round.IsServer = Round.IsSpawned = true;
            Clock = _day.AddComponent<TimeOfDay>();
            Clock.IsServer = Clock.IsSpawned = true;
            Clock.Start();

            // Read after Clock.Start, so the line shows the values as they stand once the clock
            // has started.
            QuotaSettings quota = Clock.quotaVariables;
            // saveFileNum counts from 0, so one is added to print the file's number.
            Console.WriteLine($"hosting file {GameNetworkManager.Instance.saveFileNum + 1}: {quota.startingCredits} credits, " +
                $"quota {quota.startingQuota}, growth {quota.baseIncrease:0.#} a deadline, {quota.deadlineDaysAmount} days, " +
                $"clock speed {Clock.globalTimeSpeedMultiplier:0.###}");
        }

        // One day on a moon: the round is set up as the game does, then the clock runs to midnight.
        private void Land()
        {
            if (_moon != null)
            {
                UnityEngine.Object.Destroy(_moon);
            }
            _moon = new GameObject("Moon");
            var props = new GameObject("Props");
            props.transform.SetParent(_moon.transform);
            var level = new SelectableLevel
            {
                PlanetName = "Example", minScrap = 12, maxScrap = 16, maxEnemyPowerCount = 10f, maxOutsideEnemyPowerCount = 8f,
                enemySpawnChanceThroughoutDay = Flat(2f), outsideEnemySpawnChanceThroughDay = Flat(1f),
                daytimeEnemySpawnChanceThroughDay = Flat(1f), indoorMapHazards = _hazards,
            };
            // StartOfRound.Instance must already exist, so "land" needs an earlier "host".
            StartOfRound.Instance.currentLevel = Round.currentLevel = level;
            Round.mapPropsContainer = props;
            // Ten spots run along x from 100 to 154 at z 100, clear of the AI node grid.
            Round.trapSpots = Enumerable.Range(0, 10).Select(i => Place("Spot", new Vector3(100f + 6f * i, 0f, 100f))).ToArray();
            // A 5 by 5 grid with a spacing of 6. For example, i = 7 gives x = 6 × (7 % 5) = 12 and
            // z = 6 × (7 / 5) = 6.
            Round.insideAINodes = Enumerable.Range(0, 25).Select(i => Place("AINode", new Vector3(6f * (i % 5), 0f, 6f * (i / 5))).gameObject).ToArray();
            var entrance = Place("Entrance", Vector3.zero).gameObject.AddComponent<EntranceTeleport>();
            // The entrance object serves as its own entrance point.
            entrance.entrancePoint = entrance.transform;

            Round.RefreshEnemiesList();
            Console.WriteLine($"enemy power: {Round.currentMaxInsidePower:0.##} inside, {Round.currentMaxOutsidePower:0.##} outside");
            Round.SpawnScrapInLevel();
            Console.WriteLine($"scrap: {Round.scrapSpawned} pieces worth ${Round.scrapValue}; " +
                $"multipliers back at {Round.scrapAmountMultiplier:0.##} amount, {Round.scrapValueMultiplier:0.##} value");
            Round.SpawnMapObjects();
            // Counts every NetworkObject in the scene named after a prefab plus "(Clone)", one
            // total per hazard.
            Console.WriteLine("traps: " + string.Join(", ", _hazards.Select(hazard => hazard.hazardType.prefabToSpawn.name)
                .Select(name => $"{UnityEngine.Object.FindObjectsOfType<NetworkObject>().Count(o => o.name == name + "(Clone)")} {name}")));

            // Counters and the hour are zeroed, so the totals printed below cover only this day.
            Round.insideEnemies = Round.outsideEnemies = Round.daytimeEnemies = 0;
            Round.currentHour = Clock.hour = 0;
            Clock.globalTime = 0f;
            Round.PredictAllOutsideEnemies();
            var insideRounds = new List<int>();
            while (Clock.globalTime < Clock.totalTime)
            {
                // A change of currentHour during Update marks a round of inside spawns, recorded
                // at the clock's hour.
                int next = Round.currentHour;
                Round.Update();
                if (Round.currentHour != next)
                {
                    insideRounds.Add(Clock.hour);
                }
                // The loop advances one second a step, with unscaledTime moved by hand alongside
                // the clock.
                UnityEngine.Time.unscaledTime += 1f;
                Clock.MoveGlobalTime(1f);
            }
            Console.WriteLine($"inside rounds at hours {string.Join(", ", insideRounds)} of {Clock.numberOfHours}: {Round.insideEnemies} enemies inside, " +
                $"{Round.outsideEnemies} outside and {Round.daytimeEnemies} by day ({Round.predictedOutsideEnemies} outside foretold)");
            PrintSent();
            // Saved after the day's report has been printed.
            GameNetworkManager.Instance.SaveGame();

            Transform Place(string name, Vector3 position)
            {
                var spot = new GameObject(name);
                // Parented to _moon, so the next land's Destroy removes every spot, node and
                // entrance with it.
                spot.transform.SetParent(_moon.transform);
                spot.transform.position = position;
                return spot.transform;
            }
        }

        private static AnimationCurve Flat(float value) => new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, value));

        // What went to the clients since the last time.
        private static void PrintSent()
        {
            // Every action that prints this list clears it afterwards, so each print shows only
            // what was sent since the last one.
            List<string> sent = NetworkManager.Singleton.Sent;
            if (sent.Count > 0)
            {
                Console.WriteLine("to the clients: " + string.Join(", ", sent));
            }
            sent.Clear();
        }
    }
}
