/*
 * Tests how two plug-ins start up in the world that World loads once. The chest fix is restarted
 * three times with entries taken out of and put back into Chainloader.PluginInfos, and Harmony
 * patch owners are read after each start to show which patches went on. The gated loot test checks
 * the settings left by the first load and the methods patched then. It also applies the settings
 * code to a separately edited config file under another Harmony id. Console output is caught with
 * Capture and checked for the log lines each start writes.
 */
using System.Reflection;
using AzuCraftyBoxes.Compatibility;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using GatedLootUnidentified;
using HarmonyLib;
using Xunit;
using ChestFix = EnchantTableChestFix.Plugin;

namespace Tests
{
    public class StartTests : World
    {
        /// <summary>
        /// Key of the chest plug-in in Chainloader.PluginInfos; it is removed to start the fix
        /// without it.
        /// </summary>
        private const string MucGuid = "com.maxsch.valheim.MultiUserChest";

        [Fact]
        public void ChestFixStartsIdlePartlyOrFullyByWhichPluginsAreLoaded()
        {
            // Only a full start patches these two removal methods, so their owners tell a full
            // start from a partial one.
            MethodInfo removeExact = AccessTools.Method(typeof(EpicLootCompat), "RemoveExactItem");
            MethodInfo removeByName = AccessTools.Method(typeof(EpicLootCompat), "RemoveItem");
            MethodInfo dropResources = AccessTools.Method(typeof(Piece), "DropResources");
            var harmony = new Harmony(ChestFix.GUID);
            // Both entries are saved first so the finally block can put them back even when an
            // assert fails; otherwise every later test would see these plug-ins missing.
            PluginInfo epicLoot = Chainloader.PluginInfos[EpicLoot.EpicLoot.GUID];
            PluginInfo muc = Chainloader.PluginInfos[MucGuid];
            try
            {
                // World already started the fix fully, so its patches come off first; without that
                // the empty check below would fail.
                harmony.UnpatchAll(ChestFix.GUID);
                Chainloader.PluginInfos.Remove(EpicLoot.EpicLoot.GUID);
                string idle = Capture(() => Chainloader.LoadPlugin(typeof(ChestFix)));
                Assert.Contains("[Info:EnchantTableChestFix] EnchantTableChestFix idle: EpicLoot not loaded.", idle);
                // The instance call lists only methods patched under this Harmony's id, so patches
                // from the other plug-ins don't count.
                Assert.Empty(harmony.GetPatchedMethods());

                Chainloader.PluginInfos[EpicLoot.EpicLoot.GUID] = epicLoot;
                Chainloader.PluginInfos.Remove(MucGuid);
                string partly = Capture(() => Chainloader.LoadPlugin(typeof(ChestFix)));
                Assert.Contains("chest-removal fix idle without " + MucGuid + ";", partly);
                // A partial start still patches DropResources but leaves the removal methods
                // alone.
                Assert.Contains(ChestFix.GUID, Owners(dropResources));
                Assert.DoesNotContain(ChestFix.GUID, Owners(removeExact));
                // Clears the partial start's patches so the full start below begins with none from
                // this id.
                harmony.UnpatchAll(ChestFix.GUID);
            }
            finally
            {
                Chainloader.PluginInfos[EpicLoot.EpicLoot.GUID] = epicLoot;
                Chainloader.PluginInfos[MucGuid] = muc;
            }
            // Runs after the finally block has restored both entries, so the fix sees every
            // plug-in it looks for.
            string full = Capture(() => Chainloader.LoadPlugin(typeof(ChestFix)));
            Assert.Contains("Detected AzuCraftyBoxes 1.5.0, MultiUserChest 0.6.0, EpicLoot 0.15.0.", full);
            Assert.Contains("EnchantTableChestFix 1.3.0 active", full);
            Assert.Contains(ChestFix.GUID, Owners(removeExact));
            Assert.Contains(ChestFix.GUID, Owners(removeByName));
        }

        [Fact]
        public void GatedLootBindsSettingsMigratesOnlyOldDefaultsAndPatchesSixMethods()
        {
            // Binding a key that is already bound returns the existing entry, so the defaults
            // given here are ignored and the stored values are read.
            ConfigFile config = GatedLoot.Config;
            // World wrote the Previous constants into the file, so matching the Default constants
            // shows that migration replaced them.
            Assert.Equal(Constant("DefaultUnlocks"), config.Bind("ProgressionLoot", "Unlocks", "", "").Value);
            Assert.Equal(Constant("DefaultBossFloors"), config.Bind("ProgressionLoot", "BossFloors", "", "").Value);
            Assert.Equal(20, config.Bind("ProgressionLoot", "ApexStars", 0, "").Value);
            Assert.Contains("[Info:GatedLootUnidentified] ProgressionLoot: migrated default Unlocks", StartLog);
            Assert.Contains("[Info:GatedLootUnidentified] ProgressionLoot: migrated default BossFloors", StartLog);
            foreach (MethodBase method in new MethodBase[]
            {
                AccessTools.Method(typeof(CharacterDrop), "OnDeath"),
                AccessTools.Method(typeof(LootRoller), "RollLootTableAndSpawnObjects"),
                AccessTools.Method(typeof(EpicLootDropsHelper), "OnCharacterDeath"),
                AccessTools.Method(typeof(LootRoller), "RollItemRarity"),
                AccessTools.Method(typeof(LootRoller), "SelectDropType"),
                AccessTools.Method(typeof(Terminal), "InitTerminal")
            })
            {
                Assert.Contains(Plugin.GUID, Owners(method));
            }

            // A separate file holding a user-edited Unlocks, applied under another Harmony id,
            // must be left unmigrated.
            string path = System.IO.Path.Combine(Paths.ConfigPath, "edited.cfg");
            System.IO.File.WriteAllText(path, "[ProgressionLoot]\nUnlocks = Epic:defeated_eikthyr:Eikthyr\n");
            var edited = new ConfigFile(path);
            var other = new Harmony("tests.edited");
            string log = Capture(() => ProgressionLoot.Apply(other, edited));
            // Harmony unpatches by patch method, which takes the plug-in's own patches off too: both
            // go, then the plug-in's come back once, with its own settings.
            other.UnpatchAll(other.Id);
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            // Restores the plug-in's patches with its own config so later tests see it as after
            // startup.
            ProgressionLoot.Apply(new Harmony(Plugin.GUID), config);
            Assert.Equal("Epic:defeated_eikthyr:Eikthyr", edited.Bind("ProgressionLoot", "Unlocks", "", "").Value);
            // The edited value is not an old default, so no migration line is logged.
            Assert.DoesNotContain("migrated", log);
        }
    }
}
