/*
 * Walks every type in the game assembly and picks those whose simple name contains Navigator,
 * PathFinder or Pathing, ignoring case. Both the number of matching types and the number of
 * declared instance methods read from each are capped. Any exception from GetTypes or the
 * reflection calls is caught and reported as a single warning, so startup is never interrupted.
 */
using System;
using System.Reflection;
using UnityEngine;

public static class WolfPetNavigationApiAudit
{
    // Scans the live assembly for likely navigation types/members. Bounded;
    // changes no AI or path state.
    public static void LogAvailableApis()
    {
        try
        {
            Type[] types = typeof(EntityAlive).Assembly.GetTypes();
            int n = 0;
            foreach (Type t in types)
            {
                // Guards against null entries before calling IndexOf on the name.
                if (t == null || t.Name == null) continue;
                string name = t.Name;
                if (name.IndexOf("Navigator", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("PathFinder", StringComparison.OrdinalIgnoreCase) < 0 &&
                    name.IndexOf("Pathing", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The counter rises before the check, so the 13th matching type ends the scan and
                // at most 12 are examined.
                if (++n > 12) break;
                int m = 0;
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // At most 14 declared methods per type are walked; the 15th ends that inner
                    // loop.
                    if (++m > 14) break;
                }
            }
        }
        catch (Exception ex) { Debug.LogWarning("[WolfPet K2.5C] NAV_API_SCAN_FAILED " + ex.GetType().Name + " " + ex.Message); }
    }
}
