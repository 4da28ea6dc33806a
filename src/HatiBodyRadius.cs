/*
 * Harmony postfix on Character.GetRadius. For a character with a CompanionDog and a
 * CapsuleCollider, it replaces the result with the collider radius times the larger absolute world
 * scale across the capsule axis. Other characters keep the game's value.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Reports Hati's radius from its own capsule collider and world scale.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetRadius))]
    internal static class HatiBodyRadius
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance.GetComponent<CompanionDog>() == null) return;
            var collider = __instance.GetComponent<CapsuleCollider>();
            if (collider == null) return;

            Vector3 scale = collider.transform.lossyScale;
            __result = Radius(collider.radius, collider.direction, scale);
        }

        internal static float Radius(float radius, int direction, Vector3 scale)
        {
            // Direction 0, 1 or 2 puts the capsule along X, Y or Z. For example, radius 0.5,
            // direction 2 and scale (1.2, -0.8, 3) give 0.5 × 1.2 = 0.6.
            float transverse = direction == 0
                ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
                : direction == 1
                    ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z))
                    : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            return radius * transverse;
        }
    }
}
