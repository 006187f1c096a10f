/*
 * Gives every test class one shared world: the first constructor writes a config into a temporary
 * folder, loads the five plug-ins and keeps their console output in StartLog. Later constructors
 * see StartLog set and skip loading, so plug-ins, patches and static state carry over between
 * tests. Helpers read private constants, capture console output and list patch owners. Each test
 * instance tracks the objects it made and destroys them and any item drops in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GatedLootUnidentified;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-ins patch shared game methods and keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the five plug-ins once, as the example does, with a config folder of its own that
    /// holds 003's old default Unlocks and BossFloors; each test destroys what it made and dropped.
    /// </summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Doubles as the run-once guard; if loading throws, it stays null and the next test tries
        /// again.
        /// </summary>
        internal static string StartLog;
        internal static BaseUnityPlugin GatedLoot;
        private readonly List<GameObject> m_made = new List<GameObject>();

        protected World()
        {
            if (StartLog != null)
            {
                return;
            }
            // Must be set before any plug-in loads, since each one reads its config from this
            // folder.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            // The file is named after the plug-in's GUID, where BepInEx looks for that plug-in's
            // config.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"),
                "[ProgressionLoot]\nUnlocks = " + Constant("PreviousUnlocks") + "\nBossFloors = " + Constant("PreviousBossFloors") + "\n");
            StartLog = Capture(() =>
            {
                Chainloader.LoadPlugin(typeof(EpicLoot.EpicLoot));
                Chainloader.LoadPlugin(typeof(AzuCraftyBoxes.AzuCraftyBoxesPlugin));
                Chainloader.LoadPlugin(typeof(MultiUserChest.MultiUserChestPlugin));
                // The fix and the gated loot plug-in load after the plug-ins they look for in
                // Chainloader.PluginInfos.
                Chainloader.LoadPlugin(typeof(EnchantTableChestFix.Plugin));
                GatedLoot = Chainloader.LoadPlugin(typeof(Plugin));
            });
        }

        internal static string Constant(string name)
        {
            // Reads a static field by name with reflection, so private constants can be compared
            // without being copied into the tests.
            return (string)AccessTools.Field(typeof(ProgressionLoot), name).GetValue(null);
        }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a throwing action does not leave the console redirected
                // for later tests.
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        internal static IEnumerable<string> Owners(MethodBase method)
        {
            // GetPatchInfo returns null for a method with no patches; an empty sequence lets
            // Contains and DoesNotContain still run.
            return Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>();
        }

        protected GameObject Make(string name, params Type[] components)
        {
            var made = new GameObject(name, components);
            m_made.Add(made);
            return made;
        }

        protected GameObject Prefab(string name, params Type[] components)
        {
            GameObject prefab = Make(name, components);
            prefab.SetActive(false);
            return prefab;
        }

        public void Dispose()
        {
            foreach (GameObject made in m_made)
            {
                UnityEngine.Object.Destroy(made);
            }
            // Drops spawned by tests are not in m_made, so they are found and destroyed here as
            // well.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                UnityEngine.Object.Destroy(drop.gameObject);
            }
        }
    }
}
