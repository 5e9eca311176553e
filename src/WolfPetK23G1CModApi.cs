/*
 * Runs once when the game loads the mod. It applies every Harmony patch in this assembly and
 * installs the ESC gate on the same Harmony instance. It then writes subsystem status reports and
 * feature banners to the log.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Mod entry point.
/// </summary>
public class WolfPetK23G1CModApi : IModApi
{
    public void InitMod(Mod mod)
    {
        Harmony harmony = new Harmony("wolfpet.k23g1c.native.test");
        // Patches every Harmony-annotated class in this assembly; TryInstall then adds its own
        // patches to the same instance.
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        WolfPetEscGate.TryInstall(harmony);
        WolfPetMpFoundation.ReportStatus();
        WolfPetVehicle.Report();
        UnityEngine.Debug.Log(
            "[WolfPet K16k4] HOME_REGISTRY_AND_CLEAR_READY: Wolf Bed recognition + Stats remove-home; SP QA pending.");
        WolfPetNavMarkers.Report();
        WolfPetLastKnown.Report();
        UnityEngine.Debug.Log(
            "[WolfPet K16k24d] PROXIMITY_DEFENSE_ALL_MODES STRICT_J_STAY_HOME_LIFE_SEPARATE V16_HOME_INTENT_PERSISTED K_ORDER_UNTIL_TARGET_DEAD BOWL_SESSION_DIAGNOSTICS STOCK_PREVIOUS_BACKUP; hp/event integrity retained.");
        UnityEngine.Debug.Log(
            "[WolfPet] K16c Drag Drop Bowls v0.3.0.4; K16g Vanilla-look Bowl Slots v0.3.0.8; K13b wild taming/spawns, K12b bowls + Go Home, K12c ESC, K11 family, clock 1x; MP RPC NOT IMPLEMENTED/UNVERIFIED");
    }
}
