using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>Shared tests for wildlife standing off a companion.</summary>
    internal static class HatiEnemyRelation
    {
        /// <summary>A fresh target or an active passive enemy both make a dangerous animal worth scolding.</summary>
        internal static bool Threatens(Character creature, Player owner)
        {
            // Only living, untamed, non-player creatures with MonsterAI qualify, either as native
            // enemies or by currently targeting the owner.
            return owner != null && !owner.IsDead() && creature != null &&
                !(creature is Player) && !creature.IsTamed() && !creature.IsDead() &&
                creature.GetComponent<MonsterAI>() != null &&
                (BaseAI.IsEnemy(creature, owner) || TargetsOwner(creature, owner));
        }

        /// <summary>A creature that targets the owner is a threat even when Valheim's faction table does not make them enemies.</summary>
        internal static bool TargetsOwner(Character creature, Player owner)
        {
            MonsterAI ai = creature == null ? null : creature.GetComponent<MonsterAI>();
            return owner != null && ai != null && ai.GetTargetCreature() == owner;
        }

        internal static bool TargetsProtected(Character creature, Player owner, Character wolf)
        {
            MonsterAI ai = creature == null ? null : creature.GetComponent<MonsterAI>();
            Character target = ai == null ? null : ai.GetTargetCreature();
            // True when the creature targets either the owner or the companion itself.
            return target != null && (target == owner || target == wolf);
        }

        /// <summary>Target-forcing dungeon monsters ignore Valheim's enemy table, so treat the
        /// companion's sworn enemies as native enemies for both target search and aggro reactions.</summary>
        internal static bool IncludeOwnerEnemy(Character a, Character b, bool nativeEnemy)
        {
            // Only ever adds enemies: a native enemy is never turned into a non-enemy.
            if (nativeEnemy || a == null || b == null) return nativeEnemy;
            CompanionDog dog = a.GetComponent<CompanionDog>(); Character other = b;
            // Argument order does not matter; the companion may be either side.
            if (dog == null) { dog = b.GetComponent<CompanionDog>(); other = a; }
            // A companion with no owner gains no extra enemies.
            if (dog == null || dog.OwnerId == 0L) return false;
            return Threatens(other, Player.GetPlayer(dog.OwnerId));
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class HatiEnemyRelationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __0, Character __1, ref bool __result)
        {
            // Runs on every IsEnemy call, so target search and aggro reactions see the same
            // answer.
            __result = HatiEnemyRelation.IncludeOwnerEnemy(__0, __1, __result);
        }
    }
}
