using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class KeeperTests
    {
        private static void PlaceStone(float x, float z)
        {
            GameWorld.Give("Mushroom", 10);
            GameWorld.Give("Stone", 10);
            GameWorld.Give("SurtlingCore", 5);
            Assert.NotNull(GameWorld.Place("AFH_KeeperStone", x, z));
        }

        [Fact]
        public void FarSiteIsLoadedWhileHeldAndReleasedAfter()
        {
            World.Start(admin: true);
            PlaceStone(500, 500);
            Vector2s zone = ZoneSystem.GetZone(new Vector3(500, 0, 500));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
            Frames.Advance(40, 0.5f);
            Assert.StartsWith("Holding (500, 500)", World.Run("afh_status"));
            Assert.True(ZoneSystem.instance.IsZoneLoaded(zone));
            Frames.Advance(280, 0.5f);
            Assert.StartsWith("Idle", World.Run("afh_status"));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
        }
    }
}
