// Stand-in for the game's world objects: Pickable, DropTable, Fish, FishingFloat, Ship, Fireplace, Door, Bed and the dungeon Teleport (written from the mod's calls).
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater { }

public partial class DropTable
{
    /// <summary>
    /// Each entry here is a prefab that drops once, and every entry always drops. The game's
    /// DropTable instead holds weighted entries with stack ranges, and the table has a drop chance
    /// and a minimum and maximum number of drops.
    /// </summary>
    public List<GameObject> m_drops = new List<GameObject>();
    public bool IsEmpty() => m_drops.Count == 0;
}

// A bush or mushroom: Use picks it (on the owner), the items drop, and it grows back after a while.
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public float m_respawnTimeMinutes = 60f;
    static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    ZNetView m_nview;
    bool m_picked;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner()) { m_picked = zdo.GetBool(ZDOVars.s_picked); return; }
        if (m_picked && ZNet.instance && (ZNet.instance.GetTime().Ticks - zdo.GetLong(s_pickedTime)) / 1e7 > m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    string ItemName() { ItemDrop drop = m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>() : null; return drop != null ? drop.m_itemData.m_shared.m_name : name; }
    public string GetHoverName() => Localization.instance.Localize(ItemName());
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(ItemName() + "\n[$KEY_Use] Pick");
    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_picked;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !CanBePicked()) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        int amount = m_dontScale || !Game.instance ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount));
        var drops = new List<GameObject>();
        for (int i = 0; i < amount; i++) drops.Add(m_itemPrefab);
        drops.AddRange(m_extraDrops.m_drops);
        foreach (GameObject item in drops)
            if (item) Instantiate(item, transform.position + Vector3.up * 0.5f + new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f)), Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance) m_nview.GetZDO().Set(s_pickedTime, ZNet.instance.GetTime().Ticks);
    }
}

// A fish swimming around its spawn point under the surface. Nothing hooks it unless a FishingFloat holds it.
public partial class Fish : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public float m_speed = 1.5f;
    public float m_swimRange = 4f;
    static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    ZNetView m_nview;
    Vector3 m_spawnPoint, m_goal;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_spawnPoint = m_nview.GetZDO().GetVec3(s_spawnPoint, transform.position);
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_spawnPoint, m_spawnPoint);
        m_goal = transform.position;
    }
    void OnDestroy() => Instances.Remove(this);

    public bool IsHooked() => FishingFloat.FindFloat(this) != null;
    public bool IsOutOfWater() => ZoneSystem.instance && transform.position.y > ZoneSystem.instance.m_waterLevel;

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || IsHooked() || !ZoneSystem.instance) return;
        Vector3 pos = transform.position;
        if ((m_goal - pos).sqrMagnitude < 0.25f)
        {
            Vector2 d = Random.insideUnitCircle * m_swimRange;
            m_goal = m_spawnPoint + new Vector3(d.x, Random.Range(-1f, 1f), d.y);
            float floor = ZoneSystem.TerrainHeight(m_goal.x, m_goal.z) + 0.3f, surface = ZoneSystem.instance.m_waterLevel - 0.3f;
            m_goal.y = floor < surface ? Mathf.Clamp(m_goal.y, floor, surface) : pos.y;
        }
        Vector3 step = Vector3.MoveTowards(pos, m_goal, m_speed * Time.deltaTime) - pos;
        if (step.sqrMagnitude > 0f) { transform.position = pos + step; transform.rotation = Quaternion.LookRotation(step); }
    }
}

public partial class FishingFloat : MonoBehaviour
{
    static readonly List<FishingFloat> s_floats = new List<FishingFloat>();
    public Fish m_fish;
    void Awake() => s_floats.Add(this);
    void OnDestroy() => s_floats.Remove(this);
    public static FishingFloat FindFloat(Fish fish) => s_floats.Find(f => f && f.m_fish == fish);
}

// A boat on the sea. Use takes or leaves the helm; at the helm it sails where its captain looks and carries them.
public partial class Ship : MonoBehaviour, Hoverable, Interactable
{
    internal static readonly List<Ship> s_ships = new List<Ship>();
    public BoxCollider m_floatCollider;
    public float m_sailSpeed = 5f;
    public Player m_controller;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); s_ships.Add(this); }
    void OnDestroy() => s_ships.Remove(this);

    public static Ship GetLocalShip()
    {
        Player p = Player.m_localPlayer;
        return p ? s_ships.Find(s => s && (s.m_controller == p || s.OnBoard(p.transform.position))) : null;
    }
    internal static Ship ControlledBy(Player p) => p ? s_ships.Find(s => s && s.m_controller == p) : null;

    internal bool OnBoard(Vector3 point)
    {
        if (m_floatCollider == null) return false;
        Vector3 local = transform.InverseTransformPoint(point) - m_floatCollider.center, half = m_floatCollider.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -half.y && local.y <= half.y + 2.5f;
    }

    public string GetHoverName() => "Ship";
    public string GetHoverText() => Localization.instance.Localize("Ship\n[$KEY_Use] " + (m_controller ? "Leave the helm" : "Steer"));
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player p = user as Player;
        if (hold || !p) return false;
        if (m_controller == p) { m_controller = null; return true; }
        if (m_controller) return false;
        m_controller = p;
        if (m_nview != null) m_nview.ClaimOwnership();
        p.transform.position = transform.TransformPoint(new Vector3(0f, 1.1f, -4f));
        return true;
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || !ZoneSystem.instance) return;
        if (m_controller && (m_controller.IsDead() || !OnBoard(m_controller.transform.position))) m_controller = null;
        Vector3 pos = transform.position;
        // The hull is pinned to the water level and moved by setting its position directly. The
        // game's Ship floats on a Rigidbody under buoyancy forces and is steered through a
        // separate helm object.
        pos.y = ZoneSystem.instance.m_waterLevel;
        if (m_controller)
        {
            Vector3 look = m_controller.GetLookDir(); look.y = 0f;
            if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), 20f * Time.deltaTime);
            Vector3 ahead = pos + transform.forward * 8f;
            if (ZoneSystem.TerrainHeight(ahead.x, ahead.z) < ZoneSystem.instance.m_waterLevel - 1.5f) pos += transform.forward * (m_sailSpeed * Time.deltaTime);
            m_controller.transform.position += pos - transform.position;
        }
        transform.position = pos;
    }
}

// A fire pit: burns its fuel down over network time.
public partial class Fireplace : MonoBehaviour
{
    public float m_startFuel = 6f;
    public float m_secPerFuel = 600f;
    static readonly int s_fuel = "fuel".GetStableHashCode(), s_lastTime = "lastTime".GetStableHashCode();
    internal static readonly List<Fireplace> s_fires = new List<Fireplace>();
    ZNetView m_nview;
    void OnDestroy() => s_fires.Remove(this);

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_fires.Add(this);
        if (m_nview == null || !m_nview.IsOwner() || !ZNet.instance || m_nview.GetZDO().Has<float>(s_fuel)) return;
        m_nview.GetZDO().Set(s_fuel, m_startFuel);
        m_nview.GetZDO().Set(s_lastTime, (float)ZNet.instance.GetTimeSeconds());
    }
    public bool IsBurning() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(s_fuel) > 0f;

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        double now = ZNet.instance.GetTimeSeconds(), last = zdo.GetFloat(s_lastTime, (float)now);
        if (now - last < 1.0) return;
        zdo.Set(s_fuel, Mathf.Max(0f, zdo.GetFloat(s_fuel) - (float)((now - last) / m_secPerFuel)));
        zdo.Set(s_lastTime, (float)now);
    }
}

// A door: Use opens or closes it (state in the ZDO); while open it no longer blocks. A key item locks it to holders of that key.
public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_keyItem;
    public string m_name = "Door";
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor); }
    bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] " + (IsOpen() ? "Close" : "Open"));
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_keyItem != null && (user.GetInventory() == null || !user.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)))
        {
            user.Message(MessageHud.MessageType.Center, "You need the " + m_keyItem.m_itemData.m_shared.m_name + ".");
            return false;
        }
        Vector3 toUser = user.transform.position - transform.position;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, toUser) < 0f);
        return true;
    }

    void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOpen() ? 0 : forward ? 1 : -1);
    }

    /// <summary>
    /// Here an open door turns its colliders off, while the game's Door swings its leaf with an
    /// Animator and keeps the collider on it.
    /// </summary>
    void Update() { bool open = IsOpen(); foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = !open; }
}

// A bed: Use at night lies the player down in it to sleep (Game ends the night); by day it refuses.
public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => "Bed";
    public string GetHoverText() => Localization.instance.Localize("Bed\n[$KEY_Use] Sleep");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player p = user as Player;
        if (hold || !p || p.IsSleeping()) return false;
        // The only check here is the time of night before lying down. The game's Bed must first be
        // claimed as the player's own, which also sets their spawn point, before it can be slept
        // in.
        if (!EnvMan.IsNight()) { p.Message(MessageHud.MessageType.Center, "You can sleep only at night."); return false; }
        p.LieDown(transform);
        return true;
    }
}

// A dungeon doorway: Use moves the user to the other side (inside, y 5000; or back out).
public partial class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public Vector3 m_targetPoint;
    public string m_text = "Enter";
    public string GetHoverName() => m_text;
    public string GetHoverText() => Localization.instance.Localize("[$KEY_Use] " + m_text);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user) return false;
        user.transform.position = m_targetPoint;
        return true;
    }
}
