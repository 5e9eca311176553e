/*
 * Keeps each owned wolf's bond score up to date. Tick runs only for local, non-downed pets that
 * have an owner: it sets the start bond, lets SocialTick turn world-tick time spent together, at
 * the kennel or apart into bond changes, applies the hunger and thirst drain, then checks whether
 * the pet should turn stray. Two static dictionaries keyed by entity id hold the state that is not
 * stored on the pet, and Forget clears both. OnCare and OnContact reset the neglect and absence
 * counters.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loyalty / bond to the owner. The first tick gives a pet without a bond a
/// start of 50. Feeding or watering raises it by 2 and healing by 4. Time near
/// the owner (+1) or resting at the kennel (+3) raises it once per interval.
/// Long absence from the owner, and severe hunger or thirst, lower it by 1.
///
/// At zero, while the pet is neglected, the grace period starts. Once
/// StrayGrace passes without new care, the pet is released as a Stray. It is
/// set free, its kennel and owner key are cleared and its attack target is
/// dropped. The owner sees one toast.
/// </summary>
public static class WolfPetLoyalty
{
    /// <summary>
    /// Seconds of severe hunger or thirst per bond point lost. The remainder carries over, so 65 s
    /// costs 1 point and keeps 5 s.
    /// </summary>
    private const float NeglectForOneBond = 60f;
    private const float StrayGrace = 300f; // ~5 min

    /// <summary>
    /// Seconds of severe need per entity id. The entry is removed as soon as the need is no longer
    /// severe, so partial progress is lost.
    /// </summary>
    private static readonly Dictionary<int, float> NeglectAccum = new Dictionary<int, float>();
    /// <summary>
    /// Last seen world tick per pet. Entries are checked by object reference, so a reused id or a
    /// new World starts a fresh session.
    /// </summary>
    private static readonly Dictionary<int, SocialSession> Sessions = new Dictionary<int, SocialSession>();

    public static void Forget(int id) { NeglectAccum.Remove(id); Sessions.Remove(id); }

    public static void OnContact(EntityWolfPetK23G1C pet)
    {
        if (pet == null)
            return;
        // Clearing both counters restarts the absence decay from zero, including its first
        // 48000-tick threshold.
        pet.WolfPetSocialAwayTicks = 0UL;
        pet.WolfPetSocialPenaltyTicks = 0UL;
    }

    private sealed class SocialSession
    {
        public EntityWolfPetK23G1C Pet;
        public World World;
        public ulong Tick;
    }

    private static void SocialTick(EntityWolfPetK23G1C pet)
    {
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null)
            return;
        ulong now = WolfPetFamily.WorldTick();
        if (now == 0UL)
            return;

        SocialSession session;
        if (!Sessions.TryGetValue(pet.entityId, out session) ||
            !ReferenceEquals(session.Pet, pet) ||
            !ReferenceEquals(session.World, world))
        {
            // A new session only records the tick. Bond changes begin on the next call, once an
            // elapsed span exists.
            Sessions[pet.entityId] = new SocialSession { Pet = pet, World = world, Tick = now };
            return;
        }

        // A tick that goes backwards counts as 0. Spans over 600 ticks are skipped, so a pause or
        // reload does not award or drain bond all at once.
        ulong elapsed = now >= session.Tick ? now - session.Tick : 0UL;
        session.Tick = now;
        if (elapsed == 0UL || elapsed > 600UL)
            return;

        EntityPlayer owner = WolfPetK23G1C.FindOwner(pet);
        // Together means within 24 units, compared as squared distance to avoid a square root.
        bool together = owner != null && (pet.position - owner.position).sqrMagnitude <= 24f * 24f;
        // Kennel rest needs Stay mode, home life on, hunger and thirst of at least 30, and the pet
        // within 5 units of the kennel, since 25 is 5 squared.
        bool home = pet.WolfPetKennelSet &&
                    pet.WolfPetCommand == (int)WolfPetK23G1C.Mode.Stay &&
                    pet.WolfPetHomeLifeEnabled &&
                    !pet.WolfPetDowned &&
                    pet.WolfPetHunger >= 30f && pet.WolfPetThirst >= 30f &&
                    (pet.position - pet.WolfPetKennelPos).sqrMagnitude <= 25f;

        if (together)
        {
            OnContact(pet);
            // The cap plus the subtraction give +1 per 24000 ticks together. Leaving the owner
            // resets this progress to 0.
            pet.WolfPetSocialTogetherTicks = System.Math.Min(24000UL,
                pet.WolfPetSocialTogetherTicks + elapsed);
            if (pet.WolfPetSocialTogetherTicks >= 24000UL)
            {
                pet.WolfPetSocialTogetherTicks -= 24000UL;
                float oldBond = pet.WolfPetBond;
                pet.WolfPetBond = Mathf.Min(100f, oldBond + 1f);
            }
        }
        else
            pet.WolfPetSocialTogetherTicks = 0UL;

        if (home)
        {
            pet.WolfPetSocialHomeTicks = System.Math.Min(24000UL,
                pet.WolfPetSocialHomeTicks + elapsed);
            OnContact(pet);
            if (pet.WolfPetSocialHomeTicks >= 24000UL)
            {
                pet.WolfPetSocialHomeTicks -= 24000UL;
                float oldBond = pet.WolfPetBond;
                pet.WolfPetBond = Mathf.Min(100f, oldBond + 3f);
            }
            // Returning here means the absence counters never grow while the pet rests at the
            // kennel.
            return;
        }

        pet.WolfPetSocialHomeTicks = 0UL;
        if (together)
            return;
        ulong oldAway = pet.WolfPetSocialAwayTicks;
        // Absence stops at the 48000 cap. Reaching the cap costs 1 point, and only on the call
        // that first reaches it.
        pet.WolfPetSocialAwayTicks = System.Math.Min(48000UL,
            oldAway + elapsed);
        if (oldAway < 48000UL &&
            pet.WolfPetSocialAwayTicks == 48000UL)
        {
            pet.WolfPetBond = Mathf.Max(0f, pet.WolfPetBond - 1f);
        }
        // The cap must already have been reached on an earlier call. After that, every 6000
        // further ticks costs 1 point. For example, 500 ticks per call costs 1 point every 12
        // calls.
        if (pet.WolfPetSocialAwayTicks >= 48000UL && oldAway >= 48000UL)
        {
            pet.WolfPetSocialPenaltyTicks += elapsed;
            if (pet.WolfPetSocialPenaltyTicks >= 6000UL)
            {
                pet.WolfPetSocialPenaltyTicks -= 6000UL;
                pet.WolfPetBond = Mathf.Max(0f, pet.WolfPetBond - 1f);
            }
        }
    }

    /// <summary>Gives a pet a start bond of 50 once, if it has none yet.</summary>
    public static void Ensure(EntityWolfPetK23G1C pet)
    {
        // Runs once per pet. A bond already above 0 is kept.
        if (pet == null || pet.WolfPetLoyaltyInitialized)
            return;
        if (pet.WolfPetBond <= 0f)
            pet.WolfPetBond = 50f;
        pet.WolfPetLoyaltyInitialized = true;
    }

    /// <summary>Care bumps bond and resets grace; called from feed/water/heal.</summary>
    public static void OnCare(EntityWolfPetK23G1C pet, string command)
    {
        if (pet == null || !pet.WolfPetLoyaltyInitialized || string.IsNullOrEmpty(pet.WolfPetOwnerKey))
            return;
        // Any other command gives 0 and returns without resetting neglect.
        float gain = command == "wolfpet_feed" || command == "wolfpet_water" ? 2f :
            (command == "wolfpet_heal" ? 4f : 0f);
        if (gain <= 0f)
            return;
        pet.WolfPetBond = Mathf.Min(100f, pet.WolfPetBond + gain);
        pet.WolfPetNeglectSeconds = 0f;
        OnContact(pet);
    }

    public static void Tick(EntityWolfPetK23G1C pet, float dt)
    {
        // Remote copies are skipped, and any dt outside (0, 10] is ignored.
        if (pet == null || pet.isEntityRemote || string.IsNullOrEmpty(pet.WolfPetOwnerKey) || pet.WolfPetDowned || dt <= 0f || dt > 10f)
            return;
        Ensure(pet);
        SocialTick(pet);

        bool severe = pet.WolfPetHunger < 15f || pet.WolfPetThirst < 15f;
        if (severe)
        {
            float n;
            NeglectAccum.TryGetValue(pet.entityId, out n);
            n += dt;
            if (n >= NeglectForOneBond)
            {
                n -= NeglectForOneBond;
                pet.WolfPetBond = Mathf.Max(0f, pet.WolfPetBond - 1f);
            }
            NeglectAccum[pet.entityId] = n;
        }
        else
            NeglectAccum.Remove(pet.entityId);

        bool firearmHarm = WolfPetFirearmBond.BrokeTrustAtZero(pet);
        // The stray countdown runs only at bond 0 while severe need, broken firearm trust or full
        // absence holds. Otherwise it is reset.
        if (pet.WolfPetBond > 0f || (!severe && !firearmHarm && pet.WolfPetSocialAwayTicks < 48000UL))
        {
            pet.WolfPetNeglectSeconds = 0f;
            return;
        }

        pet.WolfPetNeglectSeconds += dt;
        if (pet.WolfPetNeglectSeconds < StrayGrace)
            return;

        // Grace passed with bond 0 → Stray (release).
        EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(pet) as EntityPlayerLocal;
        World w = GameManager.Instance == null ? null : GameManager.Instance.World;
        // If the local owner or this exact entity cannot be found, NeglectSeconds stays past grace
        // and release is tried again on every tick.
        if (owner == null || w == null || w.GetEntity(pet.entityId) != pet)
            return;
        WolfPetK23G1C.SetMode(pet, WolfPetK23G1C.Mode.Free);
        WolfPetLastKnown.Forget(pet, owner, "become_stray");
        WolfPetHome.Forget(pet.entityId);
        pet.WolfPetKennelSet = false;
        pet.WolfPetKennelPos = Vector3.zero;
        pet.WolfPetBreedingEnabled = false;
        // Anchoring at the current spot keeps the freed wolf nearby.
        pet.WolfPetAnchor = pet.position;
        pet.WolfPetAnchorSet = true;
        pet.SetAttackTarget(null, 0);
        // With an empty owner key, Tick and OnCare return early from now on.
        pet.WolfPetOwnerKey = "";
        pet.WolfPetStray = true;
        pet.WolfPetNeglectSeconds = 0f;
        WolfPetK23G1C.InvalidateActivationCommands(pet, "stray_low_bond");
        Forget(pet.entityId);
        WolfPetCareToast.Show("Your neglected wolf has become a Stray. It can be claimed again.", false);
    }
}
