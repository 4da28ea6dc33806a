/*
 * Keeps Hati still whenever it is not alive. Prefixes on MonsterAI.UpdateAI and
 * Character.UpdateMotion skip the game's logic for such a dog and call its HoldDowned.
 * HatiDownedMotion.Apply works only on the ZDO owner: it stops and disables the AI and marks it
 * sleeping. On land it also pins a kinematic rigidbody to the saved down point. Once the dog is
 * alive again, Apply undoes the sleep lock and the rigidbody change it made.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal sealed class HatiDownedMotion
    {
        private Rigidbody body;
        /// <summary>
        /// frozen marks that the body is held kinematic, oldKinematic keeps its prior flag, and
        /// active marks that Apply put the AI to sleep.
        /// </summary>
        private bool frozen, oldKinematic, active;

        internal void Apply(CompanionDog dog, Character wolf, MonsterAI ai)
        {
            ZDO zdo = dog.GetZdo();
            // A client that does not own the ZDO only drops any local freeze.
            if (zdo == null || !zdo.IsOwner()) { Release(); return; }
            if (dog.LifeState == DogLifeState.Alive)
            {
                Release();
                if (active)
                {
                    active = false;
                    // Only a previous downed hold may remove this sleep lock.
                    ai.m_sleeping = false;
                    zdo.Set(ZDOVars.s_sleeping, false);
                    // The AI stays disabled while the dog is aboard.
                    ai.enabled = !dog.IsAboard;
                }
                return;
            }

            active = true;
            dog.ClearNativeCombatTarget();
            ai.SetFollowTarget(null);
            ai.ResetPatrolPoint();
            ai.StopMoving();
            ai.enabled = false;
            ai.m_sleeping = true;
            wolf.SetMoveDir(Vector3.zero);
            wolf.SetRun(false);
            zdo.Set(ZDOVars.s_sleeping, true);
            if (dog.IsAboard)
            {
                // Aboard, keep the AI disabled without writing a position over the boat's
                // transform; release restores only the kinematic state changed here.
                Release();
                return;
            }
            if (body == null) body = wolf.GetComponent<Rigidbody>();
            if (body == null) return;

            // Without a stored down point, the body's current position is the anchor, so the dog
            // stays where it is.
            Vector3 anchor = zdo.GetVec3("aifriend.dog.downPoint", body.position);
            // The original kinematic flag is captured only on the first frozen call. Later calls
            // would record true, and Release could then never restore a dynamic body.
            if (!frozen)
            {
                oldKinematic = body.isKinematic;
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.isKinematic = true;
                frozen = true;
            }
            // Both the rigidbody and the transform are set on every call, so the dog cannot drift
            // from the anchor.
            body.position = anchor;
            wolf.transform.position = anchor;
        }

        internal void Release()
        {
            if (!frozen) return;
            if (body != null)
            {
                body.isKinematic = oldKinematic;
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
            frozen = false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class HatiDownedAIPatch
    {
        /// <summary>
        /// Returning false skips the original UpdateAI for a non-alive dog and reports false to its
        /// caller.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var dog = __instance.GetComponent<CompanionDog>();
            if (dog == null || dog.LifeState == DogLifeState.Alive) return true;
            dog.HoldDowned();
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class HatiDownedMovementPatch
    {
        private static bool Prefix(Character __instance)
        {
            var dog = __instance.GetComponent<CompanionDog>();
            if (dog == null || dog.LifeState == DogLifeState.Alive) return true;
            dog.HoldDowned();
            return false;
        }
    }
}
