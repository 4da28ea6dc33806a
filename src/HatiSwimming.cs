/*
 * Lets a swimming companion carry its rider without spending saddle stamina or drowning: both
 * patches skip the saddle's own method whenever the ridden character has the companion component
 * and is swimming.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiSwimming
    {
        internal static bool FreeSwim(Sadle saddle)
        {
            Character hati = saddle == null ? null : saddle.GetCharacter();
            return hati != null && hati.GetComponent<CompanionDog>() != null && hati.IsSwimming();
        }
    }

    [HarmonyPatch(typeof(Sadle), "UseStamina")]
    internal static class HatiSwimStaminaPatch
    {
        private static bool Prefix(Sadle __instance) { return !HatiSwimming.FreeSwim(__instance); }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateDrown")]
    internal static class HatiSwimDrowningPatch
    {
        private static bool Prefix(Sadle __instance) { return !HatiSwimming.FreeSwim(__instance); }
    }
}
