using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Raises <see cref="GameCamera"/>'s zoom-out limit, per context.
    ///
    /// The vanilla <c>m_maxDistance</c> / <c>m_maxDistanceBoat</c> values are
    /// taken from the camera when it is first seen, and the scaled limits are
    /// written before every <c>UpdateCamera</c>, so turning the mod off returns
    /// to vanilla on the next frame, no revert pass needed.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    public static class CameraZoomPatches
    {
        private static GameCamera _camera;
        private static float _vanillaMax;
        private static float _vanillaMaxBoat;

        [HarmonyPrefix]
        public static void Prefix(GameCamera __instance)
        {
            // Fires on the first frame and for any new camera instance. Its values are taken as
            // vanilla before they are overwritten.
            if (__instance != _camera)
            {
                // A new camera: the vanilla limits this class restores.
                _camera = __instance;
                _vanillaMax = __instance.m_maxDistance;
                _vanillaMaxBoat = __instance.m_maxDistanceBoat;
            }

            Player player = Player.m_localPlayer;
            if (!Plugin.ModEnabled.Value || player == null)
            {
                // Restores the vanilla limits every frame while the mod is off or there is no
                // player, such as in the menu.
                __instance.m_maxDistance = _vanillaMax;
                __instance.m_maxDistanceBoat = _vanillaMaxBoat;
                return;
            }

            // Riding uses the mounted multiplier, anything else the on-foot one.
            float multiplier = player.IsRiding()
                                   ? Plugin.ZoomOutMounted.Value
                                   : Plugin.ZoomOutOnFoot.Value;

            // Clamped to at least 1, so a setting below 1 never zooms in closer than vanilla. For
            // example, a vanilla max of 6 with 2.5 gives 15.
            __instance.m_maxDistance = _vanillaMax * Mathf.Max(1f, multiplier);
            __instance.m_maxDistanceBoat = _vanillaMaxBoat * Mathf.Max(1f, Plugin.ZoomOutBoat.Value);
        }
    }
}
