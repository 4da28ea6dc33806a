/*
 * Skips five elemental damage methods on Character for any character that
 * HatiMythicImmunity.IsHati accepts. TargetMethods yields each method by name with a (float,
 * short) signature, and the prefix returns false for those characters, so Harmony never runs the
 * original.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimAICompanion
{
    [HarmonyPatch]
    internal static class HatiElementalDebuffPatch
    {
        private static bool Prefix(Character __instance) => !HatiMythicImmunity.IsHati(__instance);

        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "AddFireDamage", "AddSpiritDamage", "AddPoisonDamage", "AddFrostDamage", "AddLightningDamage" };
            for (int i = 0; i < names.Length; i++) yield return AccessTools.Method(typeof(Character), names[i], new[] { typeof(float), typeof(short) });
        }
    }
}
