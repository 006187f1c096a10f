/*
 * Patches the game and the EPICLOOT_GUID plugin through Harmony at startup, but only when that
 * plugin is loaded. On scene setup it copies a source prefab's WearNTear damage modifiers, and
 * optionally its health, onto the enchanting-table prefab. While an enchanting table drops its
 * resources, a thread-static flag makes the upgrade-cost lookup return nothing for the level just
 * above a feature's default. Set-piece name lists lose their duplicates. When the AZU_GUID and
 * MUC_GUID plugins are also loaded, prefixes on the former's item-removal methods first take
 * network ownership of nearby chests holding a matching item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnchantTableChestFix
{
    /// <summary>
    /// Soft dependencies only make this plugin load after these when they are present. Awake checks
    /// each one at runtime and leaves features idle rather than failing.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(AZU_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MUC_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(EPICLOOT_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.enchanttablechestfix";
        public const string NAME = "EnchantTableChestFix";
        public const string VERSION = "1.3.0";

        /// <summary>
        /// Plugin GUIDs looked up in the chainloader to decide which patches to apply; none of them
        /// is required for this plugin to load.
        /// </summary>
        private const string AZU_GUID = "Azumatt.AzuCraftyBoxes";
        private const string MUC_GUID = "com.maxsch.valheim.MultiUserChest";
        private const string EPICLOOT_GUID = "randyknapp.mods.epicloot";

        /// <summary>
        /// Static so the static Harmony patch methods can log; assigned at the start of Awake.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> FallbackRange;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<bool> MatchChest;
        internal static ConfigEntry<string> SourcePrefab;
        internal static ConfigEntry<bool> CopyHealth;
        internal static ConfigEntry<bool> FixBaseLevelRefund;

        /// <summary>
        /// Each flag is set by its first warning, so a patch that keeps failing logs once for the
        /// life of the process instead of on every call.
        /// </summary>
        private static bool DurabilityWarned;
        private static bool RefundWarned;

        /// <summary>
        /// True only between the DropResources prefix and its postfix or finalizer on the same
        /// thread, and only when the dropping piece is an enchanting table. ThreadStatic keeps a
        /// refund on one thread from changing cost lookups on another.
        /// </summary>
        [ThreadStatic]
        private static bool _inTableRefund;

        /// <summary>
        /// Accessor for Container's private m_nview field, built once so ClaimChestsWhere can read
        /// it for every container without a reflection lookup per call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        private void Awake()
        {
            // All config entries are bound before the EPICLOOT_GUID check, so they exist in the
            // config file even when the plugin stays idle.
            Log = Logger;
            FallbackRange = Config.Bind(
                "General",
                "FallbackRange",
                30f,
                "Search radius (m) for chests to claim, used only if AzuCraftyBoxes' own "
                    + "Container Range cannot be read.");
            Verbose = Config.Bind(
                "General",
                "Verbose",
                false,
                "Log every chest that gets claimed.");
            MatchChest = Config.Bind(
                "TableDurability",
                "MatchChest",
                true,
                "Copy the damage resistances of a vanilla chest onto EpicLoot's enchanting table "
                    + "so poison clouds and the like cannot damage it.");
            SourcePrefab = Config.Bind(
                "TableDurability",
                "SourcePrefab",
                "piece_chest_wood",
                "Prefab whose WearNTear damage modifiers are copied.");
            CopyHealth = Config.Bind(
                "TableDurability",
                "CopyHealth",
                false,
                "Also copy the source prefab's WearNTear health.");
            FixBaseLevelRefund = Config.Bind(
                "TableRefund",
                "FixBaseLevelRefund",
                true,
                "When an enchanting table is deconstructed or destroyed, do not refund the cost of "
                    + "a feature's free starting level (EpicLoot 0.15.0 refunds Sacrifice level 1 "
                    + "although it is never paid).");

            // Without this plugin no patch is applied, including the ones that only touch the
            // game's own types.
            if (!Chainloader.PluginInfos.ContainsKey(EPICLOOT_GUID))
            {
                Log.LogInfo("EnchantTableChestFix idle: EpicLoot not loaded.");
                return;
            }

            var harmony = new Harmony(GUID);

            // Priority.Last makes this postfix run after other ZNetScene.Awake postfixes, so the
            // table's values are written after theirs.
            harmony.Patch(
                AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(
                    typeof(Plugin), nameof(MatchTableDurability))
                    {
                        priority = Priority.Last
                    });

            // The refund and dedupe patches do not need the other two plugins, so they are applied
            // before the early return below.
            PatchTableRefund(harmony);

            PatchSetPieceDedupe(harmony);

            // Both remaining plugins are needed for the chest-ownership prefixes; collecting the
            // missing ones lets the log name each one.
            var missing = new List<string>();
            foreach (string dependency in new[] { AZU_GUID, MUC_GUID })
            {
                if (!Chainloader.PluginInfos.ContainsKey(dependency))
                {
                    missing.Add(dependency);
                }
            }
            if (missing.Count > 0)
            {
                Log.LogInfo(
                    "EnchantTableChestFix: chest-removal fix idle without "
                        + string.Join(", ", missing)
                        + "; set-piece dedupe and table durability patch still active.");
                return;
            }
            Log.LogInfo(
                $"Detected AzuCraftyBoxes {Chainloader.PluginInfos[AZU_GUID].Metadata.Version}, "
                    + $"MultiUserChest {Chainloader.PluginInfos[MUC_GUID].Metadata.Version}, "
                    + $"EpicLoot {Chainloader.PluginInfos[EPICLOOT_GUID].Metadata.Version}.");

            // Looked up by name through reflection because that assembly is not referenced. If the
            // method is absent, neither removal prefix is installed.
            var remove = AccessTools.Method(
                "AzuCraftyBoxes.Compatibility.EpicLootCompat:RemoveExactItem");
            if (remove == null)
            {
                Log.LogWarning(
                    "AzuCraftyBoxes EpicLootCompat.RemoveExactItem not found; the mod's internals changed, fix disabled.");
                return;
            }
            harmony.Patch(remove,
                prefix: new HarmonyMethod(typeof(Plugin),
                    nameof(BeforeRemoveExactItem)));

            // The by-name removal is optional. If it is missing, only exact-item removals claim
            // chests, and the plugin still reports itself active.
            var removeByName = AccessTools.Method(
                "AzuCraftyBoxes.Compatibility.EpicLootCompat:RemoveItem");
            if (removeByName != null)
            {
                harmony.Patch(removeByName,
                    prefix: new HarmonyMethod(typeof(Plugin),
                        nameof(BeforeRemoveItemByName)));
            }
            Log.LogInfo($"{NAME} {VERSION} active: claiming chest ownership before enchanting-table removals.");
        }

        private static void PatchTableRefund(Harmony harmony)
        {
            // Both patches share one try. If the first throws, the DropResources patch is not
            // applied either. If only the second fails, the flag is never set, so the cost prefix
            // always lets the original run.
            try
            {
                harmony.Patch(
                    AccessTools.Method(
                        typeof(EpicLoot_UnityLib.EnchantingTableUpgrades),
                        nameof(EpicLoot_UnityLib.EnchantingTableUpgrades.GetUpgradeCost),
                        new[]
                        {
                            typeof(EpicLoot_UnityLib.EnchantingFeature),
                            typeof(int)
                        }),
                    prefix: new HarmonyMethod(
                        typeof(Plugin),
                        nameof(BeforeGetUpgradeCost)));

                // The postfix and the finalizer both clear the flag. The postfix runs after other
                // postfixes, and the finalizer also runs when DropResources throws, so a leftover
                // true cannot suppress costs outside a refund.
                harmony.Patch(
                    AccessTools.Method(typeof(Piece), nameof(Piece.DropResources)),
                    prefix: new HarmonyMethod(
                        typeof(Plugin),
                        nameof(BeforeTableRefund)),
                    postfix: new HarmonyMethod(
                        typeof(Plugin),
                        nameof(EndTableRefund))
                        {
                            priority = Priority.Last
                        },
                    finalizer: new HarmonyMethod(
                        typeof(Plugin),
                        nameof(EndTableRefund)));
            }
            catch (Exception exception)
            {
                WarnTableRefund("Table refund patch failed: " + exception.Message);
            }
        }

        private static void BeforeTableRefund(Piece __instance)
        {
            // Cleared first so that an exception in the check below can never leave the previous
            // call's value in place.
            _inTableRefund = false;
            try
            {
                // Set only when the config allows it and the dropping piece has an EnchantingTable
                // component; every other piece keeps normal costs.
                _inTableRefund = FixBaseLevelRefund.Value
                    && __instance.GetComponent<EpicLoot_UnityLib.EnchantingTable>() != null;
            }
            catch (Exception exception)
            {
                _inTableRefund = false;
                WarnTableRefund("Table refund scope failed: " + exception.Message);
            }
        }

        private static void EndTableRefund()
            => _inTableRefund = false;

        /// <summary>
        /// Returning false skips the original GetUpgradeCost and hands back __result instead.
        /// During a table refund, a call for exactly one level above the feature's default gets an
        /// empty cost list. For example, if GetDefaultFeatureLevel returns 0, level 1 yields no
        /// items, while level 2 runs the original.
        /// </summary>
        private static bool BeforeGetUpgradeCost(
            EpicLoot_UnityLib.EnchantingFeature feature,
            int level,
            ref List<EpicLoot_UnityLib.InventoryItemListElement> __result)
        {
            try
            {
                if (!_inTableRefund
                    || level != EpicLoot_UnityLib.EnchantingTable
                        .GetDefaultFeatureLevel(feature) + 1)
                {
                    return true;
                }

                if (Verbose.Value)
                {
                    Log.LogInfo(
                        $"Table refund: skipped free starting level {level} for {feature}.");
                }
                __result = new List<EpicLoot_UnityLib.InventoryItemListElement>();
                return false;
            }
            catch (Exception exception)
            {
                // On any error the original method runs, so a failure only loses the suppression
                // and never the normal cost.
                WarnTableRefund(
                    "Table refund suppression failed: " + exception.Message);
            }
            return true;
        }

        /// <summary>
        /// One RefundWarned flag covers every refund-related failure, so only the first of them is
        /// logged.
        /// </summary>
        private static void WarnTableRefund(string message)
        {
            if (RefundWarned)
            {
                return;
            }
            RefundWarned = true;
            Log.LogWarning(message);
        }

        /// <summary>
        /// Postfix of ZNetScene.Awake that overwrites the enchanting-table prefab's WearNTear
        /// damage modifiers with those of the prefab named by SourcePrefab. The change is made on
        /// the prefab, not on placed pieces.
        /// </summary>
        private static void MatchTableDurability()
        {
            if (!MatchChest.Value)
            {
                return;
            }
            try
            {
                var tablePrefab = ZNetScene.instance.GetPrefab("piece_enchantingtable");
                var table = tablePrefab != null
                    ? tablePrefab.GetComponent<WearNTear>() : null;
                var sourcePrefab = ZNetScene.instance.GetPrefab(SourcePrefab.Value);
                var source = sourcePrefab != null
                    ? sourcePrefab.GetComponent<WearNTear>() : null;
                // A misspelled SourcePrefab or a missing table prefab ends here with a single
                // warning, and nothing is changed.
                if (table == null || source == null)
                {
                    WarnTableDurability(
                        "Table durability: prefab or WearNTear missing for piece_enchantingtable or "
                            + SourcePrefab.Value + ".");
                    return;
                }

                table.m_damages = source.m_damages;
                if (CopyHealth.Value)
                {
                    table.m_health = source.m_health;
                }
                // Logs the table's resulting poison modifier, so the log shows the value it ended
                // up with.
                Log.LogInfo(
                    "Table durability: copied damage resistances"
                        + (CopyHealth.Value ? " and health" : "")
                        + " from " + SourcePrefab.Value
                        + " to piece_enchantingtable; poison="
                        + table.m_damages.m_poison + ".");
            }
            catch (Exception exception)
            {
                WarnTableDurability(
                    "Table durability copy failed: " + exception.Message);
            }
        }

        private static void WarnTableDurability(string message)
        {
            if (DurabilityWarned)
            {
                return;
            }
            DurabilityWarned = true;
            Log.LogWarning(message);
        }

        /// <summary>
        /// Harmony passes the patched method's first argument as __0; it is typed as object because
        /// that signature is not compiled against. A chest matches when it holds this exact
        /// ItemData, or a different instance with the same shared name, quality and variant.
        /// </summary>
        private static void BeforeRemoveExactItem(object __0)
        {
            var item = __0 as ItemDrop.ItemData;
            if (item == null)
            {
                return;
            }
            ClaimChestsWhere(inv =>
            {
                foreach (var held in inv.GetAllItems())
                {
                    if (ReferenceEquals(held, item))
                    {
                        return true;
                    }
                    if (held.m_shared.m_name == item.m_shared.m_name
                        && held.m_quality == item.m_quality
                        && held.m_variant == item.m_variant)
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Matches any stack whose shared name equals the string. A null, non-string or empty first
        /// argument claims nothing.
        /// </summary>
        private static void BeforeRemoveItemByName(object __0)
        {
            if (!(__0 is string name) || string.IsNullOrEmpty(name))
            {
                return;
            }
            ClaimChestsWhere(inv =>
            {
                foreach (var held in inv.GetAllItems())
                {
                    if (held.m_shared.m_name == name)
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Claims network ownership of each loaded Container that meets four conditions: it is
        /// within range of the local player, has a valid ZNetView, is not already owned here, and
        /// has an inventory that satisfies holds. The cheap checks come first, so inventories are
        /// searched only for nearby chests owned elsewhere.
        /// </summary>
        private static void ClaimChestsWhere(Func<Inventory, bool> holds)
        {
            var player = Player.m_localPlayer;
            // Without a local player there is no position to measure from, so nothing is claimed.
            if (player == null)
            {
                return;
            }

            float range = ReadAzuRange();
            var origin = player.transform.position;
            int claimed = 0;

            // Sorting is skipped because the order in which chests are claimed does not matter
            // here.
            foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(
                FindObjectsSortMode.None))
            {
                if (container == null)
                {
                    continue;
                }
                if (Vector3.Distance(container.transform.position, origin) > range)
                {
                    continue;
                }

                var nview = ContainerNView(container);
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                // Chests this client already owns need no claim and are not counted.
                if (nview.IsOwner())
                {
                    continue;
                }

                var inventory = container.GetInventory();
                if (inventory == null || !holds(inventory))
                {
                    continue;
                }

                // Every matching chest is claimed, not only the first one found.
                nview.ClaimOwnership();
                claimed++;

                if (Verbose.Value)
                {
                    Log.LogInfo($"Claimed ownership of {container.name} at {container.transform.position}");
                }
            }

            if (claimed > 0 && Verbose.Value)
            {
                Log.LogInfo($"Claimed {claimed} chest(s) before enchanting-table removal.");
            }
        }

        private static void PatchSetPieceDedupe(Harmony harmony)
        {
            var method = AccessTools.Method(
                "EpicLoot.ItemDataExtensions:GetMundaneSetPieces");
            if (method == null)
            {
                Log.LogWarning(
                    "EpicLoot ItemDataExtensions.GetMundaneSetPieces not found; set-piece dedupe disabled.");
                return;
            }
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(Plugin), nameof(DedupeSetPieces)));
            Log.LogInfo("Set-piece tooltip de-duplication active.");
        }

        /// <summary>
        /// Postfix that replaces the returned list with one keeping each name's first occurrence in
        /// order; for example, [A, B, A, C] becomes [A, B, C]. Null results and lists with fewer
        /// than two items are left untouched. A list with no duplicates is still replaced by a new,
        /// equal list.
        /// </summary>
        private static void DedupeSetPieces(ref List<string> __result)
        {
            if (__result == null || __result.Count < 2)
            {
                return;
            }
            var seen = new HashSet<string>();
            var unique = new List<string>(__result.Count);
            foreach (string name in __result)
            {
                if (seen.Add(name))
                {
                    unique.Add(name);
                }
            }
            __result = unique;
        }

        /// <summary>
        /// Reads the AZU_GUID plugin's static mRange config entry by reflection and adds 1 m to it.
        /// If the type, the field or its value cannot be read, or anything throws, FallbackRange
        /// plus 1 is used instead; the default of 30 gives 31.
        /// </summary>
        private static float ReadAzuRange()
        {
            try
            {
                var field = AccessTools.TypeByName(
                    "AzuCraftyBoxes.AzuCraftyBoxesPlugin")?.GetField(
                    "mRange", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field?.GetValue(null) is ConfigEntry<float> range)
                {
                    return range.Value + 1f;
                }
            }
            catch (Exception)
            {
            }
            return FallbackRange.Value + 1f;
        }
    }
}
