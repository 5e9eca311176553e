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

    static int games;

    /// <summary>
    /// A new game under a save name of its own, so the mod's files of an earlier game (remembered
    /// wolves, bowl stock) stay out of it; naming a save starts a new session of that save instead.
    /// </summary>
    public static EntityPlayerLocal Start(string save = null)
    {
        GamePrefs.SetString(EnumGamePrefs.GameName, save ?? "TestGame" + ++games);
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

    public static string LastToast() { return Toasts().LastOrDefault(); }

    /// <summary>Opens the wolf's status window on a tab.</summary>
    public static void Status(EntityWolfPetK23G1C wolf, string tab)
    {
        GameHost.Use(wolf, "wolfpet_status");
        GameHost.Step();
        Assert.True(GameHost.Click(tab));
    }

    /// <summary>Steps until the condition holds (true) or the game time runs out (false).</summary>
    public static bool WaitFor(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += GameHost.Dt) { if (done()) return true; GameHost.Step(); }
        return done();
    }

    /// <summary>Distance on the ground, heights left out.</summary>
    public static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    public static bool Logged(string text) { return StandIn.Log.Any(l => l.Contains(text)); }
    public static bool Shown(string text) { return StandIn.Drawn.Any(c => c.Text == text); }
    public static int Carried(string item) { return GameHost.Player.bag.GetItemCount(ItemClass.GetItem(item)); }
    public static string Pose(Entity e) { return e.GetComponentInChildren<Animator>(true).gameObject.StandInPose; }
}
