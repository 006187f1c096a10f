// Stand-in for the rest of the loot plug-in around 002's patch file: the plug-in class, which
// patches its own assembly as the real one does, its death-roll and table-refund patches, and the
// item extensions other plug-ins call. Magic and unidentified state live in the item's custom data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(GUID, "Epic Loot", "0.15.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string GUID = "randyknapp.mods.epicloot";

        private static readonly ItemDrop.ItemData.ItemType[] MagicItemTypes =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs
        };

        private void Awake()
        {
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
        }

        public static bool IsAllowedMagicItemType(ItemDrop.ItemData item)
        {
            return MagicItemTypes.Contains(item.m_shared.m_itemType);
        }

        public static bool CanBeMagicItem(ItemDrop.ItemData item)
        {
            return item != null && IsAllowedMagicItemType(item);
        }
    }

    public static class ItemDataExtensions
    {
        public const string MagicKey = "EpicLoot.MagicItem";
        public const string UnidentifiedKey = "EpicLoot.Unidentified";

        public static bool IsMagic(this ItemDrop.ItemData item)
        {
            return item.m_customData.ContainsKey(MagicKey);
        }

        public static bool IsUnidentified(this ItemDrop.ItemData item)
        {
            return item.m_customData.ContainsKey(UnidentifiedKey);
        }

        /// <summary>
        /// The names of the item prefabs of a set, one for each prefab.
        /// </summary>
        public static List<string> GetMundaneSetPieces(string setName)
        {
            return ObjectDB.instance.m_items.Select(prefab => prefab.GetComponent<ItemDrop>())
                .Where(drop => drop != null && drop.m_itemData.m_shared.m_setName == setName)
                .Select(drop => drop.m_itemData.m_shared.m_name).ToList();
        }
    }

    public static class EpicLootDropsHelper
    {
        /// <summary>
        /// Rolls each of the creature's loot tables on its own; a creature with none drops nothing.
        /// </summary>
        public static void OnCharacterDeath(string characterName, int level, Vector3 dropPoint, bool allowBonusRolls)
        {
            if (!LootRoller.LootTables.TryGetValue(characterName, out List<LootTable> tables))
            {
                return;
            }
            foreach (LootTable table in tables)
            {
                LootRoller.RollLootTableAndSpawnObjects(new List<LootTable> { table }, level, characterName, dropPoint, allowBonusRolls);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    public static class CharacterDrop_OnDeath_Patch
    {
        public static void Postfix(CharacterDrop __instance)
        {
            var character = __instance.GetComponent<Character>();
            EpicLootDropsHelper.OnCharacterDeath(character.name.Replace("(Clone)", "").Trim(),
                character.GetLevel(), character.transform.position, true);
        }
    }

    /// <summary>
    /// A table that is taken down gives back what each feature's upgrades cost, for every level
    /// from 1 to the current one.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    public static class Piece_DropResources_Patch
    {
        public static void Postfix(Piece __instance)
        {
            var table = __instance.GetComponent<EnchantingTable>();
            if (table == null)
            {
                return;
            }
            foreach (EnchantingFeature feature in Enum.GetValues(typeof(EnchantingFeature)))
            {
                for (int level = 1; level <= table.GetFeatureLevel(feature); level++)
                {
                    foreach (InventoryItemListElement cost in EnchantingTableUpgrades.GetUpgradeCost(feature, level))
                    {
                        ItemDrop.DropItem(cost.Item, cost.Item.m_stack, __instance.transform.position);
                    }
                }
            }
        }
    }
}
