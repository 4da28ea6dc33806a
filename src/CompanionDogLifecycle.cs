/*
 * Runs on the local client and, every few seconds, finds the local player's companion dog in the
 * networked world data and keeps it near its owner. A coroutine started on enable drops its cached
 * state whenever the world or player changes. It locates the dog by cached id, by the network
 * lookup, or by scanning every object of the dog prefab for a matching owner field. It then runs
 * the observation hooks and takes one of three paths: dungeon or interior handling, a recall after
 * the owner respawns, or catch-up teleports plus a return to the kennel. Both kinds of teleport
 * land behind the camera on dry, clear ground and wait while the dog is on screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class CompanionDogLifecycle : MonoBehaviour
    {
        /// <summary>
        /// Every physics layer except layer 2, Unity's Ignore Raycast layer; both the ground
        /// raycasts and the capsule clearance test use it.
        /// </summary>
        internal const int LandingMask = ~(1 << 2);

        /// <summary>
        /// The cached dog id below counts only while this is the current ZDOMan instance and
        /// _ownerId matches the local player; either change clears _hasDogId.
        /// </summary>
        private ZDOMan _world;
        private long _ownerId;
        private ZDOID _dogId;
        private bool _hasDogId;
        /// <summary>
        /// A separate world and owner key for position tracking, so that switching either one
        /// clears the last position, the sailing flag and any pending portal catch-up.
        /// </summary>
        private ZDOMan _positionWorld;
        private long _positionOwnerId;
        /// <summary>
        /// Owner position from the previous tick, used to spot a jump of more than 70 units between
        /// two ticks.
        /// </summary>
        private Vector3 _lastOwnerPosition; private bool _hasOwnerPosition;
        /// <summary>
        /// Network time in milliseconds at which a catch-up teleport falls due; 0 means none is
        /// scheduled.
        /// </summary>
        private long _portalCatchupAt;
        private bool _ownerWasSailing;
        /// <summary>
        /// The world in which the respawn recall was requested; Watch resets the recall when
        /// ZDOMan.instance is a different object.
        /// </summary>
        private ZDOMan _respawnWorld; private readonly DogOwnerRespawnRecall _respawnRecall = new DogOwnerRespawnRecall();
        private readonly DogStuckTimer _stuckTimer = new DogStuckTimer();
        private readonly CompanionDogCatchupTimer _distanceCatchup = new CompanionDogCatchupTimer();

        /// <summary>
        /// Uses the cached id only when the cache matches the current world and this owner, and
        /// returns GetZDO's result without trying the fallback; otherwise it asks
        /// CompanionDogNetwork.KnownDog.
        /// </summary>
        internal ZDO TrackedDog(Player owner)
        {
            return owner != null && ReferenceEquals(_world, ZDOMan.instance) && _world != null &&
                   _ownerId == owner.GetPlayerID() && _hasDogId
                ? _world.GetZDO(_dogId)
                : CompanionDogNetwork.KnownDog(owner);
        }

        internal bool IsOwnerRespawnPending(Player owner) => owner != null && _respawnRecall.IsPending(owner.GetPlayerID());

        /// <summary>
        /// Watch calls this on every tick while the local player is dead, so all timers and pending
        /// orders are cleared again each pass until respawn. A null world leaves everything
        /// untouched.
        /// </summary>
        internal void OwnerDied(long ownerId, ZDOMan world)
        {
            if (world == null) return;
            _respawnWorld = world;
            _respawnRecall.Request(ownerId);
            _portalCatchupAt = 0; _distanceCatchup.Reset(); _stuckTimer.Reset();
            _hasOwnerPosition = false; _ownerWasSailing = false;
            CompanionDogOrders orders = GetComponent<CompanionDogOrders>();
            if (orders != null) orders.CancelPending();
        }
        /// <summary>
        /// Every enable starts another Watch loop.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(Watch());
        }

        private IEnumerator Watch()
        {
            // Each pass ends with a wait: 5 s when the context is missing or no dog was found, 2 s
            // otherwise. An aborted prefab scan restarts the loop at once.
            while (true)
            {
                Player owner = Player.m_localPlayer;
                ZDOMan world = ZDOMan.instance;
                // A world change discards the recall before anything below reads it.
                if (!ReferenceEquals(_respawnWorld, world)) { _respawnRecall.Reset(); _respawnWorld = world; }
                // A recall that is not pending for the current player id is reset. A dead owner
                // re-requests it on every tick.
                if (owner != null) { if (!_respawnRecall.IsPending(owner.GetPlayerID())) _respawnRecall.Reset(); if (owner.IsDead()) OwnerDied(owner.GetPlayerID(), world); }
                // Any missing singleton drops the cached dog and both timers, then waits 5 s.
                if (owner == null || world == null || ZNet.instance == null || EnvMan.instance == null)
                {
                    _world = null; _hasDogId = false;
                    _distanceCatchup.Reset();
                    _stuckTimer.Reset();
                    yield return new WaitForSeconds(5f); continue;
                }
                if (!ReferenceEquals(_world, world) || _ownerId != owner.GetPlayerID())
                {
                    _world = world; _ownerId = owner.GetPlayerID(); _hasDogId = false; _distanceCatchup.Reset(); _stuckTimer.Reset();
                }
                if (!ReferenceEquals(_positionWorld, world) || _positionOwnerId != owner.GetPlayerID())
                {
                    _positionWorld = world; _positionOwnerId = owner.GetPlayerID(); _hasOwnerPosition = false; _ownerWasSailing = false; _portalCatchupAt = 0;
                }
                // Milliseconds of network time; _portalCatchupAt, catchupAt and huntUntil are all
                // compared in this unit.
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
                bool sailing = CompanionShipPassenger.GetOwnerShip(owner) != null;
                // Only the tick that starts sailing arms this. TryCatchUp refuses to teleport
                // while the owner is aboard, so the trigger usually fires after landing, e.g.
                // boarding at 100000 makes it due at 106000.
                if (sailing && !_ownerWasSailing) _portalCatchupAt = now + 6000;
                _ownerWasSailing = sailing;
                // A jump of over 70 units between ticks about 2 s apart, while not sailing, is
                // treated as portal travel, and catch-up falls due 12 s later.
                if (_hasOwnerPosition && Vector3.Distance(_lastOwnerPosition, owner.transform.position) > 70f &&
                    !sailing)
                    _portalCatchupAt = now + 12000;
                _lastOwnerPosition = owner.transform.position; _hasOwnerPosition = true;
                ZDO dog = _hasDogId ? world.GetZDO(_dogId) : null;
                if (dog == null) dog = CompanionDogNetwork.KnownDog(owner);
                // No dog found by id or network lookup, so the loop scans every dog-prefab object
                // and waits 5 s afterwards.
                if (dog == null)
                {
                    _distanceCatchup.Reset();
                    _stuckTimer.Reset();
                    _hasDogId = false;
                    List<ZDO> dogs = new List<ZDO>();
                    int index = 0;
                    // The iterative query returns false until it has finished, and one frame is
                    // yielded per batch. The scan stops if the world or the local player changes
                    // in between.
                    while (!world.GetAllZDOsWithPrefabIterative("AIFriend_Hati", dogs, ref index))
                    {
                        if (!ReferenceEquals(ZDOMan.instance, world) || !ReferenceEquals(Player.m_localPlayer, owner)) break;
                        yield return null;
                    }
                    if (!ReferenceEquals(ZDOMan.instance, world) || !ReferenceEquals(Player.m_localPlayer, owner)) continue;
                    for (int i = 0; i < dogs.Count; i++)
                    {
                        // The first object whose owner field equals this player is taken and its
                        // id cached for later ticks.
                        if (dogs[i] != null && dogs[i].GetLong("aifriend.dog.owner", 0L) == _ownerId)
                        {
                            dog = dogs[i];
                            _dogId = dog.m_uid;
                            _hasDogId = true;
                            break;
                        }
                    }
                }
                // Only a dog this client may control gets the work below; otherwise control is
                // requested and the timers are cleared so they cannot fire on stale data.
                if (dog != null && CompanionDogOrders.CanControl(dog, owner))
                {
                    HatiBaseArea.Observe(dog, owner);
                    CompanionDogProgression.Observe(dog, owner);
                    HatiMount.ObservePeak(dog, owner);
                    ReturnAtDawnIfReady(dog, owner);
                    dog.Set("aifriend.dog.waitOutside", owner.InInterior());
                    // Dungeon travel or being indoors suspends every catch-up trigger. A pending
                    // respawn recall takes priority over catch-up and the kennel return.
                    if (HatiDungeonTravel.Update(dog, owner) || owner.InInterior())
                    {
                        _portalCatchupAt = 0;
                        _distanceCatchup.Reset();
                        _stuckTimer.Reset();
                    }
                    else if (!TryRespawnRecall(dog, owner))
                    {
                        TryCatchUp(dog, owner, now);
                        MaybeReturnToKennel(dog, owner);
                    }
                }
                else
                {
                    CompanionDogNetwork.Request(owner, dog);
                    _distanceCatchup.Reset();
                    _stuckTimer.Reset();
                }
                yield return new WaitForSeconds(dog == null ? 5f : 2f);
            }
        }

        /// <summary>
        /// With a loaded dog, the dawn return is handed to it. Otherwise the state is written
        /// straight into the ZDO: alive, standing, in Follow mode, with catch-up due 60 s later and
        /// health at half of max but at least 15. For example, max 100 gives 50 and max 20 gives
        /// 15.
        /// </summary>
        private static void ReturnAtDawnIfReady(ZDO zdo, Player owner)
        {
            if (!HatiDawnReturnPoint.TryResolve(zdo, owner, out Vector3 point)) return;
            CompanionDog dog = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            if (!HatiDawnRecovery.Ready(zdo, EnvMan.instance, ZNet.instance.GetTimeSeconds())) return;
            if (dog != null) dog.ReturnAtDawn(point);
            else
            {
                zdo.SetPosition(point);
                zdo.Set("aifriend.dog.life", (int)DogLifeState.Alive);
                HatiDawnRecovery.Clear(zdo);
                zdo.Set(ZDOVars.s_sleeping, false); zdo.Set(ZDOVars.s_patrol, false);
                zdo.Set("aifriend.dog.restPose", (int)DogRestPose.Standing);
                zdo.Set("aifriend.dog.mode", (int)DogMode.Follow);
                zdo.Set("aifriend.dog.catchupAt",
                    (long)(ZNet.instance.GetTimeSeconds() * 1000d) + 60000);
                float max = CompanionDogProgression.Observe(zdo, owner).Health;
                zdo.Set(ZDOVars.s_maxHealth, max);
                zdo.Set(ZDOVars.s_health, Mathf.Max(15f, max * .5f));
            }
            owner.Message(MessageHud.MessageType.TopLeft, "Хати вернулся домой.");
        }

        /// <summary>
        /// Returns false only when no recall is pending, so catch-up and the kennel return run. Any
        /// pending recall makes it return true, and a visible dog, no landing spot or a refused
        /// recall keep it pending for the next tick.
        /// </summary>
        private bool TryRespawnRecall(ZDO zdo, Player owner)
        {
            if (!_respawnRecall.IsPending(owner.GetPlayerID())) return false;
            if (owner.IsDead()) return true;
            // A dog that is not alive cancels the recall outright.
            if (zdo.GetInt("aifriend.dog.life", 0) != 0) { _respawnRecall.Reset(); return true; }
            if (!_respawnRecall.Ready(owner.GetPlayerID(), true, owner.IsTeleporting() || owner.InCutscene(),
                owner.IsOnGround(), owner.IsSwimming(), CompanionShipPassenger.GetOwnerShip(owner) != null))
                return true;
            CompanionDog dog = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            if (IsDogInCameraView(dog)) return true;
            if (!TryFindLanding(owner, out Vector3 landing)) return true;
            if (dog != null)
            {
                if (!dog.RecallAfterOwnerRespawn(owner, landing)) return true;
            }
            else
            {
                zdo.Set("aifriend.dog.mode", (int)DogMode.Follow);
                zdo.Set("aifriend.dog.boardRequested", false);
                zdo.Set(ZDOVars.s_patrol, false);
                zdo.SetPosition(landing);
            }
            CompanionDogOrders orders = GetComponent<CompanionDogOrders>();
            if (orders != null) orders.CancelPending();
            // A successful recall clears every catch-up trigger so it is not followed by a second
            // teleport.
            zdo.Set("aifriend.dog.catchupAt", 0L);
            zdo.Set("aifriend.dog.awayFromBase", false);
            _portalCatchupAt = 0;
            _distanceCatchup.Reset(); _stuckTimer.Reset();
            _respawnRecall.Reset();
            return true;
        }

        /// <summary>
        /// Both timers are updated on every call, even when not following, so they can reset. A
        /// teleport needs a due portal time, a due per-dog catchupAt, a due distance timer, or the
        /// stuck timer. Stuck counts only in Follow mode for a loaded dog that is grounded, dry,
        /// not attacking, not aboard, without a target and beyond 15 units (225 is 15 squared).
        /// </summary>
        private void TryCatchUp(ZDO zdo, Player owner, long now)
        {
            DogMode mode = (DogMode)zdo.GetInt("aifriend.dog.mode", 0);
            bool following = !owner.IsDead() && zdo.GetInt("aifriend.dog.life", 0) == 0 &&
                             (mode == DogMode.Follow || mode == DogMode.Hunt || mode == DogMode.Gather ||
                              mode == DogMode.Fish);
            float distanceSq = (zdo.GetPosition() - owner.transform.position).sqrMagnitude;
            // A hunt that is still running keeps the distance timer from counting.
            bool hunting = mode == DogMode.Hunt && now < zdo.GetLong("aifriend.dog.huntUntil", 0L);
            bool farFollow = _distanceCatchup.Update(following && !hunting, distanceSq, now);
            CompanionDog localDog = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            Humanoid localHumanoid = localDog == null ? null : localDog.GetComponent<Humanoid>();
            MonsterAI localAI = localDog == null ? null : localDog.GetComponent<MonsterAI>();
            Vector3 position = zdo.GetPosition();
            bool stuck = _stuckTimer.Update(following && mode == DogMode.Follow && localDog != null && localHumanoid != null &&
                localHumanoid.IsOnGround() && !localHumanoid.IsSwimming() && !localHumanoid.InAttack() &&
                !localDog.IsAboard && localAI != null && localAI.GetTargetCreature() == null && distanceSq > 225f,
                position.x, position.y, position.z, now);
            if (!following) return;
            long teleportAt = zdo.GetLong("aifriend.dog.catchupAt", 0L);
            bool portalDue = _portalCatchupAt > 0 && now >= _portalCatchupAt;
            bool timerDue = teleportAt > 0 && now >= teleportAt;
            if (!portalDue && !timerDue && !farFollow && !stuck) return;
            // The owner must stand on ground, not swim and not be aboard; the triggers stay armed
            // for a later tick.
            if (!owner.IsOnGround() || owner.IsSwimming() || CompanionShipPassenger.GetOwnerShip(owner) != null) return;
            if (localDog != null && localDog.IsAboard) return;
            // Within 50 units and not stuck, the dog has caught up by itself, so every trigger is
            // cancelled without a teleport.
            if (Vector3.Distance(zdo.GetPosition(), owner.transform.position) < 50f && !stuck)
            {
                _portalCatchupAt = 0;
                _distanceCatchup.Reset();
                _stuckTimer.Reset();
                zdo.Set("aifriend.dog.catchupAt", 0L);
                return;
            }
            // A visible dog or no landing spot leaves the triggers armed and retries on the next
            // tick.
            if (IsDogInCameraView(localDog)) return;
            if (!TryFindLanding(owner, out Vector3 landing)) return;
            if (localDog != null) localDog.TeleportNearOwner(landing); else zdo.SetPosition(landing);
            _portalCatchupAt = 0;
            _distanceCatchup.Reset();
            _stuckTimer.Reset();
            zdo.Set("aifriend.dog.catchupAt", 0L);
        }

        /// <summary>
        /// A null dog counts as unseen, so an unloaded dog's ZDO can be moved freely. Each
        /// renderer's bounds grow by 1 unit per side, and particle renderers are ignored.
        /// </summary>
        private static bool IsDogInCameraView(CompanionDog dog)
        {
            if (dog == null) return false;
            GameCamera gameCamera = GameCamera.instance;
            Camera camera = gameCamera == null ? null : gameCamera.GetComponent<Camera>();
            // Without a valid camera the visibility result is unknown. Fail closed
            // so dialogue/load screens never become teleport cover.
            if (camera == null || !camera.isActiveAndEnabled) return true;
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(camera);
            Renderer[] renderers = dog.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer is ParticleSystemRenderer) continue;
                Bounds bounds = renderer.bounds;
                bounds.Expand(1f);
                // AABB intersection is conservative: edge/corner overlap counts as visible.
                if (GeometryUtility.TestPlanesAABB(planes, bounds)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tries up to nine points behind the camera: 4, 8 and 12 units back, each straight behind
        /// and 3 units to either side, at the owner's height. With the camera at x 0, z 0 looking
        /// along +z, the first point is 4 units toward -z. Points more than 30 units from the owner
        /// are skipped (900 is 30 squared).
        /// </summary>
        private static bool TryFindLanding(Player owner, out Vector3 landing)
        {
            landing = Vector3.zero;
            if (owner == null || owner.InInterior()) return false;
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null) return false;
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera == null || !camera.isActiveAndEnabled) return false;
            Transform view = camera.transform;
            CompanionDog localDog = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            CompanionDogLifecycle lifecycle = Plugin.Instance == null
                ? null : Plugin.Instance.GetComponent<CompanionDogLifecycle>();
            ZDO trackedDog = lifecycle == null ? null : lifecycle.TrackedDog(owner);
            // The capsule is shaped with the loaded dog's rotation, else the tracked ZDO's, else
            // the owner's.
            Quaternion rotation = localDog != null
                ? localDog.transform.rotation : trackedDog != null ? trackedDog.GetRotation() : owner.transform.rotation;
            Vector3 origin = view.position;
            Vector3 look = view.forward;
            Vector3 back = -Vector3.ProjectOnPlane(look, Vector3.up);
            // A camera pointing almost straight up or down has no usable horizontal back
            // direction.
            if (back.sqrMagnitude < .01f) return false;
            back.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, back);
            Vector3 ownerPosition = owner.transform.position;
            Vector3 anchor = new Vector3(origin.x, ownerPosition.y, origin.z);
            for (int distanceIndex = 0; distanceIndex < 3; distanceIndex++)
            {
                float distance = 4f + distanceIndex * 4f;
                for (int sideIndex = 0; sideIndex < 3; sideIndex++)
                {
                    float sideDistance = sideIndex == 0 ? 0f : sideIndex == 1 ? -3f : 3f;
                    Vector3 candidate = anchor + back * distance + side * sideDistance;
                    if ((candidate - ownerPosition).sqrMagnitude > 900f) continue;
                    // Casts from 4 units above the point for 9 units, covering 4 above to 5 below,
                    // and checks hits nearest first.
                    RaycastHit[] hits = Physics.RaycastAll(candidate + Vector3.up * 4f, Vector3.down, 9f,
                        LandingMask, QueryTriggerInteraction.Ignore);
                    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        RaycastHit hit = hits[i];
                        if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null ||
                            hit.collider.GetComponentInParent<Ship>() != null) continue;
                        if (ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel) continue;
                        // Rejects slopes steeper than about 49 degrees and ground more than 3
                        // units above or below the owner.
                        if (Vector3.Dot(hit.normal, Vector3.up) < .65f || Mathf.Abs(hit.point.y - ownerPosition.y) > 3f) continue;
                        Vector3 point = hit.point + Vector3.up * .25f;
                        HatiBody.CapsuleAt(point, rotation, out Vector3 bottom, out Vector3 top, out float radius);
                        // The whole capsule, radius included, must lie at least 0.25 units behind
                        // the camera plane so the dog appears out of view.
                        if (Mathf.Max(Vector3.Dot(bottom - origin, look), Vector3.Dot(top - origin, look)) + radius >= -.25f)
                            continue;
                        if (Physics.CheckCapsule(bottom, top, radius, LandingMask,
                                QueryTriggerInteraction.Ignore))
                            continue;
                        landing = point;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A zero kennel position means no kennel. Once the owner has been over 70 units away, the
        /// flag is set; the return fires when the owner is back within 25 on foot and the living
        /// dog is within 40 of the kennel. The gap between 70 and 25 keeps the flag from toggling.
        /// </summary>
        private static void MaybeReturnToKennel(ZDO zdo, Player owner)
        {
            Vector3 kennel = zdo.GetVec3("aifriend.dog.kennel", Vector3.zero);
            if (kennel == Vector3.zero) return;
            float ownerDistance = Vector3.Distance(owner.transform.position, kennel);
            if (ownerDistance > 70f)
            {
                if (!zdo.GetBool("aifriend.dog.awayFromBase", false))
                    zdo.Set("aifriend.dog.awayFromBase", true);
                return;
            }
            if (ownerDistance > 25f || !zdo.GetBool("aifriend.dog.awayFromBase", false) ||
                !owner.IsOnGround() || CompanionShipPassenger.GetOwnerShip(owner) != null ||
                zdo.GetInt("aifriend.dog.life", 0) != 0 ||
                Vector3.Distance(zdo.GetPosition(), kennel) > 40f)
                return;
            DogMode mode = (DogMode)zdo.GetInt("aifriend.dog.mode", 0);
            // Stationary modes already keep the dog home, so only the flag is cleared.
            if (mode == DogMode.Stay || mode == DogMode.Kennel || mode == DogMode.Guard ||
                mode == DogMode.Home || mode == DogMode.Away)
            {
                zdo.Set("aifriend.dog.awayFromBase", false);
                return;
            }
            CompanionDog dog = Plugin.Instance == null ? null : Plugin.Instance.FindOwnedDog(owner);
            if (dog == null) return;
            Humanoid humanoid = dog.GetComponent<Humanoid>();
            if (humanoid == null || BaseAI.FindClosestEnemy(humanoid, kennel, 30f) != null) return;
            // Needs a loaded dog with no enemy within 30 units of the kennel, and the flag clears
            // only if the mode change succeeds.
            if (dog.SetMode(owner, DogMode.Kennel)) zdo.Set("aifriend.dog.awayFromBase", false);
        }
    }
}
