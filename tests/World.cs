// Starts the plug-in once per test run the way the host does, and a fresh world for each test.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AwayFromHome.Tests
{
    internal static class World
    {
        private static bool _loaded;

        public static void Start(bool admin = false)
        {
            if (!_loaded)
            {
                StandIn.Plugins.Load<Plugin>();
                _loaded = true;
            }
            else
            {
                StandIn.Frames.Advance(1, 0.25f);   // a scan in flight ends in the old world
                StandIn.Net.Shutdown();
                StandIn.Frames.LoadScene();
            }
            StandIn.Sync.IsAdmin = admin;
            StandIn.GameWorld.Start();
            // Past the forced-rescan throttle and any rescan the last world queued, so each test
            // starts from the same timing whatever ran before it.
            StandIn.Frames.Advance(12, 0.5f);
        }

        public static GameObject PlaceStone(float x, float z)
        {
            StandIn.GameWorld.Give("Mushroom", 10);
            StandIn.GameWorld.Give("Stone", 10);
            StandIn.GameWorld.Give("SurtlingCore", 5);
            GameObject stone = StandIn.GameWorld.Place("AFH_KeeperStone", x, z);
            Assert.NotNull(stone);
            return stone;
        }

        /// <summary>A Keeper Stone of another player (no creator name when name is null), spawned at no cost.</summary>
        public static GameObject OthersStone(float x, float z, long uid = 77, string name = "Bob")
        {
            return StandIn.GameWorld.GiveTo(StandIn.GameWorld.Spawn("AFH_KeeperStone", x, z), uid, name);
        }

        public static bool Logged(int from, string text) => StandIn.Log.Lines.Skip(from).Any(l => l.Contains(text));

        public static string Run(string line) { return global::Console.Run(line); }
    }
}
