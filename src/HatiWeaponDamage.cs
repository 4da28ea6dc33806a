/*
 * Estimates the owner's damage for scaling the companion: the sum of all damage types of the
 * current weapon, or 12 unarmed, times the midpoint of the skill's random range.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiWeaponDamage
    {
        internal static float Total(HitData.DamageTypes damage)
        {
            // Summed in double with NaN, infinite and negative parts counted as zero, then capped
            // at float.MaxValue so the total stays finite.
            double total = (double)Valid(damage.m_damage) + Valid(damage.m_blunt) + Valid(damage.m_slash)
                + Valid(damage.m_pierce) + Valid(damage.m_fire) + Valid(damage.m_frost)
                + Valid(damage.m_lightning) + Valid(damage.m_poison) + Valid(damage.m_spirit);
            return (float)Math.Min(float.MaxValue, total);
        }

        internal static float ForOwner(Player owner)
        {
            if (owner == null || owner.GetSkills() == null) return 0f;
            ItemDrop.ItemData item = owner.GetCurrentWeapon();
            // Returns 0 for a weapon without shared data or a skill range that is non-finite,
            // negative or inverted; e.g. range 0.8–1.0 with 40 damage gives 36.
            if (item != null && item.m_shared == null) return 0f;
            Skills.SkillType skill = item == null ? Skills.SkillType.Unarmed : item.m_shared.m_skillType;
            owner.GetSkills().GetRandomSkillRange(out float min, out float max, skill);
            if (float.IsNaN(min) || float.IsInfinity(min) || float.IsNaN(max) || float.IsInfinity(max)
                || min < 0f || max < min) return 0f;
            float damage = item == null ? 12f : Total(item.GetDamage());
            return (float)Math.Min(float.MaxValue, damage * ((double)min + max) * .5);
        }
        private static float Valid(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value); }
    }
}
