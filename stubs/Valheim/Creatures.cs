// Stand-in for the game's characters: Character (health in the ZDO, damage, death, motion, swimming), HitData, SEMan, StatusEffect, Skills and the hover/interact interfaces (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDoodadController { void OnUseStop(Player player); void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block); }

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, Dverger }
    static readonly List<Character> s_characters = new List<Character>();
    static readonly int GroundMask = ~LayerMask.GetMask("Ignore Raycast", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "character_trigger", "item");

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss, m_flying;
    public float m_health = 10f, m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_swimSpeed = 2f, m_swimDepth = 1.3f, m_jumpForce = 8f;
    public float m_turnSpeed = 300f, m_runTurnSpeed = 300f, m_flyHeight = 6f, m_noiseRange = 15f;
    public Transform m_head, m_eye;
    [NonSerialized] public Action m_onDeath;
    [NonSerialized] public Vector3 m_lookDir = Vector3.forward;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected HitData m_lastHit;
    protected Vector3 m_groundTiltNormal = Vector3.up;
    protected Vector3 m_moveDir;
    protected bool m_run, m_crouchToggled, m_onGround, m_swimming, m_dead, m_tamed;
    protected float m_swimLevel;
    protected Collider m_lastGroundCollider;
    protected int m_level = 1;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<bool>("RPC_SetTamed", (sender, tamed) => { if (m_nview.IsOwner()) m_nview.GetZDO().Set("tamed", tamed); });
        m_tamed = m_nview.GetZDO().GetBool("tamed", m_tamed);
        m_level = m_nview.GetZDO().GetInt("level", m_level);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) m_seman.Update(Time.deltaTime);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundTilt(dt);
        UpdateSwimming(dt);
        UpdateMotion(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static bool InInterior(Vector3 position) => position.y > 4000f;
    public bool InInterior() => InInterior(transform.position);

    // Health and the tamed flag live in the ZDO, so every peer reads the owner's values.
    ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public float GetMaxHealth() => Zdo == null ? m_health : Zdo.GetFloat(ZDOVars.s_maxHealth, m_health);
    public void SetMaxHealth(float health)
    {
        if (Zdo == null) return;
        Zdo.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealth() => Zdo == null ? m_health : Zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health)
    {
        if (Zdo == null || !m_nview.IsOwner()) return;
        Zdo.Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (health <= 0f) CheckDeath();
    }
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(0.01f, GetMaxHealth());
    public virtual bool IsDead() => m_dead;
    public bool IsTamed() => Zdo == null ? m_tamed : Zdo.GetBool("tamed", m_tamed);
    public void SetTamed(bool tamed) { m_tamed = tamed; if (Zdo != null) m_nview.InvokeRPC("RPC_SetTamed", tamed); }
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); if (Zdo != null && m_nview.IsOwner()) Zdo.Set("level", m_level); }
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public Faction GetFaction() => m_faction;
    public SEMan GetSEMan() => m_seman;
    public virtual bool InAttack() => false;
    public virtual float GetTimeSinceLastAttack() => 99999f;
    public bool IsCrouching() => m_crouchToggled;
    public virtual bool CanMove() => !IsDead() && !InAttack();
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // A hit goes to the owner of the victim, which applies it and checks for death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f || hit == null) return;
        m_lastHit = hit;
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), hit.GetAttacker());
        // The hit always goes through the default Normal modifier, so resistances and weaknesses
        // never change it here, while the game looks up the creature's modifier for each damage
        // type.
        ApplyDamage(hit, true, true);
        if (hit.m_damage.m_fire > 0f) AddFireDamage(hit.m_damage.m_fire, 0);
        if (hit.m_damage.m_spirit > 0f) AddSpiritDamage(hit.m_damage.m_spirit, 0);
        if (hit.m_damage.m_poison > 0f) AddPoisonDamage(hit.m_damage.m_poison, 0);
        if (hit.m_damage.m_frost > 0f) AddFrostDamage(hit.m_damage.m_frost, 0);
        if (hit.m_damage.m_lightning > 0f) AddLightningDamage(hit.m_damage.m_lightning, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || !m_nview.IsValid()) return;
        float damage = hit.GetTotalDamage();
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore || damage <= 0f) return;
        if (mod == HitData.DamageModifier.Resistant) damage *= 0.5f;
        if (mod == HitData.DamageModifier.Weak) damage *= 1.5f;
        Zdo.Set(ZDOVars.s_health, Mathf.Max(0f, GetHealth() - damage));
        Character attacker = hit.GetAttacker();
        if (showDamageText && (IsPlayer() || IsTamed() || attacker != null && (attacker.IsPlayer() || attacker.IsTamed())))
            Host.Print("[Damage] " + DisplayName() + " -" + damage.ToString("0.#") + " (" + GetHealth().ToString("0.#") + "/" + GetMaxHealth().ToString("0") + ")");
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        Host.Print("[Death] " + DisplayName() + " died.");
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }

    internal string DisplayName() => string.IsNullOrEmpty(m_name) ? ZNetView.PrefabName(gameObject.name) : m_name;

    public void Heal(float hp, bool showText = true) { if (hp > 0f && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Heal", hp, showText); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float before = GetHealth();
        Zdo.Set(ZDOVars.s_health, Mathf.Min(before + hp, GetMaxHealth()));
        if (showText && GetHealth() > before) Host.Print("[Heal] " + DisplayName() + " +" + (GetHealth() - before).ToString("0.#"));
    }

    // Elemental damage becomes a status effect that keeps hurting for a while.
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddFireDamage(float damage, short skillLevel) => AddDot(SEMan.s_statusEffectBurning, damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddSpiritDamage(float damage, short skillLevel) => AddDot(SEMan.s_statusEffectSpirit, damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddPoisonDamage(float damage, short skillLevel) => AddDot(SEMan.s_statusEffectPoison, damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddFrostDamage(float damage, short skillLevel) => AddDot(SEMan.s_statusEffectFrost, damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddLightningDamage(float damage, short skillLevel) => AddDot(SEMan.s_statusEffectLightning, damage);
    void AddDot(int nameHash, float damage) { if (m_seman.AddStatusEffect(nameHash, true) is SE_Stats dot) dot.m_tickDamage = damage * 0.25f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetStealthFactor() => m_crouchToggled ? 0.5f : 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetNoiseRange() => m_noiseRange * (m_run ? 1.5f : m_crouchToggled ? 0.5f : 1f) * (m_moveDir.sqrMagnitude > 0.01f ? 1f : 0.5f);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f + (this is Player p ? p.GetSkillFactor(Skills.SkillType.Run) * 0.25f : 0f);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRadius() => m_collider == null ? 0.5f : m_collider.radius * transform.lossyScale.x;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => DisplayName();
    public virtual string GetHoverText() { Tameable tame = GetComponent<Tameable>(); return tame != null ? tame.GetHoverText() : GetHoverName(); }

    public Vector3 GetCenterPoint() => m_collider == null ? transform.position + Vector3.up : transform.TransformPoint(m_collider.center);
    public Vector3 GetTopPoint() => m_collider == null ? transform.position + Vector3.up * 2f : transform.TransformPoint(m_collider.center + Vector3.up * (m_collider.height * 0.5f));
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (m_collider == null ? 1.6f : m_collider.height * 0.9f * transform.lossyScale.y);
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_body == null ? Vector3.zero : m_body.linearVelocity;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public float GetLiquidLevel() => ZoneSystem.instance == null ? -10000f : ZoneSystem.instance.m_waterLevel;
    public bool InWater() => transform.position.y < GetLiquidLevel() - 0.2f && !InInterior();

    public void SetMoveDir(Vector3 dir) { dir.y = 0f; m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir; }
    public void SetRun(bool run) { m_run = run; }
    internal bool m_walk; // set by the AI while it only wanders
    /// <summary>
    /// transitionTime is ignored and the look direction changes at once, while the game blends it
    /// over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        // effects is ignored, so only the velocity is set and no jump effects play.
        if (m_body == null || IsDead()) return;
        m_body.linearVelocity = vel;
        m_onGround = false;
    }
    protected void Jump()
    {
        if (!m_onGround || m_swimming || IsDead() || !CanMove()) return;
        Vector3 v = GetVelocity();
        v.y = m_jumpForce;
        m_seman.ApplyStatusEffectJumpMods(ref v);
        ForceJump(v);
    }

    // The ground under the feet: its collider and slope.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateGroundTilt(float dt)
    {
        m_onGround = false;
        Collider[] own = GetComponentsInChildren<Collider>(true);
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 0.75f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            if (Array.IndexOf(own, hit.collider) >= 0 || hit.distance >= best) continue;
            best = hit.distance;
            m_lastGroundCollider = hit.collider;
            m_groundTiltNormal = hit.normal;
        }
        if (best < float.MaxValue && GetVelocity().y <= 0.1f) m_onGround = true;
        else if (best == float.MaxValue) m_groundTiltNormal = Vector3.Lerp(m_groundTiltNormal, Vector3.up, Mathf.Clamp01(dt * 5f));
    }

    // Swimming below the sea surface: the body floats at m_swimDepth under ZoneSystem.m_waterLevel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateSwimming(float dt)
    {
        float liquid = GetLiquidLevel();
        m_swimLevel = liquid - m_swimDepth;
        bool deepEnough = ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(transform.position) < m_swimLevel - 0.2f;
        m_swimming = !m_flying && !InInterior() && deepEnough && transform.position.y < m_swimLevel + 0.3f;
        if (m_body != null) m_body.useGravity = !m_swimming && !m_flying;
        if (m_swimming) m_onGround = false;
    }

    // Walking, running, swimming and flying at the character's speeds, turning toward the look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        bool canMove = CanMove();
        Vector3 dir = canMove ? m_moveDir : Vector3.zero;
        float speed = m_swimming ? m_swimSpeed : m_run ? m_runSpeed * GetRunSpeedFactor() : m_crouchToggled || m_walk ? m_walkSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, dir);
        Vector3 vel = m_body.linearVelocity;
        float accel = m_onGround || m_swimming || m_flying ? 1f : 0.1f;
        vel.x = Mathf.Lerp(vel.x, dir.x * speed, accel);
        vel.z = Mathf.Lerp(vel.z, dir.z * speed, accel);
        if (m_swimming) vel.y = Mathf.Clamp((m_swimLevel - transform.position.y) * 2f, -3f, 3f);
        if (m_flying)
        {
            float ground = ZoneSystem.instance == null ? 0f : Mathf.Max(ZoneSystem.instance.GetGroundHeight(transform.position), GetLiquidLevel());
            vel.y = Mathf.Clamp((ground + m_flyHeight - transform.position.y) * 2f, -4f, 4f);
        }
        m_body.linearVelocity = vel;
        Vector3 face = dir.sqrMagnitude > 0.01f && !(this is Player) ? dir : m_lookDir;
        face.y = 0f;
        if (face.sqrMagnitude > 1e-4f && !IsDead())
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
    }
}

public partial class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Drowning, Burning, Poisoned }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    /// <summary>
    /// This stub keeps the attacker itself, while the game's HitData stores the attacker's ZDOID
    /// and finds the character through ZNetScene.
    /// </summary>
    Character m_attacker;

    public Character GetAttacker() => m_attacker ? m_attacker : null;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}

public partial class StatusEffect : UnityEngine.Object
{
    /// <summary>
    /// StatusEffect derives from UnityEngine.Object here, while the game's StatusEffect is a
    /// ScriptableObject.
    /// </summary>
    public string m_name = "";
    public float m_ttl = 10f;
    [NonSerialized] internal Character m_character;
    [NonSerialized] internal float m_time;

    public int NameHash() => name.GetStableHashCode();
    internal StatusEffect CloneEffect() => (StatusEffect)MemberwiseClone();
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
}

// Effects that change speed and skills, or hurt each second (burning, poison, frost, lightning, spirit).
public partial class SE_Stats : StatusEffect
{
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier, m_speedModifier, m_tickDamage;
    float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickDamage <= 0f || (m_tickTimer += dt) < 1f || m_character == null) return;
        m_tickTimer = 0f;
        // Every element's tick is sent as untyped damage with HitType Burning and no attacker,
        // while in the game burning deals fire damage and poison deals poison damage.
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_damage = m_tickDamage;
        m_character.Damage(hit);
    }
}

public partial class SE_Demister : StatusEffect { public GameObject m_ballPrefab; }

// The wisp light's ball: its force field pushes the mist away and switches itself off unless kept on.
public partial class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay = 30f;
    void OnEnable() { Invoke("DisableForcefield", m_disableForcefieldDelay); }
    void DisableForcefield() { ParticleSystemForceField field = GetComponent<ParticleSystemForceField>(); if (field != null) field.enabled = false; }
}

// A character's status effects; one that starts shows on the character (it is printed).
public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode(), s_statusEffectPoison = "Poison".GetStableHashCode(),
        s_statusEffectSmoked = "Smoked".GetStableHashCode(), s_statusEffectSpirit = "Spirit".GetStableHashCode(),
        s_statusEffectFrost = "Frost".GetStableHashCode(), s_statusEffectLightning = "Lightning".GetStableHashCode();
    readonly Character m_character;
    readonly ZNetView m_nview;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel) : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect se = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short charId = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect have = m_statusEffects.Find(s => s.NameHash() == statusEffect.NameHash());
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        StatusEffect made = statusEffect.CloneEffect();
        made.name = statusEffect.name;
        made.m_character = m_character;
        made.m_time = 0f;
        m_statusEffects.Add(made);
        if (m_character != null) Host.Print("[Status] " + m_character.DisplayName() + ": " + made.m_name);
        return made;
    }

    public void RemoveStatusEffect(StatusEffect se, bool quiet = false) => m_statusEffects.Remove(se);
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(s => s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { float m = 1f; foreach (StatusEffect s in m_statusEffects) if (s is SE_Stats st) m += st.m_speedModifier; speed *= Mathf.Max(0f, m); }
    // No stand-in status effect changes a jump.
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
}


public partial class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Spears, Bows, Unarmed, Jump, Sneak, Run, Swim }
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);
    public void RaiseSkill(SkillType type, float amount) { if (type != SkillType.None) m_levels[type] = Mathf.Min(100f, GetSkillLevel(type) + amount); }
    // The share of full damage a hit deals: higher skill narrows the range toward 1.
    public void GetRandomSkillRange(out float min, out float max, SkillType type)
    {
        float f = GetSkillFactor(type);
        min = Mathf.Lerp(0.4f, 0.9f, f);
        max = Mathf.Lerp(0.6f, 1f, f);
    }
}

public partial class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter() => transform.position;
}
