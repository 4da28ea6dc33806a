// Stand-in for the game's world: ZoneSystem (ground and sea), EnvMan (day and night), Game (respawn, sleeping through the night), PlayerProfile, ObjectDB, Recipe and Piece (written from the mod's calls).
using System.Collections.Generic;
using UnityEngine;

// The land and the sea: land around the origin, a shore to the east (+x) and the sea beyond it.
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Gentle land at about 34, a slope from x 80 to 140 down to 22 (the waterline is near x 100), then the sea floor sinks to 10.
    internal static float TerrainHeight(float x, float z)
    {
        if (x <= 80f) return 34f + Mathf.Sin(x * 0.05f) * Mathf.Sin(z * 0.05f);
        if (x <= 140f) return Mathf.Lerp(34f + Mathf.Sin(4f) * Mathf.Sin(z * 0.05f), 22f, (x - 80f) / 60f);
        return Mathf.Lerp(22f, 10f, Mathf.Clamp01((x - 140f) / 80f));
    }
    public float GetGroundHeight(Vector3 p) => TerrainHeight(p.x, p.z);
}

// The day clock runs on network time: night before dawn (0.25 of a day) and after dusk (0.75).
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    internal const float Dawn = 0.25f, Dusk = 0.75f;
    public long m_dayLengthSec = 1800;
    public bool m_wet;
    public Light m_dirLight;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (m_dirLight) m_dirLight.transform.rotation = Quaternion.LookRotation(GetSunDirection()); }

    // Where the sunlight goes: the sun rises in the east (+x) at dawn, stands overhead at noon and sets in the west at dusk.
    public Vector3 GetSunDirection()
    {
        float a = (GetDayFraction() - Dawn) / (Dusk - Dawn) * (float)System.Math.PI;
        return -new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0.2f).normalized;
    }

    static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public double GetMorningStartSec(int day) => (day + (double)Dawn) * m_dayLengthSec;
    public static bool IsNight() { if (instance == null) return false; float f = instance.GetDayFraction(); return f < Dawn || f > Dusk; }
    public static bool IsWet() => instance != null && instance.m_wet;

    // Moves the network clock forward to the next moment at this fraction of a day.
    internal void SkipTo(float fraction)
    {
        if (!ZNet.instance) return;
        double now = ZNet.instance.m_netTime, at = (GetDay(now) + (double)fraction) * m_dayLengthSec;
        if (at <= now) at += m_dayLengthSec;
        ZNet.instance.m_netTime = at;
    }
}

// How lit a point is, 0..1: daylight outdoors (none in interiors), or a burning fire close by.
public partial class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public float GetLightFactor(Vector3 point)
    {
        float light = Character.InInterior(point) ? 0f : EnvMan.instance ? Mathf.Clamp01(-EnvMan.instance.GetSunDirection().y * 2f) : 1f;
        foreach (Fireplace fire in Fireplace.s_fires)
            if (fire && fire.IsBurning()) light = Mathf.Max(light, 1f - Vector3.Distance(point, fire.transform.position) / 10f);
        return light;
    }
}

public partial class PlayerProfile
{
    internal long m_playerID;
    internal string m_playerName;
    public Vector3? m_customSpawnPoint;
    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
}

// The running game: the player's profile, spawning the local player and bringing them back after death.
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public float m_resourceRate = 1f;
    internal PlayerProfile m_playerProfile = new PlayerProfile("Stranger", 1);
    internal Vector3 m_worldSpawn;
    public float m_respawnDelay = 5f, m_sleepTime = 4f;
    float m_deadSince = -1f, m_asleepSince = -1f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));

    void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateSleep(player);
        if (!player || !player.IsDead()) { m_deadSince = -1f; return; }
        if (m_deadSince < 0f) m_deadSince = Time.time;
        if (Time.time - m_deadSince < m_respawnDelay) return;
        m_deadSince = -1f;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(player.gameObject); else Destroy(player.gameObject);
        Player.m_localPlayer = null;
        SpawnPlayer(m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : m_worldSpawn);
    }

    // A few seconds after the local player falls asleep the night passes to morning; two seconds later they wake.
    void UpdateSleep(Player player)
    {
        if (!player || !player.IsSleeping()) { m_asleepSince = -1f; return; }
        if (m_asleepSince < 0f) m_asleepSince = Time.time;
        float slept = Time.time - m_asleepSince;
        if (slept >= m_sleepTime && EnvMan.IsNight() && ZNet.instance)
        {
            EnvMan.instance.SkipTo(EnvMan.Dawn);
            Host.Print("[Game] The night passes: morning of day " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) + ".");
        }
        else if (slept >= m_sleepTime + 2f) player.AttachStop();
    }

    internal Player SpawnPlayer(Vector3 point)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) { Host.Print("[Error  : Game] No Player prefab."); return null; }
        point.y = Mathf.Max(point.y, ZoneSystem.TerrainHeight(point.x, point.z)) + 0.1f;
        Player player = Instantiate(prefab, point, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        Host.Print("[Game] " + m_playerProfile.GetName() + " spawned at " + point.x.ToString("0") + " " + point.z.ToString("0") + ".");
        return player;
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        item == null || item.m_shared == null ? null : m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.name.GetStableHashCode() == nameHash);
}

public partial class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

// Marks something the players built.
public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
