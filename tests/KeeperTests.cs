/*
 * Follows a keeper visit to a site: a far stone's zone is loaded while the keeper holds it and
 * unloaded once the status is back to Idle. A site whose ground has been levelled by a terrain
 * compiler still reaches Holding.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class KeeperTests
    {
        [Fact]
        public void FarSiteIsLoadedWhileHeldAndReleasedAfter()
        {
            World.Start(admin: true);
            World.PlaceStone(500, 500);
            Vector2s zone = ZoneSystem.GetZone(new Vector3(500, 0, 500));
            // The zone starts unloaded, so its loaded state during the hold comes from the keeper.
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
            Frames.Advance(40, 0.5f);
            Assert.StartsWith("Holding (500, 500)", World.Run("afh_status"));
            Assert.True(ZoneSystem.instance.IsZoneLoaded(zone));
            // The further advance ends the visit: the status returns to Idle and the zone is
            // unloaded again.
            Frames.Advance(280, 0.5f);
            Assert.StartsWith("Idle", World.Run("afh_status"));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(zone));
        }

        [Fact]
        public void ALevelledSiteSettlesOnceItsGroundIsRebuilt()
        {
            World.Start(admin: true);
            GameWorld.Ground(500, 500);
            // The compiler at (505, 505) levels part of the site's ground, and Gerd's stone must
            // still reach Holding.
            GameWorld.Spawn("_TerrainCompiler", 505, 505).GetComponent<TerrainComp>().ApplyLevel(2f);
            World.OthersStone(500, 500, 8080, "Gerd");
            Frames.Advance(40, 0.5f);
            Assert.StartsWith("Holding (500, 500) (owner: Gerd): Holding.", World.Run("afh_status"));
        }
    }
}
