/*
 * Picks a clear spot on open ground behind the owner for the dog to appear at. It returns null
 * when the owner is dead, indoors, teleporting, off the ground, swimming or on a ship. Nine
 * candidates are tried in order: three rings behind the owner, each at the centre, then 2 m to
 * each side.
 */
using System;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiQuickRecall
    {
        internal static Vector3? Find(Player owner, bool away)
        {
            if (owner == null || owner.IsDead() || owner.InInterior() || owner.IsTeleporting() ||
                owner.InCutscene() || !owner.IsOnGround() || owner.IsSwimming() ||
                CompanionShipPassenger.GetOwnerShip(owner) != null)
                return null;
            Vector3 back = -Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            // If the owner faces straight up or down, the flattened vector is near zero, so plain
            // world back is used instead.
            if (back.sqrMagnitude < .5f) back = Vector3.back;
            Vector3 side = Vector3.Cross(Vector3.up, back);
            for (int ring = 0; ring < 3; ring++)
            {
                // Near rings sit 2.5, 4 and 5.5 m back; away rings sit 10, 14 and 18 m back.
                float distance = away ? 10f + ring * 4f : 2.5f + ring * 1.5f;
                for (int lateral = 0; lateral < 3; lateral++)
                {
                    Vector3 candidate = owner.transform.position + back * distance +
                        side * (lateral == 0 ? 0f : lateral == 1 ? -2f : 2f);
                    // Casting 6 m down from 3 m above covers ground within 3 m of the candidate's
                    // height; sorting tries the highest surface first.
                    var hits = Physics.RaycastAll(candidate + Vector3.up * 3f, Vector3.down,
                        6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (var hit in hits)
                    {
                        // Skips characters, ships, slopes with normal.y under 0.7, ground more
                        // than 2 m from the owner's height, and points below water level.
                        if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null ||
                            hit.collider.GetComponentInParent<Ship>() != null || hit.normal.y < .7f ||
                            Mathf.Abs(hit.point.y - owner.transform.position.y) > 2f ||
                            ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel)
                            continue;
                        Vector3 point = hit.point + Vector3.up * .15f;
                        HatiBody.CapsuleAt(point, owner.transform.rotation,
                            out Vector3 bottom, out Vector3 top, out float width);
                        // The dog's capsule, raised 0.15 m, must overlap nothing for the point to
                        // be used.
                        if (!Physics.CheckCapsule(bottom, top, width, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                            return point;
                    }
                }
            }
            return null;
        }
    }
}
