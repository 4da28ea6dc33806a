/*
 * Stores per-dog follow spacing, speech and map preferences as small ints in the dog's ZDO, and
 * feeds the spacing into the game's follow logic. The transpiler rewrites BaseAI.Follow so its two
 * fixed distances become calls to StopDistance and RunDistance. Those read the stored spacing
 * through Value, and return the game's own 3 and 10 whenever the dog is not plainly following its
 * owner on land. Set accepts changes only from the owning player who can also control the dog.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiPreferences
    {
        internal const string FollowKey = "aifriend.dog.followSpacing";
        internal const string SpeechKey = "aifriend.dog.speech";
        internal const string MapKey = "aifriend.dog.map";
        /// <summary>
        /// Any stored value outside 0..2 is treated as absent, so an unexpected value yields the
        /// fallback rather than an undefined spacing.
        /// </summary>
        internal static int Value(ZDO zdo, string key, int fallback)
        {
            int value = zdo == null ? fallback : zdo.GetInt(key, fallback);
            return value < 0 || value > 2 ? fallback : value;
        }

        internal static bool Set(CompanionDog dog, Player owner, string key, int value)
        {
            ZDO zdo = dog == null ? null : dog.GetZdo();
            if (zdo == null || owner == null || owner.GetPlayerID() != dog.OwnerId ||
                !CompanionDogOrders.CanControl(zdo, owner))
                return false;
            if (key != FollowKey && key != SpeechKey && key != MapKey)
                return false;

            // The map preference is clamped to 0..1 and the others to 0..2; for example a follow
            // value of 5 is stored as 2.
            zdo.Set(key, Mathf.Clamp(value, 0, key == MapKey ? 1 : 2));
            return true;
        }

        internal static float StopDistance(BaseAI ai)
        {
            CompanionDog dog = ai.GetComponent<CompanionDog>();
            MonsterAI monster = ai as MonsterAI;
            GameObject target = monster == null ? null : monster.GetFollowTarget();
            if (dog == null || target == null) return 3f;

            // Items are tiny physical bodies; the normal player stop radius
            // leaves Hati visibly outside the loose-item pickup range.
            if (target.GetComponent<ItemDrop>() != null || target.GetComponent<HatiNavigationGoal>() != null)
                return 1.2f;

            Player owner = Player.GetPlayer(dog.OwnerId);
            if (owner == null || dog.OwnerId != owner.GetPlayerID() || target != owner.gameObject ||
                !dog.IsFollowing || dog.IsAboard || owner.IsSwimming() || owner.GetStandingOnShip() != null)
                return 3f;
            if (owner.InInterior())
                return 2f;
            // Spacing 0 gives 4 m, spacing 2 gives 10 m, and 1 or an out-of-range value gives 7 m.
            switch (Value(dog.GetZdo(), FollowKey, 1))
            {
                case 0: return 4f;
                case 2: return 10f;
                default: return 7f;
            }
        }

        internal static float RunDistance(BaseAI ai)
        {
            CompanionDog dog = ai.GetComponent<CompanionDog>();
            MonsterAI monster = ai as MonsterAI;
            GameObject target = monster == null ? null : monster.GetFollowTarget();
            if (dog == null || target == null) return 10f;
            if (target.GetComponent<ItemDrop>() != null || target.GetComponent<HatiNavigationGoal>() != null)
                return 4.2f;
            Player owner = Player.GetPlayer(dog.OwnerId);
            if (owner == null || dog.OwnerId != owner.GetPlayerID() || target != owner.gameObject ||
                !dog.IsFollowing || dog.IsAboard || owner.IsSwimming() || owner.GetStandingOnShip() != null)
                return 10f;
            // The run threshold stays 3 m beyond the stop distance, so spacing 2 gives 13 and an
            // owner indoors gives 5.
            return StopDistance(ai) + 3f;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class HatiFollowSpacingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            int near = 0, far = 0;
            foreach (var item in list)
                if (item.opcode == OpCodes.Ldc_R4 && item.operand is float f)
                {
                    if (f == 3f) near++;
                    if (f == 10f) far++;
                }
            // Each constant must appear exactly once; otherwise the method is passed through
            // unchanged rather than risking rewriting an unrelated load.
            if (near != 1 || far != 1)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogWarning("Follow spacing patch skipped: game method has changed.");
                foreach (var item in list) yield return item;
                yield break;
            }

            foreach (var item in list)
            {
                if (item.opcode == OpCodes.Ldc_R4 && ((float)item.operand == 3f || (float)item.operand == 10f))
                {
                    // Ldarg_0 pushes the BaseAI instance, and the call that follows consumes it
                    // and pushes a float, leaving the stack as the constant load did.
                    var replacement = new CodeInstruction(
                        OpCodes.Ldarg_0,
                        null);
                    // Labels and exception blocks move to the replacement so any branch that
                    // targeted the constant still lands on the first new instruction.
                    replacement.labels.AddRange(item.labels);
                    replacement.blocks.AddRange(item.blocks);
                    yield return replacement;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(HatiPreferences),
                            (float)item.operand == 3f ? "StopDistance" : "RunDistance"));
                }
                else yield return item;
            }
        }
    }
}
