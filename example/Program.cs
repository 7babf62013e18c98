using System.IO;
using UnityEngine;

namespace PigRiding.Example
{
    /// <summary>
    /// The start: <c>dotnet run --project example [-- &lt;folder&gt;]</c>. Boots the stand-in world
    /// with the plug-in and reads the player's commands from standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = args.Length > 0 && !args[0].StartsWith("-")
                ? args[0] : Path.Combine(Path.GetTempPath(), "pigriding-example");
            var world = StandInWorld.Start(folder, System.Array.IndexOf(args, "-nographics") >= 0,
                System.Array.IndexOf(args, "-betterriding") >= 0);
            var commands = new Commands(world);
            System.Console.WriteLine("Pig Riding in the stand-in world; config at " + world.ConfigPath + ". 'help' lists the commands.");
            foreach (var m in world.TakeMessages()) System.Console.WriteLine("[message] " + m);
            // The mod's self-test plays on its own, as in the game, until it quits the game.
            if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PIGRIDING_SELFTEST")))
                while (!Application.quitRequested && Time.realtimeSinceStartup < 3600f) world.Frames(1);
            string line;
            while (!Application.quitRequested && (line = System.Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                var shown = commands.Run(line);
                if (shown.Length > 0) System.Console.WriteLine(shown);
            }
            return 0;
        }
    }
}
