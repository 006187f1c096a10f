/*
 * Replaces the equipment part of a creature's EpicLoot drop with one roll against
 * world-progression odds. A prefix on CharacterDrop.OnDeath records the dying creature in the
 * thread-static `current`, and the hooks around EpicLootDropsHelper.OnCharacterDeath raise
 * `creatureRollDepth`. The LootRoller.RollLootTableAndSpawnObjects prefix takes over only while
 * both are set. It rolls the normal tables, strips the equipment, and once per kill picks a rarity
 * top-down from Odds. AddEquipment then reruns EpicLoot's roll on a weighted candidate pool, with
 * `forced` making the RollItemRarity and SelectDropType prefixes return fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace GatedLootUnidentified
{
    internal static partial class ProgressionLoot
    {
        private static readonly Type OutputType = AccessTools.Inner(typeof(LootRoller), "LootOutput");
        /// <summary>
        /// Listed from highest to lowest: this order is the top-down roll order in
        /// RollCreatureInner, and membership here is what Rarity() accepts as a valid config
        /// rarity.
        /// </summary>
        private static readonly ItemRarity[] Rarities = { ItemRarity.Ancient, ItemRarity.Mythic, ItemRarity.Legendary, ItemRarity.Epic, ItemRarity.Rare, ItemRarity.Magic };
        /// <summary>
        /// Apply replaces a stored BossFloors value that equals this exact string with
        /// DefaultBossFloors; any other user value is left alone.
        /// </summary>
        private const string PreviousBossFloors = "Eikthyr:Epic:0.10,gd_king:Legendary:0.05,Bonemass:Legendary:0.07,Dragon:Legendary:0.10,GoblinKing:Legendary:0.15,SeekerQueen:Legendary:0.20,Fader:Legendary:0.50";
        private const string DefaultBossFloors = "Eikthyr:Epic:0.10,gd_king:Legendary:0.05,Bonemass:Legendary:0.07,Dragon:Legendary:0.10,GoblinKing:Legendary:0.15,SeekerQueen:Legendary:0.20,Fader:Legendary:0.50,BossAsmodeus_TW:Epic:0.05,BossSvalt_TW:Epic:0.05,BossVrykolathas_TW:Legendary:0.02";
        /// <summary>
        /// Same exact-match replacement as the floors string, applied to the Unlocks entry.
        /// </summary>
        private const string PreviousUnlocks = "Epic:defeated_eikthyr:Eikthyr,Legendary:defeated_gdking:gd_king,Mythic:defeated_bonemass:Bonemass,Ancient:defeated_goblinking:GoblinKing";
        private const string DefaultUnlocks = "Epic:defeated_eikthyr:Eikthyr|BossAsmodeus_TW,Legendary:defeated_gdking:gd_king|BossSvalt_TW,Mythic:defeated_bonemass:Bonemass|BossVrykolathas_TW,Ancient:defeated_goblinking:GoblinKing";
        private static ConfigEntry<bool> enabled, verbose;
        private static ConfigEntry<string> baseline, unlocks, floors;
        private static ConfigEntry<float> growthStart, growthPerKill, starBase, apexChance;
        private static ConfigEntry<int> apexStars;
        /// <summary>
        /// Thread-static per-kill state; each prefix saves the old value and its postfix restores
        /// it, so a kill nested inside another kill's handling gets the outer state back
        /// afterwards.
        /// </summary>
        [ThreadStatic] private static Kill current;
        /// <summary>
        /// Non-null only inside AddEquipment's nested roll, where it makes ForceRarity and
        /// ForceEquipment skip EpicLoot's own choice.
        /// </summary>
        [ThreadStatic] private static ItemRarity? forced;
        /// <summary>
        /// Greater than zero only while inside EpicLootDropsHelper.OnCharacterDeath; RollCreature
        /// does nothing at depth zero, so loot rolled outside a creature death is untouched.
        /// </summary>
        [ThreadStatic] private static int creatureRollDepth;

        internal static void Apply(Harmony harmony, ConfigFile config)
        {
            enabled = config.Bind("ProgressionLoot", "Enabled", true, Plugin.Synced("Replace creature magic equipment rolls with world progression odds."));
            baseline = config.Bind("ProgressionLoot", "Baseline", "Magic:1,Rare:0.5,Epic:0.25,Legendary:0.2,Mythic:0.1,Ancient:0.01", Plugin.Synced("Rarity:percent pairs."));
            unlocks = config.Bind("ProgressionLoot", "Unlocks", DefaultUnlocks, Plugin.Synced("Rarity:globalkey:bossPrefab entries; separate multiple boss prefabs with | to sum their growth kill counters."));
            if (string.Equals(unlocks.Value, PreviousUnlocks, StringComparison.Ordinal)) { unlocks.Value = DefaultUnlocks; Plugin.Log.LogInfo("ProgressionLoot: migrated default Unlocks to include Monstrum miniboss growth."); }
            growthStart = config.Bind("ProgressionLoot", "GrowthStart", 0.25f, Plugin.Synced("Starting multiplier for unlocked rarities."));
            growthPerKill = config.Bind("ProgressionLoot", "GrowthPerKill", 0.25f, Plugin.Synced("Multiplier added per recorded boss kill, capped at one."));
            starBase = config.Bind("ProgressionLoot", "StarBase", 5f, Plugin.Synced("Multiplier per ten stars."));
            apexStars = config.Bind("ProgressionLoot", "ApexStars", 20, Plugin.Synced("Stars required for the Ancient floor."));
            apexChance = config.Bind("ProgressionLoot", "ApexAncientChance", 0.10f, Plugin.Synced("Ancient probability floor when unlocked and at apex stars."));
            floors = config.Bind("ProgressionLoot", "BossFloors", DefaultBossFloors, Plugin.Synced("BossPrefab:rarity:chance entries; a floor bypasses that rarity's unlock for that boss only."));
            if (string.Equals(floors.Value, PreviousBossFloors, StringComparison.Ordinal))
            { floors.Value = DefaultBossFloors; Plugin.Log.LogInfo("ProgressionLoot: migrated default BossFloors to include Monstrum altar bosses."); }
            verbose = config.Bind("ProgressionLoot", "Verbose", false, "Log probabilities and result once per creature kill.");
            // The patches depend on this call order at runtime: OnDeath sets `current`, then
            // OnCharacterDeath raises the depth, and only then does the table-roll prefix act.
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"), new HarmonyMethod(typeof(ProgressionLoot), "BeginKill"), postfix: new HarmonyMethod(typeof(ProgressionLoot), "EndKill"));
            harmony.Patch(Method("RollLootTableAndSpawnObjects", typeof(List<LootTable>), typeof(int), typeof(string), typeof(Vector3), typeof(bool)), new HarmonyMethod(typeof(ProgressionLoot), "RollCreature"));
            harmony.Patch(AccessTools.Method(typeof(EpicLootDropsHelper), "OnCharacterDeath", new[] { typeof(string), typeof(int), typeof(Vector3), typeof(bool) }), new HarmonyMethod(typeof(ProgressionLoot), "BeginCreatureRoll"), postfix: new HarmonyMethod(typeof(ProgressionLoot), "EndCreatureRoll"));
            harmony.Patch(Method("RollItemRarity"), new HarmonyMethod(typeof(ProgressionLoot), "ForceRarity"));
            harmony.Patch(Method("SelectDropType"), new HarmonyMethod(typeof(ProgressionLoot), "ForceEquipment"));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"), postfix: new HarmonyMethod(typeof(ProgressionLoot), "RegisterCommand"));
        }
        /// <summary>
        /// With no types given, the method is looked up by name alone instead of by signature.
        /// </summary>
        private static MethodInfo Method(string name, params Type[] types) { return AccessTools.Method(typeof(LootRoller), name, types.Length == 0 ? null : types); }
        /// <summary>
        /// Strips the "(Clone)" suffix Unity adds to instantiated objects, so "Eikthyr(Clone)"
        /// compares equal to the config name "Eikthyr".
        /// </summary>
        private static string Clean(string prefab) { return (prefab ?? "").Replace("(Clone)", "").Trim(); }
        private static void BeginKill(CharacterDrop __instance, out Kill __state)
        {
            __state = current;
            var creature = __instance.GetComponent<Character>();
            // Level 1 counts as 0 stars. When disabled or no Character is found, `current` keeps
            // its previous value rather than being cleared.
            if (enabled.Value && creature != null) current = new Kill { Prefab = Clean(creature.gameObject.name), Stars = creature.GetLevel() - 1 };
        }
        private static void EndKill(Kill __state) { current = __state; }
        private static void BeginCreatureRoll(out int __state) { __state = creatureRollDepth; creatureRollDepth++; }
        private static void EndCreatureRoll(int __state) { creatureRollDepth = __state; }
        /// <summary>
        /// Uses the invariant culture so "0.10" parses the same on any locale; NaN and infinities
        /// count as failures.
        /// </summary>
        private static bool Number(string value, out double result) { return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && !double.IsNaN(result) && !double.IsInfinity(result); }
        /// <summary>
        /// Case-insensitive; a name that parses but is not in Rarities is rejected.
        /// </summary>
        private static bool Rarity(string value, out ItemRarity result) { return Enum.TryParse(value.Trim(), true, out result) && Rarities.Contains(result); }
        private static double Clamp(double value) { return double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value)); }
        /// <summary>
        /// Entries without exactly three colon-separated parts are skipped; a later entry for the
        /// same rarity overwrites an earlier one. Each value keeps the whole split array: rarity,
        /// global key, boss list.
        /// </summary>
        private static Dictionary<ItemRarity, string[]> UnlockMap() { var result = new Dictionary<ItemRarity, string[]>(); foreach (string item in (unlocks.Value ?? "").Split(',')) { string[] part = item.Split(':'); ItemRarity rarity; if (part.Length == 3 && Rarity(part[0], out rarity)) result[rarity] = part; } return result; }
        /// <summary>
        /// Boss prefabs are separated by "|", trimmed, with empty names dropped.
        /// </summary>
        private static IEnumerable<string> UnlockPrefabs(string[] parts) { return parts[2].Split('|').Select(p => p.Trim()).Where(p => p.Length > 0); }
        /// <summary>
        /// The key is lowercased before lookup; before ZoneSystem exists no key counts as set.
        /// </summary>
        private static bool UnlockKeySatisfied(string[] parts) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(parts[1].Trim().ToLowerInvariant()); }
        internal static bool BossUniqueUnlocked(ItemRarity rarity, string prefab)
        {
            // Magic and Rare are never gated here; other rarities pass if they have no unlock
            // entry, if the world key is set, or if this boss is one of the entry's listed
            // prefabs.
            if (rarity == ItemRarity.Magic || rarity == ItemRarity.Rare) return true;
            string[] parts;
            return !UnlockMap().TryGetValue(rarity, out parts) || UnlockKeySatisfied(parts) || UnlockPrefabs(parts).Any(p => string.Equals(Clean(p), Clean(prefab), StringComparison.OrdinalIgnoreCase));
        }
        internal static Dictionary<ItemRarity, double> Odds(int stars, string prefab)
        {
            // Every rarity starts at zero, so one missing from Baseline can only gain a chance
            // through a floor or the Ancient apex rule.
            var odds = Rarities.ToDictionary(r => r, r => 0.0); string[] parts; double value;
            // Config values are percents: "Rare:0.5" becomes 0.005; negative values become 0.
            foreach (string item in baseline.Value.Split(',')) { var part = item.Split(':'); ItemRarity rarity; if (part.Length == 2 && Rarity(part[0], out rarity) && Number(part[1], out value)) odds[rarity] = Math.Max(0, value / 100.0); }
            var map = UnlockMap();
            var floorOdds = new Dictionary<ItemRarity, double>();
            // Only floor entries for this prefab are kept; duplicates for one rarity keep the
            // largest, and each value is clamped to 0..1.
            foreach (string item in floors.Value.Split(',')) { var part = item.Split(':'); ItemRarity rarity; double p; if (part.Length == 3 && string.Equals(part[0].Trim(), Clean(prefab), StringComparison.OrdinalIgnoreCase) && Rarity(part[1], out rarity) && Number(part[2], out p)) { double old; floorOdds[rarity] = Math.Max(floorOdds.TryGetValue(rarity, out old) ? old : 0, Clamp(p)); } }
            var result = new Dictionary<ItemRarity, double>();
            foreach (ItemRarity rarity in Rarities)
            {
                bool unlocked = true; double factor = 1;
                // Kill counts come from valued global keys "anri_bosskills_<boss>", summed over
                // every listed boss. With defaults, Epic with 2 Eikthyr kills and 1
                // BossAsmodeus_TW kill gives 0.25 + 0.25 × 3 = 1.0, which is the cap.
                if (map.TryGetValue(rarity, out parts)) { unlocked = UnlockKeySatisfied(parts); double kills = 0; if (ZoneSystem.instance != null) foreach (string boss in UnlockPrefabs(parts)) { string text; int count; if (ZoneSystem.instance.GetGlobalKey("anri_bosskills_" + boss.ToLowerInvariant(), out text) && int.TryParse(text, out count)) kills += count; } factor = Clamp(growthStart.Value + growthPerKill.Value * kills); }
                // A floor for this boss unlocks the rarity even without the world key, but the
                // growth factor still scales its base chance.
                unlocked |= floorOdds.ContainsKey(rarity);
                // Stars scale by StarBase^(stars/10): with Epic 0.25% (0.0025), factor 0.5 and 10
                // stars at base 5, the chance is 0.0025 × 0.5 × 5 = 0.00625, or 0.625%. The result
                // is clamped to 1.
                double chance = unlocked ? Clamp(odds[rarity] * factor * Math.Pow(Math.Max(0, starBase.Value), stars / 10.0)) : 0;
                // At or above ApexStars, an unlocked Ancient never falls below ApexAncientChance.
                if (rarity == ItemRarity.Ancient && unlocked && stars >= apexStars.Value) chance = Math.Max(chance, Clamp(apexChance.Value));
                // Floors apply last, so a boss floor holds regardless of stars or growth.
                if (floorOdds.TryGetValue(rarity, out double floor)) chance = Math.Max(chance, floor);
                result[rarity] = chance;
            }
            return result;
        }
        private static string Table(Dictionary<ItemRarity, double> odds)
        {
            // Shows each chance as a percent with up to four decimals, in top-down rarity order.
            return string.Join(", ", Rarities.Select(r => r + "=" + (odds[r] * 100.0).ToString("0.####", CultureInfo.InvariantCulture) + "%"));
        }
        private static void RegisterCommand()
        {
            new Terminal.ConsoleCommand("lootodds", "[stars] [prefab] Show world progression probabilities (independent top-down rolls)", args =>
            {
                // args[0] is the command word; with no arguments stars is 0 and the prefab is
                // empty, so no boss floor matches.
                int stars = 0; if (args.Length > 1 && !int.TryParse(args[1], out stars)) { args.Context.AddString("Usage: lootodds [stars] [prefab]"); return; }
                string prefab = args.Length > 2 ? args[2] : "";
                // Prints each rarity's own chance, not the effective top-down probability, which
                // shrinks for lower rarities.
                args.Context.AddString(string.Format("ProgressionLoot enabled={0}, stars={1}, prefab={2}: {3}", enabled.Value, stars, prefab, Table(Odds(stars, prefab))));
            });
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips EpicLoot's rarity roll and uses the forced
        /// value; outside AddEquipment the original runs.
        /// </summary>
        private static bool ForceRarity(ref ItemRarity __result) { if (!forced.HasValue) return true; __result = forced.Value; return false; }
        private static bool ForceEquipment(ref LootDropType __result) { if (!forced.HasValue) return true; __result = LootDropType.Equipment; return false; }
        /// <summary>
        /// Equipment means unidentified items, or magic items of a type EpicLoot allows (&amp;&amp;
        /// binds before ||).
        /// </summary>
        private static bool Equipment(ItemDrop.ItemData item) { return item.IsUnidentified() || item.IsMagic() && EpicLoot.EpicLoot.IsAllowedMagicItemType(item); }
        private static bool RollCreature(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, bool allowBonusRolls, ref List<GameObject> __result)
        {
            // Runs the original unless a tracked, enabled kill is inside OnCharacterDeath and the
            // object name matches the recorded prefab.
            if (current == null || creatureRollDepth == 0 || !enabled.Value || !string.Equals(objectName, current.Prefab, StringComparison.OrdinalIgnoreCase)) return true;
            // Any exception returns true, so EpicLoot's normal roll and spawn still happen for
            // this call.
            try { return RollCreatureInner(lootTables, level, objectName, dropPoint, allowBonusRolls, ref __result); }
            catch (Exception exception) { Plugin.Log.LogWarning("ProgressionLoot failed for " + objectName + ", falling back to EpicLoot's roll: " + exception); return true; }
        }
        private static bool RollCreatureInner(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, bool allowBonusRolls, ref List<GameObject> __result)
        {
            var output = AccessTools.Method(OutputType, "ForItems").Invoke(null, null);
            // Rolls the creature's tables into the output object without spawning, using
            // EpicLoot's internal method through reflection.
            Method("RollLootTableInternal", typeof(IEnumerable<LootTable>), typeof(int), typeof(string), typeof(Vector3), OutputType, typeof(bool)).Invoke(null, new object[] { lootTables, level, objectName, dropPoint, output, allowBonusRolls });
            var items = (List<ItemDrop.ItemData>)AccessTools.Field(OutputType, "Items").GetValue(output);
            // All equipment from the normal roll is dropped; equipment for this kill comes only
            // from the progression roll below.
            items.RemoveAll(Equipment);
            // The table roll can run more than once per kill; Processed limits the progression
            // roll to the first call, while non-equipment items pass through every call.
            if (!current.Processed)
            {
                current.Processed = true;
                Dictionary<ItemRarity, double> odds = Odds(current.Stars, current.Prefab);
                ItemRarity? result = null;
                foreach (ItemRarity rarity in Rarities)
                    if (UnityEngine.Random.value < odds[rarity]) { result = rarity; break; }
                // The extra item is written into the same output object, so it is spawned along
                // with the rest.
                if (result.HasValue) AddEquipment(lootTables, level, objectName, dropPoint, output, result.Value);
                if (verbose.Value) Plugin.Log.LogInfo(string.Format("ProgressionLoot prefab={0}, stars={1}, {2}, result={3}", current.Prefab, current.Stars, Table(odds), result == null ? "none" : result.ToString()));
            }
            // The prefix returns false, so the caller receives these spawned objects instead of
            // EpicLoot's.
            __result = new List<GameObject>();
            foreach (ItemDrop.ItemData item in items)
            {
                GameObject gameObject = LootRoller.SpawnLootForDrop(item.m_dropPrefab, dropPoint, true);
                var drop = gameObject.GetComponent<ItemDrop>();
                // Replaces the spawned prefab's default data with the rolled item, then Save is
                // called so that data is stored with the drop.
                drop.m_itemData = item;
                AccessTools.Method(typeof(ItemDrop), "Save").Invoke(drop, null);
                __result.Add(gameObject);
            }
            return false;
        }
        /// <summary>
        /// Rolls one item of the given rarity from everything the creature's own tables can reach,
        /// each candidate weighted by its reach probability, through EpicLoot's own roll with the
        /// rarity and equipment type forced; with no candidate nothing is added.
        /// </summary>
        private static void AddEquipment(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, object output, ItemRarity rarity)
        {
            var candidates = new List<LootDrop>();
            // Each table is walked from reach probability 1 with unscaled weights and a fresh
            // cycle guard; candidates from all tables go into one list.
            foreach (LootTable table in lootTables) ExpandPool(table.Loot, null, false, 1.0, candidates, new HashSet<string>(), rarity);
            if (candidates.Count == 0) return;
            // One drop, picked among the candidates by their weights.
            var pool = new List<LootTable> { new LootTable { Drops = new[] { new[] { 1f, 1f } }, Loot = candidates.ToArray() } };
            // The finally block clears `forced` even if the roll throws, so later rolls are not
            // stuck on this rarity. Bonus rolls are off so exactly one drop is made.
            forced = rarity;
            try { Method("RollLootTableInternal", typeof(IEnumerable<LootTable>), typeof(int), typeof(string), typeof(Vector3), OutputType, typeof(bool)).Invoke(null, new object[] { pool, level, objectName, dropPoint, output, false }); }
            finally { forced = null; }
        }
        /// <summary>
        /// One per creature death; Processed flips after the first progression roll for that death.
        /// </summary>
        private sealed class Kill { internal string Prefab; internal int Stars; internal bool Processed; }
        /// <summary>
        /// Walks nested pools and records each eligible leaf with its reach probability, the
        /// product of weight/total at every level. Example: A weight 3 and set S weight 1, where S
        /// holds B and C at weight 1 each, gives A 0.75, B 0.125, C 0.125.
        /// </summary>
        private static void ExpandPool(LootDrop[] entries, LootScalingContext scaling, bool scaleWeights, double probability, List<LootDrop> candidates, HashSet<string> path, ItemRarity rarity)
        {
            if (entries == null) return;
            // Referenced tables use weights scaled by the reference's loot steps; item sets and
            // the top level use raw weights, and negative weights count as 0.
            double total = entries.Sum(x => x == null ? 0 : Math.Max(0f, scaleWeights ? LootScalingMath.ScaledWeight(x, scaling?.LootSteps ?? 0) : x.Weight));
            // An empty or all-zero pool contributes nothing.
            if (total <= 0) return;
            foreach (LootDrop original in entries)
            {
                if (original == null || string.IsNullOrEmpty(original.Item)) continue;
                double weight = Math.Max(0f, scaleWeights ? LootScalingMath.ScaledWeight(original, scaling?.LootSteps ?? 0) : original.Weight);
                if (weight <= 0) continue;
                float[] raritySelection = new float[Rarities.Length];
                // The selection array puts all weight on the requested rarity's slot, indexed by
                // its enum value.
                raritySelection[(int)rarity] = 100;
                var drop = new LootDrop { Item = original.Item, Rarity = raritySelection, RarityItems = original.RarityItems };
                // When rarity-specific items exist, ResolveRarityItem may replace drop.Item using
                // the forced selection.
                if (drop.RarityItems != null && drop.RarityItems.Count > 0) Method("ResolveRarityItem").Invoke(null, new object[] { drop, 0f });
                string item = drop.Item;
                // Cycle guard: an item already on the current chain is skipped; the finally
                // removes it, so siblings can still reach the same name.
                if (!path.Add(item)) continue;
                try
                {
                    double childProbability = probability * weight / total;
                    if (LootRoller.ItemSets.TryGetValue(item, out LootItemSet set)) ExpandPool(set.Loot, scaling, false, childProbability, candidates, path, rarity);
                    else
                    {
                        var referenceArguments = new object[] { item, scaling, null, null };
                        // Reflection writes the out parameters back into the argument array: slot
                        // 2 holds the referenced entries and slot 3 their scaling context.
                        if ((bool)Method("TryResolveTableReference").Invoke(null, referenceArguments))
                            ExpandPool((LootDrop[])referenceArguments[2], (LootScalingContext)referenceArguments[3], true, childProbability, candidates, path, rarity);
                        else
                        {
                            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                            Type denyList = AccessTools.TypeByName("EpicLoot.LootDenyList");
                            // The deny list is looked up by type name; if that type is absent,
                            // nothing is denied.
                            bool denied = denyList != null && (bool)AccessTools.Method(denyList, "IsDenied").Invoke(null, new object[] { item });
                            // Leaves must be real item prefabs that EpicLoot can make magic.
                            if (!denied && itemDrop != null && EpicLoot.EpicLoot.CanBeMagicItem(itemDrop.m_itemData))
                                candidates.Add(new LootDrop { Item = item, Weight = (float)childProbability, Rarity = raritySelection });
                        }
                    }
                }
                finally { path.Remove(item); }
            }
        }
    }
}
