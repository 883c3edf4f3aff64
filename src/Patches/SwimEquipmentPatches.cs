/*
 * Lets the local player keep weapons, tools and shields in hand while swimming. TargetMethods
 * names three game methods. The Transpiler rewrites each of their IsSwimming calls to call
 * IsSwimmingForHands instead, and it logs a warning for any method where no such call is found.
 * IsSwimmingForHands answers "not swimming" for the local player while the options are on, and
 * otherwise returns the game's own result.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Keeps tools, weapons and shields in the hand while the local player swims.
    ///
    /// The swimming checks in Humanoid.UpdateEquipment, Humanoid.EquipItem and Player.Update are
    /// redirected to <see cref="IsSwimmingForHands"/>.
    /// </summary>
    [HarmonyPatch]
    [HarmonyWrapSafe]
    public static class SwimEquipmentPatches
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UpdateEquipment));
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem));
            yield return AccessTools.Method(typeof(Player), nameof(Player.Update));
        }

        /// <summary>
        /// Swaps the <c>Character::IsSwimming()</c> calls for <see cref="IsSwimmingForHands"/>.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            System.Reflection.MethodInfo isSwimming = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
            System.Reflection.MethodInfo replacement = AccessTools.Method(typeof(SwimEquipmentPatches), nameof(SwimEquipmentPatches.IsSwimmingForHands));

            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(isSwimming))
                {
                    // A plain call to the static replacement works in place of the instance call.
                    // The object that was on the stack becomes its single Character argument, so
                    // the stack shape is unchanged.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced++;
                }

                yield return instruction;
            }

            if (replaced == 0)
                Plugin.Log.LogWarning($"[SwimEquipment] No swimming check found in {original.DeclaringType?.Name}.{original.Name}; equipment in water may not work there.");
        }

        /// <summary>
        /// Reports the local player as not swimming while equipment in water is switched on, so the
        /// equipment checks leave the hands alone; everyone else gets the game's own answer.
        /// </summary>
        public static bool IsSwimmingForHands(Character character)
        {
            try
            {
                if (Plugin.ModEnabled.Value && Plugin.EquipmentInWater.Value && character == Player.m_localPlayer)
                    return false;
            }
            catch (Exception e)
            {
                // If reading the settings fails, the error is logged and the method falls through
                // to the real swimming state.
                Safely.Log("Equipment in water", e);
            }

            // Only the patched callers were rewritten, so this call still reaches the game's
            // unmodified method.
            return character.IsSwimming();
        }
    }
}
