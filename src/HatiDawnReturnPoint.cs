/*
 * Resolves where Hati returns at dawn: the saved home from the ZDO, or else the owner's current
 * position.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>Prefers the saved home; otherwise the owner's position while standing on open ground.</summary>
    internal static class HatiDawnReturnPoint
    {
        internal static bool TryResolve(ZDO zdo, Player owner, out Vector3 point)
        {
            point = zdo == null ? Vector3.zero : zdo.GetVec3("aifriend.dog.home", Vector3.zero);
            if (zdo == null) return false;
            // A home stored exactly at the origin counts as unset.
            if (point != Vector3.zero) return true;
            // The owner's position is used only while they stand on open ground, not swimming,
            // indoors, teleporting, in a cutscene or aboard a ship.
            if (owner == null || owner.IsDead() || owner.IsTeleporting() ||
                owner.InCutscene() || owner.InInterior() || owner.IsSwimming() ||
                !owner.IsOnGround() || CompanionShipPassenger.GetOwnerShip(owner) != null) return false;
            point = owner.transform.position;
            return true;
        }
    }
}
