/*
 * Makes a zombie bitten by an owned pet wolf sometimes turn on it. OnWolfBite checks range and a
 * per-zombie cooldown, rolls the chance, and sets the wolf as the attack target, recording a Trial
 * under the zombie's id. Observe is called from each local zombie's update. It re-sets that target
 * if the AI dropped it, at most twice, and ends the trial when the wolf is downed, dead, recalling
 * or out of range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>One 50% zombie response per bite.</summary>
public static class WolfPetZombieRetaliation
{
    /// <summary>
    /// Compared with Random.value, which lies in [0,1): a roll of 0.49 counterattacks and 0.50 does
    /// not.
    /// </summary>
    private const float CounterChance = .50f;
    /// <summary>
    /// Straight-line distance in world units between zombie and wolf, checked at the bite and again
    /// at every Observe step.
    /// </summary>
    private const float MaxRange = 2.25f;
    private const float MaxCounterTime = 1.8f;
    /// <summary>
    /// Lockout in seconds per zombie. It starts at each in-range bite, whether or not the roll
    /// succeeds.
    /// </summary>
    private const float Cooldown = 8f;
    /// <summary>
    /// Active means the wolf was the zombie's target after the last write. Reinforcements counts
    /// the re-targets made by Observe.
    /// </summary>
    private sealed class Trial
    {
        public int WolfId; public float Started; public float NextAllowed; public float NextCheck; public int Reinforcements; public bool Active;
    }
    private static readonly Dictionary<int, Trial> Trials = new Dictionary<int, Trial>();
    /// <summary>
    /// Keys combine the phase and the exception type name, so each distinct error logs once.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>();

    public static void OnWolfBite(EntityZombie zombie, EntityWolfPetK23G1C wolf, int damage)
    {
        if (zombie == null || wolf == null || damage <= 0 || zombie.isEntityRemote || wolf.isEntityRemote || zombie.IsDead() || wolf.IsDead() || wolf.WolfPetDowned ||
            String.IsNullOrEmpty(wolf.WolfPetOwnerKey)) return;
        if (WolfPetOrders.IsRecalling(wolf)) return;
        Vector3 delta = zombie.position - wolf.position;
        if (delta.magnitude > MaxRange) return;
        Trial trial;
        if (!Trials.TryGetValue(zombie.entityId, out trial)) { trial = new Trial(); Trials[zombie.entityId] = trial; }
        if (Time.time < trial.NextAllowed) return;
        // The cooldown is set before the roll, so a bite at t=5 blocks further rolls until t=13
        // even if this roll fails.
        trial.NextAllowed = Time.time + Cooldown; trial.Active = false;
        if (UnityEngine.Random.value >= CounterChance) return;
        try
        {
            // Normal AI must own movement and attack cadence. Do not write targetPos, clear
            // path, or force an attack state here.
            zombie.GetAttackTarget();
            zombie.SetAttackTarget(wolf, 30);
            EntityAlive currentTarget = zombie.GetAttackTarget();
            // Active is true only if the game kept the wolf as the target after the write.
            trial.Active = currentTarget == wolf;
            trial.WolfId = wolf.entityId; trial.Started = Time.time;
            trial.NextCheck = Time.time + .4f; trial.Reinforcements = 0;
        }
        catch (Exception ex) { trial.Active = false; if (Warned.Add("bite:" + ex.GetType().Name)) Debug.LogWarning("[WolfPet K2.5R12] COUNTERATTACK_ERROR " + ex); }
    }

    public static void Observe(EntityZombie zombie)
    {
        if (zombie == null || zombie.isEntityRemote) return;
        Trial trial;
        if (!Trials.TryGetValue(zombie.entityId, out trial)) return;
        // Entries outlive the cooldown by one second, so a bite at t=5 is removed after t=14. An
        // entry is removed at once when the zombie dies.
        if (zombie.IsDead() || Time.time > trial.NextAllowed + 1f) { Trials.Remove(zombie.entityId); return; }
        // With a bite at t=5, checks fall near 5.4, 5.85, 6.3 and 6.75, and none run after 6.8.
        if (!trial.Active || Time.time - trial.Started > MaxCounterTime || Time.time < trial.NextCheck) return;
        trial.NextCheck = Time.time + .45f;
        if (trial.Reinforcements >= 2) { trial.Active = false; return; }
        try
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) { trial.Active = false; return; }
            EntityWolfPetK23G1C wolf = null;
            // The trial stores only the wolf's id, so the wolf is found by scanning the world's
            // entity collection through reflection, using a field or property named list.
            FieldInfo entitiesField = AccessTools.Field(world.GetType(), "Entities");
            object entities = entitiesField == null ? null : entitiesField.GetValue(world);
            object list = entities == null ? null : AccessTools.Field(entities.GetType(), "list") != null ? AccessTools.Field(entities.GetType(), "list").GetValue(entities)
                : AccessTools.Property(entities.GetType(), "list") != null ? AccessTools.Property(entities.GetType(), "list").GetValue(entities, null) : null;
            IEnumerable enumerable = list as IEnumerable;
            if (enumerable != null) foreach (object raw in enumerable) { EntityWolfPetK23G1C candidate = raw as EntityWolfPetK23G1C; if (candidate != null && candidate.entityId == trial.WolfId) { wolf = candidate; break; } }
            // The bite's eligibility is rechecked here, and any failure ends the trial for good.
            if (wolf == null || WolfPetOrders.IsRecalling(wolf) || wolf.WolfPetDowned || wolf.IsDead() || wolf.isEntityRemote || (zombie.position - wolf.position).magnitude > MaxRange)
            { trial.Active = false; return; }
            EntityAlive currentTarget = zombie.GetAttackTarget();
            // The target is rewritten only when the AI has moved off the wolf, passing 25 rather
            // than 30.
            if (currentTarget != wolf)
            {
                zombie.SetAttackTarget(wolf, 25);
                trial.Reinforcements++;
            }
        }
        catch (Exception ex) { trial.Active = false; if (Warned.Add("observe:" + ex.GetType().Name)) Debug.LogWarning("[WolfPet K2.5R12] COUNTERATTACK_OBSERVE_ERROR " + ex); }
    }
}
