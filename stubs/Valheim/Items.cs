// Stand-in for the game's items: ItemDrop (ItemData, SharedData), Inventory, EffectList and the grid position (written from the mod's calls).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f, m_food, m_armor, m_maxDurability = 100f, m_attackRange = 2f, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 30f;
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
        }

        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Hands || m_shared.m_itemType == ItemType.Utility || m_shared.m_itemType == ItemType.Tool;
        /// <summary>
        /// Quality scales the base damages by half again per level above 1 (quality 3 gives 1 + 0.5
        /// * 2 = 2 times the base); the game instead adds the item's per-level damages once for
        /// each level above 1.
        /// </summary>
        public HitData.DamageTypes GetDamage() { HitData.DamageTypes d = m_shared.m_damages; d.Modify(1f + 0.5f * (m_quality - 1)); return d; }
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        /// <summary>
        /// This stub has no variant, so it always gives the first icon, and null when there are
        /// none; the game indexes the icons by the item's variant, so an empty array throws there.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    static readonly int s_stack = "stack".GetStableHashCode(), s_durability = "durability".GetStableHashCode(), s_quality = "quality".GetStableHashCode();
    public ItemData m_itemData = new ItemData();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(s_stack, 0) > 0) { m_itemData.m_stack = zdo.GetInt(s_stack, 1); m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability); m_itemData.m_quality = zdo.GetInt(s_quality, 1); }
        else if (m_nview.IsOwner()) SaveToZDO(m_itemData, zdo);
    }

    internal static string PrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return i < 0 ? name : name.Substring(0, i); }

    public bool CanPickup() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public void RequestOwn() { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        if (drop.m_nview != null && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }

    /// <summary>
    /// Only the stack, durability and quality are written here, and Awake reads back only these;
    /// the game's SaveToZDO also stores fields such as the variant and the crafter, which this stub
    /// has no place for.
    /// </summary>
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(s_stack, item.m_stack);
        zdo.Set(s_durability, item.m_durability);
        zdo.Set(s_quality, item.m_quality);
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !CanPickup()) return false;
        if (!user.GetInventory().AddItem(m_itemData.Clone())) { user.Message(MessageHud.MessageType.Center, "Inventory full"); return false; }
        user.Message(MessageHud.MessageType.TopLeft, "Picked up " + GetHoverName() + " x" + m_itemData.m_stack);
        if (m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

// What a building tool can place.
public partial class PieceTable : UnityEngine.Object { }

public partial class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    void Changed() { m_onChanged?.Invoke(); }
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    bool FreeSlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = default; return false;
    }
    ItemDrop.ItemData StackTarget(ItemDrop.ItemData item) => m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return room + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        for (ItemDrop.ItemData target = StackTarget(item); item.m_stack > 0 && target != null; target = StackTarget(item))
        {
            int moved = Math.Min(item.m_stack, target.m_shared.m_maxStackSize - target.m_stack);
            target.m_stack += moved; item.m_stack -= moved;
        }
        while (item.m_stack > 0 && FreeSlot(out Vector2i pos))
        {
            if (item.m_stack <= item.m_shared.m_maxStackSize) { item.m_gridPos = pos; m_inventory.Add(item); break; }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = item.m_shared.m_maxStackSize; part.m_gridPos = pos;
            item.m_stack -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool HaveItem(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) => m_inventory.Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName));
    public float GetTotalWeight() { float w = 0f; foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight(); return w; }
    public int NrOfItemsIncludingStacks() { int n = 0; foreach (ItemDrop.ItemData i in m_inventory) n += i.m_stack; return n; }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    public bool RemoveItem(ItemDrop.ItemData item) { if (!m_inventory.Remove(item)) return false; Changed(); return true; }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (AddItem(item.Clone())) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab == null ? "" : i.m_dropPrefab.name);
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_quality); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); int quality = pkg.ReadInt(); var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            GameObject go = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) continue;
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go; item.m_stack = stack; item.m_durability = durability; item.m_quality = quality; item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable] public partial class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() { foreach (EffectData e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true; return false; }
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
