/*
 * Harmony postfix on Sadle.RPC_ReleaseControl. When the saddle belongs to a CompanionDog, this
 * client owns its ZNetView and the ZDO user is 0, it clears m_haveValidUser and calls
 * ResumeAfterRide.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(Sadle), "RPC_ReleaseControl")]
    internal static class HatiDismountPatch
    {
        private static void Postfix(Sadle __instance, ref bool ___m_haveValidUser)
        {
            var dog = __instance.GetComponentInParent<CompanionDog>();
            var view = __instance.GetComponentInParent<ZNetView>();
            if (dog == null || view == null || !view.IsValid() || !view.IsOwner() ||
                view.GetZDO().GetLong(ZDOVars.s_user, 0L) != 0) return;

            ___m_haveValidUser = false;
            dog.ResumeAfterRide();
        }
    }
}
