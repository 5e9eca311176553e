/*
 * Makes a locally owned wolf pet attack the nearest living zombie within 2.5 units, and remembers
 * which targets it picked itself so it can later drop only those. Update is called repeatedly with
 * the current time. It steps aside while the wolf is downed, recalling or under a manual attack
 * order, and clears that wolf's state when it does. The dictionaries are keyed by wolf entityId,
 * so Forget must be called when a wolf goes away.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class WolfPetReactiveCombat
{
    private const float ProximityRange = 2.5f;
    /// <summary>
    /// Maps a wolf's entityId to the zombie entityId this class assigned, which separates its own
    /// targets from targets set elsewhere.
    /// </summary>
    private static readonly Dictionary<int, int> AutoTargets = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> NextLog = new Dictionary<int, float>();
    /// <summary>
    /// Each wolf logs at most one exception until Forget clears its entry.
    /// </summary>
    private static readonly HashSet<int> LoggedError = new HashSet<int>();

    private static object GetMember(object obj, string name)
    {
        if (obj == null) return null;
        FieldInfo field = HarmonyLib.AccessTools.Field(obj.GetType(), name);
        if (field != null) return field.GetValue(obj);
        PropertyInfo prop = HarmonyLib.AccessTools.Property(obj.GetType(), name);
        return prop != null ? prop.GetValue(obj, null) : null;
    }

    private static bool IsZombie(EntityAlive e)
    {
        return e != null && e is EntityZombie && !e.IsDead();
    }

    public static void Forget(int wolfId)
    {
        AutoTargets.Remove(wolfId);
        NextLog.Remove(wolfId);
        LoggedError.Remove(wolfId);
    }

    public static bool Update(EntityAlive wolf, EntityPlayer owner, float now)
    {
        // Remote copies are skipped, so only the side that owns the wolf changes its target.
        if (wolf == null || owner == null || wolf.isEntityRemote || wolf.IsDead()) return false;
        EntityWolfPetK23G1C pet = wolf as EntityWolfPetK23G1C;
        if (pet == null) return false;
        if (pet.WolfPetDowned)
        {
            Forget(wolf.entityId);
            return false;
        }
        if (WolfPetOrders.IsRecalling(pet))
        {
            Forget(wolf.entityId);
            return false;
        }
        if (WolfPetOrders.HasManualAttack(pet))
        {
            Forget(wolf.entityId);
            return false;
        }

        try
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) return false;

            object entities = GetMember(world, "Entities");
            System.Collections.IEnumerable list = GetMember(entities, "list") as System.Collections.IEnumerable;
            if (list == null) return false;

            // Distances are compared squared. 2.5 squared is 6.25, so a zombie 2 units away (4)
            // qualifies and one 2.6 away (6.76) does not.
            float rangeSquared = ProximityRange * ProximityRange;
            EntityAlive best = null;
            float bestDistance = rangeSquared;
            foreach (object row in list)
            {
                EntityAlive entity = row as EntityAlive;
                if (!IsZombie(entity)) continue;
                float d = (entity.position - wolf.position).sqrMagnitude;
                // Only strictly farther entries are skipped, so on a tie the later zombie in the
                // list wins.
                if (d > bestDistance) continue;
                best = entity;
                bestDistance = d;
            }

            bool hadAuto = AutoTargets.TryGetValue(wolf.entityId, out int autoId);
            if (best == null)
            {
                // With no zombie nearby, the wolf's target is cleared only while it is still the
                // one this class assigned; a target set by other code stays.
                if (hadAuto)
                {
                    EntityAlive current = wolf.GetAttackTarget();
                    if (current != null && current.entityId == autoId) wolf.SetAttackTarget(null, 0);
                    AutoTargets.Remove(wolf.entityId);
                    if (!NextLog.TryGetValue(wolf.entityId, out float auditAt) || now >= auditAt)
                    {
                        NextLog[wolf.entityId] = now + 5f;
                    }
                }
                return false;
            }

            EntityAlive currentTarget = wolf.GetAttackTarget();
            // A different target that was not auto-assigned is left alone, so proximity never
            // overrides a target chosen elsewhere, while an auto target can be swapped for a
            // nearer zombie.
            if (currentTarget != null && currentTarget != best && (!hadAuto || currentTarget.entityId != autoId))
                return false;

            if (!hadAuto)
            {
                WolfPetK23G1C.ClearNativeFollow(wolf);
                wolf.MovementRunning = false;
            }
            AutoTargets[wolf.entityId] = best.entityId;
            wolf.SetAttackTarget(best, 30);
            if (!NextLog.TryGetValue(wolf.entityId, out float at) || now >= at)
            {
                NextLog[wolf.entityId] = now + 5f;
            }
            return true;
        }
        catch (Exception ex)
        {
            if (LoggedError.Add(wolf.entityId)) Debug.LogError("[WolfPet K16k24d] PROXIMITY_EXCEPTION wolf=" + wolf.entityId + " " + ex);
            return false;
        }
    }
}
