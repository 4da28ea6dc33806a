/*
 * Tells whether a position is within 3.5 units of the kennel or home point stored on the object's
 * data; an unset point reads as zero and is ignored.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiRestSite
    {
        internal const float Radius = 3.5f;
        internal static bool AtMarkedSite(ZDO zdo, Vector3 position)
        {
            return zdo != null
                && (Near(position, zdo.GetVec3("aifriend.dog.kennel", Vector3.zero))
                    || Near(position, zdo.GetVec3("aifriend.dog.home", Vector3.zero)));
        }
        private static bool Near(Vector3 position, Vector3 point)
        {
            return point != Vector3.zero && Vector3.Distance(position, point) <= Radius;
        }
    }
}
