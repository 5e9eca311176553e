/*
 * Scales bites and attack speed for owned wolves, and gives each wolf a random sex that sets the
 * size of its visible model. Bite damage is multiplied by a clamped damage gene and a growth-stage
 * factor. Attack cooldown is divided by a clamped attack-speed gene and the same factor. Ensure
 * assigns a sex, ApplyVisual scales the model's animator transform from that sex, the size gene
 * and growth, and Forget puts the original scale back and drops the cached state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EntityAlive), "DamageEntity",
    new Type[] { typeof(DamageSource), typeof(int), typeof(bool), typeof(float) })]
public static class WolfPetBiteDamagePatch
{
    // Multiplies damage only when the attacker is an owned wolf. For example, strength 20 with
    // gene 1.2 and a stage factor of 1 becomes 24. Any exception is logged by type name only, and
    // the hit goes through unscaled.
    public static void Prefix(DamageSource _damageSource, ref int _strength)
    {
        try
        {
            // Zero or negative strength is left alone, because the Max(1) below would otherwise
            // raise a zero hit to 1.
            if (_strength <= 0) return;
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) return;
            int attacker = WolfPetOwnerFriendlyFirePatch.ReadAttackerId(_damageSource);
            EntityWolfPetK23G1C dog = world.GetEntity(attacker) as EntityWolfPetK23G1C;
            if (dog == null || string.IsNullOrEmpty(dog.WolfPetOwnerKey)) return;
            _strength = Mathf.Max(1, Mathf.RoundToInt(
                _strength * Mathf.Clamp(dog.WolfPetGeneDamage, 0.85f, 1.48f)
                * WolfPetFamily.StageBiteFactor(dog)));
        }
        catch (Exception e) { Debug.LogWarning("[WolfPet K11N] BITE_SCALING_ERROR " + e.GetType().Name); }
    }
}
[HarmonyPatch(typeof(EntityAlive), "GetMaxAttackTime")]
public static class WolfPetAttackCadencePatch
{
    /// <summary>
    /// A larger speed shortens the cooldown. For example, 20 with speed 1.25 becomes ceil(16) = 16.
    /// The product is clamped again to 0.3–1.35, so the stage factor cannot push it past those
    /// bounds, and the result stays within 1–240.
    /// </summary>
    public static void Postfix(EntityAlive __instance, ref int __result)
    {
        EntityWolfPetK23G1C dog = __instance as EntityWolfPetK23G1C;
        if (dog == null || string.IsNullOrEmpty(dog.WolfPetOwnerKey) || __result <= 0) return;
        float speed = Mathf.Clamp(dog.WolfPetGeneAttackSpeed, 0.8f, 1.35f)
                    * WolfPetFamily.StageBiteFactor(dog);
        __result = Mathf.Clamp(Mathf.CeilToInt(__result / Mathf.Clamp(speed, 0.3f, 1.35f)), 1, 240);
    }
}

// Best-effort visual model scaling for sex/size. No hitbox/physics changes.
public static class WolfPetSexSize
{
    /// <summary>
    /// Cached per wolf: the animator transform found under it, that transform's scale before any
    /// change, and the earliest time a failed search may run again.
    /// </summary>
    private sealed class Model
    {
        public EntityWolfPetK23G1C Wolf;
        public Transform Visual;
        public Vector3 Original;
        public float Retry;
    }
    private static readonly Dictionary<int, Model> Models = new Dictionary<int, Model>();
    /// <summary>
    /// One shared generator, locked in Ensure because System.Random is not thread-safe.
    /// </summary>
    private static readonly System.Random Dice = new System.Random();
    /// <summary>
    /// Entity ids already warned about, so a missing model is logged once per wolf until Forget
    /// clears the id.
    /// </summary>
    private static readonly HashSet<int> Warned = new HashSet<int>();
    public static string SexName(byte sex) { return sex == 2 ? "FEMALE" : (sex == 1 ? "MALE" : "UNKNOWN"); }
    public static float AdultScale(EntityWolfPetK23G1C w)
    {
        if (w == null || w.WolfPetSex == 0) return 1f;
        // The gene is clamped to 0.9–1.14 and mapped to t in 0..1. With gene 1.02, t is 0.5, which
        // gives 1.10 for a male and 0.98 for any other nonzero sex.
        float t = Mathf.Clamp01((Mathf.Clamp(w.WolfPetSizeGene, 0.9f, 1.14f) - 0.9f) / 0.24f);
        return Mathf.Lerp(w.WolfPetSex == 1 ? 1.08f : 0.96f, w.WolfPetSex == 1 ? 1.12f : 1f, t);
    }
    public static string Percent(byte sex) { return sex == 2 ? "96-100%" : (sex == 1 ? "108-112%" : "N/A"); }
    public static string Percent(EntityWolfPetK23G1C w) { return w == null || w.WolfPetSex == 0 ? "N/A" : (AdultScale(w) * 100f).ToString("0.0") + "%"; }
    public static void Ensure(EntityWolfPetK23G1C wolf, string reason)
    {
        // Remote and dead wolves are skipped, and a wolf that already has sex 1 or 2 keeps it, so
        // a sex is rolled only once.
        if (wolf == null || wolf.isEntityRemote || wolf.IsDead()) return;
        if (wolf.WolfPetSex == 1 || wolf.WolfPetSex == 2) return;
        lock (Dice) { wolf.WolfPetSex = (byte)(Dice.Next(2) == 0 ? 1 : 2); }
    }
    public static void ApplyVisual(EntityWolfPetK23G1C wolf, float now)
    {
        if (wolf == null || wolf.WolfPetSex == 0 || wolf.isEntityRemote) return;
        Model m;
        // The ReferenceEquals check rebuilds the entry when an entity id has been reused by a
        // different wolf object.
        if (!Models.TryGetValue(wolf.entityId, out m) || !ReferenceEquals(m.Wolf, wolf))
        {
            m = new Model { Wolf = wolf }; Models[wolf.entityId] = m;
        }
        if (m.Visual == null)
        {
            // A failed search retries at most every 5 seconds instead of scanning children every
            // frame.
            if (now < m.Retry) return;
            m.Retry = now + 5f;
            Animator[] animators = wolf.transform.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
                if (animators[i] != null && animators[i].transform != wolf.transform)
                { m.Visual = animators[i].transform; m.Original = animators[i].transform.localScale; break; }
            if (m.Visual == null)
            {
                if (Warned.Add(wolf.entityId)) Debug.LogWarning("[WolfPet K11] SEX_MODEL_NOT_FOUND wolf=" + wolf.entityId);
                return;
            }
        }
        // If the cached visual is gone or no longer under this wolf, the entry is dropped so the
        // next call searches again.
        if (m.Visual == null || !m.Visual.IsChildOf(wolf.transform)) { Models.Remove(wolf.entityId); return; }
        Vector3 target = m.Original * (AdultScale(wolf) * WolfPetFamily.GrowthScale(wolf));
        // The scale is written only when it differs noticeably, which avoids touching the
        // transform every frame.
        if ((m.Visual.localScale - target).sqrMagnitude > .000001f) m.Visual.localScale = target;
    }
    public static void Forget(int id)
    {
        Model m;
        // Restoring the scale is wrapped in try/catch because the transform may already be
        // destroyed.
        if (Models.TryGetValue(id, out m) && m.Visual != null) { try { m.Visual.localScale = m.Original; } catch { } }
        Models.Remove(id); Warned.Remove(id);
    }
}
