/*
 * Report scans the game assembly once for types whose full name mentions waypoints, map areas,
 * markers or map objects, and sends their matching methods and fields to Log. Poll is called with
 * the local player. On a debounced M key press, it reaches the world's entity list through
 * reflection and reports each loaded wolf pet, counting those the player owns. Neither method
 * changes game state. Shared static state limits Report to one run, debounces the key and reports
 * each distinct Poll failure once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Instrumentation. It observes and lists only; it writes no map
// waypoint/entity, changes no owner state, and does not implement navigation.
public static class WolfPetMapApiAudit
{
    /// <summary>
    /// Holds keys made from an exception's type name and message. Each distinct Poll failure is
    /// reported once, and the set is never cleared.
    /// </summary>
    private static readonly HashSet<string> Warnings = new HashSet<string>();
    /// <summary>
    /// Starting at -999 lets the first M press pass the 0.5 s debounce check.
    /// </summary>
    private static float lastPress = -999f;
    /// <summary>
    /// Set before the scan starts, so a scan that throws is not attempted again.
    /// </summary>
    private static bool reported;

    // Bounded, read-only audit of public members.
    private static void Log(string msg) { }

    public static void Report()
    {
        if (reported) return;
        reported = true;
        Log("MAP_API_SCAN_BEGIN v3.3; no waypoint writes");
        try
        {
            Assembly asm = typeof(EntityAlive).Assembly;
            Type[] types = asm.GetTypes();
            int typeCount = 0;
            foreach (Type t in types)
            {
                // FullName can be null for some reflected types, so the simple name is used
                // instead.
                string name = t.FullName ?? t.Name;
                bool relevant =
                    name.IndexOf("Waypoint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("MapArea", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("MapMarker", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("MapObject", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!relevant) continue;
                // The counter rises before the test, so the 31st relevant type ends the scan.
                if (++typeCount > 30) { Log("MAP_API_SCAN_TRUNCATED"); break; }
                Log("MAP_TYPE " + name);
                BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
                int methodCount = 0;
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    // GetMethods also returns inherited public methods; only those declared on
                    // this type are kept.
                    if (m.DeclaringType != t) continue;
                    string mn = m.Name;
                    // The substrings are broad and case-insensitive, so a property getter such as
                    // get_Position also qualifies through "position".
                    if (mn.IndexOf("waypoint", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("marker", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("map", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("add", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("remove", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("update", StringComparison.OrdinalIgnoreCase) < 0 &&
                        mn.IndexOf("position", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (++methodCount > 14) { Log("MAP_METHOD_LIMIT " + name); break; }
                    Log("MAP_METHOD " + name + " :: " + m.ToString());
                }
                // Fields are neither capped nor limited to the declaring type, so inherited public
                // fields with matching names are listed too.
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    string fn = f.Name;
                    if (fn.IndexOf("waypoint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fn.IndexOf("marker", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fn.IndexOf("map", StringComparison.OrdinalIgnoreCase) >= 0)
                        Log("MAP_FIELD " + name + " :: " + f.FieldType.Name + " " + fn);
                }
            }
            // When truncated, typeCount has already reached 31, so the summary shows types=31, not
            // 30.
            Log("MAP_API_SCAN_DONE types=" + typeCount);
        }
        catch (Exception ex) { Log("MAP_API_SCAN_ERROR " + ex.GetType().Name + " " + ex.Message); }
    }

    public static void Poll(EntityPlayerLocal owner)
    {
        // GetKeyDown is true only on the frame the key goes down. If the last press was accepted
        // at 10.0 s, a press at 10.3 s is ignored because 0.3 < 0.5. lastPress changes only when a
        // press is accepted.
        if (owner == null || !Input.GetKeyDown(KeyCode.M) || Time.time - lastPress < 0.5f) return;
        lastPress = Time.time;
        try
        {
            World world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (world == null) { Log("MAP_OPEN world_unavailable"); return; }
            // The path goes World.Entities, then its private list field. A missing field at any
            // step leaves null and produces a message, not an exception.
            FieldInfo eField = AccessTools.Field(world.GetType(), "Entities");
            object collection = eField == null ? null : eField.GetValue(world);
            FieldInfo listField = collection == null ? null : AccessTools.Field(collection.GetType(), "list");
            IEnumerable list = listField == null ? null : listField.GetValue(collection) as IEnumerable;
            if (list == null) { Log("MAP_OPEN entity_list_unavailable"); return; }
            int total = 0, mine = 0;
            foreach (object item in list)
            {
                EntityWolfPetK23G1C wolf = item as EntityWolfPetK23G1C;
                if (wolf == null) continue;
                total++;
                // total counts every loaded wolf pet; mine counts only those that IsOwner matches
                // to this player.
                if (!WolfPetK23G1C.IsOwner(wolf, owner)) continue;
                mine++;
                Log("OWNED_WOLF id=" + wolf.entityId + " name=" + WolfPetK23G1C.CleanWolfName(wolf.WolfPetCustomName) +
                    " pos=" + wolf.position.ToString("F1") + " downed=" + wolf.WolfPetDowned +
                    " remote=" + wolf.isEntityRemote);
            }
            Log("MAP_OPEN loaded_wolves=" + total + " owned=" + mine + " player=" + owner.position.ToString("F1"));
        }
        catch (Exception ex)
        {
            // Type name plus message forms the key, so the same error repeating every press is
            // reported only the first time.
            string key = ex.GetType().Name + ex.Message;
            if (Warnings.Add(key)) Log("MAP_OPEN_ERROR " + ex.ToString());
        }
    }
}
