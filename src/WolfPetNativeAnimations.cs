/*
 * Poses a wolf for rest phases and the downed fall by sampling its own animation clips straight
 * onto the model, with the Animator switched off while that happens. GetRig finds the first child
 * Animator that has a controller and caches its clips by name for each entity id. Sample turns
 * that Animator off the first time, saves whether it was on, and sets the pose for a time within a
 * clip. RestorePlayback gives control back by restoring the saved flag, and Forget drops all state
 * kept for a wolf. The sit clip is found by a name pattern, while sleep, wake and death use fixed
 * clip names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Native clips.
/// </summary>
public static class WolfPetNativeAnimations
{
    /// <summary>
    /// Cache for one wolf: the Animator found on its model, that Animator's clips keyed by name
    /// without regard to case, the earliest time another search may run, and whether sampling has
    /// taken the Animator over, with its enabled flag from before.
    /// </summary>
    private sealed class Rig
    {
        public EntityWolfPetK23G1C Wolf;
        public Animator Animator;
        public float Retry;
        public bool Controlled;
        public bool WasEnabled;
        public readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Timing of the downed fall for one wolf; Start is when the fall clip began.
    /// </summary>
    private sealed class Down
    {
        public EntityWolfPetK23G1C Wolf;
        public float Start;
        public bool Done;
    }

    /// <summary>
    /// All three collections are keyed by entity id; a rig or fall record whose Wolf is a different
    /// object under the same id counts as stale and is replaced.
    /// </summary>
    private static readonly Dictionary<int, Rig> Rigs = new Dictionary<int, Rig>();
    private static readonly Dictionary<int, Down> Downs = new Dictionary<int, Down>();
    private static readonly HashSet<int> Warned = new HashSet<int>();

    /// <summary>
    /// Gives the Animator back before dropping the rig, fall timing and warning flag, so a removed
    /// wolf is not left with its Animator switched off.
    /// </summary>
    public static void Forget(int id)
    {
        Rig rig;
        if (Rigs.TryGetValue(id, out rig) && rig != null && rig.Wolf != null)
            RestorePlayback(rig.Wolf);
        Rigs.Remove(id);
        Downs.Remove(id);
        Warned.Remove(id);
    }

    public static void RestorePlayback(EntityWolfPetK23G1C wolf)
    {
        if (wolf == null) return;
        Rig rig;
        // A rig cached for another object under the same id is left alone.
        if (!Rigs.TryGetValue(wolf.entityId, out rig) || !object.ReferenceEquals(rig.Wolf, wolf)) return;
        if (rig.Controlled && rig.Animator != null)
        {
            rig.Animator.enabled = rig.WasEnabled;
            rig.Controlled = false;
        }
    }

    private static Rig GetRig(EntityWolfPetK23G1C wolf)
    {
        Rig rig;
        if (!Rigs.TryGetValue(wolf.entityId, out rig) || !object.ReferenceEquals(rig.Wolf, wolf))
        { rig = new Rig { Wolf = wolf }; Rigs[wolf.entityId] = rig; }
        // A live cached Animator is reused; otherwise the search runs at most once every 3
        // seconds, so a model with no usable Animator is not rescanned every frame.
        if (rig.Animator != null && rig.Animator.gameObject != null) return rig;
        if (Time.time < rig.Retry) return rig;
        rig.Retry = Time.time + 3f;
        rig.Clips.Clear();
        Animator[] anims = wolf.transform.GetComponentsInChildren<Animator>(true);
        int a;
        for (a = 0; a < anims.Length; a++)
        {
            Animator an = anims[a];
            // Only the first Animator with a controller is used; its clips fill the map, and later
            // clips with a name already seen are ignored.
            if (an == null || an.runtimeAnimatorController == null) continue;
            rig.Animator = an;
            AnimationClip[] clips = an.runtimeAnimatorController.animationClips;
            int i;
            for (i = 0; i < clips.Length; i++)
                if (clips[i] != null && !rig.Clips.ContainsKey(clips[i].name)) rig.Clips.Add(clips[i].name, clips[i]);
            break;
        }
        return rig;
    }

    private static bool Sample(EntityWolfPetK23G1C wolf, string clipName, float time, bool looping)
    {
        Rig rig = GetRig(wolf);
        if (rig.Animator == null) return false;
        AnimationClip clip;
        if (!rig.Clips.TryGetValue(clipName, out clip) || clip == null) return false;
        try
        {
            // Time stays 0.02 s short of the clip's end, with a floor of 0.01 s. For a 2 s clip, a
            // looping time of 4.5 wraps to 4.5 mod 1.98 = 0.54, and a one-shot time of 5 clamps to
            // 1.98.
            float max = Mathf.Max(0.01f, clip.length - 0.02f);
            float normalized = looping ? Mathf.Repeat(time, max) : Mathf.Clamp(time, 0f, max);
            // The Animator's enabled flag is saved only on the first takeover, so a later restore
            // returns it to its state before any sampling.
            if (!rig.Controlled) { rig.WasEnabled = rig.Animator.enabled; rig.Animator.enabled = false; rig.Controlled = true; }
            clip.SampleAnimation(rig.Animator.gameObject, normalized);
            return true;
        }
        catch (Exception e)
        {
            RestorePlayback(wolf);
            // The warning is logged once per wolf id until Forget clears it.
            if (Warned.Add(wolf.entityId))
                Debug.LogWarning("[WolfPet K10LIFE] SAMPLE_FAILED wolf=" + wolf.entityId + " clip=" + clipName + " " + e);
            return false;
        }
    }

    public static void BeginDowned(EntityWolfPetK23G1C wolf)
    { Downs[wolf.entityId] = new Down { Wolf = wolf, Start = Time.time }; }

    public static bool RenderDowned(EntityWolfPetK23G1C wolf)
    {
        // Leaving the downed state discards the fall timing, so the next downing starts the clip
        // afresh.
        if (!wolf.WolfPetDowned) { Downs.Remove(wolf.entityId); return false; }
        Down d;
        // Without a BeginDowned record the fall counts as already over, since its start lies 10 s
        // back, so a wolf found downed later shows no fall.
        if (!Downs.TryGetValue(wolf.entityId, out d) || !object.ReferenceEquals(d.Wolf, wolf))
        { d = new Down { Wolf = wolf, Start = Time.time - 10f, Done = true }; Downs[wolf.entityId] = d; }
        float elapsed = Time.time - d.Start;
        // After 1.73 s the clip is no longer sampled and the Animator is given back; false tells
        // the caller nothing was drawn.
        if (elapsed >= 1.73f) { if (!d.Done) d.Done = true; RestorePlayback(wolf); return false; }
        bool ok = Sample(wolf, "animal_wolf_death", elapsed, false);
        if (!ok) RestorePlayback(wolf);
        return ok;
    }

    /// <summary>
    /// Returns the first clip whose lower-case name contains sit together with idle or loop, and
    /// contains neither toidle nor stand, so transition clips are skipped.
    /// </summary>
    private static string SitClip(EntityWolfPetK23G1C wolf)
    {
        Rig r = GetRig(wolf); if (r == null || r.Animator == null) return null;
        foreach (string n in r.Clips.Keys)
        {
            string lower = n.ToLowerInvariant();
            if (lower.IndexOf("sit", StringComparison.Ordinal) >= 0 &&
                (lower.IndexOf("idle", StringComparison.Ordinal) >= 0 || lower.IndexOf("loop", StringComparison.Ordinal) >= 0) &&
                lower.IndexOf("toidle", StringComparison.Ordinal) < 0 &&
                lower.IndexOf("stand", StringComparison.Ordinal) < 0) return n;
        }
        return null;
    }

    public static bool CanSit(EntityWolfPetK23G1C wolf)
    { return wolf != null && SitClip(wolf) != null; }

    public static bool RenderSit(EntityWolfPetK23G1C wolf, float elapsed)
    {
        string clip = SitClip(wolf);
        return clip != null && Sample(wolf, clip, elapsed, true);
    }

    public static bool RenderSleep(EntityWolfPetK23G1C wolf, float elapsed)
    { return Sample(wolf, "animal_wolf_idleSleep", elapsed, true); }

    public static bool RenderWake(EntityWolfPetK23G1C wolf, float elapsed)
    { return Sample(wolf, "animal_wolf_idleSleepToIdle", elapsed, false); }
}
