/*
 * Snapshots the local player's item durability before attacks, blocks, placement and repair, and
 * writes it back afterwards if it fell and that item's wear is switched off. Each prefix returns a
 * Kept value that Harmony hands to the paired finalizer as __state, and the finalizer passes it to
 * Restore with a fighting flag. For melee, that flag comes from two static fields shared with the
 * Character.Damage prefix while the swing runs. Held-item and armor drains are skipped outright
 * instead. Finalizers run even when the patched method throws.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

// When the weapon's own wear is being switched off, these put the durability back afterwards. Restoring
// the number rather than skipping the drain means the next drain is measured from the right place.
//
// A melee swing counts as fighting only when it lands on a character other than the local player.
public static class WearPatches
{
    /// <summary>
    /// True only between the melee prefix and its finalizer for a local swing, so damage dealt at
    /// other times never marks a hit.
    /// </summary>
    private static bool _inSwing;
    /// <summary>
    /// Cleared at the start of each local swing, set by SwingHitPatch, and passed as the fighting
    /// flag when the swing's durability is restored.
    /// </summary>
    private static bool _hitCreature;

    // Whether the item's wear is switched off, given what kind of use it is getting.
    public static bool Protected(ItemDrop.ItemData item, bool fighting)
    {
        // Missing item data or the mod being off always means not protected.
        if (item == null || item.m_shared == null || !Plugin.ModEnabled.Value) return false;
        // Any kind other than armor, tool or weapon keeps its wear.
        switch (Wear.KindOf(item.m_shared.m_itemType, item.m_shared.m_skillType, fighting))
        {
            case Wear.Kind.Armor:  return Plugin.NoArmorWear.Value;
            case Wear.Kind.Tool:   return Plugin.NoToolWear.Value;
            case Wear.Kind.Weapon: return Plugin.NoWeaponWear.Value;
            default:               return false;
        }
    }

    // the item and its durability before the action
    public struct Kept
    {
        public ItemDrop.ItemData Item;
        public float Durability;
    }

    // Remote players and creatures run through the same Character and Humanoid code, so every method
    // below has to ask first whose it is. The swing flag and the wear restore are local matters only.
    private static bool Mine(Character character)
    {
        return character != null && character == Player.m_localPlayer;
    }

    /// <summary>
    /// A null item gives durability 0, but Restore skips it because Item is null.
    /// </summary>
    private static Kept Keep(ItemDrop.ItemData item)
    {
        return new Kept { Item = item, Durability = item != null ? item.m_durability : 0f };
    }

    private static void Restore(Kept kept, bool fighting)
    {
        if (kept.Item == null) return;
        // Only a loss is undone: with 100 kept and 97.5 now it goes back to 100, while an equal or
        // higher value is left alone.
        if (kept.Item.m_durability >= kept.Durability) return;
        // Protection is checked after the action, so the fighting flag can reflect what the action
        // actually hit.
        if (!Protected(kept.Item, fighting)) return;
        kept.Item.m_durability = kept.Durability;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyWrapSafe]
    public static class MeleePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out Kept __state)
        {
            // Other characters keep the default, whose null Item would make Restore do nothing;
            // the finalizer also stops early because _inSwing stays false.
            __state = default;
            if (!Mine(__instance.m_character)) return;
            __state = Keep(__instance.m_weapon);
            _inSwing = true;
            _hitCreature = false;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state)
        {
            if (!_inSwing) return;
            _inSwing = false;
            // A swing that hit a wolf restores as weapon use; a swing that hit nothing, or only
            // the local player, is checked as non-fighting use.
            Restore(__state, _hitCreature);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyWrapSafe]
    public static class SwingHitPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            // Damage landing on the local player during its own swing does not count as a hit.
            if (_inSwing && !Mine(__instance)) _hitCreature = true;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
    [HarmonyWrapSafe]
    public static class ProjectilePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out Kept __state)
        {
            // Projectile attacks always restore as fighting, whatever they hit.
            __state = Mine(__instance.m_character) ? Keep(__instance.m_weapon) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, true); }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyWrapSafe]
    public static class AreaPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out Kept __state)
        {
            __state = Mine(__instance.m_character) ? Keep(__instance.m_weapon) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, true); }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoNonAttack))]
    [HarmonyWrapSafe]
    public static class NonAttackPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out Kept __state)
        {
            // Non-attacks restore as non-fighting use.
            __state = Mine(__instance.m_character) ? Keep(__instance.m_weapon) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, false); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    [HarmonyWrapSafe]
    public static class BlockPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, out Kept __state)
        {
            // The kept item is the current blocker, not the weapon, and blocking counts as
            // fighting.
            __state = Mine(__instance) ? Keep(__instance.GetCurrentBlocker()) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, true); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    [HarmonyWrapSafe]
    public static class HeldDrainPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Returning false skips the game's drain for a protected held item of the local
            // player; anyone else drains normally.
            return !Mine(__instance) || !Protected(item, false);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    [HarmonyWrapSafe]
    public static class PlacementPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance, out Kept __state)
        {
            // Placement keeps the right-hand item and restores it as non-fighting use.
            __state = Mine(__instance) ? Keep(__instance.GetRightItem()) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, false); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    [HarmonyWrapSafe]
    public static class RepairPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance, ItemDrop.ItemData toolItem, out Kept __state)
        {
            // Repair keeps the tool passed in and restores it as non-fighting use.
            __state = Mine(__instance) ? Keep(toolItem) : default;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Kept __state) { Restore(__state, false); }
    }

    // armor wear is switched off by skipping the drain altogether
    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    [HarmonyWrapSafe]
    public static class ArmorPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance)
        {
            // Armor bypasses Protected and Wear.KindOf and reads the two settings directly.
            return !Mine(__instance) || !Plugin.ModEnabled.Value || !Plugin.NoArmorWear.Value;
        }
    }
}
