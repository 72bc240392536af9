/*
 * Patches PlayerControllerB.Update in two ways. The transpiler inserts FilterSprint after the
 * sprint input read and ScaleMovement after sprintMultiplier is loaded for a Vector3 multiply, and
 * it records whether each hook was found. For any hook it could not place, Prefix edits the
 * player's fields directly for that frame and the finalizer restores them. Prefix also reads the
 * energy phase and draws the HUD arc, for the local player only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace Energos
{
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class EnergyMovement
    {
        private static bool _filtersInput, _scalesMovement;
        private static BepInEx.Logging.ManualLogSource _log;

        internal static void Install(string modId, BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
            new Harmony(modId).CreateClassProcessor(typeof(EnergyMovement)).Patch();
        }

        /// <summary>
        /// Runs once at patch time; the flags it sets are read by every later Prefix call.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo sprint = AccessTools.Field(typeof(PlayerControllerB), "sprintMultiplier");
            MethodInfo filter = AccessTools.Method(typeof(EnergyMovement), nameof(FilterSprint));
            MethodInfo scale = AccessTools.Method(typeof(EnergyMovement), nameof(ScaleMovement));
            _filtersInput = _scalesMovement = false;
            // The sentinel keeps the 12-instruction window closed until a "Sprint" string has been
            // seen.
            int foundSprint = -100;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction step = code[i];
                // Yielding the original first leaves its value on the stack as the hook's first
                // argument; Ldarg_0 adds the player as the second.
                yield return step;
                if (step.opcode == OpCodes.Ldstr && step.operand is "Sprint")
                {
                    foundSprint = i;
                }
                if (step.operand is MethodInfo method && method.DeclaringType == typeof(InputAction) &&
                    method.Name == "ReadValue" && method.ReturnType == typeof(float) && i - foundSprint <= 12)
                {
                    _filtersInput = true;
                    // Resetting the marker wraps only the first float ReadValue after each
                    // "Sprint".
                    foundSprint = -100;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, filter);
                }
                if (sprint != null && step.opcode == OpCodes.Ldfld && Equals(step.operand, sprint) &&
                    i + 1 < code.Count && code[i + 1].operand is MethodInfo multiply &&
                    multiply.DeclaringType == typeof(UnityEngine.Vector3) && multiply.Name == "op_Multiply")
                {
                    _scalesMovement = true;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, scale);
                }
            }
            if (!_filtersInput || !_scalesMovement)
            {
                _log?.LogWarning("Energos is using the compatible movement hook for this game build.");
            }
        }

        private static float FilterSprint(float amount, PlayerControllerB player)
        {
            return EnergyEffect.Phase(player) == EnergyPhase.Fatigue ? 0f : amount;
        }

        private static float ScaleMovement(float multiplier, PlayerControllerB player)
        {
            switch (EnergyEffect.Phase(player))
            {
                case EnergyPhase.Boost:
                    // Boost scales only while sprinting; for example, 2.25 becomes 2.8125. Fatigue
                    // caps at 1 and then multiplies by 0.75, so both 2.25 and 1 become 0.75.
                    return player.isSprinting ? multiplier * EnergyEffect.SprintFactor : multiplier;
                case EnergyPhase.Fatigue:
                    return UnityEngine.Mathf.Min(multiplier, 1f) * EnergyEffect.FatigueFactor;
                default:
                    return multiplier;
            }
        }

        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance, out Restore __state)
        {
            __state = default;
            if (!EnergyEffect.IsLocal(__instance))
            {
                return;
            }
            EnergyPhase phase = EnergyEffect.Read(__instance, out double remaining);
            EnergyHud.Draw(__instance.sprintMeterUI, phase, remaining, __instance.inTerminalMenu);
            if (phase == EnergyPhase.Boost)
            {
                // During boost, stamina is refilled every frame.
                __instance.sprintMeter = 1f;
            }
            // This is the fallback when the input hook is missing: stamina reads as empty for this
            // frame. The real values are saved for the finalizer.
            if (!_filtersInput && phase == EnergyPhase.Fatigue)
            {
                __state.Sprint = true;
                __state.Stamina = __instance.sprintMeter;
                __state.Exhausted = __instance.isExhausted;
                __instance.sprintMeter = 0f;
            }
            if (!_scalesMovement && (phase == EnergyPhase.Fatigue ||
                (phase == EnergyPhase.Boost && __instance.isSprinting)))
            {
                __state.Speed = true;
                __state.OriginalSpeed = __instance.movementSpeed;
                __state.AppliedSpeed = __state.OriginalSpeed * (phase == EnergyPhase.Fatigue
                    ? EnergyEffect.FatigueFactor : EnergyEffect.SprintFactor);
                __instance.movementSpeed = __state.AppliedSpeed;
            }
        }

        [HarmonyFinalizer]
        private static void RestoreAfterUpdate(PlayerControllerB __instance, Restore __state)
        {
            if (__state.Sprint)
            {
                __instance.sprintMeter = __state.Stamina;
                __instance.isExhausted = __state.Exhausted;
            }
            if (__state.Speed && __instance.movementSpeed == __state.AppliedSpeed)
            {
                __instance.movementSpeed = __state.OriginalSpeed;
            }
        }

        /// <summary>
        /// The default value has every flag false, so the finalizer does nothing.
        /// </summary>
        private struct Restore
        {
            internal bool Sprint, Exhausted, Speed;
            internal float Stamina, OriginalSpeed, AppliedSpeed;
        }
    }
}
