/*
 * Turns the companion wolf into a rideable mount. It registers a craftable saddle item cloned from
 * the Lox saddle, copies a scaled Lox saddle onto the wolf prefab, and adds a HatiMount component.
 * Once a second, the ZDO owner who is also the dog's living owner player writes that player's
 * speed, jump and peak stamina into the wolf's ZDO, and every client copies those values back onto
 * the wolf and its saddle. Harmony patches send jump and crouch to the mount, run the saddle's
 * riding logic instead of monster AI while ridden, limit companion saddle RPCs to the dog's owner,
 * gate saddle use, and block a fixed list of status effects on companion dogs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Per-instance component added by ConfigurePrefab. Update checks the ridden state every frame
    /// but runs the heavier Refresh only once per second.
    /// </summary>
    public sealed class HatiMount : MonoBehaviour
    {
        internal const string SaddlePrefab = "AIFriend_HatiSaddle";
        /// <summary>
        /// Highest max stamina seen for the owner. Refresh doubles it to get the saddle's max
        /// stamina.
        /// </summary>
        internal const string PeakKey = "aifriend.dog.ownerPeakStamina";
        internal const string InteriorKey = "aifriend.dog.waitOutside";
        /// <summary>
        /// Per-mode movement values. The owning client writes them in Refresh and every client
        /// reads them back.
        /// </summary>
        private const string RunKey = "aifriend.dog.moveRun";
        private const string JogKey = "aifriend.dog.moveJog";
        private const string WalkKey = "aifriend.dog.moveWalk";
        private const string JumpKey = "aifriend.dog.moveJump";
        private const string SwimKey = "aifriend.dog.moveSwim";
        private static CustomItem saddleItem;
        /// <summary>
        /// Bound to the non-public MonsterAI.Wakeup so WakeForRide can rouse a sleeping wolf.
        /// </summary>
        private static readonly Action<MonsterAI> Wake = AccessTools.MethodDelegate<Action<MonsterAI>>(AccessTools.Method(typeof(MonsterAI), "Wakeup"));
        /// <summary>
        /// Reflected speed-factor getters. Factor uses 1 when a lookup found nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo JogFactor = AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
        private static readonly System.Reflection.MethodInfo RunFactor = AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
        /// <summary>
        /// Reflected Sadle.UseStamina. TryJump refuses to jump when this is null.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UseStamina = AccessTools.Method(typeof(Sadle), "UseStamina");
        private static Sprite wolfIcon;
        private CompanionDog dog;
        private Humanoid wolf;
        private ZNetView view;
        private Tameable tameable;
        private float nextUpdate;
        private float nextJump;
        /// <summary>
        /// -1 means no stall is in progress. Otherwise it holds the time the wolf was first seen
        /// pushing without moving.
        /// </summary>
        private float stalledSince = -1f;
        private float nextStallReport;
        /// <summary>
        /// Ridden state from the previous frame, so Update can detect the frame a ride ends.
        /// </summary>
        private bool wasRidden;
        /// <summary>
        /// The wolf's reference position inside a dungeon. dungeonStuckSince holds the time it
        /// began staying within 0.6 units of it.
        /// </summary>
        private Vector3 dungeonPosition;
        private float dungeonStuckSince;
        internal Sadle Saddle => tameable == null ? null : tameable.m_saddle;
        /// <summary>
        /// The saddle component always exists on the prefab, so whether a saddle was actually put
        /// on comes from the synced ZDO flag.
        /// </summary>
        internal bool HasSaddle => view != null && view.IsValid()
            && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
        /// <summary>
        /// Counts as ridden only with a saddle component, the saddle flag set and a current rider.
        /// </summary>
        internal bool IsRidden => Saddle != null && HasSaddle && Saddle.HaveValidUser();
        internal bool WaitingOutside => HatiDungeonShelter.IsProtected(dog);
        /// <summary>
        /// Runs once: after saddleItem is set, later calls return at once. If a referenced game
        /// prefab is missing, it logs and leaves saddleItem null so a later call can retry.
        /// </summary>
        internal static void RegisterItem()
        {
            if (saddleItem != null) return;
            GameObject boneObject = PrefabManager.Instance.GetPrefab("BoneFragments");
            ItemDrop boneItem = boneObject == null ? null : boneObject.GetComponent<ItemDrop>();
            if (PrefabManager.Instance.GetPrefab("SaddleLox") == null || boneItem == null)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogWarning("Hati saddle: vanilla item references unavailable.");
                return;
            }
            // The bone requirement equals one full stack of BoneFragments, read from that item's
            // max stack size.
            CustomItem custom = new CustomItem(SaddlePrefab, "SaddleLox", new ItemConfig
            {
                Name = "Седло Хати",
                Description = "Седло для большого белого волка. Используй рядом с Хати, затем Shift + взаимодействие, чтобы сесть.",
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("DeerHide", 10, 0, true),
                    new RequirementConfig("LeatherScraps", 20, 0, true),
                    new RequirementConfig("BoneFragments", boneItem.m_itemData.m_shared.m_maxStackSize, 0, true)
                }
            });
            // On failure saddleItem stays null, so ConfigurePrefab and Refresh leave
            // Tameable.m_saddleItem unset.
            if (!ItemManager.Instance.AddItem(custom)) return;
            saddleItem = custom;
            // Fills the cached wolf icon early.
            WolfIcon();
        }
        /// <summary>
        /// Checks for both Tameable components and the Lox saddle before any change, so a false
        /// result leaves the prefab untouched.
        /// </summary>
        internal static bool ConfigurePrefab(GameObject prefab)
        {
            GameObject original = CreatureManager.Instance.GetCreaturePrefab("Lox");
            Tameable source = original == null ? null : original.GetComponent<Tameable>();
            Tameable target = prefab.GetComponent<Tameable>();
            if (target == null || source == null || source.m_saddle == null)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogWarning("Hati riding: vanilla Lox saddle was not found.");
                return false;
            }
            HatiBody.Configure(prefab);
            HatiBody.Capture(prefab);
            // The cloned saddle is parented under the wolf, has all its colliders removed and
            // starts hidden.
            GameObject visual = UnityEngine.Object.Instantiate(source.m_saddle.gameObject, prefab.transform, false);
            visual.name = "HatiSaddle";
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            visual.SetActive(false);
            visual.transform.localPosition = new Vector3(0f, 0.85f, 0.55f);
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one * 0.35f;
            Sadle saddle = visual.GetComponent<Sadle>();
            // The rider attaches to a separate empty transform, 1.05 up and 0.55 forward in prefab
            // space, rather than to the 0.35-scaled saddle.
            GameObject rideAnchor = new GameObject("HatiRidePoint");
            Transform attach = rideAnchor.transform;
            attach.SetParent(prefab.transform, false);
            attach.localPosition = new Vector3(0f, 1.05f, 0.55f);
            saddle.m_attachPoint = attach;
            if (WolfIcon() != null) saddle.m_mountIcon = wolfIcon;
            saddle.m_detachOffset = new Vector3(1.2f, 0.1f, 0f);
            saddle.m_maxUseRange = 4f;
            // Placeholder only: every Refresh overwrites it with twice the owner's observed peak
            // stamina.
            saddle.m_maxStamina = 100f;
            saddle.m_runStaminaDrain = 10f;
            saddle.m_swimStaminaDrain = 0f;
            saddle.m_staminaRegen = 10f;
            saddle.m_staminaRegenHungry = 10f;
            target.m_saddle = saddle;
            // May be null if RegisterItem failed or has not run yet. Refresh fills it in once the
            // item exists.
            target.m_saddleItem = saddleItem == null ? null : saddleItem.ItemDrop;
            target.m_dropSaddleOnDeath = false;
            // Scale syncing is enabled so the scale that Refresh sets through the network view is
            // shared. The prefab itself is doubled in size.
            prefab.GetComponent<ZNetView>().m_syncInitialScale = true;
            prefab.transform.localScale = Vector3.one * 2f;
            prefab.AddComponent<HatiMount>();
            return true;
        }
        private void Awake()
        {
            dog = GetComponent<CompanionDog>();
            wolf = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
            tameable = GetComponent<Tameable>();
        }
        private void Start()
        {
            Refresh();
        }
        /// <summary>
        /// The ride-end check runs every frame, so ResumeAfterRide fires once, on the frame the
        /// rider leaves, even between throttled refreshes.
        /// </summary>
        private void Update()
        {
            bool ridden = IsRidden;
            if (wasRidden && !ridden && dog != null) dog.ResumeAfterRide();
            wasRidden = ridden;
            if (Time.time < nextUpdate) return;
            nextUpdate = Time.time + 1f;
            Refresh();
        }
        /// <summary>
        /// Returns early unless the view, wolf and dog are all present. Later steps rely on them.
        /// </summary>
        private void Refresh()
        {
            if (view == null || !view.IsValid() || wolf == null || dog == null) return;
            // Body scale follows whether the wolf is indoors, as chosen by
            // HatiDungeonTravel.BodyScale.
            view.SetLocalScale(Vector3.one * HatiDungeonTravel.BodyScale(wolf.InInterior()));
            if (tameable.m_saddleItem == null && saddleItem != null) tameable.m_saddleItem = saddleItem.ItemDrop;
            ZDO zdo = view.GetZDO();
            Player owner = Player.m_localPlayer;
            // Only the ZDO owner who is also the dog's living owner writes stats. Everyone else,
            // and that client while the owner is dead, reads the last written values.
            if (view.IsOwner() && owner != null && owner.GetPlayerID() == dog.OwnerId && !owner.IsDead())
            {
                ObservePeak(zdo, owner);
                float jog = owner.m_speed * Factor(JogFactor, owner);
                float run = DogRidingStats.Run(owner.m_runSpeed, Factor(RunFactor, owner));
                float walk = owner.m_walkSpeed;
                float swim = owner.m_swimSpeed;
                // Status-effect speed modifiers are applied along the owner's facing, so the wolf
                // takes on the owner's buffs and penalties.
                owner.GetSEMan().ApplyStatusEffectSpeedMods(ref jog, owner.transform.forward);
                owner.GetSEMan().ApplyStatusEffectSpeedMods(ref run, owner.transform.forward);
                owner.GetSEMan().ApplyStatusEffectSpeedMods(ref walk, owner.transform.forward);
                owner.GetSEMan().ApplyStatusEffectSpeedMods(ref swim, owner.transform.forward);
                Vector3 jump = Vector3.up * DogRidingStats.Jump(owner.m_jumpForce, owner.GetSkillFactor(Skills.SkillType.Jump));
                owner.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
                zdo.Set(JogKey, DogRidingStats.Walk(jog));
                // Run and jump are clamped at 0. The other values go through DogRidingStats
                // helpers.
                zdo.Set(RunKey, Mathf.Max(0f, run));
                zdo.Set(WalkKey, DogRidingStats.Walk(walk));
                zdo.Set(JumpKey, Mathf.Max(0f, jump.y));
                zdo.Set(SwimKey, DogRidingStats.Swim(swim));
            }
            // Each value falls back to the wolf's current one until the key has been written.
            wolf.m_speed = zdo.GetFloat(JogKey, wolf.m_speed);
            wolf.m_runSpeed = zdo.GetFloat(RunKey, wolf.m_runSpeed);
            wolf.m_walkSpeed = zdo.GetFloat(WalkKey, wolf.m_walkSpeed);
            wolf.m_swimSpeed = zdo.GetFloat(SwimKey, wolf.m_swimSpeed);
            wolf.m_jumpForce = zdo.GetFloat(JumpKey, wolf.m_jumpForce);
            if (Saddle != null)
            {
                Saddle.m_swimStaminaDrain = 0f;
                // Example: a recorded peak of 75 gives a saddle max of 150. With no peak, the
                // default 50 gives 100. Max keeps the result at least 1.
                float maxStamina = Mathf.Max(1f, zdo.GetFloat(PeakKey, 50f) * 2f);
                // The last applied max is stored so a change can rescale current stamina. On first
                // use previousMax equals maxStamina, so nothing is rescaled.
                float previousMax = zdo.GetFloat("aifriend.dog.mountMaxStamina", maxStamina);
                if (view.IsOwner() && previousMax != maxStamina)
                    zdo.Set(ZDOVars.s_stamina, DogRidingStats.RescaleStamina(zdo.GetFloat(ZDOVars.s_stamina, previousMax), previousMax, maxStamina));
                Saddle.m_maxStamina = maxStamina;
                if (WolfIcon() != null) Saddle.m_mountIcon = wolfIcon;
                if (view.IsOwner()) zdo.Set("aifriend.dog.mountMaxStamina", maxStamina);
            }
            // Dismounts the local rider when the wolf is not alive or has gone indoors.
            if (dog.LifeState != DogLifeState.Alive || wolf.InInterior()) ReleaseLocalRider();
            UpdateDungeonStuck();
            ReportStall();
        }
        /// <summary>
        /// Inside a dungeon, teleports the following wolf to its owner if it stayed within 0.6
        /// units of one spot for 8 seconds while the owner was over 6 units away and nothing was
        /// being fought. Any failed condition resets both the timer and the reference position.
        /// </summary>
        private void UpdateDungeonStuck()
        {
            Player owner = Player.GetPlayer(dog.OwnerId);
            MonsterAI ai = GetComponent<MonsterAI>();
            if (!view.IsOwner() || !wolf.InInterior() || owner == null || !owner.InInterior()
                || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene() || dog.LifeState != DogLifeState.Alive
                || dog.Mode != DogMode.Follow || wolf.InAttack() || ai == null || ai.HaveTarget()
                || Vector3.Distance(transform.position, owner.transform.position) <= 6f
                || Vector3.Distance(dungeonPosition, transform.position) > 0.6f)
            {
                dungeonPosition = transform.position;
                dungeonStuckSince = Time.time;
                return;
            }
            if (Time.time - dungeonStuckSince < 8f) return;
            Vector3 landing;
            // If no landing is found the timer is kept, so the attempt repeats on each later
            // Refresh.
            if (!HatiDungeonTravel.TryLanding(owner, out landing)) return;
            dog.TeleportDungeon(landing);
            dungeonPosition = landing;
            dungeonStuckSince = Time.time;
        }
        /// <summary>
        /// Updates only on the ZDO owner, and only when the ZDO's stored owner id matches this
        /// living player. The new value comes from DogRidingStats.Peak of the stored peak and the
        /// current max stamina.
        /// </summary>
        internal static void ObservePeak(ZDO zdo, Player owner)
        {
            if (zdo != null && owner != null && !owner.IsDead() && zdo.IsOwner()
                && zdo.GetLong("aifriend.dog.owner", 0L) == owner.GetPlayerID())
                zdo.Set(PeakKey, DogRidingStats.Peak(zdo.GetFloat(PeakKey, 0f), owner.GetMaxStamina()));
        }
        /// <summary>
        /// Caches the TrophyWolf item icon on first success. Returns null, and retries on the next
        /// call, while that prefab is unavailable.
        /// </summary>
        private static Sprite WolfIcon()
        {
            if (wolfIcon != null) return wolfIcon;
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophyWolf");
            ItemDrop item = trophy == null ? null : trophy.GetComponent<ItemDrop>();
            if (item != null) wolfIcon = item.m_itemData.GetIcon();
            return wolfIcon;
        }
        internal void WakeForRide()
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null && ai.IsSleeping()) Wake(ai);
        }
        /// <summary>
        /// Logs diagnostics when the owner-side ridden wolf has stood on the ground with move input
        /// (length at least 0.2, since 0.04 is squared) but speed under 0.2 for 5 seconds. It logs
        /// at most once per 20 seconds.
        /// </summary>
        private void ReportStall()
        {
            bool thrusting = view.IsOwner() && IsRidden
                && wolf.GetMoveDir().sqrMagnitude >= 0.04f && wolf.GetVelocity().sqrMagnitude < 0.04f
                && wolf.IsOnGround();
            // Any break in the stall resets its start, so the 5 seconds must be continuous.
            if (!thrusting) { stalledSince = -1f; return; }
            if (stalledSince < 0f) stalledSince = Time.time;
            if (Time.time - stalledSince < 5f || Time.time < nextStallReport) return;
            nextStallReport = Time.time + 20f;
            Rigidbody dynamic = GetComponent<Rigidbody>();
            if (Plugin.Instance != null) Plugin.Instance.LogWarning("Hati ride stalled: sleeping=" + GetComponent<MonsterAI>().IsSleeping()
                + ", canMove=" + wolf.CanMove() + ", kinematic=" + (dynamic != null && dynamic.isKinematic)
                + ", constraints=" + (dynamic == null ? "none" : dynamic.constraints.ToString())
                + ", move=" + wolf.GetMoveDir() + ", speed=" + wolf.m_speed + "/" + wolf.m_runSpeed
                + ", tilt=" + AccessTools.Field(typeof(Character), "m_groundTiltNormal").GetValue(wolf)
                + ", ground=" + wolf.GetLastGroundCollider() + ", velocity=" + wolf.GetVelocity());
        }
        /// <summary>
        /// Invokes a reflected parameterless getter on the player, or returns 1 when the method was
        /// not found.
        /// </summary>
        private static float Factor(System.Reflection.MethodInfo method, Player owner)
        {
            return method == null ? 1f : (float)method.Invoke(owner, null);
        }
        /// <summary>
        /// Checks run in order, and each refusal leaves the message for its reason. A false from
        /// DogRidingStats.CanRide keeps the first, general message.
        /// </summary>
        internal bool Ride(Player owner, out string message)
        {
            message = "Подойди к своему Хати снаружи, когда он здоров и не на корабле.";
            if (owner == null || owner != Player.m_localPlayer || Saddle == null || owner.IsDead() || owner.IsAttached()) return false;
            if (owner.InInterior() || wolf.InInterior())
            {
                message = "В подземелье Хати идёт пешком. Седло сохранено — снаружи снова можно сесть.";
                return false;
            }
            if (!HasSaddle)
            {
                message = "Сначала изготовь седло Хати на верстаке и используй его рядом с волком.";
                HatiPersonality personality = GetComponent<HatiPersonality>();
                // The wolf's spoken hint is given only to its living owner within 4 units, on top
                // of the returned message.
                if (dog != null && owner.GetPlayerID() == dog.OwnerId && dog.LifeState == DogLifeState.Alive
                    && Vector3.Distance(owner.transform.position, transform.position) <= 4f && personality != null)
                    personality.Explain("Сначала седло. За уши держаться не разрешаю.", true);
                return false;
            }
            if (!DogRidingStats.CanRide(owner.GetPlayerID() == dog.OwnerId, dog.LifeState == DogLifeState.Alive, owner.InInterior(), dog.IsAboard, HasSaddle, Vector3.Distance(owner.transform.position, transform.position))) return false;
            if (!CompanionDogOrders.CanControl(view.GetZDO(), owner))
            {
                message = "Получаем управление Хати. Повтори через пару секунд.";
                return false;
            }
            // A second rider is refused while the saddle already has a valid user.
            if (Saddle.HaveValidUser())
            {
                message = "Хати уже занят всадником.";
                return false;
            }
            // Puts the dog in Follow mode, clears combat and wakes it before the saddle's own
            // Interact attaches the player.
            dog.SetMode(owner, DogMode.Follow);
            dog.CancelCombat();
            WakeForRide();
            Saddle.Interact(owner, false, false);
            message = "Садимся на Хати. Пробел — прыжок, клавиша приседания — слезть.";
            return true;
        }
        /// <summary>
        /// Acts only when the local player is controlling this wolf's saddle. Otherwise it does
        /// nothing.
        /// </summary>
        internal void ReleaseLocalRider()
        {
            Player owner = Player.m_localPlayer;
            if (owner != null && owner.GetDoodadController() as Sadle == Saddle)
            {
                owner.StopDoodadControl();
                owner.AttachStop();
            }
        }
        /// <summary>
        /// A jump costs 10 saddle stamina and needs at least 10 available. It also needs 0.8
        /// seconds since the last jump, the wolf on the ground, not swimming or attacking, and the
        /// local client owning the view.
        /// </summary>
        internal void TryJump(Player owner)
        {
            if (owner == null || owner.GetDoodadController() as Sadle != Saddle || view == null || !view.IsOwner()
                || Time.time < nextJump || !wolf.IsOnGround() || wolf.IsSwimming() || wolf.InAttack() || dog.LifeState != DogLifeState.Alive
                || UseStamina == null || Saddle.GetStamina() < 10f) return;
            float jump = view.GetZDO().GetFloat(JumpKey, wolf.m_jumpForce);
            if (jump <= 0f) return;
            nextJump = Time.time + 0.8f;
            UseStamina.Invoke(Saddle, new object[] { 10f });
            Vector3 velocity = wolf.GetVelocity();
            // Upward velocity is raised to the synced jump value, never lowered, and horizontal
            // motion is kept.
            velocity.y = Mathf.Max(velocity.y, jump);
            wolf.ForceJump(velocity, false);
        }
        /// <summary>
        /// Saddles not under a CompanionDog pass. For a companion saddle, it finds the sender's
        /// player id: the local player's for the local peer, otherwise the first character ZDO
        /// whose uid user id matches the sender. It passes only if that id is non-zero and equals
        /// the dog's owner, with the dog alive, not aboard and not indoors.
        /// </summary>
        internal static bool Authenticated(Sadle saddle, long sender)
        {
            CompanionDog companion = saddle.GetComponentInParent<CompanionDog>();
            if (companion == null) return true;
            if (companion.LifeState != DogLifeState.Alive || companion.IsAboard || Character.InInterior(companion.transform.position) || ZNet.instance == null) return false;
            long authorizedPlayerId = 0L;
            if (sender == ZNet.GetUID()) authorizedPlayerId = Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
            else if (ZDOMan.instance != null)
                foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
                    if (character.m_uid.UserID == sender)
                    {
                        authorizedPlayerId = character.GetLong(ZDOVars.s_playerID, 0L);
                        break;
                    }
            return authorizedPlayerId != 0L && authorizedPlayerId == companion.OwnerId;
        }
        /// <summary>
        /// Frees the local rider so they are not left attached to a destroyed mount.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseLocalRider();
        }
    }
    /// <summary>
    /// Before controls are applied while riding a HatiMount saddle, crouch dismounts and jump goes
    /// to TryJump. The flags are cleared so the player's own jump and crouch never see them.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class HatiRideControlsPatch
    {
        private static void Prefix(Player __instance, ref bool jump, ref bool crouch)
        {
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            HatiMount mount = saddle == null ? null : saddle.GetComponentInParent<HatiMount>();
            if (mount == null) return;
            if (crouch) { mount.ReleaseLocalRider(); crouch = false; jump = false; }
            else if (jump) { jump = false; mount.TryJump(__instance); }
        }
    }
    /// <summary>
    /// Dead companion dogs skip AI entirely. While ridden, the base AI update still runs and a
    /// false from it aborts. Then the saddle's UpdateRiding drives the wolf instead of MonsterAI,
    /// and a false from it stops movement and running.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class HatiRiddenAIPatch
    {
        /// <summary>
        /// Bound with virtual dispatch turned off, so it calls BaseAI's own UpdateAI rather than
        /// re-entering this patched override.
        /// </summary>
        private static readonly Func<BaseAI, float, bool> UpdateBase = AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(AccessTools.Method(typeof(BaseAI), "UpdateAI"), null, false, new[] { typeof(BaseAI), typeof(float) });
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            HatiMount mount = __instance.GetComponent<HatiMount>();
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            if (dog != null && dog.LifeState != DogLifeState.Alive) { __result = false; return false; }
            if (mount == null || !mount.IsRidden) return true;
            if (!UpdateBase(__instance, dt)) { __result = false; return false; }
            mount.WakeForRide();
            if (!mount.Saddle.UpdateRiding(dt))
            {
                __instance.StopMoving();
                __instance.GetComponent<Character>().SetRun(false);
            }
            __result = true;
            return false;
        }
    }
    [HarmonyPatch(typeof(Sadle), "RPC_RequestControl")]
    internal static class HatiRideOwnershipPatch
    {
        private static bool Prefix(Sadle __instance, long sender, long playerID)
        {
            // Saddles outside a companion keep vanilla behaviour. A companion saddle also requires
            // the requested player id to be the owner's, whom the sender was matched to.
            return __instance.GetComponentInParent<CompanionDog>() == null
                || (HatiMount.Authenticated(__instance, sender) && playerID == __instance.GetComponentInParent<CompanionDog>().OwnerId);
        }
    }
    /// <summary>
    /// Control RPCs for a companion saddle are dropped unless Authenticated accepts the sender.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_Controls")]
    internal static class HatiRideMovementOwnershipPatch
    {
        private static bool Prefix(Sadle __instance, long sender) { return HatiMount.Authenticated(__instance, sender); }
    }
    /// <summary>
    /// Saddle removal requests get the same sender check as control RPCs.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "RPC_RemoveSaddle")]
    internal static class HatiSaddleRemovalOwnershipPatch
    {
        private static bool Prefix(Sadle __instance, long sender) { return HatiMount.Authenticated(__instance, sender); }
    }
    /// <summary>
    /// Intercepts only this wolf's own saddle item, matched by shared name. Placement goes ahead
    /// for the local player outdoors, within 4 units of a living, unridden wolf they can control.
    /// Otherwise it shows a notice and reports the use as handled without running the original.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class HatiSaddleItemPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            HatiMount mount = __instance.GetComponent<HatiMount>();
            if (mount == null || item == null || __instance.m_saddleItem == null
                || item.m_shared.m_name != __instance.m_saddleItem.m_itemData.m_shared.m_name) return true;
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            Player owner = user as Player;
            if (owner != null && owner == Player.m_localPlayer && !owner.InInterior()
                && dog.LifeState == DogLifeState.Alive && !mount.IsRidden
                && Vector3.Distance(owner.transform.position, dog.transform.position) <= 4f
                && CompanionDogOrders.CanControl(dog.GetZdo(), owner)) return true;
            if (user != null) HatiFeedback.Show(owner, "Седло можно надеть на своего здорового Хати рядом, снаружи подземелья.");
            __result = true;
            return false;
        }
    }
    /// <summary>
    /// Dead dogs get a run factor of 0. A ridden wolf always gets 1, so only the synced run speed
    /// sets its pace.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    internal static class HatiRiddenRunFactorPatch
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            HatiMount mount = __instance.GetComponent<HatiMount>();
            CompanionDog dog = __instance.GetComponent<CompanionDog>();
            if (dog != null && dog.LifeState != DogLifeState.Alive) { __result = 0f; return false; }
            if (mount == null || !mount.IsRidden) return true;
            __result = 1f;
            return false;
        }
    }
    /// <summary>
    /// Any character with a CompanionDog rejects status effects whose name hash is in this set.
    /// </summary>
    internal static class HatiMythicImmunity
    {
        private static readonly HashSet<int> blocked;
        static HatiMythicImmunity()
        {
            blocked = new HashSet<int>();
            // Hashing with GetStableHashCode gives the same values that the status effects'
            // NameHash comparisons use.
            foreach (string name in new[] { "Cold", "Freezing", "Frost", "Poison", "Wet", "Burning", "Smoked", "Tared", "Spirit", "Lightning" })
                blocked.Add(name.GetStableHashCode());
        }
        internal static bool IsHati(Character character)
        {
            return character != null && character.GetComponent<CompanionDog>() != null;
        }
        internal static bool Reject(Character character, int hash) { return IsHati(character) && blocked.Contains(hash); }
        internal static void Clean(SEMan effects, Character character)
        {
            if (effects == null || !IsHati(character)) return;
            List<StatusEffect> active = effects.GetStatusEffects();
            // Iterates backwards so each removal does not shift entries not yet visited.
            for (int i = active.Count - 1; i >= 0; i--) if (active[i] != null && Reject(character, active[i].NameHash())) effects.RemoveStatusEffect(active[i], true);
        }
    }
    /// <summary>
    /// Blocks the hash-based add path and returns null as if no effect was added.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    internal static class HatiStatusHashImmunityPatch
    {
        private static bool Prefix(int nameHash, Character ___m_character, ref StatusEffect __result)
        {
            if (!HatiMythicImmunity.Reject(___m_character, nameHash)) return true;
            __result = null;
            return false;
        }
    }
    /// <summary>
    /// Blocks adding a StatusEffect object for the same list. Null effects fall through to the
    /// original.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class HatiStatusObjectImmunityPatch
    {
        private static bool Prefix(StatusEffect statusEffect, Character ___m_character, ref StatusEffect __result)
        {
            if (statusEffect == null || !HatiMythicImmunity.Reject(___m_character, statusEffect.NameHash())) return true;
            __result = null;
            return false;
        }
    }
    /// <summary>
    /// Before each SEMan update, strips blocked effects already active, but only on the client
    /// owning the character's network view.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
    internal static class HatiExistingDebuffPatch
    {
        private static void Prefix(SEMan __instance, Character ___m_character, ZNetView ___m_nview)
        {
            if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner()) HatiMythicImmunity.Clean(__instance, ___m_character);
        }
    }
}
