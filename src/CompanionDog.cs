/*
 * Runs a tamed companion creature on top of the game's MonsterAI. It keeps owner, mode, life
 * state, command points and deadlines in keys on the networked ZDO, so the state is shared through
 * the network object while only the view owner writes it. Player commands (Initialize, SetMode,
 * StayAt, MarkPrey, TakeAimedPrey, Feed, Revive and the point markers) check the caller and write
 * those keys. Update then walks a priority chain on a 0.25 or 1 second cadence: life state, owner
 * sleep, riding, respawn wait, hunt loot, sea retrieval, travel, unload, threat selection,
 * foraging and finally a follow target. Point destinations are lazily created marker GameObjects
 * that the AI follows, and OnDisable destroys them. ApplyLifeState hides or freezes the body for
 * downed, waiting-for-dawn and sheltered states; Update calls it every frame and FixedUpdate calls
 * it while sheltered.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class CompanionDog : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys shared with other classes in the assembly. The time-valued ones hold
        /// network-clock milliseconds: HuntUntil is set to GetTimeSeconds()*1000 plus 120000, and
        /// CatchupAt is set to the same clock plus 60000 or reset to 0.
        /// </summary>
        internal const string DownPointKey = "aifriend.dog.downPoint";
        internal const string FoodTierKey = "aifriend.dog.foodTier";
        internal const string OwnerKey = "aifriend.dog.owner";
        internal const string HuntUntilKey = "aifriend.dog.huntUntil";
        /// <summary>
        /// Range in metres for aim raycasts and prey marking. Update also reuses it as the chase
        /// distance while the dog is defending its owner.
        /// </summary>
        internal const float HuntAimDistance = 200f;
        internal const string ModeKey = "aifriend.dog.mode";
        internal const string BoardKey = "aifriend.dog.boardRequested";
        internal const string LifeKey = "aifriend.dog.life";
        internal const string DownUntilKey = "aifriend.dog.downUntil";
        internal const string ReturnDayKey = "aifriend.dog.returnDay";
        internal const string HomeKey = "aifriend.dog.home";
        internal const string CatchupAtKey = "aifriend.dog.catchupAt";
        /// <summary>
        /// Written only when Guard mode is entered, from the dog's own position at that moment.
        /// Update reads it as the centre of the 25 m threat scan.
        /// </summary>
        private const string GuardPointKey = "aifriend.dog.guardPoint";
        internal const string StayPointKey = "aifriend.dog.stayPoint";
        internal const string AwayPointKey = "aifriend.dog.awayPoint";
        internal const string UnloadPointKey = "aifriend.dog.unloadPoint";
        internal const string KennelKey = "aifriend.dog.kennel";
        internal const string AwayFromBaseKey = "aifriend.dog.awayFromBase";

        private ZNetView _view;
        private Humanoid _wolf;
        private MonsterAI _ai;
        private CompanionShipPassenger _passenger;
        private CompanionDogBackpack _backpack;
        /// <summary>
        /// Time.time at which the next decision tick may run. Setting it to 0, as SetMode and
        /// ResumeAfterRide do, makes the very next Update decide immediately.
        /// </summary>
        private float _nextUpdate;
        private float _nextWarning;
        private float _nextPet;
        private readonly HatiDownedMotion _downedMotion = new HatiDownedMotion();
        private readonly DogIdlePoseTimer _idlePoseTimer = new DogIdlePoseTimer();
        private readonly DogRestTimer _restTimer = new DogRestTimer();
        private readonly HatiRestMotion _restMotion = new HatiRestMotion();
        private readonly DogRestTimer _sleepRestTimer = new DogRestTimer();
        private readonly DogFoodRegeneration _foodRegen = new DogFoodRegeneration();
        private readonly HatiShelterMotion _shelterMotion = new HatiShelterMotion();
        /// <summary>
        /// The pose most recently pushed to HatiRestPresentation, so SetPose is only called when
        /// the timer produces a different pose.
        /// </summary>
        private DogRestPose _idlePose;
        private float _nextSleepDamageLog;
        private float _nextRestDiagnostic;
        private bool _targetErrorLogged;
        /// <summary>
        /// Prey ordered by the owner; _huntUntil is its local Time.time deadline, 120 s after
        /// marking, mirrored in the ZDO under HuntUntilKey as network milliseconds.
        /// </summary>
        private Character _huntTarget;
        private float _huntUntil;
        /// <summary>
        /// A loot run after a kill: it is active while the mode stays equal to _huntLootMode, and
        /// the start and last-loot times drive its 35 s, 12 s and 4 s limits.
        /// </summary>
        private bool _huntLootActive;
        private DogMode _huntLootMode;
        private Vector3 _huntDeathPoint;
        private float _huntLootStarted;
        private float _huntLastLoot;
        private GameObject _huntLootMarker;
        /// <summary>
        /// Snapshots taken in Awake of every child renderer and collider and their original enabled
        /// flags, so unhiding restores each one to its own starting state instead of forcing it on.
        /// </summary>
        private Renderer[] _renderers;
        private Collider[] _colliders;
        private bool[] _rendererWasEnabled;
        private bool[] _colliderWasEnabled;
        /// <summary>
        /// Cached hidden state; ApplyLifeState only loops over renderers and colliders when this
        /// changes.
        /// </summary>
        private bool _hidden;
        /// <summary>
        /// Serpent loot retrieval from a ship: started by StartSerpentRetrieval, limited to 45 s in
        /// total and to 5 s without finding loot.
        /// </summary>
        private bool _seaRetrieval;
        private float _seaRetrievalStarted;
        private float _seaLastLoot;
        private Vector3 _serpentDeathPoint;
        private GameObject _seaMarker;
        private GameObject _unloadMarker;
        private GameObject _kennelMarker;
        private GameObject _commandMarker;
        /// <summary>
        /// Set by RequestUnload and held only in this component, not in the ZDO; UpdateUnload
        /// clears it once the backpack is empty.
        /// </summary>
        private bool _unloadRequested;
        /// <summary>
        /// Created on first use by UpdateForaging, so CancelForaging, FishingDepth and
        /// FishingPursuit must all tolerate null.
        /// </summary>
        private HatiForaging forage;
        /// <summary>
        /// Until this Time.time, Update ticks every 0.25 s instead of 1 s; commands set it 2 s
        /// ahead.
        /// </summary>
        private float fastDecisionUntil;
        /// <summary>
        /// MonsterAI.SetTarget(Character) resolved once through Harmony reflection. If it isn't
        /// found this is null and Update skips the native target assignment.
        /// </summary>
        private static readonly MethodInfo SetTargetMethod = AccessTools.Method(
            typeof(MonsterAI),
            "SetTarget",
            new[] { typeof(Character) });

        /// <summary>
        /// Claims an unowned creature for a player. It succeeds only on the view owner, for a
        /// living player with a positive id, and only while OwnerKey is still 0, so a second call
        /// on a claimed dog returns false. It writes the owner, progression, Follow mode, no
        /// boarding and Alive, then tames at level 1, scales health to the owner and follows the
        /// player.
        /// </summary>
        public bool Initialize(Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || owner.IsDead() || owner.GetPlayerID() <= 0L
                || zdo == null || _view == null || !_view.IsOwner()
                || _wolf == null || _ai == null || zdo.GetLong(OwnerKey, 0L) != 0L)
                return false;

            zdo.Set(OwnerKey, owner.GetPlayerID());
            CompanionDogProgression.Initialize(zdo, owner);
            zdo.Set(ModeKey, (int)DogMode.Follow);
            zdo.Set(BoardKey, false);
            zdo.Set(LifeKey, (int)DogLifeState.Alive);
            _wolf.SetTamed(true);
            _wolf.SetLevel(1);
            MatchOwnerHealth(owner);
            _ai.SetFollowTarget(owner.gameObject);
            _ai.ResetPatrolPoint();
            return true;
        }

        /// <summary>
        /// Validates and applies a mode order, then clears every running activity so the new mode
        /// starts clean. It returns false for non-owners, non-view-owners, a dog that isn't Alive,
        /// or point modes with no stored point. The order of steps matters: FinishSerpentRetrieval
        /// clears the follow target, so the new target has to be set after it.
        /// </summary>
        public bool SetMode(Player owner, DogMode mode)
        {
            ZDO zdo = GetZdo();
            // A stored kennel point turns a Home order into Kennel. This runs before validation,
            // so Home with no kennel falls through to the Home point check below.
            if (mode == DogMode.Home && zdo != null && zdo.GetVec3(KennelKey, Vector3.zero) != Vector3.zero) mode = DogMode.Kennel;
            // The range check treats every valid order as lying numerically between Follow and
            // Fish in DogMode.
            if (owner == null || zdo == null || _view == null || !_view.IsOwner()
                || _wolf == null || _ai == null || owner.GetPlayerID() != OwnerId || mode < DogMode.Follow
                || mode > DogMode.Fish || LifeState != DogLifeState.Alive)
                return false;

            // Vector3.zero means the point was never set, so a point placed exactly at the world
            // origin counts as missing as well.
            if (mode == DogMode.Kennel && zdo.GetVec3(KennelKey, Vector3.zero) == Vector3.zero) return false;
            if (mode == DogMode.Home && zdo.GetVec3(HomeKey, Vector3.zero) == Vector3.zero) return false;
            ResetRest();
            ResetIdlePose();
            CancelForaging();
            var personality = GetComponent<HatiPersonality>();
            if (personality != null) personality.Cancel();
            FinishHuntLoot();
            _unloadRequested = false;
            ClearUnloadMarker();
            FinishSerpentRetrieval();
            _huntTarget = null;
            ClearHuntDeadline();
            ClearNativeCombatTarget();
            // Gives two seconds of fast 0.25 s ticks and forces an immediate tick, so the dog
            // reacts to the order at once.
            fastDecisionUntil = Time.time + 2f;
            _nextUpdate = 0f;
            // Read before ModeKey is overwritten, so the spoken line below plays only on a real
            // change of mode.
            DogMode previousMode = Mode;
            // The Guard point is where the dog stands now. The Away point is 10 m behind the
            // owner: with the owner at (0,0,0) facing +z it is (0,0,-10).
            if (mode == DogMode.Guard) zdo.Set(GuardPointKey, transform.position);
            if (mode == DogMode.Away)
                zdo.Set(AwayPointKey, owner.transform.position - owner.transform.forward * 10f);
            zdo.Set(CatchupAtKey, 0L);
            zdo.Set(ModeKey, (int)mode);
            // Stay defaults to the dog's current position; StayAt overwrites this with a chosen
            // point.
            if (mode == DogMode.Stay)
                zdo.Set(StayPointKey, transform.position);
            // Guard and Stay get no follow target, Kennel follows the kennel marker, Home and Away
            // follow the shared command marker, and the travelling modes follow the owner.
            GameObject target = mode == DogMode.Guard || mode == DogMode.Stay ? null : mode == DogMode.Kennel ? GetKennelMarker(zdo) : mode == DogMode.Home || mode == DogMode.Away ? GetCommandMarker(zdo, mode) : owner.gameObject;
            _ai.SetFollowTarget(target);
            // With no target, modes that HatiPointWaiting treats as point modes clear the patrol
            // point; any other mode anchors a patrol point at the current spot.
            if (target == null && !HatiPointWaiting.IsPointMode(mode)) _ai.SetPatrolPoint();
            else _ai.ResetPatrolPoint();
            if (previousMode != mode && Plugin.Instance != null)
            {
                // One spoken line per mode; the last branch covers Kennel, the only remaining mode
                // that can reach here.
                string line = mode == DogMode.Follow ? "Я рядом."
                    : mode == DogMode.Stay ? "Останусь в указанном месте."
                    : mode == DogMode.Guard ? "Посторожу это место."
                    : mode == DogMode.Hunt ? "Покажи, кого взять."
                    : mode == DogMode.Gather ? "Поищу, что нам пригодится."
                    : mode == DogMode.Fish ? "Пойду за рыбой. Сухим не обещаю вернуться."
                    : mode == DogMode.Home ? "Возвращаюсь домой."
                    : mode == DogMode.Away ? "Ладно, отойду."
                    : "Пойду к будке отдохнуть.";
                Plugin.Instance.DogSay(this, line);
            }
            return true;
        }

        /// <summary>
        /// Reuses SetMode(Stay) for validation and cleanup, then replaces the stay point with the
        /// given one. The dog then walks to it through the command marker instead of standing
        /// still. The ZDO can't be null here, because SetMode has already succeeded.
        /// </summary>
        internal bool StayAt(Player owner, Vector3 point)
        {
            if (!SetMode(owner, DogMode.Stay)) return false;

            var zdo = GetZdo();
            zdo.Set(StayPointKey, point);
            ClearNativeCombatTarget();
            _ai.SetFollowTarget(GetCommandMarker(zdo, DogMode.Stay));
            _ai.ResetPatrolPoint();
            return true;
        }

        /// <summary>
        /// Returns true when unloading has taken the body this tick. It runs when unloading was
        /// requested explicitly, or automatically when the backpack is full in a travelling mode.
        /// The owner must be off any ship and within 45 m of the point, and the dog must not be
        /// aboard. For example, with the unload point unset, Home at (100,0,100) and the owner 30 m
        /// away, the dog walks to Home and drops its items once it is within 3.5 m.
        /// </summary>
        private bool UpdateUnload(Player owner)
        {
            if (_backpack == null || !_backpack.HasItems)
            {
                _unloadRequested = false;
                ClearUnloadMarker();
                return false;
            }
            if (!_unloadRequested && (!_backpack.IsFull || !IsFollowing))
            {
                ClearUnloadMarker();
                return false;
            }
            ZDO zdo = GetZdo();
            if (zdo == null || IsAboard || CompanionShipPassenger.GetOwnerShip(owner) != null) { ClearUnloadMarker(); return false; }
            // The nested lookup makes the Home point the fallback when no unload point was marked.
            Vector3 point = zdo.GetVec3(UnloadPointKey, zdo.GetVec3(HomeKey, Vector3.zero));
            if (point == Vector3.zero) { ClearUnloadMarker(); return false; }
            if (Vector3.Distance(owner.transform.position, point) > 45f)
            {
                ClearUnloadMarker();
                return false;
            }

            if (_unloadMarker == null)
            {
                _unloadMarker = new GameObject("Hati unload target");
                _unloadMarker.AddComponent<HatiNavigationGoal>();
            }
            _unloadMarker.transform.position = point;
            // Re-issues the follow target only when it differs, so the AI is not given the same
            // target again every tick.
            if (_ai.GetFollowTarget() != _unloadMarker) _ai.SetFollowTarget(_unloadMarker);
            if (Vector3.Distance(transform.position, point) <= 3.5f)
            {
                // Items are dropped 0.8 m above the point; if some remain, the request stays set
                // and the next tick tries again.
                _backpack.DropAll(point + Vector3.up * 0.8f);
                if (!_backpack.HasItems)
                {
                    _unloadRequested = false;
                    ClearUnloadMarker();
                }
            }
            return true;
        }

        /// <summary>
        /// Releases the AI's follow target only if it still points at this marker, so a target set
        /// elsewhere is left alone.
        /// </summary>
        private void ClearUnloadMarker()
        {
            if (_unloadMarker == null) return;
            if (_ai != null && _ai.GetFollowTarget() == _unloadMarker) _ai.SetFollowTarget(null);
            UnityEngine.Object.Destroy(_unloadMarker);
            _unloadMarker = null;
        }

        /// <summary>
        /// Meal tier stored in the ZDO and clamped to 0–3; Feed refuses a meal once this reaches 3.
        /// </summary>
        internal int FoodTier
        {
            get
            {
                ZDO zdo = GetZdo();
                return zdo == null ? 0 : Mathf.Clamp(zdo.GetInt(FoodTierKey, 0), 0, 3);
            }
        }

        public long OwnerId
        {
            get
            {
                ZDO zdo = GetZdo();
                return zdo == null ? 0L : zdo.GetLong(OwnerKey, 0L);
            }
        }

        /// <summary>
        /// Reads as Follow when the ZDO is unavailable.
        /// </summary>
        public DogMode Mode
        {
            get
            {
                ZDO zdo = GetZdo();
                return (DogMode)(zdo == null ? (int)DogMode.Follow : zdo.GetInt(ModeKey));
            }
        }

        /// <summary>
        /// The modes in which the dog travels with its owner. They gate auto-unload, sea retrieval,
        /// kill loot runs and the re-follow in CancelCombat.
        /// </summary>
        public bool IsFollowing
        {
            get
            {
                return Mode == DogMode.Follow || Mode == DogMode.Hunt
                    || Mode == DogMode.Gather || Mode == DogMode.Fish;
            }
        }

        public CompanionDogBackpack Backpack => _backpack;

        /// <summary>
        /// Reads as Alive when the ZDO is unavailable.
        /// </summary>
        public DogLifeState LifeState
        {
            get
            {
                ZDO zdo = GetZdo();
                return (DogLifeState)(zdo == null ? (int)DogLifeState.Alive : zdo.GetInt(LifeKey));
            }
        }

        public bool IsDowned => LifeState == DogLifeState.Downed;
        public bool IsAboard => _passenger != null && _passenger.IsAboard;

        /// <summary>
        /// Requires the owner within 4 m, an Alive dog and CompanionDogOrders permission. During
        /// the 8 s cooldown it returns true without effect, so the caller still treats the
        /// interaction as handled.
        /// </summary>
        internal bool Pet(Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || owner.GetPlayerID() != OwnerId || zdo == null || LifeState != DogLifeState.Alive
                || Vector3.Distance(owner.transform.position, transform.position) > 4f
                || !CompanionDogOrders.CanControl(zdo, owner))
                return false;
            if (Time.time < _nextPet) return true;
            _nextPet = Time.time + 8f;
            var tameable = GetComponent<Tameable>();
            if (tameable != null) tameable.m_petEffect.Create(transform.position, Quaternion.identity);
            if (Plugin.Instance != null) Plugin.Instance.DogSay(this, "Хрр. Вот за ухом — самое место.");
            return true;
        }

        public bool RequestBoard(Player owner)
        {
            return false;
        }

        /// <summary>
        /// The board flag is cleared before anything else, so even a refused release leaves no
        /// pending boarding. A dog already ashore returns true. A dog aboard is released only when
        /// the owner stands on the ground and is not on their own ship.
        /// </summary>
        public bool RequestDisembark(Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || !_view.IsOwner()
                || owner.GetPlayerID() != OwnerId || LifeState != DogLifeState.Alive)
                return false;

            zdo.Set(BoardKey, false);
            if (!IsAboard) return true;

            bool standingOutside = owner.IsOnGround() && CompanionShipPassenger.GetOwnerShip(owner) == null;
            if (!standingOutside) return false;
            _passenger.Release(owner, true);
            return true;
        }

        /// <summary>
        /// Brings a living dog back to its freshly respawned owner. It leaves the ship, drops sea
        /// retrieval and unload, runs SetMode(Follow) for the rest of the cleanup, queues a reunion
        /// and only then teleports. Because of that order, the dog arrives with no stale activity.
        /// </summary>
        internal bool RecallAfterOwnerRespawn(Player owner, Vector3 point)
        {
            ZDO zdo = GetZdo();
            if (owner == null || owner.IsDead() || owner.GetPlayerID() != OwnerId
                || zdo == null || _view == null || !_view.IsOwner()
                || LifeState != DogLifeState.Alive || _wolf == null
                || _wolf.IsDead() || _wolf.GetHealth() <= 0f || _ai == null)
                return false;
            if (_passenger != null) _passenger.Release(null, false);
            zdo.Set(BoardKey, false);
            FinishSerpentRetrieval();
            _unloadRequested = false;
            if (!SetMode(owner, DogMode.Follow)) return false;
            var personality = GetComponent<HatiPersonality>();
            if (personality != null) personality.QueueReunion();

            // Reusing the ordinary command path above cancels returning-loot
            // and invalid targets captured while the owner was arriving.
            FieldInfo targetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            // Each lookup that finds no field gives null, and that field is then skipped.
            FieldInfo targetStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
            if (targetCreature != null) targetCreature.SetValue(_ai, null);
            if (targetStatic != null) targetStatic.SetValue(_ai, null);
            TeleportNearOwner(point);
            return true;
        }

        /// <summary>
        /// Refuses destinations inside interiors; TeleportDungeon has no such check and is the path
        /// for interior moves.
        /// </summary>
        internal void TeleportNearOwner(Vector3 point)
        {
            if (Character.InInterior(point)) return;
            TeleportDungeon(point);
        }

        /// <summary>
        /// Moves the transform, the ZDO position and the rigidbody together, so the local body and
        /// the networked position agree. It does nothing unless the dog is Alive, on the view owner
        /// and not aboard. The body scale is chosen by HatiDungeonTravel for interior or exterior
        /// points.
        /// </summary>
        internal void TeleportDungeon(Vector3 point)
        {
            ZDO zdo = GetZdo();
            if (zdo == null || _view == null || !_view.IsOwner() || LifeState != DogLifeState.Alive || IsAboard) return;
            _shelterMotion.Release();
            ClearNativeCombatTarget();
            FinishHuntLoot();
            CancelForaging();
            ResetRest();
            ResetIdlePose();
            _huntTarget = null;
            ClearHuntDeadline();
            // Clears movement input and running, so no leftover input applies at the new spot.
            _wolf.SetMoveDir(Vector3.zero);
            _wolf.SetRun(false);
            transform.position = point;
            zdo.SetPosition(point);
            _view.SetLocalScale(Vector3.one * HatiDungeonTravel.BodyScale(Character.InInterior(point)));
            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody != null) rigidbody.position = point;
            // Velocities are only written on a non-kinematic body.
            if (rigidbody != null && !rigidbody.isKinematic)
            {
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Only records the retrieval; UpdateSerpentRetrieval does the work on later ticks. The
        /// owner must be on their own ship within 35 m of the kill, the dog must be in a travelling
        /// mode, and the dog's health must be at or above the retreat threshold.
        /// </summary>
        internal void StartSerpentRetrieval(Player owner, Vector3 point)
        {
            if (owner == null || owner.GetPlayerID() != OwnerId || _view == null || !_view.IsOwner()
                || LifeState != DogLifeState.Alive || !IsFollowing
                || CompanionShipPassenger.GetOwnerShip(owner) == null || _wolf.GetHealthPercentage() < DogCareRules.RetreatThreshold
                || Vector3.Distance(owner.transform.position, point) > 35f)
                return;
            _serpentDeathPoint = point;
            _seaRetrieval = true;
            _seaRetrievalStarted = Time.time;
            _seaLastLoot = Time.time;
        }

        /// <summary>
        /// Returns true while retrieval holds the body. It ends when the owner leaves the ship,
        /// when health drops, after 45 s in total, or after 5 s with no loot. For example, started
        /// at t=100 with the last find at 120: if nothing is found at 126 it ends, since 6 &gt; 5;
        /// at 146 it ends regardless.
        /// </summary>
        private bool UpdateSerpentRetrieval(Player owner)
        {
            if (!_seaRetrieval) return false;
            Ship ownShip = CompanionShipPassenger.GetOwnerShip(owner);
            if (ownShip == null || Time.time - _seaRetrievalStarted > 45f || _wolf.GetHealthPercentage() < DogCareRules.RetreatThreshold)
            {
                FinishSerpentRetrieval();
                return false;
            }

            ItemDrop item = _backpack.FindSerpentLoot(_serpentDeathPoint, transform.position);
            if (item == null)
            {
                if (Time.time - _seaLastLoot > 5f)
                {
                    FinishSerpentRetrieval();
                    return false;
                }
                return true;
            }
            _seaLastLoot = Time.time;
            // The dog leaves the ship before it swims to the item.
            if (IsAboard) _passenger.Release(null, false);
            if (_seaMarker == null)
            {
                _seaMarker = new GameObject("Hati sea loot target");
                _seaMarker.AddComponent<HatiNavigationGoal>();
            }
            // The marker sits at the item's x and z but 0.8 m below the owner's height, rather
            // than at the item's own depth.
            _seaMarker.transform.position = new Vector3(item.transform.position.x, owner.transform.position.y - 0.8f, item.transform.position.z);
            if (_ai.GetFollowTarget() != _seaMarker) _ai.SetFollowTarget(_seaMarker);
            Vector3 delta = transform.position - item.transform.position;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Collected within 2.5 m horizontally and up to 80 m vertically; for example, an item
            // 2 m to the side and 30 m below is taken.
            if (horizontal < 2.5f && Mathf.Abs(delta.y) < 80f) _backpack.CollectSerpentLoot(item);
            return true;
        }

        /// <summary>
        /// Always clears the AI's follow target, even when no retrieval was running, so callers
        /// must set any new target afterwards.
        /// </summary>
        private void FinishSerpentRetrieval()
        {
            _seaRetrieval = false;
            if (_seaMarker != null)
            {
                UnityEngine.Object.Destroy(_seaMarker);
                _seaMarker = null;
            }
            if (_ai != null) _ai.SetFollowTarget(null);
        }

        /// <summary>
        /// Caches components, empties the AI's consume list so feeding goes only through Feed and
        /// Revive, and adds the interaction and rest-presentation components if they are missing.
        /// It also snapshots the renderer and collider flags for hiding. The death handler and the
        /// ship passenger are set up only when the needed components exist.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _wolf = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            if (_ai != null && _ai.m_consumeItems != null) _ai.m_consumeItems.Clear();
            _backpack = new CompanionDogBackpack(_view);
            if (GetComponent<HatiInteractionTarget>() == null) gameObject.AddComponent<HatiInteractionTarget>();
            if (GetComponent<HatiRestPresentation>() == null) gameObject.AddComponent<HatiRestPresentation>();
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            _rendererWasEnabled = new bool[_renderers.Length];
            _colliderWasEnabled = new bool[_colliders.Length];
            for (int i = 0; i < _renderers.Length; i++) _rendererWasEnabled[i] = _renderers[i].enabled;
            for (int i = 0; i < _colliders.Length; i++) _colliderWasEnabled[i] = _colliders[i].enabled;
            if (_wolf != null) _wolf.m_onDeath += OnDogDeath;
            if (_wolf != null && _ai != null) _passenger = new CompanionShipPassenger(_wolf, _ai, true);
        }

        /// <summary>
        /// true maps to Follow and false to Stay, both through the full SetMode checks.
        /// </summary>
        public bool SetFollowing(Player owner, bool following)
        {
            return SetMode(owner, following ? DogMode.Follow : DogMode.Stay);
        }

        /// <summary>
        /// Records the owner's position as home. Unlike SetMode, it doesn't require the dog to be
        /// Alive.
        /// </summary>
        public bool SetHome(Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || !_view.IsOwner()
                || owner.GetPlayerID() != OwnerId)
                return false;

            zdo.Set(HomeKey, owner.transform.position);
            return true;
        }

        public bool MarkUnloadPoint(Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || !_view.IsOwner() || owner.GetPlayerID() != OwnerId) return false;
            zdo.Set(UnloadPointKey, owner.transform.position);
            return true;
        }

        /// <summary>
        /// An existing kennel marker is moved at once; otherwise GetKennelMarker places it when it
        /// is created.
        /// </summary>
        public bool MarkKennel(Player owner)
        {
            var zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || !_view.IsOwner() || owner.GetPlayerID() != OwnerId) return false;
            zdo.Set(KennelKey, owner.transform.position);
            if (_kennelMarker != null) _kennelMarker.transform.position = owner.transform.position;
            return true;
        }

        /// <summary>
        /// One marker is shared by Home, Stay and Away, so only one of these can be active at a
        /// time. Any mode other than Home or Stay reads the Away key, and an unset key falls back
        /// to the dog's current position.
        /// </summary>
        private GameObject GetCommandMarker(ZDO zdo, DogMode mode)
        {
            if (_commandMarker == null)
            {
                _commandMarker = new GameObject("Hati command target");
                _commandMarker.AddComponent<HatiNavigationGoal>();
            }
            string key = mode == DogMode.Home ? HomeKey : mode == DogMode.Stay ? StayPointKey : AwayPointKey;
            _commandMarker.transform.position = zdo.GetVec3(key, transform.position);
            return _commandMarker;
        }

        /// <summary>
        /// Lazily created and reused; an unset kennel key places it at the dog's current position.
        /// </summary>
        private GameObject GetKennelMarker(ZDO zdo)
        {
            if (_kennelMarker == null)
            {
                _kennelMarker = new GameObject("Hati kennel target");
                _kennelMarker.AddComponent<HatiNavigationGoal>();
            }
            _kennelMarker.transform.position = zdo.GetVec3(KennelKey, transform.position);
            return _kennelMarker;
        }

        /// <summary>
        /// Only sets the local flag; UpdateUnload does the walking and dropping on later ticks.
        /// </summary>
        public bool RequestUnload(Player owner)
        {
            if (owner == null || owner.GetPlayerID() != OwnerId || LifeState != DogLifeState.Alive || _backpack == null
                || !_backpack.HasItems || !CompanionDogOrders.CanControl(GetZdo(), owner)) return false;
            _unloadRequested = true;
            return true;
        }

        /// <summary>
        /// Puts an Alive dog into the Downed state. A dog that is already Downed or waiting only
        /// has its health pinned to 1. It stops every activity, stores the down point, schedules
        /// dawn recovery on the network clock (NaN without ZNet) and tells the local owner.
        /// </summary>
        public void EnterDowned()
        {
            var zdo = GetZdo();
            if (zdo == null || _view == null || !_view.IsOwner())
                return;

            if (LifeState != DogLifeState.Alive)
            {
                _wolf.SetHealth(1f);
                return;
            }

            double now = ZNet.instance == null
                ? double.NaN : ZNet.instance.GetTimeSeconds();

            ClearFoodRegeneration();
            CancelForaging();
            ResetRest();
            ResetIdlePose();
            FinishHuntLoot();
            FinishSerpentRetrieval();
            _unloadRequested = false;
            ClearUnloadMarker();

            Vector3 downPoint = transform.position;
            // A swimming dog is lifted to 0.4 m above sea level: at y=27 with water level 30, the
            // down point becomes y=30.4.
            if (!IsAboard && _wolf.IsSwimming() && ZoneSystem.instance != null)
                downPoint.y = Mathf.Max(downPoint.y, ZoneSystem.instance.m_waterLevel + 0.4f);
            zdo.Set(DownPointKey, downPoint);
            zdo.SetPosition(downPoint);
            zdo.Set(LifeKey, (int)DogLifeState.Downed);
            zdo.Set(CatchupAtKey, 0L);
            HatiDawnRecovery.Schedule(zdo, EnvMan.instance, now);
            _wolf.SetHealth(1f);
            ApplyLifeState(DogLifeState.Downed);
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == OwnerId)
                HatiFeedback.Show(local, "Хати ранен. До рассвета можно поднять мясом или рыбой.");
        }

        /// <summary>
        /// Moves the dog to home and stores the day it returns; ApplyLifeState then hides its
        /// renderers and colliders until ReturnAtDawn.
        /// </summary>
        internal void BeginWaitingDawn(int returnDay, Vector3 home)
        {
            ZDO zdo = GetZdo();
            if (zdo == null || _view == null || !_view.IsOwner()) return;
            ClearFoodRegeneration();
            ResetRest();
            zdo.Set(LifeKey, (int)DogLifeState.WaitingDawn);
            zdo.Set(ReturnDayKey, returnDay);
            if (_passenger != null) _passenger.Release(null, false);
            transform.position = home;
            zdo.SetPosition(home);
            zdo.Set(DownPointKey, home);
            ApplyLifeState(DogLifeState.WaitingDawn);
        }

        /// <summary>
        /// Brings the dog back Alive in Follow mode at home. CatchupAt is set to 60 s ahead on the
        /// network clock. Health becomes the larger of 15 and half of max: a max of 200 gives 100,
        /// and a max of 20 gives 15.
        /// </summary>
        internal void ReturnAtDawn(Vector3 home)
        {
            var zdo = GetZdo();
            if (zdo == null || _view == null || !_view.IsOwner()) return;

            _downedMotion.Release();
            transform.position = home;
            var body = GetComponent<Rigidbody>();
            if (body != null) body.position = home;
            zdo.SetPosition(home);
            zdo.Set(LifeKey, (int)DogLifeState.Alive);
            HatiDawnRecovery.Clear(zdo);
            zdo.Set(ModeKey, (int)DogMode.Follow);
            zdo.Set(CatchupAtKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 60000L);
            _wolf.SetHealth(Mathf.Max(15f, _wolf.GetMaxHealth() * 0.5f));
            ApplyLifeState(DogLifeState.Alive);
        }

        /// <summary>
        /// Each frame, every client applies the shared life state and checks the owner's aim, while
        /// decision work is throttled and runs only on the view owner. Each early return below
        /// skips all lower priorities for that tick.
        /// </summary>
        private void Update()
        {
            if (_view != null && _view.IsValid())
            {
                var player = OwnerId == 0L ? null : Player.GetPlayer(OwnerId);
                // The view owner publishes each frame whether the owner player is inside an
                // interior.
                if (_view.IsOwner() && player != null)
                    GetZdo().Set("aifriend.dog.waitOutside", player.InInterior());
                // Runs on every client with a valid view, so hiding and freezing follow the ZDO
                // state on all machines.
                ApplyLifeState(LifeState);
                if (HatiDungeonShelter.IsProtected(this))
                {
                    // No overworld target assignment or movement may race
                    // the protected dungeon body.
                    ClearNativeCombatTarget();
                    CancelForaging();
                    ResetRest();
                    ResetIdlePose();
                    return;
                }
            }
            // Runs before the throttle, because a mouse-button press lasts only one frame.
            WatchOwnerAim();
            if (Time.time < _nextUpdate) return;
            // 0.25 s ticks while the AI has a target, for two seconds after a command, or in Fish
            // or Gather mode; 1 s otherwise.
            _nextUpdate = Time.time + (_ai != null && _ai.HaveTarget()
                || Time.time < fastDecisionUntil
                || Mode == DogMode.Fish
                || Mode == DogMode.Gather ? 0.25f : 1f);

            // Non-owners and dead bodies only reset their local rest, pose and foraging.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _wolf == null || _ai == null || _wolf.IsDead())
            {
                ResetRest();
                ResetIdlePose();
                CancelForaging();
                return;
            }

            var owner = OwnerId == 0L ? null : Player.GetPlayer(OwnerId);
            var personality = GetComponent<HatiPersonality>();
            if (personality != null) personality.ObserveOwner(owner);
            DogLifeState state = LifeState;
            if (state != DogLifeState.Alive)
            {
                ResetRest();
                ClearFoodRegeneration();
                CancelForaging();
                return;
            }

            // Health is rescaled to the owner's progression every tick. Food healing still runs
            // when the owner is absent.
            if (owner != null && owner.GetPlayerID() == OwnerId && !owner.IsDead())
                MatchOwnerHealth(owner);
            UpdateFoodHealing(owner != null && owner.IsSleeping());
            // With no living owner, only passive rest healing continues.
            if (owner == null || owner.GetPlayerID() != OwnerId || owner.IsDead())
            {
                CancelForaging();
                UpdateRestHealing();
                return;
            }
            // A teleporting owner, or one in a cutscene while awake, pauses the dog and its meal
            // regeneration.
            if (owner.IsDead() || owner.IsTeleporting() || (owner.InCutscene() && !owner.IsSleeping()))
            {
                CancelForaging();
                ResetRest();
                ResetIdlePose();
                _foodRegen.Reset();
                return;
            }
            // In collecting modes with a full backpack and no enemy within 20 m of the owner, the
            // personality explains why collecting stopped. The weight message is used once the
            // weight limit is reached, and the slot message otherwise.
            if (personality != null
                && (Mode == DogMode.Gather || Mode == DogMode.Hunt || Mode == DogMode.Fish) && _backpack != null && _backpack.IsFull && !_ai.HaveTarget()
                && !BaseAI.HaveEnemyInRange(_wolf, owner.transform.position, 20f))
                personality.Explain(_backpack.Weight >= CompanionDogBackpack.MaxWeight
                    ? "Карман достиг 150 веса. Забери часть добычи через взаимодействие — продолжу сбор."
                    : "Все 15 ячеек кармана заполнены. Освободи место через взаимодействие — продолжу сбор.", true);
            var threatSystem = GetComponent<CompanionDogCombat>();
            // A priority threat to the owner overrides sleep, loot runs, retrieval, travel, unload
            // and retreat below.
            Character ownerPriorityThreat = threatSystem == null ? null : threatSystem.SelectPriorityThreat(owner);
            // Sleep is not a guarantee against a body that is already being
            // carried or hit. Only a real owner support threat cancels this
            // and yields to normal AI/player-support handling.
            if (owner.IsSleeping() && ownerPriorityThreat == null)
            {
                // The awake rest timer is reset here, so only the sleep timer accumulates while
                // the owner sleeps.
                CancelForaging();
                _restTimer.Reset();
                // The dog stands down only with no combat target and no enemy within 15 m;
                // otherwise the native AI keeps fighting.
                if (_ai.GetTargetCreature() == null
                    && BaseAI.FindClosestEnemy(_wolf, transform.position, 15f) == null)
                {
                    _ai.SetFollowTarget(null);
                    _ai.ResetPatrolPoint();
                    _ai.StopMoving();
                    _wolf.SetRun(false);
                }
                UpdateRestHealing(true);
                return;
            }
            // The awake path drops any sleep-time rest progress.
            _sleepRestTimer.Reset();
            // Mount ownership is an exclusive command. Do not execute the
            // walking companion's attack, loot, ship-follow, or stealth
            // state machines simultaneously.
            var mount = GetComponent<HatiMount>();
            // Rest healing still runs while ridden, but the AI has neither a follow target nor a
            // combat target.
            if (mount != null && mount.IsRidden)
            {
                CancelForaging();
                ClearNativeCombatTarget();
                _ai.SetFollowTarget(null);
                UpdateRestHealing();
                return;
            }
            CompanionDogStealth.Update(this, owner, GetZdo());

            // Wait until the owner's pending respawn has settled.
            var lifecycle = Plugin.Instance == null ? null : Plugin.Instance.GetComponent<CompanionDogLifecycle>();
            if (lifecycle != null && lifecycle.IsOwnerRespawnPending(owner))
            {
                ResetRest();
                ResetIdlePose();
                CancelForaging();
                return;
            }

            // The tamed flag is restored on each tick if something cleared it.
            UpdateRestHealing();
            if (!_wolf.IsTamed()) _wolf.SetTamed(true);
            // Chase distance is 10000 with a live hunt target, 25 m in Guard mode and 15 m
            // otherwise; it is raised to HuntAimDistance below when the dog defends its owner.
            _ai.m_maxChaseDistance = Mode == DogMode.Hunt && GetHuntTarget(owner) != null ? 10000f
                : Mode == DogMode.Guard ? 25f : 15f;
            var travel = GetComponent<CompanionDogTravel>();
            // Below the retreat threshold the dog drops loot runs here, and GetHuntTarget also
            // drops the ordered prey.
            bool lowHealth = _wolf.GetHealthPercentage() < DogCareRules.RetreatThreshold;
            if (lowHealth) FinishHuntLoot();
            if (ownerPriorityThreat == null && _huntLootActive && !lowHealth)
            {
                ClearNativeCombatTarget();
                ResetRest();
                ResetIdlePose();
                if (UpdateHuntLoot(owner))
                {
                    CancelForaging();
                    return;
                }
            }
            // With no threat to the owner, exclusive jobs take the body in this order: sea
            // retrieval, travel, then unload.
            if (ownerPriorityThreat == null)
            {
                if (UpdateSerpentRetrieval(owner))
                {
                    CancelForaging();
                    return;
                }
                if (travel != null && travel.UpdateTravel(owner, _passenger))
                {
                    CancelForaging();
                    return;
                }

                // A hunter's aimed prey remains authoritative. An exclusive
                // unload retakes the body before forage or opportunistic loot
                // can move the now-full dog away from its return point.
                bool activeHunt = Mode == DogMode.Hunt && GetHuntTarget(owner) != null;
                // Unloading waits until the AI has no combat target and no ordered hunt is
                // running.
                if (!lowHealth && !activeHunt && _ai.GetTargetCreature() == null && UpdateUnload(owner))
                {
                    CancelForaging();
                    return;
                }
                ClearUnloadMarker();
            }
            else
            {
                ClearUnloadMarker();
                ResetRest();
                ResetIdlePose();
            }
            DogMode mode = Mode;
            bool retreat = DogCareRules.RetreatToOwner(
                mode, _wolf.GetHealthPercentage());
            // Each point mode uses its stored point, falling back to the dog's position; the
            // travelling modes use the owner's position.
            Vector3 point = mode == DogMode.Stay
                ? GetZdo().GetVec3(StayPointKey, transform.position)
                : mode == DogMode.Kennel ? GetZdo().GetVec3(KennelKey, transform.position)
                : mode == DogMode.Home
                    ? GetZdo().GetVec3(HomeKey, transform.position)
                    : mode == DogMode.Away
                        ? GetZdo().GetVec3(AwayPointKey, transform.position)
                        : mode == DogMode.Guard
                            ? GetZdo().GetVec3(GuardPointKey, transform.position)
                            : owner.transform.position;
            // Defending the owner always overrides retreat.
            if (ownerPriorityThreat != null) retreat = false;
            // Prey is chosen in priority order: the owner's threat, then the ordered hunt prey,
            // unless health is low.
            Character prey = ownerPriorityThreat != null ? ownerPriorityThreat : (lowHealth ? null
                : mode == DogMode.Hunt ? GetHuntTarget(owner) : null);
            if (prey == null && lowHealth && threatSystem != null)
            {
                // A weakened dog still defends right beside its owner.
                prey = threatSystem.SelectTarget(owner.transform.position, 5.01f);
                if (prey != null) retreat = false;
            }
            // A healthy dog scans 5.01 m around itself first. In Stay it then takes threats to the
            // owner. Failing that it scans around the mode's point: 25 m in Kennel or Guard, 20 m
            // otherwise, and Stay keeps its 5.01 m around the dog. For example, an enemy 22 m from
            // the guard point is engaged in Guard but ignored in Follow.
            if (prey == null && !lowHealth && threatSystem != null)
            {
                prey = threatSystem.SelectTarget(transform.position,
                    5.01f);
                if (prey == null && mode == DogMode.Stay)
                    prey = threatSystem.SelectOwnerThreat(owner);
                if (prey == null)
                {
                    Vector3 center = mode == DogMode.Stay ?
                        transform.position : point;
                    prey = threatSystem.SelectTarget(center,
                        mode == DogMode.Stay ? 5.01f
                            : mode == DogMode.Kennel || mode == DogMode.Guard ? 25f : 20f);
                }
            }
            // Stealth may veto engaging the chosen prey.
            if (prey != null && !CompanionDogStealth.CanEngage(this, prey)) prey = null;
            // Engaging wakes the AI from its native sleep and clears the shared sleeping flag.
            if (prey != null)
            {
                ResetIdlePose();
                _ai.m_sleeping = false;
                GetZdo().Set(ZDOVars.s_sleeping, false);
                if (ownerPriorityThreat != null) _ai.m_maxChaseDistance = HuntAimDistance;
            }

            if (lowHealth) FinishHuntLoot();
            // A loot run started by a kill resumes once no prey remains.
            if (prey == null && UpdateHuntLoot(owner))
            {
                CancelForaging();
                return;
            }
            // Opportunistic loot is looked up in every mode, but only Gather and Hunt actively
            // seek it. The forager gets first claim on the body and is told whether loot is in
            // reach.
            ItemDrop opportunisticLoot = null;
            if (_backpack != null)
            {
                // Normal points and Stay are never nomadic.
                bool seek = (Mode == DogMode.Gather || Mode == DogMode.Hunt)
                    && !retreat && prey == null;
                opportunisticLoot = _backpack.FindGroundLoot(owner, transform.position, seek);
                if (UpdateForaging(owner, prey, retreat, opportunisticLoot != null)) return;
            }
            // A priority threat is chased first, then retreat goes to the owner, then a weakened
            // dog attacks nearby prey. Guard holds position. Point modes chase prey or walk to
            // their marker until within the arrival distance. Travelling modes chase only the
            // ordered hunt prey, then loot, then follow the owner.
            GameObject followTarget;
            if (ownerPriorityThreat != null && prey != null)
                followTarget = prey.gameObject;
            else if (retreat)
                followTarget = owner.gameObject;
            else if (lowHealth && prey != null)
                followTarget = prey.gameObject;
            else if (mode == DogMode.Guard)
                followTarget = null;
            else if (mode == DogMode.Stay || mode == DogMode.Home || mode == DogMode.Away)
                followTarget = prey != null ? prey.gameObject
                    : Vector3.Distance(transform.position, point) > HatiPointWaiting.ArrivalDistance ? GetCommandMarker(GetZdo(), mode) : null;
            else if (mode == DogMode.Kennel)
                followTarget = prey != null ? prey.gameObject
                    : Vector3.Distance(transform.position, point) > HatiPointWaiting.ArrivalDistance
                        ? GetKennelMarker(GetZdo()) : null;
            else
                followTarget = prey != null && mode == DogMode.Hunt && prey == _huntTarget ? prey.gameObject
                    : opportunisticLoot != null ? opportunisticLoot.gameObject
                    : owner.gameObject;

            // The personality may take over with its own activity; it is told whether the dog is
            // already busy retreating, looting, retrieving or unloading.
            if (personality != null
                && personality.TryActivity(owner, prey,
                    retreat || opportunisticLoot != null
                        || _huntLootActive || _seaRetrieval || _unloadRequested))
                return;
            if (personality != null) personality.CheckBlockedOrder();

            // Targets are only re-issued on change. With no target, point modes clear the patrol
            // point and Guard anchors one.
            if (_ai.GetFollowTarget() != followTarget)
            {
                _ai.SetFollowTarget(followTarget);
                if (followTarget != null) _ai.ResetPatrolPoint();
                else if (HatiPointWaiting.IsPointMode(mode))
                    _ai.ResetPatrolPoint();
                else _ai.SetPatrolPoint();
            }
            if (prey == null && followTarget == null)
                HatiPointWaiting.TryHold(_ai);

            // Do not leave a previous enemy selected while the intended
            // behaviour is to sit or wait at a point.
            bool pointMode = mode == DogMode.Stay || mode == DogMode.Kennel
                || mode == DogMode.Home || mode == DogMode.Away;
            if (prey == null && (lowHealth || pointMode))
                ClearNativeCombatTarget();

            // Reaching this line means there is living prey that still needs the native attack
            // assignment.
            if (prey == null || prey.IsDead()) return;

            // A native target assignment keeps Valheim's own attack and
            // animation handling.
            if (SetTargetMethod != null)
            {
                try
                {
                    // The AI is alerted before the target is handed over through reflection.
                    _ai.Alert();
                    SetTargetMethod.Invoke(_ai, new object[] { prey });
                }
                catch (Exception error)
                {
                    // A failure is logged once per component; the flag is never reset, so later
                    // failures are silent.
                    if (!_targetErrorLogged && Plugin.Instance != null)
                        Plugin.Instance.LogWarning("Dog guard failed: " + error.Message);
                    _targetErrorLogged = true;
                }
            }
            // The warning is limited to once every 40 s and only when the owner is within 20 m of
            // the mode's point.
            if (Time.time >= _nextWarning && Vector3.Distance(owner.transform.position, point) < 20f)
            {
                _nextWarning = Time.time + 40f;
                if (Plugin.Instance != null)
                    Plugin.Instance.DogSay(this, "Чую врага. Держись рядом.");
            }
        }

        /// <summary>
        /// Does nothing while the mount is still ridden. Otherwise it clears rest and sleep, wakes
        /// the mount and forces fast decisions, so the dog resumes right after the rider leaves.
        /// </summary>
        internal void ResumeAfterRide()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || LifeState != DogLifeState.Alive) return;
            HatiMount mount = GetComponent<HatiMount>();
            if (mount != null && mount.IsRidden) return;
            ResetIdlePose();
            ResetRest();
            _ai.m_sleeping = false;
            GetZdo().Set(ZDOVars.s_sleeping, false);
            if (mount != null) mount.WakeForRide();
            fastDecisionUntil = Time.time + 2f;
            _nextUpdate = 0f;
        }

        /// <summary>
        /// Resets both the awake and the sleeping rest timers and the stillness tracker together.
        /// </summary>
        private void ResetRest()
        {
            _restTimer.Reset();
            _sleepRestTimer.Reset();
            _restMotion.Reset();
        }

        internal void NotifyRestDamage()
        {
            ResetRest();
            ResetIdlePose();
        }

        /// <summary>
        /// Pushes Standing to the presentation immediately, not just on the next pose change.
        /// </summary>
        private void ResetIdlePose()
        {
            _idlePoseTimer.Reset();
            _idlePose = DogRestPose.Standing;
            var presentation = GetComponent<HatiRestPresentation>();
            if (presentation != null) presentation.SetPose(DogRestPose.Standing);
        }

        /// <summary>
        /// Called from FixedUpdate and ApplyLifeState; skipped while the dungeon shelter holds the
        /// body.
        /// </summary>
        internal void HoldDowned()
        {
            if (HatiDungeonShelter.IsProtected(this)) return;
            if (_wolf != null && _ai != null) _downedMotion.Apply(this, _wolf, _ai);
        }

        /// <summary>
        /// Logs only while the local player is the sleeping owner. The 10 s throttle is bypassed
        /// when health reaches 0, so a fatal hit is always logged.
        /// </summary>
        internal void LogSleepDamage(HitData hit, float before)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.GetPlayerID() != OwnerId || !local.IsSleeping()
                || Plugin.Instance == null || Time.time < _nextSleepDamageLog
                    && _wolf.GetHealth() > 0f) return;
            _nextSleepDamageLog = Time.time + 10f;
            var attacker = hit == null ? null : hit.GetAttacker();
            Plugin.Instance.LogWarning("Hati damage during owner sleep: HP "
                + before.ToString("0.0") + " -> " + _wolf.GetHealth().ToString("0.0")
                + "; type=" + (hit == null ? "unknown" : hit.m_hitType.ToString())
                + "; attacker=" + (attacker == null ? "unknown" : attacker.gameObject.name));
        }

        /// <summary>
        /// The ZDO tier is only written on the view owner and only when it isn't already 0.
        /// </summary>
        private void ClearFoodRegeneration()
        {
            _foodRegen.Reset();
            var zdo = GetZdo();
            if (zdo != null && _view != null && _view.IsOwner()
                && zdo.GetInt(FoodTierKey, 0) != 0)
                zdo.Set(FoodTierKey, 0);
        }

        /// <summary>
        /// Network seconds in milliseconds, falling back to local Time.time when ZNet is absent.
        /// </summary>
        private static long FoodClock()
        {
            return (long)((ZNet.instance == null ? Time.time
                : ZNet.instance.GetTimeSeconds()) * 1000.0);
        }

        /// <summary>
        /// Ends the meal when the dog is at full health or not Alive. Otherwise it adds the
        /// regeneration for the current tier and clears the tier once health is full.
        /// </summary>
        private void UpdateFoodHealing(bool sleeping = false)
        {
            if (LifeState != DogLifeState.Alive || _wolf.GetHealth() >= _wolf.GetMaxHealth())
            {
                ClearFoodRegeneration();
                return;
            }
            float heal = _foodRegen.Update(FoodTier,
                true, false, FoodClock(), sleeping);
            if (heal > 0f) _wolf.Heal(heal, false);
            if (_wolf.GetHealth() >= _wolf.GetMaxHealth()) ClearFoodRegeneration();
        }

        /// <summary>
        /// Slow passive recovery is deliberately not a consumable meal. It
        /// also continues while the owner sleeps, using the network clock.
        /// </summary>
        private void UpdateRestHealing(bool sleeping = false)
        {
            // Counts as sheltered at a marked rest site or inside the base area; sheltered is also
            // passed to the rest timer.
            bool sheltered = HatiRestSite.AtMarkedSite(GetZdo(), transform.position)
                || HatiBaseArea.Contains(GetZdo(), transform.position);
            bool still = _restMotion.Update(transform.position, Time.time);
            var effects = _wolf.GetSEMan();
            bool harmful = effects != null && (
                effects.HaveStatusEffect(SEMan.s_statusEffectPoison)
                || effects.HaveStatusEffect(SEMan.s_statusEffectBurning)
                || effects.HaveStatusEffect(SEMan.s_statusEffectSmoked)
                || effects.HaveStatusEffect(SEMan.s_statusEffectSpirit));
            // Rest needs no harmful status effect, no swimming, footing (on ground, aboard or
            // sheltered), at least 1 s since the last attack, no living combat target, no
            // exclusive job and no enemy within 15 m.
            bool eligible = !harmful && !_wolf.IsSwimming()
                && (_wolf.IsOnGround() || IsAboard || sheltered)
                && (!_wolf.InAttack() && _wolf.GetTimeSinceLastAttack() >= 1f)
                && (_ai.GetTargetCreature() == null || _ai.GetTargetCreature().IsDead())
                && !_seaRetrieval && !_huntLootActive && _unloadMarker == null
                && BaseAI.FindClosestEnemy(_wolf, transform.position, 15f) == null;
            // While sleeping, the sleep timer and the network clock are used, so time skipped by
            // sleeping counts; awake rest uses local time.
            DogRestTimer restTimer = sleeping ? _sleepRestTimer : _restTimer;
            long now = (long)((sleeping && ZNet.instance != null
                ? ZNet.instance.GetTimeSeconds() : Time.time) * 1000.0);
            var zdo = GetZdo();
            // The pose anchor is the Stay or Kennel point, and the Home point otherwise.
            Vector3 point = Mode == DogMode.Stay ? zdo.GetVec3(StayPointKey, transform.position)
                : Mode == DogMode.Kennel ? zdo.GetVec3(KennelKey, transform.position)
                : zdo.GetVec3(HomeKey, transform.position);

            var personality = GetComponent<HatiPersonality>();
            // While the personality has the dog resting at a fire, the idle pose is left to it.
            if (personality == null || !personality.RestingAtFire)
            {
                // The pose advances only when the dog is eligible, still or aboard, has no move
                // input and is within 2.5 m of its anchor.
                DogRestPose pose = _idlePoseTimer.Update(eligible
                    && (IsAboard || still)
                    && _wolf.GetMoveDir().sqrMagnitude < 0.01f
                    && Vector3.Distance(transform.position, point) <= 2.5f,
                    Mode, (long)(Time.time * 1000.0));
                if (pose != _idlePose)
                {
                    _idlePose = pose;
                    var presentation = GetComponent<HatiRestPresentation>();
                    if (presentation != null) presentation.SetPose(pose);
                }
            }

            // Healing accrues only below max health; movement off a ship is passed as the last
            // argument.
            float heal = restTimer.Update(eligible && _wolf.GetHealth() < _wolf.GetMaxHealth(),
                now, _wolf.GetMaxHealth(), sheltered, sleeping, !IsAboard && !still);
            if (heal > 0f) _wolf.Heal(heal, true);
            // The blocked-rest diagnostic is logged at most once every 30 s while the dog is hurt.
            if (!eligible && _wolf.GetHealth() < _wolf.GetMaxHealth() && Time.time >= _nextRestDiagnostic)
            {
                _nextRestDiagnostic = Time.time + 30f;
                if (Plugin.Instance != null) Plugin.Instance.LogWarning("Hati rest blocked: still=" + still
                    + ", grounded=" + _wolf.IsOnGround() + ", swimming=" + _wolf.IsSwimming()
                    + ", harmful=" + harmful + ", attacking=" + _wolf.InAttack()
                    + ", sinceAttack=" + _wolf.GetTimeSinceLastAttack()
                    + ", combatTarget=" + (_ai.GetTargetCreature() != null)
                    + ", seaRetrieval=" + _seaRetrieval + ", huntLoot=" + _huntLootActive
                    + ", unloading=" + (_unloadMarker != null)
                    + ", nearbyEnemy=" + (BaseAI.FindClosestEnemy(_wolf, transform.position, 15f) != null));
            }
        }

        /// <summary>
        /// Writes 0 only on the view owner.
        /// </summary>
        private void ClearHuntDeadline()
        {
            var zdo = GetZdo();
            if (zdo != null && _view.IsOwner()) zdo.Set(HuntUntilKey, 0L);
        }

        /// <summary>
        /// Clears the AI's creature and static targets through reflection, leaving the follow
        /// target untouched; a field that is not found is skipped.
        /// </summary>
        internal void ClearNativeCombatTarget()
        {
            if (_ai == null) return;

            // Clear the inherited combat aggro separately from the follow
            // destination. Otherwise Stay/Return can still face and strafe the
            // dead or distant enemy selected a moment earlier.
            var targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            var targetStaticField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
            if (targetCreatureField != null) targetCreatureField.SetValue(_ai, null);
            if (targetStaticField != null) targetStaticField.SetValue(_ai, null);
        }

        /// <summary>
        /// Drops the hunt order, the loot run and the native targets. In a travelling mode it
        /// follows the local player again.
        /// </summary>
        internal void CancelCombat()
        {
            _huntTarget = null;
            ClearHuntDeadline();
            FinishHuntLoot();
            var targetCreature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            var targetStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
            if (_ai != null)
            {
                if (targetCreature != null) targetCreature.SetValue(_ai, null);
                if (targetStatic != null) targetStatic.SetValue(_ai, null);
                var owner = Player.m_localPlayer;
                if (owner != null && IsFollowing) _ai.SetFollowTarget(owner.gameObject);
            }
        }

        /// <summary>
        /// True only for the ordered prey in Hunt mode before its 120 s deadline.
        /// </summary>
        internal bool IsOrderedPrey(Character target)
        {
            return Mode == DogMode.Hunt && target == _huntTarget && Time.time < _huntUntil;
        }

        /// <summary>
        /// Sets max health from progression and keeps the health ratio. It skips changes under 0.01
        /// and never drops below 1. For example, 40/100 becomes 60/150.
        /// </summary>
        private void MatchOwnerHealth(Player owner)
        {
            var progression = CompanionDogProgression.Observe(GetZdo(), owner);
            float previousMax = _wolf.GetMaxHealth();
            if (Mathf.Abs(previousMax - progression.Health) < 0.01f) return;
            float ratio = previousMax > 0f
                ? Mathf.Clamp01(_wolf.GetHealth() / previousMax) : 1f;
            _wolf.SetMaxHealth(progression.Health);
            _wolf.SetHealth(Mathf.Max(1f, progression.Health * ratio));
        }

        /// <summary>
        /// Marks small prey in Hunt mode within 200 m of the owner. Marking the same prey again
        /// only extends the deadline to 120 s from now; new prey also ends any loot run and is
        /// announced.
        /// </summary>
        public void MarkPrey(Player owner, Character prey)
        {
            if (owner == null || owner.GetPlayerID() != OwnerId || _view == null || !_view.IsOwner()
                || Mode != DogMode.Hunt || prey == null || prey.IsDead() || prey.IsTamed()
                || !IsSmallPrey(prey) || Vector3.Distance(owner.transform.position, prey.transform.position) > HuntAimDistance)
                return;

            bool fresh = _huntTarget != prey;
            if (fresh) FinishHuntLoot();
            _huntTarget = prey;
            _huntUntil = Time.time + 120f;
            var zdo = GetZdo();
            if (zdo != null && ZNet.instance != null)
                zdo.Set(HuntUntilKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 120000L);
            if (fresh && Plugin.Instance != null) Plugin.Instance.DogSay(this, "След взят.");
        }

        /// <summary>
        /// Accepts small prey or any enemy. SetMode(Hunt) comes last in the condition, so a
        /// rejected target never changes the mode, and because SetMode clears _huntTarget the prey
        /// is assigned after it.
        /// </summary>
        public bool TakeAimedPrey(Player owner, Character prey)
        {
            if (owner == null || prey == null || _wolf == null || owner.GetPlayerID() != OwnerId
                || prey is Player || prey.IsDead() || prey.IsTamed()
                || !IsSmallPrey(prey) && !BaseAI.IsEnemy(_wolf, prey)
                || Vector3.Distance(owner.transform.position, prey.transform.position) > HuntAimDistance
                || !SetMode(owner, DogMode.Hunt)) return false;
            _huntTarget = prey;
            _huntUntil = Time.time + 120f;
            var zdo = GetZdo();
            if (zdo != null && ZNet.instance != null)
                zdo.Set(HuntUntilKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 120000L);
            if (Plugin.Instance != null) Plugin.Instance.DogSay(this, "Вижу цель. Беру след!");
            return true;
        }

        /// <summary>
        /// Sorts the hits by distance and skips triggers, the owner and companion dogs. The first
        /// other hit decides, so terrain in front returns null.
        /// </summary>
        public static Character FindAimedPrey(Player owner)
        {
            if (owner == null) return null;
            Vector3 eye = owner.GetEyePoint();
            var hits = Physics.RaycastAll(eye, owner.GetAimDir(eye), HuntAimDistance);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (collider == null || collider.isTrigger) continue;
                var candidate = collider.GetComponentInParent<Character>();
                if (candidate == owner || candidate != null && candidate.GetComponent<CompanionDog>() != null) continue;
                // The nearest solid hit is authoritative: terrain in front
                // of the quarry hides it.
                return candidate != null && !(candidate is Player) && !candidate.IsTamed()
                    && !candidate.IsDead() && Vector3.Distance(owner.transform.position,
                        candidate.transform.position) <= HuntAimDistance
                    ? candidate : null;
            }
            return null;
        }

        /// <summary>
        /// Starts a loot run only for the ordered prey in Hunt mode; bodies whose names begin with
        /// Serpent are excluded.
        /// </summary>
        internal void OnHuntTargetDied(Character prey)
        {
            if (_view == null || !_view.IsOwner() || Mode != DogMode.Hunt || prey == null
                || prey != _huntTarget || LifeState != DogLifeState.Alive
                || prey.gameObject.name.StartsWith("Serpent", StringComparison.Ordinal))
                return;
            _huntDeathPoint = prey.transform.position;
            _huntTarget = null;
            ClearHuntDeadline();
            OnKilledPrey(_huntDeathPoint);
        }

        /// <summary>
        /// Starts a loot run at the kill point in any travelling mode, remembering the mode so that
        /// changing mode ends it. It refuses while the dog is aboard, ridden or waiting outside.
        /// </summary>
        internal void OnKilledPrey(Vector3 point)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || LifeState != DogLifeState.Alive
                || !IsFollowing || _backpack == null || !_backpack.IsReadable)
                return;
            var mount = GetComponent<HatiMount>();
            if (IsAboard || mount != null && (mount.IsRidden || mount.WaitingOutside)) return;

            // Do not let a later, unrelated loot pass inherit a dead hunt target.
            if (_huntTarget != null && (_huntTarget.IsDead() || _huntTarget.GetHealth() <= 0f))
            {
                _huntTarget = null;
                ClearHuntDeadline();
            }
            _huntDeathPoint = point;
            _huntLootMode = Mode;
            _huntLootStarted = Time.time;
            _huntLastLoot = Time.time;
            _huntLootActive = true;
            if (Plugin.Instance != null)
                Plugin.Instance.DogSay(this, "Добыча наша. Подожди, соберу что осталось.");
        }

        /// <summary>
        /// Returns true while looting holds the body. It ends on a mode change, an unreadable
        /// backpack, a full weight or after 35 s. An item within 2 m is collected, and a farther
        /// one is walked to. With no item, the dog waits at the death point: with the start at t=0
        /// and the last item at 10, at 13 it waits (3 &lt; 4 s), and at 14 it finishes.
        /// </summary>
        private bool UpdateHuntLoot(Player owner)
        {
            if (!_huntLootActive) return false;
            if (Mode != _huntLootMode || _backpack == null || !_backpack.IsReadable
                || Time.time - _huntLootStarted > 35f
                || _backpack.Items.GetTotalWeight() >= CompanionDogBackpack.MaxWeight)
            {
                FinishHuntLoot();
                return false;
            }
            ItemDrop item = _backpack.FindHuntLoot(_huntDeathPoint, transform.position);
            if (item != null)
            {
                _huntLastLoot = Time.time;
                if ((item.transform.position - transform.position).sqrMagnitude < 4f)
                    _backpack.CollectHuntLoot(item);
                else
                {
                    _ai.SetFollowTarget(item.gameObject);
                    _ai.ResetPatrolPoint();
                }
                return true;
            }
            if (Time.time - _huntLootStarted >= 12f && Time.time - _huntLastLoot >= 4f)
            {
                FinishHuntLoot();
                return false;
            }
            if (_huntLootMarker == null)
            {
                _huntLootMarker = new GameObject("Hati hunt loot point");
                _huntLootMarker.AddComponent<HatiNavigationGoal>();
            }
            _huntLootMarker.transform.position = _huntDeathPoint;
            if ((transform.position - _huntDeathPoint).sqrMagnitude > 4f)
            {
                _ai.SetFollowTarget(_huntLootMarker);
                _ai.ResetPatrolPoint();
            }
            else
            {
                _ai.SetFollowTarget(null);
                _ai.ResetPatrolPoint();
                _ai.StopMoving();
            }
            return true;
        }

        /// <summary>
        /// Leaves the AI's follow target alone; the next decision tick replaces it.
        /// </summary>
        private void FinishHuntLoot()
        {
            _huntLootActive = false;
            if (_huntLootMarker != null)
            {
                UnityEngine.Object.Destroy(_huntLootMarker);
                _huntLootMarker = null;
            }
        }

        /// <summary>
        /// Drops the order when the prey is dead, the 120 s have passed or health is below the
        /// retreat threshold.
        /// </summary>
        private Character GetHuntTarget(Player owner)
        {
            if (_huntTarget == null || _huntTarget.IsDead() || Time.time > _huntUntil || _wolf.GetHealthPercentage() < DogCareRules.RetreatThreshold)
            {
                _huntTarget = null;
                ClearHuntDeadline();
                return null;
            }
            return _huntTarget;
        }

        /// <summary>
        /// Runs each frame on every client. A left click in Hunt mode from a local player who isn't
        /// the owner only resets rest, pose and foraging. With a bow, the first hit that isn't the
        /// owner or the dog decides; a non-character hit ends the search.
        /// </summary>
        private void WatchOwnerAim()
        {
            if (Mode != DogMode.Hunt || !Input.GetMouseButtonDown(0)) return;
            Player owner = Player.m_localPlayer;
            if (owner == null || owner.GetPlayerID() != OwnerId)
            {
                ResetRest();
                ResetIdlePose();
                CancelForaging();
                return;
            }
            // Bow-only. A bare or melee hit has no ray, no command and no
            // Hati target assignment.
            var weapon = owner.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null
                    || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                return;

            Vector3 eye = owner.GetEyePoint();
            RaycastHit[] hits = Physics.RaycastAll(eye, owner.GetAimDir(eye), HuntAimDistance);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                    continue;
                Character candidate = hit.collider.GetComponentInParent<Character>();
                if (candidate == owner || candidate == _wolf)
                    continue;
                if (candidate != null) MarkPrey(owner, candidate);
                return;
            }
        }

        /// <summary>
        /// Matches by ordinal object-name prefix, so spawned clones such as Deer(Clone) count.
        /// </summary>
        internal static bool IsSmallPrey(Character candidate)
        {
            string name = candidate.gameObject.name;
            return name.StartsWith("Deer", StringComparison.Ordinal)
                || name.StartsWith("Boar", StringComparison.Ordinal)
                || name.StartsWith("Neck", StringComparison.Ordinal)
                || name.StartsWith("Hare", StringComparison.Ordinal);
        }

        /// <summary>
        /// On non-owners the passenger is released each physics step, so only the view owner
        /// simulates boarding.
        /// </summary>
        private void FixedUpdate()
        {
            // Protected dungeon bodies keep their shelter state every
            // physics step.
            if (HatiDungeonShelter.IsProtected(this))
            {
                ApplyLifeState(LifeState);
                return;
            }
            HoldDowned();
            if (_passenger == null) return;
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) _passenger.Release(null, false);
            else _passenger.FixedUpdate();
        }

        /// <summary>
        /// Destroys every marker and releases motion holds and the ship, so no helper GameObject
        /// outlives the disabled component.
        /// </summary>
        private void OnDisable()
        {
            _shelterMotion.Release();
            _downedMotion.Release();
            FinishHuntLoot();
            FinishSerpentRetrieval();
            ClearUnloadMarker();
            if (_kennelMarker != null)
            {
                UnityEngine.Object.Destroy(_kennelMarker);
                _kennelMarker = null;
            }
            if (_commandMarker != null)
            {
                UnityEngine.Object.Destroy(_commandMarker);
                _commandMarker = null;
            }
            if (_passenger != null) _passenger.Release(null, false);
        }

        private void OnDestroy()
        {
            _shelterMotion.Release();
            CancelForaging();
            // Unsubscribes the death handler that Awake added.
            if (_wolf != null) _wolf.m_onDeath -= OnDogDeath;
        }

        /// <summary>
        /// The backpack contents drop where the dog dies.
        /// </summary>
        private void OnDogDeath()
        {
            if (_backpack != null) _backpack.DropAll(transform.position);
        }

        /// <summary>
        /// Any state other than Alive releases the rider. The AI runs only when the dog is Alive
        /// and not aboard, and the shelter hold and downed hold are exclusive. The body is hidden
        /// while waiting for dawn or sheltered, and unhiding restores each renderer's and
        /// collider's original flag.
        /// </summary>
        private void ApplyLifeState(DogLifeState state)
        {
            bool protectedDungeon = HatiDungeonShelter.IsProtected(this);

            var mount = GetComponent<HatiMount>();
            if (state != DogLifeState.Alive && mount != null)
                mount.ReleaseLocalRider();

            if (_ai != null) _ai.enabled = state == DogLifeState.Alive
                && (_passenger == null || !_passenger.IsAboard);
            if (state != DogLifeState.Alive) ResetIdlePose();
            if (protectedDungeon)
            {
                _downedMotion.Release();
                _shelterMotion.Apply(_wolf, _ai);
            }
            else
            {
                _shelterMotion.Release();
                HoldDowned();
            }
            bool hidden = state == DogLifeState.WaitingDawn || protectedDungeon;
            if (_hidden == hidden) return;
            _hidden = hidden;
            for (int i = 0; i < _renderers.Length; i++) if (_renderers[i] != null)
                _renderers[i].enabled = !hidden && _rendererWasEnabled[i];
            for (int i = 0; i < _colliders.Length; i++) if (_colliders[i] != null)
                _colliders[i].enabled = !hidden && _colliderWasEnabled[i];
        }

        /// <summary>
        /// Re-fetches the view when it isn't cached yet; returns null for a missing or invalid
        /// view.
        /// </summary>
        internal ZDO GetZdo()
        {
            if (_view == null) _view = GetComponent<ZNetView>();
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        /// <summary>
        /// Reads the board flag; a missing ZDO counts as not requested.
        /// </summary>
        private bool BoardRequested()
        {
            var zdo = GetZdo();
            return zdo != null && zdo.GetBool(BoardKey, false);
        }

        internal void CancelForaging()
        {
            if (forage != null) forage.Cancel();
        }

        /// <summary>
        /// Creates the forager on first use; a true result means foraging took the body this tick.
        /// </summary>
        private bool UpdateForaging(Player owner, Character enemy, bool retreat, bool loot)
        {
            if (forage == null) forage = new HatiForaging(this, _wolf, _ai, _view);
            return forage.Tick(owner, enemy, retreat, loot);
        }

        /// <summary>
        /// Without a forager the given depth is returned unchanged.
        /// </summary>
        internal float FishingDepth(float normal)
        {
            return forage == null ? normal : forage.SwimmingDepth(normal);
        }

        internal bool FishingPursuit(out Vector3 point)
        {
            point = Vector3.zero;
            return forage != null && forage.PursuitPoint(out point);
        }

        /// <summary>
        /// Revives a Downed dog for the owner within 4 m by consuming one accepted food, either the
        /// offered item or the cheapest one. It clears dawn recovery and sets health to the larger
        /// of 10 and 35% of max, so a max of 200 gives 70.
        /// </summary>
        public bool Revive(Player owner, ItemDrop.ItemData offered = null)
        {
            var zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || owner.GetPlayerID() != OwnerId
                || LifeState != DogLifeState.Downed || Vector3.Distance(owner.transform.position,
                    transform.position) > 4f || !CompanionDogOrders.CanControl(zdo, owner))
                return false;

            Inventory inventory = owner.GetInventory();
            ItemDrop.ItemData food = offered ?? FindMeatOrFish(inventory);
            if (inventory == null || food == null || !IsMeatOrFish(food)
                || !inventory.ContainsItem(food) || !inventory.RemoveOneItem(food))
                return false;

            zdo.Set(LifeKey, (int)DogLifeState.Alive);
            HatiDawnRecovery.Clear(zdo);
            MarkNativeFed();
            zdo.Set(CatchupAtKey, 0L);
            _wolf.SetHealth(Mathf.Max(10f, _wolf.GetMaxHealth() * 0.35f));
            ApplyLifeState(DogLifeState.Alive);
            return true;
        }

        /// <summary>
        /// Picks the accepted food with the lowest food value from the owner's inventory.
        /// </summary>
        public bool Feed(Player owner)
        {
            return Feed(owner, FindMeatOrFish(owner == null ? null : owner.GetInventory()));
        }

        /// <summary>
        /// Refuses when health is within 1 of max or when the meal tier is already 3; exactly one
        /// item is consumed before healing starts.
        /// </summary>
        public bool Feed(Player owner, ItemDrop.ItemData food)
        {
            var zdo = GetZdo();
            if (owner == null || food == null || zdo == null || owner.GetPlayerID() != OwnerId
                || LifeState != DogLifeState.Alive || _view == null
                || Vector3.Distance(owner.transform.position, transform.position) > 4f
                || _wolf.GetHealth() >= _wolf.GetMaxHealth() - 1f
                || !IsMeatOrFish(food) || FoodTier >= 3
                || !CompanionDogOrders.CanControl(zdo, owner)) return false;

            Inventory inventory = owner.GetInventory();
            if (inventory == null || !inventory.ContainsItem(food) || !inventory.RemoveOneItem(food)) return false;

            BeginMealHealing();
            if (Plugin.Instance != null)
                Plugin.Instance.DogSay(this, "Вот это кстати. Спасибо.");
            return true;
        }

        /// <summary>
        /// Each meal raises the tier by one, up to 3, and heals at once by the amount Begin
        /// returns, ending the regeneration if that fills health.
        /// </summary>
        private void BeginMealHealing()
        {
            int tier = FoodTier + 1;
            MarkNativeFed();
            GetZdo().Set(FoodTierKey, tier);
            _wolf.Heal(_foodRegen.Begin(tier, FoodClock()), true);
            if (_wolf.GetHealth() >= _wolf.GetMaxHealth()) ClearFoodRegeneration();
        }

        /// <summary>
        /// Writes the game's last-feeding timestamp in ticks, so the tame logic sees the dog as
        /// fed.
        /// </summary>
        private void MarkNativeFed()
        {
            if (ZNet.instance != null) GetZdo().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        /// <summary>
        /// Because the comparison uses &gt;=, the first of several equally cheap items wins.
        /// </summary>
        private static ItemDrop.ItemData FindMeatOrFish(Inventory inventory)
        {
            if (inventory == null) return null;
            // Picks the accepted food with the lowest food value, skipping offerings.
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
            {
                if (candidate == null || candidate.m_shared == null || !IsMeatOrFish(candidate)
                    || HatiFood.IsOffering(candidate)
                    || best != null && candidate.m_shared.m_food >= best.m_shared.m_food) continue;
                best = candidate;
            }
            return best;
        }

        internal static bool IsMeatOrFish(ItemDrop.ItemData item)
        {
            return HatiFood.Accepts(item);
        }
    }
}
