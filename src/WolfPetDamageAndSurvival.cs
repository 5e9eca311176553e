/*
 * Screens damage to pet wolves and applies their hunger and thirst damage. Two prefixes on
 * EntityAnimal.DamageEntity are ordered by Harmony priority. The owner friendly-fire check runs
 * first. The downed guard runs last: it snapshots health and downed state into Harmony's per-call
 * state, then lets the downed logic veto the hit. Its postfix passes that snapshot to the downed,
 * infection and firearm-bond handlers. The survival timers live in static dictionaries keyed by
 * entity id, and Forget clears all of them for an id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EntityAnimal), "DamageEntity", new Type[] { typeof(DamageSource), typeof(int), typeof(bool), typeof(float) })]
public static class WolfPetAnimalDamageGuard
{
    // Taken before the original method runs, so the postfix handlers can compare it against health
    // afterwards.
    public struct DamageBefore
    {
        public int Health;
        public bool Downed;
    }

    [HarmonyPrefix, HarmonyPriority(Priority.Last)]
    public static bool Prefix(EntityAnimal __instance, int _strength, ref int __result, ref DamageBefore __state)
    {
        // Downed is read only for the mod's wolf type; any other animal records false.
        __state = new DamageBefore
        {
            Health = __instance.Health,
            Downed = __instance is EntityWolfPetK23G1C && ((EntityWolfPetK23G1C)__instance).WolfPetDowned
        };
        // A false result skips the original method and leaves __result as the downed logic set it.
        return WolfPetDownedDamage.BeforeDamage(__instance, _strength, ref __result);
    }

    // Harmony runs postfixes even when a prefix skipped the original, so these handlers see every
    // call.
    [HarmonyPostfix]
    public static void Postfix(EntityAnimal __instance, DamageBefore __state, DamageSource _damageSource)
    {
        WolfPetDownedDamage.AfterDamage(__instance, __state.Health);
        WolfPetZombieInfection.AfterDamage(__instance, __state.Health, _damageSource);
        WolfPetFirearmBond.OnDamage(__instance as EntityWolfPetK23G1C, __state, _damageSource);
    }
}

[HarmonyPatch(typeof(EntityAnimal), "DamageEntity", new Type[] { typeof(DamageSource), typeof(int), typeof(bool), typeof(float) })]
public static class WolfPetAnimalFriendlyFireGuard
{
    [HarmonyPriority(Priority.First), HarmonyPrefix]
    public static bool Prefix(EntityAnimal __instance, DamageSource _damageSource, ref int __result)
    {
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        // Remote, unowned and non-wolf animals go on to normal damage without the owner check.
        if (wolf == null || wolf.isEntityRemote || String.IsNullOrEmpty(wolf.WolfPetOwnerKey)) return true;
        return WolfPetOwnerFriendlyFirePatch.Prefix(wolf, _damageSource, ref __result);
    }
}

public static class WolfPetSurvival
{
    public const float HungerDamageInterval = 30f;
    public const float ThirstDamageInterval = 30f;
    public const float HungerDamageFraction = .02f;
    public const float ThirstDamageFraction = .03f;
    /// <summary>
    /// Seconds accumulated per entity id toward the next damage step. An entry is removed whenever
    /// its stat is above zero or the wolf is downed, so counting restarts at zero.
    /// </summary>
    private static readonly Dictionary<int, float> HungerClock = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> ThirstClock = new Dictionary<int, float>();
    /// <summary>
    /// Ids already warned during the current zero spell. They are cleared when the stat recovers,
    /// so the next spell warns again.
    /// </summary>
    private static readonly HashSet<int> StarvationWarned = new HashSet<int>();
    private static readonly HashSet<int> DehydrationWarned = new HashSet<int>();

    public static void Forget(int id)
    {
        HungerClock.Remove(id); ThirstClock.Remove(id); StarvationWarned.Remove(id); DehydrationWarned.Remove(id);
    }

    /// <summary>
    /// Example: a max of 120 at .02 gives ceil(2.4)=3 damage, and at .03 gives ceil(3.6)=4. A hit
    /// that would bring health to zero or below knocks the wolf down instead of writing the health.
    /// </summary>
    private static void ApplyDamage(EntityWolfPetK23G1C pet, string cause, float fraction)
    {
        if (pet == null || pet.isEntityRemote || pet.IsDead() || pet.WolfPetDowned || String.IsNullOrEmpty(pet.WolfPetOwnerKey)) return;
        int max = pet.WolfPetFixedMaxHealth > 0 ? pet.WolfPetFixedMaxHealth : pet.GetMaxHealth();
        int damage = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(1, max) * fraction));
        int current = pet.Health;
        if (current <= damage)
        {
            WolfPetDownedDamage.KnockDown(pet, "k4_" + cause);
            return;
        }
        pet.Health = current - damage;
        WolfPetHealthIntegrity.NoteDamage(pet.entityId);
    }

    public static void Tick(EntityWolfPetK23G1C pet, float delta)
    {
        // Deltas of zero or less, or over 10 seconds, are skipped; they neither advance nor reset
        // the clocks.
        if (pet == null || pet.isEntityRemote || delta <= 0f || delta > 10f || String.IsNullOrEmpty(pet.WolfPetOwnerKey)) return;
        int id = pet.entityId;
        // Being downed clears both clocks but keeps the warned flags.
        if (pet.WolfPetDowned)
        {
            HungerClock.Remove(id); ThirstClock.Remove(id);
            return;
        }
        if (pet.WolfPetHunger > 0f)
        {
            HungerClock.Remove(id);
            StarvationWarned.Remove(id);
        }
        else
        {
            if (StarvationWarned.Add(id)) Debug.LogWarning("[WolfPet K4A] HUNGER_ZERO wolf=" + id + " starvation damage started");
            float hungerClock;
            HungerClock.TryGetValue(id, out hungerClock);
            hungerClock += delta;
            // Subtracting the interval keeps the overshoot: 29.5 plus 1.0 is 30.5, which gives one
            // hit and carries 0.5. At most one hit lands per tick, and the 10-second delta cap
            // keeps each delta under the interval.
            if (hungerClock >= HungerDamageInterval)
            {
                hungerClock -= HungerDamageInterval;
                ApplyDamage(pet, "starvation", HungerDamageFraction);
            }
            HungerClock[id] = hungerClock;
        }
        if (pet.WolfPetThirst > 0f)
        {
            ThirstClock.Remove(id);
            DehydrationWarned.Remove(id);
            return;
        }
        if (!pet.WolfPetDowned)
        {
            if (DehydrationWarned.Add(id)) Debug.LogWarning("[WolfPet K4A] THIRST_ZERO wolf=" + id + " dehydration damage started");
            float thirstClock;
            ThirstClock.TryGetValue(id, out thirstClock);
            thirstClock += delta;
            if (thirstClock >= ThirstDamageInterval)
            {
                thirstClock -= ThirstDamageInterval;
                ApplyDamage(pet, "dehydration", ThirstDamageFraction);
            }
            ThirstClock[id] = thirstClock;
        }
    }
}
