/*
 * Logs a named wolf's fixed max-health figures at world save and world load, and from the Take and
 * Place calls, so it can be seen whether the cap survives each step. Save and load entries are
 * deduplicated per entity id: a repeat is skipped while the same wolf instance reports the same
 * cap. A save that changes the cap for that instance is raised to a warning that carries the
 * earlier value. Wolves without a custom name are never logged.
 */
using System.Collections.Generic;
using UnityEngine;

public static class WolfPetMaxHpAudit
{
    // Log each value once per wolf instead of on every save/read,
    // so Player.log is not flooded.
    private sealed class Sample { public EntityWolfPetK23G1C Wolf; public int Max; }
    /// <summary>
    /// Entries are keyed by entityId but also hold the instance, so a reused id on a different wolf
    /// object is logged again rather than treated as a repeat.
    /// </summary>
    private static readonly Dictionary<int, Sample> Written = new Dictionary<int, Sample>();
    private static readonly Dictionary<int, Sample> Read = new Dictionary<int, Sample>();
    private static bool Named(EntityWolfPetK23G1C wolf)
    {
        return wolf != null && !string.IsNullOrEmpty(wolf.WolfPetCustomName);
    }

    public static void WorldWrite(EntityWolfPetK23G1C wolf, int maximum, int hp)
    {
        if (!Named(wolf)) return;
        Sample previous;
        // Example: saving wolf 42 twice with a cap of 300 logs once; a later save with 320 logs a
        // warning ending PREVIOUS_SAVED_MAX=300.
        if (Written.TryGetValue(wolf.entityId, out previous) &&
            ReferenceEquals(previous.Wolf, wolf) && previous.Max == maximum) return;
        // If a different instance holds the same id, the entry is overwritten with a plain log,
        // not a warning.
        bool maxChanged = previous != null && ReferenceEquals(previous.Wolf, wolf);
        Written[wolf.entityId] = new Sample { Wolf = wolf, Max = maximum };
        string message = "[WolfPet K16k24b] HP_MAX_WORLD_SAVE wolf=" + wolf.entityId +
            " name=" + wolf.WolfPetCustomName + " hp=" + hp + " fixedMax=" + maximum +
            " rarity=" + wolf.WolfPetRarity + " genome=" + wolf.WolfPetGenomeId;
        if (maxChanged) Debug.LogWarning(message + " PREVIOUS_SAVED_MAX=" + previous.Max);
        else Debug.Log(message);
    }

    public static void WorldRead(EntityWolfPetK23G1C wolf, int serializedCurrent, int version)
    {
        if (!Named(wolf)) return;
        Sample previous;
        if (Read.TryGetValue(wolf.entityId, out previous) &&
            ReferenceEquals(previous.Wolf, wolf) && previous.Max == wolf.WolfPetFixedMaxHealth) return;
        Read[wolf.entityId] = new Sample { Wolf = wolf, Max = wolf.WolfPetFixedMaxHealth };
        Debug.Log("[WolfPet K16k24b] HP_MAX_WORLD_READ wolf=" + wolf.entityId +
            " name=" + wolf.WolfPetCustomName + " streamVer=" + version +
            " savedCurrent=" + serializedCurrent + " current=" + wolf.Health +
            " fixedMax=" + wolf.WolfPetFixedMaxHealth + " nativeCap=" +
            (wolf.Stats != null && wolf.Stats.Health != null
                ? wolf.Stats.Health.ModifiedMax.ToString("F1") : "MISSING") +
            " rarity=" + wolf.WolfPetRarity + " genome=" + wolf.WolfPetGenomeId);
    }

    /// <summary>
    /// Take and Place log on every call, with no deduplication.
    /// </summary>
    public static void Take(EntityWolfPetK23G1C wolf, int current, int maximum)
    {
        if (!Named(wolf)) return;
        Debug.Log("[WolfPet K16k24b] HP_MAX_TAKE wolf=" + wolf.entityId +
            " name=" + wolf.WolfPetCustomName + " current=" + current +
            " fixedMax=" + maximum + " genome=" + wolf.WolfPetGenomeId);
    }

    public static void Place(EntityWolfPetK23G1C wolf, int packedCurrent, int packedMax)
    {
        if (!Named(wolf)) return;
        Debug.Log("[WolfPet K16k24b] HP_MAX_PLACE wolf=" + wolf.entityId +
            " name=" + wolf.WolfPetCustomName + " packed=" + packedCurrent + "/" + packedMax +
            " actual=" + wolf.Health + "/" + wolf.WolfPetFixedMaxHealth +
            " genome=" + wolf.WolfPetGenomeId);
    }
}
