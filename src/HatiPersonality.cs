/*
 * Drives the companion wolf's peaceful behaviour near its owner: stepping out of the owner's path,
 * standing aside while the owner builds, a timed reunion greeting, and lying beside a burning fire
 * pit or hearth close to the saved home point. Each activity moves one shared marker GameObject,
 * and Approach walks the AI to it, then holds still and sets a rest pose. Only the ZNetView owner
 * acts, and greeting times are kept in the dog's ZDO as milliseconds of network time. LateUpdate
 * separately warns about enemies the owner isn't facing, and CancelActivity clears all activity
 * flags together.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Tag component on the marker, which lets CheckBlockedOrder tell a navigation goal apart from
    /// any other follow target.
    /// </summary>
    public sealed class HatiNavigationGoal : MonoBehaviour { }

    public sealed class HatiPersonality : MonoBehaviour
    {
        /// <summary>
        /// These ZDO keys hold millisecond timestamps: the last time the owner was within 30 m, the
        /// pending greeting (set 120 s or 180 s ahead and cleared to 0 after greeting), and the
        /// earliest next greeting.
        /// </summary>
        internal const string NearKey = "aifriend.dog.lastNearOwner";
        internal const string GreetingKey = "aifriend.dog.greetingUntil";
        internal const string NextGreetingKey = "aifriend.dog.nextGreeting";
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
        /// <summary>
        /// Unlike GroundMask, this leaves out terrain, so the clearance test counts only pieces and
        /// static geometry.
        /// </summary>
        private static readonly int ObstacleMask = LayerMask.GetMask("piece", "Default", "static_solid");
        private readonly DogPersonalityRules rules = new DogPersonalityRules();
        /// <summary>
        /// Buffer reused by OverlapSphereNonAlloc; any colliders beyond the first 96 in the search
        /// sphere are ignored.
        /// </summary>
        private readonly Collider[] fires = new Collider[96];
        internal bool Yielding => yielding;
        internal bool Holding { get; private set; }
        /// <summary>
        /// True only after the dog has reached its fire spot.
        /// </summary>
        internal bool RestingAtFire => byFire && Holding;
        private CompanionDog dog;
        private Character wolf;
        private MonsterAI ai;
        private ZNetView view;
        private HatiHabits speech;
        private GameObject marker;
        private Fireplace fire;
        /// <summary>
        /// arrivedAt is -1 until the dog reaches the marker.
        /// </summary>
        private float nextFireSearch, nextWarningScan, gazeUntil, arrivedAt = -1f;
        private Vector3 gaze;
        private bool building, byFire, greeting, yielding;
        private float yieldUntil, nextYield;
        private Vector3 builderAnchor, builderForward;
        private bool ownerWasSleeping;
        private float activityUntil;

        private void Awake()
        {
            dog = GetComponent<CompanionDog>(); wolf = GetComponent<Character>(); ai = GetComponent<MonsterAI>(); view = GetComponent<ZNetView>(); speech = GetComponent<HatiHabits>();
        }

        /// <summary>
        /// Every behaviour needs all the components plus network ownership, so only one client
        /// steers the wolf.
        /// </summary>
        private bool Authority() => dog != null && wolf != null && ai != null && view != null && view.IsValid() && view.IsOwner();
        /// <summary>
        /// Sets the greeting 120000 ms (two minutes) ahead; does nothing without ownership.
        /// </summary>
        internal void QueueReunion() { if (Authority() && ZNet.instance != null) dog.GetZdo().Set(GreetingKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 120000L); }

        internal void ObserveOwner(Player owner)
        {
            if (!Authority()) return; ZDO z = dog.GetZdo();
            if (z == null || ZNet.instance == null) return;
            long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            // Only the dog's own owner updates the greeting state.
            if (owner != null && owner.GetPlayerID() == dog.OwnerId)
            {
                // A dead owner sets the greeting 180 s ahead instead of the usual 120 s.
                if (owner.IsDead()) z.Set(GreetingKey, now + 180000L);
                else if ((owner.transform.position - transform.position).sqrMagnitude <= 900f)
                {
                    // Within 30 m (900 = 30²), a greeting is queued when
                    // DogPersonalityRules.Reunion accepts the gap since NearKey, but not while the
                    // owner sleeps or on the first call after waking. NearKey is refreshed either
                    // way.
                    if (!owner.IsSleeping() && !ownerWasSleeping && DogPersonalityRules.Reunion(now, z.GetLong(NearKey, 0L))) z.Set(GreetingKey, now + 120000L);
                    z.Set(NearKey, now);
                }
                // Stored after the check above, so the first call after waking still sees the
                // owner as having slept.
                ownerWasSleeping = owner.IsSleeping();
            }
            HatiMount mount = GetComponent<HatiMount>();
            // Any of these drops the current activity. A mode other than Follow is tolerated only
            // while yielding.
            if (owner == null || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() || owner.InInterior() || dog.LifeState != DogLifeState.Alive || (dog.Mode != DogMode.Follow && !yielding) || dog.IsAboard || wolf.IsDead() || wolf.InWater() || owner.InWater() || (mount != null && (mount.IsRidden || mount.WaitingOutside))) Cancel();
        }

        internal bool TryActivity(Player owner, Character enemy, bool busy)
        {
            if (!Authority() || owner == null || owner.IsDead() || owner.GetPlayerID() != dog.OwnerId) { Cancel(); return false; }
            // Safe means no enemy passed in, no AI target, no attack in progress, at least 30%
            // health, no attack in the last 15 s, and no enemy within 20 m of either the dog or
            // the owner.
            bool safe = enemy == null && !ai.HaveTarget() && !wolf.InAttack() && wolf.GetHealthPercentage() >= .3f &&
                wolf.GetTimeSinceLastAttack() > 15f && !BaseAI.HaveEnemyInRange(wolf, transform.position, 20f) && !BaseAI.HaveEnemyInRange(wolf, owner.transform.position, 20f);
            HatiMount mount = GetComponent<HatiMount>();
            // Both must be on dry, outdoor ground, with no ship, boarding or ride in progress.
            bool onLand = wolf.IsOnGround() && !wolf.InWater() && owner.IsOnGround() && !owner.InWater() && !owner.IsTeleporting() && !owner.InCutscene() && !owner.InInterior() && !Character.InInterior(transform.position) && !dog.IsAboard && CompanionShipPassenger.GetOwnerShip(owner) == null && (mount == null || !mount.IsRidden && !mount.WaitingOutside);
            // Yielding is checked before the other activities; when it returns true, nothing else
            // runs this call.
            if (TryYield(owner, safe && onLand && !busy)) return true;
            if (!DogPersonalityRules.MayWander(dog.Mode, safe, onLand, busy) || owner.IsCrouching() || Vector3.Distance(transform.position, owner.transform.position) > 20f) { Cancel(); return false; }

            ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
            bool ownerBuilding = weapon?.m_shared?.m_buildPieces != null;
            // Standing means speed under about 0.35 m/s (0.12 is that squared) and almost no move
            // input.
            bool standing = owner.GetVelocity().sqrMagnitude < .12f && owner.GetMoveDir().sqrMagnitude < .01f;
            bool stationary = rules.Stationary(Time.time, standing);
            if (ownerBuilding)
            {
                // The dog keeps its build spot while the owner stays within 2 m (4 = 2²) of where
                // building began and faces within about 45° of the same direction (dot ≥ 0.7).
                if (building && (owner.transform.position - builderAnchor).sqrMagnitude <= 4f && Vector3.Dot(owner.transform.forward, builderForward) >= .7f) return Approach(false);
                CancelActivity();
                // Tries a point 5 m behind and 4 m to the right of the owner, then the mirrored
                // point on the left; if neither works, the dog does nothing this call.
                if (!TrySafePoint(owner.transform.position - owner.transform.forward * 5f + owner.transform.right * 4f, out Vector3 buildPoint) &&
                    !TrySafePoint(owner.transform.position - owner.transform.forward * 5f - owner.transform.right * 4f, out buildPoint)) return false;
                SetMarker(buildPoint); building = true; builderAnchor = owner.transform.position; builderForward = owner.transform.forward;
                Explain("Строй спокойно. Я постою в стороне.", false);
                return Approach(false);
            }
            if (building) CancelActivity();
            // A moving owner also pushes any fire search back by at least 10 s.
            if (!standing) { CancelActivity(); nextFireSearch = Mathf.Max(nextFireSearch, Time.time + 10f); return false; }

            ZDO z = dog.GetZdo();
            long now = ZNet.instance == null ? 0L : (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            // A greeting starts only when the rules allow it and the dog is within 12 m. It
            // targets a spot 3 m behind and 2 m right of the owner, and it gives up after 12 s.
            if (!greeting && DogPersonalityRules.CanGreet(now, z.GetLong(GreetingKey, 0L), z.GetLong(NextGreetingKey, 0L)) && Vector3.Distance(transform.position, owner.transform.position) <= 12f)
            {
                if (TrySafePoint(owner.transform.position - owner.transform.forward * 3f + owner.transform.right * 2f, out Vector3 p))
                { CancelActivity(); SetMarker(p); greeting = true; activityUntil = Time.time + 12f; }
            }
            if (greeting)
            {
                if (Time.time >= activityUntil) { CancelActivity(); return false; }
                // On arrival the dog looks toward the owner's eyes for 2 s, clears GreetingKey,
                // blocks the next greeting for 120 s, speaks and ends the activity. While it is
                // still walking this returns true, so the caller treats the dog as busy.
                if (Approach(false)) { if (Holding) {
                    gaze = (owner.GetEyePoint() - HatiHeadPoint.Get(wolf) - Vector3.up * .5f).normalized; gazeUntil = Time.time + 2f;
                    z.Set(GreetingKey, 0L); z.Set(NextGreetingKey, now + 120000L); if (speech != null) speech.Say(Random.value < .5f ? "Живой. Ну и хорошо. Больше так не пропадай." : "Наконец-то твой запах. Я уже начал скучать.", true); CancelActivity(); } return true; }
            }
            // Fire resting needs a stationary owner within 20 m of a saved home point; a zero
            // vector counts as no home.
            Vector3 home = z.GetVec3("aifriend.dog.home", Vector3.zero);
            if (!stationary || home == Vector3.zero || Vector3.Distance(owner.transform.position, home) > 20f) { CancelActivity(); return false; }
            if (byFire)
            {
                // The fire is dropped when it goes out, when 30 s pass without arriving (once
                // holding, this timeout no longer applies), or when the owner moves more than 12 m
                // from the spot; the next search then waits 30 s.
                if (fire == null || !fire.IsBurning() || (!Holding && Time.time >= activityUntil) || Vector3.Distance(marker.transform.position, owner.transform.position) > 12f) { CancelActivity(); nextFireSearch = Time.time + 30f; return false; }
                return Approach(true);
            }
            if (Time.time < nextFireSearch) return false;
            // Searches run at most once every 10 s.
            nextFireSearch = Time.time + 10f;
            int count = Physics.OverlapSphereNonAlloc(owner.transform.position, 10f, fires);
            for (int i = 0; i < count; i++)
            {
                Fireplace f = fires[i] == null ? null : fires[i].GetComponentInParent<Fireplace>();
                if (f == null || !f.IsBurning() || Vector3.Distance(f.transform.position, home) > 20f) continue;
                // Only objects whose lowercase name starts with fire_pit or hearth qualify.
                string n = f.gameObject.name.ToLowerInvariant(); if (!n.StartsWith("fire_pit") && !n.StartsWith("hearth")) continue;
                // If the owner stands on the fire itself, the owner's right is used instead.
                Vector3 side = owner.transform.position - f.transform.position; side.y = 0f; if (side.sqrMagnitude < .01f) side = owner.transform.right;
                // The owner-to-fire direction is rotated 90° about up. For example, an owner due
                // east of the fire gives a spot 4.5 m south, or north as a fallback.
                side = Quaternion.AngleAxis(90f, Vector3.up) * side.normalized;
                if (!TrySafePoint(f.transform.position + side * 4.5f, out Vector3 spot) && !TrySafePoint(f.transform.position - side * 4.5f, out spot)) continue;
                // The spot must lie between 3 m and 12 m from the owner.
                if (Vector3.Distance(spot, owner.transform.position) < 3f || Vector3.Distance(spot, owner.transform.position) > 12f) continue;
                SetMarker(spot); byFire = true; fire = f; activityUntil = Time.time + 30f;
                if (speech != null) speech.Say("У огня хорошо. Полежу рядом, а ты занимайся своим.", false);
                return Approach(true);
            }
            return false;
        }

        private bool TryYield(Player owner, bool allowed)
        {
            bool modeAllows = dog.Mode == DogMode.Follow || HatiPointWaiting.IsPointMode(dog.Mode);
            if (!allowed || !modeAllows || dog.LifeState != DogLifeState.Alive) { if (yielding) CancelActivity(); return false; }
            // An active yield lasts up to 4 s and ends early once the owner is more than 6 m away.
            if (yielding) { if (Time.time >= yieldUntil || Vector3.Distance(owner.transform.position, transform.position) > 6f) { CancelActivity(); return false; } return Approach(false); }
            if (Time.time < nextYield) return false;
            // Ignores the owner when the height difference is over 1.5 m.
            Vector3 toDog = transform.position - owner.transform.position; if (Mathf.Abs(toDog.y) > 1.5f) return false; toDog.y = 0f;
            Vector3 dir = owner.GetMoveDir(); dir.y = 0f;
            // Yields only when the dog is within 3 m horizontally and the owner's move input
            // points toward it within about 57° (dot ≥ 0.55).
            if (toDog.sqrMagnitude > 9f || dir.sqrMagnitude < .01f || Vector3.Dot(dir.normalized, toDog.normalized) < .55f) return false;
            // The 8 s cooldown starts even if no side point is found below.
            nextYield = Time.time + 8f;
            // This is perpendicular to the movement. For example, moving along +z (0,0,1) gives
            // side (1,0,0), so the dog steps 3 m along +x, or along -x as a fallback.
            Vector3 side = new Vector3(dir.z, 0f, -dir.x).normalized;
            if (!TrySafePoint(transform.position + side * 3f, out Vector3 point) && !TrySafePoint(transform.position - side * 3f, out point)) return false;
            CancelActivity(); SetMarker(point); yielding = true; yieldUntil = Time.time + 4f; return Approach(false);
        }

        private bool TrySafePoint(Vector3 desired, out Vector3 point)
        {
            point = desired;
            // Casts 4 m down from 2 m above the desired point, so the ground may be up to 2 m
            // above or below it.
            if (!Physics.Raycast(desired + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, GroundMask, QueryTriggerInteraction.Ignore)) return false;
            // Rejects slopes steeper than about 45° (normal.y < 0.7) and any hit on a character,
            // ship or fireplace.
            if (hit.normal.y < .7f || hit.collider == null || hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<Ship>() != null || hit.collider.GetComponentInParent<Fireplace>() != null) return false;
            point = hit.point;
            // Also rejects interiors, points below water level, and points where a capsule from
            // 0.2 m to 2.85 m above the ground (centres at 1.05 and 2, radius 0.85) touches an
            // obstacle.
            if (Character.InInterior(point) || (ZoneSystem.instance != null && point.y < ZoneSystem.instance.m_waterLevel) ||
                Physics.CheckCapsule(point + Vector3.up * 1.05f, point + Vector3.up * 2f, .85f, ObstacleMask, QueryTriggerInteraction.Ignore)) return false;
            // The last requirement is a navmesh path from the dog's current position.
            return Pathfinding.instance != null && Pathfinding.instance.HavePath(transform.position, point, ai.m_pathAgentType);
        }

        private void SetMarker(Vector3 point)
        {
            // The marker is created on first use and shared by all activities; moving it resets
            // the arrival time.
            if (marker == null) { marker = new GameObject("Hati peaceful activity"); marker.AddComponent<HatiNavigationGoal>(); }
            marker.transform.position = point; arrivedAt = -1f;
        }

        private bool Approach(bool rest)
        {
            if (marker == null) return false;
            // Within 2 m counts as arrived.
            Holding = Vector3.Distance(transform.position, marker.transform.position) <= 2f;
            // Once arrived, the follow target is cleared so the AI stops chasing the marker;
            // HoldIdle depends on this null target.
            ai.SetFollowTarget(Holding ? null : marker); ai.ResetPatrolPoint();
            if (!Holding) { arrivedAt = -1f; SetPose(DogRestPose.Standing); return true; }
            ai.StopMoving(); wolf.SetMoveDir(Vector3.zero); wolf.SetRun(false);
            if (arrivedAt < 0f) arrivedAt = Time.time;
            // When resting, the pose is standing for the first 60 s, sitting until 180 s, then
            // sleeping; 100 s after arrival, for example, gives Sitting.
            SetPose(!rest ? DogRestPose.Standing : Time.time - arrivedAt < 60f ? DogRestPose.Standing : Time.time - arrivedAt < 180f ? DogRestPose.Sitting : DogRestPose.Sleeping);
            return true;
        }
        private void SetPose(DogRestPose pose) { HatiRestPresentation p = GetComponent<HatiRestPresentation>(); if (p != null) p.SetPose(pose); }
        /// <summary>
        /// Besides clearing the activity, this resets motion tracking and gaze and delays the fire
        /// search by at least 30 s.
        /// </summary>
        internal void Cancel() { CancelActivity(); rules.ResetMotion(); gazeUntil = 0f; nextFireSearch = Mathf.Max(nextFireSearch, Time.time + 30f); }
        private void CancelActivity()
        {
            // Standing is only forced when something was active.
            bool wasActive = building || byFire || greeting || yielding || Holding;
            // The follow target is cleared only if it still points at the marker, so other targets
            // are left alone.
            if (ai != null && marker != null && ai.GetFollowTarget() == marker) ai.SetFollowTarget(null);
            Holding = byFire = greeting = yielding = building = false;
            fire = null; arrivedAt = -1f; if (wasActive && Authority()) SetPose(DogRestPose.Standing);
        }
        /// <summary>
        /// Speaks only when rules.Explain(Time.time) allows it.
        /// </summary>
        internal void Explain(string line, bool important = true) { if (speech != null && rules.Explain(Time.time)) speech.Say(line, important); }

        internal void CheckBlockedOrder()
        {
            // Outside a point order, the stuck tracker is fed zero distance and no goal.
            if (!Authority() || dog.LifeState != DogLifeState.Alive || !HatiPointWaiting.IsPointMode(dog.Mode) ||
                dog.IsAboard || wolf.InWater() || ai.HaveTarget()) { rules.Stuck(Time.time, 0f, false); return; }
            GameObject target = ai.GetFollowTarget(); bool toGoal = target != null && target.GetComponent<HatiNavigationGoal>() != null;
            // rules.Stuck gets the distance to a HatiNavigationGoal target; when it returns true,
            // the dog says the path is blocked.
            if (rules.Stuck(Time.time, toGoal ? Vector3.Distance(transform.position, target.transform.position) : 0f, toGoal) && speech != null)
                speech.Say("Путь закрыт. Покажи другое место или позови меня.", true);
        }

        private void LateUpdate()
        {
            if (!Authority() || dog.LifeState != DogLifeState.Alive || wolf.IsDead()) return;
            Player owner = dog.OwnerId == 0 ? null : Player.GetPlayer(dog.OwnerId);
            if (owner == null || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() || owner.InInterior() || dog.IsAboard || wolf.InAttack() || ai.HaveTarget()) return;
            HatiMount m = GetComponent<HatiMount>(); if (m != null && (m.IsRidden || m.WaitingOutside) || wolf.InWater()) return;
            // The enemy scan runs at most once a second.
            if (Time.time >= nextWarningScan)
            {
                // nearest starts at 400 = 20², so only enemies within 20 m of the owner count.
                nextWarningScan = Time.time + 1f; Character danger = null; float nearest = 400f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Skips the dog itself, players, dead or tamed characters, characters without
                    // MonsterAI, and anything not hostile to the owner.
                    if (c == null || c == wolf || c.IsPlayer() || c.IsDead() || c.GetHealth() <= 0f || c.IsTamed() || c.GetComponent<MonsterAI>() == null || !BaseAI.IsEnemy(c, owner)) continue;
                    float d = (c.transform.position - owner.transform.position).sqrMagnitude;
                    Vector3 toEnemy = c.transform.position - owner.transform.position; toEnemy.y = 0f;
                    // Picks the closest enemy beyond 5 m (25 = 5²) that the dog can see and that
                    // lies more than about 75° from the owner's look direction (dot < 0.25).
                    if (d < nearest && d > 25f && ai.CanSeeTarget(c) && Vector3.Dot(owner.GetLookDir(), toEnemy.normalized) < .25f) { danger = c; nearest = d; }
                }
                // Warns only when the dog is within 20 m of the owner and rules.Warning allows it;
                // the dog then looks toward the enemy's head for 3 s.
                if (danger != null && Vector3.Distance(transform.position, owner.transform.position) <= 20f && rules.Warning(Time.time))
                {
                    gaze = (HatiHeadPoint.Get(danger) - HatiHeadPoint.Get(wolf)).normalized; gazeUntil = Time.time + 3f;
                    // A crouching owner gets the head turn but no speech or growl.
                    if (!owner.IsCrouching() && speech != null)
                    {
                        Vector3 v = danger.transform.position - owner.transform.position;
                        // The enemy is behind when it is more than 120° from the owner's forward
                        // (dot < -0.5); otherwise the sign along the owner's right decides between
                        // right and left.
                        string side = Vector3.Dot(owner.transform.forward, v.normalized) < -.5f ? "Сзади" : Vector3.Dot(owner.transform.right, v) > 0f ? "Справа" : "Слева";
                        speech.Say(side + " кто-то недобрый. Я его вижу.", true); speech.Growl();
                    }
                }
            }
            // The gaze is applied every frame until gazeUntil, independent of the once-a-second
            // scan.
            if (Time.time < gazeUntil) wolf.SetLookDir(gaze, .2f);
        }

        internal bool HoldIdle()
        {
            // Holds still only after Approach has arrived and cleared the follow target; any
            // target, attack or water lets idle movement run.
            if (!Authority() || !Holding || dog.LifeState != DogLifeState.Alive || (dog.Mode != DogMode.Follow && !yielding) ||
                dog.IsAboard || ai.HaveTarget() || ai.GetFollowTarget() != null || wolf.InAttack() || wolf.InWater()) return false;
            ai.StopMoving(); wolf.SetMoveDir(Vector3.zero); wolf.SetRun(false); return true;
        }
        /// <summary>
        /// Disabling the component cancels any activity.
        /// </summary>
        private void OnDisable() { Cancel(); }
        /// <summary>
        /// The marker is a separate scene object, so it has to be destroyed along with this
        /// component.
        /// </summary>
        private void OnDestroy() { if (marker != null) Object.Destroy(marker); }
    }
}
