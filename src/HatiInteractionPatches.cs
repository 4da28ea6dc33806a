/*
 * Harmony patches send vanilla interactions to the companion dog. Using meat or fish on your own
 * hovered dog within 4 units feeds it, or revives it if downed. A creature's death goes either to
 * the attacker's prey-loot tracker or to the local player's owned dog. Interacting with the dog
 * opens its backpack, mounts it or revives it, and its hover text and name are replaced.
 * CompanionDogJump runs on the dog's network owner and probes toward the follow target every 0.4
 * seconds, opening closed unlocked doors or hopping low obstacles.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAICompanion
{
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class HatiFeedFromHotbarPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            Player player = __instance as Player;
            // Any other user, item or player falls through with true, so the original UseItem
            // runs.
            if (player == null || player != Player.m_localPlayer || item == null || !CompanionDog.IsMeatOrFish(item)) return true;
            Character hover = player.GetHoverCreature();
            // The hovered creature is tried first. If it has no CompanionDog, the hovered object's
            // parents are searched, which catches colliders on child objects.
            CompanionDog dog = hover == null ? null : hover.GetComponent<CompanionDog>();
            if (dog == null)
            {
                GameObject go = player.GetHoverObject();
                dog = go == null ? null : go.GetComponentInParent<CompanionDog>();
            }
            // Ownership is matched by player ID, and the dog must be within 4 units, or vanilla
            // use proceeds.
            if (dog == null || dog.OwnerId != player.GetPlayerID() || Vector3.Distance(player.transform.position, dog.transform.position) > 4f) return true;
            string message; if (dog.IsDowned) HatiCareActions.Revive(dog, player, item, out message); else HatiCareActions.Feed(dog, player, item, out message);
            HatiFeedback.Show(player, message);
            // Returning false skips the original UseItem, so vanilla handling doesn't also act on
            // the item.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class HatiHuntDeathPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            // The triple-underscore parameter is Harmony's injection of the private m_lastHit
            // field.
            Character attacker = ___m_lastHit == null ? null : ___m_lastHit.GetAttacker();
            HatiPreyLoot tracker = attacker == null ? null : attacker.GetComponent<HatiPreyLoot>();
            // A prey death needs a tracker on the attacker and a victim that is not a player, not
            // tamed, and counts as small prey.
            bool preyDeath = tracker != null && __instance != null && !(__instance is Player) && !__instance.IsTamed() && CompanionDog.IsSmallPrey(__instance);
            if (preyDeath) tracker.Notify(__instance);
            // Prey deaths stop here, so the dog's hunt logic is not also told about them. Other
            // deaths still need the plugin and a local player.
            if (preyDeath || Plugin.Instance == null || Player.m_localPlayer == null) return;
            // Only the local player's own dog is informed.
            CompanionDog dog = Plugin.Instance.FindOwnedDog(Player.m_localPlayer);
            if (dog != null) dog.OnHuntTargetDied(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class HatiInteractPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            // Tameables without a CompanionDog keep vanilla behaviour.
            if (dog == null) return true;
            // Holding the key does nothing, and only the local player's taps act.
            if (!hold && user == Player.m_localPlayer && Plugin.Instance != null)
            {
                string message;
                // Alt on a living dog tries to ride it. Without a HatiMount nothing happens.
                if (alt && dog.LifeState == DogLifeState.Alive)
                {
                    HatiMount mount = dog.GetComponent<HatiMount>();
                    if (mount != null) { mount.Ride((Player)user, out message); HatiFeedback.Show(user as Player, message); }
                }
                else if (dog.IsDowned) { HatiCareActions.Revive(dog, (Player)user, out message); HatiFeedback.Show(user as Player, message); }
                else if (dog.LifeState == DogLifeState.Alive) Plugin.Instance.OpenDogBackpack(dog);
            }
            // For every dog, even on hold or from another user, the interaction reports success
            // and the vanilla Tameable code is skipped.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class HatiHoverPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            // Non-dog Tameables keep their vanilla hover text.
            if (__instance.GetComponent<CompanionDog>() == null) return true;
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            string text;
            // Cases are checked in order: downed, then indoors (riding unavailable), then the
            // default with both actions. Localize at the end expands the $KEY_Use tokens.
            if (dog.IsDowned) text = "Хати — при смерти!\n[$KEY_Use] Поднять (1 обычная еда)\nКость/трофей — используй предмет\nМожно спасти до рассвета";
            else if (Character.InInterior(dog.transform.position)) text = "Хати [$KEY_Use] Карман\nВ подземелье — только пешком; седло сохранено";
            else text = "Хати [$KEY_Use] Карман\n[Shift + $KEY_Use] Сесть верхом (нужно седло)";
            __result = Localization.instance.Localize(text); return false;
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class HatiLifeNamePatch
    {
        /// <summary>
        /// Harmony treats a method named Postfix as a postfix, so the vanilla name is computed
        /// first and then replaced by the dog's activity label.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            if (dog == null) return;
            __result = HatiActivityLabel.Get(__instance, dog);
        }
    }
    /// <summary>
    /// Lets a following dog get past closed doors and low obstacles on its way to the follow
    /// target.
    /// </summary>
    public sealed class CompanionDogJump : MonoBehaviour
    {
        /// <summary>
        /// _nextProbe throttles checks, and _nextJump is a cooldown after a jump or door opening.
        /// _probeOverflow is rewritten by every Probe call and must be read right after one.
        /// </summary>
        private CompanionDog _dog; private Humanoid _wolf; private MonsterAI _ai; private ZNetView _view; private float _nextProbe, _nextJump; private bool _probeOverflow;
        // Reusable buffers for the non-allocating physics queries.
        private readonly RaycastHit[] _hits = new RaycastHit[24];
        private readonly Collider[] _overlaps = new Collider[24];
        private void Awake() { _dog = GetComponent<CompanionDog>(); _wolf = GetComponent<Humanoid>(); _ai = GetComponent<MonsterAI>(); _view = GetComponent<ZNetView>(); }
        private void Update()
        {
            if (Time.time < _nextProbe) return;
            _nextProbe = Time.time + 0.4f;
            // Only the network owner drives the jump, and only for a living dog standing on the
            // ground and not swimming, attacking or aboard.
            if (Time.time < _nextJump || _view == null || !_view.IsValid() || !_view.IsOwner() || _dog == null || _wolf == null || _ai == null ||
                _dog.LifeState != DogLifeState.Alive || _dog.IsAboard || !_wolf.IsOnGround() || _wolf.IsSwimming() || _wolf.InAttack()) return;
            HatiMount mount = GetComponent<HatiMount>();
            if (mount != null && (mount.IsRidden || mount.WaitingOutside)) return;
            if (_wolf.InInterior()) return;
            Player owner = Player.GetPlayer(_dog.OwnerId);
            // The check is skipped while the owner is on a ship.
            if (owner == null || owner.IsDead() || owner.GetPlayerID() != _dog.OwnerId || CompanionShipPassenger.GetOwnerShip(owner) != null) return;
            GameObject follow = _ai.GetFollowTarget();
            if (follow == null) return;
            Vector3 toward = follow.transform.position - transform.position; toward.y = 0f;
            // 1.44 is 1.2 squared, so the check stops when the horizontal distance is under 1.2
            // units.
            if (toward.sqrMagnitude < 1.44f) return;     // already close to the follow target
            toward.Normalize();
            Vector3 feet = transform.position;
            // Try progressively higher probes toward the follow target.
            RaycastHit blocked;
            // Rays at 0.3, 0.7 and 1.05 above the feet each reach 1.8 units ahead. The first that
            // hits supplies the blocker.
            bool blockedNow = Probe(feet + Vector3.up * 0.3f, toward, 1.8f, out blocked);
            // An overflowing probe aborts the whole check.
            if (!blockedNow && !_probeOverflow) blockedNow = Probe(feet + Vector3.up * 0.7f, toward, 1.8f, out blocked);
            if (!blockedNow && !_probeOverflow) blockedNow = Probe(feet + Vector3.up * 1.05f, toward, 1.8f, out blocked);
            if (!blockedNow || _probeOverflow) return;

            Door door = blocked.collider.GetComponentInParent<Door>();
            if (door != null)
            {
                ZNetView doorView = door.GetComponent<ZNetView>();
                // Unlocked man-made door that is still closed: open it.
                if (door.m_keyItem == null && door.GetComponentInParent<Piece>() != null && doorView != null && doorView.IsValid() && doorView.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                { _nextJump = Time.time + 2f;
                    // The dog opens the door itself, and the 2-second cooldown blocks both repeat
                    // toggles and jumps meanwhile.
                    door.Interact(_wolf, false, false);
                }
                // Any door ends the check, so the dog never tries to jump over one.
                return;
            }
            // A normal with y above 0.6 (under about 53 degrees) is walkable ground, not a step.
            // Creatures and ships are never jumped.
            if (blocked.normal.y > 0.6f || blocked.collider.GetComponentInParent<Character>() != null || blocked.collider.GetComponentInParent<Ship>() != null) return;
            // Low obstacle: blocked below, free at head height, solid landing ahead.
            RaycastHit head;
            // If a ray at 1.65 units is blocked within 3 units, the obstacle is too tall.
            if (Probe(feet + Vector3.up * 1.65f, toward, 3f, out head)) return;
            if (_probeOverflow) return;
            RaycastHit landing;
            // The landing ray starts 2.8 ahead and 2 up and reaches 1.2 below the feet. With feet
            // at y=10, landing at 10.8 is accepted and 10.9 rejected. Landing at 9 is accepted and
            // 8.9 rejected. Ground steeper than normal y 0.7, creatures, ships and points below
            // water level are also rejected.
            if (!Probe(feet + toward * 2.8f + Vector3.up * 2f, Vector3.down, 3.2f, out landing) || landing.normal.y < 0.7f ||
                landing.point.y - feet.y > 0.8f || feet.y - landing.point.y > 1f ||
                landing.collider.GetComponentInParent<Character>() != null || landing.collider.GetComponentInParent<Ship>() != null ||
                (ZoneSystem.instance != null && landing.point.y < ZoneSystem.instance.m_waterLevel)) return;
            // Clearance at the takeoff spot and at the landing point.
            if (!ClearCapsule(feet + Vector3.up * 1.1f) || !ClearCapsule(landing.point + Vector3.up * 0.15f)) return;
            // A 1.5-second cooldown keeps the dog from jumping again mid-arc.
            _nextJump = Time.time + 1.5f;
            // The jump uses 4.5 forward plus the dog's jump force, capped at 7, upward.
            _wolf.SetMoveDir(toward); _wolf.ForceJump(toward * 4.5f + Vector3.up * Mathf.Min(_wolf.m_jumpForce, 7f), false);
        }
        // Nearest non-self hit; false when nothing was hit or the hit buffer overflowed.
        private bool Probe(Vector3 origin, Vector3 direction, float length, out RaycastHit nearest)
        {
            // Trigger colliders are ignored, and only layers in LandingMask are hit.
            int count = Physics.RaycastNonAlloc(origin, direction, _hits, length, CompanionDogLifecycle.LandingMask, QueryTriggerInteraction.Ignore);
            // A full buffer counts as overflow, since RaycastNonAlloc returns unsorted, truncated
            // hits and a closer one may be missing.
            nearest = default(RaycastHit); _probeOverflow = count == _hits.Length;
            if (_probeOverflow) return false;
            float best = float.MaxValue;
            // The dog's own colliders are skipped, and the smallest distance is kept.
            for (int i = 0; i < count; i++) { RaycastHit hit = _hits[i]; if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue; best = hit.distance; nearest = hit; }
            return best < float.MaxValue;
        }
        // Character-sized clearance capsule standing on `bottom`.
        private bool ClearCapsule(Vector3 bottom)
        {
            Vector3 p0, p1; float radius;
            // HatiBody supplies the capsule's end points and radius for this base and rotation.
            HatiBody.CapsuleAt(bottom, transform.rotation, out p0, out p1, out radius);
            int count = Physics.OverlapCapsuleNonAlloc(p0, p1, radius, _overlaps, CompanionDogLifecycle.LandingMask, QueryTriggerInteraction.Ignore);
            // A full buffer is treated as blocked.
            if (count == _overlaps.Length) return false;
            // Any collider not belonging to the dog blocks the space.
            for (int i = 0; i < count; i++) if (_overlaps[i] != null && !_overlaps[i].transform.IsChildOf(transform)) return false;
            return true;
        }
    }
}
