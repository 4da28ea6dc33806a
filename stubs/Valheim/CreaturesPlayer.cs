// Stand-in for the game's Humanoid (inventory, equipment, attacks), the local Player (input each frame, hover, interact, hotbar, riding, food, sleep), Talker, NpcTalk and EnemyHud (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    [Serializable] public partial class ItemSet { public GameObject[] m_items = new GameObject[0]; }
    [Serializable] public partial class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }

    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected float m_lastAttackTime = -1000f, m_attackEnd;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    // A creature's gear is made anew each time it is loaded (it is not saved), as in the game.
    protected virtual void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
        if (m_randomWeapon.Length > 0) GiveItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0) foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveItem(prefab);
        foreach (RandomItem r in m_randomItems) if (r.m_prefab != null && UnityEngine.Random.value <= r.m_chance) GiveItem(r.m_prefab);
    }

    void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.m_equipped && m_inventory.ContainsItem(m_rightItem) ? m_rightItem : null;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
            if (other != item && other.m_equipped && (other.m_shared.m_itemType == item.m_shared.m_itemType || RightHand(other) && RightHand(item))) other.m_equipped = false;
        item.m_equipped = true;
        if (RightHand(item)) m_rightItem = item;
        return true;
    }
    static bool RightHand(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
    public void UnequipItem(ItemDrop.ItemData item) { if (item == null) return; item.m_equipped = false; if (item == m_rightItem) m_rightItem = null; }
    public void UnequipAllItems() { foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) item.m_equipped = false; m_rightItem = null; }

    public override bool InAttack() => Time.time < m_attackEnd;
    public override float GetTimeSinceLastAttack() => Time.time - m_lastAttackTime;
    public virtual GameObject GetHoverObject() => null;

    // The hotbar or an inventory click: first the hovered thing may take the item, then food is eaten and gear equipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item) || IsDead()) return;
        GameObject hover = GetHoverObject();
        Interactable target = hover == null ? null : hover.GetComponentInParent<Interactable>();
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_food <= 0f) return;
            inventory.RemoveOneItem(item);
            if (this is Player player) player.EatFood(item);
            Heal(item.m_shared.m_food, true);
            Message(MessageHud.MessageType.TopLeft, "Ate " + item.m_shared.m_name);
        }
        else if (item.IsEquipable()) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); }
    }

    // A swing or a shot: the target (or whatever is in front) takes the weapon's damage if it is within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead() || InAttack()) return false;
        m_lastAttackTime = Time.time;
        m_attackEnd = Time.time + 0.5f;
        bool ranged = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        Vector3 origin = GetEyePoint();
        Vector3 dir = target != null ? (target.GetCenterPoint() - origin).normalized : this is Player p ? p.GetAimDir(origin) : transform.forward;
        // In this stub, damage lands at once on the chosen victim, and bows use a straight ray; in
        // the game an attack runs through the weapon's animation and attack timing, and a bow
        // fires a projectile that flies and can miss.
        Character victim = ranged ? FirstCharacterAlong(origin, dir, 60f) : target != null ? target : InFront(dir, weapon.m_shared.m_attackRange);
        if (victim == null || victim.IsDead()) return true;
        Vector3 gap = victim.transform.position - transform.position; gap.y = 0f;
        if (!ranged && gap.magnitude > weapon.m_shared.m_attackRange + GetRadius() + victim.GetRadius() + 0.5f) return true;
        if (!ranged && !m_flying && victim.transform.position.y - GetTopPoint().y > weapon.m_shared.m_attackRange) return true; // a flyer above the head is out of a walker's reach
        var hit = new HitData { m_damage = weapon.GetDamage(), m_point = victim.GetCenterPoint(), m_dir = dir, m_skill = weapon.m_shared.m_skillType, m_hitType = this is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        if (this is Player player)
        {
            player.GetSkills().GetRandomSkillRange(out float min, out float max, weapon.m_shared.m_skillType);
            hit.ApplyModifier(UnityEngine.Random.Range(min, max));
            player.GetSkills().RaiseSkill(weapon.m_shared.m_skillType, 1f);
        }
        hit.SetAttacker(this);
        victim.Damage(hit);
        return true;
    }

    Character FirstCharacterAlong(Vector3 origin, Vector3 dir, float range)
    {
        RaycastHit[] hits = Physics.RaycastAll(origin, dir, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            Character c = h.collider.GetComponentInParent<Character>();
            if (c == this) continue;
            return c;
        }
        return null;
    }

    Character InFront(Vector3 dir, float range)
    {
        Character best = null; float bestDistance = float.MaxValue;
        foreach (Character c in GetAllCharacters())
        {
            if (c == this || c.IsDead()) continue;
            Vector3 to = c.transform.position - transform.position; to.y = 0f;
            float d = to.magnitude - c.GetRadius();
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (d < range + GetRadius() + 0.5f && d < bestDistance && Vector3.Dot(flat.normalized, to.normalized) > 0.5f) { best = c; bestDistance = d; }
        }
        return best;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f, m_maxStamina = 50f, m_foodBurnTime = 1200f;
    int m_interactMask;
    long m_playerID;
    Skills m_skills;
    GameObject m_hovering;
    Character m_hoveringCreature;
    IDoodadController m_doodadController;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    readonly Dictionary<string, (float health, float until)> m_foods = new Dictionary<string, (float, float)>();
    bool m_attached, m_teleporting, m_sleeping, m_inCutscene;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = new Skills();
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        if (m_nview != null && m_nview.IsValid()) m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_doodadController != null) StopDoodadControl();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_name = name;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }

    // A food eaten raises the maximum health by its food value until it is used up (eating it again only renews it).
    internal void EatFood(ItemDrop.ItemData item)
    {
        // Here any number of foods stack, and each keeps its full bonus until it expires; in the
        // game at most three foods count at once, and each one's bonus shrinks as it is digested.
        if (!m_foods.ContainsKey(item.m_shared.m_name)) SetMaxHealth(GetMaxHealth() + item.m_shared.m_food);
        m_foods[item.m_shared.m_name] = (item.m_shared.m_food, Time.time + m_foodBurnTime);
    }
    void UpdateFood()
    {
        foreach (var food in new List<KeyValuePair<string, (float health, float until)>>(m_foods))
            if (Time.time >= food.Value.until) { m_foods.Remove(food.Key); SetMaxHealth(GetMaxHealth() - food.Value.health); }
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public float GetJogSpeedFactor() => 1f + m_skills.GetSkillFactor(Skills.SkillType.Run) * 0.1f;
    public float GetMaxStamina() => m_maxStamina;
    public float GetBodyArmor() { float a = 0f; foreach (ItemDrop.ItemData i in m_inventory.GetEquippedItems()) if (!i.IsWeapon()) a += i.m_shared.m_armor; return a; }
    /// <summary>
    /// fromPoint is ignored here and the look direction is returned as is; in the game the aim is
    /// computed from that point toward where the camera points.
    /// </summary>
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsSleeping() => m_sleeping;
    public override GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg); else Host.Print("[message] " + msg);
    }

    public Ship GetControlledShip() => Ship.ControlledBy(this);
    public bool IsAttachedToShip() => GetControlledShip() != null;
    public Ship GetStandingOnShip() => m_lastGroundCollider != null && m_onGround ? m_lastGroundCollider.GetComponentInParent<Ship>() : GetControlledShip();

    public bool IsAttached() => m_attached;
    public void AttachStart(Transform attachPoint, Vector3 detachOffset)
    {
        m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset;
        SetMoveDir(Vector3.zero);
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_sleeping) { m_sleeping = false; Host.Print("[Game] " + DisplayName() + " wakes up."); }
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }
    // Lying down in a bed: held there asleep until Game ends the night or the player gets up.
    internal void LieDown(Transform bed)
    {
        AttachStart(bed, new Vector3(1.3f, 0f, 0f));
        m_sleeping = true;
        Host.Print("[Game] " + DisplayName() + " lies down and sleeps.");
    }
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) { m_doodadController = controller; }
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null) controller.OnUseStop(this);
    }

    protected override void FixedUpdate()
    {
        if (m_attached && m_attachPoint != null)
        {
            transform.position = m_attachPoint.position;
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
            return;
        }
        if (m_attached) AttachStop();
        base.FixedUpdate();
    }

    // The local player reads the keyboard and mouse once a frame.
    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || IsDead()) return;
        UpdateFood();
        FindHoverObject(out m_hovering, out m_hoveringCreature);
        if (InputBlocked()) { SetControls(Vector3.zero, false, false, false, false, false); return; }
        // Fixed keyboard and mouse keys are read through Unity's Input class here; the game reads
        // rebindable buttons, gamepad included, through its own input layer.
        bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null) Interact(m_hovering, false, alt);
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { ItemDrop.ItemData item = m_inventory.GetItemAt(i, 0); if (item != null) UseItem(m_inventory, item, false); }
        Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized, right = Vector3.Cross(Vector3.up, forward);
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += forward;
        if (Input.GetKey(KeyCode.S)) move -= forward;
        if (Input.GetKey(KeyCode.D)) move += right;
        if (Input.GetKey(KeyCode.A)) move -= right;
        SetControls(move.normalized, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKeyDown(KeyCode.Mouse1), Input.GetKeyDown(KeyCode.Space), Input.GetKeyDown(KeyCode.LeftControl), alt);
    }

    static bool InputBlocked() => Jotunn.Managers.GUIManager.InputBlocked || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Chat.instance != null && Chat.instance.HasFocus();

    bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target == null) return false;
        Component c = target as Component;
        if (c != null && Vector3.Distance(GetEyePoint(), c.transform.position) > m_maxInteractDistance + 3f) return false;
        return target.Interact(this, hold, alt);
    }

    // What the player looks at from the camera, within reach: the object and the creature it belongs to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null; hoverCreature = null;
        Vector3 origin = GameCamera.instance != null ? GameCamera.instance.transform.position : GetEyePoint();
        Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : m_lookDir;
        RaycastHit[] hits = Physics.RaycastAll(origin, dir, 50f, m_interactMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == this) continue;
            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance) return;
            hover = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
            hoverCreature = hit.collider.GetComponentInParent<Character>();
            return;
        }
    }

    // The controls of one frame: riding, jumping, crouching, moving and attacking.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool jump, bool crouch, bool run)
    {
        if (IsDead()) return;
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, false, false);
            if (jump || crouch) { StopDoodadControl(); AttachStop(); }
            return;
        }
        if (m_attached) { if (jump || crouch || movedir.sqrMagnitude > 0.01f) AttachStop(); return; }
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump) Jump();
        SetMoveDir(movedir);
        SetRun(run && !m_crouchToggled);
        if (attack) StartAttack(null, secondaryAttack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        if (m_doodadController != null) StopDoodadControl();
        AttachStop();
        SetMoveDir(Vector3.zero);
        Host.Print("[Death] " + DisplayName() + " died.");
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "You died");
    }
}

// Speech above a character's head; the host prints it.
public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    public void Say(Type type, string text)
    {
        Character c = GetComponent<Character>();
        string who = c != null ? c.DisplayName() : ZNetView.PrefabName(gameObject.name);
        Host.Print("[" + who + (type == Type.Shout ? " shouts] " : type == Type.Whisper ? " whispers] " : " says] ") + text);
    }
}

// A villager's greeting when the local player comes near.
public partial class NpcTalk : MonoBehaviour
{
    public string[] m_randomGreets = { "Well met, traveller." };
    public float m_greetRange = 5f, m_greetInterval = 60f;
    float m_lastGreet = -1000f;
    void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || Time.time - m_lastGreet < m_greetInterval || Vector3.Distance(p.transform.position, transform.position) > m_greetRange) return;
        m_lastGreet = Time.time;
        Talker talker = GetComponent<Talker>();
        string line = m_randomGreets[UnityEngine.Random.Range(0, m_randomGreets.Length)];
        if (talker != null) talker.Say(Talker.Type.Normal, line);
    }
}

// Name plates with health over the creatures near the local player.
public partial class EnemyHud : MonoBehaviour
{
    public partial class HudData { public Character m_character; public GameObject m_gui; public Component m_name; public float m_healthFraction; }
    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() { instance = this; }
    void OnDestroy() { foreach (HudData h in m_huds.Values) if (h.m_gui) Destroy(h.m_gui); if (instance == this) instance = null; }

    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null)
            foreach (Character c in Character.GetAllCharacters())
                if (c != p && !c.IsDead() && Vector3.Distance(c.transform.position, p.transform.position) <= m_maxShowDistance) ShowHud(c, false);
        foreach (Character c in new List<Character>(m_huds.Keys))
            if (c == null || c.IsDead() || p == null || Vector3.Distance(c.transform.position, p.transform.position) > m_maxShowDistance)
            {
                if (m_huds[c].m_gui) Destroy(m_huds[c].m_gui);
                m_huds.Remove(c);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ShowHud(Character c, bool isMount)
    {
        if (!m_huds.TryGetValue(c, out HudData hud))
        {
            hud = new HudData { m_character = c, m_gui = new GameObject("EnemyHud " + c.DisplayName()) };
            hud.m_gui.transform.SetParent(transform, false);
            hud.m_gui.AddComponent<RectTransform>();
            hud.m_name = hud.m_gui.AddComponent<TextMesh>();
            m_huds[c] = hud;
        }
        ((TextMesh)hud.m_name).text = c.GetHoverName();
        hud.m_healthFraction = c.GetHealthPercentage();
    }

    void OnGUI()
    {
        int row = 0;
        foreach (HudData hud in m_huds.Values)
            if (hud.m_character != null)
                GUI.Label(new Rect(Screen.width - 260, 10 + 40 * row++ - ((RectTransform)hud.m_gui.transform).anchoredPosition.y, 250, 36), ((TextMesh)hud.m_name).text + " [" + Mathf.RoundToInt(hud.m_healthFraction * 100f) + "%]", GUI.skin.label);
    }
}
