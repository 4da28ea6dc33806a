/*
 * Filters damage aimed at companions and turns a companion's death into a downed state. Prefixes
 * on Character's Damage, RPC_Damage and ApplyDamage all run HatiIncomingDamage.Allow and skip the
 * original when it refuses. Non-companions pass untouched, and a companion only takes hostile
 * hits. HatiHerdProtection finds the tamed creature an enemy is targeting, if that creature is
 * near the owner, the base or a rest site.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiHerdProtection
    {
        internal const float OwnerRadius = 20f;
        internal const float ChaseRadius = 40f;

        internal static Character VictimOf(Character attacker, CompanionDog dog, Player owner, Character wolf)
        {
            if (!attacker || attacker is Player || attacker.IsTamed() || attacker.IsDead() ||
                !dog || !wolf || !owner || owner.IsDead() || owner.GetPlayerID() != dog.OwnerId) return null;
            MonsterAI monster = attacker.GetComponent<MonsterAI>();
            Character victim = monster ? monster.GetTargetCreature() : null;
            // The victim comes from the attacker's MonsterAI target and must be a living tamed
            // creature other than the companion itself.
            if (!victim || victim == wolf || victim is Player || victim.IsDead() || !victim.IsTamed()) return null;
            // Example: a victim 25 m from the owner passes only inside the base area or at a
            // marked rest site, and then the attacker must also be within 40 m of the dog.
            bool atOwner = Vector3.Distance(victim.transform.position, owner.transform.position) <= OwnerRadius;
            if (!atOwner && !HatiBaseArea.Contains(dog.GetZdo(), victim.transform.position) &&
                !HatiRestSite.AtMarkedSite(dog.GetZdo(), victim.transform.position)) return null;
            return Vector3.Distance(attacker.transform.position, dog.transform.position) <= ChaseRadius ? victim : null;
        }
    }

    internal static class HatiIncomingDamage
    {
        internal static bool Allow(Character target, HitData hit)
        {
            CompanionDog dog = target ? target.GetComponent<CompanionDog>() : null;
            if (!dog) return true;
            // A downed companion, or a hit without data, takes no damage at all.
            if (dog.IsDowned || hit == null) return false;
            // Only enemy, player and undefined hit types get through; any other type is dropped.
            if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit &&
                hit.m_hitType != HitData.HitType.Undefined) return false;
            Character attacker = hit.GetAttacker();
            if (!attacker || attacker == target || attacker.IsTamed() || attacker.GetComponent<CompanionDog>()) return false;
            Player owner = Player.GetPlayer(dog.OwnerId);
            // The owner never hurts the companion; any other attacker must be hostile to the
            // companion or, if the owner is found, to the owner.
            return attacker != owner && (BaseAI.IsEnemy(target, attacker) || owner && BaseAI.IsEnemy(owner, attacker));
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class HatiIncomingDamagePatch
    {
        /// <summary>
        /// Priority.First places this ahead of lower-priority prefixes, and returning false skips
        /// Character.Damage.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            return HatiIncomingDamage.Allow(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class HatiIncomingRpcPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            return HatiIncomingDamage.Allow(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class HatiIncomingApplyPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            return HatiIncomingDamage.Allow(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    internal static class HatiDeathSafetyPatch
    {
        private static bool Prefix(Character __instance)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            // Only a companion at zero health or below is handled here; everything else runs the
            // normal check.
            if (!dog || __instance.GetHealth() > 0f) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the ZNetView owner switches the companion to downed; other peers fall through
            // to the original.
            if (!view || !view.IsValid() || !view.IsOwner()) return true;
            dog.EnterDowned();
            return false;
        }
    }
}
