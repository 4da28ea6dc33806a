/*
 * Component that runs once on Start, and only on objects that also carry CompanionDog, Humanoid
 * and MonsterAI. It sets the AI attack interval to 1.2 and raises turn and run-turn speeds to at
 * least 180 and 300. It then retunes each Wolf_Attack1–3 item in the inventory to a 1.5 interval
 * and a 35 maximum angle.
 */
using System.Reflection;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiCombatTuning : MonoBehaviour
    {
        internal const float BiteInterval = 1.5f;
        internal const float AttackInterval = 1.2f;
        internal const float BiteAngle = 35f;
        /// <summary>
        /// Reflection handle to object.MemberwiseClone, used to make a shallow copy of an item's
        /// SharedData.
        /// </summary>
        private static readonly MethodInfo CloneShared =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

        private void Start()
        {
            if (GetComponent<CompanionDog>() == null) return;
            var humanoid = GetComponent<Humanoid>();
            var ai = GetComponent<MonsterAI>();
            if (humanoid == null || ai == null) return;

            ai.m_minAttackInterval = AttackInterval;
            humanoid.m_turnSpeed = Mathf.Max(humanoid.m_turnSpeed, 180f);
            humanoid.m_runTurnSpeed = Mathf.Max(humanoid.m_runTurnSpeed, 300f);

            foreach (var item in humanoid.GetInventory().GetAllItems()) Tune(item);
        }

        internal static bool Tune(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_dropPrefab == null) return false;
            string prefab = item.m_dropPrefab.name;
            if (prefab != "Wolf_Attack1" && prefab != "Wolf_Attack2" &&
                prefab != "Wolf_Attack3") return false;

            // The edits go to a fresh copy, so other items still pointing at the original
            // SharedData keep their values.
            item.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(
                item.m_shared, null);
            item.m_shared.m_aiAttackInterval = BiteInterval;
            item.m_shared.m_aiAttackMaxAngle = BiteAngle;
            return true;
        }
    }
}
