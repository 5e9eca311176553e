/*
 * Persists the pet wolf's extra state by appending a versioned block after the entity's base data.
 * Write always emits version 16, with most fields clamped to their allowed ranges. Read accepts
 * versions 1 to 16, reads only the fields each version contains and resets the rest to defaults,
 * so the field order must match exactly between the two methods. After reading, Read validates the
 * fixed health cap and joins it to the native health stat before restoring the saved health. It
 * then applies the name, the downed state and the activation-command refresh. Max-health audit
 * logging brackets both directions.
 */
using UnityEngine;

/// <summary>
/// Native wolf pet entity.
///
/// Persisted world state follows the vanilla body as a versioned extension block:
/// - Follow/Stay command, anchor, Hunger/Thirst, optional custom name,
///   optional fixed max HP, downed flag.
/// - Infection/bond/customization, loyalty and kennel metadata.
/// - Breeding, genome and family metadata, wild taming progress and social timers.
/// - Current health and the Stay home-life flag.
/// </summary>
public partial class EntityWolfPetK23G1C : EntityAnimal
{
    public byte WolfPetCommand;       // 0 Follow, 1 Stay, 2 Free.
    /// <summary>
    /// Saved as true only for a Stay wolf with a kennel. Read also requires an owner.
    /// </summary>
    public bool WolfPetHomeLifeEnabled;
    public Vector3 WolfPetAnchor;
    public bool WolfPetAnchorSet;
    public int WolfPetFixedMaxHealth; // 0 means legacy/internal. Else stable fixed cap.
    public bool WolfPetDowned;
    public float WolfPetInfection;
    public float WolfPetBond;
    public byte WolfPetRarity;
    public byte WolfPetFur;
    /// <summary>
    /// Holds 0, 1 or 2; Read resets anything above 2 to 0. When older saves are rescaled, a value
    /// of 2 selects the longer breeding cooldown.
    /// </summary>
    public byte WolfPetSex;
    public bool WolfPetLoyaltyInitialized;
    public float WolfPetNeglectSeconds;
    public bool WolfPetStray;
    public bool WolfPetKennelSet;
    public bool WolfPetBornPup;
    public float WolfPetAgeSeconds;
    public float WolfPetBreedingCooldown;
    public byte WolfPetSireRarity;
    public byte WolfPetSireFur;
    public int WolfPetSireHealth;
    public bool WolfPetBreedingEnabled;
    /// <summary>
    /// Raw world-tick values, read without clamping. Saves older than version 11 start them at 0.
    /// </summary>
    public ulong WolfPetNextConceptionTick;
    public ulong WolfPetLastWorldTick;
    public byte WolfPetExpectedLitter;
    /// <summary>
    /// Kept within 0..4 on save and on load; an unnamed wild wolf shows "Wild Wolf (Trust n/4)"
    /// only while this is below 4.
    /// </summary>
    public byte WolfPetWildTameTreats;
    public float WolfPetWildTameCooldown;
    /// <summary>
    /// Capped on both save and load: home 24000, away 48000, penalty 6000, together 24000.
    /// </summary>
    public ulong WolfPetSocialHomeTicks;
    public ulong WolfPetSocialAwayTicks;
    public ulong WolfPetSocialPenaltyTicks;
    public ulong WolfPetSocialTogetherTicks;
    // Extension block starts with its own version byte.
    public override void Write(PooledBinaryWriter bw, StreamModeWrite mode)
    {
        // Logs the cap from ResolveFixedMaxForSave before anything is written; the same call later
        // supplies the saved cap and the bound for the saved health.
        WolfPetMaxHpAudit.WorldWrite(this, WolfPetK23G1C.ResolveFixedMaxForSave(this), Health);
        base.Write(bw, mode);
        // The extension version byte. New fields must be appended at the end, with a matching
        // version branch in Read, so that older saves still parse field by field.
        bw.Write((byte)16);
        // Null strings are written as empty, so every string slot is always present in the stream.
        bw.Write(WolfPetOwnerKey ?? "");
        bw.Write(WolfPetCommand);
        bw.Write(WolfPetAnchorSet);
        bw.Write(WolfPetAnchor.x);
        bw.Write(WolfPetAnchor.y);
        bw.Write(WolfPetAnchor.z);
        // Hunger and thirst are stored within 0..100, the same range Read enforces.
        bw.Write(Mathf.Clamp(WolfPetHunger, 0f, 100f));
        bw.Write(Mathf.Clamp(WolfPetThirst, 0f, 100f));
        bw.Write(WolfPetCustomName ?? "");
        // When the resolved cap is 0, the health written at the end is clamped to exactly 1,
        // because the bound is max(1, 0) = 1. Read applies saved health only when the cap is
        // positive, so that value is then ignored.
        bw.Write(WolfPetK23G1C.ResolveFixedMaxForSave(this));
        bw.Write(WolfPetDowned);
        bw.Write(Mathf.Clamp(WolfPetInfection, 0f, 100f));
        bw.Write(Mathf.Clamp(WolfPetBond, 0f, 100f));
        bw.Write(WolfPetRarity);
        bw.Write(WolfPetFur);
        bw.Write(WolfPetGeneSpeed);
        bw.Write(WolfPetGeneDamage);
        bw.Write(WolfPetGeneAttackSpeed);
        bw.Write(WolfPetLoyaltyInitialized);
        bw.Write(WolfPetNeglectSeconds);
        bw.Write(WolfPetStray);
        bw.Write(WolfPetKennelSet);
        bw.Write(WolfPetKennelPos.x);
        bw.Write(WolfPetKennelPos.y);
        bw.Write(WolfPetKennelPos.z);
        bw.Write(WolfPetSex);
        bw.Write(WolfPetBornPup);
        // Age and breeding cooldown are capped at 360000 seconds.
        bw.Write(Mathf.Clamp(WolfPetAgeSeconds, 0f, 360000f));
        bw.Write(Mathf.Clamp(WolfPetBreedingCooldown, 0f, 360000f));
        // Gestation keeps -1 as the no-pregnancy marker instead of letting the clamp turn it into
        // 0.
        bw.Write(WolfPetGestationSeconds < 0f ? -1f : Mathf.Clamp(WolfPetGestationSeconds, 0f, 360000f));
        bw.Write(WolfPetSireRarity);
        bw.Write(WolfPetSireFur);
        bw.Write(WolfPetSireSpeed);
        bw.Write(WolfPetSireDamage);
        bw.Write(WolfPetSireAttack);
        bw.Write(WolfPetSireHealth);
        bw.Write(WolfPetGenomeId ?? "");
        bw.Write(WolfPetMotherGenomeId ?? "");
        bw.Write(WolfPetFatherGenomeId ?? "");
        bw.Write(WolfPetSireGenomeId ?? "");
        bw.Write(Mathf.Clamp(WolfPetSizeGene, 0.90f, 1.14f));
        bw.Write(Mathf.Clamp(WolfPetSireSizeGene, 0.90f, 1.14f));
        bw.Write(WolfPetBreedingEnabled);
        bw.Write(WolfPetNextConceptionTick);
        bw.Write(WolfPetLastWorldTick);
        bw.Write(WolfPetExpectedLitter);
        bw.Write(WolfPetMotherName ?? "");
        bw.Write(WolfPetFatherName ?? "");
        bw.Write(WolfPetSireName ?? "");
        // Narrowed to a byte after clamping to 0..4, so the cast cannot wrap.
        bw.Write((byte)Mathf.Clamp(WolfPetWildTameTreats, 0, 4));
        bw.Write(WolfPetWildTamerKey ?? "");
        bw.Write(Mathf.Clamp(WolfPetWildTameCooldown, 0f, 40f));
        bw.Write(System.Math.Min(WolfPetSocialHomeTicks, 24000UL));
        bw.Write(System.Math.Min(WolfPetSocialAwayTicks, 48000UL));
        bw.Write(System.Math.Min(WolfPetSocialPenaltyTicks, 6000UL));
        bw.Write(System.Math.Min(WolfPetSocialTogetherTicks, 24000UL));
        // Version 15: current health, bounded by the fixed cap.
        bw.Write(Mathf.Clamp(Health, 1, Mathf.Max(1, WolfPetK23G1C.ResolveFixedMaxForSave(this))));
        // Version 16: home life is only kept for a Stay wolf with a kennel.
        bw.Write(WolfPetHomeLifeEnabled && WolfPetKennelSet && WolfPetCommand == (byte)WolfPetK23G1C.Mode.Stay);
    }

    public override void Read(byte version, PooledBinaryReader br, StreamModeRead mode)
    {
        // Base data must be consumed first, because the extension block follows it in the stream.
        base.Read(version, br, mode);
        byte extensionVersion = br.ReadByte();
        // Any other version byte aborts the load with InvalidDataException instead of misreading
        // the fields that follow. A new version must be added to this list as well.
        if (extensionVersion != 1 && extensionVersion != 2 && extensionVersion != 3 &&
            extensionVersion != 4 && extensionVersion != 5 && extensionVersion != 6 &&
            extensionVersion != 7 && extensionVersion != 8 && extensionVersion != 9 &&
            extensionVersion != 10 && extensionVersion != 11 && extensionVersion != 12 &&
            extensionVersion != 13 && extensionVersion != 14 && extensionVersion != 15 &&
            extensionVersion != 16)
            throw new System.IO.InvalidDataException("WolfPet K2.3G1C extension version " + extensionVersion);

        WolfPetOwnerKey = br.ReadString();
        WolfPetCommand = br.ReadByte();
        WolfPetAnchorSet = br.ReadBoolean();
        // All three anchor coordinates are read even when WolfPetAnchorSet is false, because Write
        // always writes them.
        WolfPetAnchor = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        // Values above 2 fall back to 0 (Follow); 2 passes through unchanged.
        if (WolfPetCommand > 2)
            WolfPetCommand = 0;
        // Version 1 had no needs, so hunger and thirst start full at 100.
        if (extensionVersion >= 2)
        {
            WolfPetHunger = Mathf.Clamp(br.ReadSingle(), 0f, 100f);
            WolfPetThirst = Mathf.Clamp(br.ReadSingle(), 0f, 100f);
        }
        else
        {
            WolfPetHunger = 100f;
            WolfPetThirst = 100f;
        }
        WolfPetCustomName = extensionVersion >= 3 ? WolfPetK23G1C.CleanWolfName(br.ReadString()) : "";
        // Read raw here and validated at the end, once every field has been consumed.
        WolfPetFixedMaxHealth = extensionVersion >= 4 ? br.ReadInt32() : 0;
        // The && short-circuits, so the boolean is read only for version 5 and later, and older
        // streams are not advanced.
        WolfPetDowned = extensionVersion >= 5 && br.ReadBoolean();
        WolfPetInfection = extensionVersion >= 6 ? Mathf.Clamp(br.ReadSingle(), 0f, 100f) : 0f;
        WolfPetBond = extensionVersion >= 6 ? Mathf.Clamp(br.ReadSingle(), 0f, 100f) : 0f;
        if (extensionVersion >= 7)
        {
            WolfPetRarity = br.ReadByte();
            WolfPetFur = br.ReadByte();
            // Gene multipliers are limited to 0.5..1.5 on load.
            WolfPetGeneSpeed = Mathf.Clamp(br.ReadSingle(), 0.5f, 1.5f);
            WolfPetGeneDamage = Mathf.Clamp(br.ReadSingle(), 0.5f, 1.5f);
            WolfPetGeneAttackSpeed = Mathf.Clamp(br.ReadSingle(), 0.5f, 1.5f);
            WolfPetLoyaltyInitialized = br.ReadBoolean();
            WolfPetNeglectSeconds = Mathf.Clamp(br.ReadSingle(), 0f, 100000f);
            WolfPetStray = br.ReadBoolean();
            WolfPetKennelSet = br.ReadBoolean();
            WolfPetKennelPos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        }
        else
        {
            WolfPetRarity = 0;
            WolfPetFur = 0;
            WolfPetGeneSpeed = 1f;
            WolfPetGeneDamage = 1f;
            WolfPetGeneAttackSpeed = 1f;
            WolfPetLoyaltyInitialized = false;
            WolfPetNeglectSeconds = 0f;
            WolfPetStray = false;
            WolfPetKennelSet = false;
            WolfPetKennelPos = Vector3.zero;
        }
        WolfPetSex = extensionVersion >= 8 ? br.ReadByte() : (byte)0;
        // An out-of-range sex byte is treated as 0.
        if (WolfPetSex > 2)
            WolfPetSex = 0;
        if (extensionVersion >= 9)
        {
            WolfPetBornPup = br.ReadBoolean();
            WolfPetAgeSeconds = Mathf.Clamp(br.ReadSingle(), 0f, 360000f);
            WolfPetBreedingCooldown = Mathf.Clamp(br.ReadSingle(), 0f, 360000f);
            // The lower bound of -1 keeps the no-pregnancy marker intact.
            WolfPetGestationSeconds = Mathf.Clamp(br.ReadSingle(), -1f, 360000f);
            WolfPetSireRarity = br.ReadByte();
            WolfPetSireFur = br.ReadByte();
            WolfPetSireSpeed = br.ReadSingle();
            WolfPetSireDamage = br.ReadSingle();
            WolfPetSireAttack = br.ReadSingle();
            WolfPetSireHealth = br.ReadInt32();
        }
        else
        {
            WolfPetBornPup = false;
            WolfPetAgeSeconds = 0f;
            WolfPetBreedingCooldown = 0f;
            WolfPetGestationSeconds = -1f;
            WolfPetSireRarity = 0;
            WolfPetSireFur = 0;
            WolfPetSireSpeed = 1f;
            WolfPetSireDamage = 1f;
            WolfPetSireAttack = 1f;
            WolfPetSireHealth = 0;
        }
        if (extensionVersion >= 10)
        {
            WolfPetGenomeId = br.ReadString();
            WolfPetMotherGenomeId = br.ReadString();
            WolfPetFatherGenomeId = br.ReadString();
            WolfPetSireGenomeId = br.ReadString();
            WolfPetSizeGene = Mathf.Clamp(br.ReadSingle(), 0.90f, 1.14f);
            WolfPetSireSizeGene = Mathf.Clamp(br.ReadSingle(), 0.90f, 1.14f);
        }
        else
        {
            WolfPetGenomeId = "";
            WolfPetMotherGenomeId = "";
            WolfPetFatherGenomeId = "";
            WolfPetSireGenomeId = "";
            WolfPetSizeGene = 1f;
            WolfPetSireSizeGene = 1f;
        }
        if (extensionVersion >= 11)
        {
            WolfPetBreedingEnabled = br.ReadBoolean();
            WolfPetNextConceptionTick = br.ReadUInt64();
            WolfPetLastWorldTick = br.ReadUInt64();
            // Litter size is limited to 0..3.
            WolfPetExpectedLitter = (byte)Mathf.Clamp((int)br.ReadByte(), 0, 3);
        }
        else
        {
            // Older saves used shorter timers. Rescale already-saved in-flight
            // growth/pregnancies/cooldowns rather than resetting them.
            WolfPetBreedingEnabled = false;
            WolfPetNextConceptionTick = 0UL;
            WolfPetLastWorldTick = 0UL;
            // Old saves had no litter size, so a pregnancy in progress gets an expected litter of
            // 1.
            WolfPetExpectedLitter = WolfPetGestationSeconds >= 0f ? (byte)1 : (byte)0;
            if (WolfPetBornPup)
                WolfPetAgeSeconds = Mathf.Clamp((WolfPetAgeSeconds / 1800f) * 32400f, 0f, 32400f);
            if (WolfPetGestationSeconds >= 0f)
                WolfPetGestationSeconds = Mathf.Clamp((WolfPetGestationSeconds / 600f) * 14400f, 0f, 14400f);
            if (WolfPetBreedingCooldown > 0f)
                WolfPetBreedingCooldown = Mathf.Clamp((WolfPetBreedingCooldown / 2700f) * (WolfPetSex == 2 ? 43200f : 10800f), 0f, 43200f);
        }
        if (extensionVersion >= 12)
        {
            // Parent and sire names are cleaned the same way as the wolf's own name.
            WolfPetMotherName = WolfPetK23G1C.CleanWolfName(br.ReadString());
            WolfPetFatherName = WolfPetK23G1C.CleanWolfName(br.ReadString());
            WolfPetSireName = WolfPetK23G1C.CleanWolfName(br.ReadString());
        }
        else
        {
            WolfPetMotherName = "";
            WolfPetFatherName = "";
            WolfPetSireName = "";
        }
        if (extensionVersion >= 13)
        {
            WolfPetWildTameTreats = (byte)Mathf.Clamp((int)br.ReadByte(), 0, 4);
            WolfPetWildTamerKey = br.ReadString();
            // A tamer key longer than 256 characters is replaced with empty; the treat count read
            // above is kept.
            if (WolfPetWildTamerKey.Length > 256)
                WolfPetWildTamerKey = "";
            WolfPetWildTameCooldown = Mathf.Clamp(br.ReadSingle(), 0f, 40f);
        }
        else
        {
            WolfPetWildTameTreats = 0;
            WolfPetWildTamerKey = "";
            WolfPetWildTameCooldown = 0f;
        }
        if (extensionVersion >= 14)
        {
            WolfPetSocialHomeTicks = System.Math.Min(br.ReadUInt64(), 24000UL);
            WolfPetSocialAwayTicks = System.Math.Min(br.ReadUInt64(), 48000UL);
            WolfPetSocialPenaltyTicks = System.Math.Min(br.ReadUInt64(), 6000UL);
            WolfPetSocialTogetherTicks = System.Math.Min(br.ReadUInt64(), 24000UL);
        }
        else
        {
            WolfPetSocialHomeTicks = 0UL;
            WolfPetSocialAwayTicks = 0UL;
            WolfPetSocialPenaltyTicks = 0UL;
            WolfPetSocialTogetherTicks = 0UL;
        }
        // Saved current health; older extension versions leave sentinel -1.
        int savedCurrentHealth = extensionVersion >= 15 ? br.ReadInt32() : -1;
        // Home life only survives for an owned Stay wolf with a kennel.
        WolfPetHomeLifeEnabled = extensionVersion >= 16 && br.ReadBoolean();
        // The owner check exists only here, not in Write, so a wolf saved with the flag but no
        // owner loses it on load.
        if (WolfPetCommand != (byte)WolfPetK23G1C.Mode.Stay || !WolfPetKennelSet || string.IsNullOrEmpty(WolfPetOwnerKey))
            WolfPetHomeLifeEnabled = false;

        // Any cap outside 1..100000 becomes 0, which makes GetMaxHealth fall back to the native
        // maximum.
        if (WolfPetFixedMaxHealth < 1 || WolfPetFixedMaxHealth > 100000)
            WolfPetFixedMaxHealth = 0;
        if (WolfPetFixedMaxHealth > 0)
        {
            // Register the fixed cap with the native health stat before
            // restoring the saved current health.
            bool joinedHealthStat = WolfPetK23G1C.SyncNativeHealthStat(
                this, WolfPetFixedMaxHealth, "world_read");
            // Restore the bounded saved health only after a successful join.
            if (joinedHealthStat && savedCurrentHealth >= 1 && savedCurrentHealth <= WolfPetFixedMaxHealth)
            {
                // Example: with a cap of 300, a saved value of 250 becomes Health. A saved -1 from
                // a pre-15 stream, or 400, leaves Health untouched here.
                Health = savedCurrentHealth;
                WolfPetHealthIntegrity.NoteHeal(this);
            }
        }
        // Runs after the cap is validated, so the logged fixedMax is the final value; savedCurrent
        // is -1 for streams older than version 15.
        WolfPetMaxHpAudit.WorldRead(this, savedCurrentHealth, extensionVersion);
        WolfPetK23G1C.ApplyNativeWolfName(this, "world_read");
        // Comes after the health restore, so a downed wolf always loads at 1 health whatever was
        // saved.
        if (WolfPetDowned)
            Health = 1;
        // Called last, after name and health are final.
        WolfPetK23G1C.InvalidateActivationCommands(this, "world_read");
    }
}
