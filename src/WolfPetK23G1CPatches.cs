/*
 * Connects pet wolves to the game's update loop, interaction menu, and despawn and unload
 * lifecycle through Harmony patches on EntityAlive. A local wolf's Update is bracketed by
 * health-integrity and trace hooks around the vanilla update, then followed by its health,
 * spawn-guard and tick handlers. The same postfix drives zombie retaliation checks and, for the
 * local player, input polling. The menu prefix replaces the vanilla command list with either an
 * unowned list or an owner list. The activation prefix routes those command ids to their handlers
 * and checks ownership for the owner-only ones. Wolves other than untouched wild ones are kept out
 * of despawning.
 */
using System;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(EntityAlive), "Update")]
public static class WolfPetK23G1CTickPatch
{
    /// <summary>
    /// Only locally simulated wolves get these before-hooks, which pair with the after-hooks in the
    /// postfix.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(EntityAlive __instance)
    {
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        if (wolf != null && !wolf.isEntityRemote)
        {
            WolfPetHealthIntegrity.BeforeVanillaUpdate(wolf);
            WolfPetHealthTrace.BeforeVanillaUpdate(wolf);
        }
    }

    [HarmonyPostfix]
    public static void Postfix(EntityAlive __instance)
    {
        // Every local zombie update feeds the retaliation observer, which acts only on zombies
        // that have a recorded trial.
        EntityZombie zombieInstance = __instance as EntityZombie;
        if (zombieInstance != null && !zombieInstance.isEntityRemote)
            WolfPetZombieRetaliation.Observe(zombieInstance);
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        if (wolf != null && !wolf.isEntityRemote)
        {
            WolfPetHealthIntegrity.AfterVanillaUpdate(wolf);
            WolfPetHealthTrace.AfterVanillaUpdate(wolf);
        }
        if (wolf != null && !wolf.isEntityRemote) WolfPetVisualLateUpdate.Ensure(wolf);
        // The local player branch returns early, so nothing below it runs for players. Every input
        // exception is logged, not just the first one.
        EntityPlayerLocal player = __instance as EntityPlayerLocal;
        if (player != null)
        {
            try
            {
                WolfPetK23G1C.HandlePlaceInput(player);
                WolfPetOrders.HandleInput(player);
                WolfPetNavMarkers.Poll(player);
                WolfPetLastKnown.Poll(player);
            }
            catch (Exception ex) { Debug.LogError("[WolfPet K2.4F2] PLACE_INPUT_UPDATE_EXCEPTION " + ex); }
            return;
        }
        // Order for local pets: reconcile health, spawn guard, tick, then trace. The first
        // exception from a wolf is logged through Warned by entity id, and later ones are
        // swallowed.
        if (!WolfPetK23G1C.IsPet(__instance) || __instance.isEntityRemote) return;
        try
        {
            WolfPetK23G1C.ReconcileHealthAfterUpdate(__instance);
            WolfPetSpawnHealthGuard.AfterUpdate(wolf);
            WolfPetK23G1C.Tick(__instance);
            WolfPetHealthTrace.AfterWolfPetUpdate(wolf);
        }
        catch (Exception ex) { if (WolfPetK23G1C.Warned.Add(__instance.entityId)) Debug.LogError("[WolfPet K2.3G1C] Update failure: " + ex); }
    }
}

[HarmonyPatch(typeof(EntityAlive), "InitLocalActivationCommands")]
public static class WolfPetK23G1CCommandsPatch
{
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance, Action<EntityActivationCommand> _addCallback)
    {
        // Returning false replaces the vanilla command list for pets. Non-pets, and pets that are
        // not the wolf type, keep the vanilla list.
        if (!WolfPetK23G1C.IsPet(__instance)) return true;
        WolfPetIconLookup.ReportOnce();
        EntityWolfPetK23G1C pet = __instance as EntityWolfPetK23G1C;
        if (pet == null) return true;
        // With no callback nothing can be listed, and the vanilla list is still suppressed.
        if (_addCallback == null) { Debug.LogWarning("[WolfPet K2.5E] ACTIVATION_CALLBACK_MISSING"); return false; }
        // Unowned wolf: inspect, then claim once taming is ready or tame before that, plus feed,
        // water and heal for any player.
        if (String.IsNullOrEmpty(pet.WolfPetOwnerKey))
        {
            _addCallback(new EntityActivationCommand("wolfpet_hold_e", "wolfpet_hold_e", "wolfpet_hold_e", "wolfpet_hold_e"));
            if (WolfPetWildTaming.ReadyForClaim(pet))
                _addCallback(new EntityActivationCommand("wolfpet_claim", "wolfpet_claim", "wolfpet_claim", "wolfpet_claim"));
            else
                _addCallback(new EntityActivationCommand("wolfpet_tame", "wolfpet_treat", "wolfpet_tame", "wolfpet_tame"));
            _addCallback(new EntityActivationCommand("wolfpet_feed", "wolfpet_feed", "wolfpet_feed", "wolfpet_feed"));
            _addCallback(new EntityActivationCommand("wolfpet_water", "wolfpet_water", "wolfpet_water", "wolfpet_water"));
            _addCallback(new EntityActivationCommand("wolfpet_heal", "wolfpet_heal", "wolfpet_heal", "wolfpet_heal"));
            return false;
        }
        // Owned wolf: a player who is not the owner gets an empty menu, because returning false
        // still skips the vanilla list.
        EntityPlayerLocal owner = WolfPetK23G1C.FindOwner(__instance) as EntityPlayerLocal;
        if (!WolfPetK23G1C.IsOwner(__instance, owner)) return false;
        _addCallback(new EntityActivationCommand("wolfpet_follow", "wolfpet_follow", "wolfpet_follow", "wolfpet_follow"));
        _addCallback(new EntityActivationCommand("wolfpet_stay", "wolfpet_stay", "wolfpet_stay", "wolfpet_stay"));
        _addCallback(new EntityActivationCommand("wolfpet_free", "wolfpet_roam", "wolfpet_free", "wolfpet_free"));
        _addCallback(new EntityActivationCommand("wolfpet_kennel_go", "wolfpet_kennel_go", "wolfpet_kennel_go", "wolfpet_kennel_go"));
        _addCallback(new EntityActivationCommand("wolfpet_feed", "wolfpet_feed", "wolfpet_feed", "wolfpet_feed"));
        _addCallback(new EntityActivationCommand("wolfpet_water", "wolfpet_water", "wolfpet_water", "wolfpet_water"));
        _addCallback(new EntityActivationCommand("wolfpet_heal", "wolfpet_heal", "wolfpet_heal", "wolfpet_heal"));
        _addCallback(new EntityActivationCommand("wolfpet_treat", "wolfpet_treat", "wolfpet_treat", "wolfpet_treat"));
        _addCallback(new EntityActivationCommand("wolfpet_status", "wolfpet_status", "wolfpet_status", "wolfpet_status"));
        _addCallback(new EntityActivationCommand("wolfpet_take", "wolfpet_take", "wolfpet_take", "wolfpet_take"));
        return false;
    }
}

[HarmonyPatch(typeof(EntityAlive), "OnEntityActivated")]
public static class WolfPetK23G1CActivatePatch
{
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance, EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        if (!WolfPetK23G1C.IsPet(__instance)) return true;
        string id = WolfPetK23G1C.CommandId(_command);
        // Inspect shows the activation text, current and max health, and rarity in a toast, and
        // consumes the activation.
        if (id == "wolfpet_hold_e")
        {
            EntityWolfPetK23G1C inspected = __instance as EntityWolfPetK23G1C;
            if (inspected != null) WolfPetCareToast.Show(inspected.GetActivationText() + " | Health " + inspected.Health + "/" + inspected.GetMaxHealth() + " | " + WolfPetGenetics.RarityShort(inspected.WolfPetRarity), true);
            return false;
        }
        // Ids outside this set fall through to vanilla activation.
        if (id != "wolfpet_tame" && id != "wolfpet_claim" && id != "wolfpet_follow" && id != "wolfpet_stay" && id != "wolfpet_free" && id != "wolfpet_status" && id != "wolfpet_feed" && id != "wolfpet_water" && id != "wolfpet_heal" && id != "wolfpet_take" && id != "wolfpet_rename" && id != "wolfpet_treat" && id != "wolfpet_kennel_go") return true;
        if (id == "wolfpet_tame") { WolfPetWildTaming.Offer(__instance as EntityWolfPetK23G1C, _playerFocusing); return false; }
        // Claim is rechecked when used. If the wolf gained an owner after the menu was built, the
        // stale commands are invalidated and the claim is refused.
        if (id == "wolfpet_claim")
        {
            EntityWolfPetK23G1C claimable = __instance as EntityWolfPetK23G1C;
            if (claimable == null || !String.IsNullOrEmpty(claimable.WolfPetOwnerKey))
            {
                WolfPetK23G1C.InvalidateActivationCommands(claimable, "stale_claim_action");
                Debug.LogWarning("[WolfPet K2.5J] STALE_CLAIM_BLOCKED wolf=" + __instance.entityId);
                return false;
            }
            WolfPetClaimConfirmUi.Open(claimable, _playerFocusing); return false;
        }
        // Care actions come before the ownership check, so any player can feed, water or heal,
        // matching what the unowned menu offers.
        if (id == "wolfpet_feed" || id == "wolfpet_water" || id == "wolfpet_heal") { WolfPetK23G1C.UseCare(__instance, _playerFocusing, id); return false; }
        // Everything below is owner-only, and each denial is logged.
        if (!WolfPetK23G1C.IsOwner(__instance, _playerFocusing)) { Debug.LogWarning("[WolfPet K2.3G1C] COMMAND_DENIED id=" + id + " wolf=" + __instance.entityId); return false; }
        if (id == "wolfpet_rename") { WolfPetK23G1C.RequestRename(__instance, _playerFocusing); return false; }
        if (id == "wolfpet_status") { WolfPetK23G1C.ShowStatus(__instance); return false; }
        if (id == "wolfpet_treat") { WolfPetTreat.Give(__instance as EntityWolfPetK23G1C, _playerFocusing); return false; }
        if (id == "wolfpet_kennel_go") { WolfPetHome.GoTo(__instance as EntityWolfPetK23G1C, _playerFocusing); return false; }
        if (id == "wolfpet_take") { WolfPetK23G1C.TakeWolf(__instance, _playerFocusing); return false; }
        // Only follow, stay and free remain at this point.
        WolfPetK23G1C.SetMode(__instance, id == "wolfpet_follow" ? WolfPetK23G1C.Mode.Follow : id == "wolfpet_stay" ? WolfPetK23G1C.Mode.Stay : WolfPetK23G1C.Mode.Free);
        return false;
    }
}

[HarmonyPatch(typeof(EntityAlive), "canDespawn")]
public static class WolfPetK23G1CCanDespawnPatch
{
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance, ref bool __result)
    {
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        if (wolf == null) return true;
        // Untouched wild wolves keep the vanilla despawn rules. Every other wolf reports false and
        // skips vanilla.
        if (wolf.WolfPetIsUntouchedWild()) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(EntityAlive), "CheckDespawn")]
public static class WolfPetK23G1CCheckDespawnPatch
{
    [HarmonyPrefix]
    public static bool Prefix(EntityAlive __instance)
    {
        EntityWolfPetK23G1C wolf = __instance as EntityWolfPetK23G1C;
        // The vanilla despawn check runs only for non-wolves and untouched wild wolves.
        return wolf == null || wolf.WolfPetIsUntouchedWild();
    }
}

[HarmonyPatch(typeof(EntityAlive), "OnEntityUnload")]
public static class WolfPetK23G1CUnloadDiagnostics
{
    [HarmonyPrefix]
    public static void Prefix(EntityAlive __instance)
    {
        // Clears the mod's runtime state for pets as a prefix, ahead of the vanilla unload.
        if (!WolfPetK23G1C.IsPet(__instance)) return;
        WolfPetK23G1C.ClearRuntimeForUnload(__instance);
    }
}
