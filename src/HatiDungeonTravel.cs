/*
 * Keeps a Hati with its owner across dungeon entrances. Update spots a doorway crossing by
 * comparing the owner's interior state with the interior test at the dog's stored position, then
 * asks TryLanding for a free spot near the owner. The move goes through the live CompanionDog the
 * plugin finds, if there is one; otherwise only the ZDO position is rewritten. The catch-up
 * timestamp is cleared afterwards. Only the client that owns the ZDO acts.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Moves a following Hati through dungeon entrances together with its owner.
    /// </summary>
    internal static class HatiDungeonTravel
    {
        internal const string PreferenceKey = "aifriend.dog.dungeons";
        internal const float InteriorBodyScale = 1f;
        /// <summary>
        /// The stored preference is opt-out. A value of 0, including a missing value, means dungeon
        /// travel is on, and any other number turns it off.
        /// </summary>
        internal static bool Enabled(ZDO zdo) { return zdo != null && zdo.GetInt(PreferenceKey, 0) == 0; }
        internal static bool Follows(DogMode mode) { return mode == DogMode.Follow || mode == DogMode.Hunt || mode == DogMode.Gather || mode == DogMode.Fish; }
        /// <summary>
        /// Sets the capsule scale for the landing check: 1 inside interiors and 2 outdoors.
        /// </summary>
        internal static float BodyScale(bool inside) { return inside ? InteriorBodyScale : 2f; }

        internal static bool Update(ZDO zdo, Player owner)
        {
            if (zdo == null || owner == null || !zdo.IsOwner() || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene()) return false;
            bool inside = owner.InInterior();
            // A doorway is either a mismatch between the owner's and the dog's interior state, or
            // both being inside yet more than 150 m apart.
            bool doorway = inside != Character.InInterior(zdo.GetPosition()) || inside && Vector3.Distance(zdo.GetPosition(), owner.transform.position) > 150f;
            if (!doorway) return false;
            // From here the result is true even when nothing moves. The dog stays put if it is not
            // in a following mode, is not Alive, or entering interiors is switched off.
            if (!Follows((DogMode)zdo.GetInt("aifriend.dog.mode", 0)) || inside && !Enabled(zdo) || zdo.GetInt("aifriend.dog.life", 0) != (int)DogLifeState.Alive) return true;
            if (!TryLanding(owner, out Vector3 point)) return true;
            CompanionDog active = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            if (active != null) active.TeleportDungeon(point); else zdo.SetPosition(point);
            zdo.Set("aifriend.dog.catchupAt", 0L);
            return true;
        }

        internal static bool TryLanding(Player owner, out Vector3 point)
        {
            point = Vector3.zero;
            if (owner == null || !owner.IsOnGround() || owner.IsSwimming() || CompanionShipPassenger.GetOwnerShip(owner) != null) return false;
            float scale = BodyScale(owner.InInterior());
            Vector3 center = owner.transform.position;
            // Candidates lie on three rings of 1.8, 2.6 and 3.4 m, with eight per ring at 45°
            // steps starting straight behind the owner. The first candidate that passes every
            // check wins.
            for (int ring = 0; ring < 3; ring++)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 direction = Quaternion.Euler(0f, i * 45f, 0f) * -owner.transform.forward;
                    Vector3 candidate = center + direction * (1.8f + ring * .8f);
                    // Finds ground from 1.2 m above to 1.3 m below the candidate; CompanionDogLifecycle.LandingMask is every
                    // layer except layer 2.
                    if (!Physics.Raycast(candidate + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 2.5f, CompanionDogLifecycle.LandingMask, QueryTriggerInteraction.Ignore)) continue;
                    // Rejects slopes steeper than about 49° (normal.y below 0.65), creatures,
                    // ships, ground whose interior state differs from the owner's, and points
                    // under the water level.
                    if (hit.normal.y < .65f || hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<Ship>() || Character.InInterior(hit.point) != owner.InInterior() || ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel) continue;
                    Vector3 target = hit.point + Vector3.up * .2f;
                    // The line at 0.6 m height keeps the spot reachable from the owner, so any
                    // collider between them rules it out.
                    if (Physics.Linecast(center + Vector3.up * .6f, target + Vector3.up * .6f, CompanionDogLifecycle.LandingMask, QueryTriggerInteraction.Ignore)) continue;
                    HatiBody.CapsuleAt(target, owner.transform.rotation, scale, out Vector3 bottom, out Vector3 top, out float radius);
                    // Any collider overlapping the dog's capsule at the target rules the spot out.
                    if (Physics.CheckCapsule(bottom, top, radius, CompanionDogLifecycle.LandingMask, QueryTriggerInteraction.Ignore)) continue;
                    point = target;
                    return true;
                }
            }
            return false;
        }
    }
}
