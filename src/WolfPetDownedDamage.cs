/*
 * Turns would-be deaths of a locally owned wolf pet into a downed state. BeforeDamage cancels
 * lethal hits and all damage to a downed wolf, and AfterDamage catches hits that leave it at 1
 * health, both through KnockDown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public static class WolfPetDownedDamage
{
    private static readonly HashSet<string> Warned = new HashSet<string>();

    public static void KnockDown(EntityWolfPetK23G1C pet, string source)
    {
        if (pet == null || pet.isEntityRemote || pet.WolfPetDowned) return;

        // The flag is set first, so a re-entrant call returns at the guard above.
        pet.WolfPetDowned = true;
        WolfPetHomeLife.Cancel(pet.entityId);
        WolfPetNativeAnimations.BeginDowned(pet);
        pet.Health = 1;
        // Brings the integrity guard's trusted health down to the forced 1 at once.
        WolfPetHealthIntegrity.NoteDamage(pet.entityId);
        pet.SetAttackTarget(null, 0);
        pet.MovementRunning = false;
        try
        {
            var nav = pet.getNavigator();
            if (nav != null) nav.clearPath();
        }
        catch (Exception ex)
        {
            if (Warned.Add("nav")) Debug.LogWarning("[WolfPet K2.5R7] DOWNED_NAV " + ex.Message);
        }
    }

    public static bool BeforeDamage(EntityAlive victim, int strength, ref int result)
    {
        EntityWolfPetK23G1C pet = victim as EntityWolfPetK23G1C;
        if (pet == null || pet.isEntityRemote) return true;
        if (pet.WolfPetDowned)
        {
            result = 0;
            return false;
        }
        // Example: at 12 health, a hit of 12 or more knocks the wolf down and is cancelled with
        // result 0. A hit of 11 goes through, and since it leaves 1, AfterDamage knocks the wolf
        // down.
        if (strength > 0 && pet.Health > 0 && strength >= pet.Health)
        {
            KnockDown(pet, "lethal_damage_strength_" + strength);
            result = 0;
            return false;
        }
        return true;
    }

    public static void AfterDamage(EntityAlive victim, int beforeHP)
    {
        EntityWolfPetK23G1C pet = victim as EntityWolfPetK23G1C;
        if (pet != null && !pet.isEntityRemote && !pet.WolfPetDowned && beforeHP > 1 && pet.Health <= 1 && !pet.IsDead())
            KnockDown(pet, "post_damage_one_hp");
    }
}
