using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TMPro;
using ValheimPureQoLModPack.Utils;
using ValheimPureQoLModPack.Patches;
using UnityEngine;
using ValheimPureQoLModPack;

[assembly: IgnoresAccessChecksTo("assembly_valheim")]  // Access to the game's non-public members.
[assembly: IgnoresAccessChecksTo("assembly_utils")]


namespace ValheimPureQoLModPack.Patches
{
    // Tints the placement ghost by the support it would get, worked out from the pieces its colliders overlap the way vanilla rates support.
    [HarmonyPatch(typeof(Player), nameof(Player.SetPlacementGhostValid))]
    public static class StabilityPreviewPatches
    {
        /// <summary>
        /// These buffers are shared by every call and cleared at the start of each one. Their
        /// contents are only valid during a single call.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        private static readonly List<Vector3> Points = new List<Vector3>();
        private static readonly List<float> PointValues = new List<float>();
        private static readonly HashSet<Collider> Own = new HashSet<Collider>();
        private static int _rayMask;
        private static int _terrainLayer = -1;

        [HarmonyPostfix]
        public static void Postfix(Player __instance, bool valid)
        {
            if (!valid || !Plugin.ModEnabled.Value || !Plugin.StabilityPreview.Value) return;

            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy) return;

            WearNTear wear = ghost.GetComponent<WearNTear>();
            if (wear == null) return;

            // Red is barely supported, green well supported, light blue fully supported.
            Color color = SupportColor(wear);
            MaterialMan.instance.SetValue(ghost, ShaderProps._EmissionColor, color * 0.4f);
            MaterialMan.instance.SetValue(ghost, ShaderProps._Color, color);
        }

        private static Color SupportColor(WearNTear wear)
        {
            float support = PreviewSupport(wear, out float maxSupport, out float minSupport);
            if (support >= maxSupport) return new Color(0.6f, 0.8f, 1f);  // Full support shows light blue.
            // Maps support between minSupport and half of maxSupport onto 0..1, so anything at
            // half support or more is already fully green. For example, with max 100 and min 10, a
            // support of 30 gives t = 20 / 40 = 0.5, and a support of 55 clamps to 1.
            float t = Mathf.Clamp01((support - minSupport) / (maxSupport * 0.5f - minSupport));
            Color.RGBToHSV(Color.Lerp(Color.red, Color.green, t), out float hue, out float sat, out float val);
            // Only the hue is kept from the red-to-green blend. Saturation falls from 1 to 0.5 and
            // brightness from 1.2 to 0.9 as t rises, so weak spots look vivid and bright.
            return Color.HSVToRGB(hue, Mathf.Lerp(1f, 0.5f, t), Mathf.Lerp(1.2f, 0.9f, t));
        }

        private static float PreviewSupport(WearNTear wear, out float maxSupport, out float minSupport)
        {
            wear.GetMaterialProperties(out maxSupport, out minSupport, out float minFactor, out float maxFactor);

            // Zero and -1 mark the values as not looked up yet. They are resolved on first use,
            // not in a static initializer.
            if (_rayMask == 0) _rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            if (_terrainLayer < 0) _terrainLayer = LayerMask.NameToLayer("terrain");

            // Inactive colliders are included too, so none of the ghost's own colliders counts as a support.
            Collider[] colliders = wear.GetComponentsInChildren<Collider>(true);
            Own.Clear();
            foreach (Collider own in colliders) Own.Add(own);

            Points.Clear();
            PointValues.Clear();
            Vector3 com = wear.GetCOM();
            float accumulated = 0f;

            foreach (Collider own in colliders)
            {
                if (own.isTrigger || own.attachedRigidbody != null) continue;
                // Disabled box colliders are still queried because Bounds derives the box from the
                // transform and not from collider.bounds.
                if (!own.enabled && !(own is BoxCollider)) continue;

                Bounds(own, out Vector3 center, out Vector3 halfSize, out Quaternion rotation);
                // Results beyond the 128 slots of Hits are not returned, so very crowded spots are
                // rated only from the first 128 overlaps.
                int count = Physics.OverlapBoxNonAlloc(center, halfSize, Hits, rotation, _rayMask);
                for (int i = 0; i < count; i++)
                {
                    Collider hit = Hits[i];
                    if (hit.attachedRigidbody != null || hit.isTrigger || Own.Contains(hit)) continue;
                    if (hit.gameObject.layer == _terrainLayer) return maxSupport;  // Terrain is full support.

                    WearNTear other = hit.GetComponentInParent<WearNTear>();
                    if (other == null) return maxSupport;  // An unknown physical obstruction is treated the same as terrain.
                    if (!other.m_supports || other == wear) continue;  // Pieces that give no support, and the piece itself, are skipped.

                    // The extra 0.1 keeps the distance above zero when two centres coincide.
                    float distance = Vector3.Distance(com, other.GetCOM()) + 0.1f;  // Distance between the centres of mass.
                    float fullDistance = Vector3.Distance(com, other.transform.position) + 0.1f;  // Distance to the supporting piece's pivot.
                    // The nearer of the two distances is used unless the piece forces the
                    // COM-based calculation.
                    if (fullDistance < distance && !wear.m_forceCorrectCOMCalculation) distance = fullDistance;
                    float support = other.GetSupport();
                    // Baseline for any overlapping supporter, rated with minFactor whatever its
                    // direction. Later steps only raise accumulated through Max.
                    accumulated = Mathf.Max(accumulated, support - minFactor * distance * support);

                    Vector3 point = WearNTear.FindSupportPoint(com, other, hit);
                    // Only points below the centre of mass, with a 0.05 margin, go on to the angle
                    // rating and the pairing list.
                    if (point.y >= com.y + 0.05f) continue;

                    Vector3 direction = (point - com).normalized;
                    if (direction.y < 0f)
                    {
                        // Maps the support direction to 0..1. A point straight below (y = -1)
                        // gives acos(0) / (π/2) = 1, so it uses maxFactor. A nearly horizontal
                        // point (y close to 0) gives acos(1) = 0, so it uses minFactor.
                        float angle = Mathf.Acos(1f - Mathf.Abs(direction.y)) / (Mathf.PI * 0.5f);
                        float factor = Mathf.Lerp(minFactor, maxFactor, angle);
                        accumulated = Mathf.Max(accumulated, support - factor * distance * support);
                    }

                    Points.Add(point);
                    // The value kept for pairing always uses maxFactor, whatever the direction of
                    // the point.
                    PointValues.Add(support - maxFactor * distance * support);
                }
            }

            for (int i = 0; i < Points.Count - 1; i++)
            {
                Vector3 a = Points[i] - com;
                a.y = 0f;
                for (int j = i + 1; j < Points.Count; j++)
                {
                    float supportAverage = (PointValues[i] + PointValues[j]) * 0.5f;
                    if (supportAverage <= accumulated) continue;

                    Vector3 b = Points[j] - com;
                    b.y = 0f;
                    // Angle measured in the horizontal plane, because y is zeroed on both a and b.
                    // Two points 100° or more apart raise the result to their average, and only
                    // when that average beats the current value.
                    if (Vector3.Angle(a, b) >= 100f) accumulated = supportAverage;  // Supports on opposite sides share the load.
                }
            }

            // Capped so that shared load from paired points never reports more than full support.
            return Mathf.Min(accumulated, maxSupport);
        }

        // BoxCollider.bounds is axis-aligned while the collider may be rotated; query the real oriented collider.
        private static void Bounds(Collider collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation)
        {
            if (collider is BoxCollider box)
            {
                Transform tr = box.transform;
                rotation = tr.rotation;
                // TransformVector applies rotation and scale to the local offset, so an off-centre
                // box stays in place on rotated or scaled pieces.
                center = tr.position + tr.TransformVector(box.center);
                halfSize = new Vector3(tr.lossyScale.x * box.size.x, tr.lossyScale.y * box.size.y, tr.lossyScale.z * box.size.z);
            }
            else
            {
                rotation = Quaternion.identity;
                center = collider.bounds.center;
                // halfSize holds the full size until the shared step below halves it.
                halfSize = collider.bounds.size;
            }

            // For example, a box of size 1 becomes a half-size of (1 + 0.3) * 0.5 = 0.65, which
            // reaches 0.15 beyond each face.
            halfSize = (halfSize + new Vector3(0.3f, 0.3f, 0.3f)) * 0.5f;  // Expanded a little so touching pieces count.
        }
    }
}
namespace ValheimPureQoLModPack.Patches
{
    // Modifier + attack/block latches the button held for the local player; pressing it again releases the latch.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class StickyCombatPatches
    {
        private class StickyButton
        {
            public bool Stuck;
            // Set when a press released the latch: the button is kept off until it is physically let go.
            public bool SuppressUntilRelease;
        }
        private static readonly StickyButton _attack = new StickyButton();
        private static readonly StickyButton _block = new StickyButton();

        // Weapon the latched attack started with.
        private static ItemDrop.ItemData _attackWeapon;
        private static ItemDrop.ItemData _swapTo;  // Replacement being equipped for a broken weapon, if any.

        [HarmonyPrefix]
        public static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            // Only the local player's input is changed. Other players pass through untouched.
            if (__instance != Player.m_localPlayer) return;

            // Any of these states drops both latches quietly, so nothing stays held across menus,
            // build mode or death.
            if (!Plugin.ModEnabled.Value || __instance.InPlaceMode() || __instance.IsDead() || InputBlockedByUi())
            {
                Release(__instance, _attack);
                Release(__instance, _block);
                return;
            }

            // KeyCode.None turns latching off entirely. A press can still release an existing
            // latch.
            bool modifier = Plugin.StickyModifierKey.Value != KeyCode.None && Input.GetKey(Plugin.StickyModifierKey.Value);

            if (Plugin.StickyAttack.Value)
            {
                // The latched weapon is gone and no replacement is on its way.
                if (_attack.Stuck && !FollowWeapon(__instance)) Release(__instance, _attack, "qol_sticky_attack_off");

                bool wasStuck = _attack.Stuck;
                Apply(__instance, _attack, _block, modifier, ref attack, ref attackHold, "qol_sticky_attack_on", "qol_sticky_attack_off");
                // Records the weapon only on the frame the latch starts. A weapon change later is
                // handled by FollowWeapon.
                if (_attack.Stuck && !wasStuck)
                {
                    _attackWeapon = __instance.GetCurrentWeapon();
                    _swapTo = null;
                }

                // While a replacement is being equipped, hold off the attack.
                if (_attack.Stuck && _swapTo != null) attackHold = false;
            }

            // Not with ToggleBlock: block then already toggles on its own.
            if (Plugin.StickyBlock.Value && !__instance.ToggleBlock)
                Apply(__instance, _block, _attack, modifier, ref block, ref blockHold, "qol_sticky_block_on", "qol_sticky_block_off");
        }

        private static void Apply(Player player, StickyButton button, StickyButton other, bool modifier, ref bool pressed, ref bool held, string onKey, string offKey)
        {
            // The press that released the latch is still held: give vanilla nothing until it is let go.
            if (button.SuppressUntilRelease)
            {
                // The early return skips latching as well, so the same press cannot release the
                // latch and set it again.
                if (held) { pressed = false; held = false; return; }
                button.SuppressUntilRelease = false;
            }

            if (pressed && button.Stuck)
            {
                Release(player, button, offKey);
                // Set after Release, which only clears Stuck, so this frame and every held frame
                // after it stay blocked.
                button.SuppressUntilRelease = true;
                pressed = false;
                held = false;
            }
            else if (pressed && modifier)
            {
                button.Stuck = true;
                // Latching one button drops the other silently, with no message.
                Release(player, other);  // Attack and block are mutually exclusive.
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get(onKey));
            }

            // While latched, vanilla sees the button held every frame whatever the real input is.
            if (button.Stuck) held = true;
        }

        private static void Release(Player player, StickyButton button, string offKey = null)
        {
            if (!button.Stuck) return;
            button.Stuck = false;
            if (offKey != null) player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get(offKey));
        }

        // Whether the latched attack still has its weapon, or a replacement on its way.
        private static bool FollowWeapon(Player player)
        {
            ItemDrop.ItemData current = player.GetCurrentWeapon();
            if (_swapTo != null)
            {
                // The swap has finished, so the replacement becomes the weapon the latch follows.
                if (current == _swapTo) { _attackWeapon = _swapTo; _swapTo = null; return true; }
                return TryEquip(player, _swapTo);
            }
            if (current == _attackWeapon) return true;
            // Only a broken weapon gets a replacement.
            if (_attackWeapon == null || !IsBroken(_attackWeapon)) return false;
            // The replacement is the item one slot to the right, if it is a weapon of the same skill.
            ItemDrop.ItemData next = player.GetInventory().GetItemAt(_attackWeapon.m_gridPos.x + 1, _attackWeapon.m_gridPos.y);
            if (next == null || !next.IsWeapon() || next.m_shared.m_skillType != _attackWeapon.m_shared.m_skillType) return false;
            _swapTo = next;
            return TryEquip(player, next);
        }

        // Equips the item through the action queue unless it is broken, gone or already equipped; true while it is on its way.
        private static bool TryEquip(Player player, ItemDrop.ItemData item)
        {
            // False ends the latch. That happens when the item broke, left the inventory, or is
            // already equipped while not yet current.
            if (IsBroken(item) || !player.GetInventory().ContainsItem(item) || player.IsItemEquiped(item)) return false;
            // Equips only if no equip action is queued already, so repeated frames do not toggle
            // the item twice.
            if (!player.IsEquipActionQueued(item)) player.ToggleEquipped(item);
            return true;
        }

        private static bool IsBroken(ItemDrop.ItemData item) => item.m_shared.m_useDurability && item.m_durability <= 0f;

        // Whether a menu or text field has the input.
        internal static bool InputBlockedByUi()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                || Hud.IsPieceSelectionVisible() || Console.IsVisible() || TextInput.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus());
        }
    }
}
namespace ValheimPureQoLModPack.Patches
{
    // Equipment in water: the swimming checks in these methods decide whether gear can be held.
    // For the local player they answer false while the setting is on; everyone else keeps the real answer.
    [HarmonyPatch]
    public static class SwimEquipmentPatches
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UpdateEquipment));
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));
            yield return AccessTools.Method(typeof(Player), nameof(Player.Update));
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo isSwimming = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            MethodInfo replacement = AccessTools.Method(typeof(SwimEquipmentPatches), nameof(IsSwimmingForHands));
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(isSwimming))
                {
                    // The static method takes the Character as its first argument. The instance
                    // already on the stack becomes that argument, so the IL stays balanced.
                    instruction.opcode = OpCodes.Call;  // Instance method to static of the same shape.
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }

            // Reported once for each patched method when no call was replaced. The method is still
            // patched unchanged.
            if (replaced == 0) Plugin.Log.LogWarning("[SwimEquipment] No swimming check found in " + original.DeclaringType?.Name + "." + original.Name + "; equipment in water may not work there.");
        }

        public static bool IsSwimmingForHands(Character character)
        {
            if (Plugin.ModEnabled.Value && Plugin.EquipmentInWater.Value && character == Player.m_localPlayer) return false;
            // Everyone else, and the local player with the setting off, gets the real swimming
            // state.
            return character.IsSwimming();
        }
    }
}
namespace ValheimPureQoLModPack.Patches
{
    // Time of day, day length, wind and weather settings.
    public static class TimeWeatherPatches
    {
        private const float VanillaDaylight = 0.7f;

        private static bool Enabled => Plugin.ModEnabled.Value;
        /// <summary>
        /// Clamped to 10..95 %, so lower and upper below never reach 0 or 1 and no division by zero
        /// occurs.
        /// </summary>
        private static float DaylightShare => Mathf.Clamp(Plugin.DaylightPercent.Value, 10, 95) / 100f;
        /// <summary>
        /// Approximately treats values like 0.7000001 as vanilla, so the curve patches stay out of
        /// the way.
        /// </summary>
        private static bool DaylightChanged => Enabled && !Mathf.Approximately(DaylightShare, VanillaDaylight);  // An exact 70 % leaves the vanilla day untouched.

        private static readonly Dictionary<WeatherMode, string> WeatherNames = new Dictionary<WeatherMode, string>  // Vanilla environment names.
        {
            { WeatherMode.Clear, "Clear" }, { WeatherMode.LightRain, "LightRain" }, { WeatherMode.Rain, "Rain" },
            { WeatherMode.Thunderstorm, "ThunderStorm" }, { WeatherMode.Snow, "Snow" }, { WeatherMode.Snowstorm, "SnowStorm" },
            { WeatherMode.Misty, "Misty" }
        };
        private static readonly HashSet<string> _missingWeather = new HashSet<string>();
        // Whether the overrides set the debug flags, so they are cleared once after the override is turned off.
        private static bool _setTime;
        private static bool _setWind;

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.FixedUpdate))]
        public static class FixedUpdatePatch
        {
            [HarmonyPrefix]
            public static void Prefix(EnvMan __instance)
            {
                TimeOfDayMode mode = Enabled ? Plugin.TimeOfDay.Value : TimeOfDayMode.Off;
                if (mode != TimeOfDayMode.Off)
                {
                    __instance.m_debugTimeOfDay = true;
                    // 0.5 is midday and 0 is midnight on the game's day fraction.
                    __instance.m_debugTime = mode == TimeOfDayMode.AlwaysDay ? 0.5f : 0f;
                    _setTime = true;
                }
                else if (_setTime)
                {
                    // Cleared only when this code set the flag, so a debug time set elsewhere is
                    // otherwise left alone.
                    __instance.m_debugTimeOfDay = false;
                    _setTime = false;
                }

                if (Enabled && Plugin.WindOverride.Value)
                {
                    __instance.m_debugWind = true;
                    __instance.m_debugWindAngle = Plugin.WindDirection.Value;
                    // For example, a strength of 100 gives full intensity 1. Values outside 0..100
                    // are clamped.
                    __instance.m_debugWindIntensity = Mathf.Clamp01(Plugin.WindStrength.Value / 100f);
                    _setWind = true;
                }
                else if (_setWind)
                {
                    __instance.m_debugWind = false;
                    _setWind = false;
                }
            }
        }

        // Day occupies the middle share of the curve, night the two ends, everything continuous and still 0..1.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.RescaleDayFraction))]
        public static class RescaleDayFractionPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(float fraction, ref float __result)
            {
                if (!DaylightChanged) return true;

                float half = DaylightShare / 2f;
                float lower = 0.5f - half, upper = 0.5f + half;
                // With an 80 % share, lower is 0.1 and upper is 0.9. A fraction of 0.1 maps to
                // 0.25, 0.5 stays 0.5, and 0.05 maps to 0.125. The segments meet at 0.25 and 0.75.
                if (fraction >= lower && fraction <= upper) __result = 0.25f + (fraction - lower) / (upper - lower) * 0.5f;
                else if (fraction < lower) __result = fraction / lower * 0.25f;
                else __result = 0.75f + (fraction - upper) / (1f - upper) * 0.25f;
                return false;
            }
        }

        // Moves the start of the morning to where the changed day begins.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetMorningStartSec))]
        public static class MorningPatch
        {
            [HarmonyPostfix]
            public static void Postfix(EnvMan __instance, int day, ref double __result)
            {
                if (!DaylightChanged) return;
                // For example, day 2 with a 1200 s day length and an 80 % share gives 2400 + 1200
                // × 0.1 = 2520 s.
                __result = day * (double)__instance.m_dayLengthSec + __instance.m_dayLengthSec * (0.5f - DaylightShare / 2f);
            }
        }

        // Forces the chosen weather, but not indoors and not in the Mistlands.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
        public static class WeatherOverridePatch
        {
            [HarmonyPostfix]
            public static void Postfix(EnvMan __instance, ref string __result)
            {
                // Checked before Enabled, so an existing override always wins.
                if (!string.IsNullOrEmpty(__result)) return;  // Another override already decides.
                if (!Enabled) return;
                // Modes that have no entry in WeatherNames leave the weather unforced.
                if (!WeatherNames.TryGetValue(Plugin.Weather.Value, out string name)) return;

                Player player = Player.m_localPlayer;
                if (player == null || player.InInterior() || player.GetCurrentBiome() == Heightmap.Biome.Mistlands) return;

                if (__instance.GetEnv(name) == null)  // Custom environments may add or remove names.
                { if (_missingWeather.Add(name)) Plugin.Log.LogWarning("[Weather] The game has no weather called '" + name + "'; not forcing it."); return; }
                __result = name;
            }
        }

        // Drops misty environments from the weighted pick.
        // If no remaining entry could be chosen, the list is left as it is.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SelectWeightedEnvironment))]
        public static class NoMistyWeatherPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ref List<EnvEntry> environments)
            {
                if (!Enabled || !Plugin.NoMistyWeather.Value || environments == null) return;

                var kept = environments.FindAll(e => !IsMistyWeather(e));
                // The filtered list is used only if it still has an entry with weight above zero
                // and no Ashlands or Deep North override.
                bool keptCanBeChosen = kept.Exists(e => !e.m_ashlandsOverride && !e.m_deepnorthOverride && e.m_weight > 0f);
                // Replaces the list only when something was actually removed.
                if (kept.Count != environments.Count && keptCanBeChosen) environments = kept;
            }

            // Uses the resolved environment's name, falling back to the entry's name; names starting with "Mistlands" are kept.
            private static bool IsMistyWeather(EnvEntry entry)
            {
                string name = entry.m_env != null ? entry.m_env.m_name : entry.m_environment;
                // Matches "mist" anywhere, ignoring case. For example "Misty" is dropped but
                // "Mistlands_clear" is kept.
                return !string.IsNullOrEmpty(name) && name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                    && !name.StartsWith("Mistlands", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute
    {
        /// <summary>
        /// The constructor takes the assembly name and stores nothing.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
namespace ValheimPureQoLModPack.Patches
{
    // Hooks for the appearance feature; the logic itself is in Appearance.
    public static class AppearancePatches
    {
        // Applies the chosen look after vanilla set up the visible equipment.
        [HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment))]
        public static class LookPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, VisEquipment visEq) => Appearance.Apply(__instance, visEq);
        }

        // Lets Appearance take over the equip action instead of vanilla.
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        public static class EquipPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Appearance.TakeInstead(__instance, item)) return true;
                // Reports success to the caller because Appearance handled the equip itself.
                __result = true;
                return false;
            }
        }

        // Refreshes the appearance when the local player's inventory changes.
        [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
        public static class InventoryChangedPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                // Skipped during loading, when the inventory is being filled and not changed by
                // the player.
                if (__instance == Player.m_localPlayer && !__instance.m_isLoading) Appearance.Refresh(__instance);
            }
        }

        // -= rather than = because another mod's postfix may already have added to the total.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
        public static class WeightPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Inventory __instance) => __instance.m_totalWeight -= Appearance.Weight(__instance);
        }

        // Opening the inventory clears the showing state.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        public static class ShowPatch
        {
            [HarmonyPrefix]
            public static void Prefix() => Appearance.Showing = false;
        }
    }
}
