/*
 * Shields Hati while its owner is inside a dungeon interior and Hati is not with them. IsProtected
 * decides this from the owner's interior state and distance, or from the replicated waitOutside
 * flag when the owner is not found locally. Harmony prefixes cancel damage dealt to or by a
 * protected dog and skip its AI and motion updates. A postfix makes BaseAI.IsEnemy false for any
 * pair that includes it. HatiShelterMotion stops the AI and holds the rigidbody kinematic until
 * Release restores the previous flag.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Shared dungeon refuge state. It is intentionally small so damage, movement,
    /// AI, faction checks, and visibility all use the same owner rule.
    /// </summary>
    internal static class HatiDungeonShelter
    {
        internal static bool IsProtected(CompanionDog dog)
        {
            // An unowned dog, with OwnerId 0, is never protected.
            if (dog == null || dog.OwnerId == 0L) return false;
            Player owner = Player.GetPlayer(dog.OwnerId);
            // With the owner found, the owner must be indoors and the dog either outside an
            // interior or more than 150 m away. Both inside but 200 m apart still counts as
            // protected.
            if (owner != null)
                return owner.InInterior() &&
                    (!Character.InInterior(dog.transform.position) ||
                     Vector3.Distance(owner.transform.position, dog.transform.position) > 150f);
            // A remote owner may be outside this client's instance list. Consume the replicated
            // flag only outside an interior: a stale true value cannot shelter Hati on the surface.
            ZDO zdo = dog.GetZdo();
            return zdo != null && zdo.GetBool("aifriend.dog.waitOutside", false) &&
                !Character.InInterior(dog.transform.position);
        }

        internal static bool Protected(Character character)
        {
            return character != null && IsProtected(character.GetComponent<CompanionDog>());
        }
    }

    /// <summary>Owner-side guard against melee, projectiles, area hits, and RPC damage.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class HatiShelterDamagePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        internal static bool Prefix(Character __instance, HitData hit) =>
            !HatiDungeonShelter.Protected(__instance) &&
            (hit == null || !HatiDungeonShelter.Protected(hit.GetAttacker()));
    }

    /// <summary>
    /// Damage and RPC_Damage reuse the same check, so the hit is stopped at those entry points as
    /// well as at ApplyDamage.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class HatiShelterDamageEntryPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        internal static bool Prefix(Character __instance, HitData hit) =>
            HatiShelterDamagePatch.Prefix(__instance, hit);
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class HatiShelterRpcDamagePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        internal static bool Prefix(Character __instance, HitData hit) =>
            HatiShelterDamagePatch.Prefix(__instance, hit);
    }

    internal sealed class HatiShelterMotion
    {
        private Rigidbody body;
        private bool frozen, oldKinematic;

        /// <summary>
        /// Each call stops and disables the AI again, but the kinematic flag is captured only on
        /// the first call, so Release can restore the original value.
        /// </summary>
        internal void Apply(Character wolf, MonsterAI ai)
        {
            if (wolf == null || ai == null) return;
            ai.SetFollowTarget(null);
            ai.StopMoving();
            ai.enabled = false;
            wolf.SetMoveDir(Vector3.zero);
            wolf.SetRun(false);
            if (body == null) body = wolf.GetComponent<Rigidbody>();
            if (body == null || frozen) return;
            oldKinematic = body.isKinematic;
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            frozen = true;
        }

        internal void Release()
        {
            // After restoring the saved flag, any velocity on a body that is dynamic again is
            // zeroed, so it does not resume stale motion.
            if (!frozen) return;
            if (body != null)
            {
                body.isKinematic = oldKinematic;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            frozen = false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class HatiShelterAIPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        internal static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            // Unlike the downed prefix, this one leaves the AI component enabled. Each tick it
            // clears combat, follow and movement, then skips UpdateAI and reports false.
            if (!HatiDungeonShelter.IsProtected(dog)) return true;
            dog.ClearNativeCombatTarget();
            __instance.SetFollowTarget(null);
            __instance.StopMoving();
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class HatiShelterMovementPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance) =>
            !HatiDungeonShelter.Protected(__instance);
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
    internal static class HatiShelterEnemyPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(Character __0, Character __1, ref bool __result)
        {
            if (HatiDungeonShelter.Protected(__0) || HatiDungeonShelter.Protected(__1))
                __result = false;
        }
    }
}
