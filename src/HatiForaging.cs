/*
 * Drives the companion's foraging while it is in Fish or Gather mode and nothing else needs it: it
 * picks the nearest reachable fish or edible plant, steers the MonsterAI toward it through a
 * marker object, and stores the catch in the dog's backpack. Tick is the single gate, and any
 * failed condition calls Cancel, which clears the targets and destroys the marker. FishTick and
 * PlantTick search every 2 s, drop a target after a timeout, and skip that target for 20 s.
 * SwimmingDepth and PursuitPoint are read from outside Tick and only answer while a Tick ran
 * within the last 0.75 s. A Harmony postfix keeps the ground-tilt normal of mounted characters at
 * unit length.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    sealed class HatiForaging
    {
        readonly CompanionDog dog; readonly Humanoid wolf; readonly MonsterAI ai; readonly ZNetView view;
        /// <summary>
        /// Reused buffer for Physics.OverlapSphereNonAlloc, so colliders past the 96th in the
        /// search sphere are not considered.
        /// </summary>
        readonly Collider[] plants = new Collider[96];
        /// <summary>
        /// failedFish and failedPlant hold the last target that timed out or became ineligible; the
        /// Eligible checks reject it until the matching retry time passes.
        /// </summary>
        Fish fish; Pickable plant; GameObject marker; Fish failedFish; Pickable failedPlant;
        /// <summary>
        /// All of these are Time.time stamps. lastTick lets SwimmingDepth and PursuitPoint tell
        /// whether Tick is still being called.
        /// </summary>
        float fishRetryAfter, plantRetryAfter, nextSearch, targetSince, lastTick, nextFishNotice, nextPlantNotice;
        /// <summary>
        /// Set during a fish search when some accessible fish did not fit in the backpack; it
        /// chooses which of the two notices the dog says.
        /// </summary>
        bool fishCargoBlocked;
        /// <summary>
        /// Kept from the last Tick so that SwimmingDepth, PursuitPoint and CollectFish can re-check
        /// the owner without being passed one.
        /// </summary>
        Player activeOwner;
        internal float DiveDepth { get; private set; }
        internal bool Active { get { return fish != null || plant != null; } }

        internal HatiForaging(CompanionDog dog, Humanoid wolf, MonsterAI ai, ZNetView view)
        { this.dog = dog; this.wolf = wolf; this.ai = ai; this.view = view; }

        /// <summary>
        /// Returns true while a fish or plant is being pursued, and false when foraging is not
        /// allowed or nothing was found.
        /// </summary>
        internal bool Tick(Player owner, Character enemy, bool retreat, bool groundLoot)
        {
            activeOwner = owner;
            lastTick = Time.time;
            HatiMount mount = dog.GetComponent<HatiMount>();
            bool canForage = owner != null && !owner.IsDead() && !owner.IsTeleporting() && !owner.InCutscene()
                && !owner.InInterior() && view != null && view.IsValid() && view.IsOwner()
                && dog.LifeState == DogLifeState.Alive && !dog.IsAboard
                && (mount == null || (!mount.IsRidden && !mount.WaitingOutside))
                && enemy == null && !ai.HaveTarget() && !retreat && !groundLoot
                && dog.Backpack != null && dog.Backpack.IsReadable && !dog.Backpack.IsFull
                && CompanionShipPassenger.GetOwnerShip(owner) == null
                && (dog.Mode == DogMode.Fish || dog.Mode == DogMode.Gather);
            // Cancelling here keeps the marker from being left as the AI's follow target once
            // foraging stops.
            if (!canForage) { Cancel(); return false; }
            return dog.Mode == DogMode.Fish ? FishTick(owner) : PlantTick(owner);
        }

        /// <summary>
        /// Deepens the swim depth only while a fish target is live and Tick ran within 0.75 s. For
        /// example, with normal 1.0 and DiveDepth 2.5 the result is 2.5; otherwise normal is
        /// returned unchanged.
        /// </summary>
        internal float SwimmingDepth(float normal)
        {
            HatiMount mount = dog.GetComponent<HatiMount>();
            return activeOwner != null && !activeOwner.IsDead() && !activeOwner.IsTeleporting()
                && !activeOwner.InCutscene() && !activeOwner.InInterior() && !dog.IsAboard
                && (mount == null || (!mount.IsRidden && !mount.WaitingOutside))
                && CompanionShipPassenger.GetOwnerShip(activeOwner) == null && fish != null && dog.Mode == DogMode.Fish
                && dog.LifeState == DogLifeState.Alive && view != null && view.IsValid() && view.IsOwner()
                && !ai.HaveTarget() && Time.time - lastTick < 0.75f
                ? Mathf.Max(normal, DiveDepth) : normal;
        }

        bool EligibleFish(Fish candidate, Player owner)
        {
            return AccessibleFish(candidate, owner) && dog.Backpack.CanStore(FishItem(candidate));
        }
        /// <summary>
        /// Accepts a fish that is not the recently failed one, is not hooked or near a float, and
        /// is not indoors. It must also sit between 0.5 above and 4 below the water level and
        /// within 30 m of the owner. With water at 30 a fish at y 27 gives depth 3 and passes,
        /// while y 25 gives 5 and fails.
        /// </summary>
        bool AccessibleFish(Fish candidate, Player owner)
        {
            if (owner == null || candidate == null || candidate == failedFish && Time.time < fishRetryAfter
                || candidate.IsHooked() || FishingFloat.FindFloat(candidate) != null || Character.InInterior(candidate.transform.position)) return false;
            ZNetView view = candidate.GetComponent<ZNetView>();
            ItemDrop.ItemData item = FishItem(candidate);
            if (view == null || !view.IsValid() || item == null) return false;
            // Uses the global sea level when ZoneSystem exists and the wolf's own liquid level
            // otherwise.
            float water = ZoneSystem.instance == null ? wolf.GetLiquidLevel() : ZoneSystem.instance.m_waterLevel;
            float depth = water - candidate.transform.position.y;
            return depth >= -0.5f && depth <= 4f && Vector3.Distance(owner.transform.position, candidate.transform.position) <= 30f;
        }

        /// <summary>
        /// A fish carrying its own ItemDrop yields that drop's item data directly. Otherwise the
        /// pickup prefab's item is cloned with its stack set to m_pickupItemStackSize, and null is
        /// returned when neither exists.
        /// </summary>
        internal static ItemDrop.ItemData FishItem(Fish candidate)
        {
            if (candidate == null) return null;
            ItemDrop drop = candidate.GetComponent<ItemDrop>();
            if (drop != null) return drop.m_itemData;
            if (candidate.m_pickupItem == null || candidate.m_pickupItemStackSize <= 0) return null;
            ItemDrop template = candidate.m_pickupItem.GetComponent<ItemDrop>();
            if (template == null || template.m_itemData == null) return null;
            ItemDrop.ItemData clone = template.m_itemData.Clone(); clone.m_stack = candidate.m_pickupItemStackSize;
            return clone;
        }

        bool FishTick(Player owner)
        {
            plant = null;
            // A target held longer than 25 s, or no longer eligible, is blacklisted for 20 s.
            // Cancel also destroys the marker, and a fresh search can pick another fish in the
            // same tick.
            if (fish != null && (Time.time - targetSince > 25f || !EligibleFish(fish, owner))) { failedFish = fish; fishRetryAfter = Time.time + 20f; Cancel(); }
            if (fish == null && Time.time >= nextSearch)
            {
                nextSearch = Time.time + 2f; fishCargoBlocked = false;
                // Starting at 30 limits the pick to fish within 30 m of the wolf, on top of the 30
                // m owner limit.
                float nearest = 30f;
                foreach (IMonoUpdater update in Fish.Instances)
                {
                    // Fish.Instances holds IMonoUpdater entries; a failed cast gives null, which
                    // AccessibleFish rejects.
                    Fish candidate = update as Fish;
                    if (!AccessibleFish(candidate, owner)) continue;
                    if (!dog.Backpack.CanStore(FishItem(candidate))) { fishCargoBlocked = true; continue; }
                    float d = Vector3.Distance(wolf.transform.position, candidate.transform.position);
                    if (d < nearest) { nearest = d; fish = candidate; }
                }
                // Reset even when nothing was found, so a new target's timeout always counts from
                // its own search.
                targetSince = Time.time;
            }
            if (fish == null)
            {
                DiveDepth = 0f;
                // The notice repeats at most every 20 s while no fish is available.
                if (Time.time >= nextFishNotice && Plugin.Instance != null)
                {
                    nextFishNotice = Time.time + 20f;
                    Plugin.Instance.DogSay(dog, fishCargoBlocked
                        ? "Вижу рыбу, но карман её не вмещает. Забери часть вещей — продолжу ловить."
                        : "Не вижу доступной рыбы рядом. Подойди к воде: ищу в 30 м, на глубине до 4 м.");
                }
                return false;
            }
            Vector3 point = fish.transform.position;
            float water = wolf.GetLiquidLevel();
            // Aims the dive 0.35 below the fish, clamped between the normal swim depth and 4.5.
            // With water at 30 and the fish at 28, the value is 2.35. On land it is 0.
            DiveDepth = wolf.IsSwimming() ? Mathf.Clamp(water - point.y + 0.35f, wolf.m_swimDepth, 4.5f) : 0f;
            Follow(point);
            Vector3 mouth = wolf.transform.position + Vector3.up * 0.35f;
            // The reach is measured from a point 0.35 above the wolf and needs both distance
            // within 1.65 and an unobstructed line.
            if (Vector3.Distance(mouth, point) <= 1.65f && ClearReach(mouth, point, fish.transform))
            {
                ItemDrop drop = fish.GetComponent<ItemDrop>();
                // The marker is kept for reuse, and the next search waits 1 s.
                if (CollectFish(fish, drop)) { CancelTarget(); nextSearch = Time.time + 1f; }
            }
            return true;
        }

        /// <summary>
        /// Fish with an ItemDrop go through the backpack's own CollectFish. Other fish need ZDO
        /// ownership first: the first call only claims it and returns false, so the catch completes
        /// on a later tick.
        /// </summary>
        bool CollectFish(Fish candidate, ItemDrop drop)
        {
            if (!EligibleFish(candidate, activeOwner)) return false;
            if (drop != null) return dog.Backpack.CollectFish(drop);
            ZNetView view = candidate.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return false;
            if (!view.IsOwner()) { view.ClaimOwnership(); return false; }
            ItemDrop.ItemData item = FishItem(candidate);
            // Eligibility and storage are checked again before Destroy, so the fish is only
            // removed after its item was stored.
            if (!EligibleFish(candidate, activeOwner) || !dog.Backpack.StoreHarvest(item)) return false;
            // ZNetScene.Destroy removes the networked object for every client, not just locally.
            ZNetScene.instance.Destroy(candidate.gameObject);
            return true;
        }

        /// <summary>
        /// Repeats Tick's gate and also requires that the marker is still the follow target. It
        /// outputs the fish position and returns true only when the line to a point 0.6 above the
        /// target is clear.
        /// </summary>
        internal bool PursuitPoint(out Vector3 point)
        {
            point = Vector3.zero;
            if (fish == null || marker == null || ai.GetFollowTarget() != marker || Time.time - lastTick >= 0.75f
                || dog.Mode != DogMode.Fish || activeOwner == null || !EligibleFish(fish, activeOwner)
                || activeOwner.IsDead() || activeOwner.IsTeleporting() || activeOwner.InCutscene()
                || activeOwner.InInterior() || dog.LifeState != DogLifeState.Alive || dog.IsAboard
                || ai.HaveTarget() || view == null || !view.IsValid() || !view.IsOwner()) return false;
            HatiMount mount = dog.GetComponent<HatiMount>();
            if ((mount != null && (mount.IsRidden || mount.WaitingOutside))
                || CompanionShipPassenger.GetOwnerShip(activeOwner) != null) return false;
            point = fish.transform.position;
            Vector3 target = point + Vector3.up * 0.6f;
            if (!wolf.IsSwimming())
            {
                float water = ZoneSystem.instance == null ? wolf.GetLiquidLevel() : ZoneSystem.instance.m_waterLevel;
                // On land, a wolf more than 2 m above the water gives no pursuit point.
                if (wolf.transform.position.y - water > 2f) return false;
                // Raises the aim to at least the water surface so the line is not traced from
                // shore into the ground.
                target.y = Mathf.Max(point.y, water) + 0.6f;
            }
            return ClearReach(wolf.transform.position + Vector3.up * 0.6f, target, fish.transform);
        }

        /// <summary>
        /// Only pickables without extra drops whose item prefab name is in this berry and mushroom
        /// list count as edible.
        /// </summary>
        internal static bool EdiblePlant(Pickable candidate)
        {
            if (candidate == null || candidate.m_itemPrefab == null || !candidate.CanBePicked()
                || (candidate.m_extraDrops != null && !candidate.m_extraDrops.IsEmpty())) return false;
            string n = candidate.m_itemPrefab.name;
            return n == "Raspberry" || n == "Blueberries" || n == "Cloudberry"
                || n == "Mushroom" || n == "MushroomYellow" || n == "MushroomBlue"
                || n == "MushroomJotunPuffs" || n == "MushroomMagecap";
        }

        /// <summary>
        /// A null candidate is rejected by EdiblePlant before any member access. The plant must
        /// also be within 25 m of the owner, be networked, and have an item that fits in the
        /// backpack.
        /// </summary>
        bool EligiblePlant(Pickable candidate, Player owner)
        {
            if (!EdiblePlant(candidate) || candidate == failedPlant && Time.time < plantRetryAfter
                || Vector3.Distance(owner.transform.position, candidate.transform.position) > 25f
                || Character.InInterior(candidate.transform.position)) return false;
            ZNetView view = candidate.GetComponent<ZNetView>();
            ItemDrop drop = candidate.m_itemPrefab.GetComponent<ItemDrop>();
            return view != null && view.IsValid() && drop != null && dog.Backpack.CanStore(HarvestItem(candidate));
        }

        bool PlantTick(Player owner)
        {
            fish = null;
            DiveDepth = 0f;
            // Plants use an 18 s timeout, followed by the same 20 s skip as fish.
            if (plant != null && (Time.time - targetSince > 18f || !EligiblePlant(plant, owner)))
            { failedPlant = plant; plantRetryAfter = Time.time + 20f; Cancel(); }
            if (plant == null && Time.time >= nextSearch)
            {
                nextSearch = Time.time + 2f;
                // Searches a 13 m sphere around the wolf, and the nearest eligible plant inside it
                // wins.
                int count = Physics.OverlapSphereNonAlloc(wolf.transform.position, 13f, plants);
                float nearest = 13f;
                for (int i = 0; i < count; i++)
                {
                    // Colliders often belong to child objects, so the Pickable is looked up in the
                    // parents.
                    Pickable candidate = plants[i] == null ? null : plants[i].GetComponentInParent<Pickable>();
                    if (!EligiblePlant(candidate, owner)) continue;
                    float d = Vector3.Distance(wolf.transform.position, candidate.transform.position);
                    if (d < nearest) { nearest = d; plant = candidate; }
                }
                targetSince = Time.time;
            }
            if (plant == null)
            {
                if (Time.time >= nextPlantNotice && Plugin.Instance != null)
                {
                    nextPlantNotice = Time.time + 30f;
                    Plugin.Instance.DogSay(dog, "Не нашёл доступных ягод или грибов рядом. Поищем в другом месте.");
                }
                return false;
            }
            Follow(plant.transform.position);
            // Picking needs the wolf within 2 m and a clear line from 0.6 above the wolf to 0.3
            // above the plant.
            if (Vector3.Distance(wolf.transform.position, plant.transform.position) <= 2f
                && ClearReach(wolf.transform.position + Vector3.up * 0.6f, plant.transform.position + Vector3.up * 0.3f, plant.transform))
            {
                ZNetView view = plant.GetComponent<ZNetView>();
                // Returning true keeps the pursuit alive until ownership arrives on a later tick.
                if (!view.IsOwner()) { view.ClaimOwnership(); return true; }
                ItemDrop.ItemData item = HarvestItem(plant);
                // EdiblePlant is checked again because CanBePicked can change between the search
                // and the pick.
                if (EdiblePlant(plant) && dog.Backpack.StoreHarvest(item))
                {
                    plant.SetPicked(true);
                    // The picked state is set locally and then broadcast by RPC so that every
                    // client sees the plant picked.
                    if (view.IsValid()) view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
                    CancelTarget(); nextSearch = Time.time + 0.75f;
                }
            }
            return true;
        }
        /// <summary>
        /// Clones the prefab's item and sets its stack to m_amount, scaled by Game.ScaleDrops
        /// unless m_dontScale is set. The stack never drops below m_minAmountScaled; for example,
        /// if scaling gave 0 with a minimum of 1, the stack is 1.
        /// </summary>
        static ItemDrop.ItemData HarvestItem(Pickable candidate)
        {
            ItemDrop.ItemData item = candidate.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            int amount = candidate.m_amount;
            if (!candidate.m_dontScale && Game.instance != null) amount = Mathf.Max(candidate.m_minAmountScaled, Game.instance.ScaleDrops(candidate.m_itemPrefab, amount));
            item.m_stack = amount;
            return item;
        }
        /// <summary>
        /// Casts from origin to target while ignoring triggers. Hits on the dog's own hierarchy or
        /// on the target's hierarchy are skipped, and any other hit blocks the reach.
        /// </summary>
        bool ClearReach(Vector3 origin, Vector3 target, Transform source)
        {
            Vector3 delta = target - origin;
            RaycastHit[] hits = Physics.RaycastAll(origin, delta.normalized, delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(dog.transform) || hit.collider.transform.IsChildOf(source)) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) return false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the marker on first use, moves it to the point, and makes it the AI's follow
        /// target. The patrol point is reset on every call.
        /// </summary>
        void Follow(Vector3 point)
        {
            if (marker == null)
            {
                marker = new GameObject("Hati harvest target");
                marker.AddComponent<HatiNavigationGoal>();
            }
            marker.transform.position = point;
            if (ai.GetFollowTarget() != marker) ai.SetFollowTarget(marker);
            ai.ResetPatrolPoint();
        }
        /// <summary>
        /// Clears only the targets and depth, and keeps the marker for the next pursuit.
        /// </summary>
        void CancelTarget() { fish = null; plant = null; DiveDepth = 0f; }
        internal void Cancel()
        {
            CancelTarget();
            if (marker != null)
            {
                // The follow target is only cleared while it is still the marker, so a target set
                // elsewhere is left alone.
                if (ai != null && ai.GetFollowTarget() == marker) ai.SetFollowTarget(null);
                UnityEngine.Object.Destroy(marker); marker = null;
            }
        }
    }

    /// <summary>
    /// Runs after Character.UpdateGroundTilt and normalizes the tilt normal only for characters
    /// that carry a HatiMount.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateGroundTilt")]
    static class HatiGroundTiltPatch
    {
        static void Postfix(Character __instance, ref Vector3 ___m_groundTiltNormal)
        {
            if (__instance.GetComponent<HatiMount>() == null) return;
            ___m_groundTiltNormal = UnitNormal(___m_groundTiltNormal);
        }

        /// <summary>
        /// A normal whose squared length is 1e-6 or less becomes straight up; for example, (0,0,0)
        /// becomes up and (0,2,0) becomes (0,1,0).
        /// </summary>
        internal static Vector3 UnitNormal(Vector3 normal)
        {
            return normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        }
    }
}
