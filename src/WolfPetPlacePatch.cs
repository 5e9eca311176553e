/*
 * Harmony prefix on EntityAlive.UseHoldingItem that takes over item use while the local player
 * holds the item named "wolfpetPackedWolf", handing the primary press to WolfPetK23G1C.PlaceWolf.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// While the packed wolf item is held, the primary action press places the
/// wolf and the item's native actions are suppressed.
/// </summary>
[HarmonyPatch(typeof(EntityAlive), "UseHoldingItem")]
public static class WolfPetPlacePatch
{
    /// <summary>
    /// Returning true lets the native UseHoldingItem run; returning false skips it and hands
    /// __result back to the caller.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance, int _actionIndex, bool _isReleased, ref bool __result)
    {
        EntityPlayerLocal player = __instance as EntityPlayerLocal;
        if (player == null)
            return true;

        try
        {
            // The inventory field is read through AccessTools, and a missing field or inventory
            // leads to the native path.
            FieldInfo inventoryField = AccessTools.Field(typeof(EntityAlive), "inventory");
            Inventory inventory = inventoryField == null ? null : inventoryField.GetValue(player) as Inventory;
            ItemStack held = inventory == null ? null : inventory.holdingItemStack;

            if (held == null || held.itemValue == null || held.itemValue.ItemClass == null ||
                held.itemValue.ItemClass.GetItemName() != "wolfpetPackedWolf")
            {
                return true;
            }

            // Only the press of action 0 places the wolf; its release and every other action are
            // still swallowed below.
            if (_actionIndex == 0 && !_isReleased)
            {
                WolfPetK23G1C.PlaceWolf(held.itemValue, player);
            }

            __result = false;
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogError("[WolfPet K2.4F2] PLACE_INPUT_ERROR " + ex);
            // On any error the native method runs as if the patch were absent.
            return true;
        }
    }
}
