/*
 * Ages pups and scales their size, health, speed and bite by days old, sends parents to fight when
 * a pup is hurt, and drives conception and delivery at a shared kennel. Tick is the per-pet
 * driver. It turns world-tick gaps into age seconds, lowers breeding cooldowns and re-caps pup
 * health. For females it then either rolls conception or counts down gestation and calls
 * TryDeliver. BeginPregnancy stores the father's traits on the mother, so TryDeliver builds pups
 * from her alone. Static dictionaries keyed by entity id hold defense windows, last health caps
 * and delivery retry times until Forget clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class WolfPetFamily {
    /// <summary>
    /// Seconds of age that make one day. DaysOld divides by it, and Tick and Schedule convert world
    /// ticks at 24000 ticks per Day.
    /// </summary>
    public const float Day = 3600f;
    private const float ClockMultiplier = 1f;
    public const float AdultDays = 9f;
    /// <summary>
    /// Equals AdultDays times Day (9 × 3600 = 32400), and Tick stops aging a pup once it reaches
    /// this.
    /// </summary>
    private const float AdultAge = 32400f;
    /// <summary>
    /// One shared generator, and every use locks on it because System.Random is not safe for
    /// concurrent calls.
    /// </summary>
    private static readonly System.Random Dice = new System.Random();
    /// <summary>
    /// Time.time before which TryDeliver is not retried for a due mother, which spaces attempts 15
    /// seconds apart.
    /// </summary>
    private static readonly Dictionary<int, float> NextDeliveryAttempt = new Dictionary<int, float>();
    /// <summary>
    /// Mothers whose delivery is running. TryDeliver adds the id before spawning and removes it in
    /// finally, so a nested call for the same mother returns at once.
    /// </summary>
    private static readonly HashSet<int> ActiveBirths = new HashSet<int>();
    private static readonly Dictionary<int, Emergency> FamilyDefense = new Dictionary<int, Emergency>();
    /// <summary>
    /// Health cap each pup had at the previous tick, used to tell when a growth step has raised the
    /// cap.
    /// </summary>
    private static readonly Dictionary<int, int> LastStageHpCap = new Dictionary<int, int>();

    /// <summary>
    /// Day thresholds shared by every Marks table below: entry i of each table is the factor
    /// reached at DayMarks[i] days, ending at 1 at 9 days.
    /// </summary>
    private static readonly float[] DayMarks = { 0f, 0.75f, 2f, 4f, 6.5f, 9f };
    private static readonly float[] BodyMarks = { 0.43f, 0.53f, 0.66f, 0.79f, 0.91f, 1f };
    private static readonly float[] HpMarks = { 0.38f, 0.50f, 0.64f, 0.78f, 0.90f, 1f };
    private static readonly float[] SpeedMarks = { 0.52f, 0.61f, 0.73f, 0.83f, 0.93f, 1f };
    private static readonly float[] BiteMarks = { 0.40f, 0.52f, 0.64f, 0.78f, 0.91f, 1f };

    /// <summary>
    /// A parent's defense order: the entity to attack and the Time.time when the order lapses.
    /// </summary>
    private sealed class Emergency {
        public int ThreatId;
        public float Until;
    }

    /// <summary>
    /// Drops every per-id record, so a later entity with the same id starts with no defense, health
    /// cap, retry time or birth lock.
    /// </summary>
    public static void Forget(int id) { FamilyDefense.Remove(id); LastStageHpCap.Remove(id); NextDeliveryAttempt.Remove(id); ActiveBirths.Remove(id); }
    /// <summary>
    /// Returns 0 when there is no world or reading it throws, and Tick treats 0 as no clock, so it
    /// skips aging and conception.
    /// </summary>
    public static ulong WorldTick() { try { World world = GameManager.Instance == null ? null : GameManager.Instance.World; return world == null ? 0UL : world.worldTime; } catch { return 0UL; } }
    public static float DaysOld(EntityWolfPetK23G1C w) { return w == null ? 0f : Mathf.Max(0f, w.WolfPetAgeSeconds) / Day; }
    /// <summary>
    /// Gives a local, living wolf a genome id only once, and rolls its size gene in 0.9 to 1.14 at
    /// the same time.
    /// </summary>
    public static void EnsureGenome(EntityWolfPetK23G1C w) { if (w == null || w.isEntityRemote || w.IsDead() || !string.IsNullOrEmpty(w.WolfPetGenomeId)) return; w.WolfPetGenomeId = Guid.NewGuid().ToString("N"); lock (Dice) w.WolfPetSizeGene = 0.9f + (float)Dice.NextDouble() * 0.24f; }

    /// <summary>
    /// Checks the deadline too, because an expired entry stays in FamilyDefense until TickDefense
    /// removes it.
    /// </summary>
    public static bool IsDefending(EntityWolfPetK23G1C wolf) { Emergency e; return wolf != null && FamilyDefense.TryGetValue(wolf.entityId, out e) && Time.time < e.Until; }

    /// <summary>
    /// Sends the pup's own parents after a non-player, non-wolf attacker. Only born pups below
    /// adult with at least one parent genome id count. Parents are found by matching genome ids
    /// among wolves of the same owner within 35 units, so a parent that is farther away or downed
    /// is not called.
    /// </summary>
    public static void OnPupDamaged(EntityWolfPetK23G1C pup, int attackerId, int dealt) {
        if (pup == null || !pup.WolfPetBornPup || Stage(pup) == "ADULT" || dealt <= 0) return;
        if (string.IsNullOrEmpty(pup.WolfPetMotherGenomeId) && string.IsNullOrEmpty(pup.WolfPetFatherGenomeId)) return;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        EntityAlive threat = world == null ? null : world.GetEntity(attackerId) as EntityAlive;
        if (threat == null || threat.IsDead() || threat is EntityPlayer || threat is EntityWolfPetK23G1C) return;
        foreach (EntityWolfPetK23G1C w in NearbyWolves(pup.position, 35f)) {
            if (w == null || w == pup || w.WolfPetDowned || w.IsDead() || w.WolfPetOwnerKey != pup.WolfPetOwnerKey) continue;
            bool mother = !string.IsNullOrEmpty(pup.WolfPetMotherGenomeId) && pup.WolfPetMotherGenomeId == w.WolfPetGenomeId;
            bool father = !string.IsNullOrEmpty(pup.WolfPetFatherGenomeId) && pup.WolfPetFatherGenomeId == w.WolfPetGenomeId;
            if (!mother && !father) continue;
            // Each parent gets 22 seconds to fight, and a later hit overwrites the entry with a
            // fresh deadline and possibly a new attacker. Orders, kennel trips and follow are
            // cancelled so nothing pulls the parent away mid-fight.
            FamilyDefense[w.entityId] = new Emergency { ThreatId = threat.entityId, Until = Time.time + 22f };
            WolfPetOrders.Cancel(w.entityId);
            WolfPetHome.CancelGo(w.entityId);
            WolfPetK23G1C.ClearNativeFollow(w);
            w.SetAttackTarget(threat, 40);
        }
    }

    /// <summary>
    /// Returns true while a defense runs. It ends the defense, clearing target and follow, when the
    /// wolf is downed or dead, the 22 seconds have passed, the threat is gone or dead, or the
    /// threat is more than 55 units away.
    /// </summary>
    public static bool TickDefense(EntityWolfPetK23G1C wolf, float now) {
        Emergency e;
        if (wolf == null || !FamilyDefense.TryGetValue(wolf.entityId, out e)) return false;
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        EntityAlive threat = world == null ? null : world.GetEntity(e.ThreatId) as EntityAlive;
        if (wolf.WolfPetDowned || wolf.IsDead() || now >= e.Until || threat == null || threat.IsDead() || (wolf.position - threat.position).sqrMagnitude > 55f * 55f) {
            FamilyDefense.Remove(wolf.entityId);
            wolf.SetAttackTarget(null, 0);
            WolfPetK23G1C.ClearNativeFollow(wolf);
            return false;
        }
        wolf.SetAttackTarget(threat, 40);
        Vector3 away = wolf.position - threat.position;
        away.y = 0f;
        // Beyond 2.1 units the wolf runs to a point 1.5 units from the threat on the wolf's own
        // side, using forward if the two overlap horizontally, and falls back to Move if native
        // follow refuses. Inside 2.1 units it stops running.
        if (away.sqrMagnitude > 2.1f * 2.1f) {
            Vector3 spot = threat.position + (away.sqrMagnitude > .01f ? away.normalized : Vector3.forward) * 1.5f;
            if (!WolfPetK23G1C.OrderNativeFollow(wolf, spot, true, now)) WolfPetK23G1C.Move(wolf, spot, true);
        } else { WolfPetK23G1C.ClearNativeFollow(wolf); wolf.MovementRunning = false; }
        return true;
    }

    /// <summary>
    /// Linear between DayMarks. Example: at 1 day the segment 0.75–2 gives t = 0.25 / 1.25 = 0.2,
    /// so BodyMarks yields 0.53 + 0.2 × 0.13 = 0.556. Past 9 days it returns 1, matching the last
    /// entry of every table.
    /// </summary>
    private static float Interpolate(float days, float[] levels) {
        if (days <= 0f) return levels[0];
        for (int i = 1; i < DayMarks.Length; i++) if (days <= DayMarks[i]) {
            float t = Mathf.Clamp01((days - DayMarks[i - 1]) / (DayMarks[i] - DayMarks[i - 1]));
            return Mathf.Lerp(levels[i - 1], levels[i], t);
        }
        return 1f;
    }
    /// <summary>
    /// Wolves not born as pups are always at full scale, so these factors apply only to born pups.
    /// </summary>
    public static float GrowthScale(EntityWolfPetK23G1C w) { return w == null || !w.WolfPetBornPup ? 1f : Interpolate(DaysOld(w), BodyMarks); }
    public static float StageFactor(EntityWolfPetK23G1C w) { return w == null || !w.WolfPetBornPup ? 1f : Interpolate(DaysOld(w), HpMarks); }
    public static float StageSpeedFactor(EntityWolfPetK23G1C w) { return w == null || !w.WolfPetBornPup ? 1f : Interpolate(DaysOld(w), SpeedMarks); }
    public static float StageBiteFactor(EntityWolfPetK23G1C w) { return w == null || !w.WolfPetBornPup ? 1f : Interpolate(DaysOld(w), BiteMarks); }
    /// <summary>
    /// Example: a base max health of 200 for a newborn gives 200 × 0.38 = 76. The floor of 1 keeps
    /// very small bases from rounding to zero.
    /// </summary>
    public static int StageMaxHealth(EntityWolfPetK23G1C w) { return w == null ? 1 : Mathf.Max(1, Mathf.RoundToInt(w.GetMaxHealth() * StageFactor(w))); }
    /// <summary>
    /// The thresholds mirror DayMarks, so a stage change coincides with a table breakpoint.
    /// </summary>
    public static string Stage(EntityWolfPetK23G1C w) {
        if (w == null || !w.WolfPetBornPup) return "ADULT";
        float d = DaysOld(w);
        if (d < 0.75f) return "NEWBORN";
        if (d < 2f) return "PUPPY";
        if (d < 4f) return "JUVENILE";
        if (d < 6.5f) return "TEEN";
        if (d < 9f) return "YOUNG ADULT";
        return "ADULT";
    }

    /// <summary>
    /// Breeding fitness: owned, not stray or downed, sexed, adult, within 6 units of its set
    /// kennel, bond 75 or more, hunger and thirst 70 or more, infection under 5, at least 65%
    /// health, no cooldown left and not pregnant. Remote entities fail, so only the local copy
    /// breeds.
    /// </summary>
    private static bool HealthyAdult(EntityWolfPetK23G1C w) {
        return w != null && !w.isEntityRemote && !w.WolfPetDowned && !w.WolfPetStray && !string.IsNullOrEmpty(w.WolfPetOwnerKey) && w.WolfPetRarity > 0 && (w.WolfPetSex == 1 || w.WolfPetSex == 2) &&
            Stage(w) == "ADULT" && w.WolfPetKennelSet && (w.position - w.WolfPetKennelPos).sqrMagnitude <= 6f * 6f && w.WolfPetBond >= 75f && w.WolfPetHunger >= 70f && w.WolfPetThirst >= 70f && w.WolfPetInfection < 5f && w.Health >= w.GetMaxHealth() * .65f && w.WolfPetBreedingCooldown <= .01f && w.WolfPetGestationSeconds < 0f;
    }
    /// <summary>
    /// Reads the world's entity list by reflection on fields named Entities and list, and filters
    /// by squared distance. Any failure logs a warning and returns what was gathered so far. Every
    /// call walks all entities.
    /// </summary>
    private static List<EntityWolfPetK23G1C> NearbyWolves(Vector3 pos, float radius) {
        List<EntityWolfPetK23G1C> result = new List<EntityWolfPetK23G1C>();
        try {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) return result;
            FieldInfo f = AccessTools.Field(world.GetType(), "Entities");
            object collection = f == null ? null : f.GetValue(world);
            FieldInfo listField = collection == null ? null : AccessTools.Field(collection.GetType(), "list");
            IEnumerable list = listField == null ? null : listField.GetValue(collection) as IEnumerable;
            if (list == null) return result;
            foreach (object raw in list) {
                EntityWolfPetK23G1C w = raw as EntityWolfPetK23G1C;
                if (w != null && (w.position - pos).sqrMagnitude <= radius * radius) result.Add(w);
            }
        } catch (Exception e) { Debug.LogWarning("[WolfPet K11FAMILY] LIST_SCAN_FAILED " + e.GetType().Name); }
        return result;
    }

    /// <summary>
    /// Prefers the cached name. Next it looks for a wolf within 120 units with that genome id and a
    /// non-empty cleaned name, and caches that name on the child. Otherwise it shows GENOME plus
    /// the first eight characters of the id in upper case.
    /// </summary>
    public static string ParentDisplay(EntityWolfPetK23G1C child, bool mother) {
        if (child == null) return "UNKNOWN";
        string id = mother ? child.WolfPetMotherGenomeId : child.WolfPetFatherGenomeId;
        if (string.IsNullOrEmpty(id)) return "UNKNOWN";
        string cached = mother ? child.WolfPetMotherName : child.WolfPetFatherName;
        if (!string.IsNullOrEmpty(cached)) return cached;
        foreach (EntityWolfPetK23G1C w in NearbyWolves(child.position, 120f)) {
            if (w != null && w.WolfPetGenomeId == id) {
                string n = WolfPetK23G1C.CleanWolfName(w.WolfPetCustomName);
                if (!string.IsNullOrEmpty(n)) { if (mother) child.WolfPetMotherName = n; else child.WolfPetFatherName = n; return n; }
            }
        }
        return "GENOME " + (id.Length > 8 ? id.Substring(0, 8) : id).ToUpperInvariant();
    }

    private static float Roll(float min, float max) { lock (Dice) return min + (float)Dice.NextDouble() * (max - min); }
    private static bool Chance(float chance) { lock (Dice) return Dice.NextDouble() < chance; }
    /// <summary>
    /// Turns a random number of days into ticks. Example: 0.5 days is 0.5 × 24000 = 12000 ticks
    /// after now, and at least 1 tick is always added.
    /// </summary>
    private static ulong Schedule(ulong now, float daysFrom, float daysTo) { return now + (ulong)Math.Max(1, Mathf.RoundToInt(Roll(daysFrom, daysTo) * 24000f / ClockMultiplier)); }

    /// <summary>
    /// Only the owner may toggle. Disabling is allowed at any age and enabling only for adults.
    /// Either way the conception schedule resets, so RollConception draws a fresh first delay.
    /// </summary>
    public static void ToggleBreeding(EntityWolfPetK23G1C w, EntityPlayerLocal owner) {
        if (w == null || owner == null || !WolfPetK23G1C.IsOwner(w, owner)) return;
        if (Stage(w) != "ADULT" && !w.WolfPetBreedingEnabled) { WolfPetCareToast.Show("Breeding can only be enabled for an adult wolf.", false); return; }
        w.WolfPetBreedingEnabled = !w.WolfPetBreedingEnabled;
        w.WolfPetNextConceptionTick = 0UL;
        WolfPetCareToast.Show(w.WolfPetBreedingEnabled ? "Natural breeding allowed. No pregnancy is guaranteed." : "Natural breeding disabled.", true);
    }

    /// <summary>
    /// A partner must be of the other sex, have the same owner and breeding enabled, and pass
    /// HealthyAdult. Its kennel position must lie within squared distance 3 (about 1.73 units) of
    /// the selected wolf's, and the wolf itself within 8 units. The first match in list order wins.
    /// </summary>
    private static EntityWolfPetK23G1C FindPartner(EntityWolfPetK23G1C selected) {
        foreach (EntityWolfPetK23G1C w in NearbyWolves(selected.WolfPetKennelPos, 9f)) {
            if (w == selected || w.WolfPetSex == selected.WolfPetSex || w.WolfPetOwnerKey != selected.WolfPetOwnerKey || !w.WolfPetBreedingEnabled || !HealthyAdult(w)) continue;
            Vector3 delta = w.WolfPetKennelPos - selected.WolfPetKennelPos;
            if (delta.sqrMagnitude <= 3f && (w.position - selected.position).sqrMagnitude <= 8f * 8f) return w;
        }
        return null;
    }

    /// <summary>
    /// Refuses a litter while another female sharing the kennel is pregnant, or when three or more
    /// born pups below adult already share it. Kennels count as shared when their positions lie
    /// within squared distance 3.
    /// </summary>
    private static bool KennelSafeForLitter(EntityWolfPetK23G1C mother) {
        int pups = 0;
        foreach (EntityWolfPetK23G1C w in NearbyWolves(mother.WolfPetKennelPos, 9f)) {
            if (w == mother || w.WolfPetOwnerKey != mother.WolfPetOwnerKey || !w.WolfPetKennelSet || (w.WolfPetKennelPos - mother.WolfPetKennelPos).sqrMagnitude > 3f) continue;
            if (w.WolfPetSex == 2 && w.WolfPetGestationSeconds >= 0f) return false;
            if (w.WolfPetBornPup && Stage(w) != "ADULT") pups++;
        }
        return pups < 3;
    }

    /// <summary>
    /// Everything TryDeliver needs from the father is copied onto the mother's Sire fields, so the
    /// father need not be nearby at birth. Gestation is 3 to 5 Days (10800 to 18000 seconds), and
    /// only the father gets a cooldown here.
    /// </summary>
    private static void BeginPregnancy(EntityWolfPetK23G1C mother, EntityWolfPetK23G1C father) {
        EnsureGenome(mother); EnsureGenome(father);
        mother.WolfPetSireGenomeId = father.WolfPetGenomeId;
        mother.WolfPetSireName = WolfPetK23G1C.CleanWolfName(father.WolfPetCustomName);
        mother.WolfPetSireSizeGene = father.WolfPetSizeGene;
        mother.WolfPetGestationSeconds = Roll(3f, 5f) * Day;
        mother.WolfPetSireRarity = father.WolfPetRarity;
        mother.WolfPetSireFur = father.WolfPetFur;
        mother.WolfPetSireSpeed = father.WolfPetGeneSpeed;
        mother.WolfPetSireDamage = father.WolfPetGeneDamage;
        mother.WolfPetSireAttack = father.WolfPetGeneAttackSpeed;
        mother.WolfPetSireHealth = father.GetMaxHealth();
        // One pup 70% of the time; otherwise two with chance 10/12, else three, which gives 70%,
        // 25% and 5% overall.
        mother.WolfPetExpectedLitter = (byte)(Chance(0.70f) ? 1 : (Chance(10f / 12f) ? 2 : 3));
        father.WolfPetBreedingCooldown = Roll(2f, 4f) * Day;
        mother.WolfPetNextConceptionTick = 0UL;
        WolfPetCareToast.Show("A wolf is expecting puppies!", true);
    }

    /// <summary>
    /// Runs only for an enabled, adult, non-pregnant female with no cooldown. The first call only
    /// schedules a check 0.05 to 0.9 days out. Each due check reschedules 0.5 to 1.5 days ahead
    /// before testing fitness, so a failed check still waits a full interval. A due check with a
    /// fit mother, a safe kennel and a partner conceives 10% of the time.
    /// </summary>
    private static void RollConception(EntityWolfPetK23G1C mother, ulong tick) {
        if (!mother.WolfPetBreedingEnabled || mother.WolfPetSex != 2 || Stage(mother) != "ADULT" || mother.WolfPetGestationSeconds >= 0f || mother.WolfPetBreedingCooldown > 0f) return;
        if (mother.WolfPetNextConceptionTick == 0UL) { mother.WolfPetNextConceptionTick = Schedule(tick, .05f, .9f); return; }
        if (tick < mother.WolfPetNextConceptionTick) return;
        mother.WolfPetNextConceptionTick = Schedule(tick, .5f, 1.5f);
        if (!HealthyAdult(mother) || !KennelSafeForLitter(mother)) return;
        EntityWolfPetK23G1C partner = FindPartner(mother);
        if (partner == null || !Chance(.10f)) return;
        BeginPregnancy(mother, partner);
    }

    /// <summary>
    /// Skips remote copies and frame gaps above 10 seconds. Age and cooldowns advance by world time
    /// rather than dt, so time spent while the pet was not ticking still counts.
    /// </summary>
    public static void Tick(EntityWolfPetK23G1C pet, float dt, float now) {
        if (pet == null || pet.isEntityRemote || dt <= 0f || dt > 10f) return;
        ulong tick = WorldTick();
        float elapsed = 0f;
        if (tick != 0UL) {
            // Example: a gap of 2400 ticks gives 2400 × 3600 / 24000 = 360 seconds. The gap is
            // capped at 360000 ticks (15 days), and the first tick with no stored clock only
            // records it.
            if (pet.WolfPetLastWorldTick != 0UL && tick > pet.WolfPetLastWorldTick) elapsed = Math.Min(360000UL, tick - pet.WolfPetLastWorldTick) * Day / 24000f * ClockMultiplier;
            pet.WolfPetLastWorldTick = tick;
        }
        if (pet.WolfPetBreedingCooldown > 0f) pet.WolfPetBreedingCooldown = Mathf.Max(0f, pet.WolfPetBreedingCooldown - elapsed);
        if (pet.WolfPetBornPup && pet.WolfPetAgeSeconds < AdultAge) {
            pet.WolfPetAgeSeconds = Mathf.Min(AdultAge, pet.WolfPetAgeSeconds + elapsed);
            // If the cap rose and the pup was within 1 of the old cap, health moves up to the new
            // cap so a full pup stays full as it grows. Otherwise health is only clamped down to
            // the cap.
            int cap = StageMaxHealth(pet), prev = 0; if (LastStageHpCap.TryGetValue(pet.entityId, out prev) && cap > prev && pet.Health >= prev - 1) pet.Health = cap; else if (pet.Health > cap) pet.Health = cap; LastStageHpCap[pet.entityId] = cap;
            WolfPetHealthIntegrity.NoteHeal(pet);
        }

        // Only females go on. Gestation below 0 means not pregnant, above 0 counts down, and
        // exactly 0 means due. A due mother reaches TryDeliver every 15 seconds until the whole
        // litter is delivered.
        if (pet.WolfPetSex != 2) return;
        if (pet.WolfPetGestationSeconds < 0f) { if (tick > 0UL) RollConception(pet, tick); return; }
        if (pet.WolfPetGestationSeconds > 0f) { pet.WolfPetGestationSeconds = Mathf.Max(0f, pet.WolfPetGestationSeconds - elapsed); if (pet.WolfPetGestationSeconds > 0f) return; }
        float retry; if (NextDeliveryAttempt.TryGetValue(pet.entityId, out retry) && now < retry) return;
        NextDeliveryAttempt[pet.entityId] = now + 15f;
        TryDeliver(pet);
    }

    /// <summary>
    /// Weighted draw of rarity 1 to 4 from the unordered parent pair. Each row sums to 1000, and
    /// pairs outside the listed ones fall to the last row. Example: parents 1 and 1 with a roll of
    /// 850 subtract 800 to leave 50, then 170 goes negative, so the result is rarity 2.
    /// </summary>
    private static int PickRarity(int a, int b) {
        int low = Math.Min(a, b), high = Math.Max(a, b);
        int[] weights = low == 1 && high == 1 ? new[] { 800,170,29,1 } :
            low == 1 && high == 2 ? new[] { 250,550,170,30 } :
            low == 1 && high == 3 ? new[] { 100,350,480,70 } :
            low == 1 && high == 4 ? new[] { 40,210,450,300 } :
            low == 2 && high == 2 ? new[] { 80,700,200,20 } :
            low == 2 && high == 3 ? new[] { 20,200,630,150 } :
            low == 2 && high == 4 ? new[] { 10,80,450,460 } :
            low == 3 && high == 3 ? new[] { 10,90,650,250 } :
            low == 3 && high == 4 ? new[] { 0,20,250,730 } : new[] { 0,0,20,980 };
        int total = 0; foreach (int w in weights) total += w;
        int roll = 0; lock (Dice) roll = Dice.Next(total);
        for (int i = 0; i < 4; i++) { roll -= weights[i]; if (roll < 0) return i + 1; }
        return 4;
    }

    /// <summary>
    /// Takes the larger of the rarity floor and the parents' mean, jitters it by ±0.012, adds 0.01
    /// to 0.05 with 15% chance, and clamps to [1, cap]. Example: rarity 3 with step 0.05 gives a
    /// floor of 1.1, and parents 1.0 and 1.1 average 1.05, so the base is 1.1.
    /// </summary>
    private static float OffspringStat(float female, float male, int rarity, float rarityStep, float cap) {
        float floor = 1f + (rarity - 1) * rarityStep;
        float midParent = (female + male) * .5f;
        float value = Mathf.Max(floor, midParent) + Roll(-.012f, .012f);
        if (Chance(.15f)) value += Roll(.01f, .05f);
        return Mathf.Clamp(value, 1f, cap);
    }

    /// <summary>
    /// Spawns up to three pups per call from the mother's Sire fields and lowers the expected count
    /// for each one confirmed. The rest waits for the next retry from Tick when no slot is free,
    /// the world is missing or the mother is not eligible. The mother is reset only once the count
    /// reaches zero.
    /// </summary>
    private static void TryDeliver(EntityWolfPetK23G1C mother) {
        if (mother == null || !ActiveBirths.Add(mother.entityId)) return;
        try {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null || mother.WolfPetDowned || mother.WolfPetStray || string.IsNullOrEmpty(mother.WolfPetOwnerKey) || !mother.WolfPetKennelSet) return;
            // A zero count is raised to one, so a finished gestation still delivers.
            if (mother.WolfPetExpectedLitter < 1) mother.WolfPetExpectedLitter = 1;
            int spawned = 0;
            while (mother.WolfPetExpectedLitter > 0 && spawned < 3) {
                // Stable side/diagonal slots first.
                Vector3 spawnPos = Vector3.zero; bool foundSpace = false;
                Vector3[] slots = {
                    mother.position + new Vector3(1.7f,.2f,0), mother.position + new Vector3(-1.7f,.2f,0),
                    mother.position + new Vector3(0,.2f,1.7f), mother.position + new Vector3(0,.2f,-1.7f),
                    mother.position + new Vector3(2.4f,.2f,2.4f) };
                foreach (Vector3 candidate in slots) {
                    if (!world.CanMobsSpawnAtPos(candidate)) continue;
                    // A slot counts as taken when any wolf other than the mother is within 0.85
                    // units.
                    bool occupied = false; foreach (EntityWolfPetK23G1C other in NearbyWolves(candidate, .85f)) if (other != mother) { occupied = true; break; }
                    if (!occupied) { spawnPos = candidate; foundSpace = true; break; }
                }
                if (!foundSpace) { Debug.LogWarning("[WolfPet K11N] DELIVERY_RETRY_NO_SPACE mother=" + mother.entityId + " remaining=" + mother.WolfPetExpectedLitter); break; }
                int cls = EntityClass.FromString("petWolfK23G1C");
                EntityWolfPetK23G1C w = EntityFactory.CreateEntity(cls, spawnPos) as EntityWolfPetK23G1C;
                if (w == null) break;
                int rarity = PickRarity(mother.WolfPetRarity, mother.WolfPetSireRarity);
                bool sireFur = Chance(.5f);
                w.WolfPetSex = Chance(.5f) ? (byte)1 : (byte)2;
                w.WolfPetOwnerKey = mother.WolfPetOwnerKey;
                w.WolfPetCustomName = "Wolf Pup";
                w.WolfPetCommand = (byte)WolfPetK23G1C.Mode.Stay; w.WolfPetAnchorSet = true; w.WolfPetAnchor = spawnPos;
                w.WolfPetRarity = (byte)rarity; w.WolfPetFur = sireFur ? mother.WolfPetSireFur : mother.WolfPetFur;
                w.WolfPetGeneSpeed = OffspringStat(mother.WolfPetGeneSpeed, mother.WolfPetSireSpeed, rarity, .05f, 1.35f);
                w.WolfPetGeneDamage = OffspringStat(mother.WolfPetGeneDamage, mother.WolfPetSireDamage, rarity, .08f, 1.48f);
                w.WolfPetGeneAttackSpeed = OffspringStat(mother.WolfPetGeneAttackSpeed, mother.WolfPetSireAttack, rarity, .05f, 1.35f);
                w.WolfPetBond = 75f; w.WolfPetLoyaltyInitialized = true;
                w.WolfPetHunger = 95f; w.WolfPetThirst = 95f;
                w.WolfPetBornPup = true; w.WolfPetAgeSeconds = 0f;
                EnsureGenome(mother);
                // The pup gets its id directly rather than through EnsureGenome, which would also
                // roll a random size gene; the size gene is inherited below.
                w.WolfPetGenomeId = Guid.NewGuid().ToString("N");
                w.WolfPetMotherGenomeId = mother.WolfPetGenomeId; w.WolfPetFatherGenomeId = mother.WolfPetSireGenomeId;
                w.WolfPetMotherName = WolfPetK23G1C.CleanWolfName(mother.WolfPetCustomName); w.WolfPetFatherName = WolfPetK23G1C.CleanWolfName(mother.WolfPetSireName);
                // The size gene is the parents' mean plus 0.01 to 0.045 with 15% chance, else
                // ±0.015. It is kept within EnsureGenome's 0.9 to 1.14 range.
                float sizeBase = (mother.WolfPetSizeGene + mother.WolfPetSireSizeGene) * .5f;
                float sizeMutation = Chance(.15f) ? Roll(.01f,.045f) : Roll(-.015f,.015f);
                w.WolfPetSizeGene = Mathf.Clamp(sizeBase + sizeMutation, .9f, 1.14f);
                w.WolfPetGestationSeconds = -1f; w.WolfPetKennelSet = true; w.WolfPetKennelPos = mother.WolfPetKennelPos;
                // Pup max health is the parents' mean max times 0.985 to 1.02, plus 10 per rarity
                // step above the better parent, plus 1% to 5% with 15% chance, clamped to 1..600.
                // Example: 200 and 180 average 190, and rarity 3 over a best parent of 2 adds 10,
                // so about 200.
                int parentMax = Mathf.RoundToInt((mother.GetMaxHealth() + mother.WolfPetSireHealth) * .5f);
                int hp = Mathf.Clamp(Mathf.RoundToInt(parentMax * Roll(.985f,1.02f) + (rarity > Mathf.Max(mother.WolfPetRarity,mother.WolfPetSireRarity) ? (rarity - Mathf.Max(mother.WolfPetRarity,mother.WolfPetSireRarity)) * 10f : 0f) + (Chance(.15f)?parentMax*Roll(.01f,.05f):0f)),1,600);
                w.WolfPetFixedMaxHealth = hp; WolfPetK23G1C.SyncNativeHealthStat(w, hp, "k11n_pup_presets");
                world.SpawnEntityInWorld(w);
                // Only a pup the world returns under its id is counted against the litter.
                if (world.GetEntity(w.entityId) != w) { Debug.LogWarning("[WolfPet K11N] DELIVERY_SPAWN_UNCONFIRMED mother=" + mother.entityId); return; }
                WolfPetK23G1C.SyncNativeHealthStat(w, hp, "k11n_pup_spawned");
                WolfPetK23G1C.SetMode(w, WolfPetK23G1C.Mode.Stay);
                // Starts the newborn at no more than its newborn stage cap.
                w.Health = Mathf.Min(StageMaxHealth(w), Mathf.Max(1,w.Health));
                // Seeds the clock, so the pup's age counts from birth at its next Tick.
                w.WolfPetLastWorldTick = WorldTick();
                mother.WolfPetExpectedLitter--; spawned++;
                WolfPetK23G1C.ApplyNativeWolfName(w, "k11n_newborn");
                WolfPetK23G1C.InvalidateActivationCommands(w, "k11n_newborn");
            }
            // Clears the sire data, disables breeding and sets a 10 to 15 Day cooldown, so the
            // owner must enable breeding again after a litter.
            if (mother.WolfPetExpectedLitter == 0) {
                mother.WolfPetGestationSeconds = -1f; mother.WolfPetSireRarity = 0; mother.WolfPetSireHealth = 0; mother.WolfPetSireGenomeId = ""; mother.WolfPetSireSizeGene = 1f; mother.WolfPetSireName = "";
                mother.WolfPetBreedingCooldown = Roll(10f,15f) * Day; mother.WolfPetBreedingEnabled = false; mother.WolfPetNextConceptionTick = 0UL;
                WolfPetCareToast.Show(spawned == 1 ? "A wolf pup was born!" : "A litter of wolf pups was born!", true);
            }
        } catch (Exception e) { Debug.LogError("[WolfPet K11N] DELIVERY_FAILED " + e); }
        finally { ActiveBirths.Remove(mother.entityId); }
    }
}
