/*
 * Harmony postfix on Minimap.Update that lazily adds a Text child to the minimap, then shows the
 * local player's position each frame, hiding it when there is no local player; the static field
 * keeps that Text across calls.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class MiniMap_Patch
    {
        public static Text PositionDisplay;

        public static void Postfix(Minimap __instance)
        {
            if (PositionDisplay == null)
            {
                var obj = new GameObject("PositionDisplay", typeof(RectTransform));
                obj.transform.SetParent(__instance.transform, false);
                obj.transform.SetAsLastSibling();
                PositionDisplay = obj.AddComponent<Text>();
            }

            if (Player.m_localPlayer == null)
            {
                PositionDisplay.gameObject.SetActive(false);
                return;
            }

            PositionDisplay.gameObject.SetActive(true);
            // F0 drops decimals per component, so (12.4, 30.7, -5.2) displays as "(12, 31, -5)".
            PositionDisplay.text = Player.m_localPlayer.transform.position.ToString("F0");
        }
    }
}
