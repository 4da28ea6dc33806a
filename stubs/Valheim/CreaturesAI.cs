// Stand-in for the game's creature AI and riding: BaseAI, MonsterAI, Pathfinding, Tameable, Sadle, CharacterDrop and Procreation (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Whether a creature can walk from one point to another: not between a dungeon and the open world, and not through a wall.
public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, HumanoidBig, Wolf, Fish, Bird }
    public static Pathfinding instance;
    static readonly int s_blockers = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Walkability here comes from a single line cast between the two points, plus a ground-height
    /// check for fish, whereas the game searches its navigation mesh for an actual route, so a way
    /// around a wall counts as no path in this stub.
    /// </summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        if (Character.InInterior(from) != Character.InInterior(to)) return false;
        if (agentType == AgentType.Fish && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to) > ZoneSystem.instance.m_waterLevel) return false;
        return agentType == AgentType.Bird || !Physics.Linecast(from + Vector3.up * 0.5f, to + Vector3.up * 0.5f, s_blockers, QueryTriggerInteraction.Ignore);
    }
}

public partial class BaseAI : MonoBehaviour
{
    static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    static readonly int s_blockers = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
    public float m_viewRange = 30f, m_randomMoveRange = 8f, m_randomMoveInterval = 6f;
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected ZNetView m_nview;
    protected Character m_character;
    protected Tameable m_tameable;
    Vector3 m_randomMoveTarget;
    float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_randomMoveTimer = m_randomMoveInterval;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetVec3(s_spawnPoint, Vector3.zero) == Vector3.zero)
            m_nview.GetZDO().Set(s_spawnPoint, transform.position);
    }

    // The AI thinks on the peer that owns the creature, once a frame.
    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return false;
        if (m_idleSound.HasEffects() && UnityEngine.Random.value < dt / 30f) m_idleSound.Create(transform.position, Quaternion.identity);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction(), fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb || fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        // Grazing animals are nobody's enemy: they are hunted, not fought.
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return true;
    }

    public static Character FindClosestEnemy(Character me, Vector3 point, float maxDistance)
    {
        Character best = null;
        float bestDistance = maxDistance;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(me, c)) continue;
            float d = Vector3.Distance(point, c.transform.position);
            if (d <= bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }
    public static bool HaveEnemyInRange(Character me, Vector3 point, float range) => FindClosestEnemy(me, point, range) != null;

    public bool CanSeeTarget(Character target)
    {
        if (target == null || m_character == null) return false;
        Vector3 eye = m_character.GetEyePoint(), at = target.GetCenterPoint();
        float distance = Vector3.Distance(eye, at);
        return distance <= m_viewRange * target.GetStealthFactor() && !Physics.Linecast(eye, at, s_blockers, QueryTriggerInteraction.Ignore);
    }
    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(transform.position, target.transform.position) <= target.GetNoiseRange();

    /// <summary>
    /// Empty in this stub; in the game Alert marks the creature as alerted, through the network
    /// when another peer owns it, so the calls from OnDamaged and from a newly found target change
    /// no state here.
    /// </summary>
    public void Alert() { }
    public bool HaveRider() => m_tameable != null && m_tameable.HaveRider();
    internal virtual void OnDamaged(float damage, Character attacker) { Alert(); }

    public void SetPatrolPoint()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, transform.position);
    }
    public void ResetPatrolPoint() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_patrol, false); }
    public bool GetPatrolPoint(out Vector3 point)
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        point = zdo == null ? transform.position : zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return zdo != null && zdo.GetBool(ZDOVars.s_patrol);
    }

    // Keeps near the followed object: stops within 3 m, runs when more than 10 m behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) { StopMoving(); return; }
        MoveTo(dt, go.transform.position, 0f, run);
    }

    // Wanders around the patrol point, or around where it was spawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        Vector3 center;
        if (!GetPatrolPoint(out center)) center = m_nview.GetZDO().GetVec3(s_spawnPoint, transform.position);
        RandomMovement(dt, center);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer >= m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            float angle = UnityEngine.Random.Range(0f, 360f), radius = UnityEngine.Random.Range(0f, m_randomMoveRange);
            m_randomMoveTarget = centerPoint + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
        }
        if (m_randomMoveTarget == Vector3.zero) { StopMoving(); return; }
        if (MoveTo(dt, m_randomMoveTarget, 1f, false)) m_randomMoveTarget = Vector3.zero;
        m_character.m_walk = true;
    }

    // True once within dist of the point; otherwise takes a step toward it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        if (!m_character.IsFlying() && !m_character.IsSwimming()) d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        MoveAndAvoid(dt, point, dist, run);
        return false;
    }

    // Steps toward the point and steers around a wall in the way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 dir = point - transform.position;
        if (!m_character.IsFlying() && !m_character.IsSwimming()) dir.y = 0f;
        if (dir.magnitude <= dist) { StopMoving(); return true; }
        dir = dir.normalized;
        if (Blocked(dir))
        {
            Vector3 right = Quaternion.Euler(0f, 60f, 0f) * dir, left = Quaternion.Euler(0f, -60f, 0f) * dir;
            dir = !Blocked(right) ? right : !Blocked(left) ? left : dir;
        }
        MoveTowards(dir, run);
        return false;
    }

    // A wall in the way of the body: probes from its middle and from both of its sides.
    bool Blocked(Vector3 dir)
    {
        float r = m_character.GetRadius();
        Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * r;
        foreach (Vector3 from in new[] { Vector3.zero, side, -side })
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f + from, dir, r + 1f, s_blockers, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Character>() != m_character) return true;
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        m_character.m_walk = false;
        m_character.SetLookDir(dir);
    }
    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    protected void LookAt(Vector3 point) { Vector3 d = point - transform.position; d.y = 0f; m_character.SetLookDir(d); }
}

public partial class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 1f, m_maxChaseDistance = 30f, m_fleeIfLowHealth;
    public bool m_sleeping;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    GameObject m_follow;
    float m_updateTargetTimer, m_unsensedTime;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid()) m_sleeping = m_nview.GetZDO().GetBool(ZDOVars.s_sleeping, m_sleeping);
    }

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public Character GetTargetCreature() => m_targetCreature;
    public bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
    public bool IsSleeping() => m_sleeping;
    void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, false);
    }
    protected void SetTarget(Character attacker)
    {
        if (attacker == null || attacker.IsDead() || attacker == m_character) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        m_unsensedTime = 0f;
    }
    internal override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    // Sleeps, or picks a target and chases and bites it, or flees, or follows, or wanders.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            Character near = FindClosestEnemy(m_character, transform.position, m_viewRange);
            if (near != null && CanHearTarget(near)) Wakeup(); else { StopMoving(); return true; }
        }
        if (HaveRider()) { if (!m_tameable.m_saddle.UpdateRiding(dt)) StopMoving(); return true; }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature != null)
        {
            Vector3 at = m_targetCreature.transform.position;
            if (m_character.GetHealthPercentage() < m_fleeIfLowHealth || humanoid == null || humanoid.GetCurrentWeapon() == null)
            {
                Vector3 away = transform.position - at; away.y = 0f;
                MoveAndAvoid(dt, transform.position + away.normalized * 10f, 0f, true);
                return true;
            }
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            float reach = weapon.m_shared.m_attackRange + m_character.GetRadius() + m_targetCreature.GetRadius();
            Vector3 gap = at - transform.position; gap.y = 0f;
            if (gap.magnitude > reach) { MoveTo(dt, at, reach * 0.8f, true); return true; }
            StopMoving();
            LookAt(at);
            bool facing = gap.magnitude < 0.1f || Vector3.Dot(transform.forward, gap.normalized) >= Mathf.Cos(weapon.m_shared.m_aiAttackMaxAngle * Mathf.Deg2Rad);
            if ((canSeeTarget || canHearTarget) && facing && humanoid.GetTimeSinceLastAttack() >= Mathf.Max(m_minAttackInterval, weapon.m_shared.m_aiAttackInterval))
            {
                ItemDrop.ItemData[] weapons = humanoid.GetInventory().GetAllItems().FindAll(i => i.IsWeapon()).ToArray();
                if (weapons.Length > 1) humanoid.EquipItem(weapons[UnityEngine.Random.Range(0, weapons.Length)], false);
                humanoid.StartAttack(m_targetCreature, false);
            }
            return true;
        }
        if (m_targetStatic != null) { MoveTo(dt, m_targetStatic.GetCenter(), 2f, true); return true; }
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        IdleMovement(dt);
        return true;
    }

    // Keeps the target while it is alive and sensed, or unsensed but within the chase distance; looks for a new enemy every 2 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_unsensedTime > 1f && Vector3.Distance(transform.position, m_targetCreature.transform.position) > m_maxChaseDistance)) m_targetCreature = null;
        if (m_targetStatic != null && Vector3.Distance(transform.position, m_targetStatic.GetCenter()) > m_maxChaseDistance) m_targetStatic = null;
        if ((m_updateTargetTimer -= dt) <= 0f)
        {
            m_updateTargetTimer = 2f;
            if (m_targetCreature == null)
            {
                Character best = null; float bestDistance = m_viewRange;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !IsEnemy(m_character, c) || !(CanSeeTarget(c) || CanHearTarget(c))) continue;
                    float d = Vector3.Distance(transform.position, c.transform.position);
                    if (d < bestDistance) { best = c; bestDistance = d; }
                }
                if (best != null) { SetTarget(best); Alert(); }
            }
        }
        canHearTarget = m_targetCreature != null && CanHearTarget(m_targetCreature);
        canSeeTarget = m_targetCreature != null && CanSeeTarget(m_targetCreature);
        if (m_targetCreature == null) return;
        m_unsensedTime = canHearTarget || canSeeTarget ? 0f : m_unsensedTime + dt;
        if (m_unsensedTime > 20f) m_targetCreature = null;
    }
}

// A tamed creature: petting, the saddle it may wear, and riding it with the alternative use.
public partial class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public EffectList m_petEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_dropSaddleOnDeath = true;
    Character m_character;
    ZNetView m_nview;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    void Update() { if (m_saddle != null && m_saddle.gameObject.activeSelf != HaveSaddle()) m_saddle.gameObject.SetActive(HaveSaddle()); }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();
    void RPC_AddSaddle(long sender) { if (m_nview.IsOwner() && !HaveSaddle()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true); }
    void RPC_SetSaddle(long sender, bool enabled) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, enabled); }
    internal bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        ItemDrop.ItemData item = m_saddleItem == null ? null : m_saddleItem.m_itemData.Clone();
        if (item != null && item.m_dropPrefab == null) item.m_dropPrefab = m_saddleItem.gameObject;
        if (item != null) ItemDrop.DropItem(item, 1, transform.position + (userPoint - transform.position).normalized + Vector3.up, Quaternion.identity);
        return true;
    }
    void OnDeath() { if (m_dropSaddleOnDeath) DropSaddle(transform.position); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed() || m_nview == null || !m_nview.IsValid()) return false;
        if (alt && HaveSaddle()) return m_saddle.Interact(user, false, false);
        m_petEffect.Create(transform.position, Quaternion.identity);
        user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + " loves you");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_character == null) return "";
        string text = m_character.GetHoverName() + " (" + Mathf.RoundToInt(m_character.GetHealthPercentage() * 100f) + "%)";
        if (!m_character.IsTamed()) return text + "\nWild";
        return Localization.instance.Localize(text + "\n[$KEY_Use] Pet" + (HaveSaddle() ? "\n[Shift + $KEY_Use] Ride" : ""));
    }
    public string GetHoverName() => m_character == null ? "" : m_character.GetHoverName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || m_character == null || !m_character.IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle()) { user.Message(MessageHud.MessageType.Center, "It already wears a saddle"); return true; }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, "Saddle put on " + m_character.GetHoverName());
        return true;
    }
}

// The saddle: whoever sits in it steers the creature; running and swimming cost the mount's stamina, an empty pool in water drowns it.
public partial class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 1f);
    public float m_maxUseRange = 10f, m_maxStamina = 100f, m_runStaminaDrain = 10f, m_swimStaminaDrain = 10f, m_staminaRegen = 10f, m_staminaRegenHungry = 10f;
    public Sprite m_mountIcon;
    Character m_character;
    ZNetView m_nview;
    bool m_haveValidUser;
    Vector3 m_controlDir;
    int m_speed;
    float m_drownTimer;

    void Awake()
    {
        m_character = GetComponentInParent<Character>(true);
        m_nview = m_character == null ? null : m_character.GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestControl", RPC_RequestControl);
        m_nview.Register<long>("RPC_ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RPC_RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3, int>("RPC_Controls", RPC_Controls);
        m_nview.Register<Vector3>("RPC_RemoveSaddle", RPC_RemoveSaddle);
    }

    bool Valid => m_nview != null && m_nview.IsValid();
    public Character GetCharacter() => m_character;
    public bool HaveValidUser() => m_haveValidUser;
    public float GetStamina() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina) : 0f;
    public float GetMaxStamina() => m_maxStamina;
    long UserID => Valid ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    void Update()
    {
        if (!Valid || !m_nview.IsOwner()) return;
        long user = UserID;
        Player rider = user == 0L ? null : Player.GetPlayer(user);
        m_haveValidUser = rider != null && !rider.IsDead() && rider.IsAttached() && rider.GetDoodadController() == (IDoodadController)this;
        if (user != 0L && !m_haveValidUser && rider == null) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        float dt = Time.deltaTime;
        if (m_speed < 2 || m_controlDir.sqrMagnitude < 0.01f) m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Min(m_maxStamina, GetStamina() + m_staminaRegen * dt));
        if (m_character != null && m_character.IsSwimming() && m_haveValidUser) UseStamina(m_swimStaminaDrain * dt);
        UpdateDrown(dt);
    }

    public string GetHoverName() => "Saddle";
    public string GetHoverText() => Localization.instance.Localize("Saddle\n[$KEY_Use] Ride\n[Shift + $KEY_Use] Remove saddle");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid character, bool repeat, bool alternate)
    {
        Player player = character as Player;
        if (repeat || player == null || !Valid || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        if (alternate) { m_nview.InvokeRPC("RPC_RemoveSaddle", player.transform.position); return true; }
        if (player.IsAttached()) return false;
        m_nview.InvokeRPC("RPC_RequestControl", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool free = UserID == 0L || UserID == playerID || Player.GetPlayer(UserID) == null;
        if (free) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RPC_RequestRespons", free);
    }

    void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted) { player.Message(MessageHud.MessageType.Center, "Someone else rides it"); return; }
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, m_detachOffset);
        m_haveValidUser = true;
        Host.Print("[Ride] " + player.DisplayName() + " mounts " + (m_character != null ? m_character.DisplayName() : name) + ".");
    }

    public void OnUseStop(Player player) { if (Valid) m_nview.InvokeRPC("RPC_ReleaseControl", player.GetPlayerID()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || UserID != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_controlDir = Vector3.zero; m_speed = 0;
        m_haveValidUser = false;
        Host.Print("[Ride] dismounted.");
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (Valid) m_nview.InvokeRPC("RPC_Controls", moveDir, moveDir.sqrMagnitude < 0.01f ? 0 : run ? 2 : 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed)
    {
        if (!m_nview.IsOwner()) return;
        m_controlDir = rideDir;
        m_speed = rideSpeed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        Tameable tameable = m_character == null ? null : m_character.GetComponent<Tameable>();
        if (!m_nview.IsOwner() || tameable == null || HaveValidUser()) return;
        tameable.DropSaddle(userPoint);
    }

    // Moves the mount the way its rider steers; false when there is nothing to do this tick.
    public bool UpdateRiding(float dt)
    {
        if (!HaveValidUser() || m_character == null || m_controlDir.sqrMagnitude < 0.01f || m_speed == 0) return false;
        bool run = m_speed == 2 && GetStamina() > 0f;
        if (run) UseStamina(m_runStaminaDrain * dt);
        Vector3 dir = m_controlDir; dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
        m_character.SetLookDir(dir);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UseStamina(float v)
    {
        if (v <= 0f || !Valid || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Max(0f, GetStamina() - v));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateDrown(float dt)
    {
        if (m_character == null || !m_character.IsSwimming() || GetStamina() > 0f || !m_haveValidUser) { m_drownTimer = 0f; return; }
        if ((m_drownTimer += dt) < 1f) return;
        m_drownTimer = 0f;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Drowning };
        hit.m_damage.m_damage = m_character.GetMaxHealth() * 0.1f;
        m_character.Damage(hit);
    }
}

// What a creature leaves behind when it dies.
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable] public partial class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
    public List<Drop> m_drops = new List<Drop>();
    [SerializeField] bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (Drop d in m_drops)
        {
            ItemDrop item = d.m_prefab == null ? null : d.m_prefab.GetComponent<ItemDrop>();
            if (item == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (Game.instance != null) amount = Game.instance.ScaleDrops(d.m_prefab, amount);
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = d.m_prefab;
            ItemDrop.DropItem(data, amount, transform.position + Vector3.up * 0.5f + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f, UnityEngine.Random.Range(-0.5f, 0.5f)), Quaternion.identity);
        }
    }
}

// Tamed creatures that breed; the stand-in world keeps no offspring.
public partial class Procreation : MonoBehaviour { }
