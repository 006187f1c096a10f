// Stand-in for the loot plug-in's loot tables and roller: weighted tables with a rolled drop count,
// item sets and references to other creatures' tables, and items that can be magic coming out
// either magic with a rolled rarity or unidentified.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }

    public enum LootDropType
    {
        Equipment,
        Unidentified
    }

    public class LootDrop
    {
        public string Item;
        public float Weight = 1;

        /// <summary>
        /// Weights of the six rarities, Magic first; null takes the roller's default weights.
        /// </summary>
        public float[] Rarity;

        /// <summary>
        /// Items that replace Item when the drop's rarity roll gives that rarity.
        /// </summary>
        public Dictionary<ItemRarity, string> RarityItems;
    }

    public class LootTable
    {
        /// <summary>
        /// Pairs of a drop count and its weight.
        /// </summary>
        public float[][] Drops;
        public LootDrop[] Loot;
    }

    public class LootItemSet
    {
        public LootDrop[] Loot;
    }

    public class LootScalingContext
    {
        public int LootSteps;
    }

    public static class LootScalingMath
    {
        /// <summary>
        /// Each loot step adds one to every positive weight, so rare entries catch up.
        /// </summary>
        public static float ScaledWeight(LootDrop drop, int lootSteps)
        {
            return drop.Weight > 0 ? drop.Weight + lootSteps : 0;
        }
    }

    public static class LootRoller
    {
        private static readonly float[] DefaultRarity = { 80, 15, 4, 1, 0, 0 };

        /// <summary>
        /// Each creature's loot tables, by prefab name.
        /// </summary>
        public static readonly Dictionary<string, List<LootTable>> LootTables = new Dictionary<string, List<LootTable>>();

        public static readonly Dictionary<string, LootItemSet> ItemSets = new Dictionary<string, LootItemSet>();

        internal sealed class LootOutput
        {
            public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();

            public static LootOutput ForItems()
            {
                return new LootOutput();
            }
        }

        public static List<GameObject> RollLootTableAndSpawnObjects(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, bool allowBonusRolls)
        {
            var output = LootOutput.ForItems();
            RollLootTableInternal(lootTables, level, objectName, dropPoint, output, allowBonusRolls);
            var spawned = new List<GameObject>();
            foreach (ItemDrop.ItemData item in output.Items)
            {
                GameObject gameObject = SpawnLootForDrop(item.m_dropPrefab, dropPoint, true);
                gameObject.GetComponent<ItemDrop>().m_itemData = item;
                spawned.Add(gameObject);
            }
            return spawned;
        }

        /// <summary>
        /// Level, name, drop point and bonus rolls don't change what this stand-in rolls.
        /// </summary>
        private static void RollLootTableInternal(IEnumerable<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, LootOutput output, bool allowBonusRolls)
        {
            foreach (LootTable table in lootTables)
            {
                float[] drops = Pick(table.Drops, pair => pair[1]);
                for (int i = 0; drops != null && i < drops[0]; i++)
                {
                    Roll(Pick(table.Loot, entry => entry.Weight), null, output);
                }
            }
        }

        private static void Roll(LootDrop entry, LootScalingContext scaling, LootOutput output)
        {
            if (entry == null)
            {
                return;
            }
            var drop = new LootDrop { Item = entry.Item, Rarity = entry.Rarity, RarityItems = entry.RarityItems };
            if (drop.RarityItems != null && drop.RarityItems.Count > 0)
            {
                ResolveRarityItem(drop, 0f);
            }
            if (ItemSets.TryGetValue(drop.Item, out LootItemSet set))
            {
                Roll(Pick(set.Loot, x => x.Weight), scaling, output);
                return;
            }
            if (TryResolveTableReference(drop.Item, scaling, out LootDrop[] entries, out LootScalingContext resolved))
            {
                Roll(Pick(entries, x => LootScalingMath.ScaledWeight(x, resolved.LootSteps)), resolved, output);
                return;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(drop.Item);
            if (prefab == null)
            {
                return;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (EpicLoot.CanBeMagicItem(item))
            {
                if (SelectDropType() == LootDropType.Equipment)
                {
                    item.m_customData[ItemDataExtensions.MagicKey] = RollItemRarity(drop, 0f).ToString();
                }
                else
                {
                    item.m_customData[ItemDataExtensions.UnidentifiedKey] = "";
                }
            }
            output.Items.Add(item);
        }

        /// <summary>
        /// Luck multiplies the weight of every rarity above Magic.
        /// </summary>
        private static ItemRarity RollItemRarity(LootDrop drop, float luckFactor)
        {
            float[] weights = drop.Rarity ?? DefaultRarity;
            return (ItemRarity)Pick(Enumerable.Range(0, weights.Length).ToArray(),
                index => weights[index] * (index == 0 ? 1 : 1 + luckFactor));
        }

        private static LootDropType SelectDropType()
        {
            return UnityEngine.Random.value < 0.5f ? LootDropType.Unidentified : LootDropType.Equipment;
        }

        private static void ResolveRarityItem(LootDrop drop, float luckFactor)
        {
            if (drop.RarityItems.TryGetValue(RollItemRarity(drop, luckFactor), out string item))
            {
                drop.Item = item;
            }
        }

        /// <summary>
        /// A name in the table registry stands for all entries of that creature's tables; each hop
        /// through a reference adds one loot step.
        /// </summary>
        private static bool TryResolveTableReference(string name, LootScalingContext scaling, out LootDrop[] entries, out LootScalingContext resolved)
        {
            entries = LootTables.TryGetValue(name, out List<LootTable> tables) ? tables.SelectMany(t => t.Loot).ToArray() : null;
            resolved = new LootScalingContext { LootSteps = (scaling?.LootSteps ?? 0) + 1 };
            return entries != null;
        }

        /// <summary>
        /// Spawns a copy of the item prefab at the drop point; the drop effects are not rendered.
        /// </summary>
        public static GameObject SpawnLootForDrop(GameObject itemPrefab, Vector3 dropPoint, bool playEffects)
        {
            var gameObject = new GameObject(itemPrefab.name + "(Clone)", typeof(ItemDrop));
            gameObject.transform.position = dropPoint;
            gameObject.GetComponent<ItemDrop>().m_itemData = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            return gameObject;
        }

        private static T Pick<T>(IList<T> options, Func<T, float> weight)
        {
            options ??= new T[0];
            float roll = UnityEngine.Random.value * options.Sum(o => Math.Max(0f, weight(o)));
            foreach (T option in options)
            {
                float share = Math.Max(0f, weight(option));
                if (share > 0 && roll < share)
                {
                    return option;
                }
                roll -= share;
            }
            return default;
        }
    }
}
