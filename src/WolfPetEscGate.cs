/*
 * Stops the in-game menu from opening while a wolf modal holds input, and on the frame after a
 * modal used up Escape. TryInstall patches by reflection every string-taking OpenWindowGroup on
 * XUi. It also patches Open and OpenWindowGroup on GUIWindowManager or WindowManager when those
 * types exist. Every patch has BeforeOpen as its prefix. BeforeOpen skips the original call only
 * while blocking and only if one argument equals "ingameMenu", ignoring case.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Keeps the in-game menu from opening while a wolf modal is active or on the
/// frame right after such a modal consumed Escape.
/// </summary>
public static class WolfPetEscGate
{
    /// <summary>
    /// Starts at -1 so no frame is ignored, since frameCount is never negative.
    /// </summary>
    private static int ignoreThroughFrame = -1;

    public static void Consumed()
    {
        // Example: Escape used up on frame 100 blocks frames 100 and 101, so the game's own Escape
        // handling on either frame cannot open the menu; Max keeps a later deadline already set.
        ignoreThroughFrame = Math.Max(ignoreThroughFrame, Time.frameCount + 1);
    }

    private static bool IsBlocking()
    {
        return WolfPetModalInput.Active || Time.frameCount <= ignoreThroughFrame;
    }

    /// <summary>
    /// Harmony's __args array lets one prefix serve overloads with different parameter lists; other
    /// windows always open.
    /// </summary>
    public static bool BeforeOpen(object[] __args)
    {
        if (!IsBlocking() || __args == null) return true;

        foreach (object arg in __args)
        {
            string windowName = arg as string;
            if (windowName != null &&
                string.Equals(windowName, "ingameMenu", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static bool TakesString(MethodInfo method)
    {
        foreach (ParameterInfo parameter in method.GetParameters())
        {
            if (parameter.ParameterType == typeof(string)) return true;
        }
        return false;
    }

    public static void TryInstall(Harmony harmony)
    {
        try
        {
            Type xuiType = AccessTools.TypeByName("XUi");
            if (xuiType == null)
            {
                Debug.LogWarning("[WolfPet K12c] ESC_GATE_XUI_NOT_FOUND");
                return;
            }

            MethodInfo prefix = typeof(WolfPetEscGate).GetMethod(
                "BeforeOpen", BindingFlags.Public | BindingFlags.Static);
            BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic |
                               BindingFlags.Instance | BindingFlags.Static;
            int hooks = 0;

            foreach (MethodInfo method in xuiType.GetMethods(all))
            {
                if (method.Name != "OpenWindowGroup" || !TakesString(method)) continue;
                try
                {
                    // Each overload is patched on its own, so one failure is logged and the rest
                    // are still tried.
                    harmony.Patch(method, new HarmonyMethod(prefix));
                    hooks++;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[WolfPet K12c] ESC_GATE_OVERLOAD_WARN " + ex.GetType().Name);
                }
            }

            // The native manager types are searched in the assembly that defines EntityAlive, and
            // any type not found is skipped.
            Assembly gameAssembly = typeof(EntityAlive).Assembly;
            foreach (string typeName in new[] { "GUIWindowManager", "WindowManager" })
            {
                Type managerType = gameAssembly.GetType(typeName, false);
                if (managerType == null) continue;

                foreach (MethodInfo method in managerType.GetMethods(all))
                {
                    if (method.Name != "Open" && method.Name != "OpenWindowGroup") continue;
                    if (!TakesString(method)) continue;
                    try
                    {
                        harmony.Patch(method, new HarmonyMethod(prefix));
                        hooks++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[WolfPet K16k23] ESC_GATE_NATIVE_WARN " + ex.GetType().Name);
                    }
                }
            }

            // A count of zero means no open call is gated.
            Debug.Log("[WolfPet K16k23] ESC_GATE_MENU_OPEN_HOOKS=" + hooks);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[WolfPet K12c] ESC_GATE_INSTALL_WARN " + ex);
        }
    }
}
