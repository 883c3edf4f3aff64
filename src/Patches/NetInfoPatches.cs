/*
 * Feeds the connection-quality HUD from Harmony hooks on the game's minimap and RPC code. The HUD
 * is built once when the minimap starts and is ticked every minimap frame with the current on/off
 * state. Two RPC hooks tell NetInfo when a keep-alive goes out and when one is answered, and they
 * act only while both the mod and this feature are enabled.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    public static class NetInfoPatches
    {
        private static bool Active
        {
            get { return Plugin.ModEnabled.Value && Plugin.NetInfoEnabled.Value; }
        }

        [HarmonyPatch(typeof(Minimap), "Start")]
        [HarmonyWrapSafe]
        public static class MinimapStartPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Minimap __instance)
            {
                if (!Plugin.ModEnabled.Value) return;
                NetInfoHud.Create(__instance);
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyWrapSafe]
        public static class MinimapUpdatePatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                NetInfoHud.Tick(Active);
            }
        }

        [HarmonyPatch(typeof(ZRpc), "UpdatePing")]
        [HarmonyWrapSafe]
        public static class KeepAliveSentPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ZRpc __instance)
            {
                // After UpdatePing, a ping timer of exactly zero is taken as the frame a
                // keep-alive was sent; any other value means nothing went out during this call.
                if (!Active || __instance.m_pingTimer != 0f) return;
                NetInfo.OnKeepAliveSent(__instance);
            }
        }

        [HarmonyPatch(typeof(ZRpc), "ReceivePing")]
        [HarmonyWrapSafe]
        public static class KeepAliveAnsweredPatch
        {
            /// <summary>
            /// Captures the time since the last ping before the original runs, so the postfix can
            /// tell whether this call reset it.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(ZRpc __instance, out float __state)
            {
                __state = __instance.m_timeSinceLastPing;
            }

            [HarmonyPostfix]
            public static void Postfix(ZRpc __instance, float __state)
            {
                // Counts an answer only when the call moved the value from positive to zero, e.g.
                // 0.8 before and 0 after; a value already at 0 before the call is skipped.
                if (!Active || __state <= 0f || __instance.m_timeSinceLastPing != 0f) return;
                NetInfo.OnKeepAliveAnswered(__instance);
            }
        }
    }
}
