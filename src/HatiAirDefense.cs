/*
 * Makes the wolf side-step beneath flying enemies it cannot reach. A Harmony postfix runs after
 * each MonsterAI.UpdateAI and passes the frame to HatiAirDefense on the same object. That
 * component checks that evasion applies, picks a point beside or away from the enemy at most every
 * 0.6 of game time, and drives the AI there through BaseAI's MoveTo, bound by reflection. The
 * chosen side and point persist between frames. They are cleared whenever the checks fail or the
 * target changes.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class HatiAirDefensePatch
    {
        private static void Postfix(MonsterAI __instance, float dt)
        {
            HatiAirDefense defense = __instance.GetComponent<HatiAirDefense>();
            if (defense != null) defense.TryEvade(dt);
        }
    }

    public sealed class HatiAirDefense : MonoBehaviour
    {
        /// <summary>
        /// A delegate over BaseAI.MoveTo, looked up once by name and signature; its first argument
        /// is the AI instance.
        /// </summary>
        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"), null, false, new[] { typeof(BaseAI), typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// The layers a destination may stand on when probing for ground.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        private CompanionDog dog;
        private Humanoid wolf;
        private MonsterAI ai;
        private CompanionDogCombat combat;
        /// <summary>
        /// The side of the enemy to circle toward, 1 or -1. It flips when that side has no usable
        /// point and stays flipped afterwards.
        /// </summary>
        private int turn = 1;
        private Character target;
        private Vector3 point;
        private bool hasPoint;
        private float nextProbe;

        private void Awake()
        {
            dog = GetComponent<CompanionDog>();
            wolf = GetComponent<Humanoid>();
            ai = GetComponent<MonsterAI>();
            combat = GetComponent<CompanionDogCombat>();
        }

        internal bool TryEvade(float dt)
        {
            // Only the wolf's network owner moves it, and only while several things hold. The
            // owner must be present and able, and the wolf alive, grounded, not attacking, not
            // swimming and not ridden. The target must be a flying enemy the dog could otherwise
            // attack.
            ZNetView view = GetComponent<ZNetView>();
            Character enemy = ai == null ? null : ai.GetTargetCreature();
            HatiMount mount = GetComponent<HatiMount>();
            Player owner = dog != null && dog.OwnerId != 0L ? Player.GetPlayer(dog.OwnerId) : null;
            // The last test needs the enemy to be higher above the wolf than both radii plus 1, so
            // enemies near ground level are left to normal combat.
            if (view == null || !view.IsValid() || !view.IsOwner() || owner == null || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() || wolf == null || wolf.IsDead() || dog.LifeState != DogLifeState.Alive || dog.IsAboard || wolf.InAttack() || wolf.IsSwimming() || !wolf.IsOnGround() || (mount != null && (mount.IsRidden || mount.WaitingOutside)) || enemy == null || !enemy.IsFlying() || combat == null || !combat.CanAttack(enemy) || enemy.transform.position.y - transform.position.y <= wolf.GetRadius() + enemy.GetRadius() + 1f)
            {
                target = null;
                hasPoint = false;
                return false;
            }
            if (target != enemy)
            {
                target = enemy;
                nextProbe = 0f;
                hasPoint = false;
            }
            // Probes at most every 0.6 per target, reusing the stored point between probes.
            if (Time.time >= nextProbe)
            {
                nextProbe = Time.time + .6f;
                hasPoint = TryArc(owner, enemy, turn, out point);
                if (!hasPoint)
                {
                    turn = -turn;
                    hasPoint = TryArc(owner, enemy, turn, out point);
                }
            }
            if (!hasPoint) return false;
            // Approaches to within 0.5 of the point; MoveTo's result is not used.
            MoveTo(ai, dt, point, .5f, true);
            return true;
        }

        /// <summary>
        /// Example: the wolf is at the origin and the enemy is 4 ahead along +z, with side 1. Away
        /// is -z and lateral is +x, and because the enemy is closer than 5 the point is (3.5, 0,
        /// -2). From 5 or farther, the step is 1 toward the enemy instead.
        /// </summary>
        private bool TryArc(Player owner, Character enemy, int side, out Vector3 destination)
        {
            Vector3 away = transform.position - enemy.transform.position;
            away.y = 0f;
            float distance = away.magnitude;
            away = distance > .1f ? away.normalized : transform.forward;
            Vector3 lateral = new Vector3(-away.z, 0f, away.x) * side;
            destination = transform.position + lateral * 3.5f + away * (distance < 5f ? 2f : -1f);
            // Keeps the point within 12 of the owner horizontally. A clamped point takes the
            // owner's height until the ground probe below replaces it.
            Vector3 ownerPull = destination - owner.transform.position;
            ownerPull.y = 0f;
            if (ownerPull.sqrMagnitude > 144f) destination = owner.transform.position + ownerPull.normalized * 12f;
            RaycastHit hit;
            // Looks for ground from 2 above the point down to 2 below it.
            if (!Physics.Raycast(destination + Vector3.up * 2f, Vector3.down, out hit, 4f, GroundMask, QueryTriggerInteraction.Ignore)) return false;
            destination.y = hit.point.y;
            // Rejects slopes whose normal points less than 0.65 upward, steps of more than 1 up or
            // down, points at or under the water level, and interior spaces. A path must also
            // exist for the AI's agent type.
            if (hit.normal.y < .65f || Mathf.Abs(destination.y - transform.position.y) > 1f || (ZoneSystem.instance != null && destination.y <= ZoneSystem.instance.m_waterLevel) || Character.InInterior(destination)) return false;
            return Pathfinding.instance != null && Pathfinding.instance.HavePath(transform.position, destination, ai.m_pathAgentType);
        }
    }
}
