using System;
using System.IO;
using PigRiding.Example;
using Xunit;

// The game's world is one per process: tests boot it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PigRiding.Tests
{
    /// <summary>Boots the stand-in world the way the start does, in a scratch folder.</summary>
    public static class Boot
    {
        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "pigriding-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Commands World(out StandInWorld world, string folder = null, bool headless = false)
        {
            world = StandInWorld.Start(folder ?? NewFolder(), headless);
            return new Commands(world);
        }

        /// <summary>Runs "spawn what" and returns the creature it made.</summary>
        public static UnityEngine.GameObject Spawn(Commands cmd, string what)
        {
            return cmd.Find(int.Parse(cmd.Run("spawn " + what).Split('\n')[0]));
        }
    }
}
