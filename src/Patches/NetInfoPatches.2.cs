using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    // Net info display: created with the minimap and ticked from its Update; the ZRpc hooks feed
    // the ping measurement.
    public static class NetInfoPatches
    {
        /// <summary>
        /// Read on every call, so toggling either setting affects the display and the ping hooks
        /// immediately.
        /// </summary>
        private static bool Active
            => Plugin.ModEnabled.Value && Plugin.NetInfoEnabled.Value;

        [HarmonyPatch(typeof(Minimap), "Start")]
        public static class MinimapStartPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Minimap __instance)
            {
                // The display is only created when the mod is enabled at minimap start; Tick still
                // runs with Active either way.
                if (!Plugin.ModEnabled.Value) return;
                NetInfoHud.Create(__instance);
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        public static class MinimapUpdatePatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                NetInfoHud.Tick(Active);
            }
        }

        // A keep-alive ping was sent when UpdatePing left the ping timer at zero.
        [HarmonyPatch(typeof(ZRpc), "UpdatePing")]
        public static class KeepAliveSentPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ZRpc __instance)
            {
                // A zero ping timer after UpdatePing is taken as the moment a keep-alive ping went
                // out.
                if (!Active || __instance.m_pingTimer != 0f) return;
                NetInfo.OnKeepAliveSent(__instance);
            }
        }

        // A ping answer arrived when ReceivePing reset the time since the last ping.
        [HarmonyPatch(typeof(ZRpc), "ReceivePing")]
        public static class KeepAliveAnsweredPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ZRpc __instance, out float __state)
            {
                // The prefix saves the time since the last ping from before the call, so the
                // postfix can tell whether ReceivePing reset it.
                __state = __instance.m_timeSinceLastPing;
            }

            [HarmonyPostfix]
            public static void Postfix(ZRpc __instance, float __state)
            {
                // The answer is counted only when the time was above zero before the call and
                // exactly zero after it, which is read as a reset.
                if (!Active || __state <= 0f || __instance.m_timeSinceLastPing != 0f) return;
                NetInfo.OnKeepAliveAnswered(__instance);
            }
        }
    }
}
