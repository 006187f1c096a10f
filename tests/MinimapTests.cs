/*
 * Checks the minimap patch's position label. After a minimap Update it shows the local player's
 * rounded position, it is created once as the map's last child, and it hides when there is no
 * local player.
 */
using EpicLoot;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MinimapTests : World
    {
        [Fact]
        public void LabelIsMadeOnceAsTheLastChildFollowsThePlayerAndHidesWithoutOne()
        {
            GameObject minimap = Make("Minimap", typeof(Minimap));
            // The map already has this child, so the label has to land at index 1 to be last.
            Make("MapIcons", typeof(RectTransform)).transform.SetParent(minimap.transform, false);
            Player.m_localPlayer = Make("Player", typeof(Player)).GetComponent<Player>();
            Player.m_localPlayer.transform.position = new Vector3(12.6f, 30.2f, -4.4f);
            minimap.SendMessage("Update");
            Text label = MiniMap_Patch.PositionDisplay;
            // Each axis is rounded to a whole number: 12.6, 30.2 and -4.4 give 13, 30 and -4.
            Assert.Equal("(13, 30, -4)", label.text);
            Assert.Same(label.transform, minimap.transform.GetChild(1));

            Player.m_localPlayer.transform.position = new Vector3(-7.4f, 0.2f, 100f);
            minimap.SendMessage("Update");
            // A second Update reuses the same label instead of adding one, so the child count
            // stays at 2.
            Assert.Same(label, MiniMap_Patch.PositionDisplay);
            Assert.Equal(2, minimap.transform.childCount);
            Assert.Equal("(-7, 0, 100)", label.text);
            Assert.True(label.gameObject.activeSelf);

            Player.m_localPlayer = null;
            minimap.SendMessage("Update");
            // With no local player, the label is hidden rather than removed.
            Assert.False(label.gameObject.activeSelf);
        }
    }
}
