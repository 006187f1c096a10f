// Does the loader's and the game's part: loads the five plug-ins as BepInEx does, plays each of
// their jobs once in a small scene, then runs every line of standard input as a console command.
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.Compatibility;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot_UnityLib;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Later scenes depend on earlier ones. ChestClaim creates the local player that
        /// MinimapLabel moves and then destroys. Both kills run after the loot tables and the seed
        /// are set.
        /// </summary>
        public static void Main()
        {
            // The plug-ins are loaded before any game method runs, so every patch is in place
            // when one is first called.
            Chainloader.LoadPlugin(typeof(EpicLoot.EpicLoot));
            Chainloader.LoadPlugin(typeof(AzuCraftyBoxes.AzuCraftyBoxesPlugin));
            Chainloader.LoadPlugin(typeof(MultiUserChest.MultiUserChestPlugin));
            Chainloader.LoadPlugin(typeof(EnchantTableChestFix.Plugin));
            // The loader here takes plug-ins in call order and ignores BepInDependency, so these
            // calls alone put the loot plug-in ahead of GatedLootUnidentified, which declares it
            // as a hard dependency. The returned plug-in is kept for its Config.
            var gatedLoot = Chainloader.LoadPlugin(typeof(GatedLootUnidentified.Plugin));

            var objectDB = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            // Two helmet prefabs share one display name and the TrollLeather set with the chest
            // armour. Resin and TrophyEikthyr are Material items, which the loot roller never
            // makes magic or unidentified, while the axe, shield and armour types can be.
            objectDB.m_items.AddRange(new[]
            {
                Item("HelmetTroll", "$item_helmet_troll", ItemType.Helmet, "TrollLeather"),
                Item("HelmetTrollRusty", "$item_helmet_troll", ItemType.Helmet, "TrollLeather"),
                Item("ArmorTrollChest", "$item_chest_troll", ItemType.Chest, "TrollLeather"),
                Item("Resin", "$item_resin", ItemType.Material),
                Item("AxeStone", "$item_axe_stone", ItemType.OneHandedWeapon),
                Item("ShieldWood", "$item_shield_wood", ItemType.Shield),
                Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemType.Material)
            });
            TableDurability();
            TableRefund();
            ChestClaim();
            Console.WriteLine("-- Set pieces: two prefabs share the helmet's name");
            // GetMundaneSetPieces gives one display name per prefab, in ObjectDB list order, so
            // this prints $item_helmet_troll twice and then $item_chest_troll.
            Console.WriteLine("   TrollLeather: " + string.Join(", ", ItemDataExtensions.GetMundaneSetPieces("TrollLeather")));
            MinimapLabel();

            Console.WriteLine("-- Kills: a two-star Greydwarf and the boss Eikthyr, in a world where Eikthyr fell twice");
            // ConfigFile.Bind returns the entry already bound under the same section and key, so
            // if the plug-in bound ProgressionLoot/Verbose, it sees this true as well.
            gatedLoot.Config.Bind("ProgressionLoot", "Verbose", false, "").Value = true;
            ZoneSystem world = new GameObject("ZoneSystem", typeof(ZoneSystem)).GetComponent<ZoneSystem>();
            world.SetGlobalKey("defeated_eikthyr");
            // The two global keys record the boss kill named in the heading: one flag, and a
            // second key whose value holds the count 2.
            world.SetGlobalKey("anri_bosskills_eikthyr", "2");
            // Roll checks the item sets before the table registry and the item prefabs, so the
            // entry GreydwarfGear becomes one pick between ShieldWood and HelmetTroll at equal
            // weight.
            LootRoller.ItemSets["GreydwarfGear"] = new LootItemSet
            {
                Loot = new[] { new LootDrop { Item = "ShieldWood" }, new LootDrop { Item = "HelmetTroll" } }
            };
            LootRoller.LootTables["Greydwarf"] = new List<LootTable>
            {
                new LootTable
                {
                    // The single pair is a drop count of 3 at weight 1, so a kill runs three rolls
                    // over this loot, where Resin's weight of 2 out of 4 gives it about half the
                    // picks.
                    Drops = new[] { new[] { 3f, 1f } },
                    Loot = new[] { new LootDrop { Item = "Resin", Weight = 2 }, new LootDrop { Item = "AxeStone" }, new LootDrop { Item = "GreydwarfGear" } }
                }
            };
            // The boss's table also refers to the Greydwarf's.
            LootRoller.LootTables["Eikthyr"] = new List<LootTable>
            {
                new LootTable
                {
                    // Two rolls over the trophy and the name Greydwarf. Greydwarf is a key of
                    // LootTables, so it resolves to that table's entries at loot step 1, which
                    // adds one to each weight: Resin 3, AxeStone 2, GreydwarfGear 2. An item set
                    // reached from there is picked by its plain weights.
                    Drops = new[] { new[] { 2f, 1f } },
                    Loot = new[] { new LootDrop { Item = "TrophyEikthyr" }, new LootDrop { Item = "Greydwarf" } }
                }
            };
            // A fixed seed makes every run roll the same drops.
            UnityEngine.Random.InitState(2);
            Kill("Greydwarf", 3);
            Kill("Eikthyr", 1);

            var console = new GameObject("Console", typeof(Terminal)).GetComponent<Terminal>();
            string line;
            // Commands are read until standard input ends and ReadLine gives null; an empty line
            // is still passed on.
            while ((line = Console.ReadLine()) != null)
            {
                console.TryRunCommand(line);
            }
        }

        /// <summary>
        /// A prefab is an inactive object: scene searches pass it by.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name, components);
            prefab.SetActive(false);
            return prefab;
        }

        private static GameObject Item(string prefab, string name, ItemType type, string setName = "")
        {
            GameObject item = Prefab(prefab, typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = type;
            shared.m_setName = setName;
            return item;
        }

        private static void TableDurability()
        {
            Console.WriteLine("-- Table durability: the game's prefab scene wakes up");
            GameObject chest = Prefab("piece_chest_wood", typeof(WearNTear), typeof(Container));
            chest.GetComponent<WearNTear>().m_damages.m_poison = HitData.DamageModifier.Immune;
            var scene = new GameObject("_NetScene");
            // The scene object stays inactive while its prefab list is filled, because Unity runs
            // a component's Awake when its object becomes active. Activating it afterwards wakes
            // ZNetScene with both prefabs already listed.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(new[]
            {
                Prefab("piece_enchantingtable", typeof(Piece), typeof(WearNTear), typeof(EnchantingTable)), chest
            });
            scene.SetActive(true);
        }

        private static void TableRefund()
        {
            Console.WriteLine("-- Table refund: a table whose Sacrifice was upgraded once (level 1 to 2) is taken down");
            var table = new GameObject("piece_enchantingtable(Clone)", typeof(Piece), typeof(EnchantingTable));
            // With Sacrifice at 2 and the other four features at their unset level 1, the refund
            // patch drops 5 and then 10 of the Sacrifice material, and 5 of each other feature's
            // material.
            table.GetComponent<EnchantingTable>().SetFeatureLevel(EnchantingFeature.Sacrifice, 2);
            table.GetComponent<Piece>().DropResources();
            PrintDrops();
            Object.Destroy(table);
        }

        private static void PrintDrops()
        {
            // The item prefabs in ObjectDB are inactive, so this search finds only drops spawned
            // by a refund or a kill.
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ItemDrop.ItemData item = drop.m_itemData;
                // A magic item shows the rarity name stored under MagicKey; the unidentified check
                // is reached only for items that are not magic.
                string state = item.IsMagic() ? " " + item.m_customData[ItemDataExtensions.MagicKey]
                    : item.IsUnidentified() ? " unidentified" : "";
                Console.WriteLine($"   dropped {item.m_shared.m_name} x{item.m_stack}{state}");
                Object.Destroy(drop.gameObject);
            }
        }

        private static void ChestClaim()
        {
            Console.WriteLine("-- Chest claim: another peer holds three chests; the table takes 3 dust through the crafting-box plug-in");
            // The new player stands at the origin, from which the crafting-box plug-in measures
            // chest distances: 5, 8 and 40 against its default range of 20, which leaves the far
            // chest out.
            Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
            var dust = new ItemDrop.ItemData { m_stack = 10 };
            dust.m_shared.m_name = "$item_dustmagic";
            Chest("near chest with dust", new Vector3(5, 0, 0), dust);
            Chest("near chest without dust", new Vector3(0, 0, 8), null);
            // The far chest gets a clone rather than the same item object the near chest holds.
            Chest("far chest with dust", new Vector3(40, 0, 0), dust.Clone());
            // The item is only a pattern matched by name, quality and variant. 3 of the near
            // chest's 10 are asked for, and the chest without dust matches nothing.
            EpicLootCompat.RemoveExactItem(dust, 3);
            foreach (Container chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                Console.WriteLine($"   {chest.name}: {(chest.GetComponent<ZNetView>().IsOwner() ? "owned here" : "owned by the other peer")}, holds "
                    + string.Join(", ", chest.GetInventory().GetAllItems().Select(item => item.m_shared.m_name + " x" + item.m_stack)));
                Object.Destroy(chest.gameObject);
            }
        }

        private static void MinimapLabel()
        {
            Console.WriteLine("-- Minimap: a frame with the player at (12.6, 30.2, -4.4), one after a move, one without a player");
            var minimap = new GameObject("Minimap", typeof(Minimap));
            Player.m_localPlayer.transform.position = new Vector3(12.6f, 30.2f, -4.4f);
            // The engine calls Update on the minimap once a frame.
            minimap.SendMessage("Update");
            Console.WriteLine("   label: " + MiniMap_Patch.PositionDisplay.text);
            Player.m_localPlayer.transform.position = new Vector3(-250.4f, 41.7f, 1033.2f);
            minimap.SendMessage("Update");
            Console.WriteLine("   label: " + MiniMap_Patch.PositionDisplay.text);
            Object.Destroy(Player.m_localPlayer.gameObject);
            minimap.SendMessage("Update");
            Console.WriteLine("   label active without a local player: " + MiniMap_Patch.PositionDisplay.gameObject.activeSelf);
        }

        private static void Kill(string prefab, int level)
        {
            // The loot plug-in's death patch strips (Clone) and trims the name, so this object's
            // tables are looked up under the bare prefab name.
            var creature = new GameObject(prefab + "(Clone)", typeof(Character), typeof(CharacterDrop));
            creature.GetComponent<Character>().m_level = level;
            creature.GetComponent<CharacterDrop>().OnDeath();
            PrintDrops();
            Object.Destroy(creature);
        }

        private static void Chest(string name, Vector3 position, ItemDrop.ItemData item)
        {
            var chest = new GameObject(name, typeof(ZNetView), typeof(Container));
            chest.transform.position = position;
            // Each chest is given owner 2, the other peer named in ChestClaim's heading.
            chest.GetComponent<ZNetView>().m_owner = 2;
            if (item != null)
            {
                chest.GetComponent<Container>().GetInventory().AddItem(item);
            }
        }
    }
}
