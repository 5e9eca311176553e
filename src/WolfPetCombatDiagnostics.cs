/*
 * Lets a local wolf pet's melee task fire at close range when the game's own check refuses, and
 * sends the melee task's phases to an event hook. TaskWolf finds the pet that owns an
 * EAIMeleeAttackTarget by reflection. The CanExecute postfix uses it before it may override the
 * result, then passes the final answer to TaskEvent, and the Start and Update postfixes report
 * their phases the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class WolfPetCombatDiagnostics
{
    private static readonly Dictionary<int, float> Last = new Dictionary<int, float>();
    private static readonly Dictionary<string, float> LastTask = new Dictionary<string, float>();
    private static readonly HashSet<string> Noted = new HashSet<string>();

    /// <summary>
    /// Walks from the task's runtime type up through each base type with DeclaredOnly, so private
    /// fields declared in base classes are seen too. It returns the first EntityAlive-typed field
    /// that holds this pet type, ignores read failures, and returns null when none is found.
    /// </summary>
    public static EntityWolfPetK23G1C TaskWolf(object task)
    {
        if (task == null) return null;
        for (Type type = task.GetType(); type != null; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!typeof(EntityAlive).IsAssignableFrom(field.FieldType)) continue;
                try
                {
                    EntityWolfPetK23G1C wolf = field.GetValue(task) as EntityWolfPetK23G1C;
                    if (wolf != null) return wolf;
                }
                catch { }
            }
        }
        return null;
    }

    public static void TaskEvent(object task, string phase, bool? answer)
    {
    }

    public static void Sample(EntityAlive wolf, float now)
    {
    }
}

[HarmonyPatch(typeof(EAIMeleeAttackTarget), "CanExecute")]
public static class WolfPetMeleeCanExecutePatch
{
    private static readonly Dictionary<int, float> NextAttempt = new Dictionary<int, float>();

    [HarmonyPostfix]
    public static void Postfix(EAIMeleeAttackTarget __instance, ref bool __result)
    {
        EntityWolfPetK23G1C wolf = WolfPetCombatDiagnostics.TaskWolf(__instance);
        // Only a locally owned, living wolf whose vanilla check said no is considered; a true
        // result is never turned false.
        if (wolf != null && !wolf.isEntityRemote && !wolf.IsDead() && !__result)
        {
            EntityAlive target = wolf.GetAttackTarget();
            if (target is EntityZombie && !target.IsDead() && wolf.IsAttackValid())
            {
                float d = UnityEngine.Vector3.Distance(wolf.position, target.position);
                // Forcing is throttled per wolf to once every 1.5 seconds of Time.time: forcing at
                // 10.0 blocks it until 11.5, even if the zombie stays within 1.85 units.
                if (d <= 1.85f && (!NextAttempt.TryGetValue(wolf.entityId, out float at) || Time.time >= at))
                {
                    NextAttempt[wolf.entityId] = Time.time + 1.5f;
                    __result = true;
                }
            }
        }
        WolfPetCombatDiagnostics.TaskEvent(__instance, "CanExecute", __result);
    }
}

[HarmonyPatch(typeof(EAIMeleeAttackTarget), "Start")]
public static class WolfPetMeleeStartPatch
{
    [HarmonyPostfix]
    public static void Postfix(EAIMeleeAttackTarget __instance)
    {
        WolfPetCombatDiagnostics.TaskEvent(__instance, "Start", null);
    }
}

[HarmonyPatch(typeof(EAIMeleeAttackTarget), "Update")]
public static class WolfPetMeleeUpdatePatch
{
    [HarmonyPostfix]
    public static void Postfix(EAIMeleeAttackTarget __instance)
    {
        WolfPetCombatDiagnostics.TaskEvent(__instance, "Update", null);
    }
}

[HarmonyPatch(typeof(EntityAlive), "Attack", new Type[] { typeof(bool) })]
public static class WolfPetAttackCallPatch
{
    [HarmonyPostfix]
    public static void Postfix(EntityAlive __instance, bool __result)
    {
        if (!(__instance is EntityWolfPetK23G1C wolf) || wolf.isEntityRemote) return;
        EntityAlive target = wolf.GetAttackTarget();
    }
}
