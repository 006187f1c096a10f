// Does the loader's and the game's part: loads the five plug-ins as BepInEx does, plays each of
// their jobs once in a small scene, then runs every line of standard input as a console command.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The plug-ins are loaded before any game method runs, so every patch is in place
            // when one is first called.
            Chainloader.LoadPlugin(typeof(EpicLoot.EpicLoot));
            Chainloader.LoadPlugin(typeof(AzuCraftyBoxes.AzuCraftyBoxesPlugin));
            Chainloader.LoadPlugin(typeof(MultiUserChest.MultiUserChestPlugin));
            Chainloader.LoadPlugin(typeof(EnchantTableChestFix.Plugin));
            Chainloader.LoadPlugin(typeof(GatedLootUnidentified.Plugin));

            var console = new GameObject("Console", typeof(Terminal)).GetComponent<Terminal>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                console.TryRunCommand(line);
            }
        }
    }
}
