/*
 * Decides what a Hati will take by looking at the item itself. Trophies and three bone items are
 * offerings. Food counts when it is raw animal produce or a known meal, has positive food value
 * with meat or fish in its name, or is crafted from something that passes, up to five recipe
 * levels deep.
 */
using System;
using System.Collections.Generic;

namespace ValheimAICompanion
{
    /// <summary>Object-driven edibility predicates; names and hashes are never configured.</summary>
    internal static class HatiFood
    {
        private static readonly HashSet<string> Raw = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "SerpentMeat", "HareMeat", "ChickenMeat", "AsksvinMeat", "VoltureMeat", "ChickenEgg", "FishRaw", "BugMeat", "BoneMawSerpentMeat", "MooseMeat", "BjornMeat", "RottenMeat", "Entrails", "Bloodbag" };
        private static readonly HashSet<string> Meals = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "CookedMeat", "CookedDeerMeat", "GrilledNeckTail", "CookedWolfMeat", "CookedLoxMeat", "CookedSerpentMeat", "CookedHareMeat", "CookedChickenMeat", "CookedAsksvinMeat", "CookedVoltureMeat", "FishCooked", "CookedEgg", "Sausages", "DeerStew", "BoarJerky", "WolfJerky", "WolfmeatSkewer", "BlackSoup", "SerpentStew", "LoxPie", "FishWraps", "FishAndBread", "BloodPudding", "MisthareSupreme", "HoneyGlazedChicken", "MeatPlatter", "PiquantPie", "MashedMeat", "RoastedCrustPie" };
        private static string Id(ItemDrop.ItemData item)
        {
            string id = item.m_dropPrefab == null ? item.m_shared.m_name : item.m_dropPrefab.name;
            // Strips the "(Clone)" suffix of spawned prefabs and a leading '$' from localization
            // keys, so both forms match the name sets.
            return (id ?? "").Replace("(Clone)", "").Trim().TrimStart('$');
        }

        internal static bool Accepts(ItemDrop.ItemData item)
        {
            // Each call starts a fresh visited set, shared by the whole recursion below it.
            return IsOffering(item) || Animal(item, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, false);
        }

        internal static bool IsTrophy(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        internal static bool IsOffering(ItemDrop.ItemData item)
        {
            if (IsTrophy(item)) return true;
            if (item == null || item.m_shared == null) return false;
            string id = Id(item);
            // Raw bones count too: a companion of death should take them.
            return id.Equals("BoneFragments", StringComparison.OrdinalIgnoreCase) || id.Equals("WitheredBone", StringComparison.OrdinalIgnoreCase) || id.Equals("CharredBone", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Animal(ItemDrop.ItemData item, HashSet<string> visited, int depth, bool ingredient)
        {
            if (item == null || item.m_shared == null || depth > 5) return false;
            string id = Id(item);
            // Any id containing "bait" is refused first, even if a later rule would match it.
            if (id.Length == 0 || id.IndexOf("bait", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (Raw.Contains(id) || id.Equals("rawmeat", StringComparison.OrdinalIgnoreCase)) return true;
            // Names such as Fish1 or Fish12 count: "Fish" followed by a digit.
            if (id.StartsWith("Fish", StringComparison.OrdinalIgnoreCase) && id.Length > 4 && char.IsDigit(id[4])) return true;
            if (ingredient && (id.Equals("Entrails", StringComparison.OrdinalIgnoreCase) || id.Equals("Bloodbag", StringComparison.OrdinalIgnoreCase))) return true;
            // Later rules need a real positive food value, so zero, negative, NaN or infinite
            // values stop here.
            if (item.m_shared.m_food <= 0f || float.IsNaN(item.m_shared.m_food) || float.IsInfinity(item.m_shared.m_food)) return false;
            if (Meals.Contains(id) || id.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("fish", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Recording the id before recursing stops recipe cycles. A repeated id, or a missing
            // ObjectDB, ends that branch as false.
            if (!visited.Add(id) || ObjectDB.instance == null) return false;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null || recipe.m_resources == null) return false;
            // One animal ingredient is enough. A meal whose recipe lists RawMeat passes at depth 1
            // whatever its other ingredients are.
            foreach (Piece.Requirement req in recipe.m_resources) if (req != null && req.m_resItem != null && Animal(req.m_resItem.m_itemData, visited, depth + 1, true)) return true;
            return false;
        }
    }
}
