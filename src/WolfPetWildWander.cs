/*
 * Lets an unowned wolf with no owner around roam about its spot, the way Free mode roams about its
 * anchor. The centre is the saved WolfPetAnchor when one is set (a released wolf), else the spot
 * where the wolf stood when wandering first ran. After a short pause a new target a few metres from
 * the centre is walked to; a wolf that strays too far walks back to the centre. Movement goes
 * through the native path navigator with the direct move helper as fallback. State is static and
 * keyed by entityId; Forget drops it on claim, release and unload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Wild wolves wander about their spot.
public static class WolfPetWildWander
{
    /// <summary>
    /// Targets lie 3..8 m from the centre; beyond 16 m the wolf heads back to the centre itself.
    /// </summary>
    private const float MinRadius = 3f, MaxRadius = 8f, Tether = 16f;
    /// <summary>
    /// Within 2.2 m a target counts as reached; a target not reached in 16 s is given up.
    /// </summary>
    private const float Arrive = 2.2f, GiveUpSeconds = 16f;

    private sealed class State
    {
        public Vector3 Home;
        public bool HasTarget;
        public bool Returning;
        public Vector3 Target;
        public float Next;
        public float GiveUp;
    }

    private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
    /// <summary>
    /// Shared source for target directions, distances and pauses.
    /// </summary>
    private static readonly System.Random Random = new System.Random();

    /// <summary>
    /// One wander step for an unowned wolf; an owned wolf is left alone. The first call records
    /// where the wolf stands and waits one pause before the first target.
    /// </summary>
    public static void Tick(EntityWolfPetK23G1C pet, float now)
    {
        if (pet == null || !string.IsNullOrEmpty(pet.WolfPetOwnerKey)) return;
        State s;
        if (!States.TryGetValue(pet.entityId, out s))
        {
            s = new State { Home = pet.position, Next = now + Pause() };
            States[pet.entityId] = s;
            Debug.Log("[WolfPet K13b] WILD_WANDER_START wolf=" + pet.entityId + " centre=" + (pet.WolfPetAnchorSet ? pet.WolfPetAnchor : s.Home));
        }
        Vector3 centre = pet.WolfPetAnchorSet ? pet.WolfPetAnchor : s.Home;
        Vector3 away = pet.position - centre; away.y = 0f;
        // Too far out: the centre itself becomes the target, so the wolf walks all the way back.
        if (away.sqrMagnitude > Tether * Tether && !s.Returning)
        {
            s.HasTarget = true; s.Returning = true; s.Target = centre; s.GiveUp = now + GiveUpSeconds;
        }
        if (s.HasTarget)
        {
            Vector3 left = s.Target - pet.position; left.y = 0f;
            if (left.sqrMagnitude > Arrive * Arrive && now < s.GiveUp) { Go(pet, s.Target, now); return; }
            // Reached or given up: halt and pause before the next target.
            s.HasTarget = false; s.Returning = false;
            s.Next = now + Pause();
            WolfPetK23G1C.ClearNativeFollow(pet);
            WolfPetK23G1C.Move(pet, pet.position, false);
            return;
        }
        if (now < s.Next) return;
        double angle;
        float distance;
        lock (Random) { angle = Random.NextDouble() * Math.PI * 2.0; distance = MinRadius + (float)Random.NextDouble() * (MaxRadius - MinRadius); }
        s.Target = centre + new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
        s.Target.y = pet.position.y;
        s.HasTarget = true;
        s.GiveUp = now + GiveUpSeconds;
        Go(pet, s.Target, now);
    }

    /// <summary>
    /// Drops the wolf's wander state; the next Tick starts afresh from where the wolf stands.
    /// </summary>
    public static void Forget(int id) { States.Remove(id); }

    /// <summary>
    /// A random pause of 2..6 s between targets.
    /// </summary>
    private static float Pause()
    {
        lock (Random) return 2f + (float)Random.NextDouble() * 4f;
    }

    /// <summary>
    /// Walks toward destination by native pathing, or by a direct move order when that refuses.
    /// </summary>
    private static void Go(EntityWolfPetK23G1C pet, Vector3 destination, float now)
    {
        if (!WolfPetK23G1C.OrderNativeFollow(pet, destination, false, now)) WolfPetK23G1C.Move(pet, destination, false);
    }
}
