/*
 * Tests a loot plug-in's progression rules on Epic Loot's tables. These cover a creature's death
 * drop, rarity odds from the Baseline setting, world global keys, star level and boss prefab, the
 * pool built from item sets and table references, and the lootodds console command. The tests
 * share static state: the Baseline entry and LootRoller's LootTables and ItemSets. Each test that
 * changes one puts it back in a finally block, so later tests start from the same settings.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EpicLoot;
using GatedLootUnidentified;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ProgressionLootTests : World
    {
        /// <summary>
        /// Bound anew on each access. BepInEx's Bind returns the existing entry for the same
        /// section and key, so every read, save and restore reaches one setting.
        /// </summary>
        private ConfigEntry<string> Baseline => GatedLoot.Config.Bind("ProgressionLoot", "Baseline", "", "");

        /// <summary>
        /// Registers each prefab in a new ObjectDB, with the shared name equal to the prefab name
        /// and the given item type.
        /// </summary>
        private void Items(params (string Prefab, ItemDrop.ItemData.ItemType Type)[] items)
        {
            var objectDB = Make("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            foreach (var (prefab, type) in items)
            {
                GameObject item = Prefab(prefab, typeof(ItemDrop));
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = prefab;
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
                objectDB.m_items.Add(item);
            }
        }

        private static LootTable Table(int drops, params LootDrop[] loot)
        {
            // One Drops row of [count, weight]. As the only row, it always yields count drops.
            return new LootTable { Drops = new[] { new[] { drops, 1f } }, Loot = loot };
        }

        [Fact]
        public void KillKeepsPlainDropsAndGetsOneForcedRarityItemFromItsOwnPool()
        {
            Items(("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon), ("Resin", ItemDrop.ItemData.ItemType.Material));
            // These tables name 1 + 2 + 1 drops. The kill is expected to leave both resins plain
            // and a single club, forced to Rare.
            LootRoller.LootTables["Troll"] = new List<LootTable>
            {
                Table(1, new LootDrop { Item = "Club" }), Table(2, new LootDrop { Item = "Resin" }), Table(1, new LootDrop { Item = "Club" })
            };
            string saved = Baseline.Value;
            Baseline.Value = "Rare:100";
            try
            {
                GameObject troll = Make("Troll(Clone)", typeof(Character), typeof(CharacterDrop));
                troll.GetComponent<CharacterDrop>().OnDeath();
            }
            finally
            {
                Baseline.Value = saved;
                LootRoller.LootTables.Remove("Troll");
            }
            // Each drop is written as its name plus the rarity held under MagicKey, "unidentified"
            // or "plain". The list is sorted so spawn order does not matter.
            Assert.Equal(new[] { "Club Rare", "Resin plain", "Resin plain" }, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Select(drop => drop.m_itemData).Select(item => item.m_shared.m_name + " " + (item.IsMagic() ? item.m_customData[ItemDataExtensions.MagicKey]
                    : item.IsUnidentified() ? "unidentified" : "plain")).OrderBy(text => text));

            // Outside a creature's death the loot plug-in's roll keeps its equipment.
            GameObject club = Assert.Single(LootRoller.RollLootTableAndSpawnObjects(new List<LootTable> { Table(1, new LootDrop { Item = "Club" }) }, 1, "Troll", default, true));
            // Either outcome passes; the club just must not come out plain.
            Assert.True(club.GetComponent<ItemDrop>().m_itemData.IsMagic() || club.GetComponent<ItemDrop>().m_itemData.IsUnidentified());
        }

        [Fact]
        public void OddsFollowBaselineUnlocksKillsStarsAndFloors()
        {
            var world = Make("ZoneSystem", typeof(ZoneSystem)).GetComponent<ZoneSystem>();
            string saved = Baseline.Value;
            Baseline.Value = "Magic:1,Rare:x,Epic:0.4,Legendary:0.2,Mythic:0.1,Ancient:0.01";
            try
            {
                // Odds takes a star count and a prefab name and gives a fraction per rarity.
                // Baseline values are percentages, so Magic:1 comes out as 0.01 with no stars.
                Dictionary<ItemRarity, double> odds = ProgressionLoot.Odds(0, "");
                Assert.Equal(0.01, odds[ItemRarity.Magic], 6);
                // Rare and Epic are both expected at zero before any boss key is set.
                Assert.Equal(0, odds[ItemRarity.Rare]);
                Assert.Equal(0, odds[ItemRarity.Epic]);
                // Ten stars raise Magic from 0.01 to 0.05.
                Assert.Equal(0.05, ProgressionLoot.Odds(10, "")[ItemRarity.Magic], 6);
                // A boss floor unlocks its rarity for that boss alone.
                Assert.Equal(0.05, ProgressionLoot.Odds(0, "gd_king(Clone)")[ItemRarity.Legendary], 6);
                // Eikthyr has no Legendary floor, so it stays at zero.
                Assert.Equal(0, ProgressionLoot.Odds(0, "Eikthyr")[ItemRarity.Legendary]);

                // Defeating Eikthyr unlocks Epic at a quarter of its 0.4% baseline, 0.001. Kill
                // counts of 1 for two bosses raise it to three quarters, and nine Eikthyr kills
                // give the full 0.004.
                world.SetGlobalKey("defeated_eikthyr");
                Assert.Equal(0.004 * 0.25, ProgressionLoot.Odds(0, "")[ItemRarity.Epic], 6);
                world.SetGlobalKey("anri_bosskills_eikthyr", "1");
                world.SetGlobalKey("anri_bosskills_bossasmodeus_tw", "1");
                Assert.Equal(0.004 * 0.75, ProgressionLoot.Odds(0, "")[ItemRarity.Epic], 6);
                world.SetGlobalKey("anri_bosskills_eikthyr", "9");
                Assert.Equal(0.004, ProgressionLoot.Odds(0, "")[ItemRarity.Epic], 6);

                // Ancient stays at zero at 20 stars until defeated_goblinking is set. It then
                // reads 0.10, far above its 0.01% baseline.
                Assert.Equal(0, ProgressionLoot.Odds(20, "")[ItemRarity.Ancient]);
                world.SetGlobalKey("defeated_goblinking");
                Assert.Equal(0.10, ProgressionLoot.Odds(20, "")[ItemRarity.Ancient], 6);
            }
            finally
            {
                Baseline.Value = saved;
            }
        }

        [Fact]
        public void PoolWeighsItemsByReachThroughSetsAndReferencesAndSkipsCycles()
        {
            Items(("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon), ("Shield", ItemDrop.ItemData.ItemType.Shield),
                ("Resin", ItemDrop.ItemData.ItemType.Material));
            // Gear lists itself as its third entry, a cycle. Only Shield comes out of the set, so
            // neither Resin, a material, nor the self-reference yields a candidate.
            LootRoller.ItemSets["Gear"] = new LootItemSet
            {
                Loot = new[] { new LootDrop { Item = "Shield" }, new LootDrop { Item = "Resin" }, new LootDrop { Item = "Gear" } }
            };
            // The top-level entry "Wolf" names this table, so its entries are expanded in place of
            // the reference.
            LootRoller.LootTables["Wolf"] = new List<LootTable> { Table(1, new LootDrop { Item = "Shield" }, new LootDrop { Item = "Club", Weight = 3 }) };
            var candidates = new List<LootDrop>();
            try
            {
                AccessTools.Method(typeof(ProgressionLoot), "ExpandPool").Invoke(null, new object[]
                {
                    new[] { new LootDrop { Item = "Club" }, new LootDrop { Item = "Gear" }, new LootDrop { Item = "Wolf", Weight = 2 } },
                    null, false, 1.0, candidates, new HashSet<string>(), ItemRarity.Epic
                });
            }
            finally
            {
                // Removed in finally so the shared static tables do not carry Gear or Wolf into
                // other tests.
                LootRoller.ItemSets.Remove("Gear");
                LootRoller.LootTables.Remove("Wolf");
            }
            // In twelfths: Club 1/4; Shield 1/4 of 1/3 in the set; the reference's scaled weights 2 and 4 share 1/2.
            Assert.Equal(new[] { "Club", "Shield", "Shield", "Club" }, candidates.Select(drop => drop.Item));
            // The weights in twelfths add to 3 + 1 + 2 + 4 = 10, not 12. The 2/12 left over is the
            // share of Gear's Resin and self entries, which yield nothing.
            Assert.Equal(new[] { 3, 1, 2, 4 }, candidates.Select(drop => (int)System.Math.Round(drop.Weight * 12)));
        }

        [Fact]
        public void LootOddsCommandPrintsTheOddsOrItsUsage()
        {
            var console = Make("Console", typeof(Terminal)).GetComponent<Terminal>();
            Assert.Equal("ProgressionLoot enabled=True, stars=10, prefab=Eikthyr: Ancient=0%, Mythic=0%, Legendary=0%, Epic=10%, Rare=2.5%, Magic=5%\n"
                + "Usage: lootodds [stars] [prefab]\n", Capture(() =>
                {
                    // With 10 and Eikthyr the command prints one line of percentages per rarity. A
                    // non-numeric star count prints the usage line instead.
                    console.TryRunCommand("lootodds 10 Eikthyr");
                    console.TryRunCommand("lootodds x");
                }));
        }
    }
}
