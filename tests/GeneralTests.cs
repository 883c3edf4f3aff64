/*
 * Checks two General settings against the game's camera and player: the zoom-out factors scale the
 * camera's distance limits for the local player's current mount, and EquipmentInWater decides
 * whether the local player keeps, and can equip, hand items while swimming.
 */
using UnityEngine;
using Xunit;

namespace Tests;

public class GeneralTests
{
    [Fact]
    public void CameraZoom_MultipliesTheFirstSeenLimits_PerMount_NeverCompoundsOrShortens()
    {
        using var host = new PluginHost("[1. General]\nZoomOutOnFoot = 2\nZoomOutMounted = 3\nZoomOutBoat = 0.5\n");
        var camera = new GameObject("Camera").AddComponent<GameCamera>();
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;

        // Two updates run in a row. With a factor of 2 the on-foot limit reads 12, not 24, so the
        // factor is applied to the first-seen limit of 6 and not to the already raised value.
        camera.UpdateCamera(0.02f);
        camera.UpdateCamera(0.02f);
        Assert.Equal(12f, camera.m_maxDistance);
        Assert.Equal(6f, camera.m_maxDistanceBoat);

        // Riding switches to the mounted factor: 3 times the same starting 6 gives 18.
        player.m_riding = true;
        camera.UpdateCamera(0.02f);
        Assert.Equal(18f, camera.m_maxDistance);

        // With no local player the camera goes back to the unscaled limit of 6.
        Player.m_localPlayer = null;
        camera.UpdateCamera(0.02f);
        Assert.Equal(6f, camera.m_maxDistance);
        Object.Destroy(camera.gameObject);
        Object.Destroy(player.gameObject);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void EquipmentInWater_KeepsAndEquipsHandItemsWhileSwimming(bool setting, bool kept)
    {
        using var host = new PluginHost($"[1. General]\nEquipmentInWater = {setting.ToString().ToLower()}\n");
        var player = new GameObject("Player").AddComponent<Player>();
        var other = new GameObject("Other").AddComponent<Player>();
        Player.m_localPlayer = player;
        foreach (var p in new[] { player, other })
        {
            p.m_swimming = true;
            p.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_axe", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon }, m_equipped = true };
            p.Update();
        }
        Assert.Equal(kept, player.m_rightItem.m_equipped);
        Assert.False(other.m_rightItem.m_equipped); // only the local player

        var shield = new ItemDrop.ItemData { m_shared = { m_name = "$item_shield", m_itemType = ItemDrop.ItemData.ItemType.Shield } };
        player.GetInventory().AddItem(shield, new Vector2i(0, 1));
        // The shield is equipped only when the setting keeps hand items while swimming.
        Assert.Equal(kept, player.EquipItem(shield));
        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
        Object.Destroy(other.gameObject);
    }
}
