/*
 * Works out how much health the dog gets back from a hit. It takes a share of the dog's own
 * maximum that grows as its health drops, scales it by how tough the victim is compared with the
 * dog, and caps it by the damage dealt and the health missing. Any non-finite or non-positive
 * input gives 0.
 */
using System;

namespace ValheimAICompanion
{
    internal static class DogLifesteal
    {
        internal static float Ratio(float maxHealth, float health)
        {
            if (!Finite(maxHealth) || !Finite(health) || maxHealth <= 0f || health <= 0f) return 0f;
            float ratio = health / maxHealth;
            // At 70% health or more the share is 2%, from 40% up to 70% it is 3%, and below 40% it
            // is 5%.
            return ratio >= .7f ? .02f : ratio >= .4f ? .03f : .05f;
        }

        internal static float StrengthMultiplier(float victimMaxHealth, float maxHealth)
        {
            if (!Finite(victimMaxHealth) || !Finite(maxHealth) || victimMaxHealth <= 0f || maxHealth <= 0f) return 0f;
            // The victim's maximum health over the dog's, clamped to 0.5–2, so 400 against 100
            // gives 2.
            double ratio = (double)victimMaxHealth / maxHealth;
            return (float)Math.Max(0.5, Math.Min(2.0, ratio));
        }

        internal static float Healing(float before, float after, float maxHealth, float health, float victimMaxHealth)
        {
            if (!Finite(before) || !Finite(after) || !Finite(maxHealth) || !Finite(health) || before <= 0f || maxHealth <= 0f || health <= 0f) return 0f;
            // Overkill below zero does not count. Example: max 100, health 30, victim max 400,
            // before 25, after -5 gives dealt 25, missing 70 and a cap of 100*0.05*2 = 10, so the
            // dog heals 10.
            float dealt = Math.Max(0f, before - Math.Max(0f, after));
            float missing = Math.Max(0f, maxHealth - health);
            float strength = StrengthMultiplier(victimMaxHealth, maxHealth);
            return Math.Min(missing, Math.Min(dealt, maxHealth * Ratio(maxHealth, health) * strength));
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
