/*
 * Mirrors an owner's gear onto a companion, guards companions and their dogs against damage from
 * their own player, and carries a companion aboard the owner's ship. It also holds the numeric
 * rules for dog bites, bleeding, food healing, combat stance and carrying capacity.
 * CompanionEquipment is driven by repeated Synchronize calls, and CompanionShipPassenger by paired
 * Update and FixedUpdate calls. The Harmony patches send every Character damage, death and health
 * change through CompanionFriendlyFire and CompanionDog. The dog helpers are pure functions or
 * small timers that take the current time as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace ValheimAICompanion {
/// <summary>
/// Applies one owner's current weapon, armor, shield, and ammunition to Bjorn.
/// </summary>
public sealed class CompanionEquipment {
    private readonly Humanoid _humanoid;
    private readonly Inventory _inventory;
    /// <summary>
    /// Time.time after which an unforced Synchronize may run again; it is set five seconds ahead on
    /// each pass.
    /// </summary>
    private float _nextCheck;
    /// <summary>
    /// Key of the last gear set that was applied; when it matches, the companion's inventory is
    /// left alone and the full rebuild is skipped.
    /// </summary>
    private string _signature;
    /// <summary>
    /// Ensures the missing-club warning is written at most once per instance.
    /// </summary>
    private bool _failureLogged;
    /// <summary>
    /// The owner's matching ammo stack at the last sync. It is only cloned from, never consumed,
    /// and is null when the weapon takes no ammo.
    /// </summary>
    private ItemDrop.ItemData _ammoSource;
    private string _ammoType;
    /// <summary>
    /// The last real weapon the owner held, so the companion keeps it while the owner has a tool or
    /// nothing in hand, provided the item is still in the owner's inventory.
    /// </summary>
    private ItemDrop.ItemData _lastWeapon;

    public CompanionEquipment(Humanoid humanoid) {
        _humanoid = humanoid;
        _inventory = humanoid == null ? null : humanoid.GetInventory();
    }

    /// <summary>Applies loadout changes or restores consumed ammunition.</summary>
    public void Synchronize(Player owner, bool force) {
        // Null parts make this a no-op. Without force, calls closer together than five seconds
        // return at once.
        if (_humanoid == null || _inventory == null || owner == null || (!force && Time.time < _nextCheck)) return;
        _nextCheck = Time.time + 5f;
        ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
        // Falling back to _lastWeapon is what keeps the companion armed while the owner swaps to a
        // non-weapon item.
        if (!IsWeapon(weapon)) weapon = _lastWeapon != null && owner.GetInventory().GetAllItems().Contains(_lastWeapon) ? _lastWeapon : null;
        else _lastWeapon = weapon;
        List<ItemDrop.ItemData> equipped = owner.GetInventory().GetEquippedItems();
        var candidates = new List<ItemDrop.ItemData>();
        if (weapon != null) candidates.Add(weapon);
        for (int i = 0; i < equipped.Count; i++) {
            ItemDrop.ItemData item = equipped[i];
            // Excluding the weapon avoids adding it twice. Only armor pieces and shields are
            // copied, so utility or other equipped slots are ignored.
            if (item != null && item != weapon && IsArmorOrShield(item)) candidates.Add(item);
        }
        _ammoType = weapon != null ? weapon.m_shared.m_ammoType : null;
        // Ammo is picked before the signature check because ReplenishAmmo on the fast path needs
        // _ammoType and _ammoSource to be current.
        _ammoSource = string.IsNullOrEmpty(_ammoType) ? null : owner.GetInventory().GetAmmoItem(_ammoType, null);
        // The signature holds prefab name and quality only, so wear or stack changes on the
        // owner's items do not trigger a rebuild.
        string signature = MakeSignature(candidates, _ammoSource);
        if (!force && signature == _signature) {
            ReplenishAmmo();
            AdjustHealth(owner);
            return;
        }

        // A full rebuild clears every equipped item and the entire inventory, so anything else the
        // companion was carrying is discarded here.
        _humanoid.UnequipAllItems();
        _inventory.RemoveAll();
        bool weaponEquipped = false;
        for (int i = 0; i < candidates.Count; i++) {
            ItemDrop.ItemData source = candidates[i];
            // Each candidate is cloned as a single, unequipped, fully repaired copy, so the
            // owner's own items are never moved or worn down.
            ItemDrop.ItemData copy = source.Clone();
            copy.m_equipped = false;
            copy.m_stack = 1;
            copy.m_durability = copy.GetMaxDurability();
            // weaponEquipped only becomes true if the weapon clone was both added and equipped; a
            // failure at either step leads to the club fallback.
            if (_inventory.AddItem(copy) && _humanoid.EquipItem(copy, false) && source == weapon) weaponEquipped = true;
        }
        if (!weaponEquipped) EquipClub();
        ReplenishAmmo();
        AdjustHealth(owner);
        // The level is reset to 1 on every rebuild, so the gear and the health set by AdjustHealth
        // decide the companion's strength.
        _humanoid.SetLevel(1);
        _signature = signature;
    }

    private void EquipClub() {
        // Both ObjectDB and the prefab can be unavailable, for example before the object database
        // has loaded. In that case no weapon is equipped and only a warning is logged.
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Club");
        ItemDrop clubItem = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (clubItem == null || clubItem.m_itemData == null) {
            if (!_failureLogged && Plugin.Instance != null) Plugin.Instance.LogWarning("Could not equip Bjorn: Club prefab unavailable.");
            _failureLogged = true;
            return;
        }
        ItemDrop.ItemData club = clubItem.m_itemData.Clone();
        club.m_equipped = false;
        club.m_stack = 1;
        if (_inventory.AddItem(club)) _humanoid.EquipItem(club, false);
    }

    private void ReplenishAmmo() {
        // Without an ammo-using weapon there is nothing to restore, and the companion's current
        // ammo is left as it is.
        if (_ammoSource == null || string.IsNullOrEmpty(_ammoType)) return;
        ItemDrop.ItemData current = _inventory.GetAmmoItem(_ammoType, null);
        // Refills only when the companion's stack drops below 5. For example, 4 arrows with a max
        // stack of 100 are set back to min(30, 100) = 30, while 5 or more are left untouched.
        if (current != null && current.m_stack >= 5) return;
        if (current != null) current.m_stack = Math.Min(30, current.m_shared.m_maxStackSize);
        else {
            // When no stack is left at all, a fresh copy of the owner's ammo type is added at the
            // same size, without taking anything from the owner.
            ItemDrop.ItemData copy = _ammoSource.Clone();
            copy.m_equipped = false;
            copy.m_stack = Math.Min(30, copy.m_shared.m_maxStackSize);
            _inventory.AddItem(copy);
        }
    }

    private void AdjustHealth(Player owner) {
        // The target is 90% of the owner's max health, clamped to 80–220. An owner at 100 gives
        // 90, and an owner at 300 gives 270, clamped to 220.
        float target = Mathf.Clamp(owner.GetMaxHealth() * 0.9f, 80f, 220f);
        // A dead band of 10 avoids constant resets. A companion at 100 with a target of 90 differs
        // by exactly 10 and is not changed.
        if (Mathf.Abs(_humanoid.GetMaxHealth() - target) > 10f) _humanoid.SetMaxHealth(target);
    }

    private static string MakeSignature(List<ItemDrop.ItemData> items, ItemDrop.ItemData ammo) {
        var builder = new System.Text.StringBuilder();
        for (int i = 0; i < items.Count; i++) {
            ItemDrop.ItemData item = items[i];
            // The prefab name is preferred and the shared name is the fallback. Each entry is
            // written as name:quality; in candidate order, so a change in order also changes the
            // key.
            builder.Append(item.m_dropPrefab == null ? item.m_shared.m_name : item.m_dropPrefab.name).Append(':').Append(item.m_quality).Append(';');
        }
        if (ammo != null) builder.Append("ammo:").Append(ammo.m_dropPrefab == null ? ammo.m_shared.m_name : ammo.m_dropPrefab.name);
        return builder.ToString();
    }

    private static bool IsWeapon(ItemDrop.ItemData item) {
        if (item == null || item.m_shared == null) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        // Only one-handed, two-handed, left two-handed and bow types count as weapons. Other held
        // items make Synchronize fall back to the last weapon.
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
    }

    private static bool IsArmorOrShield(ItemDrop.ItemData item) {
        if (item == null || item.m_shared == null) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Hands || type == ItemDrop.ItemData.ItemType.Shield;
    }
}
/// <summary>
/// Prevents players from damaging their own companions and scales dog bites.
/// Damage from other players is left to Valheim.
/// </summary>
internal static class CompanionFriendlyFire {
    /// <summary>
    /// Rescales a hit in two independent steps: hits dealt by a companion dog, and hits taken by
    /// one. Both steps can apply when one dog hits another.
    /// </summary>
    internal static void BalanceDogDamage(Character target, HitData hit) {
        if (target == null || hit == null) return;

        // Progression is always looked up against the local player, whoever actually owns the dog.
        Player owner = Player.m_localPlayer;
        Character attacker = hit.GetAttacker();
        CompanionDog attackerDog = attacker == null ? null : attacker.GetComponent<CompanionDog>();
        if (attackerDog != null) {
            DogStatPeaks stats = CompanionDogProgression.Observe(attackerDog, owner);
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            // The cap comes from the owner's observed damage peak, the dog's health fraction,
            // night and whether the target is a boss. Roll then adds a ±10% spread that is stored
            // per hit.
            float limit = DogAttackScaling.Damage(
                stats.OwnerDamage,
                attacker.GetHealthPercentage(),
                night,
                target.IsBoss());
            limit = DogAttackScaling.Roll(hit, limit, night, target.IsBoss());
            // A backstab bonus of 1 removes the sneak-attack multiplier, so the final damage stays
            // at the computed limit.
            hit.m_backstabBonus = 1f;
            float total = hit.GetTotalDamage();
            // Scales every damage type so the total equals the limit. For example, a total of 50
            // with a limit of 120 applies ×2.4. A hit that deals zero damage is left unscaled.
            if (total > 0f) hit.ApplyModifier(limit / total);
        }

        CompanionDog targetDog = target.GetComponent<CompanionDog>();
        if (targetDog != null && attacker != null) {
            // Damage a dog takes is scaled by its progression multiplier only when the hit has a
            // known attacker.
            hit.ApplyModifier(CompanionDogProgression.Observe(targetDog, owner).DamageMultiplier);
        }
    }

    /// <summary>
    /// Returns false to cancel a hit. That happens in three cases: the dog lacks authority to
    /// attack this target, the target is a dog that is not alive, or a player hits their own
    /// companion or dog.
    /// </summary>
    internal static bool ShouldApplyDamage(Character target, HitData hit) {
        if (target == null || hit == null) return true;
        Character attacker = hit.GetAttacker();
        CompanionDogCombat dogAI = attacker == null ? null : attacker.GetComponent<CompanionDogCombat>();
        // The stance check runs only on the instance that has authority over the dog's AI.
        // Elsewhere the hit is allowed through here.
        if (dogAI != null && dogAI.IsAuthority && !dogAI.CanAttack(target)) return false;
        var targetDog = target.GetComponent<CompanionDog>();
        if (targetDog != null && targetDog.LifeState != DogLifeState.Alive) return false;

        var playerAttacker = attacker as Player;
        // A player hitting small prey tags it for that player's own dog. This happens before and
        // regardless of the ownership checks below.
        if (playerAttacker != null && CompanionDog.IsSmallPrey(target) && Plugin.Instance != null) {
            CompanionDog ownedHunter = Plugin.Instance.FindOwnedDog(playerAttacker);
            if (ownedHunter != null) ownedHunter.MarkPrey(playerAttacker, target);
        }
        var companion = target.GetComponent<CompanionCharacter>();
        if (companion == null && targetDog == null) return true;
        long owner = companion != null ? companion.OwnerId : targetDog.OwnerId;
        // An owner id of 0 means the companion has no owner yet, so any hit goes through.
        if (owner == 0L) return true;

        if (playerAttacker == null || playerAttacker.GetPlayerID() != owner) return true;
        // Only CompanionCharacter is told it was hit by its owner; an owned dog just ignores the
        // hit silently.
        if (companion != null) companion.OnOwnerHit();
        return false;
    }
}

/// <summary>
/// A Harmony prefix that returns false skips Character.Damage entirely, which cancels the hit.
/// </summary>
[HarmonyPatch(typeof(Character), "Damage")]
internal static class CompanionDamagePatch {
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, HitData hit) {
        return CompanionFriendlyFire.ShouldApplyDamage(__instance, hit);
    }
}

/// <summary>
/// The network damage path also rescales dog bites before deciding whether to apply the hit at all.
/// The direct Damage path above only applies the ownership rules.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class CompanionRpcDamagePatch {
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, HitData hit) {
        CompanionFriendlyFire.BalanceDogDamage(__instance, hit);
        return CompanionFriendlyFire.ShouldApplyDamage(__instance, hit);
    }
}

/// <summary>
/// Harmony passes __state from the prefix to the postfix, so the postfix can compare health before
/// and after ApplyDamage.
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class HatiDownedPatch {
    [HarmonyPrefix]
    private static void Prefix(Character __instance, out float __state) {
        __state = __instance == null ? 0f : __instance.GetHealth();
    }

    [HarmonyPostfix]
    private static void Postfix(Character __instance, HitData hit, float __state) {
        if (__instance == null) return;
        var dog = __instance.GetComponent<CompanionDog>();
        if (dog == null) return;
        // Any drop in health counts as damage, which wakes or interrupts a resting dog and logs
        // the hit together with the health it had before.
        if (__instance.GetHealth() < __state) {
            dog.NotifyRestDamage();
            dog.LogSleepDamage(hit, __state);
        }
        // Entering the downed state depends only on health being zero or less after the call. It
        // runs even if this particular hit did no damage.
        if (__instance.GetHealth() <= 0f) dog.EnterDowned();
    }
}
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class HatiSerpentLootPatch {
    [HarmonyPostfix]
    private static void Postfix(Character __instance) {
        // Any character whose object name starts with "Serpent", compared with ordinal
        // case-sensitive matching, counts. Other deaths are ignored.
        if (__instance == null || !__instance.gameObject.name.StartsWith("Serpent", StringComparison.Ordinal)) return;
        var owner = Player.m_localPlayer;
        if (owner == null || Plugin.Instance == null) return;
        CompanionDog dog = Plugin.Instance.FindOwnedDog(owner);
        // Retrieval is started for the local player's dog at the position where the serpent died.
        if (dog != null) dog.StartSerpentRetrieval(owner, __instance.transform.position);
    }
}
    /// <summary>
/// Keeps a companion on its owner's ship while leaving ship physics untouched.
/// </summary>
public sealed class CompanionShipPassenger {
    private readonly Humanoid _character;
    private readonly MonsterAI _monster;
    private readonly Rigidbody _body;
    /// <summary>
    /// Every collider pair that is set to ignore collisions while aboard. Release turns each pair
    /// back on so the companion collides with the ship again.
    /// </summary>
    private readonly List<KeyValuePair<Collider, Collider>> _ignored = new List<KeyValuePair<Collider, Collider>>();
    private readonly bool _preferLeft;
    private Ship _ship;
    private Vector3 _localSeat;
    private Quaternion _localRotation;
    private bool _boarded;
    /// <summary>
    /// A value of -1 means no ladder climb is running; otherwise it holds the Time.time at which
    /// the climb began.
    /// </summary>
    private float _climbStarted = -1f;
    private Vector3 _climbFrom;
    private bool _oldKinematic;
    private bool _oldAiEnabled;

    public bool IsAboard { get { return _boarded; } }

    public CompanionShipPassenger(Humanoid character, MonsterAI monster, bool preferLeft = false) {
        _character = character;
        _monster = monster;
        _preferLeft = preferLeft;
        _body = character == null ? null : character.GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Returns whether the companion is aboard after this call. A boarded companion only ever
    /// checks whether it should leave; an unboarded one may board.
    /// </summary>
    public bool Update(Player owner, CompanionMode mode) {
        if (owner == null || _character == null || _body == null || _monster == null) return false;
        Ship ownerShip = GetOwnerShip(owner);
        if (_boarded) {
            if (_ship == null) Release(null, false);
            else if (ownerShip != _ship && (ownerShip != null || owner.IsOnGround())) Release(owner, ownerShip == null);
            return _boarded;
        }
        // Boarding needs Follow mode, an owner on a ship, and a companion within 30 units of the
        // owner.
        if (mode != CompanionMode.Follow || ownerShip == null ||
            Vector3.Distance(_character.transform.position, owner.transform.position) > 30f) return false;
        Vector3 deck;
        if (!TryFindDeckPosition(ownerShip, owner, _preferLeft, out deck)) return false;
        Board(ownerShip, deck);
        return true;
    }

    internal bool IsOnShip(Ship ship) {
        return _boarded && _ship == ship;
    }

    internal bool TryBoard(Player owner, Ship ship, bool throughLadder) {
        if (owner == null || ship == null || _character == null || _body == null || _monster == null ||
            GetOwnerShip(owner) != ship) return false;
        Vector3 deck;
        if (!TryFindDeckPosition(ship, owner, _preferLeft, out deck)) return false;
        // The companion's current spot is stored in ship-local space so the climb starts from
        // where it was, even while the ship moves.
        Vector3 outside = ship.transform.InverseTransformPoint(_body.position);
        Board(ship, deck);
        if (throughLadder) {
            _climbFrom = outside;
            _climbStarted = Time.time;
            // Board snaps the body to the seat, so this line moves it back to its outside spot for
            // the start of the climb.
            _body.position = ship.transform.TransformPoint(outside);
        }
        return true;
    }

    public void FixedUpdate() {
        if (!_boarded) return;
        if (_ship == null || _body == null) {
            Release(null, false);
            return;
        }
        Vector3 local = _localSeat;
        if (_climbStarted >= 0f) {
            // The climb lasts 1.5 seconds. For the first 65% (about 0.98 s) the body rises at its
            // outside x/z to 0.3 above seat height. For the remaining 35% it moves across to the
            // seat.
            float progress = Mathf.Clamp01((Time.time - _climbStarted) / 1.5f);
            Vector3 up = new Vector3(_climbFrom.x, _localSeat.y + 0.3f, _climbFrom.z);
            local = progress < 0.65f
                ? Vector3.Lerp(_climbFrom, up, progress / 0.65f)
                : Vector3.Lerp(up, _localSeat, (progress - 0.65f) / 0.35f);
            if (progress >= 1f) _climbStarted = -1f;
        }
        // The seat is re-applied every physics step in ship-local space, so the companion rides
        // along with the ship's motion without pushing on it.
        _body.MovePosition(_ship.transform.TransformPoint(local));
        _body.MoveRotation(_ship.transform.rotation * _localRotation);
    }

    public void Release(Player owner, bool moveToOwner) {
        if (!_boarded) return;
        _boarded = false;
        _climbStarted = -1f;
        for (int i = 0; i < _ignored.Count; i++) {
            KeyValuePair<Collider, Collider> pair = _ignored[i];
            if (pair.Key != null && pair.Value != null) Physics.IgnoreCollision(pair.Key, pair.Value, false);
        }
        _ignored.Clear();
        if (_body != null) {
            // The kinematic flag and the AI enabled state are restored to what Board recorded, not
            // to fixed values.
            _body.isKinematic = _oldKinematic;
            if (moveToOwner && owner != null) {
                _body.position = FindLandingPoint(owner);
                // Velocities are cleared only on a non-kinematic body, and only after it has been
                // moved, so the companion does not carry motion from the deck.
                if (!_body.isKinematic) {
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
            }
        }
        if (_monster != null) _monster.enabled = _oldAiEnabled;
        _ship = null;
    }

    private void Board(Ship ship, Vector3 localSeat) {
        _ship = ship;
        _climbStarted = -1f;
        _localSeat = localSeat;
        // The rotation is stored relative to the ship, so FixedUpdate keeps the same facing as the
        // ship turns.
        _localRotation = Quaternion.Inverse(ship.transform.rotation) * _character.transform.rotation;
        _oldKinematic = _body.isKinematic;
        _oldAiEnabled = _monster.enabled;
        // The AI is disabled and its follow target cleared, so pathing cannot fight the position
        // that is forced each physics step.
        _monster.SetFollowTarget(null);
        _monster.enabled = false;
        Collider[] characterColliders = _character.GetComponentsInChildren<Collider>();
        Collider[] shipColliders = ship.GetComponentsInChildren<Collider>();
        for (int i = 0; i < characterColliders.Length; i++) {
            for (int j = 0; j < shipColliders.Length; j++) {
                if (characterColliders[i] == null || shipColliders[j] == null) continue;
                // Every character collider is paired with every ship collider. The cost grows with
                // the product of the two counts.
                Physics.IgnoreCollision(characterColliders[i], shipColliders[j], true);
                _ignored.Add(new KeyValuePair<Collider, Collider>(characterColliders[i], shipColliders[j]));
            }
        }
        _body.isKinematic = true;
        _body.position = ship.transform.TransformPoint(_localSeat);
        _boarded = true;
    }

    internal static Ship GetOwnerShip(Player owner) {
        Ship ship = owner.GetControlledShip();
        if (ship == null) ship = owner.GetStandingOnShip();
        // Ship.GetLocalShip is only asked when the owner is attached to a ship but neither
        // controls it nor stands on it.
        if (ship == null && owner.IsAttachedToShip()) ship = Ship.GetLocalShip();
        return ship;
    }

    internal static bool TryFindDeckPosition(Ship ship, Player owner, bool preferLeft, out Vector3 localSeat) {
        localSeat = Vector3.zero;
        Vector3 center = owner.transform.position;
        Vector3 right = ship.transform.right;
        Vector3 forward = ship.transform.forward;
        // With preferLeft, sides are reversed and every offset is doubled, so two companions are
        // spaced differently around the owner.
        float offsetScale = preferLeft ? 2f : 1f;
        // Candidates are tried in order: the preferred side at 0.9, the opposite side, ahead at
        // 1.2, behind at 1.2, and finally the owner's own spot. The first one that hits deck wins.
        Vector3[] origins = new Vector3[] {
            center + right * (preferLeft ? -0.9f : 0.9f) * offsetScale,
            center + right * (preferLeft ? 0.9f : -0.9f) * offsetScale,
            center + forward * 1.2f * offsetScale,
            center - forward * 1.2f * offsetScale,
            center
        };
        for (int i = 0; i < origins.Length; i++) {
            // Casts from 2 units above the candidate, 5 units down, so the hit must lie between 2
            // above and 3 below it.
            RaycastHit[] hits = Physics.RaycastAll(origins[i] + Vector3.up * 2f, Vector3.down, 5f);
            float top = float.NegativeInfinity;
            Vector3 point = Vector3.zero;
            for (int j = 0; j < hits.Length; j++) {
                RaycastHit hit = hits[j];
                if (hit.collider == null || hit.collider.GetComponentInParent<Ship>() != ship ||
                    Vector3.Dot(hit.normal, Vector3.up) < 0.4f || hit.point.y <= top) continue;
                top = hit.point.y;
                point = hit.point;
            }
            if (top <= float.NegativeInfinity) continue;
            // The seat is raised 0.15 above the deck and stored in ship-local space.
            localSeat = ship.transform.InverseTransformPoint(point + Vector3.up * 0.15f);
            return true;
        }
        return false;
    }

    private static Vector3 FindLandingPoint(Player owner) {
        Vector3 center = owner.transform.position;
        Vector3[] origins = new Vector3[] { center + owner.transform.right * 1.5f, center - owner.transform.right * 1.5f, center - owner.transform.forward * 1.5f, center };
        for (int i = 0; i < origins.Length; i++) {
            RaycastHit[] hits = Physics.RaycastAll(origins[i] + Vector3.up * 2f, Vector3.down, 6f);
            float top = float.NegativeInfinity;
            Vector3 point = origins[i];
            for (int j = 0; j < hits.Length; j++) {
                RaycastHit hit = hits[j];
                // Works the opposite way from the deck search: any ship collider is skipped, and
                // flatter ground is needed (normal·up ≥ 0.5) with a 6-unit cast.
                if (hit.collider == null || hit.collider.GetComponentInParent<Ship>() != null ||
                    Vector3.Dot(hit.normal, Vector3.up) < 0.5f || hit.point.y <= top) continue;
                top = hit.point.y;
                point = hit.point + Vector3.up * 0.2f;
            }
            if (top > float.NegativeInfinity) return point;
        }
        // If no ground is hit at any candidate, the companion is placed 1.5 units to the owner's
        // right, at the owner's height.
        return center + owner.transform.right * 1.5f;
    }
}
internal static class DogAttackScaling {
    internal const float DayLimit = 200f;
    internal const float NightLimit = 300f;
    internal const float BossRatio = 0.5f;
    /// <summary>
    /// Holds one roll per hit object, and holds it weakly, so an entry lives only as long as the
    /// hit object it belongs to.
    /// </summary>
    private static readonly ConditionalWeakTable<object, BiteRoll> Rolls =
        new ConditionalWeakTable<object, BiteRoll>();
    private static readonly System.Random Random = new System.Random();
    /// <summary>
    /// The random draw in [0, 1); it can be reassigned to make rolls deterministic.
    /// </summary>
    internal static Func<double> Sample = () => Random.NextDouble();

    private sealed class BiteRoll {
        internal float Unit;
        internal float Limit;
    }

    /// <summary>
    /// Scales basis by 0.9 to 1.1. For example, basis 100 with unit 0.5 gives 100, with unit 0
    /// gives 90, and with unit 1 gives 110. The result is capped at 200 by day or 300 by night, and
    /// bosses halve that cap.
    /// </summary>
    internal static float Spread(float basis, bool night, bool boss, float unit) {
        if (float.IsNaN(unit) || float.IsInfinity(unit)) unit = 0.5f;
        unit = Math.Max(0f, Math.Min(1f, unit));
        return Math.Min(basis * (0.9f + 0.2f * unit),
            (night ? NightLimit : DayLimit) * (boss ? BossRatio : 1f));
    }

    internal static float Roll(object hit, float basis, bool night, bool boss) {
        // The random unit is drawn once per hit. Calling again with the same hit reuses it, but
        // recomputes the limit from the new basis.
        BiteRoll roll = Rolls.GetValue(hit, key => new BiteRoll { Unit = (float)Sample() });
        roll.Limit = Spread(basis, night, boss, roll.Unit);
        return roll.Limit;
    }

    /// <summary>
    /// Returns the limit last rolled for this hit, or fallback if Roll was never called for it.
    /// </summary>
    internal static float BiteLimit(object hit, float fallback) {
        BiteRoll roll;
        return Rolls.TryGetValue(hit, out roll) ? roll.Limit : fallback;
    }

    internal static float Ratio(float healthFraction) {
        if (float.IsNaN(healthFraction) || float.IsInfinity(healthFraction)) return 0f;
        float health = Math.Max(0f, Math.Min(1f, healthFraction));
        // A dog at full health gives 1.5 and a dog at zero health gives 2.0. Invalid input gives
        // 0, which makes Damage return 0.
        return 1.5f + 0.5f * (1f - health);
    }

    internal static float Damage(float ownerWeaponPeak, float healthFraction,
                                 bool night = false, bool boss = false) {
        if (float.IsNaN(ownerWeaponPeak) || float.IsInfinity(ownerWeaponPeak) ||
            ownerWeaponPeak <= 0f) return 0f;
        float ratio = Ratio(healthFraction);
        if (ratio <= 0f) return 0f;
        // Example: an owner peak of 60 at half health gives a ratio of 1.75, so 105 raw. That is
        // 105 by day, and 210 at night, under the 300 cap. A boss target halves the capped value.
        double raw = ownerWeaponPeak * ratio * (night ? 2d : 1d);
        return (float)Math.Min(night ? NightLimit : DayLimit, raw) * (boss ? BossRatio : 1f);
    }
}
/// <summary>Three bleed pulses after a bite, capped within the limit.</summary>
internal sealed class DogBleedTimer {
    /// <summary>
    /// Time of the next pulse; each pulse moves it forward by 2.
    /// </summary>
    private float next;
    private float tickDamage;
    private int ticks;

    internal bool Active { get { return ticks > 0; } }

    internal void Bite(float now, float damage) {
        if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // A repeated bite restarts the pulse count without moving an active schedule.
        if (!Active) next = now + 2f;
        // Total bleed is 20% of the bite, capped at 12, and spread over three pulses. A bite of
        // 100 gives 12 / 3 = 4 per pulse, while a bite of 30 gives 6 / 3 = 2.
        tickDamage = Math.Min(damage * 0.2f, 12f) / 3f;
        ticks = 3;
    }

    internal float Tick(float now) {
        float due = 0f;
        // Catches up on every pulse that is due. For a bite at 0, Tick(5) pays the pulses at 2 and
        // 4 for 8 in total, leaving one pulse due at 6.
        while (ticks > 0 && now >= next) {
            due += tickDamage;
            ticks--;
            next += 2f;
        }
        return due;
    }
}
    internal static class DogCombatPolicy {
        internal static bool Allows(DogCombatStance stance, bool hitOwner, bool orderedHunt) {
            if (orderedHunt || stance == DogCombatStance.Aggressive) return true;
            // Ordered hunts and the Aggressive stance always allow attacking. Defensive allows it
            // only once the owner was hit, and every other stance refuses.
            return stance == DogCombatStance.Defensive && hitOwner;
        }
    }

    internal static class DogCareRules {
        internal const float RetreatThreshold = 0.2f;

        internal static bool ProtectNearbyOwner(DogCombatStance stance, bool hostile, float distance) {
            return stance != DogCombatStance.Passive && hostile && distance <= 5f;
        }

        internal static bool RetreatToOwner(DogMode mode, float healthFraction) {
            // The dog retreats below 20% health, and only in Follow, Hunt, Gather or Fish mode. In
            // other modes it does not retreat.
            return healthFraction < RetreatThreshold && (mode == DogMode.Follow ||
                mode == DogMode.Hunt || mode == DogMode.Gather || mode == DogMode.Fish);
        }

        internal static bool StayAttack(DogCombatStance stance, bool hitOwner, bool hostile,
                                       float distanceToDog, float distanceToPoint) {
            if (stance == DogCombatStance.Passive) return false;
            // Any stance except Passive fights back when the owner was hit. Otherwise it attacks
            // only a hostile within 5 of the dog and within 10 of its stay point.
            return hitOwner || (hostile && distanceToDog <= 5f && distanceToPoint <= 10f);
        }
    }

    /// <summary>Timed healing from the dog's current food tier.</summary>
    internal sealed class DogFoodRegeneration {
        private bool started;
        private int activeTier;
        private long next;
        private long last;

        internal static int Amount(int tier) {
            // Tiers 1–3 heal 10, 20 and 30. Any other tier heals nothing.
            return tier >= 1 && tier <= 3 ? tier * 10 : 0;
        }

        internal static long Interval(int tier) {
            // Tier 3 heals every 4000 units of now, and the lower tiers every 5000.
            return tier == 3 ? 4000L : 5000L;
        }

        internal void Reset() {
            started = false;
            activeTier = 0;
        }

        /// <summary>
        /// Starting or changing a tier heals its full amount at once and schedules the next heal
        /// one interval later. A tier with no heal stops the timer instead.
        /// </summary>
        internal float Begin(int tier, long now) {
            if (Amount(tier) == 0) {
                Reset();
                return 0f;
            }
            started = true;
            activeTier = tier;
            last = now;
            next = now + Interval(tier);
            return Amount(tier);
        }

        internal float Update(int tier, bool alive, bool full, long now,
                              bool accumulate = false) {
            if (!alive || full || Amount(tier) == 0) {
                Reset();
                return 0f;
            }
            // A removed or replaced item blocks catch-up from its old tier.
            if (!started || tier != activeTier || now < last) {
                Begin(tier, now);
                return 0f;
            }
            last = now;
            if (now < next) return 0f;
            // With accumulate, every missed interval is paid, up to 100. For tier 2 with now 12000
            // past next, that is 1 + 2 = 3 heals (60), and next moves forward by 15000. Without
            // accumulate, at most one heal is paid and next is measured from now.
            long due = accumulate ? Math.Min(100L, 1L + (now - next) / Interval(tier)) : 1L;
            next = accumulate ? next + due * Interval(tier) : now + Interval(tier);
            return Amount(tier) * due;
        }
    }

    internal static class DogCargoCapacity {
        internal static int Fit(int stack, float unitWeight, float carried, float limit) {
            if (stack <= 0 || float.IsNaN(unitWeight) || float.IsNaN(carried) ||
                float.IsInfinity(unitWeight) || float.IsInfinity(carried) || carried > limit) {
                return 0;
            }
            // Items that weigh nothing or less always fit in full.
            if (unitWeight <= 0f) return stack;
            // The small epsilon lets an exact fit count despite float rounding. For example, limit
            // 50, carried 46 and unit weight 2 give just over 2, which rounds down to 2.
            double room = (limit - carried + 0.0001) / unitWeight;
            // The result is floored and clamped to 0..stack. For a stack of 10 with 5 units of
            // room at weight 2, the result is 2.
            return (int)Math.Min(stack, Math.Max(0d, Math.Floor(room)));
        }
    }
}
