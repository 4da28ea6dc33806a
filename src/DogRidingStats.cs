/*
 * Derives the mount's movement values from the rider's and decides who can mount. Peak turns
 * negative or non-finite values into 0 and keeps the larger one. The speed helpers reuse Peak to
 * clean up their doubled results.
 */
using System;

namespace ValheimAICompanion
{
    internal static class DogRidingStats
    {
        internal const float SpeedMultiplier = 2f;

        internal static float Peak(float previous, float observed)
        {
            if (float.IsNaN(previous) || float.IsInfinity(previous) || previous < 0f) previous = 0f;
            if (float.IsNaN(observed) || float.IsInfinity(observed) || observed < 0f) observed = 0f;
            return Math.Max(previous, observed);
        }

        internal static float Run(float humanRun, float factor) => Peak(0f, humanRun * factor * SpeedMultiplier);
        internal static float Walk(float humanWalk) => Peak(0f, humanWalk * SpeedMultiplier);
        internal static float Swim(float humanSwim) => Peak(0f, humanSwim * SpeedMultiplier);
        /// <summary>
        /// Jump force gains up to 40%, with skill clamped to 0–1, so force 10 at skill 0.5 gives
        /// 12.
        /// </summary>
        internal static float Jump(float force, float skill) => Peak(0f, force) * (1f + .4f * Math.Max(0f, Math.Min(1f, skill)));

        internal static float RescaleStamina(float current, float oldMaximum, float newMaximum)
        {
            if (oldMaximum <= 0f) return newMaximum;
            // Keeps the stamina fraction when the maximum changes, so 30 of 60 becomes 50 of 100.
            // With no usable old maximum the mount starts full.
            return Math.Max(0f, Math.Min(newMaximum, current / oldMaximum * newMaximum));
        }

        internal static bool CanRide(bool owner, bool alive, bool interior, bool aboard, bool saddle, float distance)
        {
            // Mounting needs the owner, alive, outside interiors, not aboard, with a saddle, and
            // within 4.
            return owner && alive && !interior && !aboard && saddle && distance <= 4f;
        }
    }
}
