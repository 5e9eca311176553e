// Starts the game stand-in with the mod from this test run's output folder, as the example does,
// with the mod's files (last-known cache, bowl stock) under a temporary folder.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    static Play()
    {
        string home = Path.Combine(Path.GetTempPath(), "wolfpet-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    public static EntityPlayerLocal Start()
    {
        GameHost.Start(AppContext.BaseDirectory);
        return GameHost.Player;
    }

    public static EntityWolfPetK23G1C Wolf(float x, float z)
    {
        return (EntityWolfPetK23G1C)GameHost.Spawn("petWolfK23G1C", new Vector3(x, 0f, z));
    }

    public static string[] MenuIds(Entity e)
    {
        return GameHost.Menu(e).Select(c => c.Id).ToArray();
    }
}
