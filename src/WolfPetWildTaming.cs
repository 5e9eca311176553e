/*
 * Tames a wild wolf with Wolf Chew Bones. Each accepted bone raises the wolf's trust by one up to
 * 4, records the player who offered it and starts a short cooldown, which the wild care tick counts
 * down. At 4 the interaction menu is rebuilt so it offers Claim instead of Tame. All progress lives
 * in the wolf's own saved fields (WolfPetWildTameTreats, WolfPetWildTamerKey,
 * WolfPetWildTameCooldown), so this class keeps no per-wolf state of its own.
 */
using UnityEngine;

// Wild taming through trust earned with chew bones.
public static class WolfPetWildTaming
{
    /// <summary>
    /// Bones needed before a wild wolf can be claimed; the activation text counts "Trust n/4".
    /// </summary>
    public const byte TreatsNeeded = 4;
    /// <summary>
    /// Seconds between two accepted bones. It stays within the 0..40 range that Write and Read
    /// clamp the saved cooldown to.
    /// </summary>
    private const float CooldownSeconds = 30f;

    /// <summary>
    /// Command wolfpet_tame. Refuses a null, owned, remote or downed wolf, a wolf already ready for
    /// Claim (a stale menu, which is rebuilt) and one still cooling down. One chew bone is taken
    /// before anything changes; without one the player is told and nothing changes. Then the
    /// tamer key is recorded, trust rises by one (1/4 after the first bone), the cooldown starts
    /// and a toast shows the progress; at 4/4 the menu is invalidated so it offers Claim.
    /// </summary>
    public static void Offer(EntityWolfPetK23G1C pet, EntityPlayerLocal player)
    {
        if (pet == null || player == null) return;
        if (!string.IsNullOrEmpty(pet.WolfPetOwnerKey) || pet.isEntityRemote || pet.WolfPetDowned)
        {
            Debug.LogWarning("[WolfPet K13] TAME_DENIED wolf=" + pet.entityId + " owned=" + !string.IsNullOrEmpty(pet.WolfPetOwnerKey) + " remote=" + pet.isEntityRemote + " downed=" + pet.WolfPetDowned);
            return;
        }
        if (ReadyForClaim(pet)) { WolfPetK23G1C.InvalidateActivationCommands(pet, "tame_already_ready"); return; }
        if (pet.WolfPetWildTameCooldown > 0f)
        {
            WolfPetCareToast.Show("The wolf is wary - wait " + Mathf.CeilToInt(pet.WolfPetWildTameCooldown) + "s", false);
            return;
        }
        if (!WolfPetK23G1C.TryConsumeCareItem(player, WolfPetTreat.ItemName))
        {
            WolfPetCareToast.Show("Missing: Wolf Chew Bone x1", false);
            return;
        }
        pet.WolfPetWildTamerKey = WolfPetK23G1C.PlayerKey(player) ?? "";
        pet.WolfPetWildTameTreats = (byte)Mathf.Min(TreatsNeeded, pet.WolfPetWildTameTreats + 1);
        pet.WolfPetWildTameCooldown = CooldownSeconds;
        bool ready = pet.WolfPetWildTameTreats >= TreatsNeeded;
        Debug.Log("[WolfPet K13] WILD_TAME_PROGRESS wolf=" + pet.entityId + " progress=" + pet.WolfPetWildTameTreats + "/" + TreatsNeeded);
        WolfPetCareToast.Show("Wolf Chew Bone -1  |  Trust " + pet.WolfPetWildTameTreats + "/" + TreatsNeeded + (ready ? " - ready to claim!" : ""), true);
        if (ready) WolfPetK23G1C.InvalidateActivationCommands(pet, "tame_complete");
    }

    /// <summary>
    /// True for an unowned wolf that is a stray or has had all 4 bones; the menu then lists Claim.
    /// Whose bones they were is left to CanClaim.
    /// </summary>
    public static bool ReadyForClaim(EntityWolfPetK23G1C pet)
    {
        return pet != null && string.IsNullOrEmpty(pet.WolfPetOwnerKey) && (pet.WolfPetStray || pet.WolfPetWildTameTreats >= TreatsNeeded);
    }

    /// <summary>
    /// Whether the player with this owner key may claim the wolf: it must be unowned and either a
    /// stray, or fully tamed by this key or by nobody recorded. A null or empty key gives false.
    /// </summary>
    public static bool CanClaim(EntityWolfPetK23G1C pet, string key)
    {
        if (pet == null || string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(pet.WolfPetOwnerKey)) return false;
        if (pet.WolfPetStray) return true;
        return pet.WolfPetWildTameTreats >= TreatsNeeded && (string.IsNullOrEmpty(pet.WolfPetWildTamerKey) || pet.WolfPetWildTamerKey == key);
    }

    /// <summary>
    /// Counts the taming cooldown down by dt seconds, stopping at 0.
    /// </summary>
    public static void Tick(EntityWolfPetK23G1C pet, float dt)
    {
        if (pet == null || pet.WolfPetWildTameCooldown <= 0f) return;
        pet.WolfPetWildTameCooldown = Mathf.Max(0f, pet.WolfPetWildTameCooldown - dt);
    }
}
