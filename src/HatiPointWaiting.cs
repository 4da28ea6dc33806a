/*
 * Keeps a companion dog standing still once it has reached the point tied to its stay, kennel,
 * home or away mode, instead of letting the game's idle wandering move it. TryHold runs ahead of
 * BaseAI.IdleMovement through the Harmony prefix. It acts only on the ZDO owner, and only when the
 * dog is alive, not aboard, not ridden or waiting outside, and has no follow or attack target.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiPointWaiting
    {
        internal const float ArrivalDistance = 2f;

        internal static bool IsPointMode(DogMode mode)
        {
            return mode == DogMode.Stay || mode == DogMode.Kennel || mode == DogMode.Home || mode == DogMode.Away;
        }

        internal static bool TryHold(BaseAI ai)
        {
            MonsterAI monster = ai as MonsterAI;
            CompanionDog dog = ai == null ? null : ai.GetComponent<CompanionDog>();
            if (monster == null || dog == null || dog.LifeState != DogLifeState.Alive || dog.IsAboard || !IsPointMode(dog.Mode))
                return false;

            ZDO zdo = dog.GetZdo();
            Character character = ai.GetComponent<Character>();
            HatiMount mount = ai.GetComponent<HatiMount>();
            if (zdo == null || !zdo.IsOwner() || character == null || character.IsDead() ||
                mount != null && (mount.IsRidden || mount.WaitingOutside) ||
                monster.GetFollowTarget() != null || monster.GetTargetCreature() != null)
                return false;

            string key = dog.Mode == DogMode.Stay ? "aifriend.dog.stayPoint" :
                dog.Mode == DogMode.Kennel ? "aifriend.dog.kennel" :
                dog.Mode == DogMode.Home ? "aifriend.dog.home" : "aifriend.dog.awayPoint";
            // With no stored point the fallback is the dog's own position, so the distance is zero
            // and the dog holds where it stands.
            Vector3 target = zdo.GetVec3(key, dog.transform.position);
            if (Vector3.Distance(dog.transform.position, target) > ArrivalDistance)
                return false;

            ai.ResetPatrolPoint();
            ai.StopMoving();
            character.SetMoveDir(Vector3.zero);
            character.SetRun(false);
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class HatiPointIdlePatch
    {
        /// <summary>
        /// Returning false skips the original IdleMovement, so a held dog neither patrols nor
        /// wanders.
        /// </summary>
        private static bool Prefix(BaseAI __instance) => !HatiPointWaiting.TryHold(__instance);
    }
}
