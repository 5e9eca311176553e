/*
 * Sends trace messages to the Unity log only in builds that define WOLFPET_VERBOSE_LOG; in other
 * builds the compiler removes every Trace call, including its argument expressions.
 */
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Release logging discipline. Trace is compiled out of normal release builds.
/// Define WOLFPET_VERBOSE_LOG for instrumented diagnostics/recovery builds.
/// Warning/Error calls remain unconditional.
/// </summary>
public static class WolfPetLog
{
    [Conditional("WOLFPET_VERBOSE_LOG")]
    public static void Trace(object message)
    {
        UnityEngine.Debug.Log(message);
    }
}
