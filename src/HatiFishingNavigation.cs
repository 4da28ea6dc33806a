/*
 * Replaces BaseAI.Follow for a Hati on a fishing pursuit: it moves straight toward the pursuit
 * target through the private MoveAndAvoid and returns false to skip Follow. In every other case
 * Follow runs normally.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>Keeps BaseAI's rest test from deciding an approaching Hati is already there.</summary>
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class HatiFishingNavigation
    {
        /// <summary>
        /// Bound once to the private method, so each call avoids reflection lookup.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveAndAvoid = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveAndAvoid"));

        [HarmonyPrefix]
        internal static bool Prefix(BaseAI __instance, float __1)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            if (dog == null || !dog.FishingPursuit(out Vector3 target)) return true;
            MoveAndAvoid(__instance, __1, target, 0.5f, true);
            return false;
        }
    }
}
