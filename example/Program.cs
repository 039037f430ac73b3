using System;
using System.Linq;

namespace RallaVel.Example
{
    // Starts the example host and plays the player's actions from standard input, one a line.
    // dotnet run --project example [config folder] [save folder] [--no-lethallevelloader]
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] folders = args.Where(arg => !arg.StartsWith("--")).ToArray();
            var host = new Host(folders.Length > 0 ? folders[0] : "BepInEx/config", folders.Length > 1 ? folders[1] : "save",
                !args.Contains("--no-lethallevelloader"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine("> " + line.Trim());
                    host.Do(line.Trim());
                }
            }
        }
    }
}
