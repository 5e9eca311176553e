// Jobs A1-A6: the mod's start, the wolf's menu and its life in the world.
using System.Linq;
using HarmonyLib;
using Xunit;

public class LifecycleTests
{
    [Fact]
    public void A1_Load()
    {
        Play.Start();
        Assert.DoesNotContain(ModManager.InitLog, l => l.StartsWith("ERROR"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet K15]"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet K16k4] HOME_REGISTRY_AND_CLEAR_READY"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet] K16c Drag Drop Bowls"));
        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        foreach (string target in new[] { "EntityAlive.Update", "EntityAlive.InitLocalActivationCommands", "EntityAlive.OnEntityActivated",
            "EntityAlive.canDespawn", "EntityAlive.CheckDespawn", "EntityAlive.OnEntityUnload", "EntityAlive.DamageEntity",
            "EntityAnimal.DamageEntity", "EntityAlive.UseHoldingItem", "EntityAlive.Attack", "EntityAlive.GetMaxAttackTime",
            "EAIMeleeAttackTarget.CanExecute", "EAIMeleeAttackTarget.Start", "EAIMeleeAttackTarget.Update",
            "EntityPlayerLocal.get_OnValue_InputMoveVector", "XUi.OpenWindowGroup" })
            Assert.Contains(target, patched);
        // The wild wolf's menu is the mod's, not the game's.
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_tame", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(Play.Wolf(3, 0)));
    }
}
