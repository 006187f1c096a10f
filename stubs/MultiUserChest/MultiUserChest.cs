// Stand-in for the MultiUserChest plug-in: only its presence under its GUID is checked.
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
    }
}
