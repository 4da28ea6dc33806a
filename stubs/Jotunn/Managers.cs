// Stand-in for Jotunn's managers: creatures, items, prefabs, console commands, GUI and localization (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static readonly PrefabManager Instance = new PrefabManager();
        private GameObject container;

        // Clones sit under an inactive container, so they never run; Instantiate makes active copies of them.
        internal GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (container == null) { container = new GameObject("JotunnPrefabs"); container.SetActive(false); }
            GameObject clone = UnityEngine.Object.Instantiate(original, container.transform, false);
            clone.name = name;
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            foreach (CustomCreature c in CreatureManager.Instance.creatures) if (c.Prefab != null && c.Prefab.name == name) return c.Prefab;
            foreach (CustomItem i in ItemManager.Instance.items) if (i.ItemPrefab != null && i.ItemPrefab.name == name) return i.ItemPrefab;
            GameObject found = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        internal static void Register(GameObject prefab)
        {
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.name) == null) ZNetScene.instance.AddPrefab(prefab);
        }

        internal static void Fire(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError("Exception in " + name + " handler: " + e); }
            }
        }
    }

    public partial class CreatureManager
    {
        public static readonly CreatureManager Instance = new CreatureManager();
        public static event Action OnVanillaCreaturesAvailable;
        internal readonly List<CustomCreature> creatures = new List<CustomCreature>();

        public GameObject GetCreaturePrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null && prefab.GetComponent<Character>() != null ? prefab : null;
        }

        public bool AddCreature(CustomCreature creature)
        {
            creatures.RemoveAll(c => c.Prefab == null);
            if (creature == null || creature.Prefab == null || creature.Prefab.GetComponent<Character>() == null) { Main.Log.LogError("Custom creature has no prefab with a Character."); return false; }
            foreach (CustomCreature c in creatures)
                if (c.Prefab.name == creature.Prefab.name) { Main.Log.LogError("Custom creature " + c.Prefab.name + " already added."); return false; }
            creatures.Add(creature);
            PrefabManager.Register(creature.Prefab);
            return true;
        }

        // Host hook: the world's vanilla creature prefabs are in ZNetScene; earlier custom creatures still alive join it, then the mods hear it.
        public static void InvokeOnVanillaCreaturesAvailable()
        {
            Instance.creatures.RemoveAll(c => c.Prefab == null);
            foreach (CustomCreature c in Instance.creatures) PrefabManager.Register(c.Prefab);
            PrefabManager.Fire(OnVanillaCreaturesAvailable, nameof(OnVanillaCreaturesAvailable));
        }
    }

    public partial class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();
        public static event Action OnVanillaItemsAvailable;
        internal readonly List<CustomItem> items = new List<CustomItem>();

        public bool AddItem(CustomItem item)
        {
            if (item == null || item.ItemDrop == null) { Main.Log.LogError("Custom item has no prefab with an ItemDrop."); return false; }
            foreach (CustomItem i in items)
                if (i != item && i.ItemPrefab != null && i.ItemPrefab.name == item.ItemPrefab.name) { Main.Log.LogError("Custom item " + i.ItemPrefab.name + " already added."); return false; }
            if (!Register(item)) return false;
            if (!items.Contains(item)) items.Add(item);
            return true;
        }

        // Puts the item prefab into ZNetScene and ObjectDB, and its recipe (from the config's requirements, all found first) into ObjectDB.
        private static bool Register(CustomItem item)
        {
            Recipe recipe = null;
            Configs.ItemConfig config = item.config;
            if (ObjectDB.instance != null && config != null && config.Requirements != null && config.Requirements.Length > 0)
            {
                var resources = new List<Piece.Requirement>();
                foreach (Configs.RequirementConfig r in config.Requirements)
                {
                    GameObject res = PrefabManager.Instance.GetPrefab(r.Item);
                    ItemDrop drop = res == null ? null : res.GetComponent<ItemDrop>();
                    if (drop == null) { Main.Log.LogError("Recipe for " + item.ItemPrefab.name + ": item " + r.Item + " not found."); return false; }
                    // AmountPerLevel and Recover are not copied into the requirement here, unlike
                    // Jotunn, which sets the per-level amount and recover flag from the
                    // requirement config.
                    resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount });
                }
                GameObject station = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(config.CraftingStation);
                // MinStationLevel is ignored in this stub, unlike Jotunn, which puts it on the
                // recipe as the minimum station level.
                recipe = new Recipe
                {
                    name = "Recipe_" + item.ItemPrefab.name, m_item = item.ItemDrop,
                    m_craftingStation = station == null ? null : station.GetComponent<CraftingStation>(),
                    m_resources = resources.ToArray()
                };
            }
            PrefabManager.Register(item.ItemPrefab);
            if (ObjectDB.instance == null) return true;
            if (ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name) == null) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (item.recipe != null) ObjectDB.instance.m_recipes.Remove(item.recipe);
            item.recipe = recipe;
            if (recipe != null) ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }

        // Host hook: the world's ObjectDB holds the vanilla items; custom items rejoin it (rebuilt if their clone went with an old world), then the mods hear it.
        public static void InvokeOnVanillaItemsAvailable()
        {
            foreach (CustomItem i in Instance.items.ToArray())
                if ((i.ItemPrefab != null || i.Build()) && i.ItemDrop != null) Register(i);
            PrefabManager.Fire(OnVanillaItemsAvailable, nameof(OnVanillaItemsAvailable));
        }
    }

    public partial class CommandManager
    {
        public static readonly CommandManager Instance = new CommandManager();

        // The game's console runs it as "name args..."; a later command of the same name replaces it.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            Terminal.AddCommand(cmd.Name, cmd.Help, (args, context) => cmd.Run(args, context));
        }
    }

    public partial class GUIManager
    {
        public static readonly GUIManager Instance = new GUIManager();
        public Font AveriaSerif = new Font { name = "AveriaSerifLibre-Regular" }, AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
        private static int blocks;
        // Host side: the stand-in game skips the player's controls and camera while this is true.
        public static bool InputBlocked => blocks > 0;

        public static void BlockInput(bool block) { blocks = Math.Max(0, blocks + (block ? 1 : -1)); }
    }

    public partial class LocalizationManager
    {
        public static readonly LocalizationManager Instance = new LocalizationManager();
        public string TryTranslate(string word) => Localization.instance == null || string.IsNullOrEmpty(word) ? word : Localization.instance.Localize(word);
    }
}

// The mod opens this namespace; the stand-in keeps its copy helper here.
namespace Jotunn.Extensions
{
    internal static class ObjectExtensions
    {
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static T ShallowCopy<T>(this T source) where T : class => source == null ? null : (T)memberwiseClone.Invoke(source, null);
    }
}
