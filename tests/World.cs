// Starts the plug-in once per test run the way the host does, and a fresh world for each test.
using System;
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
            else StandIn.Net.Shutdown();
            StandIn.Sync.IsAdmin = admin;
            StandIn.GameWorld.Start();
            StandIn.Frames.Step();
        }

        public static string Run(string line) { return global::Console.Run(line); }
    }
}
