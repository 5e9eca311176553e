/*
 * Charges bond points when a wolf's owner damages it with a ranged weapon. OnDamage runs with a
 * snapshot taken before the hit. It keeps only a local, owned wolf that was alive and not downed
 * before the hit and lost health or became downed. It then finds the attacker among the world's
 * players and checks the owner key. IsRangedHit classifies the hit by probing members of the
 * damage source and then the attacker's held item by reflection. Hits from one attacker within a
 * short window share one penalty, and FiredToZero remembers wolves whose bond this path drove to
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Owner-scoped ranged friendly fire.  A ranged hit by the wolf's owner costs
/// bond points; pellets of one shot are grouped into a single penalty, and a
/// hit that downs the wolf charges extra once per group.  Hits not identified
/// as ranged, including melee, cost nothing.
/// </summary>
public static class WolfPetFirearmBond
{
    /// <summary>
    /// Example: a fresh shot that also downs the wolf costs 30 + 30 = 60, so bond 50 clamps to 0.
    /// </summary>
    public const float HitPenalty = 30f;
    public const float DownedExtra = 30f;
    /// <summary>
    /// Measured on Time.time from the first hit of a group, since grouped hits never move the
    /// group's start time.
    /// </summary>
    private const float PelletGroupSeconds = 0.18f;

    /// <summary>
    /// Only the latest group per wolf is kept, and entries stay in Recent after they expire.
    /// </summary>
    private sealed class ShotGroup
    {
        public float Time;
        public int Attacker;
        public bool DownedCharged;
    }

    private static readonly Dictionary<int, ShotGroup> Recent =
        new Dictionary<int, ShotGroup>();
    /// <summary>
    /// Wolf entity ids whose bond OnDamage drove to zero; BrokeTrustAtZero clears an entry once
    /// bond rises again.
    /// </summary>
    private static readonly HashSet<int> FiredToZero = new HashSet<int>();
    /// <summary>
    /// Log keys already printed, so each diagnostic appears at most once per session.
    /// </summary>
    private static readonly HashSet<string> Diagnostics = new HashSet<string>();
    /// <summary>
    /// Member names tried in this order on the attacker's inventory; the first that yields a ranged
    /// item name decides.
    /// </summary>
    private static readonly string[] HeldCandidates = new string[]
    {
        "holdingItemItemValue", "HoldingItemItemValue", "holdingItemValue",
        "HoldingItemValue", "holdingItemStack", "HoldingItemStack",
        "holdingItem", "HoldingItem", "GetHoldingItemValue",
        "GetHoldingItemItemValue", "GetHoldingItemStack", "GetHoldingItem"
    };
    private static readonly string[] SourceWeaponCandidates = new string[]
    {
        "itemValue", "ItemValue", "sourceItemValue", "SourceItemValue",
        "weaponItemValue", "WeaponItemValue", "itemClass", "ItemClass",
        "GetItemValue", "GetSourceItemValue", "GetWeaponItemValue"
    };
    /// <summary>
    /// Tried first on the damage source; the value's ToString text is matched against melee and
    /// ranged words.
    /// </summary>
    private static readonly string[] SourceTypeCandidates = new string[]
    {
        "damageType", "DamageType", "sourceType", "SourceType",
        "GetDamageType", "GetSourceType"
    };

    /// <summary>
    /// Walks from the runtime type up through its base types, using DeclaredOnly at each level so
    /// private members of base types are found. It tries a field, then a readable non-indexed
    /// property, then a parameterless non-void method of that name. Reflection errors are
    /// swallowed, and null is returned when nothing matches or obj is null.
    /// </summary>
    private static object ReadMember(object obj, string name)
    {
        if (obj == null) return null;
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                                 BindingFlags.Instance | BindingFlags.DeclaredOnly;
            try
            {
                FieldInfo f = type.GetField(name, flags);
                if (f != null) return f.GetValue(obj);
            }
            catch (Exception) { }
            try
            {
                PropertyInfo p = type.GetProperty(name, flags);
                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0)
                    return p.GetValue(obj, null);
            }
            catch (Exception) { }
            try
            {
                MethodInfo m = type.GetMethod(
                    name, flags, null, Type.EmptyTypes, null);
                if (m != null && m.ReturnType != typeof(void))
                    return m.Invoke(obj, null);
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Accepts an ItemValue, ItemStack, ItemClass or string and returns its item name; any other
    /// type, a null class or an error gives "".
    /// </summary>
    private static string ItemName(object value)
    {
        if (value == null) return "";
        try
        {
            ItemValue iv = value as ItemValue;
            if (iv != null)
            {
                ItemClass ic = iv.ItemClass;
                return ic == null ? "" : ic.GetItemName();
            }
            ItemStack stack = value as ItemStack;
            if (stack != null)
            {
                ItemClass ic = stack.itemValue.ItemClass;
                return ic == null ? "" : ic.GetItemName();
            }
            ItemClass klass = value as ItemClass;
            if (klass != null) return klass.GetItemName();
            string text = value as string;
            if (text != null) return text;
        }
        catch (Exception) { }
        return "";
    }

    /// <summary>
    /// Case-insensitive: "gunPistol" and "ammo9mmBullet" match by prefix, a name holding "shotgun"
    /// or "projectile" matches anywhere, and "meleeClub" does not.
    /// </summary>
    private static bool RangedName(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return false;
        string name = itemName.ToLowerInvariant();
        return name.StartsWith("gun") || name.Contains("shotgun") ||
               name.StartsWith("ammo") || name.Contains("projectile");
    }

    /// <summary>
    /// True only for a hit identified as ranged.  An unidentified hit is
    /// logged once per attacker and not treated as ranged.
    /// </summary>
    public static bool IsRangedHit(
        DamageSource source,
        EntityPlayer attacker,
        out string reason)
    {
        reason = "unclassified";
        if (source == null || attacker == null) return false;
        try
        {
            // Strongest signal: an explicit DamageSource type.  Explicit melee
            // wins over inherited class/kit names.
            foreach (string member in SourceTypeCandidates)
            {
                // A member that is missing or returns null is skipped, so the next candidate is
                // tried.
                object value = ReadMember(source, member);
                if (value == null) continue;
                string text = value.ToString().ToLowerInvariant();
                if (text.Contains("melee") || text.Contains("handtohand"))
                {
                    reason = "explicit_melee:" + text;
                    return false;
                }
                if (text.Contains("bullet") || text.Contains("ranged") ||
                    text.Contains("projectile") || text.Contains("arrow") ||
                    text.Contains("shotgun") || text.Contains("rocket"))
                {
                    reason = "source:" + member + "=" + text;
                    return true;
                }
            }

            // Second signal: an item carried on the damage source itself.
            foreach (string member in SourceWeaponCandidates)
            {
                string itemName = ItemName(ReadMember(source, member));
                if (RangedName(itemName))
                {
                    reason = "sourceWeapon:" + itemName;
                    return true;
                }
            }

            // Last signal: the attacker's held item. A null inventory makes every read null, so
            // nothing here counts as ranged.
            object inventory = ReadMember(attacker, "inventory");
            foreach (string member in HeldCandidates)
            {
                string itemName = ItemName(ReadMember(inventory, member));
                if (RangedName(itemName))
                {
                    reason = "held:" + itemName;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // One warning per exception type, after which the hit falls through as unclassified.
            string key = "classify:" + ex.GetType().Name;
            if (Diagnostics.Add(key))
                Debug.LogWarning("[WolfPet K16k7] GUN_CLASSIFY_ERROR " + ex);
        }

        // Reached both when nothing matched and after an error; the warning is printed once per
        // attacker entity id.
        if (Diagnostics.Add("unknown:" + attacker.entityId))
            Debug.LogWarning("[WolfPet K16k7] OWNER_HIT_NOT_CLASSIFIED player=" +
                             attacker.entityId + " source=" +
                             source.GetType().Name +
                             " (melee protected; please send log if an actual gun does no damage)");
        return false;
    }

    public static void AuditAllowed(
        EntityWolfPetK23G1C pet,
        int attacker,
        string reason)
    {
        // Printed once per wolf and attacker pair for the whole session.
        string key = "allow:" + pet.entityId + ":" + attacker;
        if (Diagnostics.Add(key))
            Debug.Log("[WolfPet K16k7] OWNER_RANGED_ALLOWED wolf=" +
                      pet.entityId + " attacker=" + attacker +
                      " detection=" + reason);
    }

    /// <summary>
    /// True only while bond is at or below zero and OnDamage recorded the drop; a positive bond
    /// clears the mark first.
    /// </summary>
    public static bool BrokeTrustAtZero(EntityWolfPetK23G1C pet)
    {
        if (pet == null) return false;
        if (pet.WolfPetBond > 0f)
        {
            FiredToZero.Remove(pet.entityId);
            return false;
        }
        return FiredToZero.Contains(pet.entityId);
    }

    public static void OnDamage(
        EntityWolfPetK23G1C pet,
        WolfPetAnimalDamageGuard.DamageBefore before,
        DamageSource source)
    {
        // Remote wolf copies, unowned wolves, and wolves already at zero health or downed before
        // the hit cost nothing.
        if (pet == null || pet.isEntityRemote || source == null) return;
        if (string.IsNullOrEmpty(pet.WolfPetOwnerKey)) return;
        if (before.Health <= 0 || before.Downed) return;

        // True when this hit moved the wolf into the downed state.
        bool downedByHit = pet.WolfPetDowned && !before.Downed;
        // Example: health 80 before and 55 after gives 25; a rise in health clamps to 0.
        int healthLoss = Mathf.Max(0, before.Health - pet.Health);
        if (healthLoss <= 0 && !downedByHit) return;

        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null || world.Players == null) return;
        // Linear search of the world's players for the id read from the damage source; a
        // non-player attacker leaves player null.
        int attackerId = WolfPetOwnerFriendlyFirePatch.ReadAttackerId(source);
        EntityPlayer player = null;
        foreach (EntityPlayer candidate in world.Players.list)
        {
            if (candidate != null && candidate.entityId == attackerId)
            {
                player = candidate;
                break;
            }
        }
        // Only the owner's own hits are charged, compared by player key.
        if (player == null || WolfPetK23G1C.PlayerKey(player) != pet.WolfPetOwnerKey)
            return;

        string reason;
        if (!IsRangedHit(source, player, out reason))
            return;

        ShotGroup group;
        // Example: a pellet at 10.00 s opens a group and costs 30, a pellet at 10.10 s joins it
        // for free, and one at 10.20 s (0.20 ≥ 0.18) opens a new group. The ≥ 0 check rejects a
        // group time later than the current time.
        bool grouped = Recent.TryGetValue(pet.entityId, out group) &&
                       group.Attacker == attackerId &&
                       Time.time - group.Time >= 0f &&
                       Time.time - group.Time < PelletGroupSeconds;
        float penalty = 0f;
        if (!grouped)
        {
            group = new ShotGroup { Time = Time.time, Attacker = attackerId };
            Recent[pet.entityId] = group;
            penalty += HitPenalty;
        }
        // The downed charge is paid once per group, so a later pellet in the same group that downs
        // the wolf adds only 30.
        if (downedByHit && !group.DownedCharged)
        {
            group.DownedCharged = true;
            penalty += DownedExtra;
        }
        // A grouped hit that does not newly down the wolf costs nothing and shows no toast.
        if (penalty <= 0f) return;

        WolfPetLoyalty.Ensure(pet);
        float bondBefore = pet.WolfPetBond;
        // Bond stays within 0 to 100; for example, 20 − 60 becomes 0 and marks the wolf in
        // FiredToZero.
        pet.WolfPetBond = Mathf.Clamp(bondBefore - penalty, 0f, 100f);
        if (pet.WolfPetBond <= 0f) FiredToZero.Add(pet.entityId);

        string label = WolfPetOrders.WolfLabel(pet);
        WolfPetCareToast.Show("Friendly Fire! " + label +
            (downedByHit ? " is Downed!  " : " was hurt!  ") +
            "Bond -" + Mathf.RoundToInt(penalty) + "!", false);
        Debug.Log("[WolfPet K16k7] OWNER_GUN_BOND_HIT wolf=" + pet.entityId +
                  " attacker=" + attackerId +
                  " hp=" + before.Health + "->" + pet.Health +
                  " downed=" + downedByHit +
                  " bond=" + bondBefore.ToString("F1") + "->" +
                  pet.WolfPetBond.ToString("F1") +
                  " penalty=" + penalty.ToString("F0") +
                  " grouped=" + grouped + " detection=" + reason);
    }
}
