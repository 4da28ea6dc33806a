/*
 * Tracks the highest owner health, weapon damage and armor ever observed, and derives the dog's
 * stats from them. Observe only ever raises each peak. Valid turns non-finite or negative input
 * into 0.
 */
using System;

namespace ValheimAICompanion
{
    internal struct DogStatPeaks
    {
        internal const float OwnerRatio = 2f;
        private const float LegacyFloorRatio = .85f;
        internal const float HealthRatio = 2f;

        internal float OwnerHealth;
        internal float OwnerDamage;
        internal float OwnerArmor;

        internal DogStatPeaks(float ownerHealth, float ownerDamage, float ownerArmor)
        {
            OwnerHealth = Valid(ownerHealth);
            OwnerDamage = Valid(ownerDamage);
            OwnerArmor = Valid(ownerArmor);
        }

        /// <summary>
        /// Health is twice the owner's peak and never below 1. Armor is twice the owner's armor.
        /// </summary>
        internal float Health => Math.Max(1f, OwnerHealth * HealthRatio);
        internal float Damage => DogAttackScaling.Damage(OwnerDamage, 0f, false, false);
        internal float Armor => OwnerArmor * OwnerRatio;

        internal void Observe(float ownerMaxHealth, float weaponDamage, float armor)
        {
            OwnerHealth = Math.Max(OwnerHealth, Valid(ownerMaxHealth));
            OwnerDamage = Math.Max(OwnerDamage, Valid(weaponDamage));
            OwnerArmor = Math.Max(OwnerArmor, Valid(armor));
        }

        internal static DogStatPeaks FromLegacy(float health, float damage, float armor)
        {
            // Recovers owner peaks from stored dog stats. Health 65 gives 65/0.65 = 100, while 35
            // or less falls back to 35/0.85 ≈ 41.2. Damage works the same way, with 0.45 and a
            // floor of 6.
            float ownerHealth = health > 35f ? health / .65f : 35f / LegacyFloorRatio;
            float ownerDamage = damage > 6f ? damage / .45f : 6f / LegacyFloorRatio;
            return new DogStatPeaks(ownerHealth, ownerDamage, armor);
        }

        /// <summary>
        /// The factor on incoming damage, clamped to 0.35–1. Owner armor 25 gives Armor 50 and
        /// 100/150 ≈ 0.67.
        /// </summary>
        internal float DamageMultiplier { get { return Math.Max(.35f, Math.Min(1f, 100f / (100f + Armor))); } }

        private static float Valid(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value);
    }
}
