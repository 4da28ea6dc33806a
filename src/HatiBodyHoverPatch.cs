/*
 * Lets the local player hover over their own companion by aiming at its body when the game's hover
 * search found nothing usable. The postfix runs after Player.FindHoverObject and keeps any result
 * that is already a companion, an Interactable or a creature. Otherwise it picks the nearest
 * eligible HatiInteractionTarget along the camera ray, and accepts it only if no other collider on
 * the interact mask sits in front.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    internal static class HatiBodyHoverPatch
    {
        [HarmonyPostfix]
        internal static void Postfix(Player __instance, ref GameObject __0, ref Character __1,
            int ___m_interactMask, float ___m_maxInteractDistance)
        {
            if (!__instance || __instance != Player.m_localPlayer || __instance.IsDead() || __instance.IsTeleporting() ||
                __instance.InCutscene() || __instance.IsAttached() || !GameCamera.instance) return;
            // __0 and __1 are the hover object and creature the original produced; writing them
            // below replaces its result.
            if (__0 && (__0.GetComponentInParent<CompanionDog>() || __0.GetComponentInParent<Interactable>() != null)) return;
            if (__1) return;
            Transform camera = GameCamera.instance.transform;
            Ray ray = new Ray(camera.position, camera.forward);
            Vector3 eye = __instance.GetEyePoint();
            HatiInteractionTarget best = null;
            float distance = 50f;
            for (int i = 0; i < HatiInteractionTarget.Loaded.Count; i++)
            {
                HatiInteractionTarget target = HatiInteractionTarget.Loaded[i];
                // Only the player's own living companion that is within 4 m of the player and not
                // waiting for dawn can be picked.
                if (!target || !target.isActiveAndEnabled || !target.Dog || !target.Wolf ||
                    target.Dog.OwnerId != __instance.GetPlayerID() || target.Dog.LifeState == DogLifeState.WaitingDawn ||
                    target.Wolf.IsDead() || Vector3.Distance(__instance.transform.position, target.transform.position) > 4f) continue;
                float candidate;
                if (target.TryHit(ray, eye, ___m_maxInteractDistance, out candidate) && candidate < distance)
                {
                    distance = candidate;
                    best = target;
                }
            }
            if (!best) return;
            int blockers = Physics.RaycastNonAlloc(ray.origin, ray.direction, _hoverBlockers, distance, ___m_interactMask,
                QueryTriggerInteraction.Ignore);
            // A full buffer means some hits may be missing, so the hover is abandoned rather than
            // risk ignoring a nearer blocker.
            if (blockers == _hoverBlockers.Length) return;
            for (int i = 0; i < blockers; i++)
            {
                Collider blocker = _hoverBlockers[i].collider;
                if (!blocker) continue;
                if (blocker.GetComponentInParent<Player>() == __instance || blocker.GetComponentInParent<CompanionDog>() == best.Dog) continue;
                // Hits on the player or on the chosen companion are ignored; anything else more
                // than 0.01 nearer than the body hit blocks the hover.
                if (_hoverBlockers[i].distance < distance - 0.01f) return;
            }
            __0 = best.Dog.gameObject;
            __1 = best.Wolf;
        }

        /// <summary>
        /// Shared scratch buffer for the blocker raycast, used only within a single Postfix call.
        /// </summary>
        private static readonly RaycastHit[] _hoverBlockers = new RaycastHit[64];
    }
}
