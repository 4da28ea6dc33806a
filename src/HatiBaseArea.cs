/*
 * Copies the owner's custom spawn point into the dog's network object, so code reading that ZDO
 * can tell whether a position lies within 20 of it. Observe writes only from the owner's own
 * client, and only while that client owns the ZDO. Contains only reads.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiBaseArea
    {
        internal const float Radius = 20f;
        internal const string ActiveKey = "aifriend.dog.ownerBedActive";
        internal const string PointKey = "aifriend.dog.ownerBedPoint";

        internal static void Observe(ZDO zdo, Player owner)
        {
            // Writes happen only when this client owns the ZDO, the local player is the stored
            // owner, and the active profile belongs to that player.
            if (zdo == null || !zdo.IsOwner() || owner == null || owner != Player.m_localPlayer || zdo.GetLong("aifriend.dog.owner", 0L) != owner.GetPlayerID() || Game.instance == null || ZNet.instance == null) return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || profile.GetPlayerID() != owner.GetPlayerID()) return;
            bool custom = profile.HaveCustomSpawnPoint();
            Vector3 point = custom ? profile.GetCustomSpawnPoint() : Vector3.zero;
            custom = custom && Finite(point);
            // Values are written only when they differ from what is stored. When the spawn point
            // is cleared, only the flag is turned off; the old point stays, but Contains ignores
            // it.
            if (zdo.GetBool(ActiveKey, false) != custom) zdo.Set(ActiveKey, custom);
            if (custom && zdo.GetVec3(PointKey, Vector3.zero) != point) zdo.Set(PointKey, point);
        }

        internal static bool Contains(ZDO zdo, Vector3 position)
        {
            if (zdo == null || !zdo.GetBool(ActiveKey, false) || !Finite(position)) return false;
            Vector3 point = zdo.GetVec3(PointKey, Vector3.zero);
            return Finite(point) && Vector3.Distance(position, point) <= Radius;
        }

        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }
    }
}
