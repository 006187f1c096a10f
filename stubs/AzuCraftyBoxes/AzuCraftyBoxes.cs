// Stand-in for the AzuCraftyBoxes plug-in, which lets crafting take materials from nearby chests:
// its container range setting and the removal calls the loot plug-in's enchanting table makes.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.5.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> mRange;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, "Range (m) of the chests crafting takes from.");
        }
    }
}

namespace AzuCraftyBoxes.Compatibility
{
    public static class EpicLootCompat
    {
        public static void RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            Remove(held => held.m_shared.m_name == item.m_shared.m_name
                && held.m_quality == item.m_quality && held.m_variant == item.m_variant, amount);
        }

        public static void RemoveItem(string name, int amount)
        {
            Remove(held => held.m_shared.m_name == name, amount);
        }

        /// <summary>
        /// Takes up to amount matching items out of the chests within range of the local player.
        /// </summary>
        private static void Remove(Func<ItemDrop.ItemData, bool> matches, int amount)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            Vector3 origin = Player.m_localPlayer.transform.position;
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(container.transform.position, origin) > AzuCraftyBoxesPlugin.mRange.Value)
                {
                    continue;
                }
                Inventory inventory = container.GetInventory();
                foreach (ItemDrop.ItemData held in inventory.GetAllItems().Where(matches).ToList())
                {
                    int taken = Math.Min(amount, held.m_stack);
                    inventory.RemoveItem(held, taken);
                    amount -= taken;
                    if (amount <= 0)
                    {
                        return;
                    }
                }
            }
        }
    }
}
