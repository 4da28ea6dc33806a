/*
 * Runs first among ApplyDamage prefixes and scales down any hit whose attacker carries a
 * CompanionDog. The cap comes from the owner's observed damage peak, the dog's health share,
 * night, and whether the victim is a boss, and is then narrowed by BiteLimit.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>Caps a companion's bite damage before the hit is applied.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class HatiFinalBiteLimit
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        internal static void Prefix(Character __instance, HitData hit)
        {
            // Bleeding ticks that CompanionDogBleeding is applying pass through unchanged.
            if (__instance == null || hit == null || hit == CompanionDogBleeding.ApplyingTick) return;
            Character attacker = hit.GetAttacker();
            CompanionDog dog = attacker == null ? null : attacker.GetComponent<CompanionDog>();
            if (dog == null) return;
            DogStatPeaks peaks = CompanionDogProgression.Observe(dog, Player.m_localPlayer);
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            float limit = DogAttackScaling.Damage(peaks.OwnerDamage, attacker.GetHealthPercentage(), night, __instance.IsBoss());
            limit = DogAttackScaling.BiteLimit(hit, limit);
            float total = hit.GetTotalDamage();
            // Scales every damage type evenly, so a 50-point bite with a 20-point limit gets a
            // modifier of 0.4.
            if (total > limit) hit.ApplyModifier(limit / total);
        }
    }
}
