/*
 * Treats Valheim fireplaces as offering altars and appends an "Offer Homage" hotkey hint to their
 * hover text once the local player has defeated Eikthyr, or when debug hub buttons are enabled.
 * GetHoveredAltar is what the radial hotkey handler uses to decide whether the key opens the
 * offering modal instead of the deity wheel. The multiplier and label helpers map a fireplace's
 * prefab name to a ritual strength and a display name, and treat anything unrecognised, including
 * null, as a campfire. A postfix on inventory hide also closes the offering modal.
 */
using System;
using HarmonyLib;
using VikingHomage.Core;
using VikingHomage.UI;
using VikingHomage.Config;

namespace VikingHomage.Patches
{
    [HarmonyPatch]
    public static class AltarInteractionPatch
    {
        // Altar extended with an "Offer" hover scan.
        // Bonfire > Hearth ritual capacity multipliers
        public static float GetAltarMultiplier(Fireplace fp)
        {
            if (fp == null) return 1.0f; // Default Campfire
            
            // Matching is ordinal and exact on the prefab name, so only "bonfire" (1.3) and
            // "hearth" (1.15) raise the multiplier; a name such as "Bonfire" with a capital falls
            // through to 1.0.
            string prefabName = Utils.GetPrefabName(fp.gameObject);
            if (string.Equals(prefabName, "bonfire", StringComparison.Ordinal)) return 1.3f; // Fire Pit / Bonfire
            if (string.Equals(prefabName, "hearth", StringComparison.Ordinal)) return 1.15f;  // Hearth
            
            return 1.0f; // Default Campfire
        }

        public static string GetAltarLabel(Fireplace fp)
        {
            if (fp == null) return "Campfire";
            string prefabName = Utils.GetPrefabName(fp.gameObject);
            if (string.Equals(prefabName, "bonfire", StringComparison.Ordinal)) return "Bonfire";
            if (string.Equals(prefabName, "hearth", StringComparison.Ordinal)) return "Hearth";
            
            return "Campfire";
        }

        /// <summary>
        /// An altar must carry a ZNetView that reports IsValid, so fireplaces without a live
        /// network view never count as altars, neither for the hover hint nor for the hotkey.
        /// </summary>
        private static bool IsValidAltar(Fireplace fp)
        {
            if (fp == null) return false;
            ZNetView zNetView = fp.GetComponent<ZNetView>();
            return zNetView != null && zNetView.IsValid();
        }

        public static Fireplace GetHoveredAltar(Player player)
        {
            if (player == null) return null;

            var hoverObj = player.GetHoverObject();
            // GetComponentInParent lets a hover on a child collider of the fireplace still resolve
            // to the Fireplace component.
            Fireplace hoveredAltar = hoverObj != null ? hoverObj.GetComponentInParent<Fireplace>() : null;

            if (!IsValidAltar(hoveredAltar))
                return null;

            return hoveredAltar;
        }

        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverText_Postfix(Fireplace __instance, ref string __result)
        {
            if (!ModConfig.Enabled.Value || !IsValidAltar(__instance)) return;
            // An empty vanilla result is left as it is, so the hint is never added to a fireplace
            // that shows no hover text.
            if (string.IsNullOrEmpty(__result)) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (!FavorEngine.HasDefeatedBoss(player, "defeated_eikthyr") && !ModConfig.EnableDebugHubButtons.Value)
                return;

            // Expose interaction text uniformly gated by Eikthyr defeat.
            string hotkeyName = ModConfig.SpellRadialHotkey.Value.ToString();
            // The whole suffix, markup included, goes through Localize; without a Localization
            // instance the same raw text is appended.
            string htmlSuffix = Localization.instance != null
                ? Localization.instance.Localize("\n[<color=yellow><b>" + hotkeyName + "</b></color>] Offer Homage")
                : "\n[<color=yellow><b>" + hotkeyName + "</b></color>] Offer Homage";
                
            __result += htmlSuffix;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        private static void InventoryGui_Hide_Postfix()
        {
            // Keeps the offering modal from staying open after the inventory screen closes.
            if (OfferingModalUI.IsOpen) OfferingModalUI.Hide();
        }
    }
}
