// Stand-in for Jotunn: its GUID, network-compatibility attribute, configs and custom entities (written from the mod's calls).
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion; }
    }
}

namespace Jotunn.Configs
{
    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public partial class CreatureConfig
    {
        public Character.Faction? Faction;
        internal void Apply(GameObject prefab)
        {
            Character character = prefab.GetComponent<Character>();
            if (character != null && Faction.HasValue) character.m_faction = Faction.Value;
        }
    }

    public partial class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public partial class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
    }

    public partial class CustomCreature
    {
        public GameObject Prefab;
        public CustomCreature(string name, string basePrefabName, CreatureConfig config)
        {
            GameObject vanilla = CreatureManager.Instance.GetCreaturePrefab(basePrefabName);
            if (vanilla == null) { Main.Log.LogError("Could not find creature prefab " + basePrefabName + " to clone " + name); return; }
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            config?.Apply(Prefab);
        }
    }

    // The item clone is rebuilt from its base when a new world's vanilla items arrive and the old clone went with the old world.
    public partial class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop => ItemPrefab == null ? null : ItemPrefab.GetComponent<ItemDrop>();
        internal readonly string name, basePrefabName;
        internal readonly ItemConfig config;
        internal Recipe recipe;

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            this.name = name; this.basePrefabName = basePrefabName; this.config = config;
            Build();
        }

        internal bool Build()
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (vanilla == null || vanilla.GetComponent<ItemDrop>() == null) { Main.Log.LogError("Could not find item prefab " + basePrefabName + " to clone " + name); ItemPrefab = null; return false; }
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            ItemDrop.ItemData data = vanilla.GetComponent<ItemDrop>().m_itemData.ShallowCopy();
            data.m_shared = data.m_shared.ShallowCopy();
            data.m_dropPrefab = ItemPrefab;
            // Only the config's Name reaches the clone in this stub; Description is ignored,
            // unlike Jotunn, whose item config also writes the description into the shared data.
            if (config != null && config.Name != null) data.m_shared.m_name = config.Name;
            ItemDrop.m_itemData = data;
            recipe = null;
            return true;
        }
    }
}
