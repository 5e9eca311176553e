/*
 * Tilts the model of a downed, locally simulated wolf onto its side and leaves the entity root
 * alone. Update keeps one Pose per entity id. Each Pose holds a child transform found by
 * reflection, plus that transform's original local rotation and position. The tilt is rebuilt from
 * those values on every call and undone when the wolf recovers or the native downed animation
 * takes over. A failed model search is retried at most every two seconds and warns once per wolf.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class WolfPetDownedVisual
{
    /// <summary>
    /// Applied means the originals have been captured and the tilt is in effect. RetryAfter is the
    /// game time before which no new model search runs.
    /// </summary>
    private sealed class Pose
    {
        public EntityWolfPetK23G1C Pet;
        public Transform Visual;
        public Vector3 OriginalLocalPosition;
        public Quaternion OriginalLocalRotation;
        public bool Applied;
        public float RetryAfter;
    }
    /// <summary>
    /// Keyed by entityId. An entry whose Pet is a different object than the caller's is replaced
    /// before it is used.
    /// </summary>
    private static readonly Dictionary<int, Pose> Poses = new Dictionary<int, Pose>();
    private static readonly HashSet<int> Warnings = new HashSet<int>();

    /// <summary>
    /// Walks from the runtime type up through the base types, trying a field and then a non-indexed
    /// property of that exact name. Reflection exceptions are swallowed, and null comes back on
    /// null input or when nothing matches.
    /// </summary>
    private static object Member(object obj, string name)
    {
        if (obj == null) return null;
        for (Type t = obj.GetType(); t != null; t = t.BaseType)
        {
            try { FieldInfo f = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (f != null) return f.GetValue(obj); } catch (Exception) { }
            try { PropertyInfo p = t.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(obj, null); } catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Prefers an Animator's transform, then an Animator under a GameObject or Component (inactive
    /// ones included), then the object's own transform. The entity root is always rejected, so the
    /// tilt can never move the whole entity.
    /// </summary>
    private static Transform VisualFrom(object value, Transform root)
    {
        if (value == null) return null;
        Animator animator = value as Animator;
        if (animator != null && animator.transform != root) return animator.transform;
        GameObject go = value as GameObject;
        if (go != null) animator = go.GetComponentInChildren<Animator>(true);
        Component comp = value as Component;
        if (comp != null) animator = comp.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.transform != root) return animator.transform;
        Transform candidate = go != null ? go.transform : comp != null ? comp.transform : null;
        return candidate != null && candidate != root ? candidate : null;
    }

    /// <summary>
    /// Tries the model object itself, then a fixed list of member names on it, then any declared
    /// field typed Transform, GameObject or Animator on the model and its base types. The first
    /// non-root hit wins.
    /// </summary>
    private static Transform FindVisual(EntityWolfPetK23G1C pet)
    {
        Transform root = pet.transform;
        object model = Member(pet, "emodel");
        if (model == null) model = Member(pet, "EModel");
        if (model == null) model = Member(pet, "entityModel");
        if (model == null) return null;

        Transform found = VisualFrom(model, root);
        if (found != null) return found;

        string[] names = { "transform", "modelTransform", "model", "Model", "gameObject", "GameObject", "body", "Body", "avatar", "Avatar", "animator", "Animator", "root", "rootTransform" };
        foreach (string name in names)
        {
            found = VisualFrom(Member(model, name), root);
            if (found != null) return found;
        }
        for (Type t = model.GetType(); t != null; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                Type ft = f.FieldType;
                if (!typeof(Transform).IsAssignableFrom(ft) && !typeof(GameObject).IsAssignableFrom(ft) && !typeof(Animator).IsAssignableFrom(ft)) continue;
                try { found = VisualFrom(f.GetValue(model), root); if (found != null) return found; } catch (Exception) { }
            }
        }
        return null;
    }

    public static void Update(EntityWolfPetK23G1C pet)
    {
        if (pet == null || pet.isEntityRemote) return;
        Pose pose;
        if (!Poses.TryGetValue(pet.entityId, out pose) || !object.ReferenceEquals(pose.Pet, pet))
        {
            pose = new Pose { Pet = pet };
            Poses[pet.entityId] = pose;
        }

        // When the native animation renders the downed state, the manual tilt is undone but the
        // entry is kept with Applied false, so the originals are recaptured if a manual tilt is
        // needed again.
        if (WolfPetNativeAnimations.RenderDowned(pet))
        {
            if (pose.Applied && pose.Visual != null)
            {
                pose.Visual.localRotation = pose.OriginalLocalRotation; pose.Visual.localPosition = pose.OriginalLocalPosition;
                pose.Applied = false;
            }
            return;
        }

        // On recovery the entry is removed only if a tilt had been applied. An entry that never
        // applied stays and keeps its RetryAfter throttle.
        if (!pet.WolfPetDowned)
        {
            if (pose.Applied && pose.Visual != null)
            {
                pose.Visual.localRotation = pose.OriginalLocalRotation; pose.Visual.localPosition = pose.OriginalLocalPosition;
            }
            if (pose.Applied) Poses.Remove(pet.entityId);
            return;
        }

        // The tilt is rebuilt from the stored originals, not the current values, so repeated calls
        // keep a single 82-degree tilt and 0.24-unit drop instead of adding another each time.
        if (pose.Applied)
        {
            if (pose.Visual != null)
            {
                pose.Visual.localRotation = pose.OriginalLocalRotation * Quaternion.Euler(0f, 0f, 82f);
                pose.Visual.localPosition = pose.OriginalLocalPosition + new Vector3(0f, -0.24f, 0f);
            }
            return;
        }

        // For example, a failed search at t=10 blocks the next search until t=12.
        if (Time.time < pose.RetryAfter) return;
        pose.RetryAfter = Time.time + 2f;
        Transform visual = FindVisual(pet);
        if (visual == null || visual == pet.transform)
        {
            if (Warnings.Add(pet.entityId))
                Debug.LogWarning("[WolfPet K2.5R8] DOWNED_POSE_MODEL_NOT_FOUND wolf=" + pet.entityId + "; safe fallback = upright; entity root untouched");
            return;
        }

        // The originals must be read before the first write, because every later restore depends
        // on them.
        pose.Visual = visual;
        pose.OriginalLocalRotation = visual.localRotation;
        pose.OriginalLocalPosition = visual.localPosition;
        pose.Applied = true;
        visual.localRotation = pose.OriginalLocalRotation * Quaternion.Euler(0f, 0f, 82f);
        visual.localPosition = pose.OriginalLocalPosition + new Vector3(0f, -0.24f, 0f);
    }
}
