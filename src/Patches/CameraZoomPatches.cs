/*
 * Resets the camera's on-foot and boat zoom limits every frame from the values stored when that
 * camera was first seen. When the mod is on and there is a local player, those limits are
 * multiplied by the configured factors.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    /// The camera's zoom range lives on the camera rather than the player, so it's
    /// widened per-frame off whatever the player is currently doing — and put back when
    /// there is no local player or the mod is off.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    [HarmonyWrapSafe]
    public static class CameraZoomPatches
    {
        private static GameCamera _camera;
        private static float _vanillaMax;
        private static float _vanillaMaxBoat;

        [HarmonyPrefix]
        public static void Prefix(GameCamera __instance)
        {
            // A new camera instance, such as after a scene reload, has its unmodified limits
            // captured before anything is written.
            if (__instance != _camera)
            {
                _camera = __instance;
                _vanillaMax = __instance.m_maxDistance;
                _vanillaMaxBoat = __instance.m_maxDistanceBoat;
            }

            Player player = Player.m_localPlayer;
            if (!Plugin.ModEnabled.Value || player == null)
            {
                __instance.m_maxDistance = _vanillaMax;
                __instance.m_maxDistanceBoat = _vanillaMaxBoat;
                return;
            }

            // Each frame starts from the stored values, so factors never compound; for example, a
            // stored maximum of 6 with factor 2 stays at 12. Factors below 1 are clamped up to 1
            // and never shorten the zoom.
            float factor = player.IsRiding() ? Plugin.ZoomOutMounted.Value : Plugin.ZoomOutOnFoot.Value;
            __instance.m_maxDistance = _vanillaMax * Mathf.Max(1f, factor);
            __instance.m_maxDistanceBoat = _vanillaMaxBoat * Mathf.Max(1f, Plugin.ZoomOutBoat.Value);
        }
    }
}
