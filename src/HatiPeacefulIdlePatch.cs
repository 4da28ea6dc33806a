/*
 * Skips BaseAI.IdleMovement whenever the creature's HatiPersonality.HoldIdle returns true;
 * creatures without that component idle normally.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class HatiPeacefulIdlePatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            HatiPersonality personality = __instance.GetComponent<HatiPersonality>();
            return personality == null || !personality.HoldIdle();
        }
    }
}
