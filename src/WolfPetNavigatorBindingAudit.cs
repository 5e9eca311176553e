/*
 * Reads the EntityAlive navigator field and finds the classes named exactly PathNavigate and
 * ASPPathNavigate. For each class found, it builds a readable signature for up to 22 declared
 * instance methods whose names suggest pathing or movement. Every step only reads metadata. A
 * failure anywhere is caught and ends in one warning, so a build that lacks one of these classes
 * still loads.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

public static class WolfPetNavigatorBindingAudit
{
    // Read-only, bounded. Does not change AI or path state. Looks up the entity
    // navigator field and describes the candidate path/move members on whatever
    // pathing classes this build exposes.
    public static void LogNavigatorBindings()
    {
        try
        {
            FieldInfo navField = AccessTools.Field(typeof(EntityAlive), "navigator");
            Type[] types = typeof(EntityAlive).Assembly.GetTypes();
            string[] wanted = { "PathNavigate", "ASPPathNavigate" };
            foreach (string wantedName in wanted)
            {
                Type target = null;
                // Linear search by exact simple name; if two types share the name, the first one
                // in assembly order wins.
                foreach (Type type in types) { if (type != null && type.Name == wantedName) { target = type; break; } }
                // A class absent from this build is skipped, and the other name is still tried.
                if (target == null) continue;
                int listed = 0;
                foreach (MethodInfo mi in target.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    string lowerName = mi.Name.ToLowerInvariant();
                    // The name is lower-cased first, so MoveTo or SetPath match just as movetarget
                    // would.
                    if (!(lowerName.Contains("path") || lowerName.Contains("move") || lowerName.Contains("target") || lowerName.Contains("navigate"))) continue;
                    // Only methods that pass the filter count toward the 22 limit.
                    if (++listed > 22) break;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(mi.ReturnType.Name).Append(' ').Append(mi.Name).Append('(');
                    ParameterInfo[] parameters = mi.GetParameters();
                    // For a method with one bool parameter named force and no return value, the
                    // builder yields "Void SetPath(Boolean force)". Type.Name gives the short CLR
                    // names, and commas appear only between parameters.
                    for (int k = 0; k < parameters.Length; k++) { if (k > 0) sb.Append(", "); sb.Append(parameters[k].ParameterType.Name).Append(' ').Append(parameters[k].Name); }
                    sb.Append(')');
                }
            }
        }
        catch (Exception ex) { Debug.LogWarning("[WolfPet K2.5D] NAV_BINDINGS_FAILED " + ex.GetType().Name + " " + ex.Message); }
    }
}
