/*
 * Watches a wolf pet's health around the game's own entity update and keeps it from moving in ways
 * the pet code did not approve. WolfPetHealthTrace keeps a short-lived snapshot per wolf, for
 * twelve seconds after Start, and compares health before and after the vanilla update.
 * WolfPetHealthIntegrity keeps a trusted health value per wolf. Damage, heal and placement
 * notes set it, and Reconcile, run before and after the vanilla update, pushes unapproved rises
 * back down and undoes drops caused by a native cap below the fixed maximum.
 * WolfPetSpawnHealthGuard forwards its calls to the integrity class.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public static class WolfPetHealthTrace
{
    private static readonly Dictionary<int, Snapshot> Active = new Dictionary<int, Snapshot>();

    private sealed class Snapshot
    {
        public int Current;
        public int Maximum;
        public int Source;
        public float StatValue;
        public float StatMax;
        public float Start;
        public float NextSample;
        public int LastCurrent;
        public float LastStatValue;
        public int BeforeVanilla;
        public float BeforeVanillaStat;
    }

    /// <summary>
    /// Returns -1 as a marker when the stats object or its health stat is missing.
    /// </summary>
    private static float NativeValue(EntityWolfPetK23G1C wolf)
    {
        if (wolf.Stats == null || wolf.Stats.Health == null) return -1f;
        return wolf.Stats.Health.Value;
    }

    private static float NativeMax(EntityWolfPetK23G1C wolf)
    {
        if (wolf.Stats == null || wolf.Stats.Health == null) return -1f;
        return wolf.Stats.Health.ModifiedMax;
    }

    public static void Start(EntityWolfPetK23G1C wolf, int current, int maximum, int source)
    {
        if (wolf == null) return;
        Snapshot snapshot = new Snapshot
        {
            Current = current,
            Maximum = maximum,
            Source = source,
            Start = Time.time,
            NextSample = Time.time + 0.25f,
            LastCurrent = wolf.Health,
            LastStatValue = NativeValue(wolf),
            StatValue = NativeValue(wolf),
            StatMax = NativeMax(wolf)
        };
        Active[wolf.entityId] = snapshot;
    }

    public static void Forget(int id)
    {
        Active.Remove(id);
    }

    public static void BeforeVanillaUpdate(EntityWolfPetK23G1C wolf)
    {
        if (!Active.TryGetValue(wolf.entityId, out Snapshot snapshot)) return;
        snapshot.BeforeVanilla = wolf.Health;
        snapshot.BeforeVanillaStat = NativeValue(wolf);
        Record(wolf, snapshot, "BEFORE_VANILLA_UPDATE");
    }

    public static void AfterVanillaUpdate(EntityWolfPetK23G1C wolf)
    {
        if (!Active.TryGetValue(wolf.entityId, out Snapshot snapshot)) return;
        // A change counts if the integer health differs or the native stat moved by more than 0.2,
        // which ignores small float drift.
        if (wolf.Health != snapshot.BeforeVanilla || Mathf.Abs(NativeValue(wolf) - snapshot.BeforeVanillaStat) > 0.2f)
            Record(wolf, snapshot, "VANILLA_UPDATE_CHANGED_HP");
    }

    public static void AfterWolfPetUpdate(EntityWolfPetK23G1C wolf)
    {
        if (wolf == null) return;
        if (!Active.TryGetValue(wolf.entityId, out Snapshot snapshot)) return;
        Record(wolf, snapshot, "AFTER_WOLFPET_UPDATE");
        // Once a sample is due, the next one is half a second away during the first two seconds
        // and two seconds away after that. The trace is dropped twelve seconds after Start.
        if (Time.time >= snapshot.NextSample)
            snapshot.NextSample = Time.time + (Time.time - snapshot.Start < 2f ? 0.5f : 2f);
        if (Time.time - snapshot.Start >= 12f) Active.Remove(wolf.entityId);
    }

    private static void Record(EntityWolfPetK23G1C wolf, Snapshot snapshot, string phase)
    {
        int current = wolf.Health;
        float stat = NativeValue(wolf);
        // The last values advance only on a real change: the same integer health with a stat
        // within 0.2 leaves them untouched.
        if (current == snapshot.LastCurrent && Mathf.Abs(stat - snapshot.LastStatValue) < 0.2f) return;
        snapshot.LastCurrent = current;
        snapshot.LastStatValue = stat;
    }
}

public static class WolfPetHealthIntegrity
{
    private static readonly Dictionary<int, Snapshot> Snapshots = new Dictionary<int, Snapshot>();
    private static readonly HashSet<int> Warned = new HashSet<int>();

    private sealed class Snapshot
    {
        public EntityWolfPetK23G1C Wolf;
        public int Max;
        public int TrustedHp;
        public int BeforeHp;
        public bool BeforeValid;
        public int DamageFrame = -999999;
        public readonly HashSet<string> ReportedActions = new HashSet<string>();
    }

    private static Snapshot Get(EntityWolfPetK23G1C wolf)
    {
        // A new snapshot is made when none exists or when a different object holds the same
        // entityId, so a reused id never inherits an old trusted value.
        if (!Snapshots.TryGetValue(wolf.entityId, out Snapshot snapshot) || !object.ReferenceEquals(snapshot.Wolf, wolf))
        {
            snapshot = new Snapshot { Wolf = wolf, Max = wolf.WolfPetFixedMaxHealth, TrustedHp = wolf.Health };
            Snapshots[wolf.entityId] = snapshot;
        }
        return snapshot;
    }

    private static void Report(Snapshot st, string action, int before, int after, int max)
    {
        // Each action is logged once per snapshot, so repeated corrections of the same kind stay
        // silent until a new snapshot is made.
        if (!st.ReportedActions.Add(action)) return;
        Debug.Log("[WolfPet K16k24a] " + action + " wolf=" + st.Wolf.entityId + " before=" + before + " after=" + after + " trusted=" + st.TrustedHp + " fixedMax=" + max);
    }

    public static void Forget(int id)
    {
        Snapshots.Remove(id);
        Warned.Remove(id);
    }

    public static void NoteDamage(int id)
    {
        // Unlike the heal and place notes, this only updates an existing snapshot. The frame is
        // kept so Reconcile can tell a fresh drop from a native clip, and Mathf.Max keeps the
        // clamp range valid if the fixed maximum is 0.
        if (!Snapshots.TryGetValue(id, out Snapshot snapshot) || snapshot.Wolf == null) return;
        snapshot.DamageFrame = Time.frameCount;
        snapshot.TrustedHp = Mathf.Clamp(snapshot.Wolf.Health, 1, Mathf.Max(1, snapshot.Wolf.WolfPetFixedMaxHealth));
    }

    public static void NoteHeal(EntityWolfPetK23G1C wolf)
    {
        if (wolf == null) return;
        Snapshot snapshot = Get(wolf);
        snapshot.Max = wolf.WolfPetFixedMaxHealth;
        snapshot.TrustedHp = Mathf.Clamp(wolf.Health, 1, Mathf.Max(1, snapshot.Max));
    }

    public static void NotePlace(EntityWolfPetK23G1C wolf, int hp, int maximum)
    {
        if (wolf == null) return;
        Snapshot snapshot = Get(wolf);
        snapshot.Max = maximum;
        snapshot.TrustedHp = Mathf.Clamp(hp, 1, Mathf.Max(1, maximum));
        snapshot.BeforeValid = false;
        float nativeCap = wolf.Stats != null && wolf.Stats.Health != null ? wolf.Stats.Health.ModifiedMax : -1f;
        Debug.Log("[WolfPet K16k24a] PLACE_HP_BASELINE wolf=" + wolf.entityId + " current=" + wolf.Health + "/" + wolf.WolfPetFixedMaxHealth + " packed=" + hp + "/" + maximum + " nativeCap=" + nativeCap.ToString("F1"));
    }

    private static void SyncTrustMax(Snapshot st, int fixedMax)
    {
        if (st.Max == fixedMax) return;
        if (st.Max > 0 && fixedMax > 0)
            Debug.LogWarning("[WolfPet K16k24b] HP_MAX_CHANGED_LIVE wolf=" + st.Wolf.entityId + " name=" + st.Wolf.WolfPetCustomName + " from=" + st.Max + " to=" + fixedMax + " current=" + st.Wolf.Health);
        st.Max = fixedMax;
        // Trusted health is clamped into the new range, so lowering the maximum from 200 to 150
        // turns a trusted 180 into 150.
        st.TrustedHp = Mathf.Clamp(st.TrustedHp, 1, fixedMax);
    }

    private static void Reconcile(EntityWolfPetK23G1C wolf, Snapshot st, string phase)
    {
        int fixedMax = wolf.WolfPetFixedMaxHealth;
        SyncTrustMax(st, fixedMax);
        float nativeCap = wolf.Stats.Health.ModifiedMax;
        int current = wolf.Health;
        bool capMismatch = Mathf.Abs(nativeCap - fixedMax) > 0.5f;
        // Example: fixed max 200, native cap 150, health 150, trusted 180, damage last noted three
        // frames ago and not downed is a clip, so health goes back to 180. With damage noted in
        // the last two frames, the drop is accepted and 150 becomes trusted.
        bool nativeClip = capMismatch && nativeCap < fixedMax - 0.5f && Mathf.Abs(current - nativeCap) < 1.1f && current < st.TrustedHp && Time.frameCount - st.DamageFrame > 2 && !wolf.WolfPetDowned;
        // The native stat resync is tried on every pass while the caps disagree, but the pending
        // warning is logged only once per wolf until Forget.
        if (capMismatch && !WolfPetK23G1C.SyncNativeHealthStat(wolf, fixedMax, "k24a_" + phase) && Warned.Add(wolf.entityId))
            Debug.LogWarning("[WolfPet K16k24a] HP_CAP_SYNC_PENDING wolf=" + wolf.entityId + " cap=" + nativeCap.ToString("F1") + " fixed=" + fixedMax);

        if (wolf.WolfPetDowned)
        {
            // No correction is made while downed; the trusted value just follows current health.
            st.TrustedHp = Mathf.Clamp(wolf.Health, 1, fixedMax);
            return;
        }
        // Any rise above the trusted value is reverted, so health can only go up after a Note
        // method has raised the trusted value.
        if (current > st.TrustedHp)
        {
            wolf.Health = Mathf.Clamp(st.TrustedHp, 1, fixedMax);
            Report(st, "HP_UNAPPROVED_GAIN_BLOCKED", current, wolf.Health, fixedMax);
            return;
        }
        if (current < st.TrustedHp)
        {
            if (nativeClip)
            {
                wolf.Health = Mathf.Clamp(st.TrustedHp, 1, fixedMax);
                Report(st, "HP_NATIVE_CLIP_PROTECTED", current, wolf.Health, fixedMax);
                return;
            }
            st.TrustedHp = Mathf.Clamp(current, 1, fixedMax);
        }
    }

    public static void BeforeVanillaUpdate(EntityWolfPetK23G1C wolf)
    {
        // Only locally owned wolves with a positive fixed maximum and a native health stat are
        // reconciled, which Reconcile relies on because it reads Stats.Health directly.
        if (wolf == null || wolf.isEntityRemote || wolf.WolfPetFixedMaxHealth <= 0 || wolf.Stats == null || wolf.Stats.Health == null) return;
        Snapshot snapshot = Get(wolf);
        Reconcile(wolf, snapshot, "pre_update");
        snapshot.BeforeHp = wolf.Health;
        snapshot.BeforeValid = true;
    }

    public static void AfterVanillaUpdate(EntityWolfPetK23G1C wolf)
    {
        if (wolf == null || wolf.isEntityRemote || wolf.WolfPetFixedMaxHealth <= 0 || wolf.Stats == null || wolf.Stats.Health == null) return;
        Snapshot snapshot = Get(wolf);
        Reconcile(wolf, snapshot, "post_update");
        snapshot.BeforeValid = false;
    }
}

public static class WolfPetSpawnHealthGuard
{
    public static void Start(EntityWolfPetK23G1C wolf, int current, int maximum, int source)
    {
        WolfPetHealthIntegrity.NotePlace(wolf, current, maximum);
    }

    public static void Forget(int id)
    {
        WolfPetHealthIntegrity.Forget(id);
    }

    public static void NotifyGenuineDamage(int id)
    {
        WolfPetHealthIntegrity.NoteDamage(id);
    }

    public static void NotifyExplicitHeal(int id)
    {
    }

    public static void AfterUpdate(EntityWolfPetK23G1C wolf)
    {
    }
}
