/*
 * Picks where the companion should stay: the nearest hit along the owner's aim within the hunt aim
 * distance, looking past the owner and companions.
 */
using System;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiStayPoint
    {
        internal static Vector3? Find(Player owner)
        {
            if (owner == null) return null;
            Vector3 eye = owner.GetEyePoint();
            RaycastHit[] all = Physics.RaycastAll(eye, owner.GetAimDir(eye), CompanionDog.HuntAimDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Array.Sort(all, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in all)
            {
                if (hit.collider == null) continue;
                Character blocking = hit.collider.GetComponentInParent<Character>();
                if (blocking == owner || (blocking != null && blocking.GetComponent<CompanionDog>() != null)) continue;
                // Any other character, a ship, or a surface steeper than normal y 0.6 (about 53
                // degrees) rejects the whole aim rather than looking further; so do an interior
                // mismatch and a point below water level.
                if (blocking != null || hit.collider.GetComponentInParent<Ship>() != null || hit.normal.y < .6f) return null;
                if (Character.InInterior(hit.point) != owner.InInterior()) return null;
                if (ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel) return null;
                return hit.point;
            }
            return null;
        }
    }
}
