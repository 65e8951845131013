/*
 * Checks the guards around trader placement and terrain compilers, using GameWorld to spawn
 * objects and shape ground, and Log to read what was reported. A trader spawned as Haldor is
 * expected to end 0.1 m above the ground. It should wait while the ground under it has not been
 * built, and be released after a grace period. The compiler tests cover a second compiler in one
 * zone, the same ZDO instantiated twice, and a compiler with terrain data but no ground.
 * Log.Lines.Count is taken before an action so that World.Logged only searches the lines written
 * after it.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class GuardTests
    {
        [Fact]
        public void ASnapperOverGroundNotYetBuiltWaitsAndIsSnappedOnceItIs()
        {
            World.Start();
            GameObject trader = GameWorld.Spawn("Haldor", 500, 500);
            Frames.Advance(2, 0.5f);
            // The trader is still at 0 after the advance: the snap waits instead of using ground
            // that is not there.
            Assert.Equal(0f, trader.transform.position.y);
            // Once Ground raises the spot to 12, a single step lifts the trader to 12 + 0.1 =
            // 12.1.
            GameWorld.Ground(500, 500, 12f);
            Frames.Step();
            Assert.Equal(12.1f, trader.transform.position.y, 3);
        }

        [Fact]
        public void ASnapperWhoseGroundNeverComesIsReleasedAfterTheGrace()
        {
            World.Start();
            GameObject trader = GameWorld.Spawn("Haldor", 700, 700);
            // Nine seconds is inside the grace, so the trader is still held at 0.
            Frames.Advance(9, 0.5f);
            Assert.Equal(0f, trader.transform.position.y);
            Frames.Advance(2f, 0.5f);     // past the 10 s grace by a pass: at exactly 10 s the float clock can round either way
            // Once released, the trader ends 0.1 above where it started.
            Assert.Equal(0.1f, trader.transform.position.y, 3);
        }

        [Fact]
        public void ASecondTerrainCompilerInAZoneIsReported()
        {
            World.Start();
            int from = Log.Lines.Count;
            GameWorld.Spawn("_TerrainCompiler", 10, 10);
            // A single compiler alone produces no report.
            Assert.False(World.Logged(from, "terrain compiler"));
            GameWorld.Spawn("_TerrainCompiler", 20, 20);
            // The second compiler triggers the report, which names the newcomer's position (20, 0,
            // 20).
            Assert.True(World.Logged(from, "two different terrain compiler ZDOs in the zone at (20.00, 0.00, 20.00)"));
            Assert.True(World.Logged(from, "so vanilla will destroy the registered one - ITS ZDO WILL BE DESTROYED"));
        }

        [Fact]
        public void TheSameCompilerZdoWokenTwiceKeepsItsTerrainData()
        {
            World.Start();
            GameObject first = GameWorld.Spawn("_TerrainCompiler", 10, 10);
            ZDO zdo = first.GetComponent<ZNetView>().GetZDO();
            // ApplyLevel gives the compiler terrain data, so the check after the second wake can
            // tell whether that data survived.
            first.GetComponent<TerrainComp>().ApplyLevel(2f);
            int from = Log.Lines.Count;
            // Creating the same ZDO again is the double wake; the stale first instance is only
            // detached, so the ZDO stays registered and keeps its TCData.
            ZNetScene.instance.CreateObject(zdo);
            Frames.Step();
            Assert.True(World.Logged(from, "was instantiated twice; detached the stale first instance"));
            Assert.Same(zdo, ZDOMan.instance.GetZDO(zdo.m_uid));
            Assert.NotNull(zdo.GetByteArray(ZDOVars.s_TCData));
        }

        [Fact]
        public void ACompilerWithTerrainDataButNoGroundLoadsWithoutThrowing()
        {
            World.Start();
            GameObject comp = GameWorld.Spawn("_TerrainCompiler", 700, 700);
            comp.GetComponent<TerrainComp>().ApplyLevel(2f);
            ZDO zdo = comp.GetComponent<ZNetView>().GetZDO();
            // ResetZDO comes before Destroy so the object can go while the ZDO and its terrain
            // data are kept for CreateObject.
            comp.GetComponent<ZNetView>().ResetZDO();
            Object.Destroy(comp);
            Frames.Step();
            GameObject again = ZNetScene.instance.CreateObject(zdo);
            Assert.NotNull(again);
            // There is no ground at (700, 700), so the recreated compiler is expected to load with
            // zero operations and no exception.
            Assert.Equal(0, again.GetComponent<TerrainComp>().GetOperations());
        }

        [Fact]
        public void ATraderBelowTheGroundIsPutBackOnItAndOneOnItIsLeft()
        {
            World.Start();
            GameObject sunk = GameWorld.Spawn("Haldor", 10, 10);
            // The trader at (100, 100) is away from the compiler at (10, 10) and must be left
            // where it is.
            GameObject fine = GameWorld.Spawn("Haldor", 100, 100);
            GameObject comp = GameWorld.Spawn("_TerrainCompiler", 10, 10);
            Frames.Advance(2, 0.5f);
            Assert.Equal(0.1f, sunk.transform.position.y, 3);
            int from = Log.Lines.Count;
            // Levelling to 3 leaves the first trader 3.0 m under the new ground. It is lifted to 3
            // + 0.1 = 3.1 in both its transform and its ZDO position, and one line is logged.
            comp.GetComponent<TerrainComp>().ApplyLevel(3f);
            Frames.Advance(2, 0.5f);
            Assert.Equal(3.1f, sunk.transform.position.y, 3);
            Assert.Equal(3.1f, sunk.GetComponent<ZNetView>().GetZDO().GetPosition().y, 3);
            Assert.True(World.Logged(from, "Haldor(Clone) was standing 3.0m under the ground at (10,10) and has been put back on it."));
            Assert.Equal(0.1f, fine.transform.position.y, 3);
            // There is exactly one report, because only the sunk trader was moved.
            Assert.Equal(1, Log.Lines.Skip(from).Count(l => l.Contains("put back on it")));
        }
    }
}
