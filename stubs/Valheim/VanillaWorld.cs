// Stand-in for the game's vanilla world prefabs and their places in the stand-in world: berry bush, mushroom, fish, door, locked door, low wall, fire pit, workbench, bed, ship (written from the mod's calls).
using UnityEngine;

public static partial class VanillaWorld
{
    static GameObject s_container;

    /// <summary>
    /// Each prefab here is a bare object with only a ZNetView, a collider and a few game
    /// components, with no model or effects, while the game's prefabs of the same names carry full
    /// meshes, effects and more components.
    /// </summary>
    static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_container.transform, false);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.AddPrefab(go);
        return go;
    }
    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center; box.size = size;
        return box;
    }
    static GameObject Item(string name)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(name);
        if (item == null) Host.Print("[Error  : World] Item prefab " + name + " is missing.");
        return item;
    }

    // Makes the world's prefabs (kept under an inactive container) and puts them into ZNetScene.
    public static void Register()
    {
        s_container = new GameObject("WorldPrefabs");
        s_container.SetActive(false);

        GameObject bush = Prefab("RaspberryBush", "piece_nonsolid");
        bush.AddComponent<SphereCollider>().radius = 0.6f;
        Pickable berries = bush.AddComponent<Pickable>(); berries.m_itemPrefab = Item("Raspberry"); berries.m_amount = 3;

        GameObject mushroom = Prefab("Pickable_Mushroom", "piece_nonsolid");
        mushroom.AddComponent<SphereCollider>().radius = 0.3f;
        mushroom.AddComponent<Pickable>().m_itemPrefab = Item("Mushroom");

        GameObject fish = Prefab("Fish1", "character_noenv");
        fish.AddComponent<SphereCollider>().radius = 0.25f;
        Fish f = fish.AddComponent<Fish>(); f.m_pickupItem = Item("FishRaw"); f.m_pickupItemStackSize = 1;

        GameObject door = Prefab("wood_door", "piece");
        Box(door, new Vector3(0f, 1.25f, 0f), new Vector3(2f, 2.5f, 0.2f));
        door.AddComponent<Piece>().m_name = "Wood door";
        door.AddComponent<Door>().m_name = "Wood door";

        GameObject locked = Prefab("wood_door_locked", "piece");
        Box(locked, new Vector3(0f, 1.25f, 0f), new Vector3(2f, 2.5f, 0.2f));
        locked.AddComponent<Piece>().m_name = "Locked wood door";
        Door lockedDoor = locked.AddComponent<Door>();
        lockedDoor.m_name = "Locked wood door"; lockedDoor.m_keyItem = Item("DoorKey").GetComponent<ItemDrop>();

        GameObject wall = Prefab("wood_wall_roof", "piece");
        Box(wall, new Vector3(0f, 1.25f, 0f), new Vector3(4f, 2.5f, 0.2f));
        wall.AddComponent<Piece>().m_name = "Wood wall";

        GameObject fence = Prefab("wood_wall_half", "piece");
        Box(fence, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 0.2f));
        fence.AddComponent<Piece>().m_name = "Wood wall half";

        GameObject fire = Prefab("fire_pit", "piece");
        Box(fire, new Vector3(0f, 0.25f, 0f), new Vector3(1.6f, 0.5f, 1.6f));
        fire.AddComponent<Piece>().m_name = "Campfire";
        fire.AddComponent<Fireplace>();

        GameObject bench = Prefab("piece_workbench", "piece");
        Box(bench, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
        bench.AddComponent<Piece>().m_name = "Workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject bed = Prefab("bed", "piece");
        Box(bed, new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 2f));
        bed.AddComponent<Piece>().m_name = "Bed";
        bed.AddComponent<Bed>();

        GameObject ship = Prefab("Karve", "vehicle");
        ship.AddComponent<Ship>().m_floatCollider = Box(ship, new Vector3(0f, 0.75f, 0f), new Vector3(3f, 0.5f, 10f));
    }

    static GameObject Place(string prefab, float x, float z, float yaw = 0f, float y = float.NaN)
    {
        Vector3 p = new Vector3(x, float.IsNaN(y) ? ZoneSystem.TerrainHeight(x, z) : y, z);
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p, Quaternion.Euler(0f, yaw, 0f));
    }

    // Puts the world's things in their places: berries and mushrooms near the spawn, a camp, a door in a wall, a low fence north of the spawn, fish in the shallows, a ship at sea.
    internal static void Populate()
    {
        Place("RaspberryBush", 6f, 8f); Place("RaspberryBush", 8f, 10f); Place("RaspberryBush", -5f, 9f);
        Place("Pickable_Mushroom", 9f, -6f); Place("Pickable_Mushroom", -7f, -8f);
        Place("fire_pit", -8f, -6f); Place("piece_workbench", -12f, -2f);
        for (int i = 0; i < 4; i++) Place("wood_wall_half", -3f + i * 2f, 30f);
        Place("wood_door", 0f, -20f); Place("wood_wall_roof", -3f, -20f); Place("wood_wall_roof", 3f, -20f);
        for (int i = 0; i < 4; i++) Place("Fish1", 112f + i * 3f, -6f + i * 4f, 0f, 28.8f);
        Place("Karve", 130f, 0f, 90f, ZoneSystem.instance.m_waterLevel);
    }
}
