/*
 * Decides on each call whether the wolf should swim after its owner and, if so, points MonsterAI's
 * follow target at the owner or at a marker behind the owner's ship. UpdateTravel returns true
 * only when it sets a follow target. Before those checks, it releases any ship seat and clears
 * pending boarding flags.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Keeps the wolf following by swimming: in the wake behind the owner's ship,
    /// or directly after an owner who is swimming.
    /// </summary>
    public sealed class CompanionDogTravel : MonoBehaviour
    {
        private CompanionDog dog;
        private Humanoid wolf;
        private MonsterAI ai;
        private ZNetView view;
        private GameObject swimMarker;
        private void Awake()
        {
            dog = GetComponent<CompanionDog>(); wolf = GetComponent<Humanoid>();
            ai = GetComponent<MonsterAI>(); view = GetComponent<ZNetView>();
        }
        private void OnDestroy() { if (swimMarker != null) Destroy(swimMarker); }
        internal bool UpdateTravel(Player owner, CompanionShipPassenger passenger)
        {
            if (owner == null || owner.IsDead() || dog == null || wolf == null
                || ai == null || view == null || !view.IsValid() || !view.IsOwner()
                || passenger == null) return false;
            if (passenger.IsAboard) passenger.Release(null, false);
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool("aifriend.dog.resumeBoard", false))
                zdo.Set("aifriend.dog.resumeBoard", false);
            if (zdo.GetBool("aifriend.dog.boardRequested", false))
                zdo.Set("aifriend.dog.boardRequested", false);
            // ZNet time in milliseconds, compared with the stored hunt deadline; while now is
            // before that deadline, travel is skipped.
            long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            if (!dog.IsFollowing || dog.LifeState != DogLifeState.Alive
                || now < zdo.GetLong("aifriend.dog.huntUntil", 0L)) return false;
            Ship ship = CompanionShipPassenger.GetOwnerShip(owner);
            if (ship == null)
            {
                // Fishing keeps control while health is at least 20%.
                if (dog.Mode == DogMode.Fish && wolf.GetHealthPercentage() >= .2f) return false;
                if (!owner.IsSwimming()) return false;
                dog.ClearNativeCombatTarget();
                ai.SetFollowTarget(owner.gameObject); return true;
            }
            dog.ClearNativeCombatTarget();
            if (swimMarker == null)
            {
                swimMarker = new GameObject("Hati ship wake target");
                swimMarker.AddComponent<HatiNavigationGoal>();
            }
            // The hull half-length is half the float collider's world z size, or 3 without a
            // collider; with size 10 at scale 1, the wake point lies 5 + 6 = 11 m behind the hull
            // centre.
            float hull = ship.m_floatCollider == null ? 3f
                : Mathf.Abs(ship.m_floatCollider.size.z * ship.m_floatCollider.transform.lossyScale.z) * .5f;
            Vector3 hullCenter = ship.m_floatCollider == null
                ? ship.transform.position : ship.m_floatCollider.transform.TransformPoint(ship.m_floatCollider.center);
            Vector3 wake = hullCenter - ship.transform.forward * (hull + 6f);
            // A swimming wolf keeps its own height; otherwise, the ship's height is used.
            wake.y = wolf.IsSwimming() ? transform.position.y : ship.transform.position.y;
            swimMarker.transform.position = wake;
            // The follow target is reassigned only when it changes, while the marker itself is
            // moved on every call.
            if (ai.GetFollowTarget() != swimMarker) ai.SetFollowTarget(swimMarker);
            return true;
        }
    }
}
