/*
 * Holds a public radius constant for callers and a reflective member reader.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class WolfPetCombatAudit
{
    public const float SuggestedWhistleRadius = 35f;
    private static readonly Dictionary<int, float> NextSample = new Dictionary<int, float>();
    private static bool warned;

    /// <summary>
    /// Tries a public or non-public instance field first, then a property, by name. It returns null
    /// for a null instance, a missing member or an indexed property, which cannot be read without
    /// arguments.
    /// </summary>
    private static object ReadMember(object instance, string name)
    {
        if (instance == null) return null;
        Type type = instance.GetType();
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) return field.GetValue(instance);
        PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return property != null && property.GetIndexParameters().Length == 0 ? property.GetValue(instance, null) : null;
    }

    public static void Sample(EntityAlive wolf, EntityPlayer owner, float now)
    {
    }
}
