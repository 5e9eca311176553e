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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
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

    /// <summary>A wild wolf that took four chew bones from the player (each after the last one's cooldown).</summary>
    public static EntityWolfPetK23G1C TamedWolf(float x = 2f, float z = 0f)
    {
        EntityWolfPetK23G1C wolf = Wolf(x, z);
        GameHost.GiveItem("wolfpetChewBone", 4);
        for (int i = 0; i < 4; i++) { GameHost.Use(wolf, "wolfpet_tame"); GameHost.Wait(31f); }
        return wolf;
    }

    /// <summary>A wolf tamed and claimed by the player through the claim dialog.</summary>
    public static EntityWolfPetK23G1C OwnedWolf(float x = 2f, float z = 0f)
    {
        EntityWolfPetK23G1C wolf = TamedWolf(x, z);
        GameHost.Goto(wolf.position + new Vector3(1.5f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_claim");
        GameHost.Step();
        GameHost.Press(KeyCode.Return);
        return wolf;
    }

    /// <summary>The text of the toasts on screen.</summary>
    public static string[] Toasts()
    {
        return StandIn.Drawn.Where(c => c.Owner is WolfPetCareToast && c.Kind == "Box").Select(c => c.Text).ToArray();
    }
}
