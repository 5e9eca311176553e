/*
 * Poll runs at most every 0.8 s. It picks the entity's AddNavObject and RemoveNavObject overloads
 * once in Setup, and resets its bookkeeping whenever the World instance changes. It then matches
 * living wolves owned by the player against three dictionaries keyed by entityId. A new wolf gets
 * a marker. A wolf whose instance, downed state or label changed has its old marker removed and a
 * new one added. A wolf no longer present has its marker removed. CreateArgs fills whichever
 * overload was chosen, and Apply treats a false return or an exception as failure. Warn ensures
 * each keyed warning appears once per world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Native owned-entity marker. We do NOT create GameObject waypoints/flags.
// At runtime we select the game's NavObject API by signature (with optional
// icon/text/availability parameters when present) and attach one marker per owned
// wolf entity.
public static class WolfPetNavMarkers
{
    private const string NavClass = "wolfpet_owned";
    private const string NavIcon = "ui_game_symbol_wolfpet_map_healthy";
    private const string DownedNavClass = "wolfpet_downed";
    private const string DownedNavIcon = "ui_game_symbol_wolfpet_map_downed";
    /// <summary>
    /// NonPublic is included, so non-public AddNavObject and RemoveNavObject overloads are
    /// candidates as well.
    /// </summary>
    private const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Registered, RegisteredDowned and RegisteredLabels are added to and removed from together.
    /// They store the instance, downed flag and label used for the live marker, so a removal passes
    /// the same class and text that the add used.
    /// </summary>
    private static readonly Dictionary<int, EntityWolfPetK23G1C> Registered = new Dictionary<int, EntityWolfPetK23G1C>();
    private static readonly Dictionary<int, bool> RegisteredDowned = new Dictionary<int, bool>();
    private static readonly Dictionary<int, string> RegisteredLabels = new Dictionary<int, string>();
    /// <summary>
    /// Cleared when the world changes, so the same warning can appear again in a new session.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>();
    /// <summary>
    /// Chosen once by Setup. Each stays null if no overload passes the parameter checks.
    /// </summary>
    private static MethodInfo addMethod, removeMethod;
    /// <summary>
    /// Set before the try, so a Setup that throws is not retried, and both methods stay as they
    /// were.
    /// </summary>
    private static bool initialized;
    private static float nextPoll;
    /// <summary>
    /// Compared by reference in Poll to detect a new or reloaded world.
    /// </summary>
    private static World activeWorld;
    private static bool mapQaReported;


    private static void Log(string message) { }
    private static void Warn(string key, string message)
    {
        // HashSet.Add returns false for a key already seen, which silences repeats.
        if (Warned.Add(key)) Debug.LogWarning("[WolfPet K3H-NAV] " + message);
    }

    public static void Report()
    {
        Log("ENTITY_NAV_READY v0.2.5.43; native NavObject on owned entity; map+compass configured in nav_objects.xml; no legacy waypoint/flag objects");
    }

    private static void Setup()
    {
        if (initialized) return;
        initialized = true;
        try
        {
            foreach (MethodInfo m in typeof(EntityAlive).GetMethods(F))
            {
                if (m.Name != "AddNavObject" && m.Name != "RemoveNavObject") continue;
                Log("NAV_API " + m);
                ParameterInfo[] ps = m.GetParameters();
                // The first parameter must be the string class name, and at most five parameters
                // are allowed.
                if (ps.Length < 1 || ps.Length > 5 || ps[0].ParameterType != typeof(string)) continue;
                bool safe = true;
                // Every later parameter must be a string, a bool or optional, which are the only
                // kinds CreateArgs can fill.
                for (int i = 1; i < ps.Length; i++)
                    if (ps[i].ParameterType != typeof(string) && ps[i].ParameterType != typeof(bool) && !ps[i].IsOptional)
                        safe = false;
                if (!safe) continue;
                if (m.Name == "AddNavObject")
                {
                    // Prefer icon+text+availability overload; larger overload wins deterministically.
                    if (addMethod == null || m.GetParameters().Length > addMethod.GetParameters().Length) addMethod = m;
                }
                else
                {
                    // Removal prefers the overload with the fewest parameters, keeping the first
                    // one found on ties.
                    if (removeMethod == null || m.GetParameters().Length < removeMethod.GetParameters().Length) removeMethod = m;
                }
            }
            Log("NAV_API_SELECTION add=" + (addMethod == null ? "none" : addMethod.ToString()) +
                " remove=" + (removeMethod == null ? "none" : removeMethod.ToString()));
            // Looked up only so it can be logged. A null result from GetType does not affect
            // marker handling.
            Type nm = typeof(EntityAlive).Assembly.GetType("NavObjectManager");
            Log("NAV_MANAGER_TYPE " + (nm == null ? "missing" : nm.FullName));
        }
        catch (Exception ex) { Warn("setup", "NAV_SETUP_ERROR " + ex.GetBaseException()); }
    }

    /// <summary>
    /// Builds arguments by position, parameter type and parameter name. For parameters (string cls,
    /// string spriteName, string text, bool show) on a healthy wolf, it yields "wolfpet_owned", the
    /// healthy icon, the label and true.
    /// </summary>
    private static object[] CreateArgs(MethodInfo method, string label, bool downed)
    {
        ParameterInfo[] ps = method.GetParameters();
        object[] args = new object[ps.Length];
        // Slot 0 always carries the nav class, which switches to the downed class for a downed
        // wolf.
        args[0] = downed ? DownedNavClass : NavClass;
        for (int i = 1; i < ps.Length; i++)
        {
            Type t = ps[i].ParameterType;
            string pname = (ps[i].Name ?? "").ToLowerInvariant();
            if (t == typeof(string))
            {
                // Icon names are checked before text names, so a parameter called iconName gets
                // the icon. A string parameter with neither hint gets the icon in slot 1 and the
                // label in any later slot.
                if (pname.Contains("sprite") || pname.Contains("icon")) args[i] = downed ? DownedNavIcon : NavIcon;
                else if (pname.Contains("text") || pname.Contains("label") || pname.Contains("name")) args[i] = label;
                else args[i] = (i == 1) ? (downed ? DownedNavIcon : NavIcon) : label;
            }
            else if (t == typeof(bool)) args[i] = true;
            else if (ps[i].IsOptional) args[i] = ps[i].DefaultValue;
        }
        return args;
    }

    private static bool Apply(EntityWolfPetK23G1C wolf, bool add, string label, bool downed)
    {
        MethodInfo method = add ? addMethod : removeMethod;
        // Poll checks addMethod itself, but removeMethod can be null; in that case removals return
        // false without invoking anything.
        if (method == null) return false;
        try
        {
            object result = method.Invoke(wolf, CreateArgs(method, label, downed));
            // A void method returns null and counts as success. Only an explicit false counts as
            // failure.
            if (result is bool && !(bool)result) return false;
            return true;
        }
        catch (Exception ex)
        {
            // The key combines direction and entity id, so repeated failures for one wolf warn
            // once per world.
            Warn((add ? "add:" : "remove:") + wolf.entityId,
                "NAV_" + (add ? "ADD" : "REMOVE") + "_ERROR wolf=" + wolf.entityId + " " + ex.GetBaseException());
            return false;
        }
    }
    private static string Label(EntityWolfPetK23G1C wolf)
    {
        // When CleanWolfName gives null or empty, entity 57 is labelled "Wolf #57", or "Wolf #57
        // [DOWNED]" if it is downed. Because the label includes the downed tag, a change in downed
        // state also changes the label.
        string n = WolfPetK23G1C.CleanWolfName(wolf.WolfPetCustomName);
        if (string.IsNullOrEmpty(n)) n = "Wolf #" + wolf.entityId;
        if (wolf.WolfPetDowned) n += " [DOWNED]";
        return n;
    }

    public static void Poll(EntityPlayerLocal player)
    {
        // Throttles work to one pass every 0.8 s of game time.
        if (player == null || Time.time < nextPoll) return;
        nextPoll = Time.time + 0.8f;
        Setup();
        // This return comes before the world check, so Warned is never cleared here and the
        // missing-method warning appears only once.
        if (addMethod == null) { Warn("missingadd", "NAV_ADD_METHOD_MISSING; no markers created"); return; }
        World world = GameManager.Instance == null ? null : GameManager.Instance.World;
        if (world == null) return;
        // On a new world reference, the bookkeeping is cleared without calling RemoveNavObject on
        // the wolves registered before.
        if (!object.ReferenceEquals(activeWorld, world))
        {
            activeWorld = world;
            Registered.Clear(); RegisteredDowned.Clear(); RegisteredLabels.Clear(); Warned.Clear();
            mapQaReported = false;
            Log("WORLD_NAV_SESSION_STARTED");
        }
        try
        {
            FieldInfo eField = AccessTools.Field(world.GetType(), "Entities");
            object ec = eField == null ? null : eField.GetValue(world);
            FieldInfo lf = ec == null ? null : AccessTools.Field(ec.GetType(), "list");
            IEnumerable list = lf == null ? null : lf.GetValue(ec) as IEnumerable;
            if (list == null) { Warn("entitylist", "NAV_ENTITY_LIST_MISSING"); return; }
            // Collects the ids of living, owned wolves seen in this pass. Any registered id absent
            // from it is detached below.
            HashSet<int> present = new HashSet<int>();
            foreach (object item in list)
            {
                EntityWolfPetK23G1C wolf = item as EntityWolfPetK23G1C;
                // Dead wolves and wolves owned by someone else are skipped, so a wolf that dies or
                // changes owner loses its marker in the removal loop.
                if (wolf == null || wolf.IsDead() || !WolfPetK23G1C.IsOwner(wolf, player)) continue;
                int id = wolf.entityId;
                present.Add(id);
                string label = Label(wolf);
                EntityWolfPetK23G1C old;
                if (Registered.TryGetValue(id, out old))
                {
                    bool oldDowned = false;
                    RegisteredDowned.TryGetValue(id, out oldDowned);
                    string oldLabel;
                    if (!RegisteredLabels.TryGetValue(id, out oldLabel)) oldLabel = Label(old);
                    // Same instance, same downed state and same label means the existing marker is
                    // kept as it is.
                    if (object.ReferenceEquals(old, wolf) && oldDowned == wolf.WolfPetDowned && oldLabel == label) continue;
                    // The old marker is removed with its stored class and label. The entries are
                    // dropped even if removal fails.
                    Apply(old, false, oldLabel, oldDowned);
                    Registered.Remove(id); RegisteredDowned.Remove(id); RegisteredLabels.Remove(id);
                }
                // A failed add leaves the id unregistered, so the next pass tries again; the
                // warning appears once per id.
                if (Apply(wolf, true, label, wolf.WolfPetDowned))
                {
                    Registered[id] = wolf; RegisteredDowned[id] = wolf.WolfPetDowned; RegisteredLabels[id] = label;
                    // Logged once per world, on the first successful registration.
                    if (!mapQaReported)
                    {
                        mapQaReported = true;
                        Debug.Log("[WolfPet K16d MAP_QA] Native nav object registered for owned wolf. Check M (full map) and compass. Successful registration does NOT prove map rendering.");
                    }
                    Log("NAV_ATTACHED wolf=" + id + " name=" + label + " pos=" + wolf.position.ToString("F1") + " class=" + (wolf.WolfPetDowned ? DownedNavClass : NavClass));
                }
                else Warn("attach:" + id, "NAV_ATTACH_FAILED wolf=" + id + " " + label);
            }
            // Ids are gathered first, because removing from Registered while enumerating it would
            // throw.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, EntityWolfPetK23G1C> kv in Registered) if (!present.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (int id in gone)
            {
                EntityWolfPetK23G1C old = Registered[id];
                bool oldDowned = false;
                RegisteredDowned.TryGetValue(id, out oldDowned);
                string oldLabel;
                if (!RegisteredLabels.TryGetValue(id, out oldLabel)) oldLabel = Label(old);
                // Detaches using the values stored at attach time, not the wolf's current state.
                Apply(old, false, oldLabel, oldDowned);
                // The entries are dropped even if RemoveNavObject failed, so a failed removal is
                // not retried.
                Registered.Remove(id); RegisteredDowned.Remove(id); RegisteredLabels.Remove(id);
                Log("NAV_DETACHED wolf=" + id);
            }
        }
        catch (Exception ex) { Warn("poll-error", "NAV_POLL_ERROR " + ex.GetBaseException()); }
    }
}
