/*
 * Checks once per session whether the UI atlases can resolve each wolf icon key, and logs any
 * lookup that fails. It finds a type named "UIAtlas" in any loaded assembly. It then binds that
 * type's instance GetSprite(string) by reflection. Each loaded atlas object is asked for every key
 * in turn.
 */
using System;
using System.Reflection;
using UnityEngine;

public static class WolfPetIconLookup
{
    private static readonly string[] keys = new[]
    {
        "wolfpet_ui_follow",
        "wolfpet_ui_stay",
        "wolfpet_ui_roam",
        "wolfpet_ui_claim",
        "wolfpet_ui_status",
        "wolfpet_ui_feed",
        "wolfpet_ui_water",
        "wolfpet_ui_heal",
        "wolfpet_ui_take",
        "wolfpet_ui_treat",
        "ui_game_symbol_wolfpet_treat",
        "ui_game_symbol_wolfpet_kennel_go",
        "wolfpet_ui_kennel"
    };

    private static bool reported;

    public static void ReportOnce()
    {
        if (reported) return;
        // The flag is set before any work, so an early return or an exception still leaves it set,
        // and no later call probes again.
        reported = true;

        try
        {
            Type atlasType = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType with false returns null instead of throwing, and the first assembly that
                // defines the type wins.
                atlasType = assembly.GetType("UIAtlas", false);
                if (atlasType != null) break;
            }

            if (atlasType == null)
            {
                Debug.LogWarning("[WOLFPET_ICON_E2] UIAtlas type NOT FOUND");
                return;
            }

            MethodInfo getSprite = atlasType.GetMethod("GetSprite", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (getSprite == null)
            {
                Debug.LogWarning("[WOLFPET_ICON_E2] GetSprite(string) NOT FOUND");
                return;
            }

            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // atlases in the scene.
            UnityEngine.Object[] atlases = Resources.FindObjectsOfTypeAll(atlasType);
            foreach (UnityEngine.Object atlas in atlases)
            {
                string atlasName = atlas == null ? "<null>" : atlas.name;
                foreach (string key in keys)
                {
                    // Each key has its own try so one failing lookup does not stop the rest; a
                    // missing sprite and a throwing call are both reported.
                    try
                    {
                        if (getSprite.Invoke(atlas, new object[] { key }) == null) Debug.LogWarning("[WOLFPET_ICON_E2] LOOKUP_MISSING atlas=" + atlasName + " key=" + key);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[WOLFPET_ICON_E2] LOOKUP_ERROR atlas=" + atlasName + " key=" + key + " " + ex.GetType().Name);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[WOLFPET_ICON_E2] DIAGNOSTIC_ERROR " + ex);
        }
    }
}
