using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GatedLootUnidentified
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.gatedlootunidentified";
        public const string NAME = "GatedLootUnidentified";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ProgressionLoot.Apply(new Harmony(GUID), Config);
        }

        /// <summary>
        /// Marks a setting as one the server hands to every client; the sync itself is the
        /// multiplayer host's.
        /// </summary>
        internal static ConfigDescription Synced(string description)
            => new ConfigDescription(description + " [Synced with Server]");
    }
}
