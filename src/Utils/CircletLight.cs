/*
 * Puts a copy of the circlet's point light under the local player's displayed helmet when a
 * different helmet is shown but the circlet is worn or chosen as the look. Update decides whether
 * the copy should be on and looks for it under the helmet by CopyName. If it is needed and
 * missing, MakeCopy clones it from the item prefab; Update then switches it on or off.
 */
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// Keeps the Dvergr circlet's light for the local player when Appearance shows a different helmet over it: a copy of
/// the circlet's light is put on the shown helmet while the circlet is worn or chosen as the look.
/// </summary>
public static class CircletLight
{
    private const string Circlet = "HelmetDverger";
    private const string LightPath = "attach/Point light";
    private const string CopyName = "QoLCircletLight";

    /// <summary>
    /// Compared with VisEquipment.m_helmetItem. When the circlet itself is displayed, no copy is
    /// wanted.
    /// </summary>
    private static readonly int CircletHash = Circlet.GetStableHashCode();

    /// <summary>
    /// Lights or puts out the copied light to match what is worn now. The copy gets its own name so it is found again.
    /// </summary>
    public static void Update(Player player, VisEquipment look)
    {
        if (player != Player.m_localPlayer || look == null || look != player.m_visEquipment || look.m_helmet == null)
        {
            return;
        }

        bool shown = Plugin.ModEnabled.Value
                     && look.m_helmetItem != CircletHash
                     && (IsCirclet(player.m_helmetItem) || IsCirclet(Appearance.ItemAt(player, 0)));

        Transform copy = look.m_helmet.Find(CopyName);
        // A copy is made only when it is needed. When the light should be off and no copy exists,
        // nothing happens.
        if (copy == null && shown)
        {
            copy = MakeCopy(look.m_helmet);
        }

        // SetActive is called only when the state differs, not on every call.
        if (copy != null && copy.gameObject.activeSelf != shown)
        {
            copy.gameObject.SetActive(shown);
        }
    }

    private static bool IsCirclet(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Circlet;

    private static Transform MakeCopy(Transform head)
    {
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CircletHash) : null;
        Transform original = item != null ? item.transform.Find(LightPath) : null;
        if (original == null)
        {
            Plugin.Log.LogWarning("[Appearance] The circlet's light wasn't found on its model; has a game update moved it?");
            return null;
        }

        // With worldPositionStays false, the light keeps its local offset from the prefab and sits
        // on the helmet as it did on the circlet.
        GameObject copy = Object.Instantiate(original.gameObject, head, false);
        copy.name = CopyName;
        return copy.transform;
    }
}
