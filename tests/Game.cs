using System;
using System.IO;
using System.Linq;
using RallaVel.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaVel.Tests
{
    // The plugin as the example host loads it, once a run, since Harmony's patches are process-wide;
    // the earlier mod's settings file lies in the config folder before it starts. What the host and
    // the plugin print is kept for the tests to read.
    public static class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rallavel-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter Output = new StringWriter();
        private static readonly Lazy<Host> Loaded = new Lazy<Host>(Load);

        public static Host Host => Loaded.Value;

        private static Host Load()
        {
            string config = Path.Combine(Folder, "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "baconfixer.gamesetup.cfg"),
                "[File 3]\n\nDifficulty = Brutal\nStarting credits = 77\n");
            Console.SetOut(Output);
            return new Host(config, Path.Combine(Folder, "save"), true);
        }

        // Runs the player's actions and returns what they printed.
        public static string Run(params string[] actions)
        {
            Host host = Host;
            Output.GetStringBuilder().Clear();
            foreach (string action in actions)
            {
                host.Do(action);
            }
            return Output.ToString();
        }

        // Chooses a file and its preset, scaled for 4, makes the changes given, and hosts it.
        public static string Hosting(int file, string preset, params string[] changes)
            => Run(new[] { "hostscreen", $"file {file}", $"click {preset}", "type Scaled for 4" }.Concat(changes).Append("host").ToArray());

        // The file's save as new, or as started.
        public static void Started(int file, bool started)
        {
            Run();
            string save = Path.Combine(Folder, "save", $"SaveFile{file}");
            if (started)
            {
                File.WriteAllText(save, "");
            }
            else
            {
                File.Delete(save);
            }
        }

        // The settings file's text of one [File N] section.
        public static string Section(int file)
        {
            string text = File.ReadAllText(Path.Combine(Folder, "config", "rallavel.gamesetup.cfg"));
            int start = text.IndexOf($"[File {file}]", StringComparison.Ordinal);
            int end = text.IndexOf("[File ", start + 1, StringComparison.Ordinal);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }
    }
}
