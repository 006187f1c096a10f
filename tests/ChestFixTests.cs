/*
 * Tests the enchanting-table and chest plug-in together with the Epic Loot and box plug-in code it
 * works on. Waking the net scene copies a source prefab's damage resistances, and health only on
 * request, onto the table. A table's refund leaves out the free starting level, and that level is
 * priced at nothing only while a table drops its resources. Nearby chests owned by another peer
 * are claimed before items are taken from them, and an item set's pieces are listed. The plug-in's
 * config entries are static and shared by every test, so each test puts back any value it changes.
 * Chests are owned by peer 2, so a claim shows as IsOwner turning true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AzuCraftyBoxes;
using AzuCraftyBoxes.Compatibility;
using EpicLoot;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ChestFix = EnchantTableChestFix.Plugin;

namespace Tests
{
    public class ChestFixTests : World
    {
        /// <summary>
        /// Written by the PriceDuringDrop postfix and read back by the pricing test. It is static
        /// because Harmony calls the postfix as a static method, with no test instance.
        /// </summary>
        private static int s_costDuringDrop;

        /// <summary>
        /// Each call builds a fresh scene holding the given prefabs, so calling it twice wakes a
        /// scene twice.
        /// </summary>
        private void WakeScene(params GameObject[] prefabs)
        {
            GameObject scene = Prefab("_NetScene");
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            // ZNetScene.Awake copies m_prefabs into its name lookup. The scene must wake only
            // after the list is filled, and this SetActive call is what wakes it.
            scene.SetActive(true);
        }

        [Fact]
        public void TableTakesTheSourceResistancesHealthOnlyWhenAskedAndOneWarningForAMissingSource()
        {
            GameObject table = Prefab("piece_enchantingtable", typeof(WearNTear));
            GameObject chest = Prefab("piece_chest_wood", typeof(WearNTear));
            chest.GetComponent<WearNTear>().m_damages.m_poison = HitData.DamageModifier.Immune;
            chest.GetComponent<WearNTear>().m_health = 400f;
            // The default source is the wood chest. Waking copies its Immune poison modifier and
            // logs the copy, while the table keeps its own health of 100 because CopyHealth is
            // off.
            Assert.Contains("Table durability: copied damage resistances from piece_chest_wood to piece_enchantingtable; poison=Immune.",
                Capture(() => WakeScene(table, chest)));
            Assert.Equal(HitData.DamageModifier.Immune, table.GetComponent<WearNTear>().m_damages.m_poison);
            Assert.Equal(100f, table.GetComponent<WearNTear>().m_health);

            // Set back right after use, since the entry is static and later tests would otherwise
            // see the changed value.
            ChestFix.CopyHealth.Value = true;
            Capture(() => WakeScene(table, chest));
            ChestFix.CopyHealth.Value = false;
            Assert.Equal(400f, table.GetComponent<WearNTear>().m_health);

            ChestFix.SourcePrefab.Value = "piece_missing";
            // Two wakes with an unknown source must log the missing-prefab warning once, not once
            // per wake.
            string missing = Capture(() =>
            {
                WakeScene(table, chest);
                WakeScene(table, chest);
            });
            ChestFix.SourcePrefab.Value = "piece_chest_wood";
            Assert.Single(Regex.Matches(missing, "Warning:EnchantTableChestFix] Table durability: prefab or WearNTear missing"));
        }

        /// <summary>
        /// Collects every ItemDrop in the scene, not only this piece's, as "name xstack". Each drop
        /// is destroyed so the next call starts clean. FindObjectsByType returns an array, so
        /// destroying inside the Select, which ToList forces, is fine.
        /// </summary>
        private static List<string> Dropped(Piece piece)
        {
            piece.DropResources();
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(drop =>
            {
                Object.Destroy(drop.gameObject);
                return drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack;
            }).ToList();
        }

        [Fact]
        public void TableRefundSkipsOnlyTheFreeStartingLevelWhileTheFixIsOn()
        {
            // With the fix on, raising Sacrifice to level 2 refunds only dust x10.
            GameObject table = Make("piece_enchantingtable(Clone)", typeof(Piece), typeof(EnchantingTable));
            table.GetComponent<EnchantingTable>().SetFeatureLevel(EnchantingFeature.Sacrifice, 2);
            Assert.Equal(new[] { "$item_dustmagic x10" }, Dropped(table.GetComponent<Piece>()));

            // With FixBaseLevelRefund off, the refund also holds dust x5 and 5 of each of four
            // other magic materials. These are the entries the fix leaves out.
            ChestFix.FixBaseLevelRefund.Value = false;
            List<string> unfixed = Dropped(table.GetComponent<Piece>());
            ChestFix.FixBaseLevelRefund.Value = true;
            Assert.Equal(new[] { "$item_dustmagic x5", "$item_dustmagic x10", "$item_shardmagic x5", "$item_essencemagic x5",
                "$item_reagentmagic x5", "$item_runestonemagic x5" }, unfixed);
        }

        /// <summary>
        /// Harmony postfix on Piece.DropResources. It records the total stack of Sacrifice level
        /// 1's upgrade cost at the moment a drop runs.
        /// </summary>
        private static void PriceDuringDrop()
        {
            s_costDuringDrop = EnchantingTableUpgrades.GetUpgradeCost(EnchantingFeature.Sacrifice, 1).Sum(cost => cost.Item.m_stack);
        }

        [Fact]
        public void FreeLevelIsPricedAtNothingOnlyWhileATableDropsItsResources()
        {
            var harmony = new Harmony("tests.price");
            harmony.Patch(AccessTools.Method(typeof(Piece), "DropResources"), postfix: new HarmonyMethod(typeof(ChestFixTests), nameof(PriceDuringDrop)));
            try
            {
                // A workbench drop sees the usual price of 5 and an enchanting table's drop sees
                // 0, so the free-level price applies only during a table's drop.
                Make("piece_workbench", typeof(Piece)).GetComponent<Piece>().DropResources();
                Assert.Equal(5, s_costDuringDrop);
                Make("piece_enchantingtable", typeof(Piece), typeof(EnchantingTable)).GetComponent<Piece>().DropResources();
                Assert.Equal(0, s_costDuringDrop);
            }
            finally
            {
                // Unpatching in finally keeps the postfix out of later tests even when an
                // assertion fails.
                harmony.UnpatchAll(harmony.Id);
            }
            // Called directly, outside any drop, the price is back to 5.
            PriceDuringDrop();
            Assert.Equal(5, s_costDuringDrop);
        }

        /// <summary>
        /// Makes a chest at x = distance holding one stack of 10 of the item at the given quality.
        /// It is owned by peer 2, not by LocalPeer (1), so it starts out foreign.
        /// </summary>
        private ZNetView Chest(string name, float distance, int quality = 1, string item = "$item_dustmagic")
        {
            GameObject chest = Make(name, typeof(ZNetView), typeof(Container));
            chest.transform.position = new Vector3(distance, 0, 0);
            var held = new ItemDrop.ItemData { m_stack = 10, m_quality = quality };
            held.m_shared.m_name = item;
            chest.GetComponent<Container>().GetInventory().AddItem(held);
            chest.GetComponent<ZNetView>().m_owner = 2;
            return chest.GetComponent<ZNetView>();
        }

        [Fact]
        public void ExactRemovalClaimsTheNearForeignChestsThatHoldTheItemBeforeTakingIt()
        {
            Player.m_localPlayer = Make("Player", typeof(Player)).GetComponent<Player>();
            ZNetView near = Chest("near", 5f), far = Chest("far", 40f), other = Chest("other", 3f, 1, "$item_resin");
            // The item passed in belongs to the far chest, yet the near chest holding the same
            // item is claimed and gives up the 3 (10 to 7). The resin chest holds no match, and
            // the far chest at 40 is beyond range; neither is claimed.
            EpicLootCompat.RemoveExactItem(far.GetComponent<Container>().GetInventory().GetAllItems()[0], 3);
            Assert.True(near.IsOwner());
            Assert.False(other.IsOwner());
            Assert.False(far.IsOwner());
            Assert.Equal(7, near.GetComponent<Container>().GetInventory().GetAllItems()[0].m_stack);
        }

        /// <summary>
        /// Returns the chest names from each "Claimed ownership of" line of the captured output, in
        /// the order they were logged.
        /// </summary>
        private static string[] Claimed(System.Action removal)
        {
            return Regex.Matches(Capture(removal), "Claimed ownership of (\\S+) at").Select(match => match.Groups[1].Value).ToArray();
        }

        [Fact]
        public void ClaimsOnlyValidUnownedChestsWithinRangePlusOneThatHoldAMatch()
        {
            ChestFix.Verbose.Value = true;
            // Saved because the test later sets the box plug-in's range to null.
            BepInEx.Configuration.ConfigEntry<float> range = AzuCraftyBoxesPlugin.mRange;
            try
            {
                Player.m_localPlayer = Make("Player", typeof(Player)).GetComponent<Player>();
                var wanted = new ItemDrop.ItemData();
                wanted.m_shared.m_name = "$item_dustmagic";
                // By the test's name, the limit is the box plug-in's range plus one: edge at 20.5
                // lies inside it and beyond at 21.5 outside.
                Chest("edge", 20.5f);
                Chest("beyond", 21.5f);
                // invalid fails IsValid and mine is already owned locally. quality2 holds quality
                // 2, unlike the quality 1 wanted item, so exact removal claims none of the three.
                Chest("invalid", 1f).m_valid = false;
                Chest("mine", 1f).m_owner = ZNetView.LocalPeer;
                Chest("quality2", 1f, 2);
                Assert.Equal(new[] { "edge" }, Claimed(() => EpicLootCompat.RemoveExactItem(wanted, 0)));
                // An empty name matches no chest, so nothing is claimed.
                Assert.Empty(Claimed(() => EpicLootCompat.RemoveItem("", 1)));

                // Without the box plug-in's range, FallbackRange (30) + 1 counts.
                Chest("fallback", 30.5f);
                Chest("past", 31.5f);
                // With mRange null, 30 + 1 applies. beyond (21.5) and fallback (30.5) now count
                // and past (31.5) does not. edge is already owned from the earlier claim. quality2
                // counts because removal by name ignores quality.
                AzuCraftyBoxesPlugin.mRange = null;
                Assert.Equal(new[] { "beyond", "quality2", "fallback" },
                    Claimed(() => AccessTools.Method(typeof(ChestFix), "BeforeRemoveItemByName").Invoke(null, new object[] { "$item_dustmagic" })));

                // Without a local player, no chest is claimed.
                Player.m_localPlayer = null;
                Assert.Empty(Claimed(() => EpicLootCompat.RemoveItem("$item_dustmagic", 1)));
            }
            finally
            {
                // Restored so later tests see the box plug-in's range again.
                AzuCraftyBoxesPlugin.mRange = range;
                ChestFix.Verbose.Value = false;
            }
        }

        [Fact]
        public void SetPiecesNameEachPieceOnceInOrder()
        {
            var objectDB = Make("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            foreach (string name in new[] { "$item_helmet_troll", "$item_chest_troll", "$item_helmet_troll" })
            {
                GameObject piece = Prefab(name, typeof(ItemDrop));
                piece.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
                piece.GetComponent<ItemDrop>().m_itemData.m_shared.m_setName = "TrollLeather";
                objectDB.m_items.Add(piece);
            }
            // The set's pieces come in first-seen order, and the repeated helmet appears once.
            Assert.Equal(new[] { "$item_helmet_troll", "$item_chest_troll" }, ItemDataExtensions.GetMundaneSetPieces("TrollLeather"));
        }
    }
}
