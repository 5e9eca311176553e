/*
 * Probes EntityAlive and Entity by reflection for the max-health, name-setting and name members.
 * The lookup results are discarded, so the only output is one warning, and only when a lookup
 * throws.
 */
using System;
using HarmonyLib;
using UnityEngine;

public static class WolfPetEntityApiAudit
{
    // Looks up the entity API members the rename code relies on; logs a warning
    // only if the lookup itself throws.
    public static void Report()
    {
        try
        {
            Type ea = typeof(EntityAlive);
            Type en = typeof(Entity);
            // An empty Type array selects the parameterless overload of GetMaxHealth.
            AccessTools.Method(ea, "GetMaxHealth", new Type[0]);
            AccessTools.Method(ea, "SetEntityName", new[] { typeof(string) });
            AccessTools.Property(ea, "EntityName");
            AccessTools.Property(en, "LocalizedEntityName");
        }
        catch (Exception ex) { Debug.LogWarning("[WolfPet K2.5G] ENTITY_API_AUDIT_FAILED " + ex.GetType().Name + " " + ex.Message); }
    }
}
