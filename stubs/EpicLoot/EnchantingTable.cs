// Stand-in for the loot plug-in's Unity library: the enchanting table's features, their levels on
// each table and what each level's upgrade costs.
using System.Collections.Generic;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature
    {
        Sacrifice,
        ConvertMaterials,
        Enchant,
        Augment,
        Disenchant
    }

    public class InventoryItemListElement
    {
        public ItemDrop.ItemData Item;
    }

    public class EnchantingTable : MonoBehaviour
    {
        private readonly Dictionary<EnchantingFeature, int> m_levels = new Dictionary<EnchantingFeature, int>();

        public static int GetDefaultFeatureLevel(EnchantingFeature feature)
        {
            return 0;
        }

        /// <summary>
        /// A new table has every feature at the free level one above its default.
        /// </summary>
        public int GetFeatureLevel(EnchantingFeature feature)
        {
            return m_levels.TryGetValue(feature, out int level) ? level : GetDefaultFeatureLevel(feature) + 1;
        }

        public void SetFeatureLevel(EnchantingFeature feature, int level)
        {
            m_levels[feature] = level;
        }
    }

    public static class EnchantingTableUpgrades
    {
        private static readonly string[] Materials =
        {
            "$item_dustmagic", "$item_shardmagic", "$item_essencemagic", "$item_reagentmagic", "$item_runestonemagic"
        };

        /// <summary>
        /// Each level of a feature costs five of the feature's material for each level number.
        /// </summary>
        public static List<InventoryItemListElement> GetUpgradeCost(EnchantingFeature feature, int level)
        {
            var item = new ItemDrop.ItemData { m_stack = 5 * level };
            item.m_shared.m_name = Materials[(int)feature];
            return new List<InventoryItemListElement> { new InventoryItemListElement { Item = item } };
        }
    }
}
