/*
 * Intercepts the container's stack-response RPC: when ChestHandover.TakeAnswer claims the answer
 * for that chest and sender, the game's own handler does not run.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class ChestHandoverPatches
{
    [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
    [HarmonyWrapSafe]
    public static class StackResponsePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Container __instance, long uid, bool granted)
        {
            return !ChestHandover.TakeAnswer(__instance, uid, granted);
        }
    }
}
