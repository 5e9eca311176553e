// Jobs A1-A6: the mod's start, the wolf's menu and its life in the world.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test first calls Play.Start, then checks the mod through the game's own registries and the
/// menus it hands back.
/// </summary>
public class LifecycleTests
{
    [Fact]
    public void A1_Load()
    {
        // Start-up must write no log line that begins with "ERROR". The three marker lines are
        // matched by substring, so they may carry other text around them.
        Play.Start();
        Assert.DoesNotContain(ModManager.InitLog, l => l.StartsWith("ERROR"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet K15]"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet K16k4] HOME_REGISTRY_AND_CLEAR_READY"));
        Assert.Contains(ModManager.InitLog, l => l.Contains("[WolfPet] K16c Drag Drop Bowls"));
        // Each patched method becomes "Type.Method". A property getter therefore appears as get_
        // plus the property name, as in the input move vector entry below.
        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        // Every listed target must appear among the patched methods. The match is by name only, so
        // overloads with the same name are not told apart.
        foreach (string target in new[] { "EntityAlive.Update", "EntityAlive.InitLocalActivationCommands", "EntityAlive.OnEntityActivated",
            "EntityAlive.canDespawn", "EntityAlive.CheckDespawn", "EntityAlive.OnEntityUnload", "EntityAlive.DamageEntity",
            "EntityAnimal.DamageEntity", "EntityAlive.UseHoldingItem", "EntityAlive.Attack", "EntityAlive.GetMaxAttackTime",
            "EAIMeleeAttackTarget.CanExecute", "EAIMeleeAttackTarget.Start", "EAIMeleeAttackTarget.Update",
            "EntityPlayerLocal.get_OnValue_InputMoveVector", "XUi.OpenWindowGroup" })
            Assert.Contains(target, patched);
        // The wild wolf's menu is the mod's, not the game's.
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_tame", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(Play.Wolf(3, 0)));
    }

    [Fact]
    public void A1_ModData_ResolvesTheModsNames()
    {
        Play.Start();
        // A known entity class name resolves to an id that EntityFactory builds into the mod's
        // wolf type, while an unknown name gives a negative id.
        Assert.IsType<EntityWolfPetK23G1C>(EntityFactory.CreateEntity(EntityClass.FromString("petWolfK23G1C"), Vector3.zero));
        Assert.True(EntityClass.FromString("petWolfNope") < 0);
        // Each of the four block names must resolve to the mod's own block type, and an unknown
        // name gives null.
        Assert.IsType<BlockWolfPetKennel>(Block.GetBlockByName("wolfpetKennel", false));
        Assert.IsType<BlockWolfPetBed>(Block.GetBlockByName("wolfpetBed", false));
        Assert.IsType<BlockWolfPetFoodBowl>(Block.GetBlockByName("wolfpetFoodBowl", false));
        Assert.IsType<BlockWolfPetWaterBowl>(Block.GetBlockByName("wolfpetWaterBowl", false));
        Assert.Null(Block.GetBlockByName("wolfpetNope", false));
        Assert.Equal("wolfpetChewBone", ItemClass.GetItem("wolfpetChewBone").ItemClass.GetItemName());
        // A packed wolf stacks to one. An unknown item name still returns a value, but its
        // ItemClass is null.
        Assert.Equal(1, ItemClass.GetItem("wolfpetPackedWolf").ItemClass.Stacknumber);
        Assert.Null(ItemClass.GetItem("wolfpetNope").ItemClass);
        // Registering a marker under a known nav class returns an object, and under an unknown
        // class name it returns null.
        Assert.NotNull(NavObjectManager.Instance.RegisterNavObject("wolfpet_owned", Vector3.zero, "", true, 1, null));
        Assert.Null(NavObjectManager.Instance.RegisterNavObject("wolfpet_nope", Vector3.zero, "", true, 2, null));
    }

    [Fact]
    public void A2_Menu()
    {
        Play.Start();
        // A tamed wolf that nobody has claimed offers claim in place of tame.
        EntityWolfPetK23G1C wolf = Play.TamedWolf();
        Assert.Equal(new[] { "wolfpet_hold_e", "wolfpet_claim", "wolfpet_feed", "wolfpet_water", "wolfpet_heal" }, Play.MenuIds(wolf));
        // The player stands 1.5 m from the wolf before using claim. Step lets the claim dialog
        // appear, and Return confirms it.
        GameHost.Goto(wolf.position + new Vector3(1.5f, 0f, 0f));
        GameHost.Use(wolf, "wolfpet_claim");
        GameHost.Step();
        GameHost.Press(KeyCode.Return);
        Assert.Equal(new[] { "wolfpet_follow", "wolfpet_stay", "wolfpet_free", "wolfpet_kennel_go", "wolfpet_feed", "wolfpet_water",
            "wolfpet_heal", "wolfpet_treat", "wolfpet_status", "wolfpet_take" }, Play.MenuIds(wolf));
        // Owned by another player: nothing for this one. Other entities keep the game's own list.
        EntityWolfPetK23G1C other = Play.Wolf(-3, 0);
        // Setting another player's key directly on the wolf leaves this player's menu empty.
        other.WolfPetOwnerKey = "platform:Someone_Else";
        Assert.Empty(Play.MenuIds(other));
        // A minibike keeps its single "drive" entry, so the menu change reaches only the mod's
        // wolves.
        Assert.Equal(new[] { "drive" }, Play.MenuIds(GameHost.Spawn("vehicleMinibike", new Vector3(0, 0, 6))));
    }

    [Fact]
    public void A3_Inspect()
    {
        Play.Start();
        EntityWolfPetK23G1C wolf = Play.Wolf(3, 0);
        GameHost.Use(wolf, "wolfpet_hold_e");
        GameHost.Step();
        // After one Step, exactly one toast is shown: the activation text, the full health and the
        // rarity's short form, joined by " | ".
        Assert.Equal(new[] { wolf.GetActivationText() + " | Health 300/300 | " + WolfPetGenetics.RarityShort(wolf.WolfPetRarity) }, Play.Toasts());
    }
}
