/*
 * A Harmony prefix on EntityAlive.Attack(bool) that, for a downed wolf pet, skips the original
 * method and returns false. All other entities attack unchanged.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EntityAlive), "Attack", new System.Type[] { typeof(bool) })]
public static class WolfPetNoDownedAttack
{
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance, ref bool __result)
    {
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        if (wolf == null || !wolf.WolfPetDowned) return true;
        __result = false;
        return false;
    }
}
