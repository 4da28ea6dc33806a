// Stand-in for starting the game's world: StandInWorld makes the singletons, the terrain, the dungeon, the prefabs and the local player, and registers the stand-in's dev console commands.
using System.Globalization;
using System.IO;
using UnityEngine;

public static partial class StandInWorld
{
    // The dungeon lies above its entrance, with its floor at this height (everything above 5000 is an interior).
    internal const float DungeonFloor = 5002f;
    internal static readonly Vector3 DungeonCenter = new Vector3(-40f, DungeonFloor, 40f);
    internal static readonly Vector3 EntranceXZ = new Vector3(-40f, 0f, 20f);

    static GameObject Child(GameObject parent, string name, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.SetActive(active);
        return go;
    }

    static void Solid(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Child(parent, name);
        go.layer = LayerMask.NameToLayer("Default");
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    static void Doorway(GameObject parent, string name, Vector3 at, Vector3 target, string text)
    {
        GameObject go = Child(parent, name);
        go.layer = LayerMask.NameToLayer("Default");
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 0.6f);
        Teleport t = go.AddComponent<Teleport>();
        t.m_targetPoint = target; t.m_text = text;
    }

    static string s_worldFile;

    // Starts one world that is its own server (with the objects saved in the world file, if given) and returns the local player.
    public static Player Start(string worldFile = null)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>().m_netTime = 1800 * 1.3;
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>().m_dirLight = Child(main, "Sun").AddComponent<Light>();
        main.AddComponent<StealthSystem>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();

        var hud = new GameObject("_GameHud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Console>();
        hud.AddComponent<Chat>();
        hud.AddComponent<Hud>().m_rootObject = Child(hud, "HudRoot");
        hud.AddComponent<Menu>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<StoreGui>();
        hud.AddComponent<TextViewer>();
        hud.AddComponent<TextInput>().m_panel = Child(hud, "TextInputPanel", false);
        hud.AddComponent<EnemyHud>();
        Minimap map = hud.AddComponent<Minimap>();
        var skull = new Texture2D(32, 32) { name = "mapicon_death" };
        map.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Death, m_icon = Sprite.Create(skull, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) });
        map.m_smallRoot = Child(hud, "SmallMap");
        map.m_smallRoot.AddComponent<Canvas>();
        RectTransform small = map.m_smallRoot.AddComponent<RectTransform>();
        small.sizeDelta = new Vector2(200f, 200f);
        small.anchoredPosition = new Vector2(Screen.width - 110f, Screen.height - 110f);

        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        var world = new GameObject("_World");
        GameObject terrain = Child(world, "Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.AddComponent<TerrainCollider>().HeightAt = ZoneSystem.TerrainHeight;

        Vector3 c = DungeonCenter;
        Solid(world, "DungeonFloor", c + Vector3.down * 0.5f, new Vector3(30f, 1f, 30f));
        Solid(world, "DungeonCeiling", c + Vector3.up * 6.5f, new Vector3(30f, 1f, 30f));
        Solid(world, "DungeonWallN", c + new Vector3(0f, 3f, 15.5f), new Vector3(32f, 6f, 1f));
        Solid(world, "DungeonWallS", c + new Vector3(0f, 3f, -15.5f), new Vector3(32f, 6f, 1f));
        Solid(world, "DungeonWallE", c + new Vector3(15.5f, 3f, 0f), new Vector3(1f, 6f, 32f));
        Solid(world, "DungeonWallW", c + new Vector3(-15.5f, 3f, 0f), new Vector3(1f, 6f, 32f));
        Vector3 entrance = EntranceXZ + Vector3.up * ZoneSystem.TerrainHeight(EntranceXZ.x, EntranceXZ.z);
        Doorway(world, "DungeonEntrance", entrance + Vector3.up * 1.5f, c + new Vector3(0f, 0.1f, -12f), "Enter the crypt");
        Doorway(world, "DungeonExit", c + new Vector3(0f, 1.5f, -14.5f), entrance + new Vector3(0f, 0.1f, -2.5f), "Leave the crypt");

        VanillaCreatures.Register();
        VanillaWorld.Register();
        // A client's world comes from the server: it places nothing, loads nothing and plays another profile.
        if (!StandInNet.Client) VanillaWorld.Populate();
        else Game.instance.m_playerProfile = new PlayerProfile("Friend", 2);
        ZDOMan.instance.m_firstSavedUid = ZDOMan.instance.m_nextUid;
        s_worldFile = StandInNet.Client ? null : worldFile;
        if (s_worldFile != null && File.Exists(worldFile)) ZDOMan.instance.Load(worldFile);
        RegisterCommands();
        Game.instance.m_worldSpawn = new Vector3(0f, ZoneSystem.TerrainHeight(0f, 0f), 0f);
        return Game.instance.SpawnPlayer(Game.instance.m_worldSpawn);
    }

    // Saves the world's objects into the world file it was started with.
    public static void Save() { if (s_worldFile != null && ZDOMan.instance != null) ZDOMan.instance.Save(s_worldFile); }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void RegisterCommands()
    {
        Terminal.AddCommand("help", "list the commands", (args, t) => { foreach (var pair in Terminal.commands) t.AddString(pair.Key + " - " + pair.Value.help); });
        Terminal.AddCommand("spawn", "spawn <prefab> [n] [m]: makes it m (3) metres ahead", Spawn);
        Terminal.AddCommand("goto", "goto <x> <z> | goto dungeon | goto sea", Goto);
        Terminal.AddCommand("time", "time night|dawn|day: skips the clock forward", SkipTime);
        Terminal.AddCommand("hurt", "hurt <n> [creature]: the player takes n damage (a creature just loses n health)", (args, t) =>
        {
            Player p = Player.m_localPlayer; Character c = p;
            if (p && args.Length == 2) { c = null; foreach (Character o in Character.GetAllCharacters()) if (o != p && (o.DisplayName() == args[1] || ZNetView.PrefabName(o.gameObject.name) == args[1])) c = o; }
            if (!c || args.Length < 1 || args.Length > 2) { t.AddString("hurt <n> [creature]"); return; }
            var hit = new HitData { m_point = c.transform.position, m_dir = Vector3.down };
            hit.m_damage.m_damage = F(args[0]);
            if (c == p) c.Damage(hit); else c.SetHealth(c.GetHealth() - F(args[0]));
            t.AddString(c.DisplayName() + " health " + c.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + ".");
        });
        Terminal.AddCommand("where", "where <creature>: where the nearest one of that name or prefab stands", (args, t) =>
        {
            Player p = Player.m_localPlayer; Character best = null;
            foreach (Character c in Character.GetAllCharacters())
                if (p && c != p && args.Length == 1 && (c.DisplayName() == args[0] || ZNetView.PrefabName(c.gameObject.name) == args[0]) && (!best || Vector3.Distance(c.transform.position, p.transform.position) < Vector3.Distance(best.transform.position, p.transform.position))) best = c;
            if (!best) { t.AddString("where <creature>: none is loaded."); return; }
            Vector3 at = best.transform.position;
            t.AddString(best.DisplayName() + " at " + at.x.ToString("0.#", CultureInfo.InvariantCulture) + " " + at.y.ToString("0.#", CultureInfo.InvariantCulture) + " " + at.z.ToString("0.#", CultureInfo.InvariantCulture) + ", " + Vector3.Distance(at, p.transform.position).ToString("0.#", CultureInfo.InvariantCulture) + " m from you.");
            // What the eye sees of its body: its size, its skin (shown or hidden) and a mist-clearing field it stands in.
            Renderer skin = best.gameObject.GetComponentInChildren<SkinnedMeshRenderer>(true);
            ParticleSystemForceField mist = null;
            foreach (GameObject go in Host.objects)
                if (!go.destroyed && go.activeInHierarchy && go.GetComponent<ParticleSystemForceField>() is ParticleSystemForceField f && f.enabled && Vector3.Distance(go.transform.position, best.transform.position) <= f.endRange && (mist == null || f.endRange > mist.endRange)) mist = f;
            t.AddString("  body: scale " + best.transform.localScale.y.ToString("0.##", CultureInfo.InvariantCulture) + ", radius " + best.GetRadius().ToString("0.##", CultureInfo.InvariantCulture)
                + ", skin " + (skin == null || skin.sharedMaterials.Length == 0 ? "none" : skin.sharedMaterials[0].name + (skin.enabled && skin.gameObject.activeInHierarchy ? " (shown)" : " (hidden)"))
                + (mist == null ? ", no mist cleared" : ", mist cleared within " + mist.endRange.ToString("0.#", CultureInfo.InvariantCulture) + " m") + ".");
        });
        Terminal.AddCommand("give", "give <item> [n]: into the player's inventory", (args, t) =>
        {
            Player p = Player.m_localPlayer;
            GameObject prefab = args.Length == 0 || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(args[0]);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!p || drop == null) { t.AddString("give <item> [n]: no such item."); return; }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1;
            item.m_dropPrefab = prefab;
            t.AddString(p.GetInventory().AddItem(item) ? "Gave " + item.m_stack + " " + args[0] + "." : "The inventory is full.");
        });
    }

    static void Spawn(string[] args, Terminal t)
    {
        Player p = Player.m_localPlayer;
        GameObject prefab = args.Length == 0 ? null : ZNetScene.instance.GetPrefab(args[0]) ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(args[0]) : null);
        if (!p || prefab == null) { t.AddString("spawn <prefab> [n]: no such prefab."); return; }
        int n = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1;
        Vector3 forward = p.transform.forward; forward.y = 0f;
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        Vector3 at = p.transform.position + forward * (args.Length > 2 ? F(args[2]) : 3f);
        for (int i = 0; i < n; i++)
        {
            Vector3 spot = at + new Vector3(i * 1.5f, 0f, 0f);
            if (spot.y < 5000f) spot.y = Mathf.Max(ZoneSystem.TerrainHeight(spot.x, spot.z), ZoneSystem.instance.m_waterLevel - 0.5f) + 0.1f;
            Object.Instantiate(prefab, spot, Quaternion.LookRotation(-forward));
        }
        t.AddString("Spawned " + n + " " + args[0] + ".");
    }

    static void Goto(string[] args, Terminal t)
    {
        Player p = Player.m_localPlayer;
        if (!p) { t.AddString("No player."); return; }
        Vector3 to;
        if (args.Length == 1 && args[0] == "dungeon") to = DungeonCenter + new Vector3(0f, 0.1f, -12f);
        else if (args.Length == 1 && args[0] == "sea")
        {
            var ships = new System.Collections.Generic.List<ZDO>(); int i = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Karve", ships, ref i)) { }
            to = ships.Count > 0 ? ships[0].GetPosition() + ships[0].GetRotation() * new Vector3(0f, 1.1f, 0f) : new Vector3(150f, ZoneSystem.instance.m_waterLevel, 0f);
        }
        else if (args.Length == 2) { to = new Vector3(F(args[0]), 0f, F(args[1])); to.y = Mathf.Max(ZoneSystem.TerrainHeight(to.x, to.z), ZoneSystem.instance.m_waterLevel - 1f) + 0.1f; }
        else { t.AddString("goto <x> <z> | goto dungeon | goto sea"); return; }
        p.transform.position = to;
        // The ZDO moves with the player at once, so the next ownership sweep doesn't leave it behind.
        if (p.GetComponent<ZNetView>().GetZDO() is ZDO z) z.SetPosition(to);
        t.AddString("Moved to " + to.x.ToString("0.#", CultureInfo.InvariantCulture) + " " + to.y.ToString("0.#", CultureInfo.InvariantCulture) + " " + to.z.ToString("0.#", CultureInfo.InvariantCulture) + ".");
    }

    static void SkipTime(string[] args, Terminal t)
    {
        EnvMan env = EnvMan.instance;
        float to = args.Length != 1 ? -1f : args[0] == "night" ? 0.85f : args[0] == "dawn" ? EnvMan.Dawn : args[0] == "day" ? 0.5f : -1f;
        if (!env || to < 0f) { t.AddString("time night|dawn|day"); return; }
        env.SkipTo(to);
        float hours = env.GetDayFraction() * 24f;
        t.AddString("Day " + env.GetDay(ZNet.instance.GetTimeSeconds()) + ", " + ((int)hours).ToString("00") + ":" + ((int)(hours % 1f * 60f)).ToString("00") + (EnvMan.IsNight() ? " (night)." : " (day)."));
    }
}
