/*
 * Drives the admin panel and the leash panel through Gui. Gui.Items holds what was drawn,
 * Gui.Click and Gui.Type act on named controls, and Frames.Step runs the frames between an action
 * and its check. F7 toggles the admin panel, which opens for admins only. An alternate interact on
 * the player's own stone opens the leash panel, whose site is tracked in
 * KeeperUIManager.LeashPanelSite. Config values a test changes are set back before it ends.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace AwayFromHome.Tests
{
    public class PanelTests
    {
        // The windows' state outlives a world, so each test starts with both closed.
        private static void Start(bool admin)
        {
            World.Start(admin);
            // One Close click per window, then a step so the closing takes effect.
            Gui.Click("Close");
            Gui.Click("Close");
            Frames.Step();
        }

        private static bool Drawn(string kind, string text)
        {
            // Both kind and text must match exactly, so a label has to equal the whole string.
            return Gui.Items.Any(i => i.Kind == kind && i.Text == text);
        }

        private static string Field(string name)
        {
            // First throws when no field has that name.
            return Gui.Items.First(i => i.Kind == "field" && i.Text == name).Value;
        }

        [Fact]
        public void AdminPanelListsEveryStoneAndRemovesOne()
        {
            Start(admin: true);
            World.PlaceStone(2, 2);
            GameObject bobs = World.OthersStone(-300, 40);
            ZDOID bobsId = bobs.GetComponent<ZNetView>().GetZDO().m_uid;
            Frames.Advance(12, 0.5f);
            // F7 opens the admin panel, and one step draws it with the host's stone at index 0 and
            // Bob's at index 1.
            Keys.Press(KeyCode.F7);
            Frames.Step();
            Assert.True(Drawn("label", "2 Keeper Stone(s) server-wide"));
            Assert.True(Drawn("label", "[0] Host: (2, 2)"));
            Assert.True(Drawn("label", "[1] Bob: (-300, 40)"));
            // Remove [1] targets Bob's stone. Two steps later the reply label is shown, the ZDO is
            // gone and the GameObject is destroyed.
            Gui.Click("Remove [1]");
            Frames.Step();
            Frames.Step();
            Assert.True(Drawn("label", "Keeper Stone removed."));
            Assert.Null(ZDOMan.instance.GetZDO(bobsId));
            // This comparison uses Unity's overloaded equality, which is true for a destroyed
            // object.
            Assert.True(bobs == null);
            Frames.Advance(12, 0.5f);
            // Only after a further advance does the count read 1 with Bob's line gone.
            Assert.True(Drawn("label", "1 Keeper Stone(s) server-wide"));
            Assert.False(Drawn("label", "[1] Bob: (-300, 40)"));
            Assert.DoesNotContain("Bob", World.Run("afh_admin_list"));
        }

        [Fact]
        public void AdminPanelOpensForAdminsOnlyAndClosesWhenRightsGo()
        {
            Start(admin: false);
            World.PlaceStone(2, 2);
            Keys.Press(KeyCode.F7);
            Frames.Step();
            // As a non-admin, F7 draws nothing at all.
            Assert.Empty(Gui.Items);
            Sync.IsAdmin = true;
            Keys.Press(KeyCode.F7);
            Frames.Step();
            Assert.True(Drawn("window", "Keeper Stones - admin"));
            // Losing admin rights closes the open window on the next frame, with no key press.
            Sync.IsAdmin = false;
            Frames.Step();
            Assert.Empty(Gui.Items);
        }

        [Fact]
        public void LeashPanelAppliesARectangleAndTheRingDrawsIt()
        {
            Start(admin: false);
            GameObject stone = World.PlaceStone(2, 2);
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            // An alternate interact on the player's own stone opens the leash panel for that
            // stone's ZDO.
            Assert.True(GameWorld.Interact(stone, alt: true));
            Assert.Equal(zdo.m_uid, KeeperUIManager.LeashPanelSite);
            Gui.Click("Rectangle");
            Frames.Step();
            // Width 12 and depth 8 are full sizes; what Apply stores are the half extents, 6 and
            // 4.
            Gui.Type("Width", "12");
            Gui.Type("Depth", "8");
            Gui.Type("Yaw", "30");
            Frames.Step();
            Frames.Step();
            Frames.Step();
            Assert.True(Drawn("label", "12 x 8 m   (size 0 = no leash)"));
            // The ring draws the edited pen before anything is applied.
            GameObject outline = GameObject.Find("AFH_LeashOutline");
            Assert.NotNull(outline);
            // The outline starts at the pen's corner (-6, 4), turned 30° about the stone at (2, 2):
            // x = 2 - 6 cos 30° + 4 sin 30° = -1.196, z = 2 + 6 sin 30° + 4 cos 30° = 8.464.
            Vector3 drawn = outline.transform.GetChild(0).position;
            Assert.Equal(-1.196f, drawn.x, 2);
            Assert.Equal(8.464f, drawn.z, 2);
            // Nothing reaches the ZDO before Apply, so the depth key still reads its default of 0.
            Assert.Equal(0f, zdo.GetFloat("afh_leash_z", 0f));
            Gui.Click("Apply");
            Frames.Step();
            Frames.Step();
            // Apply stores the shape as its int value, the half extents 6 and 4, and the yaw of
            // 30.
            Assert.Equal((int)PenShape.Rectangle, zdo.GetInt("afh_leash_shape", -1));
            Assert.Equal(6f, zdo.GetFloat("afh_leash", 0f));
            Assert.Equal(4f, zdo.GetFloat("afh_leash_z", 0f));
            Assert.Equal(30f, zdo.GetFloat("afh_leash_yaw", 0f));
            Assert.True(Drawn("label", "Leash set to a 12 x 8m pen."));
            Gui.Click("Close");
            Frames.Step();
            Frames.Step();
            // Close clears LeashPanelSite back to ZDOID.None, and nothing is drawn.
            Assert.Equal(ZDOID.None, KeeperUIManager.LeashPanelSite);
            Assert.Empty(Gui.Items);
        }

        [Fact]
        public void LeashPanelIsRefusedForAnotherPlayersStone()
        {
            Start(admin: false);
            // Bob's stone names its owner in the refusal; the stone made with a null name gets the
            // unnamed refusal instead.
            Assert.True(GameWorld.Interact(World.OthersStone(-300, 40), alt: true));
            Assert.Equal("Center: This Keeper Stone belongs to Bob.", MessageHud.instance.m_shown.Last());
            Assert.True(GameWorld.Interact(World.OthersStone(10, 10, 77, null), alt: true));
            Assert.Equal("Center: This Keeper Stone is not yours.", MessageHud.instance.m_shown.Last());
            Frames.Step();
            // Neither refusal leaves a panel open.
            Assert.Equal(ZDOID.None, KeeperUIManager.LeashPanelSite);
            Assert.Empty(Gui.Items);
        }

        [Fact]
        public void TypedLeashSizeIsClampedToMaxLeashMeters()
        {
            Start(admin: false);
            GameObject stone = World.PlaceStone(2, 2);
            GameWorld.Interact(stone, alt: true);
            Frames.Step();
            // 500 is typed as the radius, and the preview already shows it clamped to 40.
            Gui.Type("Radius", "500");
            Frames.Step();
            Frames.Step();
            Assert.Contains("circle r 40 m", Gui.Items.Select(i => i.Text).First(t => t.StartsWith("circle")));
            Gui.Click("Apply");
            Frames.Step();
            // Apply stores the clamped 40, not the 500 that was typed.
            Assert.Equal(40f, stone.GetComponent<ZNetView>().GetZDO().GetFloat("afh_leash", 0f));
        }

        [Fact]
        public void WindowPositionIsStoredAfterADragAndUsedWhenReopened()
        {
            Start(admin: true);
            Keys.Press(KeyCode.F7);
            Frames.Step();
            // Dragging the window to (100, 50) writes that position into adminWindowX and
            // adminWindowY.
            Gui.Drag("Keeper Stones - admin", 100, 50);
            Frames.Step();
            Assert.Equal(100f, Configuration.adminWindowX.Value);
            Assert.Equal(50f, Configuration.adminWindowY.Value);
            // Pressing F7 twice closes the window and opens it again, now at the stored position.
            Keys.Press(KeyCode.F7);
            Frames.Step();
            Keys.Press(KeyCode.F7);
            Frames.Step();
            Rect opened = Gui.Items.First(i => i.Kind == "window").Rect;
            Assert.Equal(100f, opened.x);
            Assert.Equal(50f, opened.y);
            // Both are set back to -1 so the stored position does not carry into later tests.
            Configuration.adminWindowX.Value = -1f;
            Configuration.adminWindowY.Value = -1f;
        }

        [Fact]
        public void PlayerInputIsHeldWhileAPanelIsOpenAndFreedOnClose()
        {
            Start(admin: false);
            PlayerController controller = GameWorld.LocalPlayer.GetComponent<PlayerController>();
            GameWorld.Interact(World.PlaceStone(2, 2), alt: true);
            Frames.Step();
            // While the leash panel is open, m_inputTaken reads false; two steps after Close it
            // reads true.
            Assert.False(controller.m_inputTaken);
            Gui.Click("Close");
            Frames.Step();
            Frames.Step();
            Assert.True(controller.m_inputTaken);
        }
    }
}
