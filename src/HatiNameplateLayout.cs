/*
 * Raises the enemy HUD name label of companion dogs exactly once. After EnemyHud.ShowHud runs, the
 * postfix reads the private m_huds dictionary through reflection, finds the entry for the shown
 * character and moves its m_name label up by 24 units. The ConditionalWeakTable records every
 * RectTransform it has already moved, so repeated ShowHud calls don't stack the offset, and its
 * records go away with their labels.
 */
using HarmonyLib;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class HatiNameplateLayout
    {
        private static readonly ConditionalWeakTable<RectTransform, Applied> Adjusted = new ConditionalWeakTable<RectTransform, Applied>();
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private sealed class Applied { }

        [HarmonyPostfix]
        private static void Postfix(EnemyHud __instance, Character __0)
        {
            if (__0 == null || __0.GetComponent<CompanionDog>() == null || Huds == null) return;
            // If the field isn't a dictionary or the character has no entry yet, nothing is
            // recorded, so a later call can still adjust the label.
            if (!(Huds.GetValue(__instance) is System.Collections.IDictionary map) || !map.Contains(__0)) return;
            object entry = map[__0];
            if (entry == null) return;
            // The entry's type is resolved at run time, so m_name is looked up again on every
            // call.
            FieldInfo field = AccessTools.Field(entry.GetType(), "m_name");
            Component label = field == null ? null : field.GetValue(entry) as Component;
            RectTransform rect = label == null ? null : label.transform as RectTransform;
            if (rect != null && !Adjusted.TryGetValue(rect, out _))
            {
                rect.anchoredPosition += new Vector2(0f, 24f);
                Adjusted.Add(rect, new Applied());
            }
        }
    }
}
