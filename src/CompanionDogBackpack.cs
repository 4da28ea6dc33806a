/*
 * Gives the companion dog a 5×3 backpack that is stored as bytes on its ZDO, and lets it collect
 * ground loot, harvests, fish and serpent drops into it. Every public entry point calls
 * EnsureLoaded first, which reloads the inventory whenever another peer has changed those bytes.
 * Writes happen only on the ZDO owner and only while the stored data has parsed. Harmony patches
 * also change swim depth for dogs, add lifesteal and bleeding to dog bites, and block heals on
 * dogs that are not alive. A small timer decides when a distant dog should catch up.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace ValheimAICompanion;

[HarmonyPatch(typeof(Character), "UpdateSwimming")]
internal static class HatiFishingDepthPatch
{
    /// <summary>
    /// Saves the real swim depth in __state and lets the dog substitute its own depth for this
    /// UpdateSwimming call only.
    /// </summary>
    private static void Prefix(Character __instance, out float __state)
    {
        __state = __instance.m_swimDepth;
        var dog = __instance.GetComponent<CompanionDog>();
        if (dog != null) __instance.m_swimDepth = dog.FishingDepth(__state);
    }
    private static void Postfix(Character __instance, float __state) => __instance.m_swimDepth = __state;
    /// <summary>
    /// The finalizer also runs when UpdateSwimming throws, so the depth is restored on every path.
    /// On a normal call, Postfix and Finalizer both write the same saved value back.
    /// </summary>
    private static void Finalizer(Character __instance, float __state) => __instance.m_swimDepth = __state;
}

public sealed class CompanionDogBackpack
{
    const string InventoryKey = "aifriend.dog.backpack";
    internal const float MaxWeight = 150f;
    const string UnloadOwnerKey = "aifriend.dog.unloadedBy";
    readonly ZNetView _view;
    /// <summary>
    /// False after a failed parse. In that state CanWrite and Save refuse all writes, so the stored
    /// bytes are never overwritten with an empty inventory.
    /// </summary>
    internal bool IsReadable { get { EnsureLoaded(); return !_loadError; } }
    internal float Weight { get { EnsureLoaded(); return _items.GetTotalWeight(); } }
    internal int UsedSlots { get { EnsureLoaded(); return _items.GetAllItems().Count; } }
    bool CanWrite { get { EnsureLoaded(); return !_loadError && _view != null && _view.IsValid() && _view.IsOwner(); } }
    public Inventory Items { get { EnsureLoaded(); return _items; } }
    internal bool HasItems { get { EnsureLoaded(); return _items.GetAllItems().Count > 0; } }
    internal bool IsFull
    {
        get
        {
            EnsureLoaded();
            // A load error counts as full, so collectors stop instead of filling an inventory that
            // cannot be saved.
            if (_loadError || _items.GetTotalWeight() >= MaxWeight) return true;
            var all = _items.GetAllItems();
            // 15 matches the 5×3 grid. With fewer items a slot is free; with 15 or more, the
            // backpack is full only when every stack is at its max size.
            if (all.Count < 15) return false;
            foreach (var item in all)
                if (item != null && item.m_shared != null && item.m_stack < item.m_shared.m_maxStackSize) return false;
            return true;
        }
    }
    Inventory _items;
    ItemDrop _target;
    float _nextSearch;
    float _targetSince;
    float _nextFindNotice;
    readonly Collider[] _nearby = new Collider[64];
    /// <summary>
    /// A larger buffer for the 14 m hunt-loot and 35 m serpent-loot searches. OverlapSphereNonAlloc silently drops
    /// hits beyond the buffer length.
    /// </summary>
    readonly Collider[] _wideNearby = new Collider[256];
    bool _loaded, _loadError;
    /// <summary>
    /// Copy of the ZDO bytes last loaded or saved. EnsureLoaded compares against it to skip
    /// reparsing when nothing changed.
    /// </summary>
    byte[] _snapshot;

    public CompanionDogBackpack(ZNetView view)
    {
        _view = view;
        _items = new Inventory("Карман Хати", null, 5, 3);
    }

    /// <summary>
    /// If the view is missing or invalid, the current _items stays in use unchanged.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_view == null || !_view.IsValid()) return;
        var bytes = _view.GetZDO().GetByteArray(InventoryKey);
        if (_loaded && Same(bytes, _snapshot)) return;
        _loaded = true;
        // The bytes are cloned so later changes to the ZDO array cannot alter the comparison
        // baseline.
        _snapshot = bytes == null ? null : (byte[])bytes.Clone();
        var loaded = new Inventory("Карман Хати", null, 5, 3);
        try
        {
            if (bytes != null && bytes.Length > 0) loaded.Load(new ZPackage(bytes));
            // The Save handler moves from the old inventory to the new one, so edits to a replaced
            // inventory are no longer saved.
            _items.m_onChanged -= Save;
            _items = loaded;
            _items.m_onChanged += Save;
            _loadError = false;
        }
        catch (Exception ex)
        {
            // _items keeps its previous contents, and _snapshot already holds the bad bytes. The
            // same data is therefore not parsed again until it changes.
            _loadError = true;
            if (Plugin.Instance != null) Plugin.Instance.LogWarning("Could not load Hati backpack; original data preserved: " + ex.Message);
        }
    }

    static bool Same(byte[] a, byte[] b)
    {
        // Two nulls count as equal; one null against a non-null array does not.
        if (a == null || b == null) return a == b;
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    public void Save()
    {
        // Non-owners return silently; their changes are dropped and replaced on the next
        // EnsureLoaded.
        if (_loadError || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
        var package = new ZPackage();
        _items.Save(package);
        var bytes = package.GetArray();
        _view.GetZDO().Set(InventoryKey, bytes);
        _snapshot = (byte[])bytes.Clone();
    }

    public int TakeAll(Player owner)
    {
        EnsureLoaded();
        // Only the player whose ID matches the dog's stored owner may empty it. Returns 0 on
        // refusal.
        if (owner == null || !CanWrite || _view.GetZDO().GetLong("aifriend.dog.owner", 0L) != owner.GetPlayerID()) return 0;
        var before = _items.NrOfItemsIncludingStacks();
        owner.GetInventory().MoveAll(_items);
        Save();
        // Counts stacked units that left the backpack. Example: 20 wood before and 5 left after
        // gives 15.
        return before - _items.NrOfItemsIncludingStacks();
    }

    public void DropAll(Vector3 position)
    {
        EnsureLoaded();
        if (!CanWrite) return;
        var all = _items.GetAllItems();
        // Walks backwards because RemoveItem shrinks the list being iterated.
        for (var i = all.Count - 1; i >= 0; i--)
        {
            var item = all[i];
            if (item == null || item.m_dropPrefab == null) continue;
            var drop = ItemDrop.DropItem(item, item.m_stack, position + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
            if (drop != null)
            {
                var dropView = drop.GetComponent<ZNetView>();
                // Tags the drop with the dog's owner ID so CanCollect skips it and the dog does
                // not pick up what it just unloaded.
                if (dropView != null && dropView.IsValid() && dropView.IsOwner()) dropView.GetZDO().Set(UnloadOwnerKey, _view.GetZDO().GetLong("aifriend.dog.owner", 0L));
                _items.RemoveItem(item);
            }
        }
        Save();
    }

    public ItemDrop FindGroundLoot(Player owner, Vector3 dogPosition, bool active)
    {
        EnsureLoaded();
        // Clears the current target when collecting is off, the pack is at MaxWeight, or the owner
        // is more than 25 m from the dog.
        if (!active || owner == null || _view == null || !CanWrite || _items.GetTotalWeight() >= MaxWeight || Vector3.Distance(owner.transform.position, dogPosition) > 25f)
        {
            _target = null;
            return null;
        }
        if (_target != null)
        {
            // A target is dropped after 18 s or when it is over 30 m from the owner. Within 2 m it
            // is picked up in place.
            if (Time.time - _targetSince > 18f || Vector3.Distance(owner.transform.position, _target.transform.position) > 30f) _target = null;
            else if (Vector3.Distance(dogPosition, _target.transform.position) < 2f)
            {
                TryCollect(_target);
                _target = null;
            }
            if (_target != null) return _target;
        }
        // A new scan runs at most every 2 s. It covers 13 m around the dog and accepts only items
        // within 25 m of the owner that at least partly fit.
        if (Time.time < _nextSearch) return null;
        _nextSearch = Time.time + 2f;
        var count = Physics.OverlapSphereNonAlloc(dogPosition, 13f, _nearby);
        // Starting at the radius keeps only hits closer than 13 m. Example: drops at 9 m and 4 m
        // give the 4 m one.
        var best = 13f;
        ItemDrop candidate = null;
        for (var i = 0; i < count; i++)
        {
            var collider = _nearby[i];
            if (collider == null) continue;
            var drop = collider.GetComponentInParent<ItemDrop>();
            if (!CanCollect(drop) || FitAmount(drop.m_itemData) == 0 || Vector3.Distance(owner.transform.position, drop.transform.position) > 25f) continue;
            var distance = Vector3.Distance(dogPosition, drop.transform.position);
            if (distance >= best) continue;
            best = distance;
            candidate = drop;
        }
        _target = candidate;
        _targetSince = Time.time;
        // A candidate already within 2 m is collected immediately and null is returned.
        if (_target != null && best < 2f)
        {
            TryCollect(_target);
            _target = null;
        }
        return _target;
    }

    public void NoticePickables(Player owner, Vector3 dogPosition)
    {
        // Reports the first pickable hit in collider order, not the nearest. The 30 s cooldown
        // starts only after a message is actually shown.
        if (owner == null || Time.time < _nextFindNotice || Vector3.Distance(owner.transform.position, dogPosition) > 18f) return;
        var count = Physics.OverlapSphereNonAlloc(dogPosition, 8f, _nearby);
        for (var i = 0; i < count; i++)
        {
            var collider = _nearby[i];
            if (collider == null) continue;
            var pickable = collider.GetComponentInParent<Pickable>();
            if (pickable == null || !pickable.CanBePicked()) continue;
            _nextFindNotice = Time.time + 30f;
            owner.Message(MessageHud.MessageType.TopLeft, "Хати учуял: " + pickable.GetHoverName());
            return;
        }
    }

    /// <summary>
    /// Unlike FindGroundLoot, there is no weight gate here. FitAmount returning 0 rejects items
    /// that do not fit.
    /// </summary>
    internal ItemDrop FindHuntLoot(Vector3 center, Vector3 dogPosition)
    {
        EnsureLoaded();
        if (!CanWrite) return null;
        var count = Physics.OverlapSphereNonAlloc(center, 14f, _wideNearby);
        ItemDrop best = null;
        var bestDistanceSquared = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var collider = _wideNearby[i];
            var drop = collider == null ? null : collider.GetComponentInParent<ItemDrop>();
            if (!CanCollect(drop)) continue;
            if (FitAmount(drop.m_itemData) == 0) continue;
            // Squared distance gives the same ordering as Distance without a square root.
            var distanceSquared = (drop.transform.position - dogPosition).sqrMagnitude;
            if (distanceSquared >= bestDistanceSquared) continue;
            bestDistanceSquared = distanceSquared;
            best = drop;
        }
        return best;
    }

    internal bool CollectHuntLoot(ItemDrop drop) { return TryCollect(drop); }

    internal ItemDrop FindSerpentLoot(Vector3 center, Vector3 dogPosition)
    {
        EnsureLoaded();
        if (_view == null || !CanWrite || _items.GetTotalWeight() >= MaxWeight) return null;
        var count = Physics.OverlapSphereNonAlloc(center, 35f, _wideNearby);
        ItemDrop best = null;
        var bestDistance = float.MaxValue;
        for (var i = 0; i < count; i++)
        {
            var collider = _wideNearby[i];
            var drop = collider == null ? null : collider.GetComponentInParent<ItemDrop>();
            // Only drops named by the serpent prefixes in IsSerpentLoot qualify within 35 m.
            if (!CanCollect(drop) || !IsSerpentLoot(drop)) continue;
            if (FitAmount(drop.m_itemData) == 0) continue;
            var distance = Vector3.Distance(dogPosition, drop.transform.position);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = drop;
        }
        return best;
    }

    internal bool CollectSerpentLoot(ItemDrop drop) { return IsSerpentLoot(drop) && TryCollect(drop); }
    static bool IsSerpentLoot(ItemDrop drop)
    {
        if (drop == null || drop.m_itemData == null) return false;
        // Uses the prefab name when one is set, otherwise the drop's GameObject name. The check is
        // a case-insensitive prefix test.
        var name = drop.m_itemData.m_dropPrefab == null ? drop.gameObject.name : drop.m_itemData.m_dropPrefab.name;
        return name.StartsWith("SerpentMeat", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("SerpentScale", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("TrophySerpent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only whole stacks are accepted; a harvest that would fit just partly is refused.
    /// </summary>
    internal bool CanStore(ItemDrop.ItemData item) { return CanWrite && item != null && FitAmount(item) == item.m_stack; }
    internal bool StoreHarvest(ItemDrop.ItemData item)
    {
        if (!CanStore(item)) return false;
        // A clone is stored, so the caller's item object is not placed in the backpack.
        if (!_items.AddItem(item.Clone())) return false;
        Save();
        return true;
    }

    /// <summary>
    /// Returns how many units of the stack can go in. Returns 0 for null, missing shared data, or a
    /// non-positive stack.
    /// </summary>
    int FitAmount(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0) return 0;
        // Upper bound from weight alone. It is given the stack size, the per-unit weight, the
        // current load and the 150 cap.
        var exact = DogCargoCapacity.Fit(item.m_stack, item.GetWeight() / item.m_stack, _items.GetTotalWeight(), MaxWeight);
        var low = 0;
        var high = exact;
        while (low < high)
        {
            // Rounding the midpoint up keeps the loop from stalling when high = low + 1. Example:
            // exact 10 gives values 6, then 9 or 3, and so on. This finds the largest count
            // CanAddItem accepts, assuming acceptance does not return once it fails.
            var value = low + (high - low) / 2 + 1;
            if (_items.CanAddItem(item, value)) low = value; else high = value - 1;
        }
        return low;
    }
    internal bool CollectFish(ItemDrop drop) { return TryCollectCore(drop, true); }
    bool TryCollect(ItemDrop drop) { return TryCollectCore(drop, false); }
    bool TryCollectCore(ItemDrop drop, bool fishing)
    {
        if (!CanWrite || !CanCollect(drop, fishing) || ZNetScene.instance == null) return false;
        var view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        // Requests ownership and fails for now; a later call succeeds once this peer owns the
        // drop.
        if (!view.IsOwner()) { drop.RequestOwn(); return false; }
        if (!drop.CanPickup()) return false;
        var amount = FitAmount(drop.m_itemData);
        if (amount <= 0) return false;
        var copy = drop.m_itemData.Clone();
        // Only the amount that fits is moved; the rest stays on the ground.
        copy.m_stack = amount;
        if (!_items.AddItem(copy)) return false;
        drop.m_itemData.m_stack -= amount;
        // An empty drop is destroyed. Otherwise its reduced stack is written back to its ZDO so
        // other peers see it.
        if (drop.m_itemData.m_stack <= 0) ZNetScene.instance.Destroy(drop.gameObject);
        else ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
        Save();
        return true;
    }

    bool CanCollect(ItemDrop drop, bool fishing = false)
    {
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
        var fish = drop.GetComponent<Fish>();
        // Hooked fish, fish on a float, and fish still in water are skipped. The last case does
        // not apply when fishing is true.
        if (fish != null && (fish.IsHooked() || FishingFloat.FindFloat(fish) != null || (!fishing && !fish.IsOutOfWater()))) return false;
        var droppedView = drop.GetComponent<ZNetView>();
        // Matches the unload tag written in DropAll against this dog's owner ID.
        if (_view != null && _view.IsValid() && droppedView != null && droppedView.IsValid() && droppedView.GetZDO().GetLong(UnloadOwnerKey, 0L) == _view.GetZDO().GetLong("aifriend.dog.owner", 0L)) return false;
        var item = drop.m_itemData;
        var type = item.m_shared.m_itemType;
        // Weapons and every armor slot type are never collected.
        return !item.IsWeapon() && type != ItemDrop.ItemData.ItemType.Shield && type != ItemDrop.ItemData.ItemType.Helmet
            && type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs
            && type != ItemDrop.ItemData.ItemType.Shoulder && type != ItemDrop.ItemData.ItemType.Hands;
    }
}

public sealed class CompanionDogBleeding : MonoBehaviour
{
    readonly DogBleedTimer timer = new DogBleedTimer();
    Character victim;
    Character attacker;
    ZNetView view;
    /// <summary>
    /// Marks the hit currently being applied as bleed damage, so the bite patch can ignore it. The
    /// previous value is restored afterwards, which allows nested calls.
    /// </summary>
    internal static HitData ApplyingTick;
    internal void Bite(Character target, Character source, float damage)
    {
        // A repeat bite retargets this component and feeds the same timer again.
        victim = target; attacker = source; view = target.GetComponent<ZNetView>();
        timer.Bite(Time.time, damage);
    }
    void Update()
    {
        // Removes itself once the victim dies, becomes tamed, or is no longer owned here, so only
        // the owner applies ticks.
        if (victim == null || victim.IsDead() || victim.GetHealth() <= 0f || victim.IsTamed() || view == null || !view.IsValid() || !view.IsOwner())
        {
            Destroy(this);
            return;
        }
        var damage = timer.Tick(Time.time);
        if (damage > 0f)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_point = victim.GetCenterPoint();
            // Zero stagger means bleed ticks do not interrupt the victim.
            hit.m_staggerMultiplier = 0f;
            if (attacker != null) hit.SetAttacker(attacker);
            var previous = ApplyingTick;
            ApplyingTick = hit;
            try { victim.ApplyDamage(hit, true, false); }
            finally { ApplyingTick = previous; }
        }
        // The component also removes itself once the timer reports it is finished.
        if (!timer.Active) Destroy(this);
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class HatiBiteBleedPatch
{
    [HarmonyPrefix]
    static void Prefix(Character __instance, HitData hit, out BiteState __state)
    {
        __state = new BiteState();
        // Skips bleed ticks, players, tamed targets and hits without physical damage. The bite
        // bleed therefore never restarts itself.
        if (hit == null || hit == CompanionDogBleeding.ApplyingTick || __instance.IsPlayer() || __instance.IsTamed() || hit.m_damage.GetTotalPhysicalDamage() <= 0f) return;
        var attacker = hit.GetAttacker();
        var dog = attacker == null ? null : attacker.GetComponent<CompanionDog>();
        var view = __instance.GetComponent<ZNetView>();
        if (dog == null || dog.LifeState != DogLifeState.Alive || view == null || !view.IsValid() || !view.IsOwner()) return;
        __state.Attacker = attacker;
        // Health and max health are recorded before the damage so Postfix can measure the loss.
        __state.Health = __instance.GetHealth();
        __state.MaxHealth = __instance.GetMaxHealth();
        __state.Damage = hit.GetTotalDamage();
    }
    [HarmonyPostfix]
    static void Postfix(Character __instance, BiteState __state)
    {
        // Acts only when a live dog's hit actually lowered health.
        if (__state.Attacker == null || __instance.GetHealth() >= __state.Health) return;
        var dog = __state.Attacker.GetComponent<CompanionDog>();
        if (dog != null && dog.LifeState == DogLifeState.Alive && !__state.Attacker.IsDead())
        {
            // Healing is computed from the health lost plus the dog's and the victim's health
            // values.
            var healing = DogLifesteal.Healing(__state.Health, __instance.GetHealth(), __state.Attacker.GetMaxHealth(), __state.Attacker.GetHealth(), __state.MaxHealth);
            if (healing > 0f) __state.Attacker.Heal(healing, true);
        }
        // A killed victim gets no bleed component.
        if (__instance.GetHealth() <= 0f || __instance.IsDead()) return;
        var bleeding = __instance.GetComponent<CompanionDogBleeding>();
        if (bleeding == null) bleeding = __instance.gameObject.AddComponent<CompanionDogBleeding>();
        bleeding.Bite(__instance, __state.Attacker, __state.Damage);
    }
    internal struct BiteState { internal Character Attacker; internal float Health; internal float MaxHealth; internal float Damage; }
}


[HarmonyPatch(typeof(Character), "RPC_Heal")]
internal static class HatiLivingHealPatch
{
    /// <summary>
    /// Returning false makes Harmony skip RPC_Heal, so a dog not in the Alive state cannot be
    /// healed.
    /// </summary>
    static bool Prefix(Character __instance)
    {
        var dog = __instance.GetComponent<CompanionDog>();
        return dog == null || dog.LifeState == DogLifeState.Alive;
    }
}

internal sealed class CompanionDogCatchupTimer
{
    internal const float Distance = 100f;
    internal const float DistanceSquared = Distance * Distance;
    long _startedAt = -1L;
    /// <summary>
    /// Returns true once the dog has been eligible and more than 100 m away continuously for at
    /// least 6000 units of now. Any close or ineligible update resets the count.
    /// </summary>
    internal bool Update(bool eligible, float distanceSquared, long now)
    {
        if (!eligible || distanceSquared <= DistanceSquared) { Reset(); return false; }
        // A time earlier than the recorded start, for example a clock reset, restarts the count
        // instead of giving a negative span.
        if (_startedAt < 0L || now < _startedAt) _startedAt = now;
        return now - _startedAt >= 6000L;
    }
    internal void Reset() { _startedAt = -1L; }
}
