/*
 * Computes a per-wolf stealth factor from the owner's Sneak skill, a Sneak bonus from the troll
 * armor set effect and the light level at the wolf, then stores it on the wolf's ZDO. Harmony
 * postfixes on Character cap the wolf's stealth factor at that stored value and cut its noise
 * range by a quarter. Two MonsterAI patches stop the companion's own AI from keeping static
 * targets, or creature targets that CompanionDogCombat does not allow.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Affects future detection only. Natural avoidance is never rewritten, and a
    /// detected wolf uses the normal creature target path without any ally boost.
    /// </summary>
    internal static class CompanionDogStealth
    {
        private const string FactorKey = "aifriend.dog.stealth";
        internal static void Update(CompanionDog dog, Player owner, ZDO zdo)
        {
            if (zdo == null || owner == null) return;
            List<StatusEffect> effects = ObjectDB.instance == null
                ? null : ObjectDB.instance.m_StatusEffects;
            // Counts only if the effect found by this name is an SE_Stats for Sneak. Its
            // modifier then becomes the base level, with a minimum of 15.
            SE_Stats trollSetEffect = effects == null ? null : effects.Find(effect =>
                effect.name == "SetEffect_TrollArmor") as SE_Stats;
            bool raisesSneak = trollSetEffect != null
                && trollSetEffect.m_skillLevel == Skills.SkillType.Sneak;
            float baseLevel = raisesSneak ? Mathf.Max(15f, trollSetEffect.m_skillLevelModifier) : 15f;
            float skill = Mathf.Clamp01(owner.GetSkillFactor(Skills.SkillType.Sneak)
                + baseLevel / 100f);
            // Light defaults to 1, the value that gives the highest factor, when no StealthSystem
            // exists; it is sampled half a metre above the wolf's position.
            float light = StealthSystem.instance == null ? 1f
                : StealthSystem.instance.GetLightFactor(dog.transform.position + Vector3.up * .5f);
            // Higher skill blends toward the lower bound: at light 1 and skill 0.5, the factor is
            // lerp(1.0, 0.6, 0.5) = 0.8, and in darkness at full skill it is 0.2. It is then
            // capped at 90% of the owner's own factor and clamped to 0.1..0.9.
            float factor = Mathf.Lerp(.5f + light * .5f, .2f + light * .4f, skill);
            factor = Mathf.Min(factor, owner.GetStealthFactor() * .9f);
            zdo.Set(FactorKey, Mathf.Clamp(factor, .1f, .9f));
        }

        internal static float Factor(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            // 0.9 is used when the ZDO has no stored factor yet or the view is invalid.
            return view != null && view.IsValid() ? view.GetZDO().GetFloat(FactorKey, .9f) : .9f;
        }

        internal static bool CanEngage(CompanionDog dog, Character target)
        {
            // A null target always passes, so clearing a target is never refused; otherwise, a
            // wolf without CompanionDogCombat engages nothing.
            if (target == null) return true;
            CompanionDogCombat combat = dog.GetComponent<CompanionDogCombat>();
            return combat != null && combat.CanAttack(target);
        }
    }

    [HarmonyPatch(typeof(Character), "GetStealthFactor")]
    internal static class HatiStealthPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance.GetComponent<CompanionDog>() != null)
                __result = Mathf.Min(__result, CompanionDogStealth.Factor(__instance));
        }
    }

    [HarmonyPatch(typeof(Character), "GetNoiseRange")]
    internal static class HatiNoisePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance.GetComponent<CompanionDog>() != null) __result *= .75f;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class HatiQuietNativeTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance, ref Character ___m_targetCreature,
            ref bool canHearTarget, ref bool canSeeTarget, ref StaticTarget ___m_targetStatic)
        {
            bool companion = __instance.GetComponent<CompanionDog>() != null;
            // Static targets are dropped for the companion on every update, and a disallowed
            // creature target is cleared together with both the hearing and seeing flags.
            if (companion) ___m_targetStatic = null;
            if (companion && !CompanionDogStealth.CanEngage(__instance.GetComponent<CompanionDog>(),
                ___m_targetCreature))
            {
                ___m_targetCreature = null;
                canHearTarget = false;
                canSeeTarget = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class HatiQuietTargetPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        }

        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, Character __0)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            // Returning false skips the original SetTarget, so a disallowed target is never
            // assigned.
            return dog == null || CompanionDogStealth.CanEngage(dog, __0);
        }
    }
}
